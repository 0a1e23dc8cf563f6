/*
 * Shows an image with horizontal and vertical scrollbars, mouse-wheel zoom and optional drag
 * panning on top of DisplayableImageControl. The scrollbar values and the base control's image
 * position are kept in step: user scrolling and dragging call PanToImpl, while code-driven moves
 * go through PanTo, which sets ignoreScrollEvents so the ValueChanged echo does not pan a second
 * time. SetScrollValues recomputes bar ranges, visibility and layout whenever the photo, size or
 * zoom changes. Zooming keeps the viewport centre fixed, and mouse events are re-raised with
 * coordinates converted to image pixels.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

using AldeFen;
using Quarevel.Utils;

namespace ZaltaNix
{
    public class ScrollableDisplayableImageControl : DisplayableImageControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Anchored child controls: bars on the bottom and right edges, and a corner panel that
        /// fills the gap where they meet.
        /// </summary>
        private HScrollBar scrollHorizontal;
        private VScrollBar scrollVertical;
        private Panel pnlCorner;
        private Label lblFactor;

        /// <summary>
        /// Used with Invoke to re-enter SetPhotoImage and SetZoom on the UI thread when they are
        /// called from another thread.
        /// </summary>
        private delegate void SetPhotoHandler(PhotoImage image);
        private delegate void SetZoomHandler(float factor);

        #region Construction
        public ScrollableDisplayableImageControl()
		: base()
		{
            InitializeComponent();
        }
        private void InitializeComponent()
        {
            this.scrollHorizontal = new System.Windows.Forms.HScrollBar();
            this.scrollVertical = new System.Windows.Forms.VScrollBar();
            this.pnlCorner = new System.Windows.Forms.Panel();
            this.lblFactor = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // scrollHorizontal
            // 
            this.scrollHorizontal.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.scrollHorizontal.Location = new System.Drawing.Point(0, 320);
            this.scrollHorizontal.Name = "scrollHorizontal";
            this.scrollHorizontal.Size = new System.Drawing.Size(472, 17);
            this.scrollHorizontal.TabIndex = 5;
            this.scrollHorizontal.ValueChanged += new System.EventHandler(this.ScrollValueChanged);
            this.scrollHorizontal.Scroll += new System.Windows.Forms.ScrollEventHandler(this.ScrollScrolled);
            // 
            // scrollVertical
            // 
            this.scrollVertical.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.scrollVertical.Location = new System.Drawing.Point(472, 0);
            this.scrollVertical.Name = "scrollVertical";
            this.scrollVertical.Size = new System.Drawing.Size(17, 320);
            this.scrollVertical.TabIndex = 4;
            this.scrollVertical.ValueChanged += new System.EventHandler(this.ScrollValueChanged);
            this.scrollVertical.Scroll += new System.Windows.Forms.ScrollEventHandler(this.ScrollScrolled);
            // 
            // pnlCorner
            // 
            this.pnlCorner.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlCorner.Location = new System.Drawing.Point(472, 320);
            this.pnlCorner.Name = "pnlCorner";
            this.pnlCorner.Size = new System.Drawing.Size(16, 16);
            this.pnlCorner.TabIndex = 7;
            // 
            // ScrollableDisplayableImageControl2
            // 
            this.Controls.Add(this.pnlCorner);
            this.Controls.Add(this.scrollHorizontal);
            this.Controls.Add(this.scrollVertical);
            this.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(255)))), ((int)(((byte)(255)))), ((int)(((byte)(192)))));
            this.Name = "ScrollableDisplayableImageControl2";
            this.Size = new System.Drawing.Size(488, 336);
            this.ImageMouseMove += new System.Windows.Forms.MouseEventHandler(this.TranslateImageMouseMove);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.TranslateImageMouseDown);
            this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.TranslateImageMouseUp);
            this.SizeChanged += new System.EventHandler(this.ControlSizeChanged);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Recomputes bar ranges with scroll events suppressed, so changes to Value do not pan
        /// mid-update, then pans once to the resulting scroll position.
        /// </summary>
        public void UpdateScrollbars()
        {
            try
            {
                System.Threading.Thread.Sleep(1000);
                ignoreScrollEvents = true;
                SetScrollValues();
            }
            finally
            {
                ignoreScrollEvents = false;
            }
            PanTo(ScrollHorizontalValue, ScrollVerticalValue);
        }
        #endregion

        #region Event Processing
        public event MouseEventHandler ImageAbsoluteMouseMove;
        public event MouseEventHandler ImageAbsoluteMouseDown;
        public event MouseEventHandler ImageAbsoluteMouseUp;

        /// <summary>
        /// Unlike the ImageAbsolute events, ImageMouseDown and ImageMouseUp hand subscribers
        /// straight to the control's own MouseDown and MouseUp, so coordinates stay in control
        /// space.
        /// </summary>
        public event MouseEventHandler ImageMouseDown
        {
            add
            {
                MouseDown += value;
            }
            remove
            {
                MouseDown -= value;
            }
        }
        public event MouseEventHandler ImageMouseUp
        {
            add
            {
                MouseUp += value;
            }
            remove
            {
                MouseUp -= value;
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        { if (PropertyChanged != null) PropertyChanged(this, e); }

        /// <summary>
        /// Carries the requested zoom factor and the current control size to a RequestControlSize
        /// handler, which may overwrite NewSize; SetZoom then applies NewSize to the control.
        /// </summary>
        public class RequestControlSizeEventArgs : EventArgs
        {
            public float NewFactor;
            public Size NewSize;
            public RequestControlSizeEventArgs(float newFactor, Size newSize)
            {
                NewFactor = newFactor;
                NewSize = newSize;
            }
        }
        public delegate void RequestControlSizeEventHandler(object sender, RequestControlSizeEventArgs e);
        public event RequestControlSizeEventHandler RequestControlSize;
        protected void OnRequestControlSize(RequestControlSizeEventArgs e)
        { if (RequestControlSize != null) RequestControlSize(this, e); }

        public override float ZoomFactor
        {
            get
            {
                return base.ZoomFactor;
            }
            set
            {
                // Changes smaller than 0.001 are treated as no change, so neither a zoom nor a
                // PropertyChanged notification happens.
                if (Math.Abs(ZoomFactor - value) < 0.001)
                    return;
                SetZoom(value);
                MiscUtils.TraceMsg("Setting Zoom to {0}", value);
                OnPropertyChanged(new PropertyChangedEventArgs("ZoomFactor"));
            }
        }

        private bool allowDragging = false;
        public bool AllowDragging
        {
            get { return allowDragging; }
            set
            {
                allowDragging = value;
            }
        }

        /// <summary>
        /// Exposes the control itself typed as its base class.
        /// </summary>
        public DisplayableImageControl DisplayImage
        {
            get { return this; }
        }
        #endregion
        #region Properties

        public override void SetPhotoImage(PhotoImage photoImage)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new SetPhotoHandler(this.SetPhotoImage), photoImage);
                return;
            }

            // Scroll positions reset to zero when the photo is cleared, is the first photo, or has
            // different dimensions; a new photo of the same size keeps the current view.
            if (photoImage == null || Photo == null || photoImage.Size != Photo.Size)
            {
                scrollHorizontal.Value = 0;
                scrollVertical.Value = 0;
            }

            base.SetPhotoImage(photoImage);
            SetScrollValues();
        }
        #endregion

        #region Event Processing
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            const int WHEEL_DELTA = 120;

            base.OnMouseWheel(e);
            float factor = 1.0f;
            // Each full wheel notch of 120 multiplies by 1.1 (wheel down) or 0.9 (wheel up), and
            // the zoom is divided by the result. Delta -240 gives 1.21, so zoom 2.0 becomes about
            // 1.65; delta +120 turns 2.0 into about 2.22. Integer division means a delta smaller
            // than 120 in magnitude changes nothing.
            for (int i = 0; i < Math.Abs(e.Delta / WHEEL_DELTA); i++)
            {
                factor *= e.Delta < 0 ? 1.1f : 0.9f;
            }
            float newFactor = ZoomFactor / factor;
            if (newFactor < MinimumZoomFactor)
                newFactor = MinimumZoomFactor;
            else if (newFactor > MaximumZoomFactor)
                newFactor = MaximumZoomFactor;
            ZoomFactor = newFactor;
        }

        /// <summary>
        /// Drag state: the mouse position at press and the scroll offsets at that moment; moves are
        /// measured against these, not incrementally.
        /// </summary>
        private bool dragging = false;
        private Point dragPoint;
        private int dragImageX;
        private int dragImageY;

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            if (!AllowDragging)
                return;

            dragging = true;
            dragPoint = new Point(e.X, e.Y);
            // Records offsets, not raw bar values, so OnMouseMove can add the pointer delta
            // directly.
            dragImageX = ScrollHorizontalValue;
            dragImageY = ScrollVerticalValue;
            MiscUtils.TraceMsg("Point is: {0}", dragPoint);
            MiscUtils.TraceMsg("Horiz: {0}  Vert: {1}", ScrollHorizontalValue, ScrollVerticalValue);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            if (dragging)
            {
                // AllowDragging may be switched off mid-drag; the drag then ends at the next move.
                if (!AllowDragging)
                {
                    dragging = false;
                    return;
                }

                // The image follows the pointer: starting at offset 100, a move 30 pixels right
                // gives 70. The result is clamped to the range the bars can show.
                int scrollX = dragImageX - (e.X - dragPoint.X);
                int scrollY = dragImageY - (e.Y - dragPoint.Y);
                if (scrollX > ScrollHorizontalMaximum)
                    scrollX = ScrollHorizontalMaximum;
                else if (scrollX < scrollHorizontal.Minimum)
                    scrollX = scrollHorizontal.Minimum;
                if (scrollY > ScrollVerticalMaximum)
                    scrollY = ScrollVerticalMaximum;
                else if (scrollY < scrollVertical.Minimum)
                    scrollY = scrollVertical.Minimum;

                MiscUtils.TraceMsg("Move: {0}", new Point(e.X - dragPoint.X, e.Y - dragPoint.Y));
                // Only enabled bars are written, so an axis whose image fits the client area stays
                // put.
                if (scrollHorizontal.Enabled)
                    ScrollHorizontalValue = scrollX;
                if (scrollVertical.Enabled)
                    ScrollVerticalValue = scrollY;
                MiscUtils.TraceMsg("Horiz: {0}  Vert: {1}", ScrollHorizontalValue, ScrollVerticalValue);
                // Panning is done here directly, because ScrollValueChanged ignores changes while
                // dragging is true.
                PanToImpl(ScrollHorizontalValue, ScrollVerticalValue);
            }
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            dragging = false;
        }
        #endregion

        #region Scrollbars
        /// <summary>
        /// Scroll fires on user interaction with a bar and pans even while ignoreScrollEvents is
        /// set.
        /// </summary>
        private void ScrollScrolled(object sender, ScrollEventArgs e)
        {
            PanToImpl(ScrollHorizontalValue, ScrollVerticalValue);
        }
        private void ScrollValueChanged(object sender, EventArgs e)
        {
            // Skips value changes made by drag handling or by code that sets ignoreScrollEvents,
            // which pans on its own.
            if (dragging || ignoreScrollEvents)
                return;

            PanToImpl(ScrollHorizontalValue, ScrollVerticalValue);
        }
        private void ControlSizeChanged(object sender, EventArgs e)
        {
            SetScrollValues();
        }

        private void TranslateImageMouseMove(object sender, MouseEventArgs e)
        {
            Console.WriteLine("TranslateMouseMove: {0},{1}", e.X, e.Y);

            TranslateMouseEvent(ImageAbsoluteMouseMove, sender, e);
        }
        /// <summary>
        /// Converts the control-relative position to image pixels with Screen2Pixel and re-raises
        /// it with the same button, click count and wheel delta; if nobody subscribed, nothing is
        /// raised.
        /// </summary>
        private void TranslateMouseEvent(MouseEventHandler evt, object sender, MouseEventArgs me)
        {
            Point p = this.Screen2Pixel(new Point(me.X, me.Y));
            MouseEventArgs e = new MouseEventArgs(me.Button, me.Clicks, p.X, p.Y, me.Delta);
            if (evt != null)
                evt(sender, e);
        }
        private void TranslateImageMouseUp(object sender, MouseEventArgs e)
        {
            TranslateMouseEvent(ImageAbsoluteMouseUp, sender, e);
        }
        private void TranslateImageMouseDown(object sender, MouseEventArgs e)
        {
            TranslateMouseEvent(ImageAbsoluteMouseDown, sender, e);
        }

        /// <summary>
        /// Client width left for the image after a visible vertical bar, never negative: a width of
        /// 10 with a 17-pixel bar gives 0.
        /// </summary>
        private int ClientImageWidth
        {
            get
            {
                int ret = this.ClientSize.Width - (scrollVertical.Visible ? scrollVertical.Width : 0);
				if (ret <= 0)
					return 0;
				else
					return ret;
            }
        }
        private int ClientImageHeight
        {
            get
            {
                int ret = this.ClientSize.Height - (scrollHorizontal.Visible ? scrollHorizontal.Height : 0);
				if (ret <= 0)
					return 0;
				else
					return ret;
            }
        }
        /// <summary>
        /// Maps between bar Value and image pixel offset, scaling the bar range
        /// 0..Maximum-LargeChange onto 0..ImageWidth-ClientImageWidth. Because
        /// SetHorizontalScrollValue sets Maximum to ImageWidth and LargeChange to ClientImageWidth,
        /// both ranges match: image 1000, client 400, Value 300 gives 300*600/600 = 300. A hidden
        /// bar reads as 0.
        /// </summary>
        private int ScrollHorizontalValue
        {
            get
            {
                if (!scrollHorizontal.Visible)
                    return 0;
                return (int)(((float)scrollHorizontal.Value * (ImageWidth - ClientImageWidth)) / (scrollHorizontal.Maximum - scrollHorizontal.LargeChange));
            }
            set
            {
                scrollHorizontal.Value = (int)(((float)value / (ImageWidth - ClientImageWidth)) * (scrollHorizontal.Maximum - scrollHorizontal.LargeChange));
            }
        }
        /// <summary>
        /// Largest offset that still shows the image's right edge at the client edge.
        /// </summary>
        private int ScrollHorizontalMaximum
        {
            get
            {
                return ImageWidth - ClientImageWidth;
            }
        }
        /// <summary>
        /// Vertical twin of ScrollHorizontalValue, using heights and the vertical bar.
        /// </summary>
        private int ScrollVerticalValue
        {
            get
            {
                if (!scrollVertical.Visible)
                    return 0;
                return (int)((float)scrollVertical.Value * (ImageHeight - ClientImageHeight) / (double)(scrollVertical.Maximum - scrollVertical.LargeChange));
            }
            set
            {
                scrollVertical.Value = (int)(((float)value / (ImageHeight - ClientImageHeight)) * (double)(scrollVertical.Maximum - scrollVertical.LargeChange));
            }
        }
        private int ScrollVerticalMaximum
        {
            get
            {
                return ImageHeight
                    - ClientImageHeight;
            }
        }
        /// <summary>
        /// Moves the image and then the bars to the given offset; setting the bars would raise
        /// ValueChanged, so ignoreScrollEvents is held to stop a second pan, and finally clears it
        /// even on failure.
        /// </summary>
        public void PanTo(int x, int y)
        {
            try
            {
                ignoreScrollEvents = true;
                PanToImpl(x, y);
                SetScrollbarPosition(x, y);
            }
            finally
            {
                ignoreScrollEvents = false;
            }
        }
        private bool ignoreScrollEvents = false;
        private bool manualScrollbarRefreshOnZoom = false;

        /// <summary>
        /// Hidden from designer serialization; switching it off recomputes the bars at once.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool ManualScrollbarRefreshOnZoom
        {
            get
            {
                return manualScrollbarRefreshOnZoom;
            }
            set
            {
                manualScrollbarRefreshOnZoom = value;
                if (!manualScrollbarRefreshOnZoom) SetScrollValues();
            }
        }

        /// <summary>
        /// Clamps the offset to the range each bar can show before writing the enabled bars, since
        /// a larger value would push Value past the bar's bounds.
        /// </summary>
        private void SetScrollbarPosition(int x, int y)
        {
            if (x > ScrollHorizontalMaximum)
                x = ScrollHorizontalMaximum;
            else if (x < scrollHorizontal.Minimum)
                x = scrollHorizontal.Minimum;
            if (y > ScrollVerticalMaximum)
                y = ScrollVerticalMaximum;
            else if (y < scrollVertical.Minimum)
                y = scrollVertical.Minimum;
            if (scrollHorizontal.Enabled)
                ScrollHorizontalValue = x;
            if (scrollVertical.Enabled)
                ScrollVerticalValue = y;
        }
        private void PanToImpl(int x, int y)
        {
            SetNewImagePosition(x, y);
        }

        /// <summary>
        /// Visible area in photo coordinates: offsets and client size are divided by ZoomFactor and
        /// rounded to nearest. Offset 200 and client width 400 at zoom 2 give X 100 and width 200.
        /// </summary>
        public Rectangle ViewPort
        {
            get
            {
                return new Rectangle(
                    scrollHorizontal.Visible ? (int) ((float) ScrollHorizontalValue / ZoomFactor + 0.5) : 0,
                    scrollVertical.Visible ? (int)((float)ScrollVerticalValue / ZoomFactor + 0.5) : 0,
                    (int)((float)ClientImageWidth / ZoomFactor + 0.5),
                    (int)((float)ClientImageHeight / ZoomFactor + 0.5)
                    );
            }
        }

        /// <summary>
        /// Tells the base control how much of the right and bottom edges the visible bars take.
        /// </summary>
        protected override Padding DrawingMargins
        {
            get
            {
                return new Padding(0, 0,
                    scrollVertical.Visible ? scrollVertical.Width - 1 : 0,
                    scrollHorizontal.Visible ? scrollHorizontal.Height - 1 : 0);
            }
        }

        private void SetHorizontalScrollValue()
        {
            if (Photo != null && ClientImageWidth > 0 && ClientImageHeight > 0)
            {
                MiscUtils.TraceMsg("ImageWidth={0}, ClientWidth={1}", ImageWidth, ClientImageWidth);
                // When the image is wider than the client, Maximum is the image width and
                // LargeChange the visible width, so the thumb is proportionate. Value is pulled
                // back if it would scroll past the image's end after a resize or zoom.
                if (ImageWidth > ClientImageWidth)
                {
                    scrollHorizontal.Maximum = ImageWidth;
                    scrollHorizontal.LargeChange = ClientImageWidth;
                    scrollHorizontal.Enabled = true;
                    scrollHorizontal.Visible = scrollHorizontalVisible = true;
                    if (scrollHorizontal.Value + scrollHorizontal.LargeChange > scrollHorizontal.Maximum)
                    {
                        scrollHorizontal.Value = scrollHorizontal.Maximum - scrollHorizontal.LargeChange;
                    }
                }
                else
                {
                    scrollHorizontal.Value = 0; scrollHorizontal.Enabled = scrollHorizontal.Visible = scrollHorizontalVisible = false;
                }
            }
        }
        /// <summary>
        /// Sets each visible bar to the middle of its range; the pan itself comes from
        /// ScrollValueChanged unless events are being ignored.
        /// </summary>
        public void CenterPreviewInScrollbars()
        {
            if (scrollVertical != null && scrollVertical.Visible)
                ScrollVerticalValue = ScrollVerticalMaximum / 2;
            if (scrollHorizontal != null && scrollHorizontal.Visible)
                ScrollHorizontalValue = ScrollHorizontalMaximum / 2;
        }
        /// <summary>
        /// Vertical counterpart of SetHorizontalScrollValue, without the photo and client-size
        /// check; SetScrollValues makes that check before calling it.
        /// </summary>
        private void SetVerticalScrollValue()
        {

            MiscUtils.TraceMsg("ImageHeight={0}, ClientHeight={1}", ImageHeight, ClientImageHeight);
            if (ImageHeight > ClientImageHeight)
            {
                scrollVertical.Maximum = ImageHeight;
                scrollVertical.LargeChange = ClientImageHeight;
                scrollVertical.Enabled = true;
                scrollVertical.Visible = scrollVerticalVisible = true;
                if (scrollVertical.Value + scrollVertical.LargeChange > scrollVertical.Maximum)
                {
                    scrollVertical.Value = scrollVertical.Maximum - scrollVertical.LargeChange;
                }
            }
            else
            {
                scrollVertical.Value = 0; scrollVertical.Enabled = scrollVertical.Visible = scrollVerticalVisible = false;
            }
        }

        private bool settingScrollValues;
        /// <summary>
        /// Set by SetZoom while it resizes the control, so ControlSizeChanged does not recompute
        /// the bars before the new zoom is applied.
        /// </summary>
        private bool disableSetScrollValues = false;

        private void SetScrollValues()
        {
            if (disableSetScrollValues) return;

            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(SetScrollValues));
                return;
            }
            if (Photo == null || ClientImageWidth <= 0 || ClientImageHeight <= 0)
                return;

            // Expand the scroll bars to account for high DPI monitors
            if (!scrollExpanded)
            {
                // Scales the bar thickness once by screen DPI over 96: at 144 DPI a 17-pixel bar
                // becomes 25. scrollExpanded stops the scaling from compounding.
                Graphics g = Graphics.FromHwnd(this.Handle);
                float scaleWidth = g.DpiX / 96f;
                float scaleHeight = g.DpiY / 96f;
                g.Dispose();
                scrollVertical.Width = (int)(scrollVertical.Width * scaleWidth);
                scrollHorizontal.Height = (int)(scrollHorizontal.Height * scaleHeight);
                scrollExpanded = true;
            }
            // If the image fits the full client area, both bars are hidden first, so a bar left
            // over from before does not shrink the space and force itself to stay.
            if (ImageHeight <= this.ClientSize.Height &&
                ImageWidth <= this.ClientSize.Width)
            {
                scrollVertical.Value = 0;
                scrollHorizontal.Value = 0;
                scrollVertical.Enabled = scrollVertical.Visible = scrollVerticalVisible = false;
                scrollHorizontal.Enabled = scrollHorizontal.Visible = scrollHorizontalVisible = false;
            }
            // Showing one bar shrinks the other axis's room, so each axis is checked twice. With
            // client 488x336, image 500x330 and 17-pixel bars: the horizontal bar appears (500 >
            // 488), the vertical one then sees 319 < 330 and appears, and the second pass resizes
            // the horizontal range for width 471.
            SetHorizontalScrollValue();
            SetVerticalScrollValue();
            // Do it twice because of interdependencies:
            SetHorizontalScrollValue();
            SetVerticalScrollValue();


            // With both bars shown, each is shortened by the corner size and the corner panel is
            // placed and sized to fill the square between their ends.
            if (scrollHorizontalVisible && scrollVerticalVisible)
            {
                scrollVertical.Height = ClientSize.Height - pnlCorner.Height;
                scrollHorizontal.Width = ClientSize.Width - pnlCorner.Width;
                pnlCorner.Left = scrollHorizontal.Right;
                pnlCorner.Top = scrollVertical.Bottom;
                pnlCorner.Size = new Size(scrollVertical.Width, scrollHorizontal.Height);
                pnlCorner.Visible = true;
            }
            else
            {
                pnlCorner.Visible = false;
                if (scrollHorizontalVisible)
                    scrollHorizontal.Width = ClientSize.Width;
                else if (scrollVerticalVisible)
                    scrollVertical.Height = ClientSize.Height;
            }
        }

        private void SetZoom(float factor)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new SetZoomHandler(this.SetZoom), factor);
                return;
            }

            // Keeps the viewport centre fixed. For viewport (100,50,200,150) at zoom 2 going to 4,
            // the centre is (200,125) and the new view spans 100x75 photo pixels, so the offset is
            // ((200-50)*4, (125-37.5)*4) = (600,350). It is then clamped so the view stays inside
            // the photo and is never negative.
            SizeF centerAbsolute = SizeF.Empty;
            int image_x = 0;
            int image_y = 0;
            if (Photo != null)
            {
                // A subscriber may choose a new control size for the factor; it is applied with
                // bar recalculation disabled so the resize does not lay out bars for the old zoom.
                if (RequestControlSize != null)
                {
                    RequestControlSizeEventArgs e = new RequestControlSizeEventArgs(factor, this.Size);
                    OnRequestControlSize(e);
                    disableSetScrollValues = true;
                    this.Size = e.NewSize;
                    disableSetScrollValues = false;
                }

                Rectangle viewPort = this.ViewPort;
                PointF center = new PointF(
                        viewPort.Left + viewPort.Width / 2.0f, viewPort.Top + viewPort.Height / 2.0f);
                
                centerAbsolute = new SizeF(
                        (float)viewPort.Width * ZoomFactor / factor,
                        (float)viewPort.Height * ZoomFactor / factor);

                image_x = (int)((center.X - centerAbsolute.Width/2) * factor + 0.5);
                image_y = (int)((center.Y - centerAbsolute.Height/2) * factor + 0.5);

                if (image_x / factor + centerAbsolute.Width > Photo.Width)
                    image_x = (int) ((Photo.Width - (int)centerAbsolute.Width)*factor);
                if (image_y / factor + centerAbsolute.Height > Photo.Height)
                    image_y = (int) ((Photo.Height - (int)centerAbsolute.Height) * factor);

                if (image_x < 0) image_x = 0;
                if (image_y < 0) image_y = 0;
            }

			// The factor is clamped to the allowed range before it is applied.
			if ( factor < MinimumZoomFactor )
				factor = MinimumZoomFactor;
			if ( factor > MaximumZoomFactor )
				factor = MaximumZoomFactor;
            SetZoomWithoutRefresh(factor);

            if (Photo != null)
            {
                // Bars are rebuilt for the new zoom with scroll events ignored; then the base
                // class gets the zoom and offset together, and PanTo moves the bars to that
                // offset.
                ignoreScrollEvents = true;
                try
                {
                    SetScrollValues();
                }
                finally
                {
                    ignoreScrollEvents = false;
                }
                
                SetZoomAndImagePosition(factor, image_x, image_y);
                PanTo(image_x, image_y);
                this.Refresh();
            }
            else
            {
                SetScrollValues();
                base.ZoomFactor = factor;
            }
        }
        #endregion
        /// <summary>
        /// Intended visibility, written together with each bar's Visible property; SetScrollValues
        /// lays out the bars and corner panel from these flags.
        /// </summary>
        private bool scrollHorizontalVisible;
        private bool scrollVerticalVisible;
        private bool scrollExpanded;
    }
}
