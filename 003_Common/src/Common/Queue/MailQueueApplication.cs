/*
 * Raises message lifecycle events for the mail queue through one lazily built application object.
 * Callers use the static MailQueueEvents methods, which fetch the shared instance and ask it to
 * raise the enqueue, dequeue, fail or sent event. The instance looks up that event's handler chain
 * in its EventHandlerList and invokes it. Queue modules found on first access attach their
 * handlers during Init, before the facade can fire any event.
 */
using Valbeto.Common;
using Valbeto.MailGateway.Common.Components;

namespace Valbeto.MailGateway.Common.Queue
{
	public class MailQueueEvents
	{
		private MailQueueEvents()
		{}

		#region Events and Event Execution
		/// <summary>
		/// The message is passed by ref, so a handler can swap in a different MailMessage object
		/// and the caller's variable sees it. The first call to any of these methods also builds
		/// the application and loads the modules.
		/// </summary>
		public static void ExecuteEnqueueMessage(ref System.Net.Mail.MailMessage message)
		{
			MailQueueApplication.Instance().ExecuteEnqueueMessage(ref message);
		} 
		public static void ExecuteDequeueMessage(ref System.Net.Mail.MailMessage message)
		{
			MailQueueApplication.Instance().ExecuteDequeueMessage(ref message);
		} 
		public static void ExecuteFailMessage(ref System.Net.Mail.MailMessage message)
		{
			MailQueueApplication.Instance().ExecuteFailMessage(ref message);
		} 
		public static void ExecuteSentMessage(ref System.Net.Mail.MailMessage message)
		{
			MailQueueApplication.Instance().ExecuteSentMessage(ref message);
		}  

		#endregion
	}

	public class MailQueueApplication : MailApplication
	{
		#region Singleton Methods

		private static readonly object sync = new object();
		private static MailQueueApplication instance = null;

		private MailQueueApplication()
		{
		}

		/// <summary>
		/// Builds the queue application with every IMailQueueModule found by reflection, once.
		/// </summary>
		public static MailQueueApplication Instance()
		{
			// Every call takes the lock, so a second thread waits until module initialisation ends
			// rather than seeing a half-built instance.
			lock (sync)
			{
				if (instance == null)
				{
					var app = new MailQueueApplication();

					// Each module receives the new application through the parameter, with a null
					// node. The static field is assigned only after every Init returns.
					foreach (object candidate in new TypeFinder().FindType(typeof(IMailQueueModule)))
					{
						((IMailQueueModule)candidate).Init(app, null);
					}

					instance = app;
				}
				return instance;
			}
		}

		#endregion

		#region Events

		public event MailMessageEventHandler EnqueueMessage
		{
			add { Events.AddHandler(EventEnqueueMessage, value); }
			remove { Events.RemoveHandler(EventEnqueueMessage, value); }
		}
		internal void ExecuteEnqueueMessage(ref System.Net.Mail.MailMessage message)
		{
			ExecuteMessageEvent(EventEnqueueMessage, ref message);
		}

		public event MailMessageEventHandler DequeueMessage
		{
			add { Events.AddHandler(EventDequeueMessage, value); }
			remove { Events.RemoveHandler(EventDequeueMessage, value); }
		}
		internal void ExecuteDequeueMessage(ref System.Net.Mail.MailMessage message)
		{
			ExecuteMessageEvent(EventDequeueMessage, ref message);
		}

		public event MailMessageEventHandler FailMessage
		{
			add { Events.AddHandler(EventFailMessage, value); }
			remove { Events.RemoveHandler(EventFailMessage, value); }
		}
		internal void ExecuteFailMessage(ref System.Net.Mail.MailMessage message)
		{
			ExecuteMessageEvent(EventFailMessage, ref message);
		}

		public event MailMessageEventHandler SentMessage
		{
			add { Events.AddHandler(EventSentMessage, value); }
			remove { Events.RemoveHandler(EventSentMessage, value); }
		}
		internal void ExecuteSentMessage(ref System.Net.Mail.MailMessage message)
		{
			ExecuteMessageEvent(EventSentMessage, ref message);
		}

		private void ExecuteMessageEvent(object eventKey, ref System.Net.Mail.MailMessage message)
		{
			// EventHandlerList yields the combined delegate for the key, or null when no handler
			// was added, so an event with no subscribers does nothing.
			MailMessageEventHandler ev = Events[eventKey] as MailMessageEventHandler;
			if (ev != null)
			{
				ev(ref message);
			}
		}

		#endregion

		private System.ComponentModel.EventHandlerList Events = new System.ComponentModel.EventHandlerList();
		/// <summary>
		/// The keys are compared by object identity. Each event has its own object, so the four
		/// handler chains stay separate in the list.
		/// </summary>
		private static object EventEnqueueMessage = new object();
		private static object EventDequeueMessage = new object();
		private static object EventFailMessage = new object();
		private static object EventSentMessage = new object();
	}
}
