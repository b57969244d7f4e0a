/*
 * Reads a Magento store's customer groups through customer_group.list, using a fresh proxy and
 * Helper.Process, and maps each returned struct onto a CustomerGroup.
 */
using CookComputing.XmlRpc;
using System;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// One customer group as customer_group.list returns it.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class CustomerGroup
    {
        #region Private Fields
        private const string _customer_group_list = "customer_group.list";
        #endregion

        /// <summary>
        /// The wire names customer_group_id and customer_group_code map onto Id and Code. Renaming
        /// the properties keeps the mapping intact, but changing these strings breaks the match
        /// with the response.
        /// </summary>
        [XmlRpcMember("customer_group_id")]
        public string Id { get; set; }
        [XmlRpcMember("customer_group_code")]
        public string Code { get; set; }

        #region Public Methods
        public static MagentoXmlRpcResponse<CustomerGroup[]> List(string apiUrl, string sessionId)
        {
            ICustomerGroup proxy = (ICustomerGroup)XmlRpcProxyGen.Create(typeof(ICustomerGroup));
            proxy.Url = apiUrl;

            Func<CustomerGroup[]> response = () =>
            {
                return proxy.List(sessionId, _customer_group_list);
            };

            return Helper.Process<CustomerGroup[]>(response, proxy);
        }
        #endregion

        #region Web Services Interface
        public interface ICustomerGroup : IXmlRpcProxy
        {
            /// <summary>
            /// Only the session id and the method name are sent; there is no argument array.
            /// </summary>
            [XmlRpcMethod("call")]
            CustomerGroup[] List(string sessionId, string method);
        }
        #endregion
    }
}
