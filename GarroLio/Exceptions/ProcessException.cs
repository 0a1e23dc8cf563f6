/*
 * Exception carrying a native integer return code, which ReturnCode exposes as EReturnCode and
 * Message turns into readable text.
 */
using System;

namespace GarroLio.Exceptions
{
    /// <summary>
    /// Process Exception.
    /// </summary>
	public class ProcessException : QuarevelException
	{
		protected int retCode;
	
		public override string Message
		{
			get
			{
				string errorMessage = string.Empty;
				// OutOfMemory gets the localized low-memory text; any other code is shown as its
				// number after the common processing prefix.
				switch (ReturnCode)
				{
					case EReturnCode.OutOfMemory:
						errorMessage = LocalText.TextMsgNotEnoughMemory;
						break;
					default:
						errorMessage = retCode.ToString();
						break;
				}

				return String.Format("An error occured during processing:\n{0}", errorMessage);
			}
		}
		
		public EReturnCode ReturnCode
		{
			get 
			{
				try
				{
					return (EReturnCode)retCode;
				}
				catch (InvalidCastException)
				{
					return EReturnCode.Unknown;
				}
			}
			
			set
			{
				this.retCode = (Int32)value;
			}
		}
		
		
		public ProcessException(Int32 retCode)
		{
			this.retCode = retCode;
		}
	}
}
