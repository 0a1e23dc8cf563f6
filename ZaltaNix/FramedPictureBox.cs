/*
 * A PictureBox subclass whose constructor creates an inner picture box and a panel, gives them
 * positions and sizes, and sets its own size to 100 by 100. It wraps that setup in
 * BeginInit/EndInit and SuspendLayout/ResumeLayout.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ZaltaNix
{
	public class FramedPictureBox : PictureBox
	{
		#region Fields

			private System.ComponentModel.IContainer components;
			private System.Windows.Forms.PictureBox pictureBox1;
			private System.Windows.Forms.Panel panel1;

		#endregion

		#region Constructor

			public FramedPictureBox()
			{
				this.InitializeComponent();
			}

		#endregion

		#region Dispose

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

		#endregion

		#region Designer

			private void InitializeComponent()
			{
				this.pictureBox1 = new System.Windows.Forms.PictureBox();
				this.panel1 = new System.Windows.Forms.Panel();
				((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
				((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
				this.SuspendLayout();
				// 
				// pictureBox1
				// 
				this.pictureBox1.Location = new System.Drawing.Point(0, 0);
				this.pictureBox1.Name = "pictureBox1";
				this.pictureBox1.Size = new System.Drawing.Size(100, 50);
				this.pictureBox1.TabIndex = 0;
				this.pictureBox1.TabStop = false;
				// 
				// panel1
				// 
				this.panel1.Location = new System.Drawing.Point(0, 0);
				this.panel1.Name = "panel1";
				this.panel1.Size = new System.Drawing.Size(200, 100);
				this.panel1.TabIndex = 0;
				// 
				// FramedPictureBox
				// 
				this.Size = new System.Drawing.Size(100, 100);
				((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
				((System.ComponentModel.ISupportInitialize)(this)).EndInit();
				this.ResumeLayout(false);

			}

		#endregion
	}
}
