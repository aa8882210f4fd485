/*
 * Reports the outcome of one mail-room step as a status and a message, and travels as XML with a
 * Status and a Message element. A handler either changes Status on the result it is handed or
 * replaces the result through its ref parameter, as SiteMailRoomModule does.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Valbeto.Common;

namespace Valbeto.MailGateway.Common.Components
{
	[Serializable]
	[XmlRoot("ProcessingResult")]
	public class ProcessingResult : IXmlSerializable
	{
		/// <summary>
		/// Starts as Unknown, so a result that no handler touched does not count as Processed.
		/// </summary>
		private ProcessingStatus _status = ProcessingStatus.Unknown;
		private string _message = string.Empty;

		public ProcessingResult() {}
		public ProcessingResult(ProcessingStatus status, string message)
		{
			_status  = status;
			_message = message;
		}
		/// <summary>
		/// Marks the result as Exception and puts the caller's text before the exception's message;
		/// for example, "Send failed" and "Timeout" give "Send failed: Timeout".
		/// </summary>
		public ProcessingResult(Exception ex, string message)
			: this(ProcessingStatus.Exception, message + ": " + ex.Message)
		{
		}

		#region Properties

		public ProcessingStatus Status
		{
			get { return _status;  }
			set { _status = value; }
		}

		public string Message
		{
			get { return _message;  }
			set { _message = value; }
		}

		public bool Processed
		{
			// True only for Processed; any other status gives false.
			get { return _status == ProcessingStatus.Processed; }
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

			// An unknown status name throws from Enum.Parse rather than leaving the status
			// Unknown.
			if( XmlLoader.GetEnumValue(xml, "//Status", typeof(ProcessingStatus), out object status) ) _status = (ProcessingStatus)status;
			if( XmlLoader.GetStringValue(xml, "//Message", out s) ) _message = s;
		}

		public void WriteXml(XmlWriter writer)
		{
			XmlDocument xml = XmlLoader.GetXmlTemplate(this.GetType(), 0);
			XmlNode outer   = xml.SelectSingleNode("/*");

			// The enum is written by name, for example "Processed", which GetEnumValue parses
			// back.
			XmlLoader.SetNode(ref outer, "//Status",  _status);
			XmlLoader.SetNode(ref outer, "//Message", _message);

			XmlLoader.WriteInnerXml(xml, writer);
		}

		#endregion
	}
}
