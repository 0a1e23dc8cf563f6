using GarroLio;

namespace AldeFen.Processing
{
	#region Equivalent interfaces
	/// <summary>
	/// Called when a process ends; state tells how it finished.
	/// </summary>
	public delegate void ProcessingDoneHandler(IProcess process, EProcessDoneState state);

	/// <summary>
	/// Base interface for all processing units.
	/// </summary>
	public interface IProcess
	{
		ProgressNotifier ProgressMeter { get; set; }
		/// <summary>
		/// callBack is called with this process when processing ends.
		/// </summary>
		void StartProcess(ProcessingDoneHandler callBack);
		void StopProcessing();
	}
	#endregion
}
