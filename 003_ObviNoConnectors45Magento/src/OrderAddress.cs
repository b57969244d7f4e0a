/*
 * Maps one order address struct and builds the flat field names under which an order's billing and
 * shipping addresses are exported. It shares its prefixes with OrderInfo.GetAddressesDictionary,
 * so both sides produce the same names.
 */
using CookComputing.XmlRpc;
using System.Collections.Generic;
using ObviNo.Connectors45.Magento.ExtensionMethods;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// A billing or shipping address of an order, as sales_order.info returns it.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class OrderAddress
    {
        /// <summary>
        /// These prefixes are internal so that OrderInfo.GetAddressesDictionary can build the same
        /// keys. Changing a prefix here changes both the names listed and the keys written.
        /// </summary>
        internal const string BillingPrefix = "Billing_Address_";
        internal const string ShippingPrefix = "Shipping_Address_";

        public string increment_id { get; set; }
        public string parent_id { get; set; }
        public string created_at { get; set; }
        public string updated_at { get; set; }
        public string is_active { get; set; }
        public string address_type { get; set; }
        public string firstname { get; set; }
        public string lastname { get; set; }
        public string company { get; set; }
        public string street { get; set; }
        public string city { get; set; }
        public string region { get; set; }
        public string postcode { get; set; }
        public string country_id { get; set; }
        public string telephone { get; set; }
        public string fax { get; set; }
        public string region_id { get; set; }
        public string address_id { get; set; }

        /// <summary>
        /// The Order record's address field names, the keys OrderInfo.GetAddressesDictionary
        /// writes: each property with its first letter upper-cased, behind "Billing_Address_" and
        /// behind "Shipping_Address_".
        /// </summary>
        public static List<string> OrderSourceAddressPushFields()
        {
            // Both loops walk the same list from Helper.GetProperties, so the billing and shipping
            // names come out in the same order.
            List<string> fields = new List<string>();
            List<string> properties = Helper.GetProperties<OrderAddress>();

            foreach (string property in properties)
            {
                // For example, street becomes Billing_Address_Street and country_id becomes
                // Billing_Address_Country_id. Only the first letter is upper-cased.
                fields.Add(BillingPrefix + property.UppercaseFirst());
            }

            foreach (string property in properties)
            {
                // All billing names come before any shipping name, and there is one of each for
                // every property returned.
                fields.Add(ShippingPrefix + property.UppercaseFirst());
            }

            return fields;
        }
    }
}
