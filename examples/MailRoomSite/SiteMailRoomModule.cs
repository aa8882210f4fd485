/*
 * Init subscribes six handlers to the MailRoomApplication's events. Each handler then reports
 * through its ProcessingResult, by setting Status on it or replacing it, except StoreAttachment,
 * which reports through the handle's Id. Files go under App_Data in the application base
 * directory, in folders that Folder creates on first use. Settings come from the appSettings keys
 * PassPhrase, SiteName, SiteUrl, MailServer, MailUser and Addresses.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net.Mail;
using System.Xml;
using Valbeto.MailGateway.Common.Components;
using Valbeto.MailGateway.Common.MailRoom;

namespace MailRoomSite
{
	/// <summary>
	/// Does the community site's part for MailDrop: accepts the token whose pass phrase is in appSettings,
	/// fills the site configuration and the address list from appSettings, and keeps messages and attachments under App_Data.
	/// </summary>
	public class SiteMailRoomModule : IMailRoomModule
	{
		public void Init(MailRoomApplication mra, XmlNode node)
		{
			mra.SecurityTokenValidateEvent += this.ValidateToken;
			mra.ConfigurationRequestEvent += this.FillConfiguration;
			mra.HandleAddressListEvent += this.ListAddresses;
			mra.ProcessMessageEvent += this.WriteMessage;
			mra.HandleAttachmentEvent += this.StoreAttachment;
			mra.HandleRemoveAttachmentEvent += this.RemoveAttachment;
		}

		private void ValidateToken(SecurityToken token, ref ProcessingResult result, MGEventArgs e)
		{
			// The comparison is exact and case-sensitive. On a mismatch the result is replaced
			// rather than edited, and the caller sees the new object through ref.
			if (token.Key == ConfigurationManager.AppSettings["PassPhrase"])
				result.Status = ProcessingStatus.Processed;
			else
				result = new ProcessingResult(ProcessingStatus.NotProcessed, "The pass phrase was not accepted.");
		}

		private void FillConfiguration(ref SiteConfiguration config, ref ProcessingResult result, MGEventArgs e)
		{
			config.SiteName = ConfigurationManager.AppSettings["SiteName"];
			config.SiteUrl = ConfigurationManager.AppSettings["SiteUrl"];
			// This is one POP3 account with the port fixed at 110 and no password, so
			// MailAccount.WriteXml writes no Password element for it.
			config.Accounts.Add(new MailAccount { AccountType = MailAccountType.Pop3, Server = ConfigurationManager.AppSettings["MailServer"], Port = 110, UserName = ConfigurationManager.AppSettings["MailUser"] });
			config.SetMailRoomVersion(this.GetType());
			result.Status = ProcessingStatus.Processed;
		}

		private void ListAddresses(ref MailAddressCollection addresses, ref ProcessingResult result, MGEventArgs e)
		{
			// Add parses the setting as a comma-separated list, so one key can hold several
			// addresses. A missing or empty setting makes Add throw.
			addresses.Add(ConfigurationManager.AppSettings["Addresses"]);
			result.Status = ProcessingStatus.Processed;
		}

		private void WriteMessage(ref MailMessage message, ref ProcessingResult result, MGEventArgs e)
		{
			// A new GUID names each file, so two messages with equal subjects or senders get
			// separate files.
			string path = Path.Combine(Folder("messages"), Guid.NewGuid() + ".txt");
			// MailAddressCollection.ToString joins all recipients with ", ", and a message without
			// a sender prints an empty From.
			File.WriteAllText(path, string.Format("From: {0}\nTo: {1}\nSubject: {2}\n\n{3}\n", message.From, message.To, message.Subject, message.Body));
			result = new ProcessingResult(ProcessingStatus.Processed, "Stored as " + Path.GetFileName(path));
		}

		private void StoreAttachment(ref MessageAttachment attachment, ref MessageAttachmentHandle handle, MGEventArgs e)
		{
			// Path.GetFileName strips any folders from the sender's file name, so "..\x.exe"
			// becomes "x.exe" and the file stays in the attachments folder. The GUID prefix keeps
			// equal names apart, for example "<guid>_report.pdf".
			handle.Id = Guid.NewGuid() + "_" + Path.GetFileName(attachment.FileName);
			// Only the handle's Id is set, so its Error stays empty and the caller can tell the
			// file was stored.
			File.WriteAllBytes(Path.Combine(Folder("attachments"), handle.Id), attachment.Content);
		}

		private void RemoveAttachment(MessageAttachmentHandle handle, ref ProcessingResult result, MGEventArgs e)
		{
			// GetFileName keeps the delete inside the attachments folder whatever Id holds.
			// File.Delete does not throw when the file is already gone, so the result is Processed
			// either way.
			File.Delete(Path.Combine(Folder("attachments"), Path.GetFileName(handle.Id)));
			result.Status = ProcessingStatus.Processed;
		}

		private static string Folder(string name)
		{
			// CreateDirectory returns the existing folder without error, so one call both finds
			// and creates App_Data/<name>.
			return Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", name)).FullName;
		}
	}
}
