using System;

namespace GarroLio.Exceptions
{
    /// <summary>
    /// Thrown when you can't open hdr file.
    /// </summary>
    public class CantOpenHdrException : CantOpenImageException
    {
		private int returnCode;
		private ExceptionLocation location;

		/// <summary>
		/// Indicates the location of the exception
		/// </summary>
		public enum ExceptionLocation
		{
			Decoding,
			MinMax,
			Histogram,
			Matrix,
			Rendering,
			READ_PIXEL_DIM,
			READ_PIXEL_DIM_AND_HISTO,
			RAW_CONVERT,
			SetHdrPixelDimensions
		}

		/// <summary>
		/// Kind of error when there is no native return code
		/// </summary>
		public enum EErrorType
		{
			Generic
		}

		public override string Message
		{
			get { return base.Message; }
		}
		
		public ExceptionLocation Location
		{
			get { return location; }
		}
		
		public Int32 ReturnCode
		{
			get { return returnCode; }
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="returnCode">Code returned by the code</param>
		/// <param name="location">Where the error occurred</param>
		public CantOpenHdrException(int returnCode, ExceptionLocation location)
			: base(ELoadingImageError.Reading)
		{
			this.location = location;
			// ReturnCode holds the raw code, which is never mapped to a message here.
			this.returnCode = returnCode;
		}

		public CantOpenHdrException(EErrorType errorType, ExceptionLocation location)
			: base(ELoadingImageError.Reading)
		{
			this.location = location;
		}
    }
}
