/*
 * Loads source images as a batch into the shared global buffer on several threads. Raws are
 * decoded with the default color profile and white balance. ProcessPhoto is empty, so all the work
 * happens in the loading hooks overridden here.
 */
using System.Drawing;
using System.Drawing.Imaging;

using GarroLio;
using Quarevel.Utils;
using AldeFen.Processing.Settings;

namespace AldeFen.Processing
{
	/// <summary>
	/// Manages the preloading of the source images.
	/// </summary>
	public class PreLoader : PhotoProcessor
	{
		#region VARIABLES
		bool secPass;
		#endregion VARIABLES

		#region PROPERTIES
		public bool alignOnExit;
		public bool loadImagesOnExit;

		string progressText = "Sample text";
		public string ProgressText { get { return this.progressText; } set { this.progressText = value; } }
		
		/// <summary>
		/// Output is the input array, so the loaded buffers pass straight on.
		/// </summary>
		public override PhotoImage[] OutputPhotos { get { return InputPhotos; } set { base.OutputPhotos = value; } }

		#endregion PROPERTIES
			
		#region CONSTRUCTORS

		/// <summary>Creates an Image Preloader Photo Processor - Low level PMC access.</summary>
		public PreLoader ()
		{
			this.Name = "PreLoader";

			this.settings = new LoadingSettings ();
			AlignmentCrop = true;
			LoadImagesRequired = true;
			loadAsBatch = true;
			useGlobalBuffer = true;
			OutputColorSpace = RegistryAccess.DefaultColorProfile;
			loadThreaded = true;
		}
		
		#endregion CONSTRUCTORS
		
		#region METHODS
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
		/// <summary>
		/// Base preloading runs first, then for raws the output color space's profile is swapped in
		/// when one is available.
		/// </summary>
		protected override void PreLoading ()
		{
			base.PreLoading ();
			SetProfile ();
		}

		/// <summary>Loads the buffer of the given source image.</summary>
		protected override void LoadImageBuffer(int imageIndex)
		{
			// Raws are decoded with fixed arguments, the output color space and the default white
			// balance; other formats load as a batch.
			PhotoImage p = InputPhotos [imageIndex];
			if (p.ImageFormat == EImageFormatType.Raw)
				p.ImageBuffer = p.GetRawBuffer (11, (int) OutputColorSpace, RegistryAccess.DefaultWhiteBalance);
			else
				p.LoadBuffer (loadAsBatch);
		}

		protected override void ProcessPhoto () 
		{
		}

		private void LoadingProgressed (string text, int progress, int total)
		{

		}
		#endregion METHODS
	}
}
