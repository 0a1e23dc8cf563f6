/*
 * Draws counts as vertical bars, one per bin for the first ValuesLimit bins, scaled so that a
 * reference maximum fills the height. Labelled ticks for ImageValues can appear under the bars,
 * along with a border. Assigning Values copies the data, recomputes the maximum and repaints at
 * once, so ImageSize and ValuesLimit must be set before Values to count in that pass. Mouse moves
 * are re-raised through HistogramMouseMove with X mapped onto a 0 to 256 scale.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace ZaltaNix
{
	/// <summary>
	/// Summary description for HistogramControl.
	/// </summary>
	public class HistogramControl : System.Windows.Forms.Control
	{
		#region Constants

			/// <summary>
			/// Tick length in pixels; the strip reserved under the bars is this plus the font
			/// height.
			/// </summary>
			private const int LineBitsLength = 10;

		#endregion

		#region Fields

			private int[] values;
			private int maxValue;
			private System.Drawing.Brush rectBrush;
			/// <summary>
			/// Number of bins copied from Values and drawn, one bar each.
			/// </summary>
			private int limit = 256;
			private float[] imageValues;
			private int border;
			private Color borderColor = Color.Yellow;
			/// <summary>
			/// Size.Empty selects the plain maximum; any other size makes the maximum skip bins
			/// holding 2% or more of the pixel area.
			/// </summary>
			private Size imgSize = Size.Empty;

			/// <summary>
			/// Backing delegate behind the HistogramMouseMove add and remove accessors.
			/// </summary>
			private MouseEventHandler HistogramMouseMoveInternal;
			/// <summary>
			/// Computed once in the constructor from FontHeight, so a later font change does not
			/// alter the reserved strip.
			/// </summary>
			private int BitsHeight;

		#endregion

		#region Public Properties

			public float[] ImageValues
			{
				get
				{
					return imageValues;
				}
				set
				{
					imageValues = value;
				}
			}

			public int ValuesLimit
			{
				get
				{
					return limit;
				}
				set
				{
					limit = value;
				}
			}

			public Size ImageSize
			{
				get
				{
					return imgSize;
				}
				set
				{
					imgSize = value;
				}
			}
		#endregion

		#region Events

			public event MouseEventHandler HistogramMouseMove
			{
				add
				{
					HistogramMouseMoveInternal += value;
				}
				remove
				{
					HistogramMouseMoveInternal -= value;
				}
			}
		#endregion

		public HistogramControl()
		{
			SetStyle(ControlStyles.SupportsTransparentBackColor, true);
			this.BackColor = Color.Transparent;
			MouseMove += new MouseEventHandler(ScaledMouseMoveHandler);

			BitsHeight = LineBitsLength + this.FontHeight;
		}

		public int[] Values
		{
			get
			{
				return values;
			}
			set
			{
				// Accepts only arrays holding at least limit entries and keeps the first limit of
				// them, e.g. 256 of 300. A null or shorter array leaves the previous values in
				// place, but the maximum is still recomputed and the control repainted.
				if (value != null && value.Length >= limit)
				{
					values = new int[limit];
					for (int i = 0; i < limit; i++)
						values[i] = value[i];
				}
				CalcMaxValue();
				Refresh();
			}
		}

		public int Border
		{
			get
			{
				return border;
			}
			set
			{
				border = value;
			}
		}

		public Color BorderColor
		{
			get
			{
				return borderColor;
			}
			set
			{
				borderColor = value;
			}
		}
		#region Event Handlers
			private void ScaledMouseMoveHandler(object sender, MouseEventArgs e)
			{
				if (this.HistogramMouseMoveInternal != null)
				{
					// Maps the pixel X onto 0 to 256 regardless of limit; e.g. Width 200 and X 100
					// give 128, while Y is passed through unchanged.
					int x = (int)(((float)e.X) / (float)Width * 256f);
					MouseEventArgs args = new MouseEventArgs(
						e.Button, e.Clicks, x, e.Y, e.Delta);
					this.HistogramMouseMoveInternal(sender, args);
				}
			}

		#endregion

		#region Helper Functions

		/// <summary>
		/// Ignores bins holding 2% or more of the pixel area, so a few dominant bins do not flatten
		/// the rest. E.g. with 100x100 pixels, a bin of 300 is skipped and one of 150 counts;
		/// skipped bins drawn later run past the top and are cut off.
		/// </summary>
		private void NewCalcMaxValue()
		{
			float ratio = 0;
			int area = imgSize.Width * imgSize.Height;
			if (area == 0)
				area = 1;

			// A floor of 1 keeps the height ratio in OnPaint finite even when every bin is zero.
			maxValue = 1;
			if (values != null)
			{
				foreach (int val in values)
				{
					ratio = (float)val / (float)area;
					if (val > maxValue && ratio < 0.02)
						maxValue = val;
				}
			}
		}

		/// <summary>
		/// Plain maximum over all bins, never below 1.
		/// </summary>
		private void OldCalcMaxValue()
		{
			maxValue = 1;
			if (values != null)
			{
				foreach (int val in values)
				{
					if (val > maxValue)
						maxValue = val;
				}
			}
		}
		
		private void CalcMaxValue()
		{
			if (imgSize == Size.Empty)
			{
				OldCalcMaxValue();
				return;
			}

			NewCalcMaxValue();
		}
		#endregion --------Helper Functions

		protected override void OnResize(System.EventArgs e)
		{
			base.OnResize(e);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint (e);

			// The brush takes ForeColor on first paint and is then kept, so later ForeColor
			// changes do not reach the bars.
			if (rectBrush == null)
				rectBrush = new SolidBrush(ForeColor);

			Graphics g = e.Graphics;

			g.FillRectangle(
				new SolidBrush(this.BackColor),
				Bounds);

			float w = Width;
			float h = Height;

			if (values != null && values.Length > 0 && maxValue > 0)
			{
				// Reserves the strip under the bars for ticks and labels whenever ImageValues is
				// set.
				if (imageValues != null == true)
					h -= BitsHeight;

				// Pixels per count: h 100 and maxValue 50 give 2, so a bin of 25 becomes a bar 52
				// pixels tall starting at y 48.
				float ratio = h / maxValue;
				// Width per bar; e.g. 512 pixels over 256 bins gives 2 pixels each.
				float rw = w / values.Length;

				// Bars are drawn into an off-screen bitmap and copied to the screen in a single
				// DrawImage call.
				Bitmap bitmap = new Bitmap((int)((float)limit * rw), (int)h);

				Graphics gw = System.Drawing.Graphics.FromImage(bitmap);
				
				for(int i = 0; i < limit; i++)
				{
					int iHeight = values[i];
					// Empty bins still show a 1-pixel line at the bottom; the others get a 2-pixel
					// minimum on top of their scaled height.
					if (iHeight == 0)
						gw.FillRectangle(rectBrush, i * rw, h - 1, rw, 1);
					else
						gw.FillRectangle(rectBrush, i * rw, h - 2 - iHeight * ratio, rw, 2 + iHeight * ratio);
				}
				gw.Dispose();

				Rectangle destRect = new Rectangle(0, 0, bitmap.Width, (int)h);
				g.DrawImage(bitmap, destRect, 
					0f, 
					0f, 
					(float)bitmap.Width,
					h, 
					GraphicsUnit.Pixel);
				bitmap.Dispose();

				if (imageValues != null)
				{
					// Ticks are spaced at w divided by the label count, starting one step in; e.g.
					// 4 labels over 400 pixels sit at 100, 200, 300 and 400.
					float rw2 = w / ImageValues.Length;
					float y = h;
					float x = rw2;
					StringFormat format = new StringFormat();
					format.Alignment = StringAlignment.Center;

					for (int i= 0; i < ImageValues.Length; i++)
					{
						// The last tick moves 1 pixel left and its label is right-aligned, so its
						// text ends at the right edge instead of being centred across it.
						if (i+1 == ImageValues.Length)
						{
							format.Alignment = StringAlignment.Far;
							x -= 1;
						}
						g.DrawLine(Pens.Black, x, y, x, y+LineBitsLength);
						g.DrawString(
							string.Format("{0:F2}", ImageValues[i]), 
							this.Font,
							new SolidBrush(Color.Black),
							x, 
							y + LineBitsLength,
							format
							);
						x += rw2;
					}
				}

				if (this.border > 0)
				{
					Rectangle rectBorder = new Rectangle(Point.Empty, this.Bounds.Size);
					// Shrinks the frame by border minus 1 on each side; e.g. border 3 moves each
					// edge 2 pixels inward. The border is drawn only when there are values to
					// draw.
					rectBorder.Inflate(new Size(1-border, 1-border));
					g.DrawRectangle(new Pen(borderColor, border), rectBorder);
				}
			}
		}
	}
}
