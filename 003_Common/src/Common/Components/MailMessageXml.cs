/*
 * Lets a System.Net.Mail MailMessage travel as XML, and turns an address collection into plain
 * address strings. ReadXml fills the inherited message from elements found anywhere in the loaded
 * XML. WriteXml writes the same elements as direct children of a MailMessage root.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Valbeto.Common;

namespace Valbeto.MailGateway.Common.Components
{
	/// <summary>
	/// The XML form of a MailMessage: from, to, cc, subject, body and whether the body is HTML.
	/// </summary>
	[Serializable]
	[XmlRoot("MailMessage")]
	public class MailMessageXml : MailMessage, IXmlSerializable
	{
		#region IXmlSerializable Members

		public XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml(XmlReader reader)
		{
			XmlDocument xml = new XmlDocument();
			xml.Load(reader);
			string s;
			bool b;

			// Empty From, To and CC are skipped because MailAddress and MailAddressCollection.Add
			// reject empty text. Add splits comma-separated text, so one To element can hold
			// several recipients, and it appends to any recipients already present.
			if( XmlLoader.GetStringValue(xml, "//From", out s) && s.Length > 0 ) this.From = new MailAddress(s);
			if( XmlLoader.GetStringValue(xml, "//To",   out s) && s.Length > 0 ) this.To.Add(s);
			if( XmlLoader.GetStringValue(xml, "//CC",   out s) && s.Length > 0 ) this.CC.Add(s);
			if( XmlLoader.GetStringValue(xml, "//Subject",    out s) ) this.Subject    = s;
			if( XmlLoader.GetStringValue(xml, "//Body",       out s) ) this.Body       = s;
			// Text that bool.TryParse rejects leaves IsBodyHtml unchanged.
			if( XmlLoader.GetBoolValue(xml,   "//IsBodyHtml", out b) ) this.IsBodyHtml = b;
		}

		public void WriteXml(XmlWriter writer)
		{
			XmlDocument xml = XmlLoader.GetXmlTemplate(this.GetType(), 0);
			XmlNode outer   = xml.SelectSingleNode("/*");

			// From needs a null check, since a message without a sender has none. To and CC are
			// always collections: ToString joins their addresses with ", ", which Add splits again
			// on reading. An empty collection writes an empty element, which the reader then
			// skips.
			XmlLoader.SetNode(ref outer, "//From",       this.From == null ? null : this.From.ToString());
			XmlLoader.SetNode(ref outer, "//To",         this.To.ToString());
			XmlLoader.SetNode(ref outer, "//CC",         this.CC.ToString());
			XmlLoader.SetNode(ref outer, "//Subject",    this.Subject);
			XmlLoader.SetNode(ref outer, "//Body",       this.Body);
			XmlLoader.SetNode(ref outer, "//IsBodyHtml", this.IsBodyHtml);

			XmlLoader.WriteInnerXml(xml, writer);
		}

		#endregion
	}

	public static class MailAddressXml
	{
		/// <summary>The addresses of the collection, as strings.</summary>
		public static IList<string> GetAddresses(MailAddressCollection addresses)
		{
			List<string> list = new List<string>();

			// Only the user@host part is kept, and any display name is dropped.
			foreach (MailAddress address in addresses)
				list.Add(address.Address);

			return list;
		}
	}
}
