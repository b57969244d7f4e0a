/*
 * Sends a status change with a comment to the remote XML-RPC service for each top-level SalesOrder
 * transaction. Initialise stores the settings and connects the client, and it must run before
 * CreateTransactions. CreateTransactions checks the first record's type and passes every record to
 * CreateEntry. CreateEntry reads increment_id, the optional new status and the notify flag, builds
 * the text with BuildComment and makes one AddOrderComment call per record. Failures are logged
 * and then rethrown or skipped according to the error action.
 */
using System;
using System.Text;
using Realisable.Connectors;
using Realisable.Resources;
using Realisable.Data.Transform;
using Realisable.Utils.DTO;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// Pushes sales order status updates and comments.
    /// </summary>
    internal class PushDataSalesOrder : IImportProcess
    {
        private string _transformId;
        private TransactionIterator _iterator;
        private eERPUpdateOperation _updateOp;
        private eTransformErrorAction _errAction;
        private ImportHelper _wrapper;
        private SystemConnectorDTO _systemConnector;
        private ITransformAuditController _auditController;

        private const string ENTITY = "SalesOrder";
        private const string ENTITY_DESC = "Sales Order";
        private const string ENTITY_ID_FIELD = "increment_id";

        private const string NEW_ORDER_STATUS_FIELD = "NewMagentoStatus";
        private const string COMMENT_FIELD = "Comment";
        private const string NOTIFY_FIELD = "Notify";

        #region IImportProcess implementation

        public void Initialise(string transformId, TransactionIterator iterator,
            eERPUpdateOperation updateOperation, eTransformErrorAction errorAction,
            ImportHelper helper, SystemConnectorDTO systemConnector, ITransformAuditController auditController)
        {
            this._transformId = transformId;
            this._iterator = iterator;
            this._updateOp = updateOperation;
            this._errAction = errorAction;
            this._wrapper = helper;
            this._systemConnector = systemConnector;
            this._auditController = auditController;

            this._client.Connect(systemConnector);
        }

        public void CreateTransactions()
        {
            // An empty iterator sends nothing.
            if (!_iterator.EOF)
            {
                int pos = 0;
                while (_iterator.Read())
                {
                    Transaction item = _iterator.Item();
                    if (pos == 0)
                    {
                        // Only the first record's type is checked.
                        if (item.TransactionId != ENTITY)
                        {
                            throw new Exception(String.Format("Invalid Data Structure. The {0} Import does not contain a [{1}] record.", ENTITY_DESC, ENTITY));
                        }
                    }
                    this._wrapper.AuditController.OnProcess(_transformId, item);
                    CreateEntry(item);
                    pos++;
                }
            }
        }

        #endregion

        private Client _client = new Client();        

        /// <summary>
        ///  Adds a status comment to the order. 
        /// </summary>
        private void CreateEntry(Transaction transaction)
        {
            try
            {
                // Ensure the PK field is in the data stream
                if (!transaction.HasField(ENTITY_ID_FIELD) || !transaction.IsFieldSet(ENTITY_ID_FIELD))
                {
                    throw new Exception(String.Format("'{0}' field not set.", ENTITY_ID_FIELD));
                }

                // We have a valid, no-blank PK

                string orderId = transaction.GetValue(ENTITY_ID_FIELD).ToString();
                // Used when NewMagentoStatus is missing or unset. The same value also goes into
                // the generated comment.
                string newStatus = "Downloaded";

                if (transaction.HasField(NEW_ORDER_STATUS_FIELD) && transaction.IsFieldSet(NEW_ORDER_STATUS_FIELD))
                {
                    newStatus = transaction.GetValue(NEW_ORDER_STATUS_FIELD).ToString();
                }

                bool notify = false;
                if (transaction.HasField(NOTIFY_FIELD) && transaction.IsFieldSet(NOTIFY_FIELD))
                {
                    // The text is upper-cased and trimmed before comparing. " true " and "True"
                    // notify the customer, while "yes" or "1" do not.
                    if (transaction.GetValue(NOTIFY_FIELD).ToString().ToUpper().Trim() == "TRUE")
                    {
                        notify = true;
                    }
                }

                string comment = BuildComment(transaction, newStatus);

                // One call per record, so a failure here affects only this order.
                this._client.AddOrderComment(orderId, newStatus, comment, notify);

                // Document insert/update in the Process Log
                this._wrapper.AuditController.OnUpdate(_transformId, transaction);
            }
            catch (Exception ex)
            {
                String errorMsg = String.Format("Error whilst processing {0} record.", ENTITY_DESC);

                // Cancel logs and rethrows, stopping the remaining orders. Resave logs and audits
                // the record as an insert. Discard only logs, and any other action is swallowed.
                switch (_errAction)
                {
                    case eTransformErrorAction.Cancel:
                        _wrapper.LogError(transaction, ex, String.Format("{0}  The entry will be discarded.", errorMsg));
                        throw;
                    case eTransformErrorAction.Resave:
                        _wrapper.LogError(transaction, ex, String.Format("{0}  The entry will attempt to re-save.", errorMsg));
                        _wrapper.AuditController.OnInsert(_transformId, transaction);
                        break;
                    case eTransformErrorAction.Discard:
                        _wrapper.LogError(transaction, ex, String.Format("{0}  The entry will be discarded.", errorMsg));
                        break;
                }
            }
        }

        /// <summary>
        /// A set Comment field is returned exactly as given. Otherwise the text is assembled. With
        /// reference R1, tracking T9 and status Shipped, the result is "Order has been updated with
        /// foreign reference R1.&lt;br /&gt;Order tracking number set as: T9.&lt;br /&gt;Order now
        /// has a status of: Shipped."
        /// </summary>
        private String BuildComment(Transaction transaction, String status)
        {
            if (transaction.HasField(COMMENT_FIELD) && transaction.IsFieldSet(COMMENT_FIELD))
            {
                return transaction.GetValue(COMMENT_FIELD).ToString();
            }
            else
            {
                StringBuilder comment = new StringBuilder();

                comment.Append("Order has been updated");

                if (transaction.HasField("OrderNumberReference") && transaction.IsFieldSet("OrderNumberReference"))
                {
                    comment.Append(string.Format(" with foreign reference {0}", transaction.GetValue("OrderNumberReference")));
                }

                comment.Append(".");

                if (transaction.HasField("AccpacTrackingNumber") && transaction.IsFieldSet("AccpacTrackingNumber"))
                {
                    comment.Append(string.Format("<br />Order tracking number set as: {0}.", transaction.GetValue("AccpacTrackingNumber")));
                }

                comment.Append(string.Format("<br />Order now has a status of: {0}.", status));

                return comment.ToString();
            }
        }
    }
}
