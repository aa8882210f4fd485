/*
 * Hosts the dynamic scheduler from the dynamic element of the jobs section and loads no jobs from
 * config itself. In Client mode, its default, Initialize creates the scheduler without starting
 * it, so OnStartedScheduler never runs and Scheduler stays null.
 */
using System;

using Quartz;
using Valbeto.JobScheduler.Configuration;
using System.Configuration;

namespace Valbeto.JobScheduler.Hosting
{
	public class DynamicJobsApplication : JobsApplication
	{
		#region Properties and fields

		private string _schedulerName;
		internal IScheduler Scheduler
		{
			get
			{
				return !String.IsNullOrEmpty(this._schedulerName) ? this.Factory.GetScheduler(this._schedulerName) : null;
			}
		}
		#endregion

		protected override void OnStartedScheduler(SchedulerConfigurationElement config, IScheduler scheduler)
		{
			base.OnStartedScheduler(config, scheduler);

			this._schedulerName = scheduler.SchedulerName;
		}

		protected internal override void Start()
		{
			base.Start();

			JobsConfigurationSection settings = JobsConfigurationSection.GetSection();

			if (settings != null)
			{
				try
				{
					this.Initialize(settings.Dynamic);
				}
				catch (Exception error)
				{
					// Setup errors are rewrapped as configuration errors, with the cause kept as
					// the inner exception.
					throw new ConfigurationErrorsException("There was an error creating the dynamic scheduler.  Ensure configuration values are set correctly.  Check the inner exception for more details.", error);
				}
			}
		}

		protected internal override void Stop()
		{
			base.Stop();

			JobsConfigurationSection settings = JobsConfigurationSection.GetSection();

			if (settings != null)
			{
				this.Shutdown(settings.Dynamic);
			}
		}
	}
}
