using CookComputing.XmlRpc;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// Tells the shop that an import of one object type has finished.
    /// </summary>
    public class Utils
    {
        #region Private Fields
        private const string _utils_syncComplete = "utils.syncComplete";
        #endregion

        #region Public Methods
        /// <summary>
        /// Calls the proxy directly: the caller catches and logs any failure itself.
        /// </summary>
        public static bool SyncComplete(string apiUrl, string sessionId, string objectType, string updateType)
        {
            IUtils proxy = (IUtils)XmlRpcProxyGen.Create(typeof(IUtils));
            proxy.Url = apiUrl;
            return proxy.SyncComplete(sessionId, _utils_syncComplete, new object[] { objectType, updateType });
        }
        #endregion

        #region Web Services Interface
        public interface IUtils : IXmlRpcProxy
        {
            [XmlRpcMethod("call")]
            bool SyncComplete(string sessionId, string method, object[] args);
        }
        #endregion
    }
}
