/*
 * Keeps one check box in step with the RegistryAccess.SaveSettingsWithImage flag: the constructor
 * loads the stored value into the box, and each CheckedChanged event writes the box's state
 * straight back, so no separate save step exists.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using GarroLio;

namespace ZaltaNix {
	/// <summary>
	/// Check box allowing to choose whether settings are saved with the image.
	/// </summary>
	public class SaveSettingsControl : System.Windows.Forms.UserControl {

		private System.Windows.Forms.CheckBox chkSaveSettings;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public SaveSettingsControl()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

            // InitializeComponent has already wired CheckedChanged, so if the stored value differs
            // from the box's initial state, this assignment fires the handler, which writes the
            // same value back.
            chkSaveSettings.Checked = RegistryAccess.SaveSettingsWithImage;
        }

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(SaveSettingsControl));
            this.chkSaveSettings = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // chkSaveSettings
            // 
            this.chkSaveSettings.AccessibleDescription = resources.GetString("chkSaveSettings.AccessibleDescription");
            this.chkSaveSettings.AccessibleName = resources.GetString("chkSaveSettings.AccessibleName");
            this.chkSaveSettings.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("chkSaveSettings.Anchor")));
            this.chkSaveSettings.Appearance = ((System.Windows.Forms.Appearance)(resources.GetObject("chkSaveSettings.Appearance")));
            this.chkSaveSettings.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("chkSaveSettings.BackgroundImage")));
            this.chkSaveSettings.CheckAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("chkSaveSettings.CheckAlign")));
            this.chkSaveSettings.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("chkSaveSettings.Dock")));
            this.chkSaveSettings.Enabled = ((bool)(resources.GetObject("chkSaveSettings.Enabled")));
            this.chkSaveSettings.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("chkSaveSettings.FlatStyle")));
            this.chkSaveSettings.Font = ((System.Drawing.Font)(resources.GetObject("chkSaveSettings.Font")));
            this.chkSaveSettings.Image = ((System.Drawing.Image)(resources.GetObject("chkSaveSettings.Image")));
            this.chkSaveSettings.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("chkSaveSettings.ImageAlign")));
            this.chkSaveSettings.ImageIndex = ((int)(resources.GetObject("chkSaveSettings.ImageIndex")));
            this.chkSaveSettings.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("chkSaveSettings.ImeMode")));
            this.chkSaveSettings.Location = ((System.Drawing.Point)(resources.GetObject("chkSaveSettings.Location")));
            this.chkSaveSettings.Name = "chkSaveSettings";
            this.chkSaveSettings.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("chkSaveSettings.RightToLeft")));
            this.chkSaveSettings.Size = ((System.Drawing.Size)(resources.GetObject("chkSaveSettings.Size")));
            this.chkSaveSettings.TabIndex = ((int)(resources.GetObject("chkSaveSettings.TabIndex")));
            this.chkSaveSettings.Text = resources.GetString("chkSaveSettings.Text");
            this.chkSaveSettings.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("chkSaveSettings.TextAlign")));
            this.chkSaveSettings.Visible = ((bool)(resources.GetObject("chkSaveSettings.Visible")));
            this.chkSaveSettings.CheckedChanged += new System.EventHandler(this.SaveSettingsCheckedChanged);
            // 
            // SaveSettingsControl
            // 
            this.AccessibleDescription = resources.GetString("$this.AccessibleDescription");
            this.AccessibleName = resources.GetString("$this.AccessibleName");
            this.AutoScroll = ((bool)(resources.GetObject("$this.AutoScroll")));
            this.AutoScrollMargin = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMargin")));
            this.AutoScrollMinSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMinSize")));
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.Controls.Add(this.chkSaveSettings);
            this.Enabled = ((bool)(resources.GetObject("$this.Enabled")));
            this.Font = ((System.Drawing.Font)(resources.GetObject("$this.Font")));
            this.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("$this.ImeMode")));
            this.Location = ((System.Drawing.Point)(resources.GetObject("$this.Location")));
            this.Name = "SaveSettingsControl";
            this.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("$this.RightToLeft")));
            this.Size = ((System.Drawing.Size)(resources.GetObject("$this.Size")));
            this.ResumeLayout(false);

		}

		#endregion

		private void SaveSettingsCheckedChanged(object sender, System.EventArgs e) {
			RegistryAccess.SaveSettingsWithImage = chkSaveSettings.Checked;
		}

	}
}
