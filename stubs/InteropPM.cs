// Stands in for the maker's native imaging library behind InteropPM (a DLL that cannot be had), as managed code. This
// half holds file info, reading and writing, metadata, settings XMP, HDR statistics and previews, geometry, memory
// helpers and the colour-management calls (Cms); InteropPM.Processing.cs holds the processing half.
// - JPEG and BMP pixels through System.Drawing; TIFF (8/16-bit and floating point) through LibTiff.NET; Radiance .hdr
//   (flat and run-length scan lines) and scan-line OpenEXR (half, float or uint channels; no compression, ZIPS or ZIP)
//   here; RAW through Debian's dcraw ("dcraw -i -v" for info, 16-bit PPM on standard output for pixels). PSD/PSB is not
//   readable: its info call fails, so the caller's own exception follows.
// - EXIF, IPTC, XMP and ICC come from a scan of the JPEG markers or of the TIFF directories; offsets are absolute.
// - Interactive buffers: BGR rows of CalcRowStride(w, spp) samples; batch buffers: RGB rows of w*spp samples; 16-bit
//   samples little-endian. HDR buffers: RGBE, 4 bytes a pixel, row-planar as in a Radiance scan line (row y holds w R
//   mantissas, then w G, w B and w exponents, as ImageBrowserElement.ApplyGammaToHdr reads them); value = mantissa *
//   2^(E-136). pixDim = {min (of non-black pixels), max, average} of the luminance 0.2126 R + 0.7152 G + 0.0722 B.
//   The 513-bin HDR histogram counts log2 luminance from log2 min (bin 0, black pixels too) to log2 max (bin 512).
// - Settings XMP (files, and packets embedded in images): an XMP packet whose rdf:Description holds qv:Method and one
//   qv: attribute a parameter (names in Io.ParamNames, P<n> where unnamed; a missing attribute takes its default).
// - No Windows display profile here: Cms.CreateDC finds none, so images show untransformed; the Little CMS calls fail.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using BitMiracle.LibTiff.Classic;
using GarroLio;

namespace AldeFen
{
	public static unsafe partial class InteropPM
	{
		#region Cms - colour management

		/// <summary>Display profile (GDI) and Little CMS calls. There is no display profile here, so nothing is transformed.</summary>
		public static class Cms
		{
			public struct DISPLAY_DEVICE
			{
				public int cb;
			}

			public enum ICM_MODES
			{
				ICM_OFF = 1, ICM_ON = 2, ICM_QUERY = 3, ICM_DONE_OUTSIDEDC = 4
			}

			/// <summary>No display device context exists here: 0.</summary>
			public static int CreateDC(string driver, string device, int output, int initData)
			{
				return 0;
			}

			public static int SetICMMode(int hdc, int mode)
			{
				return 0;
			}

			public static int GetProfileForDC(int hdc, int* size, byte* profileName)
			{
				return 0;
			}

			public static void ErrorAction(EIccErrorAction action)
			{
			}

			public static int OpenProfileFromMem(byte* profile, int length)
			{
				return 0;
			}

			public static int OpenProfileFromFile(string fileName, string access)
			{
				return 0;
			}

			public static int CreateTransform(int inProfile, int inFormat, int outProfile, int outFormat, int intent, int flags)
			{
				return 0;
			}

			public static void DoTransform(int transform, byte* input, byte* output, int pixelCount)
			{
			}
		}

		#endregion

		#region Image file info and pixel reading

		/// <summary>Width, height, 3 samples, DPI, ICC length and orientation from the JPEG markers; returns 8 bits.</summary>
		public static int GetJpegInfo(string fileName, int* infoPtr)
		{
			Io.JpegMeta m = Io.ScanJpeg(Io.Head(fileName));
			if (m == null || m.W <= 0) return -1;
			infoPtr[0] = m.W;
			infoPtr[1] = m.H;
			infoPtr[2] = 3;
			infoPtr[4] = m.XDpi;
			infoPtr[5] = m.YDpi;
			infoPtr[6] = m.Icc.Length;
			infoPtr[10] = 1;
			return 8;
		}

		/// <summary>TIFF info: [2] samples (alpha counted), [4]/[5] DPI, [6] ICC length, [7] compression, [10] orientation; returns bits.</summary>
		public static int GetTiffInfo(string fileName, int p1, int* infoPtr)
		{
			using (Tiff t = Io.OpenTiff(fileName, "r"))
			{
				if (t == null) return -1;
				int spp = Io.Field(t, TiffTag.SAMPLESPERPIXEL), bps = Io.Field(t, TiffTag.BITSPERSAMPLE);
				if (Io.NeedsRgba(t))
				{
					spp = 3;
					bps = 8;
				}
				else if (Io.Field(t, TiffTag.SAMPLEFORMAT) == (int)SampleFormat.IEEEFP) bps = 32;
				FieldValue[] icc = t.GetField(TiffTag.ICCPROFILE);
				infoPtr[0] = Io.Field(t, TiffTag.IMAGEWIDTH);
				infoPtr[1] = Io.Field(t, TiffTag.IMAGELENGTH);
				infoPtr[2] = spp;
				infoPtr[4] = (int)Io.FieldFloat(t, TiffTag.XRESOLUTION);
				infoPtr[5] = (int)Io.FieldFloat(t, TiffTag.YRESOLUTION);
				infoPtr[6] = icc != null ? icc[0].ToInt() : 0;
				infoPtr[7] = Io.Field(t, TiffTag.COMPRESSION);
				infoPtr[10] = Io.Field(t, TiffTag.ORIENTATION);
				return bps;
			}
		}

		/// <summary>PSD/PSB files are not readable here.</summary>
		public static int GetPsdInfo(string fileName, int* infoPtr)
		{
			return -1;
		}

		/// <summary>Width, height and 3 samples from the BMP header; returns 8 bits.</summary>
		public static int GetBmpInfo(string fileName, int* infoPtr)
		{
			byte[] d = Io.Head(fileName);
			if (d.Length < 30 || d[0] != 'B' || d[1] != 'M') return -1;
			infoPtr[0] = BitConverter.ToInt32(d, 18);
			infoPtr[1] = Math.Abs(BitConverter.ToInt32(d, 22));
			infoPtr[2] = 3;
			return 8;
		}

		/// <summary>Width and height of a scan-line OpenEXR file; returns 32 bits.</summary>
		public static int GetExrInfo(string fileName, int* infoPtr)
		{
			int w, h;
			if (Io.ReadExr(fileName, out w, out h, false) == null) return -1;
			infoPtr[0] = w;
			infoPtr[1] = h;
			infoPtr[2] = 3;
			return 32;
		}

		/// <summary>Radiance info: width, height, [2] the file size; PRIMARIES go to rgbw[0..7]. Returns 32 bits.</summary>
		public static int GetRgbeInfo(string fileName, float* rgbwPtr, int* infoPtr)
		{
			int w, h;
			long start;
			List<string> header = Io.RadianceHeader(fileName, out w, out h, out start);
			if (header == null) return -1;
			infoPtr[0] = w;
			infoPtr[1] = h;
			infoPtr[2] = (int)Math.Min(int.MaxValue, new FileInfo(fileName).Length);
			foreach (string line in header)
				if (line.StartsWith("PRIMARIES="))
				{
					string[] v = line.Substring(10).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
					for (int i = 0; i < 8 && i < v.Length; i++)
						float.TryParse(v[i], NumberStyles.Float, CultureInfo.InvariantCulture, out rgbwPtr[i]);
				}
			return 32;
		}

		/// <summary>RAW info from "dcraw -i -v": output size as the sensor holds it, the flip code ([18], from the TIFF orientation of
		/// TIFF-based raws: the caller turns the pixels), exposure, aperture, ISO, focal length, model and time; returns 16.</summary>
		public static int GetRawInfo(string fileName, float* prgbw, int* theInfo)
		{
			string text = Encoding.ASCII.GetString(Io.Dcraw("-i -v -t 0 " + Io.Quote(fileName)) ?? new byte[0]);
			Match size = Regex.Match(text, @"Output size:\s*(\d+) x (\d+)");
			if (!size.Success) return -1;
			int w = int.Parse(size.Groups[1].Value), h = int.Parse(size.Groups[2].Value);
			theInfo[0] = w;
			theInfo[1] = h;
			theInfo[2] = 3;
			// Callers size the buffer as [4] * [5] * 8 bytes and later fill it up to its length: exactly RowStride * h * 2.
			theInfo[4] = (w * 3 + 3) / 4;
			theInfo[5] = h;
			Match m = Regex.Match(text, @"Shutter:\s*(1/)?([\d.]+)");
			if (m.Success)
			{
				double t = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
				theInfo[7] = (int)((m.Groups[1].Success && t > 0 ? 1 / t : t) * 100000);
			}
			theInfo[8] = (int)(Io.Number(text, @"Aperture:\s*f/([\d.]+)") * 100000);
			theInfo[9] = (int)Io.Number(text, @"ISO speed:\s*([\d.]+)");
			theInfo[10] = 45;
			byte[] head = Io.Head(fileName, 1 << 16);
			int[] exif = new int[60];
			if (head.Length > 8 && (head[0] == 'I' || head[0] == 'M') && head[1] == head[0])
				fixed (int* pExif = exif)
					Io.ParseExif(head, 0, pExif, 0, 0);
			theInfo[18] = exif[20] == 6 ? 6 : exif[20] == 8 ? 5 : exif[20] == 3 ? 3 : 0;
			theInfo[11] = (int)(Io.Number(text, @"Focal length:\s*([\d.]+)") * 100000);
			m = Regex.Match(text, @"Camera:\s*(.*)");
			if (m.Success) Io.PutAscii(m.Groups[1].Value.Trim(), theInfo + 23, 63);
			m = Regex.Match(text, @"Timestamp:\s*\w+\s+(\w+)\s+(\d+)\s+(\d+):(\d+):(\d+)\s+(\d+)");
			if (m.Success)
			{
				int month = Array.IndexOf(CultureInfo.InvariantCulture.DateTimeFormat.AbbreviatedMonthNames, m.Groups[1].Value) + 1;
				Io.PutAscii(string.Format("{0}:{1:00}:{2:00} {3:00}:{4}:{5}", m.Groups[6].Value, month, int.Parse(m.Groups[2].Value),
					int.Parse(m.Groups[3].Value), m.Groups[4].Value, m.Groups[5].Value), theInfo + 39, 19);
			}
			return 16;
		}

		/// <summary>Decoded JPEG as packed RGB rows (batch).</summary>
		public static void ReadJpegFile(string fileName, byte* pImage)
		{
			Io.ReadBitmap(fileName, 0, false, pImage);
		}

		public static void ReadJpegFile(string fileName, PBuffer pImage, long offset)
		{
			ReadJpegFile(fileName, (byte*)pImage.Address + offset);
		}

		/// <summary>Decoded JPEG as BGR rows of rowStride bytes.</summary>
		public static void ReadJpegFileAsDib(string fileName, int rowStride, byte* pImage)
		{
			Io.ReadBitmap(fileName, rowStride, true, pImage);
		}

		public static void ReadJpegFileAsDib(string fileName, int rowStride, PBuffer pImage, long offset)
		{
			ReadJpegFileAsDib(fileName, rowStride, (byte*)pImage.Address + offset);
		}

		/// <summary>8 or 16-bit TIFF as packed RGB rows of spp samples (alpha dropped).</summary>
		public static int ReadTiffFile(string fileName, int p1, int w, int h, int spp, int bps, byte* pImage)
		{
			return Io.ReadTiff(fileName, w, h, spp, bps / 8, (long)w * spp * (bps / 8), false, pImage);
		}

		public static int ReadTiffFile(string fileName, int p1, int w, int h, int spp, int bps, PBuffer pImage, long offset)
		{
			return ReadTiffFile(fileName, p1, w, h, spp, bps, (byte*)pImage.Address + offset);
		}

		/// <summary>8 or 16-bit TIFF as BGR rows of rowStride samples.</summary>
		public static int ReadTiffFileAsDib(string fileName, int p1, int w, int h, int rowStride, int spp, int bps, byte* pImage)
		{
			return Io.ReadTiff(fileName, w, h, spp, bps / 8, (long)rowStride * (bps / 8), true, pImage);
		}

		public static int ReadTiffFileAsDib(string fileName, int p1, int w, int h, int rowStride, int spp, int bps, PBuffer pImage, long offset)
		{
			return ReadTiffFileAsDib(fileName, p1, w, h, rowStride, spp, bps, (byte*)pImage.Address + offset);
		}

		public static int ReadPsdFile(int order, string fileName, int* pInfo, int rowLen, byte* pImage)
		{
			return -1;
		}

		public static int ReadPsdFile(int order, string fileName, int[] infoBuffer, int rowLen, PBuffer pImage, long offset)
		{
			return -1;
		}

		/// <summary>OpenEXR into RGBE (w*h*4) and pixDim.</summary>
		public static int ReadExrFile(string fileName, float* pPixDim, byte* pRGBE)
		{
			int w, h;
			byte[] img = Io.ReadExr(fileName, out w, out h, true);
			return Io.HdrResult(img, w, h, pPixDim, pRGBE);
		}

		/// <summary>Floating-point TIFF into RGBE (w*h*4) and pixDim.</summary>
		public static int FloatingPointTiff2Rgbe(string fileName, int wImage, int hImage, float* pPixDim, byte* pImage)
		{
			int w, h;
			byte[] img = Io.ReadFloatTiff(fileName, out w, out h);
			return Io.HdrResult(img, w, h, pPixDim, pImage);
		}

		/// <summary>dcraw decode into 16-bit rows of rowOut samples (0: packed), RGB or BGR; infos[0..1] get the size.</summary>
		public static int raw_convert(int numberOfProcessorsToUse, string fileName, int conversionType, int outColorSpace, int whiteBalance, int* pInfos, int rowOut, int isBgr, byte* pImage)
		{
			return Io.Raw(fileName, conversionType, outColorSpace, pInfos, rowOut, isBgr != 0, pImage);
		}

		public static int raw_convert(int numberOfProcessorsToUse, string fileName, int conversionType, int outColorSpace, int whiteBalance, int[] infos, int rowOut, int isBgr, PBuffer pImage, long offset)
		{
			fixed (int* pInfos = infos)
				return raw_convert(numberOfProcessorsToUse, fileName, conversionType, outColorSpace, whiteBalance, pInfos, rowOut, isBgr, (byte*)pImage.Address + offset);
		}

		/// <summary>dcraw decode into 16-bit BGR rows of CalcRowStride(info[0], 3) samples.</summary>
		public static int ReadRawFile(string fileName, int conversionType, int outColorSpace, int whiteBalance, int* info, byte* pImage)
		{
			return Io.Raw(fileName, conversionType, outColorSpace, info, ((info[0] * 3 + 3) / 4) * 4, true, pImage);
		}

		public static int ReadRawFile0(string fileName, int conversionType, int outColorSpace, int whiteBalance, int* info, byte* pImage)
		{
			return ReadRawFile(fileName, conversionType, outColorSpace, whiteBalance, info, pImage);
		}

		public static int ReadRawFile1(string fileName, int conversionType, int outColorSpace, int whiteBalance, int* info, byte* pImage)
		{
			return ReadRawFile(fileName, conversionType, outColorSpace, whiteBalance, info, pImage);
		}

		public static int ReadRawFile2(string fileName, int conversionType, int outColorSpace, int whiteBalance, int* info, byte* pImage)
		{
			return ReadRawFile(fileName, conversionType, outColorSpace, whiteBalance, info, pImage);
		}

		public static int ReadRawFile3(string fileName, int conversionType, int outColorSpace, int whiteBalance, int* info, byte* pImage)
		{
			return ReadRawFile(fileName, conversionType, outColorSpace, whiteBalance, info, pImage);
		}

		/// <summary>Half-size 8-bit dcraw decode, fitted to pos[2] x pos[3] into a 24-bit bitmap's pixels.</summary>
		public static void ReadRawFile(string fileName, int conversionType, int outColorSpace, int temperature, int* pos, IntPtr scan0)
		{
			int w, h, bytes, start;
			byte[] d = Io.Ppm(Io.Dcraw("-c -h -w -t 0 " + Io.Quote(fileName)), out w, out h, out bytes, out start);
			if (d == null || bytes != 1) return;
			fixed (byte* p = d)
				Io.Box(p + start, w, h, w * 3, 3, 1, (byte*)scan0, pos[2], pos[3], ((pos[2] * 3 + 3) / 4) * 4, 3, 1, true);
		}

		/// <summary>Decodes the EXIF thumbnail JPEG: pass 1 gives its size, pass 0 writes BGR rows of rowS bytes.</summary>
		public static int ReadJpgThumbnail(byte* bufPtr, int tiffLength, int sizeOnly, ref int buf_width, ref int buf_height, int rowS, byte* resBuf)
		{
			try
			{
				using (Bitmap bmp = new Bitmap(new UnmanagedMemoryStream(bufPtr, tiffLength)))
				{
					buf_width = bmp.Width;
					buf_height = bmp.Height;
					if (sizeOnly == 0) Io.CopyBitmap(bmp, rowS, true, resBuf);
				}
				return 1;
			}
			catch (ArgumentException)
			{
				return -1;
			}
		}

		#endregion

		#region HDR statistics and previews

		/// <summary>pixDim = {min of the non-black pixels, max, average} of the luminance.</summary>
		public static int GetHdrMinMax(int w, int h, byte* pRGBE, float* pPixDim)
		{
			double sum = 0;
			float min = float.MaxValue, max = 0f;
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
				{
					float l = Io.Luminance(pRGBE, w, x, y);
					sum += l;
					if (l > 0f && l < min) min = l;
					if (l > max) max = l;
				}
			pPixDim[0] = min == float.MaxValue ? 0f : min;
			pPixDim[1] = max;
			pPixDim[2] = (float)(sum / Math.Max(1L, (long)w * h));
			return 1;
		}

		public static int GetHdrMinMax(int w, int h, PBuffer pBuffer, long offset, float[] pixDim)
		{
			fixed (float* pPixDim = pixDim)
				return GetHdrMinMax(w, h, (byte*)pBuffer.Address + offset, pPixDim);
		}

		/// <summary>513 bins of log2 luminance between log2 pixDim[0] and log2 pixDim[1].</summary>
		public static int GetHdrHistogram(int w, int h, byte* pRGBE, float* pPixDim, int* pHistoHDR)
		{
			double lo = Math.Log(Math.Max(pPixDim[0], 1e-20f), 2), span = Math.Log(Math.Max(pPixDim[1], 1e-20f), 2) - lo;
			for (int i = 0; i < 513; i++) pHistoHDR[i] = 0;
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
				{
					float l = Io.Luminance(pRGBE, w, x, y);
					int bin = l <= 0f || span <= 0 ? 0 : (int)((Math.Log(l, 2) - lo) / span * 512);
					pHistoHDR[Math.Max(0, Math.Min(512, bin))]++;
				}
			return 1;
		}

		public static int GetHdrHistogram(int w, int h, PBuffer pBuffer, float[] pixDim, int[] histoHDR)
		{
			fixed (float* pPixDim = pixDim)
			fixed (int* pHisto = histoHDR)
				return GetHdrHistogram(w, h, (byte*)pBuffer.Address, pPixDim, pHisto);
		}

		/// <summary>11 values: min, max, average, the range in EV, and the luminance at 1, 5, 25, 50, 75, 95 and 99 %.</summary>
		public static int GetInfoHdrHisto(float* pPixDim, int bps, int* pHistoHDR, float* pMicroHdrInfos)
		{
			double lo = Math.Log(Math.Max(pPixDim[0], 1e-20f), 2), span = Math.Log(Math.Max(pPixDim[1], 1e-20f), 2) - lo;
			double[] percents = { 1, 5, 25, 50, 75, 95, 99 };
			long total = 0, run = 0;
			for (int i = 0; i < 513; i++) total += pHistoHDR[i];
			for (int i = 0; i < 3; i++) pMicroHdrInfos[i] = pPixDim[i];
			pMicroHdrInfos[3] = (float)span;
			for (int i = 0, k = 0; i < 513 && k < percents.Length; i++)
				for (run += pHistoHDR[i]; k < percents.Length && run * 100.0 >= percents[k] * total; k++)
					pMicroHdrInfos[4 + k] = (float)Math.Pow(2, lo + span * i / 512);
			return 1;
		}

		/// <summary>RGBE to an 8-bit BGR display buffer (rows of rowStride bytes): exposure by the average, x/(1+x), gamma 2.2.</summary>
		public static void ReproduceRgbe(int Width, int Height, int RowStride, float PixelAverage, byte* pBuf, byte* pRes)
		{
			float k = PixelAverage > 0f ? 0.18f / PixelAverage : 1f;
			byte[] gamma = new byte[4097];
			for (int i = 0; i <= 4096; i++) gamma[i] = (byte)(255 * Math.Pow(i / 4096.0, 1 / 2.2) + 0.5);
			float[] c = new float[3];
			for (int y = 0; y < Height; y++)
				for (int x = 0; x < Width; x++)
				{
					Io.GetHdr(pBuf, Width, x, y, out c[0], out c[1], out c[2]);
					for (int i = 0; i < 3; i++)
						pRes[(long)y * RowStride + x * 3 + 2 - i] = gamma[(int)(4096 * c[i] * k / (1 + c[i] * k))];
				}
		}

		/// <summary>Reduced copy: RGBE to RGBE for a floating-point document (docType 0), else 8/16-bit rows.</summary>
		public static int Extract_Preview(int docType, int width, int height, int samplesPerPixel, int rowStride, int outRowStride, int newWidth, int newHeight, byte* pSrcImage, byte* pDestImage)
		{
			if (docType == (int)EHdrDocumentType.FLOAT_HDR)
				Io.HdrBox(pSrcImage, width, height, pDestImage, newWidth, newHeight);
			else
			{
				int bytes = docType == (int)EHdrDocumentType.INTEGER_HDR ? 2 : 1;
				Io.Box(pSrcImage, width, height, (long)rowStride * bytes, samplesPerPixel, bytes, pDestImage, newWidth, newHeight, (long)outRowStride * bytes, samplesPerPixel, bytes, false);
			}
			return 1;
		}

		/// <summary>An HDR file (Radiance, OpenEXR or float TIFF) as RGBE, fitted to outWidth x outHeight.</summary>
		public static void Read_Preview_RGBE(int inWidth, int inHeight, int outWidth, int outHeight, string photoFileName, byte* pres)
		{
			int w, h;
			byte[] img = Io.ReadHdrFile(photoFileName, out w, out h);
			if (img == null) return;
			fixed (byte* p = img)
			{
				if (w == outWidth && h == outHeight) Buffer.MemoryCopy(p, pres, img.Length, img.Length);
				else Io.HdrBox(p, w, h, pres, outWidth, outHeight);
			}
		}

		/// <summary>One image of a stack reduced to 8-bit packed rows at dst + newRw; returns its size.</summary>
		public static int ExtractBasePreview(int bps, int w, int h, int spp, int rowSamples, int newW, int newH, int p7, PBuffer src, int oldRw, byte[] p10, PBuffer dst, int newRw)
		{
			int bytes = bps / 8;
			Io.Box((byte*)src.Address + oldRw, w, h, (long)rowSamples * bytes, spp, bytes, (byte*)dst.Address + newRw, newW, newH, newW * spp, spp, 1, false);
			return newW * newH * spp;
		}

		#endregion

		#region Writers

		/// <summary>JPEG of RGB rows (8 or 16-bit), with its quality, DPI, EXIF, ICC, IPTC and the settings as XMP.</summary>
		public static int WriteJpeg(string fileName, int quality, int[] infos, int rowStride, byte[] profileBuf, int[] exifBuffer, int[] gpsBuffer, int iptcLen, byte[] iptcBuf, int method, float[] tmParam, byte[] imageBuffer)
		{
			int w = infos[0], h = infos[1], spp = infos[2], bytes = imageBuffer.Length >= (long)rowStride * h * 2 ? 2 : 1;
			MemoryStream jpeg = new MemoryStream();
			try
			{
				fixed (byte* pImage = imageBuffer)
				using (Bitmap bmp = Io.ToBitmap(pImage, w, h, (long)rowStride * bytes, spp, bytes))
				{
					ImageCodecInfo codec = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.FormatID == ImageFormat.Jpeg.Guid);
					EncoderParameters prm = new EncoderParameters(1);
					prm.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
					bmp.Save(jpeg, codec, prm);
				}
			}
			catch (Exception e) when (e is ExternalException || e is ArgumentException)
			{
				return -1;
			}
			List<byte[]> segments = new List<byte[]>();
			if (exifBuffer != null) segments.Add(Io.Segment(0xE1, "Exif\0\0", Io.ExifBlock(exifBuffer, infos[10]), 0, -1));
			for (int i = 0, n = infos[6]; profileBuf != null && i < n && i < profileBuf.Length; i += 65519)
				segments.Add(Io.Segment(0xE2, "ICC_PROFILE\0" + (char)(i / 65519 + 1) + (char)((n + 65518) / 65519), profileBuf, i, Math.Min(65519, n - i)));
			if (iptcLen > 0 && iptcBuf != null) segments.Add(Io.Segment(0xED, "Photoshop 3.0\08BIM\x04\x04\0\0", Io.Iptc8bim(iptcBuf, iptcLen), 0, -1));
			if (method > 0 && tmParam != null)
			{
				float[] prm = new float[18];
				Array.Copy(tmParam, prm, Math.Min(18, tmParam.Length));
				fixed (float* p = prm)
					segments.Add(Io.Segment(0xE1, Io.XmpHeader, Encoding.UTF8.GetBytes(Io.SettingsXmp(method, p, null)), 0, -1));
			}
			byte[] d = jpeg.ToArray();
			int at = 2;
			if (d[3] == 0xE0 && Io.Has(d, 6, "JFIF\0"))
			{
				d[13] = 1;
				d[14] = (byte)(infos[4] >> 8); d[15] = (byte)infos[4]; d[16] = (byte)(infos[5] >> 8); d[17] = (byte)infos[5];
				at = 4 + ((d[4] << 8) | d[5]);
			}
			try
			{
				using (FileStream f = File.Create(fileName))
				{
					f.Write(d, 0, at);
					foreach (byte[] s in segments)
						if (s != null) f.Write(s, 0, s.Length);
					f.Write(d, at, d.Length - at);
				}
			}
			catch (IOException)
			{
				return -1;
			}
			return 1;
		}

		/// <summary>BMP of RGB rows (8 or 16-bit).</summary>
		public static int WriteBmp(string fileName, int w, int h, int rowStride, int spp, int bps, byte* pImage)
		{
			try
			{
				using (Bitmap bmp = Io.ToBitmap(pImage, w, h, (long)rowStride * (bps / 8), spp, bps / 8))
				using (FileStream f = File.Create(fileName))
					bmp.Save(f, ImageFormat.Bmp);
				return 1;
			}
			catch (ExternalException)
			{
				return -1;
			}
		}

		/// <summary>8 or 16-bit uncompressed TIFF of RGB rows, with DPI, orientation, ICC, XMP (or the settings) and EXIF model and time.</summary>
		public static int Buf2Tif(byte* pImage, int* pDimInfos, int rowStride, byte* pProfile, int* pExif, int* pGps, int iptcLen, byte* pIptc, int tmMethod, float* pTmParam, int xmpLen, byte* pXmp, string fileName)
		{
			int w = pDimInfos[0], h = pDimInfos[1], spp = pDimInfos[2], bytes = pDimInfos[3] / 8;
			// 16 to 8 bits asked (saveInfo[7]): the buffer still holds 16-bit samples and rowStride counts 8-bit ones.
			int inBytes = pDimInfos[7] == 1 && bytes == 1 ? 2 : bytes;
			byte[] xmp = null;
			if (xmpLen > 0 && pXmp != null) xmp = Encoding.UTF8.GetBytes(Io.CString(pXmp, xmpLen));
			else if (tmMethod > 0 && pTmParam != null) xmp = Encoding.UTF8.GetBytes(Io.SettingsXmp(tmMethod, pTmParam, null));
			using (Tiff t = Io.OpenTiff(fileName, "w"))
			{
				if (t == null) return -1;
				Io.TiffHeader(t, w, h, spp, bytes * 8, pDimInfos[4], pDimInfos[5]);
				if (pDimInfos[10] >= 1 && pDimInfos[10] <= 8) t.SetField(TiffTag.ORIENTATION, (Orientation)pDimInfos[10]);
				if (pDimInfos[6] > 0 && pProfile != null) t.SetField(TiffTag.ICCPROFILE, pDimInfos[6], Io.Bytes(pProfile, pDimInfos[6]));
				if (xmp != null && xmp.Length > 0) t.SetField(TiffTag.XMLPACKET, xmp.Length, xmp);
				if (pExif != null)
				{
					string model = Io.CString((byte*)(pExif + 23), 64), time = Io.CString((byte*)(pExif + 39), 20);
					if (model.Length > 0) t.SetField(TiffTag.MODEL, model);
					if (time.Length > 0) t.SetField(TiffTag.DATETIME, time);
				}
				byte[] line = new byte[w * spp * bytes];
				for (int y = 0; y < h; y++)
				{
					byte* row = pImage + (long)y * rowStride * inBytes / bytes;
					for (int i = 0; i < line.Length; i++)
						line[i] = inBytes == bytes ? row[i] : row[2 * i + 1];
					if (!t.WriteScanline(line, y)) return -1;
				}
			}
			return 1;
		}

		/// <summary>32-bit float RGB TIFF of an RGBE buffer.</summary>
		public static int WriteFloatingPointTiff(string fileName, int w, int h, byte* pImage)
		{
			using (Tiff t = Io.OpenTiff(fileName, "w"))
			{
				if (t == null) return -1;
				Io.TiffHeader(t, w, h, 3, 32, 72, 72);
				t.SetField(TiffTag.SAMPLEFORMAT, SampleFormat.IEEEFP);
				byte[] line = new byte[w * 12];
				float[] c = new float[3];
				for (int y = 0; y < h; y++)
				{
					for (int x = 0; x < w; x++)
					{
						Io.GetHdr(pImage, w, x, y, out c[0], out c[1], out c[2]);
						Buffer.BlockCopy(c, 0, line, x * 12, 12);
					}
					if (!t.WriteScanline(line, y)) return -1;
				}
			}
			return 1;
		}

		/// <summary>Name of an ICC profile (its 'desc' tag), at most 31 characters.</summary>
		public static int GetProfileName(int profileLen, byte* pProf, byte* pName)
		{
			int t = Io.IccTag(pProf, profileLen, "desc"), n;
			string name = null;
			if (t >= 0 && Io.Sig(pProf + t) == "desc" && (n = Io.Be32(pProf + t + 8)) > 1 && t + 12 + n <= profileLen)
				name = Io.CString(pProf + t + 12, n);
			else if (t >= 0 && Io.Sig(pProf + t) == "mluc" && t + 28 <= profileLen)
			{
				int len = Io.Be32(pProf + t + 20), off = t + Io.Be32(pProf + t + 24);
				if (off + len <= profileLen) name = Encoding.BigEndianUnicode.GetString(Io.Bytes(pProf + off, len));
			}
			if (string.IsNullOrEmpty(name)) return 0;
			Io.PutAscii(name, (int*)pName, 31);
			return 1;
		}

		/// <summary>Radiance .hdr with run-length scan lines; the profile name and the primaries go into the header.</summary>
		public static int WriteRgbe(string fileName, int w, int h, int* pExifBuffer, float* pRgbwCoords, byte* pProfileName32, byte* pImage)
		{
			string header = "";
			string profile = pProfileName32 != null ? Io.CString(pProfileName32, 32) : "";
			if (profile.Length > 0) header += "# Profile: " + profile + "\n";
			if (pRgbwCoords != null && pRgbwCoords[0] > 0f)
			{
				header += "PRIMARIES=";
				for (int i = 0; i < 8; i++) header += pRgbwCoords[i].ToString("R", CultureInfo.InvariantCulture) + (i < 7 ? " " : "\n");
			}
			try
			{
				Io.WriteRadiance(fileName, w, h, pImage, header);
			}
			catch (IOException)
			{
				return -1;
			}
			return 1;
		}

		/// <summary>Scan-line OpenEXR with half B, G, R channels; compression 0 none, 2 ZIPS, 3 ZIP (4, PIZ, is written as ZIP).</summary>
		public static int WriteExr(string fileName, int w, int h, int compressionType, byte* pImage)
		{
			try
			{
				Io.WriteExr(fileName, w, h, pImage, compressionType == 0 || compressionType == 2 ? compressionType : 3);
			}
			catch (IOException)
			{
				return -1;
			}
			return 1;
		}

		#endregion

		#region Metadata and settings XMP

		/// <summary>EXIF of a TIFF (kind 0) or JPEG (kind 1) into the exif slots that ExifInfo reads; PSD (2) has none here.</summary>
		public static int GetExifData(string fileName, int nImage, int* exifPtr, int* gpsPtr)
		{
			if (nImage == 1)
			{
				byte[] d = Io.Head(fileName);
				Io.JpegMeta m = Io.ScanJpeg(d);
				if (m == null) return -1;
				if (m.Exif > 0) Io.ParseExif(d, m.Exif, exifPtr, 0, 0);
				exifPtr[18] = m.Iptc;
				exifPtr[19] = m.IptcLen;
				exifPtr[21] = m.Xmp;
				exifPtr[22] = m.XmpLen;
				return 1;
			}
			if (nImage != 0) return 0;
			byte[] f = File.ReadAllBytes(fileName);
			if (f.Length < 8 || !(Io.Has(f, 0, "II*\0") || Io.Has(f, 0, "MM\0*"))) return -1;
			Io.ParseExif(f, 0, exifPtr, 0, 0);
			return 1;
		}

		/// <summary>exif[7] from the profile named in the header: 0 sRGB, 1 Adobe RGB, 2 ProPhoto; 0 when none is named.</summary>
		public static int GetRadianceMetadata(string fileName, int* exifPtr)
		{
			int w, h;
			long start;
			List<string> header = Io.RadianceHeader(fileName, out w, out h, out start);
			string profile = header == null ? null : header.Find(s => s.StartsWith("# Profile: "));
			if (profile == null) return 0;
			exifPtr[7] = profile.Contains("Adobe") ? 1 : profile.Contains("ProPhoto") ? 2 : 0;
			return 1;
		}

		public static int GetIptcData(string fileName, int iptcLen, int iptcOffset, byte* iptcPtr)
		{
			return Io.ReadAt(fileName, iptcOffset, iptcLen, iptcPtr);
		}

		/// <summary>Appends an IIM keyword dataset (2:25), after a record version dataset (2:0) when the block is empty.</summary>
		public static int AddIptcKeyword(int bufLenIn, byte* pIptcBufIn, int length, string strKeyword, byte* pIptcBufOut)
		{
			int o = 0;
			if (bufLenIn == 0)
				foreach (byte b in new byte[] { 0x1C, 2, 0, 0, 2, 0, 4 }) pIptcBufOut[o++] = b;
			for (int i = 0; i < bufLenIn; i++) pIptcBufOut[o++] = pIptcBufIn[i];
			byte[] kw = Encoding.ASCII.GetBytes(strKeyword);
			pIptcBufOut[o++] = 0x1C; pIptcBufOut[o++] = 2; pIptcBufOut[o++] = 25;
			pIptcBufOut[o++] = (byte)(length >> 8); pIptcBufOut[o++] = (byte)length;
			for (int i = 0; i < length; i++) pIptcBufOut[o++] = kw[i];
			return o;
		}

		public static int GetJpegIccProfile(string fileName, byte* iccPrt)
		{
			Io.JpegMeta m = Io.ScanJpeg(Io.Head(fileName));
			if (m == null || m.Icc.Length == 0) return 0;
			Marshal.Copy(m.Icc, 0, (IntPtr)iccPrt, m.Icc.Length);
			return m.Icc.Length;
		}

		public static int GetPsdIccProfile(string fileName, byte* iccPrt)
		{
			return 0;
		}

		public static int GetTiffIccProfile(string fileName, int p1, byte* iccPrt)
		{
			using (Tiff t = Io.OpenTiff(fileName, "r"))
			{
				FieldValue[] v = t == null ? null : t.GetField(TiffTag.ICCPROFILE);
				if (v == null) return 0;
				byte[] icc = v[1].GetBytes();
				Marshal.Copy(icc, 0, (IntPtr)iccPrt, icc.Length);
				return icc.Length;
			}
		}

		/// <summary>A profile file into bProfile, at most the size the caller's buffer has for it; returns the file's length.</summary>
		public static int ExtractColorProfile(string iccProfileFullPath, byte* bProfile)
		{
			if (!File.Exists(iccProfileFullPath)) return -1;
			byte[] d = File.ReadAllBytes(iccProfileFullPath);
			string name = Path.GetFileName(iccProfileFullPath);
			int room = name.Contains("sRGB") ? 1076 : name.Contains("Adobe") ? 560 : 940;
			Marshal.Copy(d, 0, (IntPtr)bProfile, Math.Min(room, d.Length));
			return d.Length;
		}

		/// <summary>Gamma of the profile's red (or gray) tone curve: curv with one entry, a sampled curve, or para.</summary>
		public static int trc_from_profile(byte* pProfileBuffer, int lenProfile, float* pfgamma)
		{
			int t = Io.IccTag(pProfileBuffer, lenProfile, "rTRC");
			if (t < 0) t = Io.IccTag(pProfileBuffer, lenProfile, "kTRC");
			if (t < 0 || t + 16 > lenProfile) return 0;
			byte* p = pProfileBuffer + t;
			int n = Io.Be32(p + 8);
			if (Io.Sig(p) == "para") *pfgamma = Io.Be32(p + 12) / 65536f;
			else if (Io.Sig(p) != "curv") return 0;
			else if (n == 0) *pfgamma = 1f;
			else if (n == 1) *pfgamma = ((p[12] << 8) | p[13]) / 256f;
			else if (t + 12 + 2 * n > lenProfile) return 0;
			else *pfgamma = (float)(Math.Log(((p[12 + n / 2 * 2] << 8) | p[13 + n / 2 * 2]) / 65535.0) / Math.Log((n / 2) / (n - 1.0)));
			return 1;
		}

		/// <summary>Reads a settings file: -1 no file, -10 not a settings file, -5 another method; else the method (params filled).</summary>
		public static int ParseXmp(string xmpFileName, int method, float* pXmpDataBuffer)
		{
			string text, lens;
			try
			{
				text = File.ReadAllText(xmpFileName);
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
			{
				return -1;
			}
			int found = Io.ParseSettings(text, null, out lens);
			if (found <= 0) return -10;
			if (method != -1 && found != method) return -5;
			if (pXmpDataBuffer != null) Io.ParseSettings(text, pXmpDataBuffer, out lens);
			return found;
		}

		public static int ParseXmp(string xmpFileName, int method, IntPtr zero)
		{
			return ParseXmp(xmpFileName, method, (float*)zero);
		}

		/// <summary>Writes a settings file: 18 parameters for a tone mapping method, 7 for a blending one.</summary>
		public static int WriteXmp(string xmpFileName, int method, float* fixedTmParams)
		{
			try
			{
				File.WriteAllText(xmpFileName, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + Io.SettingsXmp(method, fixedTmParams, null) + "\n");
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
			{
				return -1;
			}
			return 1;
		}

		/// <summary>The default parameters of a method (18 floats).</summary>
		public static void SetDefaultXmp(int method, int docType, float* pXmpDataBuffer)
		{
			float[] d = Io.Defaults(method);
			for (int i = 0; i < 18; i++) pXmpDataBuffer[i] = d[i];
		}

		/// <summary>Lens info (64 bytes) and, unless method is 100, the settings of that method from an embedded packet.</summary>
		public static int GetSettingsFromXmp(int processingMethod, int length, byte* _pXmpStr, byte* _pdbSuffix, float* _pdbParams)
		{
			string lens, text = Io.CString(_pXmpStr, length);
			int found = Io.ParseSettings(text, null, out lens);
			if (lens != null && _pdbSuffix != null) Io.PutAscii(lens, (int*)_pdbSuffix, 63);
			if (processingMethod == 100) return lens != null ? 1 : 0;
			if (found <= 0) return 0;
			if (found != processingMethod) return -5;
			if (_pdbParams != null) Io.ParseSettings(text, _pdbParams, out lens);
			return 1;
		}

		/// <summary>A new settings packet with the lens info: pass 0 returns its size, pass 1 writes it.</summary>
		public static int EmbedXmp(int pass, int curMethod, float* xmpIntParamsPrt, int p3, byte* lensInfoPtr, byte* xmpBufferPtr)
		{
			if (pass == 0) return Encoding.UTF8.GetByteCount(Io.SettingsXmp(curMethod, xmpIntParamsPrt, new string('x', 63)));
			byte[] b = Encoding.UTF8.GetBytes(Io.SettingsXmp(curMethod, xmpIntParamsPrt, lensInfoPtr != null ? Io.CString(lensInfoPtr, 64) : null));
			Marshal.Copy(b, 0, (IntPtr)xmpBufferPtr, b.Length);
			return b.Length;
		}

		/// <summary>Puts the settings into an existing packet (length bytes, bufSize more free): pass 0 returns the room needed.</summary>
		public static int InsertXmp(int pass, int curMethod, float* xmpIntParamsPrt, int length, int bufSize, byte* xmpBufferPtr)
		{
			string packet = Io.SettingsXmp(curMethod, xmpIntParamsPrt, null);
			if (pass == 0) return Encoding.UTF8.GetByteCount(packet);
			string old = Regex.Replace(Io.CString(xmpBufferPtr, length), "<rdf:Description[^>]*qv:Method[^>]*/>", "");
			int at = old.IndexOf("</rdf:RDF>");
			byte[] b = Encoding.UTF8.GetBytes(at >= 0 ? old.Insert(at, Io.Description(curMethod, xmpIntParamsPrt, null)) : packet);
			if (b.Length > length + bufSize) return -1;
			Marshal.Copy(b, 0, (IntPtr)xmpBufferPtr, b.Length);
			for (int i = b.Length; i < length + bufSize; i++) xmpBufferPtr[i] = 0;
			return b.Length;
		}

		/// <summary>The embedded XMP packet (len bytes at offset, then a 0); returns the method of its settings, 0 if none.</summary>
		public static int ExtractXmp(string FileName, int embeddedXmpLength, int embeddedXmpOffset, byte* pXmp)
		{
			int n = Io.ReadAt(FileName, embeddedXmpOffset, embeddedXmpLength, pXmp);
			if (n < 0) return -1;
			pXmp[n] = 0;
			string lens;
			return Math.Max(0, Io.ParseSettings(Io.CString(pXmp, n), null, out lens));
		}

		#endregion

		#region Geometry

		/// <summary>Rotates by 90 (clockwise), 180 or 270 degrees; rows of rowStride and rowStrideOut samples.</summary>
		public static int RotateLdr(int angle, int bitsPerSample, int width, int height, int rowStride, int samplesPerPixel, int rowStrideOut, byte* pIn, byte* pOut)
		{
			int bytes = bitsPerSample / 8;
			Io.Rotate(angle, width, height, pIn, (long)rowStride * bytes, samplesPerPixel * bytes, pOut, (long)rowStrideOut * bytes);
			return 1;
		}

		public static int RotateHdr(int angle, int width, int height, byte* pIn, byte* pOut)
		{
			int nw = angle % 180 == 0 ? width : height, nx, ny;
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
				{
					Io.Turn(angle, width, height, x, y, out nx, out ny);
					for (int c = 0; c < 4; c++) pOut[Io.Hdr(nw, nx, ny, c)] = pIn[Io.Hdr(width, x, y, c)];
				}
			return 1;
		}

		/// <summary>Rotation of packed rows (w*spp samples).</summary>
		public static int pm_rotate(int angle, int width, int height, int samplesPerPixel, int bitsPerSample, byte* pIn, byte* pOut)
		{
			int pix = samplesPerPixel * bitsPerSample / 8;
			Io.Rotate(angle, width, height, pIn, (long)width * pix, pix, pOut, (long)(angle % 180 == 0 ? width : height) * pix);
			return 1;
		}

		public static int pm_rotate(int flipAngle, int Width, int Height, int SamplesPerPixel, int bps, PBuffer globalBuffer, long offset, PBuffer buf, int bufOffset)
		{
			return pm_rotate(flipAngle, Width, Height, SamplesPerPixel, bps, (byte*)globalBuffer.Address + offset, (byte*)buf.Address + bufOffset);
		}

		public static void CropLdr(int bitsPerSample, int rowStride, int width, int height, int rowStrideOut, int samplesPerPixel, int x, int y, byte* pIn, byte* pOut)
		{
			int bytes = bitsPerSample / 8;
			for (int r = 0; r < height; r++)
				Buffer.MemoryCopy(pIn + ((long)(y + r) * rowStride + x * samplesPerPixel) * bytes, pOut + (long)r * rowStrideOut * bytes,
					width * samplesPerPixel * bytes, width * samplesPerPixel * bytes);
		}

		/// <summary>Swaps the first and third samples of each pixel (8 or 16-bit), in place.</summary>
		public static int BgrToRgb(int w, int h, int rowStride, int spp, int bps, byte[] pImage)
		{
			int bytes = bps / 8;
			if (spp < 3) return 0;
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
					for (int k = 0; k < bytes; k++)
					{
						long o = ((long)y * rowStride + x * spp) * bytes + k;
						byte t = pImage[o];
						pImage[o] = pImage[o + 2 * bytes];
						pImage[o + 2 * bytes] = t;
					}
			return 0;
		}

		/// <summary>16 to 8 bits in place: each row of rowBytes bytes becomes rowBytes / 2 bytes of high bytes.</summary>
		public static void from16to8(int w, int h, int spp, int rowBytes, PBuffer globalBuffer, long offset)
		{
			byte* p = (byte*)globalBuffer.Address + offset;
			for (long y = 0; y < h; y++)
				for (int i = 0; i < w * spp; i++)
					p[y * rowBytes / 2 + i] = p[y * rowBytes + 2 * i + 1];
		}

		/// <summary>Box-filtered resize to 8-bit rows of outRowStride bytes.</summary>
		public static void ZoomImage(float factor, int inWidth, int inHeight, int inRowStride, int outWidth, int outHeight, int outRowStride, int spp, int bps, byte* pIn, byte* pOut)
		{
			Io.Box(pIn, inWidth, inHeight, (long)inRowStride * (bps / 8), spp, bps / 8, pOut, outWidth, outHeight, outRowStride, spp, 1, false);
		}

		/// <summary>Box-filtered resize into a 24-bit bitmap's pixels (gray is spread over the three channels).</summary>
		public static void ZoomImage(float ratio, int inWidth, int inHeight, int inRowStride, int outWidth, int outHeight, int outStride, int spp, int bps, byte* pIn, IntPtr scan0)
		{
			Io.Box(pIn, inWidth, inHeight, (long)inRowStride * (bps / 8), spp, bps / 8, (byte*)scan0, outWidth, outHeight, outStride, 3, 1, false);
		}

		/// <summary>Box-filtered resize keeping the bits per sample; rows of rowStride and rowStrideOut samples.</summary>
		public static void pm_downsample(int width, int height, int rowStride, int newWidth, int newHeight, int rowStrideOut, int samplesPerPixel, int bitsPerSample, byte[] imageBuffer, long inOffset, byte[] resizedImage, long outOffset)
		{
			int bytes = bitsPerSample / 8;
			fixed (byte* pIn = imageBuffer, pOut = resizedImage)
				Io.Box(pIn + inOffset, width, height, (long)rowStride * bytes, samplesPerPixel, bytes, pOut + outOffset, newWidth, newHeight, (long)rowStrideOut * bytes, samplesPerPixel, bytes, false);
		}

		#endregion

		#region Memory

		public static void CopyMem(PBuffer buf, int srcOffset, int bsize, PBuffer globalBuffer, long offset)
		{
			Buffer.MemoryCopy((byte*)buf.Address + srcOffset, (byte*)globalBuffer.Address + offset, bsize, bsize);
		}

		public static int CopyMem(IntPtr memptr, int length, byte* pBuffOut)
		{
			Buffer.MemoryCopy((byte*)memptr, pBuffOut, length, length);
			return length;
		}

		/// <summary>Overlap-safe copy (source and target are often the same buffer).</summary>
		public static void MoveMem(PBuffer src, int oldRw, int length, PBuffer dst, int newRW)
		{
			byte* s = (byte*)src.Address + oldRw, d = (byte*)dst.Address + newRW;
			if (d > s)
				for (long i = length - 1; i >= 0; i--) d[i] = s[i];
			else
				for (long i = 0; i < length; i++) d[i] = s[i];
		}

		/// <summary>Copies byteLen bytes between int buffers, the offsets counted in bytes.</summary>
		public static int MemCopyInt(int* exifPtr, int dstOffset, int* infBufPtr, int srcOffset, int byteLen)
		{
			Buffer.MemoryCopy((byte*)infBufPtr + srcOffset, (byte*)exifPtr + dstOffset, byteLen, byteLen);
			return byteLen;
		}

		/// <summary>Reads up to length bytes of a file into the buffer; returns the count read.</summary>
		public static long load_buffer(string fileName, PBuffer pImage, long length)
		{
			byte[] chunk = new byte[1 << 20];
			long done = 0;
			int n;
			using (FileStream f = File.OpenRead(fileName))
				while (done < length && (n = f.Read(chunk, 0, (int)Math.Min(chunk.Length, length - done))) > 0)
				{
					Marshal.Copy(chunk, 0, (IntPtr)((byte*)pImage.Address + done), n);
					done += n;
				}
			return done;
		}

		public static void save_buffer(string tempStackFileName, PBuffer buf, long len)
		{
			using (FileStream f = File.Create(tempStackFileName))
			using (UnmanagedMemoryStream m = new UnmanagedMemoryStream((byte*)buf.Address, len))
				m.CopyTo(f);
		}

		#endregion

		#region Routines behind the entry points (nested, so that their names stay apart from the other half)

		private static class Io
		{
			internal const string XmpHeader = "http://ns.adobe.com/xap/1.0/\0";
			internal static readonly float[] expLut = MakeExpLut();
			private static float[] halfLut;
			private static bool tiffQuiet;

			private static float[] MakeExpLut()
			{
				float[] t = new float[256];
				for (int e = 1; e < 256; e++) t[e] = (float)Math.Pow(2, e - 136);
				return t;
			}

			#region RGBE pixels

			/// <summary>Index of channel c (R, G, B, E) of pixel (x, y) in a row-planar RGBE buffer of width w.</summary>
			internal static long Hdr(int w, int x, int y, int c)
			{
				return ((long)y * 4 + c) * w + x;
			}

			internal static void GetHdr(byte* p, int w, int x, int y, out float r, out float g, out float b)
			{
				float s = expLut[p[Hdr(w, x, y, 3)]];
				r = p[Hdr(w, x, y, 0)] * s;
				g = p[Hdr(w, x, y, 1)] * s;
				b = p[Hdr(w, x, y, 2)] * s;
			}

			internal static void SetHdr(byte* p, int w, int x, int y, float r, float g, float b)
			{
				float v = Math.Max(r, Math.Max(g, b)), s;
				int e = ((*(int*)&v >> 23) & 255) - 126;
				if (!(v >= 1e-32f) || e > 127)
					e = v >= 1e-32f ? 127 : -128;
				*(int*)&s = (135 - e) << 23;
				p[Hdr(w, x, y, 0)] = (byte)Math.Min(255f, Math.Max(0f, r * s));
				p[Hdr(w, x, y, 1)] = (byte)Math.Min(255f, Math.Max(0f, g * s));
				p[Hdr(w, x, y, 2)] = (byte)Math.Min(255f, Math.Max(0f, b * s));
				p[Hdr(w, x, y, 3)] = (byte)(e + 128);
			}

			internal static float Luminance(byte* p, int w, int x, int y)
			{
				float r, g, b;
				GetHdr(p, w, x, y, out r, out g, out b);
				return 0.2126f * r + 0.7152f * g + 0.0722f * b;
			}

			/// <summary>Copies a decoded RGBE image out and fills pixDim; -1 when there is none.</summary>
			internal static int HdrResult(byte[] img, int w, int h, float* pixDim, byte* dst)
			{
				if (img == null) return -1;
				Marshal.Copy(img, 0, (IntPtr)dst, img.Length);
				return GetHdrMinMax(w, h, dst, pixDim);
			}

			/// <summary>Box-filtered RGBE resize.</summary>
			internal static void HdrBox(byte* src, int w, int h, byte* dst, int nw, int nh)
			{
				float r, g, b;
				for (int y = 0; y < nh; y++)
				{
					int y0 = (int)((long)y * h / nh), y1 = Math.Max(y0 + 1, (int)((long)(y + 1) * h / nh));
					for (int x = 0; x < nw; x++)
					{
						int x0 = (int)((long)x * w / nw), x1 = Math.Max(x0 + 1, (int)((long)(x + 1) * w / nw));
						float sr = 0, sg = 0, sb = 0;
						for (int yy = y0; yy < y1; yy++)
							for (int xx = x0; xx < x1; xx++)
							{
								GetHdr(src, w, xx, yy, out r, out g, out b);
								sr += r; sg += g; sb += b;
							}
						int n = (y1 - y0) * (x1 - x0);
						SetHdr(dst, nw, x, y, sr / n, sg / n, sb / n);
					}
				}
			}

			/// <summary>An HDR file by its first bytes: Radiance, OpenEXR or floating-point TIFF.</summary>
			internal static byte[] ReadHdrFile(string file, out int w, out int h)
			{
				byte[] d = Head(file, 4);
				w = h = 0;
				if (Has(d, 0, "#?")) return ReadRadiance(file, out w, out h);
				if (d.Length == 4 && BitConverter.ToInt32(d, 0) == 20000630) return ReadExr(file, out w, out h, true);
				return ReadFloatTiff(file, out w, out h);
			}

			#endregion

			#region Radiance

			/// <summary>Header lines up to the resolution line "-Y h +X w"; null when the file is not one.</summary>
			internal static List<string> RadianceHeader(string file, out int w, out int h, out long start)
			{
				List<string> lines = new List<string>();
				w = h = 0;
				start = 0;
				if (!File.Exists(file)) return null;
				using (FileStream f = File.OpenRead(file))
				{
					StringBuilder line = new StringBuilder();
					for (int c; f.Position < 65536 && (c = f.ReadByte()) >= 0; )
					{
						if (c != '\n')
						{
							line.Append((char)c);
							continue;
						}
						lines.Add(line.ToString());
						line.Length = 0;
						Match m = Regex.Match(lines[lines.Count - 1], @"^-Y (\d+) \+X (\d+)");
						if (m.Success)
						{
							h = int.Parse(m.Groups[1].Value);
							w = int.Parse(m.Groups[2].Value);
							start = f.Position;
							return lines[0].StartsWith("#?") ? lines : null;
						}
					}
				}
				return null;
			}

			internal static byte[] ReadRadiance(string file, out int w, out int h)
			{
				long start;
				if (RadianceHeader(file, out w, out h, out start) == null) return null;
				byte[] d = File.ReadAllBytes(file), img = new byte[(long)w * h * 4];
				long p = start;
				for (int y = 0; y < h && p < d.Length; y++)
				{
					if (w >= 8 && w < 32768 && p + 4 <= d.Length && d[p] == 2 && d[p + 1] == 2 && ((d[p + 2] << 8) | d[p + 3]) == w)
					{
						p += 4;
						for (int c = 0; c < 4; c++)
							for (int x = 0; x < w && p < d.Length; )
							{
								int n = d[p++];
								if (n > 128)
									for (byte v = d[Math.Min(p++, d.Length - 1)]; n-- > 128 && x < w; ) img[Hdr(w, x++, y, c)] = v;
								else
									for (; n-- > 0 && x < w && p < d.Length; ) img[Hdr(w, x++, y, c)] = d[p++];
							}
					}
					else
						for (int x = 0; x < w && p + 4 <= d.Length; x++, p += 4)
							for (int c = 0; c < 4; c++) img[Hdr(w, x, y, c)] = d[p + c];
				}
				return img;
			}

			internal static void WriteRadiance(string file, int w, int h, byte* img, string header)
			{
				using (BufferedStream s = new BufferedStream(File.Create(file), 1 << 16))
				{
					byte[] hd = Encoding.ASCII.GetBytes("#?RADIANCE\n" + header + "FORMAT=32-bit_rle_rgbe\n\n-Y " + h + " +X " + w + "\n");
					s.Write(hd, 0, hd.Length);
					byte[] line = new byte[w];
					for (int y = 0; y < h; y++)
					{
						if (w < 8 || w >= 32768)
						{
							for (int x = 0; x < w; x++)
								for (int c = 0; c < 4; c++) s.WriteByte(img[Hdr(w, x, y, c)]);
							continue;
						}
						s.Write(new byte[] { 2, 2, (byte)(w >> 8), (byte)w }, 0, 4);
						for (int c = 0; c < 4; c++)
						{
							for (int x = 0; x < w; x++) line[x] = img[Hdr(w, x, y, c)];
							for (int i = 0; i < w; )
							{
								int j = i, run = 0;
								for (; j < w; j++)
								{
									for (run = 1; j + run < w && run < 127 && line[j + run] == line[j]; run++) { }
									if (run >= 4) break;
								}
								for (int k; i < j; i += k)
								{
									k = Math.Min(128, j - i);
									s.WriteByte((byte)k);
									s.Write(line, i, k);
								}
								if (j < w)
								{
									s.WriteByte((byte)(128 + run));
									s.WriteByte(line[j]);
									i = j + run;
								}
							}
						}
					}
				}
			}

			#endregion

			#region OpenEXR

			private static float Half(int v)
			{
				if (halfLut == null)
				{
					float[] t = new float[65536];
					for (int i = 0; i < 65536; i++)
					{
						int e = (i >> 10) & 31, m = i & 1023;
						double a = e == 0 ? m * Math.Pow(2, -24) : e == 31 ? (m == 0 ? double.PositiveInfinity : double.NaN) : (1024 + m) * Math.Pow(2, e - 25);
						t[i] = (float)((i & 0x8000) != 0 ? -a : a);
					}
					halfLut = t;
				}
				return halfLut[v & 0xFFFF];
			}

			private static ushort ToHalf(float f)
			{
				int i = *(int*)&f, s = (i >> 16) & 0x8000, e = ((i >> 23) & 255) - 112, m = i & 0x7FFFFF;
				if (e <= 0)
					return (ushort)(e < -10 ? s : s | ((((m | 0x800000) >> (1 - e)) + 0x1000) >> 13));
				int v = (e << 10) + ((m + 0x1000) >> 13);
				return (ushort)(s | Math.Min(v, 0x7BFF));
			}

			/// <summary>Scan-line OpenEXR (none, ZIPS or ZIP) into row-planar RGBE; pixels only when asked. Null for other files.</summary>
			internal static byte[] ReadExr(string file, out int w, out int h, bool pixels)
			{
				byte[] d = pixels ? File.ReadAllBytes(file) : Head(file, 1 << 16);
				w = h = 0;
				if (d.Length < 8 || BitConverter.ToInt32(d, 0) != 20000630 || (d[5] & 2) != 0) return null;
				int p = 8, comp = 0, y0 = 0;
				List<string> names = new List<string>();
				List<int> types = new List<int>();
				while (p < d.Length && d[p] != 0)
				{
					string name = ZString(d, ref p), type = ZString(d, ref p);
					int size = BitConverter.ToInt32(d, p);
					p += 4;
					if (name == "channels")
						for (int q = p; d[q] != 0; q += 16)
						{
							names.Add(ZString(d, ref q));
							types.Add(BitConverter.ToInt32(d, q));
						}
					else if (name == "compression") comp = d[p];
					else if (name == "dataWindow")
					{
						y0 = BitConverter.ToInt32(d, p + 4);
						w = BitConverter.ToInt32(d, p + 8) - BitConverter.ToInt32(d, p) + 1;
						h = BitConverter.ToInt32(d, p + 12) - y0 + 1;
					}
					p += size;
				}
				if (w <= 0 || h <= 0 || (comp != 0 && comp != 2 && comp != 3)) return null;
				if (!pixels) return new byte[0];
				byte[] img = new byte[(long)w * h * 4];
				int lines = comp == 3 ? 16 : 1, rowBytes = 0;
				int[] at = new int[names.Count], rgb = new int[3];
				for (int i = 0; i < names.Count; i++)
				{
					at[i] = rowBytes;
					rowBytes += w * (types[i] == 1 ? 2 : 4);
				}
				for (int c = 0; c < 3; c++)
				{
					rgb[c] = names.FindIndex(n => n == "RGB".Substring(c, 1) || n.EndsWith("." + "RGB"[c]));
					if (rgb[c] < 0) rgb[c] = names.FindIndex(n => n == "Y" || n.EndsWith(".Y"));
					if (rgb[c] < 0) return null;
				}
				p++;
				float[] v = new float[3];
				fixed (byte* pi = img)
					for (int b = 0; b < (h + lines - 1) / lines; b++)
					{
						int off = (int)BitConverter.ToInt64(d, p + 8 * b), y = BitConverter.ToInt32(d, off) - y0;
						int size = BitConverter.ToInt32(d, off + 4), n = Math.Min(lines, h - y);
						byte[] raw = size == n * rowBytes ? d : Unzip(d, off + 8, size, n * rowBytes);
						int r0 = size == n * rowBytes ? off + 8 : 0;
						for (int l = 0; l < n; l++)
							for (int x = 0; x < w; x++)
							{
								for (int c = 0; c < 3; c++)
								{
									int t = types[rgb[c]], o = r0 + l * rowBytes + at[rgb[c]] + x * (t == 1 ? 2 : 4);
									v[c] = t == 1 ? Half(BitConverter.ToUInt16(raw, o)) : t == 2 ? BitConverter.ToSingle(raw, o) : BitConverter.ToUInt32(raw, o);
								}
								SetHdr(pi, w, x, y + l, v[0], v[1], v[2]);
							}
					}
				return img;
			}

			private static byte[] Unzip(byte[] d, int off, int size, int expect)
			{
				byte[] t = new byte[expect], o = new byte[expect];
				using (DeflateStream z = new DeflateStream(new MemoryStream(d, off + 2, size - 2), CompressionMode.Decompress))
					for (int r = 0, k; r < expect && (k = z.Read(t, r, expect - r)) > 0; r += k) { }
				for (int i = 1; i < expect; i++) t[i] = (byte)(t[i - 1] + t[i] - 128);
				for (int i = 0, half = (expect + 1) / 2; i < expect; i++) o[i] = t[(i & 1) == 0 ? i / 2 : half + i / 2];
				return o;
			}

			private static byte[] Zip(byte[] raw)
			{
				byte[] t = new byte[raw.Length];
				for (int i = 0, half = (raw.Length + 1) / 2; i < raw.Length; i++) t[(i & 1) == 0 ? i / 2 : half + i / 2] = raw[i];
				for (int i = t.Length - 1; i > 0; i--) t[i] = (byte)(t[i] - t[i - 1] + 128);
				MemoryStream m = new MemoryStream();
				m.WriteByte(0x78);
				m.WriteByte(0x9C);
				using (DeflateStream z = new DeflateStream(m, CompressionMode.Compress, true)) z.Write(t, 0, t.Length);
				uint a = 1, b = 0;
				foreach (byte c in t)
				{
					a = (a + c) % 65521;
					b = (b + a) % 65521;
				}
				uint adler = (b << 16) | a;
				m.Write(new byte[] { (byte)(adler >> 24), (byte)(adler >> 16), (byte)(adler >> 8), (byte)adler }, 0, 4);
				return m.ToArray();
			}

			internal static void WriteExr(string file, int w, int h, byte* img, int comp)
			{
				MemoryStream hd = new MemoryStream();
				BinaryWriter bw = new BinaryWriter(hd);
				bw.Write(20000630);
				bw.Write(2);
				MemoryStream ch = new MemoryStream();
				foreach (string c in new[] { "B", "G", "R" })
					ch.Write(Encoding.ASCII.GetBytes(c + "\0\x01\0\0\0\0\0\0\0\x01\0\0\0\x01\0\0\0"), 0, 18);
				ch.WriteByte(0);
				Attr(bw, "channels", "chlist", ch.ToArray());
				Attr(bw, "compression", "compression", new byte[] { (byte)comp });
				Attr(bw, "dataWindow", "box2i", Ints(0, 0, w - 1, h - 1));
				Attr(bw, "displayWindow", "box2i", Ints(0, 0, w - 1, h - 1));
				Attr(bw, "lineOrder", "lineOrder", new byte[1]);
				Attr(bw, "pixelAspectRatio", "float", BitConverter.GetBytes(1f));
				Attr(bw, "screenWindowCenter", "v2f", new byte[8]);
				Attr(bw, "screenWindowWidth", "float", BitConverter.GetBytes(1f));
				bw.Write((byte)0);
				int lines = comp == 3 ? 16 : 1, blocks = (h + lines - 1) / lines;
				long pos = hd.Length + 8L * blocks;
				List<byte[]> chunks = new List<byte[]>();
				float[] v = new float[3];
				for (int b = 0; b < blocks; b++)
				{
					int n = Math.Min(lines, h - b * lines);
					byte[] raw = new byte[n * w * 6];
					for (int l = 0; l < n; l++)
						for (int x = 0; x < w; x++)
						{
							GetHdr(img, w, x, b * lines + l, out v[2], out v[1], out v[0]);
							for (int c = 0; c < 3; c++)
							{
								ushort hv = ToHalf(v[c]);
								raw[(l * 3 + c) * w * 2 + 2 * x] = (byte)hv;
								raw[(l * 3 + c) * w * 2 + 2 * x + 1] = (byte)(hv >> 8);
							}
						}
					byte[] z = comp == 0 ? raw : Zip(raw);
					chunks.Add(z.Length < raw.Length ? z : raw);
					bw.Write(pos);
					pos += 8 + chunks[b].Length;
				}
				using (FileStream f = File.Create(file))
				{
					hd.WriteTo(f);
					for (int b = 0; b < blocks; b++)
					{
						f.Write(Ints(b * lines, chunks[b].Length), 0, 8);
						f.Write(chunks[b], 0, chunks[b].Length);
					}
				}
			}

			private static void Attr(BinaryWriter bw, string name, string type, byte[] value)
			{
				bw.Write(Encoding.ASCII.GetBytes(name + "\0" + type + "\0"));
				bw.Write(value.Length);
				bw.Write(value);
			}

			private static byte[] Ints(params int[] v)
			{
				byte[] b = new byte[v.Length * 4];
				Buffer.BlockCopy(v, 0, b, 0, b.Length);
				return b;
			}

			private static string ZString(byte[] d, ref int p)
			{
				int e = Array.IndexOf(d, (byte)0, p);
				string s = Encoding.ASCII.GetString(d, p, e - p);
				p = e + 1;
				return s;
			}

			#endregion

			#region TIFF

			private class QuietTiff : TiffErrorHandler
			{
				public override void ErrorHandler(Tiff tif, string method, string format, params object[] args) { }
				public override void ErrorHandlerExt(Tiff tif, object clientData, string method, string format, params object[] args) { }
				public override void WarningHandler(Tiff tif, string method, string format, params object[] args) { }
				public override void WarningHandlerExt(Tiff tif, object clientData, string method, string format, params object[] args) { }
			}

			internal static Tiff OpenTiff(string file, string mode)
			{
				if (!tiffQuiet)
				{
					Tiff.SetErrorHandler(new QuietTiff());
					tiffQuiet = true;
				}
				return Tiff.Open(file, mode);
			}

			internal static int Field(Tiff t, TiffTag tag)
			{
				FieldValue[] v = t.GetFieldDefaulted(tag);
				return v != null ? v[0].ToInt() : 0;
			}

			internal static float FieldFloat(Tiff t, TiffTag tag)
			{
				FieldValue[] v = t.GetField(tag);
				return v != null ? v[0].ToFloat() : 0f;
			}

			/// <summary>Palette, YCbCr, CMYK or odd bit depths go through LibTiff's 8-bit RGBA reader.</summary>
			internal static bool NeedsRgba(Tiff t)
			{
				int ph = Field(t, TiffTag.PHOTOMETRIC), bps = Field(t, TiffTag.BITSPERSAMPLE);
				return (ph != (int)Photometric.RGB && ph != (int)Photometric.MINISBLACK) || (bps != 8 && bps != 16 && bps != 32) || t.IsTiled();
			}

			/// <summary>spp samples of bytes each into rows of rowBytes (the file's alpha dropped), BGR when asked.</summary>
			internal static int ReadTiff(string file, int w, int h, int spp, int bytes, long rowBytes, bool bgr, byte* dst)
			{
				using (Tiff t = OpenTiff(file, "r"))
				{
					if (t == null) return -1;
					int fw = Field(t, TiffTag.IMAGEWIDTH), fh = Field(t, TiffTag.IMAGELENGTH), fspp = Field(t, TiffTag.SAMPLESPERPIXEL);
					int fbytes = Field(t, TiffTag.BITSPERSAMPLE) / 8;
					w = Math.Min(w, fw);
					h = Math.Min(h, fh);
					if (NeedsRgba(t))
					{
						int[] px = new int[fw * fh];
						if (!t.ReadRGBAImageOriented(fw, fh, px, Orientation.TOPLEFT)) return -1;
						for (int y = 0; y < h; y++)
							for (int x = 0; x < w; x++)
								for (int c = 0; c < spp; c++)
									Put(dst + y * rowBytes, (x * spp + (bgr && spp >= 3 ? 2 - c : c)), bytes, (px[y * fw + x] >> (8 * c)) & 255, 1);
						return 1;
					}
					bool planar = Field(t, TiffTag.PLANARCONFIG) == (int)PlanarConfig.SEPARATE;
					byte[] line = new byte[t.ScanlineSize()];
					for (int y = 0; y < h; y++)
						for (int c = 0; c < spp; c++)
						{
							if ((c == 0 || planar) && !t.ReadScanline(line, y, (short)(planar ? c : 0))) return -1;
							int dc = bgr && spp >= 3 ? 2 - c : c;
							fixed (byte* l = line)
								for (int x = 0; x < w; x++)
									Put(dst + y * rowBytes, x * spp + dc, bytes, fbytes == 2 ? ((ushort*)l)[planar ? x : x * fspp + c] : l[planar ? x : x * fspp + c], fbytes);
						}
					return 1;
				}
			}

			/// <summary>Writes sample i of a row with the given bytes, converting from a value of fromBytes.</summary>
			private static void Put(byte* row, long i, int bytes, int v, int fromBytes)
			{
				if (bytes == 2) ((ushort*)row)[i] = (ushort)(fromBytes == 2 ? v : v * 257);
				else row[i] = (byte)(fromBytes == 2 ? v >> 8 : v);
			}

			/// <summary>A floating-point TIFF (32-bit, or 16-bit half) into row-planar RGBE.</summary>
			internal static byte[] ReadFloatTiff(string file, out int w, out int h)
			{
				w = h = 0;
				using (Tiff t = OpenTiff(file, "r"))
				{
					if (t == null || Field(t, TiffTag.SAMPLEFORMAT) != (int)SampleFormat.IEEEFP || t.IsTiled()) return null;
					int spp = Field(t, TiffTag.SAMPLESPERPIXEL), bytes = Field(t, TiffTag.BITSPERSAMPLE) / 8;
					bool planar = Field(t, TiffTag.PLANARCONFIG) == (int)PlanarConfig.SEPARATE;
					w = Field(t, TiffTag.IMAGEWIDTH);
					h = Field(t, TiffTag.IMAGELENGTH);
					byte[] img = new byte[(long)w * h * 4], line = new byte[t.ScanlineSize()];
					float[] v = new float[3 * w];
					fixed (byte* pi = img)
						for (int y = 0; y < h; y++)
						{
							for (int c = 0; c < 3; c++)
							{
								int sc = Math.Min(c, spp - 1);
								if ((c == 0 || planar) && !t.ReadScanline(line, y, (short)(planar ? sc : 0))) return null;
								for (int x = 0; x < w; x++)
								{
									int o = (planar ? x : x * spp + sc) * bytes;
									v[3 * x + c] = bytes == 2 ? Half(BitConverter.ToUInt16(line, o)) : BitConverter.ToSingle(line, o);
								}
							}
							for (int x = 0; x < w; x++) SetHdr(pi, w, x, y, v[3 * x], v[3 * x + 1], v[3 * x + 2]);
						}
					return img;
				}
			}

			internal static void TiffHeader(Tiff t, int w, int h, int spp, int bps, int xdpi, int ydpi)
			{
				t.SetField(TiffTag.IMAGEWIDTH, w);
				t.SetField(TiffTag.IMAGELENGTH, h);
				t.SetField(TiffTag.SAMPLESPERPIXEL, spp);
				t.SetField(TiffTag.BITSPERSAMPLE, bps);
				t.SetField(TiffTag.PHOTOMETRIC, spp >= 3 ? Photometric.RGB : Photometric.MINISBLACK);
				t.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
				t.SetField(TiffTag.COMPRESSION, Compression.NONE);
				t.SetField(TiffTag.ROWSPERSTRIP, Math.Max(1, (1 << 16) / Math.Max(1, w * spp * bps / 8)));
				t.SetField(TiffTag.XRESOLUTION, (float)xdpi);
				t.SetField(TiffTag.YRESOLUTION, (float)ydpi);
				t.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
			}

			#endregion

			#region JPEG, BMP and EXIF

			internal class JpegMeta
			{
				public int W, H, XDpi, YDpi, Exif, Xmp, XmpLen, Iptc, IptcLen;
				public byte[] Icc;
			}

			/// <summary>Walks the JPEG markers up to the image data: size, JFIF DPI, EXIF, XMP, ICC and IPTC positions.</summary>
			internal static JpegMeta ScanJpeg(byte[] d)
			{
				if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return null;
				JpegMeta m = new JpegMeta();
				MemoryStream icc = new MemoryStream();
				for (int p = 2; p + 4 <= d.Length && d[p] == 0xFF; )
				{
					int mk = d[p + 1], len = (d[p + 2] << 8) | d[p + 3], s = p + 4;
					if (mk == 0xFF)
					{
						p++;
						continue;
					}
					if (mk == 0xDA || mk == 0xD9 || s + len - 2 > d.Length) break;
					if (mk == 0xE0 && Has(d, s, "JFIF\0") && d[s + 7] == 1)
					{
						m.XDpi = (d[s + 8] << 8) | d[s + 9];
						m.YDpi = (d[s + 10] << 8) | d[s + 11];
					}
					else if (mk == 0xE1 && Has(d, s, "Exif\0\0")) m.Exif = s + 6;
					else if (mk == 0xE1 && Has(d, s, XmpHeader))
					{
						m.Xmp = s + 29;
						m.XmpLen = len - 31;
					}
					else if (mk == 0xE2 && Has(d, s, "ICC_PROFILE\0")) icc.Write(d, s + 14, len - 16);
					else if (mk == 0xED && Has(d, s, "Photoshop 3.0\0"))
						for (int q = s + 14; q + 12 <= s + len - 2 && Has(d, q, "8BIM"); )
						{
							int np = q + 6 + ((d[q + 6] + 2) & ~1), size = (d[np] << 24) | (d[np + 1] << 16) | (d[np + 2] << 8) | d[np + 3];
							if (((d[q + 4] << 8) | d[q + 5]) == 0x0404)
							{
								m.Iptc = np + 4;
								m.IptcLen = size;
								break;
							}
							q = np + 4 + ((size + 1) & ~1);
						}
					else if (mk >= 0xC0 && mk <= 0xCF && mk != 0xC4 && mk != 0xC8 && mk != 0xCC)
					{
						m.H = (d[s + 1] << 8) | d[s + 2];
						m.W = (d[s + 3] << 8) | d[s + 4];
					}
					p = s + len - 2;
				}
				m.Icc = icc.ToArray();
				return m;
			}

			/// <summary>EXIF (a TIFF structure at b) into the exif slots: exposure, f-number, ISO, focal length, orientation,
			/// model, time, and the absolute positions of the thumbnail, IPTC and XMP.</summary>
			internal static void ParseExif(byte[] d, int b, int* exif, int ifd, int depth)
			{
				bool le = d[b] == 'I';
				if (depth == 0) ifd = b + Get(d, b + 4, 4, le);
				if (depth > 2 || ifd <= b || ifd + 2 > d.Length) return;
				int n = Get(d, ifd, 2, le);
				for (int i = 0; i < n && ifd + 14 + 12 * i <= d.Length; i++)
				{
					int e = ifd + 2 + 12 * i, tag = Get(d, e, 2, le), type = Get(d, e + 2, 2, le), count = Get(d, e + 4, 4, le);
					int val = Get(d, e + 8, type == 3 ? 2 : 4, le), at = b + Get(d, e + 8, 4, le), str = count <= 4 ? e + 8 : at;
					if (type == 5 && at + 8 > d.Length) continue;
					switch (tag)
					{
						case 0x829A: exif[0] = Get(d, at, 4, le); exif[1] = Get(d, at + 4, 4, le); break;
						case 0x829D: exif[2] = Get(d, at, 4, le); exif[3] = Get(d, at + 4, 4, le); break;
						case 0x8827: exif[5] = val; break;
						case 0x920A: exif[10] = Get(d, at, 4, le); exif[11] = Get(d, at + 4, 4, le); break;
						case 0x0112: exif[20] = val; break;
						case 0x0110: PutAscii(Ascii(d, str, count), exif + 23, 63); break;
						case 0x9003: PutAscii(Ascii(d, str, count), exif + 39, 19); break;
						case 0x0132: if (exif[39] == 0) PutAscii(Ascii(d, str, count), exif + 39, 19); break;
						case 0x0201: exif[16] = at; break;
						case 0x0202: exif[17] = val; break;
						case 0x83BB: exif[18] = str; exif[19] = count * (type == 4 ? 4 : 1); break;
						case 0x02BC: exif[21] = str; exif[22] = count; break;
						case 0x8769: ParseExif(d, b, exif, at, depth + 1); break;
					}
				}
				if (depth == 0 && ifd + 6 + 12 * n <= d.Length) ParseExif(d, b, exif, b + Get(d, ifd + 2 + 12 * n, 4, le), 1);
			}

			private static int Get(byte[] d, int o, int n, bool le)
			{
				if (o < 0 || o + n > d.Length) return 0;
				int v = 0;
				for (int i = 0; i < n; i++) v |= d[o + i] << (8 * (le ? i : n - 1 - i));
				return v;
			}

			private static string Ascii(byte[] d, int o, int n)
			{
				n = Math.Max(0, Math.Min(n, d.Length - o));
				int end = Array.IndexOf(d, (byte)0, o, n);
				return Encoding.ASCII.GetString(d, o, (end < 0 ? o + n : end) - o);
			}

			/// <summary>A little-endian EXIF block: orientation and model in IFD0; exposure, f-number, ISO, time and focal length in the EXIF IFD.</summary>
			internal static byte[] ExifBlock(int[] exif, int orientation)
			{
				List<int[]> ifd0 = new List<int[]>(), sub = new List<int[]>();
				List<byte[]> data0 = new List<byte[]>(), dataSub = new List<byte[]>();
				fixed (int* e = exif)
				{
					string model = CString((byte*)(e + 23), 64), time = CString((byte*)(e + 39), 20);
					if (model.Length > 0) Entry(ifd0, data0, 0x0110, 2, Encoding.ASCII.GetBytes(model + "\0"));
					if (time.Length > 0) Entry(sub, dataSub, 0x9003, 2, Encoding.ASCII.GetBytes(time + "\0"));
				}
				if (orientation >= 1 && orientation <= 8) Entry(ifd0, data0, 0x0112, 3, BitConverter.GetBytes((short)orientation));
				if (exif[1] != 0) Entry(sub, dataSub, 0x829A, 5, Ints(exif[0], exif[1]));
				if (exif[3] != 0) Entry(sub, dataSub, 0x829D, 5, Ints(exif[2], exif[3]));
				if (exif[5] != 0) Entry(sub, dataSub, 0x8827, 3, BitConverter.GetBytes((short)exif[5]));
				if (exif[11] != 0) Entry(sub, dataSub, 0x920A, 5, Ints(exif[10], exif[11]));
				Entry(ifd0, data0, 0x8769, 4, null);
				data0[data0.Count - 1] = Ints(8 + IfdSize(ifd0, data0));
				MemoryStream m = new MemoryStream();
				m.Write(new byte[] { (byte)'I', (byte)'I', 42, 0, 8, 0, 0, 0 }, 0, 8);
				WriteIfd(m, ifd0, data0);
				WriteIfd(m, sub, dataSub);
				return m.ToArray();
			}

			private static void Entry(List<int[]> ifd, List<byte[]> data, int tag, int type, byte[] value)
			{
				ifd.Add(new[] { tag, type, type == 4 ? 1 : type == 5 ? value.Length / 8 : type == 3 ? value.Length / 2 : value.Length });
				data.Add(value);
			}

			private static int IfdSize(List<int[]> ifd, List<byte[]> data)
			{
				int size = 6 + 12 * ifd.Count;
				foreach (byte[] v in data) size += v != null && v.Length > 4 ? (v.Length + 1) & ~1 : 0;
				return size;
			}

			/// <summary>An IFD at the stream's end, entries sorted by tag, values longer than 4 bytes after it.</summary>
			private static void WriteIfd(MemoryStream m, List<int[]> ifd, List<byte[]> data)
			{
				int[] order = new int[ifd.Count];
				for (int i = 0; i < order.Length; i++) order[i] = i;
				Array.Sort(order, (a, c) => ifd[a][0].CompareTo(ifd[c][0]));
				long dataAt = m.Length + 6 + 12 * ifd.Count;
				MemoryStream extra = new MemoryStream();
				m.Write(BitConverter.GetBytes((short)ifd.Count), 0, 2);
				foreach (int i in order)
				{
					m.Write(BitConverter.GetBytes((short)ifd[i][0]), 0, 2);
					m.Write(BitConverter.GetBytes((short)ifd[i][1]), 0, 2);
					m.Write(BitConverter.GetBytes(ifd[i][2]), 0, 4);
					byte[] v = data[i];
					if (v.Length > 4)
					{
						m.Write(BitConverter.GetBytes((int)(dataAt + extra.Length)), 0, 4);
						extra.Write(v, 0, v.Length);
						if ((v.Length & 1) != 0) extra.WriteByte(0);
					}
					else
						m.Write(v.Length == 4 ? v : new byte[] { v[0], v.Length > 1 ? v[1] : (byte)0, v.Length > 2 ? v[2] : (byte)0, 0 }, 0, 4);
				}
				m.Write(new byte[4], 0, 4);
				extra.WriteTo(m);
			}

			/// <summary>An IPTC block as the image resource 0x0404 expects it: size, data, padding to even.</summary>
			internal static byte[] Iptc8bim(byte[] iptc, int len)
			{
				byte[] r = new byte[4 + ((len + 1) & ~1)];
				r[0] = (byte)(len >> 24); r[1] = (byte)(len >> 16); r[2] = (byte)(len >> 8); r[3] = (byte)len;
				Array.Copy(iptc, 0, r, 4, Math.Min(len, iptc.Length));
				return r;
			}

			/// <summary>A JPEG segment: marker, length, header text and len bytes of data (len -1: all); null when too long.</summary>
			internal static byte[] Segment(int marker, string header, byte[] data, int off, int len)
			{
				if (len < 0) len = data.Length - off;
				byte[] h = Encoding.GetEncoding(28591).GetBytes(header);
				int size = 2 + h.Length + len;
				if (size > 65535) return null;
				byte[] s = new byte[2 + size];
				s[0] = 0xFF; s[1] = (byte)marker; s[2] = (byte)(size >> 8); s[3] = (byte)size;
				h.CopyTo(s, 4);
				Array.Copy(data, off, s, 4 + h.Length, len);
				return s;
			}

			/// <summary>Decodes an image file through System.Drawing into 8-bit 3-sample rows (rowBytes 0: packed), BGR or RGB.</summary>
			internal static void ReadBitmap(string file, int rowBytes, bool bgr, byte* dst)
			{
				// Through a managed stream, so that the run-time's path mapping applies.
				using (Bitmap bmp = new Bitmap(new MemoryStream(File.ReadAllBytes(file))))
					CopyBitmap(bmp, rowBytes, bgr, dst);
			}

			internal static void CopyBitmap(Bitmap bmp, int rowBytes, bool bgr, byte* dst)
			{
				BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
				try
				{
					for (int y = 0; y < bmp.Height; y++)
					{
						byte* s = (byte*)data.Scan0 + (long)y * data.Stride, o = dst + (long)y * (rowBytes > 0 ? rowBytes : bmp.Width * 3);
						for (int x = 0; x < bmp.Width; x++, s += 3, o += 3)
						{
							o[0] = bgr ? s[0] : s[2];
							o[1] = s[1];
							o[2] = bgr ? s[2] : s[0];
						}
					}
				}
				finally
				{
					bmp.UnlockBits(data);
				}
			}

			/// <summary>A 24-bit bitmap of RGB (or gray) rows, 16-bit samples by their high bytes.</summary>
			internal static Bitmap ToBitmap(byte* img, int w, int h, long rowBytes, int spp, int bytes)
			{
				Bitmap bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
				BitmapData data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
				for (int y = 0; y < h; y++)
				{
					byte* s = img + y * rowBytes + bytes - 1, o = (byte*)data.Scan0 + (long)y * data.Stride;
					for (int x = 0; x < w; x++, o += 3, s += spp * bytes)
						for (int c = 0; c < 3; c++) o[c] = s[(spp >= 3 ? 2 - c : 0) * bytes];
				}
				bmp.UnlockBits(data);
				return bmp;
			}

			#endregion

			#region Resampling and rotation

			/// <summary>Box-filtered resize between rows of spp and outSpp samples (gray spread when outSpp is larger).</summary>
			internal static void Box(byte* src, int w, int h, long srcRow, int spp, int inBytes, byte* dst, int nw, int nh, long dstRow, int outSpp, int outBytes, bool swap)
			{
				for (int y = 0; y < nh; y++)
				{
					int y0 = (int)((long)y * h / nh), y1 = Math.Max(y0 + 1, (int)((long)(y + 1) * h / nh));
					for (int x = 0; x < nw; x++)
					{
						int x0 = (int)((long)x * w / nw), x1 = Math.Max(x0 + 1, (int)((long)(x + 1) * w / nw));
						for (int c = 0; c < outSpp; c++)
						{
							int sc = Math.Min(swap && spp >= 3 ? 2 - c : c, spp - 1);
							long sum = 0;
							for (int yy = y0; yy < y1; yy++)
							{
								byte* r = src + yy * srcRow;
								for (int xx = x0; xx < x1; xx++) sum += inBytes == 2 ? ((ushort*)r)[xx * spp + sc] : r[xx * spp + sc];
							}
							Put(dst + y * dstRow, x * outSpp + c, outBytes, (int)(sum / ((y1 - y0) * (x1 - x0))), inBytes);
						}
					}
				}
			}

			/// <summary>Where pixel (x, y) of a w x h image goes when turned clockwise by angle.</summary>
			internal static void Turn(int angle, int w, int h, int x, int y, out int nx, out int ny)
			{
				angle = ((angle % 360) + 360) % 360;
				nx = angle == 90 ? h - 1 - y : angle == 180 ? w - 1 - x : angle == 270 ? y : x;
				ny = angle == 90 ? x : angle == 180 ? h - 1 - y : angle == 270 ? w - 1 - x : y;
			}

			internal static void Rotate(int angle, int w, int h, byte* src, long srcRow, int pix, byte* dst, long dstRow)
			{
				int nx, ny;
				for (int y = 0; y < h; y++)
					for (int x = 0; x < w; x++)
					{
						Turn(angle, w, h, x, y, out nx, out ny);
						byte* s = src + y * srcRow + x * pix, d = dst + ny * dstRow + nx * pix;
						for (int k = 0; k < pix; k++) d[k] = s[k];
					}
			}

			#endregion

			#region RAW through dcraw

			internal static string Quote(string file)
			{
				return "\"" + (Path.DirectorySeparatorChar == '/' ? file.Replace('\\', '/') : file) + "\"";
			}

			/// <summary>Runs dcraw and returns its standard output; null when it cannot be started.</summary>
			internal static byte[] Dcraw(string args)
			{
				ProcessStartInfo psi = new ProcessStartInfo("dcraw", args);
				psi.UseShellExecute = false;
				psi.RedirectStandardOutput = true;
				psi.RedirectStandardError = true;
				psi.CreateNoWindow = true;
				try
				{
					using (Process p = Process.Start(psi))
					{
						p.ErrorDataReceived += (s, e) => { };
						p.BeginErrorReadLine();
						MemoryStream m = new MemoryStream();
						p.StandardOutput.BaseStream.CopyTo(m);
						p.WaitForExit();
						return m.ToArray();
					}
				}
				catch (System.ComponentModel.Win32Exception)
				{
					return null;
				}
			}

			/// <summary>Parses a binary PPM (P6): size, bytes a sample and where the samples start; null when it is not one.</summary>
			internal static byte[] Ppm(byte[] d, out int w, out int h, out int bytes, out int start)
			{
				int[] v = new int[3];
				int p = 2;
				w = h = bytes = start = 0;
				if (d == null || d.Length < 8 || d[0] != 'P' || d[1] != '6') return null;
				for (int k = 0; k < 3; k++)
				{
					while (p < d.Length && char.IsWhiteSpace((char)d[p])) p++;
					while (p < d.Length && char.IsDigit((char)d[p])) v[k] = v[k] * 10 + d[p++] - '0';
				}
				w = v[0];
				h = v[1];
				bytes = v[2] > 255 ? 2 : 1;
				start = p + 1;
				return (long)start + (long)w * h * 3 * bytes <= d.Length ? d : null;
			}

			/// <summary>Linear 16-bit dcraw decode (quick interpolation for the preview type 2) into rows of rowSamples (0: packed).</summary>
			internal static int Raw(string file, int conversionType, int outColorSpace, int* info, int rowSamples, bool bgr, byte* dst)
			{
				int w, h, bytes, start;
				string args = "-c -4 -w -t 0 -o " + (outColorSpace == 1 ? 2 : outColorSpace == 2 ? 4 : 1) + (conversionType == 2 ? " -q 0 " : " ");
				byte[] d = Ppm(Dcraw(args + Quote(file)), out w, out h, out bytes, out start);
				if (d == null || bytes != 2) return -1;
				info[0] = w;
				info[1] = h;
				long row = 2L * (rowSamples > 0 ? rowSamples : w * 3);
				for (int y = 0; y < h; y++)
					for (int x = 0; x < w; x++)
						for (int c = 0; c < 3; c++)
						{
							long s = start + 2L * ((long)(y * w + x) * 3 + c), o = y * row + 2 * (x * 3 + (bgr ? 2 - c : c));
							dst[o] = d[s + 1];
							dst[o + 1] = d[s];
						}
				return 1;
			}

			internal static double Number(string text, string pattern)
			{
				Match m = Regex.Match(text, pattern);
				double v;
				return m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
			}

			#endregion

			#region Settings XMP

			/// <summary>Parameter names of a method's array (null: P&lt;n&gt;); 18 slots for tone mapping, 7 for blending.</summary>
			internal static string[] ParamNames(int method)
			{
				switch (method)
				{
					case (int)EToneMappingMethod.DetailsEnhancer:
						return new[] { "Luminosity", "Strength", "ColorSaturation", "WhitePoint", "BlackPoint", "LightSmoothing", "MicroContrast",
							"MicroSmoothing", "Gamma", "HighlightsSmoothing", "ShadowsSmoothing", "ShadowsClipping", "ColorTemperature",
							"SaturationHighlights", "SaturationShadows", "IsPano360", "ManualSmoothing", "Smoothing" };
					case (int)EToneMappingMethod.ToneCompressor:
						return new[] { "Brightness", "Compression", "Contrast", "WhitePoint", "BlackPoint", null, null, null, null, null, null, null,
							"ColorTemperature", "ColorSaturation", null, null, null, null };
					case (int)EBlendingType.FUSION_ADJUST:
						return new[] { "Accentuation", "BlendingPoint", "Shadows", "ColorSaturation", "WhiteClip", "BlackClip", "Midtone" };
					case (int)EBlendingType.FUSION_INTENSIVE:
						return new[] { "Strength", "ColorSaturation", "Radius", null, null, null, null };
					default:
						return new string[method >= (int)EBlendingType.Average ? 7 : 18];
				}
			}

			/// <summary>Defaults within the sliders' ranges: Details Enhancer strength 70, saturation 46, gamma slider 50 (1.0);
			/// white and black clip 0.01 and 0.002 %; fusion intensive radius 40; everything else 0.</summary>
			internal static float[] Defaults(int method)
			{
				float[] p = new float[18];
				if (method == (int)EToneMappingMethod.DetailsEnhancer)
				{
					p[1] = 70f;
					p[2] = 46f;
					p[5] = 2f;
					p[8] = 50f;
				}
				if (method == (int)EToneMappingMethod.DetailsEnhancer || method == (int)EToneMappingMethod.ToneCompressor)
				{
					p[3] = 0.01f;
					p[4] = 0.002f;
				}
				if (method == (int)EBlendingType.FUSION_INTENSIVE) p[2] = 40f;
				return p;
			}

			internal static string SettingsXmp(int method, float* prm, string lens)
			{
				return "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\">\n <rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">\n  "
					+ Description(method, prm, lens) + "\n </rdf:RDF>\n</x:xmpmeta>";
			}

			internal static string Description(int method, float* prm, string lens)
			{
				StringBuilder sb = new StringBuilder("<rdf:Description rdf:about=\"\" xmlns:qv=\"urn:quarevel:settings:1\"\n   qv:Method=\"" + method + "\"");
				string[] names = ParamNames(method);
				for (int i = 0; i < names.Length; i++)
					sb.AppendFormat(CultureInfo.InvariantCulture, "\n   qv:{0}=\"{1:R}\"", names[i] ?? "P" + i, prm[i]);
				if (lens != null) sb.Append("\n   qv:LensInfo=\"").Append(Regex.Replace(lens, "[^\\x20-\\x7e]|[<>&\"]", "")).Append('"');
				return sb.Append("/>").ToString();
			}

			/// <summary>The settings method of a packet or file (0 if none), its parameters into prm, and any lens info.</summary>
			internal static int ParseSettings(string text, float* prm, out string lens)
			{
				Match m = Regex.Match(text, "(?:qv:LensInfo|:Lens|:LensModel)(?:=\"([^\"]*)\"|>([^<]*)<)");
				lens = m.Success ? System.Net.WebUtility.HtmlDecode(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value) : null;
				m = Regex.Match(text, "qv:Method=\"(-?\\d+)\"");
				if (!m.Success) return 0;
				int method = int.Parse(m.Groups[1].Value);
				string[] names = ParamNames(method);
				float[] d = Defaults(method);
				for (int i = 0; prm != null && i < names.Length; i++)
				{
					Match v = Regex.Match(text, "qv:" + (names[i] ?? "P" + i) + "=\"([^\"]*)\"");
					if (!v.Success || !float.TryParse(v.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out prm[i])) prm[i] = d[i];
				}
				return method;
			}

			#endregion

			#region Small helpers

			/// <summary>The first max bytes of a file (empty when it cannot be read).</summary>
			internal static byte[] Head(string file, int max = 4 << 20)
			{
				try
				{
					using (FileStream f = File.OpenRead(file))
					{
						byte[] d = new byte[Math.Min(max, f.Length)];
						int n = 0;
						for (int k; n < d.Length && (k = f.Read(d, n, d.Length - n)) > 0; n += k) { }
						return d;
					}
				}
				catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
				{
					return new byte[0];
				}
			}

			/// <summary>Reads len bytes at offset of a file; returns the count, -1 when it cannot be read.</summary>
			internal static int ReadAt(string file, long offset, int len, byte* dst)
			{
				try
				{
					using (FileStream f = File.OpenRead(file))
					{
						byte[] b = new byte[len];
						f.Seek(offset, SeekOrigin.Begin);
						int n = 0;
						for (int k; n < len && (k = f.Read(b, n, len - n)) > 0; n += k) { }
						Marshal.Copy(b, 0, (IntPtr)dst, n);
						return n;
					}
				}
				catch (IOException)
				{
					return -1;
				}
			}

			internal static bool Has(byte[] d, int o, string s)
			{
				if (o < 0 || o + s.Length > d.Length) return false;
				for (int i = 0; i < s.Length; i++)
					if (d[o + i] != s[i]) return false;
				return true;
			}

			/// <summary>Text of a byte buffer up to its first 0 or n bytes (UTF-8).</summary>
			internal static string CString(byte* p, int n)
			{
				int len = 0;
				while (len < n && p[len] != 0) len++;
				return new string((sbyte*)p, 0, len, Encoding.UTF8);
			}

			/// <summary>At most max ASCII characters and a 0 into an int buffer, as the native strings of the exif slots are.</summary>
			internal static void PutAscii(string s, int* slots, int max)
			{
				byte* p = (byte*)slots;
				int i = 0;
				for (; i < s.Length && i < max; i++) p[i] = (byte)(s[i] < 128 ? s[i] : '?');
				p[i] = 0;
			}

			internal static byte[] Bytes(byte* p, int n)
			{
				byte[] b = new byte[n];
				Marshal.Copy((IntPtr)p, b, 0, n);
				return b;
			}

			internal static int Be32(byte* p)
			{
				return (p[0] << 24) | (p[1] << 16) | (p[2] << 8) | p[3];
			}

			internal static string Sig(byte* p)
			{
				return new string((sbyte*)p, 0, 4, Encoding.ASCII);
			}

			/// <summary>Offset of an ICC tag's data, -1 when the profile has no such tag.</summary>
			internal static int IccTag(byte* icc, int len, string sig)
			{
				if (icc == null || len < 132) return -1;
				for (int i = 0, n = Be32(icc + 128); i < n && 144 + 12 * i <= len; i++)
					if (Sig(icc + 132 + 12 * i) == sig)
					{
						int off = Be32(icc + 136 + 12 * i);
						return off >= 0 && off + 12 <= len ? off : -1;
					}
				return -1;
			}

			#endregion
		}

		#endregion
	}
}
