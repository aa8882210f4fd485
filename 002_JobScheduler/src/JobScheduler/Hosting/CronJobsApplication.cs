/*
 * Runs the cron scheduler from the cron element of the jobs section. Start builds and starts it
 * through Initialize, and just before the scheduler starts, LoadTasks creates or updates one job
 * and one cron trigger per configured entry in group "tasks". After start it records the scheduler
 * name so that Scheduler can fetch the same instance; Stop shuts it down again.
 */
using System;

using Quartz;
using Valbeto.JobScheduler.Configuration;
using System.Configuration;
using Quartz.Impl;

namespace Valbeto.JobScheduler.Hosting
{
	public class CronJobsApplication : JobsApplication
	{
		#region Properties and fields

		private string _schedulerName;

		internal IScheduler Scheduler
		{
			get
			{
				// Null until the scheduler has started, since the name is set only in
				// OnStartedScheduler.
				return !String.IsNullOrEmpty(this._schedulerName) ? this.Factory.GetScheduler(this._schedulerName) : null;
			}
		}
		
		#endregion

		protected internal override void Start()
		{
			base.Start();

			JobsConfigurationSection settings = JobsConfigurationSection.GetSection();

			if (settings != null)
			{
				try
				{
					this.Initialize(settings.Cron);
				}
				catch (Exception error)
				{
					// Any setup failure is wrapped as a configuration error, with the cause kept
					// as the inner exception.
					throw new ConfigurationErrorsException("There was an error creating the cron scheduler.  Ensure configuration values are set correctly.  Check the inner exception for more details.", error);
				}
			}
		}

		protected override void OnStartingScheduler(SchedulerConfigurationElement config, IScheduler scheduler)
		{
			base.OnStartingScheduler(config, scheduler);

			this.LoadTasks((CronSchedulerConfigurationElement)config, scheduler);
		}

		protected override void OnStartedScheduler(SchedulerConfigurationElement config, IScheduler scheduler)
		{
			base.OnStartedScheduler(config, scheduler);

			this._schedulerName = scheduler.SchedulerName;
		}

		protected internal override void Stop()
		{
			base.Stop();

			JobsConfigurationSection settings = JobsConfigurationSection.GetSection();

			if (settings != null)
			{
				this.Shutdown(settings.Cron);
			}
		}

		protected virtual void LoadTasks(CronSchedulerConfigurationElement config, IScheduler scheduler)
		{
			foreach (JobConfigurationElement task in config.Jobs)
			{
				bool newJob = false;

				JobDetail jobDetail = scheduler.GetJobDetail(task.Type, "tasks");
				Trigger trigger = scheduler.GetTrigger(task.Type, "tasks");

				// A job counts as new unless both its detail and its trigger already exist in the
				// store; if either is missing, both are rebuilt.
				if (jobDetail == null || trigger == null)
				{
					jobDetail = new JobDetail(task.Type, "tasks", Type.GetType(task.Type));
					trigger = new CronTrigger(task.Type, "tasks", task.Schedule);

					newJob = true;
				}

				trigger.Priority = task.Priority;
				// Example: skipIfMissed="true" selects DoNothing, so a missed fire time is skipped
				// and the trigger waits for its next scheduled time.
				trigger.MisfireInstruction = (task.SkipIfMissed ? MisfireInstruction.CronTrigger.DoNothing : MisfireInstruction.CronTrigger.FireOnceNow);

				// Clearing first makes the data map match the current settings exactly, dropping
				// keys that were removed from config.
				jobDetail.JobDataMap.Clear();

				if (task.Settings != null)
				{
					foreach (string key in task.Settings.AllKeys)
					{
						jobDetail.JobDataMap.Add(key, task.Settings[key].Value);
					}
				}

				if (newJob)
				{
					scheduler.ScheduleJob(jobDetail, trigger);

					Log.Info(String.Format("New job found: {0}. Scheduling this job with the following schedule: {1}", jobDetail.Name, trigger is CronTrigger ? (trigger as CronTrigger).CronExpressionString : "n/a"));
				}
				else
				{
					(trigger as CronTrigger).CronExpressionString = task.Schedule;

					// Replacing the stored job with the rebuilt data map and then rescheduling
					// applies changed settings and a changed schedule to an existing job.
					scheduler.AddJob(jobDetail, true);
					scheduler.RescheduleJob(trigger.Name, "tasks", trigger);

					Log.Info(String.Format("Updating job: {0}. Re-scheduling this job with the following schedule: {1}", jobDetail.Name, (trigger as CronTrigger).CronExpressionString));
				}
			}
		}
	}
}
