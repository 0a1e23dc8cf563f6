using System;
using System.Drawing;
using System.Windows.Forms;

namespace Quarevel.Utils
{
	/// <summary>
	/// A few graphics-related utilities.
	/// </summary>
	/// <created>2005-May-24</created>
	/// <modified>2005-Jun-23</modified>
	public class GraphicsUtils {
		private const float DpiDefaultX = 96; // default dpi on x value
		private const float DpiDefaultY = 96; // default dpi on y value

		private static float dpiRatioX; // the dpi ratio for x values
		private static float dpiRatioY; // the dpi ratio for Y values

		public static IntPtr DrawDIBHandle
		{
			get; // read handle 
			set; // write handle
		}

		// see better here: http://www.codeproject.com/KB/vista/VistaApp_DPI_Fonts_Icons.aspx
		public static float DpiRatioX
		{
			get {
				// The ratio is measured lazily on first read and cached; a non-positive value
				// triggers a new measurement.
				if (dpiRatioX <= 0)
					SetDpiSize();

				return dpiRatioX;
			}
		}

		public static float DpiRatioY
		{
			get
			{
				if (dpiRatioY <= 0)
					SetDpiSize();

				return dpiRatioY;
			}
		}

		public static int DpiRatioPercentX
		{
			// Truncated, e.g. a 144 dpi screen gives ratio 1.5 and 150 percent.
			get { return (int)(DpiRatioX * 100); }
		}

		public static int DpiRatioPercentY
		{
			get { return (int)(DpiRatioY * 100); }
		}

		public static float DpiFontRatio
		{
			get
			{
				// Only exact 125 and 150 percent get a larger font ratio; any other scaling uses
				// 1.
				switch (DpiRatioPercentX)
				{
					case 150:
						return 1.35F;

					case 125:
						return 1.2F;

					default:
						return 1F;
				}
			}
		}

		/// <summary>
		/// Retrieves the scaled size of input
		/// </summary>
		/// <param name="s">input size</param>
		/// <returns>scaled size</returns>
		/// <created>2018-07-31</created>
		/// <modified>2018-07-31</modified>
		public static Size GetScaledSize(Size s)
		{
			return new Size((int)(s.Width * DpiRatioX), (int)(s.Height * DpiRatioY));
		}

		/// <summary>
		/// Retrieves the unscaled size of input
		/// </summary>
		/// <param name="s">input size</param>
		/// <returns>unscaled size</returns>
		/// <created>2018-07-31</created>
		/// <modified>2018-07-31</modified>
		public static Size GetUnScaledSize(Size s)
		{
			// Integer truncation means scaling a size and then unscaling it can lose a pixel.
			return new Size((int)(s.Width / DpiRatioX), (int)(s.Height / DpiRatioY));
		}


		/// <summary>
		/// Retrieves the scale ratio
		/// </summary>
		/// <remarks>A temporary form is created in order to use the CreateGraphics method.
		/// This is required in order to be able to access the <see cref="Graphics"/> class and
		/// therefore the DPI.</remarks>
		/// <created>2005-May-18</created>
		/// <modified>2005-Jun-23</modified>
		private static void SetDpiSize()
		{
			// A temporary form supplies a window handle, since the screen dpi is read through a
			// Graphics object.
			Form f = new Form();
			Graphics g = Graphics.FromHwnd(f.Handle);
			// At 120 dpi the ratio is 120 / 96 = 1.25.
			dpiRatioX = g.DpiX/GraphicsUtils.DpiDefaultX;
			dpiRatioY = g.DpiY/GraphicsUtils.DpiDefaultY;
			g.Dispose();
			f.Dispose();
		}

		/// <summary>
		/// Scale controls inside parent control
		/// </summary>
		/// <param name="parentControl">The parent control</param>
		/// <param name="scaleWidth">scale width or not</param>
		/// <param name="scaleHeight">scale height or not</param>
		/// <param name="exceptions">controls (first level children) that should not be scaled</param>
		/// <created>2007-Feb-28</created>
		/// <modified>2007-Feb-28</modified>
		public static void ScaleInnerControls(Control parentControl, bool scaleWidth, bool scaleHeight, Control[] exceptions)
		{
			float xRatio = scaleWidth ? GraphicsUtils.DpiRatioX : 1;
			float yRatio = scaleHeight ? GraphicsUtils.DpiRatioY : 1;
			// The parent is always resized, even when it is listed among the exceptions.
			parentControl.Size = new SizeF(parentControl.Width * xRatio, parentControl.Height * yRatio).ToSize();
			foreach (Control control in parentControl.Controls)
			{
				if (exceptions != null && Array.IndexOf(exceptions, control) >= 0)
					continue;

				// Containers are handed to the full-scaling overload, so the width and height
				// flags and the exception list do not carry into nested controls.
				if (control.HasChildren)
					GraphicsUtils.ScaleInnerControls(control);
				else
					control.Size = new SizeF(control.Width * xRatio, control.Height * yRatio).ToSize();
			}
		}

		/// <summary>
		/// Scale controls inside parent control
		/// </summary>
		/// <param name="parentControl">The parent control</param>
		/// <param name="scaleWidth">scale width or not</param>
		/// <param name="scaleHeight">scale height or not</param>
		/// <created>2007-Feb-28</created>
		/// <modified>2007-Feb-28</modified>
		public static void ScaleInnerControls(Control parentControl, bool scaleWidth, bool scaleHeight)
		{
			ScaleInnerControls(parentControl, scaleWidth, scaleHeight, null);
		}

		/// <summary>
		/// Scale controls inside parent control
		/// </summary>
		/// <param name="parentControl">The parent control</param>
		/// <created>2007-Feb-28</created>
		/// <modified>2007-Feb-28</modified>
		public static void ScaleInnerControls(Control parentControl)
		{
			ScaleInnerControls(parentControl, true, true, null);
		}
	}
}
