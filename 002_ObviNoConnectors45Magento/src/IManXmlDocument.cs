/*
 * An XmlDocument that starts with an XML declaration and builds the Records, Record and Field
 * elements used to exchange data. Field elements carry a name and either a type or a value. The
 * AppendFieldValueChildren overloads fill a record from a hashtable, a dictionary, or an object's
 * properties read through Helper.GetValue.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace ObviNo.Connectors45.Magento
{
    public class IManXmlDocument : XmlDocument
    {
        public IManXmlDocument()
        {
            // The declaration is appended in the constructor so it comes before any root element
            // added later.
            XmlDeclaration xmldecl = CreateXmlDeclaration("1.0", "utf-8", null);
            AppendChild(xmldecl);
        }

        /// <summary>
        /// Each attribute is written only when its text is non-empty, and the value uses ToString.
        /// For example, NewElement("Records", "Orders") yields &lt;Records name="Orders" /&gt;.
        /// </summary>
        public XmlElement NewElement(string nodeName, string nameAttribute = "", string parentId = "", string typeAttribute = "", object valueAttribute = null)
        {
            XmlElement element = CreateElement(nodeName);
            if (!string.IsNullOrEmpty(nameAttribute))
            {
                element.SetAttribute("name", nameAttribute);
            }
            if (!string.IsNullOrEmpty(parentId))
            {
                element.SetAttribute("parentId", parentId);
            }
            if (!string.IsNullOrEmpty(typeAttribute))
            {
                element.SetAttribute("type", typeAttribute);
            }
            if ((valueAttribute != null) && !string.IsNullOrEmpty(valueAttribute.ToString()))
            {
                element.SetAttribute("value", valueAttribute.ToString());
            }
            return element;
        }

        public XmlElement NewFieldTypeElement(string name, string type = "string")
        {
            return NewElement("Field", name, string.Empty, type);
        }

        public XmlElement NewFieldValueElement(string name, object value)
        {
            // NewElement omits an empty value attribute, so it is set here explicitly: a null
            // value gives <Field name="Sku" value="" />.
            XmlElement element = NewElement("Field", name, string.Empty, string.Empty, value);
            if ((value == null) || string.IsNullOrEmpty(value.ToString()))
            {
                // overwrite the original element and set default value to empty string
                element.SetAttribute("value", string.Empty);
            }
            return element;
        }

        public XmlElement NewFieldValueElement(DictionaryEntry pair)
        {
            return NewFieldValueElement(pair.Key.ToString(), pair.Value);
        }

        public XmlElement NewFieldValueElement(KeyValuePair<string, string> pair)
        {
            return NewFieldValueElement(pair.Key, pair.Value);
        }

        public XmlElement NewRecordsElement(string name)
        {
            return NewElement("Records", name);
        }

        public XmlElement NewRecordElement()
        {
            return NewElement("Record");
        }

        public XmlElement NewRecordElement(string name)
        {
            return NewElement("Record", name);
        }

        public XmlElement NewRecordElement(Hashtable hash)
        {
            XmlElement parent = NewElement("Record");
            AppendFieldValueChildren(parent, hash);
            return parent;
        }

        /// <summary>
        /// Dictionary keys become the Field names and its values are the property names read from
        /// obj, matching the shape returned by Helper.GetPropertyDictionary.
        /// </summary>
        public void AppendFieldValueChildren(XmlElement parent, object obj, Dictionary<string, string> fields)
        {
            foreach (KeyValuePair<string, string> pair in fields)
            {
                parent.AppendChild(NewFieldValueElement(pair.Key, Helper.GetValue(obj, pair.Value)));
            }
        }

        public void AppendFieldValueChildren(XmlElement parent, object obj, IEnumerable<string> fields)
        {
            foreach (string field in fields)
            {
                parent.AppendChild(NewFieldValueElement(field, Helper.GetValue(obj, field)));
            }
        }

        /// <summary>
        /// The ignore list is checked against property names before the prefix is applied, so
        /// prefix "Billing_" and field "City" give a Field named "Billing_City". A call with
        /// exactly three arguments binds to the overload above, because C# prefers the candidate
        /// without default parameters.
        /// </summary>
        public void AppendFieldValueChildren(XmlElement parent, object obj, IEnumerable<string> fields, IList<string> ignoreList = null, string prefix = "")
        {
            if (ignoreList == null)
            {
                ignoreList = new string[0];
            }

            foreach (string field in fields.Where(field => ignoreList.Contains(field) == false))
            {
                parent.AppendChild(NewFieldValueElement(prefix + field, Helper.GetValue(obj, field)));
            }
        }

        public void AppendFieldValueChildren(XmlElement parent, Hashtable hash)
        {
            // Fields come out in the Hashtable's enumeration order, which does not follow
            // insertion order.
            foreach (DictionaryEntry pair in hash)
            {
                parent.AppendChild(NewFieldValueElement(pair));
            }
        }

        public void AppendFieldValueChildren(XmlElement parent, Dictionary<string, string> dictionary, string[] ignoreList)
        {
            // ignoreList is matched against dictionary keys and must not be null.
            foreach (KeyValuePair<string, string> pair in dictionary.Where(pair => ignoreList.Contains(pair.Key) == false))
            {
                parent.AppendChild(NewFieldValueElement(pair));
            }
        }
    }
}
