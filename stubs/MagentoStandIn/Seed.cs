// Stand-in for the Magento shop: loads a seed file (the shop's starting data) into a Store.
using System;
using System.Collections;
using System.Globalization;
using System.Xml;

namespace MagentoStandIn
{
    /// <summary>
    /// Seed shape:
    /// &lt;Seed user="apiuser" key="apikey"&gt;
    ///   &lt;Entity resource="customer"&gt;
    ///     &lt;Field name="firstname"&gt;Ann&lt;/Field&gt;                  a string
    ///     &lt;Field name="is_active" type="boolean"&gt;1&lt;/Field&gt;      type: string (default), int, boolean, double, nil
    ///     &lt;Struct name="payment"&gt;...fields...&lt;/Struct&gt;          a struct
    ///     &lt;Array name="items"&gt;&lt;Entity&gt;...&lt;/Entity&gt;&lt;Value&gt;x&lt;/Value&gt;&lt;/Array&gt;  an array of structs / strings
    ///   &lt;/Entity&gt;
    /// &lt;/Seed&gt;
    /// A top-level Entity without its resource's id field gets the next id.
    /// </summary>
    public static class Seed
    {
        public static void Load(XmlDocument seed, Store store)
        {
            foreach (XmlElement entity in seed.DocumentElement.SelectNodes("Entity"))
            {
                store.Add(entity.GetAttribute("resource"), ReadStruct(entity));
            }
        }

        private static Hashtable ReadStruct(XmlElement element)
        {
            Hashtable entity = new Hashtable();
            foreach (XmlNode child in element.ChildNodes)
            {
                XmlElement field = child as XmlElement;
                if (field != null)
                {
                    entity[field.GetAttribute("name")] = ReadValue(field);
                }
            }
            return entity;
        }

        private static object ReadValue(XmlElement element)
        {
            switch (element.Name)
            {
                case "Struct":
                case "Entity":
                    return ReadStruct(element);
                case "Array":
                    ArrayList items = new ArrayList();
                    foreach (XmlNode child in element.ChildNodes)
                    {
                        if (child is XmlElement)
                        {
                            items.Add(ReadValue((XmlElement)child));
                        }
                    }
                    return items;
                case "Field":
                case "Value":
                    return Typed(element.InnerText, element.GetAttribute("type"));
                default:
                    throw new FormatException("Unknown seed element <" + element.Name + ">.");
            }
        }

        private static object Typed(string text, string type)
        {
            switch (type)
            {
                case "":
                case "string":
                    return text;
                case "int":
                    return int.Parse(text, CultureInfo.InvariantCulture);
                case "boolean":
                    return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
                case "double":
                    return double.Parse(text, CultureInfo.InvariantCulture);
                case "nil":
                    return null;
                default:
                    throw new FormatException("Unknown seed field type '" + type + "'.");
            }
        }
    }
}
