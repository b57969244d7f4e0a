/*
 * Holds the payment struct of an order as plain string properties filled by XML-RPC.NET
 * deserialization, and makes no calls of its own. A member missing from the response leaves its
 * property null, because the class ignores missing mappings.
 */
using CookComputing.XmlRpc;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// The payment of an order, as sales_order.info returns it. Its additional_information struct
    /// has no property here; SalesOrder.Info reads it into OrderInfo.AdditionalInformation.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class Payment
    {
        /// <summary>
        /// Each property name is the wire member name exactly, since no XmlRpcMember attribute
        /// renames it, so renaming a property would stop it from being filled.
        /// </summary>
        public string increment_id { get; set; }
        public string parent_id { get; set; }
        public string created_at { get; set; }
        public string updated_at { get; set; }
        public string is_active { get; set; }
        public string amount_ordered { get; set; }
        public string shipping_amount { get; set; }
        public string base_amount_ordered { get; set; }
        public string base_shipping_amount { get; set; }
        public string method { get; set; }
        public string po_number { get; set; }
        public string cc_type { get; set; }
        public string cc_number_enc { get; set; }
        public string cc_last4 { get; set; }
        public string cc_owner { get; set; }
        public string cc_exp_month { get; set; }
        public string cc_exp_year { get; set; }
        public string cc_ss_start_month { get; set; }
        public string cc_ss_start_year { get; set; }
        public string payment_id { get; set; }
    }
}
