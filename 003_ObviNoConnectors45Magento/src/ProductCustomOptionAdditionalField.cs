/*
 * Holds one element of a custom option's additional_fields array as string properties named
 * exactly like the wire members; any member the server leaves out stays null because missing
 * mappings are ignored.
 */
using CookComputing.XmlRpc;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// One entry of additional_fields in catalog_product_custom_option.info.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class ProductCustomOptionAdditionalField
    {
        public string value_id { get; set; }
        public string title { get; set; }
        public string price { get; set; }
        public string price_type { get; set; }
        public string sku { get; set; }
        public string sort_order { get; set; }
        public string max_characters { get; set; }
        public string file_extension { get; set; }
        public string image_size_x { get; set; }
        public string image_size_y { get; set; }
    }
}
