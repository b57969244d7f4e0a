/*
 * Creates or updates Magento shipments from transform records. Initialise stores the context and
 * connects the client, and CreateTransactions then reads the records, requires the first one to be
 * a Shipment record and passes each to CreateEntry. CreateEntry collects item quantities from the
 * ShipmentDetail child rows into _item_ids. It creates a shipment for the given Magento order when
 * none exists and adds are allowed, then adds a comment and a tracking number as the update flags
 * permit. The shared iterator is moved down into the child rows and back up again, and the finally
 * step restores the parent level when an error leaves it below.
 */
using System;
using Realisable.Data.Descriptor;
using Realisable.Data.Transform;
using Realisable.Resources;
using Realisable.Resources.Entities;
using Realisable.Utils.DTO;
using CookComputing.XmlRpc;

namespace ObviNo.Connectors45.Magento
{
    internal class PushDataShipment : IImportProcess
    {

        #region Private Members
        private string _transformId;
        private TransactionIterator _iterator;
        private eERPUpdateOperation _updateOp;
        private eTransformErrorAction _errAction;
        private ImportHelper _wrapper;
        private SystemConnectorDTO _system;
        private ITransformAuditController _auditController;
        /// <summary>
        /// Maps each item_id to its quantity string for the shipment being built. It is replaced
        /// for every Shipment record and filled by CreateDetailEntry.
        /// </summary>
        private XmlRpcStruct _item_ids;
        #endregion

        #region Public Methods
        private Client _client = new Client();

        public void Initialise(string transformId, TransactionIterator iterator, eERPUpdateOperation updateOperation,
            eTransformErrorAction errorAction, ImportHelper wrapper, SystemConnectorDTO system, ITransformAuditController auditController)
        {
            _transformId = transformId;
            _iterator = iterator;
            _updateOp = updateOperation;
            _errAction = errorAction;
            _wrapper = wrapper;
            _system = system;
            _auditController = auditController;
            _client.ConnectToMagento(system);
        }
        #endregion

        public void CreateTransactions()
        {
            if (!_iterator.EOF)
            {
                int recordCount = 0;
                Transaction tran;
                while (_iterator.Read())
                {
                    tran = _iterator.Item();
                    if (recordCount == 0)
                    {
                        if (tran.TransactionId != "Shipment")
                        {
                            throw new Exception(string.Format("Invalid Data Structure. The Shipment Import does not contain a [{1}] record.",
                                tran.TransactionId, "Shipment"));
                        }
                    }

                    // Each Shipment record is reported as processed here, and each detail row is
                    // reported again inside CreateDetailEntry.
                    _wrapper.AuditController.OnProcess(_transformId, tran);
                    CreateEntry(tran);

                    recordCount++;
                }
            }
        }

        private void CreateEntry(Transaction transaction)
        {
            // Track what we do for the audit trail.
            bool newShipment = false;
            // updatedShipment becomes true only when a comment or tracking call succeeds. It
            // decides whether OnUpdate is reported.
            bool updatedShipment = false;

            // Determine what operation we are expected to do.
            bool doUpdate = (_updateOp & eERPUpdateOperation.Update) == eERPUpdateOperation.Update;
            // _updateOp is a flag set. For example, Add|Update makes both doInsert and doUpdate
            // true, while Add alone allows creating a shipment but not commenting on an existing
            // one.
            bool doInsert = (_updateOp & eERPUpdateOperation.Add) == eERPUpdateOperation.Add;

            bool seekingShipment = false;
            bool createNewShipment = false;
            bool updateExistingShipment = false;

            // On the retry path, the handler below calls Update on this object.
            ApplicationObject shipment = ApplicationObject.Create();

            // Reset for every shipment, so item quantities never carry over from the previous
            // record.
            _item_ids = new XmlRpcStruct();
            try
            {
                // Each missing or unset field comes back as "", which is why the checks below
                // compare against the empty string.
                string shipmentIncrementId = GetFieldValuesOrEmptyString("ShipmentNumber", transaction);
                string magentoOrderId = GetFieldValuesOrEmptyString("MagentoOrderID", transaction);
                string carrier = GetFieldValuesOrEmptyString("Carrier", transaction);
                string trackingNumber = GetFieldValuesOrEmptyString("TrackingNumber", transaction);
                string title = GetFieldValuesOrEmptyString("Title", transaction);
                string comment = GetFieldValuesOrEmptyString("Comment", transaction);
                string sendEmail = GetFieldValuesOrEmptyString("SendEmail", transaction);

                

                seekingShipment = (shipmentIncrementId != "");
                // An order id is what allows a new shipment to be created. The ShipmentNumber only
                // names an existing shipment to look up.
                createNewShipment = (magentoOrderId != "");

                if (seekingShipment)
                {
                    // The server is asked about an existing shipment only when a ShipmentNumber is
                    // given. Otherwise updateExistingShipment stays false.
                    updateExistingShipment = _client.DoesShipmentExist(shipmentIncrementId);
                }

                if (_iterator.HasChild("ShipmentDetail"))
                {
                    // The iterator is shared with CreateTransactions. MoveChild switches Read to
                    // the detail rows, and MoveParent must follow so that the outer loop carries
                    // on with the Shipment records.
                    if (_iterator.MoveChild("ShipmentDetail"))
                    {
                        

                        int rowCount = 0;
                        while (_iterator.Read())
                        {
                            rowCount++;
                            // rowCount is only incremented. Every detail row is passed on, and
                            // rows without both item_id and quantity add nothing.
                            CreateDetailEntry(shipment, _iterator.Item());
                        }
                        _iterator.MoveParent();
                    }
                }

                

                // Example: ShipmentNumber is empty, MagentoOrderID is 100000012 and Add is set. A
                // shipment is created from the collected items, and the id Magento returns
                // replaces shipmentIncrementId for the steps below.
                if ((!updateExistingShipment) && createNewShipment && doInsert)
                {
                    // This is set before the call, so if CreateShipment throws, the retry path
                    // still reports the record as an insert.
                    newShipment = true;
                    shipmentIncrementId = _client.CreateShipment(magentoOrderId, _item_ids, comment, sendEmail);
                    
                    _auditController.OnInsert(_transformId, transaction);
                    // If we have pulled the shipmentIncrementId from a Magento InsertShipment call then make sure wse update the transaction to record it.
                    if (transaction.HasField("ShipmentNumber"))
                    {
                        // Written back only when the record defines the field, so records without
                        // a ShipmentNumber field still work.
                        transaction.SetFieldValue("ShipmentNumber", shipmentIncrementId, true);
                    }
                }


                if (shipmentIncrementId != "")
                {
                    // A new shipment already received the comment through CreateShipment, so a
                    // separate comment is added only to an existing shipment, and only when
                    // updates are allowed.
                    if ((comment != "") && (doUpdate) && (!newShipment))
                    {
                        _client.AddShipmentComment(shipmentIncrementId,comment);
                        updatedShipment = true;
                    }

                    // Tracking needs both carrier and number, and is added to a new shipment, or to
                    // an existing one when updates are allowed.
                    if ((trackingNumber != "") && (carrier != "") && (doUpdate || newShipment))
                    {
                        _client.AddShipmentTrackingNumber(
                            shipmentIncrementId,
                            carrier, 
                            title,
                            trackingNumber);
                        updatedShipment = true;
                    }

                    if (updatedShipment)
                    {
                        _auditController.OnUpdate(_transformId, transaction);
                    }
                }
            }
            catch (Exception jobEx)
            {
                // StopTransform logs the error and rethrows, which ends the import. Retry logs the
                // error, calls Update on the shipment object and reports an insert or an update
                // according to how far the record got. Continue only logs the error.
                switch (_errAction)
                {
                    case eTransformErrorAction.StopTransform:
                        _wrapper.LogError(transaction, jobEx, "Error whilst processing Shipment record. The entry will be discarded.");
                        throw;
                    case eTransformErrorAction.RetryUntilSuccessfulOrMaximumAttempts:
                        _wrapper.LogError(transaction, jobEx, "Error whilst processing Shipment record. The entry will be attempt resave.");
                        shipment.Update();
                        if (newShipment)
                        {
                            _wrapper.AuditController.OnInsert(_transformId, transaction);
                        }
                        else
                        {
                            _wrapper.AuditController.OnUpdate(_transformId, transaction);
                        }
                        break;
                    case eTransformErrorAction.Continue:
                        _wrapper.LogError(transaction, jobEx, "Error whilst processing Shipment record. The entry will be discarded.");
                        break;
                }
            }
            finally
            {
                // If we are not on the master shipment record move back up
                if (_iterator.Item().TransactionId != "Shipment")
                    _iterator.MoveParent();
            }
        }

        /// <summary>
        /// Detail rows without item_id or quantity are skipped without error. Each detail row is
        /// reported as processed whether or not it is added.
        /// </summary>
        private void CreateDetailEntry(ApplicationObject shipment, Transaction transaction)
        {
            _wrapper.AuditController.OnProcess(_transformId, transaction);
            try
            {
 

                if (transaction.HasField("item_id") && transaction.IsFieldSet("item_id"))
                {
                    if (transaction.HasField("quantity") && transaction.IsFieldSet("quantity"))
                    {
                        string item_id = transaction.GetValue("item_id").ToString();
                        string quantity = transaction.GetValue("quantity").ToString();
                        _item_ids.Add(item_id, quantity);
                    }
                }
            }
            catch (Exception jobEx)
            {
                _wrapper.LogError(transaction, jobEx, "Error whilst processing Shipment detail. The detail record will be discarded.");
                // The error is logged before the switch. StopTransform and Continue rethrow into
                // CreateEntry, so the whole shipment is handled by the shipment-level error
                // action. Retry drops only this row and keeps going.
                switch (_errAction)
                {
                    case eTransformErrorAction.StopTransform:
                    case eTransformErrorAction.Continue:
                        throw;
                    case eTransformErrorAction.RetryUntilSuccessfulOrMaximumAttempts:
                        break;
                }
            }
        }

        /// <summary>
        /// Returns "" when the field is missing or unset, and otherwise the value's ToString
        /// result.
        /// </summary>
        public string GetFieldValuesOrEmptyString(string fieldname, Transaction transaction)
        {
            if ((transaction.HasField(fieldname)) &&
                (transaction.IsFieldSet(fieldname)))
            {
                return transaction.GetValue(fieldname).ToString();
            }
            return "";
        }
    }
}
