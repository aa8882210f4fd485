/*
 * Holds the scheduler's startup and shutdown event subscriptions and lets modules subscribe to
 * them. Handlers are stored in one EventHandlerList under two private key objects. The internal
 * Execute methods raise each event, and Load creates a module type and hands it this instance
 * through Init.
 */
using System;
using System.ComponentModel;

namespace Valbeto.JobScheduler
{
	public class ServiceEvents
	{
		private readonly EventHandlerList _events;
		private readonly object _eventSchedulerStartup;
		private readonly object _eventSchedulerShutdown;

		public ServiceEvents()
		{
			_events = new EventHandlerList();
			// Distinct object instances serve as keys, so the two events never share handlers.
			_eventSchedulerStartup = new object();
			_eventSchedulerShutdown = new object();
		}

		/*******************************************************************************/

		/// <summary>
		/// Raised when the Job Scheduler has started.
		/// </summary>
		public event EventHandler SchedulerStartup
		{
			add { _events.AddHandler(_eventSchedulerStartup, value); }
			remove { _events.RemoveHandler(_eventSchedulerStartup, value); }
		}
		internal void ExecuteSchedulerStartup()
		{
			ExecuteTaskEvent(_eventSchedulerStartup);
		}

		/*******************************************************************************/

		/// <summary>
		/// Raised when the Job Scheduler is shutdown.
		/// </summary>
		public event EventHandler SchedulerShutdown
		{
			add { _events.AddHandler(_eventSchedulerShutdown, value); }
			remove { _events.RemoveHandler(_eventSchedulerShutdown, value); }
		}
		internal void ExecuteSchedulerShutdown()
		{
			ExecuteTaskEvent(_eventSchedulerShutdown);
		}

		/*******************************************************************************/

		internal void Load(Type type)
		{
			// The type needs a public parameterless constructor; a type that does not implement
			// ISchedulerModule is created and then ignored.
			var module = Activator.CreateInstance(type) as ISchedulerModule;
			if (module != null)
				module.Init(this);
		}

		/*******************************************************************************/

		private void ExecuteTaskEvent(object eventKey)
		{
			// With no subscribed handler, nothing is raised.
			var handler = _events[eventKey] as EventHandler;
			if (handler != null)
				handler(this, new EventArgs());
		}
	}
}
