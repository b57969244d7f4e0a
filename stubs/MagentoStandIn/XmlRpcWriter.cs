// Stand-in for the Magento shop: writes an XML-RPC methodResponse or fault.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace MagentoStandIn
{
    /// <summary>
    /// Strings are written as &lt;string&gt;, ints as &lt;int&gt;, bools as &lt;boolean&gt;, doubles as
    /// &lt;double&gt;, Hashtables as &lt;struct&gt; (members sorted by name) and lists as &lt;array&gt;.
    /// </summary>
    public static class XmlRpcWriter
    {
        public static byte[] Response(object result)
        {
            return Write(xml =>
            {
                xml.WriteStartElement("params");
                xml.WriteStartElement("param");
                WriteValue(xml, result);
                xml.WriteEndElement();
                xml.WriteEndElement();
            });
        }

        public static byte[] Fault(int code, string message)
        {
            Hashtable fault = new Hashtable();
            fault["faultCode"] = code;
            fault["faultString"] = message;
            return Write(xml =>
            {
                xml.WriteStartElement("fault");
                WriteValue(xml, fault);
                xml.WriteEndElement();
            });
        }

        private static byte[] Write(Action<XmlWriter> body)
        {
            MemoryStream stream = new MemoryStream();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = new UTF8Encoding(false);
            settings.CheckCharacters = false;
            using (XmlWriter xml = XmlWriter.Create(stream, settings))
            {
                xml.WriteStartDocument();
                xml.WriteStartElement("methodResponse");
                body(xml);
                xml.WriteEndElement();
                xml.WriteEndDocument();
            }
            return stream.ToArray();
        }

        private static void WriteValue(XmlWriter xml, object value)
        {
            xml.WriteStartElement("value");
            if (value == null)
            {
                xml.WriteElementString("nil", "");
            }
            else if (value is string)
            {
                xml.WriteStartElement("string");
                xml.WriteString((string)value);
                xml.WriteFullEndElement();
            }
            else if (value is bool)
            {
                xml.WriteElementString("boolean", (bool)value ? "1" : "0");
            }
            else if (value is int || value is short || value is byte)
            {
                xml.WriteElementString("int", Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            else if (value is long)
            {
                xml.WriteElementString("i8", Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            else if (value is double || value is float || value is decimal)
            {
                xml.WriteElementString("double", Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture));
            }
            else if (value is DateTime)
            {
                xml.WriteElementString("dateTime.iso8601", ((DateTime)value).ToString("yyyyMMdd'T'HH:mm:ss", CultureInfo.InvariantCulture));
            }
            else if (value is byte[])
            {
                xml.WriteElementString("base64", Convert.ToBase64String((byte[])value));
            }
            else if (value is IDictionary)
            {
                IDictionary members = (IDictionary)value;
                xml.WriteStartElement("struct");
                // Struct members are written in ordinal order of their names. PHP arrays keep
                // insertion order, so Magento writes a struct's members in the order its code
                // built them, not sorted.
                foreach (object key in members.Keys.Cast<object>().OrderBy(k => k.ToString(), StringComparer.Ordinal))
                {
                    xml.WriteStartElement("member");
                    xml.WriteElementString("name", key.ToString());
                    WriteValue(xml, members[key]);
                    xml.WriteEndElement();
                }
                xml.WriteEndElement();
            }
            else if (value is IEnumerable)
            {
                xml.WriteStartElement("array");
                xml.WriteStartElement("data");
                foreach (object item in (IEnumerable)value)
                {
                    WriteValue(xml, item);
                }
                xml.WriteFullEndElement();
                xml.WriteEndElement();
            }
            else
            {
                xml.WriteElementString("string", Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            xml.WriteEndElement();
        }
    }
}
