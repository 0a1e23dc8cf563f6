/*
 * Static helpers around the native imaging library: reading image headers and metadata into
 * ImageInfo, sizing and padding pixel buffers, choosing halving levels for previews, swapping
 * colour channels and writing XMP. GetImageFileInfo drives the loading path: a format-specific
 * native call fills a 60-int info buffer, and ImageInfo wraps it. SetExif then fills the EXIF and
 * GPS buffers, SetIptcData reads IPTC using EXIF slots 18 and 19 as offset and length, and
 * SetIccProfile loads the profile using EXIF slot 7. That order matters because the last two steps
 * read the EXIF buffer that SetExif attaches.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text;
using GarroLio;
using GarroLio.Exceptions;
using Quarevel.Utils;

using AldeFen.Utils;

namespace AldeFen {
	/// <summary>
	/// Carries a progress value and its message text in public fields.
	/// </summary>
	public class ProgressEventArgs : EventArgs {

		public int val;
		public string txt;

		public ProgressEventArgs(int v, string s) {
			val = v;
			txt = s;
		}
	}

	public class QuarevelLib {

		#region Image Similarity check
		public static bool CheckPhotoSimilarity(PhotoImage[] photos) {
			return true;
		}
		#endregion

		#region Unmanaged methods
		/// <summary>
		/// Averages z equally sized planes stored back to back in imgs, each rowStride * h bytes,
		/// into one plane at resImage; w, bps and sppImage are not read. Pinning imgs keeps its
		/// address fixed while raw pointers index it. The output byte is rewritten on every pass of
		/// the inner loop, so the value left is the last one, sum / z truncated: bytes 10 and 11
		/// with z = 2 give 10.
		/// </summary>
		public static unsafe long Average(int z, int w, int h, int rowStride, int bps, int sppImage, byte[] imgs, IntPtr resImage) {
			GCHandle pinnedArray = GCHandle.Alloc(imgs, GCHandleType.Pinned);
			byte* ptrImgs = (byte*)(pinnedArray.AddrOfPinnedObject());
			byte* ptrResImage = (byte*)resImage.ToPointer();
			int delta = rowStride * h;
			for (int k = 0; k < h; k++) {
				for (int i = 0; i < rowStride; i ++) {
					int sum = 0;
					for (int j = 0; j < z; j++) {
						sum += ptrImgs[j*delta + (k*rowStride + i)];
						ptrResImage[k*rowStride + i] = (byte)(sum / z);
					}
				}
			}
			pinnedArray.Free();
			return 0;
		}
		/// <summary>
		/// Same averaging as Average, but imgs is read as a managed array, so no pinning is needed
		/// and each read is bounds checked.
		/// </summary>
		public static unsafe long Average2(int z, int w, int h, int rowStride, int bps, int sppImage, byte[] imgs, IntPtr resImage) {
			byte* ptrResImage = (byte*)resImage.ToPointer();
			int delta = rowStride * h;
			for (int k = 0; k < h; k ++) {
				for (int i = 0; i < rowStride; i ++) {
					int sum = 0;
					for (int j = 0; j < z; j++) {
						sum += imgs[j*delta + (k*rowStride + i)];
						ptrResImage[k*rowStride + i] = (byte)(sum / z);
					}
				}
			}
			return 0;
		}
		#endregion // Unmanaged methods

		#region Method of calculation standard buffer sizes
		public static int CalcRowStride(int w, int spp) {	// bytes count in a row, aligned to 4
			// w * spp is computed in integers and then rounded up to a multiple of 4: w = 5 and
			// spp = 3 give 15, then 16.
			return (int)Math.Ceiling(w * spp / 4f) * 4;
		}
		#endregion

		/// <summary>
		/// Expands rows of inRowStride samples into rows of outRowStride samples and zero-fills the
		/// extra bytes at the end of each row; strides are multiplied by bps / 8, so 15 samples at
		/// 16 bits become 30 bytes. Copying runs backwards from the last byte, which lets input and
		/// output be the same buffer: when output rows are no shorter than input rows, every write
		/// lands at or after the read position, so bytes not yet read are never overwritten.
		/// </summary>
		public static unsafe void FillRowStride(int w, int h, int spp, int bps, int inRowStride, int outRowStride, byte[] flatBuffIn, byte* stridedBuff) {
			int inRowSize	= inRowStride * bps >> 3;
			int outRowSize	= outRowStride * bps >> 3;
			int inLength	= inRowSize * h;
			int outLength	= outRowSize * h;
			int needSpace	= outRowSize - inRowSize;
			byte* _ptrOut	= stridedBuff;
			fixed (byte* _ptrIn = flatBuffIn) {
				// Rows already aligned need no work in place; a separate output still gets the copy.
				if (inRowSize == outRowSize && _ptrIn == _ptrOut) {
					return;
				}
				// Trace for h = 2 with 15-byte rows padded to 16: out[31] = 0, out[30..16] =
				// in[29..15], out[15] = 0, out[14..0] = in[14..0].
				int k = outLength - 1;
				int iStrideIn = inLength - 1;
				for (int j = 0; j < h; j ++) {
					for (int zeroCount = 0; zeroCount < needSpace; zeroCount++) {
						_ptrOut[k--] = (byte)0;
					}
					for (int i = 0; i < inRowSize; i ++) {
						_ptrOut[k--] = _ptrIn[iStrideIn--];
					}
				}
			}
		}
		/// <summary>
		/// Pins the managed output array and delegates to the pointer version.
		/// </summary>
		public static unsafe void FillRowStride(int w, int h, int spp, int bps, int inRowStride, int outRowStride, byte[] flatBuffIn, byte[] stridedBuff) {
			fixed (byte* ptrStr = stridedBuff) {
				FillRowStride(w, h, spp, bps, inRowStride, outRowStride, flatBuffIn, ptrStr);
			}
		}
		/// <summary>
		/// In-place variant; buffInOut must already be large enough for h rows of the output
		/// stride.
		/// </summary>
		public static void FillRowStride(int w, int h, int spp, int bps, int inRowStride, int outRowStride, byte[] buffInOut) {
			FillRowStride(w, h, spp, bps, inRowStride, outRowStride, buffInOut, buffInOut);
		}
		/// <summary>
		/// Assumes tightly packed input rows of w * spp samples and pads them to the 4-aligned
		/// stride from CalcRowStride.
		/// </summary>
		public static void FillRowStride(int w, int h, int spp, int bps, byte[] buffInOut) {
			FillRowStride(w, h, spp, bps, w * spp, CalcRowStride(w, spp), buffInOut);
		}

		#region Buffer size methods
		
		/// <summary>
		/// Batch buffers are unpadded, others use the padded row stride: w = 5, h = 2, spp = 3,
		/// nBytes = 2 give 60 bytes for batch and 16 * 2 * 2 = 64 otherwise.
		/// </summary>
		public static int GetImageBufferSize(bool isBatch, int w, int h, int rowStride, int spp, int nBytes) {
			return isBatch ? w * h * spp * nBytes : rowStride * h * nBytes;
		}
		public static int GetImageBufferSize(bool isBatch, int w, int h, int spp, int nBytes) {
			int rowStride = CalcRowStride(w, spp);
			return GetImageBufferSize(isBatch, w, h, rowStride, spp, nBytes);
		}
		#endregion

		#region Calculating mean and median
		/// <summary>
		/// hi is a histogram. The mean is the count-weighted sum of bin indices divided by w * h,
		/// which must be nonzero. The median scan starts from the value the caller passes in, goes
		/// no further than bin 255, and stops once half the pixels are counted, leaving median one
		/// past the bin that reached half: counts 2 and 2 in bins 0 and 1 with 4 pixels give 1. For
		/// 16-bit images both results are multiplied by 256.
		/// </summary>
		public static void CalcMeanAndMedian(int[] hi, int w, int h, int bps, ref int mean, ref int median) {
			long sum = 0;
			int npix = w*h;
			for (int i = 0; i < hi.Length; i++) {
				sum += (long)hi[i] * i;
			}
			int minVal = 0;
			while (median < 256) {
				minVal += hi[median];
				median++;
				if (minVal >= npix / 2) {
					break;
				}
			}

			mean = (int)(sum / npix);
			int bpsMul = bps == 16 ? 256 : 1;
			mean *= bpsMul;
			median *= bpsMul;
		}
		#endregion

		///////////////////////////////////////////////////////
		// Method of getting various sizes from input images //
		///////////////////////////////////////////////////////

		#region GetProportionalSize: calc the proportinal size for fit dst size
		public static Size GetProportionalSize(Size originalSize, int size) {
			// The longer side takes size, and the other side is scaled by the aspect ratio and
			// truncated: 4000 x 3000 at 120 gives 120 x 90, and a square gives size x size.
			int w = size, h = size;
			float ratio = (float)originalSize.Height / (float)originalSize.Width;
			if (originalSize.Width > originalSize.Height) {
				h = (int)(ratio * w);
			}
			else {
				w = (int)(1f / ratio * h);
			}
			return new Size(w, h);
		}
		/// <summary>
		/// Uses only fitSize.Width for landscape originals and only fitSize.Height otherwise, so
		/// the other side is not checked against fitSize: 4000 x 1000 in 120 x 90 gives 120 x 30.
		/// </summary>
		public static Size GetProportionalSize(Size originalSize, Size fitSize) {
			if (originalSize.Width > originalSize.Height)
				return GetProportionalSize(originalSize, fitSize.Width);
			else
				return GetProportionalSize(originalSize, fitSize.Height);
		}
		#endregion

		#region GetBasePreviewSize: get the base to full size preview size, ratio is power of 2
		/// <summary>
		/// ratioToOriginal is reduced to the floor of its base-2 logarithm, so 8 and 9 both mean
		/// three halvings. Each halving rounds odd sides up and is skipped once either side is 3 or
		/// less: 4000 x 3000 at ratio 8 gives 2000 x 1500, then 1000 x 750, then 500 x 375.
		/// </summary>
		public static Size GetBasePreviewSize(Size originalSize, int ratioToOriginal) {
			int w = 0, h = 0;
			int w0 = originalSize.Width;
			int h0 = originalSize.Height;
			int scaleTimes = 0;
			int ratio = 0;
			int sr = ratioToOriginal;
			while (sr > 1) {
				sr >>= 1;
				ratio ++;
			}
			for (scaleTimes = 0; scaleTimes < ratio; scaleTimes ++) {
				if (w0 > 3 && h0 > 3) {
					w0 = (w0 >> 1) + w0 % 2;
					h0 = (h0 >> 1) + h0 % 2;
				}
			}
			w = w0;
			h = h0;
			return new Size(w, h);
		}
		#endregion

		#region LevelForTargetDim: get level of scaling for target r size
		/// <summary>
		/// Halves the size, rounding up, until the larger side is at most targetDim, for at most
		/// the floor of log2 of the average side. When the loop stops on the target, the level is
		/// one less than the halvings done, and one less again when the previous size was nearer
		/// the target; negatives clamp to 0. For 4000 x 3000 and target 600 the side reaches 500
		/// after three halvings, 1000 - 600 is not below 600 - 500, so the level is 2.
		/// </summary>
		public static int LevelForTargetDim(int targetDim, int wImage, int hImage) {
			int i = 0;
			int maxLevel = (int)(Math.Log((wImage + hImage) * 0.5) / Math.Log(2));
			int maxDim = wImage;
			int maxDimPrev = maxDim;
			for (i = 0; i < maxLevel; i ++) {
				maxDimPrev = maxDim;
				if (wImage > 3 && hImage > 3) {
					wImage = (wImage >> 1) + wImage % 2;
					hImage = (hImage >> 1) + hImage % 2;
				}
				maxDim = wImage < hImage ? hImage : wImage;
				if (maxDim <= targetDim) {
					break;
				}
			}
			if (maxDimPrev - targetDim < targetDim - maxDim)
				i --;
			if (i < 0)
				i = 0;
			return i;
		}
		/// <summary>
		/// Same search as the three-argument overload, but it returns 0 with the original size when
		/// that already fits. The ref parameters receive the size after applying the returned
		/// level, about twice the size that fits the target. For 4000 x 3000 and target 900 the
		/// search stops at 500 after three halvings, 1000 is nearer to 900, so the level is 1 and
		/// the outputs are 2000 x 1500.
		/// </summary>
		public static int LevelForTargetDim(int targetDim, int wOrig, int hOrig, ref int wTargetTimes2, ref int hTargetTimes2) {
			int w = wOrig;
			int h = hOrig;
			int i = 0;
			int maxLevel = (int)(Math.Log((w + h) * 0.5) / Math.Log(2));
			int maxDim = w;
			int maxDimPrev = maxDim;
			int wPrev = w, hPrev = h;
			maxDim = wOrig < hOrig ? hOrig : wOrig;
			if (maxDim <= targetDim) {
				wTargetTimes2 = wOrig;
				hTargetTimes2 = hOrig;
				return 0;
			}
			for (i = 0; i < maxLevel; i ++) {
				wPrev = w;
				hPrev = h;
				if (w > 3 && h > 3) {
					w = (w >> 1) + w % 2;
					h = (h >> 1) + h % 2;
				}
				maxDim = wOrig < hOrig ? h : w;
				if (maxDim <= targetDim) {
					break;
				}
			}
			maxLevel = i;
			maxDimPrev = wOrig < hOrig ? hPrev : wPrev;

			if (maxDimPrev - targetDim < targetDim - maxDim)
				maxLevel --;
			if (maxLevel < 0)
				maxLevel = 0;

			w = wOrig;
			h = hOrig;
			for (i = 0; i < maxLevel; i ++) {
				if (w > 3 && h > 3) {
					w = (w >> 1) + w % 2;
					h = (h >> 1) + h % 2;
				}
			}
			wTargetTimes2 = w;
			hTargetTimes2 = h;
			return maxLevel;
		}
		/// <summary>
		/// The incoming value of targetTimes2 does not matter, since the callee assigns both ref
		/// values on every path; only the result is written back.
		/// </summary>
		public static int LevelForTargetDim(int targetDim, int wOrig, int hOrig, ref Size targetTimes2) {
			int w = targetTimes2.Width;
			int h = targetTimes2.Height;
			int level = LevelForTargetDim(targetDim, wOrig, hOrig, ref w, ref h);
			targetTimes2 = new Size(w, h);
			return level;
		}
		#endregion

		#region RgbToBgr: change the positions of R and B channels
		/// <summary>
		/// Swaps the first and third samples of every pixel, working on 16-bit samples when bps / 8
		/// is 2 and on bytes otherwise. stride is counted in samples, not bytes, because the
		/// padding stride - w * spp is added to a pointer of the sample type; spp must be at least
		/// 3.
		/// </summary>
		public static unsafe void RgbToBgr(int w, int h, int stride, int bps, int spp,
			byte* img) {
			ushort	*uimg;
			int		bypp		= bps / 8,
					padding		= stride - w * spp;
			if (bypp == 2) {
				uimg = (ushort*)img;
				ushort
					tmp;
				for (int i = 0; i < h; i++) {
					for (int j = 0; j < w; j++) {
						tmp		= *uimg;
						*uimg	= *(uimg + 2);
						*(uimg + 2) = tmp;

						uimg += spp;
					}
					uimg += padding;
				}
			}
			else {
				byte tmp;
				for (int i = 0; i < h; i++) {
					for (int j = 0; j < w; j++) {
						tmp		= *img;
						*img	= *(img + 2);
						*(img + 2) = tmp;
						img += spp;
					}
					img += padding;
				}
			}
		}
		#endregion

		/// <summary>
		/// Reads iptcLen bytes at iptcOffset only when the length is positive, the offset is
		/// non-negative and the range lies inside the file; the sum is taken as long so large
		/// values cannot wrap, and a missing file has length 0 and fails the check. Otherwise a
		/// one-byte buffer is stored. IptcLen is set only when the native read returns a positive
		/// result, but the buffer is stored either way.
		/// </summary>
		public static unsafe void SetIptcData(ImageInfo info, string fileName, int iptcOffset, int iptcLen) {
			byte[] iptcBuffer = null;
			int res = 0;
			if (iptcLen > 0 && iptcOffset >= 0 && (long)iptcOffset + iptcLen <= GetFileLength(fileName)) {
				// Get IPTC
				iptcBuffer = new byte[iptcLen];
				fixed (byte* iptcPtr = iptcBuffer) {
					res = InteropPM.GetIptcData(fileName, iptcLen, iptcOffset, iptcPtr);
				}
			}
			else
				iptcBuffer = new byte[1];
			if (res > 0)
				info.IptcLen = iptcLen;
			else
				info.IptcLen = 0;
			// IPTC data
			info.IptcBuffer = iptcBuffer;
		}

		private static long GetFileLength(string fileName) {
			System.IO.FileInfo fileInfo = new System.IO.FileInfo(fileName);
			return fileInfo.Exists ? fileInfo.Length : 0;
		}

		/// <summary>
		/// Buffer sizes are fixed per profile, 1076 bytes for SRgb, 560 for AdobeRgb and 940 for
		/// any other value, and null is returned unless the native extraction reports exactly that
		/// size.
		/// </summary>
		public static byte[] GetColorProfileBuffer(EColorProfile profile) {
			int bufSize = profile == EColorProfile.SRgb ? 1076 : (profile == EColorProfile.AdobeRgb ? 560 : 940);
			byte[] tmp = new byte[bufSize];
			int size = InteropWrapper.ExtractColorProfile(profile, tmp);
			return size == bufSize ? tmp : null;
		}
		/// <summary>
		/// Profiles are loaded only when the length from the header is positive and the image is
		/// not 32 bits per sample, unless it is Radiance; otherwise a one-byte buffer is stored.
		/// Radiance generates the profile from outputColorSpace instead of reading the file, into a
		/// buffer sized by the length SetExif chose, and a failed generation resets the length to
		/// 0.
		/// </summary>
		public static unsafe void SetIccProfile(ImageInfo info, string fileName, EImageFormatType format, int outputColorSpace) {
			byte[] iccProfileBuffer = null;
			// Set ICC profile buffer
			if ((info.BitsPerSample != 32 || format == EImageFormatType.Radiance) && info.IccProfileLength > 0) {
				int res = 0;
				iccProfileBuffer = new byte[info.IccProfileLength];
				fixed (byte* iccPrt = iccProfileBuffer) {
					if (format == EImageFormatType.Jpg)
						res = InteropPM.GetJpegIccProfile(fileName, iccPrt);
					if (format == EImageFormatType.Psd)
						res = InteropPM.GetPsdIccProfile(fileName, iccPrt);
					if (format == EImageFormatType.Tiff)
						res = InteropPM.GetTiffIccProfile(fileName,0, iccPrt);
					if (format == EImageFormatType.Radiance) {
						if (info.IccProfileLength > 0) {
							res = InteropWrapper.ExtractColorProfile(outputColorSpace, iccProfileBuffer);
							if(res <= 0)
								info.IccProfileLength = 0;
						}
					}
				}
			}
			else
				iccProfileBuffer = new byte[1];
			info.IccProfile = iccProfileBuffer;
		}

		/// <summary>
		/// Walks the screens, opens a device context for each, switches colour management on and
		/// asks for its profile name in a 512-byte buffer. The last of the size[0] reported bytes
		/// is left out when building the string. The first name whose reported size exceeds 6 is
		/// returned, and null when no screen yields one.
		/// </summary>
		public static unsafe string GetDefaultDisplayProfileName() {
			InteropPM.Cms.DISPLAY_DEVICE dd = new InteropPM.Cms.DISPLAY_DEVICE();
			dd.cb = Marshal.SizeOf(dd);
			for(int i = 0; i < Screen.AllScreens.Length; i ++) {
				Screen screen = Screen.AllScreens[i];
				string screenName = new string(screen.DeviceName.ToCharArray());
				int dc = InteropPM.Cms.CreateDC(screenName, String.Empty, 0, 0);
				if (dc != 0) {
					int mode = InteropPM.Cms.SetICMMode(dc, (int) InteropPM.Cms.ICM_MODES.ICM_ON);
					if (mode > 0) {
						int[] size = new int[2];
						byte[] profileName = new byte[512];
						StringBuilder profile = new StringBuilder(String.Empty);
						fixed (int* sizePtr = size) {
							fixed (byte* profileNamePtr = profileName) {
								mode = InteropPM.Cms.GetProfileForDC(dc, sizePtr, profileNamePtr);
							}
						}
						if (mode != 0) {
							for (int pi = 0; pi < size[0] - 1; ++pi) {
								profile.Append((char)profileName[pi]);
							}
							if (size[0] > 6) {
								return profile.ToString();
							}
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Both native calls work in two passes: mode 0 gives the byte count needed and mode 1
		/// writes into the buffer. Without existing XMP, a fresh buffer one byte larger than needed
		/// is filled using the photo's lens info. With existing XMP, the old bytes are copied to
		/// the front of a larger buffer and the native call is given the old length and the extra
		/// size. XmpData and ProcessingMethod change only when the writing pass returns a positive
		/// value.
		/// </summary>
		public static unsafe void InsertXmpData(int curMethod, float[] tmParams, PhotoImage outPhoto) {
			int prev = -1;
			fixed (float* xmpIntParamsPrt = tmParams) {
				// 1st, get required buffer size
				if (outPhoto.XmpData == null) {
					int bufSize = InteropPM.EmbedXmp(0, curMethod, xmpIntParamsPrt, 0, null, null);
					if (bufSize > 0) {
						byte[] newXmpData = new byte[bufSize + 1];
						fixed (byte* xmpBufferPtr = newXmpData, lensInfoPtr = outPhoto.LensInfo) {
							prev = InteropPM.EmbedXmp(1, curMethod, xmpIntParamsPrt, 0, lensInfoPtr, xmpBufferPtr);
						}
						if (prev > 0) {
							outPhoto.XmpData			= newXmpData;
							outPhoto.ProcessingMethod	= curMethod;
						}
					}
				}
				else {
					int bufSize = InteropPM.InsertXmp(0, curMethod, xmpIntParamsPrt, outPhoto.XmpData.Length, 0, null);
					int newXmpDataSize = outPhoto.XmpData.Length + bufSize;
					byte[] newXmpData = new byte[newXmpDataSize];
					for (int i = 0; i < outPhoto.XmpData.Length; i ++)
						newXmpData[i] = outPhoto.XmpData[i];
					fixed (byte* xmpBufferPtr = newXmpData) {
						prev = InteropPM.InsertXmp(1, curMethod, xmpIntParamsPrt, outPhoto.XmpData.Length, bufSize, xmpBufferPtr);
					}
					if (prev > 0) {
						outPhoto.XmpData			= newXmpData;
						outPhoto.ProcessingMethod	= curMethod;
					}
				}
			}
		}
		#region SetExif methods: extract EXIF (and GPS) from input images and save them for image info
		/// <summary>
		/// Fresh zeroed EXIF and GPS arrays are attached first, so ExifBuffer, ExifInfo and
		/// GpsBuffer are set even for formats with no metadata or when reading fails;
		/// GetImageFileInfo relies on that when it reads slots 7, 18 and 19. After a successful
		/// read the arrays are assigned again, which runs the ExifBuffer setter and rebuilds
		/// ExifInfo from the filled data.
		/// </summary>
		public static unsafe void SetExif(ImageInfo info, string fileName, EImageFormatType format) {
			// Get EXIF and GPS data
			int[] exif = null;
			exif = new int[60];
			info.ExifBuffer = exif;
			int[] gps = new int[24];
			info.GpsBuffer	= gps;
			if (format == EImageFormatType.Jpg || format == EImageFormatType.Tiff || format == EImageFormatType.Psd ||
				format == EImageFormatType.CrwOrOrf || format == EImageFormatType.Radiance) {
				int res = 0;
				fixed (int* exifPtr = exif, gpsPtr = gps) {
					// Raw files carry their EXIF values in the info buffer: chosen slots are
					// copied across with a fixed 100000 written next to some, and the flip value
					// moves to ImageInfo. Two native copies are given offsets 23 and 39 and counts
					// 16 and 5, each scaled to bytes by sizeof(int), and res ends as the result of
					// the second copy.
					if (format == EImageFormatType.CrwOrOrf) {
						int[] tmpInfo = info.InfoBuffer;
						exif[ 0] = tmpInfo[ 7];
						exif[ 1] = 100000;
						exif[ 2] = tmpInfo[ 8];
						exif[ 3] = 100000;
						exif[ 5] = tmpInfo[ 9];
						exif[ 6] = 0;
						exif[ 4] = 0;
						exif[10] = tmpInfo[11];
						exif[11] = 100000;
						exif[12] = tmpInfo[12];
						exif[13] = tmpInfo[13];
						exif[14] = 100000;
						exif[15] = tmpInfo[14];
						exif[16] = tmpInfo[16];
						exif[17] = tmpInfo[17];
						info.Flip = tmpInfo[18];
						fixed (int* infBufPtr = tmpInfo) {
							res = InteropPM.MemCopyInt(exifPtr, 23 * sizeof(int), infBufPtr, 23 * sizeof(int), 16 * sizeof(int));
							res = InteropPM.MemCopyInt(exifPtr, 39 * sizeof(int), infBufPtr, 39 * sizeof(int), 5 *  sizeof(int));
						}
					}
					else if (format == EImageFormatType.Jpg || format == EImageFormatType.Tiff ||
						format == EImageFormatType.Psd){
						// The native reader takes an image kind index, 0 for Tiff, 1 for Jpg and 2
						// for Psd, and only Jpg takes its orientation from EXIF slot 20.
						int nImage = 0;
						if (format == EImageFormatType.Tiff)
							nImage = 0;
						if (format == EImageFormatType.Jpg)
							nImage = 1;
						if (format == EImageFormatType.Psd)
							nImage = 2;

						res = InteropPM.GetExifData(fileName, nImage, exifPtr, gpsPtr);
						if (format == EImageFormatType.Jpg)
							info.Orientation = exif[20];
					} else if (format == EImageFormatType.Radiance)
						res = InteropPM.GetRadianceMetadata(fileName, exifPtr);
				}
				if (res > 0) {
					info.ExifBuffer = exif;
					info.GpsBuffer = gps;
					
					// For Radiance, EXIF slot 7 values 0, 1 and 2 set the profile length to the
					// same three sizes GetColorProfileBuffer uses; other values leave it
					// unchanged.
					if (format == EImageFormatType.Radiance) {
						if (exif[7] >= 0) {
							switch (exif[7]) {
								case 0:
									info.IccProfileLength = 1076;
									break;
								case 1:
									info.IccProfileLength = 560;
									break;
								case 2:
									info.IccProfileLength = 940;
									break;
							}
						}
					}
				}
			}
			
		}
		#endregion

		#region GetImageFileInfo: extract parameters of output image from input one
		/// <summary>
		/// Dispatches on format to the native header reader, which fills a 60-int info buffer and
		/// returns a status; the Radiance and raw readers also fill 13 floats of RGBW coordinates.
		/// A positive status builds ImageInfo, and for Psd or Psb that status is replaced by 32 or
		/// 64 depending on whether the extension is psd. A TIFF with info slot 7 equal to 8 is
		/// rejected like a failed read. The thrown exception names that case, or missing layers for
		/// a Psd or Psb status of -3.
		/// </summary>
		public static unsafe ImageInfo GetImageFileInfo(string fileName, EImageFormatType format) {
			ImageInfo info = null;
			int[] infoBuf = new int[60];
			float[] rgbwCoords = null;
			int res = -1;
			MiscUtils.TraceMsg("Getting imageFileInfo({0})", (int)format);
			fixed (int* infoPtr = infoBuf) {
				if (format == EImageFormatType.Jpg) {
					res = InteropPM.GetJpegInfo(fileName, infoPtr);
				}
				if (format == EImageFormatType.Tiff) {
					res = InteropPM.GetTiffInfo(fileName,0, infoPtr);
				}
				if (format == EImageFormatType.Psd || format == EImageFormatType.Psb) {
					res = InteropPM.GetPsdInfo(fileName, infoPtr);
					if (res > 0)
						res = FileUtils.GetFileExtension(fileName).ToLower() == "psd" ? 32 : 64;
				}
				if (format == EImageFormatType.Bmp) {
					res = InteropPM.GetBmpInfo(fileName, infoPtr);
				}
				if (format == EImageFormatType.OpenExr) {
					res = InteropPM.GetExrInfo(fileName, infoPtr);
				}
				rgbwCoords = new float[13];
				fixed (float* rgbwPtr = rgbwCoords) {
					if (format == EImageFormatType.Radiance) {
						res = InteropPM.GetRgbeInfo(fileName, rgbwPtr, infoPtr);
					}
					if (format == EImageFormatType.CrwOrOrf) {
						res = InteropPM.GetRawInfo(fileName, rgbwPtr, infoPtr);
					}
				}
			}
			bool compressedTiff = (format == EImageFormatType.Tiff && res > 0 && infoBuf[7] == 8);
			if (res > 0 && !compressedTiff) {
				MiscUtils.TraceMsg("Getting image info ({0})", MiscUtils.DumpArray(infoBuf));
				info = new ImageInfo(infoBuf, res, format, rgbwCoords);
			}
			else {
				MiscUtils.TraceMsg("Couldn't open image ({0})", res);
				CantOpenImageException.ELoadingImageError exReason = CantOpenImageException.ELoadingImageError.NoReason;
				if (res == -3 && (format == EImageFormatType.Psd || format == EImageFormatType.Psb))
					exReason = CantOpenImageException.ELoadingImageError.NoLayersFound;
				else if (compressedTiff)
					exReason = CantOpenImageException.ELoadingImageError.CompressedTiff;
				throw new CantOpenImageException(exReason, fileName);
			}
			// OpenExr is forced to 3 samples of 32 bits after construction, whatever the header
			// reported.
			if (format == EImageFormatType.OpenExr) {
				info.SamplesPerPixel = 3;
				info.BitsPerSample = 32;
			}
			MiscUtils.TraceMsg("Getting Exif", new object[0]);
			SetExif(info, fileName, format);
			MiscUtils.TraceMsg("Getting Iptc", new object[0]);
			SetIptcData(info, fileName, info.ExifBuffer[18], info.ExifBuffer[19]);
			MiscUtils.TraceMsg("Getting ICC", new object[0]);
			SetIccProfile(info, fileName, format, info.ExifBuffer[7]);
			return info;
		}
		#endregion
	}
}
