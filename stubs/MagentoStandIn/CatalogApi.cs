// Stand-in for the Magento shop: the catalog_product, product attribute, category, tier price and stock item methods.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace MagentoStandIn
{
    /// <summary>
    /// A product is named by id or sku as Magento v1 does: a whole number is a product_id, anything
    /// else a sku (trailing spaces ignored, as MySQL compares), unless identifierType says "sku" or "id".
    /// </summary>
    public class CatalogApi
    {
        private readonly Store _store;

        /// <summary>
        /// The store view the session's product calls use; the API starts on the admin view, 0.
        /// </summary>
        private string _currentStore = "0";

        public CatalogApi(Store store)
        {
            _store = store;
        }

        #region Products

        public Hashtable Product(object product, object identifierType)
        {
            Hashtable found = FindProduct(product, identifierType);
            if (found == null)
            {
                throw new MagentoFault(101, "Product not exists.");
            }
            return found;
        }

        public string CreateProduct(object type, object set, object sku, Hashtable data)
        {
            data.Remove("product_id");
            // Type and set are stored as sent, with no check that they exist. Magento rejects an
            // unknown product type or attribute set with a fault.
            if (type != null)
            {
                data["type"] = Store.Str(type);
            }
            if (set != null)
            {
                data["set"] = Store.Str(set);
            }
            data["sku"] = Store.Str(sku);
            if (_store.Find("catalog_product", "sku", Store.Str(sku)) != null)
            {
                throw new MagentoFault(102, "The value of attribute \"SKU\" must be unique");
            }
            return Store.Str(_store.Add("catalog_product", data)["product_id"]);
        }

        public bool UpdateProduct(object product, Hashtable data, object identifierType)
        {
            Api.Merge(Product(product, identifierType), data, "product_id");
            return true;
        }

        public bool SetSpecialPrice(object product, object price, object fromDate, object toDate, object identifierType)
        {
            Hashtable found = Product(product, identifierType);
            found["special_price"] = price;
            found["special_from_date"] = fromDate;
            found["special_to_date"] = toDate;
            return true;
        }

        public Hashtable GetSpecialPrice(object product, object identifierType)
        {
            Hashtable found = Product(product, identifierType);
            Hashtable special = new Hashtable();
            foreach (string field in new[] { "special_price", "special_from_date", "special_to_date" })
            {
                special[field] = found[field];
            }
            return special;
        }

        public bool DeleteProduct(object product, object identifierType)
        {
            return _store.Remove("catalog_product", Product(product, identifierType));
        }

        public string CurrentStore(object store)
        {
            if (store != null)
            {
                Hashtable view = _store.Find("store", Store.Str(store)) ?? _store.Find("store", "code", Store.Str(store));
                if (view == null)
                {
                    throw new MagentoFault(100, "Requested store view not found.");
                }
                // The view chosen here is only remembered and answered again. No product method in
                // this class reads _currentStore, whereas Magento applies it to the session's
                // later product calls.
                _currentStore = Store.Str(view["store_id"]);
            }
            return _currentStore;
        }

        public IList TierPrices(object product)
        {
            Hashtable found = FindProduct(product, null);
            if (found == null)
            {
                throw new MagentoFault(100, "Product not exists.");
            }
            return found["tier_price"] as IList ?? new ArrayList();
        }

        /// <summary>
        /// The stock data (qty, is_in_stock ...) is kept on the product itself.
        /// </summary>
        public bool UpdateStock(object product, Hashtable stockData)
        {
            Hashtable found = FindProduct(product, null);
            if (found == null)
            {
                throw new MagentoFault(101, "Product not exists.");
            }
            // Because the stock fields are merged into the product itself, catalog_product.info
            // here answers qty and is_in_stock too. The Magento product info does not include
            // them.
            Api.Merge(found, stockData, "product_id");
            return true;
        }

        private Hashtable FindProduct(object product, object identifierType)
        {
            string id = Store.Str(product) ?? string.Empty;
            string type = Store.Str(identifierType);
            bool byId = type == "id" || (type != "sku" && Regex.IsMatch(id, "^[+-]?[1-9][0-9]*$|^0$"));
            return byId ? _store.Find("catalog_product", id) : _store.Find("catalog_product", "sku", id.TrimEnd(' '));
        }

        #endregion

        #region Attributes

        /// <summary>
        /// The attributes of a set: those whose set_id is the set, or that name no set. Each also
        /// answers its attribute_code as code, the name catalog_product_attribute.list uses.
        /// </summary>
        public List<Hashtable> Attributes(object setId)
        {
            List<Hashtable> attributes = new List<Hashtable>();
            foreach (Hashtable attribute in _store.All("catalog_product_attribute"))
            {
                string attributeSet = Store.Str(attribute["set_id"]);
                if (string.IsNullOrEmpty(attributeSet) || attributeSet == Store.Str(setId))
                {
                    Hashtable copy = (Hashtable)attribute.Clone();
                    if (!copy.ContainsKey("code"))
                    {
                        copy["code"] = attribute["attribute_code"];
                    }
                    attributes.Add(copy);
                }
            }
            return attributes;
        }

        public Hashtable Attribute(object attributeId)
        {
            Hashtable attribute = _store.Find("catalog_product_attribute", Store.Str(attributeId))
                ?? _store.Find("catalog_product_attribute", "attribute_code", Store.Str(attributeId));
            if (attribute == null)
            {
                throw new MagentoFault(101, "Requested attribute not found.");
            }
            return attribute;
        }

        /// <summary>
        /// The set's attributes that are user defined (is_user_defined not 0).
        /// </summary>
        public List<Hashtable> AdditionalAttributes(object setId)
        {
            return Attributes(setId).Where(attribute => Store.Str(attribute["is_user_defined"]) != "0").ToList();
        }

        #endregion

        #region Mass update and downloads

        /// <summary>
        /// products is the Base64 of the gzipped &lt;Products&gt;&lt;Product&gt;&lt;sku&gt;..&lt;/sku&gt;..&lt;TierPrice&gt;..&lt;/TierPrice&gt;&lt;GroupPrice&gt;..&lt;/GroupPrice&gt;&lt;/Product&gt;&lt;/Products&gt;
        /// the connector writes. The operation is "create" (create or update), "update" (existing
        /// products only) or "xcreate" (new products only); an attribute_set the shop does not hold is an error. Answers
        /// &lt;Records&gt;&lt;Record&gt;&lt;Sku/&gt;&lt;New/&gt;&lt;Id/&gt; or &lt;Warning/&gt; or &lt;Error/&gt;&lt;/Record&gt;&lt;/Records&gt;.
        /// </summary>
        public string MassUpdate(object products, object updateOperation)
        {
            string operation = Store.Str(updateOperation);
            if (operation != "create" && operation != "update" && operation != "xcreate")
            {
                throw new MagentoFault(102, "Invalid data given. Details in error message.\nUnknown update operation '" + operation + "'.");
            }
            byte[] compressed = products as byte[] ?? Convert.FromBase64String(Store.Str(products) ?? string.Empty);
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            using (GZipStream zip = new GZipStream(new MemoryStream(compressed), CompressionMode.Decompress))
            {
                doc.Load(zip);
            }

            StringBuilder response = new StringBuilder();
            using (XmlWriter xml = XmlWriter.Create(response, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                xml.WriteStartElement("Records");
                foreach (XmlElement productElement in doc.SelectNodes("/Products/Product"))
                {
                    Hashtable data = ReadProduct(productElement);
                    string sku = Store.Str(data["sku"]);
                    xml.WriteStartElement("Record");
                    xml.WriteElementString("Sku", sku ?? string.Empty);
                    Hashtable product = string.IsNullOrEmpty(sku) ? null : _store.Find("catalog_product", "sku", sku);
                    if (string.IsNullOrEmpty(sku))
                    {
                        xml.WriteElementString("Error", "No sku given.");
                    }
                    else if (product == null && operation == "update")
                    {
                        xml.WriteElementString("Warning", "Product does not exist; skipped by update.");
                    }
                    else if (product != null && operation == "xcreate")
                    {
                        xml.WriteElementString("Warning", "Product exists; skipped by xcreate.");
                    }
                    else if (data.ContainsKey("attribute_set") && _store.Find("catalog_product_attribute_set", "name", Store.Str(data["attribute_set"])) == null)
                    {
                        xml.WriteElementString("Error", "Unknown attribute set '" + Store.Str(data["attribute_set"]) + "'.");
                    }
                    else
                    {
                        xml.WriteElementString("New", product == null ? "1" : "0");
                        if (product == null)
                        {
                            product = _store.Add("catalog_product", data);
                        }
                        else
                        {
                            Api.Merge(product, data, "product_id");
                        }
                        xml.WriteElementString("Id", Store.Str(product["product_id"]));
                    }
                    xml.WriteEndElement();
                }
                xml.WriteEndElement();
            }
            return response.ToString();
        }

        private static Hashtable ReadProduct(XmlElement productElement)
        {
            Hashtable data = new Hashtable();
            foreach (XmlElement field in productElement.ChildNodes.OfType<XmlElement>())
            {
                if (field.Name == "TierPrice" || field.Name == "GroupPrice")
                {
                    string listName = field.Name == "TierPrice" ? "tier_price" : "group_price";
                    if (!(data[listName] is ArrayList))
                    {
                        data[listName] = new ArrayList();
                    }
                    Hashtable price = new Hashtable();
                    foreach (XmlElement priceField in field.ChildNodes.OfType<XmlElement>())
                    {
                        price[priceField.Name] = priceField.InnerText;
                    }
                    ((ArrayList)data[listName]).Add(price);
                }
                else if (field.Name == "categories" || field.Name == "category_ids" || field.Name == "websites")
                {
                    // Lists, as Magento answers them (categories paths are ";;"-separated, the others ",").
                    string[] separator = field.Name == "categories" ? new[] { ";;" } : new[] { "," };
                    data[field.Name] = new ArrayList(field.InnerText.Split(separator, StringSplitOptions.RemoveEmptyEntries).Select(item => item.Trim()).ToArray());
                }
                else
                {
                    data[field.Name] = field.InnerText;
                }
            }
            return data;
        }

        /// <summary>
        /// One page of products as flat text rows: scalar fields as text (null as empty), arrays
        /// of plain values joined with ", "; structs and arrays of structs are left out.
        /// </summary>
        public List<Hashtable> MasterItemDownload(object limit, object page)
        {
            List<Hashtable> rows = new List<Hashtable>();
            foreach (Hashtable product in Page(limit, page))
            {
                Hashtable row = new Hashtable();
                foreach (DictionaryEntry field in product)
                {
                    if (field.Value is IDictionary)
                    {
                        continue;
                    }
                    if (field.Value is IList)
                    {
                        IList values = (IList)field.Value;
                        if (values.Cast<object>().Any(v => v is IDictionary || v is IList))
                        {
                            continue;
                        }
                        row[field.Key] = string.Join(", ", values.Cast<object>().Select(Store.Str));
                    }
                    else
                    {
                        row[field.Key] = Store.Str(field.Value) ?? string.Empty;
                    }
                }
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// One page of products as rows of product_id, sku, category_ids ("3, 4") and categories,
        /// the name path of each category from the top ("Default Category/Doors ;; ...").
        /// </summary>
        public List<Hashtable> CategoryItemDownload(object limit, object page)
        {
            List<Hashtable> rows = new List<Hashtable>();
            foreach (Hashtable product in Page(limit, page))
            {
                Hashtable row = new Hashtable();
                row["product_id"] = Store.Str(product["product_id"]) ?? string.Empty;
                row["sku"] = Store.Str(product["sku"]) ?? string.Empty;
                List<string> categoryIds = CategoryIds(product["category_ids"]);
                if (categoryIds.Count > 0)
                {
                    row["category_ids"] = string.Join(", ", categoryIds);
                    row["categories"] = string.Join(" ;; ", categoryIds.Select(CategoryPath));
                }
                rows.Add(row);
            }
            return rows;
        }

        private IEnumerable<Hashtable> Page(object limit, object page)
        {
            int size = (int)Api.Number(limit);
            int number = Math.Max(1, (int)Api.Number(page));
            List<Hashtable> products = _store.All("catalog_product");
            if (size <= 0)
            {
                return products;
            }
            return products.Skip((int)Math.Min(int.MaxValue, (long)(number - 1) * size)).Take(size);
        }

        private static List<string> CategoryIds(object value)
        {
            if (value is IList)
            {
                return ((IList)value).Cast<object>().Select(Store.Str).Where(id => !string.IsNullOrEmpty(id)).ToList();
            }
            string text = Store.Str(value) ?? string.Empty;
            return text.Split(',').Select(id => id.Trim()).Where(id => id.Length > 0).ToList();
        }

        private string CategoryPath(string categoryId)
        {
            List<string> names = new List<string>();
            Hashtable category = _store.Find("catalog_category", categoryId);
            while (category != null && names.Count < 50)
            {
                names.Insert(0, Store.Str(category["name"]));
                category = _store.Find("catalog_category", Store.Str(category["parent_id"]));
            }
            return string.Join("/", names);
        }

        #endregion
    }
}
