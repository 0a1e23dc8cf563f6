/*
 * Exception describing why an image file could not be opened: the reason chosen at construction
 * selects a localized text in Message, and GetFullErrorMessage puts an open-error heading naming
 * the file above that text, separated by a blank line.
 */
using System;

namespace GarroLio.Exceptions
{
    /// <summary>
    /// Thrown when you can't open an image (tiff, psd, etc)
    /// </summary>
    public class CantOpenImageException : QuarevelException
    {
        /// <summary>
        /// Indicates the reason why the file could not be opened.
        /// </summary>
        public enum ELoadingImageError
        {
            NoFile,
            InvalidFile,
            Unknown,
            Reading,
			PsdNotRgb,
			TiffIsZip,
			NoLayersFound,
			RawConversionFailed,
			/// <summary>
			/// NoReason and CompressedTiff share the values of Unknown and TiffIsZip, so the
			/// switches below treat them exactly the same way.
			/// </summary>
			NoReason = Unknown,
			CompressedTiff = TiffIsZip
        }
		private string mainErroMessage = LocalText.TextMsgErrOpen;

        private ELoadingImageError reason;

        private String fileName;

        public override string Message
        {
            get
            {
                switch (reason)
                {
                    case ELoadingImageError.NoFile:
                        return String.Format(LocalText.TextMsgErrOpen, fileName);

                    case ELoadingImageError.InvalidFile:
						return String.Format(LocalText.TextMsgErrOpen, fileName);

					case ELoadingImageError.PsdNotRgb:
						return LocalText.MsgPsdNotRgb;
	
					case ELoadingImageError.TiffIsZip:
						return LocalText.TextMsgErrTifComp2;

					case ELoadingImageError.NoLayersFound:
						return LocalText.MsgPsdNoLayers;

					case ELoadingImageError.RawConversionFailed:
						return LocalText.TextMsgErrRawConvert;

                    // Unknown, Reading and NoReason all give an empty string.
                    default:
                        return String.Empty;
                }
            }
        }

		public override string GetFullErrorMessage(string fileName)
		{
			string mainText = LocalText.TextMsgErrOpen;
			// Only TiffIsZip swaps the heading; every other reason keeps the generic open-error
			// text.
			switch (this.reason)
			{
				case ELoadingImageError.TiffIsZip:
					mainText = LocalText.TextMsgErrTifComp1;
					break;
			}
			// For NoFile with file "a.tif" the result is the open-error text for "a.tif", a blank
			// line, then Message, which formats the same text with the stored file name.
			return String.Format("{1}\n\n{0}", this.Message, String.Format(mainText, fileName));
		}

        public CantOpenImageException(ELoadingImageError reason)
        {
            this.reason = reason;
        }

        public CantOpenImageException(ELoadingImageError reason, String fileName)
            : this(reason)
        {
            this.fileName = fileName;
        }

        /// <summary>
        /// The base message is empty, and fileName stays null here.
        /// </summary>
        public CantOpenImageException(ELoadingImageError reason, SystemException innerException)
            : base(String.Empty, innerException)
        {
            this.reason = reason;
        }
    }
}
