using System;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;
using GarroLio;

namespace ZaltaNix
{
    /// <summary>
    /// A Quarevel Custom Drawn Button Control
    /// </summary>
    public class KButton : Button
    {
        #region Event Declaration
        public delegate void ButtonPushedHandler(object sender);
        public event ButtonPushedHandler ButtonPushed;
        #endregion

        #region Private Variables
        // Images
        private Bitmap[] images;
        /// <summary>
        /// Each array holds the sliced pieces of one state, as returned by
        /// ControlImages.SliceImage.
        /// </summary>
        private Bitmap[] imagesSunken;
        private Bitmap[] imagesActive;
        private Bitmap[] imagesDisabled;
        private Bitmap[] imagesPushed;
        private Bitmap[] imagesUnPushed;
        private Bitmap[][] allImages;

        // Does this button type use rounded corners?  If so, this is
        // what we draw into the buttons background first
        private Bitmap imgRound;
        private Bitmap imgRoundSunken;
        private Bitmap imgRoundActive;
        private Bitmap imgRoundDisabled;

        private Bitmap imgGlyph;
        private Bitmap imgGlyphSunken;
        private Bitmap imgGlyphActive;
        private Bitmap imgGlyphDisabled;


        private Font curFont = new Font("Tahoma", 12, FontStyle.Bold, GraphicsUnit.Pixel);

        private bool mouseIsDown;
        private bool mouseIsOver;
        /// <summary>
        /// Set and cleared with mouseIsDown; nothing else reads it.
        /// </summary>
        private bool isMousePressed;

        // button size
        private int cWidth;
        private int cHeight;

        // size of the text
        Size textSize;

        // whether to autosize the height and width of the button control
        // by default, we adjust the button size such that it would fit
        // the drawn size of the text
        private bool autoSize;

        // flag to determine whether the control is a push button or not
        private bool isPushButton;
        // flag to indicate if the button is currently in pushed mode
        private bool selectePushButton;

        private ECustomControlType ctrlType;

        // the icon that is also drawn into the image
        private Bitmap icon;

        #endregion // Private Variables

        #region Properties
        public bool AutoSize
        {
            get
            {
                return autoSize;
            }
            set
            {
                autoSize = value;
            }
        }

        public bool IsPushButton
        {
            get
            {
                return isPushButton;
            }
            set
            {
                isPushButton = value;
            }
        }

        /// <summary>
        /// Setting true makes the button pushed, clears the others and raises ButtonPushed; false
        /// only clears this button's pushed state.
        /// </summary>
        public bool IsSelectePushButton
        {
            get
            {
                return selectePushButton;
            }
            set
            {
                if (value == false)
                {
                    selectePushButton = false;
                    Refresh();
                    return;
                }
                // if it is any other push button, clear the push state
                if (this.Parent != null)
                {
                    // Push buttons that share a parent act as a radio group: the others are
                    // cleared and repainted.
                    foreach (Control ctrl in this.Parent.Controls)
                    {
                        KButton btn = ctrl as KButton;
                        if (btn != null && btn != this && btn.IsPushButton == true)
                        {
                            btn.selectePushButton = false;
                            btn.Refresh();
                        }
                    }
                }
                selectePushButton = true;

                // also notify the outside world the button is pushed..
                if (ButtonPushed != null)
                {
                    ButtonPushed(this);
                }
            }
        }

        public ECustomControlType ControlType
        {
            get
            {
                return ctrlType;
            }
            set
            {
                ctrlType = value;
            }
        }

        private bool IsImageButton
        {
            get
            {
                // These types draw glyph images without text through BuildImageButton.
                return (this.ControlType == ECustomControlType.Undo ||
                    this.ControlType == ECustomControlType.Redo ||
                    this.ControlType == ECustomControlType.CloseWindow ||
                    this.ControlType == ECustomControlType.MaximizeWindow ||
                    this.ControlType == ECustomControlType.MinimizeWindow);
            }
        }

        private bool IsRoundedButton
        {
            get
            {
                return (this.ControlType == ECustomControlType.Undo ||
                    this.ControlType == ECustomControlType.Redo);
            }
        }

        private bool IsSunken
        {
            get
            {
                // Sunken only while pressed with the pointer still over the button; dragging off
                // raises it without releasing.
                return (mouseIsDown && mouseIsOver);
            }
        }
        #endregion
        public KButton()
        {
            ResourceManager rm = new ResourceManager("ZaltaNix.ControlImages", GetType().Assembly);

            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            ResizeRedraw = true;
        }

        /// <summary>
        /// This constructor does not chain to the parameterless one, so transparent back colour and
        /// ResizeRedraw are not set.
        /// </summary>
        public KButton(ECustomControlType ctrlType)
        {
            this.ControlType = ctrlType;
        }
        private void SliceImages()
        {
            // Passed to SliceImage as the slice size, so it also becomes the corner size cWidth
            // and cHeight used for layout.
            int sliceSize = 8;
            string strTypeName = "ButtonsWorkflow";
            // Tutorial maps to ButtonsWorkflow and Standard to ButtonsTutorial, as written; other
            // types keep ButtonsWorkflow.
            if (ctrlType == ECustomControlType.Tutorial)
            {
                strTypeName = "ButtonsWorkflow";
            }
            if (ctrlType == ECustomControlType.Standard)
            {
                strTypeName = "ButtonsTutorial";
            }
            if (IsImageButton)
            {
                // load the rounded button images as well
                if (IsRoundedButton)
                {
                    imgRound = ControlImages.GetImage("ButtonsRound", true, 0);
                    imgRoundSunken = ControlImages.GetImage("ButtonsRound", true, 1);
                    imgRoundActive = ControlImages.GetImage("ButtonsRound", true, 2);
                    imgRoundDisabled = ControlImages.GetImage("ButtonsRound", true, 3);
                }

                // load the actual image as well
                string imgName;
                // Any image type not listed, including MaximizeWindow, gets the minimize images.
                imgName = ctrlType == ECustomControlType.Undo ? "ButtonsUndoGlyph" : 
                    ctrlType == ECustomControlType.Redo ? "ButtonsRedoGlyph" : 
                    ctrlType == ECustomControlType.CloseWindow ? "Windowframe_Close_buttons" : 
                    ctrlType == ECustomControlType.MinimizeWindow ? "Windowframe_Min_buttons" : 
                    "Windowframe_Min_buttons";
                
                // Index 0 to 3 picks normal, sunken, active and disabled from one strip.
                imgGlyph = ControlImages.GetImage(imgName, true, 0);
                imgGlyphSunken = ControlImages.GetImage(imgName, true, 1);
                imgGlyphActive = ControlImages.GetImage(imgName, true, 2);
                imgGlyphDisabled = ControlImages.GetImage(imgName, true, 3);
            }
            
            // load
            Bitmap bm = ControlImages.GetImage(strTypeName);

            // load in all the images
            allImages = new Bitmap[4][];
            // The strip is cut into four square frames as wide as the bitmap, giving normal,
            // sunken, active and disabled.
            for (int n = 0; n < 4; n++)
                allImages[n] = ControlImages.SliceImage(
                    bm,
                    n,
                    new Size(bm.Width, bm.Width),
                    sliceSize);

            // assign vars for this button
            images = allImages[0];
            imagesSunken = allImages[1];
            imagesActive = allImages[2];
            imagesDisabled = allImages[3];

            // Load in the images for the "pushed" button menu
            Bitmap bm2 = ControlImages.GetImage("ButtonPush3");
            // ButtonPush3 holds two stacked halves, the top unpushed and the bottom pushed.
            imagesUnPushed = ControlImages.SliceImage(bm2, 0, new Size(bm2.Width, bm2.Height / 2), sliceSize);
            imagesPushed = ControlImages.SliceImage(bm2, 1, new Size(bm2.Width, bm2.Height / 2), sliceSize);


            // set the "default" button height (by default, the width and height is the same)
            cWidth = images[0].Width;
            // The corner slice size is reused as the border margin on each side.
            cHeight = images[0].Height;
        }

        /// <summary>
        /// Set the control's text and adjusts the width and height of the button
        /// to `fit' the size of the text inside
        /// </summary>
        /// <param name="txt"></param>
        public void SetText(string txt)
        {
            this.Text = txt;
            this.Refresh();
            // The size uses textSize from the last paint, so the Refresh before it must run first;
            // the width is text + 10 + two borders, for example 60 + 10 + 2 x 8 = 86.
            this.Size = new Size(textSize.Width + 10 + cWidth * 2, cHeight * 2 + textSize.Height);
            this.Refresh();
        }

        private void InitializeComponent()
		{
            this.Font =   new Font("Arial", 12, FontStyle.Bold, GraphicsUnit.Point);
		}

        #region Private Functions
        private Image GetCurrentIconImage()
        {
            // Image wins over ImageList; ImageIndex is not range-checked.
            if (Image != null || ImageList != null && ImageList.Images != null &&
                ImageList.Images.Count > 0)
            {
                if (Image != null)
                {
                    return Image;
                }
                else
                {
                    return ImageList.Images[ImageIndex];
                }
            }
            return null;
        }

        /// <summary>
        /// Set the icon to be displayed in the button control
        /// </summary>
        public Bitmap Icon
        {
            get
            {
                return icon;
            }
            set
            {
                icon = value;
            }
        }
        #endregion

        #region Overridden Control Functions

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);

            // toggle the is pushed flag
            if (this.IsPushButton)
            {
                IsSelectePushButton = true;
            }
        }
        
        /// <summary>
        /// Draw the button, taking into account that some buttons
        /// may have rounded edges with transparency (Undo, Redo)..
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPaint(PaintEventArgs e)
        {
            // The background is painted first so rounded, partly transparent images show the
            // parent behind them.
            base.OnPaint(e);

            // transparency support - draw whatever background we need to draw first
            this.InvokePaintBackground(this, e);

            // load the images and cache them if we need to
            if (allImages == null)
            {
                // Slicing is deferred to the first paint, so ControlType must be set before the
                // button is first drawn.
                SliceImages();
            }

            Graphics g = e.Graphics;

            // is there an icon to draw?
            bool DrawIcon = (icon != null);

            // Determine which set of images to use
            Bitmap[] imagesCurrent = images;
            if (IsSunken)
            {
                imagesCurrent = imagesSunken;
            }
            // Disabled wins over sunken, and push state wins over both.
            if (!Enabled)
            {
                imagesCurrent = imagesDisabled;
            }

            // If the button is a push button, force the usage of the
            // pushed images..
            if (isPushButton)
                imagesCurrent = selectePushButton ? imagesPushed : imagesUnPushed;

            // measure the space the text in it's font would be occupy - and store it
            textSize = g.MeasureString(Text, Font).ToSize();

            // whether to automatically adjust the width and height to fit the string size
            if (AutoSize)
            {
                // find the new width/height
                Size newSize = new Size(textSize.Width + 10 + cWidth * 2, cHeight * 2 + textSize.Height);
                // With an icon the width grows by its width and the height becomes the larger of
                // the text and icon heights plus borders.
                if (DrawIcon)
                {
                    // Setting Size inside OnPaint causes another repaint when the size actually
                    // changes.
                    this.Size = new Size(newSize.Width + icon.Width, 
                        Math.Max(cHeight * 2 + icon.Height, 
                        newSize.Height));
                }
                else
                    this.Size = newSize;
            }

            // calc string postion
            int txtwidth = Math.Max(Width - cWidth * 2, textSize.Width);
            int txtheight = Height - cHeight * 2;

            if (IsImageButton)
            {
                // Image buttons return early, so Text and the icon are never drawn on them.
                BuildImageButton(g);
                return;
            }
           
            // while it isn't strictly neccessary to use a composite image
            // here, it is nonetheless a good practice - it tends to prevent
            // problems such as flickering from ever occuring - this method
            // is also used by other highly optimized/tested controsl
            Bitmap loImageButton = ControlImages.BuildJoinedControl(imagesCurrent, this.Size, false);
            g.DrawImage(loImageButton, 0, 0);
            loImageButton.Dispose();

           
            // draw the text - offset the top if it is slightly mouse down
            StringFormat fmt = new StringFormat();
            fmt.Alignment = StringAlignment.Center;
            fmt.LineAlignment = StringAlignment.Center;
            RectangleF txtrect = new RectangleF(cWidth, cHeight, txtwidth, txtheight);
            if (IsSunken)
                txtrect.Offset(2, 2);

            // draw icon
            if (DrawIcon)
            {                
                g.DrawImage(icon, txtrect.X, txtrect.Y);
            }

            // The text is centred on the whole client area, not on the rect used for the icon.
            txtrect = (RectangleF)ClientRectangle;
            if (IsSunken)
                txtrect.Offset(1, 1);

            // finally draw the text onto the button
            g.DrawString(Text, Font, Enabled ? ControlImages.DefaultFontBrush : Brushes.Gray, txtrect, fmt);
        }

        private RectangleF CalculateTextCenterRectangle(Graphics g, RectangleF btnRect)
        {
            SizeF sz = g.MeasureString(Text, Font, Width);
            return new RectangleF((btnRect.Width - sz.Width) / 2, (btnRect.Height - sz.Height) / 2, sz.Width, sz.Height);
        }


        /// <summary>
        /// Build an image based button (Undo, Redo) - we don't
        /// need to draw any text in this case
        /// </summary>
        /// <param name="g"></param>
        private void BuildImageButton(Graphics g)
        {
            Bitmap bmBack, bmGlyph;
            bmBack = imgRound;
            bmGlyph = imgGlyph;
            // The order gives disabled priority over sunken, and sunken over focused.
            if (Focused)
            {
                bmBack = imgRoundActive;
                bmGlyph = imgGlyphActive;
            }
            if (IsSunken)
            {
                bmBack = imgRoundSunken;
                bmGlyph = imgGlyphSunken;
            }
            if (!Enabled)
            {
                bmBack = imgRoundDisabled;
                bmGlyph = imgGlyphDisabled;
            }

            // set the final control size (in case we want to resize it manually)
            if (bmBack != null)
                this.Size = bmBack.Size;
            else
                this.Size = bmGlyph.Size;

            // figure out the offset for the image glyph - center
            Point pntGlyphOffset;
            if (bmBack != null)
                // back image set..
                pntGlyphOffset = new Point((bmBack.Width - bmGlyph.Width) / 2, (bmBack.Height - bmGlyph.Height) / 2);
            else
                // no back image..
                pntGlyphOffset = new Point(0, 0);

            // draw the back
            if (bmBack != null)
                g.DrawImage(bmBack, new Rectangle(new Point(0, 0), bmBack.Size));

            // draw the glyph
            if (bmGlyph != null)
                g.DrawImage(bmGlyph, new Rectangle(pntGlyphOffset, bmGlyph.Size));
        }

        #endregion // Private Functions

        #region Mouse / State Handling

        // Fade the entire button when disabled
        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // Repaints at once so the disabled images replace the enabled ones.
            Refresh();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            mouseIsDown = true;
            isMousePressed = true;
            Refresh();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            mouseIsDown = false;
            isMousePressed = false;
            Refresh();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            mouseIsOver = true;
            Refresh();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            mouseIsOver = false;
            Refresh();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
        #endregion
    }
}
