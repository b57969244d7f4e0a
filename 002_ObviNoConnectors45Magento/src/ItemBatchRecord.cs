/*
 * Per-SKU result record for an item batch: id, a new-or-not flag, and error and warning text.
 */
namespace ObviNo.Connectors45.Magento {
    public class ItemBatchRecord {
        public string sku { get; set; }
        public string id { get; set; }
        public bool isNew { get; set; }
        public string error { get; set; }
        public string warning { get; set; }
    }
}
