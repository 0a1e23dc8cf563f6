namespace GarroLio.Exceptions
{
	/// <summary>
	/// This excetion will be thrown when communication with 
	/// the server backend fails for whatever reason.
	/// </summary>
	public class ServerCommunicationException : QuarevelException
	{
		/// <summary>
		/// Stays empty unless the two-argument constructor is used, so readers never get null.
		/// </summary>
		private string remoteExceptionName = "";

		/// <summary>
		/// Creates a <see cref="ServerCommunicationException"/>.
		/// </summary>
		public ServerCommunicationException()
		{
		}

		/// <summary>
		/// Creates a <see cref="ServerCommunicationException"/>.
		/// </summary>
		/// <param name="msg">The exception message</param>
		public ServerCommunicationException(string msg) : base(msg)
		{
		}

		/// <summary>
		/// Creates a <see cref="ServerCommunicationException"/>.
		/// </summary>
		/// <param name="exceptionName">The exception name</param>
		/// <param name="msg">The exception message</param>
		public ServerCommunicationException(string exceptionName, string msg) : base(msg)
		{
			// Only this constructor records the remote exception name.
			remoteExceptionName = exceptionName;
		}

		/// <summary>
		/// Gets the exception name we generated
		/// </summary>
		public string RemoteExceptionName
		{
			get { return remoteExceptionName; }
		}
	}
}
