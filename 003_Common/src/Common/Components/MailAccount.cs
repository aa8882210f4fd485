/*
 * Holds a mailbox's connection settings and turns them into XML and back by hand through
 * XmlLoader. ReadXml loads the reader's XML into a document and copies each element it finds,
 * leaving the current value where an element is missing. WriteXml builds a MailAccount template
 * with one direct child per field and emits only its content, under the root that the serializer
 * has already opened.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Valbeto.Common;

namespace Valbeto.MailGateway.Common.Components
{
	/// <summary>
	/// The community site that a SiteConfiguration is bound to.
	/// </summary>
	public class Site
	{
	}

	/// <summary>
	/// What a gateway needs to poll a mailbox.
	/// </summary>
	[Serializable]
	[XmlRoot("MailAccount")]
	public class MailAccount : IXmlSerializable
	{
		/// <summary>
		/// Defaults that remain when ReadXml finds no element: POP3 on port 110.
		/// </summary>
		private MailAccountType accountType = MailAccountType.Pop3;
		private string server;
		private int    port = 110;
		private string userName;
		private string password;

		#region Properties

		public MailAccountType AccountType
		{
			get { return this.accountType;  }
			set { this.accountType = value; }
		}

		public string Server
		{
			get { return this.server;  }
			set { this.server = value; }
		}

		public int Port
		{
			get { return this.port;  }
			set { this.port = value; }
		}

		public string UserName
		{
			get { return this.userName;  }
			set { this.userName = value; }
		}

		public string Password
		{
			get { return this.password;  }
			set { this.password = value; }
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
			int i;

			// The // lookups match at any depth. When GetCollectionValue calls this, the XML holds
			// only this account's node, so the first match is this account's own.
			if( XmlLoader.GetEnumValue(xml,   "//AccountType", typeof(MailAccountType), out object t) )
				this.accountType = (MailAccountType)t;
			if( XmlLoader.GetStringValue(xml, "//Server",   out s) )
				this.server      = s;
			// A Port whose text is not an integer is skipped, keeping the current value, for
			// example 110.
			if( XmlLoader.GetIntValue(xml,    "//Port",     out i) )
				this.port        = i;
			if( XmlLoader.GetStringValue(xml, "//UserName", out s) )
				this.userName    = s;
			if( XmlLoader.GetStringValue(xml, "//Password", out s) )
				this.password    = s;
		}

		public void WriteXml(XmlWriter writer)
		{
			// The template is an empty MailAccount element, named by XmlRoot, and the // paths
			// below become its direct children.
			XmlDocument xml = XmlLoader.GetXmlTemplate(this.GetType(), 0);
			XmlNode outer   = xml.SelectSingleNode("/*");

			XmlLoader.SetNode(ref outer, "//AccountType", this.accountType);
			// A null server, user name or password writes no element, so reading the XML back
			// leaves those fields at their defaults.
			XmlLoader.SetNode(ref outer, "//Server",      this.server);
			XmlLoader.SetNode(ref outer, "//Port",        this.port);
			XmlLoader.SetNode(ref outer, "//UserName",    this.userName);
			XmlLoader.SetNode(ref outer, "//Password",    this.password);

			XmlLoader.WriteInnerXml(xml, writer);
		}

		#endregion
	}
}
