/*
 * Fetches one product custom option over Magento's XML-RPC API and deserializes it into a
 * ProductCustomOptionInfoEntity. Info generates a proxy, points it at apiUrl, defers the call with
 * the option id as its only argument, and lets Helper.Process run it and wrap the result.
 */
using CookComputing.XmlRpc;
using System;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// Entry point for the catalog_product_custom_option methods.
    /// </summary>
    public class ProductCustomOption
    {
        #region Private Fields
        private const string _catalog_product_custom_option_info = "catalog_product_custom_option.info";
        #endregion

        #region Public Methods
        public static MagentoXmlRpcResponse<ProductCustomOptionInfoEntity> Info(string apiUrl, string sessionId, string optionId)
        {
            IProductCustomOption proxy = (IProductCustomOption)XmlRpcProxyGen.Create(typeof(IProductCustomOption));
            proxy.Url = apiUrl;

            Func<ProductCustomOptionInfoEntity> response = () =>
            {
                return proxy.Info(sessionId, _catalog_product_custom_option_info, new object[] { optionId });
            };

            return Helper.Process<ProductCustomOptionInfoEntity>(response, proxy);
        }
        #endregion

        #region Web Services Interface
        public interface IProductCustomOption : IXmlRpcProxy
        {
            /// <summary>
            /// The XML-RPC method is the generic call, and the API method name travels as its
            /// second parameter.
            /// </summary>
            [XmlRpcMethod("call")]
            ProductCustomOptionInfoEntity Info(string sessionId, string method, object[] args);
        }
        #endregion
    }
}
