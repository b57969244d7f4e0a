/*
 * Describes one store view and fetches all of them. List makes a proxy for the given endpoint,
 * wraps the remote call in a lambda, and returns whatever Helper.Process makes of that call and
 * proxy.
 */
using CookComputing.XmlRpc;
using System;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// One store view, as store.list returns it.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class Store
    {
        #region Private Fields
        private const string _store_list = "store.list";
        #endregion

        public string code { get; set; }
        public string group_id { get; set; }
        public string is_active { get; set; }
        public string name { get; set; }
        public string sort_order { get; set; }
        public string store_id { get; set; }
        public string website_id { get; set; }

        #region Public Methods
        public static MagentoXmlRpcResponse<Store[]> List(string apiUrl, string sessionId)
        {
            IStore proxy = (IStore)XmlRpcProxyGen.Create(typeof(IStore));
            proxy.Url = apiUrl;

            Func<Store[]> response = () =>
            {
                return proxy.List(sessionId, _store_list);
            };

            return Helper.Process<Store[]>(response, proxy);
        }
        #endregion

        #region Web Services Interface
        public interface IStore : IXmlRpcProxy
        {
            /// <summary>
            /// Every API method goes through the server's one call method, with the session id
            /// first and the real method name, here store.list, second.
            /// </summary>
            [XmlRpcMethod("call")]
            Store[] List(string sessionId, string method);
        }
        #endregion
    }
}
