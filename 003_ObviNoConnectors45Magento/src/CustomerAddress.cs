/*
 * Wraps Magento's customer address API over XML-RPC and serves as the address struct itself. Every
 * entry point except MultiCall creates an ICustomerAddress proxy, sets its Url and hands a
 * deferred call to Helper.Process. GetMissingRequiredFields checks a local address and lists what
 * is absent by push-field name, and HasRequiredFieldsSet is true exactly when that list is empty.
 * Create reads the owning customer id from the address itself, while Update, Delete and Info name
 * the address by a separate id argument.
 */
using CookComputing.XmlRpc;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// The XML-RPC struct for one customer address and the static entry point for the
    /// customer_address methods.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class CustomerAddress
    {
        #region Private Fields
        /// <summary>
        /// These are the method names for the generic "call"; each is used by exactly one entry
        /// point.
        /// </summary>
        private const string _customer_address_create = "customer_address.create";
        private const string _customer_address_update = "customer_address.update";
        private const string _customer_address_delete = "customer_address.delete";
        private const string _customer_address_info = "customer_address.info";
        private const string _customer_address_list = "customer_address.list";
        private const string _customer_address_attributes = "customer_address.attributes";
        #endregion

        public string city { get; set; }
        public string company { get; set; }
        public string country_id { get; set; }
        public string created_at { get; set; }
        public string customer_address_id { get; set; }
        public string customer_id { get; set; }
        public string fax { get; set; }
        public string firstname { get; set; }
        public string increment_id { get; set; }
        /// <summary>
        /// Unlike the other members these are bool, so they always have a value. An address built
        /// without setting them sends false for both.
        /// </summary>
        public bool is_default_billing { get; set; }
        public bool is_default_shipping { get; set; }
        public string lastname { get; set; }
        public string middlename { get; set; }
        public string postcode { get; set; }
        public string prefix { get; set; }
        public string region { get; set; }
        public string region_id { get; set; }
        /// <summary>
        /// All street lines are held in one string separated by '\n', which is how
        /// GetMissingRequiredFields splits it.
        /// </summary>
        public string street { get; set; }
        public string suffix { get; set; }
        public string tax_id { get; set; }
        public string telephone { get; set; }
        public string updated_at { get; set; }

        #region Public Methods
        /// <summary>
        /// The fields PushDataCustomer reads from an address transaction, in its casing (inline
        /// addresses read them with the prefix "Address_").
        /// </summary>
        public static List<string> GetPushFields()
        {
            // A new list is built on each call, and the names keep push-side casing.
            // GetMissingRequiredFields reports gaps with these same names, using StreetLine1 for
            // the street.
            return new List<string>()
            {
                "Customer_Address_Id",
                "City",
                "Company",
                "Country_Id",
                "Fax",
                "Firstname",
                "Lastname",
                "Middlename",
                "Postcode",
                "Prefix",
                "Region_Id",
                "Region",
                "StreetLine1",
                "StreetLine2",
                "StreetLine3",
                "StreetLine4",
                "Suffix",
                "Telephone",
                "Tax_Id",
                "Is_Default_Billing",
                "Is_Default_Shipping"
            };
        }

        public bool HasRequiredFieldsSet()
        {
            // The full missing list is built only to test its count, so this costs the same as
            // GetMissingRequiredFields.
            return GetMissingRequiredFields().Count == 0;
        }

        /// <summary>
        /// Names, as push fields, the required values this address lacks: the same set the batch
        /// import checks. A region is satisfied by either its name or its id; the street by any
        /// non-blank line.
        /// </summary>
        public List<string> GetMissingRequiredFields()
        {
            // Each check adds at most one name, so the list holds at most eight names, in the
            // order of the checks below.
            List<string> missing = new List<string>();

            if (string.IsNullOrEmpty(firstname))
                missing.Add("Firstname");
            if (string.IsNullOrEmpty(lastname))
                missing.Add("Lastname");
            // For example, street "\n  " splits into "" and "  ", both blank after Trim, so
            // StreetLine1 is reported. "\nA" passes because its second line has text.
            if (street == null || street.Split('\n').All(line => line.Trim() == string.Empty))
                missing.Add("StreetLine1");
            if (string.IsNullOrEmpty(city))
                missing.Add("City");
            // Either member alone satisfies the check, so region_id "12" with no region name
            // passes.
            if (string.IsNullOrEmpty(region) && string.IsNullOrEmpty(region_id))
                missing.Add("Region");
            if (string.IsNullOrEmpty(country_id))
                missing.Add("Country_Id");
            if (string.IsNullOrEmpty(postcode))
                missing.Add("Postcode");
            if (string.IsNullOrEmpty(telephone))
                missing.Add("Telephone");

            return missing;
        }

        /// <summary>
        /// Required fields are not checked here; the caller decides whether to call
        /// GetMissingRequiredFields first.
        /// </summary>
        public static MagentoXmlRpcResponse<string> Create(string apiUrl, string sessionId, CustomerAddress customerAddress)
        {
            ICustomerAddress proxy = (ICustomerAddress)XmlRpcProxyGen.Create(typeof(ICustomerAddress));
            proxy.Url = apiUrl;

            Func<string> response = () =>
            {
                // The owning customer id comes from the address's customer_id, sent before the
                // address struct, so that property must be filled in first.
                return proxy.Create(sessionId, _customer_address_create, new object[] { customerAddress.customer_id, customerAddress });
            };

            return Helper.Process<string>(response, proxy);
        }

        /// <summary>
        /// The address is named by customerAddressId, not by the struct's customer_address_id.
        /// </summary>
        public static MagentoXmlRpcResponse<bool> Update(string apiUrl, string sessionId, string customerAddressId, CustomerAddress customerAddress)
        {
            ICustomerAddress proxy = (ICustomerAddress)XmlRpcProxyGen.Create(typeof(ICustomerAddress));
            proxy.Url = apiUrl;

            Func<bool> response = () =>
            {
                return proxy.Update(sessionId, _customer_address_update, new object[] { customerAddressId, customerAddress });
            };

            return Helper.Process<bool>(response, proxy);
        }

        /// <summary>
        /// The id is an int here, so it goes as an XML-RPC int, while Update and Info send theirs
        /// as strings.
        /// </summary>
        public static MagentoXmlRpcResponse<bool> Delete(string apiUrl, string sessionId, int customerAddressId)
        {
            ICustomerAddress proxy = (ICustomerAddress)XmlRpcProxyGen.Create(typeof(ICustomerAddress));
            proxy.Url = apiUrl;

            Func<bool> response = () =>
            {
                return proxy.Delete(sessionId, _customer_address_delete, new object[] { customerAddressId });
            };

            return Helper.Process<bool>(response, proxy);
        }

        public static MagentoXmlRpcResponse<CustomerAddress> Info(string apiUrl, string sessionId, string customerAddressId)
        {
            ICustomerAddress proxy = (ICustomerAddress)XmlRpcProxyGen.Create(typeof(ICustomerAddress));
            proxy.Url = apiUrl;

            Func<CustomerAddress> response = () =>
            {
                return proxy.Info(sessionId, _customer_address_info, new object[] { customerAddressId });
            };

            return Helper.Process<CustomerAddress>(response, proxy);
        }

        /// <summary>
        /// This takes a customer id rather than a filter struct, and it yields the addresses the
        /// response lists for that customer.
        /// </summary>
        public static MagentoXmlRpcResponse<CustomerAddress[]> List(string apiUrl, string sessionId, string customerId)
        {
            ICustomerAddress proxy = (ICustomerAddress)XmlRpcProxyGen.Create(typeof(ICustomerAddress));
            proxy.Url = apiUrl;

            Func<CustomerAddress[]> response = () =>
            {
                return proxy.List(sessionId, _customer_address_list, new object[] { customerId });
            };

            return Helper.Process<CustomerAddress[]>(response, proxy);
        }

        public static MagentoXmlRpcResponse<string[]> GetAttributes(string apiUrl, string sessionId)
        {
            ICustomerAddress proxy = (ICustomerAddress)XmlRpcProxyGen.Create(typeof(ICustomerAddress));
            proxy.Url = apiUrl;

            Func<string[]> response = () =>
            {
                // Sends only the session id and method name, without an args array.
                return proxy.GetAttributes(sessionId, _customer_address_attributes);
            };

            return Helper.Process<string[]>(response, proxy);
        }

        /// <summary>
        /// Calls the proxy directly, like Customer.MultiCall, so transport errors reach the caller.
        /// </summary>
        public static object[] MultiCall(string apiUrl, string sessionId, object[] calls)
        {
            // A fresh proxy is invoked directly, so the raw object array comes back with no
            // Helper.Process wrapper.
            ICustomerAddress proxy = (ICustomerAddress)XmlRpcProxyGen.Create(typeof(ICustomerAddress));
            proxy.Url = apiUrl;
            return proxy.MultiCall(sessionId, calls);
        }
        #endregion

        #region Web Services Interface
        /// <summary>
        /// Every method except MultiCall maps to "call" and differs only in return type, which the
        /// proxy uses to deserialize the result.
        /// </summary>
        public interface ICustomerAddress : IXmlRpcProxy
        {
            [XmlRpcMethod("call")]
            string Create(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            bool Update(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            bool Delete(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            CustomerAddress Info(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            CustomerAddress[] List(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            string[] GetAttributes(string sessionId, string method);

            /// <summary>
            /// Mapped to the top-level "multiCall" rather than "call", so no Magento method name is
            /// passed.
            /// </summary>
            [XmlRpcMethod("multiCall")]
            object[] MultiCall(string sessionId, object[] calls);
        }
        #endregion
    }
}
