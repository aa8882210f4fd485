using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Quartz;
using Valbeto.JobScheduler.Hosting;

namespace Valbeto.JobScheduler
{
	/// <summary>
	/// Provides the mechanisms for manually starting and stopping a <see cref="JobsApplication">jobs execution application.</see>
	/// </summary>
	public static class JobsManager
	{
		private static readonly object _syncObj;
		private static readonly List<RuntimeHost> _hosts;
		private static readonly IJobsService _service;
		private static volatile IScheduler _cronScheduler;
		private static volatile IScheduler _dynamicScheduler;
		private static volatile bool _started;

		static JobsManager()
		{
			_syncObj = new object();
			_hosts = new List<RuntimeHost>();
			_service = new JobsService();
			_started = false;
		}

		/*******************************************************************************/

		/// <summary>
		/// Starts the jobs application.
		/// </summary>
		public static void Start()
		{
			// All starting and stopping is serialized on one lock. Calling Start a second time
			// does nothing.
			lock (_syncObj)
			{
				if (!_started)
				{
					// Order matters: the casts below expect the cron application at index 0 and
					// the dynamic one at index 1.
					var apps = new JobsApplication[]
					{
						new CronJobsApplication(),
						new DynamicJobsApplication()
					};

					for (int i = 0; i < apps.Length; i++)
					{
						var config = new RuntimeConfiguration(apps[i]);
						var host = new RuntimeHost(config);
						// Starts with no timeout, so each application starts synchronously on this
						// thread. The cron host is fully started before the dynamic host begins.
						host.Start();
						_hosts.Add(host);
					}

					_cronScheduler = ((CronJobsApplication)apps[0]).Scheduler;
					_dynamicScheduler = ((DynamicJobsApplication)apps[1]).Scheduler;
				}

				_started = true;
			}
		}

		/// <summary>
		/// Stops the jobs application.
		/// </summary>
		public static void Stop()
		{
			lock (_syncObj)
			{
				if (_started)
				{
					// Hosts stop in the order they were started. The schedulers are cleared so
					// GetScheduler and GetDynamicScheduler return null after Stop.
					_hosts.ForEach(h => h.Stop());
					_hosts.Clear();
					_cronScheduler = null;
					_dynamicScheduler = null;
				}
				_started = false;
			}
		}

		/*******************************************************************************/

		/// <summary>
		/// Schedules a new jobs for a one time execution with the dynamic jobs scheduler.
		/// </summary>
		public static string Schedule<T>(IDictionary<string, string> data = null) where T : IJob, new()
		{
			// Uses the current UTC time, so the job runs as soon as a scheduler thread is free.
			return Schedule<T>(DateTime.UtcNow, data);
		}

		/// <summary>
		/// Schedules a new jobs for a one time execution with the dynamic jobs scheduler.
		/// </summary>
		public static string Schedule<T>(DateTime jobStartTimeUtc, IDictionary<string, string> data = null) where T : IJob, new()
		{
			// Goes through _service, which builds its own scheduler from configuration. It does
			// not read _dynamicScheduler or check whether Start was called.
			return _service.Schedule(typeof(T), jobStartTimeUtc, data);
		}

		/// <summary>
		/// <para>Gets the job <see cref="IScheduler">scheduler</see> that is executing any jobs that are tied to defined cron expressions in configuration.</para>
		/// <para>This will return <see langword="null"/> if the application has not been started.</para>
		/// </summary>
		public static IScheduler GetScheduler()
		{
			// Read under the same lock as Start and Stop, so callers never see one scheduler set
			// while the other is still being assigned.
			lock (_syncObj)
				return _cronScheduler;
		}

		/// <summary>
		/// <para>Gets the job <see cref="IScheduler">scheduler</see> that is executing any jobs that are scheduled at runtime.</para>
		/// <para>This will return <see langword="null"/> if the application has not been started.</para>
		/// </summary>
		public static IScheduler GetDynamicScheduler()
		{
			lock (_syncObj)
				return _dynamicScheduler;
		}

		/*******************************************************************************/

		/// <summary>
		/// <para>Schedules a <see cref="IJob">job</see> to run immediately.</para>
		/// <para>If other jobs are already executing, that job will run after the job queue has been completed.</para>
		/// <para>This varies from running a job on a cron expression. When running this method, you are triggering a run of the job outside of the scheduled jobs list.</para>
		/// </summary>
		/// <param name="type">The job type.</param>
		[Obsolete("This method is obsolete.  Use one of the Schedule overrides instead.", true)]
		public static void Trigger(Type type)
		{
			Trigger(type, TimeSpan.Zero, null);
		}

		/// <summary>
		/// <para>Schedules a <see cref="IJob">job</see> to run after a specified number of time.</para>
		/// <para>If other jobs are already executing, that job will run after the job queue has been completed.</para>
		/// <para>This varies from running a job on a cron expression. When running this method, you are triggering a run of the job outside of the scheduled jobs list.</para>
		/// </summary>
		/// <param name="type">The job type.</param>
		/// <param name="fromNow"><see cref="TimeSpan">The amount of time from now</see> in which the job should run.</param>
		[Obsolete("This method is obsolete.  Use one of the Schedule overrides instead.", true)]
		public static void Trigger(Type type, TimeSpan fromNow)
		{
			Trigger(type, fromNow, null);
		}

		/// <summary>
		/// <para>Schedules a <see cref="IJob">job</see> to run after a specified number of time, and also providing data to the job prior to execution.</para>
		/// <para>If other jobs are already executing, that job will run after the job queue has been completed.</para>
		/// <para>This varies from running a job on a cron expression. When running this method, you are triggering a run of the job outside of the scheduled jobs list.</para>
		/// </summary>
		/// <param name="type">The job type.</param>
		/// <param name="fromNow"><see cref="TimeSpan">The amount of time from now</see> in which the job should run.</param>
		[Obsolete("This method is obsolete.  Use one of the Schedule overrides instead.", true)]
		public static void Trigger(Type type, TimeSpan fromNow, NameValueCollection data)
		{
			// NameValueCollection returns multiple values for one key as a single comma-separated
			// string, and that string is what gets copied.
			var d = new Dictionary<string, string>();
			if (data != null)
				foreach (var key in data.AllKeys)
					d[key] = data[key];
			_service.Schedule(type, DateTime.UtcNow.Add(fromNow), d);
		}
	}
}
