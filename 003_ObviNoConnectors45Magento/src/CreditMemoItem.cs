/*
 * Holds one credit memo line as Magento returns it, with every member as a string, and names the
 * two push fields a memo line needs.
 */
using CookComputing.XmlRpc;
using System.Collections.Generic;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// One line of a credit memo, as the items of sales_order_creditmemo.info return it.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class CreditMemoItem
    {
        /// <summary>
        /// Every member keeps the response's snake_case name, since XML-RPC.NET maps struct members
        /// by property name.
        /// </summary>
        public string item_id { get; set; }
        public string parent_id { get; set; }
        /// <summary>
        /// order_item_id names the order line and is the key of the qtys struct that Create sends.
        /// item_id is this memo line's own id.
        /// </summary>
        public string order_item_id { get; set; }
        public string product_id { get; set; }
        public string sku { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public string additional_data { get; set; }
        /// <summary>
        /// Quantities and amounts stay strings, so callers must parse them before doing any
        /// arithmetic.
        /// </summary>
        public string qty { get; set; }
        public string price { get; set; }
        public string base_price { get; set; }
        public string price_incl_tax { get; set; }
        public string base_price_incl_tax { get; set; }
        public string base_cost { get; set; }
        public string row_total { get; set; }
        public string base_row_total { get; set; }
        public string row_total_incl_tax { get; set; }
        public string base_row_total_incl_tax { get; set; }
        public string tax_amount { get; set; }
        public string base_tax_amount { get; set; }
        public string hidden_tax_amount { get; set; }
        public string base_hidden_tax_amount { get; set; }
        public string discount_amount { get; set; }
        public string base_discount_amount { get; set; }
        public string weee_tax_applied { get; set; }
        public string weee_tax_applied_amount { get; set; }
        public string base_weee_tax_applied_amount { get; set; }
        public string weee_tax_applied_row_amount { get; set; }
        public string base_weee_tax_applied_row_amount { get; set; }
        public string weee_tax_disposition { get; set; }
        public string base_weee_tax_disposition { get; set; }
        public string weee_tax_row_disposition { get; set; }
        public string base_weee_tax_row_disposition { get; set; }

        /// <summary>
        /// The CreditMemoItem fields PushDataCreditMemo reads.
        /// </summary>
        public static List<string> GetPushFields()
        {
            // A new list is built on each call. Order_Item_Id and Qty become one entry of the qtys
            // struct, as its key and its value.
            return new List<string>()
            {
                "Order_Item_Id",
                "Qty"
            };
        }
    }
}
