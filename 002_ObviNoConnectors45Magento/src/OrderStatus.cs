/*
 * A data record for one XML-RPC struct of string members named as on the wire.
 * MappingAction.Ignore leaves any member the reply omits null instead of failing deserialization.
 */
using CookComputing.XmlRpc;

namespace ObviNo.Connectors45.Magento
{
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class OrderStatus
    {
        public string comment { get; set; }
        public string created_at { get; set; }
        public string increment_id { get; set; }
        public string is_active { get; set; }
        public string is_customer_notified { get; set; }
        public string parent_id { get; set; }
        public string status { get; set; }
        public string store_id { get; set; }
        public string updated_at { get; set; }
    }
}
