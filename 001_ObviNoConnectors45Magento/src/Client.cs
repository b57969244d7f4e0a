/*
 * Wraps one Magento session reached over XML-RPC. Connecting logs in and stores a session id, and
 * the remote calls here send it with the store URL. Thin wrappers call the remote API for
 * customers, addresses, products, orders, shipments, invoices, credit memos, sublogins and
 * customer credit, and pass each response with a context string to Helper.HandleResponse. Builder
 * methods on top of these assemble XML documents: field metadata, push import definitions, and
 * record downloads, some of which also return one past the highest increment id seen per store.
 * Attribute sets, the product list, attribute codes and the region helper are fetched on first
 * read and cached, so a connection must exist before any of them is read.
 */
namespace ObviNo.Connectors45.Magento
{
    using System;
    using System.Xml;
    using System.Xml.Linq;
    using System.Linq;
    using System.Text;
    using System.IO;
    using System.IO.Compression;
    using System.Collections;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Security.Cryptography;

    using CookComputing.XmlRpc;

    using Realisable.Resources;
    using Realisable.Utils;
    using Realisable.Utils.DTO;
    using Realisable.Log;
    using Realisable.JobDefinition;
    using Realisable.JobDefinition.IManDotNet;

    /// <summary>
    /// Holds the credentials, the session id and several lazily filled caches for one connection.
    /// None of the API methods can work until ConnectToMagento has stored a URL and session id,
    /// because each of them passes those two fields to the remote call.
    /// </summary>
    public class Client
    {
        public const string INVALID_XML_RESPONSE = "Response from server does not contain valid XML.";

        /// <summary>
        /// The URL, user and password are kept after login so that MassUpdater can log in again
        /// with exactly the same values before a long batch run.
        /// </summary>
        private string _url;
        private string _user;
        private string _password;
        /// <summary>
        /// Session token returned by Connection.Login. Every API wrapper passes it with the URL, so
        /// a new login replaces it for all later calls made through this instance.
        /// </summary>
        private string _sessionId;

        /// <summary>
        /// Cache behind productAttributeSets. It stays null until the first read, which costs one
        /// remote List call.
        /// </summary>
        private ProductAttributeSet[] _productAttributeSets;
        /// <summary>
        /// Cache behind defaultProductAttributeSetId. It stays null while no attribute set named
        /// Default has been found, so each read scans the sets again.
        /// </summary>
        private string _defaultProductAttributeSetId;

        /// <summary>
        /// Cache behind allProducts. It is filled by one catalogue-wide List call and then reused,
        /// so later product changes on the server are not seen by this instance.
        /// </summary>
        private CatalogProduct[] _allProducts;
        /// <summary>
        /// Cache behind productAttributeCodes. Building it takes one remote call per attribute set,
        /// so the first read can be slow on stores with many sets.
        /// </summary>
        private List<string> _productAttributeCodes;
        private List<string> _productAttributes;
        private RegionHelper _regionHelper;

        /// <summary>
        /// The server is queried only while the cache is null. An empty array returned by the
        /// server is cached and reused, but a null response leaves the field null and the next read
        /// queries again.
        /// </summary>
        public ProductAttributeSet[] productAttributeSets
        {
            get
            {
                if (_productAttributeSets == null)
                {
                    _productAttributeSets = this.GetProductAttributeSetList();
                }
                return _productAttributeSets;
            }
            private set
            {
                _productAttributeSets = value;
            }
        }

        /// <summary>
        /// Scans the cached sets for one whose Name equals "Default" with an exact, case-sensitive
        /// match. The loop does not stop at the first match, so if several sets carry that name the
        /// last one wins. When none matches, the id stays null and CreateProductSimple then passes
        /// a null attribute set id.
        /// </summary>
        public string defaultProductAttributeSetId
        {
            get
            {
                if (_defaultProductAttributeSetId == null)
                {
                    foreach (var attributeSet in productAttributeSets)
                    {
                        if (attributeSet.Name == "Default")
                        {
                            _defaultProductAttributeSetId = attributeSet.SetId;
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
        /// Read by XmlDocumentItems. The first read downloads the whole catalogue list through
        /// GetAllProducts, and every later read returns that same array.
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
            private set
            {
                _allProducts = value;
            }
        }

        /// <summary>
        /// Attribute codes from all attribute sets, merged without case-insensitive duplicates.
        /// ItemBatchXMLPushFields, GetAllProductProperties, GetAllOrderProductProperties and
        /// XmlDocumentItems all read this one cached list, so callers must copy it before changing
        /// it.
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
            private set
            {
                _productAttributeCodes = value;
            }
        }

        public List<string> ProductAttributes
        {
            get
            {
                return _productAttributes;
            }
            private set
            {
                _productAttributes = value;
            }
        }

        /// <summary>
        /// Built on first use with the URL and session id current at that moment. A later login,
        /// such as the one MassUpdater performs, does not rebuild it, so it keeps the session id it
        /// was created with.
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

        /// <summary>
        /// Set to true only after Connection.Login has returned and its response has passed through
        /// HandleResponse. DisconnectFromMagento does not set it back to false.
        /// </summary>
        public bool _isConnected = false;

        /// <summary>
        /// Leaves the URL and session id null. Any API method called before ConnectToMagento
        /// therefore sends null connection values to the remote call.
        /// </summary>
        public Client() { TraceWriter.Write("MagentoHelper() created."); }

        /// <summary>
        /// Logs in at construction time, so a failed login surfaces from the constructor and no
        /// half-connected instance is returned.
        /// </summary>
        public Client(string url, string username, string password)
        {
            ConnectToMagento(url, username, password);
        }

        /// <summary>
        /// Connects with the settings held in the DTO; see the DTO overload of ConnectToMagento for
        /// how the URL is obtained from them.
        /// </summary>
        public Client(SystemConnectorDTO system)
        {
            ConnectToMagento(system);
        }

        /// <summary>
        /// Wraps the id in a SystemConnectorDTO and connects through the DTO overload.
        /// </summary>
        public Client(string systemId)
        {
            ConnectToMagento(new SystemConnectorDTO(systemId));
        }

        /// <summary>
        /// The DTO's ConnectionString is passed through Encryption.DecryptString to obtain the
        /// store URL. UserId and Password are passed on as they are held in the DTO.
        /// </summary>
        public void ConnectToMagento(SystemConnectorDTO system)
        {
            ConnectToMagento(Realisable.Utils.Encryption.DecryptString(system.ConnectionString, String.Empty), system.UserId, system.Password);
        }

        /// <summary>
        /// Only values equal to String.Empty are rejected by the checks below. Null values pass the
        /// checks and reach Connection.Login.
        /// </summary>
        public void ConnectToMagento(string url, string user, string password)
        {
            // The password is replaced by asterisks in the context string, so the trace and any
            // error context show the URL and user but not the secret.
            var context = string.Format("ConnectToMagento() - Connection.Login({0}, {1}, {2})", url, user, "********");
            TraceWriter.Write(context);

            // Each empty argument is reported with its own ArgumentException before any network
            // call is made.
            if (url == String.Empty)
            {
                throw new ArgumentException("Magento Connector String cannot be empty.");
            }

            if (user == String.Empty)
            {
                throw new ArgumentException("Magento Connector Username cannot be empty.");
            }

            if (password == String.Empty)
            {
                throw new ArgumentException("Magento Connector Password cannot be empty.");
            }

            // The credentials are stored before the login call, so they are already replaced even
            // when the login that follows fails.
            _url = url;
            _user = user;
            _password = password;

            // The returned session id replaces the previous one, which lets MassUpdater call this
            // method again on a live instance.
            _sessionId = Helper.HandleResponse(Connection.Login(_url, _user, _password), context);

            // Reached only when the login and HandleResponse return without throwing.
            this._isConnected = true;

            TraceWriter.Write("Connection successful.");
        }

        /// <summary>
        /// Collects the attribute codes of every attribute set into one list. A code is added only
        /// if no code already in the list matches it ignoring case, so the first spelling seen is
        /// kept. Example: set A returns [color, size] and set B returns [Color, weight]; the result
        /// is [color, size, weight].
        /// </summary>
        private List<string> BuildProductAttributeList()
        {
            TraceWriter.Write("BuildProductAttributeList()");
            var list = new List<string>();

            foreach (var attributeSet in productAttributeSets)
            {
                TraceWriter.Write("Building ProductAttributes List for AttributeSet: [{0}] - '{1}'", attributeSet.SetId, attributeSet.Name);
                foreach (var productAttribute in GetProductAttributeList(attributeSet.SetId))
                {
                    // The Any scan is linear, so building the list grows with the square of the
                    // number of codes; the check keeps one entry per code regardless of case.
                    if (!list.Any(pa => pa.Equals(productAttribute.Code,StringComparison.OrdinalIgnoreCase)))
                    {
                        list.Add(productAttribute.Code);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Ends the remote session but leaves _sessionId, _isConnected and every cache as they are,
        /// so later calls through this instance still send the ended session id.
        /// </summary>
        public void DisconnectFromMagento()
        {
            var context = "DisconnectFromMagento() - Connection.EndSession()";

            Helper.HandleResponse(Connection.EndSession(_url, _sessionId), context);
        }

        public Category GetCategory(int id)
        {
            string context = string.Format("GetCategory({0})", id);
            return Helper.HandleResponse(Category.Info(_url, _sessionId, id), context);
        }

        /// <summary>
        /// The status, store, increment id and limit filters are built by
        /// Helper.BuildOrderXmlRpcStruct. requestedStatuses must not be null, because string.Join
        /// runs on it while the context string is built.
        /// </summary>
        public SalesOrder[] GetOrderList(string[] requestedStatuses, string store_id, string order_increment_id, int limit = int.MaxValue)
        {
            string context = string.Format("GetOrderList() - Order.List({0}, {1}, {2}, {3})", string.Join("|", requestedStatuses), store_id, order_increment_id, limit);

            // The limit defaults to int.MaxValue, so callers that do not pass a count ask for
            // every matching order.
            XmlRpcStruct xmlrpcstruct = Helper.BuildOrderXmlRpcStruct(requestedStatuses, store_id, order_increment_id, limit);

            return Helper.HandleResponse(SalesOrder.List(_url, _sessionId, xmlrpcstruct), context);
        }

        /// <summary>
        /// Used by XmlDocumentOrder to turn a listed order into its full detail record, keyed by
        /// increment_id rather than by order_id.
        /// </summary>
        private OrderInfo GetOrderInfo(SalesOrder order)
        {
            return GetOrderInfo(order.increment_id);
        }

        /// <summary>
        /// Looks an order up by its increment_id. XmlDocumentCreditMemos also calls this with an
        /// order number obtained from GetIncrementIdFromOrderId.
        /// </summary>
        public OrderInfo GetOrderInfo(string increment_id)
        {
            var context = string.Format("GetOrderInfo() - Order.Info({0})", increment_id);
            return Helper.HandleResponse(SalesOrder.Info(_url, _sessionId, increment_id), context);
        }

        /// <summary>
        /// Adds a status change and comment to the order identified by its increment id; notify is
        /// passed through to the server unchanged.
        /// </summary>
        public bool AddOrderComment(string orderNumber, string status, string comment, bool notify)
        {
            var context = string.Format("AddOrderComment() - Order.AddComment({0}, {1}, {2}, {3})",orderNumber,status,comment,notify);
            return Helper.HandleResponse(SalesOrder.AddComment(_url, _sessionId, orderNumber, status, comment, notify), context);
        }

        /// <summary>
        /// Maps an internal order_id to the order's increment_id. It lists orders filtered with
        /// order_id equal to the given value and takes the first result. XmlDocumentShipments and
        /// XmlDocumentCreditMemos use it, because their records carry only order_id.
        /// </summary>
        private string GetIncrementIdFromOrderId(string order_id)
        {
            string context = string.Format("GetIncrementIDFromOrderID() - Order.List({0})", order_id);
            TraceWriter.Write(context);

            // The outer struct maps a field name to an inner struct that holds an operator and a
            // value, which is the filter shape every List call in this class uses.
            var xmlrpcstruct = new XmlRpcStruct();
            var filtersStruct = new XmlRpcStruct();

            // No match returns null; a failed lookup throws.
            filtersStruct.Add("eq", order_id);
            xmlrpcstruct.Add("order_id", filtersStruct);

            // The first element is taken when several orders are returned for the same order_id.
            var orders = Helper.HandleResponse(SalesOrder.List(_url, _sessionId, xmlrpcstruct), context);
            if (orders.Length > 0)
            {
                return orders[0].increment_id;
            }

            return null;
        }

        /// <summary>
        /// Unlike the other wrappers, it passes an empty context string to HandleResponse.
        /// </summary>
        public GiftCard[] GetGiftCardList(string quote_id)
        {
            return Helper.HandleResponse(GiftCard.List(_url, _sessionId, quote_id), "");
        }

        /// <summary>
        /// With a null or empty store_id, an empty filter struct is sent, so no store filter is
        /// applied. Otherwise the filter is store_id equal to the value.
        /// </summary>
        private Customer[] GetCustomerList(string store_id)
        {
            string context = string.Format("GetCustomerList() - Customer.List({0})", store_id);
            var xmlrpcstruct = new XmlRpcStruct();

            // The filter is added only when a store id is given.
            if (!String.IsNullOrEmpty(store_id))
            {
                XmlRpcStruct filtersStruct = new XmlRpcStruct();
                filtersStruct.Add("eq", store_id);
                xmlrpcstruct.Add("store_id", filtersStruct);
            }
            return Helper.HandleResponse(Customer.List(_url, _sessionId, xmlrpcstruct), context);
        }

        /// <summary>
        /// Only the Key of each pair is used, as the store id; the Value is ignored. A store listed
        /// twice is fetched twice and its customers are added twice.
        /// </summary>
        private List<Customer> BuildCustomerList(List<KeyValuePair<string,string>> list)
        {
            List<Customer> customers = new List<Customer>();
            foreach (var item in list)
            {
                Customer[] customerArray = GetCustomerList(item.Key);
                foreach (Customer cust in customerArray)
                {
                    customers.Add(cust);
                }
            }
            return customers;
        }

        /// <summary>
        /// An order with a null customer_id yields a new, empty Customer instead of null, so
        /// callers can read its properties without a null check.
        /// </summary>
        public Customer GetCustomer(OrderInfo orderInfo)
        {
            Customer customer = new Customer();

            // An empty string is not treated like null here, so an empty customer_id is still sent
            // to Customer.Info.
            if (orderInfo.customer_id != null)
            {
                customer = GetCustomer(orderInfo.customer_id);
            }

            return customer;
        }

        /// <summary>
        /// Fetches a customer by id. XmlDocumentCreditMemos calls it directly and reads firstname
        /// and lastname from the result.
        /// </summary>
        public Customer GetCustomer(string customer_id)
        {
            var context = string.Format("GetCustomer() - Customer.Info({0})",customer_id);
            return Helper.HandleResponse(Customer.Info(_url, _sessionId, customer_id), context);
        }

        /// <summary>
        /// Returns the value the server sends back for the created customer, as a string.
        /// </summary>
        public string CreateCustomer(Customer customer)
        {
            var context = string.Format("CreateCustomer() - Customer.Create()");
            return Helper.HandleResponse(Customer.Create(_url, _sessionId, customer), context);
        }

        /// <summary>
        /// The id used for the update is read from the customer object itself, so customer_id must
        /// be set before calling.
        /// </summary>
        public bool UpdateCustomer(Customer customer)
        {
            var context = string.Format("UpdateCustomer() - Customer.Update({0})", customer.customer_id);
            return Helper.HandleResponse(Customer.Update(_url, _sessionId, customer.customer_id, customer), context);
        }

        public bool DeleteCustomer(string customer_id)
        {
            var context = string.Format("DeleteCustomer() - Customer.Delete({0})", customer_id);
            return Helper.HandleResponse(Customer.Delete(_url, _sessionId, customer_id), context);
        }

        public string[] GetCustomerAttributes()
        {
            var context = "GetCustomerAttributes() - Customer.GetAttributes()";
            return Helper.HandleResponse(Customer.GetAttributes(_url, _sessionId), context);
        }

        public CustomerGroup[] GetCustomerGroups()
        {
            var context = "GetCustomerGroups() - CustomerGroup.List()";
            return Helper.HandleResponse(CustomerGroup.List(_url, _sessionId), context);
        }

        public string AddCustomerAddress(CustomerAddress customerAddress)
        {
            var context = "AddCustomerAddress() - CustomerAddress.Create()";
            return Helper.HandleResponse(CustomerAddress.Create(_url, _sessionId, customerAddress), context);
        }

        /// <summary>
        /// The address id sent to the server is taken from the object's customer_address_id, which
        /// must therefore be filled before calling.
        /// </summary>
        public bool UpdateCustomerAddress(CustomerAddress customerAddress)
        {
            var context = string.Format("UpdateCustomerAddress() - CustomerAddress.Update({0})", customerAddress.customer_address_id);
            return Helper.HandleResponse(CustomerAddress.Update(_url, _sessionId, customerAddress.customer_address_id, customerAddress), context);
        }

        public bool DeleteCustomerAddress(int customerAddressId)
        {
            var context = string.Format("DeleteCustomerAddress() - CustomerAddress.Delete({0})", customerAddressId);
            return Helper.HandleResponse(CustomerAddress.Delete(_url, _sessionId, customerAddressId), context);
        }

        public string[] GetCustomerAddressAttributes()
        {
            var context = "GetCustomerAddressAttributes() - CustomerAddress.GetAttributes()";
            return Helper.HandleResponse(CustomerAddress.GetAttributes(_url, _sessionId), context);
        }

        public CustomerAddress[] GetCustomerAddresses(string customer_id)
        {
            var context = string.Format("GetCustomerAddresses() - CustomerAddress.List({0})", customer_id);
            return Helper.HandleResponse(CustomerAddress.List(_url, _sessionId, customer_id), context);
        }

        public CustomerAddress GetCustomerAddress(string customer_address_id)
        {
            var context = string.Format("GetCustomerAddress() - CustomerAddress.Info({0})", customer_address_id);
            return Helper.HandleResponse(CustomerAddress.Info(_url, _sessionId, customer_address_id), context);
        }

        /// <summary>
        /// Fills region_id from country and region name only when region_id is null or empty and
        /// both country_id and region are non-empty. In every other case the address is returned
        /// unchanged. The same object is changed in place and returned. Example: country_id "US",
        /// region "Texas" and no region_id give a region_id equal to whatever
        /// RegionHelper.GetRegionIdFromRegionName returns for that pair.
        /// </summary>
        public CustomerAddress SetCustomerAddressRegionId(CustomerAddress customerAddress)
        {
            TraceWriter.Write("SetCustomerAddressRegionId()");

            // An address that already has a region_id is never looked up again, even if its region
            // name disagrees with it.
            if (String.IsNullOrEmpty(customerAddress.region_id))
            {
                TraceWriter.Write("Region_Id is not set on address.  Lookup needed.");
                // Both inputs must be non-empty; otherwise region_id stays empty and no remote
                // lookup is made.
                if (!String.IsNullOrEmpty(customerAddress.country_id) && !String.IsNullOrEmpty(customerAddress.region))
                {
                    customerAddress.region_id = RegionHelper.GetRegionIdFromRegionName(customerAddress.country_id, customerAddress.region);
                }
            }
            else
            {
                TraceWriter.Write("Region_Id is set on address.  No lookup needed.");
            }

            TraceWriter.Write("SetRegionId({0}, {1}) --> {2}", customerAddress.country_id, customerAddress.region, customerAddress.region_id);

            return customerAddress;
        }

        /// <summary>
        /// Struct form of the lookup, used by CustomerAddressMultiCall on each address before it is
        /// sent. The struct is changed in place and also returned.
        /// </summary>
        public XmlRpcStruct SetCustomerAddressRegionId(XmlRpcStruct customerAddress)
        {
            TraceWriter.Write("SetCustomerAddressRegionId()");

            // A missing region_id key and an empty region_id value both trigger the lookup.
            if (!customerAddress.ContainsKey("region_id") || customerAddress["region_id"].ToString() == String.Empty)
            {
                TraceWriter.Write("Region_Id is not set on address.  Lookup needed.");
                // Only the presence of the keys is checked, not their contents, so empty country
                // or region values are still passed to the lookup.
                if (customerAddress.ContainsKey("country_id") && customerAddress.ContainsKey("region"))
                {
                    customerAddress["region_id"] = RegionHelper.GetRegionIdFromRegionName(customerAddress["country_id"].ToString(), customerAddress["region"].ToString());
                }
            }
            else
            {
                TraceWriter.Write("Region_Id set to '{0}'.  No lookup needed.",customerAddress["region_id"]);
            }

            return customerAddress;
        }

        /// <summary>
        /// Reads the group prices from the full product record. The result is null when the SKU
        /// lookup returns null; exceptions from the lookup propagate.
        /// </summary>
        public GroupPrice[] GetGroupPrices(string sku)
        {
            CatalogProduct prod = GetProductBySKU(sku);
            return prod == null ? null : prod.group_price;
        }

        /// <summary>
        /// Same pattern as GetGroupPrices, but for the product record's own tier_price array.
        /// GetProductTierPrices gets tier prices from a separate API call instead.
        /// </summary>
        public ProductTierPrice[] GetTierPrices(string sku)
        {
            CatalogProduct prod = GetProductBySKU(sku);
            return prod == null ? null : prod.tier_price;
        }

        /// <summary>
        /// Every product created here is of type "simple" in the attribute set named Default. When
        /// no such set exists, the id passed is null.
        /// </summary>
        public string CreateProductSimple(CatalogProduct prod)
        {
            // Reading this property can trigger two remote calls on first use: the attribute set
            // list, then a scan of it in memory.
            string attributeSetId = defaultProductAttributeSetId;

            var context = string.Format("CreateProductSimple(sku: '{0}', attributeSetId: '{1}')", prod.sku, attributeSetId);

            return Helper.HandleResponse(CatalogProduct.Create(_url, _sessionId, "simple", attributeSetId, prod.sku, prod), context);
        }

        /// <summary>
        /// The SKU is sent with one trailing space appended, as GetProductBySKU and
        /// GetProductTierPrices also do, so all SKU-keyed calls send the same form of the SKU.
        /// </summary>
        public bool UpdateProductBySku(CatalogProduct prod)
        {
            var context = string.Format("UpdateProductBySku() - CatalogProduct.Update({0});", prod.sku);
            // The context string shows the SKU without the trailing space that is actually sent.
            return Helper.HandleResponse(CatalogProduct.Update(_url, _sessionId, prod.sku + " ", prod), context);
        }

        /// <summary>
        /// Store-scoped variant; the same trailing space is appended to the SKU.
        /// </summary>
        public bool UpdateProductBySku(CatalogProduct prod, string store_id)
        {
            var context = string.Format("UpdateProductBySku() - CatalogProduct.Update({0}, {1})", prod.sku, store_id);
            return Helper.HandleResponse(CatalogProduct.Update(_url, _sessionId, prod.sku + " ", prod, store_id), context);
        }

        /// <summary>
        /// Addresses the product by product_id, so no trailing space is added. The id is sent as
        /// the string held on the object.
        /// </summary>
        public bool UpdateProductByProductId(CatalogProduct prod, string store_id)
        {
            var context = string.Format("UpdateProductByProductId() - CatalogProduct.Update({0}, {1})", prod.product_id, store_id);
            return Helper.HandleResponse(CatalogProduct.Update(_url, _sessionId, prod.product_id, prod, store_id), context);
        }

        /// <summary>
        /// Lists the whole catalogue in one call by filtering sku with the pattern "%". Under SQL
        /// LIKE rules this matches any non-null SKU.
        /// </summary>
        private CatalogProduct[] GetAllProducts()
        {
            var context = "GetAllProducts() - CatalogProduct.List()";

            var xmlrpcstruct = new XmlRpcStruct();
            XmlRpcStruct filtersStruct = new XmlRpcStruct();
            // Filter shape: sku => { like => "%" }.
            filtersStruct.Add("like", "%");
            xmlrpcstruct.Add("sku", filtersStruct);

            return Helper.HandleResponse(CatalogProduct.List(_url,_sessionId,xmlrpcstruct),context);
        }

        /// <summary>
        /// Product lookup by numeric id. EnsureProduct tries this first, before the SKU lookup.
        /// </summary>
        public CatalogProduct GetProductByProductId(int productId)
        {
            var context = string.Format("GetProductByProductId() - CatalogProduct.Info({0})", productId);
            return Helper.HandleResponse(CatalogProduct.Info(_url, _sessionId, productId), context);
        }

        /// <summary>
        /// The SKU is sent with a trailing space appended, matching UpdateProductBySku and
        /// GetProductTierPrices.
        /// </summary>
        public CatalogProduct GetProductBySKU(string sku)
        {
            var context = string.Format("GetProductBySKU() - CatalogProduct.Info({0})", sku);
            // A null sku becomes a single space after the concatenation rather than a null
            // argument.
            return Helper.HandleResponse(CatalogProduct.Info(_url, _sessionId, sku + " "), context);
        }

        /// <summary>
        /// Any exception from the lookup, not only a not-found fault, is reported as false. A null
        /// result is also reported as false.
        /// </summary>
        public bool DoesItemExistBySKU(string sku)
        {
            TraceWriter.Write("DoesItemExistBySKU({0})",sku);
            try
            {
                var item = GetProductBySKU(sku);
                return (item != null);
            }
            catch 
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike DoesItemExistBySKU, exceptions from the lookup are not caught here and reach the
        /// caller.
        /// </summary>
        public bool DoesItemExistByProductId(int product_id)
        {
            TraceWriter.Write("DoesItemExistByProductId({0})",product_id);
            CatalogProduct prod = GetProductByProductId(product_id);
            return prod != null;
        }

        /// <summary>
        /// Finds the catalogue record for an order line or listed product. It returns null when
        /// neither the id nor the SKU is usable, or when the lookups return null. Exceptions from
        /// either lookup propagate; XmlDocumentOrder catches them and aborts only on a
        /// product-not-exists fault.
        /// </summary>
        public CatalogProduct EnsureProduct(CatalogProduct orderProduct)
        {
            TraceWriter.Write("EnsureProduct()");
            CatalogProduct product = null;
            // The product id is tried first and the SKU only when that yields null. A missing or
            // non-numeric id leaves product null, so the SKU is tried.
            if (orderProduct.product_id != null)
            {
                int intProductId;
                if (int.TryParse(orderProduct.product_id, out intProductId))
                {
                    product = this.GetProductByProductId(intProductId);
                    TraceWriter.Write("Product found via GetProductByProductId({0})",intProductId);
                }
            }

            // An empty SKU is treated like a missing one, so no lookup is made for it.
            if (product == null)
            {
                if (orderProduct.sku != null)
                {
                    if (orderProduct.sku != string.Empty)
                    {
                        product = this.GetProductBySKU(orderProduct.sku);
                        TraceWriter.Write("Product found via GetProductBySKU({0})",orderProduct.sku);
                    }
                }
            }

            return product;
        }

        /// <summary>
        /// Sends the records in batches of threshold records and wraps the joined batch responses
        /// in one Response element. The caller's list is emptied as a side effect. Example: 2,500
        /// records with threshold 1,000 give batches of 1,000, 1,000 and 500. threshold must be
        /// positive: with 0 and a non-empty list nothing is removed and the loop does not end, and
        /// a negative value makes GetRange throw.
        /// </summary>
        public string MassUpdater(List<Dictionary<string, object>> dic, string updateOperation, string[] columns, int threshold)
        {
            TraceWriter.Write("MassUpdater({0}, {1}, {2}, {3})", dic.Count, updateOperation, string.Join("-", columns), threshold);

            // ReConnect to Magento.  MagentoMassUploader has timed out at 1000 units.
            this.ConnectToMagento(this._url, this._user, this._password);

            // Each server response is appended as-is between the opening and closing tags; nothing
            // escapes or checks it.
            var response = "<Response>";
            while (dic.Count > 0)
            {
                // The test is strictly greater, so a list of exactly threshold records goes to the
                // else branch as one final batch.
                if (dic.Count > threshold)
                {
                    var range = dic.GetRange(0,threshold);
                    dic.RemoveRange(0,threshold);
                    response += MassUpdate(range, updateOperation, columns);
                }
                else
                {
                    // The else branch sends the remaining list itself and then clears it, which
                    // ends the loop.
                    response += MassUpdate(dic, updateOperation, columns);
                    dic.RemoveRange(0,dic.Count);
                }
            }

            // The closing tag is added even when the list was empty, giving
            // "<Response></Response>".
            response += "</Response>";

            return response;
        }

        /// <summary>
        /// Serialises one batch to XML, compresses and base64-encodes it, and sends it with the
        /// update operation and column list. The server's response string is returned to
        /// MassUpdater.
        /// </summary>
        private string MassUpdate(List<Dictionary<string, object>> dic, string updateOperation, string[] columns)
        {
            var context = string.Format("MassUpdate() - Product.MassUpdate({0},{1},{2})", dic.Count, updateOperation, string.Join("|", columns));
            // WriteXML fixes the element layout the server receives, so the names Products,
            // Product, TierPrice and GroupPrice must be kept in step with the server side.
            var payload = WriteXML(dic);
            // The whole payload is built in memory twice, as XML text and as its base64 form,
            // before it is sent.
            var compressed = CompressString(payload);

            return Helper.HandleResponse(CatalogProduct.MassUpdate(this._url, this._sessionId, compressed, updateOperation, columns), context);
        }

        /// <summary>
        /// Writes each record as a Product element whose child elements are named after the
        /// dictionary keys. Values under TierPrices or GroupPrices must be
        /// List&lt;Dictionary&lt;string,string&gt;&gt; and become repeated TierPrice or GroupPrice
        /// elements. Every other value is written with ToString, so a null value throws. Keys must
        /// be valid XML names, because XmlWriter rejects others. Example: {sku: "A1", TierPrices:
        /// [{qty: "5", price: "8"}]} becomes
        /// &lt;Product&gt;&lt;sku&gt;A1&lt;/sku&gt;&lt;TierPrice&gt;&lt;qty&gt;5&lt;/qty&gt;&lt;price&gt;8&lt;/price&gt;&lt;/TierPrice&gt;&lt;/Product&gt;.
        /// </summary>
        private static string WriteXML(List<Dictionary<string, object>> massUpdateRecords)
        {
            using (var stringWriter = new Utf8StringWriter())
            {
                using (var xmlWriter = XmlWriter.Create(stringWriter))
                {
                    // The XML declaration is part of the payload that is compressed and sent.
                    xmlWriter.WriteStartDocument();

                    xmlWriter.WriteStartElement("Products");
                    foreach (var record in massUpdateRecords)
                    {
                        xmlWriter.WriteStartElement("Product");
                        foreach (var fieldValue in record)
                        {
                            // The key names are compared exactly, so "tierprices" would fall to
                            // the else branch and the cast would not be attempted.
                            if (fieldValue.Key == "TierPrices")
                            {
                                foreach (var tierprice in (List<Dictionary<string,string>>)fieldValue.Value)
                                {
                                    xmlWriter.WriteStartElement("TierPrice");
                                    foreach (var tp in tierprice)
                                    {
                                        xmlWriter.WriteElementString(tp.Key,tp.Value);
                                    }
                                    xmlWriter.WriteEndElement();
                                }
                            } else if (fieldValue.Key == "GroupPrices")
                            {
                                foreach (var groupPrice in (List<Dictionary<string, string>>)fieldValue.Value)
                                {
                                    xmlWriter.WriteStartElement("GroupPrice");
                                    foreach (var gp in groupPrice)
                                    {
                                        xmlWriter.WriteElementString(gp.Key, gp.Value);
                                    }
                                    xmlWriter.WriteEndElement();
                                }
                            } else
                            {
                                // Values are written with the current culture's ToString, so a
                                // numeric value can come out with a comma as the decimal separator
                                // on some machines.
                                xmlWriter.WriteElementString(fieldValue.Key,fieldValue.Value.ToString());
                            }
                        }
                        xmlWriter.WriteEndElement();
                    }
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndDocument();
                }

                return stringWriter.ToString();
            }
        }

        private static string WriteXML2(List<Dictionary<string, object>> massUpdateRecords)
        {
            var xmlDoc = new XDocument();

            var products = new XElement("Products");

            foreach (var record in massUpdateRecords)
            {
                var xRecord = new XElement("Record");
                products.Add(xRecord);

                foreach (var fieldValue in record)
                {
                    if (fieldValue.Key == "TierPrices")
                    {
                        foreach (var tierprice in (List<Dictionary<string, string>>)fieldValue.Value)
                        {
                            var xTierPrice = new XElement("TierPrice");
                            foreach (var tp in tierprice)
                            {
                                xTierPrice.Add(new XElement(tp.Key, tp.Value));
                            }
                            xRecord.Add(xTierPrice);
                        }
                    } else if (fieldValue.Key == "GroupPrices")
                    {
                        foreach (var groupPrice in (List<Dictionary<string, string>>)fieldValue.Value)
                        {
                            var xGroupPrice = new XElement("GroupPrice");
                            foreach (var gp in groupPrice)
                            {
                                xGroupPrice.Add(new XElement(gp.Key, gp.Value));
                            }
                            xRecord.Add(xGroupPrice);
                        }
                    } else
                    {
                        xRecord.Add(new XElement(fieldValue.Key, fieldValue.Value.ToString()));
                    }
                }
            }

            return xmlDoc.ToString();
        }

        /// <summary>
        /// Converts text to UTF-8, compresses it with gzip and returns the bytes as base64, which
        /// is the form MassUpdate sends.
        /// </summary>
        private static string CompressString(string value)
        {
            var bytSrc = Encoding.UTF8.GetBytes(value);
            var aMemoryStream = new MemoryStream();
            // The stream is opened with leaveOpen set to true, and the GZipStream is disposed
            // before the memory stream is read, so the final gzip block is flushed while the
            // memory stream stays usable.
            using (var aZipStream = new GZipStream(aMemoryStream, CompressionMode.Compress, true))
            {
                aZipStream.Write(bytSrc, 0, bytSrc.Length);
            }

            // The stream is rewound before the read, because writing left the position at the end.
            aMemoryStream.Position = 0;
            // The length is read after the compressor has been disposed, so it includes the gzip
            // trailer.
            var bytZipped = new byte[aMemoryStream.Length];
            aMemoryStream.Read(bytZipped, 0, bytZipped.Length);
            string zipB64 = Convert.ToBase64String(bytZipped);
            aMemoryStream.Close();
            return zipB64;
        }

        private static string Encrypt(string text)
        {
            return text;
        }

        private static string Encrypt3DES(string message, string key, bool bCompress = false)
        {
            var des = new DESCryptoServiceProvider();
            des.Key = Encoding.UTF8.GetBytes(key);
            des.Mode = CipherMode.ECB;
            des.Padding = PaddingMode.Zeros;

            ICryptoTransform transform = des.CreateEncryptor();
            byte[] Buffer = Encoding.UTF8.GetBytes(message);

            if (bCompress)
            {
                var encBuffer = transform.TransformFinalBlock(Buffer, 0, Buffer.Length);
                var memoryStream = new MemoryStream();
                var zipStream = new DeflateStream(memoryStream, CompressionMode.Compress);
                zipStream.Write(encBuffer, 0, encBuffer.Length);
                zipStream.Close();
                var result = memoryStream.ToArray();
                zipStream.Close();
                memoryStream.Close();
                return Convert.ToBase64String(result);
            }
            return Convert.ToBase64String(transform.TransformFinalBlock(Buffer, 0, Buffer.Length));
        }

        /// <summary>
        /// Tier prices from the dedicated tier price API, with the same trailing space appended to
        /// the SKU. XmlDocumentItems merges these with the product record's own tier_price array.
        /// </summary>
        public ProductTierPrice[] GetProductTierPrices(string sku)
        {
            var context = string.Format("GetProductTierPrices() - ProductTierPrice({0})", sku);

            return Helper.HandleResponse(ProductTierPrice.List(_url, _sessionId, sku + " "), context);
        }

        /// <summary>
        /// Backing call for the lazily cached productAttributeSets property.
        /// </summary>
        private ProductAttributeSet[] GetProductAttributeSetList()
        {
            var context = "GetProductAttributeSetList() - ProductAttributeSet.List()";
            return Helper.HandleResponse(ProductAttributeSet.List(_url, _sessionId), context);
        }

        /// <summary>
        /// Looks up one product attribute by its id.
        /// </summary>
        private ProductAttribute GetProductAttributeInfo(string productAttributeId)
        {
            var context = string.Format("GetProductAttributeInfo() - ProductAttribute.Info({0})", productAttributeId);
            return Helper.HandleResponse(ProductAttribute.Info(_url, _sessionId, productAttributeId), context);
        }

        /// <summary>
        /// Used by GetMediaImageFields to find attributes whose FrontendInput is media_image.
        /// </summary>
        public ProductAttribute[] GetAllProductAttributes()
        {
            var context = "GetAllProductAttributes()";
            return Helper.HandleResponse(CatalogProduct.GetAllAttributes(_url, _sessionId), context);
        }

        /// <summary>
        /// Asks for the additional attributes of a simple product in the Default attribute set, so
        /// it can trigger the attribute set lookup on first use.
        /// </summary>
        public ProductAttribute[] GetListOfAdditionalAttributes()
        {
            var context = "GetAllProductAttributes()";
            return Helper.HandleResponse(CatalogProduct.ListOfAdditionalAttributes(_url, _sessionId, "simple", defaultProductAttributeSetId), context);
        }

        /// <summary>
        /// Called once per attribute set by BuildProductAttributeList.
        /// </summary>
        private ProductAttribute[] GetProductAttributeList(string attributeSetId)
        {
            var context = string.Format("GetProductAttributeArray() - ProductAttribute.List({0})", attributeSetId);
            return Helper.HandleResponse(ProductAttribute.List(_url, _sessionId, attributeSetId), context);
        }

        /// <summary>
        /// Returns the first additional field of a custom option whose title equals the option
        /// value after HTML decoding, using an exact, case-sensitive comparison. The result is null
        /// when the option info is null, it has no additional fields, or no title matches.
        /// Exceptions from the option lookup propagate to XmlDocumentOrder, which handles them per
        /// option type.
        /// </summary>
        private ProductCustomOptionAdditionalField GetOptionAdditionalField(string optionId, string optionValue)
        {
            TraceWriter.Write("GetOptionAdditionalField({0}, {1})", optionId, optionValue);

            var info = this.GetProductCustomOptionInfo(optionId);
            var optionValueTitle = System.Web.HttpUtility.HtmlDecode(optionValue); // Converts &quote; to '"'
            if (info != null)
            {
                if (info.additional_fields != null)
                {
                    foreach (var additionalField in info.additional_fields)
                    {
                        // The first matching title wins, so options with duplicate titles always
                        // resolve to the earliest of them.
                        if (additionalField.title == optionValueTitle)
                        {
                            return additionalField;
                        }
                    }
                }                
            }

            return null;
        }

        /// <summary>
        /// One remote call per option value. XmlDocumentOrder can call this many times for a single
        /// order line.
        /// </summary>
        private ProductCustomOptionInfoEntity GetProductCustomOptionInfo(string optionId)
        {
            var context = string.Format("GetProductCustomOptionInfo() - ProductCustomOption.Info({0})", optionId);
            return Helper.HandleResponse(ProductCustomOption.Info(_url, _sessionId, optionId), context);
        }

        /// <summary>
        /// The store and increment id filters are built by Helper.BuildXmlRpcStruct, the same
        /// helper the invoice and credit memo lists use.
        /// </summary>
        private Shipment[] GetShipmentList(string store_id, string shipment_increment_id)
        {
            var context = string.Format("GetShipmentList() - Shipment.List({0}, {1})", store_id, shipment_increment_id);

            // Each pair from the caller's list results in one call, made from
            // XmlDocumentShipments.
            XmlRpcStruct xmlrpcstruct = Helper.BuildXmlRpcStruct(store_id, shipment_increment_id);

            return Helper.HandleResponse(Shipment.List(_url, _sessionId, xmlrpcstruct), context);
        }

        /// <summary>
        /// Full shipment record, including the items, tracks and comments that XmlDocumentShipments
        /// nests.
        /// </summary>
        private ShipmentInfo GetShipmentInfo(string increment_id)
        {
            var context = string.Format("GetShipmentInfo() - Shipment.Info({0})", increment_id);
            return Helper.HandleResponse(Shipment.Info(_url, _sessionId, increment_id), context);
        }

        /// <summary>
        /// Any exception from the info call, not only a not-found fault, is reported as false.
        /// </summary>
        public bool DoesShipmentExist(string shipmentnumber)
        {
            TraceWriter.Write("DoesShipmentExist({0})",shipmentnumber);
            try 
	        {
                GetShipmentInfo(shipmentnumber);
                TraceWriter.Write("DoesShipmentExist() = true");
                return true;
	        }
	        catch (Exception) 
	        {
                TraceWriter.Write("DoesShipmentExist() = false");
		        return false;
	        }
        }

        /// <summary>
        /// sendEmail is true for "true" in any letter case or for "1"; anything else, including the
        /// default empty string, means no email. sendEmail must not be null, because ToUpper is
        /// called on it.
        /// </summary>
        public string CreateShipment(string ordernumber, XmlRpcStruct items, string comment = "", string sendEmail = "")
        {
            var context = string.Format("CreateShipment() - Shipment.Create({0}, {1}, {2}, {3})", ordernumber, items.Count, comment, sendEmail);
            // Example: "True" and "1" both give true, while "yes" and "0" give false.
            bool sendEmailBool = (sendEmail.ToUpper() == "TRUE" || sendEmail == "1") ? true : false;
            return Helper.HandleResponse(Shipment.Create(_url, _sessionId, ordernumber, items, comment, sendEmailBool), context);
        }

        /// <summary>
        /// Adds a comment to an existing shipment identified by shipment_id.
        /// </summary>
        public bool AddShipmentComment(string shipment_id, string comment)
        {
            var context = string.Format("AddShipmentComment() - Shipment.AddComment({0}, {1})", shipment_id, comment);
            return Helper.HandleResponse(Shipment.AddComment(_url, _sessionId, shipment_id, comment), context);
        }

        /// <summary>
        /// Attaches a carrier code, a title and a tracking number to an existing shipment.
        /// </summary>
        public string AddShipmentTrackingNumber(string shipment_id, string carrier, string title, string trackingnumber)
        {
            var context = string.Format("AddShipmentTrackingNumber() - Shipment.AddTrack({0}, {1}, {2}, {3})", shipment_id, carrier, title, trackingnumber);
            return Helper.HandleResponse(Shipment.AddTrack(_url, _sessionId, shipment_id, carrier, title, trackingnumber), context);
        }

        /// <summary>
        /// One List call per store and increment id pair; the filter comes from
        /// Helper.BuildXmlRpcStruct.
        /// </summary>
        public Invoice[] GetInvoiceList(string store_id, string invoice_increment_id)
        {
            var context = string.Format("GetInvoiceList() - Invoice.List({0}, {1})", store_id, invoice_increment_id);
            var xmlrpcstruct = Helper.BuildXmlRpcStruct(store_id, invoice_increment_id);

            return Helper.HandleResponse(Invoice.List(_url, _sessionId, xmlrpcstruct), context);
        }

        /// <summary>
        /// Gathers the invoices for every store pair in list order, then trims by a signed count. A
        /// positive count keeps the first N invoices, a negative count keeps the last N, and text
        /// that does not parse means all. Example: 10 invoices with "-3" skip 7 and keep the last
        /// three. "0" returns none, and "-2147483648" makes Math.Abs throw OverflowException.
        /// </summary>
        public List<Invoice> BuildInvoiceList(List<KeyValuePair<string, string>> list, string requestedCount)
        {
            var invoices = new List<Invoice>();

            int requestedCountAsInt;
            // A count that does not parse becomes int.MaxValue, which is never below the total, so
            // no trimming happens.
            requestedCountAsInt = int.TryParse(requestedCount, out requestedCountAsInt) ? requestedCountAsInt : int.MaxValue;
            // The sign is captured before Math.Abs drops it; zero counts as not-from-top.
            var startFromTop = requestedCountAsInt > 0;
            // Math.Abs has no positive counterpart for int.MinValue, so that value throws here.
            requestedCountAsInt = Math.Abs(requestedCountAsInt);

            // No sorting is applied: the order is each call's own order, store by store, as listed
            // by the caller.
            foreach (var item in list)
            {
                var invoiceArray = GetInvoiceList(item.Key, item.Value);
                foreach (var invoice in invoiceArray)
                {
                    invoices.Add(invoice);
                }
            }

            var totalCount = invoices.Count;

            // Trimming happens only when fewer records are asked for than were found.
            if (requestedCountAsInt < totalCount)
            {
                if (startFromTop)
                {
                    invoices = invoices.Take(requestedCountAsInt).ToList();
                }
                else
                {
                    // Example: 10 invoices with N = 3 give Skip(7), leaving invoices 8, 9 and 10.
                    invoices = invoices.Skip(totalCount - requestedCountAsInt).ToList();
                }
            }

            return invoices;
        }

        /// <summary>
        /// Full invoice record, including items and comments; XmlDocumentInvoices calls it once per
        /// listed invoice.
        /// </summary>
        public Invoice GetInvoiceInfo(string increment_id)
        {
            var context = "GetInvoiceInfo() - Invoice.Info(" + increment_id + ")";
            return Helper.HandleResponse(Invoice.Info(_url, _sessionId, increment_id), context);
        }

        /// <summary>
        /// Any exception from the info call is reported as false, not only a not-found fault.
        /// </summary>
        public bool DoesInvoiceExist(string invoicenumber)
        {
            TraceWriter.Write("DoesInvoiceExist({0})",invoicenumber);
            try
            {
                this.GetInvoiceInfo(invoicenumber);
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
        /// Same sendEmail rule as CreateShipment: "true" in any letter case or "1" means send,
        /// anything else means no email, and null throws.
        /// </summary>
        public string CreateInvoice(string ordernumber, XmlRpcStruct items, string comment = "", string sendEmail = "")
        {
            var context = string.Format("CreateInvoice() - Invoice.Create({0}, {1}, {2}, {3})", ordernumber, items.Count, comment, sendEmail);
            bool sendEmailBool = (sendEmail.ToUpper() == "TRUE" || sendEmail == "1") ? true : false;
            return Helper.HandleResponse(Invoice.Create(_url,_sessionId,ordernumber,items,comment,sendEmailBool),context);
        }

        /// <summary>
        /// Same store and increment id filter helper as the invoice and shipment lists.
        /// </summary>
        private CreditMemo[] GetCreditMemoList(string store_id, string creditmemo_increment_id)
        {
            string context = string.Format("GetCreditMemos() - CreditMemo.List({0} - {1})", store_id, creditmemo_increment_id);

            var xmlrpcstruct = Helper.BuildXmlRpcStruct(store_id, creditmemo_increment_id);

            return Helper.HandleResponse(CreditMemo.List(_url, _sessionId, xmlrpcstruct), context);
        }

        /// <summary>
        /// Same gathering and signed-count trimming as BuildInvoiceList. A positive count keeps the
        /// first N, a negative count keeps the last N, and an unparsable count keeps all.
        /// </summary>
        public List<CreditMemo> BuildCreditMemoList(List<KeyValuePair<string, string>> list, string requestedCount)
        {
            var creditmemos = new List<CreditMemo>();

            int requestedCountAsInt;
            requestedCountAsInt = int.TryParse(requestedCount, out requestedCountAsInt) ? requestedCountAsInt : int.MaxValue;
            bool startFromTop = requestedCountAsInt > 0;
            requestedCountAsInt = Math.Abs(requestedCountAsInt);

            foreach (var item in list)
            {
                var creditmemoArray = GetCreditMemoList(item.Key, item.Value);
                foreach (var memo in creditmemoArray)
                {
                    creditmemos.Add(memo);
                }
            }

            var totalCount = creditmemos.Count;

            if (requestedCountAsInt < totalCount)
            {
                if (startFromTop)
                {
                    creditmemos = creditmemos.Take(requestedCountAsInt).ToList();
                }
                else
                {
                    creditmemos = creditmemos.Skip(totalCount - requestedCountAsInt).ToList();
                }
            }

            return creditmemos;
        }

        /// <summary>
        /// Fetches the full credit memo for one increment id; XmlDocumentCreditMemos skips any memo
        /// for which this returns null.
        /// </summary>
        public CreditMemo GetCreditMemoInfo(string memoId)
        {
            var context = string.Format("GetCreditMemoInfo() - CreditMemo.Info({0})", memoId);
            return Helper.HandleResponse(CreditMemo.Info(_url, _sessionId, memoId), context);
        }

        /// <summary>
        /// The CreateCreditMemo overloads that take no items pass an empty CreditMemoItem array.
        /// The last overload takes the items as an XmlRpcStruct and the refund as an int rather
        /// than a string.
        /// </summary>
        public string CreateCreditMemo(string order_id)
        {
            var context = string.Format("CreateCreditMemo() - CreditMemo.Create({0})", order_id);
            return Helper.HandleResponse(CreditMemo.Create(_url,_sessionId,order_id),context);
        }

        /// <summary>
        /// Sends an empty item array together with the comment.
        /// </summary>
        public string CreateCreditMemo(string order_id, string comment)
        {
            var context = string.Format("CreateCreditMemo() - CreditMemo.Create({0}, {1})", order_id, comment);
            return Helper.HandleResponse(CreditMemo.Create(_url, _sessionId, order_id, new CreditMemoItem[]{}, comment), context);
        }

        /// <summary>
        /// notify and include_comment are passed as ints and refund as a string, exactly as the
        /// caller supplies them.
        /// </summary>
        public string CreateCreditMemo(string order_id, string comment, int notify, int include_comment, string refund)
        {
            var context = string.Format("CreateCreditMemo() - CreditMemo.Create({0}, {1}, {2}, {3}, {4}", order_id, comment, notify, include_comment , refund);
            return Helper.HandleResponse(CreditMemo.Create(_url, _sessionId, order_id, new CreditMemoItem[] { }, comment, notify, include_comment, refund), context);

        }

        /// <summary>
        /// Items are passed as a prepared XmlRpcStruct; only its count appears in the context
        /// string.
        /// </summary>
        public string CreateCreditMemo(string order_id, XmlRpcStruct credit_memos, string comment, int notify, int include_comment, int refund)
        {
            var context = string.Format("CreateCreditMemo() - CreditMemo.Create({0}, {1}, {2}, {3}, {4}, {5}", order_id, credit_memos.Count, comment, notify, include_comment, refund);
            return Helper.HandleResponse(CreditMemo.Create(_url, _sessionId, order_id, credit_memos, comment, notify, include_comment, refund), context);
        }

        /// <summary>
        /// Sets only the quantity: is_in_stock is not set on the stock item. The quantity is sent
        /// as its string form.
        /// </summary>
        public bool UpdateInventory(string sku, int quantity)
        {
            var context = string.Format("UpdateInventory() - Inventory.Update({0}, {1})", sku, quantity);
            // The stock item carries the SKU both inside the object and as the separate key
            // argument.
            var catalogInventoryStockItem = new CatalogInventoryStockItem { sku = sku, qty = quantity.ToString()};
            var response = CatalogInventoryStockItem.Update(_url, _sessionId, sku, catalogInventoryStockItem);
            return Helper.HandleResponse(response, context);
        }

        /// <summary>
        /// Variant that also sets is_in_stock, sent as the string form of the int the caller
        /// passes.
        /// </summary>
        public bool UpdateInventory(string sku, int quantity, int isInStock)
        {
            var context = string.Format("UpdateIsInStock() - Inventory.Update({0}, {1}, {2})", sku, quantity, isInStock);
            var catalogInventoryStockItem = new CatalogInventoryStockItem { sku = sku, qty = quantity.ToString(), is_in_stock = isInStock.ToString()};
            return Helper.HandleResponse(CatalogInventoryStockItem.Update(_url,_sessionId,sku,catalogInventoryStockItem),context);
        }

        /// <summary>
        /// Uses the listed order's order_id, not its increment_id.
        /// </summary>
        public PaymentTransaction[] GetPaymentTransactionInfo(SalesOrder order)
        {
            return GetPaymentTransactionByOrderId(order.order_id);
        }

        /// <summary>
        /// Transactions for one internal order id. IsPaymentTransactionExtensionInstalled calls it
        /// with "0" as a probe.
        /// </summary>
        public PaymentTransaction[] GetPaymentTransactionByOrderId(string order_id)
        {
            var context = string.Format("GetPaymentTransactionInfo({0})", order_id);
            return Helper.HandleResponse(SalesOrder.GetTransaction(_url, _sessionId, order_id), context);
        }

        /// <summary>
        /// Fetches every transaction on the store at once.
        /// </summary>
        public PaymentTransaction[] GetPaymentTransactions()
        {
            var context = "GetPaymentTransactions()";
            return Helper.HandleResponse(SalesOrder.GetTransactions(_url, _sessionId), context);
        }

        /// <summary>
        /// Probes by requesting transactions for order id "0". A successful call, even one with an
        /// empty result, counts as installed, and any exception counts as not installed.
        /// XmlDocumentSource calls it once, and XmlDocumentOrder calls it once per order.
        /// </summary>
        public bool IsPaymentTransactionExtensionInstalled()
        {
            TraceWriter.Write("IsPaymentTransactionExtensionInstalled()");
            try
            {
                // The exception message is written to the trace in the catch block, which is the
                // only record of why the probe failed.
                GetPaymentTransactionByOrderId("0");
                TraceWriter.Write("IsPaymentTransactionExtensionInstalled() - true");
                return true;
            }
            catch (Exception e)
            {
                TraceWriter.Write("IsPaymentTransactionExtensionInstalled() - false - {0}",e.Message);
                return false;
            }
        }

        /// <summary>
        /// Every store visible to the session.
        /// </summary>
        public Store[] GetStoreList()
        {
            var context = "GetStoreList() - Store.List()";
            return Helper.HandleResponse(Store.List(_url, _sessionId), context);
        }

        /// <summary>
        /// Projects each store to its store_id, in the order the server returned them.
        /// </summary>
        public List<string> GetStoreIdList()
        {
            TraceWriter.Write("GetStoreIdList()");
            var stores = GetStoreList();
            var storeIdList = from store in stores
                              select store.store_id;
            return storeIdList.ToList();
        }

        #region Sublogin Extension

        /// <summary>
        /// Probes by listing sublogins for id "1". Any exception counts as the extension being
        /// absent. XmlDocumentPushSource uses the result to decide whether to emit the
        /// CustomerSublogin view.
        /// </summary>
        public bool IsSubloginExtensionEnabled()
        {
            TraceWriter.Write("IsSubloginExtensionEnabled()");
            try
            {
                // Only success or failure matters; the returned list is discarded.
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
        /// Returns the server's string result for the created sublogin.
        /// </summary>
        public string SubloginCreate(Sublogin sublogin)
        {
            var context = string.Format("SubloginCreate() - Sublogin.Create({0}, {1})", sublogin.EntityId, sublogin.Email);
            return Helper.HandleResponse(Sublogin.Create(this._url, this._sessionId, sublogin), context);
        }

        public bool SubloginDelete(string id)
        {
            var context = string.Format("SubloginDelete() - Sublogin.Delete({0})", id);
            return Helper.HandleResponse(Sublogin.Delete(this._url, this._sessionId, id), context);
        }

        public Sublogin GetSubloginInfo(string id)
        {
            var context = string.Format("GetSubloginInfo() - Sublogin.Info({0})", id);
            return Helper.HandleResponse(Sublogin.Info(this._url,this._sessionId,id),context);
        }

        /// <summary>
        /// Lists sublogins for an id; it also serves as the probe call in
        /// IsSubloginExtensionEnabled.
        /// </summary>
        public Sublogin[] GetSubloginList(string id)
        {
            var context = string.Format("GetSubloginList() - Sublogin.List({0})", id);
            return Helper.HandleResponse(Sublogin.List(this._url,this._sessionId,id),context);
        }

        /// <summary>
        /// Returns an empty string without any remote call when sublogin is null or subloginId is
        /// empty. A null subloginId passes this check and is sent to the server.
        /// </summary>
        public string SubloginUpdate(string subloginId, Sublogin sublogin)
        {
            var context = string.Format("SubloginUpdate() - Sublogin.Update({0})", subloginId);
            TraceWriter.Write(context);
            // The string.Empty comparison does not match null.
            if (sublogin == null || subloginId == string.Empty)
            {
                return string.Empty;
            }

            return Helper.HandleResponse(Sublogin.Update(this._url, this._sessionId, subloginId, sublogin), context);
        }

        #endregion

        #region ObviNo Sublogin Extension

        /// <summary>
        /// Same probe pattern as IsSubloginExtensionEnabled: it lists ObviNoSublogin records for id
        /// "1", and any exception means disabled.
        /// </summary>
        public bool IsObviNoSubloginExtensionEnabled()
        {
            TraceWriter.Write("IsObviNoSubloginExtensionEnabled()");
            try
            {
                // The returned list is discarded; only whether the call throws matters.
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
        /// Returns the server's string result for the created record.
        /// </summary>
        public string ObviNoSubloginCreate(ObviNoSublogin obvinoSublogin)
        {
            var context = string.Format("ObviNoSubloginCreate() - ObviNoSublogin.Create({0}, {1})", obvinoSublogin.EntityId, obvinoSublogin.Email);
            return Helper.HandleResponse(ObviNoSublogin.Create(this._url, this._sessionId, obvinoSublogin), context);
        }

        public bool ObviNoSubloginDelete(string id)
        {
            var context = string.Format("ObviNoSubloginDelete() - ObviNoSublogin.Delete({0})", id);
            return Helper.HandleResponse(ObviNoSublogin.Delete(this._url, this._sessionId, id), context);
        }

        public ObviNoSublogin GetObviNoSubloginInfo(string id)
        {
            var context = string.Format("ObviNoGetSubloginInfo() - ObviNoSublogin.Info({0})", id);
            return Helper.HandleResponse(ObviNoSublogin.Info(this._url, this._sessionId, id), context);
        }

        public ObviNoSublogin[] GetObviNoSubloginList(string id)
        {
            var context = string.Format("ObviNoGetSubloginList() - ObviNoSublogin.List({0})", id);
            return Helper.HandleResponse(ObviNoSublogin.List(this._url, this._sessionId, id), context);
        }

        /// <summary>
        /// Returns an empty string without calling the server when the record is null or the id is
        /// empty. A null id is not stopped by this check.
        /// </summary>
        public string ObviNoSubloginUpdate(string obvinoSubloginId, ObviNoSublogin obvinoSublogin)
        {
            var context = string.Format("ObviNoSubloginUpdate() - ObviNoSublogin.Update({0})", obvinoSubloginId);
            TraceWriter.Write(context);
            if (obvinoSublogin == null || obvinoSubloginId == string.Empty)
            {
                return string.Empty;
            }

            return Helper.HandleResponse(ObviNoSublogin.Update(this._url, this._sessionId, obvinoSubloginId, obvinoSublogin), context);
        }

        /// <summary>
        /// Both ids must be non-null and non-empty. A missing id throws before any remote call is
        /// made.
        /// </summary>
        public bool ObviNoSubloginConvert(string toObvinoSubloginCustomerId, string masterCustomerId)
        {
            var context = string.Format("ObviNoSubloginConvert() - ObviNoSublogin.Convert({0}, {1})", toObvinoSubloginCustomerId, masterCustomerId);
            TraceWriter.Write(context);

            // String.IsNullOrEmpty covers null, unlike the plain empty-string checks in the Update
            // methods.
            if (String.IsNullOrEmpty(toObvinoSubloginCustomerId))
            {
                throw new ArgumentNullException("ObviNoSubloginCustomerId must have a value.");
            }

            if (String.IsNullOrEmpty(masterCustomerId))
            {
                throw new ArgumentNullException("ObviNoSubloginMasterCustomerId must have a value.");
            }

            return Helper.HandleResponse(ObviNoSublogin.Convert(this._url, this._sessionId, toObvinoSubloginCustomerId, masterCustomerId), context);
        }
        #endregion

        #region CUSTOMER CREDIT
        /// <summary>
        /// Probes by listing all customer credit records. Any exception counts as the module being
        /// missing, and its message is traced. AllCustomerXMLPushFields uses the result to decide
        /// whether to add the CustomerCredit field.
        /// </summary>
        public bool IsCustomerCreditEnabled()
        {
            TraceWriter.Write("IsCustomerCreditEnabled()");
            try
            {
                this.CustomerCreditList();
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

        /// <summary>
        /// The credit balance is returned as a double from the server response.
        /// </summary>
        public double GetCustomerCredit(string customer_id)
        {
            var context = string.Format("GetCustomerCredit() - CustomerCredit.GetCredit({0})", customer_id);
            return Helper.HandleResponse(CustomerCredit.GetCredit(_url,_sessionId,customer_id),context);
        }

        /// <summary>
        /// Sets the balance to an absolute amount, unlike Increase and Decrease, which change it by
        /// an amount.
        /// </summary>
        public bool SetCustomerCredit(string customer_id, double amount)
        {
            var context = string.Format("SetCustomerCredit() - CustomerCredit.SetCredit({0}, {1})", customer_id, amount);
            return Helper.HandleResponse(CustomerCredit.SetCredit(_url,_sessionId,customer_id,amount),context);
        }

        /// <summary>
        /// Takes the customer id as an int, while Get and Set take it as a string.
        /// </summary>
        public bool IncreaseCustomerCredit(int customer_id, double amount)
        {
            var context = string.Format("IncreaseCustomerCredit() - CustomerCredit.IncreaseCredit({0}, {1})", customer_id, amount);
            return Helper.HandleResponse(CustomerCredit.IncreaseCredit(_url,_sessionId,customer_id,amount),context);
        }

        public bool DecreaseCustomerCredit(int customer_id, double amount)
        {
            var context = string.Format("DecreaseCustomerCredit() - CustomerCredit.DecreaseCredit({0}, {1})", customer_id, amount);
            return Helper.HandleResponse(CustomerCredit.DecreaseCredit(_url,_sessionId,customer_id,amount),context);
        }

        /// <summary>
        /// Lists the credit of every customer; the probe in IsCustomerCreditEnabled uses this call.
        /// </summary>
        public CustomerCredit[] CustomerCreditList()
        {
            var context = string.Format("CustomerCreditList() - CustomerCredit.List()");
            return Helper.HandleResponse(CustomerCredit.List(_url, _sessionId), context);
        }
        #endregion

        /// <summary>
        /// Sends prepared call arrays in batches through Customer.MultiCall and collects the
        /// results in submission order. When the server answers "Request Entity Too Large", the
        /// same batch is retried at half the size, and that smaller size then stays for the rest of
        /// the run. Example: 100 calls with chunkSize 40; the first 40 are refused, chunk becomes
        /// 20, and five batches of 20 follow. Any other exception propagates, and the results
        /// gathered so far are lost. chunkSize must be positive, or the loop makes no progress.
        /// </summary>
        public object[] CustomerMultiCall(IList<CustomerCall> calls, int chunkSize)
        {
            TraceWriter.Write("CustomerMultiCall - Found {0} records to upload.   ChunkSize: {1}", calls.Count, chunkSize);
            var returned = new List<object>();
            var chunk = chunkSize; // Keep chunkSize separate so it is not affected on subsequent calls.
            // The call arrays are copied into a new list, so removing sent batches does not touch
            // the caller's list.
            var multicall = new List<object>();
            foreach (var call in calls)
            {
                multicall.Add(call.call);
            }

            // Each pass removes exactly the batch that succeeded, so the loop ends once every call
            // has been answered.
            while (multicall.Count > 0)
            {
                TraceWriter.Write("MultiCall count is greater than 0: {0}",multicall.Count);
                var chunkingList = new List<object>();
                // A batch is a prefix copy while more calls remain than the current chunk size.
                if (multicall.Count > chunk)
                {
                    TraceWriter.Write("multicall Count ({0}) greater than chunk size ({1})", multicall.Count, chunk);
                    chunkingList = multicall.GetRange(0,chunk);
                }
                else
                {
                    TraceWriter.Write("multicall Count ({0}) not greater than chunk size ({1})", multicall.Count, chunk);
                    // The final batch reuses the working list itself, and chunk is set to its
                    // count so that RemoveRange below clears it exactly.
                    chunkingList = multicall;
                    chunk = multicall.Count;
                }

                try
                {
                    TraceWriter.Write("Attempting Multicall with size of: {0}", chunkingList.Count);
                    // The results are appended in the order the server returns them for this
                    // batch.
                    var results = Customer.MultiCall(this._url, this._sessionId, chunkingList.ToArray());
                    TraceWriter.Write("Returned result, add return value to list, reduce group");
                    foreach (var response in results)
                    {
                        returned.Add(response);
                    }
                    // Removal happens only after a successful call, so a refused batch stays at
                    // the front of the list and is retried.
                    multicall.RemoveRange(0,chunk);
                }
                catch (Exception ex)
                {
                    // Only an XmlRpcServerException whose message matches exactly triggers the
                    // retry; any other message or exception type is rethrown.
                    if (ex is XmlRpcServerException)
                    {
                        if (((XmlRpcServerException)ex).Message == "Request Entity Too Large")
                        {
                            TraceWriter.Write("Request Entity Too Large - decreasing chunk size...");
                            // Integer halving: 5 becomes 2, and 2 becomes 1. At a chunk size of 1,
                            // a refusal ends the run with an exception.
                            if (chunk > 1)
                            {
                                // The reduced size persists, so later batches are also sent at the
                                // smaller size even if they would fit at the larger one.
                                chunk /= 2;
                                TraceWriter.Write("Chunk size set to {0}.", chunk);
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
                    else
                    {
                        throw;
                    }
                }
            }

            return returned.ToArray();
        }

        /// <summary>
        /// Rewrites each call before sending it, then batches the calls the same way
        /// CustomerMultiCall does. The address struct is taken from the first or second parameter.
        /// Its streetline1 to streetline4 keys are merged into street, Customer_Address_Id is
        /// dropped, region_id is filled when missing, and the call is rebuilt as [method, [call.id,
        /// address]]. Calls whose call value or parameter value is not an array are skipped and
        /// produce no result, so the result array can be shorter than the input list.
        /// </summary>
        public object[] CustomerAddressMultiCall(IList<CustomerAddressCall> calls, int chunkSize)
        {
            TraceWriter.Write("CustomerAddressMultiCall - Found {0} records to upload.  ChunkSize: {1}", calls.Count, chunkSize);
            var returned = new List<object>();
            var chunk = chunkSize; // Keep chunkSize separate so it is not affected on subsequent calls.
            var multicall = new List<object>();
            // Only the method name and the address struct are kept from each original call; the
            // other parameters are replaced by call.id.
            foreach (var call in calls)
            {
                // Only array-shaped calls are rewritten; anything else is skipped without a trace
                // line.
                if (call.call is Array)
                {
                    var callArray = (object[])call.call;
                    var callMethod = callArray[0].ToString();
                    var callParams = callArray[1];
                    if (callParams is Array)
                    {
                        var paramArray = (object[])callParams;
                        XmlRpcStruct xmlRpcCustomerAddress;

                        // Create calls built by CreateCustomerAddressMultiCall carry the struct
                        // first. Update calls built by UpdateCustomerAddressMultiCall carry the id
                        // first and the struct second.
                        if ((paramArray[0] != null) && (paramArray[0] is XmlRpcStruct))
                        {
                            xmlRpcCustomerAddress = (XmlRpcStruct)paramArray[0];
                        }
                        else if ((paramArray[1] != null) && (paramArray[1] is XmlRpcStruct))
                        {
                            // Update call: the struct follows the numeric id.
                            xmlRpcCustomerAddress = (XmlRpcStruct)paramArray[1];
                        }
                        else
                        {
                            // With no struct in either position, the call is still sent, with an
                            // empty street and no region lookup.
                            xmlRpcCustomerAddress = new XmlRpcStruct();
                        }

                        var strStreet = string.Empty;

                        // The key match is case-sensitive, so a lower-case customer_address_id key
                        // stays in the struct.
                        xmlRpcCustomerAddress.Remove("Customer_Address_Id");

                        if (xmlRpcCustomerAddress.ContainsKey("streetline1"))
                        {
                            strStreet += xmlRpcCustomerAddress["streetline1"];
                            xmlRpcCustomerAddress.Remove("streetline1");
                        }
                        if (xmlRpcCustomerAddress.ContainsKey("streetline2"))
                        {
                            // Each later line brings its own leading separator, so a missing line
                            // adds no empty line.
                            strStreet += Environment.NewLine + xmlRpcCustomerAddress["streetline2"];
                            xmlRpcCustomerAddress.Remove("streetline2");
                        }
                        if (xmlRpcCustomerAddress.ContainsKey("streetline3"))
                        {
                            strStreet += Environment.NewLine + xmlRpcCustomerAddress["streetline3"];
                            xmlRpcCustomerAddress.Remove("streetline3");
                        }
                        if (xmlRpcCustomerAddress.ContainsKey("streetline4"))
                        {
                            strStreet += Environment.NewLine + xmlRpcCustomerAddress["streetline4"];
                            xmlRpcCustomerAddress.Remove("streetline4");
                        }

                        // street is always written, even as an empty string when no streetline
                        // keys exist, replacing any street value already in the struct.
                        xmlRpcCustomerAddress["street"] = strStreet;

                        // Fills region_id from the country and region name when it is missing; see
                        // the XmlRpcStruct overload of SetCustomerAddressRegionId.
                        xmlRpcCustomerAddress = SetCustomerAddressRegionId(xmlRpcCustomerAddress);

                        // call.id becomes the first parameter, in front of the struct, for both
                        // create and update calls.
                        multicall.Add(new object[] { callMethod, new object[] { call.id, xmlRpcCustomerAddress } });
                    }
                }
            }

            // Same batching and halving as in CustomerMultiCall, without the per-batch trace
            // lines.
            while (multicall.Count > 0)
            {
                var chunkingList = new List<object>();
                if (multicall.Count > chunk)
                {
                    chunkingList = multicall.GetRange(0, chunk);
                }
                else
                {
                    chunkingList = multicall;
                    chunk = multicall.Count;
                }

                try
                {
                    var results = CustomerAddress.MultiCall(this._url, this._sessionId, chunkingList.ToArray());
                    foreach (var response in results)
                    {
                        returned.Add(response);
                    }
                    // The batch is removed only after its results are stored, so a refused batch
                    // is retried with a smaller size.
                    multicall.RemoveRange(0, chunk);
                }
                catch (Exception ex)
                {
                    if (ex is XmlRpcServerException)
                    {
                        if (((XmlRpcServerException)ex).Message == "Request Entity Too Large")
                        {
                            TraceWriter.Write("Request Entity Too Large - decreasing chunk size...");
                            if (chunk > 1)
                            {
                                chunk /= 2;
                                TraceWriter.Write("Chunk size set to {0}.", chunk);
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
                    else
                    {
                        throw;
                    }
                }
            }

            return returned.ToArray();
        }

        /// <summary>
        /// Builds one multicall entry: the method name "customer.create" followed by a parameter
        /// array holding only the struct.
        /// </summary>
        public object[] CreateCustomerMultiCall(XmlRpcStruct customer)
        {
            TraceWriter.Write("CreateCustomerMultiCall()");

            object[] parameters = new object[] { customer };
            return new object[] { "customer.create", parameters };
        }

        /// <summary>
        /// Builds a "customer_address.create" entry with the struct as its only parameter.
        /// CustomerAddressMultiCall later adds call.id in front of it.
        /// </summary>
        public object[] CreateCustomerAddressMultiCall(XmlRpcStruct customerAddress)
        {
            TraceWriter.Write("CreateCustomerAddressMultiCall()");
            object[] parameters = new object[] { customerAddress };
            return new object[] { "customer_address.create", parameters };
        }

        /// <summary>
        /// customer_id must be present and must parse as an int. It is removed from the caller's
        /// struct and passed as a separate first parameter. Example: {customer_id: "42", email:
        /// ...} becomes ["customer.update", [42, {email: ...}]]. A missing or non-numeric id throws
        /// after an error trace.
        /// </summary>
        public object[] UpdateCustomerMultiCall(XmlRpcStruct customer)
        {
            TraceWriter.Write("UpdateCustomerMultiCall()");

            if (customer.ContainsKey("customer_id"))
            {
                int id;
                // ToString on the stored value allows either a string or an int in the struct.
                if (int.TryParse(customer["customer_id"].ToString(), out id))
                {
                    // This changes the caller's struct, so the id is gone from it after this call.
                    customer.Remove("customer_id");
                    object[] parameters = new object[] { id, customer };
                    return new object[] { "customer.update", parameters };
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
        /// Same parsing rule as UpdateCustomerMultiCall, but customer_address_id stays inside the
        /// struct. CustomerAddressMultiCall later removes only the key spelled Customer_Address_Id.
        /// </summary>
        public object[] UpdateCustomerAddressMultiCall(XmlRpcStruct customerAddress)
        {
            TraceWriter.Write("UpdateCustomerAddressMultiCall()");
            if (customerAddress.ContainsKey("customer_address_id"))
            {
                int id;
                if (int.TryParse(customerAddress["customer_address_id"].ToString(), out id))
                {
                    // The parsed id leads the parameters, which is the position
                    // CustomerAddressMultiCall checks second when looking for the struct.
                    object[] parameters = new object[] { id, customerAddress };
                    return new object[] { "customer_address.update", parameters };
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

        /// <summary>
        /// Fetches one page of the bulk item download; page numbers start at 1. GetMasterItems
        /// drives the paging.
        /// </summary>
        public object[] MasterItemDownload(int limit = int.MaxValue, int page = 1)
        {
            var context = "GetMasterItemDowload()";
            return Helper.HandleResponse(CatalogProduct.MasterItemDownload(this._url,this._sessionId,limit,page),context);
        }

        /// <summary>
        /// Fetches one page of the bulk category download; GetCategoryItems drives the paging.
        /// </summary>
        public object[] CategoryItemDownload(int limit = int.MaxValue, int page = 1)
        {
            var context = "GetCategoryItemDownload()";
            return Helper.HandleResponse(CatalogProduct.CategoryItemDownload(this._url,this._sessionId, limit, page),context);
        }

        /// <summary>
        /// Every attribute code the server reports. AreMassItemDownloadsEnabled uses a successful
        /// call as its probe.
        /// </summary>
        public string[] GetAllAttributeCodes()
        {
            var context = "GetAllAttributeCodes()";
            return Helper.HandleResponse(CatalogProduct.GetAllAttributeCodes(_url,_sessionId),context);
        }

        /// <summary>
        /// The field list for the bulk master download: the server's attribute codes without
        /// tier_price and group_price, plus a fixed set of extra fields, all sorted. Duplicates
        /// between the two sources are not removed, so a code such as qty reported by the server
        /// appears twice.
        /// </summary>
        private List<string> MasterItemDownloadFields()
        {
            var fields = new List<string>();
            var attributeCodes = GetAllAttributeCodes();
            // These extra fields are added whether or not the server lists them.
            var originalIMANfields = new string[] { "qty", "is_in_stock", "attribute_set", "attribute_set_id", "product_id", "website_ids", "categories", "type" };
            // Matched exactly, with a case-sensitive comparison against each server code.
            var removedXMLfields = new[] { "tier_price", "group_price" };
            foreach (var attributeCode in attributeCodes)
            {
                if (!removedXMLfields.Contains(attributeCode))
                {
                    fields.Add(attributeCode);
                }
            }
            // The fixed fields are appended after filtering, so they are never removed by the
            // filter above.
            fields.AddRange(originalIMANfields);
            fields.Sort();
            return fields;            
        }

        /// <summary>
        /// Fixed field list for the category download. The five category_level fields match the
        /// five levels that XmlDocumentCategoryItemDownload splits out of each category path.
        /// </summary>
        private static List<string> CategoryItemDownloadFields()
        {
            var fields = new List<string>();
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
        /// Probes by fetching all attribute codes. Any exception means the bulk download types are
        /// left out of XmlDocumentSource.
        /// </summary>
        private bool AreMassItemDownloadsEnabled()
        {
            TraceWriter.Write("AreMassItemDownloadsEnabled()");
            try
            {
                this.GetAllAttributeCodes();
                return true;
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// Pages through the bulk master download until max items are collected. It stops when a
        /// page is shorter than the page size, when max is reached, or when an item already
        /// collected appears again as judged by MassDownloadComparer. Example: max 2,500 gives
        /// pages of 1,000; pages one and two fill 2,000 items, and on page three the 501st item
        /// finds the list full and ends the loop.
        /// </summary>
        public object[] GetMasterItems(int max = int.MaxValue)
        {
            // The page size never exceeds 1,000, and it shrinks to max when max is smaller, so a
            // small max fetches one short page.
            int downloadchunk = Math.Min(max, 1000);
            var items = new List<object>();
            bool isFinished = false;
            int page = 1;
            while (!isFinished)
            {
                object[] queryResult = this.MasterItemDownload(downloadchunk, page++);
                foreach (var item in queryResult)
                {
                    if (items.Count < max)
                    {
                        // The duplicate check scans every collected item, so the cost grows with
                        // the square of the item count.
                        if (!items.Contains(item, comparer: new MassDownloadComparer()))
                        {
                            items.Add(item);
                        }
                        else
                        {
                            // A repeated item ends paging, and the rest of that page is dropped.
                            isFinished = true;
                            break;
                        }
                    }
                    else
                    {
                        // Reaching max also discards the rest of the current page.
                        isFinished = true;
                        break;
                    }
                }

                // A page shorter than the requested size is taken as the last page. A full final
                // page costs one more request, which returns empty or repeated items.
                if (queryResult.Count() < downloadchunk)
                {
                    isFinished = true;
                }
            }
            return items.ToArray();
        }

        /// <summary>
        /// Same paging and stop rules as GetMasterItems, but with a fixed page size of 2,000 that
        /// does not shrink for a small max.
        /// </summary>
        public object[] GetCategoryItems(int max = int.MaxValue)
        {
            // A max below 2,000 still fetches a full page and then discards the surplus.
            int downloadchunk = 2000;
            var items = new List<object>();
            bool isFinished = false;
            int page = 1;
            while (!isFinished)
            {
                object[] queryResult = this.CategoryItemDownload(downloadchunk, page++);
                foreach (var item in queryResult)
                {
                    if (items.Count < max)
                    {
                        if (!items.Contains(item, comparer: new MassDownloadComparer()))
                        {
                            items.Add(item);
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
                if (queryResult.Count() < downloadchunk)
                {
                    isFinished = true;
                }
            }
            return items.ToArray();
        }

        /// <summary>
        /// Server attribute codes combined with the CatalogProduct property names, sorted.
        /// </summary>
        public List<string> GetAllProductProperties()
        {
            var attributeCodes = this.productAttributeCodes;
            var magentoCatalogProductProperties = Helper.GetProperties<CatalogProduct>();
            // Union drops only exact duplicates, so names differing only in letter case both stay
            // in the list.
            var productFields = attributeCodes.Union(magentoCatalogProductProperties).ToList();
            productFields.Sort();
            return productFields;
        }

        /// <summary>
        /// Property names of the list-level and info-level shipment types, merged without
        /// duplicates and sorted. XmlDocumentSource and XmlDocumentShipments both use this list.
        /// </summary>
        public static List<string> GetAllShipmentProperties()
        {
            var shipmentProperties = Helper.GetProperties<Shipment>();
            var shipmentInfoProperties = Helper.GetProperties<ShipmentInfo>();
            var total = shipmentProperties.Union(shipmentInfoProperties).ToList();
            total.Sort();
            return total;
        }

        /// <summary>
        /// Merges the OrderProduct property names, then the CatalogProduct property names, then the
        /// attribute codes, adding each name only if it is not already present with an exact match,
        /// and finally sorts them. A new list is returned on each call, so XmlDocumentOrder and
        /// XmlDocumentSource can change their copy freely.
        /// </summary>
        public List<string> GetAllOrderProductProperties()
        {
            var allProductProps = new List<string>();
            var orderProductProps = Helper.GetProperties<OrderProduct>();
            foreach (var prop in orderProductProps)
            {
                if (!(allProductProps.Contains(prop)))
                {
                    allProductProps.Add(prop);
                }
            }

            // Catalogue properties fill in names the order line type lacks; XmlDocumentOrder reads
            // those from the catalogue record.
            var catalogProductProps = Helper.GetProperties<CatalogProduct>();
            foreach (var prop in catalogProductProps)
            {
                if (!(allProductProps.Contains(prop)))
                {
                    allProductProps.Add(prop);
                }
            }

            // Reading this property can trigger the one-call-per-attribute-set build on first use.
            var productAttributeCodes = this.productAttributeCodes;
            foreach (var prop in productAttributeCodes)
            {
                if (!(allProductProps.Contains(prop)))
                {
                    allProductProps.Add(prop);
                }
            }
            allProductProps.Sort();
            return allProductProps;
        }

        /// <summary>
        /// The fixed customer push fields, plus CustomerCredit when the credit probe succeeds. The
        /// probe costs one remote call each time this runs.
        /// </summary>
        private List<string> AllCustomerXMLPushFields()
        {
            List<string> ret = Customer.GetPushFields();
            // This is a live probe, so the field list depends on the store's installed modules at
            // the time of the call.
            if (IsCustomerCreditEnabled())
            {
                ret.Add("CustomerCredit");
            }
            return ret;
        }

        /// <summary>
        /// Prefers the server's customer attribute list plus "password". If that call throws, it
        /// falls back to the fixed push fields converted to lower case, which then include
        /// "customercredit" when the credit module is present. The attribute list is sorted; the
        /// fallback keeps its own order.
        /// </summary>
        public List<string> CustomerBatchXMLPushFields()
        {
            try
            {
                var attributes = GetCustomerAttributes();
                var list = attributes.ToList();
                // password is added because the attribute list does not supply it, and it is
                // sorted in with the rest.
                list.Add("password");
                list.Sort();
                return list;
            }
            catch  (Exception e)
            {
                TraceWriter.WriteError(e.Message);
                TraceWriter.Write("Error with CustomerDataExtension... not installed?");
                // ConvertAll returns a new list, so the list returned by AllCustomerXMLPushFields
                // is not changed.
                return AllCustomerXMLPushFields().ConvertAll(d => d.ToLower());
            }
        }

        /// <summary>
        /// Starts from the server's address attribute list, drops the codes removed below,
        /// including street, and adds id, default-flag and streetline1 to streetline4 fields.
        /// CustomerAddressMultiCall merges those four lines back into street before sending. If the
        /// attribute call throws, the fixed list from AddressBatchXMLPushFields is used.
        /// </summary>
        public List<string> CustomerAddressBatchXMLPushFields()
        {
            try
            {
                var attributes = GetCustomerAddressAttributes();
                var list = attributes.ToList();
                // List.Remove drops only the first occurrence and ignores codes that are absent,
                // so stores without some of these attributes are handled.
                list.Remove("attribute_set_id");
                list.Remove("created_at");
                list.Remove("entity_id");
                list.Remove("entity_type_id");
                list.Remove("increment_id");
                list.Remove("parent_id");
                list.Remove("street");
                list.Remove("updated_at");
                list.Remove("vat_is_valid");     
                list.Remove("vat_request_id");
                list.Remove("vat_request_date");
                list.Remove("vat_request_success");
                list.Remove("vat_id");
                // Customer_Address_Id is written with this capitalisation to match the key
                // CustomerAddressMultiCall removes.
                list.Add("Customer_Address_Id");
                list.Add("is_default_billing");
                list.Add("is_default_shipping");
                list.Add("streetline1");
                list.Add("streetline2");
                list.Add("streetline3");
                list.Add("streetline4");
                list.Sort();
                return list;
            }
            catch
            {
                TraceWriter.Write("Error with CustomerDataExtension... not installed?");
                // The fallback list is not sorted, unlike the server-derived list.
                return AddressBatchXMLPushFields();
            }
        }

        /// <summary>
        /// Fixed address field list used when the server's address attribute list cannot be read;
        /// it includes the streetline and default-flag fields the batch upload expects.
        /// </summary>
        public List<string> AddressBatchXMLPushFields()
        {
            return new List<string>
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

        /// <summary>
        /// Fields accepted by the Sales Order push import, which XmlDocumentPushSource declares as
        /// update-only.
        /// </summary>
        private string[] SalesOrderXMLPushFields()
        {
            return new[]
                {
                    "increment_id",
                    "OrderNumberReference",
                    "NewMagentoStatus",
                    "AccpacTrackingNumber",
                    "Comment",
                    "Notify"
                };
        }

        /// <summary>
        /// Field list for the batch item import: a fixed set of common product fields, plus each
        /// attribute code not already present (compared ignoring case), plus the media_image
        /// attribute codes not already present, sorted. It reads productAttributeCodes and calls
        /// the server for media fields, so it can make several remote calls.
        /// </summary>
        public string[] ItemBatchXMLPushFields()
        {
            var commonCatalogProductProperties = new List<string>
                {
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
            // A code that differs only in letter case from a fixed field is left out, so the fixed
            // spelling wins.
            foreach (var productAttributeCode in productAttributeCodes)
            {
                if (!commonCatalogProductProperties.Any(pa => pa.Equals(productAttributeCode, StringComparison.OrdinalIgnoreCase)))
                {
                    commonCatalogProductProperties.Add(productAttributeCode);
                }
            }

            // Check for media_image data element type
            var mediaImageFields = GetMediaImageFields();
            TraceWriter.Write("Found media_image fields: " + String.Join(", ", mediaImageFields.ToArray()));

            // Failures in GetMediaImageFields result in fewer fields rather than an exception
            // here.
            foreach (var mediaImageField in mediaImageFields)
            {
                if (!commonCatalogProductProperties.Any(pa => pa.Equals(mediaImageField, StringComparison.Ordinal))) // Ordinal, because stores differ in the case of these codes
                {
                    commonCatalogProductProperties.Add(mediaImageField);
                }
            }

            // The default sort is culture-aware, so the order can differ from a plain
            // character-code order.
            commonCatalogProductProperties.Sort();
            
            return commonCatalogProductProperties.ToArray();
        }

        /// <summary>
        /// Codes of the attributes whose FrontendInput is exactly "media_image". Any exception is
        /// swallowed, and the codes collected before it are returned, which may be none.
        /// </summary>
        public List<string> GetMediaImageFields()
        {
            var mediaImageFields = new List<string>();
            try
            {
                // This is one remote call for all attributes rather than one per attribute set.
                var productAttributes = GetAllProductAttributes();
                foreach (var attr in productAttributes)
                {
                    // The comparison is exact and case-sensitive.
                    if (attr.FrontendInput == "media_image")
                    {
                        mediaImageFields.Add(attr.AttributeCode);
                    }
                }
            }
            catch
            {
            }

            return mediaImageFields;
        }

        /// <summary>
        /// Child fields of the ItemBatchTierPrice view in the push definition.
        /// </summary>
        private string[] ItemBatchTierPriceXMLPushFields()
        {
            return new[]
                {
                    "customer_group_id",
                    "price",
                    "qty"
                };
        }

        /// <summary>
        /// Child fields of the ItemBatchGroupPrice view in the push definition.
        /// </summary>
        private string[] ItemBatchGroupPriceXMLPushFields()
        {
            return new[]
                {
                    "group",
                    "price",
                    "website_id"
                };
        }

        /// <summary>
        /// Builds the metadata XML that names every downloadable record type and its fields. Field
        /// names come from the DTO property names via Helper.GetProperties, from server attribute
        /// lists, and from the caller's custom fields. A nested record is started before its parent
        /// is closed, so child records sit inside their parent Record element. Both arrays must be
        /// non-null, because Count() is called on them. Output depends on live probes: the bulk
        /// download types and the payment transaction record appear only when their probes succeed.
        /// </summary>
        public string XmlDocumentSource(string[] customHeaderFields, string[] customDetailFields)
        {
            TraceWriter.Write("xmlDocumentSource()");

            // Only the trace output differs between the two branches; the arrays are used the same
            // way below.
            if (customHeaderFields.Count() > 0)
            {
                TraceWriter.Write("\tCustom Header fields: '{0}'", string.Join(", ", customHeaderFields));
            }
            else
            {
                TraceWriter.Write("No Custom Header fields.");
            }

            if (customDetailFields.Count() > 0)
            {
                TraceWriter.Write("\tCustom Detail Fields: '{0}'", string.Join(", ", customDetailFields));
            }
            else
            {
                TraceWriter.Write("No Custom Detail fields.");
            }

            // get Fields
            List<string> customerFields = Helper.GetProperties<Customer>();
            List<string> customerAddressFields = Helper.GetProperties<CustomerAddress>();
            List<string> productFields = this.GetAllProductProperties();
            List<string> productTierPriceFields = Helper.GetProperties<ProductTierPrice>();
            List<string> orderFields = Helper.GetProperties<SalesOrder>();
            List<string> orderProductFields = this.GetAllOrderProductProperties();
            List<string> orderProductAdditionalOptionFields = Helper.GetProperties<ProductCustomOptionAdditionalField>();
            List<string> paymentFields = Helper.GetProperties<Payment>();
            List<string> additionalInformationFields = Helper.GetProperties<AdditionalInformation>();
            // AdditionalInformation is added to the payment list, so both the OrderPayment record
            // and the payment_ order fields declare it. XmlDocumentOrder writes it as a joined
            // key:value string.
            paymentFields.Add("AdditionalInformation");
            List<string> paymentTransactionFields = Helper.GetProperties<PaymentTransaction>();
            List<string> shipmentFields = GetAllShipmentProperties();
            List<string> shipmentItemFields = Helper.GetProperties<ShipmentItem>();
            List<string> shipmentTrackingNumberFields = Helper.GetProperties<ShipmentTrackingNumber>();
            List<string> shipmentCommentFields = Helper.GetProperties<ShipmentComment>();
            List<string> invoiceFields = Helper.GetProperties<Invoice>();
            List<string> invoiceItemFields = Helper.GetProperties<InvoiceItem>();
            List<string> invoiceCommentFields = Helper.GetProperties<InvoiceComment>();
            List<string> creditMemoFields = Helper.GetProperties<CreditMemo>();
            List<string> creditMemoItemFields = Helper.GetProperties<CreditMemoItem>();
            List<string> creditMemoCommentFields = Helper.GetProperties<CreditMemoComment>();

            // Custom header fields extend both the Order and CreditMemo headers, and the detail
            // fields extend both the order lines and the credit memo items, because
            // XmlDocumentOrder and XmlDocumentCreditMemos can carry such extra fields.
            foreach (string field in customHeaderFields)
            {
                orderFields.Add(field);
                creditMemoFields.Add(field);
            }
            // These are the same custom detail names XmlDocumentOrder later looks up in each
            // line's option entry.
            foreach (string field in customDetailFields)
            {
                orderProductFields.Add(field);
                creditMemoItemFields.Add(field);
            }

            // Convert Field lists to IMAN Field formatting
            // Header Fields
            string result;
            // Nothing is written until the whole field set is gathered, so any server failure
            // above stops the method before output starts.
            using (var stringWriter = new Utf8StringWriter())
            {
                using (var xmlWriter = new XmlTextWriter(stringWriter))
                {
                    xmlWriter.WriteStartDocument();
                    xmlWriter.WriteStartElement("MetaData");
                    #region CUSTOMER, CUSTOMER ADDRESS
                    // CustomerAddress is started before Customer is closed, so it is nested inside
                    // it. The three end calls below close CustomerAddress, then Customer, then the
                    // DataType.
                    xmlWriter.WriteStartElementWithAttributeString("DataType", "name", "Customer");
                    xmlWriter.WriteStartElementWithAttributeString("Record", "name", "Customer");
                    
                    xmlWriter.WriteRecordFieldList(customerFields);
                    xmlWriter.WriteStartElementWithAttributeString("Record", "name", "CustomerAddress");
                    xmlWriter.WriteRecordFieldList(customerAddressFields);

                    // Closing order: the CustomerAddress record, then the Customer record, then
                    // the Customer DataType.
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndElement();

                    // Item with a nested ItemTierPrice record, closed by the three end calls below
                    // in the same way as the customer block.
                    xmlWriter.WriteStartElementWithAttributeString("DataType", "name", "Item");
                    xmlWriter.WriteStartElementWithAttributeString("Record", "name", "Item");

                    xmlWriter.WriteRecordFieldList(productFields, "", new List<string>{"tier_price"});

                    // The tier price fields are the ProductTierPrice property names, matching the
                    // ItemTierPrice records XmlDocumentItems writes.
                    xmlWriter.WriteStartElementWithAttributeString("Record", "name", "ItemTierPrice");
                    xmlWriter.WriteRecordFieldList(productTierPriceFields);

                    // Closing order: the ItemTierPrice record, then the Item record, then the Item
                    // DataType.
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndElement();


                    // Check to see if Mass Item Downloads are enabled (see Item API in api.2.php
                    if (AreMassItemDownloadsEnabled())
                    {
                        
                        // Each bulk download type is closed right after its field list, so these
                        // records are flat with no nested records. Their field lists match the
                        // downloads in XmlDocumentMasterItemDownload and
                        // XmlDocumentCategoryItemDownload.
                        xmlWriter.WriteStartElementWithAttributeString("DataType", "name", "RAPIDWebSyncItemMaster");
                        xmlWriter.WriteStartElementWithAttributeString("Record", "name", "RAPIDWebSyncItemMaster");
                        xmlWriter.WriteRecordFieldList(this.MasterItemDownloadFields());
                        xmlWriter.WriteEndElement();
                        xmlWriter.WriteEndElement();

                        xmlWriter.WriteStartElementWithAttributeString("DataType", "name", "RAPIDWebSyncItemCategory");
                        xmlWriter.WriteStartElementWithAttributeString("Record", "name", "RAPIDWebSyncItemCategory");
                        xmlWriter.WriteRecordFieldList(CategoryItemDownloadFields());
                        xmlWriter.WriteEndElement();
                        xmlWriter.WriteEndElement();
                    }

                    // The Order record stays open through the detail, payment and transaction
                    // records below, which makes all of them nested inside it.
                    xmlWriter.WriteStartElementWithAttributeString("DataType", "name", "Order");
                    xmlWriter.WriteStartElementWithAttributeString("Record", "name", "Order");
                    
                    // Union also removes duplicates already present, so a custom header field that
                    // repeats a built-in name is declared once.
                    orderFields = orderFields.Union(OrderAddress.OrderSourceAddressPushFields()).ToList();
                    // Every Customer property appears with a customer_ prefix, matching the names
                    // XmlDocumentOrder writes for each order's customer.
                    orderFields = orderFields.Union((customerFields.ConvertAll(cust => "customer_" + cust)).ToList()).ToList();
                    // The region code fields are declared unconditionally, while XmlDocumentOrder
                    // writes them only when the region name resolves.
                    orderFields.Add("Billing_Address_Region_Code");
                    orderFields.Add("Shipping_Address_Region_Code");

                    // Sorting happens before the payment fields are appended, so the payment_
                    // fields come after every other field, in their own order.
                    orderFields.Sort();
                    // Example: payment property method becomes payment_method.
                    orderFields = orderFields.Union(paymentFields.ConvertAll(payment => "payment_" + payment)).ToList();
                    xmlWriter.WriteRecordFieldList(orderFields);

                    xmlWriter.WriteStartElementWithAttributeString("Record", "name", "OrderDetail");
                    xmlWriter.WriteRecordFieldList(orderProductFields);

                    // OrderDetailOptions is nested inside OrderDetail. Its fields are the
                    // additional-field properties plus the keys copied from each product_options
                    // entry by XmlDocumentOrder.
                    xmlWriter.WriteStartElementWithAttributeString("Record", "name", "OrderDetailOptions");
                    xmlWriter.WriteRecordFieldList(orderProductAdditionalOptionFields);
                    // These names match the raw keys of a product_options entry that
                    // XmlDocumentOrder copies into each option record.
                    xmlWriter.WriteRecordFieldList(new List<string> { "value", "label", "option_type", "option_value", "print_value", "option_id", "custom_view" });

                    // These two end calls close OrderDetailOptions, then OrderDetail, leaving the
                    // Order record open for the payment records.
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndElement();

                    // OrderPayment, with a nested OrderPaymentAdditionalInformation record; both
                    // are closed by the two end calls below.
                    xmlWriter.WriteStartElementWithAttributeString("Record", "name", "OrderPayment");
                    xmlWriter.WriteRecordFieldList(paymentFields);

                    xmlWriter.WriteStartElementWithAttributeString("Record", "name", "OrderPaymentAdditionalInformation");
                    xmlWriter.WriteRecordFieldList(additionalInformationFields);
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndElement();

                    // A live probe: the transaction record is declared only when the extension
                    // answers, matching the condition XmlDocumentOrder uses.
                    if (this.IsPaymentTransactionExtensionInstalled())
                    {
                        xmlWriter.WriteStartElementWithAttributeString("Record", "name", "OrderPaymentTransaction");
                        xmlWriter.WriteRecordFieldList(paymentTransactionFields);
                        xmlWriter.WriteEndElement();
                    }

                    // Closes the Order record, then the Order DataType.
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndElement();

                    #endregion

                    #region SHIPMENT
                    // Shipment, with ShipmentDetail, ShipmentTracks and ShipmentComments each
                    // nested and closed in turn inside it.
                    xmlWriter.WriteStartElementWithAttributeString("DataType", "name", "Shipment");

                    xmlWriter.WriteStartElementWithAttributeString("Record", "name", "Shipment");
                    xmlWriter.WriteRecordFieldList(shipmentFields, "", new List<string>{"items","tracks","comments"});

                    xmlWriter.WriteStartElementWithAttributeString("Record", "name", "ShipmentDetail");
                    xmlWriter.WriteRecordFieldList(shipmentItemFields);

                    // Closes ShipmentDetail only; the Shipment record stays open for the tracks
                    // and comments records.
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElementWithAttributeString("Record", "name", "ShipmentTracks");
                    xmlWriter.WriteRecordFieldList(shipmentTrackingNumberFields);
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElementWithAttributeString("Record", "name", "ShipmentComments");
                    xmlWriter.WriteRecordFieldList(shipmentCommentFields);
                    xmlWriter.WriteEndElement();

                    // Closes the Shipment record; the next end call closes the Shipment DataType.
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndElement();
                    #endregion

                    #region INVOICE
                    // Invoice, with InvoiceItem and InvoiceComment nested inside it, matching the
                    // nested Records containers in XmlDocumentInvoices.
                    xmlWriter.WriteStartElementWithAttributeString("DataType", "name", "Invoice");

                    xmlWriter.WriteStartElementWithAttributeString("Record", "name", "Invoice");
                    xmlWriter.WriteRecordFieldList(invoiceFields, "", new List<string>{"items"});

                    xmlWriter.WriteStartElementWithAttributeString("Record", "name", "InvoiceItem");
                    xmlWriter.WriteRecordFieldList(invoiceItemFields);
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElementWithAttributeString("Record", "name", "InvoiceComment");
                    xmlWriter.WriteRecordFieldList(invoiceCommentFields);
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndElement();
                    #endregion

                    #region CMEMO
                    // CreditMemo, with CreditMemoItem and CreditMemoComment nested inside it,
                    // matching the records XmlDocumentCreditMemos writes.
                    xmlWriter.WriteStartElementWithAttributeString("DataType", "name", "CreditMemo");

                    xmlWriter.WriteStartElementWithAttributeString("Record", "name", "CreditMemo");
                    // These extra names match the fields XmlDocumentCreditMemos adds from the
                    // order: order_increment_id and the customer names and email.
                    creditMemoFields.Add("order_increment_id");
                    creditMemoFields.Add("customer_firstname");
                    creditMemoFields.Add("customer_lastname");
                    creditMemoFields.Add("customer_email");
                    // Sorting happens before the billing and payment fields are appended, so those
                    // come last in the order they are added.
                    creditMemoFields.Sort();
                    // Every address property except street gets a billing_address_ prefix. The
                    // street is declared as the two split lines added below.
                    foreach (var prop in Helper.GetProperties<CustomerAddress>())
                    {
                        if (prop != "street")
                            creditMemoFields.Add("billing_address_" + prop);
                    }
                    // Only two street lines are declared, matching the two lines
                    // XmlDocumentCreditMemos splits out.
                    creditMemoFields.Add("billing_address_street1");
                    creditMemoFields.Add("billing_address_street2");
                    // The payment list already includes AdditionalInformation, so
                    // payment_AdditionalInformation is declared for credit memos as well.
                    foreach (var prop in paymentFields)
                    {
                        creditMemoFields.Add("payment_" + prop);
                    }
                    xmlWriter.WriteRecordFieldList(creditMemoFields, "", new List<string>{"items","comments", "XMLResponseHeaderFields","XMLResponseItemFields","XMLResponseCommentFields"});

                    xmlWriter.WriteStartElementWithAttributeString("Record", "name", "CreditMemoItem");
                    xmlWriter.WriteRecordFieldList(creditMemoItemFields);
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElementWithAttributeString("Record", "name", "CreditMemoComment");
                    xmlWriter.WriteRecordFieldList(creditMemoCommentFields);
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndElement();

                    #endregion
                    xmlWriter.WriteEndDocument();
                    result = stringWriter.ToString();
                }
            }
            return result;
        }

        /// <summary>
        /// Builds the push import definitions: for each import type, an IMPORT element with a
        /// header and a VIEWS list. The top view passes an empty first WriteViewHeader argument and
        /// "true" as the third; each child view passes the top view's name and "false". Several
        /// field lists come from live server calls, and the sublogin views depend on probes, so the
        /// output can differ between stores.
        /// </summary>
        public string XmlDocumentPushSource()
        {
            TraceWriter.Write("xmlDocumentPushSource()");

            using (var stringWriter = new Utf8StringWriter())
            {
                using (var xmlWriter = new XmlTextWriter(stringWriter))
                {
                    xmlWriter.WriteStartDocument();
                    xmlWriter.WriteStartElement("IMPORTS");

                    #region CUSTOMER
                    // The Customer import header allows insert, update and delete.
                    xmlWriter.WriteStartElement("IMPORT");
                    xmlWriter.WriteImportHeader(ImportTypeEnum.Customer, eERPUpdateOperation.INSERT_UPDATE_DELETE, "Customer");

                    xmlWriter.WriteStartElement("VIEWS");
                    
                    xmlWriter.WriteStartElement("VIEW");
                    xmlWriter.WriteViewHeader("", "Customer", "true", "Customer");
                    xmlWriter.WriteViewFields(this.AllCustomerXMLPushFields());
                    // The customer view repeats the address push fields under an Address_ prefix,
                    // in addition to the separate CustomerAddress child view declared next.
                    xmlWriter.WriteViewFields(CustomerAddress.GetPushFields(), "Address_");
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("VIEW");
                    xmlWriter.WriteViewHeader("Customer", "CustomerAddress", "false", "Customer Address");
                    xmlWriter.WriteViewFields(CustomerAddress.GetPushFields());
                    xmlWriter.WriteEndElement();

                    // Each probe is one remote call. If it fails for any reason, the view is left
                    // out.
                    if (this.IsSubloginExtensionEnabled())
                    {
                        xmlWriter.WriteStartElement("VIEW");
                        xmlWriter.WriteViewHeader("Customer", "CustomerSublogin", "false", "Customer Sublogin");
                        xmlWriter.WriteViewFields(Sublogin.GetPushFields());
                        xmlWriter.WriteEndElement();
                    }

                    if (this.IsObviNoSubloginExtensionEnabled())
                    {
                        xmlWriter.WriteStartElement("VIEW");
                        xmlWriter.WriteViewHeader("Customer", "ObviNoCustomerSublogin", "false", "ObviNo Customer Sublogin");
                        xmlWriter.WriteViewFields(ObviNoSublogin.GetPushFields());
                        xmlWriter.WriteEndElement();
                    }

                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndElement();
                    #endregion

                    #region CUSTOMERBATCH
                    xmlWriter.WriteStartElement("IMPORT");
                    xmlWriter.WriteImportHeader(ImportTypeEnum.CustomerBatch, eERPUpdateOperation.INSERT_UPDATE_DELETE, "Customer Batch");

                    xmlWriter.WriteStartElement("VIEWS");
                    xmlWriter.WriteStartElement("VIEW");
                    xmlWriter.WriteViewHeader("", "CustomerBatch", "true", "Customer Batch");
                    // CustomerBatchXMLPushFields returns a new list each time, so adding to it
                    // here does not affect other callers.
                    var customerfields = CustomerBatchXMLPushFields();
                    // Customer_Id is added after the list was sorted, so it comes last.
                    customerfields.Add("Customer_Id");
                    xmlWriter.WriteViewFields(customerfields);
                    xmlWriter.WriteViewFields(CustomerAddressBatchXMLPushFields(), "Address_");

                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("VIEW");
                    xmlWriter.WriteViewHeader("CustomerBatch", "CustomerAddressBatch", "false", "Customer Address Batch");
                    xmlWriter.WriteViewFields(CustomerAddressBatchXMLPushFields());

                    xmlWriter.WriteEndElement();
                    
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndElement();
                    #endregion

                    #region SALES ORDER
                    xmlWriter.WriteStartElement("IMPORT");
                    // Sales orders can only be updated through the push, while invoices and credit
                    // memos below are insert-only.
                    xmlWriter.WriteImportHeader(ImportTypeEnum.SalesOrder, eERPUpdateOperation.UPDATE_ONLY, "Sales Order");

                    xmlWriter.WriteStartElement("VIEWS");
                    xmlWriter.WriteStartElement("VIEW");

                    xmlWriter.WriteViewHeader("", "SalesOrder", "true", "Sales Order");
                    xmlWriter.WriteViewFields(this.SalesOrderXMLPushFields());

                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndElement();
                    #endregion

                    #region ITEM
                    xmlWriter.WriteStartElement("IMPORT");
                    xmlWriter.WriteImportHeader(ImportTypeEnum.Item, eERPUpdateOperation.INSERT_UPDATE_DELETE, "Item");

                    xmlWriter.WriteStartElement("VIEWS");
                    xmlWriter.WriteStartElement("VIEW");

                    xmlWriter.WriteViewHeader("", "Item", "true", "Item");
                    // The Item view uses CatalogProduct's fixed push fields, while the batch item
                    // view below uses the server-derived list.
                    xmlWriter.WriteViewFields(CatalogProduct.GetPushFields());

                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("VIEW");
                    xmlWriter.WriteViewHeader("Item", "ItemTierPrice", "false", "Item Tier Price");
                    xmlWriter.WriteViewFields(ProductTierPrice.GetPushFields());
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndElement();
                    #endregion

                    #region SHIPMENT
                    xmlWriter.WriteStartElement("IMPORT");
                    xmlWriter.WriteImportHeader(ImportTypeEnum.Shipment, eERPUpdateOperation.INSERT_UPDATE_DELETE, "Shipment");

                    xmlWriter.WriteStartElement("VIEWS");
                    xmlWriter.WriteStartElement("VIEW");

                    xmlWriter.WriteViewHeader("", "Shipment", "true", "Shipment");
                    xmlWriter.WriteViewFields(Shipment.GetPushFields());

                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteStartElement("VIEW");
                    xmlWriter.WriteViewHeader("Shipment", "ShipmentDetail", "false", "Shipment Detail");
                    xmlWriter.WriteViewFields(ShipmentItem.GetPushFields());

                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndElement();
                    #endregion

                    #region CMEMO
                    xmlWriter.WriteStartElement("IMPORT");
                    // Credit memos are insert-only, unlike the customer, item and shipment
                    // imports.
                    xmlWriter.WriteImportHeader(ImportTypeEnum.CreditMemo, eERPUpdateOperation.INSERT_ONLY, "Credit Memo");

                    xmlWriter.WriteStartElement("VIEWS");
                    xmlWriter.WriteStartElement("VIEW");

                    xmlWriter.WriteViewHeader("", "CreditMemo", "true", "Credit Memo");
                    xmlWriter.WriteViewFields(CreditMemo.GetPushFields());

                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteStartElement("VIEW");
                    xmlWriter.WriteViewHeader("CreditMemo", "CreditMemoItem", "false", "Credit Memo Item");
                    xmlWriter.WriteViewFields(CreditMemoItem.GetPushFields());

                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndElement();
                    #endregion

                    #region INVOICE
                    xmlWriter.WriteStartElement("IMPORT");
                    xmlWriter.WriteImportHeader(ImportTypeEnum.Invoice, eERPUpdateOperation.INSERT_ONLY, "Invoice");

                    xmlWriter.WriteStartElement("VIEWS");
                    xmlWriter.WriteStartElement("VIEW");

                    xmlWriter.WriteViewHeader("", "Invoice", "true", "Invoice");
                    xmlWriter.WriteViewFields(Invoice.GetPushFields());

                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteStartElement("VIEW");
                    xmlWriter.WriteViewHeader("Invoice", "InvoiceDetail", "false", "Invoice Detail");
                    xmlWriter.WriteViewFields(InvoiceItem.GetPushFields());

                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndElement();
                    #endregion

                    #region ITEMBATCH
                    xmlWriter.WriteStartElement("IMPORT");
                    // The batch item import has tier price and group price child views whose field
                    // names match the TierPrices and GroupPrices entries that WriteXML serialises.
                    xmlWriter.WriteImportHeader(ImportTypeEnum.ItemBatch, eERPUpdateOperation.INSERT_UPDATE_DELETE, "RAPID Web Sync Item Batch");

                    xmlWriter.WriteStartElement("VIEWS");
                    xmlWriter.WriteStartElement("VIEW");

                    xmlWriter.WriteViewHeader("", "ItemBatch", "true", "Item Batch");
                    // This call reads the cached attribute codes and calls the server for the
                    // media_image attributes.
                    xmlWriter.WriteViewFields(this.ItemBatchXMLPushFields());

                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("VIEW");
                    xmlWriter.WriteViewHeader("ItemBatch", "ItemBatchTierPrice", "false", "Item Batch Tier Price");
                    xmlWriter.WriteViewFields(ItemBatchTierPriceXMLPushFields());
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteStartElement("VIEW");
                    xmlWriter.WriteViewHeader("ItemBatch", "ItemBatchGroupPrice", "false", "Item Batch Group Price");
                    xmlWriter.WriteViewFields(ItemBatchGroupPriceXMLPushFields());
                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndElement();
                    xmlWriter.WriteEndElement();
                    #endregion

                    xmlWriter.WriteEndElement();

                    xmlWriter.WriteEndDocument();

                    // WriteEndDocument has already closed any element still open, so the string is
                    // complete before the writers are disposed.
                    return stringWriter.ToString();
                }
            }
        }

        /// <summary>
        /// The XmlDocumentOrder overloads all end in the string[] version below, defaulting to an
        /// unlimited count and no custom fields.
        /// </summary>
        public string XmlDocumentOrder(string requestedStatus, int requestedOrderCount, List<KeyValuePair<string, string>> list)
        {
            return XmlDocumentOrder(requestedStatus, requestedOrderCount, null, null, list);
        }

        public string XmlDocumentOrder(string requestedStatus, string[] customHeaders, string[] customDetails, List<KeyValuePair<string, string>> list)
        {
            return XmlDocumentOrder(requestedStatus, int.MaxValue, customHeaders, customDetails, list);
        }

        public string XmlDocumentOrder(string[] requestedStatuses, string[] customHeaders, string[] customDetails, List<KeyValuePair<string, string>> list)
        {
            return XmlDocumentOrder(requestedStatuses, int.MaxValue, customHeaders, customDetails, list);
        }

        public string XmlDocumentOrder(string requestedStatus, int requestedOrderCount, string[] customHeaders, string[] customDetails, List<KeyValuePair<string, string>> list)
        {
            return XmlDocumentOrder(new string[]{requestedStatus}, requestedOrderCount, customHeaders, customDetails, list);
        }

        /// <summary>
        /// Builds a single filter pair: the key, used as the store id, is the first character of
        /// the order number, and the value is the whole number. Example: 100000123 gives key "1"
        /// and value "100000123". A negative number gives "-" as the key.
        /// </summary>
        public string XmlDocumentOrder(string requestedStatus, int orderNumber)
        {
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            // The first character is taken from the decimal text, so store ids of more than one
            // digit cannot be expressed this way.
            list.Add(new KeyValuePair<string, string>(orderNumber.ToString().Substring(0, 1), orderNumber.ToString()));
            return XmlDocumentOrder(requestedStatus, list);
        }

        public string XmlDocumentOrder(string requestedStatus, List<KeyValuePair<string, string>> list)
        {
            return XmlDocumentOrder(requestedStatus, int.MaxValue, null, null, list);
        }

        /// <summary>
        /// Lists the orders for the statuses and each store pair, sorts them by increment_id, trims
        /// them by a signed count, and then fetches each order's full detail. Each order becomes
        /// one Record holding the header, customer, address, region-code, custom and payment
        /// fields, with nested OrderDetail, OrderDetailOptions, OrderPayment and
        /// OrderPaymentTransaction records. Expect several remote calls per order: info, customer,
        /// product and option lookups, and a transaction probe.
        /// </summary>
        public string XmlDocumentOrder(string[] orderStatuses, int requestedOrderCount, string[] customHeaders, string[] customDetails, List<KeyValuePair<string, string>> list)
        {
            // Null custom lists become empty arrays, so the Join calls and loops below need no
            // null checks. orderStatuses and list themselves must not be null.
            customHeaders = customHeaders == null ? new string[] {} : customHeaders;
            customDetails = customDetails == null ? new string[] {} : customDetails;

            TraceWriter.Write("XmlDocumentOrder({0}, {1}, {2}, {3}, {4})", string.Join("|", orderStatuses),requestedOrderCount, string.Join("|",customHeaders), string.Join("|",customDetails), list.Count);
            
            // Positive keeps the first N orders after sorting, negative keeps the last N, and zero
            // keeps none. int.MinValue makes Math.Abs throw.
            bool startFromTop = requestedOrderCount > 0;
            requestedOrderCount = Math.Abs(requestedOrderCount);

            // Built with XmlDocument and the NewRecordsNode, NewRecordNode and
            // NewFieldValueElement helpers at the end of the class.
            var xmlDoc = new XmlDocument();
            var xmlDeclaration = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
            xmlDoc.AppendChild(xmlDeclaration);
            var recordsNode = NewRecordsNode(xmlDoc, "Order");
            xmlDoc.AppendChild(recordsNode);

            var orders = new List<SalesOrder>();
            // With one pair, the count is also sent as the server-side limit. With several pairs,
            // each store is fetched without a limit, and trimming happens only locally after
            // merging.
            if (list.Count == 1)
            {
                var orderList = GetOrderList(orderStatuses, list.First().Key, list.First().Value, requestedOrderCount);
                foreach (var order in orderList)
                {
                    TraceWriter.Write("Adding order# {0}...",order.increment_id);
                    orders.Add(order);
                }
            }
            else
            {
                // Each pair is one List call, and their results are merged before sorting.
                foreach (var item in list)
                {
                    var orderList = GetOrderList(orderStatuses, item.Key, item.Value, int.MaxValue);
                    TraceWriter.Write("Store Id [{0}] - Increment Id [{1}] - {2} Records.", item.Key, item.Value, orderList.Count());
                    foreach (var order in orderList)
                    {
                        TraceWriter.Write("Found order [{0}]",order.increment_id);
                        orders.Add(order);
                    }
                }
            }

            // increment_id is compared as text with the default culture-aware comparer, so numbers
            // of different lengths sort by their characters. Example: "1000" sorts before "999".
            orders = orders.OrderBy(order => order.increment_id).ToList();

            var totalCount = orders.Count;

            // Trimming runs only when fewer orders are asked for than were found, the same rule as
            // BuildInvoiceList.
            if (requestedOrderCount < totalCount)
            {
                if (startFromTop)
                {
                    orders = orders.Take(requestedOrderCount).ToList();
                }
                else
                {
                    orders = orders.Skip(totalCount - requestedOrderCount).ToList();
                }
            }

            // Custom Headers
            var customerFields = Helper.GetProperties<Customer>();
            // The header fields come from the SalesOrder list type and are read below from the
            // list entry, not from the detailed order.
            var orderFields = Helper.GetProperties<SalesOrder>();

            // Custom Details
            var orderProductFields = this.GetAllOrderProductProperties();
            // The list is a new copy, so removing group_price and tier_price here affects only
            // this document.
            orderProductFields.Remove("group_price");
            orderProductFields.Remove("tier_price");
            var orderProductAdditionalOptionFields = Helper.GetProperties<ProductCustomOptionAdditionalField>();

            foreach (var salesOrder in orders)
            {
                #region NODE
                // The Record is appended before the detail is fetched, so an order whose detail is
                // null still yields a Record, with only the transaction records if any.
                var recordNode = NewRecordNode(xmlDoc);
                recordsNode.AppendChild(recordNode);
                // One remote call per order, made after trimming so that dropped orders cost
                // nothing.
                var orderDetail = GetOrderInfo(salesOrder);
                #endregion NODE

                #region CUSTOM
                // When the detail is null, the header, customer, line and payment sections are all
                // skipped for this order.
                if (orderDetail != null)
                {
                    var orderDetailOrderProducts = orderDetail.items;
                    var orderProductOptions = orderDetail.CustomDetailFields;

                    var payment = orderDetail.payment;
                    var orderDetailsPaymentCustomFields = orderDetail.PaymentFields;
                    var orderDetailAuthorizenetCustomFields = orderDetail.AuthorizeNetFields;

                    // An order without a customer_id gets an empty Customer, so customer_ fields
                    // are still written from its unset properties.
                    Customer customer = GetCustomer(orderDetail);

                    var orderAddresses = orderDetail.GetAddressesDictionary();

                    // Each header field is read by reflection from the list entry. A name with no
                    // matching property falls back to the address dictionary, and otherwise an
                    // empty value is written.
                    foreach (var field in orderFields)
                    {
                        string val = String.Empty;
                        var info = salesOrder.GetType().GetProperty(field);
                        if (info != null)
                        {
                            // The cast to string assumes every SalesOrder property is a string; a
                            // property of any other type throws InvalidCastException here.
                            val = (string)info.GetValue(salesOrder, null);
                        }
                        else
                        {
                            string addressValue;
                            // The address keys use the dictionary's own naming, for example
                            // Billing_Address_Region.
                            if (orderAddresses.TryGetValue(field, out addressValue))
                            {
                                val = addressValue;
                            }
                        }
                        // Every header field is written, even with an empty value, so each order
                        // record has the same header names.
                        recordNode.AppendChild(NewFieldValueElement(xmlDoc, field, val)); 
                    }

                    // Helper.GetValue reads each Customer property; the names carry a customer_
                    // prefix to keep them apart from the order's own fields.
                    foreach (var field in customerFields)
                    {
                        recordNode.AppendChild(NewFieldValueElement(xmlDoc, "customer_" + field, Helper.GetValue(customer, field)));
                    }
                    // A customer lookup that returns null skips only the custom fields; the
                    // prefixed declared fields above have already been written.
                    if (customer != null)
                    {
                        if (customer.GetCustomFields() != null)
                        {
                            Dictionary<string, string> customerCustomFields = customer.GetCustomFields();

                            foreach (var item in customerCustomFields)
                            {
                                // Custom fields whose names match a declared Customer property are
                                // skipped, so each customer_ name is written at most once.
                                if (!customerFields.Contains(item.Key))
                                {
                                    recordNode.AppendChild(NewFieldValueElement(xmlDoc, "customer_" + item.Key, item.Value));
                                }
                            }
                        }
                    }

                    // Every address entry is written under its dictionary key, including entries
                    // the header loop may already have used.
                    foreach (var item in orderAddresses)
                    {
                        recordNode.AppendChild(NewFieldValueElement(xmlDoc, item.Key, item.Value));
                    }

                    // The region code is added only when the region name resolves.
                    if (orderAddresses.ContainsKey("Billing_Address_Country_id") && orderAddresses.ContainsKey("Billing_Address_Region"))
                    {
                        string billCountryId = orderAddresses["Billing_Address_Country_id"];
                        string billState = orderAddresses["Billing_Address_Region"];
                        Region billRegion = RegionHelper.GetRegionByName(billCountryId, billState);
                        if (billRegion != null)
                        {
                            recordNode.AppendChild(NewFieldValueElement(xmlDoc, "Billing_Address_Region_Code", billRegion.code));    
                        }
                    }

                    if (orderAddresses.ContainsKey("Shipping_Address_Country_id") && orderAddresses.ContainsKey("Shipping_Address_Region"))
                    {
                        string shippingCountryId = orderAddresses["Shipping_Address_Country_id"];
                        string shippingRegion = orderAddresses["Shipping_Address_Region"];
                        Region shippingRegionDTO = RegionHelper.GetRegionByName(shippingCountryId, shippingRegion);
                        if (shippingRegionDTO != null)
                        {
                            recordNode.AppendChild(NewFieldValueElement(xmlDoc, "Shipping_Address_Region_Code", shippingRegionDTO.code));
                        }
                    }

                    // Custom order fields that share a name with a SalesOrder property are
                    // skipped, because the header loop already wrote that name.
                    if (orderDetail.OrderCustomFields != null)
                    {
                        var customFields = orderDetail.OrderCustomFields;
                        foreach (var item in customFields)
                        {
                            if (!orderFields.Contains(item.Key))
                            {
                                recordNode.AppendChild(NewFieldValueElement(xmlDoc, item.Key, item.Value));
                            }
                        }
                    }

                    // Payment fields are written with a payment_ prefix and a lower-case key.
                    // Example: key Method becomes payment_method.
                    if (orderDetailsPaymentCustomFields != null)
                    {
                        if (orderDetailsPaymentCustomFields.Count > 0)
                        {
                            foreach (var item in orderDetailsPaymentCustomFields)
                            {
                                // ToString is applied to each value, so every entry must have a
                                // non-null value.
                                recordNode.AppendChild(NewFieldValueElement(xmlDoc, "payment_" + item.Key.ToLower(), item.Value.ToString()));
                            }
                        }
                    }

                    // The AuthorizeNetFields are collapsed into one field of key:value pairs
                    // joined by semicolons. Example: {a: 1, b: 2} becomes "a:1;b:2". The name
                    // payment_AdditionalInformation matches the field declared through
                    // paymentFields in XmlDocumentSource.
                    if (orderDetailAuthorizenetCustomFields != null)
                    {
                        if (orderDetailAuthorizenetCustomFields.Count > 0)
                        {
                            var strAuthorizeNetCustomFields = new List<string>();
                            foreach (var item in orderDetailAuthorizenetCustomFields)
                            {
                                strAuthorizeNetCustomFields.Add(item.Key + ":" + item.Value.ToString());
                            }
                            // The pairs keep the dictionary's enumeration order.
                            var authorizeNetCustomFieldsValue = String.Join(";", strAuthorizeNetCustomFields.ToArray());
                            recordNode.AppendChild(NewFieldValueElement(xmlDoc, "payment_AdditionalInformation", authorizeNetCustomFieldsValue));
                        }
                    }

                    // The OrderDetail container is added even when the order has no lines.
                    var orderDetailsRecordsNode = NewRecordsNode(xmlDoc, "OrderDetail");
                    recordNode.AppendChild(orderDetailsRecordsNode);

                    // Position into CustomDetailFields, advanced once per order line, so the nth
                    // option entry is paired with the nth line. CustomDetailFields must have at
                    // least as many entries as there are lines.
                    int orderDetailCustomFieldOffset = 0;

                    foreach (var orderProduct in orderDetailOrderProducts)
                    {
                        TraceWriter.Write("Iterating through orderProduct sku={0}, order={1}",orderProduct.sku,orderDetail.increment_id);
                        CatalogProduct catalogProduct = null;
                        // Only fault 101 with the message "Product not exists." aborts the
                        // download, with a message naming the order and SKU. Any other exception
                        // is swallowed, and the line's own data is used instead of the catalogue
                        // record.
                        try
	                    {
                            catalogProduct = this.EnsureProduct(orderProduct);
	                    }
	                    catch (Exception e)
	                    {
                            // An exception that is not an XmlRpcFaultException is ignored here and
                            // leaves catalogProduct null.
                            if (e is XmlRpcFaultException)
                            {
                                XmlRpcFaultException xe = (XmlRpcFaultException)e;
                                if (xe.FaultCode == 101 && xe.FaultString == "Product not exists.")
                                {
                                    throw new Exception(String.Format("Magento Order [{0}] product [{1}] has been deleted.  Order download will now abort.", salesOrder.increment_id, orderProduct.sku));
                                }
                            }
	                    }

                        // When no catalogue record is found, the order line itself is used as the
                        // product, so catalogue-only fields come from the line's own values.
                        if (catalogProduct == null)
                        {
                            catalogProduct = orderProduct;
                        }

                        if (catalogProduct != null)
                        {
                            var orderDetailsAdditionalNode = NewRecordNode(xmlDoc);
                            orderDetailsRecordsNode.AppendChild(orderDetailsAdditionalNode);

                            // Line fields are written only when the order carries
                            // CustomDetailFields. When they are null, each line yields an empty
                            // Record and its options are not read.
                            if (orderProductOptions != null)
                            {
                                // The offset increases only inside this branch, and the branch is
                                // taken for every line of an order that has option entries.
                                var orderProductOption = orderProductOptions[orderDetailCustomFieldOffset++];
                                // Each field takes the first non-null source among the order
                                // line's property and the catalogue product's property. After
                                // these two, the product's GetCustomFields and
                                // GetCustomFieldsDictionary entries are checked. A field found in
                                // neither dictionary and with no property value is not written; a
                                // field found in both dictionaries is written twice.
                                foreach (var field in orderProductFields)
                                {
                                    var orderProductInfo = orderProduct.GetType().GetProperty(field);
                                    var catalogProductInfo = catalogProduct.GetType().GetProperty(field);
                                    if (orderProductInfo != null)
                                    {
                                        var val = orderProductInfo.GetValue(orderProduct, null);
                                        if (val != null)
                                        {
                                            // String arrays are written in brackets and joined
                                            // with commas. Example: ["2", "5"] becomes "[2, 5]".
                                            if (val.GetType().IsArrayOf<string>())
                                            {
                                                orderDetailsAdditionalNode.AppendChild(NewFieldValueElement(xmlDoc, field, string.Format("[{0}]", string.Join(", ", (string[])val))));
                                            }
                                            else
                                            {
                                                orderDetailsAdditionalNode.AppendChild(NewFieldValueElement(xmlDoc, field, val.ToString()));
                                            }
                                            continue;
                                        }
                                    }

                                    if (catalogProductInfo != null)
                                    {
                                        var val = catalogProductInfo.GetValue(catalogProduct, null);
                                        if (val != null)
                                        {
                                            if (val.GetType().IsArrayOf<string>())
                                            {
                                                orderDetailsAdditionalNode.AppendChild(NewFieldValueElement(xmlDoc, field, string.Format("[{0}]", string.Join(", ", (string[])val))));
                                            }
                                            else
                                            {
                                                orderDetailsAdditionalNode.AppendChild(NewFieldValueElement(xmlDoc, field, val.ToString()));
                                            }
                                            continue;
                                        }
                                    }

                                    // Reached only when neither property gave a non-null value,
                                    // because both branches above end with continue.
                                    if (catalogProduct.GetCustomFields() != null)
                                    {
                                        if (catalogProduct.GetCustomFields().ContainsKey(field))
                                        {
                                            orderDetailsAdditionalNode.AppendChild(NewFieldValueElement(xmlDoc, field, catalogProduct.GetCustomFields()[field]));
                                        }
                                    }

                                    // Not an else branch: this dictionary is checked even when the
                                    // previous one already supplied the field.
                                    if (catalogProduct.GetCustomFieldsDictionary() != null)
                                    {
                                        if (catalogProduct.GetCustomFieldsDictionary().ContainsKey(field))
                                        {
                                            orderDetailsAdditionalNode.AppendChild(NewFieldValueElement(xmlDoc, field, catalogProduct.GetCustomFieldsDictionary()[field]));    
                                        }
                                    }
                                }

                                // Each custom detail name is looked up in this line's option entry
                                // after ExtensionMethods.UppercaseFirst, but is written under the
                                // name as given. Example: engraving is looked up as Engraving and
                                // written as engraving.
                                foreach (var field in customDetails)
                                {
                                    if (orderProductOption.ContainsKey(ExtensionMethods.UppercaseFirst(field)))
                                    {
                                        orderDetailsAdditionalNode.AppendChild(NewFieldValueElement(xmlDoc, field, orderProductOption[ExtensionMethods.UppercaseFirst(field)].ToString()));
                                    }
                                }

                                // product_options is serialised text that Serializer turns into
                                // objects. Only a Hashtable with an "options" ArrayList produces
                                // option records.
                                if (orderProduct.product_options != null)
                                {
                                    Serializer serializer = new Serializer();
                                    object obj = serializer.Deserialize(orderProduct.product_options);

                                    // Any other deserialised shape is ignored, so that line gets
                                    // no OrderDetailOptions container.
                                    if (obj is Hashtable)
                                    {
                                        var productOptions = (Hashtable)serializer.Deserialize(orderProduct.product_options);

                                        if (productOptions.ContainsKey("options") && productOptions["options"] is ArrayList)
                                        {
                                            // The container is added before any option is known to
                                            // yield a record, so a line can carry an empty
                                            // OrderDetailOptions.
                                            var orderDetailsDropdownNode = NewRecordsNode(xmlDoc, "OrderDetailOptions");
                                            orderDetailsAdditionalNode.AppendChild(orderDetailsDropdownNode);

                                            var customOptions = (ArrayList)productOptions["options"];
                                            // Entries that are not Hashtables, or that have no
                                            // option_type, are skipped without a trace line.
                                            for (int i = 0; i < customOptions.Count; i++)
                                            {
                                                if (customOptions[i] is Hashtable)
                                                {
                                                    Hashtable customOption = (Hashtable)customOptions[i];
                                                    if (customOption["option_type"] != null)
                                                    {
                                                        // drop_down and radio look up the chosen value's
                                                        // additional field by title. field and area take the
                                                        // option's first additional field. multiple and
                                                        // checkbox write one record per comma-separated
                                                        // value. Any other type writes nothing.
                                                        switch (customOption["option_type"].ToString())
                                                        {
                                                            // Single-choice options produce at most one record
                                                            // each, and only when the lookup finds a matching
                                                            // title.
                                                            case "drop_down":
                                                            case "radio":
                                                                try
                                                                {
                                                                    // The value text is matched against the additional
                                                                    // field titles after HTML decoding in
                                                                    // GetOptionAdditionalField.
                                                                    var option = GetOptionAdditionalField(customOption["option_id"].ToString(), customOption["value"].ToString());
                                                                    if (option != null)
                                                                    {
                                                                        var orderDetailsDropdownRecord = NewRecordNode(xmlDoc);
                                                                        orderDetailsDropdownNode.AppendChild(orderDetailsDropdownRecord);
                                                                        foreach (var field in orderProductAdditionalOptionFields)
                                                                        {
                                                                            orderDetailsDropdownRecord.AppendChild(NewFieldValueElement(xmlDoc, field, Helper.GetValue(option, field)));
                                                                        }

                                                                        // All raw keys of the option entry follow the
                                                                        // looked-up fields, so a name present in both
                                                                        // sources appears twice in the record.
                                                                        foreach (DictionaryEntry p in customOption)
                                                                        {
                                                                            orderDetailsDropdownRecord.AppendChild(NewFieldValueElement(xmlDoc, p.Key.ToString(), p.Value.ToString())); 
                                                                        }
                                                                    }
                                                                }
                                                                catch (Exception e)
                                                                {
                                                                    // Every error is logged. Only XML-RPC fault code 105
                                                                    // can abort the download, and not when option_id
                                                                    // equals int.MaxValue. Any other error is swallowed,
                                                                    // and the option gets no record.
                                                                    TraceWriter.WriteError(e.Message);
                                                                    if (e is XmlRpcFaultException)
                                                                    {
                                                                        var xmlRpcFault = e as XmlRpcFaultException;
                                                                        if (xmlRpcFault.FaultCode == 105)
                                                                        {
                                                                            // The id is compared as text with the decimal form
                                                                            // of int.MaxValue, "2147483647".
                                                                            if (customOption["option_id"].ToString() != int.MaxValue.ToString())
                                                                            {
                                                                                throw new Exception(string.Format("{0}\n\nUnable to look up Custom Option field on product {1} for order {2}", xmlRpcFault.FaultString, catalogProduct.sku, orderDetail.increment_id));
                                                                            }
                                                                            else
                                                                            {
                                                                                TraceWriter.Write("Custom Option ID = int.MaxValue (2147483647).  Some Magento plugins will set this value incorrectly.");
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                                break;
                                                            // Free-text options use the first additional field
                                                            // of the option. Unlike drop_down, every error here
                                                            // is logged and rethrown, which aborts the download.
                                                            case "field":
                                                            case "area":
                                                                try
                                                                {
                                                                    var option = this.GetProductCustomOptionInfo(customOption["option_id"].ToString());
                                                                    if (option != null)
                                                                    {
                                                                        if (option.additional_fields != null)
                                                                        {
                                                                            // An empty additional_fields array makes index 0
                                                                            // throw, and that exception is rethrown by the catch
                                                                            // below.
                                                                            if (option.additional_fields[0] != null)
                                                                            {
                                                                                var customOptionFieldsAdditionalOption = option.additional_fields[0];
                                                                                var customOptionFieldsAdditionalNode = NewRecordNode(xmlDoc);                                                                                                                                                
                                                                                orderDetailsDropdownNode.AppendChild(customOptionFieldsAdditionalNode);
                                                                                foreach (var field in orderProductAdditionalOptionFields)
                                                                                {
                                                                                    customOptionFieldsAdditionalNode.AppendChild(NewFieldValueElement(xmlDoc, field, Helper.GetValue(customOptionFieldsAdditionalOption,field)));
                                                                                }

                                                                                // All raw keys of the option entry are copied after
                                                                                // the looked-up fields, as in the drop_down branch.
                                                                                foreach (DictionaryEntry p in customOption)
                                                                                {
                                                                                    customOptionFieldsAdditionalNode.AppendChild(NewFieldValueElement(xmlDoc, p.Key.ToString(), p.Value.ToString())); 
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                                catch (Exception e)
                                                                {
                                                                    TraceWriter.WriteError(e.Message);
                                                                    throw;
                                                                }
                                                                break;
                                                            // Multi-select options: each selected value becomes
                                                            // its own record, and every error is logged and
                                                            // rethrown.
                                                            case "multiple":
                                                            case "checkbox":
                                                                // value, option_value and print_value are split on
                                                                // commas and paired by position. Example: value
                                                                // "12,15" and print_value "Red, Blue" give two
                                                                // records, with value "12" and "15" and print_value
                                                                // "Red" and "Blue". If option_value or print_value
                                                                // has fewer pieces than value, the index throws, and
                                                                // that is rethrown.
                                                                var values = customOption["value"].ToString().Split(',');
                                                                var optionValues = customOption["option_value"].ToString().Split(',');
                                                                var printValues = customOption["print_value"].ToString().Split(',');
                                                                // Each value costs one remote option lookup, and
                                                                // pieces are trimmed before the title comparison.
                                                                for (int j = 0; j < values.Length; j++)
                                                                {
                                                                    try
                                                                    {
                                                                        var option = this.GetOptionAdditionalField(customOption["option_id"].ToString(), values[j].Trim());
                                                                        if (option != null)
                                                                        {
                                                                            var detailCheckboxAdditionalNode = NewRecordNode(xmlDoc);
                                                                            orderDetailsDropdownNode.AppendChild(detailCheckboxAdditionalNode);
                                                                            foreach (var field in orderProductAdditionalOptionFields)
                                                                            {
                                                                                detailCheckboxAdditionalNode.AppendChild(NewFieldValueElement(xmlDoc, field, Helper.GetValue(option, field))); 
                                                                            }

                                                                            foreach (DictionaryEntry p in customOption)
                                                                            {
                                                                                // The three split keys get this value's piece; every
                                                                                // other key is copied whole into each record.
                                                                                if (p.Key.ToString() == "value")
                                                                                {
                                                                                    detailCheckboxAdditionalNode.AppendChild(NewFieldValueElement(xmlDoc, p.Key.ToString(), values[j].Trim()));
                                                                                }
                                                                                else if (p.Key.ToString() == "print_value")
                                                                                {
                                                                                    detailCheckboxAdditionalNode.AppendChild(NewFieldValueElement(xmlDoc, p.Key.ToString(), printValues[j].Trim()));
                                                                                }
                                                                                else if (p.Key.ToString() == "option_value")
                                                                                {
                                                                                    detailCheckboxAdditionalNode.AppendChild(NewFieldValueElement(xmlDoc, p.Key.ToString(), optionValues[j].Trim()));
                                                                                }
                                                                                else
                                                                                {
                                                                                    detailCheckboxAdditionalNode.AppendChild(NewFieldValueElement(xmlDoc, p.Key.ToString(), p.Value.ToString()));    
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

                                                            // Other option types are skipped without writing
                                                            // anything.
                                                            default:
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

                    // The OrderPayment container is always added. It holds a record only when
                    // PaymentFields has entries, and those keys are lower-cased without a prefix.
                    var orderPaymentsNode = NewRecordsNode(xmlDoc, "OrderPayment");
                    recordNode.AppendChild(orderPaymentsNode);

                    // Reuses the PaymentFields dictionary already read for the payment_ header
                    // fields.
                    if (orderDetailsPaymentCustomFields != null)
                    {
                        if (orderDetailsPaymentCustomFields.Count > 0)
                        {
                            var orderPaymentsRecordsNode = NewRecordNode(xmlDoc);
                            orderPaymentsNode.AppendChild(orderPaymentsRecordsNode);
                            // Same values as the payment_ header fields, here without the prefix,
                            // inside the nested payment record.
                            foreach (var item in orderDetail.PaymentFields)
                            {
                                orderPaymentsRecordsNode.AppendChild(NewFieldValueElement(xmlDoc, item.Key.ToLower(), item.Value.ToString()));
                            }

                            // Same key:value;key:value join as the header's
                            // payment_AdditionalInformation field, stored here as
                            // AdditionalInformation inside the payment record.
                            if (orderDetail.AuthorizeNetFields.Count > 0)
                            {
                                var strAuthorizeNetCustomFields = new List<string>();
                                foreach (var item in orderDetail.AuthorizeNetFields)
                                {
                                    strAuthorizeNetCustomFields.Add(item.Key + ":" + item.Value.ToString());
                                }
                                var authorizeNetCustomFieldsValue = String.Join(";", strAuthorizeNetCustomFields.ToArray());
                                orderPaymentsRecordsNode.AppendChild(NewFieldValueElement(xmlDoc, "AdditionalInformation", authorizeNetCustomFieldsValue));
                            }

                            // The AdditionalInformation container sits inside the payment record
                            // and is added even when it stays empty.
                            var orderPaymentAdditionalInformationNode = NewRecordsNode(xmlDoc, "OrderPaymentAdditionalInformation");
                            orderPaymentsRecordsNode.AppendChild(orderPaymentAdditionalInformationNode);

                            // Each additional information entry becomes a field of one nested
                            // record.
                            if (orderDetail.AdditionalInformation != null)
                            {
                                var additionalInformationcustomFields = orderDetail.AdditionalInformation;
                                if (additionalInformationcustomFields.Count > 0)
                                {
                                    var additionalInformationNode = NewRecordNode(xmlDoc);
                                    orderPaymentAdditionalInformationNode.AppendChild(additionalInformationNode);
                                    foreach (var item in additionalInformationcustomFields)
                                    {
                                        additionalInformationNode.AppendChild(NewFieldValueElement(xmlDoc, item.Key, item.Value));
                                    }
                                }
                            }
                        }
                    }
                }
                #endregion

                #region PAYMENT TRANSACTION
                // The probe runs once per order, which is one extra remote call each time. This
                // section also runs when the order detail was null.
                if (this.IsPaymentTransactionExtensionInstalled())
                {
                    // Looked up by the listed order's order_id.
                    var paymentTransactions = GetPaymentTransactionInfo(salesOrder);
                    // A null transaction list writes no container; an empty list writes an empty
                    // one.
                    if (paymentTransactions != null)
                    {
                        var paymentTransactionRecordsNode = NewRecordsNode(xmlDoc, "OrderPaymentTransaction");
                        recordNode.AppendChild(paymentTransactionRecordsNode);
                        foreach (var paymentTransaction in paymentTransactions)
                        {
                            var orderPaymentTransactionRecordNode = NewRecordNode(xmlDoc);
                            paymentTransactionRecordsNode.AppendChild(orderPaymentTransactionRecordNode);
                            // Every PaymentTransaction property is written for each transaction,
                            // with values read by Helper.GetValue.
                            Helper.GetProperties<PaymentTransaction>().ForEach(pt => orderPaymentTransactionRecordNode.AppendChild(NewFieldValueElement(xmlDoc, pt, Helper.GetValue(paymentTransaction, pt))));
                        }
                    }
                }
                #endregion
            }

            // OuterXml includes the utf-8 declaration added at the start.
            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Writes one Record per invoice with its header fields. Nested InvoiceItem and
        /// InvoiceComment Records containers are always written, even when empty. The method
        /// returns the XML together with a map from store id to one past the highest numeric
        /// increment id seen, for use as the next starting point.
        /// </summary>
        public XmlResult XmlDocumentInvoices(List<KeyValuePair<string, string>> list, string requestedCount)
        {
            TraceWriter.Write("XmlDocumentInvoices({0}, {1})", list.Count, requestedCount);

            // Maps store id to the next increment id: one more than the highest numeric increment
            // id seen in that store.
            var stores = new Dictionary<int, int>();

            var invoiceFields = Helper.GetProperties<Invoice>();
            var invoiceItemFields = Helper.GetProperties<InvoiceItem>();
            var invoiceCommentFields = Helper.GetProperties<InvoiceComment>();
            
            using (var stringWriter = new Utf8StringWriter())
            {
                using (var xml = new XmlTextWriter(stringWriter))
                {
                    xml.WriteStartDocument();
                    xml.WriteStartElementWithAttributeString("Records", "name","Invoice");

                    // Trimming by the signed requestedCount happens in BuildInvoiceList, before
                    // any detail is fetched.
                    var invoices = BuildInvoiceList(list, requestedCount);
                    foreach (var invoice in invoices)
                    {
                        // One remote info call per invoice; the header fields come from this
                        // detailed record.
                        var inv = GetInvoiceInfo(invoice.increment_id);
                        xml.WriteStartElement("Record");

                        // items and comments are left out of the header fields because they are
                        // written as nested records below.
                        foreach (var field in invoiceFields)
                        {
                            if (field != "items" && field != "comments")
                                xml.WriteRecordFieldValue(field, Helper.GetValue(inv, field));
                        }

                        // The InvoiceItem container is written even when the invoice has no items.
                        xml.WriteStartElementWithAttributeString("Records", "name", "InvoiceItem");
                        if (inv.items != null)
                        {
                            var items = inv.items;
                            foreach (var item in items)
                            {
                                xml.WriteStartElement("Record");

                                invoiceItemFields.ForEach(prop => xml.WriteRecordFieldValue(prop, Helper.GetValue(item,prop)));

                                xml.WriteEndElement();
                            }
                        }
                        xml.WriteEndElement();


                        // The InvoiceComment container is written even when the invoice has no
                        // comments.
                        xml.WriteStartElementWithAttributeString("Records", "name", "InvoiceComment");
                        if (inv.comments != null)
                        {
                            var comments = inv.comments;
                            foreach (var comment in comments)
                            {
                                xml.WriteStartElement("Record");

                                invoiceCommentFields.ForEach(prop => xml.WriteRecordFieldValue(prop, Helper.GetValue(comment, prop)));

                                xml.WriteEndElement();
                            }
                        }
                        xml.WriteEndElement();

                        // Invoices whose store_id or increment_id does not parse as an int are
                        // left out of the map. Example: store 1 with invoices 100000005 and
                        // 100000009 ends as 1 mapped to 100000010.
                        int store;
                        if (int.TryParse(inv.store_id, out store))
                        {
                            int increment;
                            if (int.TryParse(inv.increment_id, out increment))
                            {
                                if (stores.ContainsKey(store))
                                {
                                    var val = stores[store];
                                    // The comparison includes equality because the stored value is
                                    // already one past the previous maximum.
                                    if (increment >= val)
                                    {
                                        stores.Remove(store);
                                        stores.Add(store, increment + 1);
                                    }
                                }
                                else
                                {
                                    stores.Add(store, increment + 1);
                                }
                            }
                        }

                        // Closes this invoice's Record element.
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                    xml.WriteEndDocument();

                    // The writers are still open here; the document was completed by
                    // WriteEndDocument.
                    return new XmlResult(stores, stringWriter.ToString());
                }
            }
        }

        /// <summary>
        /// Same signed-count trimming and per-store next-increment map as XmlDocumentInvoices,
        /// built with XmlDocument instead of a writer. Each shipment's detail is fetched, and its
        /// nested detail, tracks and comments containers are added only when those arrays are
        /// non-null.
        /// </summary>
        public XmlResult XmlDocumentShipments(List<KeyValuePair<string, string>> list, string requestedCount)
        {
            TraceWriter.Write("XmlDocumentShipments({0}, {1})", list.Count, requestedCount);

            int requestedCountAsInt;
            // A count that does not parse means no limit; Math.Abs below throws for int.MinValue.
            requestedCountAsInt = int.TryParse(requestedCount, out requestedCountAsInt) ? requestedCountAsInt : int.MaxValue;
            bool startFromTop = requestedCountAsInt > 0;
            requestedCountAsInt = Math.Abs(requestedCountAsInt);

            var stores = new Dictionary<int, int>();
            var xmlDoc = new XmlDocument();
            var xmlDeclaration = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
            xmlDoc.AppendChild(xmlDeclaration);
            var recordsNode = NewRecordsNode(xmlDoc, "Shipments");
            xmlDoc.AppendChild(recordsNode);
            // The shipments are gathered store by store in list order, with no sorting.
            var shipments = new List<Shipment>();
            foreach (var item in list)
            {
                var shipmentList = GetShipmentList(item.Key, item.Value);
                foreach (var shipment in shipmentList)
                {
                    shipments.Add(shipment);
                }
            }

            // Trimming keeps the first N for a positive count and the last N for a negative count.
            var totalCount = shipments.Count;

            if (requestedCountAsInt < totalCount)
            {
                if (startFromTop)
                {
                    shipments = shipments.Take(requestedCountAsInt).ToList();
                }
                else
                {
                    shipments = shipments.Skip(totalCount - requestedCountAsInt).ToList();
                }
            }

            // Get Order Info
            var orderFields = GetAllShipmentProperties();
            // Get Item Info
            var itemFields = Helper.GetProperties<ShipmentItem>();
            // Get Tracking Info
            var trackingFields = Helper.GetProperties<ShipmentTrackingNumber>();
            // Get Comment Info
            var commentFields = Helper.GetProperties<ShipmentComment>();

            // Each shipment costs one info call and one order lookup for its order number.
            foreach (var shipment in shipments)
            {

                // All written values come from this detailed record rather than the list entry.
                var shipmentInfo = GetShipmentInfo(shipment.increment_id);

                var recordNode = NewRecordNode(xmlDoc);
                recordsNode.AppendChild(recordNode);

                foreach (var field in orderFields)
                {
                    // The nested collections and order_increment_id are skipped here;
                    // order_increment_id is written separately after its own lookup.
                    if (field != "items" && field != "comments" && field != "tracks" && field != "order_increment_id")
                    {
                        recordNode.AppendChild(NewFieldValueElement(xmlDoc, field, Helper.GetValue(shipmentInfo, field)));
                    }
                }

                // The order number is resolved through a separate Order.List lookup. If no order
                // matches, the value is null.
                recordNode.AppendChild(NewFieldValueElement(xmlDoc, "order_increment_id", GetIncrementIdFromOrderId(shipmentInfo.order_id)));

                // Unlike invoices, these containers are added only when the arrays are non-null.
                if (shipmentInfo.items != null)
                {
                    var itemRecordsNode = NewRecordsNode(xmlDoc, "ShipmentDetail");
                    recordNode.AppendChild(itemRecordsNode);
                    ShipmentItem[] items = shipmentInfo.items;
                    foreach (var item in items)
                    {
                        var itemRecordNode = NewRecordNode(xmlDoc);
                        itemRecordsNode.AppendChild(itemRecordNode);
                        foreach (var field in itemFields)
                        {
                            itemRecordNode.AppendChild(NewFieldValueElement(xmlDoc, field, Helper.GetValue(item, field)));
                        }
                    }
                }
                // Tracking records, one per track, with every ShipmentTrackingNumber property.
                if (shipmentInfo.tracks != null)
                {
                    var trackRecordsNode = NewRecordsNode(xmlDoc, "ShipmentTracks");
                    recordNode.AppendChild(trackRecordsNode);
                    ShipmentTrackingNumber[] tracks = shipmentInfo.tracks;
                    foreach (var track in tracks)
                    {
                        var trackRecordNode = NewRecordNode(xmlDoc);
                        trackRecordsNode.AppendChild(trackRecordNode);
                        foreach (var field in trackingFields)
                        {
                            trackRecordNode.AppendChild(NewFieldValueElement(xmlDoc, field, Helper.GetValue(track, field)));
                        }
                    }
                }

                // Comment records, one per comment, with every ShipmentComment property.
                if (shipmentInfo.comments != null)
                {
                    var commentRecordsNode = NewRecordsNode(xmlDoc, "ShipmentComments");
                    recordNode.AppendChild(commentRecordsNode);
                    ShipmentComment[] comments = shipmentInfo.comments;
                    foreach (var comment in comments)
                    {
                        var commentRecordNode = NewRecordNode(xmlDoc);
                        commentRecordsNode.AppendChild(commentRecordNode);
                        foreach (var field in commentFields)
                        {
                            commentRecordNode.AppendChild(NewFieldValueElement(xmlDoc, field, Helper.GetValue(comment, field)));
                        }
                    }
                }

                // Same next-increment bookkeeping as XmlDocumentInvoices; non-numeric ids are left
                // out.
                int store;
                if (int.TryParse(shipmentInfo.store_id, out store))
                {
                    int increment;
                    if (int.TryParse(shipmentInfo.increment_id, out increment))
                    {
                        if (stores.ContainsKey(store))
                        {
                            int val = stores[store];
                            if (increment >= val)
                            {
                                stores.Remove(store);
                                stores.Add(store, increment + 1);
                            }
                        }
                        else
                        {
                            stores.Add(store, increment + 1);
                        }
                    }
                }
            }

            // Returns the per-store map together with the document text.
            return new XmlResult(stores, xmlDoc.OuterXml);
        }

        /// <summary>
        /// Downloads the customers of store "1" only. The empty value is ignored, because
        /// BuildCustomerList uses only the key.
        /// </summary>
        public string XmlDocumentCustomers()
        {
            var list = new List<KeyValuePair<string, string>>();
            // Store "1" is the only store filter this overload applies.
            list.Add(new KeyValuePair<string, string>("1", ""));
            return this.XmlDocumentCustomers(list);
        }

        /// <summary>
        /// One Record per customer with the declared Customer fields and a nested CustomerAddress
        /// container. The container is filled only when customer_id is set, and filling it costs
        /// one address call per customer.
        /// </summary>
        public string XmlDocumentCustomers(List<KeyValuePair<string, string>> list)
        {
            TraceWriter.Write("XmlDocumentCustomers({0})", list.Count);

            var xmlDoc = new IManXmlDocument();
            
            var customerFields = Helper.GetProperties<Customer>();
            var customerAddressFields = Helper.GetProperties<CustomerAddress>();

            var recordsNode = xmlDoc.NewRecordsElement("Customer");
            // Customers from every listed store are gathered first; a store listed twice yields
            // duplicate records.
            var customers = BuildCustomerList(list);
            foreach (var customer in customers)
            {
                var recordNode = xmlDoc.NewRecordElement();
                xmlDoc.AppendFieldValueChildren(recordNode, customer, customerFields);

                // The address container is added even for customers without a customer_id, where
                // it stays empty.
                var customerAddressRecordsNode = xmlDoc.NewRecordsElement("CustomerAddress");
                // A null customer_id skips the address call.
                if (customer.customer_id != null)
                {
                    var customerAddresses = GetCustomerAddresses(customer.customer_id);
                    foreach (var custAddr in customerAddresses)
                    {
                        var custAddrRecordNode = xmlDoc.NewRecordElement();
                        xmlDoc.AppendFieldValueChildren(custAddrRecordNode, custAddr, customerAddressFields);
                        customerAddressRecordsNode.AppendChild(custAddrRecordNode);
                    }
                }

                recordNode.AppendChild(customerAddressRecordsNode);
                recordsNode.AppendChild(recordNode);
            }

            xmlDoc.AppendChild(recordsNode);

            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Writes one Record per credit memo with its header fields and nested items and comments,
        /// adds fields taken from the related order, and returns the XML together with the
        /// per-store next-increment map. A memo whose detail is null is skipped entirely.
        /// </summary>
        public XmlResult XmlDocumentCreditMemos(List<KeyValuePair<string, string>> list, string requestedCount)
        {
            TraceWriter.Write("XmlDocumentCreditMemos({0}, {1}):",list.Count, requestedCount);

            // The loop only traces the filter pairs; it does not change them.
            if (list.Count > 0)
            {
                foreach (var item in list)
                {
                    TraceWriter.Write("store_id: {0} - increment_id: {1}",item.Key,item.Value);
                }
            }

            // Per-store next increment id, built as in XmlDocumentInvoices.
            var stores = new Dictionary<int, int>();
            var xmlDoc = new IManXmlDocument();
            var creditMemoFields = Helper.GetProperties<CreditMemo>();
            var creditMemoItemFields = Helper.GetProperties<CreditMemoItem>();
            var creditMemoCommentFields = Helper.GetProperties<CreditMemoComment>();
            var paymentFields = Helper.GetProperties<Payment>();

            var recordsNode = xmlDoc.NewRecordsElement("CreditMemo");

            // Trimming by the signed requestedCount happens in BuildCreditMemoList.
            var creditmemos = BuildCreditMemoList(list, requestedCount);
            foreach (var credit in creditmemos)
            {
                // One remote info call per listed memo.
                var creditMemo = GetCreditMemoInfo(credit.increment_id);

                // Unlike orders, a memo whose detail is null gets no Record and does not count
                // toward the store map.
                if (creditMemo != null)
                {
                    var recordNode = xmlDoc.NewRecordElement();

                    string incrementNumber = string.Empty;

                    // items and comments are skipped because they become nested records below.
                    foreach (var field in creditMemoFields)
                    {
                        if (field != "items" && field != "comments")
                        {
                            recordNode.AppendChild(xmlDoc.NewFieldValueElement(field, Helper.GetValue(creditMemo, field)));
                        }
                    }

                    // The CreditMemoItem container is added only when the memo has an items array.
                    if (creditMemo.items != null)
                    {
                        var creditMemoItemsRecordsNode = xmlDoc.NewRecordsElement("CreditMemoItem");
                        var creditMemoItems = creditMemo.items;
                        foreach (var item in creditMemoItems)
                        {
                            var creditMemoItemsRecordNode = xmlDoc.NewRecordElement();

                            // Extra item fields returned by the server but not declared on
                            // CreditMemoItem are written first, then the declared fields. The same
                            // memo-level list is applied to every item of this memo.
                            if (creditMemo.GetXmlResponseItemFields() != null)
                            {
                                foreach (var itemCustomFields in creditMemo.GetXmlResponseItemFields())
                                {
                                    if (!creditMemoItemFields.Contains(itemCustomFields.Key))
                                        creditMemoItemsRecordNode.AppendChild(xmlDoc.NewFieldValueElement(itemCustomFields));
                                }
                            }


                            // The declared item properties come after the extra fields in each
                            // item record.
                            xmlDoc.AppendFieldValueChildren(creditMemoItemsRecordNode, item, creditMemoItemFields);
                            creditMemoItemsRecordsNode.AppendChild(creditMemoItemsRecordNode);
                        }
                        recordNode.AppendChild(creditMemoItemsRecordsNode);
                    }

                    if (creditMemo.comments != null)
                    {
                        var creditMemoCommentsRecordsNode = xmlDoc.NewRecordsElement("CreditMemoComment");
                        var creditMemoComments = creditMemo.comments;
                        foreach (var comment in creditMemoComments)
                        {
                            var creditMemoCommentsRecordNode = xmlDoc.NewRecordElement();
                            // For comments the declared fields come first and the extra fields
                            // after, the reverse of the item order.
                            xmlDoc.AppendFieldValueChildren(creditMemoCommentsRecordNode, comment, creditMemoCommentFields);

                            // The same memo-level extra comment fields are added to every comment
                            // record.
                            if (creditMemo.GetXmlResponseCommentFields() != null)
                            {
                                foreach (var commentFields in creditMemo.GetXmlResponseCommentFields())
                                {
                                    if (!creditMemoCommentFields.Contains(commentFields.Key))
                                        creditMemoCommentsRecordNode.AppendChild(xmlDoc.NewFieldValueElement(commentFields));
                                }
                            }
                            creditMemoCommentsRecordsNode.AppendChild(creditMemoCommentsRecordNode);
                        }
                        recordNode.AppendChild(creditMemoCommentsRecordsNode);
                    }

                    // Extra header fields whose names match a declared CreditMemo property are
                    // skipped, so each name is written at most once.
                    if (creditMemo.GetXmlResponseHeaderFields() != null)
                    {
                        foreach (var field in creditMemo.GetXmlResponseHeaderFields())
                        {
                            if (!creditMemoFields.Contains(field.Key))
                            {
                                // order_increment_id is held back rather than written here,
                                // because it is written once below after a possible lookup.
                                if (field.Key == "order_increment_id")
                                {
                                    incrementNumber = field.Value;
                                }
                                else
                                {
                                    recordNode.AppendChild(xmlDoc.NewFieldValueElement(field));
                                }
                            }
                        }
                    }                
                    

                    // When no order number was supplied, it is resolved from order_id. If no order
                    // matches, null is passed on to GetOrderInfo.
                    if (incrementNumber == null || incrementNumber == string.Empty)
                    {
                        incrementNumber = GetIncrementIdFromOrderId(creditMemo.order_id);
                    }

                    // The order number is written even when it could not be resolved.
                    recordNode.AppendChild(xmlDoc.NewFieldValueElement("order_increment_id", incrementNumber));

                    var orderInfo = GetOrderInfo(incrementNumber);
                    // All order-derived fields are skipped when the order lookup returns null.
                    if (orderInfo != null)
                    {
                        if (orderInfo.payment != null)
                        {
                            // Each Payment property gets a payment_ prefix, matching the credit
                            // memo payment fields declared by XmlDocumentSource.
                            foreach (var field in paymentFields)
                            {
                                recordNode.AppendChild(xmlDoc.NewFieldValueElement("payment_" + field, Helper.GetValue(orderInfo.payment, field)));
                            }
                        }

                        // The email comes from the order rather than from the customer record, so
                        // orders without a customer_id still carry it.
                        recordNode.AppendChild(xmlDoc.NewFieldValueElement("customer_email", orderInfo.customer_email));
                        
                        // Names come from the customer record, which costs one more remote call,
                        // and only when the order has a customer_id.
                        if (!String.IsNullOrEmpty(orderInfo.customer_id))
                        {
                            var customer = GetCustomer(orderInfo.customer_id);
                            recordNode.AppendChild(xmlDoc.NewFieldValueElement("customer_firstname", customer.firstname));
                            recordNode.AppendChild(xmlDoc.NewFieldValueElement("customer_lastname", customer.lastname));
                        }

                        // Billing address fields are read from the order's address with a
                        // billing_address_ prefix.
                        if (orderInfo.billing_address != null)
                        {
                            var billingAddress = orderInfo.billing_address;
                            foreach (var prop in Helper.GetProperties<OrderAddress>())
                            {
                                // street is skipped here and written below as split lines.
                                if (prop != "street")
                                    recordNode.AppendChild(xmlDoc.NewFieldValueElement("billing_address_" + prop, Helper.GetValue(billingAddress, prop)));
                            }
                            // The street is split on "\n", and only the first two lines are
                            // written. Example: "Unit 4\nHigh St\nNorth" gives street1 "Unit 4"
                            // and street2 "High St"; the third line is not written. With a CR LF
                            // separator the first line keeps its trailing "\r".
                            if (billingAddress.street != null)
                            {
                                // Split always returns at least one element, so street1 is written
                                // whenever street is non-null.
                                string[] street = billingAddress.street.Split('\n');
                                if (street.Length > 0)
                                {
                                    recordNode.AppendChild(xmlDoc.NewFieldValueElement("billing_address_street1", street[0]));    
                                }

                                if (street.Length > 1)
                                {
                                    recordNode.AppendChild(xmlDoc.NewFieldValueElement("billing_address_street2", street[1]));    
                                }
                            }
                        }
                    }

                    // The record is appended only after every section has been filled.
                    recordsNode.AppendChild(recordNode);

                    // Same next-increment bookkeeping as the invoice and shipment documents;
                    // non-numeric ids are left out.
                    int store;
                    if (int.TryParse(creditMemo.store_id, out store))
                    {
                        int increment;
                        if (int.TryParse(creditMemo.increment_id, out increment))
                        {
                            if (stores.ContainsKey(store))
                            {
                                var val = stores[store];
                                if (increment >= val)
                                {
                                    stores.Remove(store);
                                    stores.Add(store, increment + 1);
                                }
                            }
                            else
                            {
                                stores.Add(store, increment + 1);
                            }
                        }
                    }
                }
            }

            // The Records element is attached to the document only after all memos are added.
            xmlDoc.AppendChild(recordsNode);

            return new XmlResult(stores, xmlDoc.OuterXml);
        }

        /// <summary>
        /// Writes one Record per product in the cached catalogue list. Each product is re-fetched
        /// through EnsureProduct. Its fields are the attribute codes plus the CatalogProduct
        /// properties, without duplicates or tier and group prices, sorted. Tier prices from the
        /// product record and from the tier price API are merged into nested ItemTierPrice records.
        /// Each product costs at least two remote calls.
        /// </summary>
        public string XmlDocumentItems()
        {
            TraceWriter.Write("XmlDocumentItems()");
            var xmlDoc = new XmlDocument();
            var xmlDeclaration = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
            xmlDoc.AppendChild(xmlDeclaration);
            var recordsNode = NewRecordsNode(xmlDoc, "Item");
            xmlDoc.AppendChild(recordsNode);

            // The first read downloads the whole catalogue; later calls on the same instance reuse
            // that list.
            var products = this.allProducts;

            
            // A copy is taken, so AddRange below leaves the cached productAttributeCodes list as
            // it is.
            var productFields = new List<string>(this.productAttributeCodes);
            var properties = Helper.GetProperties<CatalogProduct>();
            productFields.AddRange(properties);
            // Distinct removes only exact duplicates, so names differing in letter case both
            // remain.
            productFields = productFields.Distinct().ToList();
            // Tier and group prices are left out of the flat field list; tier prices are written
            // as nested records below.
            productFields.Remove("tier_price");
            productFields.Remove("group_price");
            productFields.Sort();
            var productTierPriceFields = Helper.GetProperties<ProductTierPrice>();

            // Products are written in the order the list call returned them.
            foreach (var p in products)
            {
                // The listed entry is replaced by the full record found by id or SKU, and the
                // field values are read from that record.
                var product = this.EnsureProduct(p);
                var recordNode = NewRecordNode(xmlDoc);
                recordsNode.AppendChild(recordNode);

                foreach (var field in productFields)
                {
                    recordNode.AppendChild(NewFieldValueElement(xmlDoc, field, Helper.GetValue(product, field)));
                }

                // The tier price API is called with the listed SKU, which gets the trailing space
                // appended in GetProductTierPrices.
                var tierPrices = this.GetProductTierPrices(p.sku);
                var productTierPrices = product.tier_price;

                // Tier price records are written only when both the API and the product return a
                // list; their count is the longer of the two. Example: the API returns 2 entries
                // and the product 3, so 3 records are written, and the third takes values only
                // from the product list. If either list is null, no tier prices are written.
                var count = (tierPrices == null || productTierPrices == null) ? 0 : Math.Max(tierPrices.Count(), productTierPrices.Count());
                // see if api or product has tier prices
                if (count > 0)
                {
                    var tierPricesNode = NewRecordsNode(xmlDoc, "ItemTierPrice");
                    recordNode.AppendChild(tierPricesNode);

                    // Each index becomes one ItemTierPrice record, filled field by field from
                    // whichever source has a value.
                    for(int i = 0; i < count; i++)
                    {
                        var tierPriceNode = NewRecordNode(xmlDoc);
                        tierPricesNode.AppendChild(tierPriceNode);

                        // For each field, the product's own tier_price entry wins. The API entry
                        // is used only when the product entry is missing at that index, lacks the
                        // property, or holds a null value.
                        foreach (var field in productTierPriceFields)
                        {
                            // check for tierprice within api petition
                            if (i < product.tier_price.Length)
                            {
                                // The property is looked up on each element's runtime type, so
                                // both ProductTierPrice sources must expose the same property
                                // names.
                                var tierPriceInfo = product.tier_price[i].GetType().GetProperty(field);
                                if (tierPriceInfo != null) 
                                {
                                    var tierPriceValue = tierPriceInfo.GetValue(product.tier_price[i], null);
                                    if (tierPriceValue != null)
                                    {
                                        tierPriceNode.AppendChild(NewFieldValueElement(xmlDoc,field,tierPriceValue.ToString()));
                                        continue;
                                    }
                                }
                            }

                            // check for tierprice within api product
                            if (i < tierPrices.Length)
                            {
                                // A field with a value in neither source is not written, so tier
                                // price records can differ in their fields.
                                var productPriceInfo = tierPrices[i].GetType().GetProperty(field);
                                if (productPriceInfo != null)
                                {
                                    var productInfoValue = productPriceInfo.GetValue(tierPrices[i], null);
                                    if (productInfoValue != null)
                                    {
                                        tierPriceNode.AppendChild(NewFieldValueElement(xmlDoc, field, productInfoValue.ToString()));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // OuterXml includes the utf-8 declaration.
            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Each Hashtable row from the paged bulk download becomes a Record with one field per
        /// entry. Fields follow the Hashtable's enumeration order, which is not sorted. Items that
        /// are not Hashtables are skipped.
        /// </summary>
        public string XmlDocumentMasterItemDownload(int limit = int.MaxValue)
        {
            TraceWriter.Write("XmlDocumentMassDownload()");
            var xmlDoc = new IManXmlDocument();
            var recordsElement = xmlDoc.NewRecordsElement("RAPIDWebSyncItemMaster");

            xmlDoc.AppendChild(recordsElement);
            // Paging, the max limit and duplicate detection are handled in GetMasterItems.
            var items = this.GetMasterItems(limit);
            if (items != null)
            {
                foreach (var item in items)
                {
                    // Only Hashtable rows are written; any other item type is ignored.
                    if (item is Hashtable)
                    {
                        Hashtable row = (Hashtable)item;
                        var recordElement = xmlDoc.NewRecordElement();
                        // Every key in the row is written; no filtering against
                        // MasterItemDownloadFields is applied.
                        foreach (DictionaryEntry dicField in row)
                        {
                            recordElement.AppendChild(xmlDoc.NewFieldValueElement(dicField));
                        }
                        recordsElement.AppendChild(recordElement);
                    }
                }
            }
            
            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Expands each row into one record per category id. category_ids is split on ", " and
        /// categories on " ;; ", and the two lists are paired by position. Each path is split on
        /// "/" into up to five category_level fields. Example: ids "3, 7" and categories
        /// "Root/Men/Shoes ;; Root/Sale" give two records: id 3 with levels Root, Men and Shoes,
        /// and id 7 with Root and Sale. Rows without ids are written once, as a single record built
        /// from the row.
        /// </summary>
        public string XmlDocumentCategoryItemDownload(int limit = int.MaxValue)
        {
            var xmlDoc = new IManXmlDocument();
            var recordsElement = xmlDoc.NewRecordsElement("RAPIDWebSyncItemCategory");

            xmlDoc.AppendChild(recordsElement);
            // Uses the fixed 2,000-row pages of GetCategoryItems.
            var items = this.GetCategoryItems(limit);
            if (items != null)
            {
                foreach (var item in items)
                {
                    if (item is Hashtable)
                    {
                        Hashtable row = (Hashtable)item;
                        var categoryIds = new List<string>();
                        var categoryPaths = new List<string>();

                        // Empty pieces are dropped, so a trailing separator does not create an
                        // empty category id.
                        if (row.ContainsKey("category_ids"))
                        {
                            // The separator includes the space, so ids joined by a bare comma stay
                            // as one piece.
                            categoryIds = row["category_ids"].ToString().Split(new string[]{", "}, StringSplitOptions.RemoveEmptyEntries).ToList();
                        }

                        if (row.ContainsKey("categories"))
                        {
                            // The path separator is " ;; " with its surrounding spaces.
                            categoryPaths = row["categories"].ToString().Split(new string[]{" ;; "}, StringSplitOptions.RemoveEmptyEntries).ToList();
                        }

                        // A row without category ids is written once as it is, without
                        // category_level fields.
                        if (categoryIds.Count == 0)
                        {
                            var recordElement = xmlDoc.NewRecordElement(row);
                            recordsElement.AppendChild(recordElement);
                        }
                        else
                        {
                            // The same row is repeated for every id, and only the category fields
                            // differ between the copies.
                            for (int i = 0; i < categoryIds.Count; i++)
                            {
                                var recordElement = xmlDoc.NewRecordElement();

                                foreach (DictionaryEntry dicField in row)
                                {
                                    var dicFieldKey = dicField.Key.ToString();

                                    // Modify categories
                                    if (dicFieldKey == "category_ids")
                                    {
                                        // Each copy carries just its own id instead of the full
                                        // list.
                                        recordElement.AppendChild(xmlDoc.NewFieldValueElement(dicFieldKey, categoryIds[i]));
                                    }
                                    else if (dicFieldKey == "categories")
                                    {
                                        // Make sure there are categories to look for.  If there is a correct offset, then lookup the category.
                                        if (categoryPaths.Count > i)
                                        {
                                            // An id with no path at the same position gets no
                                            // categories or level fields.
                                            var cat = categoryPaths[i];
                                            recordElement.AppendChild(xmlDoc.NewFieldValueElement(dicFieldKey, cat));
                                            // Empty segments are dropped, so leading or doubled
                                            // slashes do not shift the levels.
                                            var categoryHierarchy = cat.Split(new string[]{"/"},StringSplitOptions.RemoveEmptyEntries).ToList();
                                            // Levels beyond the fifth are not written, matching
                                            // the five category_level fields declared in
                                            // CategoryItemDownloadFields.
                                            for (int j = 0; j < 5; j++)
                                            {
                                                if (categoryHierarchy.Count >= j + 1)
                                                {
                                                    recordElement.AppendChild(xmlDoc.NewFieldValueElement("category_level_" + (j+1), categoryHierarchy[j]));    
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // All other keys are copied unchanged into each copy.
                                        recordElement.AppendChild(xmlDoc.NewFieldValueElement(dicField)); 
                                    }
                                }

                                recordsElement.AppendChild(recordElement);
                            }
                        }
                    }
                }
            }
            return xmlDoc.OuterXml;
        }

        #region PRIVATE METHODS

        #region XML

        /// <summary>
        /// Creates an element and sets the name, value and type attributes, in that order, only
        /// when each is not equal to string.Empty.
        /// </summary>
        public static XmlElement NewElement(XmlDocument xmlDoc, string nodename, string nameAttribute, string parentid, string typeAttribute, string valueAttribute)
        {
            var element = xmlDoc.CreateElement(nodename);
            // An empty name therefore leaves the element without a name attribute, which is how
            // NewRecordNode builds its unnamed Record elements.
            if (nameAttribute != string.Empty)
            {
                element.SetAttribute("name", nameAttribute);
            }
            if (valueAttribute != string.Empty)
            {
                element.SetAttribute("value", valueAttribute);
            }
            if (typeAttribute != string.Empty)
            {
                element.SetAttribute("type", typeAttribute);
            }
            return element;
        }

        /// <summary>
        /// A named Records container, for example Records with name="Order".
        /// </summary>
        public static XmlElement NewRecordsNode(XmlDocument xmlDoc, string name)
        {
            return NewElement(xmlDoc, "Records", name, "", "", "");
        }

        /// <summary>
        /// An unnamed Record element; its fields and nested containers are appended by the callers.
        /// </summary>
        public static XmlElement NewRecordNode(XmlDocument xmlDoc)
        {
            return NewElement(xmlDoc, "Record", "", "", "", "");
        }

        /// <summary>
        /// Builds a Field element with name and value attributes. An empty value still gets
        /// value="", so every field carries an explicit value, while NewElement alone would leave
        /// the attribute out.
        /// </summary>
        public static XmlElement NewFieldValueElement(XmlDocument xmlDoc, string name, string value)
        {
            var element = NewElement(xmlDoc, "Field", name, "", "", value);
            // This branch is what keeps empty header values, such as unmatched order fields,
            // present in the output.
            if (value == String.Empty)
            {
                element.SetAttribute("value", string.Empty);
            }
            return element;
        }

        #endregion

        #endregion
    }
}
