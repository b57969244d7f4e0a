/*
 * Holds the custom option struct as strings plus an array of ProductCustomOptionAdditionalField;
 * members absent from the reply leave their properties null.
 */
using CookComputing.XmlRpc;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// The struct catalog_product_custom_option.info returns.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class ProductCustomOptionInfoEntity
    {
        public string title { get; set; }
        public string type { get; set; }
        public string sort_order { get; set; }
        public string is_require { get; set; }
        public ProductCustomOptionAdditionalField[] additional_fields { get; set; }
    }
}
