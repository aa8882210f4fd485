/*
 * Contract for mail room modules, each initialised with the application and an XML node.
 */
using System.Xml;
using Valbeto.MailGateway.Common.Components;

namespace Valbeto.MailGateway.Common.MailRoom
{
	public interface IMailRoomModule
	{
		void Init(MailRoomApplication mra, XmlNode node);
	}
}
