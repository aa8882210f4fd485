namespace Valbeto.JobScheduler.Hosting
{
	/// <summary> 
	/// Represents the executing state of a <see cref="RuntimeHost"/> instance.
	/// </summary> 
	public enum ExecutionState
	{
		/// <summary> 
		/// The host is starting.
		/// </summary> 
		Starting = 0,
		/// <summary> 
		/// The host has been started.
		/// </summary> 
		Started = 1,
		/// <summary> 
		/// The host is stopping.
		/// </summary> 
		Stopping = 2,
		/// <summary> 
		/// The host has stopped.
		/// </summary> 
		Stopped = 3
	}
}
