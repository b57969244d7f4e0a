/*
 * Sends one stock update for a product through Magento's XML-RPC "call" method. Update builds a
 * proxy for the nested IStockItem interface and points it at apiUrl. It then hands a deferred call
 * and the proxy to Helper.Process, which returns the MagentoXmlRpcResponse. The class itself is
 * the struct that carries sku, qty and is_in_stock.
 */
using CookComputing.XmlRpc;
using System;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// The stock data struct of cataloginventory_stock_item, and the entry point for its update.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class CatalogInventoryStockItem
    {
        #region Private Fields
        private const string _cataloginventory_stock_item_update = "cataloginventory_stock_item.update";
        #endregion

        public string sku { get; set; }
        public string qty { get; set; }
        public string is_in_stock { get; set; }

        #region Public Methods
        public static MagentoXmlRpcResponse<bool> Update(string apiUrl, string sessionId, string sku, CatalogInventoryStockItem item)
        {
            IStockItem proxy = (IStockItem)XmlRpcProxyGen.Create(typeof(IStockItem));
            proxy.Url = apiUrl;

            Func<bool> response = () =>
            {
                // The product is named by the sku argument, and item travels as the second
                // positional argument, a struct.
                return proxy.Update(sessionId, _cataloginventory_stock_item_update, new object[] { sku, item });
            };

            return Helper.Process<bool>(response, proxy);
        }
        #endregion

        #region Web Services Interface
        public interface IStockItem : IXmlRpcProxy
        {
            [XmlRpcMethod("call")]
            bool Update(string sessionId, string method, object[] args);
        }
        #endregion
    }
}
