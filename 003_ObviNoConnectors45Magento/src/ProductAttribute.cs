/*
 * Reads product attributes over Magento's XML-RPC API: List returns the attributes of one
 * attribute set and Info the details of one attribute. Each public method generates a new proxy,
 * points it at apiUrl, wraps the remote call in a delegate and hands the delegate and proxy to
 * Helper.Process, which yields the MagentoXmlRpcResponse. The same class is the result type of
 * both calls, so each call fills only part of its properties.
 */
using CookComputing.XmlRpc;
using System;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// One product attribute as catalog_product_attribute.list (attribute_id, code, type, required,
    /// scope) and catalog_product_attribute.info (attribute_code, frontend_input ...) return it.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class ProductAttribute
    {
        #region Private Fields
        private const string _catalog_product_attribute_list = "catalog_product_attribute.list";
        private const string _catalog_product_attribute_info = "catalog_product_attribute.info";
        #endregion

        /// <summary>
        /// The properties up to Scope are filled by the list call and AttributeCode and
        /// FrontendInput by the info call; the others stay null because missing members are
        /// ignored.
        /// </summary>
        [XmlRpcMember("attribute_id")]
        public string AttributeId { get; set; }
        [XmlRpcMember("code")]
        public string Code { get; set; }
        [XmlRpcMember("type")]
        public string Type { get; set; }
        [XmlRpcMember("required")]
        public string Required { get; set; }
        [XmlRpcMember("scope")]
        public string Scope { get; set; }
        [XmlRpcMember("attribute_code")]
        public string AttributeCode { get; set; }
        [XmlRpcMember("frontend_input")]
        public string FrontendInput { get; set; }

        #region Public Methods
        public static MagentoXmlRpcResponse<ProductAttribute[]> List(string apiUrl, string sessionId, string setId)
        {
            IProductAttribute proxy = (IProductAttribute)XmlRpcProxyGen.Create(typeof(IProductAttribute));
            proxy.Url = apiUrl;

            // The remote call runs only when Helper.Process invokes this delegate, not when it is
            // created.
            Func<ProductAttribute[]> response = () =>
            {
                return proxy.List(sessionId, _catalog_product_attribute_list, new object[] { setId });
            };

            return Helper.Process<ProductAttribute[]>(response, proxy);
        }

        public static MagentoXmlRpcResponse<ProductAttribute> Info(string apiUrl, string sessionId, string attributeId)
        {
            IProductAttribute proxy = (IProductAttribute)XmlRpcProxyGen.Create(typeof(IProductAttribute));
            proxy.Url = apiUrl;

            Func<ProductAttribute> response = () =>
            {
                return proxy.Info(sessionId, _catalog_product_attribute_info, new object[] { attributeId });
            };

            return Helper.Process<ProductAttribute>(response, proxy);
        }
        #endregion

        #region Web Services Interface
        /// <summary>
        /// Both methods target the same remote method "call", and only the declared return type
        /// decides how the reply is deserialized.
        /// </summary>
        public interface IProductAttribute : IXmlRpcProxy
        {
            [XmlRpcMethod("call")]
            ProductAttribute[] List(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            ProductAttribute Info(string sessionId, string method, object[] args);
        }
        #endregion
    }
}
