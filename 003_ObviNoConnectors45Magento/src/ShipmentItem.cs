/*
 * Holds one line of a shipment as the XML-RPC reader fills it from a response struct: every field
 * is kept as text, and struct members with no matching property are skipped because of the Ignore
 * mapping.
 */
using CookComputing.XmlRpc;
using System.Collections.Generic;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// One line of a shipment, as the items of sales_order_shipment.info return it.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class ShipmentItem
    {
        public string increment_id { get; set; }
        public string parent_id { get; set; }
        public string created_at { get; set; }
        public string updated_at { get; set; }
        public string is_active { get; set; }
        public string sku { get; set; }
        public string name { get; set; }
        public string order_item_id { get; set; }
        public string product_id { get; set; }
        public string weight { get; set; }
        public string price { get; set; }
        /// <summary>
        /// The shipped quantity as text; the push field list calls it quantity, a name that no
        /// property of this class has.
        /// </summary>
        public string qty { get; set; }
        public string item_id { get; set; }

        /// <summary>
        /// The ShipmentDetail fields PushDataShipment reads.
        /// </summary>
        public static List<string> GetPushFields()
        {
            return new List<string>()
            {
                "item_id",
                "quantity"
            };
        }
    }
}
