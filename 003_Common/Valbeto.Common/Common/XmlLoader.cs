/*
 * Reads typed values out of XML nodes by XPath and writes them back by building element paths, for
 * IXmlSerializable classes such as MailAccount. Those classes load their XML into an XmlDocument
 * and pull each field with a Get call. To write, they fill a template from GetXmlTemplate with
 * SetNode calls, then emit the root's content with WriteInnerXml.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Valbeto.Common
{
	/// <summary>
	/// Reads and writes the values of the XML forms of serializable objects.
	/// A Get… answers false when its xpath finds no node; SetNode makes the missing nodes of its path.
	/// </summary>
	public static class XmlLoader
	{
		#region Get values

		public static bool GetStringValue(XmlNode xml, string xpath, out string value)
		{
			XmlNode node = xml.SelectSingleNode(xpath);
			// A matched element that has no text gives an empty string and true, not false.
			// Callers that treat empty as absent must check Length themselves, as MailMessageXml
			// does.
			value = (node == null) ? null : node.InnerText;
			return node != null;
		}

		public static bool GetBoolValue(XmlNode xml, string xpath, out bool value)
		{
			string s;
			// The out value has to be assigned before returning, because TryParse is skipped when
			// no node is found.
			value = false;
			return GetStringValue(xml, xpath, out s) && bool.TryParse(s, out value);
		}

		public static bool GetIntValue(XmlNode xml, string xpath, out int value)
		{
			string s;
			value = 0;
			// Parsing uses the invariant culture with NumberStyles.Integer: leading and trailing
			// white space and a sign are accepted, but "1,000" fails and returns false.
			return GetStringValue(xml, xpath, out s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
		}

		public static bool GetDateTimeValue(XmlNode xml, string xpath, out DateTime value)
		{
			string s;
			value = DateTime.MinValue;
			if (!GetStringValue(xml, xpath, out s))
				return false;

			// Unlike the bool and int readers, text that is not an xs:dateTime throws
			// FormatException instead of returning false. RoundtripKind keeps the Kind that
			// SetNode recorded, so a trailing Z reads back as a Utc value.
			value = XmlConvert.ToDateTime(s, XmlDateTimeSerializationMode.RoundtripKind);
			return true;
		}

		public static bool GetEnumValue(XmlNode xml, string xpath, Type enumType, out object value)
		{
			string s;
			value = null;
			if (!GetStringValue(xml, xpath, out s))
				return false;

			// Enum.Parse accepts names and numbers. An unknown name, or an empty node, throws
			// instead of returning false.
			value = Enum.Parse(enumType, s);
			return true;
		}

		/// <summary>Reads each node that the xpath finds into a new object of the prototype's type.</summary>
		public static bool GetCollectionValue<T>(XmlNode xml, string xpath, T prototype, out IList<T> value) where T : IXmlSerializable
		{
			XmlNodeList nodes = xml.SelectNodes(xpath);
			List<T> items = new List<T>();

			foreach (XmlNode node in nodes)
			{
				// Only the prototype's runtime type is used, and that type needs a public
				// parameterless constructor.
				T item = (T)Activator.CreateInstance(prototype.GetType());
				// Each node is read again from its own OuterXml. An item's ReadXml therefore sees
				// only that node, so its // lookups cannot match elements of a sibling item.
				using (XmlReader reader = XmlReader.Create(new StringReader(node.OuterXml)))
				{
					reader.MoveToContent();
					item.ReadXml(reader);
				}
				items.Add(item);
			}

			value = items;
			// When nothing matched, value is an empty list, not null, and the method returns
			// false.
			return nodes.Count > 0;
		}

		#endregion

		#region Write values

		/// <summary>An empty document whose root is named by the type's XmlRoot.</summary>
		public static XmlDocument GetXmlTemplate(Type type, int templateIndex)
		{
			// The element name falls back to the type's simple name when there is no XmlRoot or it
			// names no element.
			XmlRootAttribute root = (XmlRootAttribute)Attribute.GetCustomAttribute(type, typeof(XmlRootAttribute));
			XmlDocument xml = new XmlDocument();
			xml.AppendChild(xml.CreateElement(root != null && !string.IsNullOrEmpty(root.ElementName) ? root.ElementName : type.Name));
			return xml;
		}

		public static void SetNode(ref XmlNode node, string xpath, string value)
		{
			// A null value writes nothing, not even the element. An empty string creates the
			// element with no text.
			if (value != null)
				GetOrCreate(node, xpath).InnerText = value;
		}

		public static void SetNode(ref XmlNode node, string xpath, bool value)
		{
			// XmlConvert writes "true" or "false", which GetBoolValue reads back with
			// bool.TryParse.
			SetNode(ref node, xpath, XmlConvert.ToString(value));
		}

		public static void SetNode(ref XmlNode node, string xpath, int value)
		{
			SetNode(ref node, xpath, XmlConvert.ToString(value));
		}

		public static void SetNode(ref XmlNode node, string xpath, DateTime value)
		{
			// RoundtripKind records the Kind, for example a Z suffix for a UTC time, so
			// GetDateTimeValue restores it.
			SetNode(ref node, xpath, XmlConvert.ToString(value, XmlDateTimeSerializationMode.RoundtripKind));
		}

		public static void SetNode(ref XmlNode node, string xpath, Version value)
		{
			SetNode(ref node, xpath, (value == null) ? null : value.ToString());
		}

		public static void SetNode(ref XmlNode node, string xpath, Enum value)
		{
			// ToString writes the enum's name, which GetEnumValue parses back. A null stays null
			// and writes no element.
			SetNode(ref node, xpath, (value == null) ? null : value.ToString());
		}

		/// <summary>Writes each item as an element of that name under the node of the path.</summary>
		public static void SetNode<T>(ref XmlNode node, string xpath, string elementName, IList<T> items) where T : IXmlSerializable
		{
			// The container element is created before the null check, so it appears empty even
			// when items is null.
			XmlNode list = GetOrCreate(node, xpath);

			if (items == null)
				return;

			foreach (T item in items)
			{
				XmlNode element = list.AppendChild(list.OwnerDocument.CreateElement(elementName));
				// The navigator's AppendChild writer places whatever the item writes as children
				// of the new element. Disposing the writer commits that content.
				using (XmlWriter writer = element.CreateNavigator().AppendChild())
					item.WriteXml(writer);
			}
		}

		/// <summary>Writes the content of the document's root, as an IXmlSerializable writes itself.</summary>
		public static void WriteInnerXml(XmlDocument xml, XmlWriter writer)
		{
			// Only the root's children are written, because under IXmlSerializable the caller has
			// already written the root element itself. Writing the whole document would put the
			// root inside itself.
			xml.DocumentElement.WriteContentTo(writer);
		}

		#endregion

		private static XmlNode GetOrCreate(XmlNode node, string xpath)
		{
			// A document has no OwnerDocument, so when node is the document itself, it is used
			// directly.
			XmlDocument document = node.OwnerDocument ?? (XmlDocument)node;
			XmlNode current = node;

			// The path is split on '/' into plain child names, so "//Server" becomes just "Server"
			// and is created as a direct child of node. Each step reuses the first matching child
			// or appends a new one; for example, "a/b" under the root gives root/a/b, creating a
			// and b when they are missing.
			foreach (string name in xpath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
				current = current.SelectSingleNode(name) ?? current.AppendChild(document.CreateElement(name));

			return current;
		}
	}
}
