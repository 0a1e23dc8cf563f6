namespace GarroLio
{
    /// <summary>
    /// How bracketed photos are aligned. Zero-based, as the batch "-a" switch counts them.
    /// </summary>
    public enum EAlignmentType
    {
        Translation = 0,
        TranslationRotation = 1
    }

    /// <summary>
    /// Blending (fusion) methods. They share one method-number space with EToneMappingMethod, so
    /// they lie above its range (10 and 11, the two with settings, are the numbers PhotoImage accepts
    /// from embedded settings); each spelling group is one value.
    /// </summary>
    public enum EBlendingType
    {
        Average = 5,
        HdrStack = 6,
        HdrStack2Images = 9,
        HdrStackAdjust = 10,
        HdrStackIntensive = 11,
        FUSION_ADJUST = HdrStackAdjust,
        FUSION_INTENSIVE = HdrStackIntensive,
        FUSION_TWO_IMGS = HdrStack2Images,
        PM_BLENDING_HS_ADJUST = HdrStackAdjust,
        PM_BLENDING_HS = HdrStackIntensive,
        FLASH_FREE = HdrStackAdjust
    }

    /// <summary>
    /// Window border part under the pointer.
    /// </summary>
    public enum EBorderLocation
    {
        none,
        left,
        right,
        top,
        bottom,
        topLeft,
        topRight,
        bottomLeft,
        bottomRight
    }

    /// <summary>
    /// Output colour space, numbered as the "-co" command-line value.
    /// </summary>
    public enum EColorProfile
    {
        SRgb = 0,
        AdobeRgb = 1,
        ProPhoto = 2,
        PM_SRGB8 = SRgb,
        PM_ADOBE_RGB = AdobeRgb
    }

    /// <summary>
    /// Converter-specific return codes.
    /// </summary>
    public enum EConvertReturnCode
    {
        Unknown,
        InconsistentValues,
        BadBitDepth
    }

    /// <summary>
    /// What the batch converter does; Manual (one file tone mapped by hand) is a tone mapping.
    /// </summary>
    public enum EConvertType
    {
        ET_TONE_MAPPING,
        ET_WATERMARK,
        Manual = ET_TONE_MAPPING
    }

    /// <summary>
    /// Source of the camera response curve.
    /// </summary>
    public enum ECurveType
    {
        Calculate = 0,
        Profile = 1,
        Custom = 2
    }

    /// <summary>
    /// Skin of a custom control. TitleBar's names are aliases of the ones KButton and RoundedPanel
    /// draw.
    /// </summary>
    public enum ECustomControlType
    {
        Default,
        Standard,
        Tutorial,
        PlainButton,
        Undo,
        Redo,
        CloseWindow,
        MaximizeWindow,
        MinimizeWindow,
        WindowCloseButton,
        SliderPanel,
        TabBox,
        TutorialBox,
        WindowTitle,
        WorkFlowBox,
        ccUpper,
        XWindowClose = CloseWindow,
        XWindowMaximize = MaximizeWindow,
        XWindowMinimize = MinimizeWindow,
        ExtendedGlass = WindowTitle
    }

    /// <summary>
    /// Suffix added to output names; any other value uses the custom suffix.
    /// </summary>
    public enum EDefaultNameSuffixType
    {
        Auto = 0
    }

    /// <summary>
    /// Naming of a set's output; any other value uses the first file's name.
    /// </summary>
    public enum EBracketDefaultNamingType
    {
        AddMore = 1
    }

    /// <summary>
    /// Raw conversion type; 0 is the default quality.
    /// </summary>
    public enum EDemosaicingQuality
    {
        Preview = 2
    }

    /// <summary>
    /// State of the exposure information of the input photos.
    /// </summary>
    public enum EExposureInfo
    {
        NoChange,
        Missing,
        Changed
    }

    /// <summary>
    /// Ghost detection mode; any other value is High.
    /// </summary>
    public enum EGhostingDetection
    {
        Natural = 0
    }

    /// <summary>
    /// Deghosting; Off and None both mean no deghosting.
    /// </summary>
    public enum EGhostingType
    {
        Off = 0,
        None = Off
    }

    /// <summary>
    /// Kind of HDR document, by bits per sample.
    /// </summary>
    public enum EHdrDocumentType
    {
        HDR_32F = 0,
        HDR_16F = 1,
        INTEGER_LDR = 2,
        FLOAT_HDR = HDR_32F,
        INTEGER_HDR = HDR_16F,
        Bracketed = HDR_32F,
        Hdr = HDR_32F
    }

    /// <summary>
    /// Help page or site to open.
    /// </summary>
    public enum EHelpLink
    {
        Topics,
        Tutorial,
        Online,
        Manual,
        FAQ,
        DeghostTutorial
    }

    /// <summary>
    /// LittleCMS error action.
    /// </summary>
    public enum EIccErrorAction
    {
        LCMS_ERROR_IGNORE = 2
    }

    /// <summary>
    /// LittleCMS pixel format.
    /// </summary>
    public enum EIccTypes
    {
        TYPE_BGR_8 = 0x40419
    }

    /// <summary>
    /// Image file format; each spelling group is one value.
    /// </summary>
    public enum EImageFormatType
    {
        Unknown = 0,
        JPEG,
        TIFF,
        TIFF32,
        PSD_LDR,
        PSD_HDR,
        Psb,
        HDR,
        EXR,
        Raw,
        BMP,
        EIFT_PHOTOSHOP_TIFF,
        IMAGE_TYPE_LDR,
        IMAGE_TYPE_UNKNOWN = Unknown,
        Jpg = JPEG,
        EIFT_JPEG = JPEG,
        Tiff = TIFF,
        EIFT_TIFF = TIFF,
        EIFT_UNCOMPRESSED_TIFF = TIFF,
        Psd = PSD_LDR,
        Radiance = HDR,
        EIFT_RADIANCE_HDR = HDR,
        OpenExr = EXR,
        OpenEXR = EXR,
        OPENEXR = EXR,
        CrwOrOrf = Raw,
        Bmp = BMP
    }

    /// <summary>
    /// Interpolation of the mirror-ball unwrapping.
    /// </summary>
    public enum EInterpolationMethod
    {
        Bicubic,
        Bilinear
    }

    /// <summary>
    /// Level of a batch log message.
    /// </summary>
    public enum ELoggingType
    {
        Normal,
        Debug,
        ELOGT_NORMAL = Normal,
        ELOGT_VERBOSE = Debug
    }

    /// <summary>
    /// Raw noise reduction setting; values above Off are on.
    /// </summary>
    public enum ENoiceReductionMode
    {
        Off = -1
    }

    /// <summary>
    /// Noise reduction of a process.
    /// </summary>
    public enum ENoiseReductionType
    {
        None,
        Undefined,
        Off,
        On,
        Light,
        Moderate,
        Strong,
        Custom,
        NoiseLevelfPhoto
    }

    /// <summary>
    /// Role of a photo.
    /// </summary>
    public enum EPhotoImageType
    {
        LDR,
        INPUTIMAGE
    }

    /// <summary>
    /// How a process ended.
    /// </summary>
    public enum EProcessDoneState
    {
        Successful,
        Cancelled,
        Failed,
        Success = Successful
    }

    /// <summary>
    /// Native return codes; Unknown is a value no native code uses.
    /// </summary>
    public enum EReturnCode
    {
        Unknown = int.MinValue,
        OutOfMemory = -4,
        ENOMEM = OutOfMemory
    }

    /// <summary>
    /// Tone-mapping methods, numbered from 1 up to EXPOSURE_FUSION; each spelling group is one
    /// value.
    /// </summary>
    public enum EToneMappingMethod
    {
        DetailsEnhancer = 1,
        ToneCompressor = 2,
        DETAILS_OPTIMIZER = 3,
        EXPOSURE_FUSION = 4,
        DETAILS_ENHANCER = DetailsEnhancer,
        TM_DETAIL_ENHANCER = DetailsEnhancer,
        ToneCompression = ToneCompressor,
        TONE_COMPRESSOR = ToneCompressor,
        TM_TONE_COMPRESSOR = ToneCompressor,
        Fusion = EXPOSURE_FUSION
    }

    /// <summary>
    /// Preview size mode carried by ImageSizeChangedEventArgs.
    /// </summary>
    public enum EToneMappingPreviewSizeType
    {
    }
}
