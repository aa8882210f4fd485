using System.Net;
using System.Net.Mail;

namespace Valbeto.MailGateway.Common.Components
{
	public static class EmailSender
	{
		/// <summary>
		/// Sends the message over SMTP with the settings: the process's own credentials when UseNtlmCredentials, else a login when RequiresLogin.
		/// </summary>
		public static void SendEmail(SmtpSettings settings, MailMessage message)
		{
			using (SmtpClient client = new SmtpClient(settings.SmtpServer, settings.SmtpServerPort))
			{
				if (settings.UseNtlmCredentials)
					client.Credentials = CredentialCache.DefaultNetworkCredentials;
				else if (settings.RequiresLogin)
					client.Credentials = new NetworkCredential(settings.SmtpUsername, settings.SmtpPassword);

				client.Send(message);
			}
		}
	}
}
