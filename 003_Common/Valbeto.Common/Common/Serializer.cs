/*
 * Turns an object into XML text with XmlSerializer and back again. The text it writes has neither
 * an XML declaration nor namespace declarations.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Valbeto.Common
{
	public static class Serializer
	{
		public static string ConvertToString(object value)
		{
			XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
			// Mapping the empty prefix to the empty namespace stops XmlSerializer from adding its
			// default xsi and xsd declarations to the root.
			namespaces.Add(string.Empty, string.Empty);

			using (StringWriter text = new StringWriter())
			{
				using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
					new XmlSerializer(value.GetType()).Serialize(writer, value, namespaces);

				return text.ToString();
			}
		}

		public static object ConvertToObject(string xml, Type type)
		{
			using (StringReader reader = new StringReader(xml))
				return new XmlSerializer(type).Deserialize(reader);
		}
	}
}
