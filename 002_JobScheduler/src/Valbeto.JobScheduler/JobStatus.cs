/*
 * Keeps a process-wide record, keyed by job name, of how long each job last ran and whether that
 * run failed. Entries are created or overwritten after each run and read by name.
 */
using System;
using System.Collections.Generic;
using Quartz;

namespace Valbeto.JobScheduler
{
	public class JobStatus
	{
		#region Properties

		public TimeSpan? LastExecutionDuration { get; set; }

		public bool? LastExecutionErrored { get; set; }

		#endregion

		#region Constructors

		public JobStatus()
		{
			this.LastExecutionDuration = null;
			this.LastExecutionErrored = null;
		}

		#endregion

		#region Static Properties

		private static readonly Object _readLocker = new Object();

		private static readonly Object _writeLocker = new Object();

		#endregion

		#region Static Methods

		/// <summary>
		/// Shared by all callers; a name has no entry until its job has finished at least once, so
		/// GetJobStatus returns null before then.
		/// </summary>
		private static Dictionary<string, JobStatus> statuses = new Dictionary<string, JobStatus>();

		public static JobStatus GetJobStatus(string jobName)
		{
			JobStatus result = null;

			lock (_readLocker)
			{
				result = (statuses.ContainsKey(jobName) ? statuses[jobName] : null);
			}

			return result;
		}

		#endregion

		#region Internal Methods

		internal static void UpdateJobStatus(JobExecutionContext context, JobExecutionException jobException)
		{
			JobStatus status;

			lock (_readLocker)
			{
				lock (_writeLocker)
				{
					// The first completed run of a name adds its entry; later runs reuse that
					// entry and overwrite both values.
					if (statuses.ContainsKey(context.JobDetail.Name))
					{
						status = statuses[context.JobDetail.Name];
					}
					else
					{
						status = new JobStatus();

						statuses.Add(context.JobDetail.Name, status);
					}

					status.LastExecutionDuration = context.JobRunTime;
					status.LastExecutionErrored = (jobException != null);
				}
			}
		}

		#endregion
	}
}
