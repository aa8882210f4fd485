/*
 * Base application with Starting, Started, Stopping and Stopped events, and with empty Start and
 * Stop hooks for subclasses to override. Handlers live in one EventHandlerList, with each event
 * keyed by its own private object. The On methods raise those events with a RuntimeContext, while
 * Start and Stop raise nothing themselves.
 */
using System.ComponentModel;

namespace Valbeto.JobScheduler.Hosting
{
	public class RuntimeApplication
	{
		public RuntimeApplication()
		{
			this._events = new EventHandlerList();
			// Each key is a distinct object instance, so the list keeps the four events apart by
			// reference.
			this._startingEvent = new object();
			this._startedEvent = new object();
			this._stoppingEvent = new object();
			this._stoppedEvent = new object();
		}

		private readonly EventHandlerList _events;
		private readonly object _startingEvent;
		private readonly object _startedEvent;
		private readonly object _stoppingEvent;
		private readonly object _stoppedEvent;

		public event RuntimeEventHandler Starting
		{
			add { this._events.AddHandler(_startingEvent, value); }
			remove { this._events.RemoveHandler(this._startingEvent, value); }
		}

		public event RuntimeEventHandler Started
		{
			add { this._events.AddHandler(_startedEvent, value); }
			remove { this._events.RemoveHandler(this._startedEvent, value); }
		}

		protected internal virtual void OnStarting(RuntimeContext context)
		{
			this.RaiseEvent(this._startingEvent, context);
		}

		protected internal virtual void Start()
		{
		}

		protected internal virtual void OnStarted(RuntimeContext context)
		{
			this.RaiseEvent(this._startedEvent, context);
		}

		public event RuntimeEventHandler Stopping
		{
			add { this._events.AddHandler(_stoppingEvent, value); }
			remove { this._events.RemoveHandler(this._stoppingEvent, value); }
		}

		public event RuntimeEventHandler Stopped
		{
			add { this._events.AddHandler(_stoppedEvent, value); }
			remove { this._events.RemoveHandler(this._stoppedEvent, value); }
		}

		protected internal virtual void OnStopping(RuntimeContext context)
		{
			this.RaiseEvent(this._stoppingEvent, context);
		}

		protected internal virtual void Stop()
		{
		}

		protected internal virtual void OnStopped(RuntimeContext context)
		{
			this.RaiseEvent(this._stoppedEvent, context);
		}

		private void RaiseEvent(object eventObject, RuntimeContext context)
		{
			// EventHandlerList combines the handlers added under one key, so a single call invokes
			// all of them; with none added, the lookup returns null and nothing runs.
			RuntimeEventHandler handler = (RuntimeEventHandler)(_events[eventObject]);

			if (handler != null)
			{
				handler(context);
			}
		}
	}
}
