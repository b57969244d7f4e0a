/*
 * Client wraps one XML-RPC session with a Magento server: Connect logs in and keeps the URL,
 * credentials and session id, and nearly every public method passes _url and _sessionId to a
 * static call on a model type, then hands the raw response and a trace label to
 * Helper.HandleResponse. Lazily filled properties cache the attribute sets, the default set id,
 * all products, the merged attribute codes and a RegionHelper, so the first read makes server
 * calls and later reads reuse the result. Batch senders (MassUpdater and the customer and address
 * multicalls) split work into chunks, logging in again or shrinking chunks as needed. Builders
 * turn server data into Records/Record/Field XML documents, or into metadata documents listing the
 * fields of each data type, and several of them probe optional server extensions by calling them
 * and treating any exception as absence. Connect must run before any call, and Dispose or the
 * finalizer attempts to end the session at most once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;

using CookComputing.XmlRpc;
using System.Xml;
using System.IO;
using System.Xml.Linq;
using ObviNo.Connectors45.Magento.ExtensionMethods;
using System.IO.Compression;
using Realisable.Utils;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// One instance holds a single session: _url, _user, _password and _sessionId are written only
    /// by Connect and read by every wrapper, so a wrapper called before Connect sends null URL and
    /// session values. The cached lookups in the Properties region belong to the instance, so two
    /// clients pointed at different servers never share attribute or product data.
    /// </summary>
    public class Client : IDisposable
    {
        #region Members

        public const string INVALID_XML_RESPONSE = "Response from server does not contain valid XML.";

        /// <summary>
        /// URL of website.
        /// </summary>
        private string _url;

        /// <summary>
        /// Username to access website.
        /// </summary>
        private string _user;

        /// <summary>
        /// User's password (in plain text).
        /// </summary>
        private string _password;

        /// <summary>
        /// Session ID of current connection.
        /// </summary>
        private string _sessionId;

        /// <summary>
        /// ProductAttributeSetInfo object writable by the module
        /// </summary>
        private ProductAttributeSet[] _productAttributeSets;

        /// <summary>
        /// Id of the "Default" product attribute set
        /// </summary>
        private string _defaultProductAttributeSetId;


        /// <summary>
        /// All products found on the website
        /// </summary>
        private CatalogProduct[] _allProducts;

        /// <summary>
        /// All product attribute Codes found on the website
        /// </summary>
        private List<string> _productAttributeCodes;

        /// <summary>
        /// All product attribute Codes found on the website
        /// </summary>
        private List<string> _productAttributes;

        /// <summary>
        /// Helper class to use for region code/names
        /// </summary>
        private RegionHelper _regionHelper;

        #endregion

        #region Properties

        /// <summary>
        /// Filled on first read by GetProductAttributeSetList and kept for the life of the
        /// instance; Connect does not clear it, so a later login keeps the sets read under the
        /// earlier session. A null result is not cached, so the next read asks the server again.
        /// </summary>
        public ProductAttributeSet[] ProductAttributeSets
        {
            get
            {
                if (_productAttributeSets == null)
                {
                    // Caching here means BuildProductAttributeList, DefaultProductAttributeSetId
                    // and CreateProductSimple all share one set list per instance.
                    _productAttributeSets = GetProductAttributeSetList();
                }
                return _productAttributeSets;
            }
            private set
            {
                _productAttributeSets = value;
            }
        }

        /// <summary>
        /// Scans ProductAttributeSets for a set whose Name equals "Default" exactly, with a
        /// case-sensitive comparison. If more than one matches, the last one wins because the loop
        /// does not break; if none matches, the field stays null and every later read scans again
        /// and returns null. CreateProductSimple and GetListOfAdditionalAttributes send this value
        /// to the server.
        /// </summary>
        public string DefaultProductAttributeSetId
        {
            get
            {
                if (_defaultProductAttributeSetId == null)
                {
                    foreach (var productAttributeSetInfo in ProductAttributeSets)
                    {
                        if (productAttributeSetInfo.Name == "Default")
                        {
                            _defaultProductAttributeSetId = productAttributeSetInfo.SetId;
                        }
                    }
                }
                return _defaultProductAttributeSetId;
            }
            private set
            {
                _defaultProductAttributeSetId = value;
            }
        }

        /// <summary>
        /// Filled on first read by GetAllProducts, which lists every SKU in one call, and then
        /// reused; XmlDocumentCatalogProducts iterates this cache, so a second export from the same
        /// instance does not see products added after the first read.
        /// </summary>
        public CatalogProduct[] AllProducts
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
        /// Filled on first read by BuildProductAttributeList, which makes one server call per
        /// attribute set after the set list itself, so the first read costs N+1 calls for N sets.
        /// GetAllProductProperties, GetAllOrderProductProperties, ItemBatchXMLPushFields and
        /// XmlDocumentCatalogProducts all read it.
        /// </summary>
        public List<string> ProductAttributeCodes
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
            get
            {
                return _productAttributes;
            }
            private set { _productAttributes = value; }
        }

        /// <summary>
        /// Connect sets _regionHelper to null, which is what makes this getter build a fresh helper
        /// bound to the new session on its next read.
        /// </summary>
        public RegionHelper RegionHelper {
            get
            {
                if (_regionHelper == null)
                {
                    // The helper is created with the session id current at first access and is
                    // then reused until the next login.
                    _regionHelper = new RegionHelper(_url, _sessionId);
                }
                return _regionHelper;
            }
        }
        #endregion

        /// <summary>
        /// Creates a Client object
        /// </summary>
        public Client()
        {
            // Only traces; no session exists until Connect is called, and every wrapper depends on
            // the fields Connect fills.
            TraceWriter.Write("Client created.");
        }

        /// <summary>
        /// Creates a Client object, and connect upon creation using username and password parameters
        /// </summary>
        /// <param name="url">URL of Magento instance of which to connect</param>
        /// <param name="username">Username used to connect to Magento</param>
        /// <param name="password">Password used to connect to Magento</param>
        public Client(string url, string username, string password)
        {
            // Logs in immediately, so a failed login or an empty argument makes the constructor
            // throw and no instance is returned.
            Connect(url, username, password);
        }

        /// <summary>
        /// Creates a Client object, and connect upon creation using a SystemDTO
        /// </summary>
        /// <param name="system">System connector holding the connection settings</param>
        public Client(Realisable.Utils.DTO.SystemConnectorDTO system)
        {
            Connect(system);
        }

        public Client(string systemId)
        {
            // Connect(SystemConnectorDTO) then reads ConnectionString, UserId and Password from
            // the DTO built from this id.
            Connect(new Realisable.Utils.DTO.SystemConnectorDTO(systemId));
        }

        public void Connect(Realisable.Utils.DTO.SystemConnectorDTO system)
        {
            // The stored ConnectionString is decrypted to give the URL; UserId and Password are
            // passed as the DTO holds them, and the three-argument Connect applies its checks to
            // all three.
            Connect(Realisable.Utils.Encryption.DecryptString(system.ConnectionString, String.Empty), system.UserId, system.Password);
        }

        /// <summary>
        /// Connect using username and password parameters
        /// </summary>
        /// <param name="url">URL of Magento instance of which to connect</param>
        /// <param name="username">Username used to connect to Magento</param>
        /// <param name="password">Password used to connect to Magento</param>
        public void Connect(string url, string user, string password)
        {
            // ServicePointManager.SecurityProtocol is process-wide, so this assignment affects
            // every later HTTPS request made through the .NET networking classes in the process,
            // not just this client's; it enables TLS 1.0, 1.1 and 1.2 together.
            System.Net.ServicePointManager.SecurityProtocol 
                = System.Net.SecurityProtocolType.Tls 
                | System.Net.SecurityProtocolType.Tls11 
                | System.Net.SecurityProtocolType.Tls12;
            
            // The password is masked as asterisks in the trace label; the same label is passed to
            // HandleResponse for the login response.
            string id = string.Format("ConnectToMagento() - Connection.Login({0}, {1}, {2})", url, user, "********");
            TraceWriter.Write(id);
            // These checks compare with string.Empty only, so a null url, user or password passes
            // them and reaches Connection.Login.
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

            // Credentials are kept so MassUpdater can log in again with the same values before a
            // long batch.
            _url = url;
            _user = user;
            _password = password;

            // If Login or HandleResponse throws here, the new url and credentials are already
            // stored while _sessionId, _regionHelper and _isConnected keep their earlier values.
            var apiResponse = Connection.Login(_url, _user, _password);
            _sessionId = Helper.HandleResponse<string>(apiResponse, id);
            // Dropping the helper makes the RegionHelper getter rebuild it with the new session id
            // on next use.
            _regionHelper = null;

            // DisconnectFromMagento only sends EndSession when this flag is true.
            _isConnected = true;
            TraceWriter.Write("Connection successful.");
        }

        /// <summary>
        /// Builds list of valid product attribute codes.
        /// </summary>
        private List<string> BuildProductAttributeList()
        {
            TraceWriter.Write("BuildProductAttributeList()");
            // Codes from all attribute sets are merged in set order; a code is added only when no
            // code already in the list equals it ignoring case, so the first spelling seen wins.
            // Example: sets returning "Color" and then "color" give one entry, "Color".
            List<string> productAttributeCodes = new List<string>();
            // Reading ProductAttributeSets here can itself make the set list call if the sets have
            // not been cached yet.
            foreach (var productAttributeSet in this.ProductAttributeSets)
            {
                TraceWriter.Write(string.Format("Building ProductAttributes List for AttributeSet: [{0}] - '{1}'",
                    productAttributeSet.SetId,
                    productAttributeSet.Name));
                // One ProductAttribute.List call per set, made one after another.
                var attributeList = GetProductAttributeList(productAttributeSet.SetId);
                foreach (var productAttribute in attributeList)
                {
                    // Any scans the whole list for each code, so the merge grows with the square
                    // of the number of distinct codes.
                    if (!productAttributeCodes.Any(pa => pa.Equals(productAttribute.Code, StringComparison.OrdinalIgnoreCase)))
                    {
                        productAttributeCodes.Add(productAttribute.Code);
                    }
                }
            }
            return productAttributeCodes;
        }

        #region UTILITIES

        /// <summary>
        /// Disconnect from Magento
        /// </summary>
        public void DisconnectFromMagento()
        {
            // Sends EndSession only after a Connect has succeeded. This method leaves _isConnected
            // set, so calling it twice sends EndSession twice; Dispose reaches it at most once per
            // instance.
            string id = "DisconnectFromMagento()";

            if (_isConnected)
            {
                var apiResponse = Connection.EndSession(_url, _sessionId);

                // The Boolean result is discarded; the call is made for its effect on the server
                // session.
                Helper.HandleResponse<Boolean>(apiResponse, id);
            }
        }

        #endregion

        #region CATEGORIES

        /// <summary>
        /// Retrieve category info.
        /// </summary>
        /// <param name="id">Category ID.</param>
        /// <returns>A Magento category</returns>
        public Category GetCategory(int id)
        {
            string methodName = string.Format("GetCategory({0})", id);
            
            var apiResponse = Category.Info(_url, _sessionId, id);

            return Helper.HandleResponse<Category>(apiResponse, methodName);
        }
        #endregion

        #region ORDERS

        /// <summary>
        /// Retrive the list of orders by a given criteria.
        /// </summary>
        /// <param name="filter">Filter for sales order list.</param>
        /// <returns></returns>
        /// <param name="ID">Store ID.</param>
        /// <param name="ID">Order Increment ID.</param>
        /// <returns>List of sales order.</returns>
        public SalesOrder[] GetOrderList(IEnumerable<string> requestedStatuses, string store_id, string order_increment_id, int limit = int.MaxValue)
        {
            // string.Join needs a non-null requestedStatuses, so a null argument throws
            // ArgumentNullException before any server call.
            string id = string.Format("GetOrderList() - Order.List({0}, {1}, {2}, {3})", string.Join("|", requestedStatuses), store_id, order_increment_id, limit);

            // Retrieve all Sales Order List.
            XmlRpcStruct orderFilter = Helper.BuildOrderXmlRpcStruct(requestedStatuses, store_id, order_increment_id, limit);

            // The combined status, store, increment-id and limit filter comes from
            // Helper.BuildOrderXmlRpcStruct; XmlDocumentOrder passes int.MaxValue as the limit
            // when it wants every order of a store.
            var apiResponse = SalesOrder.List(_url, _sessionId, orderFilter);
            return Helper.HandleResponse<SalesOrder[]>(apiResponse, id);
        }

        /// <summary>
        /// Retrieve order information.
        /// </summary>
        /// <param name="Info">Increment ID.</param>
        /// <returns>Sales order information.</returns>
        private OrderInfo GetOrderInfo(SalesOrder order)
        {
            // Uses the order's increment_id, not its internal order_id, as the key for
            // SalesOrder.Info.
            return GetOrderInfo(order.increment_id);
        }

        /// <summary>
        /// Looks up by increment_id; XmlDocumentSalesCreditMemos passes either an
        /// order_increment_id taken from a memo's extra header fields or one resolved from order_id
        /// by GetIncrementIdFromOrderId.
        /// </summary>
        public OrderInfo GetOrderInfo(string increment_id)
        {
            string id = string.Format("GetOrderInfo() - Order.Info({0})", increment_id);

            var apiResponse = SalesOrder.Info(_url, _sessionId, increment_id);

            return Helper.HandleResponse<OrderInfo>(apiResponse, id);
        }

        /// <summary>
        /// Add comment to order.
        /// </summary>
        /// <returns>true/false</returns>
        public bool AddOrderComment(string orderNumber, string status, string comment, bool notify)
        {
            // notify is formatted as "True" or "False" in the trace label; the bool itself goes to
            // the server.
            string id = string.Format("AddOrderComment() - Order.AddComment({0}, {1}, {2}, {3})", orderNumber, status, comment, notify.ToString());

            var apiResponse = SalesOrder.AddComment(_url, _sessionId, orderNumber, status, comment, notify);

            return Helper.HandleResponse<Boolean>(apiResponse, id);
        }

        private string GetIncrementIdFromOrderId(string order_id)
        {
            string id = string.Format("GetIncrementIDFromOrderID() - Order.List({0})", order_id);
            TraceWriter.Write(id);

            // The filter has the nested shape {order_id: {eq: order_id}}: the inner struct names
            // the comparison and the outer one names the field, the same shape GetCustomerList and
            // GetAllProducts build.
            XmlRpcStruct filter = new XmlRpcStruct();
            XmlRpcStruct orderIdFilter = new XmlRpcStruct();
            orderIdFilter.Add("eq", order_id);
            filter.Add("order_id", orderIdFilter);

            // An empty result returns null; a failed call throws.
            var apiResponse = SalesOrder.List(_url, _sessionId, filter);
            var orderList = Helper.HandleResponse<SalesOrder[]>(apiResponse, id);
            if (orderList.Length > 0)
            {
                // Only the first match's increment_id is returned.
                return orderList[0].increment_id;
            }
            return null;
        }

        #endregion

        #region CUSTOMERS

        private Customer[] GetCustomerList(string store_id)
        {
            string id = string.Format("GetCustomerList() - Customer.List({0})", store_id);

            // An empty or null store_id sends an empty filter, which lists customers of every
            // store; otherwise the filter is {store_id: {eq: store_id}}.
            XmlRpcStruct filters = new XmlRpcStruct();
            if (!String.IsNullOrEmpty(store_id))
            {
                XmlRpcStruct storeFilter = new XmlRpcStruct();
                storeFilter.Add("eq", store_id);

                filters.Add("store_id", storeFilter);
            }

            // Retrieve all Customer List.
            var apiResponse = Customer.List(_url, _sessionId, filters);
            return Helper.HandleResponse<Customer[]>(apiResponse, id);
        }

        /// <summary>
        /// Only each pair's Key, a store id, is used; the Value is ignored here. Customers are
        /// appended store by store in list order, so a store id listed twice yields its customers
        /// twice.
        /// </summary>
        private List<Customer> BuildCustomerList(List<KeyValuePair<string, string>> list)
        {
            List<Customer> customerList = new List<Customer>();

            foreach (var keyvaluepair in list)
            {
                // One Customer.List call per pair.
                Customer[] customerListForStore = GetCustomerList(keyvaluepair.Key);
                foreach (Customer customer in customerListForStore)
                {
                    customerList.Add(customer);
                }
            }
            return customerList;
        }

        /// <summary>
        /// Retrieve Customer for Order
        /// </summary>
        /// <param name="orderInfo">Order information</param>
        /// <returns>Complete sales order customer information(Own Function).</returns>
        public Customer GetCustomer(OrderInfo orderInfo)
        {
            // An order whose customer_id is null gets a new, empty Customer rather than null, so
            // callers such as XmlDocumentOrder can read its properties without a null check.
            Customer customer = new Customer();

            if (orderInfo.customer_id != null)
            {
                customer = GetCustomer(orderInfo.customer_id);
            }

            return customer;
        }

        /// <summary>
        /// Retrieve Customer info.
        /// </summary>
        /// <param name="customer_id">Customer ID</param>
        /// <returns>Complete sales order customer information.</returns>
        public Customer GetCustomer(string customer_id)
        {
            string id = string.Format("GetCustomer() - Customer.Info({0})", customer_id);

            return Helper.HandleResponse<Customer>(Customer.Info(_url, _sessionId, customer_id), id);
        }

        /// <summary>
        /// Create a new Customer.
        /// </summary>
        /// <param name="customer">Customer Object.</param>
        /// <returns>Customer ID.</returns>
        public string CreateCustomer(Customer customer)
        {
            string id = string.Format("CreateCustomer() - Customer.Create()");

            return Helper.HandleResponse<string>(Customer.Create(_url, _sessionId, customer), id);
        }

        /// <summary>
        /// Update exsiting customer.
        /// </summary>
        /// <param name="customer"></param>
        /// <returns>true/false</returns>
        public bool UpdateCustomer(Customer customer)
        {
            // The id sent to Customer.Update is read from the same object that forms the update
            // body.
            string id = string.Format("UpdateCustomer() - Customer.Update({0})", customer.customer_id);

            return Helper.HandleResponse<Boolean>(Customer.Update(_url, _sessionId, customer.customer_id, customer), id);
        }

        /// <summary>
        /// Delete existing customer.
        /// </summary>
        /// <param name="customer_id"></param>
        /// <returns>true/false</returns>
        public bool DeleteCustomer(string customer_id)
        {
            string id = string.Format("DeleteCustomer() - Customer.Delete({0})", customer_id);

            return Helper.HandleResponse<Boolean>(Customer.Delete(_url, _sessionId, customer_id), id);
        }

        /// <summary>
        /// Retrieve Customer Attributes
        /// </summary>
        /// <returns>String array of attributes.</returns>
        public string[] GetCustomerAttributes()
        {
            string id = string.Format("GetCustomerAttributes() - Customer.GetAttributes()");
            // CustomerBatchXMLPushFields treats any exception from this call as a sign that the
            // attribute listing is unavailable and falls back to a fixed field list.
            return Helper.HandleResponse<string[]>(Customer.GetAttributes(_url, _sessionId), id);
        }

        public CustomerGroup[] GetCustomerGroups()
        {
            string id = string.Format("GetCustomerGroups() - CustomerGroup.List()");
            return Helper.HandleResponse<CustomerGroup[]>(CustomerGroup.List(_url, _sessionId), id);
        }

        public string AddCustomerAddress(CustomerAddress customerAddress)
        {
            string id = string.Format("AddCustomerAddress() - CustomerAddress.Create()");
            var apiResponse = CustomerAddress.Create(_url, _sessionId, customerAddress);

            return Helper.HandleResponse<string>(apiResponse, id);
        }

        public bool UpdateCustomerAddress(CustomerAddress customerAddress)
        {
            string id = string.Format("UpdateCustomerAddress() - CustomerAddress.Update({0})", customerAddress.customer_address_id);
            // customer_address_id on the passed object doubles as the key of the address to
            // update.
            var apiResponse = CustomerAddress.Update(_url, _sessionId, customerAddress.customer_address_id, customerAddress);

            return Helper.HandleResponse<Boolean>(apiResponse, id);
        }

        public bool DeleteCustomerAddress(int customerAddressId)
        {
            string id = string.Format("DeleteCustomerAddress() - CustomerAddress.Delete({0})", customerAddressId);
            var apiResponse = CustomerAddress.Delete(_url, _sessionId, customerAddressId);

            return Helper.HandleResponse<Boolean>(apiResponse, id);
        }

        /// <summary>
        /// Retrieve Customer Address Attributes
        /// </summary>
        /// <returns>String array of attributes.</returns>
        public string[] GetCustomerAddressAttributes()
        {
            string id = string.Format("GetCustomerAddressAttributes() - CustomerAddress.GetAttributes()");
            // CustomerAddressBatchXMLPushFields falls back to AddressBatchXMLPushFields when this
            // call throws.
            return Helper.HandleResponse<string[]>(CustomerAddress.GetAttributes(_url, _sessionId), id);
        }

        public CustomerAddress[] GetCustomerAddresses(string customer_id)
        {
            string id = string.Format("GetCustomerAddresses() - CustomerAddress.List({0})", customer_id);

            // XmlDocumentCustomers calls this once per customer that has an id.
            return Helper.HandleResponse<CustomerAddress[]>(CustomerAddress.List(_url, _sessionId, customer_id), id);
        }

        public CustomerAddress GetCustomerAddress(string customer_address_id)
        {
            string id = string.Format("GetCustomerAddress() - CustomerAddress.Info({0})", customer_address_id);

            return Helper.HandleResponse<CustomerAddress>(CustomerAddress.Info(_url, _sessionId, customer_address_id), id);
        }

        /// <summary>
        /// Only looks a region id up when region_id is null or empty and both country_id and region
        /// are non-empty; otherwise the address passes through unchanged. The same instance is
        /// changed and returned. Example: country_id "US", region "Texas" and region_id "" gets
        /// region_id from GetRegionIdFromRegionName("US", "Texas"), while an address whose
        /// region_id is already "57" is left as is.
        /// </summary>
        public CustomerAddress SetCustomerAddressRegionId(CustomerAddress customerAddress)
        {
            TraceWriter.Write("SetCustomerAddressRegionId()");
            if (string.IsNullOrEmpty(customerAddress.region_id))
            {
                TraceWriter.Write("Region_Id is not set on address.  Lookup needed.");
                if (!string.IsNullOrEmpty(customerAddress.country_id) && !string.IsNullOrEmpty(customerAddress.region))
                {
                    // The first RegionHelper read builds the helper with the current session id.
                    customerAddress.region_id = this.RegionHelper.GetRegionIdFromRegionName(customerAddress.country_id, customerAddress.region);
                }
            }
            else
            {
                TraceWriter.Write("Region_Id is set on address.  No lookup needed.");
            }
            TraceWriter.Write(string.Format("SetRegionId({0}, {1}) --> {2}",
                customerAddress.country_id, customerAddress.region, customerAddress.region_id));
            return customerAddress;
        }

        /// <summary>
        /// Struct variant used by CustomerAddressMultiCall. A lookup happens when region_id is
        /// absent or its value prints as an empty string; the check calls ToString on the stored
        /// value, so that key must not map to null. Unlike the object overload, country_id and
        /// region only need to be present as keys, so an empty region string is still sent to the
        /// lookup.
        /// </summary>
        public XmlRpcStruct SetCustomerAddressRegionId(XmlRpcStruct customerAddress)
        {
            TraceWriter.Write("SetCustomerAddressRegionId()");
            if (!customerAddress.ContainsKey("region_id") || customerAddress["region_id"].ToString() == string.Empty)
            {
                TraceWriter.Write("Region_Id is not set on address.  Lookup needed.");
                if (customerAddress.ContainsKey("country_id") && customerAddress.ContainsKey("region"))
                {
                    // The result overwrites or adds region_id in the same struct, which is then
                    // returned and sent by the caller.
                    customerAddress["region_id"] = this.RegionHelper.GetRegionIdFromRegionName(
                        customerAddress["country_id"].ToString(),
                        customerAddress["region"].ToString());
                }
            }
            else
            {
                TraceWriter.Write(string.Format("Region_Id set to '{0}'.  No lookup needed.",
                    customerAddress["region_id"]));
            }
            return customerAddress;
        }
        #endregion

        #region ITEMS

        /// <summary>
        /// Creates a Simple Catalog Product (Item).  
        /// Simple products are the baseline card providing the fundamental features of the shopping cart. 
        /// Simple product cards must have a Price and Weight. 
        /// They can be associated with Configurable, Bundled, Grouped and Virtual products that provide customizations and legal, or promotional materials.
        /// </summary>
        /// <param name="prod">Catalog Product</param>
        /// <returns>Product ID</returns>
        public string CreateProductSimple(CatalogProduct prod)
        {
            // The first call may trigger the attribute set list call through
            // DefaultProductAttributeSetId; if no set is named "Default", null is sent as the set
            // id.
            string attributeSetId = DefaultProductAttributeSetId;
            string id = string.Format("CreateProductSimple(sku: '{0}', attributeSetId: '{1}')", prod.sku, attributeSetId);
            
            // The product type is fixed to "simple"; the SKU travels both as its own argument and
            // inside prod.
            var apiResponse = CatalogProduct.Create(_url, _sessionId, "simple", attributeSetId, prod.sku, prod);

            return Helper.HandleResponse<string>(apiResponse, id);
        }

        /// <summary>
        /// Update a Catalog Product (Item).
        /// </summary>
        /// <param name="prod">Catalog Product</param>
        /// <returns>true/false</returns>
        public bool UpdateProductBySku(CatalogProduct prod)
        {
            string id = string.Format("UpdateProductBySku() - CatalogProduct.Update({0});", prod.sku);
            // There is a bug in Magento where a ProductId is being stored
            // as the SKU.
            // if the ReferencedSku has a space at the end of it, "gum drops " vs "gum drops"
            // the Magento module will strip off the space, and lookup based
            // on that as a product_id value, not a sku value.
            //
            // Currently, we have to hack our way around this by always
            // just appending a space to the end of outgoing skus.
            // My hope is to eventually get a change into the M module
            // which will check for this condition, and always look up by
            // SKU, and never assume a number is a product_id

            var apiResponse = CatalogProduct.Update(_url, _sessionId, prod.sku + " " , prod);

            return Helper.HandleResponse<Boolean>(apiResponse, id);
        }

        /// <summary>
        /// Store-scoped variant: the same trailing-space SKU is sent and store_id is added to
        /// CatalogProduct.Update.
        /// </summary>
        public bool UpdateProductBySku(CatalogProduct prod, string store_id)
        {
            string id = string.Format("UpdateProductBySku() - CatalogProduct.Update({0}, {0})", prod.sku, store_id);
            // See comment in function directly above
            var apiResponse = CatalogProduct.Update(_url, _sessionId, prod.sku + " ", prod, store_id);

            return Helper.HandleResponse<Boolean>(apiResponse, id);
        }

        /// <summary>
        /// No space is appended here because the key is the product_id, not a SKU.
        /// </summary>
        public bool UpdateProductByProductId(CatalogProduct prod, string store_id)
        {
            string id = string.Format("UpdateProductByProductId() - CatalogProduct.Update({0}, {1})", prod.product_id, store_id);
            var apiResponse = CatalogProduct.Update(_url, _sessionId, prod.product_id, prod, store_id);

            return Helper.HandleResponse<Boolean>(apiResponse, id);
        }

        private CatalogProduct[] GetAllProducts()
        {
                string id = "GetAllProducts() - CatalogProduct.List()";
                // Do a find all
                XmlRpcStruct filter = new XmlRpcStruct();
                XmlRpcStruct skuFilter = new XmlRpcStruct();
                // "%" is the LIKE wildcard, so this filter matches any SKU and the call lists the
                // whole catalog at once; AllProducts caches the result.
                skuFilter.Add("like", "%");
                filter.Add("sku", skuFilter);

                var apiResponse = CatalogProduct.List(_url, _sessionId, filter);
                return Helper.HandleResponse<CatalogProduct[]>(apiResponse, id);
           
        }

        /// <summary>
        /// Retrieve product info.
        /// </summary>
        /// <returns>Returns a Magento Catalog Product (Item).</returns>
        public CatalogProduct GetProductByProductId(int productId)
        {
            string id = string.Format("GetProductByProductId() - CatalogProduct.Info({0})", productId);

            var apiResponse = CatalogProduct.Info(_url, _sessionId, productId);
            return Helper.HandleResponse<CatalogProduct>(apiResponse, id);
        }

        /// <summary>
        /// Retrieve product info.
        /// </summary>
        /// <returns>Returns a Magento Catalog Product (Item).</returns>
        public CatalogProduct GetProductBySKU(string sku)
        {
            string id = string.Format("GetProductBySKU() - CatalogProduct.Info({0})", sku);

            // See comment in function UpdateProductBySku
            var apiResponse = CatalogProduct.Info(_url, _sessionId, sku +" ");
            return Helper.HandleResponse<CatalogProduct>(apiResponse, id);
        }

        /// <summary>
        /// Determines if product exists or not.
        /// </summary>
        /// <param name="sku"></param>
        /// <returns></returns>
        public bool DoesItemExistBySKU(string sku)
        {
            // Any exception, not only a not-found reply, is reported as false, so a dropped
            // connection or an expired session also reads as "item does not exist".
            TraceWriter.Write(string.Format("DoesItemExistBySKU({0})", sku));
            try
            {
                CatalogProduct prod = GetProductBySKU(sku);
                return prod != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Determines if product exists or not.
        /// </summary>
        /// <param name="product_id"></param>
        /// <returns></returns>
        public bool DoesItemExistByProductId(int product_id)
        {
            // Unlike DoesItemExistBySKU, exceptions from the lookup are not caught here and reach
            // the caller; false is returned only when the lookup yields null.
            TraceWriter.Write(string.Format("DoesItemExistByProductId({0})", product_id));
            CatalogProduct prod = GetProductByProductId(product_id);

            return prod != null;
        }

        /// <summary>
        /// Checks the Info for the given OrderProduct (which has both Product Id and SKU in it)
        /// and see which one works
        /// </summary>
        /// <param name="orderProduct">Order Line item product with product_id and or SKU</param>
        /// <returns>Catalog Product via ProductId if it exists, if not, via SKU, if not, just return null</returns>
        public CatalogProduct EnsureProduct(CatalogProduct orderProduct)
        {
            // Exceptions from either lookup are not caught here; XmlDocumentOrder wraps its call
            // and only rethrows a product-deleted fault. Example: product_id "42" and sku "AB-1"
            // query id 42 first and query "AB-1" only if that returned null.
            TraceWriter.Write("EnsureProduct()");
            CatalogProduct ret = null;
            // A missing or non-numeric product id skips the id lookup, so the SKU lookup below
            // runs.
            if (orderProduct.product_id != null)
            {
                int productId;

                if (int.TryParse(orderProduct.product_id, out productId))
                {
                    // The product id is parsed to int because this lookup goes through the int
                    // overload of CatalogProduct.Info.
                    ret = GetProductByProductId(productId);
                    TraceWriter.Write(string.Format("Product found via GetProductByProductId({0})", productId));
                }
            }
            if (ret == null)
            {
                // With no usable id and a null or empty SKU, no call is made and null is returned.
                if (orderProduct.sku != null && orderProduct.sku != string.Empty)
                {
                    // Goes through GetProductBySKU, so the trailing space is added to the SKU here
                    // too.
                    ret = GetProductBySKU(orderProduct.sku);
                    TraceWriter.Write(string.Format("Product found via GetProductBySKU({0})", orderProduct.sku));
                }
            }
            return ret;
        }

        /// <summary>
        /// Retrieve product tier pricing info (for a given SKU)
        /// </summary>
        /// <param name="SKU"></param>
        /// <returns>List of tier pricing</returns>
        public ProductTierPrice[] GetProductTierPrices(string sku)
        {
            // Called once per product by XmlDocumentCatalogProducts, in addition to
            // EnsureProduct's lookups.
            string id = string.Format("GetProductTierPrices() - ProductTierPrice({0})", sku);

            // See comment in function UpdateProductBySku

            var apiResponse = ProductTierPrice.List(_url, _sessionId, sku + " ");
            return Helper.HandleResponse<ProductTierPrice[]>(apiResponse, id);
        }
        #endregion

        #region CREDIT_MEMOS
        /// <summary>
        /// Retrive the list of credit memos by a given criteria.
        /// </summary>
        /// <param name="ID">Store ID.</param>
        /// <param name="ID">Credit Memo Increment ID.</param>
        /// <returns>List of credit memo increments.</returns>
        private CreditMemo[] GetCreditMemoList(string store_id, string creditmemo_increment_id)
        {
            string id = string.Format("GetCreditMemos() - CreditMemo.List({0} - {1})", store_id, creditmemo_increment_id);

            // Helper.BuildXmlRpcStruct builds the store and increment-id filter; GetShipmentList
            // and GetInvoiceList use the same helper.
            XmlRpcStruct filter = Helper.BuildXmlRpcStruct(store_id, creditmemo_increment_id);
            var apiResponse = CreditMemo.List(_url, _sessionId, filter);
            return Helper.HandleResponse<CreditMemo[]>(apiResponse, id);
        }

        /// <summary>
        /// Merges the memos of every (store id, increment id) pair, then keeps only the first or
        /// last count of them. requestedCount is parsed as an int: "5" keeps the first five, "-5"
        /// the last five, and text that does not parse, including null, keeps all. "0" keeps none,
        /// because 0 is not positive and the Skip then drops every memo.
        /// </summary>
        public List<CreditMemo> BuildCreditMemoList(List<KeyValuePair<string, string>> list, string requestedCount)
        {
            List<CreditMemo> creditMemoList = new List<CreditMemo>();

            // Parse requested count, if fails, count defaults to max value
            int count;
            count = int.TryParse(requestedCount, out count) ? count : int.MaxValue;

            // Get the negative/positive sign out of the requested count
            bool getFirstOrders = count > 0;
            // Math.Abs throws OverflowException for int.MinValue, so a requestedCount of
            // "-2147483648" throws here instead of selecting.
            count = Math.Abs(count);

            foreach (var keyvaluepair in list)
            {
                // One server call per pair; memos stay in the order each call returns them, store
                // after store, with no sort, so "first" and "last" follow that merged order.
                CreditMemo[] creditMemoListForStore = GetCreditMemoList(keyvaluepair.Key, keyvaluepair.Value);
                foreach (CreditMemo creditMemo in creditMemoListForStore)
                {
                    creditMemoList.Add(creditMemo);
                }
            }
            // Determine how many orders (if any) need to be stripped from
            // the end of the list based on the requestedcount,
            // Get the initial count, and set the new count (if any)
            int currentCount = creditMemoList.Count;
            // Example: with 12 memos and count 5, a positive request keeps items 1-5 through Take,
            // and a negative one keeps items 8-12 through Skip(7); a count of 12 or more leaves
            // the list as is.
            if (count < currentCount)
            {
                if (getFirstOrders)
                {
                    creditMemoList = creditMemoList.Take(count).ToList();
                }
                else
                {
                    creditMemoList = creditMemoList.Skip(currentCount - count).ToList();
                }
            }
            return creditMemoList;
        }

        /// <summary>
        /// Retrieve credit memo information.
        /// </summary>
        /// <param name="Info">Credit Memo Increment ID.</param>
        /// <returns>Complete credit memo information.</returns>
        public CreditMemo GetCreditMemoInfo(string memoId)
        {
            string id = string.Format("GetCreditMemoInfo() - CreditMemo.Info({0})", memoId);

            var apiResponse = CreditMemo.Info(_url, _sessionId, memoId);
            return Helper.HandleResponse<CreditMemo>(apiResponse, id);
        }

        /// <summary>
        /// Create New Credit Memo for order.
        /// </summary>
        /// <param name="order_id">Order ID.</param>
        /// <returns>Credit Memo Created.</returns>
        public string CreateCreditMemo(string order_id)
        {
            // Sends only the order id, with no item list and no comment.
            string id = string.Format("CreateCreditMemo() - CreditMemo.Create({0})", order_id);

            var apiResponse = CreditMemo.Create(_url, _sessionId, order_id);
            return Helper.HandleResponse<string>(apiResponse, id);
        }

        /// <summary>
        /// Create New Credit Memo for order.
        /// </summary>
        /// <param name="order_id">Order ID.</param>
        /// <returns>Credit Memo Created.</returns>
        public string CreateCreditMemo(string order_id, string comment)
        {
            string id = string.Format("CreateCreditMemo() - CreditMemo.Create({0}, {1})", order_id, comment);

            // An empty CreditMemoItem array is sent as the item list, so no per-item quantities
            // are given.
            var apiResponse = CreditMemo.Create(_url, _sessionId, order_id, new CreditMemoItem[] { }, comment);
            return Helper.HandleResponse<string>(apiResponse, id);
        }

        /// <summary>
        /// Create New Credit Memo for order.
        /// </summary>
        /// <param name="order_id">Order ID.</param>
        /// <returns>Credit Memo Created.</returns>
        public string CreateCreditMemo(string order_id, string comment, int notify, int include_comment, string refund)
        {
            string id = string.Format("CreateCreditMemo() - CreditMemo.Create({0}, {1}, {2}, {3}, {4}", order_id, comment, notify, include_comment, refund);

            // notify and include_comment are ints and refund a string, all passed through
            // unchanged after the empty item array.
            var apiResponse = CreditMemo.Create(_url, _sessionId, order_id, new CreditMemoItem[] { }, comment, notify, include_comment, refund);
            return Helper.HandleResponse<string>(apiResponse, id);
        }

        /// <summary>
        /// Create New Credit Memo for order.
        /// </summary>
        /// <param name="order_id">Order ID.</param>
        /// <returns>Credit Memo Created.</returns>
        public string CreateCreditMemo(string order_id, XmlRpcStruct credit_memos, string comment, int notify, int include_comment, int refund)
        {
            // Here the item quantities come from the credit_memos struct and refund is an int;
            // credit_memos must not be null because its Count is read for the trace label.
            string id = string.Format("CreateCreditMemo() - CreditMemo.Create({0}, {1}, {2}, {3}, {4}, {5}", order_id, credit_memos.Count, comment, notify, include_comment, refund);

            var apiResponse = CreditMemo.Create(_url, _sessionId, order_id, credit_memos, comment, notify, include_comment, refund);
            return Helper.HandleResponse<string>(apiResponse, id);
        }
        #endregion

        #region GiftCards

        public GiftCard[] GetGiftCardList(string quote_id)
        {
            // Unlike the other wrappers this passes an empty trace label to HandleResponse.
            var response = GiftCard.List(_url, _sessionId, quote_id);
            return Helper.HandleResponse<GiftCard[]>(response, "");
        }

        #endregion

        #region MASS UPDATER
        /// <summary>
        /// Sends the records in chunks of at most threshold and returns the server's replies, in
        /// order, joined inside one &lt;Response&gt; element. The caller's list is consumed:
        /// records are removed as they are sent, so it is empty on a normal return. Example: 2,500
        /// records with threshold 1,000 go out as 1,000, 1,000 and 500.
        /// </summary>
        public string MassUpdater(List<Dictionary<string, Object>> dic, string updateOperation, string[] columns, int threshold)
        {
            TraceWriter.Write(string.Format("MassUpdater({0}, {1}, {2}, {3})", dic.Count, updateOperation, string.Join("-", columns), threshold));
            // A login "session" usually only stays valid for 1 hour, and the 
            // MassUpdater can take a lot longer, and create timeout issues.
            // To that end, Re-Logon every time in this function to establish
            // a new valid session.
            this.Connect(_url, _user, _password);
            // Each chunk's reply string is appended as raw text, so the result is well-formed XML
            // only when every reply is itself a well-formed fragment.
            StringBuilder sb = new StringBuilder();
            sb.Append("<Response>");
            while (dic.Count > 0)
            {
                if (dic.Count > threshold)
                {
                    // GetRange copies the first threshold records into a new list before
                    // RemoveRange drops them from dic, so the chunk being sent is unaffected by
                    // the removal.
                    var dicToSend = dic.GetRange(0, threshold);
                    dic.RemoveRange(0, threshold);
                    // The chunk is already gone from dic when this call runs; if it throws, those
                    // records are not put back, and the caller's list holds only the unsent rest.
                    sb.Append(MassUpdate(dicToSend, updateOperation, columns));
                }
                else
                {
                    // The last, smaller chunk is sent using dic itself and only then emptied,
                    // which ends the loop.
                    sb.Append(MassUpdate(dic, updateOperation, columns));
                    dic.RemoveRange(0, dic.Count);
                }
            }
            sb.Append("</Response>");
            return sb.ToString();
        }

        /// <summary>
        /// Each chunk is written as XML, gzip-compressed, Base64-encoded and sent as one string
        /// argument together with the operation name and column list.
        /// </summary>
        private string MassUpdate(List<Dictionary<string, Object>> dic, string updateOperation, string[] columns)
        {
            string id = string.Format("MassUpdate() - Product.MassUpdate({0},{1},{2})", dic.Count, updateOperation, string.Join("|", columns));

            string dataXmlString = WriteXML(dic);
            string compressed = CompressString(dataXmlString);

            var apiResponse = CatalogProduct.MassUpdate(_url, _sessionId, compressed, updateOperation, columns);
            return Helper.HandleResponse<string>(apiResponse, id);
        }

        /// <summary>
        /// Writes &lt;Products&gt; with one &lt;Product&gt; per record and one child element per
        /// key. The keys "TierPrices" and "GroupPrices" must hold a List&lt;Dictionary&lt;string,
        /// string&gt;&gt;; each dictionary becomes a &lt;TierPrice&gt; or &lt;GroupPrice&gt;
        /// element with one child per entry. Every other value is written with ToString, so it must
        /// not be null, and every key must be a valid XML element name or XmlWriter throws.
        /// </summary>
        private static string WriteXML(List<Dictionary<string, Object>> massUpdateRecords)
        {
            using (StringWriter sw = new Utf8StringWriter())
            {
                using (XmlWriter writer = XmlWriter.Create(sw))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("Products");
                    foreach (Dictionary<string, Object> unitDictionary in massUpdateRecords)
                    {
                        writer.WriteStartElement("Product");

                        foreach (KeyValuePair<string, Object> unitEntry in unitDictionary)
                        {
                            if (unitEntry.Key == "TierPrices")
                            {
                                // The cast throws InvalidCastException if a TierPrices value has
                                // any other type.
                                foreach (Dictionary<string, string> subrecord in (List<Dictionary<string, string>>)unitEntry.Value)
                                {
                                    writer.WriteStartElement("TierPrice");
                                    foreach (KeyValuePair<string, string> subEntry in subrecord)
                                    {
                                        // Each sub-entry becomes a child named by its key, e.g.
                                        // {qty: "5", price: "8"} gives
                                        // <TierPrice><qty>5</qty><price>8</price></TierPrice>.
                                        writer.WriteElementString(subEntry.Key, subEntry.Value);
                                    }
                                    writer.WriteEndElement();
                                }
                            }
                            else if (unitEntry.Key == "GroupPrices")
                            {
                                foreach (Dictionary<string, string> subrecord in (List<Dictionary<string, string>>)unitEntry.Value)
                                {
                                    writer.WriteStartElement("GroupPrice");
                                    foreach (KeyValuePair<string, string> subEntry in subrecord)
                                    {
                                        writer.WriteElementString(subEntry.Key, subEntry.Value);
                                    }
                                    writer.WriteEndElement();
                                }
                            }
                            else
                            {
                                // Keys are element names here, so {"sku": "A1", "price": 9.5}
                                // becomes <sku>A1</sku><price>9.5</price>, with numbers formatted
                                // by ToString in the current culture.
                                writer.WriteElementString(unitEntry.Key, unitEntry.Value.ToString());
                            }
                        }
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
                // Read after the XmlWriter's using block, because disposing the writer flushes the
                // closing tags into sw.
                return sw.ToString();
            }
        }
        /// <summary>
        /// Compresses the UTF-8 bytes of value with gzip and returns them as Base64 text so they
        /// fit in an XML-RPC string argument.
        /// </summary>
        private static string CompressString(string value)
        {
            byte[] toDeflate = System.Text.UTF8Encoding.UTF8.GetBytes(value);
            MemoryStream ms = new MemoryStream();
            // leaveOpen true keeps ms usable after the GZipStream is disposed; disposing it writes
            // the final compressed block, so ms is read only after this block ends.
            using (GZipStream zip = new GZipStream(ms, CompressionMode.Compress, true))
            {
                zip.Write(toDeflate, 0, toDeflate.Length);
            }

            // The stream is rewound because writing left Position at the end.
            ms.Position = 0;
            byte[] compressed = new byte[ms.Length];
            // MemoryStream.Read copies every requested byte here, since the whole buffer is
            // already in memory.
            ms.Read(compressed, 0, compressed.Length);

            string compressedValue = System.Convert.ToBase64String(compressed);
            ms.Close();
            return compressedValue;
        }
        private static string Encrypt(string text)
        {
            return text;
        }
        #endregion
        #region SYNC_COMPLETE
        /// <summary>
        /// Maps the import type and operation to the strings the server's SyncComplete call
        /// receives, then sends them. Example: ItemBatch with InsertUpdate sends "product" and
        /// "insert/update". An import type or operation without a case here leaves its string empty
        /// and is still sent.
        /// </summary>
        public void SyncComplete(ImportTypeEnum importType, Realisable.Resources.eERPUpdateOperation updateOperation)
        {
            string objectType = string.Empty;
            switch (importType)
            {
                case ImportTypeEnum.Customer:
                case ImportTypeEnum.CustomerBatch:
                    objectType = "customer";
                    break;
                case ImportTypeEnum.Item:
                case ImportTypeEnum.ItemBatch:
                    objectType = "product";
                    break;
                case ImportTypeEnum.CreditMemo:
                    objectType = "credit_memo";
                    break;
                case ImportTypeEnum.Invoice:
                    objectType = "invoice";
                    break;
                case ImportTypeEnum.SalesOrder:
                    objectType = "order";
                    break;
                case ImportTypeEnum.Shipment:
                    objectType = "shipment";
                    break;
            }
            string updateType = string.Empty;
            switch (updateOperation)
            {
                case Realisable.Resources.eERPUpdateOperation.Insert:
                    updateType = "insert";
                    break;
                case Realisable.Resources.eERPUpdateOperation.Update:
                    updateType = "update";
                    break;
                case Realisable.Resources.eERPUpdateOperation.InsertUpdate:
                    updateType = "insert/update";
                    break;
                case Realisable.Resources.eERPUpdateOperation.Delete:
                    updateType = "delete";
                    break;
            }
            try {
                // Failures are only logged, so a failed completion notice never fails the caller.
                Utils.SyncComplete(_url, _sessionId, objectType, updateType);
            }
            catch (Exception error)
            {
                TraceWriter.WriteError(error.Message);
            }
        }

        #endregion

        #region PRODUCT ATTRIBUTESET LIST

        /// <summary>
        /// Retrieve attribute set returns all product (catalog) attribute sets
        /// </summary>
        /// <returns>An array of all catalog/product attribute sets.</returns>
        private ProductAttributeSet[] GetProductAttributeSetList()
        {
            string id = string.Format("GetProductAttributeSetList() - ProductAttributeSet.List()");

            var apiResponse = ProductAttributeSet.List(_url, _sessionId);
            return Helper.HandleResponse<ProductAttributeSet[]>(apiResponse, id);
        }

        #endregion

        #region PRODUCT ATTRIBUTE INFO (SINGLE)

        /// <summary>
        /// Gets product attribute "text" for a specific attribute id
        /// </summary>
        /// <param name="productAttributeId">Product's attribute id.</param>
        /// <returns>GetProductAttributeInfo object</returns>
        private ProductAttribute GetProductAttributeInfo(string productAttributeId)
        {
            string id = string.Format("GetProductAttributeInfo() - ProductAttribute.Info({0})", productAttributeId);
            var apiResponse = ProductAttribute.Info(_url, _sessionId, productAttributeId);
            return Helper.HandleResponse<ProductAttribute>(apiResponse, id);
        }

        #endregion

        #region PRODUCT ATTRIBUTE INFO (MULTIPLE)

        public ProductAttribute[] GetAllProductAttributes()
        {
            string id = "GetAllProductAttributes()";
            // GetMediaImageFields reads FrontendInput and AttributeCode from this list.
            var apiResponse = CatalogProduct.GetAllAttributes(_url, _sessionId);
            return Helper.HandleResponse<ProductAttribute[]>(apiResponse, id);
        }

        public ProductAttribute[] GetListOfAdditionalAttributes()
        {
            string id = "GetAllProductAttributes()";
            // Lists additional attributes for type "simple" in the Default set; reading
            // DefaultProductAttributeSetId may first fetch the attribute sets.
            var apiResponse = CatalogProduct.ListOfAdditionalAttributes(_url, _sessionId, "simple", DefaultProductAttributeSetId);
            return Helper.HandleResponse<ProductAttribute[]>(apiResponse, id);
        }

        /// <summary>
        /// Retrieve list of Product's attributes per attribute set id
        /// </summary>
        /// <param name="attributeSetId">Magento's attribute set id.</param>
        /// <returns>GetProductAttributeInfo collection.</returns>
        private ProductAttribute[] GetProductAttributeList(string attributeSetId)
        {
            string id = string.Format("GetProductAttributeArray() - ProductAttribute.List({0})", attributeSetId);
            // BuildProductAttributeList calls this once per attribute set.
            var apiResponse = ProductAttribute.List(_url, _sessionId, attributeSetId);
            return Helper.HandleResponse<ProductAttribute[]>(apiResponse, id);
        }

        #endregion

        #region PRODUCT CUSTOM OPTIONS

        /// <summary>
        /// Each call fetches the option's info from the server anew, with no caching. The ordered
        /// value is HTML-decoded and compared with each additional field's title using ==, which is
        /// exact and case-sensitive; the first matching field is returned, and null is returned
        /// when the info, its fields or a match are absent.
        /// </summary>
        private ProductCustomOptionAdditionalField GetOptionAdditionalField(string optionId, string optionValue)
        {
            TraceWriter.Write(string.Format("GetOptionAdditionalField({0}, {1})", optionId, optionValue));
            ProductCustomOptionInfoEntity productCustomOptionInfo = GetProductCustomOptionInfo(optionId);
            string decodedValue = System.Web.HttpUtility.HtmlDecode(optionValue);
            if (productCustomOptionInfo != null)
            {
                if (productCustomOptionInfo.additional_fields != null)
                {
                    // Titles are compared after HTML-decoding the ordered value, so an encoded
                    // "&amp;" matches a title "&".
                    foreach (var additionalField in productCustomOptionInfo.additional_fields)
                    {
                        if (additionalField.title == decodedValue)
                        {
                            return additionalField;
                        }
                    }
                }
            }
            return null;
        }

        private ProductCustomOptionInfoEntity GetProductCustomOptionInfo(string optionId)
        {
             string id = string.Format("GetProductCustomOptionInfo() - ProductCustomOption.Info({0})", optionId);
             var apiResponse = ProductCustomOption.Info(_url, _sessionId, optionId);
             return Helper.HandleResponse<ProductCustomOptionInfoEntity>(apiResponse, id);
        }

        #endregion

        #region SHIPMENTS

        /// <summary>
        /// Retrive the list of shipments by a given criteria.
        /// </summary>
        /// <param name="filter">Filter for shipment list.</param>
        /// <returns>List of shipment increments.</returns>
        private Shipment[] GetShipmentList(string store_id, string shipment_increment_id)
        {
            string id = string.Format("GetShipmentList() - Shipment.List({0}, {1})", store_id, shipment_increment_id);
            XmlRpcStruct filter = Helper.BuildXmlRpcStruct(store_id, shipment_increment_id);
            var apiResponse = Shipment.List(_url, _sessionId, filter);

            return Helper.HandleResponse<Shipment[]>(apiResponse, id);
        }

        /// <summary>
        /// Retrieve shipment information.
        /// </summary>
        /// <param name="Info">Shipment Increment ID.</param>
        /// <returns>Complete shipment information.</returns>
        private ShipmentInfo GetShipmentInfo(string increment_id)
        {
            string id = string.Format("GetShipmentInfo() - Shipment.Info({0})", increment_id);

            var apiResponse = Shipment.Info(_url, _sessionId, increment_id);
            return Helper.HandleResponse<ShipmentInfo>(apiResponse, id);
        }

        /// <summary>
        /// Determines if the given shipment exists or not
        /// </summary>
        /// <param name="shipmentnumber">Magento shipment_increment_id</param>
        /// <returns>True/False</returns>
        public bool DoesShipmentExist(string shipmentnumber)
        {
            // Existence is inferred from GetShipmentInfo not throwing; any exception, including a
            // network failure, reads as false.
            TraceWriter.Write(string.Format("DoesShipmentExist({0})", shipmentnumber));
            try
            {
                ShipmentInfo info = GetShipmentInfo(shipmentnumber);
                TraceWriter.Write("DoesShipmentExist() = true");
                return true;
            }
            catch
            {
                TraceWriter.Write("DoesShipmentExist() = false");
                return false;
            }
        }

        /// <summary>
        /// Create New Shipment for an order.
        /// </summary>
        /// <param name="ordernumber">Order  Increment ID.</param>
        /// <param name="items">Items to be shipped, SKU and QTY</param>
        /// <returns>New Shipment Increment ID.</returns>
        public string CreateShipment(string ordernumber, XmlRpcStruct items, string comment = "", string sendEmail = "")
        {
            // items must not be null, since its Count goes into the trace label, and sendEmail
            // must not be null, since ToUpper is called on it.
            string id = string.Format("CreateShipment() - Shipment.Create({0}, {1}, {2}, {3})", ordernumber, items.Count, comment, sendEmail);

            // Only "true" in any letter case or "1" asks the server to send an email; "", "yes" or
            // "0" do not.
            bool isEmailingToBeDone = sendEmail.ToUpper() == "TRUE" || sendEmail == "1";

            var apiResponse = Shipment.Create(_url, _sessionId, ordernumber, items, comment, isEmailingToBeDone);
            return Helper.HandleResponse<string>(apiResponse, id);
        }

        /// <summary>
        /// Add comment to order shipment.
        /// </summary>
        /// <param name="shipment_id">Shipment ID.</param>
        /// <param name="comment">Comment</param>
        /// <returns>true/false</returns>
        public bool AddShipmentComment(string shipment_id, string comment)
        {
            string id = string.Format("AddShipmentComment() - Shipment.AddComment({0}, {1})", shipment_id, comment);

            var apiResponse = Shipment.AddComment(_url, _sessionId, shipment_id, comment);
            return Helper.HandleResponse<Boolean>(apiResponse, id);
        }

        /// <summary>
        /// Add new tracking number for order shipment.
        /// </summary>
        /// <param name="shipment_id">Shipment ID.</param>
        /// <param name="carrier">Shipping carrier code.</param>
        /// <param name="title">Tracking title.</param>
        /// <param name="trackingnumber">Tracking number.</param>
        /// <returns>Error/Success message</returns>
        public string AddShipmentTrackingNumber(string shipment_id, string carrier, string title, string trackingnumber, string description)
        {
            string id = string.Format("AddShipmentTrackingNumber() - Shipment.AddTrack({0}, {1}, {2}, {3})", shipment_id, carrier, title, trackingnumber);

            // description is sent but is not part of the trace label.
            var apiResponse = Shipment.AddTrack(_url, _sessionId, shipment_id, carrier, title, trackingnumber, description);
            return Helper.HandleResponse<string>(apiResponse, id);
        }
        #endregion

        #region INVOICES

        /// <summary>
        /// Retrive the list of invoices by a given criteria.
        /// </summary>
        /// <param name="filter">Filter for invoice list.</param>
        /// <returns>List of invoice increments.</returns>
        public Invoice[] GetInvoiceList(string store_id, string invoice_increment_id)
        {
            string id = string.Format("GetInvoiceList() - Invoice.List({0}, {1})", store_id, invoice_increment_id);
            XmlRpcStruct filter = Helper.BuildXmlRpcStruct(store_id, invoice_increment_id);
            var apiResponse = Invoice.List(_url, _sessionId, filter);

            return Helper.HandleResponse<Invoice[]>(apiResponse, id);
        }

        /// <summary>
        /// Same rules as BuildCreditMemoList, applied to invoices. Example: 10 invoices with "-3"
        /// keep the last three through Skip(7); "3" keeps the first three.
        /// </summary>
        public List<Invoice> BuildInvoiceList(List<KeyValuePair<string, string>> list, string requestedCount)
        {
            List<Invoice> invoiceList = new List<Invoice>();

            // Parse requested count, if fails, count defaults to max value
            int count;
            count = int.TryParse(requestedCount, out count) ? count : int.MaxValue;

            // Get the negative/positive sign out of the requested count
            bool getFirstOrders = count > 0;
            count = Math.Abs(count);

            foreach (var keyvaluepair in list)
            {
                Invoice[] invoiceListForStore = GetInvoiceList(keyvaluepair.Key, keyvaluepair.Value);
                foreach (Invoice invoice in invoiceListForStore)
                {
                    invoiceList.Add(invoice);
                }
            }
            // Determine how many orders (if any) need to be stripped from
            // the end of the list based on the requestedcount,
            // Get the initial count, and set the new count (if any)
            int currentCount = invoiceList.Count;
            if (count < currentCount)
            {
                if (getFirstOrders)
                {
                    invoiceList = invoiceList.Take(count).ToList();
                }
                else
                {
                    invoiceList = invoiceList.Skip(currentCount - count).ToList();
                }
            }
            return invoiceList;
        }

        /// <summary>
        /// Retrieve invoice information.
        /// </summary>
        /// <param name="increment_id">Invoice Increment ID.</param>
        /// <returns>Complete invoice information.</returns>
        public Invoice GetInvoiceInfo(string increment_id)
        {
            string id = string.Format("GetInvoiceInfo() - Invoice.Info({0})", increment_id);

            var apiResponse = Invoice.Info(_url, _sessionId, increment_id);
            return Helper.HandleResponse<Invoice>(apiResponse, id);
        }

        /// <summary>
        /// Determines if the given invoice exists or not
        /// </summary>
        /// <param name="invoicenumber">Magento invoice_increment_id</param>
        /// <returns>True/False</returns>
        public bool DoesInvoiceExist(string invoicenumber)
        {
            // As with DoesShipmentExist, any exception from the info call reads as false.
            TraceWriter.Write(string.Format("DoesInvoiceExist({0})", invoicenumber));
            try
            {
                Invoice info = GetInvoiceInfo(invoicenumber);
                TraceWriter.Write("DoesInvoiceExist() - true");
                return true;
            }
            catch
            {
                TraceWriter.Write("DoesInvoiceExist() - false");
                return false;
            }
        }
        /// <summary>
        /// Create New Invoice for an order.
        /// </summary>
        /// <param name="ordernumber">Order  Increment ID.</param>
        /// <param name="items">Items to be invoiced, SKU and QTY</param>
        /// <returns>New Invoice Increment ID.</returns>
        public string CreateInvoice(string ordernumber, XmlRpcStruct items, string comment = "", string sendEmail = "")
        {
            string id = string.Format("CreateInvoice() - Invoice.Create({0}, {1}, {2}, {3})", ordernumber, items.Count, comment, sendEmail);

            // Same email rule as CreateShipment: "TRUE", "true" or "1" send, anything else does
            // not.
            bool isEmailingToBeDone = sendEmail.ToUpper() == "TRUE" || sendEmail == "1";

            var apiResponse = Invoice.Create(_url, _sessionId, ordernumber, items, comment, isEmailingToBeDone);
            return Helper.HandleResponse<string>(apiResponse, id);
        }

        #endregion
        #region INVENTORY

        /// <summary>
        /// Only sku and qty are set on the stock item; qty is sent as the int's string form, so 25
        /// becomes "25".
        /// </summary>
        public bool UpdateInventory(string sku, int quantity)
        {
            string id = string.Format("UpdateInventory() - Inventory.Update({0}, {1})", sku, quantity);
            CatalogInventoryStockItem newStockInfo = new CatalogInventoryStockItem();
            newStockInfo.sku = sku;
            newStockInfo.qty = quantity.ToString();

            var apiResponse = CatalogInventoryStockItem.Update(_url, _sessionId, sku, newStockInfo);
            return Helper.HandleResponse<Boolean>(apiResponse, id);            
        }

        public bool UpdateInventory(string sku, int quantity, int isInStock)
        {
            string id = string.Format("UpdateIsInStock() - Inventory.Update({0}, {1}, {2})", sku, quantity, isInStock);
            CatalogInventoryStockItem newStockInfo = new CatalogInventoryStockItem();
            newStockInfo.sku = sku;
            newStockInfo.qty = quantity.ToString();
            // is_in_stock is sent as the int's string form, so 1 becomes "1" and 0 becomes "0".
            newStockInfo.is_in_stock = isInStock.ToString();

            var apiResponse = CatalogInventoryStockItem.Update(_url, _sessionId, sku, newStockInfo);
            return Helper.HandleResponse<Boolean>(apiResponse, id);
        }

        #endregion

        #region PAYMENT TRANSACTIONS

        /// <summary>
        /// Uses the order's internal order_id, not its increment_id.
        /// </summary>
        public PaymentTransaction[] GetPaymentTransactionInfo(SalesOrder order)
        {
            return GetPaymentTransactionByOrderId(order.order_id);
        }

        public PaymentTransaction[] GetPaymentTransactionByOrderId(string order_id)
        {
            string id = string.Format("GetPaymentTransactionInfo({0})", order_id);

            var apiResponse = SalesOrder.GetTransaction(_url, _sessionId, order_id);

            return Helper.HandleResponse<PaymentTransaction[]>(apiResponse, id);
        }

        public PaymentTransaction[] GetPaymentTransactions()
        {
            string id = "GetPaymentTransactions()";

            var apiResponse = SalesOrder.GetTransactions(_url, _sessionId);

            return Helper.HandleResponse<PaymentTransaction[]>(apiResponse, id);
        }

        /// <summary>
        /// Probes for the transaction extension by requesting the transactions of order "0": any
        /// successful reply, even an empty one, means installed, and any exception means not. Each
        /// call is a server round trip; XmlDocumentOrder makes it once per order and
        /// XmlDocumentPullMetaData once per document.
        /// </summary>
        public bool IsPaymentTransactionExtensionInstalled()
        {
            TraceWriter.Write("IsPaymentTransactionExtensionInstalled()");
            try
            {
                PaymentTransaction[] transactions = GetPaymentTransactionByOrderId("0");
                TraceWriter.Write("IsPaymentTransactionExtensionInstalled() - true");
                return true;
            }
            catch (Exception e)
            {
                TraceWriter.Write(string.Format("IsPaymentTransactionExtensionInstalled() - false - {0}", e.Message));
                return false;
            }
        }

        #endregion

        #region STORES
        /// <summary>
        /// Retrieve stores info (array).
        /// </summary>
        /// <returns>A store entity (array).</returns>
        public Store[] GetStoreList()
        {
            string id = string.Format("GetStoreList() - Store.List()");

            var apiResponse = Store.List(_url, _sessionId);
            return Helper.HandleResponse<Store[]>(apiResponse, id);
        }
        #endregion

        public List<string> GetStoreIdList()
        {
            TraceWriter.Write("GetStoreIdList()");
            Store[] stores = GetStoreList();

            // Store ids come out in the order GetStoreList returns them.
            IEnumerable<string> idList = stores.Select(store => store.store_id);

            // Convert to a list
            return idList.ToList();
        }

        #region SUBLOGINS
        /// <summary>
        /// Probes by listing sublogins for id "1"; any exception, whatever its cause, reads as not
        /// enabled.
        /// </summary>
        public bool IsSubloginExtensionEnabled()
        {
            TraceWriter.Write("IsSubloginExtensionEnabled()");
            try
            {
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

        public string SubloginCreate(Sublogin sublogin)
        {
            string id = string.Format("SubloginCreate() - Sublogin.Create({0}, {1})", sublogin.EntityId, sublogin.Email);
            var apiResponse = Sublogin.Create(_url, _sessionId, sublogin);

            return Helper.HandleResponse<string>(apiResponse, id);
        }

        public bool SubloginDelete(string id)
        {
            string methodName = string.Format("SubloginDelete() - Sublogin.Delete({0})", id);
            var apiResponse = Sublogin.Delete(_url, _sessionId, id);

            return Helper.HandleResponse<Boolean>(apiResponse, methodName);
        }

        public Sublogin GetSubloginInfo(string id)
        {
            string methodName = string.Format("GetSubloginInfo() - Sublogin.Info({0})", id);

            var apiResponse = Sublogin.Info(_url, _sessionId, id);
            return Helper.HandleResponse<Sublogin>(apiResponse, methodName);
        }

        public Sublogin[] GetSubloginList(string id)
        {
            string methodName = string.Format("GetSubloginList() - Sublogin.List({0})", id);

            var apiResponse = Sublogin.List(_url, _sessionId, id);
            return Helper.HandleResponse<Sublogin[]>(apiResponse, methodName);
        }

        public string SubloginUpdate(string subloginId, Sublogin sublogin)
        {
            string id = string.Format("SubloginUpdate() - Sublogin.Update({0})", subloginId);
            TraceWriter.Write(id);

            // Returns string.Empty without a server call when sublogin is null or subloginId is
            // exactly string.Empty; a null subloginId does not match and goes on to
            // Sublogin.Update.
            if (sublogin == null || subloginId == string.Empty)
            {
                return string.Empty;
            }

            var apiResponse = Sublogin.Update(_url, _sessionId, subloginId, sublogin);

            return Helper.HandleResponse<string>(apiResponse, id);
        }
        #endregion

        #region ObviNoSublogins
        /// <summary>
        /// Same probe as IsSubloginExtensionEnabled, made against the ObviNoSublogin calls.
        /// </summary>
        public bool IsObviNoSubloginExtensionEnabled()
        {
            TraceWriter.Write("IsObviNoSubloginExtensionEnabled()");
            try
            {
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

        public string ObviNoSubloginCreate(ObviNoSublogin obvinoSublogin)
        {
            string id = string.Format("ObviNoSubloginCreate() - ObviNoSublogin.Create({0}, {1})", obvinoSublogin.EntityId, obvinoSublogin.Email);
            var apiResponse = ObviNoSublogin.Create(_url, _sessionId, obvinoSublogin);

            return Helper.HandleResponse<string>(apiResponse, id);
        }

        public bool ObviNoSubloginDelete(string id)
        {
            string methodName = string.Format("ObviNoSubloginDelete() - ObviNoSublogin.Delete({0})", id);
            var apiResponse = ObviNoSublogin.Delete(_url, _sessionId, id);

            return Helper.HandleResponse<Boolean>(apiResponse, methodName);
        }

        public ObviNoSublogin GetObviNoSubloginInfo(string id)
        {
            string methodName = string.Format("ObviNoGetSubloginInfo() - ObviNoSublogin.Info({0})", id);

            var apiResponse = ObviNoSublogin.Info(_url, _sessionId, id);
            return Helper.HandleResponse<ObviNoSublogin>(apiResponse, methodName);
        }

        public ObviNoSublogin[] GetObviNoSubloginList(string id)
        {
            string methodName = string.Format("ObviNoGetSubloginList() - ObviNoSublogin.List({0})", id);

            var apiResponse = ObviNoSublogin.List(_url, _sessionId, id);
            return Helper.HandleResponse<ObviNoSublogin[]>(apiResponse, methodName);
        }

        public string ObviNoSubloginUpdate(string obvinoSubloginId, ObviNoSublogin obvinoSublogin)
        {
            string id = string.Format("ObviNoSubloginUpdate() - ObviNoSublogin.Update({0})", obvinoSubloginId);
            TraceWriter.Write(id);

            // Same short-circuit as SubloginUpdate: a null object or an empty id returns
            // string.Empty with no call.
            if (obvinoSublogin == null || obvinoSubloginId == string.Empty)
            {
                return string.Empty;
            }

            var apiResponse = ObviNoSublogin.Update(_url, _sessionId, obvinoSubloginId, obvinoSublogin);

            return Helper.HandleResponse<string>(apiResponse, id);
        }

        public bool ObviNoSubloginConvert(string toObvinoSubloginCustomerId, string masterCustomerId)
        {
            string id = string.Format("ObviNoSubloginConvert() - ObviNoSublogin.Convert({0}, {1})", toObvinoSubloginCustomerId, masterCustomerId);
            TraceWriter.Write(id);

            // Both ids must be non-null and non-empty; each check throws before any server call.
            if (string.IsNullOrEmpty(toObvinoSubloginCustomerId))
            {
                throw new ArgumentNullException("ObviNoSubloginCustomerId must have a value.");
            }

            if (string.IsNullOrEmpty(masterCustomerId))
            {
                throw new ArgumentNullException("ObviNoSubloginMasterCustomerId must have a value.");
            }
            
            var apiResponse = ObviNoSublogin.Convert(_url, _sessionId, toObvinoSubloginCustomerId, masterCustomerId);

            return Helper.HandleResponse<Boolean>(apiResponse, id);
        }


        #endregion ObviNoSublogins

        #region Customer Credit

        /// <summary>
        /// Probes by listing every customer credit, so on a large store the probe itself returns a
        /// large reply. AllCustomerXMLPushFields calls it to decide whether to add a CustomerCredit
        /// field.
        /// </summary>
        public bool IsCustomerCreditEnabled()
        {
            TraceWriter.Write("IsCustomerCreditEnabled()");
            // Try to list credits
            // if it fails, CustomerCredit isn't installed
            try
            {
                CustomerCreditList();
                TraceWriter.Write("CustomerCredit module found.");
                return true;
            }
            catch (Exception e)
            {
                TraceWriter.Write("CustomerCredit module not found.");
                TraceWriter.Write(e.Message);
                return false;
            }
        }

        public double GetCustomerCredit(string customer_id)
        {
            string id = string.Format("GetCustomerCredit() - CustomerCredit.GetCredit({0})", customer_id);
            var apiResponse = CustomerCredit.GetCredit(_url, _sessionId, customer_id);
            return Helper.HandleResponse<double>(apiResponse, id);
        }

        public bool SetCustomerCredit(string customer_id, double amount)
        {
            string id = string.Format("SetCustomerCredit() - CustomerCredit.SetCredit({0}, {1})", customer_id, amount);
            var apiResponse = CustomerCredit.SetCredit(_url, _sessionId, customer_id, amount);
            return Helper.HandleResponse<Boolean>(apiResponse, id);
        }

        /// <summary>
        /// Increase and Decrease take the customer id as an int, while Get and Set take it as a
        /// string.
        /// </summary>
        public bool IncreaseCustomerCredit(int customer_id, double amount)
        {
            string id = string.Format("IncreaseCustomerCredit() - CustomerCredit.IncreaseCredit({0}, {1})", customer_id, amount);
            var apiResponse = CustomerCredit.IncreaseCredit(_url, _sessionId, customer_id, amount);
            return Helper.HandleResponse<Boolean>(apiResponse, id);
        }

        public bool DecreaseCustomerCredit(int customer_id, double amount)
        {
            string id = string.Format("DecreaseCustomerCredit() - CustomerCredit.DecreaseCredit({0}, {1})", customer_id, amount);
            var apiResponse = CustomerCredit.DecreaseCredit(_url, _sessionId, customer_id, amount);
            return Helper.HandleResponse<Boolean>(apiResponse, id);
        }

        public CustomerCredit[] CustomerCreditList()
        {
            string id = string.Format("CustomerCreditList() - CustomerCredit.List()");
            var apiResponse = CustomerCredit.List(_url, _sessionId);
            return Helper.HandleResponse<CustomerCredit[]>(apiResponse, id);
        }

        #endregion

        #region Multi Calls
        /// <summary>
        /// Sends the calls in chunks through Customer.MultiCall and returns all results in call
        /// order. When the server rejects a chunk with the exact message "Request Entity Too
        /// Large", the chunk size is halved and the same front of the queue is retried; any other
        /// exception propagates. Example: 250 calls with chunkSize 100 send 100; if that is too
        /// large, 50 are retried, and later chunks stay at 50. Only each CustomerCall's call
        /// payload is sent; its id is not used here.
        /// </summary>
        public object[] CustomerMultiCall(IList<CustomerCall> calls, int chunkSize)
        {
            TraceWriter.Write(string.Format("CustomerMultiCall - Found {0} records to upload.   ChunkSize: {1}", calls.Count, chunkSize));

            List<object> entries = new List<object>();

            // Make two copies at the outset, one of all the calls (and ids) that
            // we want to push up to magento, and a second "junk" copy which can
            // shrink if the individual groups that we broke it down into were
            // too large for the Magento Server to accept.
            int modifiedChunkSize = chunkSize;
            // The payloads are copied into a new list so removing sent calls does not change the
            // caller's list.
            List<object> totalCallList = new List<object>();
            foreach (CustomerCall call in calls)
            {
                totalCallList.Add(call.call);
            }


            while (totalCallList.Count > 0)
            {
                TraceWriter.Write(string.Format("MultiCall count is greater than 0: {0}", totalCallList.Count));
                // (re)create the list
                List<object> listToSend = new List<object>();


                // GetRange returns a copy of the first modifiedChunkSize calls, leaving
                // totalCallList untouched until the send succeeds.
                if (totalCallList.Count > modifiedChunkSize)
                {
                    TraceWriter.Write(string.Format("multicall Count ({0}) greater than chunk size ({1})", totalCallList.Count, modifiedChunkSize));
                    // Create the chunk of calls
                    listToSend = totalCallList.GetRange(0, modifiedChunkSize);
                }
                else
                {
                    TraceWriter.Write(string.Format("multicall Count ({0}) not greater than chunk size ({1})", totalCallList.Count, modifiedChunkSize));
                    // listToSend refers to totalCallList itself here; setting modifiedChunkSize to
                    // the remaining count makes the RemoveRange after success empty the list and
                    // end the loop.
                    listToSend = totalCallList;

                    // If we drop to this block of code, it means we have no more multicalls to make
                    // after this has been completed, and we can drop the chunk size to the
                    // exact amount we need here, not larger.
                    modifiedChunkSize = totalCallList.Count;
                }
                try
                {
                    TraceWriter.Write(string.Format("Attempting Multicall with size of: {0}", listToSend.Count));
                    // ToArray sends a snapshot of the chunk; the results are appended to entries
                    // in the order the server returns them.
                    var retvals = Customer.MultiCall(_url, _sessionId, listToSend.ToArray());
                    TraceWriter.Write("Returned result, add return value to list, reduce group");
                    
                    // Success on the call, add the return value...
                    foreach (var retval in retvals)
                    {
                        entries.Add(retval);
                    }                    
                    // Calls are removed only after a successful send, so a retry after shrinking
                    // resends the same front calls.
                    totalCallList.RemoveRange(0, modifiedChunkSize);
                }
                catch (Exception e)
                {
                    // Only an XmlRpcServerException with exactly this message shrinks the chunk.
                    // Any other exception goes on to the caller.
                    if (e is XmlRpcServerException && ((XmlRpcServerException)e).Message == "Request Entity Too Large")
                    {
                        TraceWriter.Write("Request Entity Too Large - decreasing chunk size...");
                        // Not much we can do right here...
                        // Halve the current chunk size and try again.
                        // Chunk size can't go below one.
                        if (modifiedChunkSize > 1)
                        {
                            // Integer halving: 100 becomes 50, 5 becomes 2, 3 becomes 1. Once the
                            // size is 1, another oversize reply throws instead of retrying.
                            modifiedChunkSize = modifiedChunkSize / 2;
                            TraceWriter.Write(string.Format("Chunk size set to {0}.", modifiedChunkSize));
                        }
                        else
                        {
                            throw new Exception("Chunk size == 0");
                        }
                    }
                    else
                    {
                        // throw without an argument keeps the exception's stack trace.
                        throw;
                    }
                }
            }
            return entries.ToArray();
        }

        /// <summary>
        /// Rewrites each address call before sending: it takes the address struct from the call's
        /// arguments, drops Customer_Address_Id, joins streetline1-4 into street with
        /// Environment.NewLine, fills region_id through SetCustomerAddressRegionId, and rebuilds
        /// the call as [method, [call.id, struct]]. Calls whose payload or argument list is not an
        /// array are dropped without notice. Sending then uses the same chunk-and-halve loop as
        /// CustomerMultiCall, through CustomerAddress.MultiCall.
        /// </summary>
        public object[] CustomerAddressMultiCall(IList<CustomerAddressCall> calls, int chunkSize)
        {
            TraceWriter.Write(string.Format("CustomerAddressMultiCall - Found {0} records to upload.  ChunkSize: {1}", calls.Count, chunkSize));

            List<object> entries = new List<object>();

            int modifiedChunkSize = chunkSize;
            List<object> totalCallList = new List<object>();


                foreach (CustomerAddressCall call in calls)
                {
                    if (call.call is Array)
                    {
                        // The payload must be an object[] of [method name, argument array]; the
                        // casts throw InvalidCastException for other array types.
                        object[] callArray = (object[])call.call;
                        // The method name is the first element's string form and is kept unchanged
                        // in the rebuilt call.
                        string methodName = callArray.First().ToString();
                        object args = callArray[1];

                        if (args is Array)
                        {
                            object[] argArray = (object[])args;
                            XmlRpcStruct original = new XmlRpcStruct();
                            // The struct is taken from the first argument if it is an
                            // XmlRpcStruct, else from the second; when neither is, an empty struct
                            // is used, so the rebuilt call carries only an empty street.
                            if (argArray[0] != null && argArray[0] is XmlRpcStruct)
                            {
                                original = (XmlRpcStruct)argArray[0];
                            }
                            else if (argArray[1] != null && argArray[1] is XmlRpcStruct)
                            {
                                original = (XmlRpcStruct)argArray[1];
                            }

                            string streets = string.Empty;
                            // The struct is changed in place, so the caller's struct objects lose
                            // these keys. Removing an absent key does nothing, and the key match
                            // is case-sensitive.
                            original.Remove("Customer_Address_Id");
                            if (original.ContainsKey("streetline1"))
                            {
                                streets += original["streetline1"];
                                original.Remove("streetline1");
                            }
                            if (original.ContainsKey("streetline2"))
                            {
                                // Example: streetline1 "1 Main St" and streetline2 "Unit 4" give
                                // street "1 Main St" + NewLine + "Unit 4"; a streetline2 without a
                                // streetline1 gives a street that starts with NewLine.
                                streets += Environment.NewLine + original["streetline2"];
                                original.Remove("streetline2");
                            }
                            if (original.ContainsKey("streetline3"))
                            {
                                streets += Environment.NewLine + original["streetline3"];
                                original.Remove("streetline3");
                            }
                            if (original.ContainsKey("streetline4"))
                            {
                                streets += Environment.NewLine + original["streetline4"];
                                original.Remove("streetline4");
                            }
                            // street is always written, as an empty string when no streetline keys
                            // exist, replacing any street value already in the struct.
                            original["street"] = streets;
                            // The lookup runs after street is set, using the RegionHelper bound to
                            // the current session.
                            original = SetCustomerAddressRegionId(original);

                            // Whatever the argument list was, the sent arguments are call.id
                            // followed by the struct: a create call built as [struct] by
                            // CreateCustomerAddressMultiCall becomes [call.id, struct], and an
                            // update call's int id is replaced by call.id.
                            totalCallList.Add(new object[] { methodName, new object[] { call.id, original } });
                        }
                    }
                }


                while (totalCallList.Count > 0)
                {
                    // (re)create the list
                    List<object> listToSend = new List<object>();

                    if (totalCallList.Count > modifiedChunkSize)
                    {
                        // Create the chunk of calls
                        listToSend = totalCallList.GetRange(0, modifiedChunkSize);
                    }
                    else
                    {
                        listToSend = totalCallList;

                        // If we drop to this block of code, it means we have no more multicalls to make
                        // after this has been completed, and we can drop the chunk size to the
                        // exact amount we need here, not larger.
                        modifiedChunkSize = totalCallList.Count;
                    }
                    try
                    {
                        var retvals = CustomerAddress.MultiCall(_url, _sessionId, listToSend.ToArray());

                        foreach (var retval in retvals)
                        {
                            entries.Add(retval);
                        }
                        totalCallList.RemoveRange(0, modifiedChunkSize);
                    }
                    catch (Exception e)
                    {
                        if (e is XmlRpcServerException && ((XmlRpcServerException)e).Message == "Request Entity Too Large")
                        {
                            TraceWriter.Write("Request Entity Too Large - decreasing chunk size...");
                            // Not much we can do right here...
                            // Halve the current chunk size and try again.
                            // Chunk size can't go below one.
                            if (modifiedChunkSize > 1)
                            {
                                modifiedChunkSize = modifiedChunkSize / 2;
                                TraceWriter.Write(string.Format("Chunk size set to {0}.", modifiedChunkSize));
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
            return entries.ToArray();
        }

        /// <summary>
        /// Builds one multicall entry as [method name, argument array]; CustomerMultiCall sends
        /// entries of this shape.
        /// </summary>
        public object[] CreateCustomerMultiCall(XmlRpcStruct customer)
        {
            TraceWriter.Write("CreateCustomerMultiCall()");
            object[] args = new object[] { customer };
            return new object[] { "customer.create", args };
        }

        /// <summary>
        /// Same shape for an address create; CustomerAddressMultiCall later puts call.id in front
        /// of the struct.
        /// </summary>
        public object[] CreateCustomerAddressMultiCall(XmlRpcStruct customerAddress)
        {
            TraceWriter.Write("CreateCustomerAddressMultiCall()");
            object[] args = new object[] { customerAddress };
            return new object[] { "customer_address.create", args };
        }

        /// <summary>
        /// Moves customer_id out of the struct into the first argument as an int. Example:
        /// {customer_id: "17", email: ...} becomes ["customer.update", [17, {email: ...}]]. The
        /// caller's struct is changed, so the id is gone from it afterwards; an absent or
        /// non-integer id throws.
        /// </summary>
        public object[] UpdateCustomerMultiCall(XmlRpcStruct customer)
        {
            TraceWriter.Write("UpdateCustomerMultiCall()");
            if (customer.ContainsKey("customer_id"))
            {
                int id;
                if (int.TryParse(customer["customer_id"].ToString(), out id))
                {
                    customer.Remove("customer_id");
                    object[] args = new object[] { id, customer };
                    return new object[] { "customer.update", args };
                }
                else
                {
                    TraceWriter.WriteError("UpdateCustomerMultiCall() - Unable to parse customer_id");
                    throw new Exception("Unable to parse customer_id");
                }
            }
            else
            {
                TraceWriter.WriteError("UpdateCustomerMultiCall() - Customer object does not contain customer_id");
                throw new Exception("Customer object does not contain customer_id");
            }
        }

        /// <summary>
        /// Unlike UpdateCustomerMultiCall, customer_address_id stays inside the struct;
        /// CustomerAddressMultiCall later removes Customer_Address_Id, a key differing by case, and
        /// replaces this int with call.id.
        /// </summary>
        public object[] UpdateCustomerAddressMultiCall(XmlRpcStruct customerAddress)
        {
            TraceWriter.Write("UpdateCustomerAddressMultiCall()");
            if (customerAddress.ContainsKey("customer_address_id"))
            {
                int id;
                if (int.TryParse(customerAddress["customer_address_id"].ToString(), out id))
                {
                    object[] args = new object[] { id, customerAddress };
                    return new object[] { "customer_address.update", args };
                }
                else
                {
                    TraceWriter.WriteError("UpdateCustomerAddressMultiCall() - Unable to parse customer_address_id");
                    throw new Exception("Unable to parse customer_address_id");
                }
            }
            else
            {
                TraceWriter.WriteError("UpdateCustomerAddressMultiCall() - CustomerAddress object does not contain customer_address_id");
                throw new Exception("Customer Address object does not contain customer_address_id");
            }
        }

        #endregion

        #region Item Downloads

        public object[] MasterItemDownload(int limit = int.MaxValue, int page = 1)
        {
            string id = "GetMasterItemDowload()";

            // limit and page are passed through; GetMasterItems pages with them.
            var apiResponse = CatalogProduct.MasterItemDownload(_url, _sessionId, limit, page);
            return Helper.HandleResponse<object[]>(apiResponse, id);
        }

        public object[] CategoryItemDownload(int limit = int.MaxValue, int page = 1)
        {
            string id = "GetCategoryItemDownload()";
            var apiResponse = CatalogProduct.CategoryItemDownload(_url, _sessionId, limit, page);
            return Helper.HandleResponse<object[]>(apiResponse, id);
        }

        public string[] GetAllAttributeCodes()
        {
            string id = "GetAllAttributeCodes()";
            // Besides listing codes, AreMassItemDownloadsEnabled uses this call as a probe.
            var apiResponse = CatalogProduct.GetAllAttributeCodes(_url, _sessionId);
            return Helper.HandleResponse<string[]>(apiResponse, id);
        }

        /// <summary>
        /// All attribute codes except tier_price and group_price, plus a fixed set of extra fields,
        /// sorted. AddRange does not check for overlap, so an extra field the server also returned
        /// as a code would appear twice.
        /// </summary>
        private List<string> MasterItemDownloadFields()
        {
            List<string> fields = new List<string>();
            // Get all of the attributes
            string[] attributeCodes = GetAllAttributeCodes();

            // Always try to grab these fields (if we know of them)
            string[] additionalAttributes = { "qty", "is_in_stock", "attribute_set", "attribute_set_id", "product_id", "website_ids", "categories", "type" };
            string[] excludedFields = { "tier_price", "group_price" };

            foreach (string attributeCode in attributeCodes)
            {
                // Skip the tier and group price fields
                if (!excludedFields.Contains(attributeCode))
                {
                    fields.Add(attributeCode);
                }
            }

            // tack on all the extra fields
            fields.AddRange(additionalAttributes);

            // sort alpha
            fields.Sort();

            return fields;

        }

        /// <summary>
        /// The five category_level columns match the five hierarchy levels
        /// XmlDocumentCategoryItemDownload can write.
        /// </summary>
        private static List<string> CategoryItemDownloadFields()
        {
            List<string> fields = new List<string>();

            fields.Add("product_id");
            fields.Add("sku");
            fields.Add("category_ids");
            fields.Add("categories");
            fields.Add("category_level_1");
            fields.Add("category_level_2");
            fields.Add("category_level_3");
            fields.Add("category_level_4");
            fields.Add("category_level_5");
            return fields;
        }

        /// <summary>
        /// Any exception from GetAllAttributeCodes reads as not enabled; XmlDocumentPullMetaData
        /// uses this to decide whether to describe the two mass download data types.
        /// </summary>
        private bool AreMassItemDownloadsEnabled()
        {
            TraceWriter.Write("AreMassItemDownloadsEnabled()");
            try
            {
                GetAllAttributeCodes();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Pages through MasterItemDownload until a page is short, a row repeats one already kept,
        /// or max rows are kept. Example: max 2,500 gives limit 1,000; pages 1 and 2 add 1,000 rows
        /// each, and page 3 stops after 500 more.
        /// </summary>
        public object[] GetMasterItems(int max = int.MaxValue)
        {
            // setup the limit to be a reasonably sized chunk (if less than 1000)
            // eventually the code will keep getting more data from Magento until it is
            // out of data
            int limit = Math.Min(max, 1000);

            List<object> records = new List<object>();
            bool isFinished = false;
            int page = 1;
            while (!isFinished)
            {
                // page++ sends the current page and then advances, so the first request is page 1.
                var results = MasterItemDownload(limit, page++);

                foreach (var result in results)
                {
                    // Every new row is compared with all kept ones by MassDownloadComparer, so
                    // this check grows with the square of the rows kept.
                    if (records.Count < max)
                    {
                        // Make sure this is not a duplicate of a previous
                        // record.  This usually happens when we hit 
                        // the end of the list of items (ie: never 
                        // Will return smaller than the limit
                        if (!records.Contains(result, new MassDownloadComparer()))
                        {
                            records.Add(result);
                        }
                        else
                        {
                            isFinished = true;
                            break;
                        }
                    }
                    else
                    {
                        isFinished = true;
                        break;
                    }
                }
                // A page shorter than limit, including an empty one, ends the loop; a last page of
                // exactly limit rows costs one more request, which an empty or repeated reply then
                // ends.
                if (results.Count() < limit)
                {
                    isFinished = true;
                }

            }
            return records.ToArray();
        }

        public object[] GetCategoryItems(int max = int.MaxValue)
        {

            // Don't use the max as the limit
            // because we are getting the category 
            // back, and Magento puts each category
            // into a different line
            // 1 |Settlements> Sound Dampening > To Order
            // 2 |Settlements> Sound Dampening > Cabins. Doors, walls, seats

            // if we use the "limit" for the number of calls
            // we know we can get the num of full records
            // back, but we won't get full records back
            // as we'll just get rows from categories,
            // and then we would run dry
            int limit = 2000;
            // max counts returned rows here, and each row is one product-category line, so max
            // limits lines rather than products.
            List<object> records = new List<object>();
            bool isFinished = false;
            int page = 1;
            while (!isFinished)
            {
                var results = CategoryItemDownload(limit, page++);

                foreach (var result in results)
                {
                    if (records.Count < max)
                    {
                        // Make sure this is not a duplicate of a previous
                        // record.  This usually happens when we hit 
                        // the end of the list of items (ie: never 
                        // Will return smaller than the limit
                        if (!records.Contains(result, new MassDownloadComparer()))
                        {
                            records.Add(result);
                        }
                        else
                        {
                            isFinished = true;
                            break;
                        }
                    }
                    else
                    {
                        isFinished = true;
                        break;
                    }
                }
                if (results.Count() < limit)
                {
                    isFinished = true;
                }

            }
            return records.ToArray();
        }

        #endregion





        #region XML DOCUMENT METHODS

        #region FIELD METHODS

        /// <summary>
        /// Union removes exact duplicates while keeping first-seen order, and Sort then orders the
        /// result; a server code differing only in case from a property name stays as a second
        /// entry.
        /// </summary>
        public List<string> GetAllProductProperties()
        {
            List<string> productAttributeCodes = this.ProductAttributeCodes;
            List<string> properties = Helper.GetProperties<CatalogProduct>();
            List<string> ret = productAttributeCodes.Union(properties).ToList();
            ret.Sort();
            return ret;
        }

        public static List<string> GetAllShipmentProperties()
        {
            // Static because it only reflects over model types; the union covers the property
            // names of both the list and the info shipment types.
            List<string> shipmentProperties = Helper.GetProperties<Shipment>();
            List<string> shipmentInfoProperties = Helper.GetProperties<ShipmentInfo>();
            List<string> ret = shipmentProperties.Union(shipmentInfoProperties).ToList();
            ret.Sort();
            return ret;
        }

        /// <summary>
        /// Collects OrderProduct property names, then CatalogProduct's, then server attribute
        /// codes, skipping exact duplicates, and sorts them. Reading ProductAttributeCodes may
        /// trigger the attribute set and attribute list calls.
        /// </summary>
        public List<string> GetAllOrderProductProperties()
        {
            List<string> fields = new List<string>();
            List<string> orderProductProperties = Helper.GetProperties<OrderProduct>();
            foreach (string orderProductProperty in orderProductProperties)
            {
                if (!fields.Contains(orderProductProperty))
                {
                    fields.Add(orderProductProperty);
                }
            }

            List<string> catalogProductProperties = Helper.GetProperties<CatalogProduct>();
            foreach (string catalogProductProperty in catalogProductProperties)
            {
                if (!fields.Contains(catalogProductProperty))
                {
                    fields.Add(catalogProductProperty);
                }
            }

            List<string> productAttributes = this.ProductAttributeCodes;
            foreach (string productAttribute in productAttributes)
            {
                if (!fields.Contains(productAttribute))
                {
                    fields.Add(productAttribute);
                }
            }

            fields.Sort();
            return fields;
        }

        private List<string> AllCustomerXMLPushFields()
        {
            List<string> ret = Customer.GetPushFields();
            // Adds CustomerCredit only when the credit listing succeeds, which costs a full credit
            // list call each time.
            if (this.IsCustomerCreditEnabled())
            {
                ret.Add("CustomerCredit");
            }
            return ret;
        }
        /// <summary>
        /// Prefers the server's customer attribute list plus "password", sorted. If that call
        /// throws, it falls back to AllCustomerXMLPushFields in lower case, so "CustomerCredit"
        /// becomes "customercredit".
        /// </summary>
        public List<string> CustomerBatchXMLPushFields()
        {
            try
            {
                string[] attributes = GetCustomerAttributes();
                List<string> attributesList = attributes.ToList();
                attributesList.Add("password");
                attributesList.Sort();
                return attributesList;
            }
            catch (Exception e)
            {
                TraceWriter.WriteError(e.Message);
                TraceWriter.Write("Error with CustomerDataExtension... not installed?");
                return AllCustomerXMLPushFields().ConvertAll(d => d.ToLower());
            }
        }

        /// <summary>
        /// Starts from the server's address attributes, removes a fixed set of names such as
        /// created_at, entity_id, the vat_ fields and street, and adds Customer_Address_Id, the two
        /// default flags and streetline1-4; CustomerAddressMultiCall later folds streetline1-4 into
        /// street and drops Customer_Address_Id before sending. Removing an absent name does
        /// nothing. If the attribute call throws, the fixed AddressBatchXMLPushFields list is
        /// returned.
        /// </summary>
        public List<string> CustomerAddressBatchXMLPushFields()
        {
            try
            {
                string[] attributes = GetCustomerAddressAttributes();
                List<string> attributesList = attributes.ToList();
                attributesList.Remove("attribute_set_id");
                attributesList.Remove("created_at");
                attributesList.Remove("entity_id");
                attributesList.Remove("entity_type_id");
                attributesList.Remove("increment_id");
                attributesList.Remove("parent_id");
                attributesList.Remove("street");
                attributesList.Remove("updated_at");
                attributesList.Remove("vat_is_valid");
                attributesList.Remove("vat_request_id");
                attributesList.Remove("vat_request_date");
                attributesList.Remove("vat_request_success");
                attributesList.Remove("vat_id");
                attributesList.Add("Customer_Address_Id");
                attributesList.Add("is_default_billing");
                attributesList.Add("is_default_shipping");
                attributesList.Add("streetline1");
                attributesList.Add("streetline2");
                attributesList.Add("streetline3");
                attributesList.Add("streetline4");

                attributesList.Sort();
                return attributesList;
            }
            catch
            {
                TraceWriter.Write("Error with CustomerDataExtension... not installed?");
                return AddressBatchXMLPushFields();
            }
        }

        /// <summary>
        /// Fixed fallback list, returned unsorted, unlike the server-based list.
        /// </summary>
        public List<string> AddressBatchXMLPushFields()
        {
            return new List<string>() { "city"
                , "company"
                , "country_id"
                , "Customer_Address_Id"
                , "fax"
                , "firstname"
                , "lastname"
                , "middlename"
                , "postcode"
                , "prefix"
                , "region_id"
                , "region"
                , "streetline1"
                , "streetline2"
                , "streetline3"
                , "streetline4"
                , "suffix"
                , "telephone"
                , "is_default_billing"
                , "is_default_shipping"
            };
        }

        /// <summary>
        /// Fixed header fields for the Sales Order import view in XmlDocumentPushMetaData.
        /// </summary>
        string[] SalesOrderXMLPushFields()
        {
            return new string[] { "increment_id"
                , "OrderNumberReference"
                , "NewMagentoStatus"
                , "AccpacTrackingNumber"
                , "Comment"
                , "Notify"
            };
        }

        /// <summary>
        /// Combines a fixed field list, every server attribute code not already present ignoring
        /// case, and every media_image attribute code not already present by exact match, then
        /// sorts. Example: attribute code "Name" is skipped because "name" is listed, while a media
        /// field "Image" would be added beside "image" since that second check is case-sensitive.
        /// </summary>
        public string[] ItemBatchXMLPushFields()
        {
            List<string> fields = new List<string>() 
            { "sku"
                , "product_id"
                , "store"
                , "websites"
                , "name"
                , "description"
                , "short_description"
                , "weight"
                , "status"
                , "country_of_manufacture"
                , "price"
                , "special_price"
                , "cost"
				, "msrp"
				, "msrp_enabled"
				, "msrp_display_actual_price_type"				
                , "meta_title"
                , "meta_keyword"
                , "meta_description"
                , "type"
                , "qty"
                , "min_qty"
                , "use_config_min_qty"
                , "is_qty_decimal"
                , "backorders"
                , "use_config_backorders"
                , "min_sale_qty"
                , "use_config_min_sale_qty"
                , "max_sale_qty"
                , "use_config_max_sale_qty"
                , "is_in_stock"
                , "low_stock_date"
                , "notify_stock_qty"
                , "use_config_notify_stock_qty"
                , "manage_stock"
                , "use_config_manage_stock"
                , "stock_status_changed_auto"
                , "qty_increments"
                , "use_config_qty_increments"
                , "enable_qty_increments"
                , "use_config_enable_qty_increments"
                , "type_id"
                , "stock_status_changed_automaticallly"
                , "use_config_enable_qty_inc"
                , "categories"
                , "image"
                , "image_label"
                , "small_image"
                , "small_image_label"
                , "thumbnail"
                , "thumbnail_label"
                , "media_gallery"
                , "attribute_set"
                , "simples_skus"
				, "configurable_attributes"
				, "grouped_skus"
				, "magmi_delete"
            };
            // Reading ProductAttributeCodes may trigger the attribute set calls on first read.
            foreach (string productAttributeCode in this.ProductAttributeCodes)
            {
                if (!fields.Any(pa => pa.Equals(productAttributeCode, StringComparison.OrdinalIgnoreCase)))
                {
                    fields.Add(productAttributeCode);
                }
            }
            
            // GetMediaImageFields returns an empty list on any error, so a failed attribute call
            // just adds no media fields.
            List<string> mediaImageFields = GetMediaImageFields();
            TraceWriter.Write("Found media_image fields: " + string.Join(", ", mediaImageFields.ToArray()));
            foreach (string mediaImageField in mediaImageFields)
            {
                if (!fields.Any(pa => pa.Equals(mediaImageField, StringComparison.Ordinal)))
                {
                    fields.Add(mediaImageField);
                }
            }

            fields.Sort();

            return fields.ToArray();
        }

        /// <summary>
        /// Collects codes of attributes whose FrontendInput is exactly "media_image"; any exception
        /// leaves the list as built so far, possibly empty.
        /// </summary>
        public List<string> GetMediaImageFields()
        {
            List<string> ret = new List<string>();
            try
            {
                var productAttributes = this.GetAllProductAttributes();
                foreach (var productAttribute in productAttributes)
                {
                    if (productAttribute.FrontendInput == "media_image")
                    {
                        ret.Add(productAttribute.AttributeCode);
                    }
                }
            }
            catch
            {
            }
            return ret;
        }

        /// <summary>
        /// Field names for the ItemBatchTierPrice child view in XmlDocumentPushMetaData.
        /// </summary>
        string[] ItemBatchTierPriceXMLPushFields()
        {
            return new string[] 
                { "customer_group_id"
                , "price"
                , "qty"
                };
        }

        /// <summary>
        /// Field names for the ItemBatchGroupPrice child view in XmlDocumentPushMetaData.
        /// </summary>
        string[] ItemBatchGroupPriceXMLPushFields()
        {
            return new string[]
                { "group"
                , "price"
                , "website_id"
                };
        }

        #endregion

        #region FIELD DETERMINATION

        /// <summary>
        /// Builds the &lt;MetaData&gt; document listing, per data type, the fields each record can
        /// carry. customHeaderFields and customDetailFields must not be null, because Count() is
        /// called on them; each custom header name is added to the Order and CreditMemo records and
        /// each detail name to OrderDetail and CreditMemoItem. Building it makes several server
        /// calls: attribute sets and codes, the mass download probe and the payment transaction
        /// probe.
        /// </summary>
        public string XmlDocumentPullMetaData(string[] customHeaderFields, string[] customDetailFields)
        {
            TraceWriter.Write("XmlDocumentPullMetaData()");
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

            List<string> customerProperties = Helper.GetProperties<Customer>();
            List<string> customerAddressProperties = Helper.GetProperties<CustomerAddress>();
            List<string> itemProperties = this.GetAllProductProperties();
            List<string> itemTierPriceProperties = Helper.GetProperties<ProductTierPrice>();
            List<string> orderProperties = Helper.GetProperties<SalesOrder>();
            List<string> orderDetailProperties = this.GetAllOrderProductProperties();
            List<string> productCustomOptionAdditionalFieldsProperties = Helper.GetProperties<ProductCustomOptionAdditionalField>();
            List<string> orderPaymentProperties = Helper.GetProperties<Payment>();
            List<string> orderPaymentAdditionalInformationProperties = Helper.GetProperties<AdditionalInformation>();
            // AdditionalInformation is the field name under which XmlDocumentOrder writes the
            // joined AuthorizeNetFields in each payment record.
            orderPaymentProperties.Add("AdditionalInformation");

            List<string> paymentTransactionProperties = Helper.GetProperties<PaymentTransaction>();

            List<string> shipmentProperties = GetAllShipmentProperties();
            List<string> shipmentDetailProperties = Helper.GetProperties<ShipmentItem>();
            List<string> shipmentTracksProperties = Helper.GetProperties<ShipmentTrackingNumber>();
            List<string> shipmentCommentsProperties = Helper.GetProperties<ShipmentComment>();

            List<string> invoiceProperties = Helper.GetProperties<Invoice>();
            List<string> invoiceDetailProperties = Helper.GetProperties<InvoiceItem>();
            List<string> invoiceCommentsProperties = Helper.GetProperties<InvoiceComment>();

            List<string> creditMemoProperties = Helper.GetProperties<CreditMemo>();
            List<string> creditMemoDetailProperties = Helper.GetProperties<CreditMemoItem>();
            List<string> creditMemoCommentsProperties = Helper.GetProperties<CreditMemoComment>();

            // Custom names are appended without a duplicate check; for Order the Union calls below
            // later drop exact repeats, while for CreditMemo they stay.
            foreach (string header in customHeaderFields)
            {
                orderProperties.Add(header);
                creditMemoProperties.Add(header);
            }

            foreach (string detail in customDetailFields)
            {
                orderDetailProperties.Add(detail);
                creditMemoDetailProperties.Add(detail);
            }

            using (StringWriter sw = new Utf8StringWriter())
            {
                using (XmlTextWriter xml = new XmlTextWriter(sw))
                {
                    xml.WriteStartDocument();
                    xml.WriteStartElement("MetaData");

                    xml.WriteStartElementWithAttributeString("DataType", "name", "Customer");

                    // Record elements are nested: CustomerAddress opens inside Customer, and the
                    // three WriteEndElement calls close CustomerAddress, Customer and the DataType
                    // in that order.
                    xml.WriteStartElementWithAttributeString("Record", "name", "Customer");
                    xml.WriteRecordFieldList(customerProperties);

                    // Customer Address is written directly below Customer
                    // in the same group...
                    xml.WriteStartElementWithAttributeString("Record", "name", "CustomerAddress");
                    xml.WriteRecordFieldList(customerAddressProperties);

                    xml.WriteEndElement();
                    xml.WriteEndElement();
                    xml.WriteEndElement();

                    xml.WriteStartElementWithAttributeString("DataType", "name", "Item");

                    xml.WriteStartElementWithAttributeString("Record", "name", "Item");
                    xml.WriteRecordFieldList(itemProperties, "", new List<string>() { "tier_price" });


                    // ItemTierPrice is nested inside the Item record the same way.
                    xml.WriteStartElementWithAttributeString("Record", "name", "ItemTierPrice");
                    xml.WriteRecordFieldList(itemTierPriceProperties);
                    xml.WriteEndElement();
                    xml.WriteEndElement();
                    xml.WriteEndElement();

                    #region Item Mass Download


                    // The two mass download data types are described only when the attribute code
                    // call succeeds.
                    if (this.AreMassItemDownloadsEnabled())
                    {
                        xml.WriteStartElementWithAttributeString("DataType", "name", "RAPIDWebSyncItemMaster");
                        xml.WriteStartElementWithAttributeString("Record", "name", "RAPIDWebSyncItemMaster");
                        xml.WriteRecordFieldList(this.MasterItemDownloadFields());
                        xml.WriteEndElement();
                        xml.WriteEndElement();

                        xml.WriteStartElementWithAttributeString("DataType", "name", "RAPIDWebSyncItemCategory");
                        xml.WriteStartElementWithAttributeString("Record", "name", "RAPIDWebSyncItemCategory");
                        xml.WriteRecordFieldList(CategoryItemDownloadFields());
                        xml.WriteEndElement();
                        xml.WriteEndElement();
                    }

                    #endregion


                    xml.WriteStartElementWithAttributeString("DataType", "name", "Order");

                    xml.WriteStartElementWithAttributeString("Record", "name", "Order");
                    // Current Behavior
                    // Destination source document contains any XMLREsponseHeaderFields then they are ignored... 
                    // ORDERS--- Any *Address* field is just straight from the source order... we don't roll up all the "Billing_Address_*" stuff
                    // We just look not only to the "Billing_Address_" object for the field, but also directly to the OrderInfo object, and SalesOrder object (base object)
                    // SO...
                    //      Add the rest of the header information
                    //      and when the doc comes through, verify that the field name landed
                    orderProperties = orderProperties.Union(OrderAddress.OrderSourceAddressPushFields()).ToList();

                    // add the customer_ prefix to the customer fields
                    orderProperties = orderProperties.Union(customerProperties.ConvertAll(cust => "customer_" + cust).ToList()).ToList();

                    // Add these two specific Account Code for regions
                    orderProperties.Add("Billing_Address_Region_Code");
                    orderProperties.Add("Shipping_Address_Region_Code");

                    // sort
                    orderProperties.Sort();

                    // payment_ names are added after the sort, so they follow the sorted names in
                    // their own order.
                    orderProperties = orderProperties.Union(orderPaymentProperties.ConvertAll(payment => "payment_" + payment).ToList()).ToList();


                    xml.WriteRecordFieldList(orderProperties);
                    // OrderDetail opens inside the Order record and OrderDetailOptions inside
                    // OrderDetail; the two WriteEndElement calls after the option fields close
                    // them.
                    xml.WriteStartElementWithAttributeString("Record", "name", "OrderDetail");
                    xml.WriteRecordFieldList(orderDetailProperties);

                    // Custom Options
                    xml.WriteStartElementWithAttributeString("Record", "name", "OrderDetailOptions");
                    xml.WriteRecordFieldList(productCustomOptionAdditionalFieldsProperties);
                    // Add these to the properties... make sure that they don't
                    // conflict with one of the additionalinfo properties.  
                    // the "magento" name for the product_option_value is
                    // print_value, so if product has 'value' and 'print_value'
                    // there could be a dup with the value and print_value entries
                    xml.WriteRecordFieldList(new List<string> { "value", "label", "option_type", "option_value", "print_value", "option_id", "custom_view" });
                    xml.WriteEndElement();
                    xml.WriteEndElement();




                    // Order Payment
                    xml.WriteStartElementWithAttributeString("Record", "name", "OrderPayment");
                    // OrderPayment also opens inside Order, with OrderPaymentAdditionalInformation
                    // inside it.
                    xml.WriteRecordFieldList(orderPaymentProperties);

                    xml.WriteStartElementWithAttributeString("Record", "name", "OrderPaymentAdditionalInformation");
                    xml.WriteRecordFieldList(orderPaymentAdditionalInformationProperties);
                    xml.WriteEndElement();
                    xml.WriteEndElement();

                    // This probe is a server call; OrderPaymentTransaction is listed only when it
                    // succeeds.
                    if (this.IsPaymentTransactionExtensionInstalled())
                    {
                        xml.WriteStartElementWithAttributeString("Record", "name", "OrderPaymentTransaction");
                        xml.WriteRecordFieldList(paymentTransactionProperties);
                        xml.WriteEndElement();
                    }

                    // These close the Order record and the Order DataType.
                    xml.WriteEndElement();
                    xml.WriteEndElement();

                    // Shipments
                    xml.WriteStartElementWithAttributeString("DataType", "name", "Shipment");
                    xml.WriteStartElementWithAttributeString("Record", "name", "Shipment");
                    xml.WriteRecordFieldList(shipmentProperties, "", new List<string> { "items", "tracks", "comments" });

                    xml.WriteStartElementWithAttributeString("Record", "name", "ShipmentDetail");
                    xml.WriteRecordFieldList(shipmentDetailProperties);
                    xml.WriteEndElement();

                    xml.WriteStartElementWithAttributeString("Record", "name", "ShipmentTracks");
                    xml.WriteRecordFieldList(shipmentTracksProperties);
                    xml.WriteEndElement();

                    xml.WriteStartElementWithAttributeString("Record", "name", "ShipmentComments");
                    xml.WriteRecordFieldList(shipmentCommentsProperties);
                    xml.WriteEndElement();

                    xml.WriteEndElement();
                    xml.WriteEndElement();

                    //Invoices
                    xml.WriteStartElementWithAttributeString("DataType", "name", "Invoice");
                    xml.WriteStartElementWithAttributeString("Record", "name", "Invoice");
                    xml.WriteRecordFieldList(invoiceProperties, "", new List<string> { "items" });

                    xml.WriteStartElementWithAttributeString("Record", "name", "InvoiceItem");
                    xml.WriteRecordFieldList(invoiceDetailProperties);
                    xml.WriteEndElement();

                    xml.WriteStartElementWithAttributeString("Record", "name", "InvoiceComment");
                    xml.WriteRecordFieldList(invoiceCommentsProperties);
                    xml.WriteEndElement();

                    xml.WriteEndElement();
                    xml.WriteEndElement();

                    //Credit Memos
                    xml.WriteStartElementWithAttributeString("DataType", "name", "CreditMemo");
                    xml.WriteStartElementWithAttributeString("Record", "name", "CreditMemo");
                    // These extra names match fields XmlDocumentSalesCreditMemos writes from the
                    // order: order_increment_id, customer name and email, billing_address_* and
                    // payment_*.
                    creditMemoProperties.Add("order_increment_id");
                    creditMemoProperties.Add("customer_firstname");
                    creditMemoProperties.Add("customer_lastname");
                    creditMemoProperties.Add("customer_email");
                    // Sort runs before the billing address and payment names are appended, so
                    // those stay after the sorted part.
                    creditMemoProperties.Sort();

                    var addressProperties = Helper.GetProperties<CustomerAddress>();
                    foreach (var addressProperty in addressProperties)
                    {
                        if (addressProperty != "street")
                        {
                            creditMemoProperties.Add("billing_address_" + addressProperty);
                        }
                    }
                    // street is replaced by street1 and street2, matching the two lines
                    // XmlDocumentSalesCreditMemos splits out.
                    creditMemoProperties.Add("billing_address_street1");
                    creditMemoProperties.Add("billing_address_street2");
                    foreach(string payItem in orderPaymentProperties)
                    {
                        creditMemoProperties.Add("payment_" + payItem);
                    }
                    xml.WriteRecordFieldList(creditMemoProperties, "", new List<string> { "items", "comments", "XMLResponseHeaderFields", "XMLResponseItemFields", "XMLResponseCommentFields" });

                    xml.WriteStartElementWithAttributeString("Record", "name", "CreditMemoItem");
                    xml.WriteRecordFieldList(creditMemoDetailProperties);
                    xml.WriteEndElement();

                    xml.WriteStartElementWithAttributeString("Record", "name", "CreditMemoComment");
                    xml.WriteRecordFieldList(creditMemoCommentsProperties);
                    xml.WriteEndElement();

                    xml.WriteEndElement();
                    xml.WriteEndElement();

                    xml.WriteEndDocument();

                    return sw.ToString();
                }
            }
        }

        #endregion

        #region TILO INTEGRATION UPDATES
        /// <summary>
        /// Builds the &lt;IMPORTS&gt; document: one &lt;IMPORT&gt; per import type, each with a
        /// header from WriteImportHeader and a &lt;VIEWS&gt; list. In each IMPORT the first VIEW
        /// has an empty first header argument and the others name that first view, so the second
        /// VIEW of the Customer import names Customer.
        /// </summary>
        public string XmlDocumentPushMetaData()
        {
            TraceWriter.Write("XmlDocumentPushMetaData()");
            using (StringWriter sw = new Utf8StringWriter())
            {
                using (XmlTextWriter xml = new XmlTextWriter(sw))
                {
                    xml.WriteStartDocument();
                    xml.WriteStartElement("IMPORTS");

                    // Customer Import
                    xml.WriteStartElement("IMPORT");
                    xml.WriteImportHeader(ImportTypeEnum.Customer, Realisable.Resources.eERPUpdateOperation.InsertUpdate, "Customer");
                    xml.WriteStartElement("VIEWS");

                    xml.WriteStartElement("VIEW");
                    xml.WriteViewHeader("", "Customer", "true", "Customer");
                    // The Customer view carries customer fields plus every address field prefixed
                    // "Address_", and CustomerAddress follows as its own view.
                    xml.WriteViewFields(AllCustomerXMLPushFields(), "");

                    xml.WriteViewFields(CustomerAddress.GetPushFields(), "Address_");
                    xml.WriteEndElement();

                    xml.WriteStartElement("VIEW");
                    xml.WriteViewHeader("Customer", "CustomerAddress", "false", "Customer Address");
                    xml.WriteViewFields(CustomerAddress.GetPushFields(), "");
                    xml.WriteEndElement();

                    // Each sublogin view is added only when its probe call succeeds, so building
                    // this document makes those server calls.
                    if (this.IsSubloginExtensionEnabled())
                    {
                        xml.WriteStartElement("VIEW");
                        xml.WriteViewHeader("Customer", "CustomerSublogin", "false", "Customer Sublogin");
                        xml.WriteViewFields(Sublogin.GetPushFields(), "");
                        xml.WriteEndElement();
                    }
					if (this.IsObviNoSubloginExtensionEnabled())
					{
						xml.WriteStartElement("VIEW");
						xml.WriteViewHeader("Customer", "ObviNoCustomerSublogin", "false", "ObviNo Customer Sublogin");
						xml.WriteViewFields(ObviNoSublogin.GetPushFields(), "");
						xml.WriteEndElement();
					}
					// These close the Customer import's VIEWS and IMPORT.
					xml.WriteEndElement();
                    xml.WriteEndElement();

                    // Customer Batch Import
                    xml.WriteStartElement("IMPORT");
                    xml.WriteImportHeader(ImportTypeEnum.CustomerBatch, Realisable.Resources.eERPUpdateOperation.InsertUpdate, "Customer Batch");
                    xml.WriteStartElement("VIEWS");

                    xml.WriteStartElement("VIEW");
                    xml.WriteViewHeader("", "CustomerBatch", "true", "Customer Batch");

                    // Customer_Id is appended after the list was sorted, so it ends up last; the
                    // address field list is fetched twice, once per view, each time a server call.
                    var pushFields = CustomerBatchXMLPushFields();
                    pushFields.Add("Customer_Id");
                    xml.WriteViewFields(pushFields, "");
                    xml.WriteViewFields(CustomerAddressBatchXMLPushFields(), "Address_");

                    xml.WriteEndElement();

                    xml.WriteStartElement("VIEW");
                    xml.WriteViewHeader("CustomerBatch", "CustomerAddressBatch", "false", "Customer Address Batch");
                    xml.WriteViewFields(CustomerAddressBatchXMLPushFields(), "");
                    xml.WriteEndElement();

                    xml.WriteEndElement();
                    xml.WriteEndElement();

                    // Order Import
                    xml.WriteStartElement("IMPORT");
                    // Sales Order is declared as an Update-only import, while Credit Memo and
                    // Invoice below are Insert-only and the others InsertUpdate.
                    xml.WriteImportHeader(ImportTypeEnum.SalesOrder, Realisable.Resources.eERPUpdateOperation.Update, "Sales Order");
                    xml.WriteStartElement("VIEWS");

                    xml.WriteStartElement("VIEW");
                    xml.WriteViewHeader("", "SalesOrder", "true", "Sales Order");
                    xml.WriteViewFields(this.SalesOrderXMLPushFields());
                    xml.WriteEndElement();

                    xml.WriteEndElement();
                    xml.WriteEndElement();

                    // Item Import
                    xml.WriteStartElement("IMPORT");
                    xml.WriteImportHeader(ImportTypeEnum.Item, Realisable.Resources.eERPUpdateOperation.InsertUpdate, "Item");
                    xml.WriteStartElement("VIEWS");

                    // ITEM
                    List<string> itemProperties = CatalogProduct.GetPushFields();
                    xml.WriteStartElement("VIEW");
                    xml.WriteViewHeader("", "Item", "true", "Item");
                    xml.WriteViewFields(itemProperties);
                    xml.WriteEndElement();

                    xml.WriteStartElement("VIEW");
                    xml.WriteViewHeader("Item", "ItemTierPrice", "false", "Item Tier Price");
                    xml.WriteViewFields(ProductTierPrice.GetPushFields());
                    xml.WriteEndElement();

                    xml.WriteEndElement();
                    xml.WriteEndElement();

                    // Shipment Import
                    xml.WriteStartElement("IMPORT");
                    xml.WriteImportHeader(ImportTypeEnum.Shipment, Realisable.Resources.eERPUpdateOperation.InsertUpdate, "Shipment");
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

                    //CreditMemo Import
                    xml.WriteStartElement("IMPORT");
                    xml.WriteImportHeader(ImportTypeEnum.CreditMemo, Realisable.Resources.eERPUpdateOperation.Insert, "Credit Memo");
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

                    // Invoice Import
                    xml.WriteStartElement("IMPORT");
                    xml.WriteImportHeader(ImportTypeEnum.Invoice, Realisable.Resources.eERPUpdateOperation.Insert, "Invoice");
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

                    // Item Batch Import
                    xml.WriteStartElement("IMPORT");
                    xml.WriteImportHeader(ImportTypeEnum.ItemBatch, Realisable.Resources.eERPUpdateOperation.InsertUpdate, "RAPID Web Sync Item Batch");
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

                    xml.WriteEndElement();

                    xml.WriteEndDocument();

                    return sw.ToString();
                }
            }
        }
        #endregion

        #region DATA DOWNLOAD

        /// <summary>
        /// Defaults to store "1" with an empty second value; BuildCustomerList reads only the store
        /// id.
        /// </summary>
        public string XmlDocumentCustomers()
        {
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            list.Add(new KeyValuePair<string, string>("1", ""));

            // Call the more generic function...
            return XmlDocumentCustomers(list);

        }

        /// <summary>
        /// Each customer becomes a Record with its fields and a nested CustomerAddress Records
        /// element, filled by one GetCustomerAddresses call per customer with an id; a customer
        /// without an id still gets an empty CustomerAddress element.
        /// </summary>
        public string XmlDocumentCustomers(List<KeyValuePair<string, string>> list)
        {
            TraceWriter.Write(string.Format("XmlDocumentCustomers({0})", list.Count));
            IManXmlDocument xmlDoc = new IManXmlDocument();
            XmlElement customersRecords = xmlDoc.NewRecordsElement("Customer");
            xmlDoc.AppendChild(customersRecords);

            List<Customer> customersList = BuildCustomerList(list);
            TraceWriter.Write(string.Format("Found [{0}] Customers.", customersList.Count));
            if (customersList.Count > 0)
            {
                IList<string> customerInfoProperties = Helper.GetProperties<Customer>();
                IList<string> customerAddressInfoProperties = Helper.GetProperties<CustomerAddress>();

                foreach (Customer customerInfo in customersList) //update all..
                {
                    TraceWriter.Write(string.Format("Processing Customer [{0}]", customerInfo.customer_id));
                    XmlElement customerRecordElement = xmlDoc.NewRecordElement();
                    xmlDoc.AppendFieldValueChildren(customerRecordElement, customerInfo, customerInfoProperties);

                    // Customer Address...
                    // The customerInfo TOO includes address information, but
                    // this is not one of the ones we can trust..
                    XmlElement customerAddressXMLRecordsElement = xmlDoc.NewRecordsElement("CustomerAddress");

                    if (customerInfo.customer_id != null)
                    {
                        CustomerAddress[] customerAddressListInfo = GetCustomerAddresses(customerInfo.customer_id);
                        foreach (CustomerAddress customerAddressInfo in customerAddressListInfo)
                        {
                            XmlElement customerAddressRecordElement = xmlDoc.NewRecordElement();
                            xmlDoc.AppendFieldValueChildren(customerAddressRecordElement, customerAddressInfo, customerAddressInfoProperties);
                            customerAddressXMLRecordsElement.AppendChild(customerAddressRecordElement);
                        }
                    }

                    customerRecordElement.AppendChild(customerAddressXMLRecordsElement);

                    customersRecords.AppendChild(customerRecordElement);
                }
            }
            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Exports every product in AllProducts with one Field per attribute code and
        /// CatalogProduct property, plus nested ItemTierPrice records. Each product costs
        /// EnsureProduct's one or two info calls and a tier price call, besides the cached list and
        /// attribute calls.
        /// </summary>
        public string XmlDocumentCatalogProducts()
        {
            TraceWriter.Write("XmlDocumentCatalogProducts()");
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            XmlDeclaration xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
            xmlDoc.AppendChild(xmldecl);

            XmlElement rootElementRecords = NewRecordsNode(xmlDoc, "Item");
            xmlDoc.AppendChild(rootElementRecords);

            // Reading AllProducts and ProductAttributeCodes may make their first server calls
            // here.
            CatalogProduct[] catalogProductList = this.AllProducts;
            List<string> productAttributes = new List<string>(this.ProductAttributeCodes);
            List<string> catalogProductInfoProperties = Helper.GetProperties<CatalogProduct>();
            productAttributes.AddRange(catalogProductInfoProperties);

            // Distinct drops names that are both an attribute code and a property; tier_price and
            // group_price are taken out of the flat field list, and tier prices appear as nested
            // records below.
            productAttributes = productAttributes.Distinct().ToList();
            productAttributes.Remove("tier_price");
            productAttributes.Remove("group_price");
            productAttributes.Sort();
            List<string> productTierPriceProperties = Helper.GetProperties<ProductTierPrice>();

            foreach (CatalogProduct prod in catalogProductList) //update all..
            {
                // Each product is looked up again by id or SKU for its full info; the cached list
                // entry only supplies the product_id and sku keys.
                CatalogProduct catalogProductInfo = this.EnsureProduct(prod);

                XmlElement productRecordElement = NewRecordNode(xmlDoc);
                rootElementRecords.AppendChild(productRecordElement);

                foreach (string paCode in productAttributes)
                {
                    // Values are read by name through Helper.GetValue, one Field per name, so
                    // every product record has the same field list.
                    productRecordElement.AppendChild(NewFieldValueElement(xmlDoc, paCode, Helper.GetValue(catalogProductInfo, paCode)));
                }

                // The tier price list is requested with the list entry's SKU.
                ProductTierPrice[] productTierPricesListInfo = GetProductTierPrices(prod.sku);

                int tierPriceCount;
                // The number of tier records is the larger of the two sources, and zero when
                // either is null. Example: info tier_price holds 2 entries and the tier price list
                // 3, so 3 records are written, and record 3 draws only from the list.
                if (productTierPricesListInfo == null || catalogProductInfo.tier_price == null)
                {
                    tierPriceCount = 0;
                }
                else
                {
                    tierPriceCount = Math.Max(productTierPricesListInfo.Count(), catalogProductInfo.tier_price.Count());
                }
                if (tierPriceCount > 0)
                {
                    XmlElement productTierPriceRecordsElement = NewRecordsNode(xmlDoc, "ItemTierPrice");
                    productRecordElement.AppendChild(productTierPriceRecordsElement);

                    for (int i = 0; i < tierPriceCount; i++)
                    {
                        XmlElement productTierPriceRecordElement = NewRecordNode(xmlDoc);
                        productTierPriceRecordsElement.AppendChild(productTierPriceRecordElement);

                        foreach (string productTierPriceProperty in productTierPriceProperties)
                        {
                            // For each property, the info entry at index i wins when it has a
                            // non-null value; otherwise the list entry at i is used, and a value
                            // absent from both leaves the field out of that record. Properties are
                            // found by name on each entry's runtime type.
                            if (i < catalogProductInfo.tier_price.Length)
                            {
                                PropertyInfo productTierPricePropertyInfo = catalogProductInfo.tier_price[i].GetType().GetProperty(productTierPriceProperty);
                                if (productTierPricePropertyInfo != null)
                                {
                                    object val = productTierPricePropertyInfo.GetValue(catalogProductInfo.tier_price[i], null);
                                    if (val != null)
                                    {
                                        productTierPriceRecordElement.AppendChild(NewFieldValueElement(xmlDoc, productTierPriceProperty, val.ToString()));
                                        continue;
                                    }
                                }
                            }

                            // Try to find the value from the Get Product List call...
                            if (i < productTierPricesListInfo.Length)
                            {
                                PropertyInfo productTierPricePropertyInfo = productTierPricesListInfo[i].GetType().GetProperty(productTierPriceProperty);
                                if (productTierPricePropertyInfo != null)
                                {
                                    object val = productTierPricePropertyInfo.GetValue(productTierPricesListInfo[i], null);
                                    if (val != null)
                                    {
                                        productTierPriceRecordElement.AppendChild(NewFieldValueElement(xmlDoc, productTierPriceProperty, val.ToString()));
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Builds credit memo records and returns them with dictMaxIds, which maps each store id to
        /// one past the highest numeric memo increment id seen. Each memo costs an info call,
        /// possibly an order_id lookup, an order info call and a customer info call.
        /// </summary>
        public XmlResult XmlDocumentSalesCreditMemos(List<KeyValuePair<string, string>> list, string requestedCount)
        {
            TraceWriter.Write(string.Format("XmlDocumentCreditMemos({0}, {1}):", list.Count, requestedCount));

            if (list.Count > 0)
            {
                foreach (var kvp in list)
                {
                    TraceWriter.Write(string.Format("store_id: {0} - increment_id: {1}", kvp.Key, kvp.Value));
                }
            }

            Dictionary<int, int> dictMaxIds = new Dictionary<int, int>();

            IManXmlDocument xmlDoc = new IManXmlDocument();
            IList<string> creditMemoProperties = Helper.GetProperties<CreditMemo>();
            IList<string> creditMemoDetailProperties = Helper.GetProperties<CreditMemoItem>();
            IList<string> creditMemoCommentsProperties = Helper.GetProperties<CreditMemoComment>();
            IList<string> paymentProperties = Helper.GetProperties<Payment>();

            //Add a "Credit_Memos" node to the document
            XmlElement creditMemosXMLRecordsElement = xmlDoc.NewRecordsElement("CreditMemo");

            // BuildCreditMemoList applies the count before any info call, so trimming also limits
            // the per-memo calls.
            List<CreditMemo> creditMemoList = this.BuildCreditMemoList(list, requestedCount);

            foreach (CreditMemo creditMemoBasic in creditMemoList) //update all..
            {
                //Get MemoInfo data
                CreditMemo creditMemoInfo = GetCreditMemoInfo(creditMemoBasic.increment_id);
                // A memo whose info is null is left out entirely and does not touch dictMaxIds.
                if (creditMemoInfo != null)
                {
                    //Add and "items" node for each "basic" member node.
                    XmlElement creditMemoRecordElement = xmlDoc.NewRecordElement();
                    string incrementIdFromXML = string.Empty;
                    foreach (string creditMemoProperty in creditMemoProperties)
                    {
                        // items and comments are not flat fields; they become the nested
                        // CreditMemoItem and CreditMemoComment records.
                        if (!(creditMemoProperty == "items" || creditMemoProperty == "comments"))
                            creditMemoRecordElement.AppendChild(xmlDoc.NewFieldValueElement(creditMemoProperty, Helper.GetValue(creditMemoInfo, creditMemoProperty)));
                    }
                    if (creditMemoInfo.items != null)
                    {
                        XmlElement creditMemoDetailXMLRecordsElement = xmlDoc.NewRecordsElement("CreditMemoItem");
                        foreach (CreditMemoItem creditMemoDetailInfo in creditMemoInfo.items)
                        {
                            XmlElement detailRecordElement = xmlDoc.NewRecordElement();
                            // All the required and custom Response fields for the Detail (CreditMemoItem)
                            if (creditMemoInfo.GetXmlResponseItemFields() != null)
                            {
                                // The extra item fields come from the memo, not the item, so every
                                // item record gets the same set; names that clash with
                                // CreditMemoItem properties are skipped. They are written before
                                // the item's own fields, while for comments they follow them.
                                foreach (var creditMemoDetailKvp in creditMemoInfo.GetXmlResponseItemFields())
                                {
                                    // Make sure we don't hit a name conflict here
                                    if (!creditMemoDetailProperties.Contains(creditMemoDetailKvp.Key))
                                    {
                                        detailRecordElement.AppendChild(xmlDoc.NewFieldValueElement(creditMemoDetailKvp));
                                    }
                                }
                            }
                            xmlDoc.AppendFieldValueChildren(detailRecordElement, creditMemoDetailInfo, creditMemoDetailProperties);
                            creditMemoDetailXMLRecordsElement.AppendChild(detailRecordElement);
                        }
                        creditMemoRecordElement.AppendChild(creditMemoDetailXMLRecordsElement);
                    }
                    if (creditMemoInfo.comments != null)
                    {
                        XmlElement creditMemoCommentXMLRecordsElement = xmlDoc.NewRecordsElement("CreditMemoComment");
                        foreach (CreditMemoComment creditMemoCommentInfo in creditMemoInfo.comments)
                        {
                            XmlElement detailRecordElement = xmlDoc.NewRecordElement();
                            xmlDoc.AppendFieldValueChildren(detailRecordElement, creditMemoCommentInfo, creditMemoCommentsProperties);
                            // All the required and custom Response fields for the comment (CreditMemoComment)
                            if (creditMemoInfo.GetXmlResponseCommentFields() != null)
                            {
                                foreach (var creditMemoCommentKvp in creditMemoInfo.GetXmlResponseCommentFields())
                                {
                                    // Make sure we don't hit a name conflict here
                                    if (!creditMemoCommentsProperties.Contains(creditMemoCommentKvp.Key))
                                    {
                                        detailRecordElement.AppendChild(xmlDoc.NewFieldValueElement(creditMemoCommentKvp));
                                    }
                                }
                            }
                            creditMemoCommentXMLRecordsElement.AppendChild(detailRecordElement);
                        }
                        creditMemoRecordElement.AppendChild(creditMemoCommentXMLRecordsElement);
                    }
                    // Extra header fields are written unless they clash with CreditMemo property
                    // names; order_increment_id is held back and written once below.
                    if (creditMemoInfo.GetXmlResponseHeaderFields() != null)
                    {
                        foreach (var creditMemoHeaderKvp in creditMemoInfo.GetXmlResponseHeaderFields())
                        {
                            // Make sure we don't hit a name conflict here
                            if (!creditMemoProperties.Contains(creditMemoHeaderKvp.Key))
                            {
                                if (creditMemoHeaderKvp.Key == "order_increment_id")
                                {
                                    incrementIdFromXML = creditMemoHeaderKvp.Value;
                                }
                                else
                                {
                                    creditMemoRecordElement.AppendChild(xmlDoc.NewFieldValueElement(creditMemoHeaderKvp));
                                }
                            }
                        }
                    }
                    // When the memo's extra header fields carry no order_increment_id, it is
                    // looked up from order_id. An order that is not found gives null, and that
                    // value is still written to the field below.
                    if (incrementIdFromXML == null || incrementIdFromXML == string.Empty)
                    {
                        incrementIdFromXML = GetIncrementIdFromOrderId(creditMemoInfo.order_id);
                    }
                    
                    //Add the order increment id
                    creditMemoRecordElement.AppendChild(xmlDoc.NewFieldValueElement("order_increment_id", incrementIdFromXML));
                    //GetOrder Data
                    OrderInfo orderInfo = this.GetOrderInfo(incrementIdFromXML);
                    //Check for empty issue.
                    if (orderInfo != null)
                    {
                        // payment_ fields are written only when the order has a payment object,
                        // one per Payment property.
                        if (orderInfo.payment != null)
                        {
                            foreach (string paymentProperty in paymentProperties)
                            {
                                creditMemoRecordElement.AppendChild(xmlDoc.NewFieldValueElement("payment_" + paymentProperty, Helper.GetValue(orderInfo.payment, paymentProperty)));
                            }
                        }
                        // customer_email comes from the order, not from the customer record.
                        creditMemoRecordElement.AppendChild(xmlDoc.NewFieldValueElement("customer_email", orderInfo.customer_email));
                        //Get Customer Data. need for first & last name.
                        if (!String.IsNullOrEmpty(orderInfo.customer_id))
                        {
                            // A customer info call per memo supplies the first and last names,
                            // made only when the order carries a customer id.
                            var customer = GetCustomer(orderInfo.customer_id);
                            creditMemoRecordElement.AppendChild(xmlDoc.NewFieldValueElement("customer_firstname", customer.firstname));
                            creditMemoRecordElement.AppendChild(xmlDoc.NewFieldValueElement("customer_lastname", customer.lastname));
                        }
                        //Billing Address
                        if (orderInfo.billing_address != null)
                        {
                            var orderBillingAddress = orderInfo.billing_address;
                            IList<string> orderBillingAddressProperties = Helper.GetProperties<OrderAddress>();
                            foreach (string orderBillingAddressProperty in orderBillingAddressProperties)
                            {
                                // street is written as up to two lines instead, split on '\n'.
                                // Example: "1 Main St\nUnit 4\nRear" gives street1 "1 Main St" and
                                // street2 "Unit 4"; the third line is not written.
                                if (orderBillingAddressProperty != "street")
                                {
                                    creditMemoRecordElement.AppendChild(xmlDoc.NewFieldValueElement("billing_address_" + orderBillingAddressProperty, Helper.GetValue(orderBillingAddress, orderBillingAddressProperty)));
                                }
                            }
                            if (orderBillingAddress.street != null)
                            {
                                var streets = orderBillingAddress.street.Split('\n');

                                if (streets.Length > 0)
                                {
                                    creditMemoRecordElement.AppendChild(xmlDoc.NewFieldValueElement("billing_address_street1", streets[0]));
                                }
                                if (streets.Length > 1)
                                {
                                    creditMemoRecordElement.AppendChild(xmlDoc.NewFieldValueElement("billing_address_street2", streets[1]));
                                }
                            }
                        }
                    }

                    creditMemosXMLRecordsElement.AppendChild(creditMemoRecordElement);

                    // Keep track of where (store & orderNumber) we can commence
                    // the next getorder list search from based on the credit memos we have found.
                    // Basically keep a dictionary based on store ids where the assigned
                    // value is the next order # for that store
                    int intStoreId;
                    // dictMaxIds is updated only when both store_id and increment_id parse as int;
                    // an increment id with letters is skipped. Example: store 1 memos 100000005
                    // then 100000009 leave 1 -> 100000010, and a later 100000007 leaves it
                    // unchanged.
                    if (int.TryParse(creditMemoInfo.store_id, out intStoreId))
                    {
                        int intOrderNumber;
                        if (int.TryParse(creditMemoInfo.increment_id, out intOrderNumber))
                        {
                            // If the dictionary already contains this store id
                            // set it to the "order numbers" larger possible order
                            // number, in which case, the associated order number
                            // is already higher than the number given, and we don't
                            // need to modify it
                            if (dictMaxIds.ContainsKey(intStoreId))
                            {
                                int intOrderNumberReference = dictMaxIds[intStoreId];
                                if (intOrderNumber >= intOrderNumberReference)
                                {
                                    // Remove then Add replaces the stored value, the same effect
                                    // as assigning through the indexer.
                                    dictMaxIds.Remove(intStoreId);
                                    dictMaxIds.Add(intStoreId, intOrderNumber + 1);
                                }
                            }
                            else
                            {
                                dictMaxIds.Add(intStoreId, intOrderNumber + 1);
                            }
                        }
                    }
                }
            }
            // The Records element is attached to the document only after all memos are built.
            xmlDoc.AppendChild(creditMemosXMLRecordsElement);

            return new XmlResult(dictMaxIds, xmlDoc.OuterXml);
        }

        /// <summary>
        /// Streams invoice records through an XmlTextWriter instead of building a DOM. Each invoice
        /// costs an info call and always gets InvoiceItem and InvoiceComment Records elements,
        /// empty when the invoice has none. dictMaxIds follows the same rule as for credit memos.
        /// </summary>
        public XmlResult XmlDocumentSalesInvoices(List<KeyValuePair<string, string>> list, string requestedCount)
        {
            TraceWriter.Write(string.Format("XmlDocumentInvoices({0}, {1})", list.Count, requestedCount));
            Dictionary<int, int> dictMaxIds = new Dictionary<int, int>();
            List<string> invoiceProperties = Helper.GetProperties<Invoice>();
            List<string> invoiceDetailProperties = Helper.GetProperties<InvoiceItem>();
            List<string> invoiceCommentsProperties = Helper.GetProperties<InvoiceComment>();

            using (StringWriter sw = new Utf8StringWriter())
            {
                using (XmlTextWriter xml = new XmlTextWriter(sw))
                {
                    xml.WriteStartDocument();
                    xml.WriteStartElementWithAttributeString("Records", "name", "Invoice");
                    // BuildInvoiceList applies requestedCount before the per-invoice info calls.
                    var invoices = this.BuildInvoiceList(list, requestedCount);
                    foreach (Invoice invoiceBasic in invoices) //update all..
                    {
                        var invoice = this.GetInvoiceInfo(invoiceBasic.increment_id);
                        xml.WriteStartElement("Record");
                        foreach (string invoiceProperty in invoiceProperties)
                        {
                            if (!(invoiceProperty == "items" || invoiceProperty == "comments"))
                                xml.WriteRecordFieldValue(invoiceProperty, Helper.GetValue(invoice, invoiceProperty));
                        }
                        xml.WriteStartElementWithAttributeString("Records", "name", "InvoiceItem");
                        if (invoice.items != null)
                        {
                            foreach( var item in invoice.items)
                            {
                                xml.WriteStartElement("Record");
                                invoiceDetailProperties.ForEach(prop => xml.WriteRecordFieldValue(prop, Helper.GetValue(item, prop)));
                                xml.WriteEndElement();                                
                            }
                        }
                        xml.WriteEndElement();
                        xml.WriteStartElementWithAttributeString("Records", "name", "InvoiceComment");
                        if (invoice.comments != null)
                        {
                            foreach (var comment in invoice.comments)
                            {
                                xml.WriteStartElement("Record");
                                invoiceCommentsProperties.ForEach(prop => xml.WriteRecordFieldValue(prop, Helper.GetValue(comment, prop)));
                                xml.WriteEndElement();                                
                            }
                        }                        
                        xml.WriteEndElement();
                        int intStoreId;
                        if (int.TryParse(invoice.store_id, out intStoreId))
                        {
                            int intOrderNumber;
                            if (int.TryParse(invoice.increment_id, out intOrderNumber))
                            {
                                // If the dictionary already contains this store id
                                // set it to the "order numbers" larger possible order
                                // number, in which case, the associated order number
                                // is already higher than the number given, and we don't
                                // need to modify it
                                if (dictMaxIds.ContainsKey(intStoreId))
                                {
                                    int intOrderNumberReference = dictMaxIds[intStoreId];
                                    if (intOrderNumber >= intOrderNumberReference)
                                    {
                                        dictMaxIds.Remove(intStoreId);
                                        dictMaxIds.Add(intStoreId, intOrderNumber + 1);
                                    }
                                }
                                else
                                {
                                    dictMaxIds.Add(intStoreId, intOrderNumber + 1);
                                }
                            }
                        }

                        // This closes the invoice's Record; the dictionary update above writes no
                        // XML, so its place inside the Record does not change the output.
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                    xml.WriteEndDocument();
                    return new XmlResult(dictMaxIds, sw.ToString());
                }            
            }

        }

        public string XmlDocumentOrder(string requestedStatus, string incrementId, List<string> customOrderDetailFields = null)
        {
            TraceWriter.Write(string.Format("XmlDocumentOrder({0}, {1})", requestedStatus, incrementId));
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            // The store id is taken as the first character of incrementId, so "100000123" queries
            // store "1". An empty incrementId makes Substring throw ArgumentOutOfRangeException.
            list.Add(new KeyValuePair<string, string>(incrementId.Substring(0, 1), incrementId));

            return XmlDocumentOrder(requestedStatus, list, customOrderDetailFields);
        }

        public string XmlDocumentOrder(string requestedStatus, IEnumerable<string> storeIds, List<string> customOrderDetailFields = null)
        {
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            // A null or empty storeIds leaves list empty, and the List overload then fetches
            // nothing and returns a document with an empty Order Records element.
            if (storeIds != null && storeIds.Count() > 0)
            {
                foreach (string storeId in storeIds)
                {
                    list.Add(new KeyValuePair<string, string>(storeId, ""));
                }
            }

            return XmlDocumentOrder(requestedStatus, list, customOrderDetailFields);
        }

        public string XmlDocumentOrder(string requestedStatus, List<KeyValuePair<string, string>> list, List<string> customOrderDetailFields = null)
        {
            // Break into statuses...
            List<string> orderStatuses = requestedStatus.Split(',').Select(o => o.Trim()).ToList();
            // Statuses are split on commas and trimmed, so "pending, processing" becomes "pending"
            // and "processing". The count is int.MaxValue, so every matching order is exported.
            return XmlDocumentOrder(orderStatuses, list, customOrderDetailFields, int.MaxValue);
        }

        /// <summary>
        /// Fetches orders, sorts them by increment_id, keeps the first or last requestedOrderCount,
        /// and writes one Order record per order with address, customer, custom, payment, detail,
        /// option and transaction data. Each order costs at least an order info call and a
        /// transaction probe, plus customer, product and option calls.
        /// </summary>
        public string XmlDocumentOrder(IEnumerable<string> orderStatuses, List<KeyValuePair<string, string>> list, List<string> customOrderDetailFields = null, int requestedOrderCount = int.MaxValue)
        {
            if (customOrderDetailFields == null)
            {
                customOrderDetailFields = new List<string>();
            }
            TraceWriter.Write(string.Format("XmlDocumentOrder({0}, {1}, {2})", string.Join("|", orderStatuses), list.Count, requestedOrderCount));

            // A positive count keeps the first orders and a negative one the last; 0 keeps none,
            // since the Skip then drops every order. Math.Abs throws OverflowException for
            // int.MinValue.
            bool getFirstOrders = requestedOrderCount > 0;
            requestedOrderCount = Math.Abs(requestedOrderCount);

            XmlDocument xmlDoc = new XmlDocument();
            XmlDeclaration xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
            xmlDoc.AppendChild(xmldecl);

            XmlElement rootElementRecords = NewRecordsNode(xmlDoc, "Order");
            xmlDoc.AppendChild(rootElementRecords);

            List<SalesOrder> salesOrderCollection = new List<SalesOrder>();
            // Performance enhancement...
            // This loop was originally something that would loop
            // through each of the given store ids, call GetOrderList with
            // the "max" number of orders from 9 down to 0, and merge
            // all the results into one list.  ALL orders.  So if you
            // only wanted 1 order (testing) it would still snag all the orders
            // from the servers, which can be extremely time consuming.
            // 
            // This new iteration checks how many stores we have, and if it is
            // only 1, jumps to processing only that store id, limiting the
            // "number of orders to grab" value to the given site,
            // losing a lot of time from not grabbing all the orders
            // from the other sites.
            //
            // If the length of the list is greater than 1, the original
            // functionality is preserved.
            if (list.Count == 1)
            {
                //Only do this once...
                SalesOrder[] orderList = this.GetOrderList(orderStatuses, list.First().Key, list.First().Value, requestedOrderCount);
                // In this single-store path the absolute count is also the server-side limit, so a
                // negative count picks the last orders from at most that many returned orders.
                foreach (SalesOrder order in orderList)
                {
                    TraceWriter.Write(string.Format("Adding order# {0}...", order.increment_id));
                    salesOrderCollection.Add(order);
                }
            }
            else
            {
                foreach (KeyValuePair<string, string> kvp in list)
                {
                    // Changing functionality - just grab everything
                    // and filters with the "take or skip" code we have below on
                    // the requestedCount
                    SalesOrder[] orderList = this.GetOrderList(orderStatuses, kvp.Key, kvp.Value, int.MaxValue);
                    TraceWriter.Write(string.Format("Store Id [{0}] - Increment Id [{1}] - {2} Records.", kvp.Key, kvp.Value, orderList.Count()));
                    foreach (SalesOrder order in orderList)
                    {
                        TraceWriter.Write(string.Format("Found order [{0}]", order.increment_id));
                        salesOrderCollection.Add(order);
                    }
                }
            }
            // Sort before chopping off front or back.
            salesOrderCollection = salesOrderCollection.OrderBy(order => order.increment_id).ToList();

            // The count is taken after the sort, and the Take or Skip below trims the sorted list.
            // increment_id is a string, so OrderBy compares it as text: "99" sorts after
            // "100000010", while equal-length numeric ids keep numeric order.
            int numberOrders = salesOrderCollection.Count;

            // Strip off the from the front or back appropriately
            if (requestedOrderCount < numberOrders)
            {
                if (getFirstOrders)
                {
                    salesOrderCollection = salesOrderCollection.Take(requestedOrderCount).ToList();
                }
                else
                {
                    salesOrderCollection = salesOrderCollection.Skip(numberOrders - requestedOrderCount).ToList();
                }
            }

            // Setup some lists for the property names we'll need
            IList<string> customerInfoProperties = Helper.GetProperties<Customer>();
            // CustomerBatchXMLPushFields is a server call made once per document; customer_id is
            // added when it is not already listed.
            IList<string> customerBatchXMLPushFields = this.CustomerBatchXMLPushFields();
            if (!customerBatchXMLPushFields.Contains("customer_id"))
            {
                customerBatchXMLPushFields.Add("customer_id");
            }
            IList<string> orderInfoProperties = Helper.GetProperties<SalesOrder>();
            // group_price and tier_price are dropped from the detail field names.
            IList<string> orderDetailProperties = this.GetAllOrderProductProperties();
            orderDetailProperties.Remove("group_price");
            orderDetailProperties.Remove("tier_price");
            IList<string> orderDetailOptionProperties = Helper.GetProperties<ProductCustomOptionAdditionalField>();

            foreach (SalesOrder soBasic in salesOrderCollection) // update all
            {
                // The Record is appended before the info call, so an order whose info comes back
                // null still appears as a Record holding at most its transaction data.
                XmlElement orderRecordElement = NewRecordNode(xmlDoc);
                rootElementRecords.AppendChild(orderRecordElement);
                OrderInfo orderInfo = this.GetOrderInfo(soBasic);
                // Build element with customorderdetailfields
                if (orderInfo != null)
                {
                    // Keep the order details so I can "see" the options if
                    // they exist...
                    List<Dictionary<string, Object>> allOrderDetailFields = orderInfo.CustomDetailFields;
                    #region Bigger chunk of the order

                    // An order without customer_id yields an empty Customer, so its customer_
                    // fields are written from that empty object.
                    Customer customerInfo = this.GetCustomer(orderInfo);
                    Dictionary<string, string> orderInfoAddresses = orderInfo.GetAddressesDictionary();
                    // For each property in the list of Order properties, find the
                    // correct source to get the data from
                    foreach (string orderInfoProperty in orderInfoProperties)
                    {
                        // Each SalesOrder property name is read from the list-level order by
                        // reflection first; when soBasic's type has no such property, the
                        // addresses dictionary is tried, and otherwise an empty value is written.
                        // The cast expects each such property to be a string.
                        string value = string.Empty;
                        // First see if the info is stored on a Sales Order Object
                        PropertyInfo orderInfoPropertyInfo = soBasic.GetType().GetProperty(orderInfoProperty);
                        // Second, see if the info is stored in the order addresses
                        if (orderInfoPropertyInfo != null)
                        {
                            value = (string)orderInfoPropertyInfo.GetValue(soBasic, null);
                        }
                        else
                        {
                            string addressValue;
                            if (orderInfoAddresses.TryGetValue(orderInfoProperty, out addressValue))
                            {
                                // then, just set the value direcetly
                                value = addressValue;
                            }
                        }
                        orderRecordElement.AppendChild(NewFieldValueElement(xmlDoc, orderInfoProperty, value));
                    }

                    //Start of new stuff

                    Dictionary<string, string> custDic = new Dictionary<string, string>();
                    // custDic keys are the customer push field names, valued through
                    // Helper.GetValue on customerInfo.
                    foreach (string customerInfoProperty in customerBatchXMLPushFields)
                    {
                        custDic.Add(customerInfoProperty, Helper.GetValue(customerInfo, customerInfoProperty));
                    }
                    // Custom fields fill a push field whose value is null or empty and add names
                    // not yet present; a non-empty value already read is kept. Example: taxvat ""
                    // with custom taxvat "X" becomes "X".
                    if (customerInfo != null && customerInfo.GetCustomFields() != null)
                    {
                        var customFields = customerInfo.GetCustomFields();
                        foreach (var kvp in customFields)
                        {
                            if (custDic.ContainsKey(kvp.Key) && string.IsNullOrEmpty(custDic[kvp.Key]))
                            {
                                custDic.Remove(kvp.Key);
                                custDic.Add(kvp.Key, kvp.Value);
                            }
                            if (!custDic.ContainsKey(kvp.Key))
                            {
                                custDic.Add(kvp.Key, kvp.Value);
                            }
                        }

                    }
                    // Every entry is written with a "customer_" prefix, so email becomes
                    // customer_email.
                    foreach (var kvp in custDic)
                    {
                        orderRecordElement.AppendChild(NewFieldValueElement(xmlDoc, "customer_" + kvp.Key, kvp.Value));
                    }

                    // Output them... could have and probably should be combined with the "orderInfo" above
                    foreach (var kvp in orderInfoAddresses)
                    {
                        // All address entries are written as their own fields, under the names
                        // GetAddressesDictionary gives them.
                        orderRecordElement.AppendChild(NewFieldValueElement(xmlDoc, kvp.Key, kvp.Value));
                    }

                    // Catch both the Billing and shipping Regions
                    if (orderInfoAddresses.ContainsKey("Billing_Address_Country_id") && orderInfoAddresses.ContainsKey("Billing_Address_Region"))
                    {
                        // The region code is found by country id and region name through
                        // RegionHelper and written only when a region is found; key names such as
                        // Billing_Address_Country_id must match exactly.
                        string billCountryId = orderInfoAddresses["Billing_Address_Country_id"];
                        string billState = orderInfoAddresses["Billing_Address_Region"];
                        Region billRegion = this.RegionHelper.GetRegionByName(billCountryId, billState);
                        if (billRegion != null)
                        {
                            orderRecordElement.AppendChild(NewFieldValueElement(xmlDoc, "Billing_Address_Region_Code", billRegion.code));
                        }
                    }

                    // Same lookup for the shipping address.
                    if (orderInfoAddresses.ContainsKey("Shipping_Address_Country_id") && orderInfoAddresses.ContainsKey("Shipping_Address_Region"))
                    {
                        string shipCountryId = orderInfoAddresses["Shipping_Address_Country_id"];
                        string shipState = orderInfoAddresses["Shipping_Address_Region"];
                        Region shipRegion = this.RegionHelper.GetRegionByName(shipCountryId, shipState);
                        if (shipRegion != null)
                        {
                            orderRecordElement.AppendChild(NewFieldValueElement(xmlDoc, "Shipping_Address_Region_Code", shipRegion.code));
                        }
                    }

                    //End of new stuff

                    if (orderInfo.OrderCustomFields != null)
                    {
                        // Order custom fields whose names are SalesOrder properties are skipped,
                        // since those were already written from the order.
                        var customFields = orderInfo.OrderCustomFields;
                        foreach (var kvp in customFields)
                        {
                            if (!orderInfoProperties.Contains(kvp.Key))
                            {
                                orderRecordElement.AppendChild(NewFieldValueElement(xmlDoc, kvp.Key, kvp.Value));
                            }
                        }
                    }

                    // Payment fields
                    if (orderInfo.PaymentFields != null && orderInfo.PaymentFields.Count > 0)
                    {
                        // Payment fields go on the order as lower-cased names with a payment_
                        // prefix, so Method becomes payment_method.
                        var paymentFields = orderInfo.PaymentFields;
                        foreach (var paymentFieldKvp in paymentFields)
                        {
                            orderRecordElement.AppendChild(NewFieldValueElement(xmlDoc, "payment_" + paymentFieldKvp.Key.ToLower(), paymentFieldKvp.Value.ToString()));
                        }
                    }

                    if (orderInfo.AuthorizeNetFields != null && orderInfo.AuthorizeNetFields.Count > 0)
                    {
                        // AuthorizeNetFields are joined as key:value pairs separated by
                        // semicolons, so entries A=1 and B=2 give "A:1;B:2", written as
                        // payment_AdditionalInformation.
                        var paymentFields = orderInfo.AuthorizeNetFields;
                        List<string> additionalInfoFields = new List<string>();
                        foreach (var paymentFieldKvp in paymentFields)
                        {
                            additionalInfoFields.Add(paymentFieldKvp.Key + ":" + paymentFieldKvp.Value.ToString());
                        }
                        string authorizedotnetInformation = string.Join(";", additionalInfoFields.ToArray());
                        orderRecordElement.AppendChild(NewFieldValueElement(xmlDoc, "payment_AdditionalInformation", authorizedotnetInformation));
                    }
                    // OrderDetail Records is written for every order, empty when it has no items.
                    XmlElement orderDetailRecordsElement = NewRecordsNode(xmlDoc, "OrderDetail");
                    orderRecordElement.AppendChild(orderDetailRecordsElement);

                    // currentDetailIndex pairs the n-th item with the n-th dictionary in
                    // CustomDetailFields, so both lists must be in the same order.
                    int currentDetailIndex = 0;
                    if (orderInfo.items != null && orderInfo.items.Count() > 0)
                    {
                        foreach (OrderProduct orderProduct in orderInfo.items)
                        {
                            TraceWriter.Write(string.Format("Iterating through orderProduct sku={0}, order={1}",
                                orderProduct.sku, orderInfo.increment_id));

                            CatalogProduct catalogProductInfo = null;
                            try
                            {
                                // Only fault 101 with "Product not exists." aborts the whole
                                // download; any other exception is swallowed, and the order line
                                // then falls back to the order's own product data.
                                catalogProductInfo = EnsureProduct(orderProduct);
                            }
                            catch (Exception e)
                            {
                                if (e is XmlRpcFaultException)
                                {
                                    XmlRpcFaultException ex = (XmlRpcFaultException)e;
                                    if (ex.FaultCode == 101 && ex.FaultString == "Product not exists.")
                                    {
                                        throw new Exception(string.Format(
                                            "Magento Order [{0}] product [{1}] has been deleted.  Order download will now abort.",
                                            soBasic.increment_id, orderProduct.sku));
                                    }
                                }
                            }

                            if (catalogProductInfo == null)
                            {
                                // Couldn't find on by id or sku,
                                // search for the one given by the OrderDetail,
                                // as that info block has the majority of the 
                                // information on the orderproduct
                                catalogProductInfo = orderProduct;
                            }

                            if (catalogProductInfo != null)
                            {
                                XmlElement orderDetailRecordElement = NewRecordNode(xmlDoc);
                                orderDetailRecordsElement.AppendChild(orderDetailRecordElement);

                                // Without CustomDetailFields the detail Record is appended but
                                // gets no fields and no options.
                                if (allOrderDetailFields != null)
                                {
                                    // This method consumes the dictionary, so work
                                    // on a copy of it
                                    var myAllDetailFields = new Dictionary<string, Object>(allOrderDetailFields[currentDetailIndex++], StringComparer.OrdinalIgnoreCase);

                                    // Go through the OrderDetail list of Properties (OrderProduct, CatalogProduct and
                                    // Attribute list, looking for matches.
                                    // If one is found, add it, and remove it from the "orderDetailDictionary'
                                    // so we don't double count the name field later
                                    foreach (string orderDetailProperty in orderDetailProperties)
                                    {
                                        // For each name, the order line's value wins, then the
                                        // catalog product's; either one ends the search. Failing
                                        // both, the custom fields, the custom fields dictionary
                                        // and the order detail dictionary are each checked, and
                                        // these three are not exclusive, so one name can get up to
                                        // three Field elements. The detail dictionary copy uses a
                                        // case-insensitive comparer, so "SKU" finds "sku".
                                        PropertyInfo orderProductPropertyInfo = orderProduct.GetType().GetProperty(orderDetailProperty);
                                        PropertyInfo catalogProductPropertyInfo = catalogProductInfo.GetType().GetProperty(orderDetailProperty);
                                        if (orderProductPropertyInfo != null)
                                        {
                                            object val = orderProductPropertyInfo.GetValue(orderProduct, null);
                                            if (val != null)
                                            {
                                                // String arrays are written bracketed and
                                                // comma-joined, so {"1", "2"} becomes "[1, 2]";
                                                // other values use ToString.
                                                if (val.GetType().IsArrayOf<string>())
                                                {
                                                    orderDetailRecordElement.AppendChild(NewFieldValueElement(xmlDoc, orderDetailProperty, string.Format("[{0}]", string.Join(", ", (string[])val))));
                                                }
                                                else
                                                {
                                                    orderDetailRecordElement.AppendChild(NewFieldValueElement(xmlDoc, orderDetailProperty, val.ToString()));
                                                }
                                                continue;
                                            }
                                        }

                                        if (catalogProductPropertyInfo != null)
                                        {
                                            object val = catalogProductPropertyInfo.GetValue(catalogProductInfo, null);
                                            if (val != null)
                                            {
                                                if (val.GetType().IsArrayOf<string>())
                                                {
                                                    orderDetailRecordElement.AppendChild(NewFieldValueElement(xmlDoc, orderDetailProperty, string.Format("[{0}]", string.Join(", ", (string[])val))));
                                                }
                                                else
                                                {
                                                    orderDetailRecordElement.AppendChild(NewFieldValueElement(xmlDoc, orderDetailProperty, val.ToString()));
                                                }
                                                continue;
                                            }
                                        }
                                        if (catalogProductInfo.GetCustomFields() != null)
                                        {
                                            if (catalogProductInfo.GetCustomFields().ContainsKey(orderDetailProperty))
                                            {
                                                orderDetailRecordElement.AppendChild(NewFieldValueElement(xmlDoc, orderDetailProperty, catalogProductInfo.GetCustomFields()[orderDetailProperty]));
                                            }
                                        }

                                        // Don't forget additional information
                                        if (catalogProductInfo.GetCustomFieldsDictionary() != null)
                                        {
                                            if (catalogProductInfo.GetCustomFieldsDictionary().ContainsKey(orderDetailProperty))
                                            {
                                                orderDetailRecordElement.AppendChild(NewFieldValueElement(xmlDoc, orderDetailProperty, catalogProductInfo.GetCustomFieldsDictionary()[orderDetailProperty]));
                                            }
                                        }

                                        // Removing the name from the copy keeps the custom detail
                                        // pass below from writing it again.
                                        if (myAllDetailFields.ContainsKey(orderDetailProperty))
                                        {
                                            // Add it...
                                            orderDetailRecordElement.AppendChild(NewFieldValueElement(xmlDoc, orderDetailProperty, myAllDetailFields[orderDetailProperty].ToString()));
                                            // Remove it...
                                            myAllDetailFields.Remove(orderDetailProperty);
                                        }
                                    }

                                    // If any are left in the order product dictionary, check if they
                                    // were asked for...
                                    // i.e, promos in order, etc.
                                    foreach (string customOrderDetailProperty in customOrderDetailFields)
                                    {
                                        // Leftover order detail entries are written only when the
                                        // caller asked for their names in customOrderDetailFields.
                                        if (myAllDetailFields.ContainsKey(customOrderDetailProperty))
                                        {
                                            orderDetailRecordElement.AppendChild(NewFieldValueElement(xmlDoc, customOrderDetailProperty, myAllDetailFields[customOrderDetailProperty].ToString()));
                                        }
                                    }

                                    // Write out the ProductOptions
                                    if (orderProduct.product_options != null)
                                    {
                                        // Only a Hashtable result with an ArrayList under
                                        // "options" yields option records; any other shape of
                                        // product_options writes nothing.
                                        Serializer serializer = new Serializer();
                                        object productOptionsObject = serializer.Deserialize(orderProduct.product_options);

                                        if (productOptionsObject is Hashtable)
                                        {
                                            Hashtable productOptions = (Hashtable)serializer.Deserialize(orderProduct.product_options);
                                            // If this key exists, its an array of Hashtables
                                            // If this key doesn't exist, its a hashtable 
                                            // If you can't parse into an arraylist, its an empty hashtable
                                            if (productOptions.ContainsKey("options") && productOptions["options"] is ArrayList)
                                            {
                                                // The OrderDetailOptions Records element is added
                                                // even if no option produces a record.
                                                XmlElement orderDetailOptionsRecordsElement = NewRecordsNode(xmlDoc, "OrderDetailOptions");
                                                orderDetailRecordElement.AppendChild(orderDetailOptionsRecordsElement);

                                                ArrayList optionsList = (ArrayList)productOptions["options"];

                                                for (int x = 0; x < optionsList.Count; x++)
                                                {
                                                    Hashtable customOption;
                                                    // Entries that are not Hashtables, or whose
                                                    // option_type is null, are skipped.
                                                    if ((customOption = optionsList[x] as Hashtable) != null)
                                                    {
                                                        //for checking the type of object.. i sometimes wonder who comes with these
                                                        if (customOption["option_type"] != null)
                                                        {
                                                            // drop_down and radio look up one additional field
                                                            // by value, field and area take the option's first
                                                            // additional field, and multiple and checkbox look
                                                            // up each comma-separated value; any other option
                                                            // type writes nothing.
                                                            switch (customOption["option_type"].ToString())
                                                            {
                                                                case "drop_down":
                                                                case "radio":
                                                                    try
                                                                    {
                                                                        // The option's additional field properties come
                                                                        // first, then every raw key of the option hashtable,
                                                                        // such as option_id and value.
                                                                        ProductCustomOptionAdditionalField optionAdditionalField = this.GetOptionAdditionalField(customOption["option_id"].ToString(), customOption["value"].ToString());
                                                                        if (optionAdditionalField != null)
                                                                        {
                                                                            XmlElement orderDetailOptionsRecordElement = NewRecordNode(xmlDoc);
                                                                            orderDetailOptionsRecordsElement.AppendChild(orderDetailOptionsRecordElement);

                                                                            foreach (string orderDetailOptionProperty in orderDetailOptionProperties)
                                                                            {
                                                                                orderDetailOptionsRecordElement.AppendChild(NewFieldValueElement(xmlDoc, orderDetailOptionProperty, Helper.GetValue(optionAdditionalField, orderDetailOptionProperty)));
                                                                            }
                                                                            foreach (DictionaryEntry option in customOption)
                                                                            {
                                                                                orderDetailOptionsRecordElement.AppendChild(NewFieldValueElement(xmlDoc, option.Key.ToString(), option.Value.ToString()));
                                                                            }
                                                                        }
                                                                    }
                                                                    catch (Exception e)
                                                                    {
                                                                        // Errors are logged; only fault code 105 can abort
                                                                        // the download, and not when option_id equals
                                                                        // int.MaxValue. Every other error skips this option.
                                                                        TraceWriter.WriteError(e.Message);
                                                                        if (e is XmlRpcFaultException)
                                                                        {
                                                                            XmlRpcFaultException ex = (XmlRpcFaultException)e;
                                                                            if (ex.FaultCode == 105)
                                                                            {
                                                                                if (customOption["option_id"].ToString() != int.MaxValue.ToString())
                                                                                {
                                                                                    throw new Exception(string.Format("{0}\n\nUnable to look up Custom Option field on product {1} for order {2}",
                                                                                        ex.FaultString, catalogProductInfo.sku, orderInfo.increment_id));
                                                                                }
                                                                                else
                                                                                {
                                                                                    TraceWriter.Write("Custom Option ID = int.MaxValue (2147483647).  Some Magento plugins will set this value incorrectly.");
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                    break;
                                                                case "field":
                                                                case "area":
                                                                    try
                                                                    {
                                                                        // field and area options use the first additional
                                                                        // field of the option, without matching a value.
                                                                        ProductCustomOptionInfoEntity productCustomOptionInfo = this.GetProductCustomOptionInfo(customOption["option_id"].ToString());
                                                                        if (productCustomOptionInfo != null)
                                                                        {
                                                                            if (productCustomOptionInfo.additional_fields != null && productCustomOptionInfo.additional_fields.Length > 0)
                                                                            {
                                                                                if (productCustomOptionInfo.additional_fields[0] != null)
                                                                                {
                                                                                    ProductCustomOptionAdditionalField additionalField = productCustomOptionInfo.additional_fields[0];
                                                                                    XmlElement orderDetailOptionsRecordElement = NewRecordNode(xmlDoc);
                                                                                    orderDetailOptionsRecordsElement.AppendChild(orderDetailOptionsRecordElement);
                                                                                    foreach (string orderDetailOptionProperty in orderDetailOptionProperties)
                                                                                    {
                                                                                        orderDetailOptionsRecordElement.AppendChild(NewFieldValueElement(xmlDoc, orderDetailOptionProperty, Helper.GetValue(additionalField, orderDetailOptionProperty)));
                                                                                    }

                                                                                    foreach (DictionaryEntry option in customOption)
                                                                                    {
                                                                                        orderDetailOptionsRecordElement.AppendChild(NewFieldValueElement(xmlDoc, option.Key.ToString(), option.Value.ToString()));
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                    catch (Exception e)
                                                                    {
                                                                        // Unlike drop_down and radio, any failure here is
                                                                        // logged and rethrown, ending the download.
                                                                        TraceWriter.WriteError(e.Message);
                                                                        throw;
                                                                    }
                                                                    break;
                                                                case "multiple":
                                                                case "checkbox":
                                                                    // Split the user entered options on the comma
                                                                    // and go through each one...
                                                                    string[] values = customOption["value"].ToString().Split(',');
                                                                    // value, option_value and print_value are split
                                                                    // alike and paired by index. Example: value
                                                                    // "Red,Blue", option_value "11,12" and print_value
                                                                    // "Red,Blue" give two records, (Red, 11, Red) and
                                                                    // (Blue, 12, Blue). When a match is found and
                                                                    // option_value or print_value has fewer entries than
                                                                    // value, the indexing throws
                                                                    // IndexOutOfRangeException, which the catch logs and
                                                                    // rethrows.
                                                                    string[] option_values = customOption["option_value"].ToString().Split(',');
                                                                    string[] print_values = customOption["print_value"].ToString().Split(',');
                                                                    // Need to make sure that this count is less than the overall count
                                                                    // of the print_values, option_values
                                                                    for (int valueIndex = 0; valueIndex < values.Length; valueIndex++)
                                                                    {
                                                                        try
                                                                        {
                                                                            ProductCustomOptionAdditionalField optionAdditionalField =
                                                                                    this.GetOptionAdditionalField(customOption["option_id"].ToString(), values[valueIndex].Trim());
                                                                            if (optionAdditionalField != null)
                                                                            {
                                                                                XmlElement orderDetailOptionsRecordElement = NewRecordNode(xmlDoc);
                                                                                orderDetailOptionsRecordsElement.AppendChild(orderDetailOptionsRecordElement);
                                                                                foreach (string orderDetailOptionProperty in orderDetailOptionProperties)
                                                                                {
                                                                                    orderDetailOptionsRecordElement.AppendChild(NewFieldValueElement(xmlDoc, orderDetailOptionProperty, Helper.GetValue(optionAdditionalField, orderDetailOptionProperty)));
                                                                                }

                                                                                foreach (DictionaryEntry option in customOption)
                                                                                {
                                                                                    // Split these three keys per value...
                                                                                    if (option.Key.ToString() == "value")
                                                                                    {
                                                                                        orderDetailOptionsRecordElement.AppendChild(NewFieldValueElement(xmlDoc, option.Key.ToString(), values[valueIndex].Trim()));
                                                                                    }
                                                                                    else if (option.Key.ToString() == "print_value")
                                                                                    {
                                                                                        orderDetailOptionsRecordElement.AppendChild(NewFieldValueElement(xmlDoc, option.Key.ToString(), print_values[valueIndex].Trim()));
                                                                                    }
                                                                                    else if (option.Key.ToString() == "option_value")
                                                                                    {
                                                                                        orderDetailOptionsRecordElement.AppendChild(NewFieldValueElement(xmlDoc, option.Key.ToString(), option_values[valueIndex].Trim()));
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        orderDetailOptionsRecordElement.AppendChild(NewFieldValueElement(xmlDoc, option.Key.ToString(), option.Value.ToString()));
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                        catch (Exception e)
                                                                        {
                                                                            TraceWriter.WriteError(e.Message);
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

                    // OrderPayment Records is written for every order; it gets one Record only
                    // when PaymentFields has entries, with lower-cased names and no payment_
                    // prefix.
                    XmlElement orderPaymentRecordsElement = NewRecordsNode(xmlDoc, "OrderPayment");
                    orderRecordElement.AppendChild(orderPaymentRecordsElement);
                    if (orderInfo.PaymentFields != null && orderInfo.PaymentFields.Count > 0)
                    {
                        var paymentFields = orderInfo.PaymentFields;
                        XmlElement orderPaymentRecordElement = NewRecordNode(xmlDoc);
                        orderPaymentRecordsElement.AppendChild(orderPaymentRecordElement);
                        foreach (var paymentFieldKvp in paymentFields)
                        {
                            orderPaymentRecordElement.AppendChild(NewFieldValueElement(xmlDoc, paymentFieldKvp.Key.ToLower(), paymentFieldKvp.Value.ToString()));
                        }
                        // The joined AuthorizeNetFields go into the payment record as
                        // AdditionalInformation, the name XmlDocumentPullMetaData lists for
                        // OrderPayment.
                        if (orderInfo.AuthorizeNetFields.Count > 0)
                        {
                            // Written as one field, e.g.
                            // "TransactionStatus:approved;AvsResultCode:A;CardCodeResultCode:P;TransactionLabel:No label given"
                            List<string> additionalInfoFields = new List<string>();
                            foreach (var paymentFieldKvp in orderInfo.AuthorizeNetFields)
                            {
                                additionalInfoFields.Add(paymentFieldKvp.Key + ":" + paymentFieldKvp.Value.ToString());
                            }
                            string authorizedotnetInformation = string.Join(";", additionalInfoFields.ToArray());

                            orderPaymentRecordElement.AppendChild(NewFieldValueElement(xmlDoc, "AdditionalInformation", authorizedotnetInformation));
                        }

                        // OrderPaymentAdditionalInformation Records is nested inside the payment
                        // record, with one Record when AdditionalInformation has entries.
                        XmlElement orderPaymentAdditionalInformationRecordsElement = NewRecordsNode(xmlDoc, "OrderPaymentAdditionalInformation");
                        orderPaymentRecordElement.AppendChild(orderPaymentAdditionalInformationRecordsElement);
                        if (orderInfo.AdditionalInformation != null)
                        {
                            Dictionary<string, string> additionalInformation = orderInfo.AdditionalInformation;
                            if (additionalInformation.Count > 0)
                            {
                                XmlElement orderPaymentAdditionalInformationRecordElement = NewRecordNode(xmlDoc);
                                orderPaymentAdditionalInformationRecordsElement.AppendChild(orderPaymentAdditionalInformationRecordElement);
                                foreach (var additionalInfoKvp in additionalInformation)
                                {
                                    orderPaymentAdditionalInformationRecordElement.AppendChild(NewFieldValueElement(xmlDoc, additionalInfoKvp.Key, additionalInfoKvp.Value));
                                }
                            }
                        }
                    }
                    #endregion
                }

                // Add Order Payment Transaction(s) AFTER I'm done with all of the order info, and not inside of the
                // block above just in case the getOrderInfo returned null
                // but the get paymenttransacitons works
                if (IsPaymentTransactionExtensionInstalled())
                {
                    // Add Payment Transactions...
                    PaymentTransaction[] paymentTransactions = GetPaymentTransactionInfo(soBasic);
                    // The probe above is a server call made for every order, followed by the
                    // transaction fetch by order_id; a null reply writes no
                    // OrderPaymentTransaction element.
                    if (paymentTransactions != null)
                    {
                        XmlElement orderPaymentTransactionRecordsElement = NewRecordsNode(xmlDoc, "OrderPaymentTransaction");
                        orderRecordElement.AppendChild(orderPaymentTransactionRecordsElement);
                        foreach (PaymentTransaction paymentTransaction in paymentTransactions)
                        {
                            XmlElement orderPaymentTransactionRecordElement = NewRecordNode(xmlDoc);
                            orderPaymentTransactionRecordsElement.AppendChild(orderPaymentTransactionRecordElement);
                            // Property names are read again for each transaction, and each becomes
                            // one Field.
                            Helper.GetProperties<PaymentTransaction>().ForEach(pt => orderPaymentTransactionRecordElement.AppendChild(NewFieldValueElement(xmlDoc, pt, Helper.GetValue(paymentTransaction, pt))));
                        }
                    }
                }
            }
            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Same count rules as BuildCreditMemoList, with no sort: shipments keep the order the
        /// per-store list calls return them in. Each kept shipment costs an info call and an
        /// order_id lookup.
        /// </summary>
        public XmlResult XmlDocumentSalesShipments(List<KeyValuePair<string, string>> list, string requestedCount)
        {
            TraceWriter.Write(string.Format("XmlDocumentShipments({0}, {1})", list.Count, requestedCount));
            // Parse requested count, if fails, count defaults to max value
            int count;
            count = int.TryParse(requestedCount, out count) ? count : int.MaxValue;

            // Get the negative/positive sign out of the requested count
            bool getFirstOrders = count > 0;
            count = Math.Abs(count);

            Dictionary<int, int> dictMaxIds = new Dictionary<int, int>();
            XmlDocument xmlDoc = new XmlDocument();
            XmlDeclaration xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
            xmlDoc.AppendChild(xmldecl);

            XmlElement rootElementRecords = NewRecordsNode(xmlDoc, "Shipments");
            xmlDoc.AppendChild(rootElementRecords);

            List<Shipment> shipmentCollection = new List<Shipment>();

            foreach (KeyValuePair<string, string> kvp in list)
            {
                // One GetShipmentList call per pair; the count is applied only after all stores
                // are merged.
                Shipment[] shipmentList = this.GetShipmentList(kvp.Key, kvp.Value);
                foreach (Shipment shipment in shipmentList)
                {
                    shipmentCollection.Add(shipment);
                }
            }

            // Get the Count before it is modified below...
            int numberOfShipments = shipmentCollection.Count;
            // Determine how many orders (if any) need to be stripped from
            // the end of the list based on the requestedcount
            if (count < numberOfShipments)
            {
                if (getFirstOrders)
                {
                    shipmentCollection = shipmentCollection.Take(count).ToList();
                }
                else
                {
                    shipmentCollection = shipmentCollection.Skip(numberOfShipments - count).ToList();
                }
            }
            IList<string> shipmentProperties = GetAllShipmentProperties();
            IList<string> shipmentDetailProperties = Helper.GetProperties<ShipmentItem>();
            IList<string> shipmentTracksProperties = Helper.GetProperties<ShipmentTrackingNumber>();
            IList<string> shipmentCommentsProperties = Helper.GetProperties<ShipmentComment>();
            foreach (Shipment shipmentBasic in shipmentCollection) //update all..
            {
                // Full info is fetched per kept shipment, after the trimming, so the count also
                // limits these calls.
                ShipmentInfo shipment = this.GetShipmentInfo(shipmentBasic.increment_id);
                XmlElement shipmentRecordElement = NewRecordNode(xmlDoc);
                rootElementRecords.AppendChild(shipmentRecordElement);

                // Fields come from the union of Shipment and ShipmentInfo property names; items,
                // tracks and comments are written as nested records instead.
                foreach (string shipmentProperty in shipmentProperties)
                {
                    if (!(shipmentProperty == "items" || shipmentProperty == "comments" || shipmentProperty == "tracks" || shipmentProperty == "order_increment_id"))
                        shipmentRecordElement.AppendChild(NewFieldValueElement(xmlDoc, shipmentProperty, Helper.GetValue(shipment, shipmentProperty)));
                }
                // order_increment_id is excluded from the property loop above and written once
                // here, resolved from order_id. It becomes null when the order is not found.
                shipmentRecordElement.AppendChild(NewFieldValueElement(xmlDoc, "order_increment_id", this.GetIncrementIdFromOrderId(shipment.order_id)));
                if (shipment.items != null)
                {
                    XmlElement shipmentDetailRecordsElement = NewRecordsNode(xmlDoc, "ShipmentDetail");
                    shipmentRecordElement.AppendChild(shipmentDetailRecordsElement);
                    foreach (ShipmentItem shipmentDetail in shipment.items)
                    {
                        XmlElement shipmentDetailRecordElement = NewRecordNode(xmlDoc);
                        shipmentDetailRecordsElement.AppendChild(shipmentDetailRecordElement);

                        foreach (string shipmentDetailProperty in shipmentDetailProperties)
                        {
                            shipmentDetailRecordElement.AppendChild(NewFieldValueElement(xmlDoc, shipmentDetailProperty, Helper.GetValue(shipmentDetail, shipmentDetailProperty)));
                        }
                    }
                }
                if (shipment.tracks != null)
                {
                    XmlElement shipmentTracksRecordsElement = NewRecordsNode(xmlDoc, "ShipmentTracks");
                    shipmentRecordElement.AppendChild(shipmentTracksRecordsElement);
                    foreach (ShipmentTrackingNumber shipmentTracks in shipment.tracks)
                    {
                        XmlElement shipmentTrackRecordElement = NewRecordNode(xmlDoc);
                        shipmentTracksRecordsElement.AppendChild(shipmentTrackRecordElement);
                        foreach (string shipmentTracksProperty in shipmentTracksProperties)
                        {
                            shipmentTrackRecordElement.AppendChild(NewFieldValueElement(xmlDoc, shipmentTracksProperty, Helper.GetValue(shipmentTracks, shipmentTracksProperty)));
                        }
                    }
                }
                if (shipment.comments != null)
                {
                    XmlElement shipmentCommentsRecordsElement = NewRecordsNode(xmlDoc, "ShipmentComments");
                    shipmentRecordElement.AppendChild(shipmentCommentsRecordsElement);
                    foreach (ShipmentComment shipmentComment in shipment.comments)
                    {
                        XmlElement shipmentCommentRecordElement = NewRecordNode(xmlDoc);
                        shipmentCommentsRecordsElement.AppendChild(shipmentCommentRecordElement);
                        foreach (string shipmentCommentsProperty in shipmentCommentsProperties)
                        {
                            shipmentCommentRecordElement.AppendChild(NewFieldValueElement(xmlDoc, shipmentCommentsProperty, Helper.GetValue(shipmentComment, shipmentCommentsProperty)));
                        }
                    }
                }

                int intStoreId;
                // Same dictMaxIds rule as for credit memos, keyed by the shipment's store and
                // increment ids.
                if (int.TryParse(shipment.store_id, out intStoreId))
                {
                    int intOrderNumber;
                    if (int.TryParse(shipment.increment_id, out intOrderNumber))
                    {
                        // If the dictionary already contains this store id
                        // set it to the "order numbers" larger possible order
                        // number, in which case, the associated order number
                        // is already higher than the number given, and we don't
                        // need to modify it
                        if (dictMaxIds.ContainsKey(intStoreId))
                        {
                            int intOrderNumberReference = dictMaxIds[intStoreId];
                            if (intOrderNumber >= intOrderNumberReference)
                            {
                                dictMaxIds.Remove(intStoreId);
                                dictMaxIds.Add(intStoreId, intOrderNumber + 1);
                            }
                        }
                        else
                        {
                            dictMaxIds.Add(intStoreId, intOrderNumber + 1);
                        }
                    }
                }
            }
            return new XmlResult(dictMaxIds, xmlDoc.OuterXml);
        }

        /// <summary>
        /// limit is passed as GetMasterItems' max, so it caps the rows exported. Each Hashtable row
        /// becomes one Record with a Field per entry, and other row types are skipped. Hashtable
        /// enumeration order is unspecified, so field order within a record can differ from row to
        /// row.
        /// </summary>
        public string XmlDocumentMasterItemDownload(int limit = int.MaxValue)
        {
            TraceWriter.Write("XmlDocumentMassDownload()");
            IManXmlDocument xmlDoc = new IManXmlDocument();
            XmlElement rootElementRecords = xmlDoc.NewRecordsElement("RAPIDWebSyncItemMaster");
            xmlDoc.AppendChild(rootElementRecords);

            var massDownloads = GetMasterItems(limit);

            if (massDownloads != null)
            {
                foreach (var massDownload in massDownloads)
                {
                    Hashtable table; //make sure its a collection
                    if ((table = massDownload as Hashtable) != null)
                    {
                        XmlElement recordElement = xmlDoc.NewRecordElement();
                        foreach (DictionaryEntry downloadEntry in table)
                        {
                            recordElement.AppendChild(xmlDoc.NewFieldValueElement(downloadEntry));
                        }
                        rootElementRecords.AppendChild(recordElement);
                    }
                }
            }
            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Splits each row into one record per category id. category_ids is split on ", " and
        /// categories on " ;; ", paired by index, and each category path is split on "/" into up to
        /// five category_level fields. Example: ids "3, 7" and categories "Root/Tools ;;
        /// Root/Garden/Hoses" give two records, 3 with levels Root and Tools, and 7 with levels
        /// Root, Garden and Hoses.
        /// </summary>
        public string XmlDocumentCategoryItemDownload(int limit = int.MaxValue)
        {
            IManXmlDocument xmlDoc = new IManXmlDocument();
            XmlElement rootElementRecords = xmlDoc.NewRecordsElement("RAPIDWebSyncItemCategory");
            xmlDoc.AppendChild(rootElementRecords);

            var massDownloads = GetCategoryItems(limit);

            if (massDownloads != null)
            {
                foreach (var massDownload in massDownloads)
                {
                    Hashtable table; //make sure its a collection
                    if ((table = massDownload as Hashtable) != null)
                    {
                        List<string> categoryIds = new List<string>();
                        List<string> categoriesText = new List<string>();

                        // compare the category_ids and the categories fields

                        if (table.ContainsKey("category_ids"))
                        {
                            // The separator must be exactly ", "; empty pieces are dropped, so "3,
                            // 7, " gives two ids.
                            categoryIds = table["category_ids"].ToString().Split(new string[] { ", " },
                                    StringSplitOptions.RemoveEmptyEntries).ToList();
                        }

                        if (table.ContainsKey("categories"))
                        {
                            categoriesText = table["categories"].ToString().Split(new string[] { " ;; " },
                                      StringSplitOptions.RemoveEmptyEntries).ToList();
                        }
                        // A row with no category ids is written once as it came, through
                        // NewRecordElement(table).
                        if (categoryIds.Count == 0)
                        {
                            // Just write this product once with no category...
                            XmlElement recordElement = xmlDoc.NewRecordElement(table);
                            rootElementRecords.AppendChild(recordElement);
                        }
                        else
                        {
                            for (int i = 0; i < categoryIds.Count; i++)
                            {
                                XmlElement recordElement = xmlDoc.NewRecordElement();

                                // Every other entry of the row is copied unchanged into each
                                // per-category record.
                                foreach (DictionaryEntry downloadEntry in table)
                                {
                                    string downloadKey = downloadEntry.Key.ToString();
                                    if (downloadKey == "category_ids")
                                    {
                                        // Each record carries one id from category_ids in place of
                                        // the full list.
                                        recordElement.AppendChild(xmlDoc.NewFieldValueElement(downloadKey, categoryIds[i]));
                                    }
                                    else if (downloadKey == "categories")
                                    {
                                        // 2015-08-10
                                        // M-1674 I know there are 6 categories being brought back
                                        // (based on category_ids) but we only have a reference for 5 category strings...
                                        // Just do a simple check to see if we have a string to "split"
                                        // and if so, go ahead, otherwise skip it...
                                        if (categoriesText.Count > i)
                                        {
                                            string categoryEntry = categoriesText[i];
                                            recordElement.AppendChild(xmlDoc.NewFieldValueElement(downloadKey, categoryEntry));
                                            List<string> categoryHierarchy = categoryEntry.Split(new string[] { "/" },
                                                StringSplitOptions.RemoveEmptyEntries).ToList();

                                            // Levels past the fifth are not written; a path with
                                            // fewer levels writes only those it has.
                                            for (int j = 0; j < 5; j++)
                                            {
                                                if (categoryHierarchy.Count >= j + 1)
                                                {
                                                    recordElement.AppendChild(xmlDoc.NewFieldValueElement("category_level_" + (j + 1), categoryHierarchy[j]));
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        recordElement.AppendChild(xmlDoc.NewFieldValueElement(downloadEntry));
                                    }
                                }
                                rootElementRecords.AppendChild(recordElement);
                            }
                        }
                    }
                }
            }
            return xmlDoc.OuterXml;
        }
        #endregion

        #endregion

        #region XML DOCUMENT HELPER METHODS

        /// <summary>
        /// Each attribute is set only when its argument is not string.Empty, in the order name,
        /// value, type.
        /// </summary>
        public static XmlElement NewElement(XmlDocument xmlDoc, string nodename, string nameAttribute, string parentid, string typeAttribute, string valueAttribute)
        {
            XmlElement xmlElement = xmlDoc.CreateElement(nodename);
            if (nameAttribute != string.Empty)
            {
                xmlElement.SetAttribute("name", nameAttribute);
            }
            if (valueAttribute != string.Empty)
            {
                xmlElement.SetAttribute("value", valueAttribute);
            }
            if (typeAttribute != string.Empty)
            {
                xmlElement.SetAttribute("type", typeAttribute);
            }
            return xmlElement;
        }

        public static XmlElement NewRecordsNode(XmlDocument xmlDoc, string name)
        {
            // Records elements carry only a name attribute, which names the data type or child
            // collection.
            return NewElement(xmlDoc, "Records", name, "", "", "");
        }

        public static XmlElement NewRecordNode(XmlDocument xmlDoc)
        {
            return NewElement(xmlDoc, "Record", "", "", "", "");
        }

        /// <summary>
        /// NewElement leaves value out for an empty string, so it is set explicitly here: ("sku",
        /// "") becomes &lt;Field name="sku" value="" /&gt;, keeping the attribute on every Field.
        /// </summary>
        public static XmlElement NewFieldValueElement(XmlDocument xmlDoc, string name, string value)
        {
            XmlElement xmlElement = NewElement(xmlDoc, "Field", name, "", "", value);
            if (value == string.Empty)
            {
                xmlElement.SetAttribute("value", string.Empty);
            }
            return xmlElement;
        }

        #endregion

        #region Destructor

        /// <summary>
        /// Runs only when Dispose was not called, because Dispose suppresses finalization.
        /// </summary>
        ~Client()
        {
            Dispose(false);
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Gets/sets if this object has been disposed already.
        /// </summary>
        private bool disposedValue;
        /// <summary>
        /// Set by Connect after a successful login and read by DisconnectFromMagento.
        /// </summary>
        public bool _isConnected = false;

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing,
        /// or resetting unmanaged resources under certain conditions.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // disposedValue makes the EndSession attempt happen at most once, whether Dispose or
            // the finalizer runs first.
            if (!disposedValue)
            {
                if (disposing)
                {
                }
                // Also runs from the finalizer, so the EndSession call may be sent on the
                // finalizer thread when Dispose was never called. A failed EndSession is dropped:
                // thrown there, it would end the process.
                try
                {
                    DisconnectFromMagento();
                }
                catch
                {
                }
                disposedValue = true;
            }
        }

        /// <summary>
        /// Releases all resources used by Client.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Finalization is suppressed because the session has already been ended, or its ending
            // attempted, by the call above.
            GC.SuppressFinalize(this);
        }
        #endregion

    }
}
