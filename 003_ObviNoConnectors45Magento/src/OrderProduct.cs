using CookComputing.XmlRpc;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// One line of an order, as the items of sales_order.info return it. It is a CatalogProduct
    /// because the order export looks the product up from it and falls back to it; item_id,
    /// product_id, sku, name, price, cost, weight, row_total, created_at, updated_at and
    /// gift_message_available come from CatalogProduct and are not declared again here.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class OrderProduct : CatalogProduct
    {
        public string order_id { get; set; }
        public string quote_item_id { get; set; }
        public string product_type { get; set; }
        /// <summary>
        /// PHP-serialized text.
        /// </summary>
        public string product_options { get; set; }
        public string is_virtual { get; set; }
        public string applied_rule_ids { get; set; }
        public string free_shipping { get; set; }
        public string is_qty_decimal { get; set; }
        public string no_discount { get; set; }
        public string qty_canceled { get; set; }
        public string qty_invoiced { get; set; }
        public string qty_ordered { get; set; }
        public string qty_refunded { get; set; }
        public string qty_shipped { get; set; }
        public string base_price { get; set; }
        public string original_price { get; set; }
        public string base_original_price { get; set; }
        public string tax_percent { get; set; }
        public string tax_amount { get; set; }
        public string base_tax_amount { get; set; }
        public string tax_invoiced { get; set; }
        public string base_tax_invoiced { get; set; }
        public string discount_percent { get; set; }
        public string discount_amount { get; set; }
        public string base_discount_amount { get; set; }
        public string discount_invoiced { get; set; }
        public string base_discount_invoiced { get; set; }
        public string amount_refunded { get; set; }
        public string base_amount_refunded { get; set; }
        public string base_row_total { get; set; }
        public string row_invoiced { get; set; }
        public string base_row_invoiced { get; set; }
        public string row_weight { get; set; }
        public string gift_message_id { get; set; }
        public string gift_message { get; set; }
        public string base_tax_before_discount { get; set; }
        public string tax_before_discount { get; set; }
        public string weee_tax_applied { get; set; }
        public string weee_tax_applied_amount { get; set; }
        public string weee_tax_applied_row_amount { get; set; }
        public string base_weee_tax_applied_amount { get; set; }
        public string base_weee_tax_applied_row_amount { get; set; }
        public string weee_tax_disposition { get; set; }
        public string weee_tax_row_disposition { get; set; }
        public string base_weee_tax_disposition { get; set; }
        public string base_weee_tax_row_disposition { get; set; }
    }
}
