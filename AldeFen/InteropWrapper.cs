/*
 * Wraps native image routines behind managed static methods. Most methods pin their managed arrays
 * with fixed, or pass a PBuffer with a byte offset, then call the matching InteropPM entry point.
 * They turn a negative return code into an exception or, in a few methods, a null result. Output
 * arrays are sized here, often through AllocateImageBuffer, and scratch memory from MemoryManager
 * is freed after the native call. The only shared state is the methodsUsed slot table, which the
 * pointer overload of ReadRawFile claims and releases around one of four numbered native entry
 * points.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using GarroLio;
using GarroLio.Exceptions;
using Quarevel.Utils;
using AldeFen;
using Quarevel;
using System.Xml.Xsl;

namespace AldeFen
{
	/// <summary>
	/// Holds only static members. It is unsafe because its methods take the addresses of pinned
	/// arrays and accept raw byte pointers to pass to InteropPM.
	/// </summary>
	public unsafe class InteropWrapper
	{
		/// <summary>
		/// Fills a new 513-entry int histogram from pixels starting offset bytes into pBuffer.
		/// pixDim is passed by its pinned address. A negative code raises CantOpenHdrException
		/// tagged READ_PIXEL_DIM_AND_HISTO.
		/// </summary>
		public static int[] GetHdrHistogram(int w, int h, PBuffer pBuffer, long offset, float[] pixDim)
		{
			int[] histoHDR = new int[513];
			int retCode = 0;
			fixed (float* pPixDim = pixDim)
			{
				fixed (int* pHistoHDR = histoHDR)
				{
					// pBuffer.Address is cast to byte* before offset is added, so offset counts
					// bytes, not pixels or floats. For example, an offset of 4096 starts the
					// native read 4096 bytes into the buffer.
					retCode = InteropPM.GetHdrHistogram(w, h, (byte*)pBuffer.Address + offset, pPixDim, pHistoHDR);
				}
			}
			if (retCode < 0)
				throw new CantOpenHdrException(retCode, CantOpenHdrException.ExceptionLocation.READ_PIXEL_DIM_AND_HISTO);
			else
				return histoHDR;
		}
		
		/// <summary>
		/// Same histogram as the PBuffer overload, read from a managed array. The throw happens
		/// inside the fixed blocks, and leaving them by exception still unpins all three arrays.
		/// </summary>
		public static int[] GetHdrHistogram(int w, int h, byte[] bufImage, float[] pixDim)
		{
			int retCode = 0;
			int[] histoHDR = new int[513];
			fixed (byte* pRGBE = bufImage)
			{
				fixed (float* pPixDim = pixDim)
				{
					fixed (int* pHistoHDR = histoHDR)
					{
						retCode = InteropPM.GetHdrHistogram(w, h, pRGBE, pPixDim, pHistoHDR);
						if (retCode < 0)
							throw new CantOpenHdrException(retCode, CantOpenHdrException.ExceptionLocation.READ_PIXEL_DIM_AND_HISTO);
					}
				}
			}

			return histoHDR;
		}

		/// <summary>
		/// Passes pixDim, bps and a histogram such as GetHdrHistogram returns, and gets back 11
		/// floats written by the native call. It raises the same exception location as the
		/// histogram readers.
		/// </summary>
		public static unsafe float[] GetInfoHdrHisto(float[] pixDim, int bps, int[] histoHDR)
		{
			int retCode;
			float[] microHdrInfos = new float[11];

			fixed (int* pHistoHDR = histoHDR)
			{
				fixed (float* pPixDim = pixDim)
				{
					fixed (float* pMicroHdrInfos = microHdrInfos)
					{
						retCode = InteropPM.GetInfoHdrHisto(pPixDim, bps, pHistoHDR, pMicroHdrInfos);
						if (retCode < 0)
							throw new CantOpenHdrException(retCode, CantOpenHdrException.ExceptionLocation.READ_PIXEL_DIM_AND_HISTO);
					}
				}
			}

			return microHdrInfos;
		}

		/// <summary>
		/// Returns three floats written by GetHdrMinMax. This overload hands the PBuffer and offset
		/// to InteropPM directly, so no pinning happens here. Failure is tagged READ_PIXEL_DIM.
		/// </summary>
		public static unsafe float[] GetHdrPixelDimensions(int w, int h, PBuffer pBuffer, long offset)
		{
			float[] pixDim = new float[3];
			int retCode = InteropPM.GetHdrMinMax(w, h, pBuffer, offset, pixDim);
			if (retCode < 0)
				throw new CantOpenHdrException(retCode, CantOpenHdrException.ExceptionLocation.READ_PIXEL_DIM);
			else
				return pixDim;
		}

		/// <summary>
		/// Same three-float result from a managed RGBE array, which stays pinned for the length of
		/// the native call.
		/// </summary>
		public static float[] GetHdrPixelDimensions(int w, int h, byte[] bufImage)
		{
			int retCode = 0;
			float[] pixDim = new float[3];

			fixed (byte* pRGBE = bufImage)
			{
				fixed (float* pPixDim = pixDim)
				{
					retCode = InteropPM.GetHdrMinMax(w, h, pRGBE, pPixDim);
					if (retCode < 0)
						throw new CantOpenHdrException(retCode, CantOpenHdrException.ExceptionLocation.READ_PIXEL_DIM);
				}
			}

			return pixDim;
		}

		/// <summary>
		/// The native call reads fileName itself and writes pixels into bufImage, so the caller
		/// must pass an array already large enough for the image. The three dimension floats are
		/// returned.
		/// </summary>
		public static float[] GetExrPixelDimensionsAndBuffer(string fileName, byte[] bufImage)
		{
			float[] pixDim = new float[3];

			fixed (byte* pRGBE = bufImage)
			{
				fixed (float* pPixDim = pixDim)
				{
					int retCode = InteropPM.ReadExrFile(fileName, pPixDim, pRGBE);
					if (retCode < 0)
						throw new CantOpenHdrException(retCode, CantOpenHdrException.ExceptionLocation.READ_PIXEL_DIM);
				}
			}

			return pixDim;
		}

		/// <summary>
		/// The output holds 4 bytes per pixel: a 1000 by 800 image gives 3,200,000 bytes. pixDim is
		/// filled by the native call but not returned. Failure is tagged RAW_CONVERT.
		/// </summary>
		public static byte[] ReadTif32File(string fileName, int wImage, int hImage)
		{
			int retCode;
			float[] pixDim = new float[3];
			byte[] rgbBuf = new byte[wImage * hImage * 4];

			fixed (byte* pImage = rgbBuf)
			{
				fixed (float* pPixDim = pixDim)
				{
					retCode = InteropPM.FloatingPointTiff2Rgbe(fileName, wImage, hImage, pPixDim, pImage);
					if (retCode < 0)
						throw new CantOpenHdrException(retCode, CantOpenHdrException.ExceptionLocation.RAW_CONVERT);
				}
			}

			return rgbBuf;
		}

		/// <summary>
		/// The width and height are passed twice to Read_Preview_RGBE, so the requested output size
		/// equals the full image size.
		/// </summary>
		public static byte[] GetHdrImage(string fileName, int w, int h, int fileSize)
		{
			// A Radiance file is read whole into RGBE, four bytes per pixel.
			byte[] rgbeBuf = new byte[w * h * 4];

			fixed (byte* pImage = rgbeBuf)
			{
				InteropPM.Read_Preview_RGBE(w, h, w, h, fileName, pImage);
			}

			return rgbeBuf;
		}

		#region RawConvert
		/// <summary>
		/// Scans the slots under a lock, marks the first free one as used and returns its index.
		/// For example, slots [true, false, true, false] return 1. When all four are taken it
		/// throws UnauthorizedAccessException rather than waiting.
		/// </summary>
		private static int GetFreeMethodIndex()
		{
			lock (methodsUsed)
			{
				for (int i = 0; i < methodsUsed.Length; ++i)
					if (!methodsUsed[i])
					{
						methodsUsed[i] = true;
						return i;
					}
				throw new UnauthorizedAccessException("Couldn't find free method to call in QuarevelLib2.");
			}
		}

		/// <summary>
		/// Clears a slot claimed by GetFreeMethodIndex so a later caller can reuse that numbered
		/// entry point. It is called from the finally in ReadRawFile.
		/// </summary>
		private static void ReleaseMethodIndex(int index)
		{
			methodsUsed[index] = false;
		}

		/// <summary>
		/// One flag per numbered ReadRawFile entry point. Its length sets how many pointer-based
		/// raw reads can run at once.
		/// </summary>
		private static bool[] methodsUsed = new bool[4];

		/// <summary>
		/// Passes the processor count from RegistryAccess and isBgr as 1 or 0. A code of -4 becomes
		/// OutOfMemoryException and any other negative code becomes CantOpenHdrException. The
		/// finally traces retCode on every exit path.
		/// </summary>
		public static int RawConvert(string fileName, int conversionType, int outColorSpace, int whiteBalance, int[] infos, int rowOut, bool isBgr, byte* pImage)
		{
			// Starting at int.MinValue lets the trace in the finally show that the native call
			// never returned a value.
			int retCode = int.MinValue;

			fixed (int* pInfos = infos)
			{
				try
				{
					retCode = InteropPM.raw_convert(RegistryAccess.NumberOfProcessorsToUse, fileName, conversionType, outColorSpace, whiteBalance, pInfos, rowOut, isBgr ? 1 : 0, pImage);
					if (retCode == -4) throw new OutOfMemoryException();
					if (retCode < 0)
						throw new CantOpenHdrException(retCode, CantOpenHdrException.ExceptionLocation.RAW_CONVERT);
				}
				finally
				{
					MiscUtils.TraceMsg("Out of RawConvert retCode={0}", retCode);
				}
			}

			return retCode;
		}

		/// <summary>
		/// Same codes and tracing as the pointer overload. Here the infos array and the PBuffer
		/// with its byte offset go to an InteropPM overload unchanged, with no pinning here.
		/// </summary>
		public static int RawConvert(string fileName, int conversionType, int outColorSpace, int whiteBalance, int[] infos, int rowOut, bool isBgr, PBuffer pImage, long offset)
		{
			int retCode = int.MinValue;

			try
			{
				retCode = InteropPM.raw_convert(RegistryAccess.NumberOfProcessorsToUse, fileName, conversionType, outColorSpace, whiteBalance, infos, rowOut, isBgr ? 1 : 0, pImage, offset);
				if (retCode == -4) throw new OutOfMemoryException();
				if (retCode < 0)
					throw new CantOpenHdrException(retCode, CantOpenHdrException.ExceptionLocation.RAW_CONVERT);
			}
			finally
			{
				MiscUtils.TraceMsg("Out of RawConvert retCode={0}", retCode);
			}

			return retCode;
		}

		/// <summary>
		/// Writes the converted image through the caller's raw pointer, so the caller owns and
		/// sizes that memory.
		/// </summary>
		public static void ReadRawFile(string fileName, int conversionType, int outColorSpace, int whiteBalance, int[] infos, byte* pImage)
		{
			fixed (int* info = infos)
			{
				// The slot is claimed before the try, so the finally only releases a slot that was
				// actually claimed. If no slot is free the exception leaves before the try, and
				// nothing is released.
				int i = GetFreeMethodIndex();
				try
				{
					int retCode = 0;
					// Each slot index maps to its own numbered entry point, so two concurrent
					// calls never use the same one.
					switch (i)
					{
						case 0:
							retCode = InteropPM.ReadRawFile0(fileName, conversionType, outColorSpace, whiteBalance, info, pImage);
							break;
						case 1:
							retCode = InteropPM.ReadRawFile1(fileName, conversionType, outColorSpace, whiteBalance, info, pImage);
							break;
						case 2:
							retCode = InteropPM.ReadRawFile2(fileName, conversionType, outColorSpace, whiteBalance, info, pImage);
							break;
						case 3:
							retCode = InteropPM.ReadRawFile3(fileName, conversionType, outColorSpace, whiteBalance, info, pImage);
							break;
					}
					// -4 is mapped to OutOfMemoryException before the general negative check, so
					// callers can tell memory exhaustion apart from other read failures.
					if (retCode == -4) throw new OutOfMemoryException();
					if (retCode < 0)
						throw new CantOpenHdrException(retCode, CantOpenHdrException.ExceptionLocation.RAW_CONVERT);
				}
				finally
				{
					ReleaseMethodIndex(i);
				}
			}
		}

		/// <summary>
		/// The buffer is the QuarevelLib row stride for infos[0] at 3 samples, times infos[1],
		/// times 2. If the stride comes out as 6000 and infos[1] is 4000, that is 48,000,000 bytes.
		/// This overload calls the unnumbered native ReadRawFile and does not touch the slot table.
		/// </summary>
		public static byte[] ReadRawFile(string fileName, int conversionType, int outColorSpace, int whiteBalance, int[] infos)
		{
			int rowStride = QuarevelLib.CalcRowStride(infos[0], 3);
			byte[] rgbBuf = new byte[rowStride * infos[1] * 2];

			fixed (int* info = infos)
			{
				fixed (byte* pImage = rgbBuf)
				{
					int retCode = InteropPM.ReadRawFile(fileName, conversionType, outColorSpace, whiteBalance, info, pImage);
					if (retCode == -4) throw new OutOfMemoryException();
					if (retCode < 0)
						throw new CantOpenHdrException(retCode, CantOpenHdrException.ExceptionLocation.RAW_CONVERT);
				}
			}

			return rgbBuf;
		}

		/// <summary>
		/// Fixes conversionType at 0 and outColorSpace at 1.
		/// </summary>
		public static byte[] ReadRawFile(string fileName, int whiteBalance, int[] infos)
		{
			return ReadRawFile(fileName, 0, 1, whiteBalance, infos);
		}
		#endregion

		/// <summary>
		/// Allocates a PBuffer exactly the length of the file and fills it with load_buffer. Any
		/// short read raises QuarevelException. The elapsed time is traced as a performance
		/// message.
		/// </summary>
		public static PBuffer ReadTemporaryBytes(string fileName)
		{
			DateTime perfNow = DateTime.Now;
			FileInfo file = new FileInfo(fileName);
			Int64 length = file.Length;

			PBuffer pImage = MemoryManager.AllocMem(length);

			Int64 nBytesRead = InteropPM.load_buffer(fileName, pImage, length);
			if (nBytesRead != length)
				throw new QuarevelException("Can't load temporary buffer");

			TimeSpan perfSpan = DateTime.Now - perfNow;
			MiscUtils.TracePerf("Time to read {0} bytes from disk: {1}", length, perfSpan);
			return pImage;
		}

		/// <summary>
		/// Path.GetTempFileName creates a new empty file and returns its path. save_buffer then
		/// writes len bytes into it. The path is returned so the caller can read the file back with
		/// ReadTemporaryBytes and later delete it.
		/// </summary>
		public static string WriteTemporaryBytes(PBuffer buf, Int64 len)
		{
			DateTime perfNow = DateTime.Now;

			string tempStackFileName = null;
			tempStackFileName = System.IO.Path.GetTempFileName();
			InteropPM.save_buffer(tempStackFileName, buf, len);

			TimeSpan perfSpan = DateTime.Now - perfNow;
			MiscUtils.TracePerf("Time to write {0} bytes to disk: {1}", len, perfSpan);

			return tempStackFileName;
		}

		/// <summary>
		/// The native call works on exifArray in place for nbImages images. No return code comes
		/// back.
		/// </summary>
		public static unsafe void GetEV(int nbImages, float[] exifArray)
		{
			fixed (float* exifBuffer = exifArray)
			{
				InteropPM.GetEV(nbImages, exifBuffer);
			}
		}

		/// <summary>
		/// isThumbnail is passed as 1 or 0. Both arrays stay pinned while the native call reads or
		/// writes them.
		/// </summary>
		public static unsafe void GuessEV(bool isThumbnail, int nbImages, float evSpacing, int[] averageBuffer, float[] exifArray)
		{
			fixed (int* average = averageBuffer)
			{
				fixed (float* exifBuffer = exifArray)
				{
					InteropPM.GuessEV(isThumbnail ? 1 : 0, nbImages, evSpacing, average, exifBuffer);
				}
			}
		}

		/// <summary>
		/// Pins both managed arrays and returns the native code unchanged, with no exception on
		/// failure.
		/// </summary>
		public static unsafe int LoadImagesBufferFlat(int imageIndex, int imagesSize, byte[] sourceImage, byte[] imagesBuffer)
		{
			fixed (byte* pSourceImage = sourceImage)
			{
				fixed (byte* pImagesBuffer = imagesBuffer)
				{
					return InteropPM.LoadImagesBufferFlat(imageIndex, imagesSize, pSourceImage, pImagesBuffer);
				}
			}
		}

		/// <summary>
		/// The PBuffer overload passes the managed source array and the buffer straight to
		/// InteropPM. It also returns the code unchanged.
		/// </summary>
		public static int LoadImagesBufferFlat(int imageIndex, int imagesSize, byte[] sourceImage, PBuffer imagesBuffer)
		{
			return InteropPM.LoadImagesBufferFlat(imageIndex, imagesSize, sourceImage, imagesBuffer);
		}

		/// <summary>
		/// Like LoadImagesBufferFlat, but it also passes the geometry (width, height, rowStride,
		/// spp, bps) to the native side. The code is returned unchecked.
		/// </summary>
		public static unsafe int LoadImagesBuffer(int imageIndex, int width, int height, int rowStride, int spp, int bps, byte[] sourceImage, byte[] imagesBuffer)
		{
			fixed (byte* pSourceImage = sourceImage)
			{
				fixed (byte* pImagesBuffer = imagesBuffer)
				{
					return InteropPM.LoadImagesBuffer(imageIndex, width, height, rowStride, spp, bps, pSourceImage, pImagesBuffer);
				}
			}
		}

		/// <summary>
		/// PBuffer counterpart of the pinned overload above. Interpreting the return code is left
		/// to the caller.
		/// </summary>
		public static int LoadImagesBuffer(int imageIndex, int width, int height, int rowStride, int spp, int bps, byte[] sourceImage, PBuffer imagesBuffer)
		{
			return InteropPM.LoadImagesBuffer(imageIndex, width, height, rowStride, spp, bps, sourceImage, imagesBuffer);
		}

		/// <summary>
		/// deltaT and the images buffer are inputs for the native call, and curve is passed for it
		/// to fill. All three stay pinned for the call.
		/// </summary>
		public static unsafe int CalculateCurve(int nbImages, int width, int height, int bps, int spp, float[] deltaT, byte[] imagesBuffer, float[] curve)
		{
			fixed (float* pDeltaT = deltaT)
			{
				fixed (float* pCurve = curve)
				{
					fixed (byte* pImagesBuffer = imagesBuffer)
					{
						return InteropPM.CalculateCurve(nbImages, width, height, bps, spp, pDeltaT, pImagesBuffer, pCurve);
					}
				}
			}
		}

		/// <summary>
		/// Passes the managed arrays and PBuffer to the InteropPM overload without pinning here.
		/// </summary>
		public static int CalculateCurve(int nbImages, int width, int height, int bps, int spp, float[] deltaT, PBuffer imagesBuffer, float[] curve)
		{
			return InteropPM.CalculateCurve(nbImages, width, height, bps, spp, deltaT, imagesBuffer, curve);
		}

		/// <summary>
		/// Reads lenProfile bytes of the profile and writes into fgamma, which the caller sizes.
		/// </summary>
		public static unsafe int TrcFromProfile(byte[] profileBuffer, int lenProfile, float[] fgamma)
		{
			fixed (float* pfgamma = fgamma)
			{
				fixed (byte* pProfileBuffer = profileBuffer)
				{
					return InteropPM.trc_from_profile(pProfileBuffer, lenProfile, pfgamma);
				}
			}
		}

		/// <summary>
		/// PM_SRGB8 selects the sRGB file and PM_ADOBE_RGB the Adobe RGB file. Any other value
		/// falls through to the ProPhoto file.
		/// </summary>
		public static unsafe int ExtractColorProfile(EColorProfile outColorSpace, byte[] profileBuf)
		{
			string iccProfileFileName = (outColorSpace == EColorProfile.PM_SRGB8 ? "sRGB Profile.icc" :
					(outColorSpace == EColorProfile.PM_ADOBE_RGB) ? "AdobeRGB1998.icc" : "ProPhoto.icm");

			// The folder and file name are joined with no separator, so IccProfilesPath must
			// already end with one.
			string iccProfileFullPath = String.Format("{0}{1}", RegistryAccess.IccProfilesPath, iccProfileFileName);

			fixed (byte* bProfile = profileBuf)
			{
				return InteropPM.ExtractColorProfile(iccProfileFullPath, bProfile);
			}
		}

		/// <summary>
		/// Casts the int to EColorProfile without range checks. Unknown values end up on the
		/// ProPhoto branch.
		/// </summary>
		public static int ExtractColorProfile(int iOutColorSpace, byte[] profileBuf)
		{
			return ExtractColorProfile((EColorProfile)iOutColorSpace, profileBuf);
		}

		/// <summary>
		/// translations[0] is seeded with noCrop before the call, and the native side works in the
		/// same two ints. A negative code returns null instead of throwing, so callers must check
		/// for null.
		/// </summary>
		public static int[] AlignImagesTranslation(int noCrop, int nbImages, int width, int height, int spp, int bps, PBuffer imagesBuffer)
		{
			int[] translations = new int[2];
			translations[0] = noCrop;
			int retCode = InteropPM.tr_align(nbImages, width, height, spp, bps, translations, imagesBuffer);
			MiscUtils.TraceMsg("tr_align returned: {0}", retCode);
			if (retCode < 0) return null;
			else return translations;
		}

		/// <summary>
		/// Same seeding and null-on-failure as AlignImagesTranslation. The callback is handed to
		/// rt_align for progress reports, with nbProc and the shift limits alongside.
		/// </summary>
		public static int[] AlignImagesRotation(int nbProc, int noCrop, int shiftMaxX, int shiftMaxY, int nbImages, int width, int height, int spp, int bps, PBuffer imagesBuffer, QuarevelCallbacks.ProgressCallback callback)
		{
			int[] translations = new int[2];
			translations[0] = noCrop;
			int retCode = InteropPM.rt_align(nbProc, shiftMaxX, shiftMaxY, nbImages, width, height, spp, bps, translations, imagesBuffer, callback);
			MiscUtils.TraceMsg("rt_align returned: {0}", retCode);
			if (retCode < 0) return null;
			else return translations;
		}

		/// <summary>
		/// Returns one int per image in the stack, as written by ImageMedian. The native code is
		/// not returned.
		/// </summary>
		public static unsafe int[] GetImageMedian(int nbImages, int width, int height, int rowStride, int spp, int bps, byte[] imageBuf)
		{
			int[] median = new int[nbImages];
			fixed (int* pMedian = median)
			{
				fixed (byte* pImageBuf = imageBuf)
				{
					InteropPM.ImageMedian(nbImages, width, height, rowStride, spp, bps, pImageBuf, pMedian);
				}
			}
			return median;
		}

		/// <summary>
		/// The output is outHeight times outRowStride bytes: 600 rows at a stride of 2400 give
		/// 1,440,000. Both arrays are pinned in one fixed statement.
		/// </summary>
		public static unsafe byte[] GetZoomedImage(float factor, int inWidth, int inHeight, int inRowStride, int outWidth, int outHeight, int outRowStride, int spp, int bps, byte[] inImage)
		{
			byte[] outImage = new byte[outHeight * outRowStride];
			fixed (byte* pIn = inImage, pOut = outImage)
			{
				InteropPM.ZoomImage(factor, inWidth, inHeight, inRowStride, outWidth, outHeight, outRowStride, spp, bps, pIn, pOut);
			}
			return outImage;
		}

		/// <summary>
		/// The length comes from QuarevelLib.GetImageBufferSize. nBytes is bytes per sample, which
		/// is why callers pass bps / 8 or BytesPerSample. The trace lines record the inputs and the
		/// resulting length.
		/// </summary>
		public static byte[] AllocateImageBuffer(bool isBatch, int w, int h, int rowStride, int spp, int nBytes)
		{
			MiscUtils.TraceMsg("In alloc buff: ib={0}, w={1}, h={2}, rs={3}, spp={4}, nb={5}", isBatch, w, h, rowStride, spp, nBytes);
			int bufLen = QuarevelLib.GetImageBufferSize(isBatch, w, h, rowStride, spp, nBytes);
			MiscUtils.TraceMsg("BufLen is: {0}", bufLen);
			byte[] imageBuffer = new byte[bufLen];
			MiscUtils.TraceMsg("Allocated image buffer of {0} length", imageBuffer.Length);

			return imageBuffer;
		}

		/// <summary>
		/// Batch mode reads without a stride, while other modes read as a DIB using rowStride. The
		/// image is written at offset bytes into pImage.
		/// </summary>
		public static void ReadJpegFile(bool isBatch, string fileName, int w, int h, int rowStride, int spp, PBuffer pImage, long offset)
		{
			if (isBatch)
			{
				InteropPM.ReadJpegFile(fileName, pImage, offset);
			}
			else
			{
				InteropPM.ReadJpegFileAsDib(fileName, rowStride, pImage, offset);
			}
		}

		/// <summary>
		/// Allocates with 1 byte per sample, then fills the pinned buffer through the same batch or
		/// DIB choice as the PBuffer overload.
		/// </summary>
		public static unsafe byte[] ReadJpegFile(bool isBatch, string fileName, int w, int h, int rowStride, int spp)
		{
			// allocate buffer
			byte[] imageBuffer = InteropWrapper.AllocateImageBuffer(isBatch, w, h, rowStride, spp, 1);

			fixed (byte* pImage = imageBuffer)
			{
				if (isBatch)
				{
					InteropPM.ReadJpegFile(fileName, pImage);
				}
				else
				{
					InteropPM.ReadJpegFileAsDib(fileName, rowStride, pImage);
				}
			}

			return imageBuffer;
		}

		/// <summary>
		/// nBytes * 8 turns bytes per sample into bits, so 2 becomes 16. Batch mode reads RGB
		/// without a stride, and other modes read BGR as a DIB with rowStride.
		/// </summary>
		public static void ReadTiffFile(bool isBatch, string fileName, int w, int h, int rowStride, int spp, int nBytes, PBuffer pImage, long offset)
		{
			int retCode;
			if (isBatch)
			{
				MiscUtils.TraceMsg("Reading tiff file RGB: fn={0}, w={1}, h={2}, spp={3}, nb={4}", fileName, w, h, spp, nBytes * 8);
				retCode = InteropPM.ReadTiffFile(fileName, 0, w, h, spp, nBytes * 8, pImage, offset);
			}
			else
			{
				MiscUtils.TraceMsg("Reading tiff file BGR: fn={0}, w={1}, h={2}, spp={3}, nb={4}", fileName, w, h, spp, nBytes * 8);
				retCode = InteropPM.ReadTiffFileAsDib(fileName, 0, w, h, rowStride, spp, nBytes * 8, pImage, offset);
			}
		}

		/// <summary>
		/// Same RGB or BGR choice as the PBuffer overload, but it allocates the buffer with
		/// AllocateImageBuffer and returns it.
		/// </summary>
		public static unsafe byte[] ReadTiffFile(bool isBatch, string fileName, int w, int h, int rowStride, int spp, int nBytes)
		{
			MiscUtils.TraceMsg("In read tiff file: ib={0}, w={1}, h={2}, rs={3}, nb={4}", isBatch, w, h, rowStride, spp, nBytes);
			byte[] imageBuffer = InteropWrapper.AllocateImageBuffer(isBatch, w, h, rowStride, spp, nBytes);
			int retCode;

			MiscUtils.TraceMsg("read tiff before pinning");
			fixed (byte* pImage = imageBuffer)
			{
				MiscUtils.TraceMsg("read tiff after pinning");
				if (isBatch)
				{
					MiscUtils.TraceMsg("Reading tiff file RGB: fn={0}, w={1}, h={2}, spp={3}, nb={4}", fileName, w, h, spp, nBytes * 8);
					retCode = InteropPM.ReadTiffFile(fileName, 0, w, h, spp, nBytes * 8, pImage);
				}
				else
				{
					MiscUtils.TraceMsg("Reading tiff file BGR: fn={0}, w={1}, h={2}, spp={3}, nb={4}", fileName, w, h, spp, nBytes * 8);
					retCode = InteropPM.ReadTiffFileAsDib(fileName, 0, w, h, rowStride, spp, nBytes * 8, pImage);
				}

			}
			MiscUtils.TraceMsg("read tiff after read");
			return imageBuffer;
		}

		/// <summary>
		/// In batch mode the row stride is Width times SamplesPerPixel (3000 by 3 gives 9000);
		/// otherwise the caller's rowStride is used. isBgr maps to 0 and RGB maps to 1.
		/// </summary>
		public static void ReadPsdFile(bool isBatch, bool isBgr, string fileName, ImageInfo psdInfo, int rowStride, PBuffer pImage, long offset)
		{
			int retCode = InteropPM.ReadPsdFile(isBgr ? 0 : 1, fileName, psdInfo.InfoBuffer, isBatch ? psdInfo.Width * psdInfo.SamplesPerPixel : rowStride, pImage, offset);
		}

		/// <summary>
		/// Buffers under 32 bits per sample come from AllocateImageBuffer. At 32 bits the buffer is
		/// Width times Height times 4 bytes, whatever the sample count. InfoBuffer is pinned
		/// alongside the image.
		/// </summary>
		public static unsafe byte[] ReadPsdFile(bool isBatch, bool isBgr, string fileName, ImageInfo psdInfo, int rowStride)
		{
			byte[] imageBuffer = psdInfo.BitsPerSample < 32 ?
				InteropWrapper.AllocateImageBuffer(isBatch, psdInfo.Width, psdInfo.Height, rowStride, psdInfo.SamplesPerPixel, psdInfo.BitsPerSample / 8) :
				new byte[psdInfo.Width * psdInfo.Height * 4];

			fixed (byte* pImage = imageBuffer)
			{
				fixed (int* pInfo = psdInfo.InfoBuffer)
				{
					int retCode = InteropPM.ReadPsdFile(isBgr ? 0 : 1, fileName, pInfo, isBatch ? psdInfo.Width * psdInfo.SamplesPerPixel : rowStride, pImage);
				}
			}

			return imageBuffer;
		}

		/// <summary>
		/// Converts the managed array in place through the native call and returns its code
		/// unchanged.
		/// </summary>
		public static int BgrToRgb(int w, int h, int rowStride, int spp, int bps, byte[] pImage)
		{
			return InteropPM.BgrToRgb(w, h, rowStride, spp, bps, pImage);
		}

		/// <summary>
		/// Passes every managed array to an InteropPM overload unchanged. Pinning and marshalling
		/// are left to that overload.
		/// </summary>
		public static int WriteJpeg(string fileName, int quality, int[] infos, int rowStride,
										byte[] profileBuf, int[] exifBuffer, int[] gpsBuffer, int iptcLen, byte[] iptcBuf,
										int method, float[] tmParam, byte[] imageBuffer)
		{
			return InteropPM.WriteJpeg(fileName, quality, infos, rowStride,
										profileBuf, exifBuffer, gpsBuffer, iptcLen, iptcBuf,
										method, tmParam, imageBuffer);
		}

		/// <summary>
		/// Traces each metadata array, then pins them all in nested fixed blocks for one Buf2Tif
		/// call. A null array pins to a null pointer, and a null xmpData also sends a length of 0.
		/// Returns -1 only if no native call was made.
		/// </summary>
		public static unsafe int Buf2Tif(byte[] imageBuffer, int[] dimInfos, int rowStride,
										byte[] profileBuf, int[] exifBuf, int[] gpsBuf, int iptcLen, byte[] iptcBuf,
										int tmMethod, float[] tmParam, byte[] xmpData, string fileName)
		{
			int retCode = -1;
			MiscUtils.TraceMsg("In But2Tif");

			MiscUtils.TraceMsg("dim={0}", MiscUtils.DumpArray(dimInfos));
			MiscUtils.TraceMsg("profile={0}", MiscUtils.DumpArray(profileBuf));
			MiscUtils.TraceMsg("exif={0}", MiscUtils.DumpArray(exifBuf));
			MiscUtils.TraceMsg("gps={0}", MiscUtils.DumpArray(gpsBuf));
			MiscUtils.TraceMsg("iptc={0}", MiscUtils.DumpArray(iptcBuf));
			MiscUtils.TraceMsg("tmparam={0}", MiscUtils.DumpArray(tmParam));


			MiscUtils.TraceMsg("blen={0}, stride={1}, ilen={2}, method={3}, filename={4}", imageBuffer.Length, rowStride, iptcLen, tmMethod, fileName);

			fixed (int* pDimInfos = dimInfos, pExif = exifBuf, pGps = gpsBuf)
			{
				fixed (float* pTmParam = tmParam)
				{
					MiscUtils.TraceMsg("ints pinned");
					fixed (byte* pXmp = xmpData)
					{
						fixed (byte* pImage = imageBuffer, pProfile = profileBuf, pIptc = iptcBuf)
						{
							MiscUtils.TraceMsg("bytes pinned: fileName={0}", fileName);
							retCode = InteropPM.Buf2Tif(pImage, pDimInfos, rowStride,
									pProfile, pExif, pGps, iptcLen, pIptc,
									tmMethod, pTmParam, xmpData != null ? xmpData.Length : 0, pXmp, fileName);
							MiscUtils.TraceMsg("ret={0}", retCode);
						}
					}
				}
			}
			MiscUtils.TraceMsg("OutBut2Tif");

			return retCode;
		}

		/// <summary>
		/// Pins the image and returns the native code unchanged.
		/// </summary>
		public static unsafe int WriteBmp(string fileName, int w, int h, int rowStride, int spp, int bps, byte[] imageBuffer)
		{
			fixed (byte* pImage = imageBuffer)
			{
				return InteropPM.WriteBmp(fileName, w, h, rowStride, spp, bps, pImage);
			}
		}

		/// <summary>
		/// Writes the name read from the first profileLen bytes of the profile into profileName32.
		/// </summary>
		public static unsafe int GetProfileName(int profileLen, byte[] profileBuf, byte[] profileName32)
		{
			fixed (byte* pProf = profileBuf, pName = profileName32)
			{
				return InteropPM.GetProfileName(profileLen, pProf, pName);
			}
		}

		/// <summary>
		/// Pins the EXIF, RGBW coordinate, profile name and image arrays for a single WriteRgbe
		/// call. The code comes back unchecked.
		/// </summary>
		public static unsafe int WriteRgbe(string fileName, int w, int h, int[] exifBuffer, float[] rgbwCoords, byte[] profileName32, byte[] imageBuffer)
		{
			fixed (int* pExifBuffer = exifBuffer)
			{
				fixed (float* pRgbwCoords = rgbwCoords)
				{
					fixed (byte* pProfileName32 = profileName32)
					{
						fixed (byte* pImage = imageBuffer)
						{
							return InteropPM.WriteRgbe(fileName, w, h, pExifBuffer, pRgbwCoords, pProfileName32, pImage);
						}
					}
				}
			}
		}

		/// <summary>
		/// Pins the image for the native writer. compressionType is forwarded as given.
		/// </summary>
		public static unsafe int WriteExr(string fileName, int w, int h, int compressionType, byte[] imageBuffer)
		{
			fixed (byte* pImage = imageBuffer)
			{
				return InteropPM.WriteExr(fileName, w, h, compressionType, pImage);
			}
		}

		/// <summary>
		/// Pins the image and returns the native code unchanged.
		/// </summary>
		public static unsafe int WriteFloatingPointTiff(string fileName, int w, int h, byte[] imageBuffer)
		{
			fixed (byte* pImage = imageBuffer)
			{
				return InteropPM.WriteFloatingPointTiff(fileName, w, h, pImage);
			}
		}

		/// <summary>
		/// The merged output is allocated in non-batch layout with bps / 8 bytes per sample. A
		/// negative code raises ProcessException.
		/// </summary>
		public static unsafe byte[] Average(int nbImages, int w, int h, int outRowStride, int rgb2bgr, int spp, int bps, byte[] imagesBuffer)
		{
			byte[] mergedImage = InteropWrapper.AllocateImageBuffer(false, w, h, outRowStride, spp, bps / 8);
			fixed (byte* pIn = imagesBuffer, pOut = mergedImage)
			{
				int retCode = InteropPM.Average(nbImages, w, h, outRowStride, rgb2bgr, spp, bps, pIn, pOut);
				if (retCode < 0)
				{
					throw new ProcessException(retCode);
				}
			}
			return mergedImage;
		}

		/// <summary>
		/// Input and output depths are separate, and only bpsOut sizes the result. For example,
		/// bpsIn 16 with bpsOut 8 gives 1 byte per output sample.
		/// </summary>
		public static byte[] Average(int nbImages, int w, int h, int outRowStride, int rgb2bgr, int spp, int bpsIn, int bpsOut, PBuffer imagesBuffer)
		{
			byte[] mergedImage = InteropWrapper.AllocateImageBuffer(false, w, h, outRowStride, spp, bpsOut / 8);
			int retCode = InteropPM.Average(nbImages, w, h, outRowStride, rgb2bgr, spp, bpsIn, bpsOut, imagesBuffer, mergedImage);
			if (retCode < 0)
			{
				throw new ProcessException(retCode);
			}
			return mergedImage;
		}

		public static byte[] HSAuto(int nbImages, int w, int h, int outRowStride, int rgb2bgr, int spp, int bpsIn, int bpsOut, PBuffer imagesBuffer)
		{
			byte[] mergedImage = InteropWrapper.AllocateImageBuffer(false, w, h, outRowStride, spp, bpsOut / 8);
			// The intermediate buffer is w times h times 2 bytes. The finally frees it whether or
			// not the native call fails.
			PBuffer intermediateBuffer = MemoryManager.AllocMem(w * h * 2);

			try
			{
				int retCode = InteropPM.HSAuto(nbImages, w, h, outRowStride, rgb2bgr, bpsIn, bpsOut, spp, intermediateBuffer, imagesBuffer, mergedImage);
				if (retCode < 0) throw new ProcessException(retCode);
			}
			finally
			{
				MemoryManager.FreeMem(intermediateBuffer);
			}

			return mergedImage;
		}

		/// <summary>
		/// Merges the images at indexImage1 and indexImage2 of the stack into an output sized by
		/// bpsOut and rowOut.
		/// </summary>
		public static byte[] HS2images(int nbImages, int indexImage1, int indexImage2, int w, int h, int rowOut, int rgb2bgr, int bpsIn, int bpsOut, int spp, PBuffer imagesBuffer)
		{
			byte[] mergedImage = InteropWrapper.AllocateImageBuffer(false, w, h, rowOut, spp, bpsOut / 8);

			int retCode = InteropPM.HS2images(nbImages, indexImage1, indexImage2, w, h, rowOut, rgb2bgr, bpsIn, bpsOut, spp, imagesBuffer, mergedImage);
			if (retCode < 0)
			{
				throw new ProcessException(retCode);
			}
			return mergedImage;
		}

		/// <summary>
		/// The output is sized from GetPyramLen times spp times 2, not from the image stride.
		/// </summary>
		public static byte[] HSAdjust(
				float[] adjustParam, int nbImages, int w, int h, int outRowStride, int rgb2bgr, int spp, int bpsIn, int bpsOut, int is360,
				PBuffer imagesBuffer,
				int[] indexFixedExpo, byte[] ghostMask, bool useScratchDisk)
		{
			int pyramLen = GetPyramLen(w, h);
			byte[] mergedImage = new byte[pyramLen * spp * 2];

			InteropPMStructs.optim_param_struct	OptimParams = new InteropPMStructs.optim_param_struct();

			// Caps the configured processor count at the machine's processor count.
			OptimParams.nbProc  = RegistryAccess.NumberOfProcessorsToUse;
			if( OptimParams.nbProc > RegistryAccess.NumberOfProcessors )
				OptimParams.nbProc = RegistryAccess.NumberOfProcessors;

			OptimParams.readFromDisk = useScratchDisk ? 1 : 0;

			
			// With the scratch disk enabled, only the first three names get temporary files. The
			// last three stay null, as do all six without the scratch disk.
			string[] fileNames = new string[6];
			if (useScratchDisk)
			{
				for (int i = 0; i < 3; ++i)
					fileNames[i] = Path.GetTempFileName();
			}
			OptimParams.sourceFile = fileNames[0];
			OptimParams.tempFile1 = fileNames[1];
			OptimParams.tempFile2 = fileNames[2];
			OptimParams.tempFile3 = fileNames[3];
			OptimParams.tempFile4 = fileNames[4];
			OptimParams.tempFile5 = fileNames[5];

			int retCode = InteropPM.pm_fusion(
				OptimParams,
				null,

				adjustParam,
				nbImages, w, h, outRowStride, rgb2bgr, spp, bpsIn, bpsOut,
				16, 16, pyramLen, is360, 0f, null, imagesBuffer, indexFixedExpo, ghostMask, null, mergedImage);

			// The temporary files are deleted before the return code is checked, so they are also
			// removed when the call reports failure.
			if (useScratchDisk)
			{
				for (int i = 0; i < 3; ++i)
					FileUtils.DeleteFile(fileNames[i]);
			}

			if (retCode < 0) throw new ProcessException(retCode);

			return mergedImage;
		}

		/// <summary>
		/// Returns the buffer allocated from bpsOut after the native call, without checking its
		/// code.
		/// </summary>
		public static byte[] HSIntensive(int pas, int rMax, float sldCompression, float sldSat, int nbImages, int w, int h, int outRowStride, int rgb2bgr, int spp, int bpsIn, int bpsOut, PBuffer imagesBuffer)
		{
			byte[] mergedImage = InteropWrapper.AllocateImageBuffer(false, w, h, outRowStride, spp, bpsOut / 8);
			InteropPM.HSIntensive(pas, rMax, sldCompression, sldSat, nbImages, w, h, outRowStride, rgb2bgr, spp, bpsIn, bpsOut, imagesBuffer, mergedImage);
			return mergedImage;
		}

		/// <summary>
		/// Takes the image stack as a raw IntPtr and pins only the managed output.
		/// </summary>
		public static unsafe byte[] HSIntensive(int pas, int rMax, float sldCompression, float sldSat, int nbImages, int w, int h, int outRowStride, int rgb2bgr, int spp, int bpsIn, int bpsOut, IntPtr imagesBuffer)
		{
			byte[] mergedImage = InteropWrapper.AllocateImageBuffer(false, w, h, outRowStride, spp, bpsOut / 8);
			fixed (byte* pOut = mergedImage)
			{
				int retCode = InteropPM.HSIntensive(pas, rMax, sldCompression, sldSat, nbImages, w, h, outRowStride, rgb2bgr, spp, bpsIn, bpsOut, imagesBuffer, pOut);
				int i = retCode;
			}
			return mergedImage;
		}

		/// <summary>
		/// Fills 18 floats from the XMP file for the tone mapping method. A negative code raises
		/// XmpSettingsException carrying the file name and method.
		/// </summary>
		unsafe public static float[] GetXmpParams(string xmpFileName, EToneMappingMethod method)
		{
			float[] xmpParams = new float[18];
			fixed (float* pXmpDataBuffer = xmpParams)
			{
				int retCode = InteropPM.ParseXmp(xmpFileName, (int)method, pXmpDataBuffer);
				if (retCode < 0)
				{
					throw new XmpSettingsException(retCode, xmpFileName, (int)method);
				}
			}
			return xmpParams;
		}

		/// <summary>
		/// Only the HS and HS adjust blending types are parsed. Any other type returns 18 zeros
		/// without reading the file.
		/// </summary>
		unsafe public static float[] GetXmpParams(string xmpFileName, EBlendingType method)
		{
			float[] xmpParams = new float[18];
			if ((method != EBlendingType.PM_BLENDING_HS) && (method != EBlendingType.PM_BLENDING_HS_ADJUST))
				return xmpParams;

			fixed (float* pXmpDataBuffer = xmpParams)
			{
				int retCode = InteropPM.ParseXmp(xmpFileName, (int)method, pXmpDataBuffer);
				if (retCode < 0)
				{
					throw new XmpSettingsException(retCode, xmpFileName, (int)method);
				}
			}

			return xmpParams;
		}

		/// <summary>
		/// Fills 18 default floats for the method and document type. No code comes back.
		/// </summary>
		unsafe public static float[] GetDefaultXmpParams(int method, int docType)
		{
			float[] xmpParams = new float[18];
			fixed (float* pXmpDataBuffer = xmpParams)
			{
				InteropPM.SetDefaultXmp(method, docType, pXmpDataBuffer);
			}
			return xmpParams;
		}

		/// <summary>
		/// Uses HDR_32F as the document type.
		/// </summary>
		unsafe public static float[] GetDefaultXmpParams(int method)
		{
			return GetDefaultXmpParams(method, (int)EHdrDocumentType.HDR_32F);
		}

		/// <summary>
		/// Returns 20 ints written by tm_dim for the given size and radii.
		/// </summary>
		unsafe public static int[] TM1init(int width, int height, int radInteger, int radTM)
		{
			int[] dimPyram = new int[20];
			fixed (int* pDimPyram = dimPyram)
			{
				InteropPM.tm_dim(width, height, radInteger, radTM, pDimPyram);
			}
			return dimPyram;
		}

		/// <summary>
		/// Same 20-int result, with the radii taken from the pinned tmParams array.
		/// </summary>
		unsafe public static int[] TM1init(int width, int height, float[] tmParams)
		{
			int[] dimPyram = new int[20];
			fixed (int* pDimPyram = dimPyram)
			{
				fixed (float* p = tmParams)
				{
					InteropPM.tm_dim(width, height, p, pDimPyram);
				}
			}
			return dimPyram;
		}

		/// <summary>
		/// Returns null for an unset keyword, and also when the native code is zero or negative.
		/// The output array is bufLenOut bytes, as the caller requests, and the keyword length
		/// passed is its character count.
		/// </summary>
		unsafe public static byte[] AddIptcKeyword(byte[] iptcBufIn, int bufLenIn, int bufLenOut, string strKeyword)
		{
			if (!MiscUtils.StringIsSet(strKeyword)) return null;

			byte[] iptcBufOut = new byte[bufLenOut];
			fixed (byte* pIptcBufIn = iptcBufIn, pIptcBufOut = iptcBufOut)
			{
				int retCode = InteropPM.AddIptcKeyword(bufLenIn, pIptcBufIn, strKeyword.Length, strKeyword, pIptcBufOut);

				if (retCode <= 0) 
					return null;
			}

			return iptcBufOut;
		}

		/// <summary>
		/// The output stride is recomputed for newWidth with the source's sample count. Both
		/// buffers are passed with offset 0.
		/// </summary>
		public static byte[] GetResizedImage(PhotoImage srcImage, int newWidth, int newHeight)
		{			
			int rowStrideOut = QuarevelLib.CalcRowStride(newWidth, srcImage.SamplesPerPixel);
			
			byte[] resizedImage = InteropWrapper.AllocateImageBuffer(false, newWidth, newHeight,
				rowStrideOut, srcImage.SamplesPerPixel, srcImage.BytesPerSample);

			float sampleFactor = (float)srcImage.Width / (float)newWidth;

			InteropPM.pm_downsample(srcImage.Width, srcImage.Height, srcImage.RowStride,
									newWidth, newHeight, rowStrideOut, srcImage.SamplesPerPixel, srcImage.BitsPerSample,
									srcImage.ImageBuffer, 0L, resizedImage, 0L);
			return resizedImage;
		}

		/// <summary>
		/// Width and height are always swapped, whatever angle is, so 4000 by 3000 becomes 3000 by
		/// 4000. The buffer is allocated for the swapped size.
		/// </summary>
		public static unsafe byte[] GetRotatedLdr(PhotoImage srcImage, int angle)
		{
			int retCode = -1;

			// Calculate rotated size

			int width = srcImage.Height;
			int height = srcImage.Width;
			int rowStrideOut = QuarevelLib.CalcRowStride(width, srcImage.SamplesPerPixel);

			byte[] rotatedImage = InteropWrapper.AllocateImageBuffer(false, width, height, rowStrideOut, srcImage.SamplesPerPixel, srcImage.BytesPerSample);

			fixed (byte* pIn = srcImage.ImageBuffer, pOut = rotatedImage)
			{
				retCode = InteropPM.RotateLdr(angle, srcImage.BitsPerSample, srcImage.Width, srcImage.Height, srcImage.RowStride, srcImage.SamplesPerPixel, rowStrideOut, pIn, pOut);
			}

			return rotatedImage;
		}

		/// <summary>
		/// The HDR output is 4 bytes per pixel at the swapped size. Only angle, the source size and
		/// the two pointers reach RotateHdr.
		/// </summary>
		public static unsafe byte[] GetRotatedHdr(PhotoImage srcImage, int angle)
		{
			int retCode = -1;

			// Calculate rotated size

			int width = srcImage.Height;
			int height = srcImage.Width;
			int rowStrideOut = QuarevelLib.CalcRowStride(width, srcImage.SamplesPerPixel);

			byte[] rotatedImage = new byte[width * height * 4];

			fixed (byte* pIn = srcImage.ImageBuffer, pOut = rotatedImage)
			{
				retCode = InteropPM.RotateHdr(angle, srcImage.Width, srcImage.Height, pIn, pOut);
			}

			return rotatedImage;
		}

		/// <summary>
		/// Same swapped allocation as GetRotatedLdr, rotated through pm_rotate with samples and
		/// bits per sample.
		/// </summary>
		public static unsafe byte[] GetRotatedBuffer(PhotoImage srcImage, int angle)
		{
			int retCode = -1;

			// Calculate rotated size

			int width = srcImage.Height;
			int height = srcImage.Width;
			int rowStrideOut = QuarevelLib.CalcRowStride(width, srcImage.SamplesPerPixel);

			byte[] rotatedImage = InteropWrapper.AllocateImageBuffer(false, width, height, rowStrideOut, srcImage.SamplesPerPixel, srcImage.BytesPerSample);

			fixed (byte* pIn = srcImage.ImageBuffer, pOut = rotatedImage)
			{
				retCode = InteropPM.pm_rotate(angle, srcImage.Width, srcImage.Height, srcImage.SamplesPerPixel, srcImage.BitsPerSample, pIn, pOut);
			}

			return rotatedImage;
		}

		/// <summary>
		/// The output matches the input length. 16-bit images use the 16-bit routine, and every
		/// other depth goes to the 8-bit one.
		/// </summary>
		public static unsafe byte[] GetSharpenedImage(PhotoImage srcImage, float sharpenPercent)
		{
			// Input/output image
			byte[] sharpImage = new byte[srcImage.ImageBuffer.Length];
			fixed (byte* pIn = srcImage.ImageBuffer, pOut = sharpImage)
			{
				if (srcImage.BitsPerSample == 16)
					InteropPM.Sharpen16Bits(sharpenPercent, srcImage.Width, srcImage.Height, srcImage.RowStride, srcImage.SamplesPerPixel, pIn, pOut);
				else
					InteropPM.Sharpen8Bits(sharpenPercent, srcImage.Width, srcImage.Height, srcImage.RowStride, srcImage.SamplesPerPixel, pIn, pOut);
			}
			return sharpImage;
		}

		/// <summary>
		/// Uses a sharpen amount of 0.12.
		/// </summary>
		public static byte[] GetSharpenedImage(PhotoImage srcImage)
		{
			return GetSharpenedImage(srcImage, 0.12f);
		}

		/// <summary>
		/// The output stride is computed for the crop width. cropRect.X and cropRect.Y pick the
		/// starting pixel in the source.
		/// </summary>
		public static unsafe byte[] GetCroppedImage(PhotoImage srcImage, Rectangle cropRect)
		{
			int rowStrideOut = QuarevelLib.CalcRowStride(cropRect.Width, srcImage.SamplesPerPixel);
			byte[] resizedImage = InteropWrapper.AllocateImageBuffer(false, cropRect.Width, cropRect.Height, rowStrideOut, srcImage.SamplesPerPixel, srcImage.BytesPerSample);

			fixed (byte* pIn = srcImage.ImageBuffer, pOut = resizedImage)
			{
				InteropPM.CropLdr(srcImage.BitsPerSample, srcImage.RowStride, cropRect.Width, cropRect.Height, rowStrideOut, srcImage.SamplesPerPixel, cropRect.X, cropRect.Y, pIn, pOut);
			}
			return resizedImage;
		}

		/// <summary>
		/// Returns null for any depth other than 8, 16 or 32.
		/// </summary>
		public static unsafe byte[] getUnwrappedImage(
				int interpMethod, int bps, int width, int height, int spp, int rowStrideIn, int rowStrideOut, byte[] sourceImage)
		{
			int retCode = 0;
			if (bps != 32 && bps != 16 && bps != 8) return null;

			// compute output buffer length

			int outLen;
			// Below 32 bits the length is rowStrideOut times height times bytes per sample: 16
			// bps, stride 6000 and height 1000 give 12,000,000. At 32 bits it is twice the source
			// length.
			if (bps < 32)
				outLen = rowStrideOut * height * (bps >> 3);
			else
			{
				outLen = sourceImage.Length * 2;
			}

			byte[] targetImage = new byte[outLen];

			fixed (byte* pSource = sourceImage, pTarget = targetImage)
			{
				if (bps == 32)
					retCode = InteropPM.remap_hdr(interpMethod, width, height, pSource, pTarget);
				else retCode = InteropPM.remap_ldr(interpMethod, bps, width, height, rowStrideIn, rowStrideOut, spp, pSource, pTarget);

			}

			return targetImage;
		}

		/// <summary>
		/// Curve length is 10 for HDR_32F, 65536 for HDR_16F and 256 otherwise. The HDR_32F curve
		/// is returned as zeros, without a native fill.
		/// </summary>
		public static unsafe float[] GetCamCurve(bool isLinear, EHdrDocumentType docType)
		{
			int curveLen = (docType == EHdrDocumentType.HDR_32F) ? 10 :
				(docType == EHdrDocumentType.HDR_16F) ? 65536 : 256;

			float[] camCurve = new float[curveLen];

			if (docType != EHdrDocumentType.HDR_32F)
			{
				fixed (float* pCamCurve = camCurve)
				{
					InteropPM.CamCurve(isLinear ? 1 : 0, camCurve.Length, pCamCurve);
				}
			}
			return camCurve;
		}
		/// <summary>
		/// Returns the native pyramid length, which HSAdjust uses to size its output.
		/// </summary>
		public static int GetPyramLen(int width, int height)
		{
			return InteropPM.pyram_len(width, height);
		}


		/// <summary>
		/// Pins the managed work buffer and forwards to the pointer overload.
		/// </summary>
		public static unsafe int CorrectCA(int w, int h, int bpr,
						int bps,
						byte[] workBuff,
						byte[] imageBuff, int debugMode)
		{
			fixed (byte* pWorkBuff = workBuff)
			{
				return CorrectCA(w, h, bpr, bps, pWorkBuff, imageBuff, debugMode);
			}
		}

		public static unsafe int CorrectCA(int w, int h, int bpr,
						int bps,
						byte* workBuff,
						byte[] imageBuff, int debugMode)
		{
			int retCode = 0;

			// The scratch size is bpr times h, raised to w times h times 4 unless bps is 16. For
			// example, w 1000, h 800, bpr 3000 and bps 8 give 2,400,000, which is raised to
			// 3,200,000.
			int len16 = w * h * 4; // output
			int bufLen = bpr * h;
			if (bps != 16 && bufLen < len16) bufLen = len16;

			IntPtr memptr = MemoryManager.AllocMem(bufLen).Address;
			fixed (byte* pBuffOut = imageBuff)
			{
				try
				{
					retCode = InteropPM.ca_correct(w, h, bpr, bps, workBuff,
						pBuffOut, debugMode, memptr);
				}
				catch (Exception exc)
				{
					string strError = exc.ToString();
					strError = "";
				}

				// On success, bpr times h bytes are copied from the scratch buffer into imageBuff,
				// and the copy's code becomes the return value. -4 raises
				// OutOfMemoryHdrGenerationReduceCA, and any other negative code raises
				// ProcessException.
				if (retCode >= 0)
					retCode = InteropPM.CopyMem(memptr, bpr * h, pBuffOut);
				else
				{
					// The scratch buffer is freed before the failure is raised.
					MemoryManager.FreeMem(memptr);
					if (retCode == -4)
						throw new OutOfMemoryHdrGenerationReduceCA();
					else throw new ProcessException(retCode);
				}
			}
			MemoryManager.FreeMem(memptr);

			return retCode;
		}


		/// <summary>
		/// Uses debug mode 0.
		/// </summary>
		public static int CorrectCA(int w, int h, int bpr,
						int bps,
						byte[] workBuff,
						byte[] imageBuff)
		{
			return CorrectCA(w, h, bpr, bps, workBuff, imageBuff, 0);
		}


		public static unsafe int CorrectCA(int w, int h, int bpr,
						int bps,
						byte[] imageBuff)
		{
			// The work area is w times h times 17 bytes, so 1000 by 800 needs 13,600,000.
			int memLength = w * h * 17;
			IntPtr workPtr = MemoryManager.AllocMem(memLength).Address;
			int retCode;
			try
			{
				retCode = CorrectCA(w, h, bpr, bps, (byte*)workPtr.ToPointer(), imageBuff, 0);
			}
			finally
			{
				// The work area is freed on every path, including a failure raised by CorrectCA.
				MemoryManager.FreeMem(workPtr);
			}
			return retCode;
		}

		unsafe public static int Denoise1(int denoisingType, int w, int h, int rowStride, int spp, int bps, byte[] imageBuff)
		{
			// Only 32-bit images are processed. Other depths return -1 without allocating.
			if (bps != 32) return -1;
			int retCode = 0;

			long memLength = w * h * 4; // 4 floats (rgba) per pixel
			long bufLen = memLength;
			PBuffer pImageOut = null;
			try
			{
				pImageOut = MemoryManager.AllocMem(memLength);
				fixed (byte* pBuffOut = imageBuff)
				{
					try
					{
						retCode = InteropPM.Denoise1(denoisingType, w, h, rowStride, spp, bps, imageBuff, pImageOut);
					}
					catch (Exception exc)
					{
						string strError = exc.ToString();
						strError = "";
					}

					// Only a positive code copies the result back into imageBuff. Zero or a
					// negative code throws, with -4 mapped to OutOfMemoryHdrGenerationReduceNoise.
					if (retCode > 0)
						retCode = InteropPM.CopyMem(pImageOut.Address, (int)memLength, pBuffOut);
					else
					{
						if (retCode == -4)
							throw new OutOfMemoryHdrGenerationReduceNoise();
						else throw new ProcessException(retCode);
					}
				}
			}
			finally
			{
				// The null check covers an AllocMem failure, where pImageOut was never assigned.
				if (pImageOut != null) MemoryManager.FreeMem(pImageOut);
			}

			return retCode;
		}
	}
}
