using CookComputing.XmlRpc;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// One comment of an invoice, as the comments of sales_order_invoice.info return it.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class InvoiceComment
    {
        public string increment_id { get; set; }
        public string parent_id { get; set; }
        public string created_at { get; set; }
        public string updated_at { get; set; }
        public string is_active { get; set; }
        public string comment { get; set; }
        public string is_customer_notified { get; set; }
        public string comment_id { get; set; }
    }
}
