using CookComputing.XmlRpc;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// One tracking number of a shipment, as the tracks of sales_order_shipment.info return it.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class ShipmentTrackingNumber
    {
        public string increment_id { get; set; }
        public string parent_id { get; set; }
        public string created_at { get; set; }
        public string updated_at { get; set; }
        public string is_active { get; set; }
        public string carrier_code { get; set; }
        public string title { get; set; }
        public string number { get; set; }
        public string order_id { get; set; }
        public string track_id { get; set; }
    }
}
