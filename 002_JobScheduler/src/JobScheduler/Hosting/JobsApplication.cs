/*
 * Base for the scheduler hosts. It turns a scheduler configuration element into a
 * StdSchedulerFactory and loads the configured service modules into ServiceEvents. In Server mode
 * it registers global listeners and starts the scheduler between the OnStarting and OnStarted
 * hooks. With the status service enabled, it also adds a status job listener and may serve status
 * over HTTP. Shutdown does nothing until Initialize has set the factory; after that it stops the
 * scheduler and then the HTTP listener.
 */
using System;

using Quartz;
using Quartz.Impl;
using Quartz.Impl.AdoJobStore;
using Common.Logging;
using Valbeto.JobScheduler.Configuration;
using HttpServer;
using System.Net;

namespace Valbeto.JobScheduler.Hosting
{
	public abstract class JobsApplication : RuntimeApplication
	{
		protected JobsApplication()
		{
			_events = new ServiceEvents();
			_log = LogManager.GetLogger(typeof(JobsManager));
		}

		private readonly ServiceEvents _events;
		private readonly ILog _log;
		private ISchedulerFactory _factory;
		private HttpServer.HttpListener _listener;

		#region Properties

		protected virtual ILog Log
		{
			get
			{
				return _log;
			}
		}

		protected ISchedulerFactory Factory
		{
			get
			{
				return _factory;
			}
		}

		protected ServiceEvents Events
		{
			get
			{
				return _events;
			}
		}

		#endregion

		#region Methods

		protected virtual ISchedulerFactory CreateFactory(SchedulerConfigurationElement config)
		{
			ISchedulerFactory factory = null;

			if (config != null)
			{
				// The Quartz properties come from the element's GetQuartzProperties, including any
				// subclass additions.
				factory = new StdSchedulerFactory(config.GetQuartzProperties());
			}

			return factory;
		}

		protected virtual void OnStartingScheduler(SchedulerConfigurationElement config, IScheduler scheduler)
		{
			if (Events != null)
			{
				// ServiceEvents startup handlers run here, just before scheduler.Start, and
				// shutdown handlers run only after the scheduler has stopped.
				Events.ExecuteSchedulerStartup();
			}
		}

		protected virtual void OnStartedScheduler(SchedulerConfigurationElement config, IScheduler scheduler)
		{
		}

		protected virtual void OnStoppingScheduler(SchedulerConfigurationElement config, IScheduler scheduler)
		{
		}

		protected virtual void OnStoppedScheduler(SchedulerConfigurationElement config, IScheduler scheduler)
		{
			if (Events != null)
			{
				Events.ExecuteSchedulerShutdown();
			}
		}

		protected virtual void Initialize(SchedulerConfigurationElement config)
		{
			if (config != null)
			{
				_factory = this.CreateFactory(config);

				// add custom service modules
				if (config.Modules != null)
				{
					foreach (ServiceModuleConfigurationElement module in config.Modules)
					{
						// init service modules
						Type serviceModule = Type.GetType(module.Type);

						// An unresolvable module type aborts Initialize, and the Start methods
						// rewrap this as a configuration error.
						if (serviceModule == null)
						{
							throw new NullReferenceException("Unable to load job scheduler module of type '" + module.Type + "'. Confirm this type is valid and exists.");
						}

						Events.Load(serviceModule);
					}
				}

				// In Client mode the scheduler is created here but never started.
				IScheduler scheduler = _factory.GetScheduler();

				if (config.StatusService.Enabled)
				{
					scheduler.AddGlobalJobListener(new JobStatusListener());
				}

				// Configured listeners and the start hooks apply only in Server mode, while the
				// status listener above is added in any mode.
				if (config.Mode == SchedulerMode.Server)
				{
					this.LoadJobListerners(config, scheduler);
					this.LoadTriggerListeners(config, scheduler);

					this.OnStartingScheduler(config, scheduler);

					scheduler.Start();

					this.OnStartedScheduler(config, scheduler);
				}

				if (config.StatusService.Enabled)
				{
					// Errors while setting up the HTTP status endpoint are logged and not
					// rethrown, so the scheduler keeps running.
					try
					{
						JobStatusWriter writer = new JobStatusWriter(config.StatusService.SharedKey, scheduler)
						{
							RenderJson = config.StatusService.Json,
							MaxRequestMinutes = config.StatusService.MaxRequestMinutes
						};

						if (!config.StatusService.LocalOnly)
						{
							IPAddress address = (config.StatusService.Address.ToLower() == "any" ? IPAddress.Any : IPAddress.Parse(config.StatusService.Address));

							HttpServer.HttpListener listener = HttpServer.HttpListener.Create(address, config.StatusService.Port);
							listener.RequestReceived += writer.OnRequest;

							listener.Start(5);
							// Kept so that Shutdown can stop it, and set only once the listener
							// has started.
							_listener = listener;

							Log.Info(String.Format("HttpListener started at http://{0}:{1}", address, config.StatusService.Port.ToString()));
						}
					}
					catch (Exception error)
					{
						Log.Error(error.ToString());
					}
				}
			}
		}

		protected virtual void Shutdown(SchedulerConfigurationElement config)
		{
			if (config != null && Factory != null)
			{
				// The factory returns the same scheduler instance that Initialize created.
				IScheduler scheduler = Factory.GetScheduler();

				if (config.Mode == SchedulerMode.Server)
					this.OnStoppingScheduler(config, scheduler);

				// Passing true waits for running jobs to finish before returning.
				scheduler.Shutdown(true);

				if (config.Mode == SchedulerMode.Server)
					this.OnStoppedScheduler(config, scheduler);

				if (_listener != null)
				{
					_listener.Stop();
					_listener = null;
				}
			}
		}

		/// <summary>
		/// An unresolvable type here throws and aborts Initialize, unlike with trigger listeners; a
		/// type that is not an IJobListener is skipped without notice.
		/// </summary>
		protected virtual void LoadJobListerners(SchedulerConfigurationElement config, IScheduler scheduler)
		{
			if (config.JobListeners != null)
			{
				foreach (ServiceModuleConfigurationElement listener in config.JobListeners)
				{
					Type service = Type.GetType(listener.Type);

					if (service == null)
					{
						throw new NullReferenceException("Unable to load job listener of type '" + listener.Type + "'. Confirm this type is valid and exists.");
					}

					IJobListener jobListener = Activator.CreateInstance(service) as IJobListener;

					if (jobListener != null)
					{
						scheduler.AddGlobalJobListener(jobListener);
					}
				}
			}
		}

		protected virtual void LoadTriggerListeners(SchedulerConfigurationElement config, IScheduler scheduler)
		{
			if (config.TriggerListeners != null)
			{
				foreach (ServiceModuleConfigurationElement listener in config.TriggerListeners)
				{
					try
					{
						// Any failure here, including a null type from Type.GetType, is logged and
						// only that listener is skipped.
						ITriggerListener triggerListener = Activator.CreateInstance(Type.GetType(listener.Type)) as ITriggerListener;

						if (triggerListener != null)
						{
							scheduler.AddGlobalTriggerListener(triggerListener);
						}
					}
					catch (Exception error)
					{
						Log.Error("Skipping listener '" + (listener == null ? "n/a" : listener.Type) + "' because an error occurred while attempting to create it. This listener will be skipped. Error msg = " + error.ToString());
					}
				}
			}
		}

		#endregion
	}
}
