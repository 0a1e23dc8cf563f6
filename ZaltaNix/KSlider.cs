/*
 * A horizontal slider control that maps a float value between MinValue and MaxValue onto a pixel
 * trail. The user changes the value by dragging the cursor image, clicking the trail or the end
 * areas, pressing the arrow keys, turning the mouse wheel or typing into a hidden
 * KTextSliderControl. Every paint calls InitSlider, which turns the range into whole SmallValue
 * steps and places the cursor rectangle; DetermineRegion then hit-tests against that rectangle and
 * against the end rectangles, whose Y is set by OnPaint. While a gesture lasts, input writes
 * curValue directly and raises SliderValueChanging, and SliderValueChanged follows once when the
 * gesture ends: on mouse up, on key up, or one second after the last wheel step. Both raises also
 * raise PropertyChanged for CurrentValue, and the constructor subscribes ValueChange to both
 * events so that each raise repaints the control.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

using GarroLio;
using Quarevel.Utils;
using System.Drawing.Imaging;

namespace ZaltaNix
{
	/// <summary>
	/// Summary description for KSlider.
	/// </summary>
	public class KSlider : System.Windows.Forms.Control, INotifyPropertyChanged
	{
        #region Statics
        #region Slider Events
        /// <summary>
        /// Signature shared by SliderValueChanging and SliderValueChanged; the args carry the value
        /// being reported.
        /// </summary>
        public delegate void SliderValueHandler(object obj, GarroLio.SliderArgs args);
        #endregion

        #region Fonts
        /// <summary>
        /// Parts of the font that the constructor builds and that every focus enter and leave
        /// builds again.
        /// </summary>
        private const string TextFontType = "Tahoma";
        private const System.Drawing.GraphicsUnit TextFontUnit = System.Drawing.GraphicsUnit.Point;
        private const System.Drawing.FontStyle TextFontWeigth = System.Drawing.FontStyle.Regular;
        private const float TextFontSize = (float)8.6;

        private const System.Drawing.FontStyle TextFontWeigthSelected = System.Drawing.FontStyle.Regular;
        private const float TextFontSizeSelected = (float)8.6;
        #endregion

        #region Colors and Sizes
        private const int SliderOffsetHeight = 2;
        /// <summary>
        /// Square size of the blank end bitmaps and the amount taken off the control width to get
        /// trailWidth, e.g. a 200-pixel control leaves a 188-pixel trail.
        /// </summary>
        private const int CursorWidth = 12;
        /// <summary>
        /// Half the trail bar's height and its overhang into each end area, both used in
        /// GetSliderImage.
        /// </summary>
        private const int TrailDeltaHeight = 2;
        private const int TrailDeltaWidth = 4;
        #endregion
        #endregion

        #region State Data
        /// <summary>
        /// When true, the caption stays black even while the control is disabled;
        /// DisableForSmoothing is the public side of this flag.
        /// </summary>
        private bool enableSmooth = true;
        public bool DisableForSmoothing
        {
            get
            {
                return this.enableSmooth;
            }
            set
            {
                this.enableSmooth = value;
            }
        }
        #region Events
        private event SliderValueHandler sliderValueChanged;
        public event SliderValueHandler SliderValueChanged
        {
            // The Synchronized accessors lock on the slider instance while the handler list
            // changes.
            [MethodImpl(MethodImplOptions.Synchronized)] 
            add
            {
                sliderValueChanged += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)] 
            remove
            {
                sliderValueChanged -= value;
            }
        }

        /// <summary>
        /// Raised repeatedly during a drag, key repeat or wheel sequence, whereas
        /// SliderValueChanged is raised once at its end.
        /// </summary>
        private event SliderValueHandler sliderValueChanging;
        public event SliderValueHandler SliderValueChanging
        {
            [MethodImpl(MethodImplOptions.Synchronized)] 
            add
            {
                sliderValueChanging += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)] 
            remove
            {
                sliderValueChanging -= value;
            }
        }

        #region Value
        /// <summary>
        /// These defaults give a 0..1 range with a starting value of 0.4.
        /// </summary>
        private float maxValue = (float)1.0;
        private float curValue = (float)0.4;

        private bool firstTime = true;

        /// <summary>
        /// Property: gets or sets the last current value of the slider.
        /// </summary>
        [Category("Behavior")]
        public float CurrentValue
        {
            get
            {
                return curValue;
            }
            set
            {
                // A value outside MinValue..MaxValue is ignored and curValue stays as it was, but
                // the control still repaints; no event is raised here, so SetValue is the path
                // that notifies listeners.
                if (value >= this.minValue && value <= this.maxValue)
                {
                    curValue = value;
                }
                Refresh();
            }
        }

        /// <summary>
        /// Property: gets or sets the current minimum value.
        /// </summary>
        [Category("Behavior")]
        public float MinValue
        {
            get
            {
                return this.minValue;
            }
            set
            {
                // Changing a bound does not move curValue back into range; the new bound takes
                // effect on the next paint through InitSlider.
                this.minValue = value;
            }
        }

        /// <summary>
        /// Property: gets or sets the current maximum value.
        /// </summary>
        [Category("Behavior")]
        public float MaxValue
        {
            get
            {
                return this.maxValue;
            }
            set
            {
                this.maxValue = value;
            }
        }

        /// <summary>
        /// One step of the value: end clicks, unshifted arrow keys and wheel notches move by it,
        /// and InitSlider divides the range by it to get the step count.
        /// </summary>
        private float smallValue = (float)0.01;
        /// <summary>
        /// Property: gets or sets the increment for left or right value  
        /// with 1 click of mouse button.
        /// </summary>
        [Category("Behavior")]
        public float SmallValue
        {
            get 
            {
                return this.smallValue;
            }
            set
            {
                this.smallValue = value;
            }
        }

        /// <summary>
        /// Step used by the arrow keys while Shift is held.
        /// </summary>
        private float bigValue = (float)0.1;
        /// <summary>
        /// Property: gets or sets the increment for left or right value  
        /// with the Shift key held down.
        /// </summary>
        [Category("Behavior")]
        public float BigValue
        {
            get 
            {
                return this.bigValue;
            }
            set
            {
                this.bigValue = value;
            }
        }
        #endregion

        #region Appearance
        /// <summary>
        /// Height of the text band above the slider when ShowText is on; OnPaint moves the slider
        /// image and the end hit rectangles down by this amount.
        /// </summary>
        private int textHeight = 15;


        /// <summary>
        /// Property: if true, the slider control will drawn with section markers underneath
        /// </summary>
        [Category("Appearance")]
        public bool ShowScale
        {
            get 
            {
                return this.showScale;
            }
            set
            {
                this.showScale = value;
            }
        }

        /// <summary>
        /// Property: if true, the control will draw text above the slider line.
        /// The value text is produced by LabelFunction.
        /// </summary>
        [Category("Appearance")]
        public bool ShowText 
        {
            get 
            {
                return this.showText;
            }
            set
            {
                this.showText = value;
            }
        }

        public int TextHeight
        {
            get
            {
                return this.textHeight;
            }
            set
            {
                this.textHeight = value;
            }
        }

        public int SliderHeight
        {
            get
            {
                // Fixed height of the bitmap built in GetSliderImage; the cursor is bottom-aligned
                // inside it.
                return 16;
            }
        }
        #endregion

	    #endregion
        #endregion State Data
		#region Constructors
		public KSlider()
		{
            // This call is required by the Windows.Forms Designer.
			InitializeComponent();

            // This style must be set first, because assigning Color.Transparent to BackColor below
            // throws without it.
            this.SetStyle(ControlStyles.SupportsTransparentBackColor, true); 

            // Double buffering keeps the frequent Refresh calls made during drags and key repeats
            // from flickering.
            this.SetStyle(ControlStyles.DoubleBuffer, true);
            this.BackColor = Color.Transparent;

            this.textFont = new System.Drawing.Font(TextFontType, TextFontSize, TextFontWeigth, TextFontUnit);
            this.textFormat = new System.Drawing.StringFormat(System.Drawing.StringFormatFlags.DirectionRightToLeft);
            
            
            int height = 0;
            // The end bitmaps are blank CursorWidth squares; the code uses them only for their
            // sizes in the end and trail rectangles.
            this.imageRight = new Bitmap(KSlider.CursorWidth, KSlider.CursorWidth);
            this.imageLeft = new Bitmap(KSlider.CursorWidth, KSlider.CursorWidth);
			// Four frames of the cursor, for the normal, focused, pressed and disabled states that
			// ImageCursor chooses between.
			this.imageCursor = ControlImages.GetImage( "SliderButtons", true, 0);
			this.imageCursorActive =  ControlImages.GetImage( "SliderButtons", true, 1);
			this.imageCursorPressed =  ControlImages.GetImage( "SliderButtons", true, 2);
			this.imageCursorDisabled =  ControlImages.GetImage( "SliderButtons", true, 3);

			this.imageTrail = ControlImages.GetImage("SliderBox");
			// The trail image is cut into 8x8 slices, which GetSliderImage joins to the current
			// trail length on each paint.
			this.trailImages = ControlImages.SliceImage(imageTrail, true, 0, new Size(8,8), 1);

            height = (imageCursor.Height > height)?imageCursor.Height:height;

            // The default width is 200, and since height starts at 0 it takes the cursor image
            // height; Height then adds 5 pixels of margin.
            this.Size = new Size(200, height);
            this.Height = height+5;


            this.rectLeft = new Rectangle(new Point(0,0),
                imageLeft.Size);
            // The right end area sits flush with the right edge, and OnResize keeps it there.
            this.rectRight = new Rectangle(new Point(Size.Width - imageRight.Width, 0),
                imageRight.Size);
            this.trailWidth = Size.Width - CursorWidth;

            //Add the event to the control 
            sliderValueChanging += new SliderValueHandler(this.ValueChange);
            // Because ValueChange is subscribed to both events, every raise repaints the control.
            sliderValueChanged += new SliderValueHandler(this.ValueChange);
            EnabledChanged += new EventHandler(ControlEnabledChanged);

            // The default label shows the value truncated to an integer.
            LabelFunction = DefaultLabelFunction;
		}
		#endregion Constructors

        #region Events
        #region OnResize
        /// <summary>
        /// Width-dependent layout is updated here; the pixels per step follow on the next paint
        /// through InitSlider.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            this.rectRight.X = Size.Width - imageRight.Width;
            this.trailWidth = Size.Width - CursorWidth;
        }

        #endregion OnResize
        #endregion Events        

        #region Text
        /// <summary>
        /// LabelFunction formats the value for the label and the edit box; UnLabelFunction, when
        /// set, maps a typed number back to a slider value.
        /// </summary>
        public delegate string SliderLabelFunction(float sliderValue);
        public delegate float SliderInvertFunction(float sliderValue);

        /// <summary>
        /// Number of SmallValue steps in the range; cursorPixInc holds the trail pixels per step.
        /// </summary>
        private int valueRange;
        private int cursorPosition;
        private float cursorPixInc;
        private Font textFont = null;
        private StringFormat textFormat = null;
        private float minValue = (float)0;
        private Rectangle rectLastValueText;
        /// <summary>
        /// Edit box created by the first InitSlider call; EditValue does nothing until it exists.
        /// </summary>
        private KTextSliderControl txtVal;

        public SliderLabelFunction LabelFunction;
        public SliderInvertFunction UnLabelFunction;

        /// <summary>
        /// Called on every paint. It recomputes the pixel scale, so a value that depends on size
        /// or range is never stale; the edit box is created by the first call only.
        /// </summary>
        public void InitSlider()
        {
            // The step count is rounded, e.g. a range of 0..1 with SmallValue 0.01 gives 100
            // steps, and a 188-pixel trail then gives 1.88 pixels per step.
            this.valueRange = (int)(Math.Round((this.maxValue - this.minValue) / this.smallValue));
            this.cursorPixInc = (float)this.trailWidth / (float)this.valueRange;
            this.CalcCursorRectangle();

            // Everything after this line runs only once, on the first paint.
            if (this.txtVal != null) return;
            this.txtVal = new KTextSliderControl(this);
            this.txtVal.Font = textFont;
            // Initial location and size only; EditValue moves and resizes the box each time it
            // opens.
            this.txtVal.Location = new Point(this.Width - 50, TextHeight); 
            // rectLastValueText is set by DrawText, which OnPaint runs before this point when
            // ShowText is on; otherwise the size taken here is empty.
            this.txtVal.Size = this.rectLastValueText.Size; 
            this.txtVal.Visible = false; 

            this.txtVal.Parent = this; 
            // When the box loses focus, this slider is marked as last edited for ControlGotFocus.
            this.txtVal.LostFocus += new EventHandler(ValueTextLostFocus); 

            this.txtVal.BorderStyle = BorderStyle.FixedSingle; 
            Color borderColor = Color.Gray; 
            Control ctrl = (Control)this; 
            while (ctrl.Parent != null) 
            {
                ctrl = ctrl.Parent; 
            }
            if (ctrl != null)
            {
            Color parentColor = ctrl.BackColor; 
            }
            this.txtVal.BackColor = Color.FromArgb(190, 190, 190);  
            // Return is not inserted as text, because KTextSliderControl handles it as a commit
            // key.
            this.txtVal.AcceptsReturn = false;  

            this.Controls.Add(this.txtVal);
            this.txtVal.CausesValidation = true;
        }

        private static string DefaultLabelFunction(float sliderValue)
        {
            // The cast truncates toward zero, so 7.9 shows as 7 and -0.5 as 0.
            return ""+((int) (sliderValue));
        }

        private void CalcCursorRectangle()
        {
            // Pixel offset of the value on the trail: (value - min) / SmallValue steps times the
            // pixels per step, minus one. With value 0.4, min 0, SmallValue 0.01 and 1.88 pixels
            // per step the product is 75.2, which truncates to 75 and gives 74.
            this.cursorPosition = (int)((this.curValue - this.minValue) * this.cursorPixInc / this.smallValue)-1;
            // The cursor is bottom-aligned in the SliderHeight bitmap, so this Y is relative to
            // that bitmap and not to the control.
            this.rectCursor = new Rectangle(new Point(this.cursorPosition, SliderHeight-imageCursor.Height), this.imageCursor.Size);
        }

        #endregion Text

        #region Graphics

        #region Colors

        #endregion Colors

        #region Resources

        #region static Images
        Bitmap imageLeft;
        Bitmap imageRight;
        Bitmap imageTrail;
        Bitmap imageCursor;
        Bitmap imageCursorActive;
        Bitmap imageCursorDisabled;
        Bitmap imageCursorPressed;
        Bitmap[] trailImages;
        #endregion Images



        #region Rectangles
        private Rectangle rectLeft;
        private Rectangle rectRight;
        private Rectangle rectCursor;
        #endregion Rectangles

        #endregion Resources
        #endregion Graphics

        #region State

        #region Enums
        /// <summary>
        /// Area under a mouse press; OnMouseUp acts only when the press and the release fall in the
        /// same area.
        /// </summary>
        enum EClickRegion 
        {
            None, 
            LeftSlider, 
            RightSlider, 
            Cursor, 
            LeftTrail, 
            RightTrail, 
            TextVal
        }
        #endregion Enums

        /// <summary>
        /// A single timer shared by every slider instance; it detects the end of a wheel sequence
        /// and also serves as the lock object for its Tick handlers.
        /// </summary>
        private static System.Windows.Forms.Timer sTimer = new System.Windows.Forms.Timer();

        private EClickRegion clickRegion = EClickRegion.None;
        private bool showScale = false;
        private bool showText = false;
        /// <summary>
        /// inDragMode is set by a press on the cursor and cleared on every mouse up.
        /// </summary>
        private bool inDragMode = false;
        private bool inWheelMode = false;
        /// <summary>
        /// Values at the start of a drag or wheel sequence; they are compared at its end to decide
        /// whether SliderValueChanged is raised.
        /// </summary>
        private float startDragValue = 0;
        private float startWheelValue = 0;
        /// <summary>
        /// Distance from the press point to the cursor's left edge, so that dragging keeps the grab
        /// point under the pointer.
        /// </summary>
        private int dragOffset = 0;

        private bool inKeyPress = false;
        private float keyPressValue = (float)0.0;

        /// <summary>
        /// Pixel length that the value range maps onto: the control width minus CursorWidth.
        /// </summary>
        private int trailWidth = 0;

        /// <summary>
        /// Last Shift state seen by the key handlers; the wheel handler reads it because
        /// MouseEventArgs carries no modifier keys.
        /// </summary>
        private volatile bool shiftKeyDown;

        // Returns true when the slider is being used to interactively change 
        // something with the mouse or keyboard
        private bool IsSliderMoving
        {
            get
            {
                // Wheel sequences do not count here, so the pressed cursor frame shows only for
                // drags and held keys.
                return this.inDragMode || this.inKeyPress;
            }
        }

        /// <summary>
        /// ImageCursor cycles through the various slider button images
        /// depending on the state of the control
        /// </summary>
        private Bitmap ImageCursor
        {
            get
            {
                // Disabled takes priority over focus, and only a focused slider shows the active
                // or pressed frame.
                if( ! Enabled ) return imageCursorDisabled;

                if( this.Focused)
                {
                    if( this.IsSliderMoving)
                        return imageCursorPressed;
                    else
                        return imageCursorActive;
                }

                return imageCursor;
            }
        }

        /// <summary>
        /// Returns the visible part of that rectangle useful for calculating mouse events
        /// and outlines, etc.
        /// </summary>
        private Rectangle CursorVisibleRect
        {
            get
            {
                Rectangle rect = new Rectangle( 
					rectCursor.Location, 
					rectCursor.Size);

				// Move over a half width to compensate for the bitmap having odd width
                rect.Offset(-imageCursor.Width / 2, 0);

                // When text is shown, OnPaint draws the slider TextHeight lower, so the hit
                // rectangle moves down with it.
                if( this.ShowText)
                    rect.Offset(0, this.TextHeight);

                return rect;
            }
        }

        /// <summary>
        /// Returns a rectangle which is bigger than the visible cursor rectangle
        /// </summary>
        private Rectangle CursorExpandedRect
        {
            get
            {
                Rectangle visibleRect = this.CursorVisibleRect;

                Rectangle rect = new Rectangle(
                    visibleRect.Location, 
                    this.CursorVisibleRect.Size);

                // The offset and inflate together reach 15 pixels further left, 5 further right, 6
                // above and 2 below; a 12x12 cursor at (68,15) becomes a 32x20 area at (53,9).
                rect.Offset(-5,-2);
                rect.Inflate(10, 4);
                return rect;
            }
        }
        #endregion State

        #region Methods
        private bool IsLeftTrail(int x, int y)
        {
            // The left trail runs from the right edge of the left end area to the cursor's left
            // edge, at the cursor's height. If the cursor is at or left of that edge, the width is
            // zero or negative and no point matches.
            Point trailStart = 
                new Point(
                    rectLeft.X+rectLeft.Width, 
                    rectLeft.Y);

            Size trailSize = 
                new Size(
                    rectCursor.X - trailStart.X, 
                    rectCursor.Height);

            Rectangle trailRect = 
                new Rectangle(trailStart, trailSize);
            return trailRect.Contains(x, y);
        }

        private bool IsRightTrail(int x, int y)
        {
            // The mirror image of the left trail: from the cursor's right edge to the start of the
            // right end area.
            Point trailStart = 
                new Point(
                rectCursor.X + rectCursor.Width, 
                rectRight.Y);

            Size trailSize = 
                new Size(
                rectRight.X - trailStart.X, 
                rectCursor.Height);

            Rectangle trailRect = 
                new Rectangle(trailStart, trailSize);
            return trailRect.Contains(x, y);
        }

        private bool IsTextValue(int x, int y)
        {
            string s = LabelFunction(curValue);
            int rectWidth = 100;
            // A 100-pixel band at the top right, ending half an end-area width from the right
            // edge. Its height is rectRight.Y, which OnPaint sets to TextHeight when ShowText is
            // on and to 0 otherwise, so the band only matches while text is shown.
            Point textStart = new Point(
                this.Width - rectWidth - rectRight.Width / 2, 
                0); 
            Size textSize = new Size(rectWidth, rectRight.Y);
            Rectangle textRect = 
                new Rectangle(textStart, textSize);
            return textRect.Contains(x, y);
        }

        private EClickRegion DetermineRegion(int x, int y)
        {
            // Order matters where areas overlap: the trail areas are tested first, then the
            // enlarged cursor area, then the ends and the text band; a point in none of them gives
            // None.
            if (this.IsLeftTrail(x, y))
            {
                return EClickRegion.LeftTrail;
            }

            if (this.IsRightTrail(x, y))
            {
                return EClickRegion.RightTrail;
            }

            if (this.CursorExpandedRect.Contains(x, y)) 
                return EClickRegion.Cursor;
            

            if (rectLeft.Contains(x, y))
                return EClickRegion.LeftSlider;

            if (rectRight.Contains(x, y))
                return EClickRegion.RightSlider;

            if (this.IsTextValue(x, y))
                return EClickRegion.TextVal;

            return EClickRegion.None;
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {

            if( disposing )
            {
                if( components != null )
                    components.Dispose();
            }
            base.Dispose( disposing );
        }


        #region Description of Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
        }
        #endregion Description of Component Designer generated code
        #endregion Component Designer generated code

        #region Slider Methods
        /// <summary>
        /// Handler of events generated by user-landed UI
        /// </summary>
        /// <param name="val"></param>
        private void RaiseValueChanged(float val)
        {
            // Listeners get the value passed in, and PropertyChanged follows even when no slider
            // listener is attached.
            if (this.sliderValueChanged != null)
            {
                this.sliderValueChanged(this, new GarroLio.SliderArgs(val));
            }
            OnPropertyChanged(new PropertyChangedEventArgs("CurrentValue"));
        }

        private void RaiseValueChanged()
        {
            // Reports the stored value, so callers must update curValue before calling this.
            this.RaiseValueChanged(this.curValue);
        }


        /// <summary>
        /// Handler of events generated by user-landed UI
        /// </summary>
        /// <param name="val"></param>
        private void RaiseValueChanging(float val)
        {
            if (this.sliderValueChanging != null)
            {
                this.sliderValueChanging(this, new GarroLio.SliderArgs(val));
            }
            OnPropertyChanged(new PropertyChangedEventArgs("CurrentValue"));
        }

        private void RaiseValueChanging()
        {
            this.RaiseValueChanging(this.curValue);
        }

        /// <summary>
        /// Handler of events generated by user-landed UI
        /// </summary>
        /// <param name="newValue"></param>
        public void SetValue(float newValue)
        {
            // Goes through CurrentValue so that the range check applies; SliderValueChanged is
            // raised only if the stored value really moved, so out-of-range or equal input raises
            // nothing.
            float previousValue = this.CurrentValue;
            if(previousValue != newValue)
            {
                this.CurrentValue = newValue;
                if(this.CurrentValue != previousValue)
                {
                    this.RaiseValueChanged();
                }
            }
        }

        /// <summary>
        /// Edit the helper text box
        /// </summary>
        private void EditValue()
        {
            // The edit box exists only after the first paint.
            if(txtVal == null) return;

            string str = LabelFunction(this.curValue);
            // A trailing percent sign from the label is dropped so that KTextSliderControl can
            // parse the text as a number, e.g. a label of 40% opens as 40.
            if (str.EndsWith("%"))
            {
                str = str.Substring(0, str.Length - 1);
            }

            int width = 50;
            // The box opens over the top-right 50 pixels, one text line tall plus 2, with all of
            // its text selected so that typing replaces it.
            this.txtVal.Location = new Point(this.Width - width, 0); 
            this.txtVal.Multiline = true;
            this.txtVal.Size = new Size(width, this.textHeight+2);
            this.txtVal.Text = str;
            this.txtVal.Visible = true; 
            this.txtVal.Focus();
            this.txtVal.Select(0, this.txtVal.Text.Length);
        }
        #endregion Slider Methods

        #region Mouse Events
        protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e) 
        {
            base.OnMouseDown(e);

            // Taking focus on a click lets the arrow keys act on the slider straight away and
            // switches the cursor to its focused frame.
            if( ! Focused) this.Focus();

            this.clickRegion = this.DetermineRegion(e.X, e.Y);
		    // Traces each press to the console, with its region and the cursor's hit rectangle.
		    System.Console.WriteLine("Click region is {0} ({1},{2}) from {3}", 
                this.clickRegion, e.X, e.Y, this.CursorVisibleRect);

            if (this.clickRegion == EClickRegion.Cursor)
            {
                this.inDragMode = true;
                this.startDragValue = this.curValue;
                this.dragOffset = e.X - this.CursorVisibleRect.Left;
            }
        }

        protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e)
        {
            try
            {
                base.OnMouseUp(e);

                EClickRegion clickRegionAtMouseUp = 
                    this.DetermineRegion(e.X, e.Y);
                // Press and release must land in the same region, so moving off an end area or the
                // trail before releasing cancels that click.
                if (this.clickRegion == clickRegionAtMouseUp)
                {
                    if (this.clickRegion == EClickRegion.LeftSlider)
                    {
                        // A click on an end area moves the value by one SmallValue and clamps at
                        // the bound, e.g. a value 0.005 above the minimum lands on the minimum.
                        float newValue = curValue - this.smallValue;
                        if (newValue > this.minValue)
                        {
                            curValue = newValue;
                        }
                        else
                        {
                            curValue = this.minValue;
                        }
                        Invalidate();
                        this.RaiseValueChanged();
                    }

                    if (this.clickRegion == EClickRegion.RightSlider)
                    {
                        float newValue = curValue + this.smallValue;
                        if (newValue < this.maxValue)
                        {
                            curValue = newValue;
                        }
                        else
                        {
                            curValue = this.maxValue;
                        }
                        Invalidate();
                        this.RaiseValueChanged();
                    }

                    if( this.clickRegion == EClickRegion.LeftTrail)
                    {
                        // The value comes from the click's x coordinate, and the int product and
                        // division keep whole steps: x 94 with 100 steps on a 188-pixel trail
                        // gives 9400 / 188 = 50 steps, which is 0.5 above min.
                        curValue = e.X * valueRange / trailWidth * this.smallValue + this.minValue;
                        Invalidate();
                        this.RaiseValueChanged();
                    }

                    if( this.clickRegion == EClickRegion.RightTrail)
                    {
                        // Uses the same mapping as the left trail; the side only decides which
                        // region the click belongs to.
                        curValue = e.X * valueRange / trailWidth * this.smallValue + this.minValue;
                        Invalidate();
                        this.RaiseValueChanged();
                    }

                    if( this.clickRegion == EClickRegion.TextVal)
                    {
                        EditValue();
                    }
                }

                // A drag ends here, and SliderValueChanged is raised once if the value differs
                // from where the drag began.
                if (this.inDragMode && this.startDragValue != this.curValue)
                {
                    this.RaiseValueChanged();
                }
            }
            finally
            {
                // These resets run in finally, so even a throwing handler leaves no drag or region
                // pending.
                this.clickRegion = EClickRegion.None;
                this.inDragMode = false;
                this.Refresh();
            }
        }


        protected override void OnMouseMove(System.Windows.Forms.MouseEventArgs e)
        {
            base.OnMouseMove(e);

            if (this.inDragMode)
            {
                // Turns the pointer x into the cursor's trail position by removing the grab offset
                // and adding back the half width taken off in CursorVisibleRect and the 1 taken
                // off in CalcCursorRectangle.
                int newPos = e.X - this.dragOffset + this.imageCursor.Size.Width / 2 + 1;

                // Clamped to the trail, so a drag past either end stops at min or at the top step.
                if ( newPos < 0) 
                    newPos = 0;
                if ( newPos > this.trailWidth ) 
                    newPos = this.trailWidth;

                {
                    // Uses the same whole-step mapping as a trail click; only SliderValueChanging
                    // is raised while the drag lasts.
                    this.curValue = newPos * valueRange / trailWidth * this.smallValue + this.minValue;
                    Invalidate();
                    this.RaiseValueChanging();
                }
            }
        }

        #endregion Mouse Events

        #region Keyboard Events
        protected override bool IsInputKey(Keys keyData)
        {
            bool result = base.IsInputKey (keyData);
            // For Right, Left and Shift the base answer is inverted, so that where the base treats
            // them as dialog keys they are delivered to OnKeyDown instead.
            if (keyData == Keys.Right || keyData == Keys.Left || keyData == Keys.Shift)
            { return !result; }
            else
                return result;

        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
        	return base.ProcessCmdKey (ref msg, keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            MiscUtils.TraceMsg( "Key downed: val={0}, shift={1}, mod={2}, 3={3}", 
                e.KeyValue, e.Shift, e.Modifiers, e.KeyCode);
            // Remembered so that the wheel handler can read it.
            this.shiftKeyDown = e.Shift;

            float incVal = e.Shift ? bigValue : smallValue;
            // Pressing Shift on its own changes no value but still marks a key sequence as
            // running.
            if (e.KeyCode != Keys.ShiftKey)
            {
                if (e.KeyCode == Keys.Right)
                {

                    // The first key down of a sequence, auto-repeat included, records the start
                    // value that OnKeyUp compares against.
                    if ( ! this.inKeyPress)
                        this.keyPressValue = curValue;

                    float newVal = curValue + incVal;
                    // A step that would pass the maximum is dropped rather than clamped, e.g. 0.95
                    // plus 0.1 with a maximum of 1 stays at 0.95.
                    if (newVal <= this.maxValue)
                        curValue = newVal;
                    Refresh();

                    RaiseValueChanging();
                }
                
                if (e.KeyCode == Keys.Left)
                {
                    if ( ! this.inKeyPress)
                        this.keyPressValue = curValue;

                    float newVal = curValue - incVal;
                    if (newVal >= minValue)
                        curValue = newVal;
                    Refresh();

                    RaiseValueChanging();
                }

                // Space opens the edit box for typing a value.
                if (e.KeyCode == Keys.Space)
                {
                    EditValue();
                }
            }
            inKeyPress = true;
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);

            if (e.KeyCode == Keys.Right || e.KeyCode == Keys.Left)
            {
                // Only an arrow release ends a sequence with SliderValueChanged, and only if the
                // value moved since the first key down.
                if(this.keyPressValue != curValue)
                {
                    this.RaiseValueChanged();
                }
            }

            this.shiftKeyDown = e.Shift;
            // Any key release ends the sequence, which removes the pressed cursor frame.
            this.inKeyPress = false;
            Refresh();
        }
        #endregion Keyboard Events

        #region Mouse Wheel Events

        /// <summary>
        /// Used for new timer events generated by this instance
        /// </summary>
        private void startWheelTimer()
        {
            // only one thread can own this sync object 
            lock( KSlider.sTimer)
            {
                // A running wait is restarted, so the one-second timeout counts from the latest
                // wheel step.
                if ( KSlider.sTimer.Enabled) 
                    KSlider.sTimer.Stop(); 
             
                KSlider.sTimer.Interval = 1000; 
                // Each call adds one TimerTick handler, and TimerTick removes one on every tick.
                KSlider.sTimer.Tick += 
                    new EventHandler( this.TimerTick ); 
                sTimer.Start(); 
            }
        }

        /// <summary>
        /// Used for time last mouse wheel movement event was generated
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TimerTick(
            object sender, 
            System.EventArgs e)
        {
            lock( KSlider.sTimer)
            {
                try
                {
                    KSlider.sTimer.Stop(); 
                    // remove this event handler
                    KSlider.sTimer.Tick -= new EventHandler(TimerTick);

                    // Reports the whole wheel sequence as a single change, and only if the value
                    // differs from where the sequence started.
                    if(inWheelMode && this.startWheelValue != curValue)
                    {
                        this.RaiseValueChanged();
                    }
                }
                finally
                {
                    // Cleared even if a handler throws, so the next wheel event records a new
                    // start value.
                    inWheelMode = false;
                }
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel (e);

            // Only the first wheel event of a sequence records the start value.
            if( ! this.inWheelMode)
            {
                this.startWheelValue = curValue;
            }
            inWheelMode = true;

            // Both operands are int, so one standard notch of 120 gives 1 and the result is always
            // a whole number of notches.
            float delta = 
                e.Delta / SystemInformation.MouseWheelScrollDelta;

            if( this.shiftKeyDown)
            {
                delta *= this.bigValue;
            }

            float val = curValue + delta*smallValue;
            // A step that would leave the range is ignored rather than clamped.
            if (val <= maxValue && val >= minValue)
                curValue = val;
            Refresh();

            // The step is reported as changing now, and the sequence as changed when the timer
            // fires one second after the last step.
            RaiseValueChanging();

            startWheelTimer();
        }
        #endregion Mouse Wheel Events

        #region Painting
            #region Images

            /// <summary>
            /// Scales the whole input into a new w x h bitmap; the input bitmap is left undisposed
            /// for the caller.
            /// </summary>
            private static Bitmap ResizeImage(Bitmap bmIn, int w, int h)
            {
                // Create a new image
                Bitmap bmOut = new Bitmap(w, h);

                // Create a graphics object to draw with
                Graphics g = Graphics.FromImage(bmOut);

                Rectangle r = new Rectangle(0,0,w,h);
            
                g.DrawImage(bmIn,r);
            
                // Always make sure you dispose of the graphics object
                g.Dispose();
            
                // Return the result
                return bmOut;
            }
            #endregion Images

        /// <summary>
        /// Draws the caption at the left and the label right-aligned to the control width, on a
        /// bitmap one text band tall that the caller then owns.
        /// </summary>
        private Bitmap GetTextImage()
        {
            Bitmap img = new Bitmap(Width, TextHeight);
            Graphics g = Graphics.FromImage(img);
            g.DrawString(Text, textFont, (Enabled ||  this.enableSmooth) ? Brushes.Black : Brushes.DarkGray,
                0, 0);

            string s = LabelFunction(curValue);
            g.DrawString(s, textFont, Brushes.Black, Width - g.MeasureString(s, textFont).Width, 0);
            g.Dispose();
            return img;
        }

        private void DrawText( Graphics g )
        {
            Brush textBrush = Brushes.Black;

            // The caption is grayed only when the control is disabled and enableSmooth is false;
            // the value label always stays black.
            g.DrawString(Text, textFont, (Enabled || enableSmooth) ? textBrush : Brushes.DarkGray,
                (float)(rectLeft.Width / 2), 0);

            string s = LabelFunction(this.curValue);
            Size size = g.MeasureString(s, textFont).ToSize();
            // The label is right-aligned so that it ends half an end-area width from the right
            // edge.
            Point loc = new Point(this.Width - size.Width - rectRight.Width/2, 0); 
            rectLastValueText = new Rectangle(loc, size);
            // The stored rectangle is twice the label width and ends where the drawn label begins;
            // InitSlider sizes the edit box from it.
            rectLastValueText.X = loc.X - size.Width * 2; 
            rectLastValueText.Width = size.Width * 2; 
            g.DrawString(s, textFont, textBrush,
                loc.X, loc.Y);
        }

        /// <summary>
        /// Modifies the contents of input image by adding color tone to all the pixels
        /// </summary>
        /// <param name="bm">The Image whose pixes need to be toned</param>
        /// <param name="redToAdd">Between -255 and 255</param>
        /// <param name="greenToAdd">Between -255 and 255</param>
        /// <param name="blueToAdd">Between -255 and 255</param>
        /// <returns>New Image that has ben toned</returns>
        private static Bitmap GetColorTonedImage(Bitmap bm, short redToAdd, short greenToAdd, short blueToAdd )
        {
            // Edits the bitmap in place pixel by pixel and returns the same object. Each channel
            // is shifted and clamped to 0..255, e.g. red 200 plus 80 gives 255 and 30 minus 50
            // gives 0.
            for(int i = 0; i < bm.Width; ++i)
            {
                for(int j = 0; j < bm.Height; ++j)
                {
                    Color prevC = bm.GetPixel(i, j);
                    // Bitmaps are actually printed/displayed as 24 rather than 32 bit images
                    // so the A, or alpha, channel is always 255.  We don't want to mess with
                    // the white in the button graphice
                    Color newC;
                    if(prevC != Color.White)
                    {
                        // Alpha is kept as read.
                        newC = Color.FromArgb(prevC.A, 
                            Math.Min(255, Math.Max(0, prevC.R + redToAdd)),
                            Math.Min(255, Math.Max(0, prevC.G + greenToAdd)),
                            Math.Min(255, Math.Max(0, prevC.B + blueToAdd)));
                    }
                    else
                    {
                        newC = prevC;
                    }

                    bm.SetPixel(i, j, newC );
                }
            }
            return bm;
        }

        private static Bitmap GetGrayTonedImage(Bitmap bm, short toneToAdd)
        {
            // Adding the same amount to all three channels shifts the brightness.
            return GetColorTonedImage(bm, toneToAdd, toneToAdd, toneToAdd );
        }

        private Bitmap GetMovingArrowImage(float valRatio)
        {
            // Works on a copy, so the cursor image is left unchanged; a ratio of 0.5 adds 50 to
            // every channel.
            Bitmap newBitmap = new Bitmap(imageCursor);
            byte g = (byte) (valRatio * 100);
            return GetGrayTonedImage(newBitmap, g);
        }


        private Bitmap GetSliderImage()
        {
            // Built anew on every paint, at the control width and SliderHeight; OnPaint disposes
            // it after drawing.
            Bitmap img = new Bitmap(Width, this.SliderHeight);
            Graphics g = Graphics.FromImage(img);

            // Recomputes the step scale and the cursor rectangle before anything below reads
            // rectCursor.
            this.InitSlider();
            
            // Draw the trail
            float valRatio = (curValue - this.minValue) / maxValue;
            int midY = this.SliderHeight / 2;

            // The trail bar is centred on midY, 4 pixels tall when the end-area height is even,
            // and reaches TrailDeltaWidth into each end area; with 12-pixel ends and a width of
            // 200 it starts at x 8, y 6 and is 184 wide.
            Rectangle sliderRect = new Rectangle(
                imageLeft.Width - KSlider.TrailDeltaWidth,
                midY - KSlider.TrailDeltaHeight,
                Size.Width - imageLeft.Width - imageRight.Width + KSlider.TrailDeltaWidth * 2,
                 KSlider.TrailDeltaHeight * 2 + imageLeft.Height % 2);

            Rectangle r1 = new Rectangle(sliderRect.Location, sliderRect.Size);
            // Grown by one pixel on each side, then its height is set to the 8 pixels of the trail
            // slices.
            r1.Inflate(1, 1);
  
            // Create gradient brush
            const int lightGray = (int)(.8 * 256);
            const int darkGray = (int)(.4 * 256);
            LinearGradientBrush sliderBrush = 
                new LinearGradientBrush( 
                sliderRect, 
                Color.FromArgb(darkGray, darkGray, darkGray),
                Color.FromArgb(lightGray, lightGray, lightGray),
                LinearGradientMode.Horizontal);

			r1.Height = 8;
			// The joined trail image from the previous paint is disposed before a new one of the
			// current size replaces it.
			if (imageTrail != null) imageTrail.Dispose();
			imageTrail = ControlImages.BuildJoinedControl(trailImages, r1.Size, true);

            g.DrawImage(imageTrail, r1);

            if ( ! Enabled)
            {
                // A disabled slider gets a hatch over the trail, inset one pixel from its edge.
                g.FillRectangle( 
                    new HatchBrush( HatchStyle.BackwardDiagonal, Color.LightGray, Color.FromArgb(186, 186, 186)),
                    r1.X+1, r1.Y+1, r1.Width-2, r1.Height-2);
            }
                  
            // The cursor frame follows the state rules in ImageCursor.
            g.DrawImage(ImageCursor, rectCursor);

            g.Dispose();
            sliderBrush.Dispose();
            
            return img;
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs pe)
        {
            Graphics g = pe.Graphics;

            // Zero when no text is shown, so the slider and the end hit rectangles start at the
            // top.
            int textHeight = 0;
            if( this.showText)
            {
                textHeight = TextHeight;
                this.DrawText(g);
            }

            // End-area Y is set here, so the hit tests use the layout of the latest paint.
            this.rectLeft.Y = this.rectRight.Y = textHeight;

            int yTranslate = 0;
            yTranslate += textHeight;
            Bitmap sliderImage = GetSliderImage();
            g.DrawImage(sliderImage, 0, yTranslate);
            sliderImage.Dispose();

            base.OnPaint(pe);
        }
        #endregion Painting
        #endregion Methods


        private void ValueChange(object obj, GarroLio.SliderArgs args)
        {
            // Repaints for both slider events.
            Refresh ();
        }

        #region Focus

        protected override void OnEnter(EventArgs e)
        {
            base.OnEnter (e);
            OnEnter(this, e);
        }


        protected override void OnLeave(EventArgs e)
        {
            base.OnLeave(e);
            OnLeave(this, e);
        }


        protected void OnEnter(object sender, EventArgs e)
        {
            // Each focus change rebuilds the font from the same constants and repaints, which also
            // switches the cursor between its focused and normal frames.
            this.textFont = new System.Drawing.Font(TextFontType, TextFontSize, TextFontWeigth, TextFontUnit);
            Refresh();
        }


        protected void OnLeave(object sender, EventArgs e)
        {
            this.textFont = new System.Drawing.Font(TextFontType, TextFontSize, TextFontWeigth, TextFontUnit);
            Refresh();
        }

        private void ControlEnabledChanged(object sender, EventArgs e)
        {
            Refresh();
        }

        public static void RegisterFocusChanges( System.Windows.Forms.Control ctrl)
        {

            // Walks the whole subtree depth-first so that every descendant's GotFocus reaches
            // ControlGotFocus; children added after the call are not hooked.
            foreach (System.Windows.Forms.Control c in ctrl.Controls)
            {
                if (c.HasChildren)
                {
                    RegisterFocusChanges(c);
                }
                c.GotFocus += new EventHandler(ControlGotFocus);
            }
        }
        /// <summary>
        /// Shared by all sliders: the slider whose edit box lost focus most recently.
        /// </summary>
        private static KSlider lastEditedSlider = null;
        private static void ControlGotFocus(object sender, System.EventArgs e)
        {
            KSlider focusControl = sender as KSlider;
            // Focus on anything other than a slider clears the marker first, so the edit branch
            // below runs only for a slider.
            if (focusControl == null)
            {
                lastEditedSlider = null;
            }
            // When focus moves from one slider's edit box to a different slider, that slider's
            // edit box opens; the marker is cleared afterwards in every case.
            if (lastEditedSlider != null && lastEditedSlider != focusControl)
            {
                focusControl.EditValue();
            }
            lastEditedSlider = null;
        }

        private void ValueTextLostFocus(object sender, EventArgs e)
        {
            lastEditedSlider = this;
        }

        #endregion Focus



			#region INotifyPropertyChanged Members

			private event PropertyChangedEventHandler propertyChanged;
			public event PropertyChangedEventHandler PropertyChanged
			{
				[MethodImpl(MethodImplOptions.Synchronized)]
				add
				{
					propertyChanged += value;
				}
				[MethodImpl(MethodImplOptions.Synchronized)]
				remove
				{
					propertyChanged -= value;
				}
			}

			/// <summary>
			/// Raised by both RaiseValueChanged and RaiseValueChanging, with the name CurrentValue.
			/// </summary>
			protected void OnPropertyChanged(PropertyChangedEventArgs e)
			{
				if (propertyChanged != null)
				{
					propertyChanged(this, e);
				}
			}
			#endregion
	}
}
