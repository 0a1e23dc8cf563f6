using System;
using System.Drawing;
using System.Windows.Forms;

using GarroLio;

namespace ZaltaNix
{
	/// <summary>
	/// Light smoothing, set either by the smoothing slider or, when the preset box is checked, by
	/// one of five preset levels (VeryLow..VeryHigh) picked in the combo box.
	/// </summary>
	public class LightSmoothingControl : UserControl
	{
		private KSlider sldSmoothing;
		private KCheckBox chkPreset;
		private KComboBox cbxLevel;

		/// <summary>
		/// Raised when the preset box is checked or unchecked and when the preset level changes.
		/// Slider moves are reported by the slider's own events.
		/// </summary>
		public event EventHandler LightSmoothingChanged;

		public LightSmoothingControl()
		{
			this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);

			sldSmoothing = new KSlider();
			sldSmoothing.BackColor = Color.Transparent;
			sldSmoothing.DisableForSmoothing = true;
			sldSmoothing.MinValue = -10F;
			sldSmoothing.MaxValue = 10F;
			sldSmoothing.SmallValue = 0.1F;
			sldSmoothing.BigValue = 4F;
			sldSmoothing.CurrentValue = 0F;
			sldSmoothing.ShowText = true;
			sldSmoothing.TextHeight = 12;
			sldSmoothing.Text = "Light Smoothing";
			sldSmoothing.Location = new Point(0, 0);
			sldSmoothing.Size = new Size(200, 30);

			chkPreset = new KCheckBox();
			chkPreset.Text = "Preset";
			chkPreset.Location = new Point(0, 34);
			chkPreset.Size = new Size(80, 21);
			chkPreset.CheckedChanged += new EventHandler(SelectionChanged);

			cbxLevel = new KComboBox();
			cbxLevel.Items.AddRange(new object[] {
				LocalText.TextCmbTmVeryLow,
				LocalText.TextCmbTmLow,
				LocalText.TextCmbTmMediuum,
				LocalText.TextCmbTmHigh,
				LocalText.TextCmbTmVeryHigh});
			cbxLevel.SelectedIndex = 0;
			cbxLevel.Location = new Point(84, 33);
			cbxLevel.Size = new Size(184, 21);
			cbxLevel.SelectedIndexChanged += new EventHandler(SelectionChanged);

			this.Controls.Add(sldSmoothing);
			this.Controls.Add(chkPreset);
			this.Controls.Add(cbxLevel);
			this.Size = new Size(268, 58);
			SetEnability();
		}

		/// <summary>
		/// True: the preset level applies; false: the slider value applies.
		/// </summary>
		public bool IsPreset
		{
			get { return chkPreset.Checked; }
			set { chkPreset.Checked = value; }
		}

		/// <summary>
		/// The preset level, 0 (VeryLow) to 4 (VeryHigh).
		/// </summary>
		public int LightSmoothing
		{
			get { return cbxLevel.SelectedIndex; }
			set { cbxLevel.SelectedIndex = value; }
		}

		public KSlider SmoothingSlider
		{
			get { return sldSmoothing; }
		}

		public void SetToolTips(ToolTip toolTip)
		{
			toolTip.SetToolTip(sldSmoothing, "Strength of the light smoothing");
			toolTip.SetToolTip(chkPreset, "Use a preset level instead of the slider");
			toolTip.SetToolTip(cbxLevel, "Preset level of the light smoothing");
		}

		private void SetEnability()
		{
			sldSmoothing.Enabled = !chkPreset.Checked;
			cbxLevel.Enabled = chkPreset.Checked;
		}

		private void SelectionChanged(object sender, EventArgs e)
		{
			SetEnability();
			if (LightSmoothingChanged != null)
				LightSmoothingChanged(this, EventArgs.Empty);
		}
	}
}
