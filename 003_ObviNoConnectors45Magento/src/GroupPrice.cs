using CookComputing.XmlRpc;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// One row of the group_price member of catalog_product.info.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class GroupPrice
    {
        public string website_id { get; set; }
        public string cust_group { get; set; }
        public string price { get; set; }
    }
}
