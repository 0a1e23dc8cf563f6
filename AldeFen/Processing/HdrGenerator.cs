/*
 * Merges aligned bracketed exposures into one 32-bit RGBE HDR image in managed code. ProcessPhoto
 * first derives each input's exposure into deltaT, then a response gamma into curve[0], taken from
 * a fitted curve or from the ICC profile. MergeExposures uses both to average linearised pixels
 * read from the shared packed imagesBuffer. The merged image may then go through CA and noise
 * reduction before metadata is copied. A running progress counter is advanced by each step against
 * NumSteps.
 */
using System;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

using GarroLio;
using Quarevel.Utils;
using AldeFen.Processing.Settings;

namespace AldeFen.Processing
{
	/// <summary>
	/// Manages the HDR image generation.
	/// </summary>
	public class HdrGenerator : PhotoProcessor
	{
		#region VARIABLES
		bool noToneCurve;
		float[] deltaT;
		float[] curve;
		byte[][] coordGhostedRects;
		int[] photoAssignedGhostedRects;
		
		public bool doSynchronize;
		#endregion
		
		#region PROPERTIES
		/// <summary>
		/// Unghosting is on for any ghosting type other than Off.
		/// </summary>
		public bool DoUnghost { get { return GhostingType != EGhostingType.Off; } }
		public byte[][] CoordGhostedRects { get { return coordGhostedRects; } set { coordGhostedRects = value; } }
		public int[] PhotoAssignedGhostedRects { get { return photoAssignedGhostedRects; } set { photoAssignedGhostedRects = value; } }

		private byte[] masque;
		private byte[] Masque
		{
			get
			{
				if (masque == null)
				{
					masque = new byte[8];
					masque[7] = (byte) (1 << 0);
					masque[6] = (byte) (1 << 1);
					masque[5] = (byte) (1 << 2);
					masque[4] = (byte) (1 << 3);
					masque[3] = (byte) (1 << 4);
					masque[2] = (byte) (1 << 5);
					masque[1] = (byte) (1 << 6);
					masque[0] = (byte) (1 << 7);
				}
				return masque;
			}
		}

		/// <summary>
		/// True as soon as any input has 16 bits per sample, and false when there are no inputs.
		/// </summary>
		public bool Is16Bits
		{
			get
			{
				bool is16 = false;
				if (InputPhotos != null && InputPhotos.Length >0)
				foreach (PhotoImage p in InputPhotos)
				if (p.BitsPerSample == 16) is16 = true;
					
				return is16;
			}
		}
		
		/// <summary>
		/// Null when settings is not an HdrSettings; the noise and CA properties below then fall
		/// back to the base getters and ignore sets.
		/// </summary>
		public HdrSettings CurrentSettings { get { return this.settings as HdrSettings; } }

		public bool UsedToneCurve { get { return !noToneCurve; } }
		
		public ECurveType CurveType
		{
			get { return (ECurveType) GetPropertyInt ("CurveType"); }
			set { this ["CurveType"] = (int) value; }
		}
		/// <summary>
		/// Reads and writes the same CurveType property as an int. SetCurve uses it to switch to
		/// Calculate after taking a gamma from the profile.
		/// </summary>
		public int CurveTypeInt
		{
			get { return GetPropertyInt ("CurveType"); }
			set { this ["CurveType"] = value; }
		}
		
		public EGhostingType GhostingType
		{
			get { return (EGhostingType) GetPropertyInt ("Ghosting"); }
			set { this ["Ghosting"] = (int) value; }
		}
		
		public EGhostingDetection GhostingDetection
		{
			get { return (EGhostingDetection) GetPropertyInt ("GhostingDetection"); }
			set { this ["GhostingDetection"] = (int) value; }
		}
		
		public int ColorTemperature
		{
			get { return GetPropertyInt ("ColorTemperature"); }
			set { this ["ColorTemperature"] = value; }
		}

		public override ENoiseReductionType ReduceNoise
		{
			get { return CurrentSettings != null ? CurrentSettings.ReduceNoise : base.ReduceNoise; }
			set { if (CurrentSettings != null) CurrentSettings.ReduceNoise = value; }
		}

		public override int NoiseReductionStrength
		{
			get { return CurrentSettings != null ? CurrentSettings.NoiseReductionStrength : base.NoiseReductionStrength; }
			set { if (CurrentSettings != null) CurrentSettings.NoiseReductionStrength = value; }
		}

		public override bool ReduceChromaticAberrations
		{
			get { return CurrentSettings != null ? CurrentSettings.ReduceChromaticAberrations : base.ReduceChromaticAberrations; }
			set { if (CurrentSettings != null) CurrentSettings.ReduceChromaticAberrations = value; }
		}
		
		#endregion
		public object monitorSync = new object ();

		#region CONSTRUCTORS

		/// <summary>Creates an HDR Crator Photo Processor - Low level PMC access.</summary>
		public HdrGenerator ()
		{
			this.Name = "HdrGenerator";
			this.settings = new HdrSettings ();
			
			// Inputs are aligned and loaded threaded into the shared global buffer. The curve
			// defaults to Profile, so SetCurve tries the ICC profile first.
			AlignImages = true;
			CurveType = ECurveType.Profile;
			this.useGlobalBuffer = true;
			LoadThreaded = true;
		}
		
		#endregion CONSTRUCTORS
		
		#region METHODS
		
		/// <summary>Check out if exposure have been changed on one or more image.</summary>
		/// <returns>Exposure corresponds to EExposureInfo enum</returns>
		public EExposureInfo ExifMissing () 
		{
			
			for (int i = 0; i < this.NbImages; i ++)
			{
				int[] tmpExif = InputPhotos [i].ExifBuffer;

				if (tmpExif == null) return EExposureInfo.Missing;

				for (int j = i+1; j < NbImages; j ++)
				{
					int[] tmpExif2 = InputPhotos [j].ExifBuffer;
					
					if (tmpExif2 == null) return EExposureInfo.Missing;

					if (
						tmpExif [0] == tmpExif2 [0] &&
						tmpExif [1] == tmpExif2 [1] &&
						tmpExif [2] == tmpExif2 [2] &&
						tmpExif [3] == tmpExif2 [3] &&
						tmpExif [5] == tmpExif2 [5]
						)
						return EExposureInfo.Changed;
				}
			}
			
			return EExposureInfo.NoChange;
		}

		private void SetDelta () 
		{
			// calculate deltaT array of time elapsed
			this.deltaT = this.GetDelta ();
		}

		private void SetCurve ()
		{
			// One slot per input code (256 for 8 bits); curve[0] carries the gamma that
			// MergeExposures uses.
			curve = new float[1 << bpsIn];

			if (CurveType == ECurveType.Calculate)
			{
				// The native result is divided by 1000 and stored as the gamma. A result of 0 sets
				// noToneCurve and falls back to 2200, which gives 2.2.
				int result = InteropWrapper.CalculateCurve (NbImages, w, h, 
					bpsIn, spp,
					deltaT, imagesBuffer, curve);
				if (result == 0) 
				{
					noToneCurve = true;
					result = 2200;
				}
				curve [0] = result / 1000f;
			}
			else if (CurveType == ECurveType.Profile)
			{
				// A profile gamma between .99 and 2.9 is kept, and CurveType is switched to
				// Calculate so MergeExposures uses it. Any other result leaves the type at
				// Profile, which merges with 2.2.
				if (profileLen > 0 && profileBuffer != null)
				{
					float[] trc = new float[1];
					int result = InteropWrapper.TrcFromProfile (profileBuffer, profileLen, trc);
					if (result > 0)
					{
						if (trc [0] > .99 && trc[0] < 2.9) 
						{
							curve [0] = trc [0];
							CurveTypeInt = (int) ECurveType.Calculate;
						}
					}
				}
			}
		}

		/// <summary>
		/// Raw inputs are decoded here with this processor's color space and temperature, after
		/// InfoBuffer entries 4 to 8 are cleared; non-raw inputs take the base path.
		/// </summary>
		protected override void LoadImageBuffer (int imageIndex)
		{
			PhotoImage p = InputPhotos [imageIndex];
			if (p.IsRaw)
			{
				p.Info.InfoBuffer [4] = p.Info.InfoBuffer [5] = p.Info.InfoBuffer [6] = p.Info.InfoBuffer [7] = p.Info.InfoBuffer [8] = 0;
				p.OutputColorSpace = OutputColorSpace;
				p.ColorTemperature = ColorTemperature;
				p.ImageBuffer = p.GetRawBuffer ();
				// cannot unalign since we don;t have the width, height and stride yet
				if (p.Flip == 5 || p.Flip == 6) p.UnFlip (p.Flip == 5 ? 270: 90);
				bytesUnAligned = false;
			}
			else base.LoadImageBuffer (imageIndex);
		}

		/// <summary>
		/// Base preloading runs first, then raws get the output color space's profile, so the
		/// Profile branch of SetCurve has a profile to read.
		/// </summary>
		protected override void PreLoading ()
		{
			base.PreLoading ();
			SetProfile ();
		}

		private void SetProfile ()
		{
			if (HasRaws)
			{
				byte[] buff = QuarevelLib.GetColorProfileBuffer (OutputColorSpace);
				if (buff != null && buff.Length > 0)
				{
					profileBuffer = buff;
					profileLen = buff.Length;
				}
			}
		}
		protected override void InitProcess ()
		{
			base.InitProcess ();
		}

		/// <summary>
		/// Each optional step adds 100 units; with CA off and denoise on, this is the base steps
		/// plus 200.
		/// </summary>
		protected override int NumSteps
		{
			get
			{
				return base.NumSteps
					+ ReduceCASteps
					+ GenerateHDRSteps
					+ DenoiseMergedImageSteps;
			}
		}

		protected int ReduceCASteps
		{
			get
			{
				return CurrentSettings.ReduceChromaticAberrations ?	100 : 0;
			}
		}
		
		protected int GenerateHDRSteps
		{
			get { return 100; }
		}

		protected int DenoiseMergedImageSteps
		{
			get
			{
				return ReduceNoise == ENoiseReductionType.On ? 100 : 0;
			}
		}

		/// <summary>
		/// Merges the aligned exposures of the images buffer into one 32-bit RGBE image (row-planar: per row
		/// the R, G, B mantissas and the exponents, w bytes each). Each pixel's radiance is the weighted average
		/// over the inputs of the linearised value divided by the input's exposure (EXIF, relative to the median
		/// one); the weight favours well-exposed values. Then the optional CA and noise passes on the result.
		/// </summary>
		protected override void ProcessPhoto ()
		{
			bpsOut = 32;

			ProgressMeter.SetProgress ("Generating HDR image...", progress, NumSteps);
			// deltaT must be set before SetCurve, because the Calculate branch passes it to the
			// native fit, and both must come before MergeExposures.
			SetDelta ();
			SetCurve ();

			PhotoImage resultPhoto				= new PhotoImage (w, h, 3, bpsOut, EImageFormatType.HDR, EPhotoImageType.LDR);
			resultPhoto.ImageBuffer				= MergeExposures ();

			// CA reduction runs before denoising, and each advances progress by its own step
			// count.
			if (ReduceChromaticAberrations)
			{
				ProgressMeter.SetProgress (LocalText.TextTxtReduceCA, progress, NumSteps);
				resultPhoto.ReduceCA ();
				progress += ReduceCASteps;
			}
			if (DenoiseMergedImageSteps > 0)
			{
				ProgressMeter.SetProgress (LocalText.TextTxtReduceNoise, progress, NumSteps);
				resultPhoto.ReduceNoise1 (NoiseReductionStrength);
				progress += DenoiseMergedImageSteps;
			}

			// Pixel dimensions and histogram are set after the CA and noise passes, so they
			// describe the final buffer.
			resultPhoto.SetHdrPixelDimensions ();
			resultPhoto.SetHdrHistogram ();

			resultPhoto.DPI						= dpi;
			resultPhoto.Orientation				= orientation;
			resultPhoto.ExifBuffer				= exifBuffer;
			resultPhoto.GpsBuffer				= gpsBuffer;
			resultPhoto.IccProfile				= profileBuffer;
			resultPhoto.ProfileLen				= profileLen;
			resultPhoto.XmpData					= xmpDataBuffer;
			resultPhoto.LensInfo				= lensInfo;
			resultPhoto.IptcBuffer				= iptcBuffer;
			resultPhoto.IptcLen					= ipctLen;
			resultPhoto.KeywordAdded			= 0;
			// The name joins the path of fileName with the suffixed output name.
			resultPhoto.FileName				= FileUtils.GetFilePath (fileName, true) + FileUtils.AddSuffixTofile (GetSetOutputFileName (), FileSuffix);
			OutputPhoto							= resultPhoto;
			ProgressMeter.SetProgress ("Generating HDR image...", NumSteps, NumSteps);
		}

		private unsafe byte[] MergeExposures ()
		{
			// bytes is 1 or 2 per sample, len is the number of input codes (256 for 8 bits), and
			// darkest tracks the input with the smallest deltaT.
			int n = NbImages, bytes = bpsIn / 8, len = 1 << bpsIn, darkest = 0;
			long imageSize = (long) w * h * spp;
			// The stack rows are packed; photos loaded before (interactive, not flat) keep their BGR order.
			bool bgr = InputPhoto.HasBuffer && !InputPhoto.IsBufferFlat && spp >= 3;

			// Exposure of each input relative to the median one (larger EV = more light gathered)
			float[] sorted = (float[]) deltaT.Clone ();
			Array.Sort (sorted);
			float[] scale = new float [n];
			for (int i = 0; i < n; i++)
			{
				scale [i] = (float) Math.Pow (2.0, sorted [n / 2] - deltaT [i]);
				if (deltaT [i] < deltaT [darkest]) darkest = i;
			}

			// Linear value of each code from the response gamma SetCurve found (2.2 without one); weight: a
			// gaussian centred on mid-grey, clipped highlights left out.
			float gamma = (CurveType == ECurveType.Calculate && curve [0] > 0f) ? curve [0] : 2.2f;
			float[] lin = new float [len];
			float[] weight = new float [len];
			for (int k = 0; k < len; k++)
			{
				// For 8 bits and gamma 2.2, code 128 gives u ≈ 0.502, lin ≈ 0.22 and weight ≈ 1.
				// Code 0 weighs exp(-4) ≈ 0.018, and codes 250 to 255 weigh 0.
				float u = k / (float) (len - 1);
				lin [k] = (float) Math.Pow (u, gamma);
				weight [k] = u > 0.98f ? 0f : (float) Math.Exp (-16.0 * (u - 0.5) * (u - 0.5));
			}

			// Four bytes per pixel, laid out per row as w R, w G, w B and w exponent bytes.
			byte[] rgbe = new byte [(long) w * h * 4];
			// The stack holds n packed images back to back, imageSize samples each, with no row
			// padding.
			byte* stack = (byte*) imagesBuffer.Address;
			float[] rad = new float [3];
			int[] code = new int [3];
			fixed (byte* pOut = rgbe)
			{
				for (int y = 0; y < h; y++)
				{
					// Progress is refreshed every 64 rows, scaled into this step's 100 units.
					if (y % 64 == 0)
						ProgressMeter.SetProgress ("Generating HDR image...", progress + GenerateHDRSteps * y / h, NumSteps);

					for (int x = 0; x < w; x++)
					{
						float sw = 0f;
						rad [0] = rad [1] = rad [2] = 0f;
						// A pixel clipped in every input takes the darkest one alone.
						for (int pass = 0; pass < 2 && sw == 0f; pass++)
						{
							// Pass 0 weighs every input. Pass 1 runs only when all weights were
							// zero, and it takes the darkest input with weight 1, so with at least
							// one input sw is nonzero at the division.
							for (int i = 0; i < n; i++)
							{
								if (pass == 1 && i != darkest) continue;

								long o = i * imageSize + ((long) y * w + x) * spp;
								float wt = 1f;
								for (int c = 0; c < 3; c++)
								{
									// Grey input reads sample 0 for all three channels, and BGR
									// buffers are read in reverse so that c stays R, G, B.
									long s = o + (spp < 3 ? 0 : (bgr ? 2 - c : c));
									// 16-bit samples are read as ushort at twice the sample
									// offset.
									code [c] = bytes == 2 ? *(ushort*) (stack + 2 * s) : stack [s];
									// A pixel takes the weight of its worst channel, so one
									// clipped channel drops that whole input.
									if (pass == 0) wt = Math.Min (wt, weight [code [c]]);
								}
								if (wt <= 0f) continue;

								for (int c = 0; c < 3; c++)
									rad [c] += wt * lin [code [c]] * scale [i];
								sw += wt;
							}
						}
						// The weighted average is encoded at column x of row y.
						EncodeRgbe (rad [0] / sw, rad [1] / sw, rad [2] / sw, pOut + 4L * w * y + x, w);
					}
				}
			}
			progress += GenerateHDRSteps;
			return rgbe;
		}

		/// <summary>Writes one RGBE pixel at p of a row-planar buffer w wide (G, B and E w, 2w and 3w further).</summary>
		internal static unsafe void EncodeRgbe (float r, float g, float b, byte* p, int w)
		{
			// The largest channel picks a shared exponent e with v in [2^(e-1), 2^e), so v·2^(8-e)
			// lies in [128, 256). For example, v = 3 gives e = 2, s = 64, mantissa 192 and
			// exponent byte 130. Values below 1e-32 write all four bytes as 0.
			float v = Math.Max (r, Math.Max (g, b));
			if (v < 1e-32f)
			{
				p [0] = p [w] = p [2 * w] = p [3 * w] = 0;
				return;
			}
			int e = (int) Math.Floor (Math.Log (v, 2.0)) + 1;
			float s = (float) Math.Pow (2.0, 8 - e);
			// Bumps e when float rounding reaches 256. Mantissas are then capped at 255 and the
			// exponent byte is clamped to 1..255.
			if (v * s >= 256f) { e++; s *= 0.5f; }
			p [0] = (byte) Math.Min (255f, r * s);
			p [w] = (byte) Math.Min (255f, g * s);
			p [2 * w] = (byte) Math.Min (255f, b * s);
			p [3 * w] = (byte) Math.Max (1, Math.Min (255, e + 128));
		}
		#endregion METHODS
	}
}
