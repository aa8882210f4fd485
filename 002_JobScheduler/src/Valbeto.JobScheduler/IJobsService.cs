using System;
using System.Collections.Generic;
using Quartz;

namespace Valbeto.JobScheduler
{
	/// <summary>
	/// Exposes logic for scheduling jobs.
	/// </summary>
	public interface IJobsService
	{
		/// <summary>
		/// Schedules a new job to run one time at a scheduled point in time.
		/// </summary>
		/// <param name="type">The type of <see cref="IJob"/> to schedule.</param>
		/// <param name="startTimeUtc">The time at which to execute the job, in Coordinated Universal Time.</param>
		/// <param name="data">Any data that the job will need in order to succesfully execute.  This data is specific to the job instance.</param>
		string Schedule(Type type, DateTime startTimeUtc, IDictionary<string, string> data = null);
	}
}
