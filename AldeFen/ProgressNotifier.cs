/*
 * A shared, lazily created instance relays progress text, step counts and start/stop signals to
 * whoever subscribes. When an event has no subscriber, the matching call does nothing. The
 * constructor is public, so separate instances with their own subscribers can also exist.
 */
namespace AldeFen
{
	#region Progress notifier
	/// <summary>
	/// Class to notify progress to outside interested parties
	/// </summary>
	public class ProgressNotifier 
	{
		public delegate void SetProgressHandler(string text, int progress, int total);
		public delegate void StartStopHandler();

		private static ProgressNotifier instance;

		public static ProgressNotifier Instance
		{
			get
			{
				// The instance is created on first access and reused afterward.
				if (instance == null)
				{
					instance = new ProgressNotifier();
				}
				return instance;
			}
		}

		public event SetProgressHandler		NotifyProgress;
		public event StartStopHandler		NotifyStartProgress;
		public event StartStopHandler		NotifyStopProgress;

		#region Constructors
		public ProgressNotifier()
		{
		}
		#endregion

		#region public Methods
		public void SetProgress(string text, int progress, int total)
		{
			if (NotifyProgress != null)
			{
				NotifyProgress(text, progress, total);
			}
		}

		public void SetProgress(string text)
		{
			// A text-only update is reported as step 0 of 1.
			this.SetProgress(text, 0, 1);
		}

		public void StartProgress()
		{
			if (NotifyStartProgress != null)
			{
				NotifyStartProgress();
			}
		}

		public void StopProgress()
		{
			if (NotifyStopProgress != null)
			{
				NotifyStopProgress();
			}
		}
		#endregion
	}
	#endregion
}
