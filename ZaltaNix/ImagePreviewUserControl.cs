using System;
using System.Windows.Forms;
using AldeFen;
using GarroLio.Exceptions;
using Quarevel.Utils;

namespace ZaltaNix
{
	/// <summary>
	/// Summary description for ImagePreviewUserControl.
	/// </summary>
	public class ImagePreviewUserControl : System.Windows.Forms.UserControl
	{
		private System.Windows.Forms.PictureBox imgPreview;
		private System.Windows.Forms.CheckBox chkShowPreview;
		private System.Windows.Forms.Label lblResolution;
		private System.Windows.Forms.Label lblPixelDepth;
		private System.ComponentModel.Container components = null;

		// holds the name of the image that was last loaded, in case we need to reload it
		private string lastImageName = null;

		// defensive copies of labels for localization
		private string textPixelDepth = null;
		private string textResolution= null;

		/// <summary>
		/// Target box for the thumbnail; LoadImage passes both values to GetPreviewSize.
		/// </summary>
		private int pw = 120;
		public int PreviewWidth 
		{
			get { return pw; }
			set { pw = value; }
		}
		private int ph = 90;
		public int PreviewHeight 
		{
			get { return ph; }
			set { ph = value; }
		}

		public bool ShowPreview
		{
			get
			{
				return chkShowPreview.Checked;
			}
			set
			{
				chkShowPreview.Checked = value;
			}
		}

		public ImagePreviewUserControl()
		{
			//
			// Required for Windows.Forms Class Composition Designer support
			//
			InitializeComponent();

			// scale the control
			GraphicsUtils.ScaleInnerControls(this, true, false);

			// read label text defaults and setup default formats
			textPixelDepth = lblPixelDepth.Text;
			// The designer label texts are kept as format strings: pixel depth uses {0},
			// resolution uses {0} and {1}.
			textResolution = lblResolution.Text;

			// hide the labels until we actually have a good image
			lblPixelDepth.Visible = false;
			lblResolution.Visible = false;

			// show the preview image?
			chkShowPreview.Checked = true;
			// The checkbox starts checked but hidden, so the preview shows unless a caller sets
			// ShowPreview to false.
			chkShowPreview.Visible = false;			// default to invisible
			imgPreview.Visible = chkShowPreview.Checked;

		}

		/// <summary>
		/// In batch mode the width shrinks to the picture box plus equal margins; with the box at X
		/// = 8 and 120 wide, Width becomes 136.
		/// </summary>
		public ImagePreviewUserControl(bool isBatch) : this()
		{
			// make the control width smaller as there are no labels for info in batch mode
			if (isBatch == true) 
			{
				// make the width slightly larger than the image width for borders on both sides
				this.Width = imgPreview.Width + (imgPreview.Location.X * 2);
			}

		}

		/// <summary>
		/// Load an image into the preview portion of this control
		/// </summary>
		/// <param name="fileName"></param>
		public void LoadImage(string fileName)
		{
			// see if we're good reading the image
			PhotoImage photo = null;
			// A null name, such as the re-check before any load, falls through to hiding the
			// preview.
			if (fileName != null)
			{
				try 
				{
					photo = new PhotoImage(fileName, false);
				}
                catch (CantOpenImageException) 
				{
					// ignore invalid images
                }
                catch (Exception) 
				{
					// ignore invalid images
				}
			}

			// if we've got a good image, use it; otherwise, hide the preview and info
			if (photo != null)
			{

				// Labels stay as they were when the image cannot be opened; only a successful open
				// updates them.
				try 
				{
					// remember the name for if we need to reload the image again later
					lastImageName = photo.FileName;

					// get the thumbnail
					PhotoImage thumbnail = photo.GetThumbnailImage();	 // large enough for any preview size
					if (thumbnail != null)
					{
						imgPreview.SizeMode = PictureBoxSizeMode.StretchImage;
						// The thumbnail is stretched into a box from GetPreviewSize, so its aspect
						// depends on that method, not on SizeMode.
						imgPreview.Size = thumbnail.GetPreviewSize(PreviewWidth, PreviewHeight);
						imgPreview.Image = thumbnail.GetAsBitmap();
						// Visibility follows the checkbox, so an image loads while the preview is
						// switched off without being shown.
						imgPreview.Visible = chkShowPreview.Checked;
					}
					else
					{
						imgPreview.Visible = false;
					}

					// show the resolution and pixel depth
					SetLabels(photo.Info);
				}
				catch (SystemException)
				{
					imgPreview.Visible = false;
				}
			}
			else
			{
				// no image
				imgPreview.Visible = false;
			} 

		}

		private void SetLabels(ImageInfo info)
		{
			if (info != null)
			{
				// Bit depth is bits per sample times samples per pixel, for example 8 x 3 = 24 for
				// an RGB image.
				lblPixelDepth.Text = string.Format(textPixelDepth, info.BitsPerSample * info.SamplesPerPixel);
				lblResolution.Text = string.Format(textResolution, info.Width, info.Height);
				lblPixelDepth.Visible = true;
				lblResolution.Visible = true;
			}
			else
			{
				lblPixelDepth.Visible = false;
				lblResolution.Visible = false;
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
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
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ImagePreviewUserControl));
			this.imgPreview = new System.Windows.Forms.PictureBox();
			this.chkShowPreview = new System.Windows.Forms.CheckBox();
			this.lblResolution = new System.Windows.Forms.Label();
			this.lblPixelDepth = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.imgPreview)).BeginInit();
			this.SuspendLayout();
			// 
			// imgPreview
			// 
			this.imgPreview.BackColor = System.Drawing.Color.Transparent;
			resources.ApplyResources(this.imgPreview, "imgPreview");
			this.imgPreview.Name = "imgPreview";
			this.imgPreview.TabStop = false;
			// 
			// chkShowPreview
			// 
			resources.ApplyResources(this.chkShowPreview, "chkShowPreview");
			this.chkShowPreview.Name = "chkShowPreview";
			this.chkShowPreview.CheckedChanged += new System.EventHandler(this.ShowPreviewCheckedChanged);
			// 
			// lblResolution
			// 
			resources.ApplyResources(this.lblResolution, "lblResolution");
			this.lblResolution.Name = "lblResolution";
			// 
			// lblPixelDepth
			// 
			resources.ApplyResources(this.lblPixelDepth, "lblPixelDepth");
			this.lblPixelDepth.Name = "lblPixelDepth";
			// 
			// ImagePreviewUserControl
			// 
			this.BackColor = System.Drawing.Color.Transparent;
			this.Controls.Add(this.lblPixelDepth);
			this.Controls.Add(this.lblResolution);
			this.Controls.Add(this.chkShowPreview);
			this.Controls.Add(this.imgPreview);
			this.Name = "ImagePreviewUserControl";
			resources.ApplyResources(this, "$this");
			((System.ComponentModel.ISupportInitialize)(this.imgPreview)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Checking the box reloads the last file from disk rather than reusing the old bitmap.
		/// </summary>
		private void ShowPreviewCheckedChanged(object sender, System.EventArgs e)
		{
			// listeners can decide for themselves whether or not to see the preview
			if (chkShowPreview.Checked)
			{
				// if so
				LoadImage(lastImageName);
			}
			else
			{
				// if not
				imgPreview.Visible = chkShowPreview.Checked;
			}
		}
        
        private void ImagePropertiesChanged(ImageInfo info)
        {
        }
	}

}
