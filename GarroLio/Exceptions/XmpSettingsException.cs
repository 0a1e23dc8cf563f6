/*
 * Exception for failing to load XMP settings: an integer return code picks an error template,
 * which is filled with the file name and the tone mapping method name and then wrapped in a
 * general load-error text.
 */
using System;

namespace GarroLio.Exceptions
{
    /// <summary>
    /// Xmp Settings Exception.
    /// </summary>
	public class XmpSettingsException : QuarevelException
	{
		/// <summary>
		/// Indicates the reason why the file could not be opened.
		/// </summary>
		public enum EXmpSettingsException
		{
			/// <summary>
			/// Values are the native return codes, so ExceptionType maps a returned integer such as
			/// -10 straight to InvalidFile.
			/// </summary>
			Unknown = 0,
			NoFile = -1,
			InvalidFile = -10,
            WrongMethod = -5
		}
		private Int32 returnCode;
		private String fileName;
		private int method;
	
		public override string Message
		{
			get 
			{
				string text = string.Empty;
				switch (this.ExceptionType)
				{
					case EXmpSettingsException.InvalidFile:
						text = LocalText.TextXmpInvalidFileError;
						break;

					case EXmpSettingsException.WrongMethod:
						text = LocalText.TextXmpWrongMethodError;
						break;

					case EXmpSettingsException.Unknown:
						text = LocalText.TextXmpUnknownError;
						break;
					
					case EXmpSettingsException.NoFile:
						text = LocalText.TextXmpNoFileError;
						break;
				}

				// The inner template receives the file name as {0} and the method name as {1}; a
				// code with no case above leaves the inner text empty.
				return string.Format(LocalText.TextXmpLoadError, string.Format(text, fileName, LocalText.GetMethodName(method)));
			}
		}

		public EXmpSettingsException ExceptionType
		{
			get 
			{
				try
				{
					return (EXmpSettingsException)returnCode;
				}
				catch (InvalidCastException)
				{
					return EXmpSettingsException.Unknown;
				}
			}
			
			set
			{
				returnCode = (Int32)value;
			}
		}
		
		public XmpSettingsException(Int32 returnCode, String fileName, int method)
			: base()
		{
			this.returnCode = returnCode;
			this.fileName = fileName;
			this.method = method;
		}

		public XmpSettingsException(Int32 returnCode, String fileName, EToneMappingMethod method)
			: this(returnCode, fileName, (int)method)
		{
		}
	}
}
