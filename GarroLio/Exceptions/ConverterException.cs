/*
 * Converter processing exception that reinterprets the inherited return code as an
 * EConvertReturnCode when the general code has no specific meaning.
 */
using System;

namespace GarroLio.Exceptions
{
    /// <summary>
    /// Converter exception.
    /// </summary>
	public class ConverterException : ProcessException
	{
		public override string Message
		{
			get
			{
				// A code reading as anything other than EReturnCode.Unknown uses the general
				// processing message; only Unknown falls through to converter-specific text.
				if (this.ReturnCode != EReturnCode.Unknown)
					return base.Message;

				string text = string.Empty;
				switch (this.ConvertReturnCode)
				{
					case EConvertReturnCode.InconsistentValues:
						text = "Inconsistent values calculated - Can not perform final tone mapping";
						break;

					case EConvertReturnCode.BadBitDepth:
						text = "Bit-depth different from 16 - Can not tone map tiff file";
						break;

					default:
						// Unlisted codes show the raw number.
						text = retCode.ToString();
						break;
				}
						

				return "An error occured during processing:\n" + text;
			}
		}
			

		public EConvertReturnCode ConvertReturnCode
		{
			get 
			{
				try
				{
					return (EConvertReturnCode)retCode;
				}
				catch (InvalidCastException)
				{
					return EConvertReturnCode.Unknown;
				}
			}

			set
			{
				this.retCode = (Int32)value;
			}
		}
		
		
		public ConverterException(Int32 retCode)
			: base(retCode)
		{
		}
	}
}
