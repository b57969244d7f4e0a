// Stand-in for the Magento shop: the in-memory store, a list of entities per resource.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace MagentoStandIn
{
    /// <summary>
    /// Entities are Hashtables keyed by field name. Values are strings (or what a request sent:
    /// int, bool, double), Hashtables (structs) and ArrayLists/object[] (arrays). Resources take the
    /// Magento API resource names (customer, sales_order, catalog_product ...).
    /// </summary>
    public class Store
    {
        private readonly Dictionary<string, List<Hashtable>> _resources = new Dictionary<string, List<Hashtable>>();

        private static readonly Dictionary<string, string> IdFields = new Dictionary<string, string>
        {
            { "customer", "customer_id" },
            { "customer_address", "customer_address_id" },
            { "customer_group", "customer_group_id" },
            { "customer_credit", "customer_id" },
            { "store", "store_id" },
            { "directory_region", "region_id" },
            { "catalog_category", "category_id" },
            { "catalog_product", "product_id" },
            { "catalog_product_attribute", "attribute_id" },
            { "catalog_product_attribute_set", "set_id" },
            { "catalog_product_custom_option", "option_id" },
            { "sales_order", "order_id" },
            { "sales_order_invoice", "invoice_id" },
            { "sales_order_shipment", "shipment_id" },
            { "sales_order_creditmemo", "creditmemo_id" },
            { "sales_order_transaction", "transaction_id" },
            { "giftcard", "giftcard_id" }
        };

        /// <summary>
        /// The live list of a resource's entities (created empty on first use).
        /// </summary>
        public List<Hashtable> All(string resource)
        {
            List<Hashtable> list;
            if (!_resources.TryGetValue(resource, out list))
            {
                list = new List<Hashtable>();
                _resources[resource] = list;
            }
            return list;
        }

        /// <summary>
        /// Appends the entity, giving it the next id in the resource's id field when it has none.
        /// </summary>
        public Hashtable Add(string resource, Hashtable entity)
        {
            string idField = IdField(resource);
            if (string.IsNullOrEmpty(Str(entity[idField])))
            {
                entity[idField] = NextNumber(resource, idField, 1).ToString(CultureInfo.InvariantCulture);
            }
            All(resource).Add(entity);
            return entity;
        }

        public Hashtable Find(string resource, string idField, string id)
        {
            foreach (Hashtable entity in All(resource))
            {
                if (id != null && Str(entity[idField]) == id)
                {
                    return entity;
                }
            }
            return null;
        }

        public Hashtable Find(string resource, string id)
        {
            return Find(resource, IdField(resource), id);
        }

        public bool Remove(string resource, Hashtable entity)
        {
            return All(resource).Remove(entity);
        }

        /// <summary>
        /// The id field of a resource; "id" for resources not named in the table (sublogins, the
        /// recorded sync calls).
        /// </summary>
        public string IdField(string resource)
        {
            string idField;
            return IdFields.TryGetValue(resource, out idField) ? idField : "id";
        }

        /// <summary>
        /// One more than the highest whole number held in the field, or first when none is.
        /// </summary>
        public long NextNumber(string resource, string field, long first)
        {
            long max = first - 1;
            foreach (Hashtable entity in All(resource))
            {
                long number;
                if (long.TryParse(Str(entity[field]), NumberStyles.Integer, CultureInfo.InvariantCulture, out number) && number > max)
                {
                    max = number;
                }
            }
            return max + 1;
        }

        /// <summary>
        /// A value as text, as PHP would print it: null as null, bools as 1/0, numbers invariant,
        /// dates as MySQL writes them.
        /// </summary>
        public static string Str(object value)
        {
            if (value == null)
            {
                return null;
            }
            if (value is bool)
            {
                return (bool)value ? "1" : "0";
            }
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
            if (value is double)
            {
                return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
