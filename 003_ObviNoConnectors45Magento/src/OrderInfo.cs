using CookComputing.XmlRpc;
using System.Collections.Generic;
using ObviNo.Connectors45.Magento.ExtensionMethods;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// One order as sales_order.info returns it. The dictionaries are filled by SalesOrder.Info
    /// from the raw response and are empty, not null, on an order it returns.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class OrderInfo
    {
        public string increment_id { get; set; }
        public string customer_id { get; set; }
        public string customer_email { get; set; }
        public OrderAddress billing_address { get; set; }
        public OrderAddress shipping_address { get; set; }
        public Payment payment { get; set; }
        public OrderProduct[] items { get; set; }

        /// <summary>
        /// The header's string members, by their Magento names.
        /// </summary>
        public Dictionary<string, string> OrderCustomFields { get; set; }

        /// <summary>
        /// One dictionary for each entry of items, in the same order.
        /// </summary>
        public List<Dictionary<string, object>> CustomDetailFields { get; set; }

        /// <summary>
        /// The payment's plain members; names have their first letter upper-cased.
        /// </summary>
        public Dictionary<string, object> PaymentFields { get; set; }

        /// <summary>
        /// The members of the payment's additional_information struct.
        /// </summary>
        public Dictionary<string, string> AdditionalInformation { get; set; }

        /// <summary>
        /// The members of the first card under additional_information's authorize_cards.
        /// </summary>
        public Dictionary<string, string> AuthorizeNetFields { get; set; }

        /// <summary>
        /// Both addresses flattened, keyed as OrderAddress.OrderSourceAddressPushFields names
        /// them, for example "Billing_Address_Country_id". A missing address adds no keys.
        /// </summary>
        public Dictionary<string, string> GetAddressesDictionary()
        {
            Dictionary<string, string> addresses = new Dictionary<string, string>();
            List<string> properties = Helper.GetProperties<OrderAddress>();

            if (billing_address != null)
            {
                foreach (string property in properties)
                {
                    addresses.Add(OrderAddress.BillingPrefix + property.UppercaseFirst(), Helper.GetValue(billing_address, property));
                }
            }

            if (shipping_address != null)
            {
                foreach (string property in properties)
                {
                    addresses.Add(OrderAddress.ShippingPrefix + property.UppercaseFirst(), Helper.GetValue(shipping_address, property));
                }
            }

            return addresses;
        }
    }
}
