/*
 * A data record for one XML-RPC struct whose string properties carry the wire member names.
 * Because of MappingAction.Ignore, a reply missing any of these members still deserializes,
 * leaving that property null.
 */
using CookComputing.XmlRpc;

namespace ObviNo.Connectors45.Magento
{
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class PaymentTransaction
    {
        public string transaction_id { get; set; }
        public string parent_id { get; set; }
        public string order_id { get; set; }
        public string payment_id { get; set; }
        public string txn_id { get; set; }
        public string parent_txn_id { get; set; }
        public string txn_type { get; set; }
        public string is_closed { get; set; }
        public string additional_information { get; set; }
        public string created_at { get; set; }
    }
}
