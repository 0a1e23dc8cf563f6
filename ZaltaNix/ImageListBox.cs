/*
 * Shows a title in a rounded panel, a list box of PhotoImage items, and a preview box holding the
 * selected image's bitmap. A selection made by the user refreshes the preview and raises
 * SelectionChanged. Assigning Images or SelectedImage detaches the list box handler for the
 * duration of the change, so neither of them raises SelectionChanged.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using AldeFen;
using GarroLio;
using Quarevel.Utils;

namespace ZaltaNix
{
	/// <summary>
	/// Summary description for ImageListBox.
	/// </summary>
	public class ImageListBox : System.Windows.Forms.UserControl
	{
		#region Fields

			private System.Windows.Forms.PictureBox imgPreview;
			private System.Windows.Forms.ListBox lbxImages;
			private System.ComponentModel.Container components = null;

			/// <summary>
			/// Set while Images refills the list, so the selection handler ignores changes made
			/// during the refill.
			/// </summary>
			private bool inUpdateList = false;
			private RoundedPanel pnlTitle;
			private System.Windows.Forms.Label lblTitle;
			private PhotoImage[] images = null;

		#endregion

		#region Public Methods & Properties

			public override string Text
			{
				get
				{
					return lblTitle.Text;
				}
				set
				{
					lblTitle.Text = value;
				}
			}

			public PhotoImage[] Images
			{
				get
				{
					return images;
				}
				set
				{
					// The constructor already attached the handler, so this remove and re-add pair
					// leaves exactly one subscription however often Images is assigned.
					UnRegisterSelectedIndexChanged();
					inUpdateList = true;

					images = value;
					lbxImages.Items.Clear();
					// The array must not be null, since it is enumerated without a check.
					foreach (PhotoImage image in images)
						lbxImages.Items.Add(image);

					inUpdateList = false;
					RegisterSelectedIndexChanged();
				}
			}

			/// <summary>
			/// Returns the last value assigned here, starting at -1, rather than the list box's
			/// current selection. Assigning it changes the list box selection with the handler
			/// attached, so the preview updates and SelectionChanged is raised.
			/// </summary>
			public int SelectedImageIndex
			{
				get
				{
					return imgIdx;
				}
				set
				{
					if (value != imgIdx)
					{
						imgIdx = value;
					}
					lbxImages.SelectedIndex = value;
				}
			}

			/// <summary>
			/// Reads the current list item, so it needs a selection index of 0 or more.
			/// </summary>
			public PhotoImage SelectedImage
			{
				get
				{
					return (PhotoImage)lbxImages.Items[lbxImages.SelectedIndex];
				}
				set
				{
					UnRegisterSelectedIndexChanged();

					// Selects the first entry equal to value; when none matches, the selection
					// stays as it was.
					for (int i = 0; i < images.Length; i++)
					{
						PhotoImage image = images[i];
						if (image == value)
						{
							lbxImages.SelectedIndex = i;
							break;
						}
					}
					// Refreshed by hand because the handler that normally does this is detached
					// here.
					RefreshPreviewImage();

					RegisterSelectedIndexChanged();
				}
			}
		#endregion

		#region Events

			public event EventHandler SelectionChanged;

			private void FireSelectionChanged()
			{
				if (this.SelectionChanged != null)
					this.SelectionChanged(this, new EventArgs());
			}

		#endregion

		/// <summary>
		/// Starts at -1 and changes only through the SelectedImageIndex setter.
		/// </summary>
		private int imgIdx = -1;
		public ImageListBox()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
			// This first subscription is the one the Images and SelectedImage setters remove and
			// add again.
			lbxImages.SelectedIndexChanged += new EventHandler(SelectedImageIndexChanged);
		
			this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
			this.BackColor = Color.Transparent;
		}

		private void RegisterSelectedIndexChanged()
		{
			lbxImages.SelectedIndexChanged += new EventHandler(SelectedImageIndexChanged);
		}

		private void UnRegisterSelectedIndexChanged()
		{
			lbxImages.SelectedIndexChanged -= new EventHandler(SelectedImageIndexChanged);
		}

		public ImageListBox(PhotoImage[] images, int idx)
			: this()
		{
			// idx is not used; the list box is filled through Images.
			this.Images = images;
		}

		public ImageListBox(PhotoImage[] images)
			: this (images, 0)
		{
		}

		#region Component Designer generated code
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
		private void InitializeComponent()
		{
			this.imgPreview = new System.Windows.Forms.PictureBox();
			this.lbxImages = new System.Windows.Forms.ListBox();
			this.pnlTitle = new ZaltaNix.RoundedPanel();
			this.lblTitle = new System.Windows.Forms.Label();
			this.pnlTitle.SuspendLayout();
			this.SuspendLayout();
			// 
			// imgPreview
			// 
			this.imgPreview.Location = new System.Drawing.Point(8, 28);
			this.imgPreview.Name = "imgPreview";
			this.imgPreview.Size = new System.Drawing.Size(56, 56);
			this.imgPreview.TabIndex = 0;
			this.imgPreview.TabStop = false;
			// 
			// lbxImages
			// 
			this.lbxImages.Location = new System.Drawing.Point(64, 20);
			this.lbxImages.Name = "lbxImages";
			this.lbxImages.Size = new System.Drawing.Size(128, 69);
			this.lbxImages.TabIndex = 1;
			// 
			// pnlTitle
			// 
			this.pnlTitle.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(190)), ((System.Byte)(190)), ((System.Byte)(190)));
			this.pnlTitle.Controls.Add(this.lblTitle);
			this.pnlTitle.ControlType = GarroLio.ECustomControlType.ccUpper;
			this.pnlTitle.Location = new System.Drawing.Point(8, 4);
			this.pnlTitle.Name = "pnlTitle";
			this.pnlTitle.Size = new System.Drawing.Size(184, 16);
			this.pnlTitle.TabIndex = 2;
			// 
			// lblTitle
			// 
			this.lblTitle.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
			this.lblTitle.Location = new System.Drawing.Point(0, 0);
			this.lblTitle.Name = "lblTitle";
			this.lblTitle.Size = new System.Drawing.Size(184, 23);
			this.lblTitle.TabIndex = 0;
			// 
			// ImageListBox
			// 
			this.BackColor = System.Drawing.SystemColors.Control;
			this.Controls.Add(this.pnlTitle);
			this.Controls.Add(this.lbxImages);
			this.Controls.Add(this.imgPreview);
			this.Name = "ImageListBox";
			this.Size = new System.Drawing.Size(200, 96);
			this.pnlTitle.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
		#endregion

		#region Methods

			/// <summary>
			/// With no selection, or an item that is not a PhotoImage, the preview keeps whatever
			/// image it showed before.
			/// </summary>
			private void RefreshPreviewImage()
			{
				if (lbxImages.SelectedIndex >= 0)
				{
					PhotoImage image = lbxImages.Items[lbxImages.SelectedIndex] as PhotoImage;
					if (image != null)
						imgPreview.Image = image.GetAsBitmap(true);
				}
			}	

		#endregion

		#region Event Handlers

			private void SelectedImageIndexChanged(object sender, EventArgs e)
			{
				// Index -1 occurs when the list is cleared or emptied; those changes, and changes
				// during an Images refill, neither refresh the preview nor raise SelectionChanged.
				if (!inUpdateList && lbxImages.SelectedIndex >= 0)
				{
					RefreshPreviewImage();
					FireSelectionChanged();
				}
			}

		#endregion
		
	}
}
