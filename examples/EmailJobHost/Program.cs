using System;
using System.Configuration;
using System.IO;
using System.Xml;
using Valbeto.MailGateway.Common;
using Valbeto.MailGateway.Common.Components;

namespace EmailJobHost
{
	/// <summary>
	/// Does the task runner's part: queues the .eml files named on the command line and runs the email job once with its task node.
	/// </summary>
	public static class Program
	{
		public static void Main(string[] args)
		{
			ConsoleEmailJob job = new ConsoleEmailJob();
			// A missing or non-numeric QueueMailboxID makes int.Parse throw before anything is
			// queued.
			int mailbox = int.Parse(ConfigurationManager.AppSettings["QueueMailboxID"]);

			// Each file is read whole as text and queued before the job runs, so this run can send
			// it.
			foreach (string path in args)
				Console.WriteLine("Queued {0} as {1}", path, EmailQueueProvider.Instance().QueueEmail(File.ReadAllText(path), mailbox));

			XmlDocument task = new XmlDocument();
			// The root element of TaskNode is what Execute reads the FailedEmailRetryCount and
			// FailedEmailRetryInterval attributes from.
			task.LoadXml(ConfigurationManager.AppSettings["TaskNode"]);
			job.Execute(task.DocumentElement);

			Console.WriteLine("Emails still due in the queue: {0}", EmailQueueProvider.Instance().DequeueEmail(1000, mailbox).Count);
		}
	}

	/// <summary>
	/// The email job with its SMTP settings from App.config, logging to the console.
	/// </summary>
	public class ConsoleEmailJob : EmailJob
	{
		/// <summary>
		/// This runs outside the job's send try block, so a missing or non-numeric key throws out
		/// of Execute.
		/// </summary>
		protected override SmtpSettings GetEmailSettings()
		{
			SmtpSettings settings = new SmtpSettings
			{
				SmtpServer = ConfigurationManager.AppSettings["SmtpServer"],
				SmtpServerPort = int.Parse(ConfigurationManager.AppSettings["SmtpServerPort"]),
				QueueMailboxID = int.Parse(ConfigurationManager.AppSettings["QueueMailboxID"]),
				MessagesPerRun = int.Parse(ConfigurationManager.AppSettings["MessagesPerRun"])
			};
			Console.WriteLine("SMTP server {0}, port {1}, mailbox {2}", settings.SmtpServer, settings.SmtpServerPort, settings.QueueMailboxID);
			return settings;
		}

		protected override void LogSuccessfulRun(int totalSent, int totalFailed)
		{
			Console.WriteLine("Email job run: {0} emails sent, {1} failed", totalSent, totalFailed);
		}

		protected override void LogException(Exception exception)
		{
			Console.WriteLine("Email job error: " + exception.Message);
		}
	}
}
