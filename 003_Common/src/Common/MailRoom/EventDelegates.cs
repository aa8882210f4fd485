using System.Net.Mail;
using Valbeto.MailGateway.Common.Components;

namespace Valbeto.MailGateway.Common.Components
{
	// Message Event
	public delegate void MailMessageEventHandler(
		ref MailMessage message,
		ref ProcessingResult result,
		MGEventArgs e);
}

namespace Valbeto.MailGateway.Common.MailRoom
{
	// Attachment Event
	public delegate void AttachmentEventHandler(
		ref MessageAttachment attachment,
		ref MessageAttachmentHandle handle,
		MGEventArgs e);

	// Attachment Handle Event
	public delegate void AttachmentHandleEventHandler(
		MessageAttachmentHandle handle,
		ref ProcessingResult result,
		MGEventArgs e);

	// Security Token Event
	public delegate void SecurityTokenEventHandler(
		SecurityToken token,
		ref ProcessingResult result,
		MGEventArgs e);

	// Site Configuration Event
	public delegate void SiteConfigurationEventHandler(
		ref SiteConfiguration config,
		ref ProcessingResult result,
		MGEventArgs e);

	// Address List Event
	public delegate void AddressListEventHandler(
		ref MailAddressCollection addresses,
		ref ProcessingResult result,
		MGEventArgs e);
}
