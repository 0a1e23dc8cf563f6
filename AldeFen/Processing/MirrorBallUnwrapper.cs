/*
 * Unwraps a mirror-ball image in place through a native call, doubling its width and keeping its
 * height.
 */
using System.Drawing;
using System.Drawing.Imaging;

using GarroLio;
using Quarevel.Utils;
using AldeFen.Processing.Settings;

namespace AldeFen.Processing
{
	/// <summary>
	/// Unwraps a mirror ball image.
	/// </summary>
	public class MirrorBallUnwrapper : PhotoProcessor
	{
		#region VARIABLES

		EInterpolationMethod method;
		#endregion VARIABLES

		#region PROPERTIES

		public override PhotoImage[] OutputPhotos { get { return InputPhotos; } set { base.OutputPhotos = value; } }

		#endregion PROPERTIES
		public MirrorBallUnwrapper (EInterpolationMethod method)
		{
			this.settings = new LoadingSettings ();
			this.method = method;
			AlignImages = false;
			LoadImagesRequired = false;
			loadAsBatch = false;
		}

		protected override void ProcessPhoto ()
		{
			PhotoImage input = InputPhoto;
			// Inputs without a loaded buffer are left as they are.
			if (input != null && input.HasBuffer)
			{
				this.ProgressMeter.SetProgress ("Unwrapping - " + input.ShortFileName, 0, 1);
				// Bicubic maps to 1, bilinear to 2, and any other method to 0.
				int methodInt = 0;
				if (method == EInterpolationMethod.Bicubic) methodInt = 1;
				else if (method == EInterpolationMethod.Bilinear) methodInt = 2;
				// Output rows are strided for twice the input width with the same samples per
				// pixel.
				int rowStride = QuarevelLib.CalcRowStride (2 * input.Width, input.SamplesPerPixel);

				byte[] outBuffer = InteropWrapper.getUnwrappedImage (methodInt, input.BitsPerSample, input.Width, input.Height, input.SamplesPerPixel, input.RowStride,
						rowStride, input.ImageBuffer);
				// Size changes only after the native call, which still needs the original width,
				// height and stride.
				input.Size = new Size (input.Width * 2, input.Height);
				input.ImageBuffer = outBuffer;
			}
		}
	}
}
