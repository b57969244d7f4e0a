/*
 * Lists the gift cards on one quote through giftcard.list. A proxy is created for each call, and
 * the result comes back as Helper.Process's response around GiftCard records.
 */
using CookComputing.XmlRpc;
using System;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// One gift card applied to a quote, as giftcard.list returns it.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class GiftCard
    {
        #region Private Fields
        private const string _giftcard_list = "giftcard.list";
        #endregion

        /// <summary>
        /// Member names match the response struct exactly. Amounts arrive and stay as strings, and
        /// members absent from a struct are left null under the Ignore mapping.
        /// </summary>
        public string base_used_amount { get; set; }
        public string code { get; set; }
        public string giftcard_id { get; set; }
        public string used_amount { get; set; }

        #region Public Methods
        public static MagentoXmlRpcResponse<GiftCard[]> List(string apiUrl, string sessionId, string quoteId)
        {
            IGiftCard proxy = (IGiftCard)XmlRpcProxyGen.Create(typeof(IGiftCard));
            proxy.Url = apiUrl;

            Func<GiftCard[]> response = () =>
            {
                // The quote id is the only positional argument.
                return proxy.List(sessionId, _giftcard_list, new object[] { quoteId });
            };

            return Helper.Process<GiftCard[]>(response, proxy);
        }
        #endregion

        #region Web Services Interface
        public interface IGiftCard : IXmlRpcProxy
        {
            [XmlRpcMethod("call")]
            GiftCard[] List(string sessionId, string method, object[] args);
        }
        #endregion
    }
}
