using System;

namespace Valbeto.JobScheduler
{
	/// <summary>
	/// Specificates the application mode for execution.
	/// </summary>
	[Obsolete("This enumeration is no longer used and will be removed in a later version.")]
	public enum SchedulerMode
	{
		/// <summary>
		/// The application is running as a client only and will not execute any processes.
		/// </summary>
		Client = 0,
		/// <summary>
		/// The application is running as a server where it will execute jobs in a local thread pool.
		/// </summary>
		Server = 1
	}
}
