using System;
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
            var decNode = CreateXmlDeclaration("1.0", "utf-8", null);
            AppendChild(decNode);
        }

        public XmlElement NewElement(string nodeName, string nameAttribute = "", string parentId = "", string typeAttribute = "", object valueAttribute = null)
        {
            var elem = CreateElement(nodeName);
            if (!string.IsNullOrEmpty(nameAttribute)) elem.SetAttribute("name", nameAttribute);
            if (!string.IsNullOrEmpty(parentId)) elem.SetAttribute("parentId", parentId);
            if (!string.IsNullOrEmpty(typeAttribute)) elem.SetAttribute("type", typeAttribute);
            if ((valueAttribute != null) && !string.IsNullOrEmpty(valueAttribute.ToString())) elem.SetAttribute("value", valueAttribute.ToString());

            return elem;
        }

        public XmlElement NewFieldTypeElement(string name, string type = "string")
        {
            return NewElement("Field", name, string.Empty, type);
        }

        public XmlElement NewFieldValueElement(string name, object value)
        {
            var elem = NewElement("Field", name, string.Empty, string.Empty, value);

            if ((value == null) || string.IsNullOrEmpty(value.ToString()))
            {
                elem.SetAttribute("value", string.Empty);
            }

            return elem;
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
            var elem = NewElement("Record");
            AppendFieldValueChildren(elem, hash);

            return elem;
        }

        /// <summary>
        /// Creates XmlElement Nodes for values on a custom object with a Dictionary that provides the list of properties that are desired along with the XML tag equivalent.
        /// </summary>
        /// <param name="parent"> The parent XmlElement node.</param>
        /// <param name="obj"> The custom object.</param>
        /// <param name="fields"> The ordered enumerable field list.</param>
        public void AppendFieldValueChildren(XmlElement parent, object obj, Dictionary<string, string> fields)
        {
            foreach (var pair in fields)
            {
                parent.AppendChild(NewFieldValueElement(pair.Key, Helper.GetValue(obj, pair.Value)));
            }
        }

        /// <summary>
        /// Creates XmlElement Nodes for values on a custom object with a list that provides the list of properties that are desired.
        /// </summary>
        /// <param name="parent"> The parent XmlElement node.</param>
        /// <param name="obj"> The custom object.</param>
        /// <param name="fields"> The ordered enumerable field list.</param>
        public void AppendFieldValueChildren(XmlElement parent, object obj, IEnumerable<string> fields)
        {
            foreach (var field in fields)
            {
                parent.AppendChild(NewFieldValueElement(field, Helper.GetValue(obj, field)));
            }
        }

        /// <summary>
        /// Creates XmlElement Nodes for values on a custom object with a list that provides the list of properties that are desired.
        /// </summary>
        /// <param name="parent"> The parent XmlElement node.</param>
        /// <param name="obj"> The custom object.</param>
        /// <param name="fields"> The ordered enumerable field list.</param>
        public void AppendFieldValueChildren(XmlElement parent, object obj, IEnumerable<string> fields, IList<string> ignoreList = null, string prefix = "")
        {
            ignoreList = ignoreList ?? new string[0];
            foreach (var field in fields)
            {
                if (!ignoreList.Contains(field))
                {
                    parent.AppendChild(NewFieldValueElement(prefix + field, Helper.GetValue(obj, field)));
                }
            }
        }

        public void AppendFieldValueChildren(XmlElement parent, Hashtable hash)
        {
            foreach (DictionaryEntry pair in hash)
            {
                parent.AppendChild(NewFieldValueElement(pair));
            }
        }

        public void AppendFieldValueChildren(XmlElement parent, Dictionary<string, string> dictionary, string[] ignoreList)
        {
            foreach (var pair in dictionary)
            {
                if (!ignoreList.Contains(pair.Key))
                {
                    parent.AppendChild(NewFieldValueElement(pair));
                }
            }
        }
    }
}
