// Stand-in for the Magento shop: the sales_order, sales_order_invoice, sales_order_shipment and sales_order_creditmemo methods.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace MagentoStandIn
{
    /// <summary>
    /// Orders are found by increment_id, documents (invoices, shipments, credit memos) by their
    /// own increment_id. A document is made from its order's items and carries the order's
    /// order_id, order_increment_id and store_id.
    /// </summary>
    public class SalesApi
    {
        private readonly Store _store;

        public SalesApi(Store store)
        {
            _store = store;
        }

        /// <summary>
        /// A list answers the flat fields of each entity, without its items, addresses or comments.
        /// </summary>
        public List<Hashtable> List(string resource, object filters)
        {
            List<Hashtable> flat = new List<Hashtable>();
            foreach (Hashtable entity in Filter.Apply(_store.All(resource), filters))
            {
                Hashtable copy = new Hashtable();
                foreach (DictionaryEntry field in entity)
                {
                    if (!(field.Value is IDictionary) && !(field.Value is IList))
                    {
                        copy[field.Key] = field.Value;
                    }
                }
                flat.Add(copy);
            }
            return flat;
        }

        public Hashtable Order(object incrementId)
        {
            return Order(incrementId, 100, "Requested order not exists.");
        }

        public Hashtable Document(string resource, object incrementId)
        {
            Hashtable document = _store.Find(resource, "increment_id", Store.Str(incrementId));
            if (document == null)
            {
                throw new MagentoFault(100, resource == "sales_order_shipment" ? "Requested shipment not exists." : "Requested " + Name(resource) + " does not exist.");
            }
            return document;
        }

        public bool AddOrderComment(object incrementId, object status, object comment, object notify)
        {
            Hashtable order = Order(incrementId);
            Hashtable history = new Hashtable();
            history["parent_id"] = Store.Str(order["order_id"]);
            history["comment"] = Store.Str(comment);
            // Notify is only recorded as is_customer_notified; real Magento sends the order update
            // email to the customer when it is set, while no mail goes out here.
            history["is_customer_notified"] = Notified(notify);
            if (!string.IsNullOrEmpty(Store.Str(status)))
            {
                order["status"] = Store.Str(status);
            }
            history["status"] = Store.Str(order["status"]);
            Append(order, "status_history", history);
            return true;
        }

        /// <summary>
        /// itemsQty is a struct of order item id -> qty; with none, every order item goes in with
        /// its ordered qty.
        /// </summary>
        public string CreateDocument(string resource, object orderIncrementId, object itemsQty, object comment, object email, Hashtable extra)
        {
            // Real Magento first checks that the order can take this document (be invoiced,
            // shipped or refunded) and faults if it cannot; here any order that is found gets one,
            // and the order's state and its invoiced, shipped or refunded quantities stay as they
            // were.
            Hashtable order = Order(orderIncrementId, 103, resource == "sales_order_shipment" ? "Requested order not exists." : "Requested order does not exist.");
            Hashtable document = extra ?? new Hashtable();
            string storeId = Store.Str(order["store_id"]);
            document["increment_id"] = _store.NextNumber(resource, "increment_id", long.Parse((storeId ?? "1") + "00000001", CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture);
            document["order_id"] = order["order_id"];
            document["order_increment_id"] = order["increment_id"];
            document["store_id"] = order["store_id"];
            document["items"] = Items(order, itemsQty as Hashtable);
            document["comments"] = new ArrayList();
            if (resource == "sales_order_shipment")
            {
                document["tracks"] = new ArrayList();
            }
            _store.Add(resource, document);
            string idField = _store.IdField(resource);
            foreach (Hashtable item in (ArrayList)document["items"])
            {
                item["item_id"] = NextNested(resource, "items", "item_id");
                item["parent_id"] = document[idField];
            }
            // The email flag takes effect only through a comment: with an empty comment it is
            // dropped, and even with one it is only recorded, whereas real Magento sends the
            // document email whether or not a comment is given.
            if (!string.IsNullOrEmpty(Store.Str(comment)))
            {
                AddComment(resource, document, comment, email);
            }
            return Store.Str(document["increment_id"]);
        }

        /// <summary>
        /// creditmemoData holds qtys (order item id -> qty) and the adjustment and shipping amounts,
        /// which are kept on the memo as sent.
        /// </summary>
        public string CreateCreditMemo(object orderIncrementId, object creditmemoData, object comment, object notify)
        {
            Hashtable data = creditmemoData as Hashtable;
            Hashtable memo = new Hashtable();
            object qtys = null;
            if (data != null)
            {
                foreach (DictionaryEntry field in data)
                {
                    if ((string)field.Key == "qtys")
                    {
                        qtys = field.Value;
                    }
                    else
                    {
                        // Every other key is stored on the memo unchecked, and no refund totals
                        // are worked out from the items as real Magento does.
                        memo[field.Key] = field.Value;
                    }
                }
            }
            return CreateDocument("sales_order_creditmemo", orderIncrementId, qtys, comment, notify, memo);
        }

        public bool AddShipmentComment(object shipmentIncrementId, object comment, object email)
        {
            AddComment("sales_order_shipment", Document("sales_order_shipment", shipmentIncrementId), comment, email);
            return true;
        }

        /// <summary>
        /// Answers the new track's id.
        /// </summary>
        public string AddTrack(object shipmentIncrementId, object carrier, object title, object trackNumber, object description)
        {
            // Any carrier code is stored as sent; real Magento faults on a carrier it does not
            // offer.
            Hashtable shipment = Document("sales_order_shipment", shipmentIncrementId);
            ArrayList tracks = Append(shipment, "tracks", null);
            Hashtable track = new Hashtable();
            track["track_id"] = NextNested("sales_order_shipment", "tracks", "track_id");
            track["parent_id"] = shipment["shipment_id"];
            track["order_id"] = shipment["order_id"];
            track["carrier_code"] = Store.Str(carrier);
            track["title"] = Store.Str(title);
            track["number"] = Store.Str(trackNumber);
            if (description != null)
            {
                track["description"] = Store.Str(description);
            }
            tracks.Add(track);
            return Store.Str(track["track_id"]);
        }

        private Hashtable Order(object incrementId, int faultCode, string faultMessage)
        {
            Hashtable order = _store.Find("sales_order", "increment_id", Store.Str(incrementId));
            if (order == null)
            {
                throw new MagentoFault(faultCode, faultMessage);
            }
            return order;
        }

        /// <summary>
        /// One more than the highest id held by the entries of an array field across a resource.
        /// </summary>
        private string NextNested(string resource, string listField, string idField)
        {
            long next = 1;
            foreach (Hashtable entity in _store.All(resource))
            {
                foreach (object entry in entity[listField] as IList ?? new ArrayList())
                {
                    long id;
                    if (entry is Hashtable && long.TryParse(Store.Str(((Hashtable)entry)[idField]), NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id >= next)
                    {
                        next = id + 1;
                    }
                }
            }
            return next.ToString(CultureInfo.InvariantCulture);
        }

        private static ArrayList Items(Hashtable order, Hashtable itemsQty)
        {
            ArrayList items = new ArrayList();
            IList orderItems = order["items"] as IList ?? new ArrayList();
            foreach (Hashtable orderItem in orderItems)
            {
                string orderItemId = Store.Str(orderItem["item_id"]);
                object qty = orderItem["qty_ordered"];
                if (itemsQty != null && itemsQty.Count > 0)
                {
                    if (!itemsQty.ContainsKey(orderItemId))
                    {
                        continue;
                    }
                    qty = itemsQty[orderItemId];
                }
                Hashtable item = new Hashtable();
                item["order_item_id"] = orderItemId;
                foreach (string field in new[] { "product_id", "sku", "name", "price" })
                {
                    if (orderItem.ContainsKey(field))
                    {
                        item[field] = orderItem[field];
                    }
                }
                item["qty"] = Store.Str(qty);
                items.Add(item);
            }
            if (itemsQty != null && itemsQty.Count > items.Count)
            {
                throw new MagentoFault(102, "Invalid data given. Details in error message.\nOrder item not found.");
            }
            return items;
        }

        private void AddComment(string resource, Hashtable document, object comment, object notify)
        {
            Hashtable entry = new Hashtable();
            entry["comment_id"] = NextNested(resource, "comments", "comment_id");
            entry["parent_id"] = document[_store.IdField(resource)];
            entry["comment"] = Store.Str(comment);
            entry["is_customer_notified"] = Notified(notify);
            Append(document, "comments", entry);
        }

        /// <summary>
        /// Appends to the entity's array field (made an ArrayList first) and answers that list.
        /// </summary>
        private static ArrayList Append(Hashtable entity, string field, Hashtable entry)
        {
            ArrayList list = entity[field] as ArrayList;
            if (list == null)
            {
                list = entity[field] is IList ? new ArrayList((IList)entity[field]) : new ArrayList();
                entity[field] = list;
            }
            if (entry != null)
            {
                list.Add(entry);
            }
            return list;
        }

        private static string Notified(object notify)
        {
            string text = Store.Str(notify);
            return text == "1" || (text != null && text.ToLowerInvariant() == "true") ? "1" : "0";
        }

        private static string Name(string resource)
        {
            return resource == "sales_order_invoice" ? "invoice" : "credit memo";
        }
    }
}
