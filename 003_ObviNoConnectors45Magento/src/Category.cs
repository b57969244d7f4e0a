/*
 * Fetches one catalog category through Magento's XML-RPC "call" method and maps the returned
 * struct onto this class. Info creates a proxy for ICategory, sets its Url, and passes a deferred
 * call together with the proxy to Helper.Process. The Ignore mapping on the class means members
 * the response lacks do not cause a mapping error; they just stay null.
 */
using CookComputing.XmlRpc;
using System;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// One catalog category, as catalog_category.info returns it.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class Category
    {
        #region Private Fields
        private const string _catalog_category_info = "catalog_category.info";
        #endregion

        public string all_children { get; set; }
        /// <summary>
        /// This is the only array member. Every other member, numeric-looking ones such as level
        /// and position included, is typed string here.
        /// </summary>
        public string[] available_sort_by { get; set; }
        public string category_id { get; set; }
        public string children { get; set; }
        public string children_count { get; set; }
        public string created_at { get; set; }
        public string custom_design { get; set; }
        public string custom_design_apply { get; set; }
        public string custom_design_from { get; set; }
        public string custom_design_to { get; set; }
        public string custom_layout_update { get; set; }
        public string default_sort_by { get; set; }
        public string description { get; set; }
        public string display_mode { get; set; }
        public string is_active { get; set; }
        public string is_anchor { get; set; }
        public string landing_page { get; set; }
        public string level { get; set; }
        public string meta_description { get; set; }
        public string meta_keywords { get; set; }
        public string meta_title { get; set; }
        public string name { get; set; }
        public string page_layout { get; set; }
        public string parent_id { get; set; }
        public string path { get; set; }
        public string position { get; set; }
        public string updated_at { get; set; }
        public string url_key { get; set; }
        public string url_path { get; set; }

        #region Public Methods
        /// <summary>
        /// categoryId goes on the wire as an XML-RPC int, the single element of the args array
        /// after the session id and method name.
        /// </summary>
        public static MagentoXmlRpcResponse<Category> Info(string apiUrl, string sessionId, int categoryId)
        {
            ICategory proxy = (ICategory)XmlRpcProxyGen.Create(typeof(ICategory));
            proxy.Url = apiUrl;

            Func<Category> response = () =>
            {
                return proxy.Info(sessionId, _catalog_category_info, new object[] { categoryId });
            };

            return Helper.Process<Category>(response, proxy);
        }
        #endregion

        #region Web Services Interface
        public interface ICategory : IXmlRpcProxy
        {
            /// <summary>
            /// All interface methods map to the one XML-RPC method "call", and the Magento method
            /// name travels as the second argument.
            /// </summary>
            [XmlRpcMethod("call")]
            Category Info(string sessionId, string method, object[] args);
        }
        #endregion
    }
}
