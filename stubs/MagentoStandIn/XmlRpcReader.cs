// Stand-in for the Magento shop: reads an XML-RPC methodCall into a method name and parameter values.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Xml;

namespace MagentoStandIn
{
    /// <summary>
    /// Values come back as string, int, bool, double, DateTime, byte[] (base64), null (nil),
    /// Hashtable (struct) and ArrayList (array).
    /// </summary>
    public static class XmlRpcReader
    {
        public static object[] ReadCall(Stream body, out string methodName)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.XmlResolver = null;
            doc.Load(body);

            XmlNode nameNode = doc.SelectSingleNode("/methodCall/methodName");
            if (nameNode == null)
            {
                throw new MagentoFault(-32600, "Invalid request: no methodName.");
            }
            methodName = nameNode.InnerText.Trim();

            ArrayList values = new ArrayList();
            foreach (XmlNode valueNode in doc.SelectNodes("/methodCall/params/param/value"))
            {
                values.Add(ReadValue((XmlElement)valueNode));
            }
            return values.ToArray();
        }

        public static object ReadValue(XmlElement value)
        {
            XmlElement typed = FirstElement(value);
            if (typed == null)
            {
                return value.InnerText;
            }

            string text = typed.InnerText;
            switch (typed.Name)
            {
                case "string":
                    return text;
                case "i4":
                case "int":
                    return int.Parse(text.Trim(), CultureInfo.InvariantCulture);
                case "i8":
                    long big = long.Parse(text.Trim(), CultureInfo.InvariantCulture);
                    if (big >= int.MinValue && big <= int.MaxValue)
                    {
                        return (int)big;
                    }
                    return big;
                case "boolean":
                    text = text.Trim();
                    return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
                case "double":
                    return double.Parse(text.Trim(), CultureInfo.InvariantCulture);
                case "dateTime.iso8601":
                    return ReadDate(text.Trim());
                case "base64":
                    return Convert.FromBase64String(text.Trim());
                case "nil":
                    return null;
                case "struct":
                    Hashtable members = new Hashtable();
                    foreach (XmlNode member in typed.SelectNodes("member"))
                    {
                        XmlNode name = member.SelectSingleNode("name");
                        XmlElement memberValue = (XmlElement)member.SelectSingleNode("value");
                        if (name != null)
                        {
                            members[name.InnerText] = memberValue == null ? null : ReadValue(memberValue);
                        }
                    }
                    return members;
                case "array":
                    ArrayList items = new ArrayList();
                    foreach (XmlNode item in typed.SelectNodes("data/value"))
                    {
                        items.Add(ReadValue((XmlElement)item));
                    }
                    return items;
                default:
                    throw new MagentoFault(-32602, "Unknown XML-RPC type <" + typed.Name + ">.");
            }
        }

        private static XmlElement FirstElement(XmlNode node)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child is XmlElement)
                {
                    return (XmlElement)child;
                }
            }
            return null;
        }

        private static DateTime ReadDate(string text)
        {
            string[] formats = { "yyyyMMdd'T'HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss", "yyyyMMdd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK" };
            return DateTime.ParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.None);
        }
    }
}
