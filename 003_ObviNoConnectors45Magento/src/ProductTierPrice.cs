/*
 * Reads a product's tier prices over Magento's XML-RPC API and names the fields used when pushing
 * them. List sends the SKU as the only argument of the tier price info method through a freshly
 * generated proxy, and Helper.Process runs the deferred call and wraps the returned array.
 */
using CookComputing.XmlRpc;
using System;
using System.Collections.Generic;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// One tier price row as catalog_product_attribute_tier_price.info returns it.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class ProductTierPrice
    {
        #region Private Fields
        private const string _catalog_product_attribute_tier_price_info = "catalog_product_attribute_tier_price.info";
        #endregion

        public string customer_group_id { get; set; }
        public string website { get; set; }
        public string qty { get; set; }
        public string price { get; set; }

        #region Public Methods
        /// <summary>
        /// The ItemTierPrice fields PushDataItem reads.
        /// </summary>
        public static List<string> GetPushFields()
        {
            // These four capitalized names are not the property names below, so renaming a
            // property does not change them, and the reverse holds too.
            return new List<string>()
            {
                "Customer_Group_Id",
                "Website",
                "Qty",
                "Price"
            };
        }

        public static MagentoXmlRpcResponse<ProductTierPrice[]> List(string apiUrl, string sessionId, string sku)
        {
            IProductTierPrice proxy = (IProductTierPrice)XmlRpcProxyGen.Create(typeof(IProductTierPrice));
            proxy.Url = apiUrl;

            Func<ProductTierPrice[]> response = () =>
            {
                // Although the API method is an info call, the interface declares an array result,
                // so each returned row becomes one ProductTierPrice.
                return proxy.List(sessionId, _catalog_product_attribute_tier_price_info, new object[] { sku });
            };

            return Helper.Process<ProductTierPrice[]>(response, proxy);
        }
        #endregion

        #region Web Services Interface
        public interface IProductTierPrice : IXmlRpcProxy
        {
            [XmlRpcMethod("call")]
            ProductTierPrice[] List(string sessionId, string method, object[] args);
        }
        #endregion
    }
}
