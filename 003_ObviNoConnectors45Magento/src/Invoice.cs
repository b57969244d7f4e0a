/*
 * Wraps Magento's sales_order_invoice list, info and create methods and is the record those calls
 * return. List, Info and Create each build their own IInvoice proxy and set its URL. Each then
 * passes a deferred call, with the proxy, to Helper.Process, so nothing is shared between calls.
 * GetPushFields stands apart: it names the fields an invoice push reads and makes no remote call.
 */
using CookComputing.XmlRpc;
using System;
using System.Collections.Generic;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// One invoice as sales_order_invoice.list and .info return it (only info fills items and
    /// comments), and the entry point for the sales_order_invoice methods.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class Invoice
    {
        #region Private Fields
        /// <summary>
        /// Each constant names the server-side method sent through the single XML-RPC method call.
        /// </summary>
        private const string _sales_order_invoice_list = "sales_order_invoice.list";
        private const string _sales_order_invoice_info = "sales_order_invoice.info";
        private const string _sales_order_invoice_create = "sales_order_invoice.create";
        #endregion

        /// <summary>
        /// Every member, including amounts and exchange rates, is kept as the string the server
        /// sends, so arithmetic needs parsing first. Member names must match the response struct
        /// exactly.
        /// </summary>
        public string increment_id { get; set; }
        public string parent_id { get; set; }
        public string store_id { get; set; }
        public string created_at { get; set; }
        public string updated_at { get; set; }
        public string is_active { get; set; }
        public string global_currency_code { get; set; }
        public string base_currency_code { get; set; }
        public string store_currency_code { get; set; }
        public string order_currency_code { get; set; }
        public string store_to_base_rate { get; set; }
        public string store_to_order_rate { get; set; }
        public string base_to_global_rate { get; set; }
        public string base_to_order_rate { get; set; }
        public string subtotal { get; set; }
        public string base_subtotal { get; set; }
        public string base_grand_total { get; set; }
        public string grand_total { get; set; }
        public string billing_address_id { get; set; }
        public string billing_firstname { get; set; }
        public string billing_lastname { get; set; }
        public string order_id { get; set; }
        public string order_increment_id { get; set; }
        public string order_created_at { get; set; }
        public string state { get; set; }
        public string tax_amount { get; set; }
        public string base_tax_amount { get; set; }
        public string shipping_amount { get; set; }
        public string base_shipping_amount { get; set; }
        public string discount_amount { get; set; }
        public string base_discount_amount { get; set; }
        public string invoice_id { get; set; }
        /// <summary>
        /// These are nested arrays of structs, mapped onto InvoiceItem and InvoiceComment by member
        /// name in the same way as the header.
        /// </summary>
        public InvoiceItem[] items { get; set; }
        public InvoiceComment[] comments { get; set; }

        #region Public Methods
        /// <summary>
        /// The Invoice fields PushDataInvoice reads.
        /// </summary>
        public static List<string> GetPushFields()
        {
            // A new list is built on each call, so a caller can change it without affecting later
            // callers.
            return new List<string>()
            {
                "InvoiceNumber",
                "MagentoOrderID",
                "Comment",
                "SendEmail"
            };
        }

        public static MagentoXmlRpcResponse<Invoice[]> List(string apiUrl, string sessionId, XmlRpcStruct filter)
        {
            IInvoice proxy = (IInvoice)XmlRpcProxyGen.Create(typeof(IInvoice));
            proxy.Url = apiUrl;

            Func<Invoice[]> response = () =>
            {
                // The filter struct travels as the sole positional argument, and its keys and
                // shape are passed through unchanged.
                return proxy.List(sessionId, _sales_order_invoice_list, new object[] { filter });
            };

            return Helper.Process<Invoice[]>(response, proxy);
        }

        public static MagentoXmlRpcResponse<Invoice> Info(string apiUrl, string sessionId, string invoiceIncrementId)
        {
            IInvoice proxy = (IInvoice)XmlRpcProxyGen.Create(typeof(IInvoice));
            proxy.Url = apiUrl;

            Func<Invoice> response = () =>
            {
                // The invoice is looked up by increment id, the same kind of value that Create
                // returns, not by invoice_id.
                return proxy.Info(sessionId, _sales_order_invoice_info, new object[] { invoiceIncrementId });
            };

            return Helper.Process<Invoice>(response, proxy);
        }

        /// <summary>
        /// itemsQty maps order_item_id to quantity and goes on the wire as a struct. Returns the
        /// new invoice's increment id.
        /// </summary>
        public static MagentoXmlRpcResponse<string> Create(string apiUrl, string sessionId, string orderIncrementId, XmlRpcStruct itemsQty, string comment, bool email)
        {
            IInvoice proxy = (IInvoice)XmlRpcProxyGen.Create(typeof(IInvoice));
            proxy.Url = apiUrl;

            Func<string> response = () =>
            {
                // Order matters, because the server reads the order increment id, item quantities,
                // comment and email flag by position. Swapping comment and email would send a
                // string where a boolean is expected.
                return proxy.Create(sessionId, _sales_order_invoice_create, new object[] { orderIncrementId, itemsQty, comment, email });
            };

            return Helper.Process<string>(response, proxy);
        }
        #endregion

        #region Web Services Interface
        public interface IInvoice : IXmlRpcProxy
        {
            [XmlRpcMethod("call")]
            Invoice[] List(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            Invoice Info(string sessionId, string method, object[] args);

            /// <summary>
            /// Create's reply is read as a string, and a reply of another XML-RPC type would not
            /// map onto it.
            /// </summary>
            [XmlRpcMethod("call")]
            string Create(string sessionId, string method, object[] args);
        }
        #endregion
    }
}
