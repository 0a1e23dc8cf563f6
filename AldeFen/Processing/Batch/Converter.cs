/*
 * Converts every path in InputImages in turn, either by tone mapping with the detail enhancer
 * and/or the tone compressor or by removing a watermark through InteropPM. StartBatch runs
 * StartBatchProcess on a thread-pool thread. That loop advances indexImage and ProgressGlobal
 * together, and the file-name properties read indexImage to pick the current input and output.
 * Progress and messages reach listeners only through events: text, a per-image global count and a
 * per-step local value. A separate builder (InitProcess, BuildArguments, ReadOutput) prepares a
 * quarevel_tonemap process whose output markers become local progress. StopBatch sets a flag that
 * the loop checks between images.
 */
using System;
using System.IO;

using System.Runtime.CompilerServices;

using System.Diagnostics;
using System.Windows.Forms;

using GarroLio;
using GarroLio.Exceptions;
using Quarevel.Utils;
using AldeFen.Processing.Settings;

namespace AldeFen.Processing.Batch
{
	public class Converter
	{
		
		int valLum = 7;
		int valSmoothing = 0;
		int valMC = 0;
		float valSmooth2 = 0;
		int valCS = 48;
		float valWP = 50;
		float valBP = 0;
		float valGamma = 1;
		int valStrength = 70;
		bool isPano = false;
		int valHL = 0;
        int valShS = 0;
        int valShC = 0;
        int valSatHL = 0;
        int valSatSH = 0;
        int valColorTemp = 0;
        int valBrightness = 0;
        int valCompression = 0;
        int valContrast = 0;
		int jpegQuality = 100;
        int scratchDisk = 0;
		string watPath = string.Empty;

		/// <summary>
		/// External tone-mapping process prepared by InitProcess; StopBatch kills it if it is set
		/// and still running.
		/// </summary>
		private Process pmp;
		/// <summary>
		/// Set by StopBatch or by a failed batch, cleared at the start of each batch; it is checked
		/// only before each image and is the value passed to BatchFinished.
		/// </summary>
		bool cancelled;
        private delegate void ReadOutputDelegate(StreamReader reader);

        private string[] inputImages = null;
        public string[] InputImages
        {
            get
            {
                return inputImages;
            }
            set
            {
                inputImages = value;
            }
        }


		private string[] outputImages = null;
		public string[] OutputImages
		{
			get
			{
				return outputImages;
			}
			set
			{
				outputImages = value;
			}
		}
		private string outputPath = null;
		public string OutputPath
		{
			get
			{
				return outputPath;
			}
			set
			{
				// Appends a backslash unless the value already ends in one, so "D:\out" is stored
				// as "D:\out\" and "D:\out\" is left as it is; a null value throws here.
				outputPath = value + ( value.LastIndexOf( "\\" ) != value.Length - 1 ? "\\" : "" );
			}
		}

		
		EConvertType conversionType = EConvertType.ET_TONE_MAPPING;
		public EConvertType ConversionType
		{
			get
			{
				return conversionType;
			}
			set
			{
				conversionType = value;
			}
		}

		/// <summary>
		/// Index into InputImages, and into OutputImages when that is set, of the image being
		/// processed; StartBatchProcess resets it to 0 and advances it after each image, and every
		/// file-name property reads it.
		/// </summary>
		int indexImage = 0;

        private EImageFormatType imageFormat = EImageFormatType.EIFT_PHOTOSHOP_TIFF;
		public EImageFormatType OutputImageFormat
		{
			get
			{
				return imageFormat;
			}
			set
			{
				imageFormat = value;
			}
		}

		private bool removeWatermark = false;
		public bool RemoveWatermark
		{
			get
			{
				return removeWatermark;
			}
			set
			{
				removeWatermark = value;
			}
		}


		private bool generateHdr = false;
		public bool GenerateHdr
		{
			get
			{
				return generateHdr;
			}
			set
			{
				generateHdr = value;
			}
		}
		private bool detailsEnhance = false;
		public bool DetailsEnhance
		{
			get
			{
				return detailsEnhance;
			}
			set
			{
				detailsEnhance = value;
			}
		}
		private bool toneCompress = false;
		public bool ToneCompress
		{
			get
			{
				return toneCompress;
			}
			set
			{
				toneCompress = value;
			}
		}

        private ToneMappingSettings settingsTC = null;
        public ToneMappingSettings ToneCompressorSettings
        {
            get
            {
                return settingsTC;
            }
            set
            {
                settingsTC = value;
            }
        }
		private ToneMappingSettings settingsDE = null;
		public ToneMappingSettings DetailsEnhancerSettings
		{
			get
			{
				return settingsDE;
			}
			set
			{
				settingsDE = value;
			}
		}
		
		
		public int LdrBits
		{
			get
			{
				// The bit depth follows the output format: only Photoshop TIFF gives 16, and JPEG
				// and uncompressed TIFF both give 8.
				return ( OutputImageFormat == EImageFormatType.EIFT_PHOTOSHOP_TIFF ? 16 : 8 );
			}
			// Setting 16 selects Photoshop TIFF. Setting 8 changes only Photoshop TIFF, to
			// uncompressed TIFF, so an existing JPEG choice is kept. Any other value is ignored.
			set
			{
				if( value == 16 )
				{
                    OutputImageFormat = EImageFormatType.EIFT_PHOTOSHOP_TIFF;
				}
				else if( value == 8 )
				{
					if( OutputImageFormat == EImageFormatType.EIFT_PHOTOSHOP_TIFF )
                        OutputImageFormat = EImageFormatType.EIFT_UNCOMPRESSED_TIFF;
				}
			}
		}
		public int ScratchDisk
		{
			get
			{
				return scratchDisk;
			}
			set
			{
				scratchDisk = value;
			}
		}
		
		public bool IsPano
		{
			get
			{
				return this.settingsDE.IsPano360;
			}
			set
			{
				isPano = value;
			}
		}

		public int JpegQuality
		{
			get
			{
				return jpegQuality;
			}
			set
			{
				jpegQuality = value;
			}
		}

		private int progressGlobal = 0;
		private int ProgressGlobal
		{
			get
			{
				return this.progressGlobal;
			}
			set
			{
				this.progressGlobal = value;
				// maxGlobalProgress must already hold the image count, because every assignment
				// raises the global event with it; StartBatchProcess sets it before resetting this
				// to 0.
				NotifyProgress(false,progressGlobal, maxGlobalProgress);
			}
		}
		private int progressLocal = 0;
		private int ProgressLocal
		{
			get
			{
				return this.progressLocal;
			}
			set
			{
				this.progressLocal = value;
				NotifyProgress(true, progressLocal, maxLocalProgress);
			}
		}

		int maxGlobalProgress = 0;
		int maxLocalProgress = 0;

        private bool omitDoneMessage = false;
        public bool OmitDoneMessage
        {
            get
            {
                return omitDoneMessage;
            }
            set
            {
                omitDoneMessage = value;
            }
        }

		#region Event notify batch

		public event GarroLio.QuarevelEvents.BatchProgressHandler BatchProgressing;
		/// <summary>
		/// Writes each message to the trace, then raises BatchProgressing with its logging level if
		/// anyone has subscribed.
		/// </summary>
		protected void NotifyProgress( string progressText, ELoggingType messageType )
		{
            MiscUtils.TraceMsg("About to call external process: {0}", progressText);
            if (BatchProgressing != null)
            {
                BatchProgressing(progressText, messageType);
            }
		}
		// Event handlers
		public event GarroLio.QuarevelEvents.BatchProgressNumberHandler BatchProgressedGlobally;
		public event GarroLio.QuarevelEvents.BatchProgressNumberHandler BatchProgressedLocally;

		/// <summary>
		/// Routes a numeric update to the local event (one step within an image) or the global
		/// event (images done out of the total); with no subscriber the update is dropped.
		/// </summary>
		protected void NotifyProgress( bool local, int curVal, int maxVal )
		{
			if( local )
			{
				if( BatchProgressedLocally != null )
				{
					BatchProgressedLocally( curVal, maxVal );
				}
			}
			else
			{
                if( BatchProgressedGlobally != null )
                {
                    BatchProgressedGlobally( curVal, maxVal );
                }
			}
		}
		
		#endregion

		#region Event notify end

        public event GarroLio.QuarevelEvents.BatchFinishedHandler BatchFinished;
		/// <summary>
		/// Raises BatchFinished in the same way as BatchDone, passing the cancel flag.
		/// </summary>
		private void FirstBactchFinished()
		{
			if( BatchFinished != null )
			{
				BatchFinished( cancelled );
			}
		}
		#endregion
		
		// Process builder
		public string OutputFileExt
		{
			get
			{
                // Only JPEG gets the JPEG extension; both TIFF formats share the TIFF extension.
                if (this.OutputImageFormat == EImageFormatType.EIFT_JPEG)
					return QuarevelConstants.JpegDefaultExtension;
				
				if( this.OutputImageFormat == EImageFormatType.EIFT_UNCOMPRESSED_TIFF )
					
					return QuarevelConstants.TiffDefaultExtension;
				
				return QuarevelConstants.TiffDefaultExtension;
			}
		}
		private string InputFileName
		{
			get
			{
				return this.InputImages[ indexImage ];
			}
		}
		private bool InputFileIsLarge
		{
			get
			{
                // Photoshop TIFF input is never treated as large, and neither is a file whose info
                // cannot be read.
                GarroLio.EImageFormatType eType = PhotoImage.GetProbableFileFormat(InputFileName);
				if( eType != EImageFormatType.EIFT_PHOTOSHOP_TIFF )
				{
					ImageInfo ii = QuarevelLib.GetImageFileInfo( this.InputFileName, eType );
					if( ii != null )
					{
						double imageMPx = (double)ii.Width * ii.Height / 1000000.0;
						NotifyProgress( "## Image megapixels: " + imageMPx, ELoggingType.ELOGT_VERBOSE );
						// The threshold is 50 megapixels: a 10000 x 6000 image gives 60 and counts
						// as large, while 7000 x 7000 gives 49 and does not.
						if( imageMPx > 50 )
						{
							return true;
						}
					}
				}
				return false;
			}
		}
		
		private bool addSuffix = true;
		private string OutputFileSuffix
		{
			get
			{
				// Tone mapping yields the literal suffix text and watermark removal yields
				// "_unwatermaked"; any other conversion type gets no suffix.
				switch( this.ConversionType )
				{
					case EConvertType.ET_TONE_MAPPING:
						return "_{0}";
						
					case EConvertType.ET_WATERMARK:
						return "_unwatermaked";
				}
				return string.Empty;
			}
		}
		private string OutputFileName
		{
			get
			{
                string fileWithoutExt = FileUtils.GetFileWithoutExt(this.InputFileName);
				if( outputPath.EndsWith( "\\" ) )
					return string.Format( "{0}{1}{3}.{2}", this.OutputPath, fileWithoutExt, this.OutputFileExt, ( addSuffix ? this.OutputFileSuffix : string.Empty ) );
				return string.Format( "{0}\\{1}{3}.{2}", this.OutputPath, fileWithoutExt, this.OutputFileExt, ( addSuffix ? this.OutputFileSuffix : string.Empty ) );
			}
		}
		
		private string GetOutputFileName( EToneMappingMethod method )
		{
			// Without explicit OutputImages, the name is built from OutputPath with "_Enhancer"
			// for the detail enhancer and "_Compressor" for every other method; for example
			// "D:\out\img_Enhancer.tif".
			if( this.OutputImages == null )
			{
                string fileWithoutExt = FileUtils.GetFileWithoutExt(this.InputFileName);
				if( outputPath.EndsWith( "\\" ) )
					return string.Format( "{0}{1}{3}.{2}", this.OutputPath, fileWithoutExt, this.OutputFileExt, ( method == EToneMappingMethod.TM_DETAIL_ENHANCER ? "_Enhancer" : "_Compressor" ) );
				return string.Format( "{0}\\{1}{3}.{2}", this.OutputPath, fileWithoutExt, this.OutputFileExt, ( method == EToneMappingMethod.TM_DETAIL_ENHANCER ? "_Enhancer" : "_Compressor" ) );
			}
			else
			{
				// With explicit names, both methods get the same entry, and OutputImages must have
				// at least as many entries as InputImages.
				return this.OutputImages[indexImage];
			}
		}

		string GetXmpFileName( EToneMappingMethod method )
		{
            // The XMP file sits in the output file's folder and is named only after the method, so
            // every image written there with the same method reuses one file.
            string sPath = FileUtils.GetFilePath(this.GetOutputFileName(method));
			return string.Format( "{0}\\{1}.{2}", sPath, LocalText.GetMethodNameShort( method ), QuarevelConstants.XmpDefaultExtension );
		}

		protected string BuildArguments( EToneMappingMethod method )
		{
			// The local maximum is set here, before any local progress is reported for this call.
			this.maxLocalProgress = 1;

            int optimScratch = this.scratchDisk;
			int iMethod = 0;
			string xmpFile = this.GetXmpFileName( method );
			if( method == EToneMappingMethod.TM_DETAIL_ENHANCER )
			{
				iMethod = 1;
				// Writing the settings to the XMP file is a side effect of building the arguments,
				// and the external tool receives that file's path.
				settingsDE.SaveXmpParams( xmpFile );
				// For the detail enhancer, the scratch value becomes 0 for any input that is not
				// Radiance HDR, and 1 for Radiance HDR over 50 megapixels; otherwise the
				// configured ScratchDisk is passed. The tone compressor always passes ScratchDisk.
				if( PhotoImage.GetProbableFileFormat( this.InputFileName ) != EImageFormatType.EIFT_RADIANCE_HDR )
				{
					optimScratch = 0;
				}
				else
				{
					if( this.InputFileIsLarge )
						optimScratch = 1;
				}
			}
			else if( method == EToneMappingMethod.TM_TONE_COMPRESSOR )
			{
				iMethod = 2;
				settingsTC.SaveXmpParams( xmpFile );
			}
			else
			{
				// Any other method gets null and writes no XMP file.
				return null;
			}

			string prefPath = string.Empty;
			// prefPath is filled only when the check does not return 1; otherwise the tool
			// receives an empty quoted argument.
			int check = InteropPM.pm_check_v4(RegistryAccess.RegistrationKey);
			if(check != 1){
				string regVal = RegistryAccess.MainApplicationPath;
                if (regVal.EndsWith("\\"))
                    prefPath = string.Format("{0}pm.dat", regVal);
                else
                    prefPath = string.Format("{0}\\pm.dat", regVal);
			}

			// Argument order: input, output, XMP, bit depth, JPEG quality, pano flag, method (1
			// enhancer, 2 compressor), scratch value, prefPath, processor count. The pano flag
			// comes from the IsPano getter, which reads DetailsEnhancerSettings, so that setting
			// must be non-null even for the tone compressor.
			var t = string.Format( "\"{0}\" \"{1}\" \"{2}\" {3} {4} {5} {6} {7} \"{8}\" {9}",
				this.InputFileName, this.GetOutputFileName( method ), xmpFile, this.LdrBits, this.JpegQuality, ( this.IsPano ? 1 : 0 ), iMethod, optimScratch, prefPath, RegistryAccess.NumberOfProcessorsToUse );

			return t.ToString();

		}

		protected void InitProcess( EToneMappingMethod method )
		{
			pmp = new Process();
			pmp.StartInfo.FileName = string.Format( "{0}quarevel_tonemap.exe", RegistryAccess.MainApplicationPath );
            pmp.StartInfo.Arguments = BuildArguments(method);
			
			NotifyProgress( "Starting command: quarevel_tonemap " + pmp.StartInfo.Arguments, ELoggingType.ELOGT_VERBOSE );
			// .NET requires UseShellExecute to be false before standard output can be redirected,
			// and ReadOutput depends on that redirected stream.
			pmp.StartInfo.UseShellExecute = false;
			pmp.StartInfo.CreateNoWindow = true;

			pmp.StartInfo.RedirectStandardOutput = true;
		}

		protected void ReadOutput( StreamReader reader )
		{
			try
			{
                string line;
				while( ( line = reader.ReadLine() ) != null && reader != null )
				{
                    // Only these three marker lines move local progress, to 35, 65 and 98 out of
                    // 100 respectively; every other output line is read and ignored.
                    if (line == "TMDE01" || line == "TMDE02" || line == "TMDE03")
                    {
                        int i =
                            (line == "TMDE01" ? 35 :
                            (line == "TMDE02" ? 65 :
                            98));
                        NotifyProgress(true, i, 100);
                    }
				}
			}
			catch( Exception )
			{
				// This occurs when trying to read from a closed stream and we have already shut down the process
			}
		}


        public void StopBatch()
		{
			// An image already being converted finishes; the batch loop stops before the next one.
			this.cancelled = true;
			if( pmp != null && !pmp.HasExited )
				pmp.Kill();
		}

        private string SkipToneCompressorMessage( PhotoImage tmImage )
		{
            return string.Format( "Skipping Tone Compressor for {0}-bit image {1}", tmImage.BitsPerSample, tmImage.ShortFileName );
        }
        protected void ProcessHdrToLdr(PhotoImage inputPhoto, EToneMappingMethod method)
		{
            string sFile = inputPhoto.ShortFileName;
			bool ok = false;
			if( method == EToneMappingMethod.TM_DETAIL_ENHANCER )
				NotifyProgress( string.Format( LocalText.TextMsgConvTm1, sFile ), ELoggingType.ELOGT_NORMAL );
			else if( method == EToneMappingMethod.TM_TONE_COMPRESSOR )
				NotifyProgress( string.Format( LocalText.TextMsgConvTm2, sFile ), ELoggingType.ELOGT_NORMAL );

            using (ToneMapper tm = new ToneMapper(method))
            {
                // The ToneMapper gets the settings object for its own method, so
                // DetailsEnhancerSettings or ToneCompressorSettings must be set for whichever
                // method is enabled.
                tm.ApplySettings(method == EToneMappingMethod.TM_DETAIL_ENHANCER ? settingsDE : settingsTC);
                tm.InputPhoto = inputPhoto;
                tm.IsIntegre = false;
                tm.IsPreview = false;
                try
                {
                    ok = tm.ExecuteProcess();
                    if (ok)
                    {
                        ok = false;
                        PhotoImage outImage = tm.OutputPhoto;
                        outImage.ProcessingMethod = (int)tm.Method;
                        outImage.FileName =  this.GetOutputFileName(method);
                        outImage.ImageFormat = this.OutputImageFormat;
                        // Any format other than Photoshop TIFF is reduced to 8 bits. Photoshop
                        // TIFF keeps its 16-bit data but is saved with the uncompressed TIFF
                        // writer.
                        if (this.OutputImageFormat != EImageFormatType.EIFT_PHOTOSHOP_TIFF)
                        {
                            outImage.From16To8();
                        }
                        else
                        {
                            outImage.ImageFormat = EImageFormatType.EIFT_UNCOMPRESSED_TIFF;
                        }
                        // A result that could not be written counts as a failure.
                        bool saved = outImage.Save();
                        // The shared input photo is not disposed here, because the second method
                        // may still need it; the tone-mapped output is disposed with the
                        // ToneMapper.
                        tm.DisposeInput = false;
                        tm.DisposeOutput = true;
                        ok = saved;
                    }
                }
                catch (Exception e)
                {
                    // Exceptions are only logged at verbose level and leave ok false, so they end
                    // in the ConverterException below like any other failure.
                    NotifyProgress("## Tone Mapping failed: " + e.Message, ELoggingType.ELOGT_VERBOSE);
                }
            }
            NotifyProgress(string.Format("---Quitting process #{0} exit code success is: {1}. Process really terminated: {2}", ProgressGlobal, ok, "N/A"), ELoggingType.ELOGT_VERBOSE);
			
            if (!ok)
            {
                // This exception goes up through StartProcess to StartBatchProcess and ends the
                // whole batch, not just the current image.
                throw new ConverterException(-1);
            }
        }

        protected PhotoImage PreProcessHdrToLdr()
        {
            PhotoImage inputImage = null;
            try
            {
                inputImage = new PhotoImage(this.InputFileName, false);
                // The load message names the file only for TIFF input.
                string msg = (inputImage.RealFormat == EImageFormatType.EIFT_TIFF?string.Format(LocalText.TextTxtLoad3, inputImage.ShortFileName):LocalText.TextTxtLoad2);
                NotifyProgress(string.Format("> {0}",msg), ELoggingType.ELOGT_NORMAL);
                inputImage.LoadBuffer();
                if (!inputImage.IsRaw)
                {
                    if (RegistryAccess.RawCorrectCA)
                    {
                        NotifyProgress(string.Format("Reducing chromatic aberrations {0}", inputImage.ShortFileName), ELoggingType.ELOGT_NORMAL);
                        inputImage.ReduceCA();
                    }
                    // A value of -1 or less turns noise reduction off.
                    if ((int)RegistryAccess.RawReduceNoise > -1)
                    {
                        NotifyProgress(string.Format("Reducing noise {0}", inputImage.ShortFileName), ELoggingType.ELOGT_NORMAL);
                        inputImage.ReduceNoise(RegistryAccess.RawReduceNoiseStrenth);
                    }
                }
            }
            catch (Exception e)
            {
                // Any load or correction failure is logged, the partly loaded image is disposed,
                // and null is returned; the caller then skips this image and the batch goes on.
                NotifyProgress(string.Format("## Tone Mapping failed: {0}", e), ELoggingType.ELOGT_VERBOSE);
                if (inputImage != null)
                    inputImage.Dispose();
                inputImage = null;
            }

            return inputImage;
        }

        private void ProcessHdrToLdr()
		{
            PhotoImage inputHdrImage = PreProcessHdrToLdr();
            // Single inpitImage must be before Tonemapper call
            if (inputHdrImage != null)
            {
                // Both methods read the same loaded image, the detail enhancer first; if neither
                // flag is set, the image is loaded and released with no output.
                if (this.DetailsEnhance)
                {
                    ProcessHdrToLdr(inputHdrImage, EToneMappingMethod.TM_DETAIL_ENHANCER);
                }
                if (this.ToneCompress)
                {
                    ProcessHdrToLdr(inputHdrImage, EToneMappingMethod.TM_TONE_COMPRESSOR);
                }
                inputHdrImage.Dispose();
                // The generation is read while the reference still exists; then that generation is
                // collected, finalizers run, and a full collection releases the image's memory
                // before the next file is loaded.
                int gen = System.GC.GetGeneration(inputHdrImage);
                inputHdrImage = null;
                System.GC.Collect(gen);
                System.GC.WaitForPendingFinalizers();
                System.GC.Collect();
            }
		}

		protected void StartProcess()
		{
			try
			{

				// Conversion types other than these two do nothing for the image.
				switch( conversionType )
				{
					case EConvertType.ET_TONE_MAPPING:
						ProcessHdrToLdr();
						break;

					case EConvertType.ET_WATERMARK:
						this.ProcessWatermark();
						break;
				}
			}
			catch( Exception e )
			{
                NotifyProgress(string.Format("## Conversion failed : {0}\n{1}", e.Message, e.StackTrace), ELoggingType.ELOGT_VERBOSE);
                // The error is logged with its stack trace and rethrown, so StartBatchProcess ends
                // the batch.
                throw;
			}
		}
		
		private delegate void SpawnDelegate();
		
		public void StartBatchProcess()
		{
			string doneText = string.Empty;
			this.cancelled = false;
			try
			{
				// A null InputImages throws here and is handled by the SystemException branch
				// below.
				int ict = this.InputImages.Length;
				this.maxGlobalProgress = ict;
				this.indexImage = 0;
				this.ProgressGlobal = 0;
				while( ProgressGlobal < ict && this.cancelled == false )
				{
					
					int idx = this.ProgressGlobal;
					// Only the message depends on this condition; StartProcess runs for every
					// image, whatever the conversion type.
					if( this.ConversionType != EConvertType.ET_TONE_MAPPING )
					NotifyProgress( string.Format( LocalText.TextMsgConvConv, FileUtils.GetFileOnly( this.InputFileName ), FileUtils.GetFileOnly( this.OutputFileName ) ), ELoggingType.ELOGT_NORMAL );

						StartProcess();

					indexImage++;
					this.ProgressGlobal++;
				}
				// The done message is dropped only for a finished batch with OmitDoneMessage set;
				// a stopped batch always reports that it stopped.
				if( !cancelled && omitDoneMessage )
				{
					doneText = string.Empty;
				}
				else
				{
					// For a batch that runs to the end, the message includes the output folder,
					// turned into a URL form.
					string done = MiscUtils.UrlToFormattedUrl( MiscUtils.PathToUrl( this.outputPath ) );
					doneText = ( !cancelled ? string.Format( LocalText.TextMsgBatchEnd, done ) : LocalText.TextMsgBatchStop );
				}
			}
            catch (SystemException)
            {
                doneText = LocalText.TextMsgBatchEnderror;
                NotifyProgress(doneText, ELoggingType.ELOGT_NORMAL);
                // A failed batch does not end as a completed one: BatchFinished reports it as stopped.
                this.cancelled = true;
                throw;
            }
            if( doneText != string.Empty)
                NotifyProgress( doneText, ELoggingType.ELOGT_NORMAL );
        }
		public void StartBatch()
		{
			// Run convertion proccess on another thread (never want to wait)
			SpawnDelegate sd = new SpawnDelegate( StartBatchProcess );
			// The batch runs on a thread-pool thread, so all events are raised off the UI thread.
			// EndInvoke is never called: a failure reaches listeners as the error text and a stopped BatchFinished.
			sd.BeginInvoke(BatchDone, null);
		}
		protected void BatchDone( IAsyncResult res )
		{
			// Runs when StartBatchProcess returns or throws, and reports cancelled, which is true
			// after StopBatch or after a failure.
			if( BatchFinished != null )
			{
				BatchFinished( cancelled );
			}
		}

		private void ProcessWatermark()
		{
            PhotoImage watermarkImage = new PhotoImage(this.InputFileName);
            // The output format is taken from the loaded image, so LdrBits and OutputFileExt
            // change with it, and the new format stays for the next image and later batches.
            this.OutputImageFormat = watermarkImage.ImageFormat;
            watermarkImage.FileName = this.OutputFileName;

			int w = watermarkImage.Width;
			int h = watermarkImage.Height;
			int s = watermarkImage.SamplesPerPixel;
			unsafe 
			{
				// The buffer is pinned so that native code can change the pixels in place at a
				// fixed address.
				fixed( byte* bits = watermarkImage.ImageBuffer )
				{
					string regVal = RegistryAccess.MainApplicationPath;
					if(regVal.EndsWith("\\"))
						InteropPM.RemoveWatermark(w, h, watermarkImage.RowStride, s, watermarkImage.BitsPerSample, 
						string.Format("{0}pm.dat", regVal), bits);
					else
						InteropPM.RemoveWatermark(w, h, watermarkImage.RowStride, s, watermarkImage.BitsPerSample, 
						string.Format("{0}\\pm.dat", regVal), bits);
				}
			}
			watermarkImage.FileName = this.OutputFileName;
			// Only JPEG and uncompressed TIFF are written; an image in any other format is
			// processed but not saved.
			if( this.OutputImageFormat == EImageFormatType.EIFT_JPEG )
				watermarkImage.SaveAsJpeg();
			else if( this.OutputImageFormat == EImageFormatType.EIFT_UNCOMPRESSED_TIFF )
				watermarkImage.SaveAsTiff();
		}
	}
}
