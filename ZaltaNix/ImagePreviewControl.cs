/*
 * Shows a small preview of a photo file. Past its early return, LoadImage opens the file, raises
 * ImagePropertiesChanged with the photo's info, and resizes the control proportionally to 120. It
 * then hands the photo to a Previewer with ImageLoaded as the callback. ImageLoaded moves onto the
 * UI thread, copies the preview into a reusable bitmap, and refreshes. OnPaint draws that bitmap
 * only once loadingDone and validImage are both true, and otherwise fills the control with
 * BackColor.
 */
using System;
using System.Reflection;
using System.Drawing;
using System.Windows.Forms;
using AldeFen;

namespace ZaltaNix
{
	/// <summary>
	/// The Image Preview of the application
	/// </summary>
    public class ImagePreviewControl : Control
    {
		#region Event Declaration

		// declare the delegate (if using non-generic pattern).
		public delegate void ImagePropertyHandler(ImageInfo info);

		// declare the event using the delegate.
		public event ImagePropertyHandler ImagePropertiesChanged;

		private void FireImagePropertiesChanged(ImageInfo info)
		{
			if (ImagePropertiesChanged != null)
			{
				ImagePropertiesChanged(info);
			}
		}
		#endregion // Event Declaration

	
		/// <summary>
		/// Both flags together decide what OnPaint draws, so any stale preview stays hidden until a
		/// new load succeeds.
		/// </summary>
		private bool loadingDone = false;
		private bool validImage = false;
		private PhotoImage photo;
		private Bitmap previewBitmap;
		private Previewer imagePreviewer;

		public ImagePreviewControl()
		{
			Width = 120;	// initial width
			Height = 90;	// initial height
			// The bitmap is square, 120 by 120, while the control starts at 120 by 90.
			previewBitmap = new Bitmap(120, 120);
		}

		public void LoadImage(string fileName)
		{
            try
            {
                bool testingMode = true;

                if (testingMode)
                {
                    return;
                }


                // Clearing both flags first keeps OnPaint blank until ImageLoaded reports a
                // result.
                loadingDone = false;
                validImage = false;
                photo = new PhotoImage(fileName, false);
                FireImagePropertiesChanged(photo.Info);

                Size = QuarevelLib.GetProportionalSize(photo.Size, 120);

                // Invoke runs Refresh on the control's own thread, so this method can be called
                // from a worker thread.
                Invoke(new MethodInvoker(Refresh));
                imagePreviewer.AddPhoto(photo, new Previewer.PreviewLoadedHandler(ImageLoaded));
            }
            catch (Exception)
            {
                // On any failure, loading counts as finished but invalid, so OnPaint shows a plain
                // BackColor fill.
                loadingDone = true;
                validImage = false;
                Invoke(new MethodInvoker(Refresh));
            }
		}

		private delegate void ImageLoadedHandler(Bitmap preview);

		private void ImageLoaded(Bitmap preview)
		{
			// The callback can arrive on another thread, so it calls itself again through Invoke
			// with the same bitmap and continues in the else branch.
			if (this.InvokeRequired)
			{
				Invoke(new ImageLoadedHandler(ImageLoaded), new object[] {preview});
			}
			else
			{
				loadingDone = true;
				// A null preview means loading failed, and previewBitmap is then left unchanged
				// and not drawn.
				validImage = (preview != null);
				if (validImage)
				{
					Graphics g = Graphics.FromImage(previewBitmap);
					g.FillRectangle(new SolidBrush(BackColor), 0, 0, Width, Height);
					// The preview is drawn at 1:1 from the top-left corner, and anything larger
					// than 120 by 120 is clipped by the bitmap.
					g.DrawImage(preview, new Rectangle(0, 0, preview.Width, preview.Height), 0, 0, preview.Width, preview.Height, GraphicsUnit.Pixel);
					g.Dispose();
				}
				Refresh();
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e); 
			if (loadingDone && validImage)
			{
				e.Graphics.DrawImage(previewBitmap, new Point(0, 0));
			}
			else
			{
				e.Graphics.FillRectangle(new SolidBrush(BackColor), 0, 0, Width, Height);
			}
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			if (imagePreviewer != null)
			{
				imagePreviewer.Dispose();
				imagePreviewer = null;
			}
		}
	}
}
