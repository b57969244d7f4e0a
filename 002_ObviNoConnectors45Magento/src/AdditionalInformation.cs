/*
 * A data record for one XML-RPC struct of string members. Each property name matches the member
 * name on the wire, so values deserialize by exact name.
 */
using CookComputing.XmlRpc;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// With MappingAction.Ignore, a struct that lacks some of these members still deserializes, and
    /// each missing property stays null.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class AdditionalInformation
    {
        public string paypal_express_checkout_shipping_method { get; set; }
        public string paypal_payer_id { get; set; }
        public string paypal_payer_email { get; set; }
        public string paypal_payer_status { get; set; }
        public string paypal_address_status { get; set; }
        public string paypal_correlation_id { get; set; }
        public string paypal_express_checkout_payer_id { get; set; }
        public string paypal_express_checkout_token { get; set; }
        public string paypal_express_checkout_redirect_required { get; set; }
        public string paypal_protection_eligibility { get; set; }
        public string paypal_payment_status { get; set; }
        public string paypal_pending_reason { get; set; }
    }
}
