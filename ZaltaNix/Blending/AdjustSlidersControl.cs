/*
 * Presents seven blending adjustment sliders and a panorama checkbox, exposes each value as a
 * property, and turns edits into a single SettingsChanged notification. The constructor gives
 * every slider the same one-decimal label formatter. OnLoad then hooks all slider changes to
 * SliderValueChanged and applies the tooltips, while the checkbox handler is hooked earlier,
 * inside InitializeComponent. SetSliderValuesFromSettings pushes stored settings into the
 * controls. SetIsPanoEnability may be called from another thread because it marshals itself onto
 * the control's thread.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using GarroLio;

namespace ZaltaNix.Blending
{
	/// <summary>
	/// Summary description for AdjustSlidersControl.
	/// </summary>
	public class AdjustSlidersControl : System.Windows.Forms.UserControl
	{
        private Panel pnlMain;
        private KSlider sldBlendingPoint;
        private KSlider sldColorSaturation;

        private KSlider sldWhiteClip;
        private KSlider sldShadows;
        private KSlider sldBlackClip;
        private KCheckBox chkImage360;
        private KSlider sldMidtone;
        private KSlider sldAccentuation;

		/// <summary>
		/// Required designer variable.
		/// </summary>
        private Container components = null;
	
        #region events
        /// <summary>
        /// Backing delegate for SettingsChanged; it stays null until a subscriber is added, which
        /// FireSettingsChangedEvent checks before calling it.
        /// </summary>
        private QuarevelEvents.SettingsChangedHandler settingsChanged;
        public event QuarevelEvents.SettingsChangedHandler SettingsChanged
        {
            // Synchronized on an instance accessor locks on this control, so concurrent subscribe
            // and unsubscribe calls are serialized.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                this.settingsChanged += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                this.settingsChanged -= value;
            }
        }

        /// <summary>
        /// Invokes the subscribers with the given flag and does nothing when there are none; both
        /// handlers in this control pass true.
        /// </summary>
        private void FireSettingsChangedEvent(bool manual)
        {
            if (settingsChanged != null)
            {
                settingsChanged(manual);
            }
        }
        /// <summary>
        /// Equivalent to passing true; the handlers in this control call the bool overload
        /// directly.
        /// </summary>
        private void FireSettingsChangedEvent()
        {
                FireSettingsChangedEvent(true);
        }
        #endregion

        #region ToolTipInstance
        private ToolTip toolTip;
        /// <summary>
        /// The tooltip is created lazily on first read. The Disposed hook clears the field, so the
        /// next read builds a fresh tooltip instead of returning a disposed one. A tooltip assigned
        /// through the setter is stored as is, without that hook.
        /// </summary>
        public ToolTip ToolTipInstance
        {
            get
            {
                if (toolTip == null)
                {
                    toolTip = new ToolTip();
                    toolTip.Disposed += new EventHandler(TooltipDisposed);
                }
                return toolTip;
            }
            set
            {
                toolTip = value;
            }
        }
        private void TooltipDisposed(object sender, EventArgs e)
        {
            toolTip = null;
        }
        #endregion

        #region properties
        /// <summary>
        /// Reads and writes the slider directly and keeps no copy here; the designer gives this
        /// slider a range of -10 to 10 with a small step of 0.1.
        /// </summary>
        public float BlendingPoint
        {
            get
            {
                return sldBlendingPoint.CurrentValue;
            }
            set
            {
                sldBlendingPoint.CurrentValue = value;
            }
        }

        public float ColorSaturation
        {
            get
            {
                return sldColorSaturation.CurrentValue;
            }
            set
            {
                sldColorSaturation.CurrentValue = value;
            }
        }

        public float Accentuation
        {
            get
            {
                return sldAccentuation.CurrentValue;
            }
            set
            {
                sldAccentuation.CurrentValue = value;
            }
        }

        /// <summary>
        /// Shadows, WhiteClip and BlackClip use sliders that the designer sets from 0 to 10, so
        /// negative values fall outside their configured range.
        /// </summary>
        public float Shadows
        {
            get
            {
                return sldShadows.CurrentValue;
            }
            set
            {
                sldShadows.CurrentValue = value;
            }
        }

        public float WhiteClip
        {
            get
            {
                return sldWhiteClip.CurrentValue;
            }
            set
            {
                sldWhiteClip.CurrentValue = value;
            }
        }
       public float BlackClip
        {
            get
            {
                return sldBlackClip.CurrentValue;
            }
            set
            {
                sldBlackClip.CurrentValue = value;
            }
        }

       /// <summary>
       /// Midtone spans -10 to 10 like BlendingPoint, but its large step is 4 rather than 3.
       /// </summary>
       public float Midtone
       {
           get
           {
               return sldMidtone.CurrentValue;
           }
           set
           {
               sldMidtone.CurrentValue = value;
           }
       }

        /// <summary>
        /// Setting this changes Checked, and Image360CheckedChanged, hooked since
        /// InitializeComponent, forwards any CheckedChanged the checkbox raises as
        /// SettingsChanged(true).
        /// </summary>
        public bool Is360
        {
            get
            {
                return chkImage360.Checked;
            }
            set
            {
                chkImage360.Checked = value;
            }
        }
        /// <summary>
        /// This label formatter is shared by all seven sliders and gives one decimal in the current
        /// culture, so 3.14159 shows as "3.1" and -10 as "-10.0".
        /// </summary>
        protected static string GetFloatValue(float sliderValue)
        {
            return string.Format("{0:f1}", sliderValue); 
        }
        #endregion

        /// <summary>
        /// InitializeComponent must run first because it creates the sliders that the formatter is
        /// assigned to.
        /// </summary>
        public AdjustSlidersControl()
        {
            InitializeComponent();

            KSlider.SliderLabelFunction func = new KSlider.SliderLabelFunction(GetFloatValue);
            this.sldAccentuation.LabelFunction = func;
            this.sldBlackClip.LabelFunction = func;
            this.sldBlendingPoint.LabelFunction = func;
            this.sldColorSaturation.LabelFunction = func;
            this.sldMidtone.LabelFunction = func;
            this.sldShadows.LabelFunction = func;
            this.sldWhiteClip.LabelFunction = func;
        }

        /// <summary>
        /// Guards SetToolTips so the texts are applied once, even though OnLoad calls it and
        /// callers may call it earlier.
        /// </summary>
        bool tpSet;
        public void SetToolTips()
        {
            if (tpSet) return;
            // Reading ToolTipInstance creates the tooltip on first use.
            ToolTip tp = this.ToolTipInstance;
            tp.SetToolTip(this.sldAccentuation, LocalText.TextToolTipAdjustAccentuation);
            tp.SetToolTip(this.sldBlendingPoint, LocalText.TextToolTipAdjustBlendingPoint);
            tp.SetToolTip(this.sldShadows, LocalText.TextToolTipAdjustShadows);
            tp.SetToolTip(this.sldWhiteClip, LocalText.TextToolTipAdjustWhiteClip);
            tp.SetToolTip(this.sldBlackClip, LocalText.TextToolTipAdjustBlackClip);
            tp.SetToolTip(this.sldMidtone, LocalText.TextToolTipAdjustMidtonesAdjustment);
            tp.SetToolTip(this.chkImage360, LocalText.TooltipChkPano);
            tp.SetToolTip(this.sldColorSaturation, LocalText.TooltipColorSaturation);
            tpSet = true;
        }
        /// <summary>
        /// The slider handlers are attached here rather than in the constructor. Slider changes
        /// made before the control loads, such as an early SetSliderValuesFromSettings, therefore
        /// reach no slider handler.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            this.sldBlendingPoint.SliderValueChanged += new KSlider.SliderValueHandler(this.SliderValueChanged);
            this.sldColorSaturation.SliderValueChanged += new KSlider.SliderValueHandler(this.SliderValueChanged);

            this.sldAccentuation.SliderValueChanged += new KSlider.SliderValueHandler(this.SliderValueChanged);
            this.sldShadows.SliderValueChanged += new KSlider.SliderValueHandler(this.SliderValueChanged);
            this.sldWhiteClip.SliderValueChanged += new KSlider.SliderValueHandler(this.SliderValueChanged);
            this.sldBlackClip.SliderValueChanged += new KSlider.SliderValueHandler(this.SliderValueChanged);
            this.sldMidtone.SliderValueChanged += new KSlider.SliderValueHandler(this.SliderValueChanged);

            SetToolTips();
        }

        #region SetValues
        /// <summary>
        /// Copies eight stored values into the controls through the properties above. Whether the
        /// slider writes notify anyone depends on OnLoad having run, while the Is360 write can
        /// reach Image360CheckedChanged at any time.
        /// </summary>
        public void SetSliderValuesFromSettings(AldeFen.Processing.Settings.BlendingSettings settings)
        {
            this.BlendingPoint = settings.AdjustBlendingPoint;
            this.ColorSaturation = settings.AdjustColorSaturation;
            this.Accentuation = settings.AdjustAccentuation;
            this.Shadows = settings.AdjustShadows;
            this.WhiteClip = settings.AdjustWhiteClip;
            this.BlackClip = settings.AdjustBlackClip;
            this.Midtone = settings.AdjustMidtone;
            this.Is360 = settings.Is360;
        }
        #endregion

        /// <summary>
        /// When InvokeRequired, the call re-enters itself on the control's thread through Invoke,
        /// which waits for it to finish. Disabling the checkbox also unchecks it, so an unavailable
        /// option does not stay checked.
        /// </summary>
        public void SetIsPanoEnability(bool enable)
        {
            if (this.InvokeRequired)
            {
                BoolHandler handler = new BoolHandler(SetIsPanoEnability);
                this.Invoke(handler, new object[] { enable });
                return;
            }
            chkImage360.Enabled = enable;
            if (!enable)
            {
                chkImage360.Checked = false;
            }
        }

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
            // components is disposed only when disposing is true.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            // The tooltip is disposed on both paths. Its Disposed event also runs TooltipDisposed,
            // and the field is cleared again afterwards either way.
            if (toolTip != null)
            {
                toolTip.Dispose();
            }
            toolTip = null;
			base.Dispose( disposing );
		}

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AdjustSlidersControl));
            this.pnlMain = new System.Windows.Forms.Panel();
            this.chkImage360 = new KCheckBox();
            this.sldMidtone = new KSlider();
            this.sldBlackClip = new KSlider();
            this.sldWhiteClip = new KSlider();
            this.sldShadows = new KSlider();
            this.sldAccentuation = new KSlider();
            this.sldColorSaturation = new KSlider();
            this.sldBlendingPoint = new KSlider();
            this.pnlMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlMain
            // 
            this.pnlMain.BackColor = System.Drawing.Color.Transparent;
            this.pnlMain.Controls.Add(this.chkImage360);
            this.pnlMain.Controls.Add(this.sldMidtone);
            this.pnlMain.Controls.Add(this.sldBlackClip);
            this.pnlMain.Controls.Add(this.sldWhiteClip);
            this.pnlMain.Controls.Add(this.sldShadows);
            this.pnlMain.Controls.Add(this.sldAccentuation);
            this.pnlMain.Controls.Add(this.sldColorSaturation);
            this.pnlMain.Controls.Add(this.sldBlendingPoint);
            resources.ApplyResources(this.pnlMain, "pnlMain");
            this.pnlMain.Name = "pnlMain";
            // 
            // chkImage360
            // 
            this.chkImage360.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.chkImage360, "chkImage360");
            this.chkImage360.Name = "chkImage360";
            this.chkImage360.UseVisualStyleBackColor = false;
            this.chkImage360.CheckedChanged += new System.EventHandler(this.Image360CheckedChanged);
            // 
            // sldMidtone
            // 
            this.sldMidtone.BackColor = System.Drawing.Color.Transparent;
            this.sldMidtone.BigValue = 4F;
            this.sldMidtone.CurrentValue = 0F;
            this.sldMidtone.DisableForSmoothing = true;
            resources.ApplyResources(this.sldMidtone, "sldMidtone");
            this.sldMidtone.MaxValue = 10F;
            this.sldMidtone.MinValue = -10F;
            this.sldMidtone.Name = "sldMidtone";
            this.sldMidtone.ShowScale = false;
            this.sldMidtone.ShowText = true;
            this.sldMidtone.SmallValue = 0.1F;
            this.sldMidtone.TextHeight = 15;
            // 
            // sldBlackClip
            // 
            this.sldBlackClip.BackColor = System.Drawing.Color.Transparent;
            this.sldBlackClip.BigValue = 3F;
            this.sldBlackClip.CurrentValue = 0F;
            this.sldBlackClip.DisableForSmoothing = true;
            resources.ApplyResources(this.sldBlackClip, "sldBlackClip");
            this.sldBlackClip.MaxValue = 10F;
            this.sldBlackClip.MinValue = 0F;
            this.sldBlackClip.Name = "sldBlackClip";
            this.sldBlackClip.ShowScale = false;
            this.sldBlackClip.ShowText = true;
            this.sldBlackClip.SmallValue = 0.1F;
            this.sldBlackClip.TextHeight = 15;
            // 
            // sldWhiteClip
            // 
            this.sldWhiteClip.BackColor = System.Drawing.Color.Transparent;
            this.sldWhiteClip.BigValue = 3F;
            this.sldWhiteClip.CurrentValue = 0F;
            this.sldWhiteClip.DisableForSmoothing = true;
            resources.ApplyResources(this.sldWhiteClip, "sldWhiteClip");
            this.sldWhiteClip.MaxValue = 10F;
            this.sldWhiteClip.MinValue = 0F;
            this.sldWhiteClip.Name = "sldWhiteClip";
            this.sldWhiteClip.ShowScale = false;
            this.sldWhiteClip.ShowText = true;
            this.sldWhiteClip.SmallValue = 0.1F;
            this.sldWhiteClip.TextHeight = 15;
            // 
            // sldShadows
            // 
            this.sldShadows.BackColor = System.Drawing.Color.Transparent;
            this.sldShadows.BigValue = 3F;
            this.sldShadows.CurrentValue = 0F;
            this.sldShadows.DisableForSmoothing = true;
            resources.ApplyResources(this.sldShadows, "sldShadows");
            this.sldShadows.MaxValue = 10F;
            this.sldShadows.MinValue = 0F;
            this.sldShadows.Name = "sldShadows";
            this.sldShadows.ShowScale = false;
            this.sldShadows.ShowText = true;
            this.sldShadows.SmallValue = 0.1F;
            this.sldShadows.TextHeight = 15;
            // 
            // sldAccentuation
            // 
            this.sldAccentuation.BackColor = System.Drawing.Color.Transparent;
            this.sldAccentuation.BigValue = 3F;
            this.sldAccentuation.CurrentValue = 0F;
            this.sldAccentuation.DisableForSmoothing = true;
            resources.ApplyResources(this.sldAccentuation, "sldAccentuation");
            this.sldAccentuation.MaxValue = 10F;
            this.sldAccentuation.MinValue = -10F;
            this.sldAccentuation.Name = "sldAccentuation";
            this.sldAccentuation.ShowScale = false;
            this.sldAccentuation.ShowText = true;
            this.sldAccentuation.SmallValue = 0.1F;
            this.sldAccentuation.TextHeight = 15;
            // 
            // sldColorSaturation
            // 
            this.sldColorSaturation.BackColor = System.Drawing.Color.Transparent;
            this.sldColorSaturation.BigValue = 3F;
            this.sldColorSaturation.CurrentValue = 0F;
            this.sldColorSaturation.DisableForSmoothing = true;
            resources.ApplyResources(this.sldColorSaturation, "sldColorSaturation");
            this.sldColorSaturation.MaxValue = 10F;
            this.sldColorSaturation.MinValue = -10F;
            this.sldColorSaturation.Name = "sldColorSaturation";
            this.sldColorSaturation.ShowScale = false;
            this.sldColorSaturation.ShowText = true;
            this.sldColorSaturation.SmallValue = 0.1F;
            this.sldColorSaturation.TextHeight = 15;
            // 
            // sldBlendingPoint
            // 
            this.sldBlendingPoint.BackColor = System.Drawing.Color.Transparent;
            this.sldBlendingPoint.BigValue = 3F;
            this.sldBlendingPoint.CurrentValue = 0F;
            this.sldBlendingPoint.DisableForSmoothing = true;
            resources.ApplyResources(this.sldBlendingPoint, "sldBlendingPoint");
            this.sldBlendingPoint.MaxValue = 10F;
            this.sldBlendingPoint.MinValue = -10F;
            this.sldBlendingPoint.Name = "sldBlendingPoint";
            this.sldBlendingPoint.ShowScale = false;
            this.sldBlendingPoint.ShowText = true;
            this.sldBlendingPoint.SmallValue = 0.1F;
            this.sldBlendingPoint.TextHeight = 15;
            // 
            // AdjustSlidersControl
            // 
            this.BackColor = System.Drawing.Color.FromArgb(190, 190, 190);
            this.Controls.Add(this.pnlMain);
            this.Name = "AdjustSlidersControl";
            resources.ApplyResources(this, "$this");
            this.pnlMain.ResumeLayout(false);
            this.ResumeLayout(false);

		}
		#endregion

        #region events handling
        /// <summary>
        /// Every slider funnels into this one handler, so subscribers learn that something changed
        /// but not which value; they must read the properties to get the new state.
        /// </summary>
        private void SliderValueChanged(object obj, SliderArgs args)
        {
            FireSettingsChangedEvent(true);
        }

        /// <summary>
        /// Reports any CheckedChanged, whether from a click or from Is360 and SetIsPanoEnability,
        /// with manual set to true.
        /// </summary>
        private void Image360CheckedChanged(object sender, EventArgs e)
        {
            FireSettingsChangedEvent(true);
        }
        #endregion

        #region Specials
        /// <summary>
        /// Signature that SetIsPanoEnability needs so Invoke can call it back with its bool
        /// argument.
        /// </summary>
        private delegate void BoolHandler(bool b);
        #endregion
    }
}
