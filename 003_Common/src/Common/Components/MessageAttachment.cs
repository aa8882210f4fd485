/*
 * Two XML-serializable records for attachments. One carries a file's name, content type and bytes,
 * with the bytes written as Base64 text. The other carries the id under which a stored file can be
 * found later, or the error that stopped it being stored. Both read through XmlLoader lookups that
 * leave defaults for missing elements, and both write a template with one direct child per field.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Valbeto.Common;

namespace Valbeto.MailGateway.Common.Components
{
	[Serializable]
	[XmlRoot("MessageAttachment")]
	public class MessageAttachment : IXmlSerializable
	{
		/// <summary>
		/// The defaults are not null, so WriteXml writes every element: an empty name, the generic
		/// binary type and no bytes.
		/// </summary>
		private string _fileName    = string.Empty;
		private string _contentType = "application/octet-stream";
		/// <summary>
		/// An empty array rather than null, because WriteXml passes it to Convert.ToBase64String,
		/// which throws on null; setting Content to null makes WriteXml throw.
		/// </summary>
		private byte[] _content     = new byte[0];

		#region Properties

		public string FileName
		{
			get { return _fileName;  }
			set { _fileName = value; }
		}

		public string ContentType
		{
			get { return _contentType;  }
			set { _contentType = value; }
		}

		public byte[] Content
		{
			get { return _content;  }
			set { _content = value; }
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

			if( XmlLoader.GetStringValue(xml, "//FileName",    out s) ) _fileName    = s;
			if( XmlLoader.GetStringValue(xml, "//ContentType", out s) ) _contentType = s;
			// The text must be valid Base64, or FromBase64String throws FormatException. An empty
			// element gives an empty array.
			if( XmlLoader.GetStringValue(xml, "//Content",     out s) ) _content     = Convert.FromBase64String(s);
		}

		public void WriteXml(XmlWriter writer)
		{
			XmlDocument xml = XmlLoader.GetXmlTemplate(this.GetType(), 0);
			XmlNode outer   = xml.SelectSingleNode("/*");

			XmlLoader.SetNode(ref outer, "//FileName",    _fileName);
			XmlLoader.SetNode(ref outer, "//ContentType", _contentType);
			// Base64 keeps any bytes as text that is legal in XML; for example, the bytes 0x00
			// 0xFF become "AP8=".
			XmlLoader.SetNode(ref outer, "//Content",     Convert.ToBase64String(_content));

			XmlLoader.WriteInnerXml(xml, writer);
		}

		#endregion
	}

	[Serializable]
	[XmlRoot("MessageAttachmentHandle")]
	public class MessageAttachmentHandle : IXmlSerializable
	{
		private string _id    = string.Empty;
		private string _error = string.Empty;

		public MessageAttachmentHandle() {}
		/// <summary>
		/// ex must not be null. Its message becomes the error, and Id stays empty.
		/// </summary>
		public MessageAttachmentHandle(Exception ex)
		{
			_error = ex.Message;
		}
		public MessageAttachmentHandle(Exception ex, string message)
		{
			// The caller's text comes first; for example, "Store failed" and an exception saying
			// "Disk full" give "Store failed: Disk full".
			_error = message + ": " + ex.Message;
		}

		#region Properties

		/// <summary>The id that a mail-room module gives the stored file.</summary>
		public string Id
		{
			get { return _id;  }
			set { _id = value; }
		}

		/// <summary>
		/// Read-only here, so an error can only be set through a constructor or ReadXml.
		/// </summary>
		public string Error
		{
			get { return _error; }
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

			if( XmlLoader.GetStringValue(xml, "//Id",    out s) ) _id    = s;
			if( XmlLoader.GetStringValue(xml, "//Error", out s) ) _error = s;
		}

		public void WriteXml(XmlWriter writer)
		{
			XmlDocument xml = XmlLoader.GetXmlTemplate(this.GetType(), 0);
			XmlNode outer   = xml.SelectSingleNode("/*");

			XmlLoader.SetNode(ref outer, "//Id",    _id);
			// Empty strings are not null, so Id and Error are always written, even as empty
			// elements.
			XmlLoader.SetNode(ref outer, "//Error", _error);

			XmlLoader.WriteInnerXml(xml, writer);
		}

		#endregion
	}
}
