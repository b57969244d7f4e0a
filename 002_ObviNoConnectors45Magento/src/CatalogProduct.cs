/*
 * Wraps the Magento XML-RPC product API. Each static method builds a typed proxy from the nested
 * IProduct interface, points it at the given URL and sends one "call" request naming a
 * catalog_product method, with a session id and optional arguments. Most calls go to
 * Helper.Process as a delegate, together with the proxy, and come back as a MagentoXmlRpcResponse
 * with Data and Trace. GetSpecialPrice and Delete return the raw result instead. Instances are
 * deserialized product records, and Info also reparses the Trace so that members with no matching
 * property are kept in a per-instance dictionary.
 */
using CookComputing.XmlRpc;
using System;
using System.Collections.Generic;
using System.Xml;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// Ignore lets a returned struct omit any of these properties without a mapping error; the
    /// absent ones stay null.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class CatalogProduct
    {
        #region Private Fields
        /// <summary>
        /// Each constant is the method string passed as the second parameter of the generic "call"
        /// request, so changing one changes which remote operation its wrapper invokes.
        /// </summary>
        private const string _catalog_product_currentStore = "catalog_product.currentStore";
        private const string _catalog_product_list = "catalog_product.list";
        private const string _catalog_product_info = "catalog_product.info";
        private const string _catalog_product_create = "catalog_product.create";
        private const string _catalog_product_update = "catalog_product.update";
        private const string _catalog_product_setSpecialPrice = "catalog_product.setSpecialPrice";
        private const string _catalog_product_getSpecialPrice = "catalog_product.getSpecialPrice";
        private const string _catalog_product_delete = "catalog_product.delete";
        private const string _catalog_product_massUpdate = "catalog_product.massUpdate";
        private const string _catalog_product_listOfAdditionalAttributes = "catalog_product.listOfAdditionalAttributes";
        private const string _catalog_product_getAllAttributes = "catalog_product.getAllAttributes";
        private const string _catalog_product_getAllAttributeCodes = "catalog_product.getAllAttributeCodes";
        private const string _catalog_product_masterItemDownload = "catalog_product.masterItemDownload";
        private const string _catalog_product_categoryItemDownload = "catalog_product.categoryItemDownload";
        /// <summary>
        /// Info fills this with every member found in the raw response, including names no property
        /// covers. On instances built any other way it stays null until SetCustomFieldsDictionary
        /// is called.
        /// </summary>
        [NonSerialized]
        public Dictionary<string, string> _productCustomFieldsDictionary = null;
        #endregion
        public string activation_information { get; set; }
        public string additional_data { get; set; }
        public string[] categories { get; set; }
        public string[] category_ids { get; set; }
        public string color { get; set; }
        public string cost { get; set; }
        public string country_of_manufacture { get; set; }
        public string created_at { get; set; }
        public string custom_design { get; set; }
        public string custom_design_from { get; set; }
        public string custom_design_to { get; set; }
        public string custom_layout_update { get; set; }
        public string description { get; set; }
        public string dimension { get; set; }
        public string enable_googlecheckout { get; set; }
        public string gift_message_available { get; set; }
        public GroupPrice[] group_price { get; set; }
        /// <summary>
        /// Declared as object so that any XML-RPC value type sent for this member deserializes
        /// without a type mismatch; required_options is declared the same way.
        /// </summary>
        public object has_options { get; set; }
        public string image_label { get; set; }
        public string in_depth { get; set; }
        public string item_id { get; set; }
        public string manufacturer { get; set; }
        public string meta_description { get; set; }
        public string meta_keyword { get; set; }
        public string meta_title { get; set; }
        public string minimal_price { get; set; }
        public string model { get; set; }
        public string msrp { get; set; }
        public string msrp_display_actual_price_type { get; set; }
        public string msrp_enabled { get; set; }
        public string name { get; set; }
        public string news_from_date { get; set; }
        public string news_to_date { get; set; }
        public string old_id { get; set; }
        public string options_container { get; set; }
        public string order_item_id { get; set; }
        public string parent_id { get; set; }
        public string price { get; set; }
        public string product_id { get; set; }
        public string qty { get; set; }
        public object required_options { get; set; }
        public string row_total { get; set; }
        public string set { get; set; }
        public string short_description { get; set; }
        public string sku { get; set; }
        public string small_image_label { get; set; }
        public string special_from_date { get; set; }
        public string special_price { get; set; }
        public string special_to_date { get; set; }
        public string status { get; set; }
        public string tax_class_id { get; set; }
        public string thumbnail_label { get; set; }
        public ProductTierPrice[] tier_price { get; set; }
        public string type { get; set; }
        public string type_id { get; set; }
        public string updated_at { get; set; }
        public string url_key { get; set; }
        public string url_path { get; set; }
        public string visibility { get; set; }
        public string weight { get; set; }
        public string[] websites { get; set; }

        #region Public Methods
        /// <summary>
        /// Returns a new list on each call, so callers may change it freely. The names are
        /// capitalised, and Store_Id, Inventory and Is_In_Stock have no counterpart among this
        /// class's properties.
        /// </summary>
        public static List<string> GetPushFields()
        {
            return new List<string>()
            {
                "SKU",
                "Name",
                "Description",
                "Short_Description",
                "Weight",
                "Status",
                "Country_Of_Manufacture",
                "Price",
                "Special_Price",
                "Cost",
                "MSRP_Enabled",
                "MSRP_Display_Actual_Price_Type",
                "MSRP",
                "Enable_Googlecheckout",
                "Meta_Title",
                "Meta_Keyword",
                "Meta_Description",
                "Store_Id",
                "Inventory",
                "Is_In_Stock"
            };
        }

        /// <summary>
        /// Returns the stored reference itself, or null when none was set, so edits made by the
        /// caller show up on this instance.
        /// </summary>
        public Dictionary<string, string> GetCustomFieldsDictionary()
        {
            return _productCustomFieldsDictionary;
        }

        /// <summary>
        /// Keeps the reference as given without copying it; passing null clears it.
        /// </summary>
        public void SetCustomFieldsDictionary(Dictionary<string, string> dictionary)
        {
            _productCustomFieldsDictionary = dictionary;
        }

        /// <summary>
        /// ProductCustomFields is reached through its type name, so this is a static member. A
        /// dictionary set through one instance is seen by every instance, unlike the per-instance
        /// dictionary above.
        /// </summary>
        public Dictionary<string, string> GetCustomFields()
        {
            return ProductCustomFields.CustomFields;
        }

        public void SetCustomFields(Dictionary<string, string> fields)
        {
            ProductCustomFields.CustomFields = fields;
        }

        /// <summary>
        /// Sends currentStore with no argument array. The proxy and delegate are built fresh on
        /// each call, so no state carries between calls.
        /// </summary>
        public static MagentoXmlRpcResponse<string> CurrentStore(string apiUrl, string sessionId)
        {
            IProduct proxy = (IProduct)XmlRpcProxyGen.Create(typeof(IProduct));
            proxy.Url = apiUrl;

            // Deferring the request into a delegate lets Helper.Process decide when it runs, with
            // the proxy passed alongside it.
            Func<string> response = () =>
            {
                return proxy.CurrentStore(sessionId, _catalog_product_currentStore);
            };

            return Helper.Process<string>(response, proxy);
        }

        /// <summary>
        /// Here args is not params, so callers must build the array themselves.
        /// </summary>
        public static MagentoXmlRpcResponse<string> CurrentStore(string apiUrl, string sessionId, object[] args)
        {
            IProduct proxy = (IProduct)XmlRpcProxyGen.Create(typeof(IProduct));
            proxy.Url = apiUrl;

            Func<string> response = () =>
            {
                return proxy.CurrentStore(sessionId, _catalog_product_currentStore, args);
            };

            return Helper.Process<string>(response, proxy);
        }

        /// <summary>
        /// A call of List(url, session) binds to this overload rather than the params one, and the
        /// request then carries no args parameter.
        /// </summary>
        public static MagentoXmlRpcResponse<CatalogProduct[]> List(string apiUrl, string sessionId)
        {
            IProduct proxy = (IProduct)XmlRpcProxyGen.Create(typeof(IProduct));
            proxy.Url = apiUrl;

            Func<CatalogProduct[]> response = () =>
            {
                return proxy.List(sessionId, _catalog_product_list);
            };

            return Helper.Process<CatalogProduct[]>(response, proxy);
        }

        /// <summary>
        /// The params array is sent as one request parameter; for example, a single filter struct f
        /// becomes the array [f].
        /// </summary>
        public static MagentoXmlRpcResponse<CatalogProduct[]> List(string apiUrl, string sessionId, params object[] args)
        {
            IProduct proxy = (IProduct)XmlRpcProxyGen.Create(typeof(IProduct));
            proxy.Url = apiUrl;

            Func<CatalogProduct[]> response = () =>
            {
                return proxy.List(sessionId, _catalog_product_list, args);
            };

            return Helper.Process<CatalogProduct[]>(response, proxy);
        }

        /// <summary>
        /// Returns the typed product plus, on its Data, a dictionary of every member found in the
        /// raw response. Fields outside the property list stay reachable through
        /// GetCustomFieldsDictionary.
        /// </summary>
        public static MagentoXmlRpcResponse<CatalogProduct> Info(string apiUrl, string sessionId, params object[] args)
        {
            IProduct proxy = (IProduct)XmlRpcProxyGen.Create(typeof(IProduct));
            proxy.Url = apiUrl;

            // Filled only after the call returns; it stays empty when the trace yields no member
            // nodes.
            Dictionary<string, string> customFieldDictionary = new Dictionary<string, string>();

            Func<CatalogProduct> response = () =>
            {
                return proxy.Info(sessionId, _catalog_product_info, args);
            };

            // The Trace is parsed as XML next. LoadXml throws if the Trace is null or not well
            // formed, and that exception leaves this method.
            MagentoXmlRpcResponse<CatalogProduct> xmlrpcResponse = Helper.Process<CatalogProduct>(response, proxy);

            XmlDocument xDocument = new XmlDocument();
            // With no resolver, DTDs or external entities referenced in the trace are not fetched
            // while loading.
            xDocument.XmlResolver = null;
            xDocument.LoadXml(xmlrpcResponse.Trace);

            XmlNodeList nodeList = Helper.GetMemberNodesFromResponse(xDocument);

            // A null node list skips parsing. Otherwise each member node is parsed by Helper and
            // written into customFieldDictionary, which also settles how a repeated member name is
            // handled.
            if (nodeList != null)
                foreach (object memberNode in nodeList)
                    Helper.ParseMemberNodeAndAddToDictionary((XmlNode)memberNode, customFieldDictionary);

            // When the call produced no product, the parsed fields are dropped rather than
            // attached.
            if (xmlrpcResponse.Data != null)
                xmlrpcResponse.Data.SetCustomFieldsDictionary(customFieldDictionary);

            return xmlrpcResponse;
        }

        /// <summary>
        /// Like the other params wrappers, this forwards args unchanged as the third request
        /// parameter, so their order and shape must match what the remote method takes.
        /// </summary>
        public static MagentoXmlRpcResponse<string> Create(string apiUrl, string sessionId, params object[] args)
        {
            IProduct proxy = (IProduct)XmlRpcProxyGen.Create(typeof(IProduct));
            proxy.Url = apiUrl;

            Func<string> response = () =>
            {
                return proxy.Create(sessionId, _catalog_product_create, args);
            };

            return Helper.Process<string>(response, proxy);
        }

        public static MagentoXmlRpcResponse<bool> Update(string apiUrl, string sessionId, params object[] args)
        {
            IProduct proxy = (IProduct)XmlRpcProxyGen.Create(typeof(IProduct));
            proxy.Url = apiUrl;

            Func<bool> response = () =>
            {
                return proxy.Update(sessionId, _catalog_product_update, args);
            };

            return Helper.Process<bool>(response, proxy);
        }

        public static MagentoXmlRpcResponse<bool> SetSpecialPrice(string apiUrl, string sessionId, object[] args)
        {
            IProduct proxy = (IProduct)XmlRpcProxyGen.Create(typeof(IProduct));
            proxy.Url = apiUrl;

            Func<bool> response = () =>
            {
                return proxy.SetSpecialPrice(sessionId, _catalog_product_setSpecialPrice, args);
            };

            return Helper.Process<bool>(response, proxy);
        }

        /// <summary>
        /// Calls the proxy directly without Helper.Process. The caller gets the bare
        /// ProductSpecialPrice with no Trace, and any exception from the proxy reaches the caller
        /// unchanged.
        /// </summary>
        public static ProductSpecialPrice GetSpecialPrice(string apiUrl, string sessionId, object[] args)
        {
            IProduct proxy = (IProduct)XmlRpcProxyGen.Create(typeof(IProduct));
            proxy.Url = apiUrl;
            return proxy.GetSpecialPrice(sessionId, _catalog_product_getSpecialPrice, args);
        }

        /// <summary>
        /// Takes the same direct path as GetSpecialPrice: it returns a bare bool with no response
        /// wrapper.
        /// </summary>
        public static bool Delete(string apiUrl, string sessionId, object[] args)
        {
            IProduct proxy = (IProduct)XmlRpcProxyGen.Create(typeof(IProduct));
            proxy.Url = apiUrl;
            return proxy.Delete(sessionId, _catalog_product_delete, args);
        }

        public static MagentoXmlRpcResponse<string> MassUpdate(string apiUrl, string sessionId, params object[] args)
        {
            IProduct proxy = (IProduct)XmlRpcProxyGen.Create(typeof(IProduct));
            proxy.Url = apiUrl;
            // Timeout is in milliseconds, so 300000 gives the batch update five minutes; wrappers
            // that set nothing keep the proxy's default.
            proxy.Timeout = 300000;

            Func<string> response = () =>
            {
                return proxy.MassUpdate(sessionId, _catalog_product_massUpdate, args);
            };

            return Helper.Process<string>(response, proxy);
        }

        public static MagentoXmlRpcResponse<ProductAttribute[]> ListOfAdditionalAttributes(string apiUrl, string sessionId, params object[] args)
        {
            IProduct proxy = (IProduct)XmlRpcProxyGen.Create(typeof(IProduct));
            proxy.Url = apiUrl;

            Func<ProductAttribute[]> response = () =>
            {
                return proxy.ListOfAdditionalAttributes(sessionId, _catalog_product_listOfAdditionalAttributes, args);
            };

            return Helper.Process<ProductAttribute[]>(response, proxy);
        }

        public static MagentoXmlRpcResponse<ProductAttribute[]> GetAllAttributes(string apiUrl, string sessionId)
        {
            IProduct proxy = (IProduct)XmlRpcProxyGen.Create(typeof(IProduct));
            proxy.Url = apiUrl;

            Func<ProductAttribute[]> response = () =>
            {
                return proxy.GetAllAttributes(sessionId, _catalog_product_getAllAttributes);
            };

            return Helper.Process<ProductAttribute[]>(response, proxy);
        }

        public static MagentoXmlRpcResponse<string[]> GetAllAttributeCodes(string apiUrl, string sessionId, params object[] args)
        {
            IProduct proxy = (IProduct)XmlRpcProxyGen.Create(typeof(IProduct));
            proxy.Url = apiUrl;

            Func<string[]> response = () =>
            {
                return proxy.GetAllAttributeCodes(sessionId, _catalog_product_getAllAttributeCodes, args);
            };

            return Helper.Process<string[]>(response, proxy);
        }

        public static MagentoXmlRpcResponse<object[]> MasterItemDownload(string apiUrl, string sessionId, params object[] args)
        {
            IProduct proxy = (IProduct)XmlRpcProxyGen.Create(typeof(IProduct));
            proxy.Url = apiUrl;
            // 1800000 ms is thirty minutes, the longest limit in this class, and both bulk
            // download calls use it.
            proxy.Timeout = 1800000;

            Func<object[]> response = () =>
            {
                return proxy.MasterItemDownload(sessionId, _catalog_product_masterItemDownload, args);
            };

            return Helper.Process<object[]>(response, proxy);
        }

        public static MagentoXmlRpcResponse<object[]> CategoryItemDownload(string apiUrl, string sessionId, params object[] args)
        {
            IProduct proxy = (IProduct)XmlRpcProxyGen.Create(typeof(IProduct));
            proxy.Url = apiUrl;
            proxy.Timeout = 1800000;

            Func<object[]> response = () =>
            {
                return proxy.CategoryItemDownload(sessionId, _catalog_product_categoryItemDownload, args);
            };

            return Helper.Process<object[]>(response, proxy);
        }
        #endregion

        #region Web Services Interface
        /// <summary>
        /// XmlRpcProxyGen implements each member as a request to the single remote method "call".
        /// The method string picks the operation, and the declared return type sets the shape the
        /// reply must have to deserialize.
        /// </summary>
        public interface IProduct : IXmlRpcProxy
        {
            /// <summary>
            /// The overloads differ only in whether an args array is sent, which changes the
            /// parameter count of the request.
            /// </summary>
            [XmlRpcMethod("call")]
            string CurrentStore(string sessionId, string method);
     
            [XmlRpcMethod("call")]
            string CurrentStore(string sessionId, string method, object[] args);
     
            [XmlRpcMethod("call")]
            CatalogProduct[] List(string sessionId, string method);
     
            [XmlRpcMethod("call")]
            CatalogProduct[] List(string sessionId, string method, object[] args);
     
            /// <summary>
            /// Only members matching CatalogProduct properties are mapped here; the rest survive
            /// only through the trace parsing in Info.
            /// </summary>
            [XmlRpcMethod("call")]
            CatalogProduct Info(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            string Create(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            bool Update(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            bool SetSpecialPrice(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            ProductSpecialPrice GetSpecialPrice(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            bool Delete(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            string MassUpdate(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            ProductAttribute[] ListOfAdditionalAttributes(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            ProductAttribute[] GetAllAttributes(string sessionId, string method);

            [XmlRpcMethod("call")]
            string[] GetAllAttributeCodes(string sessionId, string method, object[] args);

            /// <summary>
            /// The object[] return leaves the downloaded elements untyped, so callers must cast
            /// each one.
            /// </summary>
            [XmlRpcMethod("call")]
            object[] MasterItemDownload(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            object[] CategoryItemDownload(string sessionId, string method, object[] args);
        }
        #endregion
    }
}
