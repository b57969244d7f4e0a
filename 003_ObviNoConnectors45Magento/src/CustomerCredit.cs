/*
 * Wraps the customer_credit methods of a Magento XML-RPC API as static calls that each return a
 * MagentoXmlRpcResponse, and is also the record type that the list method returns. Every public
 * method builds a fresh proxy from ICustomerCredit and points it at apiUrl. It then wraps the
 * remote call in a delegate and hands the delegate and the proxy to Helper.Process. No state is
 * kept between calls, so the caller supplies the session id with each one.
 */
using CookComputing.XmlRpc;
using System;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// One customer's store credit, from the customer credit extension's customer_credit methods.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class CustomerCredit
    {
        #region Private Fields
        /// <summary>
        /// These are the resource-method names sent as the second argument of the single XML-RPC
        /// method call. The server picks the operation from this string, so a misspelt name is only
        /// caught by the server, not here.
        /// </summary>
        private const string _customer_credit_list = "customer_credit.list";
        private const string _customer_credit_getCredit = "customer_credit.getCredit";
        private const string _customer_credit_setCredit = "customer_credit.setCredit";
        private const string _customer_credit_increaseCredit = "customer_credit.increaseCredit";
        private const string _customer_credit_decreaseCredit = "customer_credit.decreaseCredit";
        #endregion

        /// <summary>
        /// These members are read from the response struct by exact name, since no XmlRpcMember
        /// attribute renames them. value stays a string, so a caller must parse the amount itself.
        /// </summary>
        public string customer_id { get; set; }
        public string value { get; set; }
        public string website_id { get; set; }

        #region Public Methods
        public static MagentoXmlRpcResponse<CustomerCredit[]> List(string apiUrl, string sessionId)
        {
            // A new proxy for each call means no URL or other proxy setting carries over from one
            // call to the next.
            ICustomerCredit proxy = (ICustomerCredit)XmlRpcProxyGen.Create(typeof(ICustomerCredit));
            proxy.Url = apiUrl;

            // The call is not made here: the delegate and the proxy go to Helper.Process, which
            // fills the response object.
            Func<CustomerCredit[]> response = () =>
            {
                return proxy.List(sessionId, _customer_credit_list);
            };

            return Helper.Process<CustomerCredit[]>(response, proxy);
        }

        public static MagentoXmlRpcResponse<double> GetCredit(string apiUrl, string sessionId, string customerId)
        {
            ICustomerCredit proxy = (ICustomerCredit)XmlRpcProxyGen.Create(typeof(ICustomerCredit));
            proxy.Url = apiUrl;

            Func<double> response = () =>
            {
                // customerId goes on the wire as a string here and in SetCredit, but as an int in
                // IncreaseCredit and DecreaseCredit, following each method's parameter type.
                return proxy.GetCredit(sessionId, _customer_credit_getCredit, new object[] { customerId });
            };

            return Helper.Process<double>(response, proxy);
        }

        public static MagentoXmlRpcResponse<bool> SetCredit(string apiUrl, string sessionId, string customerId, double amount)
        {
            ICustomerCredit proxy = (ICustomerCredit)XmlRpcProxyGen.Create(typeof(ICustomerCredit));
            proxy.Url = apiUrl;

            Func<bool> response = () =>
            {
                // Arguments are positional, with the customer id first and the amount second. The
                // amount is sent as an XML-RPC double.
                return proxy.SetCredit(sessionId, _customer_credit_setCredit, new object[] { customerId, amount });
            };

            return Helper.Process<bool>(response, proxy);
        }

        public static MagentoXmlRpcResponse<bool> IncreaseCredit(string apiUrl, string sessionId, int customerId, double amount)
        {
            ICustomerCredit proxy = (ICustomerCredit)XmlRpcProxyGen.Create(typeof(ICustomerCredit));
            proxy.Url = apiUrl;

            Func<bool> response = () =>
            {
                return proxy.IncreaseCredit(sessionId, _customer_credit_increaseCredit, new object[] { customerId, amount });
            };

            return Helper.Process<bool>(response, proxy);
        }

        public static MagentoXmlRpcResponse<bool> DecreaseCredit(string apiUrl, string sessionId, int customerId, double amount)
        {
            ICustomerCredit proxy = (ICustomerCredit)XmlRpcProxyGen.Create(typeof(ICustomerCredit));
            proxy.Url = apiUrl;

            Func<bool> response = () =>
            {
                return proxy.DecreaseCredit(sessionId, _customer_credit_decreaseCredit, new object[] { customerId, amount });
            };

            return Helper.Process<bool>(response, proxy);
        }
        #endregion

        #region Web Services Interface
        public interface ICustomerCredit : IXmlRpcProxy
        {
            [XmlRpcMethod("call")]
            CustomerCredit[] List(string sessionId, string method);

            [XmlRpcMethod("call")]
            double GetCredit(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            bool SetCredit(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            bool IncreaseCredit(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            bool DecreaseCredit(string sessionId, string method, object[] args);
        }
        #endregion
    }
}
