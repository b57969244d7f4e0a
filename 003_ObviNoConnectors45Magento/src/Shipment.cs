/*
 * Wraps the sales_order_shipment methods of Magento's XML-RPC API and holds one shipment as the
 * list call returns it. Each call generates a new proxy for apiUrl, wraps the remote call in a
 * delegate, and lets Helper.Process run it and build the MagentoXmlRpcResponse. Create returns the
 * new shipment's increment id, which AddComment and AddTrack take as their first argument, so a
 * new shipment must be created before comments or tracks are attached to it.
 */
using CookComputing.XmlRpc;
using System;
using System.Collections.Generic;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// One shipment as sales_order_shipment.list returns it, and the entry point for the
    /// sales_order_shipment methods. Info returns a ShipmentInfo.
    /// </summary>
    [XmlRpcMissingMapping(MappingAction.Ignore)]
    public class Shipment
    {
        #region Private Fields
        /// <summary>
        /// These API method names are sent as the second argument of call.
        /// </summary>
        private const string _sales_order_shipment_list = "sales_order_shipment.list";
        private const string _sales_order_shipment_info = "sales_order_shipment.info";
        private const string _sales_order_shipment_create = "sales_order_shipment.create";
        private const string _sales_order_shipment_addComment = "sales_order_shipment.addComment";
        private const string _sales_order_shipment_addTrack = "sales_order_shipment.addTrack";
        #endregion

        /// <summary>
        /// Each property matches a struct member by name; a member missing from a reply leaves its
        /// property null.
        /// </summary>
        public string increment_id { get; set; }
        public string parent_id { get; set; }
        public string store_id { get; set; }
        public string created_at { get; set; }
        public string updated_at { get; set; }
        public string is_active { get; set; }
        public string shipping_address_id { get; set; }
        public string shipping_firstname { get; set; }
        public string shipping_lastname { get; set; }
        public string order_id { get; set; }
        public string order_increment_id { get; set; }
        public string order_created_at { get; set; }
        public string total_qty { get; set; }
        public string shipment_id { get; set; }

        #region Public Methods
        /// <summary>
        /// The Shipment fields PushDataShipment reads.
        /// </summary>
        public static List<string> GetPushFields()
        {
            // These eight names are not the properties above, so renaming a property does not
            // change them, and the reverse holds too.
            return new List<string>()
            {
                "ShipmentNumber",
                "MagentoOrderID",
                "Carrier",
                "TrackingNumber",
                "Title",
                "Comment",
                "SendEmail",
                "Description"
            };
        }

        /// <summary>
        /// filter is sent unchanged as the sole argument of sales_order_shipment.list.
        /// </summary>
        public static MagentoXmlRpcResponse<Shipment[]> List(string apiUrl, string sessionId, XmlRpcStruct filter)
        {
            IShipment proxy = (IShipment)XmlRpcProxyGen.Create(typeof(IShipment));
            proxy.Url = apiUrl;

            Func<Shipment[]> response = () =>
            {
                return proxy.List(sessionId, _sales_order_shipment_list, new object[] { filter });
            };

            return Helper.Process<Shipment[]>(response, proxy);
        }

        public static MagentoXmlRpcResponse<ShipmentInfo> Info(string apiUrl, string sessionId, string shipmentIncrementId)
        {
            IShipment proxy = (IShipment)XmlRpcProxyGen.Create(typeof(IShipment));
            proxy.Url = apiUrl;

            Func<ShipmentInfo> response = () =>
            {
                // The shipment increment id is the only argument, and the reply struct is
                // deserialized as ShipmentInfo rather than Shipment.
                return proxy.Info(sessionId, _sales_order_shipment_info, new object[] { shipmentIncrementId });
            };

            return Helper.Process<ShipmentInfo>(response, proxy);
        }

        /// <summary>
        /// itemsQty maps order_item_id to quantity and goes on the wire as a struct. Returns the
        /// new shipment's increment id.
        /// </summary>
        public static MagentoXmlRpcResponse<string> Create(string apiUrl, string sessionId, string orderIncrementId, XmlRpcStruct itemsQty, string comment, bool email)
        {
            IShipment proxy = (IShipment)XmlRpcProxyGen.Create(typeof(IShipment));
            proxy.Url = apiUrl;

            Func<string> response = () =>
            {
                // Argument order matters: order increment id, the item quantity struct, the
                // comment, and then the email flag. For example, itemsQty {"15": 2} ships two
                // units of order item 15.
                return proxy.Create(sessionId, _sales_order_shipment_create, new object[] { orderIncrementId, itemsQty, comment, email });
            };

            // The reply is read as a string, so a reply of another type makes deserialization fail
            // inside the delegate that Helper.Process runs.
            return Helper.Process<string>(response, proxy);
        }

        public static MagentoXmlRpcResponse<bool> AddComment(string apiUrl, string sessionId, string shipmentIncrementId, string comment)
        {
            IShipment proxy = (IShipment)XmlRpcProxyGen.Create(typeof(IShipment));
            proxy.Url = apiUrl;

            Func<bool> response = () =>
            {
                // There are two positional arguments: the shipment increment id and the comment
                // text.
                return proxy.AddComment(sessionId, _sales_order_shipment_addComment, new object[] { shipmentIncrementId, comment });
            };

            return Helper.Process<bool>(response, proxy);
        }

        /// <summary>
        /// Returns the new track's id.
        /// </summary>
        public static MagentoXmlRpcResponse<string> AddTrack(string apiUrl, string sessionId, string shipmentIncrementId, string carrier, string title, string trackNumber, string description)
        {
            IShipment proxy = (IShipment)XmlRpcProxyGen.Create(typeof(IShipment));
            proxy.Url = apiUrl;

            Func<string> response = () =>
            {
                // There are five positional arguments: shipment increment id, carrier, title,
                // tracking number and description; swapping carrier and title would send each
                // value to the other's field.
                return proxy.AddTrack(sessionId, _sales_order_shipment_addTrack, new object[] { shipmentIncrementId, carrier, title, trackNumber, description });
            };

            return Helper.Process<string>(response, proxy);
        }
        #endregion

        #region Web Services Interface
        /// <summary>
        /// All five methods share the remote method call and differ only in their arguments and
        /// declared return type.
        /// </summary>
        public interface IShipment : IXmlRpcProxy
        {
            [XmlRpcMethod("call")]
            Shipment[] List(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            ShipmentInfo Info(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            string Create(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            bool AddComment(string sessionId, string method, object[] args);

            [XmlRpcMethod("call")]
            string AddTrack(string sessionId, string method, object[] args);
        }
        #endregion
    }
}
