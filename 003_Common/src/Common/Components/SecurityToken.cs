/*
 * Carries one key string and round-trips it through XML as a PassPhrase element. Reading uses
 * XmlLoader lookups, and writing fills a template built for this type.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Valbeto.Common;

namespace Valbeto.MailGateway.Common.Components
{
	[Serializable]
	[XmlRoot("SecurityToken")]
	public class SecurityToken : IXmlSerializable
	{
		private string _key = string.Empty;

		public SecurityToken() {}
		public SecurityToken(string key)
		{
			_key = key;
		}

		#region Properties

		public string Key
		{
			get { return _key;  }
			set { _key = value; }
		}

		#endregion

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

			// If the document has no PassPhrase element, the key keeps its previous value: the
			// constructor argument or the field default.
			if( XmlLoader.GetStringValue(xml, "//PassPhrase", out s) ) _key = s;
		}

		public void WriteXml(XmlWriter writer)
		{
			XmlDocument xml = XmlLoader.GetXmlTemplate(this.GetType(), 0);
			XmlNode outer   = xml.SelectSingleNode("/*");

			XmlLoader.SetNode(ref outer, "//PassPhrase", _key);

			XmlLoader.WriteInnerXml(xml, writer);
		}

		#endregion
	}
}
