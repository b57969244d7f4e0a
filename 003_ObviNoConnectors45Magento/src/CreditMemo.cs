/*
 * Reads and creates Magento credit memos over XML-RPC. List and Info deserialize the response into
 * CreditMemo objects. Info then reloads the raw response text from the result's Trace as XML and
 * sorts the struct members into three name-to-value dictionaries, for the memo, its items and its
 * comments, which the getters expose afterwards. Every public Create overload packs its arguments
 * into a positional array and funnels into the private Create, so the array order is the order the
 * remote method receives. Each call builds its own proxy, points it at apiUrl and passes a
 * deferred call to Helper.Process.
 */
using CookComputing.XmlRpc;
using System;
using System.Collections.Generic;
using System.Xml;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// One credit memo as sales_order_creditmemo.list and .info return it (only info fills items
    /// and comments), and the entry point for the sales_order_creditmemo methods.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class CreditMemo
    {
        #region Private Fields
        /// <summary>
        /// These are Magento API method names, sent as the second argument of the generic "call"
        /// method.
        /// </summary>
        private const string _sales_order_creditmemo_list = "sales_order_creditmemo.list";
        private const string _sales_order_creditmemo_info = "sales_order_creditmemo.info";
        private const string _sales_order_creditmemo_create = "sales_order_creditmemo.create";

        /// <summary>
        /// The string members of the raw info response: of the memo itself, of its first item and
        /// of its first comment. Null until Info fills them.
        /// </summary>
        private Dictionary<string, string> _xmlResponseHeaderFields = null;
        private Dictionary<string, string> _xmlResponseItemFields = null;
        private Dictionary<string, string> _xmlResponseCommentFields = null;
        #endregion

        public string creditmemo_id { get; set; }
        public string increment_id { get; set; }
        public string order_id { get; set; }
        public string store_id { get; set; }
        public string invoice_id { get; set; }
        public string created_at { get; set; }
        public string updated_at { get; set; }
        public string transaction_id { get; set; }
        public string state { get; set; }
        public string creditmemo_status { get; set; }
        public string email_sent { get; set; }
        public string billing_address_id { get; set; }
        public string shipping_address_id { get; set; }
        public string global_currency_code { get; set; }
        public string base_currency_code { get; set; }
        public string order_currency_code { get; set; }
        public string store_currency_code { get; set; }
        public string base_to_global_rate { get; set; }
        public string base_to_order_rate { get; set; }
        public string store_to_base_rate { get; set; }
        public string store_to_order_rate { get; set; }
        public string subtotal { get; set; }
        public string base_subtotal { get; set; }
        public string subtotal_incl_tax { get; set; }
        public string base_subtotal_incl_tax { get; set; }
        public string tax_amount { get; set; }
        public string base_tax_amount { get; set; }
        public string hidden_tax_amount { get; set; }
        public string base_hidden_tax_amount { get; set; }
        public string discount_amount { get; set; }
        public string base_discount_amount { get; set; }
        public string shipping_amount { get; set; }
        public string base_shipping_amount { get; set; }
        public string shipping_tax_amount { get; set; }
        public string base_shipping_tax_amount { get; set; }
        public string shipping_incl_tax { get; set; }
        public string base_shipping_incl_tax { get; set; }
        public string adjustment { get; set; }
        public string base_adjustment { get; set; }
        public string adjustment_positive { get; set; }
        public string base_adjustment_positive { get; set; }
        public string adjustment_negative { get; set; }
        public string base_adjustment_negative { get; set; }
        public string grand_total { get; set; }
        public string base_grand_total { get; set; }
        /// <summary>
        /// These typed arrays are deserialized from the response's items and comments struct
        /// arrays. Members with no property here have nowhere to go in them, which the raw
        /// dictionaries filled by Info cover.
        /// </summary>
        public CreditMemoItem[] items { get; set; }
        public CreditMemoComment[] comments { get; set; }

        #region Public Methods
        /// <summary>
        /// The CreditMemo fields PushDataCreditMemo reads (CreditMemo_Id is written back).
        /// </summary>
        public static List<string> GetPushFields()
        {
            // A new list is built on each call, so callers may change it freely. The names use the
            // push-side casing, not the Magento member names.
            return new List<string>()
            {
                "Order_Id",
                "Comment",
                "Notify_Customer",
                "Refund",
                "Adjustment_Positive",
                "Adjustment_Negative",
                "Shipping_Amount",
                "CreditMemo_Id"
            };
        }

        /// <summary>
        /// Returns the live dictionary, not a copy. It is null on any memo that did not come from
        /// an Info with data, such as the memos List returns.
        /// </summary>
        public Dictionary<string, string> GetXmlResponseHeaderFields()
        {
            return _xmlResponseHeaderFields;
        }

        public Dictionary<string, string> GetXmlResponseItemFields()
        {
            return _xmlResponseItemFields;
        }

        public Dictionary<string, string> GetXmlResponseCommentFields()
        {
            return _xmlResponseCommentFields;
        }

        /// <summary>
        /// filter is passed as the single struct argument. Its keys and conditions follow Magento's
        /// filter syntax and are not checked here.
        /// </summary>
        public static MagentoXmlRpcResponse<CreditMemo[]> List(string apiUrl, string sessionId, XmlRpcStruct filter)
        {
            ICreditMemo proxy = (ICreditMemo)XmlRpcProxyGen.Create(typeof(ICreditMemo));
            proxy.Url = apiUrl;

            Func<CreditMemo[]> response = () =>
            {
                return proxy.List(sessionId, _sales_order_creditmemo_list, new object[] { filter });
            };

            return Helper.Process<CreditMemo[]>(response, proxy);
        }

        /// <summary>
        /// Besides the typed memo, collects the string members of the raw response, so that
        /// fields with no property here (custom ones among them) can still be exported by name.
        /// </summary>
        public static MagentoXmlRpcResponse<CreditMemo> Info(string apiUrl, string sessionId, string creditmemoIncrementId)
        {
            ICreditMemo proxy = (ICreditMemo)XmlRpcProxyGen.Create(typeof(ICreditMemo));
            proxy.Url = apiUrl;

            // The request is not sent here; the lambda runs only when Helper.Process invokes it.
            Func<CreditMemo> response = () =>
            {
                return proxy.Info(sessionId, _sales_order_creditmemo_info, new object[] { creditmemoIncrementId });
            };

            MagentoXmlRpcResponse<CreditMemo> xmlrpcResponse = Helper.Process<CreditMemo>(response, proxy);

            // Parsing is skipped when no memo came back, so the three dictionaries stay null and
            // the getters return null.
            if (xmlrpcResponse.Data != null)
            {
                CreditMemo creditMemo = xmlrpcResponse.Data;
                // Fresh dictionaries are attached to this response's memo, so two Info results
                // never share field state.
                creditMemo._xmlResponseHeaderFields = new Dictionary<string, string>();
                creditMemo._xmlResponseItemFields = new Dictionary<string, string>();
                creditMemo._xmlResponseCommentFields = new Dictionary<string, string>();

                XmlDocument xDocument = new XmlDocument();
                // With no resolver, LoadXml fetches no external DTDs or entities that the response
                // refers to.
                xDocument.XmlResolver = null;
                // Trace has to hold the complete response XML. If it is not well-formed, LoadXml
                // throws an XmlException out of Info.
                xDocument.LoadXml(xmlrpcResponse.Trace);

                XmlNodeList nodeList = Helper.GetMemberNodesFromResponse(xDocument);
                if (nodeList != null)
                {
                    foreach (XmlNode memberNode in nodeList)
                    {
                        XmlNode nameNode = memberNode.SelectSingleNode("name");
                        // A member without a name element gets an empty name, matches neither
                        // array branch, and goes to the header dictionary.
                        string name = nameNode == null ? string.Empty : nameNode.InnerText;

                        if (name == "items")
                        {
                            // The members of every item go into one dictionary. With two items the
                            // same key arrives twice, and ParseMemberNodeAndAddToDictionary
                            // decides which value stays.
                            AddMembers(Helper.GetStructArrayItemsFromMemberNode(memberNode), creditMemo._xmlResponseItemFields);
                        }
                        else if (name == "comments")
                        {
                            AddMembers(Helper.GetStructArrayItemsFromMemberNode(memberNode), creditMemo._xmlResponseCommentFields);
                        }
                        else
                        {
                            // Everything else at the top level, including members with no matching
                            // property, is offered to the header dictionary.
                            Helper.ParseMemberNodeAndAddToDictionary(memberNode, creditMemo._xmlResponseHeaderFields);
                        }
                    }
                }
            }

            // The response is returned as Helper.Process built it; only its Data gains the
            // dictionaries.
            return xmlrpcResponse;
        }

        /// <summary>
        /// Sends only the order increment id.
        /// </summary>
        public static MagentoXmlRpcResponse<string> Create(string apiUrl, string sessionId, string orderIncrementId)
        {
            // The args array then holds one element, so the remote create gets no item quantities
            // and no comment.
            return Create(apiUrl, sessionId, new object[] { orderIncrementId });
        }

        /// <summary>
        /// creditmemoData goes on the wire as an array (Client passes an empty one).
        /// </summary>
        public static MagentoXmlRpcResponse<string> Create(string apiUrl, string sessionId, string orderIncrementId, CreditMemoItem[] creditmemoData, string comment)
        {
            return Create(apiUrl, sessionId, new object[] { orderIncrementId, creditmemoData, comment });
        }

        public static MagentoXmlRpcResponse<string> Create(string apiUrl, string sessionId, string orderIncrementId, CreditMemoItem[] creditmemoData, string comment, int notifyCustomer, int includeComment, string refundToStoreCreditAmount)
        {
            // This uses the same positional order as the XmlRpcStruct overload below. Here the
            // store-credit amount goes as a string; there it goes as an int.
            return Create(apiUrl, sessionId, new object[] { orderIncrementId, creditmemoData, comment, notifyCustomer, includeComment, refundToStoreCreditAmount });
        }

        /// <summary>
        /// creditmemoData is the struct PushDataCreditMemo builds: qtys (order_item_id to
        /// quantity), shipping_amount, adjustment_positive and adjustment_negative.
        /// </summary>
        public static MagentoXmlRpcResponse<string> Create(string apiUrl, string sessionId, string orderIncrementId, XmlRpcStruct creditmemoData, string comment, int notifyCustomer, int includeComment, int refundToStoreCreditAmount)
        {
            // notifyCustomer and includeComment travel as XML-RPC ints in the fourth and fifth
            // slots, for example 1 and 0, not as booleans.
            return Create(apiUrl, sessionId, new object[] { orderIncrementId, creditmemoData, comment, notifyCustomer, includeComment, refundToStoreCreditAmount });
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// This is the shared body of all Create overloads. args go out unchanged after the session
        /// id and method name, and the result is deserialized as a string.
        /// </summary>
        private static MagentoXmlRpcResponse<string> Create(string apiUrl, string sessionId, object[] args)
        {
            ICreditMemo proxy = (ICreditMemo)XmlRpcProxyGen.Create(typeof(ICreditMemo));
            proxy.Url = apiUrl;

            Func<string> response = () =>
            {
                return proxy.Create(sessionId, _sales_order_creditmemo_create, args);
            };

            return Helper.Process<string>(response, proxy);
        }

        /// <summary>
        /// A null node list is tolerated and leaves the dictionary unchanged. Each node is parsed
        /// by the same helper that handles the header members.
        /// </summary>
        private static void AddMembers(XmlNodeList memberNodes, Dictionary<string, string> dictionary)
        {
            if (memberNodes != null)
            {
                foreach (XmlNode memberNode in memberNodes)
                {
                    Helper.ParseMemberNodeAndAddToDictionary(memberNode, dictionary);
                }
            }
        }
        #endregion

        #region Web Services Interface
        /// <summary>
        /// Three methods share the XML-RPC name "call"; they differ only in the return type the
        /// proxy deserializes into.
        /// </summary>
        public interface ICreditMemo : IXmlRpcProxy
        {
            [XmlRpcMethod("call")]
            CreditMemo[] List(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            CreditMemo Info(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            string Create(string sessionId, string method, object[] args);
        }
        #endregion
    }
}
