/*
 * Lists product attribute sets over Magento's XML-RPC API and maps each returned struct's set_id
 * and name onto SetId and Name. List generates a proxy, points it at the API URL, defers the call
 * in a delegate and passes the delegate with the proxy to Helper.Process.
 */
using CookComputing.XmlRpc;
using System;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// One product attribute set as catalog_product_attribute_set.list returns it (set_id, name).
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class ProductAttributeSet
    {
        #region Private Fields
        private const string _catalog_product_attribute_set_list = "catalog_product_attribute_set.list";
        #endregion

        [XmlRpcMember("set_id")]
        public string SetId { get; set; }
        [XmlRpcMember("name")]
        public string Name { get; set; }

        #region Public Methods
        public static MagentoXmlRpcResponse<ProductAttributeSet[]> List(string apiUrl, string sessionId)
        {
            IProductAttributeSet proxy = (IProductAttributeSet)XmlRpcProxyGen.Create(typeof(IProductAttributeSet));
            proxy.Url = apiUrl;

            Func<ProductAttributeSet[]> response = () =>
            {
                // catalog_product_attribute_set.list takes no arguments, so, unlike the other
                // calls, no argument array follows the method name.
                return proxy.List(sessionId, _catalog_product_attribute_set_list);
            };

            return Helper.Process<ProductAttributeSet[]>(response, proxy);
        }
        #endregion

        #region Web Services Interface
        public interface IProductAttributeSet : IXmlRpcProxy
        {
            [XmlRpcMethod("call")]
            ProductAttributeSet[] List(string sessionId, string method);
        }
        #endregion
    }
}
