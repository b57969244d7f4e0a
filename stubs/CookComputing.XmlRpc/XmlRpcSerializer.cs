// Replacement for the XML-RPC client library (CookComputing.XmlRpc): writes methodCall XML and reads methodResponse XML into .NET values.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;

namespace CookComputing.XmlRpc
{
    internal static class XmlRpcSerializer
    {
        private const string DateFormat = "yyyyMMdd'T'HH':'mm':'ss";

        #region Request

        public static byte[] WriteRequest(string methodName, object[] args)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = new UTF8Encoding(false);
            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(stream, settings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("methodCall");
                    writer.WriteElementString("methodName", methodName);
                    writer.WriteStartElement("params");
                    foreach (object arg in args)
                    {
                        writer.WriteStartElement("param");
                        WriteValue(writer, arg);
                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }

                return stream.ToArray();
            }
        }

        private static void WriteValue(XmlWriter writer, object value)
        {
            writer.WriteStartElement("value");
            // A null argument is written as an empty string here, where the library rejects null
            // parameters with an exception.
            if (value == null || value is string || value is char)
            {
                writer.WriteElementString("string", value == null ? string.Empty : value.ToString());
            }
            else if (value is int || value is short || value is byte)
            {
                writer.WriteElementString("i4", Convert.ToInt32(value).ToString(CultureInfo.InvariantCulture));
            }
            else if (value is long)
            {
                long number = (long)value;
                bool fits = number >= int.MinValue && number <= int.MaxValue;
                writer.WriteElementString(fits ? "i4" : "string", number.ToString(CultureInfo.InvariantCulture));
            }
            else if (value is bool)
            {
                writer.WriteElementString("boolean", (bool)value ? "1" : "0");
            }
            else if (value is double || value is float || value is decimal)
            {
                writer.WriteElementString("double", Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            else if (value is DateTime)
            {
                writer.WriteElementString("dateTime.iso8601", ((DateTime)value).ToString(DateFormat, CultureInfo.InvariantCulture));
            }
            else if (value is IDictionary)
            {
                writer.WriteStartElement("struct");
                foreach (DictionaryEntry entry in (IDictionary)value)
                {
                    WriteMember(writer, entry.Key.ToString(), entry.Value);
                }

                writer.WriteEndElement();
            }
            else if (value is IEnumerable)
            {
                writer.WriteStartElement("array");
                writer.WriteStartElement("data");
                foreach (object item in (IEnumerable)value)
                {
                    WriteValue(writer, item);
                }

                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            else
            {
                // A class instance is a struct of its public properties; null ones are left out.
                writer.WriteStartElement("struct");
                foreach (PropertyInfo property in value.GetType().GetProperties())
                {
                    object memberValue = property.CanRead && property.GetIndexParameters().Length == 0 ? property.GetValue(value, null) : null;
                    if (memberValue != null)
                    {
                        WriteMember(writer, MemberName(property), memberValue);
                    }
                }

                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        private static void WriteMember(XmlWriter writer, string name, object value)
        {
            writer.WriteStartElement("member");
            writer.WriteElementString("name", name);
            WriteValue(writer, value);
            writer.WriteEndElement();
        }

        #endregion

        #region Response

        public static object ReadResponse(XmlDocument document, Type returnType)
        {
            XmlElement root = document.DocumentElement;
            if (root == null || root.Name != "methodResponse")
            {
                throw new XmlRpcIllFormedXmlException("Response has no methodResponse element.");
            }

            XmlElement fault = root.SelectSingleNode("fault/value") as XmlElement;
            if (fault != null)
            {
                Hashtable faultStruct = ReadValue(fault, typeof(XmlRpcStruct)) as Hashtable;
                if (faultStruct == null)
                {
                    throw new XmlRpcIllFormedXmlException("Fault response has no struct.");
                }

                int faultCode;
                int.TryParse(Convert.ToString(faultStruct["faultCode"], CultureInfo.InvariantCulture), out faultCode);
                throw new XmlRpcFaultException(faultCode, Convert.ToString(faultStruct["faultString"], CultureInfo.InvariantCulture));
            }

            XmlElement value = root.SelectSingleNode("params/param/value") as XmlElement;
            if (value == null)
            {
                if (returnType == typeof(void))
                {
                    return null;
                }

                throw new XmlRpcIllFormedXmlException("Response has no params/param/value element.");
            }

            return returnType == typeof(void) ? null : ReadValue(value, returnType);
        }

        /// <summary>
        /// Reads a value element as <paramref name="type" />; typeof(object) gives string, int, bool, double,
        /// DateTime, byte[], object[] or XmlRpcStruct as the wire type says.
        /// </summary>
        private static object ReadValue(XmlElement value, Type type)
        {
            XmlElement typed = FirstElement(value);
            string kind = typed == null ? "string" : typed.LocalName;
            string text = typed == null ? value.InnerText : typed.InnerText;
            Type target = Nullable.GetUnderlyingType(type) ?? type;

            if (kind == "nil")
            {
                return type.IsValueType && target == type ? Activator.CreateInstance(type) : null;
            }

            if (kind == "struct")
            {
                if (target.IsAssignableFrom(typeof(XmlRpcStruct)))
                {
                    XmlRpcStruct result = new XmlRpcStruct();
                    foreach (XmlElement member in Members(typed))
                    {
                        result[MemberNameOf(member)] = ReadValue(MemberValue(member), typeof(object));
                    }

                    return result;
                }

                if (IsStructClass(target))
                {
                    return ReadClass(typed, target);
                }

                throw Mismatch("struct", type);
            }

            if (kind == "array")
            {
                XmlNode data = typed.SelectSingleNode("data");
                ArrayList items = new ArrayList();
                if (data != null)
                {
                    foreach (XmlNode node in data.ChildNodes)
                    {
                        if (node is XmlElement && node.LocalName == "value")
                        {
                            items.Add(node);
                        }
                    }
                }

                if (target == typeof(object))
                {
                    target = typeof(object[]);
                }

                if (target.IsArray)
                {
                    Type elementType = target.GetElementType();
                    Array result = Array.CreateInstance(elementType, items.Count);
                    for (int i = 0; i < items.Count; i++)
                    {
                        result.SetValue(ReadValue((XmlElement)items[i], elementType), i);
                    }

                    return result;
                }

                // PHP sends an empty map as an empty array.
                if (items.Count == 0 && target.IsAssignableFrom(typeof(XmlRpcStruct)))
                {
                    return new XmlRpcStruct();
                }

                if (items.Count == 0 && IsStructClass(target))
                {
                    return null;
                }

                throw Mismatch("array", type);
            }

            if (kind == "base64")
            {
                if (target == typeof(object) || target == typeof(byte[]))
                {
                    return Convert.FromBase64String(text);
                }

                throw Mismatch("base64", type);
            }

            return ReadScalar(kind, text, type, target);
        }

        private static object ReadScalar(string kind, string text, Type type, Type target)
        {
            if (target == typeof(object))
            {
                switch (kind)
                {
                    case "i4":
                    case "int":
                        target = typeof(int);
                        break;
                    case "i8":
                        target = typeof(long);
                        break;
                    case "boolean":
                        target = typeof(bool);
                        break;
                    case "double":
                        target = typeof(double);
                        break;
                    case "dateTime.iso8601":
                        target = typeof(DateTime);
                        break;
                    default:
                        return text;
                }
            }

            // Here a scalar of any wire type is converted from its text to the expected type, so
            // an i4 fills a string property and a string fills an int; the library instead throws
            // XmlRpcTypeMismatchException when the wire type and the expected type differ.
            if (target == typeof(string))
            {
                return text;
            }

            string trimmed = text.Trim();
            try
            {
                if (target == typeof(bool))
                {
                    // true and false are accepted here besides 1 and 0, while the library accepts
                    // only 1 and 0 for a boolean.
                    if (trimmed == "1" || trimmed.Equals("true", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }

                    if (trimmed == "0" || trimmed.Equals("false", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }

                    throw Mismatch(kind + " '" + text + "'", type);
                }

                if (target == typeof(DateTime))
                {
                    DateTime date;
                    if (DateTime.TryParseExact(trimmed, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                    {
                        return date;
                    }

                    return DateTime.Parse(trimmed, CultureInfo.InvariantCulture);
                }

                if (target == typeof(int) || target == typeof(long) || target == typeof(short)
                    || target == typeof(double) || target == typeof(float) || target == typeof(decimal))
                {
                    return Convert.ChangeType(trimmed, target, CultureInfo.InvariantCulture);
                }
            }
            catch (FormatException)
            {
                throw Mismatch(kind + " '" + text + "'", type);
            }
            catch (OverflowException)
            {
                throw Mismatch(kind + " '" + text + "'", type);
            }

            throw Mismatch(kind, type);
        }

        private static object ReadClass(XmlElement structElement, Type type)
        {
            XmlRpcMissingMappingAttribute mapping = (XmlRpcMissingMappingAttribute)Attribute.GetCustomAttribute(type, typeof(XmlRpcMissingMappingAttribute));
            bool ignoreMissing = mapping != null && mapping.Action == MappingAction.Ignore;

            object result = Activator.CreateInstance(type);
            foreach (XmlElement member in Members(structElement))
            {
                string name = MemberNameOf(member);
                PropertyInfo property = FindProperty(type, name);
                if (property == null)
                {
                    if (ignoreMissing)
                    {
                        continue;
                    }

                    throw new XmlRpcTypeMismatchException(string.Format("Response struct member '{0}' has no property in {1}.", name, type.Name));
                }

                property.SetValue(result, ReadValue(MemberValue(member), property.PropertyType), null);
            }

            return result;
        }

        private static PropertyInfo FindProperty(Type type, string name)
        {
            foreach (PropertyInfo property in type.GetProperties())
            {
                if (property.CanWrite && property.GetIndexParameters().Length == 0 && MemberName(property) == name)
                {
                    return property;
                }
            }

            return null;
        }

        private static bool IsStructClass(Type type)
        {
            return !type.IsPrimitive && !type.IsArray && !type.IsAbstract && !type.IsInterface && type != typeof(string)
                && type != typeof(object) && type != typeof(decimal) && type != typeof(DateTime) && !type.IsEnum;
        }

        #endregion

        private static string MemberName(PropertyInfo property)
        {
            XmlRpcMemberAttribute attr = (XmlRpcMemberAttribute)Attribute.GetCustomAttribute(property, typeof(XmlRpcMemberAttribute));
            return attr != null && !string.IsNullOrEmpty(attr.Member) ? attr.Member : property.Name;
        }

        private static ArrayList Members(XmlElement structElement)
        {
            ArrayList members = new ArrayList();
            foreach (XmlNode node in structElement.ChildNodes)
            {
                if (node is XmlElement && node.LocalName == "member")
                {
                    if (node.SelectSingleNode("name") == null || MemberValue((XmlElement)node) == null)
                    {
                        throw new XmlRpcIllFormedXmlException("Struct member without name or value.");
                    }

                    members.Add(node);
                }
            }

            return members;
        }

        private static string MemberNameOf(XmlElement member)
        {
            return member.SelectSingleNode("name").InnerText;
        }

        private static XmlElement MemberValue(XmlElement member)
        {
            return member.SelectSingleNode("value") as XmlElement;
        }

        private static XmlElement FirstElement(XmlElement parent)
        {
            foreach (XmlNode node in parent.ChildNodes)
            {
                if (node is XmlElement)
                {
                    return (XmlElement)node;
                }
            }

            return null;
        }

        private static XmlRpcTypeMismatchException Mismatch(string found, Type expected)
        {
            return new XmlRpcTypeMismatchException(string.Format("Response contains {0} where {1} is expected.", found, expected.Name));
        }
    }
}
