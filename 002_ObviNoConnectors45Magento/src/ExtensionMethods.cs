/*
 * XmlTextWriter helpers that write the attribute and element shapes for import headers, view
 * headers and field lists, plus two small string and type utilities.
 * WriteStartElementWithAttributeString leaves its element open for the caller to close. The two
 * header helpers write attributes only, so they must run right after an element is started and
 * before any child content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Realisable.JobDefinition;
using Realisable.Resources;

namespace ObviNo.Connectors45.Magento {
    public static class ExtensionMethods {
        public static void WriteStartElementWithAttributeString(this XmlTextWriter xml, string elementName, string key, string value) {
            xml.WriteStartElement(elementName);
            xml.WriteAttributeString(key, value);
        }

        public static void WriteImportHeader(this XmlTextWriter xml, ImportTypeEnum id, eERPUpdateOperation updateOp, string name) {
            // Enums are written as their integer values, so renumbering ImportTypeEnum or
            // eERPUpdateOperation changes the output.
            xml.WriteAttributeString("id", ((int)id).ToString());
            xml.WriteAttributeString("updateoperation", ((int)updateOp).ToString());
            xml.WriteAttributeString("name", name);
        }

        public static void WriteViewHeader(this XmlTextWriter xml, string parentid, string id, string mandatory, string name) {
            xml.WriteAttributeString("parentid", parentid);
            xml.WriteAttributeString("id", id);
            xml.WriteAttributeString("mandatory", mandatory);
            xml.WriteAttributeString("name", name);
        }

        /// <summary>
        /// Writes one empty FIELD element per entry, with the prefix joined directly to the name.
        /// </summary>
        public static void WriteViewFields(this XmlTextWriter xml, IList<string> fields, string prefix = "") {
            foreach (var field in fields) {
                xml.WriteStartElementWithAttributeString("FIELD", "id", prefix + field);
                xml.WriteEndElement();
            }
        }

        /// <summary>
        /// Only the dictionary keys are written; the values are ignored.
        /// </summary>
        public static void WriteViewFields(this XmlTextWriter xml, Dictionary<string, string> dictionary, string prefix = "") {
            foreach (var field in dictionary) {
                xml.WriteStartElementWithAttributeString("FIELD", "id", prefix + field.Key);
                xml.WriteEndElement();
            }
        }

        /// <summary>
        /// Names in ignore are matched before the prefix is added; a null ignore skips nothing.
        /// </summary>
        public static void WriteRecordFieldList(this XmlTextWriter xml, IEnumerable<string> fields, string prefix = "", IEnumerable<string> ignore = null) {
            ignore = ignore ?? new List<string>();
            foreach (var field in fields) {
                if (!ignore.Contains(field)) {
                    xml.WriteRecordField(field, prefix);
                }
            }
        }

        /// <summary>
        /// Writes a schema-style Field with a type attribute that defaults to string;
        /// WriteRecordFieldValue writes a value attribute instead.
        /// </summary>
        public static void WriteRecordField(this XmlTextWriter xml, string name, string prefix = "", string type = "string") {
            xml.WriteStartElement("Field");
            xml.WriteAttributeString("name", prefix + name);
            xml.WriteAttributeString("type", type);
            xml.WriteEndElement();
        }

        public static void WriteRecordFieldValue(this XmlTextWriter xml, string name, string value, string prefix = "") {
            xml.WriteStartElement("Field");
            xml.WriteAttributeString("name", prefix + name);
            xml.WriteAttributeString("value", value);
            xml.WriteEndElement();
        }

        /// <summary>
        /// Upper-cases only the first character with the current culture and leaves the rest as is,
        /// so sku becomes Sku; null or empty input gives an empty string.
        /// </summary>
        public static string UppercaseFirst(this string s) {
            // Check for empty string.
            if (string.IsNullOrEmpty(s)) {
                return string.Empty;
            }
            // Return char and concat substring.
            var chars = s.ToCharArray();
            chars[0] = char.ToUpper(chars[0]);
            return new string(chars);
        }

        /// <summary>
        /// True only for a single-dimensional zero-based array of exactly T; an array of a type
        /// derived from T gives false.
        /// </summary>
        public static bool IsArrayOf<T>(this Type type) {
            return type == typeof(T[]);
        }
    }
}
