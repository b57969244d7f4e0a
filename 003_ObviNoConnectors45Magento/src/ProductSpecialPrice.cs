/*
 * Holds a product's special price and its from and to dates as raw strings, with no parsing and no
 * calls.
 */
using CookComputing.XmlRpc;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// The struct catalog_product.getSpecialPrice returns.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class ProductSpecialPrice
    {
        public string special_price { get; set; }
        public string special_from_date { get; set; }
        public string special_to_date { get; set; }
    }
}
