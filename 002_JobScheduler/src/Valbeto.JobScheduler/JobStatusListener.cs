/*
 * Quartz job listener that records the run time and error outcome in JobStatus after each job run;
 * the before-run and veto notifications do nothing.
 */
using System;
using Quartz;

namespace Valbeto.JobScheduler
{
	public class JobStatusListener : IJobListener
	{
		#region Members

		private readonly string _name = string.Empty;

		#endregion

		#region Public Constructors

		public JobStatusListener()
		{
			// A fresh Guid gives every listener instance a distinct name.
			_name = Guid.NewGuid().ToString();
		}

		#endregion

		#region Public Properties

		public string Name
		{
			get { return _name; }
		}

		#endregion

		#region Job Execution

		public void JobToBeExecuted(JobExecutionContext context)
		{

		}
		public void JobExecutionVetoed(JobExecutionContext context)
		{

		}
		public void JobWasExecuted(JobExecutionContext context, JobExecutionException jobException)
		{
			JobStatus.UpdateJobStatus(context, jobException);
		}

		#endregion
	}
}
