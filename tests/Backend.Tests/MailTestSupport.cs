/*
 * Provides the modules, email job and SMTP endpoint that the mail gateway tests use.
 * TestMailRoomModule subscribes to the mail-room events, answers with fixed data, and logs calls
 * and stored files in static collections that the tests read and clear. TestMailQueueModule logs
 * queue events the same way. TestEmailJob takes its SMTP settings from a public field and totals
 * what each run reports. SmtpSink acts as a minimal SMTP server that keeps the text of each
 * message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Valbeto.MailGateway.Common.Components;
using Valbeto.MailGateway.Common.MailRoom;
using Valbeto.MailGateway.Common.Queue;

namespace Backend.Tests
{
	/// <summary>A mail-room module that accepts its pass phrase ("secret" unless its node says otherwise) and records what it gets.</summary>
	public class TestMailRoomModule : IMailRoomModule
	{
		public static readonly List<string> Calls = new List<string>();
		public static readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();

		public void Init(MailRoomApplication mra, XmlNode node)
		{
			// Without a node or a passPhrase attribute the accepted phrase is secret.
			string passPhrase = (node == null || node.Attributes["passPhrase"] == null) ? "secret" : node.Attributes["passPhrase"].Value;

			mra.SecurityTokenValidateEvent += (SecurityToken token, ref ProcessingResult result, MGEventArgs e) =>
			{
				// Only a matching token is marked Processed; otherwise the result is left as it
				// was.
				if (token.Key == passPhrase)
					result.Status = ProcessingStatus.Processed;
			};
			mra.ConfigurationRequestEvent += (ref SiteConfiguration config, ref ProcessingResult result, MGEventArgs e) =>
			{
				config.SiteName = "Test site";
				config.Accounts.Add(new MailAccount { Server = "pop.example.org", UserName = "gateway" });
			};
			// Adds two addresses from one comma-separated string.
			mra.HandleAddressListEvent += (ref MailAddressCollection addresses, ref ProcessingResult result, MGEventArgs e) => addresses.Add("a@example.org, b@example.org");
			mra.PreProcessMessageEvent += (ref MailMessage message, ref ProcessingResult result, MGEventArgs e) => Calls.Add("pre " + message.Subject);
			mra.ProcessMessageEvent += (ref MailMessage message, ref ProcessingResult result, MGEventArgs e) =>
			{
				// Reads To[0], so the message needs at least one To address.
				Calls.Add("process " + message.From.Address + " > " + message.To[0].Address + ": " + message.Body);
				result.Status = ProcessingStatus.Processed;
			};
			mra.PostProcessMessageEvent += (ref MailMessage message, ref ProcessingResult result, MGEventArgs e) => Calls.Add("post " + result.Status);
			mra.HandleAttachmentEvent += (ref MessageAttachment attachment, ref MessageAttachmentHandle handle, MGEventArgs e) =>
			{
				// The file name becomes the handle id, so a second attachment with the same name
				// overwrites the first in Files.
				handle.Id = attachment.FileName;
				Files[attachment.FileName] = attachment.Content;
			};
			mra.HandleRemoveAttachmentEvent += (MessageAttachmentHandle handle, ref ProcessingResult result, MGEventArgs e) =>
			{
				Files.Remove(handle.Id);
				result.Status = ProcessingStatus.Processed;
			};
		}
	}

	public class TestMailQueueModule : IMailQueueModule
	{
		public static readonly List<string> Events = new List<string>();

		public void Init(MailQueueApplication mqa, XmlNode node)
		{
			mqa.EnqueueMessage += (ref MailMessage message) => Events.Add("enqueue " + message.Subject);
			mqa.DequeueMessage += (ref MailMessage message) => Events.Add("dequeue " + message.Subject);
			mqa.SentMessage += (ref MailMessage message) => Events.Add("sent " + message.Subject);
			mqa.FailMessage += (ref MailMessage message) => Events.Add("fail " + message.Subject);
		}
	}

	public class TestEmailJob : EmailJob
	{
		public SmtpSettings Settings = new SmtpSettings();
		public int Sent, Failed;

		protected override SmtpSettings GetEmailSettings()
		{
			return this.Settings;
		}

		protected override void LogSuccessfulRun(int totalSent, int totalFailed)
		{
			// Totals add up across Execute calls, so a test can check several runs together.
			this.Sent += totalSent;
			this.Failed += totalFailed;
		}

		/// <summary>
		/// Empty: exceptions the job logs are discarded.
		/// </summary>
		protected override void LogException(Exception exception)
		{
		}
	}

	/// <summary>An SMTP listener on 127.0.0.1 that keeps each message it receives.</summary>
	internal sealed class SmtpSink : IDisposable
	{
		/// <summary>
		/// Port 0 lets the system pick a free loopback port, read back through Port.
		/// </summary>
		private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
		public readonly List<string> Messages = new List<string>();

		public SmtpSink()
		{
			this._listener.Start();
			// Sessions run on a background thread, which never keeps the test process alive.
			new Thread(this.Run) { IsBackground = true }.Start();
		}

		public int Port
		{
			get { return ((IPEndPoint)this._listener.LocalEndpoint).Port; }
		}

		/// <summary>
		/// Binds to find a port that is free right now, then releases it. Nothing listens
		/// afterwards, so connections to it are refused.
		/// </summary>
		public static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public void Dispose()
		{
			// Stopping the listener makes the blocked AcceptTcpClient throw, which ends Run.
			this._listener.Stop();
		}

		private void Run()
		{
			try
			{
				// Serves one client at a time and disposes each connection after its session.
				while (true)
					using (TcpClient client = this._listener.AcceptTcpClient())
						this.Serve(new StreamReader(client.GetStream()), new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" });
			}
			catch (Exception)
			{
				// stopped
			}
		}

		private void Serve(StreamReader reader, StreamWriter writer)
		{
			writer.WriteLine("220 sink");
			string line;
			while ((line = reader.ReadLine()) != null)
			{
				// After DATA, lines are collected until a lone dot; lines that begin with a
				// doubled dot are kept exactly as sent.
				if (line.ToUpperInvariant() == "DATA")
				{
					writer.WriteLine("354 go ahead");
					StringBuilder message = new StringBuilder();
					while ((line = reader.ReadLine()) != null && line != ".")
						message.AppendLine(line);
					lock (this.Messages)
						this.Messages.Add(message.ToString());
				}
				else if (line.ToUpperInvariant() == "QUIT")
				{
					writer.WriteLine("221 bye");
					return;
				}
				// Every other command, and the end of the DATA block, is answered with 250 ok.
				writer.WriteLine("250 ok");
			}
		}
	}
}
