/*
 * Tests the mail gateway: the MailDrop entry points that take XML and a serialized security token,
 * module loading in the mail-room application, site configuration serialization, and the email job
 * that sends queued mail over SMTP. Before each test the constructor installs one
 * TestMailRoomModule with pass phrase xml-secret and empties its call log, so Token is accepted by
 * default. Results come back as XML and are read through Serializer.ConvertToObject. Each email
 * test uses its own mailbox id, which keeps the queued messages of different tests apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Xml;
using Valbeto.Common;
using Valbeto.MailGateway.Common;
using Valbeto.MailGateway.Common.Components;
using Valbeto.MailGateway.Common.MailRoom;
using Xunit;

namespace Backend.Tests
{
	public class MailGatewayTests
	{
		/// <summary>
		/// The serialized SecurityToken; its PassPhrase element reaches module handlers as
		/// token.Key.
		/// </summary>
		private const string Token = "<SecurityToken><PassPhrase>xml-secret</PassPhrase></SecurityToken>";

		public MailGatewayTests()
		{
			// xUnit runs the constructor before every test, so each test starts from this one
			// module whatever an earlier test configured.
			Configure("<modules><add name=\"test\" type=\"Backend.Tests.TestMailRoomModule, Backend.Tests\" passPhrase=\"xml-secret\" /></modules>");
			TestMailRoomModule.Calls.Clear();
		}

		#region MailDrop

		[Fact]
		public void GetSiteConfigurationReturnsWhatTheModulesFill()
		{
			// The module's handlers fill in the site name and the single account. The
			// MailingListCount of 2 matches the two addresses that its address-list handler adds.
			string xml = new MailDrop().GetSiteConfiguration(Token);

			SiteConfiguration config = (SiteConfiguration)Serializer.ConvertToObject(xml, typeof(SiteConfiguration));
			Assert.Equal("Test site", config.SiteName);
			Assert.Equal(2, config.MailingListCount);
			Assert.Equal("pop.example.org", Assert.Single(config.Accounts).Server);
		}

		[Fact]
		public void ProcessMessageRunsTheThreeEventsOrReportsTheException()
		{
			// A valid message runs the pre, process and post handlers in that order, and the post
			// handler already sees the status set by the process handler.
			string message = "<MailMessage><From>dave@example.org</From><To>forum@example.org</To><Subject>Re: hello</Subject><Body>Thanks</Body></MailMessage>";

			ProcessingResult result = Result(new MailDrop().ProcessMessage(message, Token));
			// An unparseable From address makes processing fail. This comes back as status
			// Exception with a message, not as a thrown exception.
			ProcessingResult failed = Result(new MailDrop().ProcessMessage("<MailMessage><From>not an address</From></MailMessage>", Token));

			Assert.Equal(ProcessingStatus.Processed, result.Status);
			Assert.Equal(new[] { "pre Re: hello", "process dave@example.org > forum@example.org: Thanks", "post Processed" }, TestMailRoomModule.Calls);
			Assert.Equal(ProcessingStatus.Exception, failed.Status);
			Assert.StartsWith("Error in ProcessMessage", failed.Message);
		}

		[Fact]
		public void PutFileStoresTheAttachmentAndFailFileRemovesIt()
		{
			// Content travels Base64-encoded in the XML. The module stores the decoded bytes under
			// the file name and uses that name as the handle id.
			string attachment = "<MessageAttachment><FileName>notes.txt</FileName><ContentType>text/plain</ContentType><Content>" + Convert.ToBase64String(new byte[] { 1, 2, 3 }) + "</Content></MessageAttachment>";

			string handleXml = new MailDrop().PutFile(attachment, Token);
			MessageAttachmentHandle handle = (MessageAttachmentHandle)Serializer.ConvertToObject(handleXml, typeof(MessageAttachmentHandle));
			Assert.Equal("notes.txt", handle.Id);
			Assert.Equal(new byte[] { 1, 2, 3 }, TestMailRoomModule.Files["notes.txt"]);

			// FailFile takes the handle XML from PutFile and has the module remove the stored
			// file.
			ProcessingResult result = Result(new MailDrop().FailFile(handleXml, Token));
			Assert.True(result.Processed);
			Assert.False(TestMailRoomModule.Files.ContainsKey("notes.txt"));
		}

		[Fact]
		public void RejectedTokensGetAResultThatSaysWhy()
		{
			// An empty token, malformed token XML and a wrong pass phrase are each refused with a
			// result saying why. The wrong phrase leaves the status Unknown and runs no message
			// handler.
			ProcessingResult empty = Result(new MailDrop().GetSiteConfiguration(""));
			ProcessingResult unreadable = Result(new MailDrop().GetSiteConfiguration("<SecurityToken>"));
			ProcessingResult refused = Result(new MailDrop().ProcessMessage("<MailMessage />", "<SecurityToken><PassPhrase>guess</PassPhrase></SecurityToken>"));
			// PutFile reports a bad token through the handle's Error field instead of a
			// ProcessingResult.
			MessageAttachmentHandle handle = (MessageAttachmentHandle)Serializer.ConvertToObject(new MailDrop().PutFile("<MessageAttachment />", ""), typeof(MessageAttachmentHandle));

			Assert.Contains("null or empty", empty.Message);
			Assert.Contains("Error converting the security token", unreadable.Message);
			Assert.Equal(ProcessingStatus.Unknown, refused.Status);
			Assert.Empty(TestMailRoomModule.Calls);
			Assert.Equal("Error validating security token", handle.Error);
		}

		#endregion

		#region Mail-room modules

		[Fact]
		public void ModulesLoadByReflectionOrFromTheXmlConfigurationAndTheApplicationIsCached()
		{
			// Without XML configuration the modules are found by reflection, so TestMailRoomModule
			// gets no node and uses its default phrase secret.
			MailRoomApplication.SetXmlConfiguration(null);
			Assert.Same(MailRoomApplication.Instance(), MailRoomApplication.Instance());
			Assert.True(Accepts("secret"));

			// The disabled module is not loaded, and the new configuration replaces the reflected
			// modules, so secret stops being accepted.
			Configure("<modules><add name=\"off\" type=\"Backend.Tests.TestMailRoomModule, Backend.Tests\" passPhrase=\"off\" enabled=\"false\" />" +
				"<add name=\"on\" type=\"Backend.Tests.TestMailRoomModule, Backend.Tests\" passPhrase=\"on\" /></modules>");
			Assert.True(Accepts("on"));
			Assert.False(Accepts("off"));
			Assert.False(Accepts("secret"));
		}

		[Fact]
		public void ConcurrentFirstRequestsShareOneApplication()
		{
			// A fresh AppDomain has no cached MailRoomApplication yet, while the current domain
			// already has one from earlier tests.
			AppDomain domain = AppDomain.CreateDomain("first requests", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				domain.DoCallBack(RaceForTheFirstInstance);
				// The count crosses the domain boundary through SetData and GetData as a boxed int
				// equal to 1.
				Assert.Equal(1, domain.GetData("instances"));
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}

		private static void RaceForTheFirstInstance()
		{
			// Eight threads meet at a barrier so they call Instance at nearly the same moment. A
			// Distinct count of 1 means all of them got the same object.
			MailRoomApplication[] apps = new MailRoomApplication[8];
			Barrier barrier = new Barrier(apps.Length);
			Thread[] threads = Enumerable.Range(0, apps.Length).Select(i => new Thread(() => { barrier.SignalAndWait(); apps[i] = MailRoomApplication.Instance(); })).ToArray();
			Array.ForEach(threads, t => t.Start());
			Array.ForEach(threads, t => t.Join());
			AppDomain.CurrentDomain.SetData("instances", apps.Distinct().Count());
		}

		[Fact]
		public void RemoveAndClearLetANameBeAddedAgain()
		{
			const string add = "<add name=\"a\" type=\"Backend.Tests.TestMailRoomModule, Backend.Tests\" />";

			// remove and clear each drop the earlier entry named a, so adding it again is
			// accepted; two adds without either throw ArgumentException.
			Configure("<modules>" + add + "<remove name=\"a\" />" + add + "</modules>");
			Configure("<modules>" + add + "<clear />" + add + "</modules>");
			Assert.Throws<ArgumentException>(() => Configure("<modules>" + add + add + "</modules>"));
		}

		[Fact]
		public void SiteConfigurationWithAccountsReadsBackAsWritten()
		{
			SiteConfiguration config = new SiteConfiguration { SiteName = "Site", SiteUrl = "http://site.example/", AllowAttachments = false, MaxAttachmentBytes = 1024, MailingListCount = 7, EnforceLicenseCount = true };
			config.Accounts.Add(new MailAccount { AccountType = MailAccountType.ImapSSL, Server = "imap.example.org", Port = 993, UserName = "u", Password = "p" });
			config.Accounts.Add(new MailAccount { AccountType = MailAccountType.Pop3, Server = "pop.example.org", Port = 110 });
			// SetMailRoomVersion fills RemoteApplication and RemoteApplicationVersion. TimeStamp
			// and RemoteOSVersion keep whatever the object holds and must come back unchanged.
			config.SetMailRoomVersion("Community", new Version(8, 1, 2, 3));

			SiteConfiguration read = (SiteConfiguration)Serializer.ConvertToObject(Serializer.ConvertToString(config), typeof(SiteConfiguration));

			// Comparing two object arrays checks all scalar fields in one assertion, element by
			// element.
			Assert.Equal(new object[] { "Site", "http://site.example/", false, 1024, 7, true, config.TimeStamp, "Community", new Version(8, 1, 2, 3), config.RemoteOSVersion.Version, config.RemoteOSVersion.Platform },
				new object[] { read.SiteName, read.SiteUrl, read.AllowAttachments, read.MaxAttachmentBytes, read.MailingListCount, read.EnforceLicenseCount, read.TimeStamp, read.RemoteApplication, read.RemoteApplicationVersion, read.RemoteOSVersion.Version, read.RemoteOSVersion.Platform });
			Assert.Equal(2, read.Accounts.Count);
			Assert.Equal(new object[] { MailAccountType.ImapSSL, "imap.example.org", 993, "u", "p" }, new object[] { read.Accounts[0].AccountType, read.Accounts[0].Server, read.Accounts[0].Port, read.Accounts[0].UserName, read.Accounts[0].Password });
			Assert.Equal("pop.example.org", read.Accounts[1].Server);
		}

		#endregion

		#region Email job

		[Fact]
		public void EmailJobSendsTheQueuedEmailsAndRaisesTheQueueEvents()
		{
			using (SmtpSink sink = new SmtpSink())
			{
				// TestEmailJob returns Settings as its SMTP settings, pointed at the sink's port.
				TestEmailJob job = new TestEmailJob { Settings = { SmtpServer = "127.0.0.1", SmtpServerPort = sink.Port, QueueMailboxID = 21 } };
				EmailQueueProvider.Instance().QueueEmail(Raw("Welcome"), 21);

				// A task with no attributes leaves the retry settings at the job's own defaults.
				job.Execute(Task(""));

				Assert.Contains("Subject: Welcome", Assert.Single(sink.Messages));
				Assert.Equal(1, job.Sent);
				Assert.Empty(EmailQueueProvider.Instance().DequeueEmail(10, 21));
				// Events is never cleared, so filtering by subject ignores entries from other
				// tests. The expected order is enqueue, dequeue, sent.
				Assert.Equal(new[] { "enqueue Welcome", "dequeue Welcome", "sent Welcome" }, TestMailQueueModule.Events.FindAll(e => e.EndsWith("Welcome")));
			}
		}

		[Fact]
		public void AFailedEmailWaitsItsIntervalAndIsDroppedPastItsMaximumRetries()
		{
			// FreePort leaves nothing listening, so every send is refused and counts as a failure.
			TestEmailJob job = new TestEmailJob { Settings = { SmtpServer = "127.0.0.1", SmtpServerPort = SmtpSink.FreePort(), QueueMailboxID = 22 } };
			EmailQueueProvider.Instance().QueueEmail(Raw("Retry"), 22);

			// With one retry and no interval, the first failure requeues the message and the
			// second drops it. That leaves one message after the first run, none after the second,
			// and two failures in total.
			job.Execute(Task("FailedEmailRetryCount=\"1\" FailedEmailRetryInterval=\"0\""));
			Assert.Single(EmailQueueProvider.Instance().DequeueEmail(10, 22));
			job.Execute(Task("FailedEmailRetryCount=\"1\" FailedEmailRetryInterval=\"0\""));
			Assert.Empty(EmailQueueProvider.Instance().DequeueEmail(10, 22));
			Assert.Equal(2, job.Failed);
			Assert.Equal(0, job.Sent);
			Assert.Contains("fail Retry", TestMailQueueModule.Events);

			job.Settings.QueueMailboxID = 23;
			EmailQueueProvider.Instance().QueueEmail(Raw("Later"), 23);
			// With a retry interval of 10 the failed message is held back, so an immediate dequeue
			// finds nothing.
			job.Execute(Task("FailedEmailRetryInterval=\"10\""));
			Assert.Empty(EmailQueueProvider.Instance().DequeueEmail(10, 23));
		}

		[Fact]
		public void EmailJobSendsAtMostMessagesPerRun()
		{
			using (SmtpSink sink = new SmtpSink())
			{
				// Three messages are queued with MessagesPerRun 2: two are sent and one stays for
				// the next run.
				TestEmailJob job = new TestEmailJob { Settings = { SmtpServer = "127.0.0.1", SmtpServerPort = sink.Port, QueueMailboxID = 24, MessagesPerRun = 2 } };
				foreach (string subject in new[] { "one", "two", "three" })
					EmailQueueProvider.Instance().QueueEmail(Raw(subject), 24);

				job.Execute(Task(""));

				Assert.Equal(2, sink.Messages.Count);
				Assert.Single(EmailQueueProvider.Instance().DequeueEmail(10, 24));
			}
		}

		#endregion

		/// <summary>
		/// Loads the XML and hands its root element to MailRoomApplication as the module
		/// configuration.
		/// </summary>
		private static void Configure(string xml)
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml(xml);
			MailRoomApplication.SetXmlConfiguration(document.DocumentElement);
		}

		private static bool Accepts(string passPhrase)
		{
			ProcessingResult result = new ProcessingResult();
			// Only the Boolean return is used; the result passed by ref is simply a required
			// argument.
			return new MailDrop().SecurityTokenIsValid("<SecurityToken><PassPhrase>" + passPhrase + "</PassPhrase></SecurityToken>", ref result);
		}

		private static ProcessingResult Result(string xml)
		{
			return (ProcessingResult)Serializer.ConvertToObject(xml, typeof(ProcessingResult));
		}

		/// <summary>
		/// Builds a task element whose attributes are the job settings that Execute reads.
		/// </summary>
		private static XmlNode Task(string attributes)
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml("<task " + attributes + " />");
			return document.DocumentElement;
		}

		/// <summary>
		/// A raw message: headers, a blank line, then the body, with CRLF line ends.
		/// </summary>
		private static string Raw(string subject)
		{
			return "From: forum@example.org\r\nTo: member@example.org\r\nSubject: " + subject + "\r\n\r\nHello.\r\n";
		}
	}
}
