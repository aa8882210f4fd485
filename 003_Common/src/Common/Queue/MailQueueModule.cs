/*
 * Declares the single-argument message handler used by queue events and the initialisation
 * contract for queue modules.
 */
using System;
using System.Xml;
using System.Net.Mail;
using Valbeto.MailGateway.Common.Components;

namespace Valbeto.MailGateway.Common.Queue
{
	#region Queue Event Delegate
	public delegate void MailMessageEventHandler(
			ref MailMessage message);
	#endregion

	public interface IMailQueueModule
	{
		void Init(MailQueueApplication mqa, XmlNode node);
	}
}
