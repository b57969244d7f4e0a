/*
 * Extension methods that write import-definition fragments to an XmlTextWriter. The header methods
 * only add attributes, so the caller must already have opened the element and must not yet have
 * written any content to it. The field writers open and close their own elements. View fields are
 * written as FIELD elements with an id attribute, and record fields are written as Field elements
 * with a name plus either a type or a value.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Realisable.Resources;

namespace ObviNo.Connectors45.Magento.ExtensionMethods
{
    internal static class XmlTextWriterExtension
    {
        /// <summary>
        /// Leaves the element open, so the caller can add more attributes or children and must then
        /// call WriteEndElement itself.
        /// </summary>
        public static void WriteStartElementWithAttributeString(this XmlTextWriter xml, string elementName, string key, string value)
        {
            xml.WriteStartElement(elementName);
            xml.WriteAttributeString(key, value);
        }

        public static void WriteImportHeader(this XmlTextWriter xml, ImportTypeEnum id, eERPUpdateOperation updateOp, string name)
        {
            // Enum values are written as their integer codes, so ImportTypeEnum.SalesOrder becomes
            // id="3".
            xml.WriteAttributeString("id", ((int)id).ToString());
            xml.WriteAttributeString("updateoperation", ((int)updateOp).ToString());
            xml.WriteAttributeString("name", name);
        }

        public static void WriteViewHeader(this XmlTextWriter xml, string parentid, string id, string mandatory, string name)
        {
            xml.WriteAttributeString("parentid", parentid);
            xml.WriteAttributeString("id", id);
            xml.WriteAttributeString("mandatory", mandatory);
            xml.WriteAttributeString("name", name);
        }

        public static void WriteViewFields(this XmlTextWriter xml, IList<string> fields, string prefix = "")
        {
            foreach (var field in fields)
            {
                // The prefix is joined to the name as is, so field "sku" with prefix "item_" gives
                // id="item_sku".
                xml.WriteStartElementWithAttributeString("FIELD", "id", prefix + field);
                xml.WriteEndElement();
            }
        }

        /// <summary>
        /// Only the dictionary keys are written, and the values are ignored.
        /// </summary>
        public static void WriteViewFields(this XmlTextWriter xml, Dictionary<string,string> dictionary, string prefix = "")
        {
            foreach (var field in dictionary)
            {
                xml.WriteStartElementWithAttributeString("FIELD", "id", prefix + field.Key);
                xml.WriteEndElement();
            }
        }

        public static void WriteRecordFieldList(this XmlTextWriter xml, IEnumerable<string> fields, string prefix = "", IEnumerable<string> ignore = null)
        {
            // A null ignore list becomes an empty one, so every field is written. Matching uses
            // exact, case-sensitive string equality.
            ignore = ignore ?? new List<string>();
            foreach (var field in fields.Where(field => !ignore.Contains(field)))
            {
                // Each field gets the default type "string".
                xml.WriteRecordField(field, prefix);
            }
        }

        public static void WriteRecordField(this XmlTextWriter xml, string name, string prefix = "", string type = "string")
        {
            xml.WriteStartElement("Field");
            xml.WriteAttributeString("name", prefix + name);
            xml.WriteAttributeString("type", type);
            xml.WriteEndElement();
        }

        /// <summary>
        /// Unlike WriteRecordField, this writes a value attribute in place of a type.
        /// </summary>
        public static void WriteRecordFieldValue(this XmlTextWriter xml, string name, string value, string prefix="")
        {
            xml.WriteStartElement("Field");
            xml.WriteAttributeString("name", prefix + name);
            xml.WriteAttributeString("value", value);
            xml.WriteEndElement();
        }

    }
}
