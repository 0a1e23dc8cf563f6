using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Quarevel.Utils;

namespace ZaltaNix
{
    /// <summary>
    /// Painting half: the visible part of the photo at the zoom factor and position, then the
    /// overlays. Standard mode renders into the cached bitmap image, rebuilt only when the view
    /// changes; the DIB modes blit pixelPtr with StretchDIBits or DrawDibDraw on Windows and paint
    /// as Standard elsewhere.
    /// </summary>
    public partial class DisplayableImageControl
    {
        private Bitmap photoBitmap;
        private byte[] photoBitmapBuffer;
        private Rectangle paintedRect = Rectangle.Empty;

        /// <summary>
        /// Copies the display buffer into an unmanaged bottom-up 24/32-bit DIB described by
        /// bitMapInfoPtr.
        /// </summary>
        private void CreateDibDrawableBitmap()
        {
            DeleteDibDrawableBitmap();
            byte[] buf = TransformedBuffer;
            if (buf == null)
            {
                return;
            }
            int h = photoImage.Height;
            int stride = photoImage.RowStride;
            BITMAPINFO bmi = new BITMAPINFO();
            bmi.biSize = 40; // BITMAPINFOHEADER only, without the colors slot
            bmi.biWidth = photoImage.Width;
            bmi.biHeight = h;
            bmi.biPlanes = 1;
            bmi.biBitCount = (short)(photoImage.SamplesPerPixel * 8);
            bmi.biSizeImage = stride * h;
            bitMapInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(bmi));
            Marshal.StructureToPtr(bmi, bitMapInfoPtr, false);
            pixelPtr = Marshal.AllocHGlobal(stride * h);
            for (int row = 0; row < h; row++)
            {
                Marshal.Copy(buf, row * stride, pixelPtr + (h - 1 - row) * stride, stride);
            }
        }

        /// <summary>
        /// The display buffer as a bitmap, rebuilt when the buffer changes.
        /// </summary>
        private Bitmap PhotoBitmap
        {
            get
            {
                // A null tBuffer means a new photo was set, even one reusing the same buffer.
                if (photoBitmap == null || tBuffer == null || tBuffer != photoBitmapBuffer)
                {
                    byte[] buf = TransformedBuffer;
                    if (photoBitmap != null) { photoBitmap.Dispose(); }
                    photoBitmap = new Bitmap(photoImage.Width, photoImage.Height, PixelFormat.Format24bppRgb);
                    BitmapData data = photoBitmap.LockBits(new Rectangle(Point.Empty, photoBitmap.Size), ImageLockMode.WriteOnly, photoBitmap.PixelFormat);
                    Marshal.Copy(buf, 0, data.Scan0, Math.Min(buf.Length, data.Stride * photoBitmap.Height));
                    photoBitmap.UnlockBits(data);
                    photoBitmapBuffer = buf;
                }
                return photoBitmap;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            if (photoImage == null || !photoImage.HasBuffer)
            {
                g.Clear(BackColor);
                base.OnPaint(e);
                return;
            }

            // The scroll position is kept inside the scaled image; a smaller image is centred.
            Rectangle dr = DrawingRectangle;
            int sw = ImageWidth;
            int sh = ImageHeight;
            int posX = Math.Max(0, Math.Min(x, sw - dr.Width));
            int posY = Math.Max(0, Math.Min(y, sh - dr.Height));
            Rectangle dest = new Rectangle(dr.X + Math.Max(0, (dr.Width - sw) / 2), dr.Y + Math.Max(0, (dr.Height - sh) / 2),
                Math.Min(sw - posX, dr.Width), Math.Min(sh - posY, dr.Height));
            if (dest != paintedRect || posX != currentX || posY != currentY || factor != currentFactor)
            {
                forceRefresh = true;
                // The view moved: the parts outside this paint's clip are stale too.
                if (e.ClipRectangle != ClientRectangle)
                {
                    Invalidate();
                }
            }
            currentX = posX;
            currentY = posY;
            currentFactor = factor;
            screenImageOffsetLeft = dest.X;
            screenImageOffsetTop = dest.Y;
            paintedRect = dest;

            if (drawingMode != EDrawingMode.Standard && pixelPtr != IntPtr.Zero && Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                PaintDib(g, dest);
                DrawMarks(g);
            }
            else
            {
                if (image == null || image.Width < Width || image.Height < Height)
                {
                    if (image != null) image.Dispose();
                    image = new Bitmap(Math.Max(maxWidth, Width), Math.Max(maxHeight, Height), PixelFormat.Format24bppRgb);
                    forceRefresh = true;
                }
                if (forceRefresh)
                {
                    using (Graphics gi = Graphics.FromImage(image))
                    {
                        gi.Clear(BackColor);
                        DrawPhoto(gi, dest);
                        DrawMarks(gi);
                    }
                }
                g.DrawImage(image, e.ClipRectangle, e.ClipRectangle, GraphicsUnit.Pixel);
            }
            forceRefresh = false;

            if (showBoxes)
            {
                DrawGhostingBoxes(g);
            }
            if (showPath && selectPath != null)
            {
                g.DrawPath(boxPen, PixelPath2Screen(selectPath));
            }
            if (showBox)
            {
                Rectangle drawRect = new Rectangle(Pixel2Screen(selectBox.Location), Size2Screen(selectBox.Size));
                // GetBoxColor samples a square as wide as the box, which must fit in the control.
                if (drawRect.Width > 0 && drawRect.Width < Math.Min(Width, Height) - 1)
                {
                    using (Pen pen = new Pen(GetBoxColor(drawRect)))
                    {
                        g.DrawRectangle(pen, drawRect);
                    }
                }
                g.DrawRectangle(boxPen, drawRect);
                prevDrawRect = drawRect;
            }
            base.OnPaint(e);
        }

        /// <summary>
        /// Draws the visible part of the photo into dest, scaled by the exposure level.
        /// </summary>
        private void DrawPhoto(Graphics g, Rectangle dest)
        {
            g.InterpolationMode = factor < 1f ? InterpolationMode.Bilinear : InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            using (ImageAttributes attributes = new ImageAttributes())
            {
                float level = 1f / exposureLevel;
                attributes.SetColorMatrix(new ColorMatrix(new float[][] {
                    new float[] { level, 0, 0, 0, 0 }, new float[] { 0, level, 0, 0, 0 }, new float[] { 0, 0, level, 0, 0 },
                    new float[] { 0, 0, 0, 1, 0 }, new float[] { 0, 0, 0, 0, 1 } }));
                g.DrawImage(PhotoBitmap, dest, currentX / factor, currentY / factor, dest.Width / factor, dest.Height / factor,
                    GraphicsUnit.Pixel, exposureLevel != 1f ? attributes : null);
            }
        }

        private void PaintDib(Graphics g, Rectangle dest)
        {
            using (Region background = new Region(ClientRectangle))
            using (SolidBrush brush = new SolidBrush(BackColor))
            {
                background.Exclude(dest);
                g.FillRegion(brush, background);
            }
            int srcX = (int)(currentX / factor);
            int srcY = (int)(currentY / factor);
            int srcW = (int)(dest.Width / factor);
            int srcH = (int)(dest.Height / factor);
            IntPtr hdc = g.GetHdc();
            try
            {
                // DrawDibDraw counts the source from the top, StretchDIBits from the bottom of the DIB.
                if (drawingMode != EDrawingMode.DrawDIB || !DrawDibDraw(GraphicsUtils.DrawDIBHandle, hdc, dest.X, dest.Y, dest.Width, dest.Height,
                    bitMapInfoPtr, pixelPtr, srcX, srcY, srcW, srcH, 0))
                {
                    SetStretchBltMode(hdc, StretchMode.STRETCH_DELETESCANS);
                    StretchDIBits(hdc, dest.X, dest.Y, dest.Width, dest.Height, srcX, photoImage.Height - srcY - srcH, srcW, srcH,
                        pixelPtr, bitMapInfoPtr, 0, SRCCOPY);
                }
            }
            finally
            {
                g.ReleaseHdc(hdc);
            }
        }

        /// <summary>
        /// Highlight points and crosshairs, given in image pixels.
        /// </summary>
        private void DrawMarks(Graphics g)
        {
            if (highlightPointList != null)
            {
                foreach (ColoredPoint cp in highlightPointList)
                {
                    Point p = Pixel2Screen(cp.Point);
                    using (Pen pen = new Pen(cp.Color, 2))
                    {
                        g.DrawEllipse(pen, p.X - 4, p.Y - 4, 8, 8);
                    }
                }
            }
            if (showCrosshairs)
            {
                Point c = Pixel2Screen(crosshairLocation);
                g.DrawLine(Pens.White, paintedRect.Left, c.Y, paintedRect.Right, c.Y);
                g.DrawLine(Pens.White, c.X, paintedRect.Top, c.X, paintedRect.Bottom);
            }
        }
    }
}
