/*
 * Loads each input's pixel buffer, optionally into one shared buffer that holds all inputs, and
 * passes the same photos on as output. ProcessPhoto skips inputs that already have a buffer. In
 * thumbnail mode it also skips inputs with a ready thumbnail, and raws. Afterwards it can load
 * images and align them.
 */
using System.Drawing;
using System.Drawing.Imaging;

using GarroLio;
using Quarevel.Utils;

using AldeFen.Processing;
using AldeFen.Processing.Settings;

namespace AldeFen.Processing
{
	/// <summary>
	/// Manages the loading of the source images.
	/// </summary>
	public class ImageLoader : PhotoProcessor
	{
		#region VARIABLES

		#endregion VARIABLES

		#region PROPERTIES
		public bool alignOnExit;
		public bool loadImagesOnExit;

		public bool isThumbnail;
		string progressText = "Sample text";
		public string ProgressText { get { return this.progressText; } set { this.progressText = value; } }
		
		/// <summary>
		/// Output is the input array itself, so the next step gets the same photos with their
		/// buffers loaded.
		/// </summary>
		public override PhotoImage[] OutputPhotos { get { return InputPhotos; } set { base.OutputPhotos = value; } }

		#endregion PROPERTIES
			
		#region CONSTRUCTORS

		/// <summary>Creates an Image Loader Photo Processor - Low level PMC access.</summary>
		public ImageLoader ()
		{
			this.Name = "ImageLoader";

			this.settings = new LoadingSettings ();
			AlignImages = false;
			LoadImagesRequired = false;
			loadAsBatch = false;
			useGlobalBuffer = true;
			loadThreaded = false;
		}
		
		#endregion CONSTRUCTORS
		
		#region METHODS

		/// <summary>Loads the buffer of the given source image.</summary>
		protected override void LoadImageBuffer(int imageIndex)
		{
			InputPhotos [imageIndex].LoadBuffer (loadAsBatch);
		}
		/// <summary>Loads the buffers of the source images.</summary>
		protected override void ProcessPhoto () 
		{
			MiscUtils.TraceMemory (string.Format ("Image Loader starting load of {0} images", InputPhotos.Length));
			for (int i = 0; i < InputPhotos.Length; i ++)
			{
				PhotoImage input = InputPhotos [i];

				ProgressMeter.SetProgress (progressText, i, InputPhotos.Length);
				
				if (!input.HasBuffer)
				{
					// Thumbnail mode leaves a photo unloaded when its thumbnail already has a
					// buffer, or when it is raw.
					if (isThumbnail)
					{
						PhotoImage thumb = input.GetThumbnailImage ();
						if (thumb != null && thumb.HasBuffer) continue;
						if (input.IsRaw) continue;	// will render preview from raw later
					}
				
					if (useGlobalBuffer) input.GlobalIndex = i;

					// The shared buffer is allocated once, sized as NbImages times the buffer size
					// of the first photo that needs loading.
					if ((useGlobalBuffer) && (imagesBuffer == null))
					{
						imagesBuffer = MemoryManager.AllocMem ((long)NbImages * (long)input.GetImageBufferSize (loadAsBatch));
					}
					// resetting this since the loading will mess it up
					if (useGlobalBuffer) input.GlobalIndex = i;
					if (useGlobalBuffer) input.GlobalImageBuffer = imagesBuffer;
					// The format is saved and restored around loading, so loading cannot change
					// the photo's recorded format.
					EImageFormatType savedFormat = input.ImageFormat;
					LoadImageBuffer (i);
					MiscUtils.TraceMemory (string.Format ("Image Loader Loaded image #{0}", i));
					input.ImageFormat = savedFormat;
				}
			}
			// Whole images are loaded on exit only without the shared buffer, while alignment on
			// exit runs either way.
			if (!useGlobalBuffer && loadImagesOnExit) LoadImages (false);
			MiscUtils.TraceMemory (string.Format ("Image Loader Loaded big image buffer image ({0})", imagesBuffer != null ? imagesBuffer.FullLength.ToString () : "n/a"));
			if (alignOnExit) SetImagesAlignment ();

			MiscUtils.TraceMemory ("Images Loader finished aligning images");
		}

		private void LoadingProgressed (string text, int progress, int total)
		{

		}
		#endregion METHODS
	}
}
