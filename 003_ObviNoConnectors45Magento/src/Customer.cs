/*
 * Wraps Magento's customer API over XML-RPC and doubles as the customer struct that is sent and
 * received. Each entry point builds its own ICustomer proxy, sets its Url and passes a deferred
 * call to Helper.Process, except MultiCall, which invokes the proxy itself. Info also reparses the
 * raw response from Trace and stores the members it reads in a private dictionary, which
 * GetCustomFields then returns. Customers that come from List or are built locally have no such
 * dictionary.
 */
using CookComputing.XmlRpc;
using System;
using System.Collections.Generic;
using System.Xml;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// The XML-RPC struct for one customer and the static entry point for the customer methods.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class Customer
    {
        #region Private Fields
        /// <summary>
        /// Magento method names, passed as the second argument of "call".
        /// </summary>
        private const string _customer_create = "customer.create";
        private const string _customer_update = "customer.update";
        private const string _customer_delete = "customer.delete";
        private const string _customer_info = "customer.info";
        private const string _customer_list = "customer.list";
        private const string _customer_attributes = "customer.attributes";

        /// <summary>
        /// Every string member of the raw Info response, by name. Null unless Info filled it.
        /// </summary>
        private Dictionary<string, string> _customFields = null;
        #endregion

        public string confirmation { get; set; }
        public string created_at { get; set; }
        public string created_in { get; set; }
        public string customer_id { get; set; }
        public string default_billing { get; set; }
        public string default_shipping { get; set; }
        public string dob { get; set; }
        public string email { get; set; }
        public string firstname { get; set; }
        public string gender { get; set; }
        public string group_id { get; set; }
        public string increment_id { get; set; }
        public string lastname { get; set; }
        public string middlename { get; set; }
        /// <summary>
        /// password and password_hash are separate members; setting one does not fill the other.
        /// </summary>
        public string password { get; set; }
        public string password_hash { get; set; }
        public string prefix { get; set; }
        public string store_id { get; set; }
        public string suffix { get; set; }
        public string taxvat { get; set; }
        public string updated_at { get; set; }
        public string website_id { get; set; }

        #region Public Methods
        /// <summary>
        /// The fields PushDataCustomer reads from a Customer transaction, in its casing.
        /// </summary>
        public static List<string> GetPushFields()
        {
            // A new list is built on each call. DOB, FirstName and the other names keep the
            // push-side casing, not the snake_case of the properties.
            return new List<string>()
            {
                "Customer_Id",
                "Created_At",
                "Default_Billing",
                "Default_Shipping",
                "DOB",
                "Email",
                "FirstName",
                "Gender",
                "Group_Id",
                "LastName",
                "MiddleName",
                "Password",
                "Password_hash",
                "Prefix",
                "Store_Id",
                "Suffix",
                "Taxvat",
                "Website_Id"
            };
        }

        public Dictionary<string, string> GetCustomFields()
        {
            // Returns the stored dictionary itself, so changes made by the caller show up in this
            // object. It is null for a customer not produced by Info.
            return _customFields;
        }

        /// <summary>
        /// Magento requires these three to create a customer.
        /// </summary>
        public bool HasRequiredFieldsSet()
        {
            // IsNullOrEmpty lets whitespace through. A firstname of " " counts as set, while "" or
            // null fails.
            return !string.IsNullOrEmpty(firstname)
                && !string.IsNullOrEmpty(lastname)
                && !string.IsNullOrEmpty(email);
        }

        /// <summary>
        /// HasRequiredFieldsSet is not called here, so an incomplete customer is still sent to the
        /// server.
        /// </summary>
        public static MagentoXmlRpcResponse<string> Create(string apiUrl, string sessionId, Customer customer)
        {
            ICustomer proxy = (ICustomer)XmlRpcProxyGen.Create(typeof(ICustomer));
            proxy.Url = apiUrl;

            Func<string> response = () =>
            {
                // The whole customer goes as one struct argument, and the result is read as a
                // string.
                return proxy.Create(sessionId, _customer_create, new object[] { customer });
            };

            return Helper.Process<string>(response, proxy);
        }

        public static MagentoXmlRpcResponse<bool> Update(string apiUrl, string sessionId, string customerId, Customer customer)
        {
            ICustomer proxy = (ICustomer)XmlRpcProxyGen.Create(typeof(ICustomer));
            proxy.Url = apiUrl;

            Func<bool> response = () =>
            {
                // The record is named by the customerId argument, sent before the struct;
                // customer.customer_id is not consulted here.
                return proxy.Update(sessionId, _customer_update, new object[] { customerId, customer });
            };

            return Helper.Process<bool>(response, proxy);
        }

        /// <summary>
        /// The id is a string here, while CustomerAddress.Delete takes an int.
        /// </summary>
        public static MagentoXmlRpcResponse<bool> Delete(string apiUrl, string sessionId, string customerId)
        {
            ICustomer proxy = (ICustomer)XmlRpcProxyGen.Create(typeof(ICustomer));
            proxy.Url = apiUrl;

            Func<bool> response = () =>
            {
                return proxy.Delete(sessionId, _customer_delete, new object[] { customerId });
            };

            return Helper.Process<bool>(response, proxy);
        }

        /// <summary>
        /// Also keeps every string member of the raw response, so attributes with no property here
        /// can be read through GetCustomFields.
        /// </summary>
        public static MagentoXmlRpcResponse<Customer> Info(string apiUrl, string sessionId, string customerId)
        {
            ICustomer proxy = (ICustomer)XmlRpcProxyGen.Create(typeof(ICustomer));
            proxy.Url = apiUrl;

            Func<Customer> response = () =>
            {
                return proxy.Info(sessionId, _customer_info, new object[] { customerId });
            };

            MagentoXmlRpcResponse<Customer> xmlrpcResponse = Helper.Process<Customer>(response, proxy);

            // Only a returned customer is parsed; otherwise _customFields stays null.
            if (xmlrpcResponse.Data != null)
            {
                XmlDocument xDocument = new XmlDocument();
                xDocument.XmlResolver = null;
                // The response XML is read back from Trace with no XmlResolver, so nothing
                // external is loaded. Malformed text makes LoadXml throw out of Info.
                xDocument.LoadXml(xmlrpcResponse.Trace);

                Dictionary<string, string> customFields = new Dictionary<string, string>();
                XmlNodeList nodeList = Helper.GetMemberNodesFromResponse(xDocument);
                // With no member nodes the customer still gets an empty dictionary, not null. That
                // lets GetCustomFields tell a parsed but empty result from an unparsed one.
                if (nodeList != null)
                    foreach (object memberNode in nodeList)
                        Helper.ParseMemberNodeAndAddToDictionary((XmlNode)memberNode, customFields);

                // The field is set only after parsing completes, so a throw during parsing leaves
                // it null.
                xmlrpcResponse.Data._customFields = customFields;
            }

            return xmlrpcResponse;
        }

        public static MagentoXmlRpcResponse<Customer[]> List(string apiUrl, string sessionId, XmlRpcStruct filters)
        {
            ICustomer proxy = (ICustomer)XmlRpcProxyGen.Create(typeof(ICustomer));
            proxy.Url = apiUrl;

            Func<Customer[]> response = () =>
            {
                // filters is the single struct argument, and Helper.Process yields the
                // deserialized array.
                return proxy.List(sessionId, _customer_list, new object[] { filters });
            };

            return Helper.Process<Customer[]>(response, proxy);
        }

        public static MagentoXmlRpcResponse<string[]> GetAttributes(string apiUrl, string sessionId)
        {
            ICustomer proxy = (ICustomer)XmlRpcProxyGen.Create(typeof(ICustomer));
            proxy.Url = apiUrl;

            Func<string[]> response = () =>
            {
                // No args array is sent, because this proxy method declares only the session id
                // and the method name.
                return proxy.GetAttributes(sessionId, _customer_attributes);
            };

            return Helper.Process<string[]>(response, proxy);
        }

        /// <summary>
        /// Calls the proxy directly: a transport error such as "Request Entity Too Large" reaches
        /// the caller, which shrinks its chunk on it. Each result is the call's value or a fault struct.
        /// </summary>
        public static object[] MultiCall(string apiUrl, string sessionId, object[] calls)
        {
            // A new proxy is made for each batch. Without Helper.Process around it, the result
            // comes back as a plain object array with no MagentoXmlRpcResponse wrapper and no
            // Trace.
            ICustomer proxy = (ICustomer)XmlRpcProxyGen.Create(typeof(ICustomer));
            proxy.Url = apiUrl;
            return proxy.MultiCall(sessionId, calls);
        }
        #endregion

        #region Web Services Interface
        public interface ICustomer : IXmlRpcProxy
        {
            [XmlRpcMethod("call")]
            string Create(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            bool Update(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            bool Delete(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            Customer Info(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            Customer[] List(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            string[] GetAttributes(string sessionId, string method);

            /// <summary>
            /// Maps to Magento's top-level "multiCall", which takes the session id and the calls
            /// array, not a method name.
            /// </summary>
            [XmlRpcMethod("multiCall")]
            object[] MultiCall(string sessionId, object[] calls);
        }
        #endregion
    }
}
