using System;
using System.Security.Permissions;

namespace GarroLio.Exceptions
{
	/// <summary>
	/// Standard Exception.
	/// </summary>
	public class QuarevelException : SystemException
	{
		public QuarevelException()
		{
		}

		/// <summary>
		/// The message is used as a format string, so literal braces in it must be doubled.
		/// </summary>
		public QuarevelException(string message, params object[] obj)
			: base(string.Format(message, obj))
		{
		}

		public QuarevelException(string message)
			: base(message)
		{
		}

		public QuarevelException(string message, System.Exception innerException)
			: base(message, innerException)
		{
		}
		
		/// <summary>
		/// Returns the full error message. For specified exceptions a main message is always added
		/// before the custom message.
		/// </summary>
		public virtual string GetFullErrorMessage(string fileName)
		{
			// Subclasses may put a main message in front; this base version ignores fileName.
			return Message;
		}
	}
}
