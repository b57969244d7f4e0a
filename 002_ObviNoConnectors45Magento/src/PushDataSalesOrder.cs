using CookComputing.XmlRpc;
using Realisable.Connectors.Push;
using Realisable.Data.Transform;
using Realisable.Resources;
using Realisable.Utils.DTO;
using System;
using System.Data;
using System.Linq;
using System.Text;

namespace ObviNo.Connectors45.Magento {
    /// <summary>
    /// For each sales order row, adds a status comment to an existing order identified by
    /// increment_id. This class never creates orders.
    /// </summary>
    class PushDataSalesOrder : IImportProcess {
        private const String ENTITY = "SalesOrder";
        private const String ENTITY_DESC = "Sales Order";
        private const String ENTITY_ID_FIELD = "increment_id";
        private const String NEW_ORDER_STATUS_FIELD = "NewMagentoStatus";
        private const String NOTIFY_FIELD = "Notify";

        private string _transformId;
        private TransactionIterator _iterator;
        private eERPUpdateOperation _updateOp;
        private eTransformErrorAction _errAction;
        private ImportHelper _wrapper;
        private SystemConnectorDTO _systemConnector;
        private ITransformAuditController _auditController;
        private Client _client = new Client();

        /// <summary>
        /// Called by the framework to initialise an import process, a number of parameters are passed in that the implementation
        /// must use correctly
        /// </summary>
        /// <param name="transformId">The id of this transform</param>
        /// <param name="iterator">The iterator to use to (as the name suggests) iterate through the records in the import</param>
        /// <param name="updateOperation">The current tranform update operation (create/update/create & update) the transform
        /// is running with</param>
        /// <param name="errorAction">The current error action the transform should run with</param>
        /// <param name="helper">A helper wrapper object that facilitates communication back to SyncManager.  This instance should always be used to call back
        /// to SyncManager</param>
        /// <param name="systemConnector">Registration information about the System Connector that is running the jobs</param>
        public void Initialise(string transformId, TransactionIterator iterator, eERPUpdateOperation updateOperation,
            eTransformErrorAction errorAction, ImportHelper helper, SystemConnectorDTO systemConnector, ITransformAuditController auditController) {
            _transformId = transformId;
            _iterator = iterator;
            _updateOp = updateOperation;
            _errAction = errorAction;
            _wrapper = helper;
            _systemConnector = systemConnector;
            _auditController = auditController;

            _client.ConnectToMagento(systemConnector);
        }

        /// <summary>
        /// Creates transactions and passes them to the SyncManager database
        /// </summary>
        public void CreateTransactions() {
            if (!_iterator.EOF) {
                int counter = 0;

                while (_iterator.Read()) {
                    Transaction transaction = _iterator.Item();

                    // Only the first row's record type is checked against "SalesOrder".
                    if (counter == 0 && transaction.TransactionId != ENTITY) {
                        throw new Exception(String.Format("Invalid Data Structure. The {0} Import does not contain a [{1}] record.", ENTITY_DESC, ENTITY));
                    }

                    _wrapper.AuditController.OnProcess(_transformId, transaction);
                    CreateEntry(transaction);
                    counter++;
                }
            }
        }

        private void CreateEntry(Transaction transaction) {
            try {
                // Get our order identifier
                if (!transaction.HasField(ENTITY_ID_FIELD) || !transaction.IsFieldSet(ENTITY_ID_FIELD)) {
                    throw new Exception(String.Format("'{0}' field not set.", ENTITY_ID_FIELD));
                }
                String incrementId = transaction.GetValue(ENTITY_ID_FIELD).ToString();

                // Get our new order status - this should be mapped/validated by now
                String status = "Downloaded"; // Sensible default
                if (transaction.HasField(NEW_ORDER_STATUS_FIELD) && transaction.IsFieldSet(NEW_ORDER_STATUS_FIELD))
                    status = transaction.GetValue(NEW_ORDER_STATUS_FIELD).ToString();

                bool notify = false;
                // Only a value of "true", in any case and with surrounding spaces ignored, turns
                // on customer notification. Any other value means false.
                if (transaction.HasField(NOTIFY_FIELD) && transaction.IsFieldSet(NOTIFY_FIELD) &&
                    transaction.GetValue(NOTIFY_FIELD).ToString().ToUpper().Trim() == "TRUE")
                    notify = true;
                
                // Build our comments
                String comment = BuildComment(transaction, status);

                // Add our comment
                _client.AddOrderComment(incrementId, status, comment, notify);
                // The audit is updated only after AddOrderComment returns. A failed call goes to
                // the catch block instead.
                _wrapper.AuditController.OnUpdate(_transformId, transaction);
            }
            catch (Exception ex) {
                String errorMsg = String.Format("Error whilst processing {0} record.", ENTITY_DESC);

                switch (_errAction) {
                    case eTransformErrorAction.CANCEL_JOB:
                        _wrapper.LogError(transaction, ex, String.Format("{0}  The entry will be discarded.", errorMsg));
                        throw;
                    case eTransformErrorAction.RESAVE_ERROR:
                        _wrapper.LogError(transaction, ex, String.Format("{0}  The entry will attempt to re-save.", errorMsg));
                        // With RESAVE_ERROR, the failed row is logged and then audited as an
                        // insert.
                        _wrapper.AuditController.OnInsert(_transformId, transaction);
                        break;
                    case eTransformErrorAction.CONTINUE_WITH_ERROR:
                        _wrapper.LogError(transaction, ex, String.Format("{0}  The entry will be discarded.", errorMsg));
                        break;
                }
            }
        }

        /// <summary>
        /// An explicit Comment field is used as it is. Otherwise the text is built with "&lt;br
        /// /&gt;" breaks, for example "Order has been updated with foreign reference X.&lt;br
        /// /&gt;Order now has a status of: Downloaded.".
        /// </summary>
        private String BuildComment(Transaction transaction, String status) {
            if (transaction.HasField("Comment") && transaction.IsFieldSet("Comment")) {
                return transaction.GetValue("Comment").ToString();
            }
            else {
                StringBuilder comment = new StringBuilder();
                comment.Append("Order has been updated");

                if (transaction.HasField("OrderNumberReference") && transaction.IsFieldSet("OrderNumberReference")) {
                    comment.Append(String.Format(" with foreign reference {0}", transaction.GetValue("OrderNumberReference")));
                }

                comment.Append(".");

                if (transaction.HasField("AccpacTrackingNumber") && transaction.IsFieldSet("AccpacTrackingNumber")) {
                    comment.Append(String.Format("<br />Order tracking number set as: {0}.", transaction.GetValue("AccpacTrackingNumber")));
                }

                comment.Append(String.Format("<br />Order now has a status of: {0}.", status));
                return comment.ToString();
            }
        }
    }
}
