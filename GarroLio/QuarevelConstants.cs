/*
 * Holds the shared settings of an image-processing program: fixed field lengths, step time values,
 * file extension tables, save-dialog filter strings, toolbar icon data, default window and preview
 * sizes, stored-setting key names and command-line switch strings. Every member is a const, a
 * static readonly array, or a read-only property over one of those arrays, so callers only read
 * values and no call order is needed. The grouped extension arrays hold references to the
 * per-format arrays rather than copies, so a change to an element of a per-format array shows
 * through every group that includes it.
 */
namespace GarroLio
{
    public class QuarevelConstants
    {
        #region Constants

        /// <summary>
        /// Fixed sizes for metadata fields and buffers. Being const, each value is compiled into
        /// every caller, so changing one means rebuilding the code that uses it.
        /// </summary>
        public const int XmpParamsLength = 18;
        public const int LumParamMax = 7;
        public const int Exif0Length = 23;
        public const int ModelLength = 64;
        public const int TimeLength = 20;
        public const int ExifLength = 60;
        public const int RawInfo0Length = 23;
        public const int Gps0Length = 20;
        public const int GpsLength = 24;
        public const int ImageInfoLength = 60;
        public const int IptcTagHeaderLength = 5;
        public const int BlendingParamsLength = 7;
        public const int LensBufferLength = 64;
        /// <summary>
        /// The offset index 16 and length index 17 are neighbours, so they name adjacent slots in
        /// the same indexed layout.
        /// </summary>
        public const int IndexExifThumbOffset = 16;
        public const int IndexExifThumbLength = 17;
        public const int ExpositionLength = 7;
        /// <summary>
        /// Declared as a double, unlike the int values around it, so it can be compared against a
        /// fractional megapixel figure without a cast.
        /// </summary>
        public const double ToneMapHDRLargeImageMPix = 50.0;
        /// <summary>
        /// Loading is 20 and each of the five later steps is 100, so a run that counts all six
        /// steps adds up to 520.
        /// </summary>
        public const int ImageLoadTime = 20;
        public const int ImageAlignTime = 100;
        public const int ImageRemoveCATime = 100;
        public const int ImageDenoiseTime = 100;
        public const int ImageGenerateHDRTime = 100;
        public const int DenoiseMergedImageTime = 100;

        /// <summary>
        /// These defaults are the first entry of each extension array, so the order within those
        /// arrays matters.
        /// </summary>
        public static string JpegDefaultExtension { get { return JpegExtensions[0]; } }
        public static string TiffDefaultExtension { get { return TiffExtensions[0]; } }
        public static string PsdDefaultExtension { get { return PsdExtensions[0]; } }
        public static string HdrDefaultExtension { get { return HdrExtensions[0]; } }
        public static string ExrDefaultExtension { get { return ExrExtensions[0]; } }
        /// <summary>
        /// This returns "crw" because that is the first entry of the full raw list, so reordering
        /// RawExtensions changes the default.
        /// </summary>
        public static string RawDefaultExtension { get { return RawExtensions[0]; } }
        public static string XmpDefaultExtension { get { return XmpExtensions[0]; } }
        /// <summary>
        /// XmpDefaultExtension is "xmp", so this builds the pattern "*.xmp" each time it is read.
        /// </summary>
        public static string XmpSearchFilter { get { return "*." + XmpDefaultExtension; } }

        /// <summary>
        /// "jpg" comes first here, so it is the JPEG default. Swapping the two entries would make
        /// the default "jpeg".
        /// </summary>
        public static readonly string[] JpegExtensions = new string[] {"jpg", "jpeg"};
        public static readonly string[] TiffExtensions = new string[] {"tif", "tiff"};
        public static readonly string[] PsdExtensions = new string[] { "psd", "psb" };
        public static readonly string[] HdrExtensions = new string[] {"hdr"};
        public static readonly string[] ExrExtensions = new string[] { "exr" };
        /// <summary>
        /// The BMP list has no default property and sits in neither grouped array. HDR and EXR are
        /// rows in AllImagesExtensionsByType but are absent from the flat AllImagesExtensions list.
        /// </summary>
        public static readonly string[] BmpExtensions = new string[] { "bmp" };
        /// <summary>
        /// This is the superset of raw extensions. The file dialog filter adds any entry here that
        /// no per-maker list has, such as "mos".
        /// </summary>
        public static readonly string[] RawExtensions = {"crw", "cr2", "nef", "nrw", "raf", "orf", "pef", "srf", "sr2", "arw", "raw", "rw2", "rwl", "mrw", "dcr", "kdc", "x3f", "dng", "fff", "3fr", "mos"};
		/// <summary>
		/// The twelve per-maker lists together hold 20 extensions, one fewer than the 21 in
		/// RawExtensions.
		/// </summary>
		public static readonly string[] RawCanonExtensions = {"crw", "cr2"};
		public static readonly string[] RawNikonExtensions = {"nef", "nrw"};
		public static readonly string[] RawFujiExtensions = {"raf"};
		public static readonly string[] RawOlympusExtensions = {"orf"};
		public static readonly string[] RawSonyExtensions = {"srf", "sr2", "arw"};
		public static readonly string[] RawPentaxExtensions = {"pef"};
		public static readonly string[] RawMinoltaExtensions = {"mrw"};
		public static readonly string[] RawKodakExtensions = {"dcr", "kdc"};
		public static readonly string[] RawSigmaExtensions = {"x3f"};
		/// <summary>
		/// The generic "raw" extension is grouped with this maker, so a lookup of "raw" by maker
		/// row lands here.
		/// </summary>
		public static readonly string[] RawPanasonicExtensions = {"raw", "rw2", "rwl" };
		public static readonly string[] RawDigitalNegativeExtensions = { "dng" };
		/// <summary>
		/// AllImagesExtensionsByType reads these fields when it is built, and static initializers
		/// run in textual order. Each array it lists must therefore stay declared above it, or its
		/// row would be null.
		/// </summary>
		public static readonly string[] RawHasselbladExtensions = {"fff", "3fr" };

        /// <summary>
        /// Row order differs from the dialog label order, and row 5 is the full raw list, which
        /// overlaps the per-maker rows after it.
        /// </summary>
        public static readonly string[][] AllImagesExtensionsByType = new string[][] {
			JpegExtensions,
			TiffExtensions,
			PsdExtensions,
			HdrExtensions,
			ExrExtensions,
			RawExtensions,
			RawCanonExtensions,
			RawNikonExtensions,
			RawFujiExtensions,
			RawOlympusExtensions,
			RawSonyExtensions,
			RawPentaxExtensions,
			RawMinoltaExtensions,
			RawKodakExtensions,
			RawSigmaExtensions,
			RawPanasonicExtensions,
			RawDigitalNegativeExtensions,
			RawHasselbladExtensions	};
        /// <summary>
        /// Unlike RawExtensions, this list holds repeated raw extensions.
        /// </summary>
        public static readonly string[] AllImagesExtensions = new string[] {
			"jpg", "jpeg",
			"tif", "tiff",
			"psd", "psb",
			"crw", "cr2", "nef", "raf", "orf", "pef", "srf", "sr2", "arw",
			"raw", "rw2", "mrw", "dcr", "kdc", "dng",
			"crw", "cr2", "nef", "raf", "orf", "srf", "sr2", "arw",
			"pef", "mrw", "dcr", "kdc", "x3f", "dng", "fff", "3fr", "nrw", "rwl", "mos"};

        /// <summary>
        /// The XMP list is declared after both grouped arrays and belongs to neither.
        /// XmpDefaultExtension reads it when called, so its position is safe for that property.
        /// </summary>
        public static readonly string[] XmpExtensions = new string[] {"xmp"};

        /// <summary>
        /// Four display labels exist, for JPEG, TIFF, PSD and RAW. There are none for HDR, EXR or
        /// BMP.
        /// </summary>
        public const string TextJpegExtensionLabel = "JPEG";
        public const string TextTiffExtensionLabel = "TIFF";
        public const string TextPsdExtensionLabel = "PSD";
        public const string TextRawExtensionLabel = "RAW";

        // File filter for save dialog box
        public const string FileFilterSaveHdr =
			".hdr <Radiance RGBE> |*.hdr|.exr <OpenEXR - ZIP Compression>|*.exr|.exr <OpenEXR - PIZ Compression>|*.exr|.tif <Floating Point TIFF>|*.tif";
        /// <summary>
        /// Filter entries are label|pattern pairs joined by '|', giving three pairs here. The first
        /// two both use *.tif, so only their position tells 16-bit from 8-bit.
        /// </summary>
        public const string FileFilterSave16bit =
			".tif <TIFF 16-bit>|*.tif|.tif <TIFF 8-bit>|*.tif|.jpg <JPEG>|*.jpg";
        /// <summary>
        /// Two pairs, with JPEG first. The 16-bit filter lists TIFF first, so the same position
        /// means a different format in each filter.
        /// </summary>
        public const string FileFilterSave8bit =
			".jpg <JPEG>|*.jpg|.tif <TIFF>|*.tif";

        public static readonly string[] ToolBarIconTexts = new string[] {"Zoom In", "Zoom Out"};
        /// <summary>
        /// This array has four names, while the text and file arrays have two, so index-matched use
        /// covers only the first two.
        /// </summary>
        public static readonly string[] ToolBarIconNames = new string[] {"ButtonZoomIn", "ButtonZoomOut", "ButtonZoomFull", "ButtonZoomDefault"};
        /// <summary>
        /// The file names line up by index with ToolBarIconTexts: "Zoom In" goes with the first and
        /// "Zoom Out" with the second.
        /// </summary>
        public static readonly string[] ToolBarIconFiles = new string[] {"viewmag+.png", "viewmag-.png"};

        public const string ImportMethodBaseName = "ImportFrom";

        /// <summary>
        /// The square size equals DefaultPreviewWidth, so a 120 square is as wide as the default
        /// 120 by 90 preview.
        /// </summary>
        public const int DefaultPreviewSize   = 120;
        public const int DefaultPreviewWidth  = 120;
        public const int DefaultPreviewHeight = 90;

        /// <summary>
        /// Read as left, top, width and height, these place the default window's right edge at 15 +
        /// 1000 = 1015 and its bottom at 15 + 720 = 735.
        /// </summary>
        public const int DefaultMainLeft   = 15;
        public const int DefaultMainTop    = 15;
        public const int DefaultMainWidth  = 1000;
        public const int DefaultMainHeight = 720;

        public const int ToolBarIconW = 22;
        public const int ToolBarIconH = 22;

        /// <summary>
        /// The {0} and {1} slots are composite-format placeholders. Filled with ToolBarIconW and
        /// ToolBarIconH, they give a folder segment of 22x22.
        /// </summary>
        public const string ToolBarIconPath = @"D:\Temp\icons\bw\{0}x{1}\actions\";

        /// <summary>
        /// 3/4 = 0.75, which matches DefaultPreviewHeight / DefaultPreviewWidth = 90 / 120.
        /// </summary>
        public const float Hor2VerRatio = 3.0f / 4.0f;

        public const string ImportTempFolderPrefix = "temp_lrexport2quarevel_";
        /// <summary>
        /// The prefix above is 23 characters long, 12 fewer than this length.
        /// </summary>
        public const int ImportTempFolderLength = 35;

        #region Properties

        /// <summary>
        /// Key names for stored settings. The key text, not the constant's name, is what gets
        /// matched, which is how two constants below end up naming one setting.
        /// </summary>
        public const string PropertyAlign = "Align";
        public const string PropertyAlignmentType = "AlignmentType";
        public const string PropertyAlignmentCrop = "AlignmentCrop";

        /// <summary>
        /// The three step keys share one prefix and differ only in their two-digit suffix.
        /// </summary>
        public const string ToneMapperStep1 = "TMDE01";
        public const string ToneMapperStep2 = "TMDE02";
        public const string ToneMapperStep3 = "TMDE03";

        public const string PropertyVersion = "Version";
        public const string PropertyMethod = "Method";
        public const string PropertyDocumentType = "DocumentType";

        public const string PropertyColorSaturation = "ColorSaturation";
        public const string PropertyWhitePoint = "WhitePoint";
        public const string PropertyBlackPoint = "BlackPoint";

        public const string PropertyColorTemperature = "ColorTemperature";
        public const string PropertyLuminosity = "Luminosity";
        public const string PropertyStrength = "Strength";

        public const string PropertyLightSmoothing = "LightSmoothing";
        /// <summary>
        /// The key text spells "Microcontrast" with a lower-case c, unlike the constant's name, so
        /// stored settings must use exactly that spelling. "Microsmoothing" below does the same.
        /// </summary>
        public const string PropertyMicroContrast = "Microcontrast";
        public const string PropertyMicroSmoothing = "Microsmoothing";
        public const string PropertyGamma = "Gamma";
        public const string PropertySaturationHighlights = "SaturationHighlights";
        public const string PropertySaturationShadows = "SaturationShadows";
        public const string PropertyHighlightsSmoothing = "HighlightsSmoothing";
        public const string PropertyShadowsSmoothing = "ShadowsSmoothing";
        public const string PropertyShadowsClipping = "ShadowsClipping";
        public const string PropertyIsPano360 = "IsPano360";
        public const string PropertySmoothing = "Smoothing";
        public const string PropertyIsSmoothingLight = "IsSmoothingLight";

        public const string PropertyBrightness = "Brightness";
        public const string PropertyCompression = "Compression";
        public const string PropertyContrast = "Contrast";
        public const string PropertyCurveType = "CurveType";
        public const string PropertyGhosting = "Ghosting";
        public const string PropertyGhostingDetection = "GhostingDetection";
        /// <summary>
        /// Several keys here, such as Ghosting and GhostingDetection or ReduceNoise and
        /// NoiseReductionStrength, share a stem but are separate keys.
        /// </summary>
        public const string PropertyOutputColorSpace = "OutputColorSpace";
        /// <summary>
        /// This holds the same key text as PropertyColorTemperature, so both refer to one stored
        /// setting.
        /// </summary>
        public const string PropertyOutputColorTemperature = "ColorTemperature";
        public const string PropertyWhiteBalance = "WhiteBalance";
        public const string PropertyPrimaryColors = "PrimaryColors";
        public const string PropertyStripByStrip = "StripByStrip";
        public const string PropertyDefaultEV = "DefaultEV";
        public const string PropertyForceEvSpacing = "ForceEvSpacing";
        public const string PropertyReduceCA = "ReduceCA";
        public const string PropertyReduceNoise = "ReduceNoise";
        public const string PropertyNoiseReductionStrength = "NoiseReductionStrength";

        public const string PropertyBlendingType = "BlendingType";
        public const string PropertyAdjustAccentuation = "AdjustAccentuation";
        public const string PropertyAdjustBlendingPoint = "AdjustBlendingPoint";
        public const string PropertyAdjustShadows = "AdjustShadows";
        public const string PropertyAdjustSaturation = "AdjustSaturation";
        public const string PropertyAdjustWhite = "AdjustWhite";
        public const string PropertyAdjustBlack = "AdjustBlack";
        public const string PropertyAdjustMidtone = "AdjustMidtone";

        public const string PropertyBlendingImage1 = "BlendingImage1";
        public const string PropertyBlendingImage2 = "BlendingImage2";

        public const string PropertyBlendingIntensiveStrength = "BlendingIntensiveStrength";
        public const string PropertyBlendingIntensiveRadius = "BlendingIntensiveRadius";
        /// <summary>
        /// The stored text is "BlendingIntensiveSaturation", without "Color", so a key built from
        /// the constant's name would not match.
        /// </summary>
        public const string PropertyBlendingIntensiveColorSaturation = "BlendingIntensiveSaturation";
        public const string PropertyTwoImagesIndexImage1 = "TwoImagesIndexImage1";
        public const string PropertyTwoImagesIndexImage2 = "TwoImagesIndexImage2";

        #endregion Properties

        #region Command Line

        /// <summary>
        /// The command-line switches are compared as exact strings. Value tokens such as "0" and
        /// "1" mean different things depending on the switch that comes before them.
        /// </summary>
        public const string CommandLineAverage = "-0";
        /// <summary>
        /// The single-digit mode switches run "-0" to "-5". "-3" is defined further down with the
        /// HDR build options, but it fills the gap between "-2" and "-4".
        /// </summary>
        public const string CommandLineHSAuto = "-1";
        public const string CommandLineHSAdjust = "-2";
        public const string CommandLineIsPano360 = "-p";

        public const string CommandLineIntensive = "-4";
        public const string CommandLineIntensiveEnhanced = "-5";

        public const string CommandLineHdrBuild = "-3";
        public const string CommandLineHdrSavingOption = "-h";
        /// <summary>
        /// "remove" and "exr" are values that follow "-h", not switches, which is why they carry no
        /// leading dash.
        /// </summary>
        public const string CommandLineHdrSavingNone = "remove";
        public const string CommandLineHdrSavingExr = "exr";
        public const string CommandLineEVSpacing = "-e";
        public const string CommandLineReduceCA = "-ca";
        public const string CommandLineReduceNoise = "-no";
        public const string CommandLineHdrGhosting = "-g";
        /// <summary>
        /// The ghosting values "n" and "h" have no dash, so "h" stays distinct from the "-h" saving
        /// switch.
        /// </summary>
        public const string CommandLineHdrGhostingNormal = "n";
        public const string CommandLineHdrGhostingHigh = "h";
        public const string CommandLineNoiseReductionStrength = "-nr";
        public const string CommandLineHdrTonalCurve = "-cu";
        /// <summary>
        /// "0" and "1" here follow "-cu". The same texts reappear as output-colour and naming
        /// values, so the preceding switch alone decides their meaning.
        /// </summary>
        public const string CommandLineHdrTonalCurveIcc = "0";
        public const string CommandLineHdrTonalCurveRecover = "1";
        public const string CommandLineHdrRawTemperature = "-wb";
        public const string CommandLineHdrOutputColor = "-co";
        public const string CommandLineHdrOutputColorSrgb = "0";
        public const string CommandLineHdrOutputColorAdobeRgb = "1";
        public const string CommandLineHdrOutputColorProPhotoRGB = "2";
        public const string CommandLineHdrStripByStrip = "-mh";
        /// <summary>
        /// "-mh" and "-md" share the "-m" start but are separate switches under exact comparison.
        /// </summary>
        public const string CommandLineScatchDisk = "-md";

        public const string CommandLineAlign = "-a";
        /// <summary>
        /// If matching used prefix tests instead of exact strings, "-a" would also catch "-an" and
        /// "-as". The same goes for "-n" against "-ns", "-no" and "-nr".
        /// </summary>
        public const string CommandLineAlignNoCrop = "-an";
        public const string CommandLineAlignSave = "-as";

        /// <summary>
        /// "-t1" and "-t2" choose a tone mapper, and "-x1" and "-x2" pair with them in the same
        /// numbering for their settings files.
        /// </summary>
        public const string CommandLineTMDetailsEnhancer = "-t1";
        public const string CommandLineTMToneCompressor = "-t2";
        public const string CommandLineTMSettingsFileDE = "-x1";
        public const string CommandLineTMSettingsFileTC = "-x2";
        public const string CommandLineTMBitDepth = "-bi";
        /// <summary>
        /// The tone-mapping 360 switch is defined as the same string as the panorama switch.
        /// </summary>
        public const string CommandLineTM360 = CommandLineIsPano360;

        /// <summary>
        /// "-d" is a separate switch from "-de"-style texts only because comparison is exact, and
        /// "-n" likewise stays apart from "-no", "-nr" and "-ns".
        /// </summary>
        public const string CommandLineDestPath = "-d";
        public const string CommandLineNaming = "-n";
        /// <summary>
        /// Naming values are "0" to "4" and then "9", so a value between "5" and "8" matches none
        /// of these constants.
        /// </summary>
        public const string CommandLineNamingStart = "0";
        public const string CommandLineNamingSetStartLong  = "1";
        public const string CommandLineNamingSetStartShort = "2";
        public const string CommandLineNamingSetEndLong    = "3";
        public const string CommandLineNamingSetEndShort   = "4";
        public const string CommandLineNamingCustom        = "9";
        public const string CommandLineSetNumber = "-q";
        public const string CommandLineNamingResult = "-ns";
        public const string CommandLineSetCustomOutputName = "-o";
        public const string CommandLineSavingFormat = "-s";
        /// <summary>
        /// "tif" and "jpg" hold the same text as TiffDefaultExtension and JpegDefaultExtension, but
        /// they are separate constants and do not change if those arrays are reordered.
        /// </summary>
        public const string CommandLineSavingFormatTiff = "tif";
        public const string CommandLineSavingFormatJpeg = "jpg";
        public const string CommandLineJpeqQuality = "-j";
        public const string CommandLineTagKeyword = "-k";
        /// <summary>
        /// "-tr" begins with "-t" like the tone-mapper switches, and exact comparison keeps it
        /// distinct from "-t1" and "-t2".
        /// </summary>
        public const string CommandLineTifAsRaw = "-tr";
        public const string CommandLineDemosaicingQuality = "-r";

        #endregion Command Line

        #endregion Constants
    }
}
