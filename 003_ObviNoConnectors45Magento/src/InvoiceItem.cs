/*
 * Holds one invoice line as the server returns it, and names the detail fields that an invoice
 * push reads.
 */
using CookComputing.XmlRpc;
using System.Collections.Generic;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// One line of an invoice, as the items of sales_order_invoice.info return it.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class InvoiceItem
    {
        /// <summary>
        /// All members map by exact name and stay strings, including qty and the prices, so
        /// quantities and amounts need parsing before use.
        /// </summary>
        public string increment_id { get; set; }
        public string parent_id { get; set; }
        public string created_at { get; set; }
        public string updated_at { get; set; }
        public string is_active { get; set; }
        public string weee_tax_applied { get; set; }
        public string qty { get; set; }
        public string cost { get; set; }
        public string price { get; set; }
        public string tax_amount { get; set; }
        public string row_total { get; set; }
        public string base_price { get; set; }
        public string base_tax_amount { get; set; }
        public string base_row_total { get; set; }
        public string base_weee_tax_applied_amount { get; set; }
        public string base_weee_tax_applied_row_amount { get; set; }
        public string weee_tax_applied_amount { get; set; }
        public string weee_tax_applied_row_amount { get; set; }
        public string weee_tax_disposition { get; set; }
        public string weee_tax_row_disposition { get; set; }
        public string base_weee_tax_disposition { get; set; }
        public string base_weee_tax_row_disposition { get; set; }
        public string sku { get; set; }
        public string name { get; set; }
        /// <summary>
        /// order_item_id ties this line to the order line it bills. It is the same kind of key that
        /// Invoice.Create's itemsQty struct maps to a quantity.
        /// </summary>
        public string order_item_id { get; set; }
        public string product_id { get; set; }
        /// <summary>
        /// item_id is this line's own id, separate from order_item_id and product_id.
        /// </summary>
        public string item_id { get; set; }

        /// <summary>
        /// The InvoiceDetail fields PushDataInvoice reads.
        /// </summary>
        public static List<string> GetPushFields()
        {
            // The list is built anew on each call, so changes made by one caller do not reach the
            // next.
            return new List<string>()
            {
                "item_id",
                "quantity"
            };
        }
    }
}
