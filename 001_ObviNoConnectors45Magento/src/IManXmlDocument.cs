/*
 * XmlDocument that starts with a UTF-8 declaration and provides factories for Records, Record and
 * Field elements. Each element carries name, parentId, type or value attributes only when they are
 * non-empty. Factory methods create elements without attaching them, so callers append them. The
 * AppendFieldValueChildren overloads add one Field per entry to a parent element, reading values
 * from objects through Helper.GetValue, or from Hashtables and dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Realisable.Log;
using Realisable.Data.Transform;
using Realisable.JobDefinition;
using System.Collections;

namespace ObviNo.Connectors45.Magento
{
  public class IManXmlDocument : XmlDocument
  {
     public IManXmlDocument()
    {
      XmlDeclaration xmlDeclaration = this.CreateXmlDeclaration("1.0", "utf-8", null);
       AppendChild(xmlDeclaration);
    }

    /// <summary>
    /// Each attribute is written only when its argument is non-empty. The value is turned into text
    /// with ToString, so a value whose text is empty is omitted just like null.
    /// </summary>
    public XmlElement NewElement(string nodeName, string nameAttribute = "", string parentId = "", string typeAttribute = "", object valueAttribute = null)
    {
      var element = CreateElement(nodeName);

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

      if (valueAttribute != null && !string.IsNullOrEmpty(valueAttribute.ToString()))
      {
        element.SetAttribute("value", valueAttribute.ToString());
      }

      return element;
    }

    public XmlElement NewFieldTypeElement(string name, string type = "string")
    {
      return NewElement("Field", name, string.Empty, type);
    }

    /// <summary>
    /// Guarantees the value attribute is always present: null or empty values produce value=""
    /// rather than no attribute at all.
    /// </summary>
    public XmlElement NewFieldValueElement(string name, object value)
    {
      var element = NewElement("Field", name, string.Empty, string.Empty, value);

      if (value == null || string.IsNullOrEmpty(value.ToString()))
      {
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
      var element = NewElement("Record");
      AppendFieldValueChildren(element, hash);
      return element;
    }

    /// <summary>
    /// Each key is used as the output Field name and each value as the property to read. This
    /// matches GetPropertyDictionary, where the key is the XML-RPC member name and the value is the
    /// property name.
    /// </summary>
    public void AppendFieldValueChildren(XmlElement parent, object obj, Dictionary<string, string> fields)
    {
      foreach (var field in fields)
      {
        parent.AppendChild(NewFieldValueElement(field.Key, Helper.GetValue(obj, field.Value)));
      }
    }

     public void AppendFieldValueChildren(XmlElement parent, object obj, IEnumerable<string> fields)
    {
      foreach (var field in fields)
      {
        parent.AppendChild(NewFieldValueElement(field, Helper.GetValue(obj, field)));
      }
    }

     /// <summary>
     /// The ignore list is checked against the unprefixed name, and the prefix is added only to the
     /// output name. For example, prefix "Address_" and field "city" read property "city" and write
     /// a Field named "Address_city".
     /// </summary>
     public void AppendFieldValueChildren(XmlElement parent, object obj, IEnumerable<string> fields, IList<string> ignoreList = null, string prefix = "")
     {
       if (ignoreList == null)
       {
         ignoreList = new string[0]; 
       }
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
        // ignoreList is used directly here, unlike the prefixed overload, so callers must pass a
        // non-null array.
        if (!ignoreList.Contains(pair.Key))
        {
          parent.AppendChild(NewFieldValueElement(pair));
        }
      }
    }
  }
}
