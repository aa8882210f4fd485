// Stand-in for Quartz.NET 1.0 (not served by any registry here): a small working replacement
// with only the members that Valbeto.JobScheduler calls, written from those callers.
using System;
using System.Collections.Generic;

namespace Quartz
{
	public interface IJob
	{
		void Execute(JobExecutionContext context);
	}

	public interface IJobListener
	{
		string Name { get; }

		void JobToBeExecuted(JobExecutionContext context);

		void JobExecutionVetoed(JobExecutionContext context);

		void JobWasExecuted(JobExecutionContext context, JobExecutionException jobException);
	}

	/// <summary>
	/// This stub's trigger listener has no TriggerMisfired or TriggerComplete, which Quartz's
	/// ITriggerListener also declares, so neither is ever called here.
	/// </summary>
	public interface ITriggerListener
	{
		string Name { get; }

		void TriggerFired(Trigger trigger, JobExecutionContext context);

		bool VetoJobExecution(Trigger trigger, JobExecutionContext context);
	}

	public class JobDataMap : Dictionary<string, object>
	{
	}

	public class JobDetail
	{
		public JobDetail(string name, Type jobType)
			: this(name, null, jobType)
		{
		}

		public JobDetail(string name, string group, Type jobType)
		{
			if (jobType == null || !typeof(IJob).IsAssignableFrom(jobType))
				throw new ArgumentException("Job type must implement the IJob interface.", "jobType");

			// A null or empty name is kept here, where Quartz throws ArgumentException for it.
			this.Name = name;
			this.Group = group ?? Scheduler.DefaultGroup;
			this.JobType = jobType;
			this.JobDataMap = new JobDataMap();
		}

		public string Name { get; private set; }

		public string Group { get; private set; }

		public Type JobType { get; private set; }

		public JobDataMap JobDataMap { get; private set; }
	}

	public class JobExecutionContext
	{
		internal JobExecutionContext(JobDetail jobDetail, Trigger trigger, DateTime fireTimeUtc)
		{
			this.JobDetail = jobDetail;
			this.Trigger = trigger;
			this.FireTimeUtc = fireTimeUtc;
		}

		public JobDetail JobDetail { get; private set; }

		public Trigger Trigger { get; private set; }

		public DateTime? FireTimeUtc { get; private set; }

		public TimeSpan JobRunTime { get; internal set; }
	}

	public class JobExecutionException : Exception
	{
		public JobExecutionException(string message)
			: base(message)
		{
		}

		public JobExecutionException(Exception cause)
			: base(cause.Message, cause)
		{
		}
	}

	public static class MisfireInstruction
	{
		public const int SmartPolicy = 0;

		public static class CronTrigger
		{
			public const int FireOnceNow = 1;

			public const int DoNothing = 2;
		}
	}
}

namespace Quartz.Impl.AdoJobStore
{
	public class InvalidConfigurationException : Exception
	{
		public InvalidConfigurationException(string message)
			: base(message)
		{
		}
	}
}
