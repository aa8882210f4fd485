using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading;
using Common.Logging;
using Quartz;
using Quartz.Impl;
using Valbeto.JobScheduler.Configuration;

namespace Valbeto.JobScheduler
{
	/// <summary>
	/// Provides functionality around jobs scheduling and execution.
	/// </summary>
	public class JobsService : IJobsService, IDisposable
	{
		private readonly object _syncObj;
		private readonly ILog _log;
		private int _isDisposingOrDisposed;
		private ISchedulerFactory _factory;

		/// <summary>
		/// Initializes a new instance of the <see cref="JobsService"/> class.
		/// </summary>
		public JobsService()
		{
			_syncObj = new object();
			// The logger is created under the JobsManager type, so entries appear under that name
			// rather than JobsService.
			_log = LogManager.GetLogger(typeof(JobsManager));
		}

		/// <summary>
		/// Gets the centralized logging management mechanism for the service.
		/// </summary>
		protected virtual ILog Log
		{
			get { return _log; }
		}

		/*************************************************************************/

		/// <summary>
		/// Schedules a new jobs for a one time execution with the dynamic jobs scheduler.
		/// </summary>
		/// <param name="type">The type of the job to schedule.</param>
		/// <param name="jobStartTimeUtc">The time, in UTC, that the job should be executed.  This value may be in the past, resulting in the job executing as soon as the configured thread is available.</param>
		public virtual string Schedule(Type type, DateTime jobStartTimeUtc, IDictionary<string, string> data = null)
		{
			// One GUID serves as both job name and trigger name and is returned, so callers can
			// find the job by the returned value.
			var id = Guid.NewGuid();
			var jobDetail = new JobDetail(id.ToString(), type);
			// A SimpleTrigger built with only a start time fires once. A start time in the past
			// fires as soon as a thread is free.
			var runOnceTrigger = new SimpleTrigger(id.ToString(), jobStartTimeUtc);
			if (data != null)
				foreach (var name in data.Keys)
					jobDetail.JobDataMap[name] = data[name];

			GetScheduler().ScheduleJob(jobDetail, runOnceTrigger);

			return id.ToString();
		}

		/*************************************************************************/

		/// <summary>
		/// Gets the dynamic scheduler to use to schedule new jobs.
		/// </summary>
		protected virtual IScheduler GetScheduler()
		{
			// Double-checked locking: the factory is built once. If construction throws, _factory
			// stays null and the next call tries again.
			IScheduler scheduler = null;
			if (_factory == null)
			{
				lock (_syncObj)
				{
					if (_factory == null)
					{
						var section = JobsConfigurationSection.GetSection();
						if (section == null)
							throw new InvalidOperationException("Dynamic scheduler cannot be initialized.  There is no configuration data available.");

						try
						{
							_factory = new StdSchedulerFactory(section.Dynamic.GetQuartzProperties());
							scheduler = _factory.GetScheduler();
						}
						catch (Exception ex)
						{
							// Any construction error is wrapped so callers see a configuration
							// error, with the original as the inner exception.
							throw new ConfigurationErrorsException("There was an error creating the dynamic scheduler.  Ensure configuration values are set correctly.  Check the inner exception for more details.", ex);
						}
					}
				}
			}

			// fallback in case another thread set the factory.
			if (scheduler == null)
				scheduler = _factory.GetScheduler();

			return scheduler;
		}

		/*************************************************************************/

		#region IDisposable Members
		~JobsService()
		{
			Dispose(false);
		}
		/// <summary> 
		/// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
		/// </summary> 
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary> 
		/// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
		/// </summary> 
		private void Dispose(bool disposing)
		{
			// Allows the dispose work to run only once, whether it is reached from Dispose or from
			// the finalizer.
			if (Interlocked.CompareExchange(ref _isDisposingOrDisposed, 1, 0) == 0)
			{
				// The factory is disposed only if it implements IDisposable. A factory that was
				// never created is skipped.
				var disposable = _factory as IDisposable;
				if (disposable != null)
					disposable.Dispose();
			}
		}

		#endregion
	}
}
