/*
 * Sends status changes and comments to existing Magento sales orders, one per transform record.
 * Initialise must run first, because it stores the transform context and connects the client that
 * later calls use. CreateTransactions reads the iterator, requires its first record to be a
 * SalesOrder record, reports each record as processed and hands it to CreateEntry. CreateEntry
 * reads the order's increment_id, an optional new status and a notify flag, builds the comment
 * text and posts it through the client. Each failure is then rethrown, queued for retry or logged
 * and skipped, according to the configured error action.
 */
using Realisable.Data;
using Realisable.Data.Transform;
using Realisable.Resources;
using Realisable.Utils;
using Realisable.Utils.DTO;
using Realisable.Framework.ResourceProcessors;
using Realisable.Resources.Entities;
using Realisable.Connectors;
using CookComputing.XmlRpc;
using System;
using System.Data;
using System.Text;


namespace ObviNo.Connectors45.Magento
{
    internal class PushDataSalesOrder : IImportProcess
    {
        /// <summary>
        /// One client per instance. It is connected in Initialise and reused for every record in
        /// CreateTransactions.
        /// </summary>
        private Client _client = new Client();
        private const string ENTITY = "SalesOrder";
        private const string ENTITY_DESC = "Sales Order";
        private const string ENTITY_ID_FIELD = "increment_id";
        private const string NEW_ORDER_STATUS_FIELD = "NewMagentoStatus";
        private const string NOTIFY_FIELD = "Notify";

        private string _transformId;
        private TransactionIterator _iterator;
        private eERPUpdateOperation _updateOp;
        private eTransformErrorAction _errAction;
        private ImportHelper _wrapper;
        private SystemConnectorDTO _systemConnector;
        private ITransformAuditController _auditController;

        #region IImportProcess Members

        public void Initialise(string transformId, TransactionIterator iterator, eERPUpdateOperation updateOperation, eTransformErrorAction errorAction, ImportHelper helper, SystemConnectorDTO systemConnector, ITransformAuditController auditController)
        {
            _transformId = transformId;
            _iterator = iterator;
            _updateOp = updateOperation;
            _errAction = errorAction;
            _wrapper = helper;
            _systemConnector = systemConnector;
            _auditController = auditController;
            _client.ConnectToMagento(systemConnector);
        }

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
                        // Only the first record's type is checked. This exception is raised
                        // outside CreateEntry's handler, so it stops the import whatever the error
                        // action is.
                        if (tran.TransactionId != ENTITY)
                        {
                            throw new Exception(string.Format("Invalid Data Structure. The {0} Import does not contain a [{1}] record.", ENTITY_DESC, ENTITY));
                        }
                    }

                    // The record is reported as processed before it is sent, so OnProcess fires
                    // even for records that fail.
                    _wrapper.AuditController.OnProcess(_transformId, tran);
                    CreateEntry(tran);

                    recordCount++;
                }
            }
        }
        #endregion

        private void CreateEntry(Transaction transaction)
        {
            try
            {
                // The order increment_id is required. Throwing here routes a record without one
                // through the error-action handling below.
                if ((!transaction.HasField(ENTITY_ID_FIELD)) || (!transaction.IsFieldSet(ENTITY_ID_FIELD)))
                {
                    throw new Exception(string.Format("'{0}' field not set.", ENTITY_ID_FIELD));
                }
                string orderEntityId = transaction.GetValue(ENTITY_ID_FIELD).ToString();

                // If NewMagentoStatus is missing or unset, the order is moved to Downloaded.
                string newOrderStatus = "Downloaded";
                if ((transaction.HasField(NEW_ORDER_STATUS_FIELD)) &&
                    (transaction.IsFieldSet(NEW_ORDER_STATUS_FIELD)))
                {
                    newOrderStatus = transaction.GetValue(NEW_ORDER_STATUS_FIELD).ToString();
                }

                bool notifyCustomer = false;
                if ((transaction.HasField(NOTIFY_FIELD)) &&
                    (transaction.IsFieldSet(NOTIFY_FIELD)))
                {
                    // The check ignores case and surrounding spaces, so " True " turns
                    // notification on, while "yes" or "1" leave it off.
                    if (transaction.GetValue(NOTIFY_FIELD).ToString().ToUpper().Trim() == "TRUE")
                    {
                        notifyCustomer = true;
                    }
                }

                // The status is passed in so that the generated comment reports the same status
                // that is sent to Magento.
                string comment = BuildComment(transaction, newOrderStatus);

                _client.AddOrderComment(orderEntityId, newOrderStatus, comment, notifyCustomer);


                // OnUpdate is reached only after AddOrderComment has returned without throwing.
                _wrapper.AuditController.OnUpdate(_transformId, transaction);
            }
            catch (Exception jobEx)
            {
                string errorMsg = string.Format("Error whilst processing {0} record.", ENTITY_DESC);
                // StopTransform rethrows, which ends the read loop in CreateTransactions. Retry
                // logs the error and reports the record through OnInsert. Continue only logs the
                // error, and the loop moves on to the next record.
                switch (_errAction)
                {
                    case eTransformErrorAction.StopTransform:
                        _wrapper.LogError(transaction, jobEx, string.Format("{0}  The entry will be discarded.", errorMsg));
                        throw;
                    case eTransformErrorAction.RetryUntilSuccessfulOrMaximumAttempts:
                        _wrapper.LogError(transaction, jobEx, string.Format("{0}  The entry will attempt to re-save.", errorMsg));
                        _wrapper.AuditController.OnInsert(_transformId, transaction);
                        break;
                    case eTransformErrorAction.Continue:
                        _wrapper.LogError(transaction, jobEx, string.Format("{0}  The entry will be discarded.", errorMsg));
                        break;
                }
            }
        }

        /// <summary>
        /// When a Comment field is set, its text replaces the generated comment entirely.
        /// Otherwise, with reference R1, tracking T9 and status Shipped, the result is "Order has
        /// been updated with foreign reference R1.&lt;br /&gt;Order tracking number set as:
        /// T9.&lt;br /&gt;Order now has a status of: Shipped."
        /// </summary>
        private string BuildComment(Transaction transaction, string status)
        {
            if ((transaction.HasField("Comment")) &&
                (transaction.IsFieldSet("Comment")))
            {
                return transaction.GetValue("Comment").ToString();
            }
            StringBuilder output = new StringBuilder();

            output.Append("Order has been updated");

            if ((transaction.HasField("OrderNumberReference")) &&
                (transaction.IsFieldSet("OrderNumberReference")))
            {
                output.Append(string.Format(" with foreign reference {0}", transaction.GetValue("OrderNumberReference")));
            }
            // The full stop is added whether or not a reference was added, so the first sentence
            // ends properly in both cases.
            output.Append(".");

            if ((transaction.HasField("AccpacTrackingNumber")) &&
                (transaction.IsFieldSet("AccpacTrackingNumber")))
            {
                output.Append(string.Format("<br />Order tracking number set as: {0}.", transaction.GetValue("AccpacTrackingNumber")));
            }


            output.Append(string.Format("<br />Order now has a status of: {0}.", status));

            return output.ToString();
        }
    }
}
