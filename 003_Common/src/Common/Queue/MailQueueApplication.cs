using Valbeto.Common;
using Valbeto.MailGateway.Common.Components;

namespace Valbeto.MailGateway.Common.Queue
{
	public class MailQueueEvents
	{
		private MailQueueEvents()
		{}

		#region Events and Event Execution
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
}
