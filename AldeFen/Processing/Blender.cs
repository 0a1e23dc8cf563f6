/*
 * Blends a stack of exposures into one image through a native call chosen by the blending type,
 * then optionally reduces chromatic aberrations and noise and copies the source metadata onto the
 * result. ProcessPhoto reads the inherited frame fields (w, h, stride, spp, bpsIn, imagesBuffer)
 * and stores the result in OutputPhoto. PostProcess then finishes that output for the HDR stack
 * types.
 */
using System.Drawing;
using System.Drawing.Imaging;

using GarroLio;
using Quarevel.Utils;
using AldeFen.Processing.Settings;

namespace AldeFen.Processing
{
	/// <summary>
	/// Manages the blending of exposures.
	/// </summary>
	public class Blender : PhotoProcessor
	{
		bool reduceNoise;
		bool reduceCA;
		bool useScratchDisk;

		/// <summary>
		/// Passed to every native blend call as 1 or 0, and on by default.
		/// </summary>
		bool processBGR = true;
		public bool ProcessBGR2RGB { get { return processBGR; } set { processBGR = value; } }
		#region PROPERTIES
		public EBlendingType BlendingType
		{
			get { return (EBlendingType) GetPropertyInt ("BlendingType");  }
			set { this ["BlendingType"] = (int) value; }
		}

		public BlendingSettings CurrentSettings
		{
			get { return (BlendingSettings) this.settings; }
		}
		/// <summary>
		/// Stored as a bool, so any value other than On reads back as Off.
		/// </summary>
		public override ENoiseReductionType ReduceNoise
		{
			get { return this.reduceNoise ? ENoiseReductionType.On : ENoiseReductionType.Off; }
			set { this.reduceNoise = (value == ENoiseReductionType.On); }
		}
		public override bool ReduceChromaticAberrations
		{
			get { return reduceCA; }
			set { reduceCA = value; }
		}
		public bool UseScratchDisk
		{
			get { return useScratchDisk; }
			set { useScratchDisk = value; }
		}

		public override string MethodName { get { return LocalText.GetMethodName (BlendingType); } }

		protected override string DefaultFileSuffix
		{
			get { return "_fused";  }
		}
		/// <summary>
		/// Downsizing from 16 to 8 bits applies only when the base allows it and more than three
		/// images are blended.
		/// </summary>
		public override bool Downsize16To8 { get { return base.Downsize16To8 && NbImages > 3; } }
		
		#endregion
		
		#region CONSTRUCTORS
		/// <summary>Builds a Blender process with given blending type.</summary>
		public Blender (EBlendingType blendingType)
		{
			Name = "Blender";

			settings = new BlendingSettings (blendingType);

			loadAsBatch = false;
		}
		/// <summary>Builds default Blender process with configured blending type.</summary>
		public Blender (): this (RegistryAccess.BlendingType){}
		
		#endregion CONSTRUCTORS


		#region METHODS

		/// <summary>Processes the blending for the given photo, and sets the OutputPhoto accordingly.</summary>
		protected override void ProcessPhoto ()
		{
			// Previews render at 8 bits and final output at 16.
			bpsOut = 8;
			if (!isPreview) bpsOut = 16;

			byte[] imageOut = null;
				
			int radius = CurrentSettings.IntensiveRadius;
			int neighbours = 5;

			// Full previews scale the radius and the neighbour count to preview size, rounding up
			// only when the fraction exceeds .5. Neighbours then gain one and are held at 2 or
			// more, and the radius at 1 or more. With ratio 0.25 and radius 20, radius becomes 5
			// and neighbours go 1.25 to 1 to 2. The loupe keeps the source values.
			if (IsPreview && !isLoupe)
			{
				float rad = radius * previewToSourceRatio;
				radius = (int)rad;
				if ((rad - radius) > .5) radius++;
				rad = neighbours * previewToSourceRatio;
				neighbours = (int)rad;
				if ((rad - neighbours) > .5) neighbours ++;
				neighbours++;
				if (neighbours < 2) neighbours = 2;
				if (radius <= 0) radius = 1;
			}

			ProgressMeter.SetProgress (
				string.Format (LocalText.TextBlendingProcessingStatus, LocalText.GetMethodName (BlendingType)),
				1, 
				2 + (reduceNoise ? 1: 0) + (reduceCA ? 1 : 0));
			MiscUtils.TraceMemory ("bbmem");
			// A blending type without a case leaves imageOut null, so no OutputPhoto is set.
			switch (BlendingType)
			{
				case EBlendingType.Average:
					imageOut = InteropWrapper.Average (NbImages, w, h, stride, processBGR ? 1 : 0, spp, bpsIn, bpsOut, imagesBuffer);
					break;
				
				case EBlendingType.HdrStack:
					imageOut = InteropWrapper.HSAuto (NbImages, w, h, stride, processBGR ? 1 : 0, spp, bpsIn, bpsOut, imagesBuffer);
					break;
				
				// Only this mode takes the fixed-exposure index, ghost mask and scratch-disk flag,
				// and the 360 flag is sent only for final renders.
				case EBlendingType.HdrStackAdjust:
					imageOut = InteropWrapper.HSAdjust 
						(CurrentSettings.GetParams (), 
						NbImages, w, h, stride, processBGR ? 1 : 0, spp, bpsIn, bpsOut,
                        CurrentSettings.Is360 && !IsPreview ? 1 : 0,
						imagesBuffer, IndexFixedExpo, ghostMask, useScratchDisk);
					break;

				case EBlendingType.HdrStack2Images:
					imageOut = InteropWrapper.HS2images 
						(NbImages, 
						CurrentSettings.TwoImagesIndexImage1, CurrentSettings.TwoImagesIndexImage2,
						w, h, stride, processBGR ? 1 : 0, bpsIn, bpsOut, spp, imagesBuffer);
					break;
				
				case EBlendingType.HdrStackIntensive:
					imageOut = InteropWrapper.HSIntensive 
						(neighbours, 
						radius, 
						CurrentSettings.IntensiveStrength, CurrentSettings.IntensiveColorSaturation, 
						NbImages, w, h, stride, processBGR ? 1 : 0, spp, bpsIn, bpsOut, imagesBuffer);
					break;
			}

			if (imageOut != null)
			{
				PhotoImage resultPhoto = new PhotoImage (w, h, spp, bpsOut);
				resultPhoto.ImageBuffer	= imageOut;

				// When raws were not flipped on load, flip codes 5 and 6 rotate the blended image
				// by 270 and 90 degrees, and width and height swap.
				if (!FlipRawsOnLoad && rawInfo != null && (rawInfo.Flip == 5 || rawInfo.Flip == 6))
				{
					resultPhoto.ImageBuffer		= InteropWrapper.GetRotatedLdr (resultPhoto, rawInfo.Flip == 5 ? 270 : 90);
					resultPhoto.Size			= new Size (resultPhoto.Height, resultPhoto.Width);
				}

				// Chromatic aberration correction runs before denoising.
				if (reduceCA)
				{
					ProgressMeter.SetProgress (LocalText.TextTxtReduceCA, 2, 3 + (reduceNoise ? 1 : 0));
					resultPhoto.ReduceCA();
				}
				if (reduceNoise)
				{
					ProgressMeter.SetProgress (LocalText.TextTxtReduceNoise, 4, 4);
					resultPhoto.ReduceNoise2 (RegistryAccess.CombinationSettings.GetNoiseReductionStrength("GenerateHDR"));
				}

				resultPhoto.BitsPerSample		= bpsOut;
				resultPhoto.DPI					= dpi;
				resultPhoto.Orientation         = orientation;
				resultPhoto.ExifBuffer			= exifBuffer;
				resultPhoto.GpsBuffer			= gpsBuffer;
				resultPhoto.IccProfile			= profileBuffer;
				resultPhoto.ProfileLen			= profileLen;
				resultPhoto.XmpData				= xmpDataBuffer;
				resultPhoto.LensInfo			= lensInfo;
				resultPhoto.IptcBuffer			= iptcBuffer;
				resultPhoto.IptcLen				= ipctLen;
				resultPhoto.KeywordAdded		= 0;

				// FileName is set only when a suffixed name comes back, and it joins the photo's
				// FilePath with that name.
				string tempFile					= FileUtils.AddSuffixTofile(GetSetOutputFileName (), FileSuffix);
				if (tempFile != null)
				resultPhoto.FileName			= resultPhoto.FilePath + tempFile;
				OutputPhoto						= resultPhoto;
			}
		}
		
		/// <summary>
		/// Calls Qwertyuiop on the output only for HdrStack, HdrStackAdjust and HdrStackIntensive;
		/// Average and HdrStack2Images skip it.
		/// </summary>
		protected override void PostProcess ()
		{
			base.PostProcess ();
			if (BlendingType == EBlendingType.HdrStack
				|| BlendingType == EBlendingType.HdrStackAdjust
				|| BlendingType == EBlendingType.HdrStackIntensive)
			{
				OutputPhoto.Qwertyuiop ();
			}
		}

		#endregion METHODS
	}
}
