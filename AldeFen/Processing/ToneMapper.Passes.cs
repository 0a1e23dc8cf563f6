using System;

using GarroLio;
using Quarevel.Utils;
using AldeFen.Utils;

namespace AldeFen.Processing
{
	/// <summary>
	/// The two tone-mapping passes. Each returns the LDR result of the input photo, 8 bits a sample for previews and
	/// 16 otherwise, as BGR rows of CalcRowStride samples (the layout ProcessPhoto wraps in its PhotoImage).
	/// </summary>
	public partial class ToneMapper
	{
		/// <summary>
		/// Details Enhancer: the local operator of ToneMapStep3 on the input (RGBE, or 8/16-bit samples through
		/// the camera curve), driven by the Details Enhancer settings. Also notes the share of the pixels left at
		/// full white (PercentileWhitePoint) and the output histogram.
		/// </summary>
		private byte[] DetailsEnhancer ()
		{
			if (!isIntegre) CheckIntegrity ();

			int ldrBits					= isPreview ? 8 : 16;
			int rowStride				= QuarevelLib.CalcRowStride (w, spp);
			float[] tmParams			= CurrentSettings.GetParams ();

			// Integer parameters for the native step: the clip percentages times 20000 (the sliders' scale), the
			// others times 100 so that tenths of the sliders are kept.
			int[] tmParam				= new int [tmParams.Length];
			for (int i = 0; i < tmParams.Length; i++)
				tmParam [i]				= (int) Math.Round (tmParams [i] * (i == 3 || i == 4 ? 20000f : 100f));

			stt							= DateTime.Now;
			dimensions					= InteropWrapper.TM1init (w, h, tmParams);
			if (InputPhoto.BitsPerSample == 32) lumParam = InputPhoto.PixelDimensions;
			elapsedTM1					= DateTime.Now - stt;

			byte[] imageOut				= new byte [rowStride * h * (ldrBits / 8)];
			histo						= new int [256];

			stt							= DateTime.Now;
			using (ProcessThreader threader = new ProcessThreader ())
			{
				threader.ToneMapStep3 ((int) DocumentType, w, h, spp, rowStride, tmParam, ldrBits, lumParam,
					PreCalculated.Instance.GetExpLut (), InteropWrapper.GetCamCurve (false, DocumentType),
					InputPhoto.ImageBuffer, null, histo, imageOut);
			}
			elapsedTM3					= DateTime.Now - stt;

			percentileWhitePoint		= 100f * histo [255] / Math.Max (1, w * h);
			percentileWhitePointCalculated = true;

			return imageOut;
		}

		/// <summary>
		/// Tone Compressor: the global photoreceptor curve of ToneMapSimple on the RGBE input (an 8/16-bit input is
		/// first made RGBE through the camera curve). Contrast sets the adaptation, Brightness the factor and
		/// Compression the exponent around its default for the image's range.
		/// </summary>
		private byte[] ToneCompressor ()
		{
			int ldrBits					= isPreview ? 8 : 16;
			int rowStride				= QuarevelLib.CalcRowStride (w, spp);
			byte[] hdrImage				= InputPhoto.BitsPerSample == 32 ? InputPhoto.ImageBuffer : GetRgbeBuffer ();

			if (firstTime)
			{
				// Default exponent from the image's range and its average's place in it (in log terms).
				lumParam				= InteropWrapper.GetHdrPixelDimensions (w, h, hdrImage);
				double hi				= Math.Log (Math.Max (lumParam [1], 1e-6f));
				double lo				= Math.Log (Math.Max (lumParam [0], lumParam [1] * 1e-5f));
				double av				= Math.Log (Math.Max (lumParam [2], lumParam [1] * 1e-5f));
				double k				= hi > lo ? Math.Max (0.0, Math.Min (1.0, (hi - av) / (hi - lo))) : 0.5;
				exponentDef				= (float) (0.3 + 0.7 * Math.Pow (k, 1.4));
				firstTime				= false;
			}
			float exponent				= exponentDef * (float) Math.Pow (2.0, -CurrentSettings.Compression / 10.0);

			byte[] imageOut				= new byte [rowStride * h * (ldrBits / 8)];
			histo						= new int [256];

			stt							= DateTime.Now;
			using (ProcessThreader threader = new ProcessThreader ())
			{
				threader.ToneMapSimple (0, w, h, spp, rowStride,
					CurrentSettings.ValAdapt, exponent, CurrentSettings.ValFactor,
					CurrentSettings.WhitePoint, CurrentSettings.BlackPoint,
					(int) Math.Round (CurrentSettings.Temperature), (int) Math.Round (CurrentSettings.ColorSaturation),
					ldrBits, lumParam, PreCalculated.Instance.GetExpLut (), hdrImage, histo, imageOut);
			}
			elapsedTMS					= DateTime.Now - stt;

			return imageOut;
		}

		/// <summary>The 8/16-bit input (BGR rows of RowStride) as row-planar RGBE, linearised by the camera curve.</summary>
		private unsafe byte[] GetRgbeBuffer ()
		{
			float[] camCurve			= InteropWrapper.GetCamCurve (false, DocumentType);
			int bytes					= InputPhoto.BytesPerSample;
			int rowStride				= InputPhoto.RowStride;
			byte[] rgbe					= new byte [(long) w * h * 4];
			float[] c					= new float [3];

			fixed (byte* pIn = InputPhoto.ImageBuffer, pOut = rgbe)
			{
				for (int y = 0; y < h; y++)
					for (int x = 0; x < w; x++)
					{
						for (int i = 0; i < 3; i++)
						{
							long o = (long) y * rowStride + x * spp + (spp < 3 ? 0 : 2 - i);
							c [i] = camCurve [bytes == 2 ? *(ushort*) (pIn + 2 * o) : pIn [o]];
						}
						HdrGenerator.EncodeRgbe (c [0], c [1], c [2], pOut + 4L * w * y + x, w);
					}
			}
			return rgbe;
		}
	}
}
