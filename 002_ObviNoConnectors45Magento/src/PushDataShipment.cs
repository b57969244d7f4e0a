using CookComputing.XmlRpc;
using Realisable.Connectors.Push;
using Realisable.Data.Transform;
using Realisable.Resources;
using Realisable.Utils.DTO;
using System;
using System.Data;

namespace ObviNo.Connectors45.Magento {
    /// <summary>
    /// For each shipment row, either creates a shipment for an order or updates an existing one,
    /// then adds comments and tracking.
    /// </summary>
    class PushDataShipment : IImportProcess {
        private Client _client = new Client();
        private string _transformId;
        private TransactionIterator _iterator;
        private eERPUpdateOperation _updateOp;
        private eTransformErrorAction _errAction;
        private ImportHelper _wrapper;
        private SystemConnectorDTO _system;
        private ITransformAuditController _auditController;
        /// <summary>
        /// This is reset for every shipment in CreateEntry. It maps item_id to quantity for the
        /// CreateShipment call.
        /// </summary>
        private XmlRpcStruct _item_ids;

        /// <summary>
        /// Called by the framework to initialise an import process, a number of parameters are passed in that the implementation
        /// must use correctly
        /// </summary>
        /// <param name="transformId">The id of this transform</param>
        /// <param name="iterator">The iterator to use to (as the name suggests) iterate through the records in the import</param>
        /// <param name="updateOperation">The current tranform update operation (create/update/create & update) the transform
        /// is running with</param>
        /// <param name="errorAction">The current error action the transform should run with</param>
        /// <param name="wrapper">A helper wrapper object that facilitates communication back to SyncManager.  This instance should always be used to call back
        /// to SyncManager</param>
        /// <param name="system">Registration information about the System Connector that is running the jobs</param>
        public void Initialise(string transformId, TransactionIterator iterator, eERPUpdateOperation updateOperation,
            eTransformErrorAction errorAction, ImportHelper wrapper, SystemConnectorDTO system, ITransformAuditController auditController) {
            _transformId = transformId;
            _iterator = iterator;
            _updateOp = updateOperation;
            _errAction = errorAction;
            _wrapper = wrapper;
            _system = system;
            _auditController = auditController;

            _client.ConnectToMagento(system);
        }

        /// <summary>
        /// Creates transactions and passes them to the SyncManager database
        /// </summary>
        public void CreateTransactions() {
            if (!_iterator.EOF) {
                int counter = 0;
                
                while (_iterator.Read()) {
                    Transaction transaction = _iterator.Item();
                    if (counter == 0 && transaction.TransactionId != "Shipment") {
                        throw new Exception(String.Format("Invalid Data Structure. The Shipment Import does not contain a [{1}] record.", transaction.TransactionId, "Shipment"));
                    }

                    _wrapper.AuditController.OnProcess(_transformId, transaction);
                    CreateEntry(transaction);
                    counter++;
                }
            }
        }

        private void CreateEntry(Transaction transaction) {
            bool creating = false;
            bool shipmentUpdated = false;
            bool doCreate = (_updateOp & eERPUpdateOperation.CREATE) == eERPUpdateOperation.CREATE;
            bool doUpdate = (_updateOp & eERPUpdateOperation.UPDATE) == eERPUpdateOperation.UPDATE;
            bool shipmentNumberIsSet = false;
            bool magentoOrderIDIsSet = false;

            ApplicationObject shipment = ApplicationObject.Create();
            // The item map must be new for each row, so quantities from one shipment do not carry
            // over into the next.
            _item_ids = new XmlRpcStruct();

            try {
                // Read our values
                string shipNum = GetFieldValuesOrEmptyString("ShipmentNumber", transaction);
                string orderId = GetFieldValuesOrEmptyString("MagentoOrderID", transaction);
                string carrier = GetFieldValuesOrEmptyString("Carrier", transaction);
                string trackingNum = GetFieldValuesOrEmptyString("TrackingNumber", transaction);
                string title = GetFieldValuesOrEmptyString("Title", transaction);
                string comment = GetFieldValuesOrEmptyString("Comment", transaction);
                string sendEmail = GetFieldValuesOrEmptyString("SendEmail", transaction);

                // Are our optional parameters set?
                if (shipNum != "") { shipmentNumberIsSet = true; }
                if (orderId != "") { magentoOrderIDIsSet = true; }

                // If the shipment number is set, does the shipment exist? We should only update if we're told to do so
                if (shipmentNumberIsSet) {
                    shipmentUpdated = _client.DoesShipmentExist(shipNum);
                }

                // If there are shipment details, iterate through them and log all the qtys
                if (_iterator.HasChild("ShipmentDetail") && _iterator.MoveChild("ShipmentDetail")) {
                    int counter = 0;
                    while (_iterator.Read()) {
                        counter++;
                        CreateDetailEntry(shipment, _iterator.Item());
                    }
                    _iterator.MoveParent();
                }
                                
                // If the shipment hasn't been updated, we're allowed to create and it has an order id, we're creating a new one
                if (! shipmentUpdated &&
                     magentoOrderIDIsSet &&
                     doCreate
                ) {
                    creating = true;
                    // The new shipment number replaces the incoming one. That lets tracking be
                    // added to the new shipment below.
                    shipNum = _client.CreateShipment(orderId, _item_ids, comment, sendEmail);
                    _auditController.OnInsert(_transformId, transaction);

                    // Set the shipment number if it's in the sync transform
                    if (transaction.HasField("ShipmentNumber")) {
                        transaction.SetFieldValue("ShipmentNumber", shipNum, true);
                    }
                }

                if (shipNum != "") {
                    // If we have a shipment number, add comments if we're updating and there's comments to add
                    if (comment != "" && doUpdate && !creating) {
                        _client.AddShipmentComment(shipNum, comment);
                        shipmentUpdated = true;
                    }

                    // Also can add tracking numbers, to a new shipment or if we're updating
                    if (trackingNum != "" && carrier != "" && (creating || doUpdate)) {
                        _client.AddShipmentTrackingNumber(shipNum, carrier, title, trackingNum);
                        shipmentUpdated = true;
                    }

                    if (shipmentUpdated && (creating || doUpdate)) {
                        _auditController.OnUpdate(_transformId, transaction);
                    }
                }
            }
            catch (Exception ex) {
                switch (_errAction) {
                    case eTransformErrorAction.CANCEL_JOB:
                        _wrapper.LogError(transaction, ex, "Error whilst processing Shipment record. The entry will be discarded.");
                        throw;
                    case eTransformErrorAction.RESAVE_ERROR:
                        _wrapper.LogError(transaction, ex, "Error whilst processing Shipment record. The entry will be attempt resave.");
                        shipment.Update();

                        if (creating) {
                            _wrapper.AuditController.OnInsert(_transformId, transaction);
                        } else {
                            _wrapper.AuditController.OnUpdate(_transformId, transaction);
                        }
                        break;
                    case eTransformErrorAction.CONTINUE_WITH_ERROR:
                        _wrapper.LogError(transaction, ex, "Error whilst processing Shipment record. The entry will be discarded.");
                        break;
                }
            }
            finally {
                // A failed detail can leave the iterator on a ShipmentDetail, so step back to the
                // header level before the outer loop reads on.
                if (_iterator.Item().TransactionId != "Shipment") {
                    _iterator.MoveParent();
                }
            }
        }

        private void CreateDetailEntry(ApplicationObject shipment, Transaction transaction) {
            _wrapper.AuditController.OnProcess(_transformId, transaction);
            try {
                // Make sure we have the right field populated
                if (transaction.HasField("item_id") && transaction.IsFieldSet("item_id") && 
                    transaction.HasField("quantity") && transaction.IsFieldSet("quantity") 
                ) {
                    string itemId = transaction.GetValue("item_id").ToString();
                    string qty = transaction.GetValue("quantity").ToString();
                    // XmlRpcStruct rejects a duplicate key, so the same item_id twice in one
                    // shipment throws. That then goes through the error action.
                    _item_ids.Add(itemId, qty);
                }
            }
            catch (Exception ex) {
                _wrapper.LogError(transaction, ex, "Error whilst processing Shipment detail. The detail record will be discarded.");
                switch (_errAction) {
                    case eTransformErrorAction.CANCEL_JOB:
                    case eTransformErrorAction.CONTINUE_WITH_ERROR:
                        throw;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Returns an empty string for a field that is missing or not set. Callers use "" as the
        /// test for "not provided".
        /// </summary>
        public string GetFieldValuesOrEmptyString(string fieldname, Transaction transaction) {
            if (transaction.HasField(fieldname) && transaction.IsFieldSet(fieldname)) {
                return transaction.GetValue(fieldname).ToString();
            }
            return "";
        }
    }
}
