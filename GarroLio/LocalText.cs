/*
 * Holds the English texts shown to the user as constants and turns method numbers into display
 * names. Texts with {n} placeholders are meant for string.Format, so each needs as many arguments
 * as its highest placeholder number plus one. The GetMethodName overloads share one number space:
 * the int overload sends 1 to 4 to the tone-mapping names and every other number to the blending
 * names. Each GetMethodNameShort builds on the matching long name by dropping spaces and slashes.
 * Numbers with no case fall back to the enum's ToString.
 */
namespace GarroLio
{
    /// <summary>
    /// Texts shown to the user (English). Batch step texts take {0} = images in the set and {1} =
    /// first file name.
    /// </summary>
    public static class LocalText
    {
        /// <summary>
        /// Labels for the two inputs of a two-image blend.
        /// </summary>
        public const string BlendingImage1 = "First image";
        public const string BlendingImage2 = "Second image";
        /// <summary>
        /// Shown when a PSD file is refused: one text for a colour mode other than RGB, one for a
        /// file with no layer that can be read.
        /// </summary>
        public const string MsgPsdNotRgb = "Only RGB PSD files can be opened.";
        public const string MsgPsdNoLayers = "The PSD file has no readable layer.";
        public const string TextAllImagesExtensionLabel = "All supported images";
        /// <summary>
        /// Only {0} appears here, while the next text takes {0} and then {1}, so one argument is
        /// enough for this one.
        /// </summary>
        public const string TextBatchNoXMPFileFound = "No settings file found for {0}: the current settings are used.";
        public const string TextBatchUsingXMPFile = "Using settings file {0} for {1}.";
        /// <summary>
        /// Status line for a running blend; {0} is filled in with the text shown while it runs.
        /// </summary>
        public const string TextBlendingProcessingStatus = "Blending: {0}...";

        /// <summary>
        /// ':'-separated, in the order of the built-in preset file lists.
        /// </summary>
        public const string TextBuiltinPresetNamesAdjust = "Adjusted";
        /// <summary>
        /// Splitting on ':' gives five names here, for example "Natural" first and "Monochrome"
        /// fifth, while the Adjust and Tone Compressor lists hold one name each with no separator.
        /// </summary>
        public const string TextBuiltinPresetNamesDetailsEnhancer = "Natural:Smooth Skies:Painterly:Grunge:Monochrome";
        public const string TextBuiltinPresetNamesToneCompressor = "Deep";

        /// <summary>
        /// Five level labels, ordered from the lowest to the highest; the odd spelling of the
        /// middle name is the identifier other code refers to, so it stays as it is.
        /// </summary>
        public const string TextCmbTmVeryLow = "Very Low";
        public const string TextCmbTmLow = "Low";
        public const string TextCmbTmMediuum = "Medium";
        public const string TextCmbTmHigh = "High";
        public const string TextCmbTmVeryHigh = "Very High";
        public const string TextExportDefaultProgram = "Default viewer";
        public const string TextHlpTmMs = "Micro-smoothing: smooths the enhancement of local details for a more natural look.";
        public const string TextHlpTmSat = "Saturation of the colors.";

        public const string TextMsgBatchLoading = "Loading set of {0} images ({1})...";
        /// <summary>
        /// Only {1} appears, so string.Format still needs two arguments, and the first one is not
        /// used.
        /// </summary>
        public const string TextTxtRaw = "Converting raw files ({1})...";
        public const string TextMsgBatchAlign = "Aligning {0} images ({1})...";
        public const string TextMsgBatchReducingNoise = "Reducing noise ({1})...";
        public const string TextMsgBatchHdri = "Generating HDR image from {0} images ({1})...";
        public const string TextMsgBatchStripHdri = "Generating HDR image strip by strip from {0} images ({1})...";
        public const string TextMsgBatchTm1 = "Tone mapping with Details Enhancer ({1})...";
        public const string TextMsgBatchTm2 = "Tone mapping with Tone Compressor ({1})...";
        public const string TextMsgBatchAve = "Averaging {0} images ({1})...";
        public const string TextMsgBatchAdjust = "Fusing {0} images, Adjust ({1})...";
        public const string TextMsgBatchAuto = "Fusing {0} images, Auto ({1})...";
        public const string TextMsgBatchIntensive = "Fusing {0} images, Intensive ({1})...";
        public const string TextMsgBatchStripProcess = "Processing strip {0}...";
        public const string TextMsgBatchEnd = "Batch completed. Results are in {0}";
        public const string TextMsgBatchEnderror = "The batch stopped on an error.";
        public const string TextMsgBatchEndNoOutput = "Batch completed. No result was written.";
        public const string TextMsgBatchStop = "Batch cancelled.";
        /// <summary>
        /// A warning, not an error: strip-by-strip generation goes on without aligning, while the
        /// next texts report cases that stop the set.
        /// </summary>
        public const string TextMsgBatchWarnStripAlign = "Warning: images are not aligned when the HDR image is generated strip by strip.";
        public const string TextMsgBatchErrCode = "Error code";
        public const string TextMsgBatchErrinfo = "Could not read the image information.";
        public const string TextMsgBatchErrev = "Could not determine the exposures of the images.";
        public const string TextMsgBatchErrload = "Could not load the images.";
        public const string TextMsgBatchRaw2 = "Could not convert the raw files.";
        public const string TextMsgBatchStripJpeg = "Strip-by-strip processing needs TIFF images, not JPEG.";
        public const string TextMsgBatchStripAlignErr = "Images cannot be aligned in strip-by-strip processing.";
        public const string TextMsgBatchErrcomp = "Compressed TIFF files are not supported.";
        public const string TextMsgBatchErrsize = "The images do not have the same dimensions.";
        public const string TextMsgBatchChan = "The images do not have the same number of channels.";
        public const string TextMsgBatchDepth = "The images do not have the same bit depth.";
        public const string TextMsgOutOfMemoryBatch = "Not enough memory to process this set.";
        /// <summary>
        /// Three grades of the out-of-memory message: plain, with the advice to turn on
        /// strip-by-strip processing, and with the advice to convert to TIFF first, since
        /// strip-by-strip processing needs TIFF input.
        /// </summary>
        public const string TextMsgOutOfMemoryBatchUseStrip = "Not enough memory to process this set. Turn on strip-by-strip processing.";
        public const string TextMsgOutOfMemoryBatchConvertUseStrip = "Not enough memory to process this set. Convert the images to TIFF and turn on strip-by-strip processing.";

        /// <summary>
        /// Two placeholders: {0} is what is converted and {1} what it becomes.
        /// </summary>
        public const string TextMsgConvConv = "Converting {0} to {1}...";
        public const string TextMsgConvTm1 = "Tone mapping {0} with Details Enhancer...";
        public const string TextMsgConvTm2 = "Tone mapping {0} with Tone Compressor...";
        public const string TextMsgErrBadFileType = "Unknown or unsupported file type.";
        /// <summary>
        /// Same wording as the batch messages about channels, depth and dimensions, but kept as
        /// separate constants, so editing one set leaves the other unchanged.
        /// </summary>
        public const string TextMsgErrChannels = "The images do not have the same number of channels.";
        public const string TextMsgErrDepth = "The images do not have the same bit depth.";
        public const string TextMsgErrDim = "The images do not have the same dimensions.";
        public const string TextMsgErrFormat = "The images do not have the same file format.";
        public const string TextMsgErrOpen = "Cannot open the file {0}.";
        public const string TextMsgErrProcessNoImages = "There are no images to process.";
        public const string TextMsgErrRawConvert = "The raw file could not be converted.";
        /// <summary>
        /// Goes with the next text: this one names the file in {0}, and the next one, which has no
        /// placeholder, says which compression is refused and how to save the file instead.
        /// </summary>
        public const string TextMsgErrTifComp1 = "Cannot open the compressed TIFF file {0}.";
        public const string TextMsgErrTifComp2 = "TIFF files with ZIP compression are not supported. Save the file uncompressed or with LZW compression.";
        public const string TextMsgNotEnoughMemory = "Not enough memory to complete the operation.";
        public const string TextMsgOutOfMemCombine = "Not enough memory to tone map this image.";
        /// <summary>
        /// Tone-mapping counterpart of the blending status text, with {0} filled in the same way.
        /// </summary>
        public const string TextToneMappingProcessingStatus = "Tone mapping: {0}...";

        public const string TextToolTipAdjustAccentuation = "Accentuation of the local contrast.";
        public const string TextToolTipAdjustBlackClip = "Black clipping: darkens the darkest tones.";
        public const string TextToolTipAdjustBlendingPoint = "Blending point: balance between the darker and the brighter exposures.";
        public const string TextToolTipAdjustMidtonesAdjustment = "Adjusts the mid-tones.";
        public const string TextToolTipAdjustShadows = "Brightens the shadows.";
        public const string TextToolTipAdjustWhiteClip = "White clipping: brightens the brightest tones.";
        public const string TextTxtAlign = "Aligning images...";
        public const string TextTxtLoad2 = "Loading images...";
        public const string TextTxtLoad3 = "Loading {0}...";
        public const string TextTxtReduceCA = "Reducing chromatic aberrations...";
        public const string TextTxtReduceNoise = "Reducing noise...";

        /// <summary>
        /// The \n puts the text given for {0} on its own line after the colon.
        /// </summary>
        public const string TextXmpLoadError = "Cannot load the settings:\n{0}";
        /// <summary>
        /// These four take the settings file as {0} and the name it is checked against as {1}; the
        /// last one says outright that {1} is a method.
        /// </summary>
        public const string TextXmpInvalidFileError = "The file {0} is not a valid settings file for {1}.";
        public const string TextXmpNoFileError = "The settings file {0} for {1} was not found.";
        public const string TextXmpUnknownError = "Unknown error while reading the settings file {0} for {1}.";
        public const string TextXmpWrongMethodError = "The file {0} holds settings of another method than {1}.";

        /// <summary>
        /// Tooltip texts: plain sentences with no placeholders, so they are shown as they are,
        /// without string.Format.
        /// </summary>
        public const string TooltipBlackPoint = "Black point: sets the darkest value of the result.";
        public const string TooltipBlendingStrength = "Strength of the blending.";
        public const string TooltipChkPano = "For 360-degree panoramas: the left and right edges are processed as joined.";
        public const string TooltipColorSaturation = "Color saturation: higher values give more intense colors.";
        public const string TooltipGamma = "Gamma: adjusts the mid-tones.";
        public const string TooltipIntensiveRadius = "Radius of the area that each pixel is blended with.";
        public const string TooltipSldColorTemp = "Color temperature: warmer or cooler colors.";
        public const string TooltipSldHL = "Smoothing of the highlights.";
        public const string TooltipSldLumin = "Luminosity: higher values brighten the shadows.";
        public const string TooltipSldMC = "Micro-contrast: accentuates small details.";
        public const string TooltipSldSatHL = "Saturation of the highlights.";
        public const string TooltipSldSatSH = "Saturation of the shadows.";
        public const string TooltipSldShC = "Clipping of the shadows.";
        public const string TooltipSldShS = "Smoothing of the shadows.";
        public const string TooltipSldStrength = "Strength of the contrast enhancement.";
        public const string TooltipWhitePoint = "White point: sets the brightest value of the result.";
        public const string UrlFAQ = "http://www.example.com/quarevel/faq.html";
        public const string UrlSupport = "http://www.example.com/quarevel/support.html";

        public static string GetMethodName(EToneMappingMethod method)
        {
            // C# forbids two cases with the same value, so the alias spellings of the enum, such
            // as TONE_COMPRESSOR, reach these cases through the value they share.
            switch (method)
            {
                case EToneMappingMethod.DetailsEnhancer: return "Details Enhancer";
                case EToneMappingMethod.ToneCompressor: return "Tone Compressor";
                case EToneMappingMethod.DETAILS_OPTIMIZER: return "Details Optimizer";
                case EToneMappingMethod.EXPOSURE_FUSION: return "Exposure Fusion";
                // Numbers outside 1 to 4 reach this branch, and ToString of an enum value with no
                // member gives its digits, for example "7".
                default: return method.ToString();
            }
        }

        public static string GetMethodName(EBlendingType method)
        {
            // Aliases land on their shared value: FUSION_INTENSIVE and PM_BLENDING_HS are both 11
            // and give "Fusion/Intensive", and FLASH_FREE is 10 and gives "Fusion/Adjust".
            switch (method)
            {
                case EBlendingType.Average: return "Average";
                case EBlendingType.HdrStack: return "Fusion/Auto";
                case EBlendingType.HdrStackAdjust: return "Fusion/Adjust";
                case EBlendingType.HdrStackIntensive: return "Fusion/Intensive";
                case EBlendingType.HdrStack2Images: return "Fusion/2 Images";
                default: return method.ToString();
            }
        }

        /// <summary>
        /// Tone-mapping and blending methods share one number space.
        /// </summary>
        public static string GetMethodName(int method)
        {
            // Numbers 1 to 4 go to the tone-mapping names, for example 3 gives "Details
            // Optimizer". Every other number, including 0 and negatives, is read as a blending
            // type, for example 10 gives "Fusion/Adjust" and 7 gives "7".
            if (method >= (int)EToneMappingMethod.DetailsEnhancer && method <= (int)EToneMappingMethod.EXPOSURE_FUSION)
                return GetMethodName((EToneMappingMethod)method);
            return GetMethodName((EBlendingType)method);
        }

        /// <summary>
        /// Short names are used in file names: no spaces or slashes.
        /// </summary>
        public static string GetMethodNameShort(EToneMappingMethod method)
        {
            // Trace: "Details Enhancer" becomes "DetailsEnhancer"; a value with no case stays its
            // digits, since those hold no space or slash.
            return GetMethodName(method).Replace(" ", "").Replace("/", "");
        }

        public static string GetMethodNameShort(EBlendingType method)
        {
            // Trace: "Fusion/2 Images" loses its slash and space and becomes "Fusion2Images".
            return GetMethodName(method).Replace(" ", "").Replace("/", "");
        }
    }
}
