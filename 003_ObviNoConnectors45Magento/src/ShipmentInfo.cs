using CookComputing.XmlRpc;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// One shipment as sales_order_shipment.info returns it: the list fields plus its items,
    /// tracks and comments.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class ShipmentInfo : Shipment
    {
        public ShipmentItem[] items { get; set; }
        public ShipmentTrackingNumber[] tracks { get; set; }
        public ShipmentComment[] comments { get; set; }
    }
}
