using System;
using System.Collections;
using System.Text;
using System.Diagnostics;
using GarroLio;
using Quarevel.Utils;
using AldeFen.Processing.Settings;

namespace AldeFen.Processing.Batch
{
    /// <summary>
    /// This class implements all the functionality needed to run a QuarevelCL.exe batch process
    /// It builds arguments to pass to QuarevelCL.exe, sends them, parses the output
    /// and implements IProcess, since it is able to stop and start a batch process.
    /// Most of the work is done in StartProcess, which runs the external process and parses its output.
    /// </summary>
    public class BatchProcessor : IProcess
    {
        #region Constants
        // return codes from QuarevelCL
        /// <summary>
        /// Return code from QuarevelCL when processing RAW
        /// </summary>
        private const int CodeProcessRaw = 1001;
        /// <summary>
        /// Return code from QuarevelCL when reducing noise
        /// </summary>
        private const int CodeNoiseReduction = 1005;
        /// <summary>
        /// Return code from QuarevelCL when aligning images
        /// </summary>
        private const int CodeAlign = 1010;
        /// <summary>
        /// Return code from QuarevelCL when processing HDR
        /// </summary>
        private const int CodeGenerateHdr = 1103;
        /// <summary>
        /// Return code from QuarevelCL when processing strip HDR
        /// </summary>
        private const int CodeStripGenerateHdr = 1110;
        /// <summary>
        /// Return code from QuarevelCL when processing a strip
        /// </summary>
        private const int CodeStripProcess = 1500;
        /// <summary>
        /// Return code from QuarevelCL when tone mapping
        /// </summary>
        private const int CodeToneMapDE = 1201;
        /// <summary>
        /// Return code from QuarevelCL when tone mapping
        /// </summary>
        private const int CodeToneMapTC = 1202;
        /// <summary>
        /// Return code from QuarevelCL when blending with Average method
        /// </summary>
        private const int CodeBlendingAverage = 1100;
        /// <summary>
        /// Return code from QuarevelCL when blending with Auto (Highlights & Shadows) method
        /// </summary>
        private const int CodeBlendingAuto = 1101;
        /// <summary>
        /// Return code from QuarevelCL when blending with Adjust (Highlights & Shadows) method
        /// </summary>
        private const int CodeBlendingAdjust = 1102;
        /// <summary>
        /// Return code from QuarevelCL when blending with Intensive (Highlights & Shadows) method
        /// </summary>
        private const int CodeBlendingIntensive = 1104;
        /// <summary>
        /// Final return code, means it worked out
        /// </summary>
        private const int CodeAtLeastOneOutputOK = 5000;
        #endregion

        #region Members
        private Process procQuarevelCL;
        private bool cancelled;
        private string[] inputImages;
        private string outputPath;
        private bool outputRelativeToSource;
        private int indexImage;
        private bool generateHdr;
        private bool detailsEnhance;
        private bool toneCompress;
        private bool blendAverage;
        private bool blendHSAuto;
        private bool blendHSAdjust;
        private bool blendHSIntensive;

        private float adjustAccentuation = 0;
        private float adjustBlendingPoint = 0;
        private float adjustShadows = 0;
        private float adjustSaturation = 0;
        private float adjustWhite = 0;
        private float adjustBlack = 0;
        private float adjustMidtone = 0;
        private int adjustIs360 = 0;

        private int intensiveRadius = 40;
        private float intensiveStrength = 0;
        private float intensiveSaturation = 0;

        private int ldrBits;

        private int[] numberOfImagesInSet;
        private int stripNumber = 1;
        private int jpegQuality = 100;
        private bool alignImages = true;
        private int alignmentType = 0;
       
        private bool noCrop;
        private bool saveAlignedOutput;
        private bool customLocation;
        private bool deleteHdr;

        private bool findSettingsTCFromFile;
        private bool findSettingsDEFromFile;

        private Hashtable folderXMPTCFiles;
        private Hashtable folderXMPDEFiles;

        private ToneMappingSettings settingsTC;
        private ToneMappingSettings settingsDE;
        private HdrSettings settingsHdr;
        private ENamingType namingType;
        private string namingSuffix;

        private EImageFormatType hdrSaveType = EImageFormatType.HDR;
        private EImageFormatType ldrSaveType = EImageFormatType.JPEG;

        private int maxGlobalProgress;
        private int maxLocalProgress;
        private int progressGlobal;
        private int progressLocal;
        private Hashtable outputDirs;

        private string msgOverride;
        private int lastReturnCode = 0;

        // event
        public event QuarevelEvents.BatchProgressHandler BatchProgressing;
        public event QuarevelEvents.BatchProgressNumberHandler BatchProgressedGlobally;
        public event QuarevelEvents.BatchProgressNumberHandler BatchProgressedLocally;
        public event QuarevelEvents.BatchFinishedHandler BatchFinished;

        private ProgressNotifier notifier = null;

        private ProcessingDoneHandler notifierCallBack;
        #endregion

        #region Accessors
        private int ProgressGlobal
        {
            get
            {
                return progressGlobal;
            }
            set
            {
                progressGlobal = value;
                NotifyProgress(false, progressGlobal, maxGlobalProgress);
            }
        }

        private int ProgressLocal
        {
            get
            {
                return progressLocal;
            }
            set
            {
                progressLocal = value;
                NotifyProgress(true, progressLocal, maxLocalProgress);
            }
        }
        #endregion

        private delegate void ReadOutputDelegate(System.IO.StreamReader reader);
        private delegate void SpawnDelegate();

        /// <summary>
        /// Specifies whether the outputs based on filename type (0: first image, 1: set number start long, 
        /// 2: set number start short, 3: set number end long, 4: set number end short, 5: folder name)
        /// </summary>
        public enum ENamingType
        {
            FirstImage = 0,
            SetNumberStartLong = 1,
            SetNumberStartShort = 2,
            SetNumberEndLong = 3,
            SetNumberEndShort = 4,
            FolderName = 5
        }

        #region Properties
        /// <summary>
        /// Input images of the batch run
        /// </summary>
        public string[] InputImages
        {
            set
            {
                inputImages = value;
            }
            get
            {
                return inputImages;
            }
        }

        /// <summary>
        /// Location of the folder where output will be saved
        /// </summary>
        public string OutputPath
        {
            set
            {
                // append final backslash if none present
                outputPath = value + (value.LastIndexOf("\\") != value.Length - 1 ? "\\":"");
            }
            get
            {
                return outputPath;
            }
        }


        /// <summary>
        /// Specifies wether the output should be saved to the same location as the image
        /// or if a fixed output path is used
        /// </summary>
        public bool OutputRelativeToSource
        {
            set
            {
                outputRelativeToSource = value;
            }
            get
            {
                return outputRelativeToSource;
            }
        }

        /// <summary>
        /// Array of String containing all output folders which will be populated by outputs
        /// </summary>
        public string[] PopulatedOutputFolders
        {
            get
            {
                return GetFolderList(true);
            }
        }

        /// <summary>
        /// Array of String containing all output folders which won't be populated by outputs
        /// </summary>
        public string[] UnpopulatedOutputFolders
        {
            get
            {
                return GetFolderList(false);
            }
        }

        /// <summary>
        /// Whether or not HDR image should be generated
        /// </summary>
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

        /// <summary>
        /// Specifies whether batch should generate a Details Enhanced image
        /// Requires GenerateHdr to be true.
        /// </summary>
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

        /// <summary>
        /// Specifies whether batch should generate a Tone Compressed image
        /// Requires GenerateHdr to be true.
        /// </summary>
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

        /// <summary>
        /// Specifies whether batch should generate a Highlights and Shadows average image
        /// HdrGeneration must be true to use.
        /// </summary>
        public bool BlendAverage
        {
            get
            {
                return blendAverage;
            }
            set
            {
                blendAverage = value;
            }
        }

        /// <summary>
        /// Specifies whether batch should generate an automatically blended Highlights and Shadows
        /// image. HdrGeneration must be true to use.
        /// </summary>
        public bool BlendHSAuto
        {
            get
            {
                return blendHSAuto;
            }
            set
            {
                blendHSAuto = value;
            }
        }

        /// <summary>
        /// Specifies whether batch should generate a Highlights and Shadows image adjusted with the
        /// settings provided
        /// HdrGeneration must be true to use.
        /// </summary>
        public bool BlendHSAdjust
        {
            get
            {
                return blendHSAdjust;
            }
            set
            {
                blendHSAdjust = value;
            }
        }

        /// <summary>
        /// Specifies whether batch should generate an automatically blended Highlights and Shadows
        /// image in intensive mode. HdrGeneration must be true to use.
        /// </summary>
        public bool BlendHSIntensive
        {
            get
            {
                return blendHSIntensive;
            }
            set
            {
                blendHSIntensive = value;
            }
        }

        /// <summary>
        /// Specifies the H&S settings used when Adjust mode is selected
        /// Accentuation setting in adjust mode
        /// </summary>
        public float AdjustAccentuation
        {
            get
            {
                return adjustAccentuation;
            }
            set
            {
                adjustAccentuation = value;
            }
        }

        /// <summary>
        /// Specifies the H&S settings used when Adjust mode is selected
        /// Blending point setting in adjust mode
        /// </summary>
        public float AdjustBlendingPoint
        {
            get
            {
                return adjustBlendingPoint;
            }
            set
            {
                adjustBlendingPoint = value;
            }
        }

        /// <summary>
        /// Specifies the H&S settings used when Adjust mode is selected
        /// Shadows setting in adjust mode
        /// </summary>
        public float AdjustShadows
        {
            get
            {
                return adjustShadows;
            }
            set
            {
                adjustShadows = value;
            }
        }

        /// <summary>
        /// Specifies the H&S settings used when Adjust mode is selected
        /// Saturation setting in adjust mode
        /// </summary>
        public float AdjustSaturation
        {
            get
            {
                return adjustSaturation;
            }
            set
            {
                adjustSaturation = value;
            }
        }

        /// <summary>
        /// Specifies the H&S settings used when Adjust mode is selected
        /// White setting in adjust mode
        /// </summary>
        public float AdjustWhite
        {
            get
            {
                return adjustWhite;
            }
            set
            {
                adjustWhite = value;
            }
        }

        /// <summary>
        /// Specifies the H&S settings used when Adjust mode is selected
        /// Black setting in adjust mode
        /// </summary>
        public float AdjustBlack
        {
            get
            {
                return adjustBlack;
            }
            set
            {
                adjustBlack = value;
            }
        }

        /// <summary>
        /// Specifies the H&S settings used when Adjust mode is selected
        /// Midtone setting in adjust mode
        /// </summary>
        public float AdjustMidtone
        {
            get
            {
                return adjustMidtone;
            }
            set
            {
                adjustMidtone = value;
            }
        }

        /// <summary>
        /// Specifies the H&S settings used when Adjust mode is selected
        /// used for image combining 360 panoramas over shadows/highlights
        /// Default is 0 (off)
        /// </summary>
        public int AdjustIs360
        {
            get
            {
                return adjustIs360;
            }
            set
            {
                adjustIs360 = value;
            }
        }

        /// <summary>
        /// Specifies the H&S settings used when Intensive mode is selected
        /// Radius setting in intensive mode
        /// </summary>
        public int IntensiveRadius
        {
            get
            {
                return intensiveRadius;
            }
            set
            {
                intensiveRadius = value;
            }
        }

        /// <summary>
        /// Specifies the H&S settings used when Intensive mode is selected
        /// Strength setting in intensive mode
        /// </summary>
        public float IntensiveStrength
        {
            get
            {
                return intensiveStrength;
            }
            set
            {
                intensiveStrength = value;
            }
        }

        /// <summary>
        /// Specifies the H&S settings used when Intensive mode is selected
        /// Saturation setting in intensive mode
        /// </summary>
        public float IntensiveSaturation
        {
            get
            {
                return intensiveSaturation;
            }
            set
            {
                intensiveSaturation = value;
            }
        }

        /// <summary>
        /// Number of images per set in input, separated with spaces
        /// (has the same frequency as batch outputs)
        /// </summary>
        public int[] NumberOfImagesInSet
        {
            get
            {
                return numberOfImagesInSet;
            }
            set
            {
                numberOfImagesInSet = value;
            }
        }

        /// <summary>
        /// Jpeg quality of outputs if computed 
        /// </summary>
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

        /// <summary>
        /// Whether or not to perform image alignment
        /// </summary>
        public bool AlignImages
        {
            get
            {
                return alignImages;
            }
            set
            {
                alignImages = value;
            }
        }

        /// <summary>
        /// Specifies the type of alignment as used under the preferences dialog
        /// Corresponds to the numbering in Preferences.AlignmentType
        /// </summary>
        public int AlignmentType
        {
            get
            {
                return alignmentType;
            }
            set
            {
                alignmentType = value;
            }
        }

        /// <summary>
        /// Whether or not to crop aligned images
        /// </summary>
        public bool NoCrop
        {
            get
            {
                return noCrop;
            }
            set
            {
                noCrop = value;
            }
        }

        /// <summary>
        /// Whether or not to save inter-alignment images
        /// </summary>
        public bool SaveAlignedOutput
        {
            get
            {
                return saveAlignedOutput;
            }
            set
            {
                saveAlignedOutput = value;
            }
        }

        /// <summary>
        /// Whether or not to indicate a custom location for intermediary alignment images (NYI)
        /// </summary>
        public bool CustomLocation
        {
            get
            {
                return customLocation;
            }
            set
            {
                customLocation = value;
            }
        }
        /// <summary>
        /// Whether or not to keep the generated HDR images
        /// </summary>
        public bool DeleteHdr
        {
            get
            {
                return deleteHdr;
            }
            set
            {
                deleteHdr = value;
            }
        }

        /// <summary>
        /// The file format to save the generated HDR images in
        /// </summary>
        public EImageFormatType HdrSaveType
        {
            get
            {
                return hdrSaveType;
            }
            set
            {
                hdrSaveType = value;
            }
        }

        /// <summary>
        /// The file format to save Tone Mapping outputs in
        /// </summary>
        public EImageFormatType LdrSaveType
        {
            get
            {
                return ldrSaveType;
            }
            set
            {
                ldrSaveType = value;
            }
        }

        /// <summary>
        /// Determines whether settings will be retrieved from a file present in the input source folder (if present)
        /// In any case fallback on the settings provided by the user if no xmp file present, or if not retrieving setting 
        /// directly from the folder
        /// </summary>
        public bool FindDetailsEnhancerSettingsFromFile
        {
            set
            {
                findSettingsDEFromFile = value;
            }
            get
            {
                return findSettingsDEFromFile;
            }
        }

        /// <summary>
        /// Sets the Details Enhancer settings to use when unable to find/using setting when compressing tone
        /// </summary>
        public ToneMappingSettings DetailsEnhancerSettings
        {
            set
            {
                settingsDE = value;
            }
            get
            {
                return settingsDE;
            }
        }

        /// <summary>
        /// Determines whether settings will be retrieved from a file present in the input source folder (if present)
        /// In any case fallback on the settings provided by the user if no xmp file present, or if not retrieving setting 
        /// directly from the folder
        /// </summary>
        public bool FindToneCompressorSettingsFromFile
        {
            set
            {
                findSettingsTCFromFile = value;
            }
            get
            {
                return findSettingsTCFromFile;
            }
        }

        /// <summary>
        /// Sets the Tone Compressor settings to use when unable to find/using setting 
        /// when tone compressing the HDR image.
        /// </summary>
        public ToneMappingSettings ToneCompressorSettings
        {
            set
            {
                settingsTC = value;
            }
            get
            {
                return settingsTC;
            }
        }

        /// <summary>
        /// The bit depth of the Tone Mapped images
        /// </summary>
        public int LdrBits
        {
            set
            {
                ldrBits = value;
            }
            get
            {
                return ldrBits;
            }
        }

        /// <summary>
        /// Sets the HdrSetttings
        /// </summary>
        public HdrSettings HdrGenerationSettings
        {
            set
            {
                settingsHdr = value;
            }
            get
            {
                return settingsHdr;
            }
        }

        /// <summary>
        /// Specifies how outputs should be named. Is on ... filename/SetNumber
        /// Where 0 is filename, 1 = set number start long (Set00_img text00)
        /// 2 = set number start short (00_img text00), 3 = set number end long (img text00_00)
        /// 4 = set number end short (img text00_00), and 5 = folder name.
        /// </summary>
        public ENamingType NamingType
        {
            get
            {
                return namingType;
            }
            set
            {
                namingType = value;
            }
        }

        /// <summary>
        /// Custom text appended to outputs naming type
        /// </summary>
        public string NamingSuffix
        {
            get
            {
                return namingSuffix;
            }
            set
            {
                namingSuffix = value;
            }
        }

        /// <summary>
        /// Specifies a message override for the BatchProgressing event.
        /// Goes over all internal messages.
        /// Useful for instance for the Processing Dialog when the batch
        /// progress must be shown.
        /// </summary>
        public string OverrideMessage
        {
            get
            {
                return msgOverride;
            }
            set
            {
                msgOverride = value;
            }
        }

        /// <summary>
        /// Specifies the last return code provided by quarevelCL (just before process is "killed")
        /// </summary>
        public int LastReturnCode
        {
            get
            {
                return lastReturnCode;
            }
        }

        #endregion

        /// <summary>
        /// Constructor
        /// Default batch processor
        /// </summary>
        public BatchProcessor()
        {
        }

        #region Event Notifications
        /// <summary>
        /// Notify listeners of event that progress is undergoing
        /// </summary>
        /// <param name="progressText">Text associated to progress of conversion</param>
        /// <param name="messageType">Type of message: 0 normal, 1 debug, 2 internal</param>
        protected void NotifyProgress(string progressText, ELoggingType messageType)
        {
            // When an override is set, every progress message, including debug and error text, is
            // replaced by it.
            if (msgOverride != null)
                progressText = msgOverride;

            if (BatchProgressing != null)
                BatchProgressing(progressText, messageType);

            // The notifier always gets a fixed 0 of 1, so it carries the text only, not real
            // progress.
            if (notifier != null)
                notifier.SetProgress(progressText, 0, 1);
        }

        /// <summary>
        /// Notify listeners of event that progress is undergoing globally or locally
        /// </summary>
        /// <param name="local">whether notifying of local (true) or global progress (false)</param>
        /// <param name="curVal">Current value</param>
        /// <param name="maxVal">Maximum value</param>
        protected void NotifyProgress(bool local, int curVal, int maxVal)
        {
            if (local)
            {
                if (BatchProgressedLocally != null)
                    BatchProgressedLocally(curVal, maxVal);
            }
            else
            {

                if (BatchProgressedGlobally != null)
                    BatchProgressedGlobally(curVal, maxVal);
            }
        }

        #endregion

        /// <summary>
        /// Verify if object is complete in terms of settings
        /// </summary>
        /// <returns>whether or not object is valid</returns>
        protected bool VerifyIntegrity()
        {
            bool valid = true;
            valid = valid && (inputImages != null);
            valid = valid && ((!DetailsEnhance) || (settingsDE != null));
            valid = valid && ((!ToneCompress) || (settingsTC != null));
            // Tone mapping options need HDR generation, since they work on the generated HDR.
            valid = valid && ((!(DetailsEnhance || ToneCompress)) || GenerateHdr);
            return valid;
        }

        /// <summary>
        /// Print setting warnings
        /// </summary>
        protected void PrintSettingsWarnings()
        {
            if (HdrGenerationSettings != null && HdrGenerationSettings.StripByStrip && AlignImages)
                NotifyProgress(LocalText.TextMsgBatchWarnStripAlign, ELoggingType.Normal);
        }

        /// <summary>
        /// Builds batch options to pass on to Quarevel command line portion
        /// through it's command line
        /// </summary>
        /// <returns>String representing all switches to use</returns>
        protected string BuildArguments()
        {
            // Local progress starts at one, and each enabled stage below adds one. TreatCode
            // increments ProgressLocal once per stage code the tool reports.
            maxLocalProgress = 1;
            StringBuilder sb = new StringBuilder();
            sb.Append("-z ");

            // Warnings are emitted on every call, so they repeat once per set.
            PrintSettingsWarnings();

            // HDR
            if (GenerateHdr)
            {
                maxLocalProgress++;
                sb.AppendFormat("{0} ", "-3");
                sb.AppendFormat("-mp {0} ", RegistryAccess.NumberOfProcessorsToUse);

                if (HdrGenerationSettings != null)
                {
                    // ForceEvSpacing 1 and 2 produce "-e" and "-ef" with two decimals. Any other
                    // value leaves EV spacing to the tool.
                    if (HdrGenerationSettings.ForceEvSpacing == 1)
                        sb.AppendFormat("{0} {1:F2} ", "-e", HdrGenerationSettings.DefaultEV);
                    if (HdrGenerationSettings.ForceEvSpacing == 2) // floating point only
                        sb.AppendFormat("{0}f {1:F2} ", "-e", HdrGenerationSettings.DefaultEV);
                    if (HdrGenerationSettings.ReduceChromaticAberrations)
                        sb.AppendFormat("{0} ", "-ca");
                    if (HdrGenerationSettings.ReduceNoise != ENoiseReductionType.None)
                    {
                        // using explicit mapping because underlying values might change
                        int nr = 0;
                        switch (HdrGenerationSettings.ReduceNoise)
                        {
                            case ENoiseReductionType.Off: nr = 0; break;
                            case ENoiseReductionType.Light: nr = 1; break;
                            case ENoiseReductionType.Strong: nr = 2; break;
                            case ENoiseReductionType.Custom: nr = 9; break; // custom is 9
                        }
                        sb.AppendFormat("{0} ", "-no" + nr);
                        sb.AppendFormat("{0} {1} ", "-nr", HdrGenerationSettings.NoiseReductionStrength);
                    }
                    if (HdrGenerationSettings.GhostingType != EGhostingType.None)
                    {
                        sb.AppendFormat("{0}{1} ", "-g", (HdrGenerationSettings.GhostingDetection == EGhostingDetection.Natural) ? "n" : "h");
                    }
                    if (HdrGenerationSettings.CurveType == ECurveType.Custom)
                        sb.AppendFormat("{0} 1 ", "-cu");
                    if (HdrGenerationSettings.StripByStrip)
                        sb.AppendFormat("{0} ", "-mh");
                    // A color temperature is sent when positive or exactly -1. Zero and other
                    // negatives omit "-wb".
                    if ((HdrGenerationSettings.ColorTemperature > 0) || (HdrGenerationSettings.ColorTemperature == -1))
                        sb.AppendFormat("{0} {1} ", "-wb", HdrGenerationSettings.ColorTemperature);
                    // Color space 1 is left out, so any other value is sent explicitly.
                    if (HdrGenerationSettings.OutputColorSpace != 1)
                        sb.AppendFormat("{0} {1} ", "-co", HdrGenerationSettings.OutputColorSpace);
                }
            }
            // Blending
            if (BlendAverage)
            {
                maxLocalProgress++;
                sb.AppendFormat("{0} ", "-0");

            }
            if (BlendHSAdjust)
            {
                maxLocalProgress++;
                // Each Adjust value goes out as a "-2" switch with a letter suffix, such as "-2a
                // 10" for accentuation. The floats are formatted with the current culture.
                sb.AppendFormat("{0}a {1} ", "-2", AdjustAccentuation);
                sb.AppendFormat("{0}b {1} ", "-2", AdjustBlendingPoint);
                sb.AppendFormat("{0}s {1} ", "-2", AdjustShadows);
                sb.AppendFormat("{0}c {1} ", "-2", AdjustSaturation);
                sb.AppendFormat("{0}w {1} ", "-2", AdjustWhite);
                sb.AppendFormat("{0}k {1} ", "-2", AdjustBlack);
                sb.AppendFormat("{0}m {1} ", "-2", AdjustMidtone);
                if (AdjustIs360 == 1)
                    sb.AppendFormat("{0} ", "-p");
            }
            if (BlendHSAuto)
            {
                maxLocalProgress++;
                sb.AppendFormat("{0} ", "-1");

            }
            if (BlendHSIntensive)
            {
                maxLocalProgress++;
                sb.AppendFormat("{0}r {1} ", "-4", IntensiveRadius);
                sb.AppendFormat("{0}s {1} ", "-4", IntensiveStrength);
                sb.AppendFormat("{0}c {1} ", "-4", IntensiveSaturation);
            }

            // Tone Mapping
            string xmpFile;
            if (DetailsEnhance)
            {
                maxLocalProgress++;
                xmpFile = null;
                xmpFile = GetXMPSettingsFile(EToneMappingMethod.DetailsEnhancer, true);
                sb.AppendFormat("{0} ", "-t1");
                sb.AppendFormat("{0} \"{1}\" ", "-x1", xmpFile);
                // settingsDE cannot be null here when VerifyIntegrity passes, because
                // DetailsEnhance requires it. VerifyIntegrity is not called in this class, though.
                if (settingsDE.IsPano360)
                    sb.AppendFormat("{0} ", "-p");
            }
            if (ToneCompress)
            {
                maxLocalProgress++;
                xmpFile = null;
                xmpFile = GetXMPSettingsFile(EToneMappingMethod.ToneCompression, true);
                sb.AppendFormat("{0} ", "-t2");
                sb.AppendFormat("{0} \"{1}\" ", "-x2", xmpFile);
            }

            // Image alignment
            if (AlignImages)
            {
                maxLocalProgress++;
                // The user's alignment index is zero-based and the tool's is one-based, so index 0
                // becomes "-a1". The crop and save flags are appended directly after it, for
                // example "-a2ns".
                sb.AppendFormat("{0}", "-a" + (AlignmentType + 1));
                if (NoCrop && SaveAlignedOutput)
                    sb.Append("ns");
                else if (NoCrop)
                    sb.Append("n");
                else if (SaveAlignedOutput)
                    sb.Append("s");
                sb.Append(" ");
            }

            sb.AppendFormat("{0} ", "-tr");

            // Tag keyword
            if (MiscUtils.StringIsSet(RegistryAccess.TagKeyword))
                sb.AppendFormat("{0} \"{1}\" ", "-k", RegistryAccess.TagKeyword.Replace("\"", ""));

            // No RAW
            int dQual = (int)RegistryAccess.DemosaicingQuality;
            if (dQual > 0)
                sb.AppendFormat("{0} {1} ", "-r", dQual);

            bool addFolderNameArgument = false;
            bool appendSetNumber = false;
            bool hasCustomSuffix = false;
            if (NamingSuffix != null && NamingSuffix.Length > 0)
            {
                sb.Append("-ns");
                hasCustomSuffix = true;
            }
            else
                sb.Append("-n");

            sb.Append(" ");
            // append naming type
            switch (NamingType)
            {
                case ENamingType.FirstImage: sb.Append("0"); break;
                // Each naming enum member is mapped explicitly, so the numbers sent do not depend
                // on enum order. Folder naming sends 9, not 5.
                case ENamingType.SetNumberStartShort: sb.Append("2"); appendSetNumber = true; break;
                case ENamingType.SetNumberStartLong: sb.Append("1"); appendSetNumber = true; break;
                case ENamingType.SetNumberEndShort: sb.Append("4"); appendSetNumber = true; break;
                case ENamingType.SetNumberEndLong: sb.Append("3"); appendSetNumber = true; break;
                case ENamingType.FolderName: sb.Append("9"); addFolderNameArgument = true; break;
            }

            // name suffix
            sb.Append(" ");
            if (hasCustomSuffix)
                sb.AppendFormat("\"{0}\" ", NamingSuffix.Replace("\"", ""));

            // number to append
            if (appendSetNumber)
                sb.AppendFormat("{0} {1} ", "-q", (ProgressGlobal + 1));

            // folder name to append
            if (addFolderNameArgument)
                sb.AppendFormat("{0} \"{1}\" ", "-o", FileUtils.GetImmediateFolderName(inputImages[indexImage]));            
            
            if (LdrBits > 0)
                sb.AppendFormat("{0} {1} ", "-bi", LdrBits);

            if (HdrSaveType == EImageFormatType.OPENEXR)
                sb.AppendFormat("{0} {1} ", "-h", "exr");
            // If both EXR and removal apply, "-h" is passed twice.
            if (DeleteHdr)
                sb.AppendFormat("{0} {1} ", "-h", "remove");

            // JPEG quality is sent only when it differs from 100.
            if ((LdrSaveType == EImageFormatType.JPEG) && (JpegQuality != 100))
                sb.AppendFormat("{0} {1} ", "-j", JpegQuality);

            // set output type
            sb.AppendFormat("{0} {1} ", "-s", (LdrSaveType == EImageFormatType.TIFF) ? "tif" : "jpg");

            // set dest folder
            sb.AppendFormat("{0} \"{1}\\\" ", "-d", GetCurrentOutputPath());

            return sb.ToString();
        }

        /// <summary>
        /// Retrieve the files used by the current batch run
        /// </summary>
        /// <returns>the list of files used as inputs in the current batch run</returns>
        protected string GetCurrentFiles()
        {
            StringBuilder sb = new StringBuilder();
            // The range is bounded by inputImages.Length, so a set count larger than the images
            // left adds only the files that exist.
            for (int i = indexImage; i < indexImage + numberOfImagesInSet[progressGlobal]; i++)
            {
                if (i < inputImages.Length)
                    sb.AppendFormat("\"{0}\" ", inputImages[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Retrieve whether or not the current images are all TIFF
        /// </summary>
        /// <returns>whether or not the current images are all TIFF</returns>
        protected bool CurrentFilesAreTIFF
        {
            get
            {
                bool allTIFF = true;
                // Unlike GetCurrentFiles, this loop does not check bounds and throws if the set
                // count runs past the input array. Only the lowercase and uppercase ".tiff"
                // spellings count, not ".tif".
                for (int i = indexImage; i < indexImage + numberOfImagesInSet[progressGlobal]; i++)
                {
                    if (!(inputImages[i].EndsWith(".tiff")
                        || inputImages[i].EndsWith(".TIFF")))
                    {
                        allTIFF = false;
                        break;
                    }
                }
                return allTIFF;
            }
        }

        /// <summary>
        /// Return the path where the input reside
        /// For instance, if several images were given as input, only the first one is considered.
        /// </summary>
        /// <returns>returns the path where the first input resides</returns>
        protected string GetCurrentInputPath()
        {
            return FileUtils.GetFilePath(inputImages[indexImage]);
        }

        /// <summary>
        /// Return the output where the image is to be saved in.
        /// Necessitates relatively to the source or a relative folder id.
        /// </summary>
        /// <returns>The path where the current output should be saved into</returns>
        protected string GetCurrentOutputPath()
        {
            if (outputRelativeToSource)
            {
                // With relative output, OutputPath is appended to each source folder, for example
                // "C:\\shots\\" plus "out\\" gives "C:\\shots\\out\\". The output then differs per
                // set.
                string output = FileUtils.GetFilePath(inputImages[indexImage]);
                if (!output.EndsWith("\\"))
                    output += "\\";
                output += OutputPath;

                return output;
            }
            else
            {
                return OutputPath;
            }
        }

        /// <summary>
        /// Searches a particular folder for a given settings file type
        /// It uses the first file that can be loaded for the given method
        /// </summary>
        /// <param name="folder">The folder where the input file is located</param>
        /// <param name="method">The tone mapping settings type</param>
        /// <returns>The XMP setting file if present, or null if not found</returns>
        protected string SearchForXMPFile(string folder, EToneMappingMethod method)
        {
            // GetFiles ordering is not guaranteed, so with several valid XMP files the one chosen
            // can vary.
            string[] fileList = System.IO.Directory.GetFiles(folder, "*.xmp");

            ToneMappingSettings settings = new ToneMappingSettings(method);
            foreach (string file in fileList)
            {
                try
                {
                    settings.LoadXmpParams(file);
                    return file;
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Retrieves or saves XMP settings file that maps with the tone mapping method requested
        /// </summary>
        /// <param name="method">The tone mapping method required</param>
        /// <param name="log">Not used</param>
        /// <returns>The settings file to use for this tone mapping method</returns>
        protected string GetXMPSettingsFile(EToneMappingMethod method, bool log)
        {
            string file = null;

            Hashtable dirFileTableCached;
            ToneMappingSettings settings;
            bool searchForFile = false;

            if (method == EToneMappingMethod.DetailsEnhancer)
            {
                searchForFile = FindDetailsEnhancerSettingsFromFile;
                settings = settingsDE;
                dirFileTableCached = folderXMPDEFiles;
            }
            else if (method == EToneMappingMethod.ToneCompression)
            {
                searchForFile = FindToneCompressorSettingsFromFile;
                settings = settingsTC;
                dirFileTableCached = folderXMPTCFiles;
            }
            else
                throw new ArgumentException("Invalid tone mapping method " + method + " passed to GetXMPSettingsFile");

            // check for .xmp setting file
            if (searchForFile)
            {
                // Results, including null for "none found", are cached per input folder. A folder
                // is scanned only once per batch. The table exists only when the matching
                // FindFromFile flag was set at batch start.
                if (dirFileTableCached.ContainsKey(GetCurrentInputPath()))
                {
                    file = (string)dirFileTableCached[GetCurrentInputPath()];
                }
                else
                {
                    file = SearchForXMPFile(GetCurrentInputPath(), method);
                    dirFileTableCached[GetCurrentInputPath()] = file;
                }

                if (file != null)
                    NotifyProgress(String.Format(LocalText.TextBatchUsingXMPFile, file, LocalText.GetMethodName(method)), ELoggingType.Normal);
                else
                    NotifyProgress(String.Format(LocalText.TextBatchNoXMPFileFound, LocalText.GetMethodName(method)), ELoggingType.Normal);
            }

            // When no file is found or searching is off, the user settings are written into the
            // current output folder under a fixed name per method. Later sets into the same folder
            // overwrite it.
            if (file == null)
            {
                // write settings pulled from user settings in arbitrary outputfolder
                file = String.Format("{0}{1}.{2}", GetCurrentOutputPath(), LocalText.GetMethodNameShort(method), QuarevelConstants.XmpDefaultExtension);
                settings.SaveXmpParams(file);
            }

            return file;
        }

        /// <summary>
        /// Retrieves a list of folders to which output should be saved in
        /// Only folder which will be populated by outputs
        /// </summary>
        /// <returns>a string array containing the path of folders populated with outputs</returns>
        protected string[] GetFolderList(bool withOutput)
        {
            ArrayList folder = new ArrayList();
            foreach (string key in outputDirs.Keys)
            {
                if ((bool)outputDirs[key] == withOutput)
                    folder.Add(key);
            }
            return (string[])folder.ToArray(typeof(string));
        }

        #region Processing

        /// <summary>
        /// Initializate the process for invoking QuarevelCL
        /// </summary>
        protected void InitProcess()
        {
            // build Quarevel cmd line & run external portion
            procQuarevelCL = new Process();

            procQuarevelCL.StartInfo.FileName = string.Format("{0}{1}", RegistryAccess.MainApplicationPath, 
                "QuarevelCL.exe");
            procQuarevelCL.StartInfo.WorkingDirectory = RegistryAccess.MainApplicationPath;
            procQuarevelCL.StartInfo.Arguments = string.Format("{0} {1} ", BuildArguments(), GetCurrentFiles());

            NotifyProgress("Command: QuarevelCL " + procQuarevelCL.StartInfo.Arguments, ELoggingType.Debug);
            System.Console.WriteLine("Command: " + procQuarevelCL.StartInfo.Arguments);
            procQuarevelCL.StartInfo.UseShellExecute = false;
            // hide intermediary window
            procQuarevelCL.StartInfo.CreateNoWindow = true;

            // caputure output stream
            procQuarevelCL.StartInfo.RedirectStandardOutput = true;
        }

        /// <summary>
        /// Format the messages to display when the process is currently processing a batch.
        /// </summary>
        /// <param name="text">the text to format</param>
        /// <returns>the current text formatted</returns>
        private string FormatNumberFileName(string text)
        {
            // Both indices are clamped to the last valid entry, so this is still safe after the
            // loop has advanced past the final set.
            int imgIndex = indexImage;
            if (!(imgIndex < inputImages.Length))
                imgIndex = inputImages.Length - 1;
            int globalIndex = progressGlobal;
            if (!(globalIndex < numberOfImagesInSet.Length))
                globalIndex = numberOfImagesInSet.Length - 1;
            // Format argument 0 is the size of the current set and argument 1 is the file name of
            // its first image.
            return String.Format(text, numberOfImagesInSet[globalIndex], FileUtils.GetFileOnly(inputImages[imgIndex]));
        }

        /// <summary>
        /// Format the messages to display when the process is currently processing the strip
        /// </summary>
        /// <param name="text">the text to format</param>
        /// <returns>the current text formatted</returns>
        private string FormatStripProcess(string text)
        {
            return String.Format(text, stripNumber);
        }

        /// <summary>
        /// Interpret QuarevelCL's return code to notify listeners of currrent batch progress
        /// </summary>
        /// <param name="code">return code</param>
        protected void TreatCode(int code)
        {
            string progressText = null;

            // for strip by strip, times are not well distributed. Use a shortcut
            if (code >= CodeStripProcess && code < 2000)
            {
                stripNumber = code - CodeStripProcess;
                code = CodeStripProcess;
            }

            switch (code)
            {
                // Each stage code advances local progress by one. maxLocalProgress is counted per
                // enabled option in BuildArguments, so the two should stay in step when codes or
                // options are added.
                case CodeProcessRaw: progressText = LocalText.TextTxtRaw; ProgressLocal++; break;
                case CodeAlign: progressText = LocalText.TextMsgBatchAlign; ProgressLocal++; break;
                case CodeNoiseReduction: progressText = LocalText.TextMsgBatchReducingNoise; ProgressLocal++; break;

                case CodeGenerateHdr: progressText = LocalText.TextMsgBatchHdri; ProgressLocal++; break;
                case CodeStripGenerateHdr: progressText = LocalText.TextMsgBatchStripHdri; ProgressLocal++; break;
                
                case CodeToneMapDE: progressText = LocalText.TextMsgBatchTm1; ProgressLocal++; break;
                case CodeToneMapTC: progressText = LocalText.TextMsgBatchTm2; ProgressLocal++; break;

                case CodeBlendingAverage: progressText = LocalText.TextMsgBatchAve; ProgressLocal++; break;
                case CodeBlendingAdjust: progressText = LocalText.TextMsgBatchAdjust; ProgressLocal++; break;
                case CodeBlendingAuto: progressText = LocalText.TextMsgBatchAuto; ProgressLocal++; break;
                case CodeBlendingIntensive: progressText = LocalText.TextMsgBatchIntensive; ProgressLocal++; break;

                case CodeStripProcess: progressText = LocalText.TextMsgBatchStripProcess; break;

                case CodeAtLeastOneOutputOK: 
                    {
                        progressText = null;
                        // 5000 marks the current output folder as populated. It produces no text
                        // and no local progress.
                        outputDirs[GetCurrentOutputPath()] = true;
                        break;
                    }
            }

            if (progressText != null)
            {
                string notifyText = null;
                if (code == CodeStripProcess)
                    notifyText = FormatStripProcess(progressText);
                else
                    notifyText = FormatNumberFileName(progressText);

                NotifyProgress(notifyText, ELoggingType.Normal);
            }
        }

        /// <summary>
        /// Interpret QuarevelCL's return code to notify listeners of currrent batch progress
        /// </summary>
        /// <param name="code">return code</param>
        private void TreatReturnCode(int code)
        {
            // The debug line reads ExitCode from the process directly. The value passed in is the
            // same exit code supplied by StartProcess.
            NotifyProgress(String.Format("---Quitting process #{0} exit code is: {1}. Process really terminated: {2}", ProgressGlobal, procQuarevelCL.ExitCode, procQuarevelCL.HasExited), ELoggingType.Debug);
            lastReturnCode = code;
            // Only negative exit codes are errors. Zero and positive codes are only recorded in
            // lastReturnCode.
            if (code < 0)
            {
                string progressText = null;
                switch (code)
                {
                    case -110: progressText = LocalText.TextMsgBatchErrinfo; break;
                    case -111: progressText = LocalText.TextMsgBatchErrev; break;
                    case -112:
                    case -113: progressText = LocalText.TextMsgBatchErrload; break;
                    case -4:
                    case -40:
                    case -41:
                    case -42:
                    case -43:
                        {
                            if (!GenerateHdr)
                            {
                                progressText = LocalText.TextMsgOutOfMemoryBatch;
                            }
                            else
                            {
                                // This reads HdrGenerationSettings without a null check, so an
                                // out-of-memory code with GenerateHdr set and no HDR settings
                                // throws here.
                                if (HdrGenerationSettings.StripByStrip)
                                {
                                    progressText = LocalText.TextMsgOutOfMemoryBatch;
                                }
                                else if (CurrentFilesAreTIFF)
                                {
                                    progressText = LocalText.TextMsgOutOfMemoryBatchUseStrip;
                                }
                                else
                                {
                                    progressText = LocalText.TextMsgOutOfMemoryBatchConvertUseStrip;
                                }
                            }
                            break;
                        }
                    case -104:
                        progressText = LocalText.TextMsgBatchRaw2;
                        break;
                    case -105:
                        progressText = LocalText.TextMsgBatchStripJpeg;
                        break;
                    case -107:
                        progressText = LocalText.TextMsgBatchStripAlignErr;
                        break;
                    case -301: progressText = LocalText.TextMsgBatchErrcomp; break;
                    case -201: progressText = LocalText.TextMsgBatchErrsize; break;
                    case -202: progressText = LocalText.TextMsgBatchChan; break;
                    case -203: progressText = LocalText.TextMsgBatchDepth; break;
                }

                // Unknown negative codes still report the code, followed by an empty message line.
                NotifyProgress(String.Format("{0} {1}\n{2}", LocalText.TextMsgBatchErrCode, code, progressText), ELoggingType.Normal);
            }
        }

        /// <summary>
        /// Read output of QuarevelCL 
        /// </summary>
        /// <param name="reader">the stream from which to read</param>
        protected void ReadOutput(System.IO.StreamReader reader)
        {
            try
            {
                // Each line is a numeric status code or free text. The loop ends when the child
                // closes its output, which is null from ReadLine. It also ends after StopBatch
                // kills the process.
                for (string s = reader.ReadLine(); s != null && reader != null; s = reader.ReadLine())
                {
                    try
                    {
                        // Any line that is not a plain integer is logged as debug output instead
                        // of aborting the read.
                        int code = Int32.Parse(s);
                        TreatCode(code);
                    }
                    catch (System.FormatException)
                    {
                        // notify debug
                        NotifyProgress(String.Format("Output QuarevelCL: {0}", s), ELoggingType.Debug);
                    }
                }
            }
            catch (System.Exception e)
            {
                NotifyProgress("*** Error in read output: " + e.Message, ELoggingType.Debug);
            }
        }

        /// <summary>
        /// Stop the batch currently being processed
        /// This implementation will basically kill QuarevelCL.
        /// </summary>
        public void StopBatch()
        {
            cancelled = true;
            // Killing the process ends the current set. WaitForExit then returns, and the loop
            // stops because cancelled is set.
            Process proc = procQuarevelCL;
            try
            {
                if (proc != null && !proc.HasExited)
                    proc.Kill();
            }
            catch (InvalidOperationException)
            {
                // Not started yet, or already ended and disposed: there is nothing to kill.
            }
        }

        /// <summary>
        /// Start a process internally to convert one group of images.
        /// It is on this method to do all the work and notify of progress to all listeners
        /// through events.
        /// Can be run independently or as a spawned thread.
        /// </summary>
        protected void StartProcess()
        {
            string currentPath = GetCurrentOutputPath();
            System.Console.WriteLine("Output path: " + GetCurrentOutputPath());
            
            // prepare outputPaths Table

            // Building the arguments may write a fallback XMP file into the output path. The
            // output folder must therefore exist before this call.
            InitProcess();
          
            // The folder is first recorded as unpopulated. TreatCode switches it to true when code
            // 5000 is read, so PopulatedOutputFolders and UnpopulatedOutputFolders split every
            // folder the batch touched.
            if (!outputDirs.ContainsKey(currentPath))
                outputDirs[GetCurrentOutputPath()] = false;

            ProgressLocal = 0;
            try
            {
                try
                {                    
                    procQuarevelCL.Start();
                    System.Console.WriteLine("Started QuarevelCL");
                    // Let the others know that PROCESS is out there if somebody needs to kill this
                    MiscUtils.Process2Monitor = procQuarevelCL;

                    ReadOutputDelegate del = new ReadOutputDelegate(ReadOutput);
                    // Standard output is drained on a pool thread while this thread blocks in
                    // WaitForExit. If nothing read the redirected pipe, a full buffer could stall
                    // the child and WaitForExit would never return.
                    IAsyncResult res = del.BeginInvoke(procQuarevelCL.StandardOutput, null, null);

                    procQuarevelCL.WaitForExit();
                    // The exit code is handled before the reader finishes, so the error message
                    // can appear before the last progress lines that were still buffered.
                    // Outside Windows an exit status is one byte: a negative code of the tool comes back as 256 + code.
                    int exitCode = procQuarevelCL.ExitCode;
                    TreatReturnCode(exitCode > 0 && !cancelled && Environment.OSVersion.Platform == PlatformID.Unix ? exitCode - 256 : exitCode);

                    // This waits for the reader to reach end of stream, so outputDirs is final
                    // before the next set starts.
                    res.AsyncWaitHandle.WaitOne();
                }
                catch (Exception e)
                {
                    NotifyProgress("** Error occured during batch: " + e.Message, ELoggingType.Debug);
                    System.Console.WriteLine("Got exception starting batch: " + e + "\r\n" + e.StackTrace);
                }
            }
            finally
            {
                NotifyProgress(String.Format("\t\tMem used: {0}", MiscUtils.maxProcessMemory), ELoggingType.Debug);
                MiscUtils.Process2Monitor = null;
                // Dispose runs even when Start threw. procQuarevelCL is non-null at this point
                // because InitProcess always creates it. An exception thrown by InitProcess itself
                // would escape before this try.
                procQuarevelCL.Dispose();
                // The generation is read before the reference is dropped, so that only that
                // generation is collected.
                int gen = System.GC.GetGeneration(procQuarevelCL);
                procQuarevelCL = null;                
                System.GC.Collect(gen);
            }
        }

        /// <summary>
        /// Start the batch
        /// Go over inputs, start process of converting them, and notify the progress.
        /// </summary>
        protected void StartBatchProcess()
        {   
            // prepare outputPaths
            outputDirs = new Hashtable();

            // init tone mapping settings cache
            if (FindDetailsEnhancerSettingsFromFile)
                folderXMPDEFiles = new Hashtable();
            if (FindToneCompressorSettingsFromFile)
                folderXMPTCFiles = new Hashtable();

            string notice = string.Empty;
            cancelled = false;
            try
            {
                // The number of sets comes from NumberOfImagesInSet, not from InputImages. If that
                // array is null, the NullReferenceException is a SystemException and is handled by
                // the catch below.
                int numberOfSet = numberOfImagesInSet.Length;                
                maxGlobalProgress = numberOfSet;
                indexImage = 0;
                // The assignment goes through the property, so listeners get a global progress
                // event of 0 of numberOfSet before the first set starts.
                ProgressGlobal = 0;
                
                // The loop counter is the ProgressGlobal property, so every increment raises
                // BatchProgressedGlobally. The loop stops before the next set once cancelled is
                // set by StopBatch. A set that is already running ends only when its process is
                // killed.
                for (; ProgressGlobal < numberOfSet && !cancelled; ProgressGlobal++)
                {
                    NotifyProgress(FormatNumberFileName(LocalText.TextMsgBatchLoading), ELoggingType.Normal);
                    StartProcess();
                    // indexImage advances by the size of the set just processed. GetCurrentFiles,
                    // GetCurrentInputPath and GetCurrentOutputPath all read from this offset. For
                    // example, sets sized {3, 5} start at index 0 and then at index 3.
                    indexImage += numberOfImagesInSet[progressGlobal];
                }

                if (cancelled)
                    notice = LocalText.TextMsgBatchStop;
                else if (PopulatedOutputFolders.Length == 0)
                {
                    notice = LocalText.TextMsgBatchEndNoOutput;
                }
                else
                {
                    string fmtUrl;
                    // The relative-to-source notice shows outputPath as given, because there is no
                    // single absolute folder when each set writes beside its own source.
                    if (OutputRelativeToSource)
                    {
                        fmtUrl = outputPath;
                    }
                    else
                    {
                        fmtUrl = MiscUtils.UrlToFormattedUrl(MiscUtils.PathToUrl(outputPath));
                    }

                    notice = string.Format(LocalText.TextMsgBatchEnd, fmtUrl);
                }
            }
            catch (SystemException)
            {
                // Any formatted notice set here is always replaced on the next line, so the final
                // notice is always the generic error text.
                if (progressGlobal > 0)
                    notice = string.Format(LocalText.TextMsgBatchEnd, this.outputPath);
                notice = LocalText.TextMsgBatchEnderror;
            }

            NotifyProgress(notice, ELoggingType.Normal);
        }
        
        /// <summary>
        /// Call back delegate to start batch.
        /// Start a thread pool with the target to start the batch process.
        /// </summary>
        public void StartBatch()
        {
            SpawnDelegate del = new SpawnDelegate(StartBatchProcess);
            // The batch runs on a thread pool thread, so all events and callbacks are raised off
            // the UI thread.
            del.BeginInvoke(new AsyncCallback(BatchDone), null);
        }
        #endregion

        /// <summary>
        /// Batch has finished
        /// </summary>
        protected void BatchDone(IAsyncResult res)
        {
            if (BatchFinished != null)
                BatchFinished(cancelled);

            if (notifierCallBack != null)
                notifierCallBack(this, cancelled? EProcessDoneState.Cancelled : EProcessDoneState.Success);
        }

        // IProcess implementation
        #region IProcess Members

        /// <summary>
        /// Start the process defined by this object
        /// </summary>
        public void StartProcess(ProcessingDoneHandler callBack)
        {
            this.notifierCallBack = callBack;
            StartBatch();
        }

        /// <summary>
        /// Stop current process
        /// </summary>
        public void StopProcessing()
        {
            StopBatch();
        }

        /// <summary>
        /// Progress metre implementation for monitoring progress within UI
        /// </summary>
        public ProgressNotifier ProgressMeter
        {
            get
            {
                return notifier;
            }
            set
            {
                notifier = value;
            }
        }
        #endregion
    }
}
