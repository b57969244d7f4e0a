/*
 * Wraps the sales_order methods of Magento's XML-RPC API and holds one order as the list call
 * returns it. Each public method generates a new proxy for apiUrl, defers its remote call in a
 * delegate and passes it with the proxy to Helper.Process, which returns a MagentoXmlRpcResponse.
 * Info then re-reads the raw reply kept in that result's Trace as XML and walks its members: items
 * goes to a list of dictionaries, payment to ReadPayment, and every other member to a header
 * dictionary. ReadPayment runs only from that walk and writes into the same OrderInfo.
 */
using CookComputing.XmlRpc;
using System;
using System.Collections.Generic;
using System.Xml;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// One order as sales_order.list returns it, and the entry point for the sales_order methods.
    /// Every field is a string: the order export casts each property value to string.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class SalesOrder
    {
        #region Private Fields
        /// <summary>
        /// Each of these method names is sent as the second argument of the generic call, and each
        /// public method uses exactly one of them.
        /// </summary>
        private const string _sales_order_list = "sales_order.list";
        private const string _sales_order_info = "sales_order.info";
        private const string _sales_order_addComment = "sales_order.addComment";
        private const string _sales_order_getTransaction = "sales_order.getTransaction";
        private const string _sales_order_getTransactions = "sales_order.getTransactions";
        #endregion

        /// <summary>
        /// The properties are named exactly like the struct members so XML-RPC.NET fills them
        /// without renaming; a member missing from a reply leaves its property null.
        /// </summary>
        public string increment_id { get; set; }
        public string order_id { get; set; }
        public string store_id { get; set; }
        public string created_at { get; set; }
        public string updated_at { get; set; }
        public string customer_id { get; set; }
        public string tax_amount { get; set; }
        public string shipping_amount { get; set; }
        public string discount_amount { get; set; }
        public string subtotal { get; set; }
        public string grand_total { get; set; }
        public string total_paid { get; set; }
        public string total_refunded { get; set; }
        public string total_qty_ordered { get; set; }
        public string total_canceled { get; set; }
        public string total_invoiced { get; set; }
        public string total_online_refunded { get; set; }
        public string total_offline_refunded { get; set; }
        public string base_tax_amount { get; set; }
        public string base_shipping_amount { get; set; }
        public string base_discount_amount { get; set; }
        public string base_subtotal { get; set; }
        public string base_grand_total { get; set; }
        public string base_total_paid { get; set; }
        public string base_total_refunded { get; set; }
        public string base_total_qty_ordered { get; set; }
        public string base_total_canceled { get; set; }
        public string base_total_invoiced { get; set; }
        public string base_total_online_refunded { get; set; }
        public string base_total_offline_refunded { get; set; }
        public string billing_address_id { get; set; }
        public string billing_firstname { get; set; }
        public string billing_lastname { get; set; }
        public string shipping_address_id { get; set; }
        public string shipping_firstname { get; set; }
        public string shipping_lastname { get; set; }
        public string billing_name { get; set; }
        public string shipping_name { get; set; }
        public string store_to_base_rate { get; set; }
        public string store_to_order_rate { get; set; }
        public string base_to_global_rate { get; set; }
        public string base_to_order_rate { get; set; }
        public string weight { get; set; }
        public string store_name { get; set; }
        public string remote_ip { get; set; }
        public string status { get; set; }
        public string state { get; set; }
        public string applied_rule_ids { get; set; }
        public string global_currency_code { get; set; }
        public string base_currency_code { get; set; }
        public string store_currency_code { get; set; }
        public string order_currency_code { get; set; }
        public string shipping_method { get; set; }
        public string shipping_description { get; set; }
        public string customer_email { get; set; }
        public string customer_firstname { get; set; }
        public string customer_lastname { get; set; }
        public string quote_id { get; set; }
        public string is_virtual { get; set; }
        public string customer_group_id { get; set; }
        public string customer_note_notify { get; set; }
        public string customer_is_guest { get; set; }
        public string email_sent { get; set; }
        public string gift_message_id { get; set; }
        public string gift_message { get; set; }

        #region Public Methods
        /// <summary>
        /// filter is passed unchanged as the only argument, so the server filters by whatever
        /// struct the caller builds.
        /// </summary>
        public static MagentoXmlRpcResponse<SalesOrder[]> List(string apiUrl, string sessionId, XmlRpcStruct filter)
        {
            ISalesOrder proxy = (ISalesOrder)XmlRpcProxyGen.Create(typeof(ISalesOrder));
            proxy.Url = apiUrl;

            Func<SalesOrder[]> response = () =>
            {
                return proxy.List(sessionId, _sales_order_list, new object[] { filter });
            };

            return Helper.Process<SalesOrder[]>(response, proxy);
        }

        /// <summary>
        /// Besides the typed order, fills the OrderInfo dictionaries from the raw response: the
        /// header's string members, each item's members, and the payment's members.
        /// </summary>
        public static MagentoXmlRpcResponse<OrderInfo> Info(string apiUrl, string sessionId, string incrementId)
        {
            ISalesOrder proxy = (ISalesOrder)XmlRpcProxyGen.Create(typeof(ISalesOrder));
            proxy.Url = apiUrl;

            Func<OrderInfo> response = () =>
            {
                return proxy.Info(sessionId, _sales_order_info, new object[] { incrementId });
            };

            // Helper.Process runs the delegate; the typed OrderInfo in Data is then supplemented
            // from the Trace text of the same response.
            MagentoXmlRpcResponse<OrderInfo> xmlrpcResponse = Helper.Process<OrderInfo>(response, proxy);

            // When Data is null the parsing below is skipped and the response is returned just as
            // Helper.Process made it.
            if (xmlrpcResponse.Data != null)
            {
                OrderInfo orderInfo = xmlrpcResponse.Data;
                // All five collections are created before parsing, so each is non-null even when
                // the reply lacks items, payment or a card; items and additional_information later
                // replace these empty values instead of adding to them.
                orderInfo.OrderCustomFields = new Dictionary<string, string>();
                orderInfo.CustomDetailFields = new List<Dictionary<string, object>>();
                orderInfo.PaymentFields = new Dictionary<string, object>();
                orderInfo.AuthorizeNetFields = new Dictionary<string, string>();
                orderInfo.AdditionalInformation = new Dictionary<string, string>();

                XmlDocument xDocument = new XmlDocument();
                // With no resolver, DTDs and external entities named in the response text are not
                // fetched while loading.
                xDocument.XmlResolver = null;
                // LoadXml throws if Trace is null or is not well-formed XML, so this step depends
                // on Helper.Process having kept the raw response text there.
                xDocument.LoadXml(xmlrpcResponse.Trace);

                // A null node list skips the parsing and leaves the empty collections in place.
                XmlNodeList nodeList = Helper.GetMemberNodesFromResponse(xDocument);
                if (nodeList != null)
                {
                    foreach (XmlNode memberNode in nodeList)
                    {
                        XmlNode nameNode = memberNode.SelectSingleNode("name");
                        // A member without a name element gets the empty name and so falls through
                        // to the header dictionary.
                        string name = nameNode == null ? string.Empty : nameNode.InnerText;

                        if (name == "items")
                        {
                            // This assigns rather than merges: if items appeared twice, only the
                            // last one would remain.
                            orderInfo.CustomDetailFields = Helper.ParseMemberChildStructArrayToDictionaryList(memberNode);
                        }
                        else if (name == "payment")
                        {
                            ReadPayment(memberNode, orderInfo);
                        }
                        else
                        {
                            // Every member other than items and payment lands here, so new header
                            // members in the reply need no change to this loop.
                            Helper.ParseMemberNodeAndAddToDictionary(memberNode, orderInfo.OrderCustomFields);
                        }
                    }
                }
            }

            return xmlrpcResponse;
        }

        public static MagentoXmlRpcResponse<bool> AddComment(string apiUrl, string sessionId, string incrementId, string status, string comment, bool notify)
        {
            ISalesOrder proxy = (ISalesOrder)XmlRpcProxyGen.Create(typeof(ISalesOrder));
            proxy.Url = apiUrl;

            Func<bool> response = () =>
            {
                // The four arguments are positional: increment id, status, comment text, and then
                // the notify flag, sent as an XML-RPC boolean.
                return proxy.AddComment(sessionId, _sales_order_addComment, new object[] { incrementId, status, comment, notify });
            };

            return Helper.Process<bool>(response, proxy);
        }

        public static MagentoXmlRpcResponse<PaymentTransaction[]> GetTransaction(string apiUrl, string sessionId, string orderId)
        {
            ISalesOrder proxy = (ISalesOrder)XmlRpcProxyGen.Create(typeof(ISalesOrder));
            proxy.Url = apiUrl;

            Func<PaymentTransaction[]> response = () =>
            {
                // orderId is the only argument, and the reply is deserialized as an array of
                // PaymentTransaction even though the method name is singular.
                return proxy.GetTransaction(sessionId, _sales_order_getTransaction, new object[] { orderId });
            };

            return Helper.Process<PaymentTransaction[]>(response, proxy);
        }

        public static MagentoXmlRpcResponse<PaymentTransaction[]> GetTransactions(string apiUrl, string sessionId)
        {
            ISalesOrder proxy = (ISalesOrder)XmlRpcProxyGen.Create(typeof(ISalesOrder));
            proxy.Url = apiUrl;

            Func<PaymentTransaction[]> response = () =>
            {
                // This call sends no argument array, only the session id and the method name.
                return proxy.GetTransactions(sessionId, _sales_order_getTransactions);
            };

            return Helper.Process<PaymentTransaction[]>(response, proxy);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// The payment's plain members become PaymentFields, its additional_information struct
        /// becomes AdditionalInformation, and the first card under additional_information's
        /// authorize_cards (Authorize.Net) becomes AuthorizeNetFields.
        /// </summary>
        private static void ReadPayment(XmlNode paymentNode, OrderInfo orderInfo)
        {
            // Each entry with a string value is copied to PaymentFields. Of the entries with other
            // values, only additional_information is kept, and any other non-string entry is
            // dropped. For example, a method member with a text value goes to PaymentFields, while
            // a nested additional_information struct becomes AdditionalInformation.
            foreach (KeyValuePair<string, object> kvp in Helper.ParseMemberChildStructToDictionary(paymentNode))
            {
                if (kvp.Value is string)
                {
                    // Add throws ArgumentException on a repeated key, and because this runs
                    // outside Helper.Process, the exception reaches the caller of Info.
                    orderInfo.PaymentFields.Add(kvp.Key, kvp.Value);
                }
                else if (kvp.Key == "additional_information")
                {
                    // The cast requires the value to be a Dictionary<string, string>, and any
                    // other type throws InvalidCastException; the result replaces the empty
                    // dictionary Info created.
                    orderInfo.AdditionalInformation = (Dictionary<string, string>)kvp.Value;
                }
            }

            // The path goes from the payment struct to additional_information, then to
            // authorize_cards, then to its first member's struct. SelectSingleNode returns only
            // the first match in document order, so when there are two cards only the first card's
            // struct is read.
            XmlNode cardNode = paymentNode.SelectSingleNode("value/struct/member[name='additional_information']/value/struct/member[name='authorize_cards']/value/struct/member/value/struct");
            // A payment without authorize_cards leaves AuthorizeNetFields empty.
            if (cardNode != null)
            {
                // Each child of the card struct is one member node, and its name and value pair is
                // added to AuthorizeNetFields.
                foreach (XmlNode cardMemberNode in cardNode.ChildNodes)
                {
                    Helper.ParseMemberNodeAndAddToDictionary(cardMemberNode, orderInfo.AuthorizeNetFields);
                }
            }
        }
        #endregion

        #region Web Services Interface
        /// <summary>
        /// Every method targets the single XML-RPC method call; the declared return type alone
        /// decides whether the reply is read as orders, an OrderInfo, a boolean or transactions.
        /// </summary>
        public interface ISalesOrder : IXmlRpcProxy
        {
            [XmlRpcMethod("call")]
            SalesOrder[] List(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            OrderInfo Info(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            bool AddComment(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            PaymentTransaction[] GetTransaction(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            PaymentTransaction[] GetTransactions(string sessionId, string method);
        }
        #endregion
    }
}
