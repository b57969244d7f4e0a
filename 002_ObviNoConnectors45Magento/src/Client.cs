/*
 * Wraps one Magento XML-RPC session. The connect methods log in and keep the URL, credentials and
 * session id, and the API wrappers pass _url and _sessionId to a static call on an entity type,
 * handing the response and a trace label to Helper.HandleResponse. A Client must connect first,
 * either through a constructor that takes connection details or by calling ConnectToMagento after
 * the parameterless one. Attribute sets, the default set id, all products, attribute codes and the
 * region helper are loaded on first read and then reused. Product mass updates go out as
 * gzip-compressed XML, and customer and address uploads as chunked multicalls. The XmlDocument*
 * methods page through orders, invoices, shipments, credit memos, customers and items, make
 * further lookups per record and write Records/Record/Field XML. Probe methods detect optional
 * server extensions by calling them and treating any exception as absence.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.IO;
using CookComputing.XmlRpc;
using Realisable.Resources;
using Realisable.Utils;

namespace ObviNo.Connectors45.Magento
{
    public class Client
    {
        public const string INVALID_XML_RESPONSE = "Response from server does not contain valid XML.";

        private string _url;

        private string _user;

        private string _password;

        /// <summary>
        /// Session token returned by Connection.Login. The API wrappers send it with _url on every
        /// request. Each ConnectToMagento call replaces it, including the fresh login that
        /// MassUpdater does before uploading.
        /// </summary>
        private string _sessionId;

        /// <summary>
        /// Set to true once a login returns without throwing. Nothing in this class sets it back to
        /// false, not even DisconnectFromMagento, so it records that a login has succeeded at some
        /// point rather than whether the session is still open.
        /// </summary>
        public bool _isConnected;

        /// <summary>
        /// These backing fields feed the lazy properties below, and null means not loaded yet. None
        /// of them is cleared on reconnect or disconnect, so data loaded under one session stays in
        /// use after ConnectToMagento starts another.
        /// </summary>
        private ProductAttributeSet[] _productAttributeSets;

        private string _defaultProductAttributeSetId;

        private CatalogProduct[] _allProducts;

        private List<string> _productAttributeCodes;

        private List<string> _productAttributes;

        private RegionHelper _regionHelper;

        /// <summary>
        /// The first read calls ProductAttributeSet.List and keeps the array, and later reads
        /// return that same array without another request. If the call throws, the field stays null
        /// and the next read tries again.
        /// </summary>
        public ProductAttributeSet[] productAttributeSets
        {
            get
            {
                if (_productAttributeSets == null)
                {
                    _productAttributeSets = GetProductAttributeSetList();
                }
                return _productAttributeSets;
            }
            private set { _productAttributeSets = value; }
        }

        /// <summary>
        /// Scans the attribute sets for the one whose Name is exactly "Default", matching case. The
        /// loop doesn't stop at a match, so if several sets carry that name the last one wins. If
        /// none matches, the field stays null, every later read scans again, and
        /// CreateProductSimple and GetListOfAdditionalAttributes pass null as the set id.
        /// </summary>
        public string defaultProductAttributeSetId
        {
            get
            {
                if (_defaultProductAttributeSetId == null)
                {
                    foreach (var item in productAttributeSets)
                    {
                        if (item.Name == "Default")
                        {
                            _defaultProductAttributeSetId = item.SetId;
                        }
                    }
                }
                return _defaultProductAttributeSetId;
            }
            private set { _defaultProductAttributeSetId = value; }
        }

        /// <summary>
        /// Loaded once through GetAllProducts, which lists every SKU in the catalog.
        /// XmlDocumentItems reads it, so a second item export on the same Client reuses the first
        /// product list instead of asking the server again.
        /// </summary>
        public CatalogProduct[] allProducts
        {
            get
            {
                if (_allProducts == null)
                {
                    _allProducts = GetAllProducts();
                }
                return _allProducts;
            }
            private set { _allProducts = value; }
        }

        /// <summary>
        /// Built on first read by BuildProductAttributeList. That takes one call per attribute set,
        /// plus the set list itself if it isn't cached yet. ItemBatchXMLPushFields,
        /// GetAllProductProperties, GetAllOrderProductProperties and XmlDocumentItems all read it,
        /// so whichever of them runs first pays that cost.
        /// </summary>
        public List<string> productAttributeCodes
        {
            get
            {
                if (_productAttributeCodes == null)
                {
                    _productAttributeCodes = BuildProductAttributeList();
                }
                return _productAttributeCodes;
            }
            private set { _productAttributeCodes = value; }
        }

        public List<string> ProductAttributes
        {
            get { return _productAttributes; }
            private set { _productAttributes = value; }
        }

        /// <summary>
        /// Created on first access from the current _url and _sessionId. It isn't rebuilt when
        /// ConnectToMagento later replaces _sessionId, so it keeps the session id it started with.
        /// Order exports and the address region lookups both go through this instance.
        /// </summary>
        public RegionHelper RegionHelper
        {
            get
            {
                if (_regionHelper == null)
                {
                    _regionHelper = new RegionHelper(_url, _sessionId);
                }
                return _regionHelper;
            }
        }

        #region Initialization

        /// <summary>
        /// Set up Magento Client without Connection Info.
        /// Connection Info must be provided with a subsequent call to the ConnectToMagento(...) method.
        /// </summary>
        public Client()
        {
            TraceWriter.Write("MagentoHelper() created.");
        }

        /// <summary>
        /// Initialize Client and Connect to Magento
        /// </summary>
        public Client(string url, string username, string password)
        {
            ConnectToMagento(url, username, password);
        }

        /// <summary>
        /// Connects at once. A decryption or login failure therefore throws out of the constructor,
        /// and no Client is returned.
        /// </summary>
        public Client(Realisable.Utils.DTO.SystemConnectorDTO system)
        {
            ConnectToMagento(system);
        }

        /// <summary>
        /// Loads the connector record by system id through SystemConnectorDTO's constructor, then
        /// connects the same way as the overload above.
        /// </summary>
        public Client(string systemId)
        {
            ConnectToMagento((new Realisable.Utils.DTO.SystemConnectorDTO(systemId)));
        }

        /// <summary>
        /// Connect to Magento store based on SystemConnectorDTO
        /// </summary>
        public void ConnectToMagento(Realisable.Utils.DTO.SystemConnectorDTO system)
        {
            // The stored ConnectionString is decrypted and used as the store URL. UserId and
            // Password are passed on exactly as stored.
            ConnectToMagento(Encryption.DecryptString(system.ConnectionString), system.UserId, system.Password);
        }

        /// <summary>
        /// Connect to Magento store with custom Url\User\Password
        /// </summary>
        public void ConnectToMagento(string url, string user, string password)
        {
            // Limits ServicePointManager to TLS 1.0, 1.1 and 1.2 before the login request. The
            // setting is static, so it also applies to every other HTTP connection in the same
            // application domain from this point on.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            
            // The password is shown as asterisks, so neither the trace line nor the label handed
            // to HandleResponse carries it.
            string methodName = string.Format("ConnectToMagento() - Connection.Login({0}, {1}, {2})", url, user, "********");
            TraceWriter.Write(methodName);
            // Only empty strings are rejected here. A null url, user or password passes all three
            // checks and goes on to Connection.Login.
            if (url == string.Empty)
            {
                throw new ArgumentException("Magento Connector String cannot be empty.");
            }

            if (user == string.Empty)
            {
                throw new ArgumentException("Magento Connector Username cannot be empty.");
            }

            if (password == string.Empty)
            {
                throw new ArgumentException("Magento Connector Password cannot be empty.");
            }

            // The URL and credentials are stored before Login runs. If Login throws, these three
            // fields already hold the new values while _sessionId and _isConnected keep their
            // earlier ones. MassUpdater reads _user and _password from here when it logs in again.
            _url = url;
            _user = user;
            _password = password;
            _sessionId = Helper.HandleResponse(Connection.Login(_url, _user, _password), methodName);
            _isConnected = true;

            TraceWriter.Write("Connection successful.");
        }

        /// <summary>
        /// Collects the attribute codes of every attribute set, with one ProductAttribute.List call
        /// per set, and keeps each code once. Matching ignores case and keeps the first spelling
        /// seen: if the first set yields "Color" and a later one "color", only "Color" is stored.
        /// Each Any check scans the whole list, so the work grows with the number of codes times
        /// the number of sets.
        /// </summary>
        private List<string> BuildProductAttributeList()
        {
            TraceWriter.Write("BuildProductAttributeList()");
            var productAttributes = new List<string>();

            foreach (var productAttributeSet in productAttributeSets)
            {
                TraceWriter.Write(string.Format("Building ProductAttributes List for AttributeSet: [{0}] - '{1}'", productAttributeSet.SetId, productAttributeSet.Name));

                var productAttributeArray = GetProductAttributeList(productAttributeSet.SetId);
                for (int i = 0; i < productAttributeArray.Length; i++)
                {
                    var productAttribute = productAttributeArray[i];
                    if (!productAttributes.Any(pa => pa.Equals(productAttribute.Code, StringComparison.OrdinalIgnoreCase)))
                    {
                        productAttributes.Add(productAttribute.Code);
                    }
                }
            }
            return productAttributes;
        }

        #endregion

        /// <summary>
        /// Ends the server session only. _sessionId, _isConnected and the cached data keep their
        /// values, so later calls on this instance still send the ended session id until
        /// ConnectToMagento runs again.
        /// </summary>
        public void DisconnectFromMagento()
        {
            var methodName = "DisconnectFromMagento()";

            Helper.HandleResponse(Connection.EndSession(_url, _sessionId), methodName);
        }

        #region Exports
        #region ShoppingCartCategory
        //Category.Info(url, sessionId, [categoryId, storeView, attributes]);
        public Category GetCategory(int id)
        {
            var methodName = string.Format("GetCategory({0})", id);
            return Helper.HandleResponse(Category.Info(_url, _sessionId, id), methodName);
        }
        #endregion

        #region Orders
        /// <summary>
        /// Helper.BuildOrderXmlRpcStruct turns the statuses, store id, increment id and limit into
        /// the filter struct sent with SalesOrder.List. The default limit of Int32.MaxValue is
        /// passed on unchanged. The statuses are joined with "|" only for the trace label.
        /// </summary>
        public SalesOrder[] GetOrderList(IEnumerable<string> requestedStatuses, string store_id, string order_increment_id, int limit = Int32.MaxValue)
        {
            var methodName = string.Format("GetOrderList() - Order.List({0}, {1}, {2}, {3})", string.Join("|", requestedStatuses), store_id, order_increment_id, limit);

            var filters = Helper.BuildOrderXmlRpcStruct(requestedStatuses, store_id, order_increment_id, limit);
            return Helper.HandleResponse(SalesOrder.List(_url, _sessionId, filters), methodName);
        }

        /// <summary>
        /// Looks the order up by its increment_id, not its internal order_id. XmlDocumentOrder
        /// calls this once for each exported order.
        /// </summary>
        private OrderInfo GetOrderInfo(SalesOrder order)
        {
            return GetOrderInfo(order.increment_id);
        }

        public OrderInfo GetOrderInfo(string increment_id)
        {
            var methodName = string.Format("GetOrderInfo() - Order.Info({0})", increment_id);

            return Helper.HandleResponse(SalesOrder.Info(_url, _sessionId, increment_id), methodName);
        }

        /// <summary>
        /// Add a comment to an existing Magento Order.
        /// </summary>
        /// <param name="status">To leave the status unchanged, use value 'False'</param>
        public bool AddOrderComment(string orderNumber, string status, string comment, bool notify)
        {
            var methodName = string.Format("AddOrderComment() - Order.AddComment({0}, {1}, {2}, {3})", orderNumber, status, comment, notify);
            return Helper.HandleResponse(SalesOrder.AddComment(_url, _sessionId, orderNumber, status, comment, notify), methodName);
        }

        /// <summary>
        /// Maps an internal order_id to its increment_id. Returns null when nothing matches; a
        /// failed lookup throws.
        /// </summary>
        private string GetIncrementIdFromOrderId(string order_id)
        {
            var methodName = string.Format("GetIncrementIDFromOrderID() - Order.List({0})", order_id);
            TraceWriter.Write(methodName);

            // Builds the filter as {order_id: {eq: order_id}}. GetCustomerList and GetAllProducts
            // use the same nested field-then-operator shape.
            XmlRpcStruct filters = new XmlRpcStruct();
            XmlRpcStruct order_id_filter = new XmlRpcStruct();
            order_id_filter.Add("eq", order_id);
            filters.Add("order_id", order_id_filter);

            var orderList = Helper.HandleResponse(SalesOrder.List(this._url, this._sessionId, filters), methodName);
            // When several orders match, only the first one's increment_id is returned.
            // XmlDocumentShipments and XmlDocumentCreditMemos write this result as
            // order_increment_id.
            if (orderList.Length > 0)
            {
                return orderList[0].increment_id;
            }

            return null;
        }

        public GiftCard[] GetGiftCardList(string quote_id)
        {
            var methodName = "";
            return Helper.HandleResponse(GiftCard.List(_url, _sessionId, quote_id), methodName);
        }
        #endregion

        #region Customers
        /// <summary>
        /// A null or empty store_id adds no filter, so the list covers customers in every store.
        /// Otherwise the filter is {store_id: {eq: store_id}}.
        /// </summary>
        private Customer[] GetCustomerList(string store_id)
        {
            var methodName = string.Format("GetCustomerList() - Customer.List({0})", store_id);

            XmlRpcStruct filters = new XmlRpcStruct();
            if (!string.IsNullOrEmpty(store_id))
            {
                XmlRpcStruct storeFilter = new XmlRpcStruct();
                storeFilter.Add("eq", store_id);
                filters.Add("store_id", storeFilter);
            }

            return Helper.HandleResponse(Customer.List(_url, _sessionId, filters), methodName);
        }

        /// <summary>
        /// Makes one Customer.List call per pair and uses only the key as the store id; the value
        /// is ignored. Results are joined in list order, and a store id that appears twice yields
        /// its customers twice.
        /// </summary>
        private List<Customer> BuildCustomerList(List<KeyValuePair<string, string>> list)
        {
            var customers = new List<Customer>();

            foreach (KeyValuePair<string, string> kvp in list)
            {
                Customer[] customerArray = GetCustomerList(kvp.Key);
                foreach (Customer cust in customerArray)
                {
                    customers.Add(cust);
                }
            }
            return customers;
        }

        /// <summary>
        /// Gets Additional Order Information.
        /// This call makes an API call to magento.  Should be avoided for mass uploads.
        /// </summary>
        /// <returns>Customer obj if customer_id is present</returns>
        public Customer GetCustomer(OrderInfo orderInfo)
        {
            // A guest order (customer_id null) gets a new, empty Customer rather than null, so
            // callers such as XmlDocumentOrder read fields from a blank object. An order with a
            // customer_id costs one Customer.Info call.
            var cust = new Customer();
            if (orderInfo.customer_id != null)
            {
                cust = GetCustomer(orderInfo.customer_id);
            }
            return cust;
        }

        public Customer GetCustomer(string customer_id)
        {
            var methodName = string.Format("GetCustomer() - Customer.Info({0})", customer_id);
            return Helper.HandleResponse(Customer.Info(_url, _sessionId, customer_id), methodName);
        }

        public string CreateCustomer(Customer customer)
        {
            var methodName = string.Format("CreateCustomer() - Customer.Create()");
            return Helper.HandleResponse(Customer.Create(_url, _sessionId, customer), methodName);
        }

        /// <summary>
        /// The id sent to Customer.Update comes from customer.customer_id, and the same object goes
        /// along as the new data.
        /// </summary>
        public bool UpdateCustomer(Customer customer)
        {
            var methodName = string.Format("UpdateCustomer() - Customer.Update({0})", customer.customer_id);
            return Helper.HandleResponse(Customer.Update(_url, _sessionId, customer.customer_id, customer), methodName);
        }

        public bool DeleteCustomer(string customer_id)
        {
            var methodName = string.Format("DeleteCustomer() - Customer.Delete({0})", customer_id);
            return Helper.HandleResponse(Customer.Delete(_url, _sessionId, customer_id), methodName);
        }

        public string[] GetCustomerAttributes()
        {
            var methodName = string.Format("GetCustomerAttributes() - Customer.GetAttributes()");
            return Helper.HandleResponse(Customer.GetAttributes(_url, _sessionId), methodName);
        }

        public CustomerGroup[] GetCustomerGroups()
        {
            var methodName = string.Format("GetCustomerGroups() - CustomerGroup.List()");
            return Helper.HandleResponse(CustomerGroup.List(_url, _sessionId), methodName);
        }

        public string AddCustomerAddress(CustomerAddress customerAddress)
        {
            var methodName = string.Format("AddCustomerAddress() - CustomerAddress.Create()");
            return Helper.HandleResponse(CustomerAddress.Create(_url, _sessionId, customerAddress), methodName);
        }

        public bool UpdateCustomerAddress(CustomerAddress customerAddress)
        {
            var methodName = string.Format("UpdateCustomerAddress() - CustomerAddress.Update({0})", customerAddress.customer_address_id);

            return Helper.HandleResponse(CustomerAddress.Update(_url, _sessionId, customerAddress.customer_address_id, customerAddress), methodName);
        }

        public bool DeleteCustomerAddress(int customerAddressId)
        {
            var methodName = string.Format("DeleteCustomerAddress() - CustomerAddress.Delete({0})", customerAddressId);
            return Helper.HandleResponse(CustomerAddress.Delete(_url, _sessionId, customerAddressId), methodName);
        }

        public string[] GetCustomerAddressAttributes()
        {
            var methodName = "GetCustomerAddressAttributes() - CustomerAddress.GetAttributes()";
            return Helper.HandleResponse(CustomerAddress.GetAttributes(_url, _sessionId), methodName);
        }

        public CustomerAddress[] GetCustomerAddresses(string customer_id)
        {
            var methodName = string.Format("GetCustomerAddresses() - CustomerAddress.List({0})", customer_id);
            return Helper.HandleResponse(CustomerAddress.List(_url, _sessionId, customer_id), methodName);
        }

        public CustomerAddress GetCustomerAddress(string customer_address_id)
        {
            var methodName = string.Format("GetCustomerAddress() - CustomerAddress.Info({0})", customer_address_id);
            return Helper.HandleResponse(CustomerAddress.Info(_url, _sessionId, customer_address_id), methodName);
        }

        /// <summary>
        /// Attempts to Set RegionId for a CustomerAddress by using the region_id, country_id, and region fields.
        /// Primary use is for mass uploading
        /// </summary>
        public CustomerAddress SetCustomerAddressRegionId(CustomerAddress customerAddress)
        {
            TraceWriter.Write("SetCustomerAddressRegionId()");
            //Determine if customerAddress already has a region ID defined
            if (customerAddress.region_id == null || customerAddress.region_id == String.Empty)
            {
                TraceWriter.Write("Region_Id is not set on address.  Lookup needed.");
                //If not, we know we need to grab one based on the region name
                
                //Both country and region must be set for
                if (!string.IsNullOrEmpty(customerAddress.country_id) && !string.IsNullOrEmpty(customerAddress.region))
                {
                    // Changes the passed address in place and returns that same object. For
                    // example, country_id "US", region "Texas" and an empty region_id lead to one
                    // RegionHelper lookup, whose result is stored in region_id. A non-empty
                    // region_id is never replaced.
                    customerAddress.region_id = RegionHelper.GetRegionIdFromRegionName(customerAddress.country_id, customerAddress.region);
                }
            }
            else
            {
                TraceWriter.Write("Region_Id is set on address.  No lookup needed.");
            }
            TraceWriter.Write(string.Format("SetRegionId({0}, {1}) --> {2}", customerAddress.country_id, customerAddress.region, customerAddress.region_id));
            return customerAddress;
        }

        /// <summary>
        /// Follows the same rule as the CustomerAddress overload, using key checks in place of null
        /// checks. The lookup runs when region_id is missing or its text is empty and both the
        /// country_id and region keys exist. Only key presence is tested, so an empty region value
        /// still triggers a lookup. The struct is changed in place, and CustomerAddressMultiCall
        /// runs every address through here before sending.
        /// </summary>
        public XmlRpcStruct SetCustomerAddressRegionId(XmlRpcStruct customerAddress)
        {
            TraceWriter.Write("SetCustomerAddressRegionId()");
            //Determine if customerAddress already has a region ID defined
            if (!customerAddress.ContainsKey("region_id") || customerAddress["region_id"].ToString() == string.Empty)
            {
                TraceWriter.Write("Region_Id is not set on address.  Lookup needed.");

                //If not, we know we need to grab one based on the region name
                //Both country and region must be set for
                if (customerAddress.ContainsKey("country_id") && customerAddress.ContainsKey("region"))
                {
                    customerAddress["region_id"] = RegionHelper.GetRegionIdFromRegionName(customerAddress["country_id"].ToString(), customerAddress["region"].ToString());
                }

            }
            else
            {
                TraceWriter.Write(string.Format("Region_Id set to '{0}'.  No lookup needed.", customerAddress["region_id"]));
            }
            return customerAddress;
        }
        #endregion

        /// <summary>
        /// Costs one full product lookup by SKU to read a single array. Returns null only when that
        /// lookup returns null.
        /// </summary>
        public GroupPrice[] GetGroupPrices(string sku)
        {
            var prod = GetProductBySKU(sku);
            if (prod != null)
            {
                return prod.group_price;
            }
            return null;
        }

        public ProductTierPrice[] GetTierPrices(string sku)
        {
            var prod = GetProductBySKU(sku);
            if (prod != null)
            {
                return prod.tier_price;
            }
            return null;
        }

        /// <summary>
        /// Creates a Simple Product using the DEFAULT ProductAttributeSet
        /// </summary>
        public string CreateProductSimple(CatalogProduct prod)
        {
            // The attribute set comes from defaultProductAttributeSetId, so the first call may
            // also list the attribute sets. The product type is always "simple", and the SKU is
            // passed both as its own argument and inside prod.
            var attributeSetId = defaultProductAttributeSetId;
            var methodName = string.Format("CreateProductSimple(sku: '{0}', attributeSetId: '{1}')", prod.sku, attributeSetId);

            return Helper.HandleResponse(CatalogProduct.Create(_url, _sessionId, "simple", attributeSetId, prod.sku, prod), methodName);
        }

        /// <summary>
        /// Update Product by SKU
        /// </summary>
        public bool UpdateProductBySku(CatalogProduct prod)
        {
            var methodName = string.Format("UpdateProductBySku() - CatalogProduct.Update({0});", prod.sku);
            // A single space is appended to the SKU. GetProductBySKU, the store-scoped overload
            // below and GetProductTierPrices append the same space, so every SKU-keyed call here
            // sends the identifier in the same form.
            return Helper.HandleResponse(CatalogProduct.Update(_url, _sessionId, prod.sku + " ", prod), methodName);
        }

        public bool UpdateProductBySku(CatalogProduct prod, string store_id)
        {
            var methodName = string.Format("UpdateProductBySku() - CatalogProduct.Update({0}, {0})", prod.sku, store_id);
            return Helper.HandleResponse(CatalogProduct.Update(_url, _sessionId, prod.sku + " ", prod, store_id), methodName);
        }

        /// <summary>
        /// Keys the update by prod.product_id instead of the SKU, and adds no trailing space.
        /// </summary>
        public bool UpdateProductByProductId(CatalogProduct prod, string store_id)
        {
            var methodName = string.Format("UpdateProductByProductId() - CatalogProduct.Update({0}, {1})", prod.product_id, store_id);
            return Helper.HandleResponse(CatalogProduct.Update(_url, _sessionId, prod.product_id, prod, store_id), methodName);
        }

        /// <summary>
        /// The filter {sku: {like: "%"}} matches every SKU, so this returns the whole catalog in
        /// one CatalogProduct.List response. Through allProducts it runs once per Client.
        /// </summary>
        private CatalogProduct[] GetAllProducts()
        {
            var methodName = string.Format("GetAllProducts() - CatalogProduct.List()");
            XmlRpcStruct filters = new XmlRpcStruct();
            XmlRpcStruct like = new XmlRpcStruct();
            like.Add("like", "%");
            filters.Add("sku", like);

            return Helper.HandleResponse(CatalogProduct.List(_url, _sessionId, filters), methodName);
        }

        public CatalogProduct GetProductByProductId(int productId)
        {
            var methodName = string.Format("GetProductByProductId() - CatalogProduct.Info({0})", productId);
            return Helper.HandleResponse(CatalogProduct.Info(_url, _sessionId, productId), methodName);
        }

        public CatalogProduct GetProductBySKU(string sku)
        {
            var methodName = string.Format("GetProductBySKU() - CatalogProduct.Info({0})", sku);
            return Helper.HandleResponse(CatalogProduct.Info(_url, _sessionId, sku + " "), methodName);
        }

        /// <summary>
        /// Any exception from the lookup is reported as false, whether it comes from a missing
        /// product, a network error or an expired session.
        /// </summary>
        public bool DoesItemExistBySKU(string sku)
        {
            TraceWriter.Write(string.Format("DoesItemExistBySKU({0})", sku));
            try
            {
                return GetProductBySKU(sku) != null;
            }
            catch
            {
                return false;
            }
        }

        public bool DoesItemExistByProductId(int product_id)
        {
            TraceWriter.Write(string.Format("DoesItemExistByProductId({0})", product_id));
            var item = new CatalogProduct();
            // Unlike the SKU version, exceptions from this lookup aren't caught and reach the
            // caller.
            return GetProductByProductId(product_id) != null;
        }

        /// <summary>
        /// Will check OrderProduct for product_id.  If not found, it will return CatalogProduct found using SKU.
        /// </summary>
        public CatalogProduct EnsureProduct(CatalogProduct orderProduct)
        {
            TraceWriter.Write("EnsureProduct()");
            CatalogProduct prod = null;
            int parsed;
            // product_id is used only when it parses as an int. For example, "42" leads to a
            // lookup by id, while "abc" or null go straight to the SKU.
            if (orderProduct.product_id != null && int.TryParse(orderProduct.product_id, out parsed))
            {
                prod = GetProductByProductId(parsed);
                TraceWriter.Write(string.Format("Product found via GetProductByProductId({0})", parsed));
            }
            // The SKU lookup runs only when the id lookup was skipped or returned null. An id
            // lookup that throws ends the method before the SKU is tried. With no usable id and no
            // SKU, the result is null.
            if (prod == null && orderProduct.sku != null && orderProduct.sku != string.Empty)
            {
                prod = GetProductBySKU(orderProduct.sku);
                TraceWriter.Write(string.Format("Product found via GetProductBySKU({0})", orderProduct.sku));
            }
            return prod;
        }

        /// <summary>
        /// Logs in again first so the upload runs on a fresh session, which needs an earlier
        /// successful connect to have stored the URL and credentials. It then sends the records
        /// threshold at a time and appends each server reply inside one &lt;Response&gt; wrapper.
        /// For example, 250 records with threshold 100 go out as 100, 100 and then 50.
        /// </summary>
        public string MassUpdater(List<Dictionary<string, object>> dic, string updateOperation, string[] columns, int threshold)
        {
            TraceWriter.Write(string.Format("MassUpdater({0}, {1}, {2}, {3})", dic.Count, updateOperation, string.Join("-", columns), threshold));
            ConnectToMagento(_url, _user, _password);
            string result = "<Response>";
            while (dic.Count > 0)
            {
                // Create chunk to solve error where Product Uploading is too large
                if (dic.Count > threshold)
                {
                    // The chunk is copied and removed from the caller's list before it is sent. If
                    // MassUpdate throws, dic therefore holds only the records after that chunk.
                    var dicChunk = dic.GetRange(0, threshold);
                    dic.RemoveRange(0, threshold);

                    result += MassUpdate(dicChunk, updateOperation, columns);
                }
                else
                {
                    // On the last pass the remaining list is sent as it is and cleared only
                    // afterwards, so a failure here leaves those records in dic. On normal return
                    // the caller's list is empty.
                    result += MassUpdate(dic, updateOperation, columns);
                    dic.RemoveRange(0, dic.Count);
                }
            }
            result += "</Response>";

            return result;
        }

        private string MassUpdate(List<Dictionary<string, object>> dic, string updateOperation, string[] columns)
        {
            var methodName = string.Format(@"MassUpdate() - Product.MassUpdate({0},{1},{2})", dic.Count, updateOperation, string.Join("|", columns));

            // Serializes the records to XML, gzips that and base64-encodes it, then sends the
            // result as one string with the operation and column list in a single
            // CatalogProduct.MassUpdate call.
            var compressed = CompressString(WriteXML(dic));

            return Helper.HandleResponse(CatalogProduct.MassUpdate(_url, _sessionId, compressed, updateOperation, columns), methodName);
        }

        /// <summary>
        /// Writes &lt;Products&gt; with one &lt;Product&gt; per dictionary and one child element
        /// per key, in dictionary order. The keys TierPrices and GroupPrices must hold
        /// List&lt;Dictionary&lt;string, string&gt;&gt;, and each inner dictionary becomes a
        /// &lt;TierPrice&gt; or &lt;GroupPrice&gt; with one child per entry. For example, {sku:
        /// "A1", TierPrices: [{qty: "5", price: "9"}]} gives
        /// &lt;Product&gt;&lt;sku&gt;A1&lt;/sku&gt;&lt;TierPrice&gt;&lt;qty&gt;5&lt;/qty&gt;&lt;price&gt;9&lt;/price&gt;&lt;/TierPrice&gt;&lt;/Product&gt;.
        /// </summary>
        private static string WriteXML(List<Dictionary<string, object>> massUpdateRecords)
        {
            using (StringWriter sw = new Utf8StringWriter())
            {
                using (XmlWriter xmlWriter = XmlWriter.Create(sw))
                {
                    xmlWriter.WriteStartDocument();
                    xmlWriter.WriteStartElement("Products");

                    foreach (var dic in massUpdateRecords)
                    {
                        xmlWriter.WriteStartElement("Product");
                        foreach (KeyValuePair<string, object> kvp in dic)
                        {
                            if (kvp.Key == "TierPrices")
                            {
                                List<Dictionary<string, string>> tierPrices = (List<Dictionary<string, string>>)kvp.Value;
                                foreach (var tierPrice in tierPrices)
                                {
                                    xmlWriter.WriteStartElement("TierPrice");
                                    foreach (KeyValuePair<string, string> kvp2 in tierPrice)
                                    {
                                        xmlWriter.WriteElementString(kvp2.Key, kvp2.Value);
                                    }
                                    xmlWriter.WriteEndElement();
                                }
                                continue;
                            }

                            if (kvp.Key == "GroupPrices")
                            {
                                List<Dictionary<string, string>> groupPrices = (List<Dictionary<string, string>>)kvp.Value;
                                foreach (var groupPrice in groupPrices)
                                {
                                    xmlWriter.WriteStartElement("GroupPrice");
                                    foreach (KeyValuePair<string, string> kvp2 in groupPrice)
                                    {
                                        xmlWriter.WriteElementString(kvp2.Key, kvp2.Value);
                                    }
                                    xmlWriter.WriteEndElement();
                                }
                                continue;
                            }

                            // Every other value must be non-null, because ToString is called on
                            // it. Every key must be a valid XML element name, or XmlWriter throws.
                            xmlWriter.WriteElementString(kvp.Key, kvp.Value.ToString());
                        }

                        xmlWriter.WriteEndElement();
                    }

                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndDocument();
                }
                // Read only after the XmlWriter's using block has ended, because disposing the
                // writer flushes the closing tags and the end of the document into sw.
                return sw.ToString();
            }
        }


        // For Compatability.  Uses LinqToXml Library instead of XmlWriter
        private static string WriteXML2(List<Dictionary<string, object>> massUpdateRecords)
        {
            var xDoc = new XDocument();
            var xRoot = new XElement("Products");
            foreach (var dic in massUpdateRecords)
            {
                var xRecord = new XElement("Record");
                xRoot.Add(xRecord);

                foreach (KeyValuePair<string, object> kvp in dic)
                {
                    //*****  TIER PRICES *****
                    if (kvp.Key == "TierPrices")
                    {
                        List<Dictionary<string, string>> tierPrices = (List<Dictionary<string, string>>)kvp.Value;
                        foreach (var tierPrice in tierPrices)
                        {
                            var xTierPrice = new XElement("TierPrice");
                            foreach (KeyValuePair<string, string> kvp2 in tierPrice)
                            {
                                xTierPrice.Add(new XElement(kvp2.Key, kvp2.Value));
                            }
                            xRecord.Add(xTierPrice);
                        }
                        continue;
                    }

                    //*****  GROUP PRICES *****
                    if (kvp.Key == "GroupPrices")
                    {
                        List<Dictionary<string, string>> groupPrices = (List<Dictionary<string, string>>)kvp.Value;
                        foreach (var groupPrice in groupPrices)
                        {
                            var xGroupPrice = new XElement("GroupPrice");
                            foreach (KeyValuePair<string, string> kvp2 in groupPrice)
                            {
                                xGroupPrice.Add(new XElement(kvp2.Key, kvp2.Value));
                            }
                            xRecord.Add(xGroupPrice);
                        }
                        continue;
                    }

                    xRecord.Add(new XElement(kvp.Key, kvp.Value.ToString()));
                }
            }
            xDoc.Add(xRoot);

            return xDoc.ToString();
        }

        // Used for mass uploading to Magento
        private static string CompressString(string value)
        {
            // Turns the text into UTF-8 bytes, gzips them into memory and returns the compressed
            // bytes as base64. That base64 string is the form MassUpdate sends.
            Byte[] stringAsBytes = UTF8Encoding.UTF8.GetBytes(value);

            MemoryStream memoryStream = new MemoryStream();

            // leaveOpen is true so that memoryStream survives the GZipStream's disposal. Disposing
            // at the end of this block writes the last gzip block and trailer, which is why the
            // bytes are read only after the block ends.
            using (System.IO.Compression.GZipStream gzipStream = new System.IO.Compression.GZipStream(memoryStream, System.IO.Compression.CompressionMode.Compress, true))
            {
                gzipStream.Write(stringAsBytes, 0, stringAsBytes.Length);
            }

            // Rewinds to the start so the whole compressed stream, memoryStream.Length bytes, is
            // read into one array.
            memoryStream.Position = 0;
            byte[] compressedData = new byte[memoryStream.Length];
            memoryStream.Read(compressedData, 0, compressedData.Length);

            var compressedValue = Convert.ToBase64String(compressedData);

            memoryStream.Close();

            return compressedValue;
        }

        private static string Encrypt(string text)
        {
            return text;
        }

        /// <summary>
        /// In testing to determine how to effectively encrypt strings for sending large loads over a web connection.  Not in use.
        /// </summary>
        private static string Encrypt3DES(string message, string key, bool bCompress = false)
        {
            var des = new System.Security.Cryptography.DESCryptoServiceProvider();
            des.Key = Encoding.UTF8.GetBytes(key);
            des.Mode = System.Security.Cryptography.CipherMode.ECB;
            des.Padding = System.Security.Cryptography.PaddingMode.Zeros;
            var transform = des.CreateEncryptor();
            var input = Encoding.UTF8.GetBytes(message);

            if (bCompress)
            {
                var result = transform.TransformFinalBlock(input, 0, input.Length); // Encryption
                var memoryStreamResult = new MemoryStream();
                var deflateStream = new System.IO.Compression.DeflateStream(memoryStreamResult, System.IO.Compression.CompressionMode.Compress);
                deflateStream.Write(result, 0, result.Length);  // Compression
                deflateStream.Close();
                byte[] compressedData = memoryStreamResult.ToArray();
                deflateStream.Close();
                memoryStreamResult.Close();
                return Convert.ToBase64String(compressedData);
            }
            else
            {
                return Convert.ToBase64String(transform.TransformFinalBlock(input, 0, input.Length));
            }
        }

        /// <summary>
        /// This separate tier price request is used by XmlDocumentItems alongside the tier_price
        /// array already on the product. The SKU gets the same trailing space as the other
        /// SKU-keyed calls.
        /// </summary>
        public ProductTierPrice[] GetProductTierPrices(string sku)
        {
            var methodName = string.Format("GetProductTierPrices() - ProductTierPrice({0})", sku);
            return Helper.HandleResponse(ProductTierPrice.List(_url, _sessionId, sku + " "), methodName);
        }

        private ProductAttributeSet[] GetProductAttributeSetList()
        {
            var methodName = string.Format("GetProductAttributeSetList() - ProductAttributeSet.List()");
            return Helper.HandleResponse(ProductAttributeSet.List(_url, _sessionId), methodName);
        }

        private ProductAttribute GetProductAttributeInfo(string productAttributeId)
        {
            var methodName = string.Format("GetProductAttributeInfo() - ProductAttribute.Info({0})", productAttributeId);
            return Helper.HandleResponse(ProductAttribute.Info(_url, _sessionId, productAttributeId), methodName);
        }

        public ProductAttribute[] GetAllProductAttributes()
        {
            var methodName = string.Format("GetAllProductAttributes()");
            return Helper.HandleResponse(CatalogProduct.GetAllAttributes(_url, _sessionId), methodName);
        }

        /// <summary>
        /// Asks for the additional attributes of simple products in the default attribute set, so
        /// it may first list the attribute sets to find that id.
        /// </summary>
        public ProductAttribute[] GetListOfAdditionalAttributes()
        {
            var methodName = string.Format("GetAllProductAttributes()");
            return Helper.HandleResponse(CatalogProduct.ListOfAdditionalAttributes(_url, _sessionId, "simple", defaultProductAttributeSetId), methodName);
        }

        private ProductAttribute[] GetProductAttributeList(string attributeSetId)
        {
            var methodName = string.Format("GetProductAttributeArray() - ProductAttribute.List({0})", attributeSetId);
            return Helper.HandleResponse(ProductAttribute.List(_url, _sessionId, attributeSetId), methodName);
        }

        /// <summary>
        /// Fetches the custom option's details and returns the first additional field whose title
        /// equals the HTML-decoded value, compared case-sensitively. It returns null when the
        /// option has no additional fields or no title matches. For example, "Red &amp;amp; Blue"
        /// is compared as "Red &amp; Blue". In XmlDocumentOrder, drop-down, radio, multiple and
        /// checkbox options come through here, one API call per value.
        /// </summary>
        private ProductCustomOptionAdditionalField GetOptionAdditionalField(string optionId, string optionValue)
        {
            TraceWriter.Write(string.Format("GetOptionAdditionalField({0}, {1})", optionId, optionValue));
            ProductCustomOptionInfoEntity productCustomOptionInfo = GetProductCustomOptionInfo(optionId);

            //HTML encoded % breaks comparison
            string decodedValue = System.Web.HttpUtility.HtmlDecode(optionValue);

            if (productCustomOptionInfo != null && productCustomOptionInfo.additional_fields != null)
            {
                foreach (ProductCustomOptionAdditionalField additionalField in productCustomOptionInfo.additional_fields)
                {
                    if (additionalField.title == decodedValue)
                    {
                        return additionalField;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Retrieve the Product Custom Option Information.
        /// REQUIRES Reaper Extension.  Will fail otherwise.
        /// </summary>
        private ProductCustomOptionInfoEntity GetProductCustomOptionInfo(string optionId)
        {
            var methodName = string.Format("GetProductCustomOptionInfo() - ProductCustomOption.Info({0})", optionId);
            return Helper.HandleResponse(ProductCustomOption.Info(_url, _sessionId, optionId), methodName);
        }

        #region Shipments
        /// <summary>
        /// Helper.BuildXmlRpcStruct turns the store id and increment id into the filter.
        /// GetInvoiceList and GetCreditMemoList build their filters the same way.
        /// </summary>
        private Shipment[] GetShipmentList(string store_id, string shipment_increment_id)
        {
            var methodName = string.Format("GetShipmentList() - Shipment.List({0}, {1})", store_id, shipment_increment_id);
            XmlRpcStruct filters = Helper.BuildXmlRpcStruct(store_id, shipment_increment_id);
            return Helper.HandleResponse(Shipment.List(_url, _sessionId, filters), methodName);
        }

        private ShipmentInfo GetShipmentInfo(string increment_id)
        {
            var methodName = string.Format("GetShipmentInfo() - Shipment.Info({0})", increment_id);
            return Helper.HandleResponse(Shipment.Info(_url, _sessionId, increment_id), methodName);
        }

        /// <summary>
        /// Returns true if Shipment NumberIncrement exists in Magento
        /// </summary>
        public bool DoesShipmentExist(string shipmentnumber)
        {
            TraceWriter.Write(string.Format("DoesShipmentExist({0})", shipmentnumber));
            try
            {
                // Existence is inferred from Shipment.Info returning without an exception. Any
                // failure, including a connection error, reads as false.
                var shipment = GetShipmentInfo(shipmentnumber);
                TraceWriter.Write("DoesShipmentExist() = true");
                return true;
            }
            catch
            {
                TraceWriter.Write("DoesShipmentExist() = false");
                return false;
            }
        }

        public string CreateShipment(string ordernumber, XmlRpcStruct items, string comment = "", string sendEmail = "")
        {
            var methodName = string.Format("CreateShipment() - Shipment.Create({0}, {1}, {2}, {3})", ordernumber, items.Count, comment, sendEmail);
            // sendEmail is text. "true" in any case, or "1", gives true; anything else, such as
            // "yes" or the default empty string, gives false.
            var sendEmailBool = sendEmail.ToUpper() == "TRUE" || sendEmail == "1";
            return Helper.HandleResponse(Shipment.Create(_url, _sessionId, ordernumber, items, comment, sendEmailBool), methodName);
        }

        public bool AddShipmentComment(string shipment_id, string comment)
        {
            var methodName = string.Format("AddShipmentComment() - Shipment.AddComment({0}, {1})", shipment_id, comment);
            return Helper.HandleResponse(Shipment.AddComment(_url, _sessionId, shipment_id, comment), methodName);
        }

        public string AddShipmentTrackingNumber(string shipment_id, string carrier, string title, string trackingnumber)
        {
            var methodName = string.Format("AddShipmentTrackingNumber() - Shipment.AddTrack({0}, {1}, {2}, {3})", shipment_id, carrier, title, trackingnumber);
            return Helper.HandleResponse(Shipment.AddTrack(_url, _sessionId, shipment_id, carrier, title, trackingnumber), methodName);
        }
        #endregion

        #region Invoices
        public Invoice[] GetInvoiceList(string store_id, string invoice_increment_id)
        {
            var methodName = string.Format("GetInvoiceList() - Invoice.List({0}, {1})", store_id, invoice_increment_id);
            XmlRpcStruct filters = Helper.BuildXmlRpcStruct(store_id, invoice_increment_id);
            return Helper.HandleResponse(Invoice.List(_url, _sessionId, filters), methodName);
        }

        /// <summary>
        /// Collects invoices for each (store id, increment id) pair in list order, then trims by
        /// requestedCount. A positive count keeps the first n, a negative count keeps the last n,
        /// and text that doesn't parse keeps everything. With 10 invoices, "3" keeps items 0 to 2,
        /// "-3" skips 7 and keeps 7 to 9, and "0" keeps none because Skip(10) empties the list.
        /// </summary>
        public List<Invoice> BuildInvoiceList(List<KeyValuePair<string, string>> list, string requestedCount)
        {
            var invoices = new List<Invoice>();

            int requestCount;
            // Int32.TryParse leaves requestCount at 0 when parsing fails, so the conditional puts
            // Int32.MaxValue in its place. An empty or null string is therefore treated as no
            // limit.
            requestCount = Int32.TryParse(requestedCount, out requestCount) ? requestCount : Int32.MaxValue;
            bool isTake = requestCount > 0;
            // The sign is read before this line. Math.Abs throws OverflowException for
            // Int32.MinValue, so the text "-2147483648" throws here.
            requestCount = Math.Abs(requestCount);

            foreach (var kvp in list)
            {
                var invoiceArray = GetInvoiceList(kvp.Key, kvp.Value);
                foreach (var invoice in invoiceArray)
                {
                    invoices.Add(invoice);
                }
            }

            var fullCount = invoices.Count;

            // Trimming happens only when fewer invoices are asked for than were found. The list
            // keeps the server's order, since there is no sort here, unlike XmlDocumentOrder.
            if (requestCount < fullCount)
            {
                if (isTake)
                {
                    invoices = invoices.Take(requestCount).ToList();
                }
                else
                {
                    invoices = invoices.Skip(fullCount - requestCount).ToList();
                }
            }
            return invoices;
        }

        public Invoice GetInvoiceInfo(string increment_id)
        {
            var methodName = string.Format("GetInvoiceInfo() - Invoice.Info({0})", increment_id);
            return Helper.HandleResponse(Invoice.Info(_url, _sessionId, increment_id), methodName);
        }

        /// <summary>
        /// Returns true if the Invoice Number exists in Magento
        /// </summary>
        public bool DoesInvoiceExist(string invoicenumber)
        {
            TraceWriter.Write(string.Format("DoesInvoiceExist({0})", invoicenumber));
            try
            {
                // Existence is inferred from Invoice.Info returning without an exception. Any
                // failure, including a connection error, reads as false.
                var invoice = GetInvoiceInfo(invoicenumber);
                TraceWriter.Write("DoesInvoiceExist() - true");
                return true;
            }
            catch
            {
                TraceWriter.Write("DoesInvoiceExist() - false");
                return false;
            }
        }

        public string CreateInvoice(string ordernumber, XmlRpcStruct items, string comment = "", string sendEmail = "")
        {
            var methodName = string.Format("CreateInvoice() - Invoice.Create({0}, {1}, {2}, {3})", ordernumber, items.Count, comment, sendEmail);
            // Parses sendEmail the same way as CreateShipment: "true" in any case or "1" means
            // send, anything else means don't.
            var sendEmailBool = sendEmail.ToUpper() == "TRUE" || sendEmail == "1";
            return Helper.HandleResponse(Invoice.Create(_url, _sessionId, ordernumber, items, comment, sendEmailBool), methodName);
        }
        #endregion

        #region CreditMemos
        private CreditMemo[] GetCreditMemoList(string store_id, string creditmemo_increment_id)
        {
            var methodName = string.Format("GetCreditMemos() - CreditMemo.List({0} - {1})", store_id, creditmemo_increment_id);
            XmlRpcStruct filters = Helper.BuildXmlRpcStruct(store_id, creditmemo_increment_id);
            return Helper.HandleResponse(CreditMemo.List(_url, _sessionId, filters), methodName);
        }

        /// <summary>
        /// Applies the same fetch-then-trim rule as BuildInvoiceList to credit memos. A positive
        /// count keeps the first n, a negative one the last n, and unparsable text keeps all.
        /// </summary>
        public List<CreditMemo> BuildCreditMemoList(List<KeyValuePair<string, string>> list, string requestedCount)
        {
            var creditmemos = new List<CreditMemo>();

            int requestCount;
            requestCount = Int32.TryParse(requestedCount, out requestCount) ? requestCount : Int32.MaxValue;
            bool isTake = requestCount > 0;
            requestCount = Math.Abs(requestCount);

            foreach (var kvp in list)
            {
                var creditmemoArray = GetCreditMemoList(kvp.Key, kvp.Value);
                foreach (var creditmemo in creditmemoArray)
                {
                    creditmemos.Add(creditmemo);
                }
            }

            var fullCount = creditmemos.Count;

            if (requestCount < fullCount)
            {
                if (isTake)
                {
                    creditmemos = creditmemos.Take(requestCount).ToList();
                }
                else
                {
                    creditmemos = creditmemos.Skip(fullCount - requestCount).ToList();
                }
            }
            return creditmemos;
        }

        public CreditMemo GetCreditMemoInfo(string memoId)
        {
            var methodName = string.Format("GetCreditMemoInfo() - CreditMemo.Info({0})", memoId);
            return Helper.HandleResponse(CreditMemo.Info(_url, _sessionId, memoId), methodName);
        }

        /// <summary>
        /// Creates Credit Memo.  Credit Memos seem non-functional based on the four required parameters (comment, notify, include_comment, refund)
        /// Versions ending with _refund attempt to increase product count back into the system.
        /// Versions ending with _no-refund attempt to increase product count back into the system.
        /// </summary>
        public string CreateCreditMemo(string order_id)
        {
            var methodName = string.Format("CreateCreditMemo() - CreditMemo.Create({0})", order_id);
            return Helper.HandleResponse(CreditMemo.Create(_url, _sessionId, order_id), methodName);
        }

        public string CreateCreditMemo(string order_id, string comment)
        {
            var methodName = string.Format("CreateCreditMemo() - CreditMemo.Create({0}, {1})", order_id, comment);
            // Passes an empty item array along with the comment.
            return Helper.HandleResponse(CreditMemo.Create(_url, _sessionId, order_id, new CreditMemoItem[0], comment), methodName);
        }

        public string CreateCreditMemo(string order_id, string comment, int notify, int include_comment, string refund)
        {
            var methodName = string.Format("CreateCreditMemo() - CreditMemo.Create({0}, {1}, {2}, {3}, {4}", order_id, comment, notify, include_comment, refund);
            // Sends the same empty item array, with notify, include_comment and refund passed on
            // unchanged.
            return Helper.HandleResponse(CreditMemo.Create(_url, _sessionId, order_id, new CreditMemoItem[0], comment, notify, include_comment, refund), methodName);
        }

        public string CreateCreditMemo(string order_id, XmlRpcStruct credit_memos, string comment, int notify, int include_comment, int refund)
        {
            var methodName = string.Format("CreateCreditMemo() - CreditMemo.Create({0}, {1}, {2}, {3}, {4}, {5}", order_id, credit_memos.Count, comment, notify, include_comment, refund);
            // Sends the caller's credit_memos struct in place of the empty array. refund is an int
            // here but a string in the overload above.
            return Helper.HandleResponse(CreditMemo.Create(_url, _sessionId, order_id, credit_memos, comment, notify, include_comment, refund), methodName);
        }
        #endregion

        public bool UpdateInventory(string sku, int quantity)
        {
            var methodName = string.Format("UpdateInventory() - Inventory.Update({0}, {1})", sku, quantity);

            // Sends only sku and qty, with qty as text, so 12 becomes "12". The other stock fields
            // are left unset in the object sent.
            var newStockInfo = new CatalogInventoryStockItem { sku = sku, qty = quantity.ToString() };
            return Helper.HandleResponse(CatalogInventoryStockItem.Update(_url, _sessionId, sku, newStockInfo), methodName);
        }

        public bool UpdateInventory(string sku, int quantity, int isInStock)
        {
            var methodName = string.Format("UpdateIsInStock() - Inventory.Update({0}, {1}, {2})", sku, quantity, isInStock);

            // Also sends is_in_stock as text, so 1 becomes "1".
            var newStockInfo = new CatalogInventoryStockItem { sku = sku, qty = quantity.ToString(), is_in_stock = isInStock.ToString() };

            return Helper.HandleResponse(CatalogInventoryStockItem.Update(_url, _sessionId, sku, newStockInfo), methodName);
        }

        /// <summary>
        /// Retrieves PaymentTransaction Information order.
        /// This call makes an API call to magento.  Should be avoided for mass uploads.
        /// </summary>
        public PaymentTransaction[] GetPaymentTransactionInfo(SalesOrder order)
        {
            // Keyed by the internal order_id, unlike GetOrderInfo, which uses increment_id.
            return GetPaymentTransactionByOrderId(order.order_id);
        }

        /// <summary>
        /// May throw magento exception if module not installed.
        /// </summary>
        public PaymentTransaction[] GetPaymentTransactionByOrderId(string order_id)
        {
            var methodName = string.Format("GetPaymentTransactionInfo({0})", order_id);
            return Helper.HandleResponse(SalesOrder.GetTransaction(_url, _sessionId, order_id), methodName);
        }

        /// <summary>
        /// Webshop module needs to be installed for this to work
        /// </summary>
        public PaymentTransaction[] GetPaymentTransactions()
        {
            var methodName = "GetPaymentTransactions()";
            return Helper.HandleResponse(SalesOrder.GetTransactions(_url, _sessionId), methodName);
        }

        public bool IsPaymentTransactionExtensionInstalled()
        {
            TraceWriter.Write("IsPaymentTransactionExtensionInstalled()");
            try
            {
                // Probes by asking for the transactions of order "0". Returning without an
                // exception counts as installed, and any exception, whatever its cause, counts as
                // not installed. Every call makes a server request, and XmlDocumentOrder calls
                // this once per exported order.
                GetPaymentTransactionByOrderId("0");
                TraceWriter.Write("IsPaymentTransactionExtensionInstalled() - true");
                return true;
            }
            catch (Exception ex)
            {
                TraceWriter.Write(string.Format("IsPaymentTransactionExtensionInstalled() - false - {0}", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Gets list of longform Store objects from Magento
        /// </summary>
        public Store[] GetStoreList()
        {
            var methodName = "GetStoreList() - Store.List()";
            return Helper.HandleResponse(Store.List(_url, _sessionId), methodName);
        }

        /// <summary>
        /// Gets list of Store Ids - StoreId is what is passed into the Order.List method
        /// </summary>
        public List<string> GetStoreIdList()
        {
            TraceWriter.Write("GetStoreIdList()");
            // One Store.List call. Only store_id is kept, in the order the server returned the
            // stores.
            return GetStoreList().Select(store => store.store_id).ToList();
        }

        #region Customer Sublogins
        /// <summary>
        /// Determine if Customer Subloings are Enabled on the Magento plugin
        /// </summary>
        public bool IsSubloginExtensionEnabled()
        {
            TraceWriter.Write("IsSubloginExtensionEnabled()");

            try
            {
                // Probes by listing sublogins for customer "1". Any exception, including a
                // connection failure, reads as disabled. XmlDocumentPushSource uses the result to
                // decide whether to write the sublogin view.
                GetSubloginList("1");
                TraceWriter.Write("IsSubloginExtensionEnabled() - true");
                return true;
            }
            catch
            {
                TraceWriter.Write("IsSubloginExtensionEnabled() - false");
                return false;
            }
        }

        /// <summary>
        /// Create Customer Sublogin
        /// </summary>
        public string SubloginCreate(Sublogin sublogin)
        {
            var methodName = string.Format("SubloginCreate() - Sublogin.Create({0}, {1})", sublogin.EntityId, sublogin.Email);
            return Helper.HandleResponse(Sublogin.Create(_url, _sessionId, sublogin), methodName);
        }

        /// <summary>
        /// Deletes Customer Sublogin
        /// </summary>
        public bool SubloginDelete(string id)
        {
            var methodName = string.Format("SubloginDelete() - Sublogin.Delete({0})", id);
            return Helper.HandleResponse(Sublogin.Delete(_url, _sessionId, id), methodName);
        }

        /// <summary>
        /// Gets an individual Sublogin by id
        /// </summary>
        public Sublogin GetSubloginInfo(string id)
        {
            var methodName = string.Format("GetSubloginInfo() - Sublogin.Info({0})", id);
            return Helper.HandleResponse(Sublogin.Info(_url, _sessionId, id), methodName);
        }

        /// <summary>
        /// Returns a list of Subloging by Customer Id.
        /// </summary>
        public Sublogin[] GetSubloginList(string id)
        {
            var methodName = string.Format("GetSubloginList() - Sublogin.List({0})", id);
            return Helper.HandleResponse(Sublogin.List(_url, _sessionId, id), methodName);
        }

        /// <summary>
        /// Updates Customer Sublogin
        /// </summary>
        public string SubloginUpdate(string subloginId, Sublogin sublogin)
        {
            var methodName = string.Format("SubloginUpdate() - Sublogin.Update({0})", subloginId);
            TraceWriter.Write(methodName);
            // A null sublogin or an empty id returns an empty string without calling the server. A
            // null id isn't caught here and goes on to Sublogin.Update.
            if (sublogin == null || subloginId == string.Empty)
            {
                return string.Empty;
            }

            return Helper.HandleResponse(Sublogin.Update(_url, _sessionId, subloginId, sublogin), methodName);
        }
        #endregion

        #region ObviNo Subloginw

        /// <summary>
        /// Determine if Customer Subloings are Enabled on the Magento plugin
        /// </summary>
        public bool IsObviNoSubloginExtensionEnabled()
        {
            TraceWriter.Write("IsObviNoSubloginExtensionEnabled()");

            try
            {
                // Same probe and rules as IsSubloginExtensionEnabled, run against the second
                // sublogin API. XmlDocumentPushSource uses it for the second sublogin view.
                GetObviNoSubloginList("1");
                TraceWriter.Write("IsObviNoSubloginExtensionEnabled() - true");
                return true;
            }
            catch
            {
                TraceWriter.Write("IsObviNoSubloginExtensionEnabled() - false");
                return false;
            }
        }

        /// <summary>
        /// Create Customer ObviNoSublogin
        /// </summary>
        public string ObviNoSubloginCreate(ObviNoSublogin obvinoSublogin)
        {
            var methodName = string.Format("ObviNoSubloginCreate() - ObviNoSublogin.Create({0}, {1})", obvinoSublogin.EntityId, obvinoSublogin.Email);
            return Helper.HandleResponse(ObviNoSublogin.Create(_url, _sessionId, obvinoSublogin), methodName);
        }

        /// <summary>
        /// Deletes Customer ObviNoSublogin
        /// </summary>
        public bool ObviNoSubloginDelete(string id)
        {
            var methodName = string.Format("ObviNoSubloginDelete() - ObviNoSublogin.Delete({0})", id);
            return Helper.HandleResponse(ObviNoSublogin.Delete(_url, _sessionId, id), methodName);
        }

        /// <summary>
        /// Gets an individual ObviNoSublogin by id
        /// </summary>
        public ObviNoSublogin GetObviNoSubloginInfo(string id)
        {
            var methodName = string.Format("ObviNoGetSubloginInfo() - ObviNoSublogin.Info({0})", id);
            return Helper.HandleResponse(ObviNoSublogin.Info(_url, _sessionId, id), methodName);
        }

        /// <summary>
        /// Returns a list of Subloging by Customer Id.
        /// </summary>
        public ObviNoSublogin[] GetObviNoSubloginList(string id)
        {
            var methodName = string.Format("ObviNoGetSubloginList() - ObviNoSublogin.List({0})", id);
            return Helper.HandleResponse(ObviNoSublogin.List(_url, _sessionId, id), methodName);
        }

        /// <summary>
        /// Updates Customer ObviNoSublogin
        /// </summary>
        public string ObviNoSubloginUpdate(string obvinoSubloginId, ObviNoSublogin obvinoSublogin)
        {
            var methodName = string.Format("ObviNoSubloginUpdate() - ObviNoSublogin.Update({0})", obvinoSubloginId);
            TraceWriter.Write(methodName);
            // Same guard as SubloginUpdate: a null object or an empty id returns an empty string
            // with no server call.
            if (obvinoSublogin == null || obvinoSubloginId == string.Empty)
            {
                return string.Empty;
            }
            return Helper.HandleResponse(ObviNoSublogin.Update(_url, _sessionId, obvinoSubloginId, obvinoSublogin), methodName);
        }

        /// <summary>
        /// Convert Master Customer to ObviNoSublogin
        /// </summary>
        public bool ObviNoSubloginConvert(string toObvinoSubloginCustomerId, string masterCustomerId)
        {
            var methodName = string.Format("ObviNoSubloginConvert() - ObviNoSublogin.Convert({0}, {1})", toObvinoSubloginCustomerId, masterCustomerId);
            TraceWriter.Write(methodName);
            // Both ids must be non-empty. Either one missing throws before any server call is
            // made.
            if (string.IsNullOrEmpty(toObvinoSubloginCustomerId))
            {
                throw new ArgumentNullException("ObviNoSubloginCustomerId must have a value.");
            }
            if (string.IsNullOrEmpty(masterCustomerId))
            {
                throw new ArgumentNullException("ObviNoSubloginMasterCustomerId must have a value.");
            }
            return Helper.HandleResponse(ObviNoSublogin.Convert(_url, _sessionId, toObvinoSubloginCustomerId, masterCustomerId), methodName);
        }

        #endregion

        #region CustomerCredit Module

        /// <summary>
        /// Determine if CustomerCredit is enabled and installed.
        /// </summary>
        public bool IsCustomerCreditEnabled()
        {
            TraceWriter.Write("IsCustomerCreditEnabled()");
            try
            {
                // Probes by listing every customer credit, so the probe downloads all balances.
                // Any exception is logged and read as not installed.
                CustomerCreditList();
                TraceWriter.Write("CustomerCredit module found.");
                return true;
            }
            catch (Exception ex)
            {
                TraceWriter.Write("CustomerCredit module not found.");
                TraceWriter.Write(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Gets credit for a customer
        /// </summary>
        public double GetCustomerCredit(string customer_id)
        {
            var methodName = string.Format("GetCustomerCredit() - CustomerCredit.GetCredit({0})", customer_id);
            return Helper.HandleResponse(CustomerCredit.GetCredit(_url, _sessionId, customer_id), methodName);
        }

        /// <summary>
        /// Sets credit amount for a customer.
        /// To increment/decrement use IncreaseCredit or DecreaseCredit
        /// </summary>
        public bool SetCustomerCredit(string customer_id, double amount)
        {
            var methodName = string.Format("SetCustomerCredit() - CustomerCredit.SetCredit({0}, {1})", customer_id, amount);
            return Helper.HandleResponse(CustomerCredit.SetCredit(_url, _sessionId, customer_id, amount), methodName);
        }

        /// <summary>
        /// Increases customer credit by the amount specified.
        /// Returns true if amount was increased.
        /// </summary>
        public bool IncreaseCustomerCredit(int customer_id, double amount)
        {
            var methodName = string.Format("IncreaseCustomerCredit() - CustomerCredit.IncreaseCredit({0}, {1})", customer_id, amount);
            // customer_id is an int here, while GetCustomerCredit and SetCustomerCredit take it as
            // a string.
            return Helper.HandleResponse(CustomerCredit.IncreaseCredit(_url, _sessionId, customer_id, amount), methodName);
        }

        /// <summary>
        /// Decreases customer credit by the amount specified
        /// </summary>
        public bool DecreaseCustomerCredit(int customer_id, double amount)
        {
            var methodName = string.Format("DecreaseCustomerCredit() - CustomerCredit.DecreaseCredit({0}, {1})", customer_id, amount);
            return Helper.HandleResponse(CustomerCredit.DecreaseCredit(_url, _sessionId, customer_id, amount), methodName);
        }

        /// <summary>
        /// Gets list of CustomerCredit objects (essentially a store credit balance) for all customers that have store credit.
        /// </summary>
        public CustomerCredit[] CustomerCreditList()
        {
            var methodName = string.Format("CustomerCreditList() - CustomerCredit.List()");
            return Helper.HandleResponse(CustomerCredit.List(_url, _sessionId), methodName);
        }

        #endregion

        /// <summary>
        /// Sends customer multicalls in chunks of chunkSize, keeping results in call order. When
        /// the server answers "Request Entity Too Large", the chunk is halved and the same records
        /// are retried. For example, 100 becomes 50, then 25. A chunk size of 1 that is still too
        /// large aborts. Other exceptions go on to the caller.
        /// </summary>
        public object[] CustomerMultiCall(IList<CustomerCall> calls, int chunkSize)
        {
            TraceWriter.Write(string.Format("CustomerMultiCall - Found {0} records to upload.   ChunkSize: {1}", calls.Count, chunkSize));

            var results = new List<object>();
            // chunk carries over between passes. Once halved it stays small for the rest of the
            // upload and never grows back. For example, 100 calls with chunkSize 40, where the
            // first batch is too large, go out as 20, 20, 20, 20, 20.
            int chunk = chunkSize;
            var runningCalls = new List<object>();
            foreach (var call in calls)
            {
                runningCalls.Add(call.call);
            }

            while (runningCalls.Count > 0)
            {
                TraceWriter.Write(string.Format("MultiCall count is greater than 0: {0}", runningCalls.Count));

                var listToSend = new List<object>();
                // When the rest fits in one batch, chunk is set to the remaining count so that
                // RemoveRange later removes exactly what was sent. listToSend is then runningCalls
                // itself rather than a copy, but ToArray copies it before the request.
                if (runningCalls.Count > chunk)
                {
                    TraceWriter.Write(string.Format("multicall Count ({0}) greater than chunk size ({1})", runningCalls.Count, chunk));
                    listToSend = runningCalls.GetRange(0, chunk);
                }
                else
                {
                    TraceWriter.Write(string.Format("multicall Count ({0}) not greater than chunk size ({1})", runningCalls.Count, chunk));
                    listToSend = runningCalls;
                    chunk = runningCalls.Count;
                }

                try
                {
                    TraceWriter.Write(string.Format("Attempting Multicall with size of: {0}", listToSend.Count));
                    // Each batch's results are appended after those of earlier batches. The sent
                    // calls are removed from the front of runningCalls only after this request
                    // succeeds, so a retried batch resends the same records.
                    var retvals = Customer.MultiCall(_url, _sessionId, listToSend.ToArray());

                    TraceWriter.Write("Returned result, add return value to list, reduce group");
                    foreach (var retval in retvals)
                    {
                        results.Add(retval);
                    }

                    //Success
                    runningCalls.RemoveRange(0, chunk);
                }
                catch (Exception ex)
                {
                    // The exception message is matched exactly. Any other wording is not treated
                    // as an oversized request, and goes on to the caller.
                    if (ex is XmlRpcServerException && ((XmlRpcServerException)ex).Message == "Request Entity Too Large")
                    {
                        TraceWriter.Write("Request Entity Too Large - decreasing chunk size...");
                        if (chunk > 1)
                        {
                            // Halving uses integer division, so 5 becomes 2. A chunk of 1 can't be
                            // halved, so a single call that is still too large throws.
                            chunk /= 2;
                            TraceWriter.Write(string.Format("Chunk size set to {0}.", chunk));
                        }
                        else
                        {
                            throw new Exception("Chunk size == 0");
                        }
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            return results.ToArray();
        }

        /// <summary>
        /// Rewrites each call before sending, then uploads with the same chunk-halving retry as
        /// CustomerMultiCall. Each call.call must be an object[] of {method name, argument array}.
        /// Calls not in that shape are left out, so fewer results than calls can come back.
        /// </summary>
        public object[] CustomerAddressMultiCall(IList<CustomerAddressCall> calls, int chunkSize)
        {
            TraceWriter.Write(string.Format("CustomerAddressMultiCall - Found {0} records to upload.  ChunkSize: {1}", calls.Count, chunkSize));

            var results = new List<object>();

            int chunk = chunkSize;
            var runningCalls = new List<object>();

            foreach (var call in calls)
            {
                if (call.call is Array) //should always be true
                {
                    //call.call is in multicall format
                    var callList = (object[])call.call;
                    var apiMethod = callList[0].ToString();

                    var arguments = callList[1];
                    if (arguments is Array)
                    {
                        var argsArray = (object[])arguments;    //arguments for API call.  note: actual argument is list, not object or array

                        var customerAddressStruct = new XmlRpcStruct();

                        // The address struct is taken from the first argument if that is an
                        // XmlRpcStruct, otherwise from the second. If neither holds one, a new
                        // empty struct is used and still sent.
                        if (argsArray[0] != null && argsArray[0] is XmlRpcStruct)
                        {
                            customerAddressStruct = (XmlRpcStruct)argsArray[0];
                        }
                        else if (argsArray[1] != null && argsArray[1] is XmlRpcStruct)
                        {
                            customerAddressStruct = (XmlRpcStruct)argsArray[1];
                        }

                        //  Magento likes to see Street instead of streetline1/2/3/4
                        //  Also, remove customer address ID since it doesn't need to be assigned to the XMLRPC struct
                        string singleStreet = string.Empty;
                        // The key removed is spelled Customer_Address_Id, the same spelling that
                        // CustomerAddressBatchXMLPushFields adds to the push field list.
                        customerAddressStruct.Remove("Customer_Address_Id");

                        // streetline1 to streetline4 are joined with Environment.NewLine into one
                        // street value, and each is removed. For example, "1 Main St" and "Suite
                        // 4" give "1 Main St", a newline, then "Suite 4". If only streetline2 is
                        // present, street starts with a newline.
                        if (customerAddressStruct.ContainsKey("streetline1"))
                        {
                            singleStreet += customerAddressStruct["streetline1"];
                            customerAddressStruct.Remove("streetline1");
                        }
                        if (customerAddressStruct.ContainsKey("streetline2"))
                        {
                            singleStreet += Environment.NewLine + customerAddressStruct["streetline2"];
                            customerAddressStruct.Remove("streetline2");
                        }
                        if (customerAddressStruct.ContainsKey("streetline3"))
                        {
                            singleStreet += Environment.NewLine + customerAddressStruct["streetline3"];
                            customerAddressStruct.Remove("streetline3");
                        }
                        if (customerAddressStruct.ContainsKey("streetline4"))
                        {
                            singleStreet += Environment.NewLine + customerAddressStruct["streetline4"];
                            customerAddressStruct.Remove("streetline4");
                        }

                        // street is always written. With no streetline keys it becomes an empty
                        // string and replaces any street already in the struct.
                        customerAddressStruct["street"] = singleStreet;

                        // Fills region_id from country_id and region when it is missing, which can
                        // mean one RegionHelper lookup per address.
                        customerAddressStruct = SetCustomerAddressRegionId(customerAddressStruct);

                        // The rebuilt entry sends call.id as the first argument and the changed
                        // struct as the second, whatever the original arguments held.
                        runningCalls.Add(new object[] { apiMethod, new object[] { call.id, customerAddressStruct } });
                    }
                }

            }

            // Same chunk loop as CustomerMultiCall. The chunk stays reduced once halved, sent
            // calls are removed only on success, and only a "Request Entity Too Large" server
            // error triggers a smaller retry.
            while (runningCalls.Count > 0)
            {
                var listToSend = new List<object>();
                if (runningCalls.Count > chunk)
                {
                    listToSend = runningCalls.GetRange(0, chunk);
                }
                else
                {
                    listToSend = runningCalls;
                    chunk = runningCalls.Count;
                }

                try
                {
                    var subResults = CustomerAddress.MultiCall(_url, _sessionId, listToSend.ToArray());
                    
                    foreach (var result in subResults)
                    {
                        results.Add(result);
                    }
                    //Success
                    runningCalls.RemoveRange(0, chunk);
                }
                catch (Exception ex)
                {
                    if (ex is XmlRpcServerException && ((XmlRpcServerException)ex).Message == "Request Entity Too Large")
                    {
                        TraceWriter.Write("Request Entity Too Large - decreasing chunk size...");
                        if (chunk > 1)
                        {
                            chunk /= 2;
                            TraceWriter.Write(string.Format("Chunk size set to {0}.", chunk));
                        }
                        else
                        {
                            throw new Exception("Chunk size == 0");
                        }
                    }
                    else
                    {
                        throw;
                    }

                }

            }

            return results.ToArray();
        }

        public object[] CreateCustomerMultiCall(XmlRpcStruct customer)
        {
            // Builds one entry in the {method name, argument array} shape that
            // CustomerAddressMultiCall reads from each call. Here it is {"customer.create",
            // [customer]}.
            TraceWriter.Write("CreateCustomerMultiCall()");

            var argList = new object[] { customer };

            return new object[] { "customer.create", argList };
        }

        public object[] CreateCustomerAddressMultiCall(XmlRpcStruct customerAddress)
        {
            // Builds {"customer_address.create", [customerAddress]}, with the struct as the only
            // argument.
            TraceWriter.Write("CreateCustomerAddressMultiCall()");

            var argList = new object[] { customerAddress };

            return new object[] { "customer_address.create", argList };
        }

        public object[] UpdateCustomerMultiCall(XmlRpcStruct customer)
        {
            TraceWriter.Write("UpdateCustomerMultiCall()");
            // Moves customer_id out of the struct into the first argument, removing the key from
            // the caller's own struct. For example, {customer_id: "15", email: ...} gives
            // {"customer.update", [15, {email: ...}]}. A missing or non-integer id throws after an
            // error trace.
            if (customer.ContainsKey("customer_id"))
            {
                int customerId;
                if (int.TryParse(customer["customer_id"].ToString(), out customerId))
                {
                    customer.Remove("customer_id");
                    var argList = new object[] { customerId, customer  };

                    return new object[] { "customer.update", argList };
                }
                TraceWriter.WriteError("UpdateCustomerMultiCall() - Unable to parse customer_id");
                throw new Exception("Unable to parse customer_id");
            }
            TraceWriter.WriteError("UpdateCustomerMultiCall() - Customer object does not contain customer_id");
            throw new Exception("Customer object does not contain customer_id");
        }

        public object[] UpdateCustomerAddressMultiCall(XmlRpcStruct customerAddress)
        {
            TraceWriter.Write("UpdateCustomerAddressMultiCall()");
            if (customerAddress.ContainsKey("customer_address_id"))
            {
                int customerAddressId;
                if (int.TryParse(customerAddress["customer_address_id"].ToString(), out customerAddressId))
                {
                    // Unlike the customer version, customer_address_id stays inside the struct as
                    // well as being passed as the first argument.
                    var argList = new object[] { customerAddressId, customerAddress };

                    return new object[] { "customer_address.update", argList };
                }
                TraceWriter.WriteError("UpdateCustomerAddressMultiCall() - Unable to parse customer_address_id");
                throw new Exception("Unable to parse customer_address_id");
            }
            TraceWriter.WriteError("UpdateCustomerAddressMultiCall() - CustomerAddress object does not contain customer_address_id");
            throw new Exception("Customer Address object does not contain customer_address_id");
        }
        #endregion

        #region Mass Downloads
        /// <summary>
        /// Returns a list (array) of producs -- array may be of different sizes so iterating through it carefully is required
        /// USE THIS METHOD IN CONNECTION WITH Helper.BuildProductArray(...)
        /// </summary>
        public object[] MasterItemDownload(int limit = Int32.MaxValue, int page = 1)
        {
            var methodName = "GetMasterItemDowload()";
            return Helper.HandleResponse(CatalogProduct.MasterItemDownload(_url, _sessionId, limit, page), methodName);
        }

        public object[] CategoryItemDownload(int limit = Int32.MaxValue, int page = 1)
        {
            var methodName = "GetCategoryItemDownload()";
            return Helper.HandleResponse(CatalogProduct.CategoryItemDownload(_url, _sessionId, limit, page), methodName);
        }

        public string[] GetAllAttributeCodes()
        {
            var methodName = "GetAllAttributeCodes()";
            return Helper.HandleResponse(CatalogProduct.GetAllAttributeCodes(_url, _sessionId), methodName);
        }

        /// <summary>
        /// Pulls all fields avaialble in MasterItemDownload API call... EXCLUDES "tier_price" and "group_price"
        /// </summary>
        private List<string> MasterItemDownloadFields()
        {
            var columns = new List<string>();
            var attributes = GetAllAttributeCodes();
            // The fixed extras are appended after the server codes without a duplicate check, and
            // then the whole list is sorted together.
            var additionalAttributes = new string[] { "qty", "is_in_stock", "attribute_set", "attribute_set_id", "product_id", "website_ids", "categories", "type" };
            var excludedFields = new string[] { "tier_price", "group_price" };

            foreach (var attribute in attributes)
            {
                if (!excludedFields.Contains(attribute))
                {
                    columns.Add(attribute);
                }
            }
            columns.AddRange(additionalAttributes);
            columns.Sort();
            return columns;
        }

        /// <summary>
        /// These names match what XmlDocumentCategoryItemDownload writes. category_level_1 to
        /// category_level_5 come from splitting each category path there.
        /// </summary>
        private static List<string> CategoryItemDownloadFields()
        {
            var columns = new List<string>();
            var additionalAttributes = new string[] { "product_id", "sku", "category_ids", "categories", "category_level_1", "category_level_2", "category_level_3", "category_level_4", "category_level_5" };
            columns.AddRange(additionalAttributes);
            return columns;
        }

        /// <summary>
        /// Probes by listing attribute codes, and any exception reads as not installed.
        /// XmlDocumentSource uses the result to decide whether to write the two mass download data
        /// types.
        /// </summary>
        private bool AreMassItemDownloadsEnabled()
        {
            TraceWriter.Write("AreMassItemDownloadsEnabled()");
            try
            {
                var attributes = GetAllAttributeCodes();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Callls GetMasterItems API mass item download multiple times until max records is reached or until all records are requested
        /// </summary>
        public object[] GetMasterItems(int max = Int32.MaxValue)
        {
            // The page size is 1000, or max if that is smaller. For example, max 2500 reads pages
            // of 1000, and max 300 reads pages of 300.
            var increment = Math.Min(max, 1000);
            //first pass to determine quantity returned
            var products = new List<object>();
            bool isFinished = false;
            var page = 1;
            while (!isFinished)
            {
                var queryResult = MasterItemDownload(increment, page++);
                //Evaluate queryResult here for uniqueness and exiting loop

                foreach (var queryRow in queryResult)
                {
                    if (products.Count < max)
                    {
                        // A row that MassDownloadComparer finds equal to one already kept ends the
                        // download. Each check scans the whole kept list, so the cost grows with
                        // the square of the row count.
                        if (!products.Contains(queryRow, new MassDownloadComparer()))
                        {
                            products.Add(queryRow);
                        }
                        else
                        {
                            isFinished = true;
                            break;  //duplication indicates we went too far.
                        }
                    }
                    else
                    {
                        isFinished = true;
                        break; //not necessary...
                    }
                }
                // A page shorter than the page size is the last one. For example, max 2500 reads
                // three full pages, keeps 1000, 1000 and 500 rows, and stops on the max check.
                if (queryResult.Count() < increment)
                {
                    isFinished = true;  //Query didn't yield enough results, exit loop.
                }
            }

            return products.ToArray();
        }
        public object[] GetCategoryItems(int max = Int32.MaxValue)
        {
            // Uses the same paging and stop rules as GetMasterItems, except that the page size is
            // always 2000 whatever max is, so a small max still fetches a full page.
            var increment = 2000;
            //first pass to determine quantity returned
            var products = new List<object>();
            bool isFinished = false;
            var page = 1;
            while (!isFinished)
            {
                var queryResult = CategoryItemDownload(increment, page++);
                //Evaluate queryResult here for uniqueness and exiting loop

                foreach (var queryRow in queryResult)
                {
                    if (products.Count < max)
                    {
                        if (!products.Contains(queryRow, new MassDownloadComparer()))
                        {
                            products.Add(queryRow);
                        }
                        else
                        {
                            isFinished = true;
                            break;  //duplication indicates we went too far.
                        }
                    }
                    else
                    {
                        isFinished = true;
                        break; //not necessary...
                    }
                }
                if (queryResult.Count() < increment)
                {
                    isFinished = true;  //Query didn't yield enough results, exit loop.
                }
            }

            return products.ToArray();
        }
        #endregion

        #region Override GetXxxxxPropery methods - included for FIELDLIST methods
        /// <summary>
        /// Union removes exact duplicates only, compared ordinally with case, so an attribute code
        /// "Color" and a property "color" both appear. Reading productAttributeCodes may trigger
        /// its build of one call per attribute set.
        /// </summary>
        public List<string> GetAllProductProperties()
        {
            var productAttributeFields = productAttributeCodes;
            var iManFields = Helper.GetProperties<CatalogProduct>();
            var productFields = productAttributeFields.Union(iManFields).ToList();
            productFields.Sort();
            return productFields;
        }

        /// <summary>
        /// Takes the union of the Shipment and ShipmentInfo property names and sorts it. Both the
        /// source metadata and the shipment export use this list, so the two list the same fields.
        /// </summary>
        public static List<string> GetAllShipmentProperties()
        {
            var iManFields = Helper.GetProperties<Shipment>();
            var shipmentInfoFields = Helper.GetProperties<ShipmentInfo>();
            var shipmentFields = iManFields.Union(shipmentInfoFields).ToList();
            shipmentFields.Sort();
            return shipmentFields;
        }

        /// <summary>
        /// Note: Custom Fields not definable at this level
        /// </summary>
        public List<string> GetAllOrderProductProperties()
        {
            // Adds OrderProduct properties, then CatalogProduct properties, then attribute codes,
            // each once by exact match, and sorts the result. XmlDocumentOrder looks each name up
            // on the order line first and on the catalog product second.
            var columns = new List<string>();

            foreach (var field in Helper.GetProperties<OrderProduct>())
            {
                if (!columns.Contains(field))
                {
                    columns.Add(field);
                }
            }

            foreach (var field in Helper.GetProperties<CatalogProduct>())
            {
                if (!columns.Contains(field))
                {
                    columns.Add(field);
                }
            }
            foreach (var field in productAttributeCodes)
            {
                if (!columns.Contains(field))
                {
                    columns.Add(field);
                }
            }
            columns.Sort();
            return columns;
        }
        #endregion

        #region Fields
        private List<string> AllCustomerXMLPushFields()
        {
            var customerPushFields = Customer.GetPushFields();
            // "CustomerCredit" is added only when the credit probe succeeds, and that probe
            // downloads the full credit list.
            if (IsCustomerCreditEnabled())
            {
                customerPushFields.Add("CustomerCredit");
            }
            return customerPushFields;
        }

        public List<string> CustomerBatchXMLPushFields()
        {
            try
            {
                // Uses the server's customer attribute list plus "password", sorted. If that call
                // throws, the fallback is the standard push fields lowercased, so "CustomerCredit"
                // becomes "customercredit". The fallback makes the credit probe call itself.
                var fields = GetCustomerAttributes().ToList();
                fields.Add("password");
                fields.Sort();
                return fields;

            }
            catch(Exception ex)
            {
                TraceWriter.WriteError(ex.Message);
                TraceWriter.Write("Error with CustomerDataExtension... not installed?");
                return AllCustomerXMLPushFields().ConvertAll(d => d.ToLower());
            }
        }

        public List<string> CustomerAddressBatchXMLPushFields()
        {
            try
            {
                // Starts from the server's address attributes, drops fields the server manages or
                // that the batch upload rebuilds, and adds the names CustomerAddressMultiCall
                // consumes: Customer_Address_Id, which it removes, and streetline1 to streetline4,
                // which it merges into street. List.Remove ignores names that aren't present and
                // removes only the first match.
                var fields = GetCustomerAddressAttributes().ToList();
                fields.Remove("attribute_set_id");
                fields.Remove("created_at");
                fields.Remove("entity_id");
                fields.Remove("entity_type_id");
                fields.Remove("increment_id");
                fields.Remove("parent_id");
                fields.Remove("street");
                fields.Remove("updated_at");
                fields.Remove("vat_is_valid");
                fields.Remove("vat_request_id");
                fields.Remove("vat_request_date");
                fields.Remove("vat_request_success");
                fields.Remove("vat_id");
                fields.Add("Customer_Address_Id");
                fields.Add("is_default_billing");
                fields.Add("is_default_shipping");
                fields.Add("streetline1");
                fields.Add("streetline2");
                fields.Add("streetline3");
                fields.Add("streetline4");
                fields.Sort();
                return fields;
            }
            catch
            {
                // Any failure falls back to the fixed list below, which isn't sorted.
                TraceWriter.Write("Error with CustomerDataExtension... not installed?");
                return AddressBatchXMLPushFields();
            }
        }

        public List<string> AddressBatchXMLPushFields()
        {
            // A fixed fallback list in this exact order. It uses the same Customer_Address_Id and
            // streetline names as the batch upload path.
            return new List<string>()
            {
                "city",
                "company",
                "country_id",
                "Customer_Address_Id",
                "fax",
                "firstname",
                "lastname",
                "middlename",
                "postcode",
                "prefix",
                "region_id",
                "region",
                "streetline1",
                "streetline2",
                "streetline3",
                "streetline4",
                "suffix",
                "telephone",
                "is_default_billing",
                "is_default_shipping"
            };
        }

        private string[] SalesOrderXMLPushFields()
        {
            return new string[] { "increment_id", "OrderNumberReference", "NewMagentoStatus", "AccpacTrackingNumber", "Comment", "Notify" };
        }

        public string[] ItemBatchXMLPushFields()
        {

            // The fixed item fields come first. Server attribute codes and media image fields are
            // merged in after them, and the whole list is sorted at the end.
            var fields = new List<string>(){
                "sku",
                "product_id",
                "store",
                "websites",
                "name",
                "description",
                "short_description",
                "weight",
                "status",
                "country_of_manufacture",
                "price",
                "special_price",
                "cost",
                "msrp",
                "msrp_enabled",
                "msrp_display_actual_price_type",
                "meta_title",
                "meta_keyword",
                "meta_description",
                "type",
                "qty",
                "min_qty",
                "use_config_min_qty",
                "is_qty_decimal",
                "backorders",
                "use_config_backorders",
                "min_sale_qty",
                "use_config_min_sale_qty",
                "max_sale_qty",
                "use_config_max_sale_qty",
                "is_in_stock",
                "low_stock_date",
                "notify_stock_qty",
                "use_config_notify_stock_qty",
                "manage_stock",
                "use_config_manage_stock",
                "stock_status_changed_auto",
                "qty_increments",
                "use_config_qty_increments",
                "enable_qty_increments",
                "use_config_enable_qty_increments",
                "type_id",
                "stock_status_changed_automaticallly",
                "use_config_enable_qty_inc",
                "categories",
                "image",
                "image_label",
                "small_image",
                "small_image_label",
                "thumbnail",
                "thumbnail_label",
                "media_gallery",
                "attribute_set",
                "simples_skus",
                "configurable_attributes",
                "grouped_skus",
                "magmi_delete"
            };

            // An attribute code is added only if no existing name matches it ignoring case. A code
            // "SKU" is skipped because "sku" is already listed.
            foreach (var productAttributeCode in productAttributeCodes)
            {
                if (!fields.Any(pa => pa.Equals(productAttributeCode, StringComparison.OrdinalIgnoreCase)))
                {
                    fields.Add(productAttributeCode);
                }
            }

            var mediaImageFields = GetMediaImageFields();
            TraceWriter.Write("Found media_image fields: " + string.Join(", ", mediaImageFields.ToArray()));
            foreach (string mediaImageField in mediaImageFields)
            {
                // This check is case-sensitive, unlike the one above, so a media field "Image"
                // would be added next to "image".
                if (!fields.Any(pa => pa.Equals(mediaImageField, StringComparison.Ordinal)))
                {
                    fields.Add(mediaImageField);
                }
            }



            fields.Sort();
            return fields.ToArray();
        }

        public List<string> GetMediaImageFields()
        {
            var mediaImageFields = new List<string>();
            try
            {
                // Collects the codes of attributes whose FrontendInput is exactly "media_image".
                // Any exception is swallowed: the list is empty if GetAllProductAttributes throws,
                // and partial if the loop fails part way.
                foreach (var productAttribute in GetAllProductAttributes())
                {
                    if (productAttribute.FrontendInput == "media_image")
                    {
                        mediaImageFields.Add(productAttribute.AttributeCode);
                    }
                }
            }
            catch
            { 
            }
            return mediaImageFields;
        }

        private string[] ItemBatchTierPriceXMLPushFields()
        {
            return new[]{
                "customer_group_id",
                "price",
                "qty"
            };
        }

        private string[] ItemBatchGroupPriceXMLPushFields()
        {
            return new[]{
                "group",
                "price",
                "website_id"
            };
        }

        #endregion

        #region XML Generations
        /// <summary>
        /// Generates XML Document for all Sources except SalesOrder
        /// </summary>
        public string XmlDocumentSource(string[] customHeaderFields, string[] customDetailFields)
        {
            TraceWriter.Write("xmlDocumentSource()");
            // The custom fields are only logged here. They are merged into the order and credit
            // memo field lists further down.
            if (customHeaderFields.Count() > 0)
            {
                TraceWriter.Write(string.Format("\tCustom Header fields: '{0}'", string.Join(", ", customHeaderFields)));
            }
            else
            {
                TraceWriter.Write("No Custom Header fields.");
            }

            if (customDetailFields.Count() > 0)
            {
                TraceWriter.Write(string.Format("\tCustom Detail Fields: '{0}'", string.Join(", ", customDetailFields)));
            }
            else
            {
                TraceWriter.Write("No Custom Detail fields.");
            }

            // Most field lists come from Helper.GetProperties on a model type. The item and order
            // line lists also pull in server attribute codes, so building this document makes
            // server calls.
            var customerFields = Helper.GetProperties<Customer>();
            var customerAddressFields = Helper.GetProperties<CustomerAddress>();
            var itemFields = GetAllProductProperties();
            var itemTierPriceFields = Helper.GetProperties<ProductTierPrice>();

            var orderFields = Helper.GetProperties<SalesOrder>();
            var orderProductFields = GetAllOrderProductProperties();
            var customOptionFields = Helper.GetProperties<ProductCustomOptionAdditionalField>();
            var orderPaymentFields = Helper.GetProperties<Payment>();
            var orderPaymentAdditionalInfoFields = Helper.GetProperties<AdditionalInformation>();
            orderPaymentFields.Add("AdditionalInformation");
            var orderPaymentTransactionFields = Helper.GetProperties<PaymentTransaction>();

            var shipmentFields = GetAllShipmentProperties();
            var shipmentItemFields = Helper.GetProperties<ShipmentItem>();
            var shipmentTrackingNumberFields = Helper.GetProperties<ShipmentTrackingNumber>();
            var shipmentCommentFields = Helper.GetProperties<ShipmentComment>();

            var invoiceFields = Helper.GetProperties<Invoice>();
            var invoiceItemFields = Helper.GetProperties<InvoiceItem>();
            var invoiceCommentFields = Helper.GetProperties<InvoiceComment>();

            var creditMemoFields = Helper.GetProperties<CreditMemo>();
            var creditMemoProductFields = Helper.GetProperties<CreditMemoItem>();
            var creditMemoCommentFields = Helper.GetProperties<CreditMemoComment>();

            // Custom header fields go into both the order and credit memo lists, and custom detail
            // fields into both the order line and credit memo item lists, so one setting covers
            // both exports.
            foreach (var customField in customHeaderFields)
            {
                orderFields.Add(customField);
                creditMemoFields.Add(customField);
            }
            foreach (var customField in customDetailFields)
            {
                orderProductFields.Add(customField);
                creditMemoProductFields.Add(customField);
            }

            using (StringWriter stringWriter = new Utf8StringWriter())
            {
                using (XmlTextWriter xml = new XmlTextWriter(stringWriter))
                {
                    xml.WriteStartDocument();
                    xml.WriteStartElement("MetaData");
                    //Customer
                    xml.WriteStartElementWithAttributeString("DataType", "name", "Customer");
                    // The nesting is DataType, then Record Customer, then Record CustomerAddress
                    // inside it. The three WriteEndElement calls close them in reverse order.
                    xml.WriteStartElementWithAttributeString("Record", "name", "Customer");
                    xml.WriteRecordFieldList(customerFields);
                    xml.WriteStartElementWithAttributeString("Record", "name", "CustomerAddress");
                    xml.WriteRecordFieldList(customerAddressFields);
                    xml.WriteEndElement();
                    xml.WriteEndElement();
                    xml.WriteEndElement();
                    //Item
                    xml.WriteStartElementWithAttributeString("DataType", "name", "Item");
                    xml.WriteStartElementWithAttributeString("Record", "name", "Item");
                    // tier_price is passed in the third argument, and the tier price fields get
                    // their own ItemTierPrice record nested inside Item.
                    xml.WriteRecordFieldList(itemFields, "", new List<string> { "tier_price" });
                    xml.WriteStartElementWithAttributeString("Record", "name", "ItemTierPrice");
                    xml.WriteRecordFieldList(itemTierPriceFields);
                    xml.WriteEndElement();
                    xml.WriteEndElement();
                    xml.WriteEndElement();

                    // The two mass download data types are written only when the attribute code
                    // probe succeeds, so this document's contents depend on which server
                    // extensions answer.
                    if (AreMassItemDownloadsEnabled())
                    {
                        //ItemMaster (Mass Download extension)
                        xml.WriteStartElementWithAttributeString("DataType", "name", "RAPIDWebSyncItemMaster");
                        xml.WriteStartElementWithAttributeString("Record", "name", "RAPIDWebSyncItemMaster");
                        xml.WriteRecordFieldList(MasterItemDownloadFields());
                        xml.WriteEndElement();
                        xml.WriteEndElement();

                        //ItemCategory (Mass Download extension)
                        xml.WriteStartElementWithAttributeString("DataType", "name", "RAPIDWebSyncItemCategory");
                        xml.WriteStartElementWithAttributeString("Record", "name", "RAPIDWebSyncItemCategory");
                        xml.WriteRecordFieldList(CategoryItemDownloadFields());
                        xml.WriteEndElement();
                        xml.WriteEndElement();
                    }

                    //Order
                    xml.WriteStartElementWithAttributeString("DataType", "name", "Order");
                    xml.WriteStartElementWithAttributeString("Record", "name", "Order");
                    ////////////////////////////////////////////////////////////////
                    orderFields = orderFields.Union(OrderAddress.OrderSourceAddressPushFields()).ToList();
                    // The order field list becomes SalesOrder properties, plus the order address
                    // push fields, plus customer fields prefixed "customer_" (for example
                    // "customer_email"), plus the two region code fields.
                    orderFields = orderFields.Union(customerFields.ConvertAll(cust => "customer_" + cust).ToList()).ToList();
                    orderFields.Add("Billing_Address_Region_Code");
                    orderFields.Add("Shipping_Address_Region_Code");
                    // This sort covers only the fields gathered so far. Payment fields prefixed
                    // "payment_" are unioned after it, so they come at the end of the list.
                    orderFields.Sort();
                    //Added prefix to OrderPayment Fields
                    orderFields = orderFields.Union(orderPaymentFields.ConvertAll(payment => "payment_" + payment).ToList()).ToList();
                    ////////////////////////////////////////////////////////////////
                    xml.WriteRecordFieldList(orderFields);

                    // OrderDetail is written inside the Order record and OrderDetailOptions inside
                    // OrderDetail. The end calls below close them in that order before
                    // OrderPayment opens.
                    xml.WriteStartElementWithAttributeString("Record", "name", "OrderDetail");
                    xml.WriteRecordFieldList(orderProductFields);
                    xml.WriteStartElementWithAttributeString("Record", "name", "OrderDetailOptions");
                    xml.WriteRecordFieldList(customOptionFields);
                    // The option record lists the additional field properties, then the option
                    // keys that XmlDocumentOrder copies from each deserialized option.
                    xml.WriteRecordFieldList(new List<string> { "value", "label", "option_type", "option_value", "print_value", "option_id", "custom_view" });
                    xml.WriteEndElement();
                    xml.WriteEndElement();

                    xml.WriteStartElementWithAttributeString("Record", "name", "OrderPayment");
                    xml.WriteRecordFieldList(orderPaymentFields);
                    xml.WriteStartElementWithAttributeString("Record", "name", "OrderPaymentAdditionalInformation");
                    xml.WriteRecordFieldList(orderPaymentAdditionalInfoFields);
                    xml.WriteEndElement();
                    xml.WriteEndElement();

                    // Like the mass download types, the transaction record appears only when its
                    // probe call succeeds.
                    if (IsPaymentTransactionExtensionInstalled())
                    {
                        xml.WriteStartElementWithAttributeString("Record", "name", "OrderPaymentTransaction");
                        xml.WriteRecordFieldList(orderPaymentTransactionFields);
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                    xml.WriteEndElement();

                    //Shipment
                    xml.WriteStartElementWithAttributeString("DataType", "name", "Shipment");
                    xml.WriteStartElementWithAttributeString("Record", "name", "Shipment");
                    xml.WriteRecordFieldList(shipmentFields, "", new List<string>() { "items", "tracks", "comments" });
                    xml.WriteStartElementWithAttributeString("Record", "name", "ShipmentDetail");
                    xml.WriteRecordFieldList(shipmentItemFields);
                    xml.WriteEndElement();
                    xml.WriteStartElementWithAttributeString("Record", "name", "ShipmentTracks");
                    xml.WriteRecordFieldList(shipmentTrackingNumberFields);
                    xml.WriteEndElement();
                    xml.WriteStartElementWithAttributeString("Record", "name", "ShipmentComments");
                    xml.WriteRecordFieldList(shipmentCommentFields);
                    xml.WriteEndElement();
                    xml.WriteEndElement();
                    xml.WriteEndElement();

                    //Invoice
                    xml.WriteStartElementWithAttributeString("DataType", "name", "Invoice");
                    xml.WriteStartElementWithAttributeString("Record", "name", "Invoice");
                    xml.WriteRecordFieldList(invoiceFields, "", new List<string>() { "items" });
                    xml.WriteStartElementWithAttributeString("Record", "name", "InvoiceItem");
                    xml.WriteRecordFieldList(invoiceItemFields);
                    xml.WriteEndElement();
                    xml.WriteStartElementWithAttributeString("Record", "name", "InvoiceComment");
                    xml.WriteRecordFieldList(invoiceCommentFields);
                    xml.WriteEndElement();
                    xml.WriteEndElement();
                    xml.WriteEndElement();

                    //CreditMemo
                    xml.WriteStartElementWithAttributeString("DataType", "name", "CreditMemo");
                    xml.WriteStartElementWithAttributeString("Record", "name", "CreditMemo");

                    // These extras match fields XmlDocumentCreditMemos writes. The sort below
                    // covers the credit memo properties, custom header fields and these four; the
                    // billing address and payment fields are appended after it in property order.
                    creditMemoFields.Add("order_increment_id");
                    creditMemoFields.Add("customer_firstname");
                    creditMemoFields.Add("customer_lastname");
                    creditMemoFields.Add("customer_email");
                    creditMemoFields.Sort();

                    foreach (var field in Helper.GetProperties<CustomerAddress>())
                    {
                        if (field != "street"){   //IGNORE STREET FOR NOW
                            creditMemoFields.Add("billing_address_" + field);
                        }
                    }
                    // Street is left out of the per-property loop and replaced by two numbered
                    // lines, matching how the credit memo export splits the billing street.
                    creditMemoFields.Add("billing_address_street1");
                    creditMemoFields.Add("billing_address_street2");

                    foreach (var field in orderPaymentFields)
                    {
                        creditMemoFields.Add("payment_" + field);
                    }

                    xml.WriteRecordFieldList(creditMemoFields, "", new List<string>() { "items", "comments", "XMLResponseHeaderFields", "XMLResponseItemFields", "XMLResponseCommentFields" });
                    xml.WriteStartElementWithAttributeString("Record", "name", "CreditMemoItem");
                    xml.WriteRecordFieldList(creditMemoProductFields);
                    xml.WriteEndElement();
                    xml.WriteStartElementWithAttributeString("Record", "name", "CreditMemoComment");
                    xml.WriteRecordFieldList(creditMemoCommentFields);
                    xml.WriteEndElement();
                    xml.WriteEndElement();
                    xml.WriteEndElement();

                    xml.WriteEndDocument();
                    return stringWriter.ToString();
                }
            }
        }
        /// <summary>
        /// Wrapper Method.  Generates the XML source for a Push datatype.  Must be copied to plugin's data directory.
        /// </summary>
        /// <returns>XML file as string</returns>
        public string XmlDocumentPushSource()
        {
            TraceWriter.Write("xmlDocumentPushSource()");

            using (StringWriter stringWriter = new Utf8StringWriter())
            {
                using (XmlTextWriter xml = new XmlTextWriter(stringWriter))
                {

                    xml.WriteStartDocument();
                    xml.WriteStartElement("IMPORTS");

                    //****************   CUSTOMER   ****************
                    xml.WriteStartElement("IMPORT");
                    // Each IMPORT gets a header with its import type, update operation and display
                    // name, then VIEWS. The first VIEW passes an empty string as WriteViewHeader's
                    // first argument, and the later views pass that first view's name.
                    xml.WriteImportHeader(ImportTypeEnum.Customer, eERPUpdateOperation.Add_Update, "Customer");

                    xml.WriteStartElement("VIEWS");
                    xml.WriteStartElement("VIEW");
                    xml.WriteViewHeader("", "Customer", "true", "Customer");
                    xml.WriteViewFields(AllCustomerXMLPushFields());
                    // Address fields are also listed on the customer view itself with the
                    // "Address_" prefix, besides having their own CustomerAddress view.
                    xml.WriteViewFields(CustomerAddress.GetPushFields(), "Address_");

                    xml.WriteEndElement();
                    xml.WriteStartElement("VIEW");
                    xml.WriteViewHeader("Customer", "CustomerAddress", "false", "Customer Address");
                    xml.WriteViewFields(CustomerAddress.GetPushFields());
                    xml.WriteEndElement();

                    //Conditional New element for CustomerSublogin
                    if (IsSubloginExtensionEnabled())
                    {
                        // Both sublogin views depend on live probe calls, so the generated file
                        // changes with the extensions installed on the server.
                        xml.WriteStartElement("VIEW");
                        xml.WriteViewHeader("Customer", "CustomerSublogin", "false", "Customer Sublogin");
                        xml.WriteViewFields(Sublogin.GetPushFields());
                        xml.WriteEndElement();
                    }
                    if (IsObviNoSubloginExtensionEnabled())
                    {
                        xml.WriteStartElement("VIEW");
                        xml.WriteViewHeader("Customer", "ObviNoCustomerSublogin", "false", "ObviNo Customer Sublogin");
                        xml.WriteViewFields(ObviNoSublogin.GetPushFields());
                        xml.WriteEndElement();
                    }

                    xml.WriteEndElement();
                    xml.WriteEndElement();
                    //////////////////////////////////


                    //****************   Customer Batch   ****************
                    xml.WriteStartElement("IMPORT");
                    xml.WriteImportHeader(ImportTypeEnum.CustomerBatch, eERPUpdateOperation.Add_Update, "Customer Batch");

                    xml.WriteStartElement("VIEWS");
                    xml.WriteStartElement("VIEW");
                    xml.WriteViewHeader("", "CustomerBatch", "true", "Customer Batch");
                    var customerBatchXmlPushFields = CustomerBatchXMLPushFields();
                    // Customer_Id is appended after the sorted list, so it comes last whether the
                    // list came from the server or from the fallback.
                    customerBatchXmlPushFields.Add("Customer_Id");
                    xml.WriteViewFields(customerBatchXmlPushFields);
                    // CustomerAddressBatchXMLPushFields runs twice, once for this prefixed copy
                    // and once for the child view below, so its server call happens twice.
                    xml.WriteViewFields(CustomerAddressBatchXMLPushFields(), "Address_");

                    xml.WriteEndElement();
                    xml.WriteStartElement("VIEW");
                    xml.WriteViewHeader("CustomerBatch", "CustomerAddressBatch", "false", "Customer Address Batch");
                    xml.WriteViewFields(CustomerAddressBatchXMLPushFields());
                    xml.WriteEndElement();

                    xml.WriteEndElement();
                    xml.WriteEndElement();
                    //////////////////////////////////

                    //****************   SalesOrder   ****************
                    xml.WriteStartElement("IMPORT");
                    // Sales orders use Update_Only, credit memos and invoices Add_Only, and the
                    // other imports Add_Update.
                    xml.WriteImportHeader(ImportTypeEnum.SalesOrder, eERPUpdateOperation.Update_Only, "Sales Order");

                    xml.WriteStartElement("VIEWS");
                    xml.WriteStartElement("VIEW");
                    xml.WriteViewHeader("", "SalesOrder", "true", "Sales Order");
                    xml.WriteViewFields(SalesOrderXMLPushFields());

                    xml.WriteEndElement();
                    xml.WriteEndElement();
                    xml.WriteEndElement();
                    //////////////////////////////////

                    //****************   ITEM   ****************
                    xml.WriteStartElement("IMPORT");
                    xml.WriteImportHeader(ImportTypeEnum.Item, eERPUpdateOperation.Add_Update, "Item");

                    xml.WriteStartElement("VIEWS");
                    xml.WriteStartElement("VIEW");
                    xml.WriteViewHeader("", "Item", "true", "Item");
                    xml.WriteViewFields(CatalogProduct.GetPushFields());

                    xml.WriteEndElement();
                    xml.WriteStartElement("VIEW");
                    xml.WriteViewHeader("Item", "ItemTierPrice", "false", "Item Tier Price");
                    xml.WriteViewFields(ProductTierPrice.GetPushFields());
                    xml.WriteEndElement();

                    xml.WriteEndElement();
                    xml.WriteEndElement();

                    ////////////////////////////////////

                    //****************   SHIPMENT   ****************
                    xml.WriteStartElement("IMPORT");
                    xml.WriteImportHeader(ImportTypeEnum.Shipment, eERPUpdateOperation.Add_Update, "Shipment");

                    xml.WriteStartElement("VIEWS");
                    xml.WriteStartElement("VIEW");
                    xml.WriteViewHeader("", "Shipment", "true", "Shipment");
                    xml.WriteViewFields(Shipment.GetPushFields());
                    xml.WriteEndElement();

                    xml.WriteStartElement("VIEW");
                    xml.WriteViewHeader("Shipment", "ShipmentDetail", "false", "Shipment Detail");
                    xml.WriteViewFields(ShipmentItem.GetPushFields());
                    xml.WriteEndElement();

                    xml.WriteEndElement();
                    xml.WriteEndElement();
                    //////////////////////////////////

                    //****************   CREDIT MEMO   ****************
                    xml.WriteStartElement("IMPORT");
                    xml.WriteImportHeader(ImportTypeEnum.CreditMemo, eERPUpdateOperation.Add_Only, "Credit Memo");

                    xml.WriteStartElement("VIEWS");
                    xml.WriteStartElement("VIEW");
                    xml.WriteViewHeader("", "CreditMemo", "true", "Credit Memo");
                    xml.WriteViewFields(CreditMemo.GetPushFields());
                    xml.WriteEndElement();

                    xml.WriteStartElement("VIEW");
                    xml.WriteViewHeader("CreditMemo", "CreditMemoItem", "false", "Credit Memo Item");
                    xml.WriteViewFields(CreditMemoItem.GetPushFields());
                    xml.WriteEndElement();

                    xml.WriteEndElement();
                    xml.WriteEndElement();
                    //////////////////////////////////

                    //****************   INVOICE   ****************
                    xml.WriteStartElement("IMPORT");
                    xml.WriteImportHeader(ImportTypeEnum.Invoice, eERPUpdateOperation.Add_Only, "Invoice");

                    xml.WriteStartElement("VIEWS");
                    xml.WriteStartElement("VIEW");
                    xml.WriteViewHeader("", "Invoice", "true", "Invoice");
                    xml.WriteViewFields(Invoice.GetPushFields());
                    xml.WriteEndElement();

                    xml.WriteStartElement("VIEW");
                    xml.WriteViewHeader("Invoice", "InvoiceDetail", "false", "Invoice Detail");
                    xml.WriteViewFields(InvoiceItem.GetPushFields());
                    xml.WriteEndElement();

                    xml.WriteEndElement();
                    xml.WriteEndElement();
                    //////////////////////////////////

                    //****************   Item Batch   ****************
                    xml.WriteStartElement("IMPORT");
                    // The item batch view lists ItemBatchXMLPushFields, which reads attribute
                    // codes and media image fields from the server. The tier price and group price
                    // child views use fixed field lists.
                    xml.WriteImportHeader(ImportTypeEnum.ItemBatch, eERPUpdateOperation.Add_Update, "RAPID Web Sync Item Batch");

                    xml.WriteStartElement("VIEWS");
                    xml.WriteStartElement("VIEW");
                    xml.WriteViewHeader("", "ItemBatch", "true", "Item Batch");
                    xml.WriteViewFields(ItemBatchXMLPushFields());
                    xml.WriteEndElement();

                    xml.WriteStartElement("VIEW");
                    xml.WriteViewHeader("ItemBatch", "ItemBatchTierPrice", "false", "Item Batch Tier Price");
                    xml.WriteViewFields(ItemBatchTierPriceXMLPushFields());
                    xml.WriteEndElement();

                    xml.WriteStartElement("VIEW");
                    xml.WriteViewHeader("ItemBatch", "ItemBatchGroupPrice", "false", "Item Batch Group Price");
                    xml.WriteViewFields(ItemBatchGroupPriceXMLPushFields());
                    xml.WriteEndElement();

                    xml.WriteEndElement();
                    xml.WriteEndElement();


                    //////////////////////////////////
                    xml.WriteEndElement();
                    xml.WriteEndDocument();
                    return stringWriter.ToString();
                }
            }
        }

        /// <summary>
        /// Convenience method to process XmlDocumentOrder. Wrapper is included for downwards compatability of public api (jars or integration/designer projects)
        /// </summary>
        public string XmlDocumentOrder(string requestedStatus, string incrementId)
        {
            var list = new List<KeyValuePair<string, string>>();
            // The first character of the increment id is used as the store id key. For example,
            // "100000123" gives store "1", with the full increment id as the filter value. An
            // empty incrementId makes Substring throw.
            list.Add(new KeyValuePair<string, string>(incrementId.Substring(0, 1), incrementId));
            return XmlDocumentOrder(requestedStatus, list);
        }

        public string XmlDocumentOrder(string requestedStatus, IEnumerable<string> storeIds)
        {
            var list = new List<KeyValuePair<string, string>>();
            // A null or empty storeIds leaves the list empty. The main overload then requests no
            // orders and returns an empty Order record set.
            if (storeIds != null && storeIds.Count() > 0)
            {
                foreach (var storeId in storeIds)
                {
                    list.Add(new KeyValuePair<string, string>(storeId, ""));
                }
            }
            return XmlDocumentOrder(requestedStatus, list);
        }

        public string XmlDocumentOrder(string requestedStatus, List<KeyValuePair<string, string>> list)
        {
            // requestedStatus is split on commas and each part trimmed, so "pending, processing"
            // becomes ["pending", "processing"].
            return XmlDocumentOrder(requestedStatus.Split(',').Select(o => o.Trim()).ToList<string>(), list);
        }

        public string XmlDocumentOrder(IEnumerable<string> orderStatuses, List<KeyValuePair<string, string>> list, int requestedOrderCount = Int32.MaxValue)
        {
            // Collects orders for each (store id, increment id) pair, sorts them by increment_id
            // and trims them to requestedOrderCount. It then makes per-order lookups and writes
            // one Record per order: order, customer and address fields, OrderDetail lines with
            // their options, payment records and transactions.
            TraceWriter.Write(string.Format("XmlDocumentOrder({0}, {1}, {2})", string.Join("|", orderStatuses), list.Count, requestedOrderCount));

            // The sign is read before Math.Abs. A positive count keeps the first n orders after
            // the sort, a negative count such as -5 keeps the last five, and the default keeps
            // all.
            bool isTake = requestedOrderCount > 0;
            requestedOrderCount = Math.Abs(requestedOrderCount);

            var xmlDoc = new XmlDocument();
            var xmlDec = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
            xmlDoc.AppendChild(xmlDec);

            var xmlNodeRecords = NewRecordsNode(xmlDoc, "Order");
            xmlDoc.AppendChild(xmlNodeRecords);

            var ordersList = new List<SalesOrder>();

            //If list only has one entry, use simpler method
            if (list.Count == 1)
            {
                // With one pair, the count, already made positive, is passed to the server as the
                // limit.
                foreach (var order in GetOrderList(orderStatuses, list.First().Key, list.First().Value, requestedOrderCount))
                {
                    TraceWriter.Write(string.Format("Adding order# {0}...", order.increment_id));
                    ordersList.Add(order);
                }
            }
            //else, use id filter
            else
            {
                foreach (var kvpItem in list)
                {
                    // With several pairs, each one is fetched with no server limit, so every
                    // matching order is downloaded and the trim below does the cutting.
                    var orders = GetOrderList(orderStatuses, kvpItem.Key, kvpItem.Value, Int32.MaxValue);
                    TraceWriter.Write(string.Format("Store Id [{0}] - Increment Id [{1}] - {2} Records.", kvpItem.Key, kvpItem.Value, orders.Count()));
                    foreach (var order in orders)
                    {
                        TraceWriter.Write(string.Format("Found order [{0}]", order.increment_id));
                        ordersList.Add(order);
                    }
                }
            }

            //Sort and truncate
            ordersList = ordersList.OrderBy(order => order.increment_id).ToList();
            // The sort above compares increment_id as text, which matches numeric order only while
            // ids have the same length; "99" sorts after "100000001".
            var fullCount = ordersList.Count();

            if (requestedOrderCount < fullCount)
            {
                if (isTake)
                {
                    ordersList = ordersList.Take(requestedOrderCount).ToList();
                }
                else
                {
                    ordersList = ordersList.Skip(fullCount - requestedOrderCount).ToList();
                }
            }

            var orderCustomerFields = Helper.GetProperties<Customer>();
            var orderFields = Helper.GetProperties<SalesOrder>();
            // Order line fields include server attribute codes. tier_price and group_price are
            // removed, so order lines never carry those arrays.
            var orderProductFields = GetAllOrderProductProperties();
            orderProductFields.Remove("group_price");
            orderProductFields.Remove("tier_price");

            var optionAdditionalFields = Helper.GetProperties<ProductCustomOptionAdditionalField>();

            if (true)
            {
                foreach (var salesOrder in ordersList)
                {
                    // The Record is appended before the info lookup, so an order whose info comes
                    // back null still leaves an empty Record, apart from any transactions, in the
                    // output.
                    var xmlNodeRecord = NewRecordNode(xmlDoc);
                    xmlNodeRecords.AppendChild(xmlNodeRecord);
                    // Each order costs at least one Order.Info call, plus a customer lookup when
                    // it has a customer_id, plus product and custom option lookups for each line.
                    var orderInfo = GetOrderInfo(salesOrder);
                    if (orderInfo != null)
                    {
                        //both these maps have indexed objects 

                        var customDetailFieldsMap = orderInfo.CustomDetailFields;
                        // Guest orders get the empty Customer from GetCustomer, so the customer_
                        // fields below are read from a blank object instead of failing.
                        var customer = GetCustomer(orderInfo);

                        var orderAddressesMap = orderInfo.GetAddressesDictionary();

                        foreach (var field in orderFields)
                        {
                            var fieldValue = string.Empty;
                            // A field that is a SalesOrder property takes its value from the list
                            // entry, not from orderInfo, and the cast needs that property to be a
                            // string. Other names fall back to the address dictionary, and failing
                            // that an empty value is written.
                            var propInfo = salesOrder.GetType().GetProperty(field);
                            if (propInfo != null)
                            {
                                fieldValue = (string)propInfo.GetValue(salesOrder, null);
                            }
                            else
                            {
                                string orderInfoValue;
                                if (orderAddressesMap.TryGetValue(field, out orderInfoValue))
                                {
                                    fieldValue = orderInfoValue;
                                }
                            }
                            xmlNodeRecord.AppendChild(NewFieldValueElement(xmlDoc, field, fieldValue));
                        }

                        foreach (var field in orderCustomerFields)
                        {
                            // Every standard customer field is written with a "customer_" prefix,
                            // so each order carries the same set of customer columns.
                            xmlNodeRecord.AppendChild(NewFieldValueElement(xmlDoc, "customer_" + field, Helper.GetValue(customer, field)));
                        }

                        if (customer != null && customer.GetCustomFields() != null)
                        {
                            foreach (var kvp in customer.GetCustomFields())
                            {
                                // A custom customer field whose key matches a standard field name
                                // is skipped, so these two sources don't write the same name
                                // twice.
                                if (!orderCustomerFields.Contains(kvp.Key))
                                {
                                    xmlNodeRecord.AppendChild(NewFieldValueElement(xmlDoc, "customer_" + kvp.Key, kvp.Value));
                                }
                            }
                        }

                        // Every address entry is written under its dictionary key, for example
                        // Billing_Address_Region.
                        foreach (var kvp in orderAddressesMap)
                        {
                            xmlNodeRecord.AppendChild(NewFieldValueElement(xmlDoc, kvp.Key, kvp.Value));
                        }

                        //Region Conversion Inclusion
                        if (orderAddressesMap.ContainsKey("Billing_Address_Country_id") && orderAddressesMap.ContainsKey("Billing_Address_Region"))
                        {
                            var country = orderAddressesMap["Billing_Address_Country_id"];
                            var region = orderAddressesMap["Billing_Address_Region"];

                            // When GetRegionByName returns null, no region code Field is written,
                            // and that column is simply absent for the order.
                            var regionObject = RegionHelper.GetRegionByName(country, region);

                            if (regionObject != null)
                            {
                                xmlNodeRecord.AppendChild(NewFieldValueElement(xmlDoc, "Billing_Address_Region_Code", regionObject.code));
                            }
                        }

                        if (orderAddressesMap.ContainsKey("Shipping_Address_Country_id") && orderAddressesMap.ContainsKey("Shipping_Address_Region"))
                        {
                            var country = orderAddressesMap["Shipping_Address_Country_id"];
                            var region = orderAddressesMap["Shipping_Address_Region"];

                            var regionObject = RegionHelper.GetRegionByName(country, region);

                            if (regionObject != null)
                            {
                                xmlNodeRecord.AppendChild(NewFieldValueElement(xmlDoc, "Shipping_Address_Region_Code", regionObject.code));
                            }
                        }

                        if (orderInfo.OrderCustomFields != null)
                        {
                            foreach (KeyValuePair<string, string> kvp in orderInfo.OrderCustomFields)
                            {
                                // Order custom fields that share a name with a SalesOrder property
                                // are skipped, and the standard value written above stands.
                                if (!orderFields.Contains(kvp.Key))
                                {
                                    xmlNodeRecord.AppendChild(NewFieldValueElement(xmlDoc, kvp.Key, kvp.Value));
                                }
                            }
                        }

                        //Order Payment Info -> Payment Fields
                        if (orderInfo.PaymentFields != null && orderInfo.PaymentFields.Count > 0)
                        {
                            foreach (KeyValuePair<string, object> pair in orderInfo.PaymentFields)
                            {
                                // Payment keys are lowercased and prefixed, so "Method" becomes
                                // "payment_method". The value's ToString is what gets written.
                                xmlNodeRecord.AppendChild(NewFieldValueElement(xmlDoc, "payment_" + pair.Key.ToLower(), pair.Value.ToString()));
                            }
                        }
                        //Order Payment Info -> Additional Information
                        if (orderInfo.AuthorizeNetFields != null && orderInfo.AuthorizeNetFields.Count > 0)
                        {
                            var orderPaymentAdditionalInformation = orderInfo.AuthorizeNetFields;
                            var additionalInfoKvpList = new List<string>();
                            foreach (var kvp in orderPaymentAdditionalInformation)
                            {
                                additionalInfoKvpList.Add(kvp.Key + ":" + kvp.Value.ToString());
                            }
                            // Entries are flattened into key:value pairs joined by semicolons, so
                            // {a: 1, b: 2} becomes "a:1;b:2". The same flattening is written again
                            // inside the OrderPayment record below.
                            string additionalInfoValue = string.Join(";", additionalInfoKvpList.ToArray());
                            xmlNodeRecord.AppendChild(NewFieldValueElement(xmlDoc, "payment_AdditionalInformation", additionalInfoValue));
                        }

                        var orderDetailRecords = NewRecordsNode(xmlDoc, "OrderDetail");
                        xmlNodeRecord.AppendChild(orderDetailRecords);

                        // counter picks the custom detail map entry for each line by position, so
                        // the map has to follow the order of orderInfo.items. It moves forward
                        // only for lines that reach the map lookup.
                        var counter = 0;
                        if (orderInfo.items != null && orderInfo.items.Count() > 0)
                        {
                            foreach (var orderProduct in orderInfo.items)
                            {
                                //catalogProd will eventually be used to determine fields that stem from CatalogProduct that are not available in OrderProduct.
                                TraceWriter.Write(string.Format("Iterating through orderProduct sku={0}, order={1}", orderProduct.sku, orderInfo.increment_id));
                                CatalogProduct catalogProd = null;
                                try
                                {
                                    // Any exception from the product lookup other than the one
                                    // tested below is dropped, and the line falls back to its own
                                    // data.
                                    catalogProd = EnsureProduct(orderProduct);
                                }
                                catch (Exception ex)
                                {
                                    if (ex is XmlRpcFaultException)
                                    {
                                        XmlRpcFaultException faultEx = (XmlRpcFaultException)ex;
                                        // Fault 101 with the text "Product not exists." aborts the
                                        // whole download, with a message naming the order and the
                                        // SKU.
                                        if (faultEx.FaultCode == 101 && faultEx.FaultString == "Product not exists.")
                                        {
                                            throw new Exception(string.Format("Magento Order [{0}] product [{1}] has been deleted.  Order download will now abort.", salesOrder.increment_id, orderProduct.sku));
                                        }
                                    }
                                }

                                //If we don't yet have access to product information, we'll use the information in the OrderProduct
                                if (catalogProd == null)
                                {
                                    // Order lines are themselves CatalogProduct instances, which
                                    // lets the line stand in for the catalog product here.
                                    catalogProd = orderProduct;
                                }
                                if (catalogProd != null)
                                {

                                    var orderDetailRecord = NewRecordNode(xmlDoc);
                                    orderDetailRecords.AppendChild(orderDetailRecord);

                                    //hopefully an attempt will have been made to populate the customDetailFieldsMap.  I don't think we're pulling $ values for the product options from the "productattribute.info" request.
                                    if (customDetailFieldsMap != null)
                                    {
                                        // The line's custom detail entry is copied into a
                                        // case-insensitive dictionary, so "Color" and "color" find
                                        // the same value.
                                        var customFieldsByItem = new Dictionary<string, object>(customDetailFieldsMap[counter++], StringComparer.OrdinalIgnoreCase);

                                        // Each field is resolved first from the order line's own
                                        // non-null property, then from the catalog product's
                                        // non-null property, and either one ends the search for
                                        // that field. Only when both are missing or null are the
                                        // custom sources tried. Those three checks are
                                        // independent, so a field found in more than one of them
                                        // gets one Field from each.
                                        foreach (var field in orderProductFields)
                                        {
                                            PropertyInfo propInfo = orderProduct.GetType().GetProperty(field);
                                            PropertyInfo catalogPropInfo = catalogProd.GetType().GetProperty(field);
                                            if (propInfo != null)
                                            {
                                                var propInfoValue = propInfo.GetValue(orderProduct, null);

                                                if (propInfoValue != null)
                                                {
                                                    //Hack to fix bug in reflection which won't iterate through Array of strings.
                                                    if (propInfoValue.GetType().IsArrayOf<string>())
                                                    {
                                                        // String arrays are written as a bracketed list, so
                                                        // {"a", "b"} becomes "[a, b]".
                                                        orderDetailRecord.AppendChild(NewFieldValueElement(xmlDoc, field, string.Format("[{0}]", string.Join(", ", (string[])propInfoValue))));
                                                    }
                                                    else
                                                    {
                                                        orderDetailRecord.AppendChild(NewFieldValueElement(xmlDoc, field, propInfoValue.ToString()));
                                                    }
                                                    continue;
                                                }
                                            }
                                            if (catalogPropInfo != null)
                                            {
                                                var catalogPropInfoValue = catalogPropInfo.GetValue(catalogProd, null);
                                                if (catalogPropInfoValue != null)
                                                {
                                                    if (catalogPropInfoValue.GetType().IsArrayOf<string>())
                                                    {
                                                        orderDetailRecord.AppendChild(NewFieldValueElement(xmlDoc, field, string.Format("[{0}]", string.Join(", ", (string[])catalogPropInfoValue))));
                                                    }
                                                    else
                                                    {
                                                        orderDetailRecord.AppendChild(NewFieldValueElement(xmlDoc, field, catalogPropInfoValue.ToString()));
                                                    }
                                                    continue;
                                                }
                                            }
                                            // Checks the product's custom fields, then its custom
                                            // field dictionary, then the line's custom detail
                                            // entry. None of these ends the loop for the field.
                                            if (catalogProd.GetCustomFields() != null && catalogProd.GetCustomFields().ContainsKey(field))
                                            {
                                                orderDetailRecord.AppendChild(NewFieldValueElement(xmlDoc, field, catalogProd.GetCustomFields()[field]));
                                            }
                                            if (catalogProd.GetCustomFieldsDictionary() != null && catalogProd.GetCustomFieldsDictionary().ContainsKey(field))
                                            {
                                                orderDetailRecord.AppendChild(NewFieldValueElement(xmlDoc, field, catalogProd.GetCustomFieldsDictionary()[field]));
                                            }
                                            if (customFieldsByItem.ContainsKey(field))
                                            {
                                                orderDetailRecord.AppendChild(NewFieldValueElement(xmlDoc, field, customFieldsByItem[field].ToString()));
                                            }
                                        }
                                        // Only a product_options value that deserializes to a
                                        // Hashtable with an "options" ArrayList produces an
                                        // OrderDetailOptions set. Deserialize runs twice, once for
                                        // the type test and once for the cast.
                                        if (orderProduct.product_options != null)
                                        {
                                            //deserialize product options
                                            var serializer = new Serializer();
                                            if (serializer.Deserialize(orderProduct.product_options) is Hashtable)
                                            {
                                                var productOptions = (Hashtable)serializer.Deserialize(orderProduct.product_options);
                                                if (productOptions.ContainsKey("options") && productOptions["options"] is ArrayList)
                                                {
                                                    var orderDetailOptionsRecordsParent = NewRecordsNode(xmlDoc, "OrderDetailOptions");
                                                    orderDetailRecord.AppendChild(orderDetailOptionsRecordsParent);

                                                    var customOptions = (ArrayList)productOptions["options"];

                                                    for (int i = 0; i < customOptions.Count; i++)
                                                    {
                                                        if (customOptions[i] is Hashtable)
                                                        {
                                                            var option = (Hashtable)customOptions[i];
                                                            if (option["option_type"] != null)
                                                            {
                                                                string option_type = option["option_type"].ToString();
                                                                // Option types not listed below produce no option
                                                                // record, and an option with no option_type is
                                                                // skipped.
                                                                switch (option_type)
                                                                {
                                                                    // For drop_down and radio, the chosen value's
                                                                    // additional field is looked up by title. The record
                                                                    // holds the additional field's properties, followed
                                                                    // by every key of the option exactly as it came.
                                                                    case "drop_down":
                                                                    case "radio":
                                                                        try
                                                                        {
                                                                            ProductCustomOptionAdditionalField additionalField = GetOptionAdditionalField(option["option_id"].ToString(), option["value"].ToString());
                                                                            if (additionalField != null)
                                                                            {
                                                                                var orderDetailOptionsRecord = NewRecordNode(xmlDoc);
                                                                                orderDetailOptionsRecordsParent.AppendChild(orderDetailOptionsRecord);

                                                                                foreach (var field in optionAdditionalFields)
                                                                                {
                                                                                    orderDetailOptionsRecord.AppendChild(NewFieldValueElement(xmlDoc, field, Helper.GetValue(additionalField, field)));
                                                                                }

                                                                                foreach (DictionaryEntry element in option)
                                                                                {
                                                                                    orderDetailOptionsRecord.AppendChild(NewFieldValueElement(xmlDoc, element.Key.ToString(), element.Value.ToString()));
                                                                                }
                                                                            }
                                                                        }
                                                                        catch (Exception ex)
                                                                        {
                                                                            TraceWriter.WriteError(ex.Message);
                                                                            if (ex is XmlRpcFaultException)
                                                                            {
                                                                                //custom_option.info returns 105 error "Requested custom options not found." for certain
                                                                                var xmlRpcFault = (XmlRpcFaultException)ex;
                                                                                // Fault 105 aborts the download unless option_id
                                                                                // equals int.MaxValue, which is only traced. Any
                                                                                // other exception, including other fault codes, is
                                                                                // logged and the option is skipped with no record.
                                                                                if (xmlRpcFault.FaultCode == 105)
                                                                                {
                                                                                    if (option["option_id"].ToString() != int.MaxValue.ToString())
                                                                                    {
                                                                                        throw new Exception(string.Format("{0}\n\nUnable to look up Custom Option field on product {1} for order {2}", xmlRpcFault.FaultString, catalogProd.sku, orderInfo.increment_id));
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        TraceWriter.Write("Custom Option ID = int.MaxValue (2147483647).  Some Magento plugins will set this value incorrectly.");
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                        break;
                                                                    // For field and area, the option's first additional
                                                                    // field supplies the properties. Any exception is
                                                                    // logged and rethrown, which aborts the download.
                                                                    case "field":
                                                                    case "area":
                                                                        try
                                                                        {
                                                                            //Just pulling in the AdditionalField information to draw out additional cost information.
                                                                            ProductCustomOptionInfoEntity productCustomOptionInfo = GetProductCustomOptionInfo(option["option_id"].ToString());
                                                                            // Only the first additional field is read for text
                                                                            // options. An empty additional_fields array gives no
                                                                            // option record.
                                                                            if (productCustomOptionInfo != null && productCustomOptionInfo.additional_fields != null && productCustomOptionInfo.additional_fields.Length > 0 && productCustomOptionInfo.additional_fields[0] != null)
                                                                            {
                                                                                ProductCustomOptionAdditionalField additionalField = productCustomOptionInfo.additional_fields[0];
                                                                                var orderDetailOptionsRecord = NewRecordNode(xmlDoc);
                                                                                orderDetailOptionsRecordsParent.AppendChild(orderDetailOptionsRecord);

                                                                                foreach (var field in optionAdditionalFields)
                                                                                {
                                                                                    orderDetailOptionsRecord.AppendChild(NewFieldValueElement(xmlDoc, field, Helper.GetValue(additionalField, field)));
                                                                                }

                                                                                foreach (DictionaryEntry element in option)
                                                                                {
                                                                                    orderDetailOptionsRecord.AppendChild(NewFieldValueElement(xmlDoc, element.Key.ToString(), element.Value.ToString()));
                                                                                }
                                                                            }
                                                                        }
                                                                        catch (Exception ex)
                                                                        {
                                                                            TraceWriter.WriteError(ex.Message);
                                                                            throw;
                                                                        }
                                                                        break;
                                                                    // For multiple and checkbox, value, option_value and
                                                                    // print_value are comma-separated lists read by the
                                                                    // same index. For example, value "Red,Blue" gives
                                                                    // two records, one with "Red" and one with "Blue",
                                                                    // each taking the matching print and option values.
                                                                    case "multiple":
                                                                    case "checkbox":
                                                                        string[] values = option["value"].ToString().Split(',');
                                                                        string[] option_values = option["option_value"].ToString().Split(',');
                                                                        string[] print_values = option["print_value"].ToString().Split(',');

                                                                        for (int j = 0; j < values.Length; j++)
                                                                        {
                                                                            try
                                                                            {
                                                                                ProductCustomOptionAdditionalField additionalField = GetOptionAdditionalField(option["option_id"].ToString(), values[j].Trim());
                                                                                if (additionalField != null)
                                                                                {
                                                                                    var orderDetailOptionsRecord = NewRecordNode(xmlDoc);
                                                                                    orderDetailOptionsRecordsParent.AppendChild(orderDetailOptionsRecord);

                                                                                    foreach (var field in optionAdditionalFields)
                                                                                    {
                                                                                        orderDetailOptionsRecord.AppendChild(NewFieldValueElement(xmlDoc, field, Helper.GetValue(additionalField, field)));
                                                                                    }

                                                                                    foreach (DictionaryEntry element in option)
                                                                                    {
                                                                                        if (element.Key.ToString() == "value")
                                                                                        {
                                                                                            orderDetailOptionsRecord.AppendChild(NewFieldValueElement(xmlDoc, element.Key.ToString(), values[j].Trim()));
                                                                                        }
                                                                                        else if (element.Key.ToString() == "print_value")
                                                                                        {
                                                                                            // If print_value or option_value has fewer parts
                                                                                            // than value, this index throws, and the exception
                                                                                            // is logged and rethrown.
                                                                                            orderDetailOptionsRecord.AppendChild(NewFieldValueElement(xmlDoc, element.Key.ToString(), print_values[j].Trim()));
                                                                                        }
                                                                                        else if (element.Key.ToString() == "option_value")
                                                                                        {
                                                                                            orderDetailOptionsRecord.AppendChild(NewFieldValueElement(xmlDoc, element.Key.ToString(), option_values[j].Trim()));
                                                                                        }
                                                                                        else
                                                                                        {
                                                                                            orderDetailOptionsRecord.AppendChild(NewFieldValueElement(xmlDoc, element.Key.ToString(), element.Value.ToString()));
                                                                                        }
                                                                                    }
                                                                                }
                                                                            }
                                                                            catch (Exception ex)
                                                                            {
                                                                                TraceWriter.WriteError(ex.Message);
                                                                                throw;
                                                                            }
                                                                        }
                                                                        break;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // The OrderPayment set is appended even when the order has no payment
                        // fields, in which case it stays empty.
                        var orderPaymentRecords = NewRecordsNode(xmlDoc, "OrderPayment");
                        xmlNodeRecord.AppendChild(orderPaymentRecords);

                        if (orderInfo.PaymentFields != null && orderInfo.PaymentFields.Count > 0)
                        {
                            var orderPaymentFields = orderInfo.PaymentFields;
                            var orderPaymentRecord = NewRecordNode(xmlDoc);
                            orderPaymentRecords.AppendChild(orderPaymentRecord);

                            foreach (var kvp in orderPaymentFields)
                            {
                                // Keys in the nested record are lowercased but not prefixed, so
                                // "Method" becomes "method".
                                orderPaymentRecord.AppendChild(NewFieldValueElement(xmlDoc, kvp.Key.ToLower(), kvp.Value.ToString()));
                            }
                            if (orderInfo.AuthorizeNetFields.Count > 0)
                            {
                                var orderPaymentAdditionalInformation = orderInfo.AuthorizeNetFields;
                                var additionalInfoKvpList = new List<string>();
                                foreach (var kvp in orderInfo.AuthorizeNetFields)
                                {
                                    additionalInfoKvpList.Add(kvp.Key + ":" + kvp.Value.ToString());
                                }
                                string additionalInfoValue = string.Join(";", additionalInfoKvpList.ToArray());

                                orderPaymentRecord.AppendChild(NewFieldValueElement(xmlDoc, "AdditionalInformation", additionalInfoValue));
                            }

                            // The nested additional information set is always appended to the
                            // payment record, and it gets a record only when AdditionalInformation
                            // has entries.
                            var orderPaymentAdditionalInformationRecords = NewRecordsNode(xmlDoc, "OrderPaymentAdditionalInformation");
                            orderPaymentRecord.AppendChild(orderPaymentAdditionalInformationRecords);
                            if (orderInfo.AdditionalInformation != null)
                            {
                                var orderPaymentAdditionalInformation = orderInfo.AdditionalInformation;
                                if (orderPaymentAdditionalInformation.Count > 0)
                                {
                                    var orderPaymentAdditionalInformationRecord = NewRecordNode(xmlDoc);
                                    orderPaymentAdditionalInformationRecords.AppendChild(orderPaymentAdditionalInformationRecord);
                                    foreach (var kvp in orderPaymentAdditionalInformation)
                                    {
                                        orderPaymentAdditionalInformationRecord.AppendChild(NewFieldValueElement(xmlDoc, kvp.Key, kvp.Value));
                                    }

                                }
                            }
                        }
                    }

                    //Payment Transaction
                    if (IsPaymentTransactionExtensionInstalled())
                    {
                        // This block also runs when orderInfo was null. Each order makes two calls
                        // here: the probe above and this transaction lookup by internal order_id.
                        var orderPaymentTransactions = GetPaymentTransactionInfo(salesOrder);

                        if (orderPaymentTransactions != null)
                        {
                            var orderPaymentTransactionRecords = NewRecordsNode(xmlDoc, "OrderPaymentTransaction");
                            xmlNodeRecord.AppendChild(orderPaymentTransactionRecords);
                            foreach (var paymentTransaction in orderPaymentTransactions)
                            {
                                var OrderPaymentTransactionRecordNode = NewRecordNode(xmlDoc);
                                orderPaymentTransactionRecords.AppendChild(OrderPaymentTransactionRecordNode);
                                // Every PaymentTransaction property is written for each
                                // transaction, read through Helper.GetValue.
                                Helper.GetProperties<PaymentTransaction>().ForEach(pt => OrderPaymentTransactionRecordNode.AppendChild(NewFieldValueElement(xmlDoc, pt, Helper.GetValue(paymentTransaction, pt))));
                            }
                        }
                    }
                }
                return xmlDoc.OuterXml;
            }
        }

        public XmlResult XmlDocumentInvoices(List<KeyValuePair<string, string>> list, string requestedCount)
        {
            TraceWriter.Write(string.Format("XmlDocumentInvoices({0}, {1})", list.Count, requestedCount));

            // Maps a store id to the next increment id to sync from. It is filled per invoice
            // below and returned with the XML.
            var responseHeaderFields = new Dictionary<int, int>();

            var invoiceFields = Helper.GetProperties<Invoice>();
            var invoiceItemFields = Helper.GetProperties<InvoiceItem>();
            var invoiceCommentFields = Helper.GetProperties<InvoiceComment>();

            using (StringWriter stringWriter = new Utf8StringWriter())
            {
                using (XmlTextWriter xml = new XmlTextWriter(stringWriter))
                {
                    xml.WriteStartDocument();

                    xml.WriteStartElementWithAttributeString("Records", "name", "Invoice");
                    // BuildInvoiceList trims by requestedCount before any Info call, so invoices
                    // cut there cost no lookups. Each invoice kept costs one Invoice.Info call.
                    foreach (var invoice in BuildInvoiceList(list, requestedCount))
                    {
                        Invoice invoiceInfo = GetInvoiceInfo(invoice.increment_id);

                        xml.WriteStartElement("Record");
                        foreach (var field in invoiceFields)
                        {
                            // items and comments are skipped here because they are written as
                            // nested record sets below.
                            if (field != "items" && field != "comments")
                            {
                                xml.WriteRecordFieldValue(field, Helper.GetValue(invoiceInfo, field));
                            }
                        }

                        // The InvoiceItem and InvoiceComment sets are written for every invoice,
                        // left empty when the collection is null. The shipment export leaves out
                        // null collections instead.
                        xml.WriteStartElementWithAttributeString("Records", "name", "InvoiceItem");
                        if (invoiceInfo.items != null)
                        {
                            foreach (var item in invoiceInfo.items)
                            {
                                xml.WriteStartElement("Record");
                                invoiceItemFields.ForEach(prop => xml.WriteRecordFieldValue(prop, Helper.GetValue(item, prop)));
                                xml.WriteEndElement();
                            }
                        }
                        xml.WriteEndElement();

                        xml.WriteStartElementWithAttributeString("Records", "name", "InvoiceComment");
                        if (invoiceInfo.comments != null)
                        {
                            foreach (var comment in invoiceInfo.comments)
                            {
                                xml.WriteStartElement("Record");
                                invoiceCommentFields.ForEach(prop => xml.WriteRecordFieldValue(prop, Helper.GetValue(comment, prop)));
                                xml.WriteEndElement();
                            }
                        }
                        xml.WriteEndElement();


                        var storeIdSuccess = false;
                        var incrementIdSuccess = false;
                        int storeId;
                        int incrementId;

                        // Tracking works only for ids that parse as int. An invoice whose store or
                        // increment id isn't numeric is left out of the response map.
                        storeIdSuccess = int.TryParse(invoiceInfo.store_id, out storeId);
                        incrementIdSuccess = int.TryParse(invoiceInfo.increment_id, out incrementId);

                        //All invoices contain store id and increment to indicate when they were synched.
                        if (storeIdSuccess && incrementIdSuccess)
                        {
                            // Keeps the highest increment plus one for each store. Store 1
                            // invoices 100000005 then 100000007 leave store 1 mapped to 100000008,
                            // and a later 100000006 doesn't lower it.
                            if (responseHeaderFields.ContainsKey(storeId))
                            {
                                var responseIncrementId = responseHeaderFields[storeId];
                                if (incrementId >= responseIncrementId)
                                {
                                    responseHeaderFields.Remove(storeId);
                                    responseHeaderFields.Add(storeId, incrementId + 1);
                                }
                            }
                            else
                            {
                                responseHeaderFields.Add(storeId, incrementId + 1);
                            }
                        }

                        xml.WriteEndElement();
                    }

                    xml.WriteEndElement();
                    xml.WriteEndDocument();
                    return new XmlResult(responseHeaderFields, stringWriter.ToString());
                }
            }
        }

        public XmlResult XmlDocumentShipments(List<KeyValuePair<string, string>> list, string requestedCount)
        {
            TraceWriter.Write(string.Format("XmlDocumentShipments({0}, {1})", list.Count, requestedCount));

            int requestCount;
            // Uses the same count rules as BuildInvoiceList: positive keeps the first n, negative
            // the last n, and unparsable text keeps everything.
            requestCount = Int32.TryParse(requestedCount, out requestCount) ? requestCount : Int32.MaxValue;
            bool isTake = requestCount > 0;
            requestCount = Math.Abs(requestCount);

            var responseHeaderFields = new Dictionary<int, int>();

            var xmlDoc = new XmlDocument();
            var xmlDec = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
            xmlDoc.AppendChild(xmlDec);
            var xmlNodeRecords = NewRecordsNode(xmlDoc, "Shipments");
            xmlDoc.AppendChild(xmlNodeRecords);

            var shipmentResults = new List<Shipment>();
            // Shipments are gathered for each pair in list order before trimming, so only the
            // shipments kept cost Info and order lookups.
            foreach (var kvpItem in list)
            {
                var newShipments = GetShipmentList(kvpItem.Key, kvpItem.Value);
                foreach (var s in newShipments)
                {
                    shipmentResults.Add(s);
                }
            }
            var fullCount = shipmentResults.Count;

            if (requestCount < fullCount)
            {
                if (isTake)
                {
                    shipmentResults = shipmentResults.Take(requestCount).ToList();
                }
                else
                {
                    shipmentResults = shipmentResults.Skip(fullCount - requestCount).ToList();
                }
            }

            var shipmentFields = GetAllShipmentProperties();
            var shipmentItemFields = Helper.GetProperties<ShipmentItem>();
            var shipmentTrackingNumberFields = Helper.GetProperties<ShipmentTrackingNumber>();
            var shipmentCommentFields = Helper.GetProperties<ShipmentComment>();

            foreach (var shipment in shipmentResults)
            {
                // Each shipment kept costs a Shipment.Info call here and an order lookup for
                // order_increment_id below.
                ShipmentInfo shipmentInfo = GetShipmentInfo(shipment.increment_id);

                var xmlNodeRecord = NewRecordNode(xmlDoc);
                xmlNodeRecords.AppendChild(xmlNodeRecord);

                foreach (var field in shipmentFields)
                {
                    // order_increment_id is left out of this loop because it is written once below
                    // from the order lookup. items, tracks and comments become nested sets.
                    if (field != "items" && field != "comments" && field != "tracks" && field != "order_increment_id")
                    {
                        xmlNodeRecord.AppendChild(NewFieldValueElement(xmlDoc, field, Helper.GetValue(shipmentInfo, field)));
                    }
                }
                // order_increment_id is resolved by a separate lookup and is null when no order
                // matches.
                xmlNodeRecord.AppendChild(NewFieldValueElement(xmlDoc, "order_increment_id", GetIncrementIdFromOrderId(shipmentInfo.order_id)));

                // Unlike the invoice export, each nested set is written only when its collection
                // isn't null.
                if (shipmentInfo.items != null)
                {
                    var xmlNodeRecordsShipmentDetail = NewRecordsNode(xmlDoc, "ShipmentDetail");
                    xmlNodeRecord.AppendChild(xmlNodeRecordsShipmentDetail);

                    foreach (var item in shipmentInfo.items)
                    {
                        var xmlNodeRecordItem = NewRecordNode(xmlDoc);
                        xmlNodeRecordsShipmentDetail.AppendChild(xmlNodeRecordItem);
                        foreach (var field in shipmentItemFields)
                        {
                            xmlNodeRecordItem.AppendChild(NewFieldValueElement(xmlDoc, field, Helper.GetValue(item, field)));
                        }
                    }
                }

                if (shipmentInfo.tracks != null)
                {
                    var xmlNodeRecordsShipmentTracks = NewRecordsNode(xmlDoc, "ShipmentTracks");
                    xmlNodeRecord.AppendChild(xmlNodeRecordsShipmentTracks);

                    foreach (var track in shipmentInfo.tracks)
                    {
                        var xmlNodeRecordTrack = NewRecordNode(xmlDoc);
                        xmlNodeRecordsShipmentTracks.AppendChild(xmlNodeRecordTrack);
                        foreach (var field in shipmentTrackingNumberFields)
                        {
                            xmlNodeRecordTrack.AppendChild(NewFieldValueElement(xmlDoc, field, Helper.GetValue(track, field)));
                        }
                    }
                }

                if (shipmentInfo.comments != null)
                {
                    var xmlNodeRecordsShipmentComments = NewRecordsNode(xmlDoc, "ShipmentComments");
                    xmlNodeRecord.AppendChild(xmlNodeRecordsShipmentComments);

                    foreach (var comment in shipmentInfo.comments)
                    {
                        var xmlNodeRecordComment = NewRecordNode(xmlDoc);
                        xmlNodeRecordsShipmentComments.AppendChild(xmlNodeRecordComment);
                        foreach (var field in shipmentCommentFields)
                        {
                            xmlNodeRecordComment.AppendChild(NewFieldValueElement(xmlDoc, field, Helper.GetValue(comment, field)));
                        }
                    }
                }

                var storeIdSuccess = false;
                var incrementIdSuccess = false;
                int storeId;
                int incrementId;

                // Same next-increment tracking per store as the invoice export, and shipments with
                // non-numeric ids are skipped.
                storeIdSuccess = int.TryParse(shipmentInfo.store_id, out storeId);
                incrementIdSuccess = int.TryParse(shipmentInfo.increment_id, out incrementId);

                //All shipments contain store id and increment to indicate when they were synched.
                if (storeIdSuccess && incrementIdSuccess)
                {
                    if (responseHeaderFields.ContainsKey(storeId))
                    {
                        var responseIncrementId = responseHeaderFields[storeId];
                        if (incrementId >= responseIncrementId)
                        {
                            responseHeaderFields.Remove(storeId);
                            responseHeaderFields.Add(storeId, incrementId + 1);
                        }
                    }
                    else
                    {
                        responseHeaderFields.Add(storeId, incrementId + 1);
                    }
                }
            }
            return new XmlResult(responseHeaderFields, xmlDoc.OuterXml);
        }

        /// <summary>
        /// Overload - uses store id 1.
        /// </summary>
        public string XmlDocumentCustomers()
        {
            var list = new List<KeyValuePair<string, string>>();
            list.Add(new KeyValuePair<string, string>("1", ""));
            return XmlDocumentCustomers(list);
        }

        public string XmlDocumentCustomers(List<KeyValuePair<string, string>> list)
        {
            TraceWriter.Write(string.Format("XmlDocumentCustomers({0})", list.Count));
            var xmlDoc = new IManXmlDocument();
            var customerFields = Helper.GetProperties<Customer>();
            var customerAddressFields = Helper.GetProperties<CustomerAddress>();

            var xmlNodeRecords = xmlDoc.NewRecordsElement("Customer");

            // Writes one Customer record for each customer of each listed store. Only the store id
            // keys of list are used.
            foreach (var customer in BuildCustomerList(list))
            {
                //nested loop.  Might not want to rely on nested loops if switching to Linq.
                var xmlNodeRecord = xmlDoc.NewRecordElement();
                xmlDoc.AppendFieldValueChildren(xmlNodeRecord, customer, customerFields);

                var xmlNodeRecordsCustomerAddress = xmlDoc.NewRecordsElement("CustomerAddress");
                // A customer with an id costs one address list call. A customer without one still
                // gets an empty CustomerAddress set.
                if (customer.customer_id != null)
                {
                    var customerAddressArray = GetCustomerAddresses(customer.customer_id);
                    foreach (var customerAddress in customerAddressArray)
                    {
                        var xmlNodeRecordCustomerAddress = xmlDoc.NewRecordElement();
                        xmlDoc.AppendFieldValueChildren(xmlNodeRecordCustomerAddress, customerAddress, customerAddressFields);
                        xmlNodeRecordsCustomerAddress.AppendChild(xmlNodeRecordCustomerAddress);
                    }
                }
                xmlNodeRecord.AppendChild(xmlNodeRecordsCustomerAddress);
                xmlNodeRecords.AppendChild(xmlNodeRecord);
            }
            xmlDoc.AppendChild(xmlNodeRecords);

            return xmlDoc.OuterXml;
        }

        public XmlResult XmlDocumentCreditMemos(List<KeyValuePair<string, string>> list, string requestedCount)
        {
            TraceWriter.Write(string.Format("XmlDocumentCreditMemos({0}, {1}):", list.Count, requestedCount));
            if (list.Count > 0)
            {
                foreach (var kvp in list)
                {
                    TraceWriter.Write(string.Format("store_id: {0} - increment_id: {1}", kvp.Key, kvp.Value));
                }
            }

            var responseHeaderFields = new Dictionary<int, int>();
            var xmlDoc = new IManXmlDocument();

            var creditMemoFields = Helper.GetProperties<CreditMemo>();
            var creditMemoItemFields = Helper.GetProperties<CreditMemoItem>();
            var creditMemoCommentFields = Helper.GetProperties<CreditMemoComment>();
            var orderPaymentFields = Helper.GetProperties<Payment>();

            var xmlNodeRecords = xmlDoc.NewRecordsElement("CreditMemo");
            // BuildCreditMemoList trims before any lookup. Each memo kept then costs a
            // CreditMemo.Info call, an Order.Info call and, when the order has a customer, a
            // Customer.Info call.
            foreach (var creditMemo in BuildCreditMemoList(list, requestedCount))
            {
                CreditMemo creditMemoInfo = GetCreditMemoInfo(creditMemo.increment_id);
                // A memo whose info is null produces no record and no increment tracking.
                if (creditMemoInfo != null)
                {
                    var xmlNodeRecord = xmlDoc.NewRecordElement();
                    string orderIncrementId = string.Empty;
                    foreach (var field in creditMemoFields)
                    {
                        if (field != "items" && field != "comments")
                        {
                            xmlNodeRecord.AppendChild(xmlDoc.NewFieldValueElement(field, Helper.GetValue(creditMemoInfo, field)));
                        }
                    }
                    if (creditMemoInfo.items != null)
                    {
                        var xmlNodeRecordsChildCreditMemoItem = xmlDoc.NewRecordsElement("CreditMemoItem");
                        foreach (var item in creditMemoInfo.items)
                        {
                            var xmlNodeRecordChildCreditMemoItem = xmlDoc.NewRecordElement();
                            //XmlHeaderFields
                            if (creditMemoInfo.GetXmlResponseItemFields() != null)
                            {
                                // For items, response fields that aren't standard item properties
                                // come first and the standard properties after. For comments
                                // below, the order is the other way round.
                                foreach (var kvp in creditMemoInfo.GetXmlResponseItemFields())
                                {
                                    if (!creditMemoItemFields.Contains(kvp.Key))
                                    {
                                        xmlNodeRecordChildCreditMemoItem.AppendChild(xmlDoc.NewFieldValueElement(kvp));
                                    }
                                }
                            }
                            xmlDoc.AppendFieldValueChildren(xmlNodeRecordChildCreditMemoItem, item, creditMemoItemFields);
                            xmlNodeRecordsChildCreditMemoItem.AppendChild(xmlNodeRecordChildCreditMemoItem);
                        }
                        xmlNodeRecord.AppendChild(xmlNodeRecordsChildCreditMemoItem);
                    }
                    if (creditMemoInfo.comments != null)
                    {
                        var xmlNodeRecordsChildCreditMemoComments = xmlDoc.NewRecordsElement("CreditMemoComment");
                        foreach (var comment in creditMemoInfo.comments)
                        {
                            var xmlNodeRecordChildCreditMemoComment = xmlDoc.NewRecordElement();
                            xmlDoc.AppendFieldValueChildren(xmlNodeRecordChildCreditMemoComment, comment, creditMemoCommentFields);

                            if (creditMemoInfo.GetXmlResponseCommentFields() != null)
                            {
                                foreach (var kvp in creditMemoInfo.GetXmlResponseCommentFields())
                                {
                                    if (!creditMemoCommentFields.Contains(kvp.Key))
                                    {
                                        xmlNodeRecordChildCreditMemoComment.AppendChild(xmlDoc.NewFieldValueElement(kvp));
                                    }
                                }
                            }
                            xmlNodeRecordsChildCreditMemoComments.AppendChild(xmlNodeRecordChildCreditMemoComment);
                        }
                        xmlNodeRecord.AppendChild(xmlNodeRecordsChildCreditMemoComments);
                    }

                    //XmlHeaderFields
                    if (creditMemoInfo.GetXmlResponseHeaderFields() != null)
                    {
                        foreach (var kvp in creditMemoInfo.GetXmlResponseHeaderFields())
                        {
                            if (!creditMemoFields.Contains(kvp.Key))
                            {
                                // order_increment_id from the response is held back instead of
                                // written here, so it appears once below after any fallback
                                // lookup.
                                if (kvp.Key == "order_increment_id")
                                {
                                    orderIncrementId = kvp.Value;
                                }
                                else
                                {
                                    xmlNodeRecord.AppendChild(xmlDoc.NewFieldValueElement(kvp));
                                }
                            }
                        }
                    }

                    // When the response gave no order increment id, it is looked up from the
                    // internal order_id.
                    if (orderIncrementId == null || orderIncrementId == string.Empty)
                    {
                        orderIncrementId = GetIncrementIdFromOrderId(creditMemoInfo.order_id);
                    }

                    xmlNodeRecord.AppendChild(xmlDoc.NewFieldValueElement("order_increment_id", orderIncrementId));

                    // The order lookup supplies the payment, customer and billing fields, and a
                    // null result leaves them all out.
                    var orderInfo = GetOrderInfo(orderIncrementId);

                    if (orderInfo != null)
                    {
                        if (orderInfo.payment != null)
                        {
                            foreach (var field in orderPaymentFields)
                            {
                                xmlNodeRecord.AppendChild(xmlDoc.NewFieldValueElement("payment_" + field, Helper.GetValue(orderInfo.payment, field)));
                            }
                        }
                        xmlNodeRecord.AppendChild(xmlDoc.NewFieldValueElement("customer_email", orderInfo.customer_email));
                        // First and last name come from a separate customer lookup, and only when
                        // the order has a customer_id. Guest orders get email but no name fields.
                        if (!string.IsNullOrEmpty(orderInfo.customer_id))
                        {
                            var customer = GetCustomer(orderInfo.customer_id);
                            xmlNodeRecord.AppendChild(xmlDoc.NewFieldValueElement("customer_firstname", customer.firstname));
                            xmlNodeRecord.AppendChild(xmlDoc.NewFieldValueElement("customer_lastname", customer.lastname));
                        }
                        if (orderInfo.billing_address != null)
                        {
                            OrderAddress billingAddress = orderInfo.billing_address;
                            var pList = Helper.GetProperties<OrderAddress>();
                            foreach (var field in pList)
                            {
                                if (field != "street")     //IGNORE STREET FOR NOW
                                {
                                    // Billing fields are named after OrderAddress properties with
                                    // a "billing_address_" prefix, except street, which is split
                                    // below.
                                    xmlNodeRecord.AppendChild(xmlDoc.NewFieldValueElement("billing_address_" + field, Helper.GetValue(billingAddress, field)));
                                }
                            }
                            // The street is split on '\n', and only the first two lines are kept.
                            // "1 Main St\nSuite 4\nBldg B" gives street1 "1 Main St" and street2
                            // "Suite 4". A "\r\n" separator would leave a trailing carriage return
                            // on street1.
                            if (billingAddress.street != null) {
                                //find individual lines on properly formatted billingAddress.street
                                var billingAddressStreetLines = billingAddress.street.Split(new char[]{'\n'});
                                if (billingAddressStreetLines.Length >= 1) {
                                    xmlNodeRecord.AppendChild(xmlDoc.NewFieldValueElement("billing_address_street1", billingAddressStreetLines[0]));
                                }
                                if (billingAddressStreetLines.Length > 1)
                                {
                                    xmlNodeRecord.AppendChild(xmlDoc.NewFieldValueElement("billing_address_street2", billingAddressStreetLines[1]));
                                }
                            }
                        }
                    }

                    xmlNodeRecords.AppendChild(xmlNodeRecord);

                    /////////
                    //Response is always created to bump increment# in IManPushChanges table

                    var storeIdSuccess = false;
                    var incrementIdSuccess = false;
                    int storeId;
                    int incrementId;

                    storeIdSuccess = int.TryParse(creditMemoInfo.store_id, out storeId);
                    incrementIdSuccess = int.TryParse(creditMemoInfo.increment_id, out incrementId);

                    //All credit memos contain store id and increment to indicate when they were synched.
                    if (storeIdSuccess && incrementIdSuccess)
                    {
                        // Same highest-plus-one tracking per store as the invoice export.
                        if (responseHeaderFields.ContainsKey(storeId))
                        {
                            var responseIncrementId = responseHeaderFields[storeId];
                            if (incrementId >= responseIncrementId)
                            {
                                responseHeaderFields.Remove(storeId);
                                responseHeaderFields.Add(storeId, incrementId + 1);
                            }
                        }
                        else
                        {
                            responseHeaderFields.Add(storeId, incrementId + 1);
                        }
                    }
                }
            }
            xmlDoc.AppendChild(xmlNodeRecords);
            return new XmlResult(responseHeaderFields, xmlDoc.OuterXml);
        }

        /// <summary>
        /// Returns items in Magento
        /// </summary>
        public string XmlDocumentItems()
        {
            TraceWriter.Write("XmlDocumentItems()");
            //Entire contents created using XmlDocument API
            var xmlDoc = new XmlDocument();
            var xmlDec = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
            xmlDoc.AppendChild(xmlDec);

            var xmlNodeRecords = NewRecordsNode(xmlDoc, "Item");
            xmlDoc.AppendChild(xmlNodeRecords);

            // allProducts is cached, so a second call reuses the first product list. Each product
            // is still looked up again through EnsureProduct, by product_id when it parses and
            // otherwise by SKU.
            var products = this.allProducts;
            var attributes = new List<string>(productAttributeCodes);
            var properties = Helper.GetProperties<CatalogProduct>();

            // Attribute codes and CatalogProduct property names are merged with Distinct, which
            // matches exactly, then the price arrays are removed and the list sorted. Every
            // product gets one Field for each name.
            attributes.AddRange(properties);
            attributes = attributes.Distinct().ToList();

            attributes.Remove("tier_price");
            attributes.Remove("group_price");
            attributes.Sort();

            var itemTierPriceFields = Helper.GetProperties<ProductTierPrice>();

            foreach (var product in products)
            {
                var prod = EnsureProduct(product);

                var xmlNodeRecord = NewRecordNode(xmlDoc);
                xmlNodeRecords.AppendChild(xmlNodeRecord);

                foreach (var attribute in attributes)
                {
                    xmlNodeRecord.AppendChild(NewFieldValueElement(xmlDoc, attribute, Helper.GetValue(prod, attribute)));
                }

                // Tier prices come from two sources: a separate request by SKU, and the tier_price
                // array on the product just looked up.
                var tierPricesRequest = GetProductTierPrices(product.sku);
                var tierPricesObject = prod.tier_price;

                int tierPriceCount;
                // If either source is null, no tier records are written. Otherwise the count is
                // the larger of the two, so 2 on the product and 3 from the request give 3
                // records.
                if (tierPricesRequest == null || tierPricesObject == null)
                {
                    tierPriceCount = 0;
                }
                else
                {
                    tierPriceCount = Math.Max(tierPricesRequest.Count(), tierPricesObject.Count());
                }

                if (tierPriceCount > 0)
                {
                    var xmlNodeRecordsChild = NewRecordsNode(xmlDoc, "ItemTierPrice");
                    xmlNodeRecord.AppendChild(xmlNodeRecordsChild);

                    for (int i = 0; i < tierPriceCount; i++)
                    {
                        var xmlNodeRecordChild = NewRecordNode(xmlDoc);
                        xmlNodeRecordsChild.AppendChild(xmlNodeRecordChild);

                        // For each field, the product's entry at index i is used when it exists
                        // and the value isn't null. Otherwise the request's entry at i is used,
                        // and a field missing from both is left out of that record.
                        foreach (string tierPriceField in itemTierPriceFields)
                        {
                            if (i < prod.tier_price.Length)
                            {
                                PropertyInfo propInfo = (prod.tier_price[i]).GetType().GetProperty(tierPriceField);
                                if (propInfo != null)
                                {
                                    var propInfoValue = propInfo.GetValue(prod.tier_price[i], null);
                                    if (propInfoValue != null)
                                    {
                                        xmlNodeRecordChild.AppendChild(
                                            NewFieldValueElement(xmlDoc, tierPriceField, propInfoValue.ToString())
                                            );
                                        continue;
                                    }
                                }
                            }

                            if (i < tierPricesRequest.Length)
                            {
                                PropertyInfo propInfo = (tierPricesRequest[i]).GetType().GetProperty(tierPriceField);
                                if (propInfo != null)
                                {
                                    var propInfoValue = propInfo.GetValue(tierPricesRequest[i], null);
                                    if (propInfoValue != null)
                                    {
                                        xmlNodeRecordChild.AppendChild(
                                            NewFieldValueElement(xmlDoc, tierPriceField, propInfoValue.ToString())
                                            );
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return xmlDoc.OuterXml;
        }
        #endregion

        #region Mass Downloads
        /// <summary>
        /// Generates ItemMaster XML Document. Calls System.MasterItemDownload(...)
        /// </summary>
        public string XmlDocumentMasterItemDownload(int limit = Int32.MaxValue)
        {
            TraceWriter.Write("XmlDocumentMassDownload()");

            //.NET 3.5 or greater required for linq.
            var xmlDoc = new IManXmlDocument();
            var xmlNodeRecords = xmlDoc.NewRecordsElement("RAPIDWebSyncItemMaster");
            xmlDoc.AppendChild(xmlNodeRecords);

            // Pages through the mass download with GetMasterItems and writes one Record per
            // Hashtable row, with one Field per entry. Hashtable enumeration order isn't defined,
            // so field order can differ between rows.
            var massDownload = GetMasterItems(limit);
            if (massDownload != null)
            {
                foreach (var download in massDownload)
                {
                    // Rows that aren't Hashtables are skipped and produce no record.
                    if (download is Hashtable)
                    {
                        var row = (Hashtable)download;
                        var xmlNodeRecord = xmlDoc.NewRecordElement();
                        foreach (DictionaryEntry de in row)
                        {
                            xmlNodeRecord.AppendChild(xmlDoc.NewFieldValueElement(de));
                        }
                        xmlNodeRecords.AppendChild(xmlNodeRecord);
                    }
                }
            }
            return xmlDoc.OuterXml;
        }

        public string XmlDocumentCategoryItemDownload(int limit = Int32.MaxValue)
        {
            var xmlDoc = new IManXmlDocument();

            //.NET 3.5 or greater required for linq.
            var xmlNodeRecords = xmlDoc.NewRecordsElement("RAPIDWebSyncItemCategory");
            xmlDoc.AppendChild(xmlNodeRecords);

            var categoryDownload = GetCategoryItems(limit); 
            if (categoryDownload != null)
            {
                foreach (var download in categoryDownload)
                {
                    if (download is Hashtable)
                    {
                        var row = (Hashtable)download;

                        var category_IDs = new List<string>();
                        var categories = new List<string>();

                        if (row.ContainsKey("category_ids"))
                        {
                            // Expands each row into one Record per category id. category_ids is
                            // split on ", " and categories on " ;; ", and the two are paired by
                            // position. Ids "3, 7" with categories "Root/Men/Shirts ;; Root/Sale"
                            // give two records: id 3 with levels Root, Men and Shirts, and id 7
                            // with levels Root and Sale.
                            category_IDs = row["category_ids"].ToString().Split(new string[] { ", " }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        }
                        if (row.ContainsKey("categories"))
                        {
                            categories = row["categories"].ToString().Split(new string[] { " ;; " }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        }

                        // A row with no category ids still yields one record built from the whole
                        // row.
                        if (category_IDs.Count == 0)
                        {
                            //data must have one line even if empty
                            var xmlNodeRecord = xmlDoc.NewRecordElement(row);
                            xmlNodeRecords.AppendChild(xmlNodeRecord);
                        }
                        else
                        {
                            for (int i = 0; i < category_IDs.Count; i++)
                            {
                                var xmlNodeRecord = xmlDoc.NewRecordElement();
                                foreach (DictionaryEntry de in row)
                                {
                                    string deKey = de.Key.ToString();

                                    if (deKey == "category_ids")
                                    {
                                        xmlNodeRecord.AppendChild(xmlDoc.NewFieldValueElement(deKey, category_IDs[i]));
                                    }
                                    else if (deKey == "categories")
                                    {
                                        // When there are fewer category paths than ids, the later
                                        // records get no categories field and no level fields.
                                        if (categories.Count > i)
                                        {
                                            var category = categories[i];
                                            xmlNodeRecord.AppendChild(xmlDoc.NewFieldValueElement(deKey, category));
                                            //deserialize categories now
                                            var categoryHierarchy = category.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                                            // Each path is split on "/", and up to five levels are
                                            // written as category_level_1 to category_level_5.
                                            // Parts past the fifth are dropped.
                                            for (int catLvl = 0; catLvl < 5; catLvl++)
                                            {
                                                if (categoryHierarchy.Count >= catLvl + 1)
                                                {
                                                    xmlNodeRecord.AppendChild(xmlDoc.NewFieldValueElement("category_level_" + (catLvl + 1).ToString(), categoryHierarchy[catLvl]));
                                                }
                                            }
                                        }

                                    }
                                    else
                                    {
                                        xmlNodeRecord.AppendChild(xmlDoc.NewFieldValueElement(de));
                                    }
                                }
                                xmlNodeRecords.AppendChild(xmlNodeRecord);
                            }
                        }
                    }
                }
            }

            return xmlDoc.OuterXml;
        }
        #endregion

        #region XmlDocument Helpers
        /// <summary>
        /// Makes a new XmlElement node with the specified parameters
        /// </summary>
        public static XmlElement NewElement(XmlDocument xmlDoc, string nodename, string nameAttribute, string parentid, string typeAttribute, string valueAttribute)
        {
            // Sets the name, value and type attributes, in that order, each only when its argument
            // isn't the empty string.
            var el = xmlDoc.CreateElement(nodename);
            if (nameAttribute != string.Empty)
            {
                el.SetAttribute("name", nameAttribute);
            }
            if (valueAttribute != string.Empty)
            {
                el.SetAttribute("value", valueAttribute);
            }
            if (typeAttribute != string.Empty)
            {
                el.SetAttribute("type", typeAttribute);
            }
            return el;
        }

        /// <summary>
        /// Every exported record set is a &lt;Records name="..."&gt; element, and each item in it
        /// is a plain &lt;Record&gt; from NewRecordNode.
        /// </summary>
        public static XmlElement NewRecordsNode(XmlDocument xmlDoc, string name)
        {
            return NewElement(xmlDoc, "Records", name, "", "", "");
        }

        public static XmlElement NewRecordNode(XmlDocument xmlDoc)
        {
            return NewElement(xmlDoc, "Record", "", "", "", "");
        }

        /// <summary>
        /// Create a "Field" element that contains a name and value attribute
        /// </summary>
        public static XmlElement NewFieldValueElement(XmlDocument xmlDoc, string name, string value)
        {
            var ele = NewElement(xmlDoc, "Field", name, "", "", value);
            // NewElement leaves out an empty value, so it is set here explicitly. Every Field then
            // carries a value attribute, for example <Field name="fax" value="" />.
            if (value == string.Empty)
            {
                ele.SetAttribute("value", string.Empty);
            }
            return ele;
        }

        #endregion
    }
}
