/*
 * Base panel for tone-mapping editors: it holds a ToneMappingSettings object, converts between
 * slider positions and displayed clip and gamma values, and raises SettingsChanged when slider
 * changes are copied into the settings. Subclasses override SetSliderValues to push settings into
 * the sliders when CurrentSettings is assigned, and SetSettingsValue to read them back before
 * SettingsChanged fires. On the first runtime load it records two layouts of its child controls:
 * one as designed, and one with everything below the histogram panel moved up by the panel's
 * height. SetCtrlSize switches between the two according to ShowHistogram and fits the control's
 * height to the visible children.
 */
namespace ZaltaNix.ToneMapping {
    using ZaltaNix;
    using System;
    using System.ComponentModel;
    using System.ComponentModel.Design.Serialization;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Windows.Forms;
    using AldeFen;
    using AldeFen.Processing.Settings;
    using GarroLio;
    using System.Resources;
    using AldeFen.Processing;

    public class ToneMappingControl: UserControl {
        private System.Windows.Forms.ToolTip tpInstance;
        protected RoundedPanel panelHistogram;
        private HistogramControl histogramControlDE;
        /// <summary>
        /// Created on first read; the Disposed handler clears the field, so a later read builds a
        /// new ToolTip instead of returning a disposed one.
        /// </summary>
        public ToolTip ToolTipInstance {
            get {
                if (this.tpInstance == null) {
                    this.tpInstance = new ToolTip();
                    this.tpInstance.Disposed += new EventHandler(this.TooltipDisposed);
                }
                return this.tpInstance;
            }
            set { this.tpInstance = value; }
        }
        private void TooltipDisposed(object sender, EventArgs e) {
            this.tpInstance = null;
        }
        #region Protected methods
        /// <summary>
        /// The slider value is truncated to an int before conversion, then scaled by ClipMultiplier
        /// and shown with three decimals and a percent sign.
        /// </summary>
        protected static string GetClippedValue(float sliderValue) {
            return string.Format("{0:f3}%", InteropPM.SliderToParam((int) sliderValue, (double) ClipPowerOf2) * ClipMultiplier);
        }

        /// <summary>
        /// Divides by the same ClipMultiplier that GetClippedValue multiplies by, and passes the
        /// reciprocal of ClipPowerOf2 instead of ClipPowerOf2 itself.
        /// </summary>
        protected static float GetSliderValueForClip(float clippedValue) {
            return InteropPM.ParamToSlider(clippedValue / ClipMultiplier, (double)1 / ClipPowerOf2);
        }
        protected static string GetFloatValue(float sliderValue) {
            return string.Format("{0:f1}", sliderValue);
        }

        /// <summary>
        /// With GammaMultiplier = ln 2 / 50 this is 2^((50 - s) / 50): slider 50 gives 1.00, slider
        /// 0 gives 2.00 and slider 100 gives 0.50.
        /// </summary>
        protected static string GetGammaValue(float sliderValue) {
            return string.Format("{0:f2}", Math.Exp((GammaMax - sliderValue) * GammaMultiplier));
        }

        /// <summary>
        /// Inverse of GetGammaValue: gamma 2 gives 50 - ln 2 / (ln 2 / 50) = 0. Gamma must be
        /// positive, since Math.Log returns NaN for negatives and negative infinity for zero.
        /// </summary>
        protected static float GetSliderValueForGamma(float gammaValue) {
            return GammaMax - ((float)Math.Log(gammaValue) / GammaMultiplier);
        }
        #endregion
        #region Private methods
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ToneMappingControl));
            this.panelHistogram = new RoundedPanel();
            this.histogramControlDE = new HistogramControl();
            this.panelHistogram.SuspendLayout();
            this.SuspendLayout();
            //
            // panelHistogram
            //
            this.panelHistogram.BackColor = Color.FromArgb(190, 190, 190);
            this.panelHistogram.Controls.Add(this.histogramControlDE);
            this.panelHistogram.ControlType = ECustomControlType.SliderPanel;
            resources.ApplyResources(this.panelHistogram, "panelHistogram");
            this.panelHistogram.Name = "panelHistogram";
            //
            // histogramControlDE
            //
            this.histogramControlDE.BackColor = Color.FromArgb(230, 230, 230);
            this.histogramControlDE.Border = 0;
            this.histogramControlDE.BorderColor = Color.Yellow;
            this.histogramControlDE.ImageSize = new Size(0, 0);
            this.histogramControlDE.ImageValues = null;
            resources.ApplyResources(this.histogramControlDE, "histogramControlDE");
            this.histogramControlDE.Name = "histogramControlDE";
            this.histogramControlDE.Values = null;
            this.histogramControlDE.ValuesLimit = 256;
            //
            // ToneMappingControl
            //
            this.BackColor = Color.FromArgb(190, 190, 190);
            this.Controls.Add(this.panelHistogram);
            this.Name = "ToneMappingControl";
            resources.ApplyResources(this, "$this");
            this.panelHistogram.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion
        #region Constants
        private const int GammaMax = 50;
        private const float ClipMultiplier = 0.00005f;
        private const float ClipPowerOf2 = 1.58f;
        #endregion
        #region Public events
        public event QuarevelEvents.SettingsChangedHandler SettingsChanged;
        #endregion
        #region Protected data
        protected ToneMappingSettings settings;
        #endregion
        #region Public methods
        public virtual void SetSliderValues() {
        }
        #endregion
        #region Public properties
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public ToneMappingSettings CurrentSettings {
            get {
                return this.settings;
            }
            set {
                this.settings = value;
                this.SetSliderValues();
            }
        }

        public virtual HistogramControl Histogram {
            get {
                return null;
            }
            set { }
        }

        public virtual Panel HistogramPanel {
            get {
                return this.panelHistogram;
            }
            set { this.panelHistogram = (RoundedPanel) value; }
        }

        /// <summary>
        /// SetCtrlSize reads this getter, so in this class the shrunk layout is the one applied.
        /// </summary>
        public virtual bool ShowHistogram {
            get { return false; }
            set {
                this.panelHistogram.Visible = false;
                this.SetCtrlSize();
            }
        }
        #endregion
        #region Protected properties
        /// <summary>
        /// DesignMode alone is false inside constructors and for nested controls, so the
        /// design-time license usage mode is checked as well.
        /// </summary>
        protected bool InDesignMode {
            get { return (this.DesignMode || LicenseManager.UsageMode == LicenseUsageMode.Designtime); }
        }
        #endregion
        #region Protected methods
        protected virtual void SetSettingsValue() {
        }
        #endregion
        #region Constructor
        public ToneMappingControl() {
            // Subclasses build their own histogram panel and hand it over in panelHistogram.
            if (this.GetType() == typeof(ToneMappingControl)) {
                this.InitializeComponent();
            }
        }
        #endregion
        #region Protected events (OnXXX)
        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            if (this.InDesignMode) {
                return;
            }
            // Runs only once, because the arrays stay non-null afterwards. For example, with the
            // histogram panel at Y 10 and 80 high, a control at Y 100 is stored as Y 20 in the
            // shrunk layout, while controls at or above Y 10 keep their place.
            if (this.locationsNormal == null) {
                this.locationsNormal = new Point[this.Controls.Count];
                this.locationsShrinked = new Point[this.Controls.Count];
                // Both arrays are indexed by position in Controls, so SetCtrlSize relies on the
                // children and their order staying as they were at load.
                for (int i = 0; i < this.Controls.Count; i++) {
                    Control ctrl = this.Controls[i];
                    Point pt = ctrl.Location;
                    this.locationsNormal[i] = pt;
                    if (ctrl.Location.Y > this.panelHistogram.Location.Y) {
                        pt.Y = ctrl.Location.Y - this.panelHistogram.Height;
                    }
                    this.locationsShrinked[i] = pt;
                }
                this.ctrlLoaded = true;
                this.SetCtrlSize();
            }
        }
        #endregion
        #region Private methods
        private void SetCtrlSize() {
            // Does nothing before OnLoad has recorded the layouts. Hidden children are moved too
            // but don't count toward the height; with none visible, Height becomes 0.
            if (this.ctrlLoaded) {
                int heightMax = 0;
                for (int i = 0; i < this.Controls.Count; i++) {
                    Control ctrl = this.Controls[i];
                    ctrl.Location = this.ShowHistogram ? this.locationsNormal[i] : this.locationsShrinked[i];
                    if (ctrl.Visible) {
                        Point pt = ctrl.Location;
                        if (pt.Y + ctrl.Height > heightMax) {
                            heightMax = ctrl.Location.Y + ctrl.Height;
                        }
                    }
                }
                this.Height = heightMax;
            }
        }
        #endregion
        #region Protected events
        /// <summary>
        /// Has the SliderValueHandler signature. When InstantSliderChange is false, slider events
        /// leave the settings untouched until RefreshSelf is called.
        /// </summary>
        protected void SlidersValueChanged(object obj, SliderArgs args) {
            if (this.instantSliderChange) {
                this.SetSettingsValue();
                this.NotifySettingsChanged();
            }
        }
        protected void NotifySettingsChanged(bool manual) {
            if (this.SettingsChanged != null) {
                this.SettingsChanged(manual);
            }
        }

        protected void NotifySettingsChanged() {
            this.NotifySettingsChanged(true);
        }
        #endregion
        #region Public events
        /// <summary>
        /// Does the same work as SlidersValueChanged but ignores InstantSliderChange, and reports
        /// the change as manual.
        /// </summary>
        public void RefreshSelf() {
            this.SetSettingsValue();
            this.NotifySettingsChanged();
        }
        #endregion
        #region Dispose any resources being used.
        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
            // When the tooltip came from ToolTipInstance, disposing it fires TooltipDisposed,
            // which clears the field.
            if (this.tpInstance != null) {
                this.tpInstance.Dispose();
            }
        }
        #endregion
        #region Private data
        private Point[] locationsNormal = null;
        private Point[] locationsShrinked = null;
        private bool ctrlLoaded = false;
        private bool instantSliderChange = true;
        private static readonly float GammaMultiplier = (float) Math.Log(2) / GammaMax;
        #endregion
        #region Properties
        public bool InstantSliderChange {
            get { return this.instantSliderChange; }
            set { this.instantSliderChange = value; }
        }
        #endregion
        #region Public methods

        /// <summary>
        /// Returns Fusion here; a subclass can override it to report its own method.
        /// </summary>
        public virtual EToneMappingMethod Method {
            get {
                return EToneMappingMethod.Fusion;
            }
        }
        #endregion
    }
}
