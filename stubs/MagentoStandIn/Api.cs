// Stand-in for the Magento shop: dispatches "resource.method" API calls; customer, store, region, credit, sublogin and utility methods.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MagentoStandIn
{
    /// <summary>
    /// Arguments are positional, as the connector sends them in call(session, method, args).
    /// Everything answered is read from the Store, which holds the seed and what was sent.
    /// </summary>
    public class Api
    {
        private readonly Store _store;
        private readonly SalesApi _sales;
        private readonly CatalogApi _catalog;

        public Api(Store store)
        {
            _store = store;
            _sales = new SalesApi(store);
            _catalog = new CatalogApi(store);
        }

        public object Call(string method, object[] a)
        {
            switch (method)
            {
                case "customer.create": return Create("customer", StructArg(a, 0, 100, "Invalid customer data."));
                case "customer.update": return Update("customer", Arg(a, 0), StructArg(a, 1, 100, "Invalid customer data."), 102, "Customer not exists.");
                case "customer.delete": return Delete("customer", Arg(a, 0), 102, "Customer not exists.");
                // The attribute list that the Magento call accepts as its second argument is not
                // read here, so the whole stored customer comes back whatever attributes were
                // asked for.
                case "customer.info": return Get("customer", Arg(a, 0), 102, "Customer not exists.");
                case "customer.list": return Filter.Apply(_store.All("customer"), Arg(a, 0));
                case "customer.attributes": return Codes("customer_attribute");

                case "customer_address.create": return CreateAddress(Arg(a, 0), StructArg(a, 1, 100, "Invalid address data."));
                case "customer_address.update": return Update("customer_address", Arg(a, 0), StructArg(a, 1, 100, "Invalid address data."), 102, "Address not exists.");
                case "customer_address.delete": return Delete("customer_address", Arg(a, 0), 102, "Address not exists.");
                case "customer_address.info": return Get("customer_address", Arg(a, 0), 102, "Address not exists.");
                case "customer_address.list": return Where("customer_address", "customer_id", Arg(a, 0));
                case "customer_address.attributes": return Codes("customer_address_attribute");

                case "customer_group.list": return _store.All("customer_group");
                case "store.list": return _store.All("store");
                case "directory_region.list": return Where("directory_region", "country_id", Arg(a, 0));

                case "customer_credit.list": return _store.All("customer_credit");
                case "customer_credit.getCredit": return Credit(Arg(a, 0));
                case "customer_credit.setCredit": return SetCredit(Arg(a, 0), Number(Arg(a, 1)));
                case "customer_credit.increaseCredit": return SetCredit(Arg(a, 0), Credit(Arg(a, 0)) + Number(Arg(a, 1)));
                case "customer_credit.decreaseCredit": return SetCredit(Arg(a, 0), Credit(Arg(a, 0)) - Number(Arg(a, 1)));

                case "sublogin.create":
                case "obvino_sublogin.create": return Create(Resource(method), StructArg(a, 0, 100, "Invalid sublogin data."));
                case "sublogin.update":
                case "obvino_sublogin.update": return UpdateSublogin(Resource(method), Arg(a, 0), StructArg(a, 1, 100, "Invalid sublogin data."));
                case "sublogin.delete":
                case "obvino_sublogin.delete": return Delete(Resource(method), Arg(a, 0), 102, "Sublogin not exists.");
                case "sublogin.info":
                case "obvino_sublogin.info": return Get(Resource(method), Arg(a, 0), 102, "Sublogin not exists.");
                case "sublogin.list": return Where("sublogin", "entity_id", Arg(a, 0));
                case "obvino_sublogin.list": return Where("obvino_sublogin", "customer_id", Arg(a, 0));
                case "obvino_sublogin.convert": return Convert(Arg(a, 0), Arg(a, 1));

                case "giftcard.list": return Where("giftcard", "quote_id", Arg(a, 0));
                case "utils.syncComplete": return SyncComplete(Arg(a, 0), Arg(a, 1));

                case "sales_order.list": return _sales.List("sales_order", Arg(a, 0));
                case "sales_order.info": return _sales.Order(Arg(a, 0));
                case "sales_order.addComment": return _sales.AddOrderComment(Arg(a, 0), Arg(a, 1), Arg(a, 2), Arg(a, 3));
                case "sales_order.getTransaction": return Where("sales_order_transaction", "order_id", Arg(a, 0));
                case "sales_order.getTransactions": return _store.All("sales_order_transaction");
                case "sales_order_invoice.list": return _sales.List("sales_order_invoice", Arg(a, 0));
                case "sales_order_invoice.info": return _sales.Document("sales_order_invoice", Arg(a, 0));
                case "sales_order_invoice.create": return _sales.CreateDocument("sales_order_invoice", Arg(a, 0), Arg(a, 1), Arg(a, 2), Arg(a, 3), null);
                case "sales_order_shipment.list": return _sales.List("sales_order_shipment", Arg(a, 0));
                case "sales_order_shipment.info": return _sales.Document("sales_order_shipment", Arg(a, 0));
                case "sales_order_shipment.create": return _sales.CreateDocument("sales_order_shipment", Arg(a, 0), Arg(a, 1), Arg(a, 2), Arg(a, 3), null);
                case "sales_order_shipment.addComment": return _sales.AddShipmentComment(Arg(a, 0), Arg(a, 1), Arg(a, 2));
                case "sales_order_shipment.addTrack": return _sales.AddTrack(Arg(a, 0), Arg(a, 1), Arg(a, 2), Arg(a, 3), Arg(a, 4));
                case "sales_order_creditmemo.list": return _sales.List("sales_order_creditmemo", Arg(a, 0));
                case "sales_order_creditmemo.info": return _sales.Document("sales_order_creditmemo", Arg(a, 0));
                case "sales_order_creditmemo.create": return _sales.CreateCreditMemo(Arg(a, 0), Arg(a, 1), Arg(a, 2), Arg(a, 3));

                case "catalog_category.info": return Get("catalog_category", Arg(a, 0), 102, "Category not exists.");
                case "catalog_product_attribute.list": return _catalog.Attributes(Arg(a, 0));
                case "catalog_product_attribute.info": return _catalog.Attribute(Arg(a, 0));
                case "catalog_product_attribute_set.list": return _store.All("catalog_product_attribute_set");
                // Only the product argument is passed on. The identifier type that the Magento
                // call also takes is dropped, so FindProduct always guesses, and a sku made only
                // of digits is looked up as a product id.
                case "catalog_product_attribute_tier_price.info": return _catalog.TierPrices(Arg(a, 0));
                case "catalog_product_custom_option.info": return Get("catalog_product_custom_option", Arg(a, 0), 105, "Option not exists.");
                case "cataloginventory_stock_item.update": return _catalog.UpdateStock(Arg(a, 0), StructArg(a, 1, 102, "Invalid data given."));

                case "catalog_product.currentStore": return _catalog.CurrentStore(Arg(a, 0));
                // The store view argument is not passed on, so the list never depends on a store
                // view, as Magento's does.
                case "catalog_product.list": return Filter.Apply(_store.All("catalog_product"), Arg(a, 0));
                // The store view (argument 1) and the attribute list (argument 2) are not read.
                // The whole stored product comes back, where Magento answers that store view's
                // values and, when a list is given, only those attributes.
                case "catalog_product.info": return _catalog.Product(Arg(a, 0), Arg(a, 3));
                case "catalog_product.create": return _catalog.CreateProduct(Arg(a, 0), Arg(a, 1), Arg(a, 2), StructArg(a, 3, 102, "Invalid data given."));
                // The store view argument (2) is skipped, so the sent fields land on the one
                // stored product rather than on a single store view's values as in Magento.
                case "catalog_product.update": return _catalog.UpdateProduct(Arg(a, 0), StructArg(a, 1, 102, "Invalid data given."), Arg(a, 3));
                // The store argument (4) is skipped. The special price is kept once per product,
                // not per store view as in Magento.
                case "catalog_product.setSpecialPrice": return _catalog.SetSpecialPrice(Arg(a, 0), Arg(a, 1), Arg(a, 2), Arg(a, 3), Arg(a, 5));
                // The store argument (1) is skipped, for the same reason as setSpecialPrice above.
                case "catalog_product.getSpecialPrice": return _catalog.GetSpecialPrice(Arg(a, 0), Arg(a, 2));
                case "catalog_product.delete": return _catalog.DeleteProduct(Arg(a, 0), Arg(a, 1));
                case "catalog_product.massUpdate": return _catalog.MassUpdate(Arg(a, 0), Arg(a, 1));
                case "catalog_product.listOfAdditionalAttributes": return _catalog.AdditionalAttributes(Arg(a, 1));
                case "catalog_product.getAllAttributes": return _store.All("catalog_product_attribute");
                case "catalog_product.getAllAttributeCodes": return _store.All("catalog_product_attribute").Select(x => Store.Str(x["attribute_code"])).ToArray();
                case "catalog_product.masterItemDownload": return _catalog.MasterItemDownload(Arg(a, 0), Arg(a, 1));
                case "catalog_product.categoryItemDownload": return _catalog.CategoryItemDownload(Arg(a, 0), Arg(a, 1));

                default:
                    throw new MagentoFault(3, "Invalid api path.");
            }
        }

        #region Arguments

        public static object Arg(object[] args, int index)
        {
            return args != null && index < args.Length ? args[index] : null;
        }

        public static Hashtable StructArg(object[] args, int index, int faultCode, string faultMessage)
        {
            Hashtable data = Arg(args, index) as Hashtable;
            if (data == null)
            {
                throw new MagentoFault(faultCode, faultMessage);
            }
            return data;
        }

        public static double Number(object value)
        {
            if (value == null)
            {
                return 0;
            }
            if (value is string)
            {
                double parsed;
                return double.TryParse((string)value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ? parsed : 0;
            }
            return System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        private static string Resource(string method)
        {
            return method.Substring(0, method.IndexOf('.'));
        }

        #endregion

        #region Plain resources

        private string Create(string resource, Hashtable data)
        {
            data.Remove(_store.IdField(resource));
            return Store.Str(_store.Add(resource, data)[_store.IdField(resource)]);
        }

        private Hashtable Get(string resource, object id, int faultCode, string faultMessage)
        {
            Hashtable entity = _store.Find(resource, Store.Str(id));
            if (entity == null)
            {
                throw new MagentoFault(faultCode, faultMessage);
            }
            return entity;
        }

        private bool Update(string resource, object id, Hashtable data, int faultCode, string faultMessage)
        {
            Merge(Get(resource, id, faultCode, faultMessage), data, _store.IdField(resource));
            return true;
        }

        private bool Delete(string resource, object id, int faultCode, string faultMessage)
        {
            return _store.Remove(resource, Get(resource, id, faultCode, faultMessage));
        }

        private List<Hashtable> Where(string resource, string field, object value)
        {
            return _store.All(resource).Where(entity => Store.Str(entity[field]) == Store.Str(value)).ToList();
        }

        private string[] Codes(string resource)
        {
            return _store.All(resource).Select(entity => Store.Str(entity["code"])).ToArray();
        }

        /// <summary>
        /// Copies the sent fields over the stored ones, all but the id field.
        /// </summary>
        public static void Merge(Hashtable entity, Hashtable data, string idField)
        {
            foreach (DictionaryEntry field in data)
            {
                if ((string)field.Key != idField)
                {
                    entity[field.Key] = field.Value;
                }
            }
        }

        private string CreateAddress(object customerId, Hashtable data)
        {
            Get("customer", customerId, 101, "Customer not exists.");
            data["customer_id"] = Store.Str(customerId);
            return Create("customer_address", data);
        }

        #endregion

        #region Credit, sublogins, utilities

        private double Credit(object customerId)
        {
            Hashtable credit = _store.Find("customer_credit", Store.Str(customerId));
            return credit == null ? 0 : Number(credit["value"]);
        }

        private bool SetCredit(object customerId, double amount)
        {
            Hashtable credit = _store.Find("customer_credit", Store.Str(customerId));
            if (credit == null)
            {
                credit = new Hashtable();
                credit["customer_id"] = Store.Str(customerId);
                _store.Add("customer_credit", credit);
            }
            credit["value"] = amount;
            return true;
        }

        /// <summary>
        /// Sublogin (sublogin: entity_id is the customer; obvino_sublogin: customer_id is) update
        /// answers the sublogin's id.
        /// </summary>
        private string UpdateSublogin(string resource, object id, Hashtable data)
        {
            Update(resource, id, data, 102, "Sublogin not exists.");
            return Store.Str(id);
        }

        /// <summary>
        /// Makes a customer an obvino_sublogin of the master customer: a sublogin with the master's
        /// customer_id, the customer's id as entity_id, and the customer's name, email and store.
        /// </summary>
        private bool Convert(object toSubloginCustomerId, object masterCustomerId)
        {
            Hashtable customer = Get("customer", toSubloginCustomerId, 102, "Customer not exists.");
            Get("customer", masterCustomerId, 102, "Customer not exists.");
            Hashtable sublogin = new Hashtable();
            sublogin["customer_id"] = Store.Str(masterCustomerId);
            sublogin["entity_id"] = Store.Str(toSubloginCustomerId);
            foreach (string field in new[] { "email", "firstname", "lastname", "store_id" })
            {
                if (customer.ContainsKey(field))
                {
                    sublogin[field] = customer[field];
                }
            }
            _store.Add("obvino_sublogin", sublogin);
            return true;
        }

        private bool SyncComplete(object objectType, object updateType)
        {
            Hashtable call = new Hashtable();
            call["object_type"] = Store.Str(objectType);
            call["update_type"] = Store.Str(updateType);
            _store.Add("sync_complete", call);
            return true;
        }

        #endregion
    }
}
