using System;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

using Quarevel.Utils;
using GarroLio;
using GarroLio.Exceptions;
using AldeFen.Processing.Settings;

namespace AldeFen.Processing
{
	public abstract class PhotoProcessor : IDisposable, IProcess
	{
		private delegate void LoadImageHandler (int imageIndex);

		protected abstract void ProcessPhoto ();

		private const double AllowedSizeVariation = 1.05;
		private const float ROTATION_SEARCH_WINDOW = 0.1f;

		private string name = "Unamed process";
		private int nbProc = 1;
		protected bool doLoadImages = true;	// Init doLoadImages to true for both Base and Blend

		protected bool loadAsBatch = true; 	// all mehods load as batch
		private bool clearImagesBufferOnLoad = true;
		private bool flipRawOnLoad = true;

		// input stuff
		private PhotoImage[] input;
		private PhotoImage[] output;
		private bool disposeInput = true;
		private bool disposeBufferOnDisk = true;

		private int nbRunningLoader;

		protected bool loadThreaded;

		protected XmpSettings settings;

		// base stuff
		protected bool isIntegre;

		public int w;
		public int h;
		public int bpsIn;
		public int bpsOut;
		public int spp;
		public int size;
		public int stride;
		public int profileLen;
		public int ipctLen;

		public int dpi;
		public int orientation;

		protected bool isPreview;
		protected bool isLoupe;
		protected float previewToSourceRatio;

		protected int[] exifBuffer;
		protected int[] gpsBuffer;
		protected byte [] profileBuffer;
		protected byte [] iptcBuffer;
		protected byte[] ghostMask;
		protected int[] indexFixedExpo;
		protected byte[] xmpDataBuffer;
		protected byte[] lensInfo;

		protected string fileName;
		protected bool bytesUnAligned;

		protected bool useGlobalBuffer;

		// memory area used by the process
		protected PBuffer imagesBuffer;

		// buffer for the all the downsized inputs
		protected PBuffer lowResImagesBuffer;
		protected Size lowResSize;

		private string storedImageBufferFileName;

		protected EImageFormatType imageFormat;

		public ImageInfo rawInfo;

		private int sizeEstimated;

		#region Noise

		public virtual ENoiseReductionType ReduceNoise
		{
			get { return ENoiseReductionType.Undefined; }
			set {;}
		}

		public virtual int NoiseReductionStrength
		{
			get { return 100; }
			set {;}
		}

		public virtual bool ReduceChromaticAberrations
		{
			get { return false; }
			set {;}
		}

		#endregion

		private DateTime startTime;
		private DateTime endTime;

		protected int numSteps;
		protected int progress;

		// processing stuff
		private volatile bool cancelImagingOperation;

		// the process might not need to load the images .. an instance could share the buffer with another one
		protected bool loadImage;
		protected Thread processThread;
		private ProcessingDoneHandler callBack;

		private ProgressNotifier progressMeter;

		private bool disposeOutput = false;

		private Exception lastException;

		private bool cancelled;

		// default get/set for settings
		#region internal settings

		public bool LoadImagesRequired
		{
			get { return doLoadImages; }
			set { doLoadImages = value; }
		}

		public byte [] GhostMask
		{
			get { return ghostMask; }
			set { ghostMask = value; }
		}

		public int [] IndexFixedExpo
		{
			get
			{
				if (indexFixedExpo == null)
				{
					indexFixedExpo = new int [NbImages];
					for (int i = 0; i < NbImages; i++)
						indexFixedExpo [i] = -1;
				}

				return indexFixedExpo;
			}
			set { indexFixedExpo = value; }
		}

		public int [] ExifBuffer
		{
			get { return exifBuffer; }
		}

		public byte [] IptcBuffer
		{
			get { return iptcBuffer; }
		}


		public bool ClearImagesBufferOnLoad
		{
			get { return clearImagesBufferOnLoad; }
			set { clearImagesBufferOnLoad = value; }
		}

		public int FlipAngle
		{
			get { return 0; }
		}

		public bool FlipRawsOnLoad
		{
			get { return flipRawOnLoad; }
			set { flipRawOnLoad = value; }
		}

		public virtual string MethodName
		{
			get { return string.Empty; }
		}

		public ProgressNotifier ProgressMeter
		{
			get
			{
				if (this.progressMeter == null)
				{
					this.progressMeter = new ProgressNotifier();
				}
				return this.progressMeter;
			}
			set { this.progressMeter = value; }
		}

		#endregion

		#region exposed settings

		public virtual XmpSettings BaseSettings
		{
			get { return settings; }
		}

		public PhotoImage[] InputPhotos
		{
			get { return this.input; }
			set { this.input = value; }
		}
		public PhotoImage InputPhoto
		{
			get { return this.input [0]; }
			set
			{
				// Create the array to store input
				if (this.input == null)
				{
					this.input = new PhotoImage [1];
				}

				this.input [0] = value;
			}
		}

		public bool Cancelled
		{
			get { return cancelled; }
			set { cancelled = value; }
		}

		public PBuffer InputPhotosBuffer
		{
			get
			{
				if (imagesBuffer == null)
				{
					CheckIntegrity ();
					// LoadImages was not called, so works at least for panorama
					LoadImages ();
				}

				return imagesBuffer;
			}
			set { imagesBuffer = value; }
		}

		public PBuffer LowResInputPhotosBuffer
		{
			get { return lowResImagesBuffer; }
			set { lowResImagesBuffer = value; }
		}

		public Size LowResInputPhotosImageSize
		{
			get { return lowResSize; }
		}

		public string StoredImageBufferFileName
		{
			get { return storedImageBufferFileName; }
		}

		public virtual PhotoImage[] OutputPhotos
		{
			get { return this.output; }
			set { this.output = value; }
		}
		public virtual PhotoImage OutputPhoto
		{
			get
			{
				return (OutputPhotos == null || OutputPhotos.Length <= 0) ? null : OutputPhotos [0];
			}
			set
			{
				OutputPhotos = new PhotoImage [1];
				OutputPhotos [0] = value;
			}
		}

		public string Name
		{
			get { return this.name; }
			set { this.name = value;}
		}

		public bool UseGlobalBuffer
		{
			get { return useGlobalBuffer; }
			set { useGlobalBuffer = value; }
		}

		public bool HasGlobalBuffer
		{
			get { return (imagesBuffer != null && useGlobalBuffer); }
		}

		public bool LoadThreaded
		{
			get { return loadThreaded && nbProc > 1; }
			set { loadThreaded = value; }
		}

		public int NbImages
		{
			get { return this.InputPhotos.Length; }
		}

		protected virtual int NumSteps
		{
			get { return (ImageLoadSteps + DenoiseSteps + AlignSteps); }
		}

		public bool IsIntegre
		{
			get { return this.isIntegre; }
			set { this.isIntegre = value; }
		}

		public bool IsPreview
		{
			get { return this.isPreview; }
			set { this.isPreview = value; }
		}

		public bool IsLoupe
		{
			get { return this.isLoupe; }
			set { this.isLoupe = value; }
		}

		public float PreviewToSourceRatio
		{
			get
			{
				if (previewToSourceRatio > 0)
					return previewToSourceRatio;
				else
					return 1;
			}
			set { previewToSourceRatio = value; }
		}

		// Used in HDRI / TM generation
		public EColorProfile OutputColorSpace
		{
			get { return (EColorProfile) GetPropertyInt ("OutputColorSpace"); }
			set { this ["OutputColorSpace"] = (int) value; }
		}

		public bool HasRaws
		{
			get
			{
				bool hasRaw = false;
				if (InputPhotos != null && InputPhotos.Length > 0)
				{
					foreach (PhotoImage photo in InputPhotos)
						if (photo.IsRaw) hasRaw = true;
				}
				return hasRaw;
			}
		}

		/// <summary>
		/// Settings properties accesssor
		/// </summary>
		public object this [string key]
		{
			get { return settings [key]; }
			set { settings [key] = value; }
		}

		public bool AlignImages
		{
			get { return settings.AlignImages; }
			set { settings.AlignImages = value; }
		}

		public EAlignmentType AlignmentType
		{
			get { return settings.AlignmentType; }
			set { settings.AlignmentType = value; }
		}

		public bool AlignmentCrop
		{
			get { return settings.AlignmentCrop; }
			set { settings.AlignmentCrop = value; }
		}

		protected int ImageLoadSteps
		{
			get { return (NbImages * 20); }
		}

		protected int DenoiseSteps
		{
			get { return (this.ReduceNoise != ENoiseReductionType.NoiseLevelfPhoto ? GetNumberOfImagesToDenoise () * 100 : 0); }
		}

		protected int AlignSteps
		{
			get { return (this.AlignImages && !this.imagesAligned ? 100 * NbImages / 2 : 0); }
		}

		public virtual string FileSuffix
		{
			get
			{
				if (RegistryAccess.PhotoNamingAppendSuffix)
				{
					if (RegistryAccess.PhotoNamingSuffixType == EDefaultNameSuffixType.Auto)
						return DefaultFileSuffix;
					else
						return RegistryAccess.PhotoNamingCustomSuffix;
				}
				else
				{
					return String.Empty;
				}
			}
		}

		protected virtual string DefaultFileSuffix
		{
			get { return String.Empty; }
		}

		#endregion

		public TimeSpan ProcessDuration
		{
			get { return endTime - startTime;	}
		}

		#region process settings

		/// <summary>
		/// Return the number of image to be denoised, taking into account if we are able to average couples of images from noisy ones
		/// </summary>
		/// <returns>The number of images to denoise</returns>
		protected int GetNumberOfImagesToDenoise ()
		{
			ENoiseReductionType reduceNoise = this.ReduceNoise;
			int nbImage = NbImages;
			int nbiToDenoise = nbImage;

			if (reduceNoise == ENoiseReductionType.Undefined)
				nbiToDenoise = 0;
			else if (reduceNoise == ENoiseReductionType.NoiseLevelfPhoto)
				nbiToDenoise = 1;
			else if (nbImage % 2 == 1)
			{
				if (reduceNoise == ENoiseReductionType.Moderate)
					nbiToDenoise = nbImage / 2;
				else if (reduceNoise == ENoiseReductionType.Strong)
					nbiToDenoise = (nbImage / 2) + 1;
			}
			else if (reduceNoise == ENoiseReductionType.Moderate || reduceNoise == ENoiseReductionType.Strong)
				nbiToDenoise = nbImage / 2;

			return nbiToDenoise;
		}


		public System.Collections.Hashtable Properties
		{
			get
			{
				Hashtable dict = new Hashtable ();
				foreach (DictionaryEntry set in settings)
				{
					dict.Add (set.Key, set.Value);
				}
				return dict;
			}
			set
			{
				if (value != null)
				{
					foreach (DictionaryEntry entry in value)
					{
						this [(string) entry.Key] = entry.Value;
					}
				}
			}
		}

		public void ApplySettings (System.Collections.IDictionary dict)
		{
			foreach (DictionaryEntry entry in dict)
			{
				this [(string) entry.Key] = entry.Value;
			}
		}

		public bool DisposeInput
		{
			get { return disposeInput; }
			set { disposeInput = value; }
		}

		public bool DisposeOutput
		{
			get { return disposeOutput; }
			set { disposeOutput = value; }
		}

		public bool DisposeBufferOnDisk
		{
			get { return disposeBufferOnDisk; }
			set { disposeBufferOnDisk = value; }
		}

		public Exception LastException
		{
			get { return lastException; }
			set { lastException = value; }
		}

		public byte[] ProfileBuffer
		{
			get { return profileBuffer; }
			set { profileBuffer = value; }
		}


		#endregion

		#region memory

		public virtual int MemoryNeeded
		{
			get
			{
				long pixSize = this.spp * (this.bpsIn >> 3);
				MiscUtils.TraceMsg ("pixSize={0}, w={1}, h={2}, nbi={3}", pixSize, this.w, this.h, this.NbImages);

				long memNeeded = (long) this.w * this.h * (19 + (pixSize + 2) * this.NbImages);
				MiscUtils.TraceMsg ("memNeeded={0}", memNeeded);

				memNeeded = memNeeded / 1000000;
				MiscUtils.TraceMsg ("realMemNeeded={0}", memNeeded);

				return (int) memNeeded;
			}
		}

		public PhotoProcessor ()
		{
		}

		public virtual bool Downsize16To8
		{
#if MACOSX
            get { return false; }
#else          
            get { return (this.bpsIn == 16 && this.w * this.h * this.NbImages > 120000000 && !RegistryAccess.IsPlatform64Bits); }
#endif
		}

		#endregion

		private Size[] GetInputPhotoBounds ()
		{
			Size max = Size.Empty;
			Size min = new Size (int.MaxValue, int.MaxValue);

			foreach (PhotoImage photo in InputPhotos)
			{
				if (photo.Width > max.Width) max.Width = photo.Width;
				if (photo.Height > max.Height) max.Height = photo.Height;

				if (photo.Width < min.Width) min.Width = photo.Width;
				if (photo.Height < min.Height) min.Height = photo.Height;

			}
			return new Size[] {min, max};
		}

		private Size GetInputPhotoMaxSize ()
		{
			return GetInputPhotoBounds ()[1];
		}

		private Size GetInputPhotoMinSize ()
		{
			return GetInputPhotoBounds ()[0];
		}

		protected virtual void SetImageProperties (bool useMaxSize)
		{
			Size sz = GetInputPhotoMaxSize ();

			w = sz.Width;
			h = sz.Height;

			bpsIn = InputPhoto.BitsPerSample;
			spp = InputPhoto.SamplesPerPixel;

			InputPhoto.BoundedSize = sz;
			size = InputPhoto.GetBoundedImageBufferSize (loadAsBatch);

			stride = InputPhoto.RowStride;
            
            bytesUnAligned = stride > w * spp;
			dpi = InputPhoto.DPI;
			orientation = InputPhoto.Orientation;

			imageFormat = InputPhoto.ImageFormat;

			if (exifBuffer == null)
			{
				PhotoImage photo = InputPhotos [this.MedianPhotoIndex];
				if (photo != null && photo.ExifBuffer != null)
				{
					int[] exif = new int [60];
					Array.Copy (photo.ExifBuffer, exif, 60);
					exifBuffer = exif;
				}
			}

			gpsBuffer = InputPhoto.GpsBuffer;
			
			if (profileBuffer == null || profileLen == 0)
			{
				profileBuffer = InputPhoto.IccProfile;
				profileLen = InputPhoto.ProfileLen;
			}
            
			iptcBuffer = InputPhoto.IptcBuffer;
			ipctLen = InputPhoto.IptcLen;

			xmpDataBuffer = InputPhoto.XmpData;
			lensInfo = InputPhoto.LensInfo;
		}

		protected virtual void SetImageProperties ()
		{
			SetImageProperties (true);
		}

		public virtual void CheckIntegrity ()
		{
			List<string> errors = new List<string> ();

			if (InputPhotos != null && InputPhotos.Length > 0)
			{
				bool good = false;
				this.imagesAligned = false;

				SetImageProperties ();
				fileName = InputPhoto.FileName;

				foreach (PhotoImage photo in InputPhotos)
				{
					// Doesn't need to be raised if !good since this erorr covers the whole case
					if (!good && (w != photo.Width || h != photo.Height))
						if (!errors.Contains (LocalText.TextMsgErrDim)) errors.Add (LocalText.TextMsgErrDim);

					if (bpsIn != photo.BitsPerSample)
						if (!errors.Contains (LocalText.TextMsgErrDepth)) errors.Add (LocalText.TextMsgErrDepth);

					if (spp != photo.SamplesPerPixel)
						if (!errors.Contains (LocalText.TextMsgErrChannels)) errors.Add (LocalText.TextMsgErrChannels);

					if (imageFormat != photo.ImageFormat)
						if (!errors.Contains (LocalText.TextMsgErrFormat)) errors.Add (LocalText.TextMsgErrFormat);
				}

				// Check on the image bondary
				Size[] bounds = GetInputPhotoBounds ();
				if (good && (bounds [1].Width > bounds [0].Width * AllowedSizeVariation || bounds [1].Height > bounds [0].Height * AllowedSizeVariation))
					errors.Add (LocalText.TextMsgErrDim);

				bytesUnAligned = stride > w * spp;
			}
			else
				errors.Add (LocalText.TextMsgErrProcessNoImages);

			if (errors.Count > 0)
				throw new QuarevelException (string.Join ("\n", errors.ToArray ()));

			this.isIntegre = true;
		}

		#region DELTA
		public float [] GetDelta ()
		{
			float [] delta = new float [NbImages * 7];
			for (int i = 0; i < NbImages; i++)
			{
				for (int j = 0; j < 7; j++)
				{
					delta [i * 7 + j] = InputPhotos [i].ExifBuffer [j];
				}
			}

			float[] ev = new float [NbImages];
			InteropWrapper.GetEV (NbImages, delta);
			for (int i = 0; i < ev.Length; i++)
			{
				ev [i] = delta [i];
			}
			return ev;
		}

		public int MedianPhotoIndex
		{
			get
			{
				int res;

				try
				{
					float[] delta = GetDelta ();

					float sum = 0;

					Hashtable deltaIndex = new Hashtable (delta.Length);
					for (int i = 0; i < delta.Length; i++)
					{
						deltaIndex [delta [i]] = i;
						sum += delta [i];
					}

					float dAvg = sum / delta.Length;

					Array.Sort (delta);

					res = (int) deltaIndex [delta [NbImages / 2]];
				}
				catch (Exception)
				{
					res = 0;
				}

				return res;
			}
		}
		#endregion

		#region Load

		protected virtual void LoadImageBuffer (int imageIndex)
		{
			InputPhotos [imageIndex].LoadBuffer (loadAsBatch);
		}

		protected virtual void LoadImageBufferBase (int imageIndex)
		{
			if (LoadThreaded)
			{
				while (this.nbRunningLoader >= this.nbProc)
					;

				this.nbRunningLoader++;
				MiscUtils.TraceMsg ("<*<*<*<*<*Starting a new loader: {0}>*>*>*>*>*", nbRunningLoader);

				PhotoProcessor.LoadImageHandler load = new PhotoProcessor.LoadImageHandler (LoadImageBuffer);
				load.BeginInvoke (imageIndex, new AsyncCallback (OneImageBufferLoaded), null);
			}
			else
			{
				LoadImageBuffer (imageIndex);
			}
		}

		protected void OneImageBufferLoaded (IAsyncResult res)
		{
			this.nbRunningLoader--;
			MiscUtils.TraceMsg ("<*<*<*<*<*Reducing running loader: {0}>*>*>*>*>*", nbRunningLoader);
		}

		// must be done backward to be able to let the space to expand
		private void ReStackBigBuffer (int oldSize)
		{
			int newSize = this.size;

			int oldRw = oldSize;
			int newRW = newSize;

			for (int idx = 1; idx < NbImages; ++idx)
			{
				InteropPM.MoveMem (this.imagesBuffer, oldRw, newSize, this.imagesBuffer, newRW);
				oldRw += oldSize;
				newRW += newSize;
			}
		}

		public PBuffer GetPreviewBigBuffer (System.Drawing.Size previewSize, bool fromLowRes)
		{
			PBuffer inputBuffer = fromLowRes ? lowResImagesBuffer : imagesBuffer;
			int inputWidth = fromLowRes ? lowResSize.Width : w;
			int inputHeight = fromLowRes ? lowResSize.Height : h;
			int NEW_NBI = NbImages;
			int NEW_SPP = spp;
			int NEW_BPS = fromLowRes ? 8 : bpsIn;
			int NEW_WIDTH = previewSize.Width;
			int NEW_HEIGHT = previewSize.Height;
			int INPUT_IMG_SIZE = inputWidth * NEW_SPP * inputHeight * (NEW_BPS >> 3);
			int NEW_IMG_SIZE = NEW_WIDTH * NEW_SPP * NEW_HEIGHT;
			int idx = 0,
				oldRw = 0,
				newRw = 0,
				resSize = 0;

			PBuffer res = MemoryManager.AllocMem (NEW_IMG_SIZE * NEW_NBI, true);

			for (idx = 0; idx < NEW_NBI; ++idx)
			{
				oldRw = idx * INPUT_IMG_SIZE;
				newRw = idx * NEW_IMG_SIZE;

				resSize = InteropPM.ExtractBasePreview (
						NEW_BPS,
						inputWidth, inputHeight, NEW_SPP,
						inputWidth * NEW_SPP,
						NEW_WIDTH, NEW_HEIGHT, 1,
						inputBuffer, oldRw,
						null, res, newRw
					);
			}

			return res;
		}

		public void WriteBigBufferToDisk ()
		{
			storedImageBufferFileName = InteropWrapper.WriteTemporaryBytes (imagesBuffer, size * NbImages);
			RegistryAccess.TemporaryFiles = new string[] {storedImageBufferFileName};
		}

		public void ReadBigBufferFromDisk ()
		{
			imagesBuffer = InteropWrapper.ReadTemporaryBytes (storedImageBufferFileName);
		}

		protected int LoadImages (bool keepIndividualBuffers)
		{
			MiscUtils.TraceMemory (String.Format ("({0})pp.image.loads.a", Name));

			if (clearImagesBufferOnLoad)
			{
				if (imagesBuffer != null)
					imagesBuffer.Dispose ();

				imagesBuffer = null;
			}
			MiscUtils.TraceMemory (String.Format ("({0})pp.image.loads.b", Name));

			int oldSize = this.size;
			for (int idx = 0; idx < NbImages; ++idx)
			{
				PhotoImage image = InputPhotos [idx];
				
				MiscUtils.TraceMemory (String.Format ("({0})pp.image.loading.{1}", Name, idx));

				MiscUtils.TraceMsg ("({0})\n{1}", Name, image.GetDebugDump ());

				loadImage = !image.HasBuffer;

				string progressMessage = image.RealFormat == EImageFormatType.OpenEXR
					? String.Format (LocalText.TextTxtLoad3, image.ShortFileName)
					: LocalText.TextTxtLoad2;

				ProgressMeter.SetProgress (progressMessage, (idx + 1) * 20, this.NumSteps);

				MiscUtils.TraceMemory (String.Format ("({0})pp.image.loading.a", Name));
				if (imagesBuffer == null)
				{
					MiscUtils.TraceMsg ("({0})About to set bb", Name);

					SetImageProperties ();
					MiscUtils.TraceMsg ("({10})w={0}\r\nh={1}\r\nbps={2}\r\nspp={3}\r\nsize={4}\r\nstride={5}\r\ndpi={6}\r\nimf={7}\r\nipctl={8}\r\npl={9}", w, h, bpsIn, spp, size, stride, dpi, imageFormat, ipctLen, profileLen, Name);
					MiscUtils.TraceMsg ("({3})exfl={0}\r\ngpsl={1}\r\nrpl={2}", ((this.exifBuffer != null) ? this.exifBuffer.Length : -1), ((this.gpsBuffer != null) ? this.gpsBuffer.Length : -1), ((this.profileBuffer != null) ? this.profileBuffer.Length : -1), Name);

					long bbLen = (long) size * NbImages;

					if (this.Downsize16To8)
					{
						bbLen = (long) size / 2 * (NbImages + 1);
						foreach (PhotoImage photo in InputPhotos)
							photo.Load16As8 = true;
					}
					MiscUtils.TraceMsg ("({0})bblen before raw={1}", Name, bbLen);
					if (InputPhoto.IsRaw)
					{
                        ImageInfo rawInfo = this.rawInfo != null ? this.rawInfo : InputPhoto.Info;
                        bbLen += rawInfo.XResolution * rawInfo.YResolution * 4 * 2 - rawInfo.Width * rawInfo.Height * 3 * 2;
					}
					MiscUtils.TraceMsg ("({0})bblen={1}", Name, bbLen);

					imagesBuffer = MemoryManager.AllocMem (bbLen);
					MiscUtils.TraceMemory (String.Format ("({0})pp.bb.created", Name));
				}

				if (this.useGlobalBuffer)
				{
					image.GlobalIndex = idx;
					image.GlobalImageBuffer = imagesBuffer;
					image.BoundedSize = new Size (w, h);
				}

				MiscUtils.TraceMemory (String.Format ("({0})pp.image.loading.aa", Name));
				if (loadImage)
				{
					LoadImageBufferBase (idx);	// Load image contents
				}

				MiscUtils.TraceMemory (String.Format ("({0})pp.image.loading.b", Name));
				if (!this.useGlobalBuffer)
				{

					if ((bytesUnAligned && !loadImage) || (bytesUnAligned && this is PreLoader))
					{
						InteropWrapper.LoadImagesBuffer (idx, w, h, stride, spp, bpsIn, image.ImageBuffer, imagesBuffer);
					}
					else
					{
						InteropWrapper.LoadImagesBufferFlat (idx, size, image.ImageBuffer, imagesBuffer);
					}
				}

				MiscUtils.TraceMemory (String.Format ("({0})pp.image.loading.c", Name));

				if (loadImage && !this.useGlobalBuffer)
					image.RemoveBuffer ();

				MiscUtils.TraceMemory (String.Format ("({0})pp.image.loading.d.#{1}", Name, idx));

			}

			MiscUtils.TraceMsg ("({0})Waiting for all Loading done", Name);
			// Wait for all Loading done
			if (LoadThreaded)
				while (this.nbRunningLoader > 0)
					;

			if (this.Downsize16To8)
				SetImageProperties ();

			Size maxSz = GetInputPhotoMaxSize ();
			if (maxSz.Width < w || maxSz.Height < h)
			{
				SetImageProperties ();

				ReStackBigBuffer (oldSize);
			}
			MiscUtils.TraceMsg ("({0})Loading done", Name);

			if (!keepIndividualBuffers)
				foreach (PhotoImage image in this.InputPhotos)
					image.RemoveBuffer ();

			MiscUtils.TraceMemory (String.Format ("({0})pp.image.loaded", Name));
			CheckIntegrity ();

			return 1;
		}

		public int LoadImages ()
		{
			return LoadImages (true);
		}
		#endregion

		#region NOISE
		protected unsafe void DoNoiseReduction ()
		{
			ENoiseReductionType filter = this.ReduceNoise;

			int w = this.w;
			int h = this.h;
			int nbimgs = this.NbImages;
			int spp = this.spp;
			int bps = this.bpsIn;
			int nbProcessors = RegistryAccess.NumberOfProcessorsToUse;

			float[] exposures = GetDelta ();
			PBuffer buffer = this.imagesBuffer;

			int err =0;
			int rwIter = w * h * spp * (bps >> 3);
			float[] noiseLevels = new float [21];
			int[] sortIdx = new int [nbimgs];
			
			fixed (float* pexp = exposures, pnl = noiseLevels)
			{
				fixed (int* psrt = sortIdx)
				{
					err = InteropPM.fClassementCroissant (nbimgs, pexp, psrt);
					int niter = GetNumberOfImagesToDenoise();

					InteropPM.NR_def (pnl);
					*pnl = NoiseReductionStrength/100.0f;

					string imgName = "";
					int memSpace = InteropPM.mem4denoise(w, h, 2048);
					PBuffer pfilteredOutput = null;
					PBuffer poutput = null;

					try
					{
						pfilteredOutput = MemoryManager.AllocMem(memSpace);
						poutput = MemoryManager.AllocMem(rwIter);
						for (int idI = 0; idI < niter; idI++)
						{
							if (sortIdx [idI] < NbImages)
								imgName = InputPhotos [sortIdx [idI]].ShortFileName;

							ProgressMeter.SetProgress (String.Format ("Reducing noise {0}", imgName), progress, NumSteps);
							err = InteropPM.Denoise2 (
								w, h, spp, w * spp, bps, 2048,
								nbProcessors,
								noiseLevels,
								pfilteredOutput,
								buffer, sortIdx [idI] * rwIter,
								poutput);
							progress += 100;
							ProgressMeter.SetProgress (String.Format ("Reducing noise {0}", imgName), progress, NumSteps);

							// Copy back the buffer
							if (err >= 0)
								InteropPM.CopyMem (poutput, 0, rwIter, buffer, sortIdx [idI] * rwIter);
						}
					}
					catch(Exception e)
					{
						MiscUtils.TraceMsg ("Got exception while denoising:\n{0}", e);
					}
					finally
					{
						// Clean up unmanaged memmory
						if (pfilteredOutput != null)
							MemoryManager.FreeMem (pfilteredOutput);

						if (poutput != null)
							MemoryManager.FreeMem (poutput);
					}
				}
			}
		}
		#endregion

		#region Align
		public void SetImagesAlignment ()
		{
			MiscUtils.TraceMsg ("In SetImagesAlignment");
			int noCrop = 0;
			if (!AlignmentCrop)
				noCrop = 1;

			if (AlignmentType == EAlignmentType.Translation)
			{
				MiscUtils.TraceMsg ("({0}) Aligning images tr", Name);

				int[] dimRes = InteropWrapper.AlignImagesTranslation (
					noCrop,
					this.NbImages, this.w, this.h, this.spp, this.bpsIn,
					this.imagesBuffer);

				if (dimRes != null)
				{
					MiscUtils.TraceMsg ("dimRes={0}", MiscUtils.DumpArray (dimRes));

					this.w = dimRes [0];
					this.h = dimRes [1];
				}
				else
				{
					MiscUtils.TraceMsg ("Alignment by translation returned null, likely meaning it failed, but just ignoring this fact...");
				}
			}
			else if (AlignmentType == EAlignmentType.TranslationRotation)
			{
				MiscUtils.TraceMsg ("({0}) Aligning images rt", Name);

				int hwRot = (int) (this.w * ROTATION_SEARCH_WINDOW);
				int hhRot = (int) (this.h * ROTATION_SEARCH_WINDOW);

				int [] dimRes = null;

				int initProgress = this.progress;
				dimRes = InteropWrapper.AlignImagesRotation (
					RegistryAccess.NumberOfProcessorsToUse,
					noCrop,
					hwRot, hhRot,
					this.NbImages, this.w, this.h, this.spp, this.bpsIn,
					this.imagesBuffer,
					delegate (float progress, ref int cancel)
					{
						if (this.cancelImagingOperation)
							cancel = 1;

						this.progress = (int) (initProgress + progress * AlignSteps);
						ProgressMeter.SetProgress (
							LocalText.TextTxtAlign,
						   this.progress,
						   this.NumSteps);
					});

				if (this.cancelImagingOperation)	// test if cancelled inside
					Thread.CurrentThread.Abort ();

				if (dimRes != null)
				{
					MiscUtils.TraceMsg ("dimRes={0}", MiscUtils.DumpArray (dimRes));

					this.w = dimRes [0];
					this.h = dimRes [1];
				}
				else
				{
					MiscUtils.TraceMsg ("Alignment by rotation returned null, likely meaning it failed, but just ignoring this fact...");
				}
			}

			// Reset Photos to aligned dimension
			for (int i = 0; i < this.NbImages; i++)
			{
				this.InputPhotos [i].Width = this.w;
				this.InputPhotos [i].Height = this.h;
				this.InputPhotos [i].BoundedSize = new Size (w, h);
			}

			this.size = this.InputPhoto.GetBoundedImageBufferSize (loadAsBatch);
		}
		#endregion

		#region PROCESS

		private bool imagesAligned;

		protected virtual void InitProcess ()
		{
			this.numSteps = ImageLoadSteps + AlignSteps + DenoiseSteps;
		}

		protected virtual void PreLoading ()
		{
		}

		private void TraceMemory ()
		{
		}

		public bool ExecuteProcess ()
		{
			try
			{

				try
				{
					this.startTime = DateTime.Now;
					MiscUtils.TraceMsg ("({0}) Initializing process", Name);
					InitProcess ();

					MiscUtils.TraceMsg ("({0}) Starting progress", Name);
					this.ProgressMeter.StartProgress ();

					MiscUtils.TraceMsg ("({0}) Checking integrity: {1}", Name, doLoadImages);

					if (!this.isIntegre)
						CheckIntegrity ();

					TraceMemory ();

					MiscUtils.TraceMsg ("({0}) Preloading", Name);
					PreLoading ();

					MiscUtils.TraceMsg ("({0}) About to load images: {1}", Name, doLoadImages);
					if (doLoadImages)
					{
						int res = LoadImages ();
						MiscUtils.TraceMsg ("({0}) Images loaded: {1}", Name, res);
					}

					this.progress = this.ImageLoadSteps;

					if (this.ReduceNoise != ENoiseReductionType.Undefined && this.ReduceNoise != ENoiseReductionType.NoiseLevelfPhoto)
					{
						DoNoiseReduction ();
					}

					this.progress = this.ImageLoadSteps + this.DenoiseSteps;

					if (this.AlignImages && !imagesAligned)
					{
						MiscUtils.TraceMsg ("({0}) Aligning images", Name);

						this.ProgressMeter.SetProgress (
							LocalText.TextTxtAlign,
							this.progress, this.NumSteps);

						SetImagesAlignment ();
						this.progress = this.ImageLoadSteps + this.DenoiseSteps + this.AlignSteps;
						this.ProgressMeter.SetProgress (
							LocalText.TextTxtAlign,
							this.progress, this.NumSteps);
					}

					MiscUtils.TraceMemory (String.Format ("<({1})Before pp {0}>", sizeEstimated, Name), sizeEstimated / 1024);

					DumpProperties ();
					ProcessPhoto ();	// Do not catch the aborting thread
					
					// If on reduce noise and not method that has some for intermediate format is there ok reduce
					if (ReduceNoise == ENoiseReductionType.NoiseLevelfPhoto && !(this is HdrGenerator) && !(this is Blender))
					{
						OutputPhoto.ReduceNoise ();
					}

					this.endTime = DateTime.Now;
					MiscUtils.TraceMemory (String.Format ("<({1})After pp {0}>", ProcessDuration, Name));
					DumpOutput ();
				}
				catch (Exception e)
				{
					MiscUtils.TraceMsg ("Got Exception in Process '{0}':\n{1}", Name, e);
					throw;      // Re throw the Exception
				}
			}
			finally
			{
				if (!IsPreview && OutputPhoto != null && OutputPhoto.ImageBuffer != null)
					PostProcess ();
			}

			return true;
		}

		public void InvokeExecuteProcess ()
		{
			EProcessDoneState state = EProcessDoneState.Successful;

			try
			{
				ExecuteProcess ();
				if (this.cancelled)
					state = EProcessDoneState.Cancelled;
			}
			catch (Exception e)
			{
				MiscUtils.TraceMsg ("Got Exception in Process invokation of '{0}':\n{1}", Name, e);

				if (e is ThreadAbortException)
					state = EProcessDoneState.Cancelled;
				else
				{
					state = EProcessDoneState.Failed;
					this.LastException = e;
				}
			}
			finally
			{
				if (callBack != null)
				{
					callBack.BeginInvoke (this, state, null, null);
				}
			}
		}

		protected virtual void PostProcess ()
		{
		}

		public void StartProcess (ProcessingDoneHandler callBack)
		{
			this.callBack = callBack;
			MiscUtils.TraceMsg (true, "About to start process with name {0}", Name);
			processThread = new Thread (new ThreadStart (this.InvokeExecuteProcess));
			processThread.Start ();
		}

		public void StopProcessing ()
		{
			if (processThread != null && processThread.IsAlive)
			{
				this.cancelImagingOperation = true;
				processThread.Abort ();
			}
		}

		public void LoadInputPhotos (string[] fileNames)
		{
			this.input = new PhotoImage [fileNames.Length];
			for (int idx = 0; idx < fileNames.Length; ++idx)
			{
				input [idx] = new PhotoImage (fileNames [idx], false);
			}
		}

		#endregion

		#region public settings
		public int GetPropertyInt (string key)
		{
			object o = this [key];
			if (o != null && o is int)
			{
				return (int) this [key];
			}
			return 0;
		}

		public float GetPropertyFloat (string key)
		{
			object o = this [key];
			if (o != null && o is float)
			{
				return (float) this [key];
			}
			return 0;
		}

		public string GetPropertyString (string key)
		{
			object o = this [key];
			if (o != null && o is string)
			{
				return (string) this [key];
			}
			return String.Empty;
		}

		public bool GetPropertyBool (string key)
		{
			object o = this [key];
			if (o != null && o is bool)
			{
				return (bool) this [key];
			}
			return false;
		}

		#endregion

		#region file naming methods
		private static string DebutCommun (string fic1, string fic2, int minSeuilLen)
		{
			string res = null;
			int idx = 1;
			int maxLen = fic1.Length;
			if (fic2.Length < maxLen)
				maxLen = fic2.Length;

			while (idx <= maxLen)
			{
				if (fic1.Substring (0, idx) != fic2.Substring (0, idx))
				{
					break;
				}
				idx++;
			}

			if (idx > minSeuilLen)
				res = fic1.Substring (0, idx - 1);

			return res;
		}

		public static string GetCombinedFileName (string[] inputFileNames)
		{
			if (inputFileNames == null || inputFileNames.Length <= 0)
				return null;

			Array.Sort (inputFileNames);

			string ret = null;
			string file0 = null;
			string debutCommun = null;

			int maxLen = 0;
			int fic = 0;

			#region recherche d'un début commun
			foreach (string fic1 in inputFileNames)
			{
				if (fic1 == null)
					continue;

				if (fic1.Length > maxLen)
					maxLen = fic1.Length;

				if (fic == 0)
				{
					file0 = fic1;
				}
				else if (fic == 1)
				{
					debutCommun = DebutCommun (file0, fic1, 2);
				}
				else if (fic > 1)
				{
					if (debutCommun != null)
						debutCommun = DebutCommun (debutCommun, fic1, 2);
				}
				fic++;
			}
			#endregion

			fic = 0;
			if (debutCommun != null)
			{
				if (maxLen - debutCommun.Length < 8)
				{
					ret = file0;
					foreach (string fic1 in inputFileNames)
					{
						if (fic > 0)
							ret += "_" + fic1.Substring (debutCommun.Length);
						fic++;
					}
				}
			}

			if (ret == null || inputFileNames.Length > 7)
				if (file0 != null)
					ret = file0 + "And" + (inputFileNames.Length - 1) + "more";

			return ret;
		}

		/// <summary>
		/// yes this method is strange, but I have no choice to create an  object containing inforamtion, but I only need 
		/// method.
		/// </summary>
		public string GetCombinedFileName ()
		{
			string res = null;

			if (InputPhotos != null && InputPhotos.Length > 0)
			{
				string[] fileNames = new string[InputPhotos.Length];
				for (int idx = 0; idx < InputPhotos.Length; ++idx)
				{
					fileNames [idx] = InputPhotos [idx].ShortFileNameNoExt;
				}

				res = GetCombinedFileName (fileNames);
			}
			return res;
		}

		public string GetFirstFileName ()
		{
			if (InputPhotos == null || InputPhotos.Length == 0)
				return null;

			return InputPhotos [0].ShortFileNameNoExt;
		}

		public string GetSetOutputFileName ()
		{
			if (RegistryAccess.BracketDefaultNameType == EBracketDefaultNamingType.AddMore)
				return GetCombinedFileName ();

			return GetFirstFileName ();
		}
		#endregion

		#region Dispose
		public virtual void Dispose ()
		{
			// Clean up the 2 photo arrays.
			if (input != null && this.DisposeInput)
			{
				for (int i = 0; i < input.Length; i++)
				{
					PhotoImage ph = input [i];
					if (ph != null)
					{
						int gen = System.GC.GetGeneration (ph);
						ph.Dispose ();
						ph = null;
						input [i] = null;
						System.GC.Collect (gen);
					}
				}
				input = null;
			}

			if (output != null && this.DisposeOutput)
			{
				for (int i = 0; i < output.Length; i++)
				{
					PhotoImage ph = output [i];
					if (ph != null)
					{
						int gen = System.GC.GetGeneration (ph);
						ph.Dispose ();
						ph = null;
						output [i] = null;
						System.GC.Collect (gen);
					}
				}
				output = null;
			}

			DisposeImagesBuffer ();
		}

		public void DisposeImagesBuffer (bool keepDiskCopy)
		{
			if (imagesBuffer != null)
			{
				MemoryManager.FreeMem (imagesBuffer);
				imagesBuffer = null;
			}

			GC.Collect ();
			GC.WaitForPendingFinalizers ();
			// To assure that finalize has been called
			GC.Collect ();

			if (!keepDiskCopy && storedImageBufferFileName != null)
			{
				FileUtils.CleanTempFile (storedImageBufferFileName);
				RegistryAccess.RemoveTemporaryFile (storedImageBufferFileName);
			}

			if (lowResImagesBuffer != null && DisposeInput && DisposeOutput)
			{
				MemoryManager.FreeMem (lowResImagesBuffer);
				lowResImagesBuffer = null;
			}
		}

		public void DisposeImagesBuffer ()
		{
			DisposeImagesBuffer (false);
		}

		private void DumpProperties ()
		{
		}

		private void DumpOutput ()
		{
		}
		#endregion
	}
}
