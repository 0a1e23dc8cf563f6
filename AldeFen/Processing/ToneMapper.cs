/*
 * Tone maps an HDR input with the detail enhancer or the tone compressor. It makes an 8-bit
 * preview or a 16-bit final image, then copies the source metadata and tone mapping parameters
 * onto OutputPhoto. Method and document type live in ToneMappingSettings and are set through the
 * constructors. PostProcess finishes detail-enhanced output, and the percentile white point is
 * read lazily.
 */
using System;
using System.Drawing.Imaging;

using GarroLio;
using Quarevel.Utils;
using AldeFen.Processing.Settings;

namespace AldeFen.Processing
{
	/// <summary>
	/// Manages the Tone Mapping calculation.
	/// </summary>
	public partial class ToneMapper : PhotoProcessor
	{
		float[] lumParam;
		float exponentDef;
		
		int[] dimensions;
		int[] histo;
		
		byte[] basePreviewInputBuffer;
		int basePreviewWidth;
		int basePreviewHeight;

		bool firstTime = true;

		/// <summary>
		/// Filled by DetailsEnhancer; the flag tells whether it holds a result yet.
		/// </summary>
		float percentileWhitePoint;
		bool  percentileWhitePointCalculated = false;
		#region PROPERTIES

		DateTime stt;
		TimeSpan elapsedTMS;
		TimeSpan elapsedTM1;
		TimeSpan elapsedTM2;
		TimeSpan elapsedTM3;
		public TimeSpan ElapsedTMS { get { return this.elapsedTMS; } }
		public TimeSpan ElapsedTM1 { get { return this.elapsedTM1; } }
		public TimeSpan ElapsedTM2 { get { return this.elapsedTM2; } }
		public TimeSpan ElapsedTM3 { get { return this.elapsedTM3; } }

		private bool threadOptimize;
		public bool ThreadOptimize 
		{
			get { return threadOptimize; }
			set { threadOptimize = value; }
		}

		public int[] Histogram { get { return histo; } }

		/// <summary>Preview input buffer when doing texture ghosting detection</summary>
		public byte[] BasePreviewInputBuffer { get { return this.basePreviewInputBuffer; } set { this.basePreviewInputBuffer = value; } }
		/// <summary>Preview width when doing texture ghosting detection</summary>
		public int BasePreviewWidth { get { return this.basePreviewWidth; } set { this.basePreviewWidth = value; } }
		/// <summary>Preview height when doing texture ghosting detection</summary>
		public int BasePreviewHeight { get { return this.basePreviewHeight; } set { this.basePreviewHeight = value; } }

		public EToneMappingMethod Method
		{
			get { return (EToneMappingMethod) GetPropertyInt ("Method");  }
			set { this ["Method"] = (int) value; }
		}

		/// <summary>
		/// Runs DetailsEnhancer when no white point has been computed yet, then returns the white
		/// point.
		/// </summary>
		public float PercentileWhitePoint { get { if (!percentileWhitePointCalculated) DetailsEnhancer (); return percentileWhitePoint; }}

		protected string ToneMappingMessage	{ get { return string.Format (LocalText.TextToneMappingProcessingStatus, LocalText.GetMethodName (Method)); } }
		
		private EHdrDocumentType DocumentType {	get	{ return InputPhoto.DocumentType; } }
		
		public ToneMappingSettings CurrentSettings { get { return (ToneMappingSettings) this.settings; } }

		public override string MethodName { get { return LocalText.GetMethodName (Method); } }
		
		protected override string DefaultFileSuffix
		{
			get { return "_tonemapped";  }
		}
		
		#endregion
		
		#region CONSTRUCTORS

		public ToneMapper (EHdrDocumentType docType)
		{
			Name = "ToneMapper";
			threadOptimize = false;
			this.settings = new ToneMappingSettings ();
			((ToneMappingSettings) settings).DocumentType = docType;
		}

		/// <summary>
		/// Defaults to a bracketed document.
		/// </summary>
		public ToneMapper () : this (EHdrDocumentType.Bracketed) {}

		/// <summary>
		/// Constructors that take a method turn off batch loading, image loading and alignment.
		/// </summary>
		public ToneMapper (EToneMappingMethod method, EHdrDocumentType docType) : this (docType)
		{
			Method					= method;
			loadAsBatch				= false;
			doLoadImages            = false; 
			AlignImages				= false;
		}
		public ToneMapper (EToneMappingMethod method) : this (method, EHdrDocumentType.Bracketed) {}
		
		#endregion CONSTRUCTORS
		
		#region METHODS

		/// <summary>	Processes the tone mapping and sets the OutputPhoto accordingly.	</summary>
		protected override void ProcessPhoto ()
		{
			byte[] imageOut				= null;
			bpsOut						= 8;
			
			// Previews render at 8 bits and final output at 16.
			if (!isPreview)  bpsOut		= 16;

			MiscUtils.TraceMsg ("*****About to tone map using tonemapper named {0} for method {1}. InputFile={2}, size={3}x{4}, bpsIn={5}, bpsOut={6}, IsPreview={7}", 
				Name, MethodName, InputPhoto.FileName, w, h, bpsIn, bpsOut, isPreview);

			// A method without a case leaves imageOut null, so OutputPhoto is not set.
			switch (Method)
			{
				case EToneMappingMethod.ToneCompressor:
					imageOut			= ToneCompressor (); 																				break;

				case EToneMappingMethod.DetailsEnhancer:
					MiscUtils.TraceEnvironment();
					imageOut			= DetailsEnhancer (); 
					MiscUtils.TraceEnvironment();
																																			break;
			}
			
			if (imageOut != null)
			{
				PhotoImage resultPhoto				= new PhotoImage (w, h, spp, bpsOut);
				
				// The output name is the input's fileName with the suffix, and the tone mapping
				// parameters are stored on the result as well.
				resultPhoto.FileName				= FileUtils.AddSuffixTofile (fileName, FileSuffix);
				resultPhoto.ProfileLen				= profileLen;
				resultPhoto.XmpData					= xmpDataBuffer;
				resultPhoto.LensInfo				= lensInfo;
				resultPhoto.IptcLen					= ipctLen;
				resultPhoto.KeywordAdded			= 0;
				resultPhoto.DPI						= dpi;
				resultPhoto.Orientation             = orientation;
				resultPhoto.IccProfile				= profileBuffer;
				resultPhoto.IptcBuffer				= iptcBuffer;
				resultPhoto.ExifBuffer				= exifBuffer;
				resultPhoto.GpsBuffer				= gpsBuffer;
				resultPhoto.ToneMappingSettings		= CurrentSettings.GetParams();

				resultPhoto.ImageBuffer				= imageOut;
				OutputPhoto							= resultPhoto;
			}
		}

		public void LoadXmpParams (string xmpFileName)
		{
			this.CurrentSettings.LoadXmpParams (xmpFileName);
		}

		/// <summary>
		/// Copies the ints into an object array, boxing each one, before handing them to the
		/// settings as XmpSettings.
		/// </summary>
		private void SetParams (int[] tmParams)
		{
			object[] tmParamsTmp = new object[tmParams.Length];
			Array.Copy (tmParams,tmParamsTmp,tmParams.Length);

			((XmpSettings) this.CurrentSettings).SetParams (tmParamsTmp);
		}
		private float[] GetParams ()
		{
			return this.CurrentSettings.GetParams();
		}
		/// <summary>
		/// Qwertyuiop is called on the output only for the detail enhancer.
		/// </summary>
		protected override void PostProcess ()
		{
			base.PostProcess ();
			if (Method == EToneMappingMethod.DetailsEnhancer)
				OutputPhoto.Qwertyuiop ();
		}

		/// <summary>
		/// Drops the histogram reference before the base disposal.
		/// </summary>
		public override void Dispose ()
		{
			histo						= null;

			base.Dispose();
		}

		#endregion METHODS
	}
}
