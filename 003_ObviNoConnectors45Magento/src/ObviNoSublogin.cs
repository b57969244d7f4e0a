/*
 * Wraps the obvino_sublogin methods for creating, updating, deleting, reading, listing and
 * converting customer sublogins, and is itself the struct those methods send and receive. Each
 * remote-call method creates its own IObviNoSublogin proxy, sets apiUrl, and hands a deferred call
 * plus the proxy to Helper.Process. No proxy or session is kept between calls. GetPushFields is
 * purely local: it names the transaction fields that a customer push reads.
 */
using CookComputing.XmlRpc;
using System;
using System.Collections.Generic;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// One sublogin of a customer account, from the ObviNo sublogin extension's obvino_sublogin methods.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class ObviNoSublogin
    {
        #region Private Fields
        /// <summary>
        /// These server-side method names are each sent as the second argument of the single
        /// XML-RPC method call.
        /// </summary>
        private const string _obvino_sublogin_create = "obvino_sublogin.create";
        private const string _obvino_sublogin_update = "obvino_sublogin.update";
        private const string _obvino_sublogin_delete = "obvino_sublogin.delete";
        private const string _obvino_sublogin_info = "obvino_sublogin.info";
        private const string _obvino_sublogin_list = "obvino_sublogin.list";
        private const string _obvino_sublogin_convert = "obvino_sublogin.convert";
        #endregion

        /// <summary>
        /// Each XmlRpcMember string is the struct member name on the wire, while the Pascal-case
        /// property names are local only. The strings must therefore stay as they are for both
        /// sending and receiving.
        /// </summary>
        [XmlRpcMember("acl")]
        public string Acl { get; set; }
        [XmlRpcMember("active")]
        public string Active { get; set; }
        [XmlRpcMember("address_ids")]
        public string AddressIds { get; set; }
        [XmlRpcMember("create_sublogins")]
        public string CreateSublogins { get; set; }
        [XmlRpcMember("customer_id")]
        public string CustomerId { get; set; }
        [XmlRpcMember("email")]
        public string Email { get; set; }
        [XmlRpcMember("entity_id")]
        public string EntityId { get; set; }
        /// <summary>
        /// Dates and flags such as Active and OrderNeedsApproval are held as strings, so the caller
        /// formats them before sending and parses them after reading.
        /// </summary>
        [XmlRpcMember("expire_date")]
        public string ExpireDate { get; set; }
        [XmlRpcMember("firstname")]
        public string FirstName { get; set; }
        [XmlRpcMember("is_subscribed")]
        public string IsSubscribed { get; set; }
        [XmlRpcMember("lastname")]
        public string LastName { get; set; }
        [XmlRpcMember("optional_email")]
        public string OptionalEmail { get; set; }
        [XmlRpcMember("order_approval_amount_check")]
        public string OrderApprovalAmountCheck { get; set; }
        [XmlRpcMember("order_needs_approval")]
        public string OrderNeedsApproval { get; set; }
        /// <summary>
        /// The password is sent as plain text inside the struct whenever it is set on an object
        /// passed to Create or Update.
        /// </summary>
        [XmlRpcMember("password")]
        public string Password { get; set; }
        [XmlRpcMember("prefix")]
        public string Prefix { get; set; }
        [XmlRpcMember("send_backend_emails")]
        public string SendBackendEmails { get; set; }
        [XmlRpcMember("store_id")]
        public string StoreId { get; set; }

        #region Public Methods
        /// <summary>
        /// The fields PushDataCustomer reads from an ObviNoCustomerSublogin transaction; Id picks update or create.
        /// </summary>
        public static List<string> GetPushFields()
        {
            // Id comes first and is not a property of this class. The other 18 names match the
            // class's 18 properties one for one.
            return new List<string>()
            {
                "Id",
                "EntityId",
                "CustomerId",
                "Email",
                "OptionalEmail",
                "Password",
                "FirstName",
                "LastName",
                "ExpireDate",
                "Active",
                "SendBackendEmails",
                "StoreId",
                "AddressIds",
                "CreateSublogins",
                "IsSubscribed",
                "Prefix",
                "Acl",
                "OrderNeedsApproval",
                "OrderApprovalAmountCheck"
            };
        }

        /// <summary>
        /// The reply to Create is read as a string, whatever the server puts in it.
        /// </summary>
        public static MagentoXmlRpcResponse<string> Create(string apiUrl, string sessionId, ObviNoSublogin sublogin)
        {
            IObviNoSublogin proxy = (IObviNoSublogin)XmlRpcProxyGen.Create(typeof(IObviNoSublogin));
            proxy.Url = apiUrl;

            Func<string> response = () =>
            {
                // The whole object goes as one struct. Under the Ignore mapping, properties left
                // null are omitted from the struct instead of raising a mapping error.
                return proxy.Create(sessionId, _obvino_sublogin_create, new object[] { sublogin });
            };

            return Helper.Process<string>(response, proxy);
        }

        public static MagentoXmlRpcResponse<string> Update(string apiUrl, string sessionId, string subloginId, ObviNoSublogin sublogin)
        {
            IObviNoSublogin proxy = (IObviNoSublogin)XmlRpcProxyGen.Create(typeof(IObviNoSublogin));
            proxy.Url = apiUrl;

            Func<string> response = () =>
            {
                // The sublogin id comes before the struct, and the server reads the two by
                // position.
                return proxy.Update(sessionId, _obvino_sublogin_update, new object[] { subloginId, sublogin });
            };

            return Helper.Process<string>(response, proxy);
        }

        public static MagentoXmlRpcResponse<bool> Delete(string apiUrl, string sessionId, string subloginId)
        {
            IObviNoSublogin proxy = (IObviNoSublogin)XmlRpcProxyGen.Create(typeof(IObviNoSublogin));
            proxy.Url = apiUrl;

            Func<bool> response = () =>
            {
                // Only the id is sent, and the reply maps to a boolean.
                return proxy.Delete(sessionId, _obvino_sublogin_delete, new object[] { subloginId });
            };

            return Helper.Process<bool>(response, proxy);
        }

        public static MagentoXmlRpcResponse<ObviNoSublogin> Info(string apiUrl, string sessionId, string subloginId)
        {
            IObviNoSublogin proxy = (IObviNoSublogin)XmlRpcProxyGen.Create(typeof(IObviNoSublogin));
            proxy.Url = apiUrl;

            Func<ObviNoSublogin> response = () =>
            {
                // One struct comes back, mapped onto this class by the XmlRpcMember names. Members
                // the server omits stay null.
                return proxy.Info(sessionId, _obvino_sublogin_info, new object[] { subloginId });
            };

            return Helper.Process<ObviNoSublogin>(response, proxy);
        }

        public static MagentoXmlRpcResponse<ObviNoSublogin[]> List(string apiUrl, string sessionId, string customerId)
        {
            IObviNoSublogin proxy = (IObviNoSublogin)XmlRpcProxyGen.Create(typeof(IObviNoSublogin));
            proxy.Url = apiUrl;

            Func<ObviNoSublogin[]> response = () =>
            {
                // The list is filtered by the owning customer's id, not by a sublogin id.
                return proxy.List(sessionId, _obvino_sublogin_list, new object[] { customerId });
            };

            return Helper.Process<ObviNoSublogin[]>(response, proxy);
        }

        /// <summary>
        /// Turns the customer toSubloginCustomerId into a sublogin of masterCustomerId.
        /// </summary>
        public static MagentoXmlRpcResponse<bool> Convert(string apiUrl, string sessionId, string toSubloginCustomerId, string masterCustomerId)
        {
            IObviNoSublogin proxy = (IObviNoSublogin)XmlRpcProxyGen.Create(typeof(IObviNoSublogin));
            proxy.Url = apiUrl;

            Func<bool> response = () =>
            {
                // The account to convert comes first and the master second. Swapping them would
                // ask the server to convert the master account instead.
                return proxy.Convert(sessionId, _obvino_sublogin_convert, new object[] { toSubloginCustomerId, masterCustomerId });
            };

            return Helper.Process<bool>(response, proxy);
        }
        #endregion

        #region Web Services Interface
        public interface IObviNoSublogin : IXmlRpcProxy
        {
            /// <summary>
            /// All six methods go through the one XML-RPC method call. Only the declared return
            /// type differs, and it decides how the reply is mapped.
            /// </summary>
            [XmlRpcMethod("call")]
            string Create(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            string Update(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            bool Delete(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            ObviNoSublogin Info(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            ObviNoSublogin[] List(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            bool Convert(string sessionId, string method, object[] args);
        }
        #endregion
    }
}
