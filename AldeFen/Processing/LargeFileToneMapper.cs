/*
 * Tone maps one large HDR file by handing it to a batch Converter instead of loading it into this
 * processor. The input and output names, destination format and method choice go to the converter,
 * and the converter's progress events drive this processor's meter.
 */
using System;

using GarroLio;
using GarroLio.Exceptions;
using Quarevel.Utils;
using AldeFen.Processing.Batch;

namespace AldeFen.Processing
{
	/// <summary>
	/// Tonemapper specifically for large files below TIFF limit
	/// Uses converter to process the file
	/// </summary>
	public class LargeFileToneMapper : ToneMapper
	{
		EImageFormatType destFormat;
		private string largeFileName;
		private string destFile;
		public  string DestinationFile { get { return destFile; } set { destFile = value; } }
		/// <summary>
		/// Set by the first numeric progress event; until then, text events show the meter at 0 of
		/// 1.
		/// </summary>
		bool localReached;

		public LargeFileToneMapper (EToneMappingMethod method, string fileName, string destFileName, EImageFormatType destFormat) : base (method)
		{
			Name				= "LargeToneMapper";
			largeFileName		= fileName;
			destFile			= destFileName;
			this.destFormat		= destFormat;
			Method				= method;
			
			loadAsBatch			= false;
			doLoadImages        = false;
			AlignImages				= false;
		}

		protected override void ProcessPhoto ()
		{
			try
			{
				Converter converter			= new Converter ();
				converter.InputImages		= new string[] {largeFileName};
				converter.OutputImages		= new string[] {destFile};
				converter.OutputImageFormat	= destFormat;
				converter.ConversionType	= EConvertType.Manual;
				converter.OutputPath		= FileUtils.GetFilePath (destFile);
				// Each of the two known methods sets exactly one of the flags, and both settings
				// slots receive the same tone mapping settings.
				converter.DetailsEnhance    = Method == EToneMappingMethod.DetailsEnhancer;
				converter.ToneCompress      = Method == EToneMappingMethod.ToneCompressor;
				converter.RemoveWatermark	= false;
				converter.GenerateHdr		= false;
				converter.ScratchDisk		= 1;
				converter.BatchProgressedLocally		+= new QuarevelEvents.BatchProgressNumberHandler (this.BatchProgressedLocally);
				converter.BatchProgressing	+= new QuarevelEvents.BatchProgressHandler (this.BatchProgressing);
				
				converter.DetailsEnhancerSettings	= CurrentSettings;
				converter.ToneCompressorSettings	= CurrentSettings;
				converter.StartBatchProcess ();

			}
			catch (Exception e)
			{
				// A converter failure with ENOMEM becomes OutOfMemoryException, with a localised
				// message and the original as inner exception. Everything else is rethrown with
				// its stack intact.
				if (e is QuarevelException && e is ProcessException)
				{
					ProcessException err			= e as ProcessException;
					if (err.ReturnCode == EReturnCode.ENOMEM)
					{
						throw new OutOfMemoryException (
							LocalText.TextMsgOutOfMemCombine,
							err);
					}
				}
				throw;
			}
		}

		/// <summary>
		/// Empty, so the base post-processing does not run.
		/// </summary>
		protected override void PostProcess () {}

		public override void CheckIntegrity ()
		{
			// Only the existence of the input file is checked, and a missing file throws.
			System.IO.FileInfo f	= new System.IO.FileInfo (largeFileName);
			isIntegre				= f.Exists;
			if (!isIntegre) throw new Exception (String.Format ("Unable to find file to process ({0}", largeFileName));
		}

		private void BatchProgressedLocally (int curVal, int maxVal)
		{
			localReached = true;
			this.ProgressMeter.SetProgress (this.ToneMappingMessage, curVal, maxVal);
		}
		private void BatchProgressing (string progressMessage, ELoggingType messageType)
		{
			if (!localReached) this.ProgressMeter.SetProgress (this.ToneMappingMessage, 0, 1);
		}
	}
}
