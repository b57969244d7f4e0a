/*
 * Creates shipments for orders on the remote XML-RPC service and adds comments and tracking
 * entries to them, one top-level Shipment transaction at a time. CreateEntry reads the header
 * fields and checks whether a given shipment number already exists. It collects item_id/quantity
 * pairs from the ShipmentDetail children into the shared _item_ids struct through
 * CreateDetailEntry. It creates a shipment when an order id is set, inserts are allowed and no
 * existing shipment matched. Then, depending on the update and insert flags, it adds a comment and
 * a tracking entry to the resulting shipment number. Initialise must connect the client first, and
 * Dispose disposes it.
 */
using System;
using Realisable.Resources;
using Realisable.Data.Transform;
using Realisable.Utils.DTO;
using CookComputing.XmlRpc;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// Creates shipments and adds their comments and tracking numbers.
    /// </summary>
    internal class PushDataShipment : IImportProcess, IDisposable
    {
        private string _transformId;
        private TransactionIterator _iterator;
        private eERPUpdateOperation _updateOp;
        private eTransformErrorAction _errAction;
        private ImportHelper _wrapper;
        private SystemConnectorDTO _system;
        private ITransformAuditController _auditController;
        /// <summary>
        /// CreateEntry resets this for each shipment, CreateDetailEntry fills it, and
        /// CreateShipment receives it.
        /// </summary>
        private XmlRpcStruct _item_ids;

        #region IImportProcess implementation

        public void Initialise(string transformId, TransactionIterator iterator,
            eERPUpdateOperation updateOperation, eTransformErrorAction errorAction,
            ImportHelper wrapper, SystemConnectorDTO system, ITransformAuditController auditController)
        {
            this._transformId = transformId;
            this._iterator = iterator;
            this._updateOp = updateOperation;
            this._errAction = errorAction;
            this._wrapper = wrapper;
            this._system = system;
            this._auditController = auditController;

            _client.Connect(system);
        }

        public void CreateTransactions()
        {
            if (!_iterator.EOF)
            {
                int pos = 0;
                while (_iterator.Read())
                {
                    Transaction item = _iterator.Item();
                    if (pos == 0)
                    {
                        // Only the first record's type is checked.
                        if (item.TransactionId != "Shipment")
                        {
                            throw new Exception(String.Format("Invalid Data Structure. The Shipment Import does not contain a [{1}] record.", item.TransactionId, "Shipment"));
                        }
                    }
                    this._wrapper.AuditController.OnProcess(_transformId, item);
                    CreateEntry(item);
                    pos++;
                }
            }
        }

        #endregion

        #region IDisposable Members
        /// <summary>
        /// The client is disposed only when Dispose is called explicitly.
        /// </summary>
        protected virtual void Dispose(bool disposing)
	    {
		    if (disposing)
		    {
			    _client.Dispose();
		    }
	    }

	    public void Dispose()
	    {
		    Dispose(true);
	    }

        #endregion

        private Client _client = new Client();

        /// <summary>
        ///  Creates the shipment or adds comments and tracking numbers to it. 
        /// </summary>
        private void CreateEntry(Transaction transaction)
        {
            bool insertedNew = false;
            bool shipmentUpdated = false;

            // Updating allows comments and tracking on existing shipments. Inserting allows new
            // shipments to be created.
            bool updateExisting = (_updateOp & eERPUpdateOperation.UpdateRecords) == eERPUpdateOperation.UpdateRecords;
            bool createNew = (_updateOp & eERPUpdateOperation.InsertRecords) == eERPUpdateOperation.InsertRecords;

            bool shipmentNumberSet = false;
            bool orderIDSet = false;
            bool shipmentExists = false;

            //this represent a place holder for the sales order, so we can work with the relative object (eg. ship orders)
            ApplicationObject shipment = ApplicationObject.Create();
            // Starting with an empty struct keeps items from the previous shipment out of this
            // one.
            _item_ids = new XmlRpcStruct();

            try
            {
                // Every header value is read as a string, and an empty string means the field is
                // missing or unset.
                String shipmentIncrementId = GetFieldValuesOrEmptyString("ShipmentNumber", transaction);
                String orderIncrementId = GetFieldValuesOrEmptyString("MagentoOrderID", transaction);
                String carrier = GetFieldValuesOrEmptyString("Carrier", transaction);
                String trackingNumber = GetFieldValuesOrEmptyString("TrackingNumber", transaction);
                String trackingTitle = GetFieldValuesOrEmptyString("Title", transaction);
                String publicComment = GetFieldValuesOrEmptyString("Comment", transaction);
                String notifyCustomer = GetFieldValuesOrEmptyString("SendEmail", transaction);
                String description = GetFieldValuesOrEmptyString("Description", transaction);

                shipmentNumberSet = shipmentIncrementId != "";
                orderIDSet = orderIncrementId != "";

                //See if the increment id already exist.
                if (shipmentNumberSet)
                {
                    // Checked only when a number is given. Otherwise shipmentExists stays false
                    // and a new shipment may be created.
                    shipmentExists = this._client.DoesShipmentExist(shipmentIncrementId);
                }

                //Collect the item quantities of the shipment from the detail records
                if (_iterator.HasChild("ShipmentDetail"))
                {
                    // Details are collected before the create call so _item_ids is complete when
                    // it is sent.
                    if (this._iterator.MoveChild("ShipmentDetail"))
                    {
                        int pos = 0;
                        while (_iterator.Read())
                        {
                            pos++;
                            CreateDetailEntry(shipment, _iterator.Item());
                        }
                        _iterator.MoveParent();
                    }
                }

                //If the shipment doesn't exist and we are creating it then do so
                if (orderIDSet && createNew && !shipmentExists)
                {
                    // For example, order 100 with inserts allowed and no ShipmentNumber creates a
                    // shipment. An existing ShipmentNumber skips this block.
                    insertedNew = true;
                    // The returned number replaces the local one, so the comment and tracking
                    // steps below target the new shipment.
                    shipmentIncrementId = this._client.CreateShipment(orderIncrementId, _item_ids, publicComment, notifyCustomer);

                    _auditController.OnInsert(_transformId, transaction);

                    if (transaction.HasField("ShipmentNumber"))
                    {
                        // The new number is written back only when the transaction defines
                        // ShipmentNumber.
                        transaction.SetFieldValue("ShipmentNumber", shipmentIncrementId, true);
                    }
                }

                //Store the comment of the shipment
                if (shipmentIncrementId != "")
                {
                    // A new shipment already received the comment through CreateShipment. So the
                    // comment is added separately only to an existing shipment, and only when
                    // updates are allowed.
                    if (publicComment != "" && updateExisting && !insertedNew)
                    {
                        this._client.AddShipmentComment(shipmentIncrementId, publicComment);
                        shipmentUpdated = true;
                    }

                    //Create all the tracking number entries
                    if (trackingNumber != "" && carrier != "" && (updateExisting || insertedNew))
                    {
                        this._client.AddShipmentTrackingNumber(shipmentIncrementId, carrier, trackingTitle, trackingNumber, description);
                        shipmentUpdated = true;
                    }

                    // A new shipment with tracking is audited twice, once as an insert above and
                    // once as an update here.
                    if (shipmentUpdated)
                    {
                        _auditController.OnUpdate(_transformId, transaction);
                    }
                }
            }
            catch (Exception ex)
            {
                // Cancel logs and rethrows. Resave logs, calls Update on the placeholder object
                // and audits an insert or update based on insertedNew. Discard only logs.
                switch (_errAction)
                {
                    case eTransformErrorAction.Cancel:
                        this._wrapper.LogError(transaction, ex, "Error whilst processing Shipment record. The entry will be discarded.");
                        throw;
                    case eTransformErrorAction.Resave:
                        this._wrapper.LogError(transaction, ex, "Error whilst processing Shipment record. The entry will be attempt resave.");
                        shipment.Update();
                        if (insertedNew)
                        {
                            this._wrapper.AuditController.OnInsert(_transformId, transaction);
                        }
                        else
                        {
                            this._wrapper.AuditController.OnUpdate(_transformId, transaction);
                        }
                        break;
                    case eTransformErrorAction.Discard:
                        this._wrapper.LogError(transaction, ex, "Error whilst processing Shipment record. The entry will be discarded.");
                        break;
                }
            }
            finally
            {
                // If we are not on the master shipment record move back up
                if (_iterator.Item().TransactionId != "Shipment") _iterator.MoveParent();
            }
        }

        /// <summary>
        /// Adds a pair only when both item_id and quantity are set. A detail record missing either
        /// one is skipped without any log entry.
        /// </summary>
        private void CreateDetailEntry(ApplicationObject shipment, Transaction transaction)
        {
            this._wrapper.AuditController.OnProcess(_transformId, transaction);

            try
            {
                //Ensure the PK fields are in the data stream
                if (transaction.HasField("item_id") && transaction.IsFieldSet("item_id"))
                {
                    if (transaction.HasField("quantity") && transaction.IsFieldSet("quantity"))
                    {

                        string itemId = transaction.GetValue("item_id").ToString();
                        string quantity = transaction.GetValue("quantity").ToString();

                        _item_ids.Add(itemId, quantity);
                    }

                }

            }
            catch (Exception ex)
            {
                //Just document the error here.  If the shipment details fail to store, then this will be caught in the shipment save.
                this._wrapper.LogError(transaction, ex, "Error whilst processing Shipment detail. The detail record will be discarded.");
                // Cancel and Discard rethrow into CreateEntry, which abandons the whole shipment.
                // Resave drops only this detail.
                switch (_errAction)
                {
                    case eTransformErrorAction.Cancel:
                    case eTransformErrorAction.Discard:
                        //We are just documenting the error above, so we throw regardless
                        throw;
                    case eTransformErrorAction.Resave:
                        // do nothing, continue
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the value as a string, or an empty string when the field is missing or unset.
        /// </summary>
        public string GetFieldValuesOrEmptyString(string fieldname, Transaction transaction)
        {
            if (transaction.HasField(fieldname) && transaction.IsFieldSet(fieldname))
            {
                return transaction.GetValue(fieldname).ToString();
            }

            return "";
        }
    }
}
