/*
 * Displays a PhotoImage inside a Windows Forms control. The image is scaled by a zoom factor and
 * scrolled by an offset, and is drawn either through a managed 24bpp bitmap (Standard mode) or
 * through unmanaged buffers handed to the GDI StretchDIBits or DrawDibDraw calls (the two DIB
 * modes). Setting the photo, the drawing mode or the zoom frees or rebuilds those buffers, sets
 * forceRefresh and calls Refresh, so one shared flag tells the next paint to redraw everything.
 * Overlays kept alongside the image (a selection box, a bezier selection path, ghosting boxes,
 * highlight points and crosshairs) are stored in image-pixel or screen terms and converted through
 * Pixel2Screen, Screen2Pixel and their path variants. Setters that may be called off the UI thread
 * marshal themselves back through Invoke before touching any state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using AldeFen;
using Quarevel.Utils;
namespace ZaltaNix {
	/// <summary>
    /// Uses StretchDIBits to display image buffers on unmanaged DIBs, simulating a 
    /// double-buffered image control. Various virtual methods are provided as hooks 
    /// for a derived class to draw and act upon an image control's content.
    /// </summary>
    public partial class DisplayableImageControl : System.Windows.Forms.Control, IDisplayableImage
    {
        /// <summary>
        /// Standard draws through the managed bitmap in image; DrawDIB and StretchDIB free that
        /// bitmap and use the unmanaged pixelPtr and bitMapInfoPtr buffers instead. Keys 1, 2 and 3
        /// in OnKeyDown switch between the three modes.
        /// </summary>
        public enum EDrawingMode
        {
            Standard = 0,
            DrawDIB = 1,
            StretchDIB = 2
        };

        /// <summary>
        /// Raised by SetPhotoImage after the repaint, with the newly assigned photo, which may be
        /// null.
        /// </summary>
        public delegate void DisplayImageChangedHandler(PhotoImage photo);

        public delegate void ZoomChangedHandler(float factor);

        /// <summary>
        /// Matches the two-argument SetPhotoImage overload, so a cross-thread call can carry the
        /// current factor along with the photo.
        /// </summary>
        private delegate void SetPhotoHandler(PhotoImage image, float factor);

        /// <summary>
        /// BITMAPINFO structure for use with StretchDIBits, DrawDIB...
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class BITMAPINFO
        {
            /// <summary>
            /// The fields follow the Win32 BITMAPINFOHEADER layout in order, and
            /// LayoutKind.Sequential keeps that order when an instance is marshalled to the
            /// bitmap-info pointer of StretchDIBits or DrawDibDraw; colors sits right after the
            /// header as a single color-table entry.
            /// </summary>
            public int biSize;
            public int biWidth;
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public int biCompression;
            public int biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public int biClrUsed;
            public int biClrImportant;
            public int colors;
        }

        /// <summary>
        /// Holds an outline in image-pixel coordinates. DrawGhostingBoxes maps it to screen space
        /// before drawing it, and GetContainingGhostingBoxIndex hit-tests it as stored.
        /// </summary>
        public class GhostingRectangle
        {
            private GraphicsPath bezierPath;
            private bool showDashed;

            public GraphicsPath GhostingRect
            {
                get { return bezierPath; }
                set { bezierPath = value; }
            }
            public bool ShowDashed
            {
                get { return showDashed; }
                set { showDashed = value; }
            }

            public GhostingRectangle(GraphicsPath initPath, bool dashed)
            {
                // A null path is replaced with an empty one, so callers that read GhostingRect can
                // call IsVisible or pass it to PixelPath2Screen without checking for null.
                bezierPath = (initPath != null) ? initPath : new GraphicsPath();
                showDashed = dashed;
            }
        }

        /// <summary>
        /// RemoveHighlightPoint finds an entry through the default struct equality, which needs
        /// both Point and Color to match; System.Drawing.Color equality also compares whether a
        /// color is named, so Color.Red does not match FromArgb(255, 0, 0).
        /// </summary>
        public struct ColoredPoint
        {
            public Point Point;
            public System.Drawing.Color Color;

            public ColoredPoint(Point point, System.Drawing.Color color)
            {
                Point = point;
                Color = color;
            }
        }

        [System.Runtime.InteropServices.DllImport("gdi32.dll", SetLastError = true)]
        static extern int StretchDIBits(IntPtr hdc, int XDest, int YDest, int nDestWidth, int nDestHeight, int XSrc, int YSrc,
            int nSrcWidth, int nSrcHeight, IntPtr lpBits, IntPtr lpBitsInfo, uint iUsage, uint dwRop);

        /// <summary>
        /// Raster operation code for StretchDIBits that copies the source pixels straight to the
        /// destination.
        /// </summary>
        public const int SRCCOPY = 0x00CC0020;

        /// <summary>
        /// Values for SetStretchBltMode. HALFTONE averages source pixels when shrinking, while the
        /// other three drop or combine whole scan lines.
        /// </summary>
        enum StretchMode
        {
            STRETCH_ANDSCANS = 1,
            STRETCH_ORSCANS = 2,
            STRETCH_DELETESCANS = 3,
            STRETCH_HALFTONE = 4
        }

        [DllImport("Gdi32.dll", SetLastError = true)]
        static extern int SetStretchBltMode(
            IntPtr hdc, // handle to device context  
            StretchMode iStretchMode // bitmap stretching mode
            );

        /// <summary>
        /// Video for Windows draw call; its first argument is a DrawDib handle, not a device
        /// context.
        /// </summary>
        [DllImport("Msvfw32.dll", SetLastError = true)]
        static extern bool DrawDibDraw(
            IntPtr hdd, // device context to use 
            IntPtr hdc, // destination DC 
            int xDst, // destination x coordinate 
            int yDst, // destination y coordinate  
            int dxDst, // destination rectangle width  
            int dyDst, // destination rectangle height  
            IntPtr lpbi, // pointer to BITMAPINFOHEADER 
            IntPtr lpBits, // pointer to DIB bits  
            int xSrc, // source x coordinate  
            int ySrc, // source y coordinate  
            int dxSrc, // source rectangle width  
            int dySrc, // source rectangle height  
            uint wFlags // operation flags  
            );

        /// <summary>
        /// Maps RtlMoveMemory: copies length bytes from pSrc to pDest through raw pointers, with no
        /// bounds checking on either side.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        public static extern unsafe void CopyMemory(
            byte* pDest,
            byte* pSrc,
            int length
            );

        /// <summary>
        /// In Standard mode this is a bitmap the size of the primary screen; in the DIB modes it is
        /// disposed and left null.
        /// </summary>
        private System.Drawing.Bitmap image;
        /// <summary>
        /// Scroll offset in screen pixels. The coordinate conversions subtract it, and it is reset
        /// to 0 whenever a photo of a different size is set.
        /// </summary>
        private int currentX;
        private int currentY;
        private float currentFactor;
        /// <summary>
        /// Screen position where the image's top-left corner is drawn. Pixel2Screen adds it and
        /// Screen2Pixel subtracts it.
        /// </summary>
        private int screenImageOffsetLeft;
        private int screenImageOffsetTop;
        private GraphicsPath selectPath;
        private bool showBox;
        private bool showPath;
        /// <summary>
        /// Requested image position. SetNewImagePosition and SetZoomAndImagePosition compare
        /// against it to decide whether ImagePositionChanged fires.
        /// </summary>
        private int x;
        private int y;
        private Pen boxPen;
        private bool refreshBox;
        /// <summary>
        /// Primary-screen bounds, read once in the constructor, used as the size of the
        /// Standard-mode bitmap.
        /// </summary>
        private int maxWidth;
        private int maxHeight;
        private bool boxHidden;

        /// <summary>
        /// Unmanaged HGlobal blocks for the DIB modes. IntPtr.Zero means not allocated, and both
        /// DeleteDibDrawableBitmap and Dispose test this before calling FreeHGlobal, so freeing
        /// twice is avoided.
        /// </summary>
        private IntPtr pixelPtr = IntPtr.Zero;
		private IntPtr bitMapInfoPtr = IntPtr.Zero;

        /// <summary>
        /// Screen pixels per image pixel. At 2.0 each image pixel covers a 2x2 screen block, and at
        /// 0.5 two image pixels share one screen pixel per axis.
        /// </summary>
        private float factor = 1.0f;

        /// <summary>
        /// Bounds applied only in SetZoomWithoutRefresh. The setters below do not cross-check them;
        /// if minFactor exceeds maxFactor, the later max check wins and the factor ends up at
        /// maxFactor.
        /// </summary>
        private float minFactor = 0.1f;
        private float maxFactor = 10.0f;

        public float MinimumZoomFactor
        {
            get { return minFactor; }
            set { minFactor = value; }
        }
        public float MaximumZoomFactor
        {
            get { return maxFactor; }
            set { maxFactor = value; }
        }

        /// <summary>
        /// SizeF.ToSize truncates, so a 1001-pixel width at factor 0.5 gives 500. Requires Photo to
        /// be set.
        /// </summary>
        public Size ScaledSize 
        {
            get { return new SizeF(photoImage.Width * factor, photoImage.Height * factor).ToSize(); }
        }

        private bool showBoxes = false;
        public bool ShowBoxes
        {
            get { return showBoxes; }
            // Turning boxes off clears showBox, but no repaint is requested here, so the box stays
            // on screen until the next refresh.
            set
            {
                showBoxes = value;
                if (!value)
                {
                    showBox = false;
                }
            }
        }

        private Rectangle selectBox = Rectangle.Empty;
        private List<GhostingRectangle> boxes = new List<GhostingRectangle>();

        private bool forceRefresh = true;
        
        /// <summary>
        /// Starts out null; AddHighlightPoint and RemoveHighlightPoint need a list assigned through
        /// HighlightPoints first. The getter hands back a copy, so editing it has no effect on the
        /// display, while the setter keeps the caller's list reference itself.
        /// </summary>
        private List<ColoredPoint> highlightPointList;
        public List<ColoredPoint> HighlightPoints
        {
            get { return (highlightPointList == null ) ? null : new List<ColoredPoint>(highlightPointList) ; }
            set
            {
                highlightPointList = value;
                forceRefresh = true;
                Refresh();
            }
        }
        /// <summary>
        /// Modifies the stored list in place and forces a full repaint on every call.
        /// </summary>
        public void AddHighlightPoint(Point pt, System.Drawing.Color color)
        {
            highlightPointList.Add(new ColoredPoint(pt, color));
            forceRefresh = true;
            Refresh();
        }
        public void RemoveHighlightPoint(Point pt, System.Drawing.Color color)
        {
            highlightPointList.Remove(new ColoredPoint(pt, color));
            forceRefresh = true;
            Refresh();
        }
        
        private EDrawingMode drawingMode = EDrawingMode.Standard;
        public EDrawingMode DrawingMode 
        {
            get { return drawingMode; }
            // Rebuilds the drawing buffers in the same way as SetPhotoImage, but only when the
            // mode actually changes. In the DIB modes, buffers are built only if a photo is
            // present.
            set 
            {
                if (drawingMode != value)
                {
                    drawingMode = value;
                    if (image != null) { image.Dispose(); }
                    if (drawingMode != EDrawingMode.Standard)
                    {
                        image = null;
                        if (photoImage != null) { CreateDibDrawableBitmap(); }
                    }
                    else
                    {
                        DeleteDibDrawableBitmap();
                        image = new System.Drawing.Bitmap(maxWidth, maxHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    }
                    forceRefresh = true;
                    Refresh();
                }
            }
        }
        private bool FastDrawingRecommended
        {
            get { return true; }
        }

        private PhotoImage photoImage;
        public PhotoImage Photo 
        {
            get { return photoImage; }
            set { SetPhotoImage(value); }
        }

        private byte[] tBuffer;
        /// <summary>
        /// Lazily computed display buffer. SetPhotoImage sets tBuffer back to null so the next read
        /// transforms the new photo. Reading it requires photoImage to be non-null.
        /// </summary>
        private byte[] TransformedBuffer
        {
            get 
            {
                if (tBuffer == null)
                {
                    if (!photoImage.IsHdr)
                    {
                        // HDR images have already transformed the image to the monitor profile...
                        tBuffer = photoImage.GetProfileTransformedBuffer();
                    }
                    else
                    {
                        // HDR photos return their own ImageBuffer array rather than a transformed
                        // copy.
                        tBuffer = photoImage.ImageBuffer;
                    }
                }
                return tBuffer;
            }
            set { tBuffer = value; }
        }
       
        public int ImageWidth 
        { 
            // Truncates: a 333-pixel width at factor 1.5 gives 499, not 500.
            get { return (int)(photoImage.Width * factor); } 
        }

        public int ImageHeight 
        { 
            get { return (int)(photoImage.Height * factor); }
        }

        private Point crosshairLocation = new Point();
        private bool showCrosshairs = false;
        /// <summary>
        /// Both crosshair setters force a full repaint even if the value did not change.
        /// </summary>
        public bool ShowCrosshairs
        {
            get { return showCrosshairs; }
            set
            {
                showCrosshairs = value;
                forceRefresh = true;
                Refresh();
            }
        }
        public Point CrosshairLocation
        {
            get { return crosshairLocation; }
            set
            {
                crosshairLocation = value;
                forceRefresh = true;
                Refresh();
            }
        }

        /// <summary>
        /// Forwards to the control's own MouseMove, so handlers receive control coordinates; use
        /// Screen2Pixel or GetImagePoint to get image pixels.
        /// </summary>
        public event System.Windows.Forms.MouseEventHandler ImageMouseMove
        {
            add { base.MouseMove += value; }
            remove { base.MouseMove -= value; }
        }

        public event ZoomChangedHandler ZoomChanged;

        public event DisplayImageChangedHandler DisplayImageChanged;

        /// <summary>
        /// Checks for subscribers first, because invoking an event with no handlers would throw.
        /// </summary>
        private void FireImageChangedEvent(PhotoImage newPhoto) 
		{
			if (DisplayImageChanged != null) 
			{
				DisplayImageChanged(newPhoto);
			}
		}

		public event EventHandler ImagePositionChanged;

        protected void FireImagePositionChangedEvent()
        {
            if (ImagePositionChanged != null)
            {
                ImagePositionChanged(this, new EventArgs());
            }
        }

        private float exposureLevel = 1.0f;
        public float ExposureLevel
        {
            get { return exposureLevel; }
            set
            {
                exposureLevel = value;
                forceRefresh = true;
                Refresh();
            }
        }

		/// <summary>
		/// Halves the level (1.0 becomes 0.5); ExposureDown doubles it. Each step goes through the
		/// ExposureLevel setter, which forces a repaint.
		/// </summary>
		public void ExposureUp()
		{
			ExposureLevel /= 2f;
		}

		public void ExposureDown()
		{
			ExposureLevel *= 2f;
		}

        /// <summary>
        /// Takes focus when the pointer rests on the control, so the 1/2/3 mode keys in OnKeyDown
        /// work without a click first.
        /// </summary>
        protected override void OnMouseHover(EventArgs e)
        {
            this.Focus();
            base.OnMouseHover(e);
        }


        /// <summary>
        /// UnDrawBox returns at once while this is empty.
        /// </summary>
        Rectangle prevDrawRect = Rectangle.Empty;

		// Initializes a new instance of the DisplayableImageControl class.
		public DisplayableImageControl()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

            // The Standard-mode bitmap is sized to the primary screen rather than to the control.
            maxWidth = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;
            maxHeight = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height;

			// Add any initialization after the InitializeComponent() call
            SetStyle(System.Windows.Forms.ControlStyles.ResizeRedraw, true);
            // Opaque and AllPaintingInWmPaint stop the background from being erased separately,
            // which together with the empty OnPaintBackground avoids flicker between erase and
            // paint.
            SetStyle(System.Windows.Forms.ControlStyles.Opaque, true);
            SetStyle(System.Windows.Forms.ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(System.Windows.Forms.ControlStyles.UserPaint, true);

            // Gray diagonal hatch on a transparent background, one pixel wide.
            boxPen = new Pen(
                new HatchBrush(HatchStyle.WideUpwardDiagonal, 
                    System.Drawing.Color.Gray, System.Drawing.Color.Transparent),1.0f);
		}

        #region manage image windows changes

        public Point Pixel2Screen(Point pixelPoint)
        {
            // Example: factor 2, currentX 100, screenImageOffsetLeft 10 and pixel X 80 give 80*2 -
            // 100 + 10 = 70.
            int nX = (int)(pixelPoint.X * factor - currentX) + screenImageOffsetLeft;
            int nY = (int)(pixelPoint.Y * factor - currentY) + screenImageOffsetTop;
            return new Point(nX, nY);
        }

        public Point Screen2Pixel(Point screenPoint)
        {
            // The inverse of Pixel2Screen: with the numbers above, (70 + 100 - 10) / 2 = 80. The
            // int cast truncates toward zero, so screen points just left of or above the image map
            // to 0, not to -1.
            int nX = (int)((screenPoint.X + currentX - screenImageOffsetLeft) / factor);
            int nY = (int)((screenPoint.Y + currentY - screenImageOffsetTop) / factor);
            return new Point(nX, nY);
        }

        /// <summary>
        /// Works on a clone, so the caller's path is untouched. Scaling comes before translating
        /// because the offsets are in screen pixels and must not be scaled.
        /// </summary>
        public GraphicsPath PixelPath2Screen(GraphicsPath path)
        {
            GraphicsPath newPath = (GraphicsPath) path.Clone();

            Matrix transMatrix = new Matrix();
            transMatrix.Scale(factor, factor);
            newPath.Transform(transMatrix);          

            transMatrix = new Matrix();
            transMatrix.Translate(-currentX + screenImageOffsetLeft, -currentY + screenImageOffsetTop);
            newPath.Transform(transMatrix);          
            return newPath;
        }

        /// <summary>
        /// Undoes PixelPath2Screen in reverse order: first shift by the screen offsets, then divide
        /// by the factor.
        /// </summary>
        public GraphicsPath Screen2PixelPath(GraphicsPath path)
        {
            GraphicsPath newPath = (GraphicsPath)path.Clone();

            Matrix transMatrix = new Matrix();
            transMatrix.Translate(currentX - screenImageOffsetLeft, currentY - screenImageOffsetTop);
            newPath.Transform(transMatrix);          

            transMatrix = new Matrix();
            transMatrix.Scale(1/factor, 1/factor);
            newPath.Transform(transMatrix);          

            return newPath;
        }

        public Size Size2Screen(Size pixelSize)
        {
            // Only scales; no scroll or screen offset applies to a size.
            int nW = (int)(pixelSize.Width * factor);
            int nH = (int)(pixelSize.Height * factor);
            return new Size(nW, nH);
        }

        /// <summary>
        /// Given a point on the screen, returns its equivalent on the image's buffer.
        /// If the point is not on the images, Point.Empty is returned.
        /// </summary>
        public Point GetImagePoint(Point mousePoint)
        {
            Point imagePoint = Point.Empty;

            // Same formula as Screen2Pixel. Because the bounds test is strict, points on pixel
            // column 0 or row 0 also return Point.Empty and cannot be told apart from points off
            // the image. Requires Photo to be set.
            int nX = (int)((mousePoint.X + currentX - screenImageOffsetLeft) / factor);
            int nY = (int)((mousePoint.Y + currentY - screenImageOffsetTop) / factor);

            if( nX > 0 && nX < photoImage.Width && nY > 0 && nY < photoImage.Height)
            {
                imagePoint = new Point(nX,nY);
            }

            return imagePoint;
        }
        #endregion
        #region drawing/refreshing image and box

		/// <summary>
		/// Can be called repeatedly; each pointer is reset to Zero after it is freed.
		/// </summary>
		private void DeleteDibDrawableBitmap()
		{
			if(pixelPtr != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(pixelPtr);
				pixelPtr = IntPtr.Zero;
			}
			if(bitMapInfoPtr != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(bitMapInfoPtr);
				bitMapInfoPtr = IntPtr.Zero;
			}
		}

        // Single point where the image changes. 
        public virtual void SetPhotoImage(PhotoImage photoImage)
        {
			// Invoke picks the (PhotoImage, float) overload through the delegate type, passing the
			// current factor, and that overload calls back into this method on the UI thread.
			if(this.InvokeRequired) 
			{
				SetPhotoHandler handler = new SetPhotoHandler(SetPhotoImage);
				this.Invoke(handler, new object[] {photoImage, factor});
				return;
			}

            bool positionChanged;
            // A same-size photo keeps the current scroll. Otherwise positionChanged is taken from
            // the old x and y before they are zeroed, so the event fires only if the view actually
            // moves.
            if (photoImage != null && this.photoImage != null && photoImage.Size == this.photoImage.Size)
            {
                // we're going with images of same size...
                positionChanged = false;
            }
            else
            {
                // Sizes are different - reset scroll positions...
                positionChanged = (x != 0 || y != 0);
                currentX = currentY = 0;
                x = y = 0;
            }

            this.photoImage = photoImage;

            // Drops the cached transformed buffer so TransformedBuffer rebuilds it from the new
            // photo.
            tBuffer = null;

            // The previous managed bitmap is disposed. In DIB modes unmanaged buffers are built only
            // when there is an image. In Standard mode any unmanaged buffers are freed and a
            // screen-sized 24bpp bitmap is allocated.
            if (image != null) { image.Dispose(); }
            if (DrawingMode != EDrawingMode.Standard)
            {
                image = null;
                if (photoImage != null) { CreateDibDrawableBitmap(); }
            }
            else
            {
                DeleteDibDrawableBitmap();
                image = new System.Drawing.Bitmap(maxWidth, maxHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            }

			// Finally, make it redisplay...
			forceRefresh = true;			
			// The repaint happens before the events, so DisplayImageChanged and
			// ImagePositionChanged handlers run with the new image already on screen.
			this.Refresh();

            this.FireImageChangedEvent(photoImage);

            if (positionChanged)
            {
                this.FireImagePositionChangedEvent();
            }
        }

        /// <summary>
        /// Sets the factor directly, skipping the min/max clamp and the 0.001 change test of
        /// SetZoom.
        /// </summary>
        public virtual void SetPhotoImage(PhotoImage photoImage, float factor)
		{
			this.factor = factor;
			this.SetPhotoImage(photoImage);
		}

        /// <summary>
        /// Gets or sets the factor by which to expand or shrink the image.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public virtual float ZoomFactor
        {
            get { return factor; }
            set { SetZoom(value); }
        }

        protected void SetZoomWithoutRefresh(float factor)
        {
            // Example with the defaults: a request of 0.05 becomes 0.1 and 25 becomes 10. This
            // method only marks the control for a full repaint; it does not repaint.
            if (factor < minFactor) 
            {
                factor = minFactor;
            } 
            if (factor > maxFactor) 
            {
                factor=maxFactor;
            }

            this.factor = factor;
            forceRefresh = true;
        }

        private delegate void SetZoomHandler(float factor);

        private void SetZoom(float factor)
        {
            // Checked before the InvokeRequired test, so a request within 0.001 of the current
            // factor returns at once from any thread, without marshalling or a repaint.
            if (Math.Abs(this.factor - factor) < 0.001)
            {
                return;
            }

            if (this.InvokeRequired)
            {
                SetZoomHandler handler = new SetZoomHandler(this.SetZoom);
                this.Invoke(handler, new object[] { factor });
                return;
            }

            this.SetZoomWithoutRefresh(factor);
            forceRefresh = true;
            this.Refresh();
        }
        public void ZoomTo(float factor)
        {
			this.ZoomFactor = factor;
        }

		private delegate void SetImagePositionHandler(int x, int y, bool force);

		public delegate void ZoomAndPanHandler(float factor, int x, int y);

		public void SetZoomAndImagePosition(float factor, int x, int y)
		{
			if(InvokeRequired) 
			{
				ZoomAndPanHandler handler = new ZoomAndPanHandler(this.SetZoomAndImagePosition);
				Invoke(handler, new object[] {factor, x, y});
				return;
			}

			// The position is compared before it is assigned, so the event fires only on a real
			// move. A move repaints even when SetZoom skips an unchanged zoom, and the event fires
			// after that repaint.
			bool positionChanged = ( (this.x != x) || (this.y != y) );

			this.x = x;
			this.y = y;
			// SetZoom may return early, for example for 1.0 against a current 1.0004, so the
			// explicit Refresh below is what shows a pure pan.
			this.SetZoom(factor);

			if (positionChanged)
			{
				this.Refresh();
				this.FireImagePositionChangedEvent();
			}
		}

        /// <summary>
        /// pixelRect is in image-pixel coordinates; PointInSelectBox scales it to screen space. The
        /// box is shown again even when the rectangle is unchanged.
        /// </summary>
        public void ShowRectangleBox(Rectangle pixelRect)
        {
            if (pixelRect != selectBox)
            {
                MiscUtils.TraceMsg("------------> ShowRectangleBox: rect={0}", pixelRect);

                selectBox = pixelRect;
            }
            showBox = true;
            DrawBox();

        }

        public void ShowPath(GraphicsPath drawPath)
        {
            showPath = true;
            selectPath = drawPath;
            this.Refresh();
        }
        /// <summary>
        /// AddBeziers needs 4 + 3k points, so the last point is repeated until the count fits. With
        /// fewer than two points nothing is shown and the previous path remains.
        /// </summary>
        public void ShowPath(Point[] pathPoints)
        {
            GraphicsPath path = new GraphicsPath();
            List<Point> points = new List<Point>(pathPoints);

            if (points != null && points.Count > 1)
            {
                // Example: 2 points grow to 4, 6 points grow to 7, and 7 or 10 points are left as
                // they are.
                while (points.Count < 4 || (points.Count - 4) % 3 != 0)
                {
                    points.Add(points[points.Count - 1]);
                }

                path.AddBeziers(points.ToArray());
                ShowPath(path);
            }
        }
        public void ShowPath() 
        {
            // Shows the path stored by the last ShowPath call again; the stored reference can
            // still be null.
            ShowPath(selectPath);
        }
        public void HidePath()
        {
            showPath = false;
            this.Refresh();
        }

        public void HideRectangleBox() 
        {
            UnDrawBox();
        }

		/// <summary>
		/// The position check comes before the thread check, so an unchanged position neither
		/// marshals nor repaints. force is copied into forceRefresh, so passing false also clears a
		/// full repaint requested earlier and not yet painted.
		/// </summary>
		public void SetNewImagePosition(int x, int y, bool force)
		{
            if (this.x != x || this.y != y)
            {
                if (InvokeRequired)
                {
                    SetImagePositionHandler handler = new SetImagePositionHandler(this.SetNewImagePosition);
                    Invoke(handler, new object[] { x, y, force });
                    return;
                }
                this.x = x;
                this.y = y;
                forceRefresh = force;
                Refresh();

                FireImagePositionChangedEvent();
            }
		}

		public void SetNewImagePosition(int x, int y)
		{
			this.SetNewImagePosition(x, y, false);
		}

		public void SetNewImagePosition()
		{
			this.SetNewImagePosition(x, y, true);
		}

        /// <summary>
        /// Picks a contrasting outline color for a square whose side is drawRect.Width. It sums two
        /// samples per step along two edges of the square, spaced one box (rowStride*nsize) apart
        /// and then one row of samples apart, averages them, and returns Black when all three
        /// averages exceed 150, otherwise White.
        /// </summary>
        unsafe private System.Drawing.Color GetBoxColor(Rectangle drawRect)
        {
            // return a default black if we always are refused dark/light info...

            if (Photo == null || !Photo.HasBuffer || Photo.ImageBuffer == null)
            {
                return System.Drawing.Color.Black;
            }

            int iw = this.Width;
            int ih = this.Height;
            int x = drawRect.X;
            int y = drawRect.Y;
            int spp = Photo.SamplesPerPixel;
            // Offsets within one pixel of the samples summed as the second and third channel: with
            // 3 samples per pixel they are 1 and 2, with 4 they are 1 and 3.
            int g1 = (spp - 1) / 2;
            int b1 = spp - 1;
            int nsize = drawRect.Width;
            int rowStride = Photo.RowStride;
            int rbox = rowStride * nsize;
            int rline = nsize * spp;
            int xS = x;
            // Flips the row origin from top to bottom (ih - (y + nsize)); the four clamps below
            // then keep the square inside the control's width and height.
            int yS = ih - (y + nsize);

            if (xS < 0) { xS = 0; }
            if (xS + nsize > iw - 1) { xS = iw - nsize - 1; }
            if (yS < 0) { yS = 0; }
            if (yS + nsize > ih - 1) { yS = ih - nsize - 1; }

            System.DateTime now = System.DateTime.Now;

            fixed (byte* buf = Photo.ImageBuffer)
            {
                int xB = (xS + yS * iw) * spp;
                int stackr = 0, stackg = 0, stackb = 0;
                int bufPos = xB;
                int j = 0;
                while (j < nsize)
                {
                    // Samples that would fall past the end of the buffer are skipped, but the
                    // divisor below still counts them.
                    if (bufPos + rbox < Photo.ImageBuffer.Length)
                    {
                        stackr += buf[bufPos];
                        stackr += buf[bufPos + rbox];
                        stackg += buf[bufPos + g1];
                        stackg += buf[bufPos + g1 + rbox];
                        stackb += buf[bufPos + b1];
                        stackb += buf[bufPos + b1 + rbox];
                    }
                    bufPos += spp;
                    j++;
                }
                bufPos = xB;
                j = 0;
                while (j < nsize)
                {
                    if (bufPos + rline < Photo.ImageBuffer.Length)
                    {
                        stackr += buf[bufPos];
                        stackr += buf[bufPos + rline];
                        stackg += buf[bufPos + g1];
                        stackg += buf[bufPos + g1 + rline];
                        stackb += buf[bufPos + b1];
                        stackb += buf[bufPos + b1 + rline];
                    }
                    bufPos += rowStride;
                    j++;
                }

                // Each channel gets two samples per step over two loops of nsize steps, hence
                // nsize*4. Example: nsize 10 gives 40 samples, so a sum of 6400 averages 160,
                // which counts as light.
                stackr /= nsize * 4;
                stackb /= nsize * 4;
                stackg /= nsize * 4;

                bool light = (stackr > 150) && (stackg > 150) && (stackb > 150);
                MiscUtils.TraceMsg("Box drawn: {0}", (System.DateTime.Now - now).TotalMilliseconds);
                if (light)
                    return System.Drawing.Color.Black;
                else
                    return System.Drawing.Color.White;
            }
        }


        /// <summary>
        /// Refresh all to undo box. Probably to be improved to do the job with less refresh...
        /// </summary>
        public void UnDrawBox()
        {
            // Nothing is repainted while showBox is already false, so hiding twice in a row costs
            // nothing.
            if (prevDrawRect.IsEmpty) { return; }

            if (showBox)
            {
                showBox = false;
                this.Refresh();
            }
        }

        /// <summary>
        /// The path is in image-pixel coordinates and is stored as-is, not copied; later changes to
        /// it show on the next repaint.
        /// </summary>
        public void AddGhostingBox(GraphicsPath boxPath)
        {
            boxes.Add(new GhostingRectangle(boxPath, true));
            this.Refresh();
        }

        public void RemoveGhostingBox(int index)
        {
            // List.RemoveAt throws ArgumentOutOfRangeException for an index outside 0..Count-1.
            boxes.RemoveAt(index);
            this.Refresh();
        }

        public void DrawBox()
        {
            showBox = true;
            Refresh();
        }
        /// <summary>
        /// Delegates to DrawBox() without reading the passed bitmap.
        /// </summary>
        public void DrawBox(System.Drawing.Bitmap image)
        {
            DrawBox();
        }
        private void DrawGhostingBoxes(Graphics g)
        {
            // Any exception while drawing is traced and swallowed, so a bad path cannot stop the
            // rest of the paint.
            try
            {
                Pen pen = new Pen(System.Drawing.Color.FromArgb(0xdd, 0xdd, 0xdd), 2);
                foreach (GhostingRectangle ghostRect in boxes)
                {
                    GraphicsPath bezierPath = ghostRect.GhostingRect;
                    pen.DashStyle = DashStyle.Solid;
                    // Each stored path is converted to screen space just before drawing, so
                    // ghosting boxes follow zoom and scroll.
                    g.DrawPath(pen, PixelPath2Screen(bezierPath));
                }
                pen.Dispose();
            }
            catch(Exception ex)
            {
                MiscUtils.TraceMsg("!!!!!!!!!!Got error drawing ghosting rectangle: " + ex);
            }
        }

        /// <summary>
        /// The stored paths are in image pixels, so containedPoint must be in image pixels too (for
        /// example from Screen2Pixel). Returns the first matching index, or -1 if none matches.
        /// </summary>
        public int GetContainingGhostingBoxIndex(Point containedPoint)
        {
            for(int i=0; boxes != null && i < boxes.Count; i++)
            {
                GhostingRectangle ghostingBox = boxes[i];
                GraphicsPath bezierPath = ghostingBox.GhostingRect;
                if (bezierPath.IsVisible(containedPoint))
                {
                    MiscUtils.TraceMsg("GetContainingGhostingBoxIndex: ghost box rect = {0} -> {1} ", ghostingBox.GhostingRect, bezierPath);
                    return i;
                }
            }
            return -1;
        }
        public bool PointInSelectBox(Point containedPoint)
        {
            // Works in screen coordinates: the box's corner goes through Pixel2Screen and its size
            // is scaled by the factor with truncation.
            Rectangle scaledRect = new Rectangle(Pixel2Screen(selectBox.Location), 
                new Size((int)(selectBox.Width * factor), (int)(selectBox.Height * factor)));
            return scaledRect.Contains(containedPoint);
        }

        public bool PointInSelectPath(Point containedPoint)
        {
            // Tests against selectPath exactly as it was passed to ShowPath, with no coordinate
            // conversion.
            return (selectPath != null && selectPath.IsVisible(containedPoint));
        }

        #endregion

        /// <summary>
        /// Override point for a derived class to reserve border space; the base version reserves
        /// none.
        /// </summary>
        protected virtual System.Windows.Forms.Padding DrawingMargins
        {
            get { return new System.Windows.Forms.Padding(0, 0, 0, 0); }
        }

        private Rectangle DrawingRectangle
        {
            get 
            { 
                // Example: a 472x336 control with 10-pixel margins on every side gives the
                // rectangle (10, 10, 452, 316).
                System.Windows.Forms.Padding margins = this.DrawingMargins;
                return new Rectangle(
                    margins.Left, this.DrawingMargins.Top,
                    this.Width - this.DrawingMargins.Left - this.DrawingMargins.Right,
                    this.Height - this.DrawingMargins.Top - this.DrawingMargins.Bottom); 
            }
        }

		/// <summary>
		/// Left empty on purpose, together with the Opaque style, so the background is never filled
		/// before the image is painted over it.
		/// </summary>
		protected override void OnPaintBackground(System.Windows.Forms.PaintEventArgs e)
		{
			// Do nothing...
		}

        protected override void  OnKeyDown(System.Windows.Forms.KeyEventArgs e)
        {
            // The mode change runs before base.OnKeyDown, so KeyDown subscribers still receive the
            // key afterwards.
            if (e.KeyCode == System.Windows.Forms.Keys.D1) 
            {
                DrawingMode = EDrawingMode.Standard;
            }
            else
            if (e.KeyCode == System.Windows.Forms.Keys.D2) 
            {
                DrawingMode = EDrawingMode.DrawDIB;
            }
            else
            if (e.KeyCode == System.Windows.Forms.Keys.D3) 
            {
                DrawingMode = EDrawingMode.StretchDIB;
            }
            base.OnKeyDown(e);
        }

		/// <summary>
		/// Disposes of the resources used by the 
		/// <see cref="Control"/>.
		/// </summary>
		/// <param name="disposing">Set to true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
		///
		protected override void Dispose(bool disposing)
		{
			// Release the designers
			if (disposing)
			{
                // Managed objects are released only when disposing is true; the unmanaged DIB
                // buffers below are freed on both paths. The photo is disposed as well, so the
                // control owns any PhotoImage it still holds at this point.
                if (components != null)
                {
                    components.Dispose();
                }

				if (image != null) 
				{
					image.Dispose();
					image = null;
				}

				if (photoImage != null) 
				{
					photoImage.Dispose();
					photoImage = null;
				}
			}

			if(pixelPtr != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(pixelPtr);
				pixelPtr = IntPtr.Zero;
			}
			if(bitMapInfoPtr != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(bitMapInfoPtr);
				bitMapInfoPtr = IntPtr.Zero;
			}

			// Finish up the dispose
			base.Dispose(disposing);
		}

		/// <summary>
		/// Designer container; Dispose releases it when it is not null.
		/// </summary>
		private System.ComponentModel.Container components;
        protected System.Windows.Forms.PictureBox pictureBox;

		// Initializes the designer.
		private void InitializeComponent()
		{
			this.Size = new System.Drawing.Size(472, 336);
		}
    }
}
