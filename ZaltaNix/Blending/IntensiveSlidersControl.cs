/*
 * Presents three blending sliders (strength, color saturation and radius) as properties and raises
 * SettingsChanged when one of them moves after the control has loaded. The constructor gives two
 * of the sliders a one-decimal label formatter. OnLoad attaches the shared change handler and the
 * tooltips, and SetSliderValuesFromSettings fills the sliders from stored settings.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using GarroLio;

namespace ZaltaNix.Blending
{
	/// <summary>
	/// Summary description for IntensiveSlidersControl.
	/// </summary>
	public class IntensiveSlidersControl : System.Windows.Forms.UserControl
	{
        private Panel pnlMain;
        private KSlider sldColorSaturation;
        private KSlider sldRadius;
        private KSlider sldStrength;

		/// <summary>
		/// Required designer variable.
		/// </summary>
        private Container components = null;
	
        #region events
        private QuarevelEvents.SettingsChangedHandler settingsChanged;
        public event QuarevelEvents.SettingsChangedHandler SettingsChanged
        {
            // Synchronized accessors lock on this control while the delegate is combined or
            // removed.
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

        private void FireSettingsChangedEvent(bool manual)
        {
            if (settingsChanged != null)
            {
                settingsChanged(manual);
            }
        }
        private void FireSettingsChangedEvent()
        {
            FireSettingsChangedEvent(true);
        }
        #endregion

        #region ToolTipInstance
        private ToolTip toolTip;
        /// <summary>
        /// The tooltip is built on first read. TooltipDisposed clears the field when the tooltip is
        /// disposed, so the next read creates a new one.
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
        /// The designer gives Strength and ColorSaturation a range of -10 to 10 in steps of 0.1.
        /// </summary>
        public float Strength
        {
            get
            {
                return sldStrength.CurrentValue;
            }
            set
            {
                sldStrength.CurrentValue = value;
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

        /// <summary>
        /// The radius slider runs from 10 to 70 in whole steps, and the getter's cast truncates, so
        /// a slider value of 23.7 reads as 23.
        /// </summary>
        public int Radius
        {
            get
            {
                return (int)sldRadius.CurrentValue;
            }
            set
            {
                sldRadius.CurrentValue = value;
            }
        }
        /// <summary>
        /// Formats with one decimal in the current culture, so 2.5 shows as "2.5" and 10 as "10.0".
        /// </summary>
        protected static string GetFloatValue(float sliderValue)
        {
            return string.Format("{0:f1}", sliderValue);
        }
        #endregion

        public IntensiveSlidersControl()
        {
            InitializeComponent();
            // Only the strength and saturation sliders get the formatter; the radius slider keeps
            // its own LabelFunction setting.
            KSlider.SliderLabelFunction func = new KSlider.SliderLabelFunction(GetFloatValue);
            this.sldColorSaturation.LabelFunction = func;
            this.sldStrength.LabelFunction = func;
        }

        /// <summary>
        /// Ensures SetToolTips applies its texts once, whether a caller or OnLoad reaches it first.
        /// </summary>
        bool tpSet;
        public void SetToolTips()
        {
            if (tpSet) return;
            ToolTip tp = this.ToolTipInstance;
            tp.SetToolTip(this.sldRadius, LocalText.TooltipIntensiveRadius);
            tp.SetToolTip(this.sldStrength, LocalText.TooltipBlendingStrength);
            tp.SetToolTip(this.sldColorSaturation, LocalText.TooltipColorSaturation);
            tpSet = true;
        }
        /// <summary>
        /// Before OnLoad no slider handler is attached, so writes made through this method at that
        /// point cannot raise SettingsChanged from here.
        /// </summary>
        public void SetSliderValuesFromSettings(AldeFen.Processing.Settings.BlendingSettings settings)
        {
            this.Strength = settings.IntensiveStrength;
            this.ColorSaturation = settings.IntensiveColorSaturation;
            this.Radius = settings.IntensiveRadius;
        }

        /// <summary>
        /// Attaching the handlers at load keeps the designer-time and constructor-time slider
        /// settings from raising SettingsChanged.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            this.sldStrength.SliderValueChanged += new KSlider.SliderValueHandler(this.SliderValueChanged);
            this.sldColorSaturation.SliderValueChanged += new KSlider.SliderValueHandler(this.SliderValueChanged);
            this.sldRadius.SliderValueChanged += new KSlider.SliderValueHandler(this.SliderValueChanged);
            SetToolTips();
        }

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            // The tooltip is disposed whether or not disposing is true, and TooltipDisposed clears
            // the field as well.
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(IntensiveSlidersControl));
            this.pnlMain = new System.Windows.Forms.Panel();
            this.sldRadius = new KSlider();
            this.sldColorSaturation = new KSlider();
            this.sldStrength = new KSlider();
            this.pnlMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlMain
            // 
            this.pnlMain.BackColor = System.Drawing.Color.Transparent;
            this.pnlMain.Controls.Add(this.sldRadius);
            this.pnlMain.Controls.Add(this.sldColorSaturation);
            this.pnlMain.Controls.Add(this.sldStrength);
            resources.ApplyResources(this.pnlMain, "pnlMain");
            this.pnlMain.Name = "pnlMain";
            // 
            // sldRadius
            // 
            this.sldRadius.BackColor = System.Drawing.Color.Transparent;
            this.sldRadius.BigValue = 10F;
            this.sldRadius.CurrentValue = 0.4F;
            this.sldRadius.DisableForSmoothing = true;
            resources.ApplyResources(this.sldRadius, "sldRadius");
            this.sldRadius.MaxValue = 70F;
            this.sldRadius.MinValue = 10F;
            this.sldRadius.Name = "sldRadius";
            this.sldRadius.ShowScale = false;
            this.sldRadius.ShowText = true;
            this.sldRadius.SmallValue = 1F;
            this.sldRadius.TextHeight = 15;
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
            // sldStrength
            // 
            this.sldStrength.BackColor = System.Drawing.Color.Transparent;
            this.sldStrength.BigValue = 3F;
            this.sldStrength.CurrentValue = 0F;
            this.sldStrength.DisableForSmoothing = true;
            resources.ApplyResources(this.sldStrength, "sldStrength");
            this.sldStrength.MaxValue = 10F;
            this.sldStrength.MinValue = -10F;
            this.sldStrength.Name = "sldStrength";
            this.sldStrength.ShowScale = false;
            this.sldStrength.ShowText = true;
            this.sldStrength.SmallValue = 0.1F;
            this.sldStrength.TextHeight = 15;
            // 
            // IntensiveSlidersControl
            // 
            this.BackColor = System.Drawing.Color.FromArgb(190, 190, 190);
            this.Controls.Add(this.pnlMain);
            this.Name = "IntensiveSlidersControl";
            resources.ApplyResources(this, "$this");
            this.pnlMain.ResumeLayout(false);
            this.ResumeLayout(false);

		}
		#endregion

        #region events handling
        /// <summary>
        /// All three sliders share this handler and report manual as true through the parameterless
        /// overload, without saying which slider moved.
        /// </summary>
        private void SliderValueChanged(object obj, SliderArgs args)
        {
            FireSettingsChangedEvent();
        }
        #endregion
    }
}
