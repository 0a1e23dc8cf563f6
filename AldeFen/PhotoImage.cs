/*
 * Holds one photo's size, sample layout, metadata and pixels, and loads, converts, previews,
 * resizes, denoises and saves it through native interop calls. Building from a file name runs
 * SetFileInfo, which picks the format from the extension and refines it by bit depth or by a raw
 * test on TIFF files, and then may run LoadBuffer, which sends each format to one Import method.
 * Pixels sit either in the private bufImage array or, when GlobalIndex is zero or more, in a slot
 * of the shared globalBuffer at GlobalIndex times the per-image size. The loading, histogram,
 * unflip and bit-depth methods branch on which of the two is in use.
 */
using System;
using System.IO;
using System.Drawing;
using GarroLio;
using Quarevel.Utils;
using Misc = GarroLio;
using System.Text;
using System.Runtime.InteropServices;

namespace AldeFen
{
	public partial class PhotoImage : IDisposable
	{
		#region Data Members
		
		// Basic Image props
		private int w, h;										// Dimensions of the image
		/// <summary>
		/// Although the trailing comment says per pixel, bps is used as bits per sample throughout:
		/// BytesPerSample is bps / 8 and PixelDepth is bps times spp.
		/// </summary>
		private int spp, bps;									// Samples Per Pixel, Bits Per Pixel
		private int profileLen;									// ICC Profile length
		private int iptcLen;									// Iptc buffer length
		private int dpi;										// DPI (if present)

		private int orientation;									// Orientation (Exif)
		private int flip;											// Flip

		// To Save As
		private int bpsSave;										// Save in 8 bits
		/// <summary>
		/// Counts keywords added by AddIptcKeyword; the save methods add the registry tag keyword
		/// only while this is zero, and SetFileInfo resets it.
		/// </summary>
		private int keywordAdded;

		// Hdr type
		private EPhotoImageType pType;
		
		// Raw
		private int colorTemperature;
		private EColorProfile outputColorSpace;

		// Format
		private EImageFormatType imageFormat;					// Type of image out
		/// <summary>
		/// Set to imageFormat at the start of each LoadBuffer; RealFormat returns it only while a
		/// private buffer is held.
		/// </summary>
		private EImageFormatType realType;						// Type of image (includes Pure Hdr (bps=32)

		// File name
		private string photoFileName;							// File name of the image

		// The image buffer
		private byte[] bufImage;								// Image buffer
		/// <summary>
		/// Shared native memory holding several images, one slot each; used instead of bufImage
		/// whenever globIndex is zero or more.
		/// </summary>
		private PBuffer globalBuffer;							// Global image buffer
		/// <summary>
		/// Records the isBatch flag of the last LoadBuffer; batch (flat) rows are exactly Width
		/// times spp samples, with no padding up to RowStride.
		/// </summary>
		private bool isBufferFlat;

		// Extended Image Info
		private ImageInfo info;									// non null if info has been fetched

		// Internal Library params
		private bool load16As8;									// Load 16bits images as 8 bits images
		private bool denoised;									// noise has been reduced
		private bool caReduced;									// CA has been fixed
		private ProgressNotifier progNotifier;					// To notify progress

		/// <summary>
		/// Filled by SetFileInfo from the XMP block embedded in the file, and written back out by
		/// SaveAsTiff.
		/// </summary>
		private byte[] xmpData;
		private byte[] lensInfo;
		/// <summary>
		/// Set by SetFileInfo only when XMP extraction returns 1, 2, 10 or 11; passed unchanged to
		/// WriteJpeg.
		/// </summary>
		private int processingMethod;
		/// <summary>
		/// Taken from the file info; ImportFromHdr builds its matrices from it only when the first
		/// element is positive, and SaveAsRgbe writes seven zeros when it is null.
		/// </summary>
		private float[] rgbwCoords;

		private int[] exifBuffer;								// Exif buffer
		private int[] gpsBuffer;								// GPS buffer
		private byte[] iccProfile;								// ICC Profile buffer
		private byte[] iptcBuffer;								// Iptc buffer

		/// <summary>
		/// When null, GetToneMappingSettings hands the writers nineteen zeros instead; SaveAsTiff
		/// reads element 18 of the array as an integer.
		/// </summary>
		private float[] toneMappingSettings;
		private float pixelMin, pixelMax, pixelAverage;
		private int[] histogram;
		private bool lowQuality = false;

		private float [] inToOutMatrix;

		/// <summary>
		/// -1 means the pixels live in bufImage; any other value selects a slot in globalBuffer.
		/// </summary>
		private int globIndex = -1;

		/// <summary>
		/// When not empty, slot sizes in globalBuffer are computed from this size rather than from
		/// the photo's own Width and Height.
		/// </summary>
		private Size boundedSize = Size.Empty;

		#endregion

		#region Properties

		#region Public Properties
		
		#region Hdr Settings
		
		public float PixelMin
		{
			get { return pixelMin; }
			set { pixelMin = value;  }
		}

		public float PixelMax
		{
			get { return pixelMax; }
			set { pixelMax = value;  }
		}

		public float PixelAverage
		{
			get { return pixelAverage; }
			set { pixelAverage = value;  }
		}

		#endregion

		/// <summary>
		/// Bits per pixel, e.g. 3 samples of 16 bits give 48.
		/// </summary>
		public int PixelDepth
		{
			get { return BitsPerSample * SamplesPerPixel;   }
		}

		#region Raw Settings
		public EColorProfile OutputColorSpace
		{
			set { outputColorSpace = value; }
			get { return outputColorSpace; }
		}

		public int ColorTemperature
		{
			set { colorTemperature = value; }
			get { return colorTemperature; }
		}
		#endregion

		#endregion

		#region Basic properties

		/// <summary>
		/// Counted in samples, not bytes: BytesPerRow and SaveAsTiff multiply it by the bytes per
		/// sample to get a byte stride.
		/// </summary>
		public int RowStride
		{
			get { return QuarevelLib.CalcRowStride(w, spp);  }
		}

		/// <summary>
		/// Total bytes without row padding, e.g. 100 x 50 pixels x 3 samples x 2 bytes gives 30000.
		/// </summary>
		public int ImageStride
		{
			get { return Width * Height * SamplesPerPixel * BytesPerSample;  }
		}

		public int Width
		{
			get { return w; }
			set	{ w = value; }
		}

		public int Height
		{
			get { return h; }
			set { h = value; }
		}

		public int LongestSide
		{
			get { return Math.Max(w, h); }
		}
		
		public Size Size
		{
			get { return new Size(w, h); }
			set 
			{ 
				w = value.Width;
				h = value.Height; 
			}
		}

		public int SamplesPerPixel
		{
			get { return spp; }
			set { spp = value;  }
		}

		public int BitsPerSample
		{
			get { return bps; }
			set { bps = value; }
		}

		public int ProfileLen
		{
			get { return profileLen; }
			set { profileLen = value; }
		}

		public int IptcLen
		{
			get { return iptcLen; }
			set { iptcLen = value; }
		}

		public int KeywordAdded
		{
			get { return keywordAdded; }
			set { keywordAdded = value; }
		}

		public int DPI
		{
			get { return dpi; }
			set { dpi = value; }
		}

		public int Orientation
		{
			get { return orientation; }
			set { orientation = value; }
		}

		public int Flip
		{
			get { return flip; }
			set { flip = value; }
		}
		#endregion

		#region File properties

		/// <summary>
		/// Integer division, so 8, 16 and 32 bits give 1, 2 and 4 bytes.
		/// </summary>
		public int BytesPerSample
		{
			get { return bps/8; }
		}

		public int BytesPerRow
		{
			get { return RowStride * BytesPerSample;  }
		}

		public EPhotoImageType PhotoType
		{
			get { return pType; }
			set { pType = value; }
		}

		public EImageFormatType ImageFormat
		{
			set { imageFormat = value; }
			get { return imageFormat; }
		}

		public EImageFormatType RealFormat
		{
			// Before any buffer is loaded this falls back to ImageFormat, so a value set here only
			// shows once a private buffer exists.
			get { return HasBuffer ? realType : ImageFormat; }
			set { realType = value; }
		}

		public string FileName
		{
			get { return photoFileName; }
			set { photoFileName = value;   }
		}

		public string ShortFileName
		{
			get { return FileUtils.GetFileOnly(photoFileName); }
		}

		public string ShortFileNameNoExt
		{
			get { return FileUtils.GetFileWithoutExt(photoFileName, false); }
		}

		public string FilePath
		{
			get { return FileUtils.GetFilePath(photoFileName); }
		}
		#endregion

		#region Buffers

		public byte[] ImageBuffer
		{
			get { return bufImage; }
			set { bufImage = value; }
		}

		public PBuffer GlobalImageBuffer
		{
			get { return globalBuffer; }
			set { globalBuffer = value;  }
		}

		public int GlobalIndex
		{
			get { return globIndex; }
			set { globIndex = value; }
		}

		public byte[] GetImageBufferCopy()
		{
			if (bufImage != null)
				return (byte[]) bufImage.Clone();
			else
				return null;
		}

		public bool IsBufferFlat
		{
			set { isBufferFlat = value; }
			get { return isBufferFlat; }
		}

		#endregion

		#region Extended image info

		public ImageInfo Info
		{
			set { info = value; }
			get { return info; }
		}

		public int[] ExifBuffer
		{
			set { exifBuffer = value; }
			get { return exifBuffer; }
		}

		public int[] GpsBuffer
		{
			set {   gpsBuffer = value;  }
			get { return gpsBuffer; }
		}

		public byte[] IccProfile
		{
			set { iccProfile = value; }
			get { return iccProfile; }
		}

		public byte[] IptcBuffer
		{
			get	{ return iptcBuffer; }
			set { iptcBuffer = value; }
		}

		public float[] ToneMappingSettings
		{
			get { return toneMappingSettings; }
			set { toneMappingSettings = value; }
		}

		/// <summary>
		/// The setter needs at least three elements (min, max, average); the getter builds a new
		/// array each call, so editing it leaves the photo unchanged.
		/// </summary>
		public float[] PixelDimensions
		{
			set
			{
				pixelMin = value[0];
				pixelMax = value[1];
				pixelAverage = value[2];
			}
			get
			{
				return new float[] {pixelMin, pixelMax, pixelAverage};
			}
		}

		#endregion

		#region Flags and Control Properties

		public bool HasBuffer
		{
			// Only the private array counts; a photo whose pixels sit in the global buffer reports
			// false.
			get { return ImageBuffer != null;  }
		}

		public bool IsHdr
		{
			
			get 
			{
				// Decided by file format alone, not bit depth, so a 16-bit TIFF is not HDR here.
				return ImageFormat == EImageFormatType.EXR
					|| ImageFormat == EImageFormatType.HDR
					|| ImageFormat == EImageFormatType.PSD_HDR
					|| ImageFormat == EImageFormatType.TIFF32;
			}
		}

		public bool IsToneMappable
		{
			get 
			{ 
				return BitsPerSample == 32 ||
					BitsPerSample == 16 ||
					BitsPerSample == 8;
			}
		}

		public bool IsLdr
		{ get { return !IsHdr; } }

		public bool IsPseudoHdr
		{ 
			get { return ImageFormat == EImageFormatType.Raw; }
		}

		public bool IsRaw
		{
			get { return ImageFormat == EImageFormatType.Raw; }
		}

		public bool IsPureHdr
		{
			get 
			{
				return IsHdr && !IsPseudoHdr;
			}
		}

		public bool IsVertical
		{
			// A square image counts as horizontal.
			get { return (Height > Width);  }
		}

		public bool IsHorizontal
		{
			get { return !IsVertical;  }
		}

		public bool IsLowQualityRaw
		{
			get { return lowQuality; }
			set { lowQuality = value; }
		}

		#endregion

		#region Gets

		public int ImageMedian
		{
			// Reads only the private buffer and returns the first element of the native result.
			get { return InteropWrapper.GetImageMedian(1, w, h, RowStride, spp, bps, ImageBuffer)[0];  }
		}

		#endregion

		#region PSD loading settings

		// For large PSD file loading
		public int MegaPixels
		{
			// Integer division truncates, so 1999 x 1000 pixels count as 1 megapixel.
			get { return (Width * Height) / 1000000;  }
		}
		
		public bool IsLargeFile
		{
			get
			{
				return (MegaPixels >= RegistryAccess.LargeFileTriggerMP) 
					&& IsToneMappable
					&& !IsRaw
					&& ImageFormat != EImageFormatType.EXR
					&& ImageFormat != EImageFormatType.PSD_HDR
					&& ImageFormat != EImageFormatType.TIFF32
					;
			}
		}
			

		#endregion

		/// <summary>
		/// Gets the type of the image document:
		/// float hdr, integer hdr or integer ldr.
		/// </summary>
		public EHdrDocumentType DocumentType
		{
			get 
			{
				// 32 bits means float HDR, 16 means integer HDR, and every other depth, including
				// 8, is LDR.
				if (BitsPerSample == 32)
					return EHdrDocumentType.FLOAT_HDR;
				if (BitsPerSample == 16)
					return EHdrDocumentType.INTEGER_HDR;
				return EHdrDocumentType.INTEGER_LDR;
			}
		}

		public int[] Histogram
		{
			get { return histogram; }
		}

		public bool Load16As8
		{
			set { load16As8 = value; }
			get { return load16As8; }
		}

		public bool NoiseHasBeenReduced
		{
			get { return denoised; }
		}

		public bool CAReductionHasBeenApplied
		{
			get { return caReduced; }
		}

		public ProgressNotifier NotifierForProgress
		{
			get { return progNotifier; }
			set { progNotifier = value; }
		}

		public Size BoundedSize
		{
			get { return boundedSize; }
			set { boundedSize = value; }
		}

		public int ProcessingMethod
		{
			get { return processingMethod; }
			set { processingMethod = value; }
		}

		public byte [] XmpData
		{
			get { return xmpData; }
			set { xmpData = value; }
		}

		public byte [] LensInfo
		{
			get { return lensInfo; }
			set { lensInfo = value; }
		}

		public string LensInfoString
		{
			get { return MiscUtils.GetStringFromArrayOfChar8(lensInfo);  }
		}
		#endregion

		#region Constructors

		/// <summary>
		/// Constructs a new empty image with the specified parameters.
		/// </summary>
		/// <param name="w">The width of the image</param>
		/// <param name="h">The height of the image</param>
		/// <param name="spp">Samples per pixel</param>
		/// <param name="bps">Bits per sample</param>
		/// <param name="format">The image format</param>
		/// <param name="type">The type of the image</param>
		public PhotoImage(int w, int h, int spp, int bps, EImageFormatType format, EPhotoImageType type)
		{
			// Only records the layout; no buffer is allocated, so HasBuffer stays false until one
			// is assigned or loaded.
			this.w = w;
			this.h = h;
			this.spp = spp;
			this.bps = bps;
			this.imageFormat = format;
			this.pType = type;
		}

		/// <summary>
		/// Constructs a new empty image with the specified parameters.
		/// </summary>
		/// <param name="w">The width of the image</param>
		/// <param name="h">The height of the image</param>
		/// <param name="spp">Samples per pixel</param>
		/// <param name="bps">Bits per sample</param>
		public PhotoImage(int w, int h, int spp, int bps)
			: this(w, h, spp, bps, bps == 8 ? EImageFormatType.JPEG : EImageFormatType.TIFF, EPhotoImageType.LDR)
		{
		}

		/// <summary>
		/// Constructs a copy of the given image, with no buffer.
		/// </summary>
		/// <param name="srcImage">The image to copy</param>
		public PhotoImage(PhotoImage srcImage)
			:
			this(srcImage.Width,
				srcImage.Height,
				srcImage.SamplesPerPixel,
				srcImage.BitsPerSample,
				srcImage.ImageFormat,
				srcImage.PhotoType)
		{
		}

		/// <summary>
		/// Constructs a new image from an existing file.
		/// Loads the image buffer if requested.
		/// </summary>
		/// <param name="photoFileName">The name of the file</param>
		/// <param name="loadBuffer">Whether to load the image buffer</param>
		public PhotoImage(string photoFileName, bool loadBuffer)
		{
			// SetFileInfo must run before LoadBuffer, because the import methods rely on the
			// format, dimensions and info it fills in.
			pType = EPhotoImageType.LDR;

			this.photoFileName = photoFileName;

			MiscUtils.TraceMsg("About to load image {0}", this.photoFileName);
			
			SetFileInfo();

			MiscUtils.TraceMsg("Info looaded for {0}", this.photoFileName);
			
			if (loadBuffer)
				LoadBuffer();

			MiscUtils.TraceMsg("PhotoImage {0} loaded", this.photoFileName);
		}

		/// <summary>
		/// Constructs a new image from an existing file.
		/// Loads also the image buffer.
		/// </summary>
		/// <param name="photoFileName">The name of the file</param>
		public PhotoImage(string photoFileName) : this(photoFileName, true)
		{
		}

		#endregion

		#region Internal Library-Load Methods

		/// <summary>
		/// ClearMemAddressSpace runs before every load; the flat flag and real format are recorded
		/// before the switch sends the file to its importer.
		/// </summary>
		public void LoadBuffer(bool isBatch, int nbImages)
		{
			MemoryManager.ClearMemAddressSpace();

			isBufferFlat = isBatch;
			realType = imageFormat;
			
			MiscUtils.TraceMsg("About to load buff w={0}, h={1}, spp={2} bps={3}", Width, Height, SamplesPerPixel, BitsPerSample);
			
			switch (imageFormat)
			{
				// BMP, JPEG, PSD and 8/16-bit TIFF honour isBatch; EXR, HDR, raw and 32-bit TIFF
				// always load their own layout, and Unknown throws.
				case EImageFormatType.BMP:
					ImportFromBmp(isBatch);
					break;
				case EImageFormatType.EXR:
					ImportFromExr();
					break;
				case EImageFormatType.HDR:
					ImportFromHdr();
					break;
				case EImageFormatType.JPEG:
					ImportFromJpeg(isBatch);
					break;
				case EImageFormatType.PSD_LDR:
				case EImageFormatType.PSD_HDR:
					ImportFromPsd(isBatch);
					break;
				case EImageFormatType.Raw:
					ImportFromRaw();
					break;
				case EImageFormatType.TIFF:
					ImportFromTiff(isBatch);
					break;
				case EImageFormatType.TIFF32:
					ImportFromTif32();
					break;
				case EImageFormatType.Unknown:
					ImportFromUnknown();
					break;
			}
		}

		public void LoadBuffer(bool isBatch)
		{
			LoadBuffer(isBatch, 1);
		}

		/// <summary>
		/// Load the image buffer of the image regardless of batch parameter
		/// </summary>
		public void LoadBuffer()
		{
			LoadBuffer(false);
		}

		public int GetImageBufferSize(bool isBatch)
		{
			// The single-argument overload defaults to the batch (flat) layout.
			return QuarevelLib.GetImageBufferSize(isBatch, Width, h, RowStride, SamplesPerPixel, BytesPerSample);
		}

		public int GetImageBufferSize()
		{
			return GetImageBufferSize(true);
		}

		public int GetBoundedImageBufferSize(bool isBatch)
		{
			// Only width and height are replaced by boundedSize when it is set, so every slot in
			// the shared buffer gets the same size whatever the photo's real dimensions.
			return QuarevelLib.GetImageBufferSize(isBatch, boundedSize != Size.Empty ? boundedSize.Width : Width, boundedSize != Size.Empty ? boundedSize.Height : Height, RowStride, SamplesPerPixel, BytesPerSample);
		}

		public int GetBoundedImageBufferSize()
		{
			return GetBoundedImageBufferSize(true);
		}

		private void ImportFromJpeg(bool isBatch)
		{
			if (GlobalIndex >= 0)
			{
				// Casting to long before multiplying keeps large offsets from overflowing int;
				// e.g. index 2 with 9,000,000-byte slots gives 18,000,000.
				long offset = GlobalIndex * (long)GetBoundedImageBufferSize(isBatch);
				InteropWrapper.ReadJpegFile(isBatch, photoFileName, w, h, RowStride, spp, globalBuffer, offset);
			}
			else
				bufImage = InteropWrapper.ReadJpegFile(isBatch, photoFileName, w, h, RowStride, spp);
		}

		private void ImportFromTiff(bool isBatch)
		{
			// Four samples become three and two become one before reading, so the buffer is sized
			// and read with one fewer sample per pixel.
			if (spp == 4 || spp == 2)
				spp--;

			if (GlobalIndex >= 0)
			{
				long offset = GlobalIndex * (long)GetBoundedImageBufferSize(isBatch);

				// Slots are sized from the 16-bit layout but will hold 8-bit data once reduced, so
				// the offset is halved: index 3 with 12,000,000-byte slots gives 18,000,000, i.e.
				// three 6,000,000-byte slots.
				if (Load16As8)
					offset /= 2;

				InteropWrapper.ReadTiffFile(isBatch, FileName, w, h, RowStride, spp, BytesPerSample, globalBuffer, offset);
			}
			else
			{
				bufImage = InteropWrapper.ReadTiffFile(isBatch, FileName, w, h, RowStride, spp, BytesPerSample);
			}
			// The 16-to-8 reduction runs after reading, on the private array or in the slot, and
			// ReduceBitDepth then sets bps to 8.
			if (Load16As8)
			{
				ReduceBitDepth(isBatch, 8);
			}
		}

		private void ImportFromPsd(bool isBatch)
		{
			if (GlobalIndex >= 0)
			{
				long offset = GlobalIndex * (long)GetBoundedImageBufferSize(isBatch);
				if (Load16As8)
					offset /= 2;

				InteropWrapper.ReadPsdFile(isBatch, false, photoFileName, info, RowStride, globalBuffer, offset);
			}
			else
			{
				bufImage = InteropWrapper.ReadPsdFile(isBatch, true, photoFileName, info, RowStride);
			}
			
			// HDR PSDs need pixel dimensions before the histogram, because SetHdrHistogram passes
			// PixelDimensions to the native call.
			if (imageFormat == EImageFormatType.PSD_LDR)
			{
				if (Load16As8)
				{
					ReduceBitDepth(isBatch, 8);
				}
			}
			else
			{
				SetHdrPixelDimensions();
				SetHdrHistogram();
			}
		}

		/// <summary>
		/// Needs info to be set, since the reader is given info.FileSize; the matrix step runs only
		/// when RGBW coordinates exist with a positive first value, and GetInToOutMatrix runs only
		/// when GetRgbwToMatrix returns a positive result.
		/// </summary>
		private unsafe void ImportFromHdr()
		{
			// sets buffer
			ImageBuffer = InteropWrapper.GetHdrImage(FileName, w, Height, info.FileSize);

			SetHdrPixelDimensions();
			SetHdrHistogram();

			inToOutMatrix = new float[10];
			int result;
			float[] rgbwMatrix = new float[10];

			if (rgbwCoords != null && rgbwCoords[0] > 0f)
			{
				fixed (float* pInToOut = inToOutMatrix, pMatrix = rgbwMatrix, pRgbw = rgbwCoords)
				{
					result = InteropPM.GetRgbwToMatrix(pRgbw, pMatrix);
					if (result > 0)
						result = InteropPM.GetInToOutMatrix(pMatrix, pInToOut);
				}
			}

			inToOutMatrix[0] = 0f;
		}

		private void ImportFromExr()
		{
			// Four bytes per pixel are allocated up front; the native call fills this buffer and
			// returns min, max and average, which must be stored before the histogram is built.
			bufImage = new byte[Width * Height * 4];
			PixelDimensions = InteropWrapper.GetExrPixelDimensionsAndBuffer(FileName, ImageBuffer);
			SetHdrHistogram();
		}

		private void ImportFromTif32()
		{
			ImageBuffer = InteropWrapper.ReadTif32File(FileName, Width, Height);
			SetHdrPixelDimensions();
			SetHdrHistogram();
		}

		/// <summary>
		/// Internal method.
		/// </summary>
		/// <param name="conversionType"></param>
		/// <param name="outColorSpace"></param>
		/// <param name="colorTemperature"></param>
		public byte[] GetRawBuffer(int conversionType, int outColorSpace, int colorTemperature)
		{
			// In the global path the raw file is converted straight into the shared slot and null
			// is returned; otherwise a private array of XResolution x YResolution x 8 bytes is
			// filled and returned.
			DateTime now = DateTime.Now;
			byte[] theBuffer = null;

			if (GlobalIndex >= 0)
			{
				long offset;

				offset = GlobalIndex * (long)GetBoundedImageBufferSize();
				if (Load16As8)
					offset /= 2;

				MiscUtils.TraceMsg("<*<*<*<*<*Raw Start Offset is: {0} ({1})>*>*>*>*>*", offset, GlobalIndex);

				InteropWrapper.RawConvert(FileName, conversionType, outColorSpace, 
					colorTemperature, info.InfoBuffer, 0, false, GlobalImageBuffer, offset);
			}
			else
			{
				int bufSize = info.XResolution * info.YResolution * 4 * 2;

				theBuffer = new byte[bufSize];

				unsafe
				{
					fixed (byte* pBuf = theBuffer)
					{
						InteropWrapper.RawConvert(FileName, conversionType, outColorSpace, 
							colorTemperature, info.InfoBuffer, 0, true, pBuf);
					}
				}
			}

			// Width and Height are taken from the info after conversion, so the stride and size
			// calls below use the converted dimensions.
			this.Width = info.Width;
			this.Height = info.Height;
			
			MiscUtils.TraceMsg("Raw conversion took: {0}", (DateTime.Now - now).TotalMilliseconds);

			// ReduceBitDepth only works on bufImage or the slot, so the new array is lent to
			// bufImage for the reduction and taken back, now half its length.
			if (Load16As8)
			{
				// Without a global index the reduction works on the photo's own buffer, which is the new one.
				if (GlobalIndex < 0)
					bufImage = theBuffer;
				ReduceBitDepth(true, 8);
				if (GlobalIndex < 0)
					theBuffer = bufImage;
			}

			// The converter writes flat rows of Width x spp samples; FillRowStride lays them out
			// with RowStride spacing, which only the private array needs.
			if (GlobalIndex < 0)
				QuarevelLib.FillRowStride(Width, Height, SamplesPerPixel, this.bps, Width * SamplesPerPixel, RowStride, theBuffer);

			return theBuffer;
		}

		/// <summary>
		/// Internal method.
		/// </summary>
		/// <param name="conversionType"></param>
		public byte[] GetRawBuffer(int conversionType)
		{
			return GetRawBuffer(conversionType, (int)OutputColorSpace, ColorTemperature);
		}

		/// <summary>
		/// Internal method.
		/// </summary>
		public byte[] GetRawBuffer()
		{
			// Low-quality raws always use the preview demosaicing; others use the quality set in
			// the registry.
			EDemosaicingQuality conversionType =
				IsLowQualityRaw
				? EDemosaicingQuality.Preview
				: RegistryAccess.DemosaicingQuality
				;

			return GetRawBuffer((int)conversionType);
		}

		public void SetDefaultColorProfile()
		{
			EColorProfile defName = RegistryAccess.DefaultColorProfile;

			MiscUtils.TraceMsg("*PFN* In SetDefaultColorProfile");

			byte[] profBuffer = QuarevelLib.GetColorProfileBuffer(defName);

			// A null or empty profile from the library leaves any existing profile and its length
			// untouched.
			if (profBuffer != null && profBuffer.Length > 0)
			{
				iccProfile = profBuffer;
				profileLen = profBuffer.Length;
				MiscUtils.TraceMsg("*PFN* Loaded Profile:\n{0}", MiscUtils.DumpArray(iccProfile));
			}	
				
			MiscUtils.TraceMsg("*PFN* Out of SetDefaultColorProfile");
		}

		/// <summary>
		/// Order matters: registry defaults first, the default profile only when info was already
		/// fetched, then fresh info for the raw format, conversion, optional CA and noise
		/// reduction, and finally rotation for flip values 5 and 6. Only SystemException-derived
		/// errors are wrapped in CantOpenImageException; others pass through unchanged.
		/// </summary>
		private void ImportFromRaw()
		{
			try
			{
				ColorTemperature = RegistryAccess.DefaultWhiteBalance;
				OutputColorSpace = RegistryAccess.DefaultColorProfile;

				MiscUtils.TraceMsg("Before gcpb");
				
				if (info != null)
					SetDefaultColorProfile();
				
				MiscUtils.TraceMsg("Before Get Raw Buff");

				info = QuarevelLib.GetImageFileInfo(FileName, ImageFormat);

				bufImage = GetRawBuffer();

				if (RegistryAccess.RawCorrectCA)
				{
					if (progNotifier != null)
						progNotifier.SetProgress(LocalText.TextTxtReduceCA, 0, 1);

					// The CA correction is told the data is 16 bits, so it strides rows by
					// RowStride times BytesPerSample.
					ReduceCA(16);
				}

				if (RegistryAccess.RawReduceNoise != ENoiceReductionMode.Off)
				{
					if (progNotifier != null)
						progNotifier.SetProgress(LocalText.TextTxtReduceNoise, 0, 1);

					// The registry strength is a percentage, so 50 becomes 0.5.
					ReduceNoise2(RegistryAccess.RawReduceNoiseStrenth / 100.0f);
				}

				int flip = Flip;
				bool isV = (flip == 5 || flip == 6);

				if (isV)
				{
					// Flip 5 is turned by 270 degrees and flip 6 by 90, and the size is swapped to
					// match the rotated buffer.
					ImageBuffer = InteropWrapper.GetRotatedLdr(this, flip == 5 ? 270 : 90);
					Size = new Size(Height, Width);
				}
			}
			catch (SystemException ex)
			{
				throw new Misc.Exceptions.CantOpenImageException(
					Misc.Exceptions.CantOpenImageException.ELoadingImageError.RawConversionFailed, ex);
			}
		}

		public static PhotoImage GetLowQualityRaw(string fileName)
		{
			// The buffer is not loaded in the constructor, so the low-quality flag can be set
			// before conversion picks its demosaicing quality.
			PhotoImage rawImg = new PhotoImage(fileName, false);
			rawImg.IsLowQualityRaw = true;
			rawImg.LoadBuffer();
			return rawImg;
		}

		/// <summary>
		/// Acts only on a photo in the global buffer; a private buffer is left as it is. The
		/// rotation goes into a temporary block of Width x Height x spp x bytes per sample (e.g.
		/// 4000 x 3000 x 3 x 1 = 36,000,000), is copied back only on a positive result, and the
		/// block is freed in the finally clause.
		/// </summary>
		public void UnFlip(int flipAngle)
		{
			DateTime now = DateTime.Now;
			
			if (GlobalIndex >= 0)
			{
				long offset = GlobalIndex * (long)GetBoundedImageBufferSize();
				int bps = BitsPerSample;

				int bsize = Width * Height * SamplesPerPixel * (bps >> 3);

				PBuffer buf = MemoryManager.AllocMem(bsize, false);

				try
				{
					if (buf != null)
					{
						int res = InteropPM.pm_rotate(flipAngle, Width, Height, SamplesPerPixel, bps, globalBuffer, offset, buf, 0);
						if (res > 0)
						{
							InteropPM.CopyMem(buf, 0, bsize, globalBuffer, offset);
						}
					}

					Size = new Size(Height, Width);
				}
				finally
				{
					MemoryManager.FreeMem(buf);
				}

				MiscUtils.TraceMsg("Unflip took: {0}", DateTime.Now - now);
			}
		}

		private void ImportFromUnknown()
		{
			throw new Misc.Exceptions.UknownFileTypeException(LocalText.TextMsgErrBadFileType);
		}
		#endregion

		#region Internal Library-Save Methods

		// Physical Internal Methods

		private int[] GetSaveInfoBuffer()
		{
			// Sixty ints for the native writers: 0-3 width, height, spp and bps (8 when From16To8
			// was called), 4-5 DPI, 6 profile length, 7 a flag set to 1 for 8-bit saving, 10
			// orientation; all others stay zero.
			int[] infoBuffer = new int[60];

			infoBuffer[0] = w;
			infoBuffer[1] = h;
			infoBuffer[2] = spp;
			infoBuffer[3] = bps;
			if (bpsSave == 8)
				infoBuffer[3] = bpsSave;

			// A DPI under 72 is replaced by 300, and the field itself keeps the new value.
			if (dpi < 72)
				dpi = 300;

			infoBuffer[4] = dpi;
			infoBuffer[5] = dpi;
			infoBuffer[6] = ProfileLen;
			infoBuffer[7] = 0;

			if (bpsSave == 8)
				infoBuffer[7] = 1;

			infoBuffer[10] = orientation;

			return infoBuffer;
		}

		private float[] GetToneMappingSettings()
		{
			if (ToneMappingSettings != null)
				return ToneMappingSettings;

			return new float[19];
		}
		// Nor Private Methods

		public void From16To8()
        {
            // Only marks the next save as 8-bit; the pixels and bps are left unchanged.
            bpsSave = 8;
        }

		private void AddIptcKeyword(string strKeyword)
		{
			// New length is the old one plus 5 plus the keyword length, with 7 more when no IPTC
			// data exists yet; e.g. empty IPTC and a three-letter keyword give 15. The buffer,
			// length and counter change only on a non-null result.
			int size = this.IptcLen + 5 + strKeyword.Length;

			if (this.IptcLen == 0)
				size += 7;

			byte[] result = InteropWrapper.AddIptcKeyword(this.iptcBuffer, this.iptcLen, size, strKeyword);

			if (result != null)
			{
				this.IptcBuffer = result;
				this.IptcLen = size;
				this.keywordAdded++;
			}
		}

		#region SaveAsScreenFormat Methods
		public bool SaveAsJpeg()
		{
			MiscUtils.TraceMsg("*PFN* In SaveAsJpeg");

			if (MiscUtils.StringIsSet(RegistryAccess.TagKeyword) && keywordAdded == 0)
				AddIptcKeyword(RegistryAccess.TagKeyword);

			// Channel order is swapped before writing and swapped back afterwards, so the
			// in-memory layout is the same once the method returns.
			if (spp > 1)
				InteropWrapper.BgrToRgb(w, h, RowStride, spp, bps, ImageBuffer);

			float[] tmparams = GetToneMappingSettings();
			
			MiscUtils.TraceMsg("tmparams={0}", MiscUtils.DumpArray(tmparams));

			MiscUtils.TraceMsg("*PFN* About to write Jpeg Profile is:\n{0}", MiscUtils.DumpArray(IccProfile));

			// Success means the native writer returned a positive value.
			bool res = InteropWrapper.WriteJpeg(
				photoFileName,
				RegistryAccess.JpegQuality,
				GetSaveInfoBuffer(),
				RowStride,
				IccProfile,
				ExifBuffer,
				GpsBuffer,
				IptcLen,
				IptcBuffer,
				this.processingMethod,
				tmparams,
				ImageBuffer) > 0;

			if (spp > 1)
				InteropWrapper.BgrToRgb(w, h, RowStride, spp, bps, ImageBuffer);

			return res;
		}

		public bool SaveAsTiff()
		{
			MiscUtils.TraceMsg("In SaveAsTiff, spp={0} fileName={1}", spp, FileName);

			if (MiscUtils.StringIsSet(RegistryAccess.TagKeyword) && keywordAdded == 0)
				AddIptcKeyword(RegistryAccess.TagKeyword);

			if (spp > 1)
				InteropWrapper.BgrToRgb(w, h, RowStride, spp, bps, ImageBuffer);

			int[]   saveInfo = GetSaveInfoBuffer();
			
			MiscUtils.TraceMsg("save info buf={0}", MiscUtils.DumpArray(saveInfo));

			float[] tmParams = GetToneMappingSettings();

			MiscUtils.TraceMsg("tmparams={0}", MiscUtils.DumpArray(tmParams));

			MiscUtils.TraceMsg("tmparams={0}", MiscUtils.DumpArray(tmParams));

			// The byte stride follows the bit depth being saved: RowStride 6000 at 16 bits gives
			// 12000, and after From16To8 gives 6000.
			bool res = InteropWrapper.Buf2Tif(
				ImageBuffer, saveInfo,
				RowStride * (saveInfo[3] >> 3),					// Row stride in byte(s).
				IccProfile, ExifBuffer, GpsBuffer, IptcLen, IptcBuffer, (int)tmParams[18], tmParams, xmpData, photoFileName) > 0;

			MiscUtils.TraceMsg("After Buf2Tif");
			
			if (spp > 1)
				InteropWrapper.BgrToRgb(w, h, RowStride, spp, bps, ImageBuffer);

			MiscUtils.TraceMsg("Exiting SaveAsTiff");
			
			return res;
		}
		
		public bool SaveAsBmp()
		{
			if (spp > 1)
				InteropWrapper.BgrToRgb(w, h, RowStride, spp, bps, ImageBuffer);

			bool result = InteropWrapper.WriteBmp(photoFileName, w, h, RowStride, spp, bps, ImageBuffer) > 0;

			if (spp > 1)
				InteropWrapper.BgrToRgb(w, h, RowStride, spp, bps, ImageBuffer);

			return result;
		}
		#endregion

		public bool SaveAsRgbe()
		{
			int[] exifToSave = ExifBuffer != null ? ExifBuffer : new int[60];
				
			float [] rgbwCoordsToSave = rgbwCoords != null ? rgbwCoords : new float[7];
				
			byte[] profName = new byte[32];
			bool res = false;
			
			// The 32-byte profile name is filled only when an ICC profile is present; otherwise it
			// is written as zeros.
			if (profileLen > 0 && iccProfile != null)
				res = InteropWrapper.GetProfileName(profileLen, iccProfile, profName) > 0;
			
			res = InteropWrapper.WriteRgbe(photoFileName, w, h, exifToSave, rgbwCoordsToSave, profName, ImageBuffer) > 0;

			return res;
		}

		public bool SaveAsExr(bool compress)
		{
			// Passes 4 to the writer when compress is set and 3 otherwise.
			return InteropWrapper.WriteExr(photoFileName, w, h, compress ? 4 : 3, ImageBuffer) > 0;
		}

		public bool SaveAsFloatingPointTiff()
		{
			return InteropWrapper.WriteFloatingPointTiff(photoFileName, w, h, ImageBuffer) > 0;
		}

		public bool Save(EImageFormatType format)
		{
			// PSD, raw and unknown formats have no writer here and throw UknownFileTypeException.
			switch (format)
			{
				case EImageFormatType.JPEG:
					return SaveAsJpeg();
				case EImageFormatType.TIFF:
					return SaveAsTiff();
				case EImageFormatType.BMP:
					return SaveAsBmp();
				case EImageFormatType.HDR:
					return SaveAsRgbe();
				case EImageFormatType.EXR:
					return SaveAsExr(true);
				case EImageFormatType.TIFF32:
					return SaveAsFloatingPointTiff();
				default:
					throw new Misc.Exceptions.UknownFileTypeException(LocalText.TextMsgErrBadFileType);
			}
		}

		public bool Save()
		{
			return Save(ImageFormat);
		}
		#endregion

		#region Hdr Pixel Dimentions / Histogram

		/// <summary>
		/// PixelDimensions must already hold min, max and average, since the histogram is built
		/// with them.
		/// </summary>
		public void SetHdrHistogram()
		{
			if (GlobalIndex >= 0)
			{
				long offset = GlobalIndex * (long)GetImageBufferSize(true);
				histogram = InteropWrapper.GetHdrHistogram(Width, Height, globalBuffer, offset, PixelDimensions);
			}
			else
				histogram = InteropWrapper.GetHdrHistogram(Width, Height, this.ImageBuffer, this.PixelDimensions);
		}

		public float[] GetInfoHdrHisto()
		{
			// Returns null until a histogram has been built.
			if (histogram == null)
				return null;

			return InteropWrapper.GetInfoHdrHisto(PixelDimensions, BitsPerSample, histogram);
		}

		public void SetHdrPixelDimensions()
		{
			float[] pixelDimensions = null;

			if (GlobalIndex >= 0)
			{
				long offset = GlobalIndex * (long)GetImageBufferSize(true);
				pixelDimensions = InteropWrapper.GetHdrPixelDimensions(w, Height, globalBuffer, offset);
			}
			else
				pixelDimensions = InteropWrapper.GetHdrPixelDimensions(w, Height, ImageBuffer);

			// A null result from the native call becomes a CantOpenHdrException, leaving the
			// stored pixel dimensions as they were.
			if (pixelDimensions == null)
				throw new Misc.Exceptions.CantOpenHdrException(Misc.Exceptions.CantOpenHdrException.EErrorType.Generic,
					Misc.Exceptions.CantOpenHdrException.ExceptionLocation.SetHdrPixelDimensions);

			this.PixelDimensions = pixelDimensions;

		}
		#endregion

		#region Static Methods

		/// <summary>
		/// Exact, case-sensitive match; GetProbableFileFormat lowercases the extension before
		/// calling.
		/// </summary>
		private static bool ListHasElement(string elem, string[] list)
		{
			foreach(string str in list)
				if (str == elem)
					return true;
			return false;
		}

		/// <summary>
		/// Get the likely file format from the extension of the file.
		/// </summary>
		/// <param name="fileName">The name of the file</param>
		/// <returns>The format</returns>
		public static EImageFormatType GetProbableFileFormat(string fileName)
		{
			// Only the text after the last dot counts, so "a.b.JPG" is looked up as "jpg" and a
			// name with no dot is Unknown. The lists are tried in order, so the first one
			// containing the extension wins; PSD is always reported as LDR here and refined later
			// by SetFileInfo.
			EImageFormatType theFileType = EImageFormatType.Unknown;
			
			string[] temp = fileName.Split(".".ToCharArray());
			
			if (temp != null && temp.Length > 1)
			{
				string extension = temp[temp.Length-1].ToLower();

				if (ListHasElement(extension, QuarevelConstants.JpegExtensions))
					theFileType = EImageFormatType.JPEG;
				else if (ListHasElement(extension, QuarevelConstants.TiffExtensions))
					theFileType = EImageFormatType.TIFF;
				else if (ListHasElement(extension, QuarevelConstants.PsdExtensions))
					theFileType = EImageFormatType.PSD_LDR;
				else if (ListHasElement(extension, QuarevelConstants.HdrExtensions))
					theFileType = EImageFormatType.HDR;
				else if (ListHasElement(extension, QuarevelConstants.ExrExtensions))
					theFileType = EImageFormatType.EXR;
				else if (ListHasElement(extension, QuarevelConstants.RawExtensions))
					theFileType = EImageFormatType.Raw;
				else if (ListHasElement(extension, QuarevelConstants.BmpExtensions))
					theFileType = EImageFormatType.BMP;
			}

			return theFileType;
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// The native GetRawInfo fills a sixty-int info block; the file is treated as raw only when
		/// element 10 equals 45.
		/// </summary>
		private bool TifIsRaw(string fileName)
		{
			int[] info = new int[60];

			unsafe
			{
				fixed (int* theInfo = info)
				{
					float[] rgbw = new float[13];

					fixed (float * prgbw = rgbw)
						InteropPM.GetRawInfo(fileName, prgbw, theInfo);
				}
			}

			return info[10] == 45;
		}


		/// <summary>
		/// The format guessed from the extension can become Raw (TIFF when the registry allows it),
		/// PSD_HDR or TIFF32 (32 bits per sample), or Unknown when no info can be read; every field
		/// and buffer here is copied from that info.
		/// </summary>
		public void SetFileInfo()
		{			
			MiscUtils.TraceMsg("About to guess format");

			// Retreive the likely file type from its extension
			imageFormat = GetProbableFileFormat(photoFileName);

			MiscUtils.TraceMsg("Format is {0}", (int)imageFormat);

			if (imageFormat == EImageFormatType.TIFF && RegistryAccess.ConsiderTiffAsRaw)
			{
				if (TifIsRaw(photoFileName))
					imageFormat = EImageFormatType.Raw;
			}
			
			MiscUtils.TraceMsg("Before info");

			if (imageFormat != EImageFormatType.Unknown)
			{
				info = QuarevelLib.GetImageFileInfo(photoFileName, imageFormat);

				if (info != null)
				{
					Width = info.Width;
					Height = info.Height;
					SamplesPerPixel = info.SamplesPerPixel;
					BitsPerSample = info.BitsPerSample;

					// Raw files always get 300 DPI; other formats take the horizontal resolution
					// from the file.
					DPI = IsRaw ? 300 : info.XResolution;
					Orientation = info.Orientation;
					Flip = info.Flip;

					rgbwCoords = info.RgbwCoords;

					exifBuffer = info.ExifBuffer;
					gpsBuffer = info.GpsBuffer;
					iccProfile = info.IccProfile;
					iptcBuffer = info.IptcBuffer;

					ProfileLen = info.IccProfileLength;
					IptcLen = info.IptcLen;

					xmpData = null;

					if (info.ExifInfo.EmbeddedXmpLength > 0)
					{
						// The buffer is one byte longer than the embedded length; any non-negative
						// extraction result keeps it as xmpData and then tries to read lens data
						// into a 64-byte buffer, kept only on a positive result.
						byte[] xmpBuffer = new byte[info.ExifInfo.EmbeddedXmpLength + 1];
						int result = -1;

						unsafe
						{
							fixed (byte* pXmp = xmpBuffer)
							{
								result = InteropPM.ExtractXmp(FileName, info.ExifInfo.EmbeddedXmpLength, info.ExifInfo.EmbeddedXmpOffset, pXmp);

								switch (result)
								{
									case 1:
									case 2:
									case 10:
									case 11:
										processingMethod = result;
										break;
								}


								if (result >= 0)
								{
									xmpData = xmpBuffer;

									byte[] lenInfoBuffer = new byte[64];

									fixed (byte* pLensInfo = lenInfoBuffer)
									{
										result = InteropPM.GetSettingsFromXmp(100, xmpData.Length, pXmp, pLensInfo, null);

										if (result > 0)
										{
											lensInfo = lenInfoBuffer;
										}
									}
								}
							}
						}
					}

					KeywordAdded = 0;

					// Check HDR PSD or LDr PSD
					if (imageFormat == EImageFormatType.PSD_LDR)
					{
						// A PSD with 32 bits must be an HDR
						if (info.BitsPerSample == 32)
							imageFormat = EImageFormatType.PSD_HDR;
					}
					// Check hdr Tiff or ldr tif
					if (imageFormat == EImageFormatType.TIFF)
					{
						// A Tiff with 32 bits must be an HDR
						if (info.BitsPerSample == 32)
							imageFormat = EImageFormatType.TIFF32;
					}
				}
				else
				{
					imageFormat = EImageFormatType.Unknown;
				}
			}
		}
		#endregion

		#region Create Image
		public Bitmap GetAsBitmap()
		{
			return GetAsBitmap(false);
		}

		public Bitmap GetAsBitmap(bool isFlat)
		{
			// Three or more samples use 24-bit RGB; one sample uses an 8-bit indexed format.
			System.Drawing.Imaging.PixelFormat bitmapPixelFormat = System.Drawing.Imaging.PixelFormat.Format24bppRgb;

			// One byte a grey sample: an 8-bit indexed bitmap whose palette is the grey ramp.
			if (SamplesPerPixel == 1)
				bitmapPixelFormat = System.Drawing.Imaging.PixelFormat.Format8bppIndexed;

			Bitmap bmp = new Bitmap(Width, Height, bitmapPixelFormat);
			if (SamplesPerPixel == 1)
			{
				System.Drawing.Imaging.ColorPalette palette = bmp.Palette;
				// Each palette index i maps to grey (i, i, i), so the byte values show directly as
				// grey levels.
				for (int i = 0; i < 256; i++)
					palette.Entries[i] = Color.FromArgb(i, i, i);
				bmp.Palette = palette;
			}
			
			Rectangle theDrawingRect = new Rectangle(0,0,Width,Height);

			System.Drawing.Imaging.BitmapData bitmapHandler = bmp.LockBits(theDrawingRect, System.Drawing.Imaging.ImageLockMode.WriteOnly, bitmapPixelFormat);
			
			// Depths other than 8 and 16 bits copy nothing into the bitmap.
			if (BitsPerSample == 8)
			{
				if (isFlat)
				{
					int offsetBuf = 0;						// Offset from the source buffer

					int rowSizeContent = Width * spp;

					long offsetPtr = 0;

					for (int rowNum = 0; rowNum < Height; rowNum++)
					{
						// The input buffer is not padded,
						// so it needs to be copied row by row.
						// The bitmap handler keeps its padding.
						Marshal.Copy(ImageBuffer, offsetBuf, 
							new IntPtr(bitmapHandler.Scan0.ToInt64() + offsetPtr), rowSizeContent);
						offsetBuf += rowSizeContent;
						offsetPtr += bitmapHandler.Stride;
					}
				}
				else
					Marshal.Copy(ImageBuffer, 0, bitmapHandler.Scan0, Math.Min(ImageBuffer.Length, bitmapHandler.Stride * bmp.Height));
			}
			else if (BitsPerSample == 16)
			{
				unsafe
				{
					byte* p16BitsBuffer = (byte*) bitmapHandler.Scan0.ToPointer();
					// Takes every second byte starting at index 1, the high byte of each
					// little-endian 16-bit sample, and writes them contiguously.
					for (int i = 0; i < (bufImage.Length / 2); i++)
					{
						p16BitsBuffer[i] = bufImage[i * 2 + 1];
					}
				}
			}

			bmp.UnlockBits(bitmapHandler);

			return bmp;
		}

		public Size GetPreviewSize(int maxWidth, int maxHeight)
		{
			// Landscape images take maxWidth and scale the height; others take maxHeight and scale
			// the width, so only one bound is applied. E.g. 6000 x 4000 into 800 x 600 gives 800 x
			// 533, and 4000 x 6000 gives 400 x 600.
			int displayW = maxWidth;
			int displayH = maxHeight;

			float ratio = (float) this.Height / this.Width;

			if (Width > Height)
				displayH = (int) (ratio * displayW);
			else
			{
				ratio = 1.0f / ratio;
				displayW = (int) (ratio * displayH);

			}

			return new Size(displayW, displayH);
		}

		public PhotoImage GetRawpreviewImage(int maxWidth, int maxHeight, int temperature)
		{
			int flip = Flip;
			bool isV = (flip == 5) || (flip == 6);

			Size previewSize = GetPreviewSize(maxWidth, maxHeight);

			// For flip 5 or 6 the preview is built with swapped dimensions, decoded in that
			// orientation, rotated, and swapped back, so the returned image is upright at
			// previewSize.
			PhotoImage prevImg = new PhotoImage(
				isV ? previewSize.Height : previewSize.Width,
				isV ? previewSize.Width :  previewSize.Height,
				SamplesPerPixel,
				8);

			prevImg.ImageBuffer = GetRawPreviewBuffer(previewSize.Width, previewSize.Height, temperature, isV);

			if (isV)
			{
				prevImg.ImageBuffer = 
					InteropWrapper.GetRotatedLdr(prevImg, flip == 5 ? 270 : 90);
				
				prevImg.Size = new Size(prevImg.Height, prevImg.Width);
			}

			// The info and profile objects are shared with this photo, not copied.
			prevImg.Info = this.Info;
			prevImg.IccProfile = this.IccProfile;
			prevImg.ProfileLen = this.ProfileLen;

			return prevImg;
		}

		public Bitmap GetPreview(int maxWidth, int maxHeight, int temperature)
		{
			Bitmap previewImg = null;
			
			Size previewSize = GetPreviewSize(maxWidth, maxHeight);
			// Zoom factor from source to preview width, e.g. 6000 / 800 = 7.5.
			float ratio = (float) Width / previewSize.Width;

			previewImg = new Bitmap(previewSize.Width, previewSize.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

			System.Drawing.Imaging.BitmapData bitmapHandler = previewImg.LockBits(
				new Rectangle(new Point(0,0), previewImg.Size),
				System.Drawing.Imaging.ImageLockMode.WriteOnly,
				previewImg.PixelFormat);
			
			if (IsLdr)
			{
				// Temporary load the image data
				bool isAlready = HasBuffer;
				int glob = -1;
				if (!isAlready)
				{
					glob = GlobalIndex;
					GlobalIndex = -1;
					LoadBuffer();
				}
				
				// Read data
				unsafe
				{
					fixed (byte* imgBuf = ImageBuffer)
					{
						InteropPM.ZoomImage(ratio,
										Width, Height, RowStride,
										previewSize.Width, previewSize.Height, bitmapHandler.Stride,
										spp, bps,
										imgBuf, bitmapHandler.Scan0);
					}
				}

				// Clear data
				if (!isAlready)
				{
					RemoveBuffer();
					GlobalIndex = glob;
				}
			}
			else
			{
				// Read & normalize data

				if (IsRaw)
				{
					int[] position = new int[60];
					position[ 0] = Width;
					position[ 1] = Height;
					position[ 2] = previewSize.Width;
					position[ 3] = previewSize.Height;
					position[ 4] = 0;
					position[ 5] = 0;
					position[ 6] = 0;
					position[ 7] = 0 ;
					position[ 8] = 0;
					
					unsafe
					{
						fixed (int* pos = position)
						{
							InteropPM.ReadRawFile(this.FileName, 2, 0, temperature, pos, bitmapHandler.Scan0);
						}
					}
				}
				else if (IsHdr)
				{
					// An HDR buffer loaded here only for the preview is removed again afterwards;
					// the pixels are first mapped to 8 bits by ReproduceRgbe and then zoomed as
					// 8-bit data.
					bool wasLoaded = HasBuffer;

					if (!wasLoaded)
						LoadBuffer();

					// Extract pixels
					byte[] prevBuf = new byte[Height * RowStride * spp];
					unsafe
					{
						fixed (byte* pBuf = ImageBuffer, pRes = prevBuf)
						{
							InteropPM.ReproduceRgbe(
								Width, 
								Height, 
								RowStride, 
								PixelAverage,
								pBuf, pRes);
							
							InteropPM.ZoomImage(ratio,
								Width, Height, RowStride,
								previewSize.Width, previewSize.Height, bitmapHandler.Stride,
								spp, 8,
								pRes, bitmapHandler.Scan0);
						}
					}
					
					if (!wasLoaded)
						RemoveBuffer();
				}
			}

			previewImg.UnlockBits(bitmapHandler);

			return previewImg;
		}

		public Bitmap GetPreview(int maxWidth, int maxHeight)
		{
			return GetPreview(maxWidth, maxHeight, RegistryAccess.DefaultWhiteBalance);
		}

		public PhotoImage GetThumbnailImage()
		{
			PhotoImage thumb = null;
			byte[] res = null;

			if (info != null 
				&& info.ExifBuffer != null 
				&& info.ExifBuffer.Length > 16
				&& info.ExifBuffer.Length > 17)
			{
				// Exif elements 16 and 17 give the thumbnail's file offset and length; it is read
				// only when the offset is positive, the length exceeds 32 bytes and the data fits
				// inside the file.
				int offset = info.ExifBuffer[16];
				int tiffLength = info.ExifBuffer[17];

				if (offset > 0 && tiffLength > 32)
				{
					FileStream file = null;

					try
					{
						file = new FileStream(FileName, FileMode.Open, FileAccess.Read);

						// The thumbnail must lie entirely within the file
						if ((long)offset + tiffLength > file.Length)
							return null;

						byte[] buf = new byte[tiffLength];

						file.Seek(offset, SeekOrigin.Begin);
				
						int buf_width = 0;
						int buf_height = 0;

						if (file.Read(buf, 0, tiffLength) == tiffLength)
						{
							// The data must begin with the JPEG start-of-image marker (255, 216)
							// and end with the end-of-image marker (255, 217).
							if (buf[0] == 255
								&& buf[1] == 216
								&& buf[tiffLength-2] == 255
								&& buf[tiffLength-1] == 217)
							{
								unsafe
								{
									fixed (byte* bufPtr = buf)
									{
										// The first pass, with mode 1, only reports width and
										// height; the buffer is then allocated with a three-sample
										// stride, and the second pass decodes into it. Any failure
										// along the way returns null.
										int isOk = InteropPM.ReadJpgThumbnail(bufPtr, tiffLength, 1, ref buf_width, ref buf_height, 0, null);
										if (isOk > 0)
										{
											// Found buf_width, buf_height, th_rowsize
											// We allocate the image buffer
											int rowS = QuarevelLib.CalcRowStride(buf_width, 3);
											res = InteropWrapper.AllocateImageBuffer(false, buf_width, buf_height, rowS, 3, 1);	// 1 byte per pixels
											
											fixed (byte* resBuf = res)
											{
												isOk = InteropPM.ReadJpgThumbnail(bufPtr, tiffLength, 0, ref buf_width, ref buf_height, rowS, resBuf);
											}
											
											if (isOk > 0)
											{
												thumb = new PhotoImage(buf_width, buf_height, 3, 8,
													EImageFormatType.JPEG, EPhotoImageType.LDR);

												thumb.ImageBuffer = res; 
											}
										}
									}
								}
							}
						}
					}
					finally
					{
						if (file != null)
							file.Close();
					}
				}
			}

			return thumb;
		}
		#endregion

		public byte[] GetProfileTransformedBuffer(string profileName)
		{
			// When a condition fails or a profile or transform cannot be opened, the photo's own
			// array is returned rather than a copy.
			byte[] rBuff = ImageBuffer;

			if (ProfileLen > 0
				&& iccProfile != null
				&& SamplesPerPixel == 3
				&& MiscUtils.StringIsSet(profileName))
			{
				// There no report to user in case of error, or image without profile
				// anyway
				InteropPM.Cms.ErrorAction(EIccErrorAction.LCMS_ERROR_IGNORE);

				int srcProfile;
				unsafe
				{
					fixed (byte* pSrcProf = IccProfile)
					{
						srcProfile = InteropPM.Cms.OpenProfileFromMem(pSrcProf, profileLen);
					}
				}
				if (srcProfile > 0)
				{
					int dstProfile = InteropPM.Cms.OpenProfileFromFile(profileName, "r");
					if (dstProfile > 0)
					{
						int transform = InteropPM.Cms.CreateTransform(
							srcProfile, (int)EIccTypes.TYPE_BGR_8,
							dstProfile, (int)EIccTypes.TYPE_BGR_8, 0, 0);

						if (transform > 0)
						{
							// The display copy is transformed; the photo's own pixels stay as they are.
							rBuff = new byte[ImageBuffer.Length];
							unsafe
							{
								fixed (byte* pBuff = ImageBuffer, pRBuff = rBuff)
								{
									int offset = 0;

									for (int i = 0; i < this.Height; i++)
									{
										// Each row is transformed for Width pixels, with offsets
										// advancing by RowStride so row padding is skipped.
										InteropPM.Cms.DoTransform(transform, pBuff + offset, pRBuff + offset, Width);
										offset += RowStride;
									}
								}
							}
						}
					}
				}
			}

			return rBuff;
		}

		public byte[] GetProfileTransformedBuffer()
		{
			return GetProfileTransformedBuffer(QuarevelLib.GetDefaultDisplayProfileName());
		}

		/// <summary>
		/// Remove the image buffer
		/// </summary>
		public void RemoveBuffer()
		{
			if (bufImage != null)
			{
				// The collection is aimed at the generation the dropped array was in.
				int gen = System.GC.GetGeneration(bufImage);
				bufImage = null;
				System.GC.Collect(gen);
			}
		}

		#region IDisposable Members

		public void Dispose()
		{
			// Also disposes the info and drops the metadata buffers, then collects, waits for
			// finalizers, and collects again so finalized objects are reclaimed too.
			if (this.HasBuffer)
				RemoveBuffer();

			if (info != null)
				info.Dispose();
			

			exifBuffer = null;
			rgbwCoords = null;
			iptcBuffer = null;
			gpsBuffer = null;
			iccProfile = null;
			histogram = null;

			GC.Collect();
			GC.WaitForPendingFinalizers();
			GC.Collect();
		}

		#endregion

		public Color GetPixel(int x, int y)
		{
			// Range Check
			if (x < Width && y < Height)
			{
				// Only the upper bounds are checked; the three bytes at the pixel are read in
				// buffer order as red, green and blue, and out-of-range pixels give Black.
				int bufferIndex = y * RowStride + x * SamplesPerPixel;
				return Color.FromArgb(
					((int)ImageBuffer[bufferIndex++]),
					((int)ImageBuffer[bufferIndex++]), 
					((int)ImageBuffer[bufferIndex++]));
			}

			return Color.Black;
		}

		public override string ToString()
		{
			return ShortFileName;
		}

		public void ResizeQuickly(Size newSize)
		{
			// A width under 1 leaves the image unchanged; otherwise the zoom factor is old width
			// over new width, e.g. 6000 to 1500 gives 4.0, and the new stride comes from
			// CalcRowStride.
			if (newSize.Width < 1)
				return;
			byte[] res = InteropWrapper.GetZoomedImage((float)Width / (float)newSize.Width, Width, Height, RowStride, newSize.Width, newSize.Height, QuarevelLib.CalcRowStride(newSize.Width, SamplesPerPixel), SamplesPerPixel,
				this.BitsPerSample, ImageBuffer);

			RemoveBuffer();

			ImageBuffer = res;
			Size = newSize;
		}

		public void Resize(Size newSize, bool directlyFromFile)
		{
			byte[] oldBuffer = ImageBuffer;
			byte[] res = null;

			MiscUtils.TraceMsg("rr.1 {0} {1}", newSize, directlyFromFile);

			// Only an HDR photo with an existing file can skip loading its buffer, because its
			// preview is read straight from the file.
			bool canZoomFromFile = directlyFromFile 
				&& photoFileName != null 
				&& File.Exists(photoFileName)
				&& IsHdr;

			MiscUtils.TraceMsg("rr.2 {0} {1}", HasBuffer, canZoomFromFile);

			if (!HasBuffer && !canZoomFromFile)
				LoadBuffer();

			MiscUtils.TraceMsg("rr.3");

			if (IsLdr)
			{
				MiscUtils.TraceMsg("rr.31");

				res = InteropWrapper.GetResizedImage(this, newSize.Width, newSize.Height);
			}
			else if (IsHdr)
			{
				MiscUtils.TraceMsg("rr.4");
				// HDR results use four bytes per pixel; the file is read when it exists, otherwise
				// the preview is taken from the loaded buffer.
				res = new byte[newSize.Width * newSize.Height * 4];

				MiscUtils.TraceMsg("rr.5");

				unsafe
				{
					fixed (byte* pres = res)
					{
						MiscUtils.TraceMsg("rr.6 {0}", photoFileName);

						MiscUtils.TraceMsg(this.GetDebugDump());

						if (photoFileName != null && File.Exists(photoFileName))
							InteropPM.Read_Preview_RGBE(Width, Height, newSize.Width, newSize.Height, photoFileName, pres);
						else
						{
							MiscUtils.TraceMsg("rr.7");

							fixed (byte* srcBuf=ImageBuffer)
							{
								InteropPM.Extract_Preview(
									0,
									Width, Height, SamplesPerPixel, RowStride,
									QuarevelLib.CalcRowStride(newSize.Width, SamplesPerPixel), newSize.Width, newSize.Height,
									srcBuf, pres);
							}
						}

						MiscUtils.TraceMsg(this.GetDebugDump());
					}
				}
			}

			MiscUtils.TraceMsg("rr.8");

			// The size changes before the new buffer is set; the old buffer's generation is then
			// collected.
			Size = newSize;
			MiscUtils.TraceMsg("rr.9");
			ImageBuffer = res;

			MiscUtils.TraceMsg("rr.10");
			// Force the garbage to collect the original buffer
			if (oldBuffer != null)
			{
				MiscUtils.TraceMsg("rr.11");
				int gen = System.GC.GetGeneration(oldBuffer);
				MiscUtils.TraceMsg("rr.12");
				oldBuffer = null;
				MiscUtils.TraceMsg("rr.13");
				System.GC.Collect(gen);
			}

		}

		public void Resize(Size newSize)
		{
			Resize(newSize, true);
		}
		/// <summary>
		/// Only 16 to 8 bits is supported; anything else throws. A private buffer keeps the high
		/// byte of each sample, halving its length; a slot is reduced in place by the native call
		/// at half the 16-bit offset. bps is updated last.
		/// </summary>
		public void ReduceBitDepth(bool isBatch, int newBps)
		{
			if (bps != 16 || newBps != 8)
				throw new Exception("Invalid usage for ReduceBitDepth");

			int rowStride = isBatch ? w * spp : RowStride;
			long offset = (GlobalIndex * (long)GetImageBufferSize(isBatch)) / 2;

			// A photo holding its own buffer (no global index) is reduced in that buffer: the high byte of each sample.
			if (GlobalIndex < 0)
			{
				byte[] reduced = new byte[bufImage.Length / 2];
				for (int i = 0; i < reduced.Length; i++)
					reduced[i] = bufImage[2 * i + 1];
				bufImage = reduced;
			}
			else
				InteropPM.from16to8(w, h, spp, rowStride * 2, globalBuffer, offset);

			bps = newBps;
		}

		public void Rescale(Size maxSize)
		{
			int newW, newH;

			// Landscape and square images take maxSize.Width; portrait ones take maxSize.Height.
			// E.g. 3000 x 4000 with height 800 gives an aspect of 0.75 and 600 x 800; the cast
			// truncates.
			float rapp = (float) Width / Height;

			if (rapp >= 1.0f)
			{
				newW = maxSize.Width;
				newH = (int) (newW / rapp);
			}
			else
			{
				newH = maxSize.Height;
				newW = (int) (newH* rapp);
			}

			Resize(new Size(newW, newH));
		}

		public void SetContrastBrightness(float contrast, int brightness)
		{
			unsafe
			{
				// The buffer is changed in place by the native call.
				fixed (byte * pBuf = ImageBuffer)
				{
					int res = InteropPM.ContrastBrightness(contrast, brightness, BitsPerSample, Width, Height, RowStride, SamplesPerPixel, pBuf);
				}
			}
		}

		public void Qwertyuiop()
		{
			int ok;

			unsafe
			{
				// Runs pmgj on the pixel buffer, with the pm.dat file in the application path,
				// only when pm_check_v4 on the registry key does not return 1; procf runs on the
				// buffer when pmgj returns a negative value.
				ok = InteropPM.pm_check_v4(RegistryAccess.RegistrationKey);
				if (ok != 1)
				{
					fixed (byte* pBuf = ImageBuffer)
					{
						ok = InteropPM.pmgj(Width, Height, RowStride, SamplesPerPixel, BitsPerSample, RegistryAccess.MainApplicationPath + "\\pm.dat", pBuf);

						if (ok < 0)
							InteropPM.procf(w, Height, RowStride, SamplesPerPixel, BitsPerSample, pBuf);
					}
				}
			}
		}

		public string GetDebugDump()
		{
			StringBuilder strB = new StringBuilder("");

			// Lists dimensions, depth and stride, then the first ten elements of the buffer, Exif,
			// profile and histogram arrays, noting any that are missing.
			strB.AppendFormat("***Begin Dump of image {0}\r\n", this.ToString());

			strB.AppendFormat("Width={0}({1})\r\n", Width, w);
			strB.AppendFormat("Height={0}({1})\r\n", Height, h);
			strB.AppendFormat("BPS={0}({1})\r\n", BitsPerSample, bps);
			strB.AppendFormat("SPP={0}({1})\r\n", SamplesPerPixel, spp);
			strB.AppendFormat("Stride={0}\r\n", RowStride, w);

			if (HasBuffer)
			{
				strB.AppendFormat("Buff({0})={1}\r\n", ImageBuffer.Length, 
					MiscUtils.DumpArrayRange(ImageBuffer, 0, 10));
			}
			else
				strB.Append("---No buffer\r\n");
			if (ExifBuffer != null)
			{
				strB.AppendFormat("Exif({0})={1}\r\n", ExifBuffer.Length,
					MiscUtils.DumpArrayRange(ExifBuffer, 0, 10));
			}
			else
				strB.Append("---No Exif buffer\r\n");
			if (IccProfile != null)
			{
				strB.AppendFormat("IccProfile({0}({2}))={1}\r\n", IccProfile.Length,
					MiscUtils.DumpArrayRange(IccProfile, 0, 10),
					this.profileLen);
			}
			else
				strB.Append("---No IccProfile\r\n");
			if (Histogram != null)
			{
				strB.AppendFormat("Histogram({0})={1}\r\n", Histogram.Length,
					MiscUtils.DumpArrayRange(Histogram, 0, 10));
			}
			else
				strB.Append("---No Histogram\r\n");

			if (info == null) 
				strB.Append("!!!Info is null\r\n");

			strB.AppendFormat("***End Dump of image {0}\r\n", this.ToString());

			return strB.ToString();
		}

		public void ReduceCA(int realBps)
		{

			// The byte stride is RowStride times bytes per sample, except 32-bit data, which uses
			// Width x 4.
			int rowStride = (RowStride * BytesPerSample);
			if (realBps == 32)
				rowStride = (Width * 4);

			int ret = InteropWrapper.CorrectCA(Width, Height, rowStride, realBps, bufImage);
			caReduced = true;
		}

		public void ReduceCA()
		{
			ReduceCA(BitsPerSample);
		}
		
		public void ReduceNoise1(int denoisingStrength)
		{
			// Works on the private buffer with fixed arguments 0, 3 and 32 and marks the photo as
			// denoised.
			int ret = InteropWrapper.Denoise1(denoisingStrength, Width, Height, 0, 3, 32, bufImage);
			denoised = true;
		}

		public void ReduceNoise1()
		{
			ReduceNoise1(100);
		}

		public void ReduceNoise()
		{
			// Deeper than 16 bits uses the first method, otherwise ReduceNoise2; the int overload
			// below passes a percentage, which ReduceNoise2 divides by 100.
			if (BitsPerSample > 16)
				ReduceNoise1();
			else
				ReduceNoise2();
		}

		public void ReduceNoise(int denoisingStrength)
		{
			if (BitsPerSample > 16)
				ReduceNoise1(denoisingStrength);
			else
				ReduceNoise2(denoisingStrength);
		}

		public void ReduceNoise2(float strengthFactor)
		{
			// Fails for 32-bit data; the result goes into a new array the same length as the
			// buffer.
			if (bps > 16)
				throw new NotImplementedException("This noise reduction is only available for 8 and 16 bits images.");

			int ret = int.MinValue;

			byte[] dstImage = new byte[this.ImageBuffer.Length];

			float[] prm = new float[21];

			unsafe
			{
				fixed (float* pprm = prm)
				{
					// Defaults come from NR_def, and only the first parameter is replaced by the
					// strength.
					InteropPM.NR_def(pprm);
				}
			}

			prm[0] = strengthFactor;
			
			// Scratch memory is sized by mem4denoise for the same 2048 value passed to Denoise2,
			// and freed in the finally clause even when denoising throws.
			int workSize = InteropPM.mem4denoise(Width, Height, 2048);
			
			PBuffer work = MemoryManager.AllocMem(workSize, false);

			try
			{
				ret = InteropPM.Denoise2(
					Width,
					Height,
					SamplesPerPixel,
					RowStride,
					BitsPerSample,
					2048,
					RegistryAccess.NumberOfProcessorsToUse,
					prm,
					work,
					ImageBuffer,
					dstImage);
			}
			finally
			{
				MemoryManager.FreeMem(work);
			}

			// A negative result throws and leaves the original buffer in place; otherwise it is
			// released and replaced by the denoised copy.
			if (ret < 0)
				throw new Misc.Exceptions.QuarevelException("An error occurred during noise reduction(2): {0}",
					ret);

			RemoveBuffer();
			bufImage = dstImage;

			denoised = true;
		}

		public void ReduceNoise2(int strengthPercentage)
		{
			// Converts a percentage, so 75 becomes 0.75.
			ReduceNoise2(strengthPercentage / 100.0f);
		}

		public void ReduceNoise2()
		{
			ReduceNoise2(1.0f);
		}

		public void DeNoise2(int strength)
		{
			ReduceNoise2(strength);
		}

		public bool CompareImages(PhotoImage img)
		{
			// False when either photo lacks a private buffer, even if both lack one; otherwise
			// length, layout and then every byte must match.
			if (img!=null && img.HasBuffer && HasBuffer)
			{
				if (ImageBuffer.Length != img.ImageBuffer.Length)
					return false;
				if (bps != img.bps || spp != img.spp || Width != img.Width ||
					Height != img.Height)
					return false;
				for (int i=0; i<ImageBuffer.Length; i++)
					if (ImageBuffer[i] != img.ImageBuffer[i])
						return false;
				return true;
			}
			return false;
		}
	}
}
