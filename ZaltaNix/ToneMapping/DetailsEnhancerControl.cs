/*
 * Provides the settings panel for the DetailsEnhancer tone-mapping method, holding a
 * ToneMappingSettings object in step with sliders, a 360° pano checkbox and a light-smoothing
 * control. SetSliderValues pushes settings into the controls, and SetSettingsValue reads them back
 * before NotifySettingsChanged is raised. Slider positions are converted to and from parameter
 * values: a power curve for the white and black points and a base-2 log curve for gamma. Three
 * disclosure panels group the secondary sliders. Expanding or collapsing one shifts the controls
 * below it, resizes this panel, stores the expanded states through RegistryAccess and raises
 * ExpandedStateChanged.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Quarevel;
using GarroLio;
using ZaltaNix.ToneMapping;
using ZaltaNix;
using AldeFen.Processing.Settings;

namespace ZaltaNix.ToneMapping
{
	/// <summary>
	/// Summary description for DetailsEnhancerControl.
	/// </summary>
	public class DetailsEnhancerControl : ToneMappingControl
	{

		#region Controls

		private KSlider sldWhitePointDE;
		private KSlider sldBlackPointDE;
		private KSlider sldGammaDE;
		private KSlider sldTemperatureDE;
		private KSlider sldSatHighDE;
		private KSlider sldSatShadDE;

		private KSlider sldMicroSmoothingDE;

		private KSlider sldMicroContrastDE;

		private KSlider sldHighSmoothDE;

		private KSlider sldShadSmoothDE;

		private KSlider sldShadClipDE;

		private ZaltaNix.RoundedPanel panelHistogramDE;
		private ZaltaNix.HistogramControl histogramControlDE;


		private System.ComponentModel.Container components = null;
		#endregion

		private bool manualLight;

		/// <summary>
		/// Five localized level names, ordered from very low to very high, filled in the
		/// constructor.
		/// </summary>
		private string[] LightSmoothingValues;

		public event EventHandler ExpandedStateChanged;
		/// <summary>
		/// Starts at 4, matching the designer's initial ctrlLightSmoothing value, and is refreshed
		/// from LightSmoothing on every SetSettingsValue.
		/// </summary>
		private int lastSmoothingValue;
		private KCheckBox chkIsPano360;
		private KSlider sldStrengthDE;
		private KSlider sldColorSaturationDE;
		private KSlider sldLuminosityDE;
		private DisclosureControl dclToneSettings;
		private DisclosureControl dclColorSettings;
		private DisclosureControl dclSmoothingSettings;
		private LightSmoothingControl ctrlLightSmoothing;
		/// <summary>
		/// True only while ReadStickySettings applies stored expanded states, so that
		/// ExpandedChanged does not write those same states back to the registry mid-restore.
		/// </summary>
		private bool restoringStickySettings;
		private KSlider sldSmoothing;


		/// <summary>
		/// Delegates to the light-smoothing child control; the setter also raises manualLight
		/// before forwarding the value.
		/// </summary>
		public int LightSmoothing
		{
			get { return ctrlLightSmoothing.LightSmoothing; }
			set
			{
				manualLight = true;
				ctrlLightSmoothing.LightSmoothing = value;
			}
		}


		/// <summary>
		/// Hidden from designer serialization so the designer never writes this property into
		/// InitializeComponent.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public override HistogramControl Histogram
		{
			get { return histogramControlDE; }
			set { histogramControlDE = value; }
		}

		/// <summary>
		/// The getter reads this panel's own histogram panel directly, while the setter goes
		/// through the base class, which receives that same panel as panelHistogram in the
		/// constructor.
		/// </summary>
		public override bool ShowHistogram
		{
			get { return panelHistogramDE.Visible; }
			set { base.ShowHistogram = value; }
		}

		public override EToneMappingMethod Method
		{
			get { return EToneMappingMethod.DetailsEnhancer; }
		}






		/// <summary>
		/// Designer and default entry point: starts from default settings rather than sticky ones.
		/// </summary>
		public DetailsEnhancerControl()
			: this(false)
		{
		}

		/// <summary>
		/// Order matters: controls must exist before sldSmoothing is taken from the light-smoothing
		/// control, settings must exist before SetSliderValues, and slider values are set before
		/// SetSliderHooks so the initial assignments raise no change handlers. In design mode any
		/// failure is swallowed so the designer can still render the control.
		/// </summary>
		public DetailsEnhancerControl(bool hasStickySettings)
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			sldSmoothing = ctrlLightSmoothing.SmoothingSlider;

			// move all the sliders to compensate for the Extra control that was used			
			foreach (Control control in this.Controls)
			{
				if (control is DisclosureControl)
				{
					foreach (Control control2 in control.Controls)
					{
						if (control2 is KSlider)
						{
							control2.Left -= 10;

						}
					}
				}
			}

			// End of Control Init
			try
			{
				base.panelHistogram = this.panelHistogramDE;

				this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
				this.BackColor = Color.Transparent;



				// hasStickySettings chooses between remembered values and defaults for the
				// DetailsEnhancer method.
				settings = new ToneMappingSettings(EToneMappingMethod.DetailsEnhancer);
				if (hasStickySettings)
					settings.SetSticky();
				else
					settings.SetDefault();
				this.LightSmoothingValues = new string[]{
                                                        LocalText.TextCmbTmVeryLow,
                                                        LocalText.TextCmbTmLow,
                                                        LocalText.TextCmbTmMediuum,
                                                        LocalText.TextCmbTmHigh,
                                                        LocalText.TextCmbTmVeryHigh};
				this.lastSmoothingValue = 4;


				SetSliderValues();
				SetSliderHooks();


				// White and black point share one label/inverse pair and gamma has its own, so the
				// text shown and typed on these sliders maps through those functions.
				this.sldWhitePointDE.LabelFunction = new KSlider.SliderLabelFunction(GetClippedValue);
				this.sldWhitePointDE.UnLabelFunction = new KSlider.SliderInvertFunction(GetSliderValueForClip);

				this.sldBlackPointDE.LabelFunction = new KSlider.SliderLabelFunction(GetClippedValue);
				this.sldBlackPointDE.UnLabelFunction = new KSlider.SliderInvertFunction(GetSliderValueForClip);

				this.sldGammaDE.LabelFunction = new KSlider.SliderLabelFunction(GetGammaValue);
				this.sldGammaDE.UnLabelFunction = new KSlider.SliderInvertFunction(GetSliderValueForGamma);

				// These sliders get only a display function and no inverse; strength, color
				// saturation and the highlight/shadow smoothing and clipping sliders keep their
				// default labels.
				KSlider.SliderLabelFunction labelFunction = new KSlider.SliderLabelFunction(GetFloatValue);
				this.sldLuminosityDE.LabelFunction = labelFunction;
				this.sldTemperatureDE.LabelFunction = labelFunction;
				this.sldSatHighDE.LabelFunction = labelFunction;
				this.sldSatShadDE.LabelFunction = labelFunction;
				this.sldMicroSmoothingDE.LabelFunction = labelFunction;
				this.sldSmoothing.LabelFunction = labelFunction;
				this.sldMicroContrastDE.LabelFunction = labelFunction;



				SetSmoothingEnability();
				dclToneSettings.ExpandedChanged += ExpandedChanged;
				dclColorSettings.ExpandedChanged += ExpandedChanged;
				dclSmoothingSettings.ExpandedChanged += ExpandedChanged;

				// Runs after the ExpandedChanged subscriptions, so restored expansion states still
				// reflow the layout while the flag blocks saving them.
				ReadStickySettings();

			}
			catch (Exception)
			{
				if (!this.InDesignMode)
					throw;
			}
		}

		/// <summary>
		/// SetSliderValues detaches this hook while it writes IsPreset and LightSmoothing. Without
		/// that, LightCheckedChanged would read half-updated controls back into settings and notify
		/// listeners mid-update.
		/// </summary>
		protected void RegisterSettingsChangedHook()
		{
			this.ctrlLightSmoothing.LightSmoothingChanged += LightCheckedChanged;
		}

		protected void UnRegisterSettingsChangedHook()
		{
			this.ctrlLightSmoothing.LightSmoothingChanged -= LightCheckedChanged;
		}

		private void SetToolTips()
		{
			ToolTip tp = this.ToolTipInstance;
			tp.SetToolTip(this.sldStrengthDE, LocalText.TooltipSldStrength);
			tp.SetToolTip(this.sldLuminosityDE, LocalText.TooltipSldLumin);
			tp.SetToolTip(this.sldColorSaturationDE, LocalText.TextHlpTmSat);
			tp.SetToolTip(this.sldMicroContrastDE, LocalText.TooltipSldMC);
			tp.SetToolTip(this.sldWhitePointDE, LocalText.TooltipWhitePoint);
			tp.SetToolTip(this.sldBlackPointDE, LocalText.TooltipBlackPoint);
			tp.SetToolTip(this.sldGammaDE, LocalText.TooltipGamma);
			tp.SetToolTip(this.sldTemperatureDE, LocalText.TooltipSldColorTemp);
			tp.SetToolTip(this.sldSatHighDE, LocalText.TooltipSldSatHL);
			tp.SetToolTip(this.sldSatShadDE, LocalText.TooltipSldSatSH);
			tp.SetToolTip(this.sldMicroSmoothingDE, LocalText.TextHlpTmMs);
			tp.SetToolTip(this.sldHighSmoothDE, LocalText.TooltipSldHL);
			tp.SetToolTip(this.sldShadSmoothDE, LocalText.TooltipSldShS);
			tp.SetToolTip(this.sldShadClipDE, LocalText.TooltipSldShC);
			tp.SetToolTip(this.sldColorSaturationDE, LocalText.TooltipColorSaturation);
			tp.SetToolTip(this.chkIsPano360, LocalText.TooltipChkPano);
			ctrlLightSmoothing.SetToolTips(tp);
		}

		/// <summary>
		/// All fifteen sliders, including the one owned by the light-smoothing control, report to
		/// the same SlidersValueChanged handler.
		/// </summary>
		private void SetSliderHooks()
		{
			this.sldStrengthDE.SliderValueChanged += this.SlidersValueChanged;
			this.sldColorSaturationDE.SliderValueChanged += this.SlidersValueChanged;
			this.sldLuminosityDE.SliderValueChanged += this.SlidersValueChanged;
			this.sldWhitePointDE.SliderValueChanged += this.SlidersValueChanged;
			this.sldBlackPointDE.SliderValueChanged += this.SlidersValueChanged;
			this.sldGammaDE.SliderValueChanged += this.SlidersValueChanged;
			this.sldTemperatureDE.SliderValueChanged += this.SlidersValueChanged;
			this.sldSatHighDE.SliderValueChanged += this.SlidersValueChanged;
			this.sldSatShadDE.SliderValueChanged += this.SlidersValueChanged;
			this.sldMicroContrastDE.SliderValueChanged += this.SlidersValueChanged;
			this.sldMicroSmoothingDE.SliderValueChanged += this.SlidersValueChanged;
			this.sldHighSmoothDE.SliderValueChanged += this.SlidersValueChanged;
			this.sldShadSmoothDE.SliderValueChanged += this.SlidersValueChanged;
			this.sldShadClipDE.SliderValueChanged += this.SlidersValueChanged;
			this.sldSmoothing.SliderValueChanged += this.SlidersValueChanged;

			KSlider.RegisterFocusChanges(this);
		}

		/// <summary>
		/// Tooltips are attached on load rather than in the constructor, via the shared
		/// ToolTipInstance.
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			SetToolTips();
		}

		protected void ReadStickySettings()
		{
			// The finally block clears the flag even if a registry read throws, so later
			// expand/collapse changes are still saved.
			try
			{
				restoringStickySettings = true;

				this.dclToneSettings.Expanded = RegistryAccess.ToneMappingToneSettingsDisclosed;
				this.dclColorSettings.Expanded = RegistryAccess.ToneMappingColorSettingsDisclosed;
				this.dclSmoothingSettings.Expanded = RegistryAccess.ToneMappingSmoothingSettingsDisclosed;
			}
			finally
			{
				restoringStickySettings = false;
			}
		}

		protected void SaveStickySettings()
		{
			if (!restoringStickySettings)
			{
				RegistryAccess.ToneMappingToneSettingsDisclosed = this.dclToneSettings.Expanded;
				RegistryAccess.ToneMappingColorSettingsDisclosed = this.dclColorSettings.Expanded;
				RegistryAccess.ToneMappingSmoothingSettingsDisclosed = this.dclSmoothingSettings.Expanded;
			}
		}

		/// <summary>
		/// The finally block re-registers the light-smoothing hook even if an assignment throws.
		/// </summary>
		public override void SetSliderValues()
		{
			try
			{
				UnRegisterSettingsChangedHook();




				sldStrengthDE.CurrentValue = base.CurrentSettings.Strength;
				sldColorSaturationDE.CurrentValue = base.CurrentSettings.ColorSaturation;
				sldLuminosityDE.CurrentValue = base.CurrentSettings.Luminosity;
				// WhitePoint is scaled by 20000 and truncated to int before ParamToSlider;
				// 0.6329113924050632 is 1/1.58, the reciprocal of the exponent SetSettingsValue
				// passes to SliderToParam.
				sldWhitePointDE.CurrentValue = base.CurrentSettings.ParamToSlider((int)(base.CurrentSettings.WhitePoint * 20000f), 0.6329113924050632);
				sldBlackPointDE.CurrentValue = base.CurrentSettings.ParamToSlider((int)(base.CurrentSettings.BlackPoint * 20000f), 0.6329113924050632);
				// slider = 50·(1 − log2(gamma)): gamma 1 gives 50, gamma 2 gives 0 and gamma 0.5
				// gives 100.
				sldGammaDE.CurrentValue = (50f * (1f - (float)(Math.Log((double)(base.CurrentSettings.Gamma)) / Math.Log(2.0))));
				sldTemperatureDE.CurrentValue = base.CurrentSettings.Temperature;
				sldSatHighDE.CurrentValue = base.CurrentSettings.SaturationHighlights;
				sldSatShadDE.CurrentValue = base.CurrentSettings.SaturationShadows;
				sldMicroContrastDE.CurrentValue = base.CurrentSettings.MicroContrast;
				sldMicroSmoothingDE.CurrentValue = base.CurrentSettings.MicroSmoothing;
				sldHighSmoothDE.CurrentValue = base.CurrentSettings.HighlightsSmoothing;
				sldShadSmoothDE.CurrentValue = base.CurrentSettings.ShadowsSmoothing;
				sldShadClipDE.CurrentValue = base.CurrentSettings.ShadowsClipping;
				this.chkIsPano360.Checked = base.CurrentSettings.IsPano360;
				// IsPreset and Smoothing are read from the settings field, while the other values
				// come through base.CurrentSettings.
				ctrlLightSmoothing.IsPreset = settings.IsSmoothingLight;
				LightSmoothing = (int)base.CurrentSettings.LightSmoothing;
				sldSmoothing.CurrentValue = settings.Smoothing;
			}
			finally
			{
				RegisterSettingsChangedHook();
			}
		}

		/// <summary>
		/// Inverse of SetSliderValues.
		/// </summary>
		protected override void SetSettingsValue()
		{
			settings.Strength = sldStrengthDE.CurrentValue;
			settings.ColorSaturation = sldColorSaturationDE.CurrentValue;
			this.lastSmoothingValue = LightSmoothing;
			settings.Luminosity = sldLuminosityDE.CurrentValue;
			// The slider value is truncated to int before the power mapping, so fractional
			// positions are dropped; dividing by 20000 undoes the scaling in SetSliderValues.
			settings.WhitePoint = settings.SliderToParam((int)sldWhitePointDE.CurrentValue, 1.58) / 20000f;
			settings.BlackPoint = settings.SliderToParam((int)sldBlackPointDE.CurrentValue, 1.58) / 20000f;
			// gamma = 2^((50 − slider)/50): slider 75 gives about 0.707, and the maximum of 125
			// gives about 0.354.
			settings.Gamma = (float)Math.Exp((50.0 - sldGammaDE.CurrentValue) * Math.Log(2.0) / 50.0);
			settings.Temperature = sldTemperatureDE.CurrentValue;
			settings.SaturationHighlights = sldSatHighDE.CurrentValue;
			settings.SaturationShadows = sldSatShadDE.CurrentValue;
			settings.MicroContrast = sldMicroContrastDE.CurrentValue;
			settings.MicroSmoothing = sldMicroSmoothingDE.CurrentValue;
			settings.HighlightsSmoothing = sldHighSmoothDE.CurrentValue;
			settings.ShadowsSmoothing = sldShadSmoothDE.CurrentValue;
			settings.ShadowsClipping = sldShadClipDE.CurrentValue;
			// A checked but disabled checkbox is stored as false.
			settings.IsPano360 = chkIsPano360.Checked && chkIsPano360.Enabled;
			settings.IsSmoothingLight = ctrlLightSmoothing.IsPreset;
			settings.Smoothing = sldSmoothing.CurrentValue;
			settings.LightSmoothing = (float)this.LightSmoothing;
		}

		/// <summary>
		/// Disabling also unchecks the box; if it was checked, CheckedChanged fires
		/// Check360CheckedChanged, which writes settings and notifies listeners.
		/// </summary>
		public void SetIsPanoEnability(bool enable)
		{
			chkIsPano360.Enabled = enable;

			if (!enable)
				this.chkIsPano360.Checked = false;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DetailsEnhancerControl));
			this.sldHighSmoothDE = new ZaltaNix.KSlider();
			this.sldShadSmoothDE = new ZaltaNix.KSlider();
			this.sldShadClipDE = new ZaltaNix.KSlider();
			this.sldMicroContrastDE = new ZaltaNix.KSlider();
			this.sldMicroSmoothingDE = new ZaltaNix.KSlider();
			this.sldWhitePointDE = new ZaltaNix.KSlider();
			this.sldBlackPointDE = new ZaltaNix.KSlider();
			this.sldGammaDE = new ZaltaNix.KSlider();
			this.sldTemperatureDE = new ZaltaNix.KSlider();
			this.sldSatHighDE = new ZaltaNix.KSlider();
			this.sldSatShadDE = new ZaltaNix.KSlider();
			this.panelHistogramDE = new ZaltaNix.RoundedPanel();
			this.histogramControlDE = new ZaltaNix.HistogramControl();
			this.chkIsPano360 = new ZaltaNix.KCheckBox();
			this.sldStrengthDE = new ZaltaNix.KSlider();
			this.sldColorSaturationDE = new ZaltaNix.KSlider();
			this.sldLuminosityDE = new ZaltaNix.KSlider();
			this.dclToneSettings = new ZaltaNix.DisclosureControl();
			this.dclColorSettings = new ZaltaNix.DisclosureControl();
			this.dclSmoothingSettings = new ZaltaNix.DisclosureControl();
			this.ctrlLightSmoothing = new ZaltaNix.LightSmoothingControl();
			this.panelHistogramDE.SuspendLayout();
			this.dclToneSettings.SuspendLayout();
			this.dclColorSettings.SuspendLayout();
			this.dclSmoothingSettings.SuspendLayout();
			this.SuspendLayout();
			// 
			// sldHighSmoothDE
			// 
			this.sldHighSmoothDE.BackColor = System.Drawing.Color.Transparent;
			this.sldHighSmoothDE.BigValue = 10F;
			this.sldHighSmoothDE.CurrentValue = 0F;
			this.sldHighSmoothDE.DisableForSmoothing = true;
			resources.ApplyResources(this.sldHighSmoothDE, "sldHighSmoothDE");
			this.sldHighSmoothDE.MaxValue = 100F;
			this.sldHighSmoothDE.MinValue = 0F;
			this.sldHighSmoothDE.Name = "sldHighSmoothDE";
			this.sldHighSmoothDE.ShowScale = false;
			this.sldHighSmoothDE.ShowText = true;
			this.sldHighSmoothDE.SmallValue = 1F;
			this.sldHighSmoothDE.TextHeight = 12;
			// 
			// sldShadSmoothDE
			// 
			this.sldShadSmoothDE.BackColor = System.Drawing.Color.Transparent;
			this.sldShadSmoothDE.BigValue = 10F;
			this.sldShadSmoothDE.CurrentValue = 0F;
			this.sldShadSmoothDE.DisableForSmoothing = true;
			resources.ApplyResources(this.sldShadSmoothDE, "sldShadSmoothDE");
			this.sldShadSmoothDE.MaxValue = 100F;
			this.sldShadSmoothDE.MinValue = 0F;
			this.sldShadSmoothDE.Name = "sldShadSmoothDE";
			this.sldShadSmoothDE.ShowScale = false;
			this.sldShadSmoothDE.ShowText = true;
			this.sldShadSmoothDE.SmallValue = 1F;
			this.sldShadSmoothDE.TextHeight = 12;
			// 
			// sldShadClipDE
			// 
			this.sldShadClipDE.BackColor = System.Drawing.Color.Transparent;
			this.sldShadClipDE.BigValue = 10F;
			this.sldShadClipDE.CurrentValue = 0F;
			this.sldShadClipDE.DisableForSmoothing = true;
			resources.ApplyResources(this.sldShadClipDE, "sldShadClipDE");
			this.sldShadClipDE.MaxValue = 100F;
			this.sldShadClipDE.MinValue = 0F;
			this.sldShadClipDE.Name = "sldShadClipDE";
			this.sldShadClipDE.ShowScale = false;
			this.sldShadClipDE.ShowText = true;
			this.sldShadClipDE.SmallValue = 1F;
			this.sldShadClipDE.TextHeight = 12;
			// 
			// sldMicroContrastDE
			// 
			this.sldMicroContrastDE.BackColor = System.Drawing.Color.Transparent;
			this.sldMicroContrastDE.BigValue = 4F;
			this.sldMicroContrastDE.CurrentValue = 0F;
			this.sldMicroContrastDE.DisableForSmoothing = true;
			resources.ApplyResources(this.sldMicroContrastDE, "sldMicroContrastDE");
			this.sldMicroContrastDE.MaxValue = 10F;
			this.sldMicroContrastDE.MinValue = -10F;
			this.sldMicroContrastDE.Name = "sldMicroContrastDE";
			this.sldMicroContrastDE.ShowScale = false;
			this.sldMicroContrastDE.ShowText = true;
			this.sldMicroContrastDE.SmallValue = 0.1F;
			this.sldMicroContrastDE.TextHeight = 12;
			// 
			// sldMicroSmoothingDE
			// 
			this.sldMicroSmoothingDE.BackColor = System.Drawing.Color.Transparent;
			this.sldMicroSmoothingDE.BigValue = 5F;
			this.sldMicroSmoothingDE.CurrentValue = 0.4F;
			this.sldMicroSmoothingDE.DisableForSmoothing = true;
			resources.ApplyResources(this.sldMicroSmoothingDE, "sldMicroSmoothingDE");
			this.sldMicroSmoothingDE.MaxValue = 30F;
			this.sldMicroSmoothingDE.MinValue = 0F;
			this.sldMicroSmoothingDE.Name = "sldMicroSmoothingDE";
			this.sldMicroSmoothingDE.ShowScale = false;
			this.sldMicroSmoothingDE.ShowText = true;
			this.sldMicroSmoothingDE.SmallValue = 0.1F;
			this.sldMicroSmoothingDE.TextHeight = 12;
			// 
			// sldWhitePointDE
			// 
			this.sldWhitePointDE.BackColor = System.Drawing.Color.Transparent;
			this.sldWhitePointDE.BigValue = 10F;
			this.sldWhitePointDE.CurrentValue = 0.4F;
			this.sldWhitePointDE.DisableForSmoothing = true;
			resources.ApplyResources(this.sldWhitePointDE, "sldWhitePointDE");
			this.sldWhitePointDE.MaxValue = 100F;
			this.sldWhitePointDE.MinValue = 0F;
			this.sldWhitePointDE.Name = "sldWhitePointDE";
			this.sldWhitePointDE.ShowScale = false;
			this.sldWhitePointDE.ShowText = true;
			this.sldWhitePointDE.SmallValue = 1F;
			this.sldWhitePointDE.TextHeight = 12;
			// 
			// sldBlackPointDE
			// 
			this.sldBlackPointDE.BackColor = System.Drawing.Color.Transparent;
			this.sldBlackPointDE.BigValue = 10F;
			this.sldBlackPointDE.CurrentValue = 0F;
			this.sldBlackPointDE.DisableForSmoothing = true;
			resources.ApplyResources(this.sldBlackPointDE, "sldBlackPointDE");
			this.sldBlackPointDE.MaxValue = 100F;
			this.sldBlackPointDE.MinValue = 0F;
			this.sldBlackPointDE.Name = "sldBlackPointDE";
			this.sldBlackPointDE.ShowScale = false;
			this.sldBlackPointDE.ShowText = true;
			this.sldBlackPointDE.SmallValue = 1F;
			this.sldBlackPointDE.TextHeight = 12;
			// 
			// sldGammaDE
			// 
			this.sldGammaDE.BackColor = System.Drawing.Color.Transparent;
			this.sldGammaDE.BigValue = 10F;
			this.sldGammaDE.CurrentValue = 0.4F;
			this.sldGammaDE.DisableForSmoothing = true;
			resources.ApplyResources(this.sldGammaDE, "sldGammaDE");
			this.sldGammaDE.MaxValue = 125F;
			this.sldGammaDE.MinValue = 0F;
			this.sldGammaDE.Name = "sldGammaDE";
			this.sldGammaDE.ShowScale = false;
			this.sldGammaDE.ShowText = true;
			this.sldGammaDE.SmallValue = 1F;
			this.sldGammaDE.TextHeight = 12;
			// 
			// sldTemperatureDE
			// 
			this.sldTemperatureDE.BackColor = System.Drawing.Color.Transparent;
			this.sldTemperatureDE.BigValue = 4F;
			this.sldTemperatureDE.CurrentValue = 0F;
			this.sldTemperatureDE.DisableForSmoothing = true;
			resources.ApplyResources(this.sldTemperatureDE, "sldTemperatureDE");
			this.sldTemperatureDE.MaxValue = 10F;
			this.sldTemperatureDE.MinValue = -10F;
			this.sldTemperatureDE.Name = "sldTemperatureDE";
			this.sldTemperatureDE.ShowScale = false;
			this.sldTemperatureDE.ShowText = true;
			this.sldTemperatureDE.SmallValue = 0.1F;
			this.sldTemperatureDE.TextHeight = 12;
			// 
			// sldSatHighDE
			// 
			this.sldSatHighDE.BackColor = System.Drawing.Color.Transparent;
			this.sldSatHighDE.BigValue = 4F;
			this.sldSatHighDE.CurrentValue = 0F;
			this.sldSatHighDE.DisableForSmoothing = true;
			resources.ApplyResources(this.sldSatHighDE, "sldSatHighDE");
			this.sldSatHighDE.MaxValue = 10F;
			this.sldSatHighDE.MinValue = -10F;
			this.sldSatHighDE.Name = "sldSatHighDE";
			this.sldSatHighDE.ShowScale = false;
			this.sldSatHighDE.ShowText = true;
			this.sldSatHighDE.SmallValue = 0.1F;
			this.sldSatHighDE.TextHeight = 12;
			// 
			// sldSatShadDE
			// 
			this.sldSatShadDE.BackColor = System.Drawing.Color.Transparent;
			this.sldSatShadDE.BigValue = 10F;
			this.sldSatShadDE.CurrentValue = 0F;
			this.sldSatShadDE.DisableForSmoothing = true;
			resources.ApplyResources(this.sldSatShadDE, "sldSatShadDE");
			this.sldSatShadDE.MaxValue = 10F;
			this.sldSatShadDE.MinValue = -10F;
			this.sldSatShadDE.Name = "sldSatShadDE";
			this.sldSatShadDE.ShowScale = false;
			this.sldSatShadDE.ShowText = true;
			this.sldSatShadDE.SmallValue = 0.1F;
			this.sldSatShadDE.TextHeight = 12;
			// 
			// panelHistogramDE
			// 
			this.panelHistogramDE.BackColor = System.Drawing.Color.White;
			this.panelHistogramDE.Controls.Add(this.histogramControlDE);
			this.panelHistogramDE.ControlType = GarroLio.ECustomControlType.Default;
			resources.ApplyResources(this.panelHistogramDE, "panelHistogramDE");
			this.panelHistogramDE.Name = "panelHistogramDE";
			// 
			// histogramControlDE
			// 
			this.histogramControlDE.BackColor = System.Drawing.Color.Transparent;
			this.histogramControlDE.Border = 0;
			this.histogramControlDE.BorderColor = System.Drawing.Color.Yellow;
			this.histogramControlDE.ImageSize = new System.Drawing.Size(0, 0);
			this.histogramControlDE.ImageValues = null;
			resources.ApplyResources(this.histogramControlDE, "histogramControlDE");
			this.histogramControlDE.Name = "histogramControlDE";
			this.histogramControlDE.Values = null;
			this.histogramControlDE.ValuesLimit = 256;
			// 
			// chkIsPano360
			// 
			this.chkIsPano360.BackColor = System.Drawing.Color.Transparent;
			resources.ApplyResources(this.chkIsPano360, "chkIsPano360");
			this.chkIsPano360.Name = "chkIsPano360";
			this.chkIsPano360.UseVisualStyleBackColor = false;
			this.chkIsPano360.CheckedChanged += new System.EventHandler(this.Check360CheckedChanged);
			// 
			// sldStrengthDE
			// 
			this.sldStrengthDE.BackColor = System.Drawing.Color.Transparent;
			this.sldStrengthDE.BigValue = 10F;
			this.sldStrengthDE.CurrentValue = 0.4F;
			this.sldStrengthDE.DisableForSmoothing = true;
			resources.ApplyResources(this.sldStrengthDE, "sldStrengthDE");
			this.sldStrengthDE.MaxValue = 100F;
			this.sldStrengthDE.MinValue = 0F;
			this.sldStrengthDE.Name = "sldStrengthDE";
			this.sldStrengthDE.ShowScale = false;
			this.sldStrengthDE.ShowText = true;
			this.sldStrengthDE.SmallValue = 1F;
			this.sldStrengthDE.TextHeight = 12;
			// 
			// sldColorSaturationDE
			// 
			this.sldColorSaturationDE.BackColor = System.Drawing.Color.Transparent;
			this.sldColorSaturationDE.BigValue = 10F;
			this.sldColorSaturationDE.CurrentValue = 0.4F;
			this.sldColorSaturationDE.DisableForSmoothing = true;
			resources.ApplyResources(this.sldColorSaturationDE, "sldColorSaturationDE");
			this.sldColorSaturationDE.MaxValue = 100F;
			this.sldColorSaturationDE.MinValue = 0F;
			this.sldColorSaturationDE.Name = "sldColorSaturationDE";
			this.sldColorSaturationDE.ShowScale = false;
			this.sldColorSaturationDE.ShowText = true;
			this.sldColorSaturationDE.SmallValue = 1F;
			this.sldColorSaturationDE.TextHeight = 12;
			// 
			// sldLuminosityDE
			// 
			this.sldLuminosityDE.BackColor = System.Drawing.Color.Transparent;
			this.sldLuminosityDE.BigValue = 4F;
			this.sldLuminosityDE.CurrentValue = 0F;
			this.sldLuminosityDE.DisableForSmoothing = true;
			resources.ApplyResources(this.sldLuminosityDE, "sldLuminosityDE");
			this.sldLuminosityDE.MaxValue = 10F;
			this.sldLuminosityDE.MinValue = -10F;
			this.sldLuminosityDE.Name = "sldLuminosityDE";
			this.sldLuminosityDE.ShowScale = false;
			this.sldLuminosityDE.ShowText = true;
			this.sldLuminosityDE.SmallValue = 0.1F;
			this.sldLuminosityDE.TextHeight = 12;
			// 
			// dclToneSettings
			// 
			this.dclToneSettings.BackColor = System.Drawing.Color.Transparent;
			this.dclToneSettings.ButtonSize = new System.Drawing.Size(174, 18);
			resources.ApplyResources(this.dclToneSettings, "dclToneSettings");
			this.dclToneSettings.Controls.Add(this.sldBlackPointDE);
			this.dclToneSettings.Controls.Add(this.sldWhitePointDE);
			this.dclToneSettings.Controls.Add(this.sldGammaDE);
			this.dclToneSettings.Expanded = false;
			this.dclToneSettings.ImageIcon = null;
			this.dclToneSettings.Name = "dclToneSettings";
			this.dclToneSettings.ShowIcon = false;
			this.dclToneSettings.SizeOriginal = new System.Drawing.Size(284, 160);
			// 
			// dclColorSettings
			// 
			this.dclColorSettings.BackColor = System.Drawing.Color.Transparent;
			this.dclColorSettings.ButtonSize = new System.Drawing.Size(174, 18);
			resources.ApplyResources(this.dclColorSettings, "dclColorSettings");
			this.dclColorSettings.Controls.Add(this.sldSatHighDE);
			this.dclColorSettings.Controls.Add(this.sldSatShadDE);
			this.dclColorSettings.Controls.Add(this.sldTemperatureDE);
			this.dclColorSettings.Expanded = false;
			this.dclColorSettings.ImageIcon = null;
			this.dclColorSettings.Name = "dclColorSettings";
			this.dclColorSettings.ShowIcon = false;
			this.dclColorSettings.SizeOriginal = new System.Drawing.Size(284, 160);
			// 
			// dclSmoothingSettings
			// 
			this.dclSmoothingSettings.BackColor = System.Drawing.Color.Transparent;
			this.dclSmoothingSettings.ButtonSize = new System.Drawing.Size(174, 18);
			resources.ApplyResources(this.dclSmoothingSettings, "dclSmoothingSettings");
			this.dclSmoothingSettings.Controls.Add(this.sldMicroSmoothingDE);
			this.dclSmoothingSettings.Controls.Add(this.sldHighSmoothDE);
			this.dclSmoothingSettings.Controls.Add(this.sldShadSmoothDE);
			this.dclSmoothingSettings.Controls.Add(this.sldShadClipDE);
			this.dclSmoothingSettings.Controls.Add(this.chkIsPano360);
			this.dclSmoothingSettings.Expanded = false;
			this.dclSmoothingSettings.ImageIcon = null;
			this.dclSmoothingSettings.Name = "dclSmoothingSettings";
			this.dclSmoothingSettings.ShowIcon = false;
			this.dclSmoothingSettings.SizeOriginal = new System.Drawing.Size(284, 224);
			// 
			// ctrlLightSmoothing
			// 
			this.ctrlLightSmoothing.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(230)))), ((int)(((byte)(230)))), ((int)(((byte)(230)))));
			this.ctrlLightSmoothing.IsPreset = true;
			this.ctrlLightSmoothing.LightSmoothing = 4;
			resources.ApplyResources(this.ctrlLightSmoothing, "ctrlLightSmoothing");
			this.ctrlLightSmoothing.Name = "ctrlLightSmoothing";
			// 
			// DetailsEnhancerControl
			// 
			this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(230)))), ((int)(((byte)(230)))), ((int)(((byte)(230)))));
			this.Controls.Add(this.ctrlLightSmoothing);
			this.Controls.Add(this.dclSmoothingSettings);
			this.Controls.Add(this.dclColorSettings);
			this.Controls.Add(this.dclToneSettings);
			this.Controls.Add(this.sldLuminosityDE);
			this.Controls.Add(this.sldColorSaturationDE);
			this.Controls.Add(this.sldStrengthDE);
			this.Controls.Add(this.panelHistogramDE);
			this.Controls.Add(this.sldMicroContrastDE);
			resources.ApplyResources(this, "$this");
			this.Name = "DetailsEnhancerControl";
			this.panelHistogramDE.ResumeLayout(false);
			this.dclToneSettings.ResumeLayout(false);
			this.dclColorSettings.ResumeLayout(false);
			this.dclSmoothingSettings.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		#endregion

		#region Event Handlers

		/// <summary>
		/// Reads every control back into settings, not just the checkbox, then notifies listeners.
		/// </summary>
		private void Check360CheckedChanged(object sender, EventArgs e)
		{
			SetSettingsValue();
			NotifySettingsChanged();
		}

		void expandedChanging(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Reflows the panel when a disclosure control toggles; the sender must be a
		/// DisclosureControl or the cast throws.
		/// </summary>
		void ExpandedChanged(object sender, EventArgs e)
		{
			// DisclosureControl that send a changed events
			DisclosureControl control = (DisclosureControl)sender;
			int heightDelta;
			// Calculate the new size of the control
			Size sizeExpanded = control.GetSize(control.Expanded);
			// The delta is the height in the new state minus the height in the old one: positive
			// on expand, negative on collapse. For example, new 160 and old 20 move every lower
			// control down 140.
			heightDelta = sizeExpanded.Height - control.GetSize(!control.Expanded).Height;

			Control bottomControl = this.Controls[0];
			// Only controls whose top is strictly below the toggled panel's top are moved. The
			// loop also finds the lowest bottom edge after the move, which becomes this control's
			// height.
			foreach (Control lControl in this.Controls)
			{
				if (lControl.Top > control.Top)
				{

					lControl.Top += heightDelta;
				}
				if (lControl.Bottom > bottomControl.Bottom)
				{
					bottomControl = lControl;
				}
			}

			this.Size = new Size(this.Size.Width, bottomControl.Bottom);

			if (this.Parent != null)
				this.Parent.Refresh();

			// Skipped while restoringStickySettings is set.
			SaveStickySettings();

			if (ExpandedStateChanged != null)
				ExpandedStateChanged(this, null);
		}

		private void SetSmoothingEnability()
		{
		}
		#endregion

		/// <summary>
		/// Runs only while RegisterSettingsChangedHook is in effect, and pushes the whole control
		/// state into settings before notifying.
		/// </summary>
		private void LightCheckedChanged(object sender, EventArgs e)
		{
			SetSmoothingEnability();
			SetSettingsValue();
			NotifySettingsChanged();
		}
	}
}
