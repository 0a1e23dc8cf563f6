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
		public bool DoUnghost { get { return GhostingType != EGhostingType.Off; } }
		public byte[][] CoordGhostedRects { get { return coordGhostedRects; } set { coordGhostedRects = value; } }
		public int[] PhotoAssignedGhostedRects { get { return photoAssignedGhostedRects; } set { photoAssignedGhostedRects = value; } }

		/// <summary>
		/// Lookup table of single-bit masks, most significant bit first: index 0 holds 0x80 and
		/// index 7 holds 0x01. It is built on first use.
		/// </summary>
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
		/// True if any input is 16 bits per sample; false when there are no inputs.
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
		
		public HdrSettings CurrentSettings { get { return this.settings as HdrSettings; } }

		public bool UsedToneCurve { get { return !noToneCurve; } }
		
		public ECurveType CurveType
		{
			get { return (ECurveType) GetPropertyInt ("CurveType"); }
			set { this ["CurveType"] = (int) value; }
		}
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
			// The table has one entry per input level, 2^bpsIn, for example 256 for 8-bit or 65536
			// for 16-bit input. Only entry 0 is written here.
			curve = new float[1 << bpsIn];

			if (CurveType == ECurveType.Calculate)
			{
				int result = InteropWrapper.CalculateCurve (NbImages, w, h, 
					bpsIn, spp,
					deltaT, imagesBuffer, curve);
				// A zero result from the native curve calculation marks the result as having no
				// tone curve and falls back to 2200, which is stored in entry 0 as 2.2.
				if (result == 0) 
				{
					noToneCurve = true;
					result = 2200;
				}
				curve [0] = result / 1000f;
			}
			else if (CurveType == ECurveType.Profile)
			{
				if (profileLen > 0 && profileBuffer != null)
				{
					float[] trc = new float[1];
					int result = InteropWrapper.TrcFromProfile (profileBuffer, profileLen, trc);
					if (result > 0)
					{
						// A gamma read from the profile is used only if it lies strictly between
						// 0.99 and 2.9. In that case the curve type is switched to Calculate so
						// later code reads curve[0] as a gamma value.
						if (trc [0] > .99 && trc[0] < 2.9) 
						{
							curve [0] = trc [0];
							CurveTypeInt = (int) ECurveType.Calculate;
						}
					}
				}
			}
		}

		protected override void LoadImageBuffer (int imageIndex)
		{
			PhotoImage p = InputPhotos [imageIndex];
			if (p.IsRaw)
			{
				// Info entries 4 to 8 are cleared before decoding the raw, and the output colour
				// space and temperature come from this processor.
				p.Info.InfoBuffer [4] = p.Info.InfoBuffer [5] = p.Info.InfoBuffer [6] = p.Info.InfoBuffer [7] = p.Info.InfoBuffer [8] = 0;
				p.OutputColorSpace = OutputColorSpace;
				p.ColorTemperature = ColorTemperature;
				p.ImageBuffer = p.GetRawBuffer ();
				// cannot unalign since we don;t have the width, height and stride yet
				if (p.Flip == 5 || p.Flip == 6) p.UnFlip (p.Flip == 5 ? 270: 90);
				// The raw buffer was already rotated here, so the shared loader must not unalign
				// it afterwards.
				bytesUnAligned = false;
			}
			else base.LoadImageBuffer (imageIndex);
		}

		protected override void PreLoading ()
		{
			base.PreLoading ();
			SetProfile ();
		}

		private void SetProfile ()
		{
			// Only raw inputs get the colour-space profile. Other inputs keep their own profile,
			// and an empty buffer leaves the existing profile unchanged.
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
		/// Each optional pass adds 100 progress steps and the HDR merge always adds 100, so for
		/// example aberration correction plus noise reduction adds 300 to the base count.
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
		#endregion METHODS
	}
}
