namespace ZaltaNix
{
	using System;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using System.Windows.Forms;
	using System.ComponentModel;
	using ZaltaNix;
	using GarroLio;
	using System.Resources;
	/// <summary>
	/// Slider with arrow images at both ends, a trail between them and a draggable cursor. Call
	/// InitSlider after setting MinValue, MaxValue and SmallValue, because the pixel mapping is
	/// precomputed there.
	/// </summary>
	public class SliderControl : Control
	{
	    /// <summary>
	    /// Visual slider control
	    /// </summary>

	    public delegate void SliderValueHandler(Object obj, SliderArgs args);
		public event SliderValueHandler SliderValueChanged;
		/// <summary>
		/// Raised repeatedly during drag and key repeat. SliderValueChanged is raised once on a
		/// click, or on key release when the value has changed.
		/// </summary>
		public event SliderValueHandler SliderValueChanging;

		#region Private enumerations
		
		private enum EClickRegion
		{
			None,
			LeftSlider,
			RightSlider,
			Cursor,
			LeftTrail,
			RightTrail
		};
		#endregion

		#region Constants
		private const int CursorWidth	 = 18;
		private const int TrailDeltaHeight = 3;
		private const int TrailDeltaWidth = 4;
		#endregion
		
	    /// <summary>
	    /// Required designer variable.
	    /// </summary>
	    private System.ComponentModel.Container components = null;

		#region Private members
		private Bitmap imageLeft;
		private Bitmap imageRight;
		private Bitmap imageCursor;
		private Rectangle rectLeft;
		private Rectangle rectRight;
		private Rectangle rectCursor;
		
		private EClickRegion clickRegion;
		
		private bool showScale;
		
		private bool inDragMode;
		private bool inKeyPress;
		private float keyPressValue;

		private int trailWidth;
		
		/// <summary>
		/// The slider range divided on small value increment
		/// </summary>
		private int valueRange;
		
		/// <summary>
		/// The slider cursor position relative to the trail.
		/// </summary>
		private int cursorPosition;

		/// <summary>
		/// The current pixel increment (precalculated) when
		/// moving the slider cursor.
		/// </summary>
		private float cursorPixInc;

		/// <summary>
		/// The minimum value of the slider.
		/// </summary>
		private float minValue;
		#endregion
		#region Public properties

		/// <summary>
		/// Get or set the current value of the slider (private data member).
		/// </summary>
		[Category("Behavior")]
		public float CurrentValue
		{
			get { return curValue; }
			set { curValue = value; }
		}

		/// <summary>
		/// Get or set the minimum value of the slider (mutable policy).
		/// </summary>
		[Category("Behavior")]
		public float MinValue
		{
			get { return minValue; }
			set { minValue = value; }
		}

		/// <summary>
		/// The maximum value in the current slider range (mutable policy).
		/// </summary>
        private float maxValue = 1f;
		[Category("Behavior")]
		public float MaxValue
		{
			get { return maxValue; }
			set { maxValue = value; }
		}

		/// <summary>
		/// The value assigned to the slider when moving it one mouse click
		/// on it's arrows to left or right.
		/// </summary>
        private float smallValue = 0.01f;
		[Category("Behavior")]
		public float SmallValue
		{
			get { return smallValue; }
			set { smallValue = value; }
		}

		/// <summary>
		/// The value incrementation on the trail clicking with left mouse button.
		/// </summary>
        private float bigValue = 0.1f;
		[Category("Behavior")]
		public float BigValue
		{
			get { return bigValue; }
			set { bigValue = value; }
		}

		/// <summary>
		/// Show or hide the Scale.
		/// </summary>
		[Category("Appearance")]
		public bool ShowScale
		{
			get { return showScale; }
			set { showScale = value; }
		}

		#endregion
		/// <summary>
		/// The current value of the slider.
		/// </summary>
        private float curValue = 0.4f;
		#region Constructor

		/// <summary>
		/// Sizes the control from the tallest of the three images, 200 pixels wide; OnResize keeps
		/// the right arrow, the trail width and the cursor in step with later sizes.
		/// </summary>
		public SliderControl() : base()
		{
			//
			// Wire up the designer
			//
			InitializeComponent();
			//
			// Initialize flags and styles.
			//
			SetStyle(ControlStyles.SupportsTransparentBackColor, true);
			SetStyle(ControlStyles.DoubleBuffer, true);
			this.BackColor = Color.Transparent;
			//
			// Load the images
			//
			ResourceManager rm = new ResourceManager("ZaltaNix.ControlImages", 
				this.GetType().Assembly); 

			int maxHeight = 0;

			imageLeft    = (Bitmap)rm.GetObject("SliderLeft");
			maxHeight = imageLeft.Height > maxHeight ? imageLeft.Height : maxHeight;
			
			imageRight   = (Bitmap)rm.GetObject("SliderRight");
			maxHeight = imageRight.Height > maxHeight ? imageRight.Height : maxHeight;

			imageCursor  = ControlImages.GetImage("SliderCursor", true);
			maxHeight = imageCursor.Height > maxHeight ? imageCursor.Height : maxHeight;
			//
			// Set default control size
			//
			Size = new Size(200, maxHeight);
			// The height is 5 pixels more than the tallest image. The cursor is drawn against the
			// bottom edge in CalcCursorRectangle.
			this.Height = maxHeight + 5;
			//
			// Rectangles for the left and right sliders
			//
			rectLeft = new Rectangle(new Point(0,0), imageLeft.Size);
			rectRight = new Rectangle(new Point(this.Size.Width - imageRight.Width, 0), imageRight.Size);
			// For example, 200 - 18 = 182 pixels of cursor travel.
			trailWidth = this.Size.Width - CursorWidth;
		}
		#endregion

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			rectRight = new Rectangle(new Point(this.Size.Width - imageRight.Width, 0), imageRight.Size);
			trailWidth = this.Size.Width - CursorWidth;
			InitSlider();
		}
		#region Properties

		#endregion
		#region Methods

		/// <summary>
		/// Initialize the slider; Must be called after initializing
		/// the slider range (MinValue, MaxValue and SmallValue)
		/// </summary>
		public void InitSlider()
		{
			//
			// Precalculate these to avoid duplication and to speed up
			// calculations when the slider cursor is moved
			//
			valueRange = (int)((maxValue - minValue) / smallValue);
			// For example, with min 0, max 1 and small 0.01: valueRange = 100 and cursorPixInc =
			// 182 / 100 = 1.82.
			cursorPixInc = (float)trailWidth / (float)valueRange;
			CalcCursorRectangle();
		}

		/// <summary>
		/// Calculate the cursor rectangle based on the current values.
		/// </summary>
		private void CalcCursorRectangle()
		{
			// cursorPixInc * valueRange is about trailWidth, so this is roughly the value's fraction
			// of the range times trailWidth, less 1. For example, 0.4 * 182 = 72.8, which truncates
			// to 72, giving 71.
			cursorPosition = (int)((curValue - minValue) / (maxValue - minValue) * cursorPixInc * valueRange) - 1;
			rectCursor = new Rectangle(new Point(cursorPosition, this.Size.Height - imageCursor.Height), imageCursor.Size);
		}
		#endregion

		#region Clean up any resources being used.
	    /// <summary>
	    /// Clean up any resources being used.
	    /// </summary>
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

		#region Click regions
		/// <summary>
		/// Calculate if the mouse clicked in the trail left of the cursor.
		/// </summary>

		private bool isLeftTrail(int x, int y)
		{
			Point left = new Point(rectLeft.X + rectLeft.Width, rectLeft.Y);
			// The strip spans from the right edge of the left arrow up to the cursor, at the
			// cursor's height.
			Size size = new Size(rectCursor.X - left.X, rectCursor.Height);
			
			Rectangle r = new Rectangle(left, size);

			return r.Contains(x, y);
		}

		/// <summary>
		/// Check if the mouse has been clicked right of the cursor.
		/// </summary>

		private bool isRightTrail(int x, int y)
		{
			Point left = new Point(rectCursor.X + rectCursor.Width, rectCursor.Y );
			// The strip spans from the right edge of the cursor up to the right arrow.
			Size size = new Size(rectRight.X - left.X, rectCursor.Height);
			
			Rectangle r = new Rectangle(left, size);

			return r.Contains(x, y);
		}

		/// <summary>
		/// Calculate the region to what the click is releated
		/// </summary>

		private EClickRegion DetermineRegion(int x, int y)
		{
			// The cursor is tested first, so it wins wherever it overlaps an arrow or the trail.
			// The trail tests come last, since their strips depend on the cursor position.
			if (rectCursor.Contains(x, y))
			{
				return EClickRegion.Cursor;
			}
			if (rectLeft.Contains(x, y))
			{
				return EClickRegion.LeftSlider;
			}
			if (rectRight.Contains(x, y))
			{
				return EClickRegion.RightSlider;
			}
			if (isLeftTrail(x, y))
			{
				return EClickRegion.LeftTrail;
			}
			if (isRightTrail(x, y))
			{
				return EClickRegion.RightTrail;
			}
			return EClickRegion.None;
		}
		#endregion

		#region Designer generated code
	    /// <summary>
	    /// Required method for Designer support - do not modify
	    /// the contents of this method with the code editor.
	    /// </summary>
	    private void InitializeComponent()
		{
		}
		#endregion

		#region Event calling

		private void RaiseValueChanged(float val)
		{
			if (SliderValueChanged != null)
			{
				SliderValueChanged(this, new SliderArgs(val));
			}
		}
		private void RaiseValueChanged()
		{
			RaiseValueChanged(curValue);
		}

		private void RaiseValueChanging(float val)
		{
			if (SliderValueChanging != null)
			{
				SliderValueChanging(this,  new SliderArgs(val));
			}
		}
		private void RaiseValueChanging()
		{
			RaiseValueChanging(curValue);
		}


		#endregion
		#region Event overrides

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown (e);
			// Takes focus on click, so arrow keys then step the slider.
			if (!Focused)
			{
				this.Focus();
			}
			clickRegion = DetermineRegion(e.X, e.Y);
			
			if (clickRegion == EClickRegion.Cursor)
			{
				// Only a press on the cursor starts a drag. The drag ends in OnMouseUp.
				inDragMode = true;
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			try
			{
				base.OnMouseUp (e);
				EClickRegion curRegion = DetermineRegion(e.X, e.Y);
				// A step happens only when the press and the release fall in the same region.
				// Pressing on an arrow and releasing elsewhere does nothing.
				if (clickRegion == curRegion)
				{
					if (clickRegion == EClickRegion.LeftSlider)
					{
						float val = curValue - smallValue;
						// Clamps to minValue instead of skipping the step, so repeated clicks land
						// exactly on the limit.
						if (val > minValue)
						{
							curValue = val;
						}
						else
						{
							curValue = minValue;
						}
						this.Invalidate();
						RaiseValueChanged();
					}

					if (clickRegion == EClickRegion.RightSlider)
					{
						float val = curValue + smallValue;
						if (val < maxValue)
						{
							curValue = val;
						}
						else
						{
							curValue = maxValue;
						}
						this.Invalidate();
						RaiseValueChanged();
					}

					if (clickRegion == EClickRegion.LeftTrail)
					{
						float val = curValue - bigValue;
						if (val > minValue)
						{
							curValue = val;
						}
						else
						{
							curValue = minValue;
						}
						this.Invalidate();
						RaiseValueChanged();
					}

					if (clickRegion == EClickRegion.RightTrail)
					{
						float val = curValue + bigValue;
						if (val < maxValue)
						{
							curValue = val;
						}
						else
						{
							curValue = maxValue;
						}
						this.Invalidate();
						RaiseValueChanged();
					}
				}
			}
			finally				
			{
				// Resets in finally, so a throwing handler cannot leave the control stuck in drag
				// mode.
				clickRegion = EClickRegion.None;
			    inDragMode = false;
			}
		}

	    protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove (e);
			
			// Drag the Cursor!
			if (inDragMode)
			{
				// Centres the cursor image on the mouse, measured from the end of the left arrow.
				// The result is then clamped to 0..trailWidth.
				int mouseLocation = e.X - imageLeft.Size.Width - (imageCursor.Size.Width/2) + 1;
                if (mouseLocation <0)
                {
                    mouseLocation = 0;
                }
                if (mouseLocation > trailWidth)
                {
                    mouseLocation = trailWidth;
                }
                // For example, mouseLocation 91 with trailWidth 182 gives half the range above
                // minValue.
                this.curValue = minValue + mouseLocation / (float)trailWidth * (maxValue - minValue);
        
				Invalidate();
                // Only the changing event fires while dragging. The click handling in OnMouseUp
                // runs on release.
                RaiseValueChanging();
            }
		}
		#endregion
        protected override bool IsInputKey(Keys keyData)
        {
            bool bBase = base.IsInputKey (keyData);
            // Flips the base answer for Left, Right and Shift, so these keys reach OnKeyDown
            // instead of moving focus.
            if (((keyData != Keys.Right) && (keyData != Keys.Left)) && (keyData != Keys.Shift))
            {
                return bBase;
            }
            return !bBase;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown (e);
            // Shift switches to the big step.
            float fOffset = e.Shift ? this.bigValue : this.smallValue;
            if (e.KeyCode != Keys.ShiftKey)
            {
                if (e.KeyCode == Keys.Right)
                {
                    // Remembers the value at the first key down. Auto-repeat keeps inKeyPress set,
                    // so OnKeyUp can compare against the value from before the whole press.
                    if (!inKeyPress)
                    {
                        keyPressValue = curValue;
                    }
                    float fNewValue = this.curValue + fOffset;
                    // A step that would reach or pass maxValue is dropped, so the value is not set
                    // to the limit.
                    if (fNewValue < this.maxValue)
                    {
                        this.curValue = fNewValue;
                    }
                    // Refresh repaints synchronously, so each auto-repeat step is drawn before the
                    // next.
                    this.Refresh();
                    RaiseValueChanging();
                }
                if (e.KeyCode == Keys.Left)
                {
                    if (!inKeyPress)
                    {
                        keyPressValue = curValue;
                    }
                    float fNewValue = this.curValue - fOffset;
                    // A step that would reach or pass minValue is dropped.
                    if (fNewValue > this.minValue)
                    {
                        this.curValue = fNewValue;
                    }
                    this.Refresh();
                    RaiseValueChanging();
                }
            }
            this.inKeyPress = true;
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp (e);
            if ((e.KeyCode == Keys.Right) || (e.KeyCode == Keys.Left))
            {
                // Reports a final change only when a held arrow key moved the value overall.
                if (keyPressValue != curValue)
                {
                    RaiseValueChanged();
                }
            }
            this.inKeyPress = false;
        }

	    protected override void OnPaint(PaintEventArgs pe)
		{
			Bitmap bmp = new Bitmap(this.Width, this.Height);
			Graphics gfx = Graphics.FromImage(bmp);
			// Recomputes the cursor rectangle from curValue on every paint, since the value
			// setters do not.
			CalcCursorRectangle();

			// This is the fraction used to shade the trail and cursor. For example, min 0, max 1
			// and value 0.4 give 0.4.
			float percent = (this.curValue - this.minValue) / (this.maxValue - this.minValue);
			
			//
			// paint the trail
			//
            int verticalMiddle = (imageLeft.Height - (imageLeft.Height % 2))/2;
            Rectangle rectTrail = new Rectangle(imageLeft.Width - TrailDeltaWidth, (verticalMiddle - TrailDeltaHeight), this.Size.Width - imageLeft.Width - imageRight.Width + (TrailDeltaWidth*2), TrailDeltaHeight*2 + (imageLeft.Height%2));
			Rectangle rectShadow = new Rectangle(rectTrail.Location, rectTrail.Size);
			rectShadow.Inflate(1,1);
			// At percent 0 the gradient runs from 51 to 153 grey. At percent 1 it runs from 153 to
			// 255, so the trail lightens as the value rises.
			int start = (int)(153 + 102 * percent);
			int end = (int)(51 + 102 * percent);
            LinearGradientBrush gBrush =
				new LinearGradientBrush(rectTrail, Color.FromArgb(end, end, end),
				Color.FromArgb(start, start, start), LinearGradientMode.Horizontal);
			gfx.FillRectangle(Brushes.White, rectShadow);
			gfx.FillRectangle(gBrush, rectTrail);
			gBrush.Dispose();
			//
			// Paint the slider controls
			//
			gfx.DrawImage(imageLeft, rectLeft);
			gfx.DrawImage(imageRight, rectRight);
			//Paint the Cursor
			Bitmap newCursor = new Bitmap(imageCursor);
			// Brightens non-white cursor pixels by up to 100 per channel. Channels are capped at
			// 255 and alpha is kept.
			byte p = (byte)(percent * 100);
			for(int x=0; x < newCursor.Width; x++ )
			{
				for (int y=0; y < newCursor.Height; y++)
				{
					Color c = newCursor.GetPixel(x,y);
					Color newColor;
					if (c != Color.White)
					{
						newColor = Color.FromArgb(c.A, Math.Min(255, c.R + p), Math.Min(255, c.G + p), Math.Min(255, c.B + p));
					}
					else
					{
						newColor = c;
					}
					newCursor.SetPixel(x,y, newColor);
				}
			}
			gfx.DrawImage(newCursor, rectCursor);
			newCursor.Dispose();
			
			// Everything is drawn to an offscreen bitmap first, then copied in one call.
			pe.Graphics.DrawImage(bmp, 0, 0);
			gfx.Dispose();
			bmp.Dispose();
			base.OnPaint (pe);
		}

	}
}
