namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// One ItemBatchGroupPrice row as PushDataItemBatch reads it from the transaction; it travels
    /// to the server inside the massUpdate XML, not as an XML-RPC struct.
    /// </summary>
    public class ProductGroupPrice
    {
        public string group { get; set; }
        public string price { get; set; }
        public string website_id { get; set; }
    }
}
