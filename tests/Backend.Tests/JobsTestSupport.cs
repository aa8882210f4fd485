/*
 * Supplies the jobs, scheduler module and trigger listener that the test configuration and
 * JobsManagerTests name by type. Their activity is recorded in static fields that the tests read.
 * It also adapts one scheduler element of a jobs section so it can start through a RuntimeHost.
 * Parallel test runs are turned off for the whole assembly because these statics and the global
 * schedulers are shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Quartz;
using Valbeto.JobScheduler;
using Valbeto.JobScheduler.Caching;
using Valbeto.JobScheduler.Configuration;
using Valbeto.JobScheduler.Hosting;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
	/// <summary>The cron job of the test App.config: records its data and what a QuartzContextCache held.</summary>
	public class CronJob : IJob
	{
		/// <summary>
		/// Incremented atomically by the job and polled by tests from another thread.
		/// </summary>
		public static int Runs;
		public static string Setting;
		/// <summary>
		/// Starts as a non-null marker, so null here proves Execute ran and found nothing cached.
		/// </summary>
		public static object CachedAtStart = "not run";
		public static object CachedAfterPut;

		public void Execute(JobExecutionContext context)
		{
			QuartzContextCache cache = new QuartzContextCache();
			// Read before Put: null means this run started with an empty cache.
			CachedAtStart = cache.Get("run");
			cache.Put("run", context.FireTimeUtc, null, TimeSpan.FromMinutes(1));
			CachedAfterPut = cache.Get("run");
			Setting = (string)context.JobDetail.JobDataMap["setting"];
			Interlocked.Increment(ref Runs);
		}
	}

	public class FailingJob : IJob
	{
		public void Execute(JobExecutionContext context)
		{
			throw new InvalidOperationException("failed");
		}
	}

	public class OneTimeJob : IJob
	{
		/// <summary>
		/// Locked on itself both here and by the tests that clear it.
		/// </summary>
		public static readonly List<string> Data = new List<string>();

		public void Execute(JobExecutionContext context)
		{
			lock (Data)
				Data.Add((string)context.JobDetail.JobDataMap["data"]);
		}
	}

	public class CountingModule : ISchedulerModule
	{
		public static int Startups;
		public static int Shutdowns;

		public void Init(ServiceEvents schedulerApplication)
		{
			// Each handler bumps its counter when the scheduler starts or shuts down.
			schedulerApplication.SchedulerStartup += (s, e) => Startups++;
			schedulerApplication.SchedulerShutdown += (s, e) => Shutdowns++;
		}
	}

	public class RecordingTriggerListener : ITriggerListener
	{
		public static readonly List<string> Fired = new List<string>();

		public string Name
		{
			get { return "recording"; }
		}

		public void TriggerFired(Trigger trigger, JobExecutionContext context)
		{
			// The trigger names come from the test configuration; the test looks for the cron
			// job's type name here.
			lock (Fired)
				Fired.Add(trigger.Name);
		}

		public bool VetoJobExecution(Trigger trigger, JobExecutionContext context)
		{
			// Returning false lets every job run.
			return false;
		}
	}

	/// <summary>A jobs section read from XML, as the configuration system reads App.config.</summary>
	public class XmlJobsSection : JobsConfigurationSection
	{
		/// <summary>
		/// DeserializeSection is protected, so reading a section from a string needs this subclass.
		/// </summary>
		public static JobsConfigurationSection Parse(string xml)
		{
			XmlJobsSection section = new XmlJobsSection();
			section.DeserializeSection(XmlReader.Create(new StringReader(xml)));
			return section;
		}
	}

	/// <summary>Starts one scheduler of a jobs section as JobsManager does, through a RuntimeHost.</summary>
	public class SectionDynamicApplication : DynamicJobsApplication
	{
		private readonly SchedulerConfigurationElement _config;

		public SectionDynamicApplication(SchedulerConfigurationElement config)
		{
			this._config = config;
		}

		/// <summary>
		/// Start and Stop pass the same element, so Shutdown acts on what Initialize built from it.
		/// </summary>
		protected internal override void Start()
		{
			this.Initialize(this._config);
		}

		protected internal override void Stop()
		{
			this.Shutdown(this._config);
		}
	}

	public class SectionCronApplication : CronJobsApplication
	{
		private readonly SchedulerConfigurationElement _config;

		public SectionCronApplication(SchedulerConfigurationElement config)
		{
			this._config = config;
		}

		protected internal override void Start()
		{
			this.Initialize(this._config);
		}

		protected internal override void Stop()
		{
			this.Shutdown(this._config);
		}
	}

	internal static class Wait
	{
		/// <summary>
		/// Returns true as soon as the condition holds, checking it every 50 ms. It returns false
		/// once the deadline (5000 ms unless given) has passed; a 4000 ms wait allows about 80
		/// checks.
		/// </summary>
		public static bool Until(Func<bool> condition, int milliseconds = 5000)
		{
			DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
			while (!condition())
			{
				if (DateTime.UtcNow > end)
					return false;
				Thread.Sleep(50);
			}
			return true;
		}
	}
}
