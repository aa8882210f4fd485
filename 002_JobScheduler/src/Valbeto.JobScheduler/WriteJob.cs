/*
 * A job that writes a greeting and the current local time to the console each time it runs.
 */
using System;
using Quartz;

namespace Valbeto.JobScheduler
{
	[Obsolete("Test code does not belong at the framework level.  This will be removed.", true)]
	public class WriteJob : IJob
	{
		/// <summary>
		/// Executes the job.
		/// </summary>
		/// <param name="context"></param>
		public void Execute(JobExecutionContext context)
		{
			Console.WriteLine("Hello! " + DateTime.Now);
		}
	}
}
