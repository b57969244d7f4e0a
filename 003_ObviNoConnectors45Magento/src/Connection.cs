/*
 * Opens and closes Magento API sessions. Login sends the user and key and returns the session
 * string that the other classes' sessionId parameters take; EndSession closes that session. Both
 * build a fresh IConnection proxy per call and go through Helper.Process.
 */
using CookComputing.XmlRpc;
using System;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// Opens and closes an API session. These are top-level XML-RPC methods, not routed through "call".
    /// </summary>
    public class Connection
    {
        #region Public Methods
        public static MagentoXmlRpcResponse<string> Login(string apiUrl, string user, string password)
        {
            IConnection proxy = (IConnection)XmlRpcProxyGen.Create(typeof(IConnection));
            proxy.Url = apiUrl;

            Func<string> response = () =>
            {
                return proxy.Login(user, password);
            };

            return Helper.Process<string>(response, proxy);
        }

        /// <summary>
        /// This needs the session id Login returned. A fresh proxy is made here, so no proxy state
        /// carries over from Login.
        /// </summary>
        public static MagentoXmlRpcResponse<bool> EndSession(string apiUrl, string sessionId)
        {
            IConnection proxy = (IConnection)XmlRpcProxyGen.Create(typeof(IConnection));
            proxy.Url = apiUrl;

            Func<bool> response = () =>
            {
                return proxy.EndSession(sessionId);
            };

            return Helper.Process<bool>(response, proxy);
        }
        #endregion

        #region Web Services Interface
        public interface IConnection : IXmlRpcProxy
        {
            /// <summary>
            /// The password argument of Login is what fills this apiKey parameter.
            /// </summary>
            [XmlRpcMethod("login")]
            string Login(string user, string apiKey);

            [XmlRpcMethod("endSession")]
            bool EndSession(string sessionId);
        }
        #endregion
    }
}
