/*
 * Maps a customer sublogin to and from XML-RPC structs and wraps the five sublogin API methods.
 * Each method creates a fresh proxy for the given URL, packs its own arguments into an object
 * array, and defers the call in a lambda that Helper.Process runs against that proxy and turns
 * into a MagentoXmlRpcResponse. All five go through the server's single call method with the
 * sublogin method name as the second parameter, and the caller supplies the session id each time.
 */
using CookComputing.XmlRpc;
using System;
using System.Collections.Generic;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// One sublogin of a customer account, from the sublogin extension's sublogin methods.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class Sublogin
    {
        #region Private Fields
        private const string _sublogin_create = "sublogin.create";
        private const string _sublogin_update = "sublogin.update";
        private const string _sublogin_delete = "sublogin.delete";
        private const string _sublogin_info = "sublogin.info";
        private const string _sublogin_list = "sublogin.list";
        #endregion

        /// <summary>
        /// Each XmlRpcMember attribute gives the lowercase struct member name used on the wire, so
        /// the properties keep their own names; that name is used both when a Sublogin is sent and
        /// when one is read back.
        /// </summary>
        [XmlRpcMember("active")]
        public string Active { get; set; }
        [XmlRpcMember("email")]
        public string Email { get; set; }
        [XmlRpcMember("entity_id")]
        public string EntityId { get; set; }
        [XmlRpcMember("firstname")]
        public string FirstName { get; set; }
        [XmlRpcMember("lastname")]
        public string LastName { get; set; }
        [XmlRpcMember("store_id")]
        public string StoreId { get; set; }

        #region Public Methods
        /// <summary>
        /// The fields PushDataCustomer reads from a CustomerSublogin transaction; Id picks update or create.
        /// </summary>
        public static List<string> GetPushFields()
        {
            // Id has no property in this class; every other entry matches one of its property
            // names.
            return new List<string>()
            {
                "Id",
                "EntityId",
                "Email",
                "FirstName",
                "LastName",
                "Active",
                "StoreId"
            };
        }

        public static MagentoXmlRpcResponse<string> Create(string apiUrl, string sessionId, Sublogin sublogin)
        {
            ISublogin proxy = (ISublogin)XmlRpcProxyGen.Create(typeof(ISublogin));
            proxy.Url = apiUrl;

            Func<string> response = () =>
            {
                // The sublogin object is the only element of the args array, so it travels as one
                // struct after the session id and method name.
                return proxy.Create(sessionId, _sublogin_create, new object[] { sublogin });
            };

            return Helper.Process<string>(response, proxy);
        }

        public static MagentoXmlRpcResponse<string> Update(string apiUrl, string sessionId, string subloginId, Sublogin sublogin)
        {
            ISublogin proxy = (ISublogin)XmlRpcProxyGen.Create(typeof(ISublogin));
            proxy.Url = apiUrl;

            Func<string> response = () =>
            {
                // Update sends the sublogin id first and the new data second in the args array.
                return proxy.Update(sessionId, _sublogin_update, new object[] { subloginId, sublogin });
            };

            return Helper.Process<string>(response, proxy);
        }

        public static MagentoXmlRpcResponse<bool> Delete(string apiUrl, string sessionId, string subloginId)
        {
            ISublogin proxy = (ISublogin)XmlRpcProxyGen.Create(typeof(ISublogin));
            proxy.Url = apiUrl;

            Func<bool> response = () =>
            {
                // Delete answers with a boolean rather than a struct, so its proxy member is
                // declared to return bool.
                return proxy.Delete(sessionId, _sublogin_delete, new object[] { subloginId });
            };

            return Helper.Process<bool>(response, proxy);
        }

        public static MagentoXmlRpcResponse<Sublogin> Info(string apiUrl, string sessionId, string subloginId)
        {
            ISublogin proxy = (ISublogin)XmlRpcProxyGen.Create(typeof(ISublogin));
            proxy.Url = apiUrl;

            Func<Sublogin> response = () =>
            {
                return proxy.Info(sessionId, _sublogin_info, new object[] { subloginId });
            };

            return Helper.Process<Sublogin>(response, proxy);
        }

        public static MagentoXmlRpcResponse<Sublogin[]> List(string apiUrl, string sessionId, string customerId)
        {
            ISublogin proxy = (ISublogin)XmlRpcProxyGen.Create(typeof(ISublogin));
            proxy.Url = apiUrl;

            Func<Sublogin[]> response = () =>
            {
                // Lists the sublogins of one customer, chosen by the customer id as the only
                // argument.
                return proxy.List(sessionId, _sublogin_list, new object[] { customerId });
            };

            return Helper.Process<Sublogin[]>(response, proxy);
        }
        #endregion

        #region Web Services Interface
        /// <summary>
        /// All five members call the same remote method; only their return types differ, and the
        /// return type decides how the response value is converted.
        /// </summary>
        public interface ISublogin : IXmlRpcProxy
        {
            [XmlRpcMethod("call")]
            string Create(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            string Update(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            bool Delete(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            Sublogin Info(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            Sublogin[] List(string sessionId, string method, object[] args);
        }
        #endregion
    }
}
