using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using MimeKit;
using Valbeto.MailGateway.Common.Queue;

namespace Valbeto.MailGateway.Common
{
	/// <summary>
	/// The queue of outgoing emails, kept in the process: each raw MIME message becomes a MailMessage.
	/// </summary>
	public class EmailQueueProvider
	{
		private static readonly EmailQueueProvider instance = new EmailQueueProvider();

		private readonly object sync = new object();
		private readonly List<QueuedEmail> queue = new List<QueuedEmail>();

		private EmailQueueProvider()
		{
		}

		public static EmailQueueProvider Instance()
		{
			return instance;
		}

		/// <summary>
		/// Queues a raw MIME message for the mailbox, and raises the enqueue event.
		/// </summary>
		public Guid QueueEmail(string rawMessage, int mailboxId)
		{
			MailMessage message = ToMailMessage(rawMessage);
			MailQueueEvents.ExecuteEnqueueMessage(ref message);

			QueuedEmail email = new QueuedEmail { Id = Guid.NewGuid(), MailboxId = mailboxId, Message = message, NextTryUtc = DateTime.UtcNow };
			lock (sync)
				queue.Add(email);

			return email.Id;
		}

		/// <summary>
		/// At most count emails of the mailbox that are due, by id, in queue order.
		/// </summary>
		public Dictionary<Guid, MailMessage> DequeueEmail(int count, int mailboxId)
		{
			DateTime now = DateTime.UtcNow;
			lock (sync)
				return queue.Where(e => e.MailboxId == mailboxId && e.NextTryUtc <= now).Take(count).ToDictionary(e => e.Id, e => e.Message);
		}

		public void DeleteQueuedEmail(Guid id)
		{
			lock (sync)
				queue.RemoveAll(e => e.Id == id);
		}

		/// <summary>
		/// After its n-th failure an email waits n times the interval; past the maximum retry count it is dropped.
		/// </summary>
		public void QueueSendingFailure(List<Guid> ids, int maxRetryCount, int retryIntervalMinutes)
		{
			lock (sync)
			{
				foreach (QueuedEmail email in queue.Where(e => ids.Contains(e.Id)).ToList())
				{
					email.Failures++;

					if (email.Failures > maxRetryCount)
						queue.Remove(email);
					else
						email.NextTryUtc = DateTime.UtcNow.AddMinutes(email.Failures * retryIntervalMinutes);
				}
			}
		}

		private static MailMessage ToMailMessage(string rawMessage)
		{
			MimeMessage mime;
			using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(rawMessage)))
				mime = MimeMessage.Load(stream);

			MailMessage message = new MailMessage();
			foreach (MailboxAddress address in mime.From.Mailboxes.Take(1))
				message.From = new MailAddress(address.Address, address.Name);
			foreach (MailboxAddress address in mime.To.Mailboxes)
				message.To.Add(new MailAddress(address.Address, address.Name));
			foreach (MailboxAddress address in mime.Cc.Mailboxes)
				message.CC.Add(new MailAddress(address.Address, address.Name));
			foreach (MailboxAddress address in mime.Bcc.Mailboxes)
				message.Bcc.Add(new MailAddress(address.Address, address.Name));

			message.Subject = mime.Subject;
			message.IsBodyHtml = mime.HtmlBody != null;
			message.Body = mime.HtmlBody ?? mime.TextBody;

			foreach (MimePart part in mime.Attachments.OfType<MimePart>())
			{
				MemoryStream content = new MemoryStream();
				part.Content.DecodeTo(content);
				content.Position = 0;
				message.Attachments.Add(new Attachment(content, part.FileName, part.ContentType.MimeType));
			}

			return message;
		}

		private class QueuedEmail
		{
			public Guid Id;
			public int MailboxId;
			public MailMessage Message;
			public DateTime NextTryUtc;
			public int Failures;
		}
	}
}
