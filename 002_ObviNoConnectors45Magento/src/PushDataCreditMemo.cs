/*
 * Turns a stream of import transactions into Magento credit memos sent through the XML-RPC client.
 * Initialise connects the client, and it must run before CreateTransactions. CreateTransactions
 * walks the top-level records and hands each one to CreateEntry. For each header, CreateEntry
 * steps the shared iterator into the CreditMemoItem children, and CreateDetailEntry folds their
 * quantities into the qtys field. The header then posts the assembled payload and writes the
 * returned id back onto the transaction. Both qtys and salesOrderCreditmemoData are shared fields,
 * rebuilt at the start of each header, so only one header is assembled at a time.
 */
using System;
using System.Collections.Generic;
using Realisable.Data.Transform;
using Realisable.Log;
using Realisable.Resources;
using Realisable.Utils.DTO;
using CookComputing.XmlRpc;


namespace ObviNo.Connectors45.Magento
{
    internal class PushDataCreditMemo : IImportProcess, IDisposable
    {
        #region Globals

        private string _transformId;
        private eTransformErrorAction _errAction;
        private TransactionIterator _iterator;
        /// <summary>
        /// Created with the object but only connected in Initialise, so calls made before
        /// Initialise use an unconnected client.
        /// </summary>
        private Client _client = new Client();
        private ImportHelper _wrapper;
        private eERPUpdateOperation _updateOp;
        private SystemConnectorDTO _system;
        private ITransformAuditController _auditController;
        /// <summary>
        /// Payload for the current header: the adjustment and shipping strings, plus the nested
        /// qtys struct added once every child has been read.
        /// </summary>
        XmlRpcStruct salesOrderCreditmemoData;
        /// <summary>
        /// Order item id mapped to quantity, filled by CreateDetailEntry while the iterator is on
        /// the current header's children.
        /// </summary>
        XmlRpcStruct qtys;
        #endregion

        #region Public Methods

        /// <summary>
        /// Stores the run settings and connects the client to the given system; CreateTransactions
        /// depends on both.
        /// </summary>
        public void Initialise(string transformId,
            TransactionIterator iterator,
            eERPUpdateOperation updateOperation,
            eTransformErrorAction errorAction,
            ImportHelper wrapper,
            SystemConnectorDTO system,
            ITransformAuditController auditController)
        {
            _auditController = auditController;
            _transformId = transformId;
            _iterator = iterator;
            _errAction = errorAction;
            _updateOp = updateOperation;
            _wrapper = wrapper;
            _system = system;
            _client.ConnectToMagento(system);
        }

        public void CreateTransactions()
        {
            if (!_iterator.EOF)
            {
                int cnt = 0;
                while (_iterator.Read())
                {
                    Transaction transaction = _iterator.Item();
                    // Only the first record read is checked for the CreditMemo transaction id;
                    // later top-level records are processed without that check.
                    if (cnt == 0)
                    {
                        CacheTransactionFields(transaction);
                        // Check to see it the first record received is the CreditMemo
                        if (transaction.TransactionId != "CreditMemo")
                        {
                            throw new Exception(String.Format("Invalid Data Structure. The Credit Memo Import does not contain a [{1}] record.", transaction.TransactionId, "CreditMemo"));
                        }
                    }
                    // Audited as processed before CreateEntry runs, so a failed header still shows
                    // up as processed.
                    _wrapper.AuditController.OnProcess(_transformId, transaction);
                    CreateEntry(transaction);
                    cnt++;
                }
            }
        }

        #endregion

        #region Private Functions

        private void CreateEntry(Transaction transaction)
        {
            ApplicationObject creditMemo = ApplicationObject.Create();

            ErrorEntry errorEntry = new ErrorEntry();

            qtys = new XmlRpcStruct();
            salesOrderCreditmemoData = new XmlRpcStruct();

            try
            {
                // Without a set Order_Id there is no Magento call; an error entry is audited and
                // the loop moves on to the next record.
                if (transaction.HasField("Order_Id") && transaction.IsFieldSet("Order_Id"))
                {
                    string incrementId = GetFieldValuesOrEmptyString("Order_Id", transaction);
                    string comment = GetFieldValuesOrEmptyString("Comment", transaction);
                    string notifyCustomer = GetFieldValuesOrEmptyString("Notify_Customer", transaction);
                    string refund = GetFieldValuesOrEmptyString("Refund", transaction);
                    string adjustment_positive = GetFieldValuesOrEmptyString("Adjustment_Positive", transaction);
                    string adjustment_negative = GetFieldValuesOrEmptyString("Adjustment_Negative", transaction);
                    string shipping_amount = GetFieldValuesOrEmptyString("Shipping_Amount", transaction);


                    // Values go across as strings, and an unset field becomes "" through
                    // GetFieldValuesOrEmptyString.
                    salesOrderCreditmemoData.Add("adjustment_positive", adjustment_positive);
                    salesOrderCreditmemoData.Add("adjustment_negative", adjustment_negative);
                    salesOrderCreditmemoData.Add("shipping_amount", shipping_amount);

                    // Only the exact string "1" counts as true. Notify_Customer "1" with Comment
                    // "Damaged" gives notify 1 and include 1, while Notify_Customer "true" gives 0
                    // for both, so the comment is flagged only when the customer is notified.
                    int postNotifyCustomer = (notifyCustomer == "1") ? 1 : 0;
                    int postIncludeComment = (comment != "" && postNotifyCustomer == 1) ? 1 : 0;
                    int postRefund = (refund == "1") ? 1 : 0;
                    // The same iterator is moved into the child set and read to its end, then
                    // moved back to the header, so the outer Read in CreateTransactions resumes at
                    // the next top-level record.
                    if (_iterator.HasChild("CreditMemoItem"))
                    {
                        if (_iterator.MoveChild("CreditMemoItem"))
                        {
                            int childCnt = 0;
                            while (_iterator.Read())
                            {
                                childCnt++;
                                CreateDetailEntry(creditMemo, _iterator.Item());
                            }
                            _iterator.MoveParent();
                        }
                    }

                    // Added after the child loop, so the struct carries quantities already summed
                    // per order item.
                    salesOrderCreditmemoData.Add("qtys", qtys);
                    // The id returned by Magento is written into CreditMemo_Id only when the
                    // transaction defines that field.
                    string newId = _client.CreateCreditMemo(incrementId, salesOrderCreditmemoData, comment, postNotifyCustomer, postIncludeComment, postRefund);
                    if (transaction.HasField("CreditMemo_Id"))
                        transaction.SetFieldValue("CreditMemo_Id", newId, true);
                    _wrapper.AuditController.OnInsert(_transformId, transaction);

                }
                else
                {
                    errorEntry.ErrorReason = "No Magento Order_Id value mapped.";
                    _auditController.OnError(_transformId, new List<ErrorEntry>(new ErrorEntry[] { errorEntry }), transaction);
                }

            }
            catch (Exception ex)
            {
                switch (_errAction)
                {
                    case eTransformErrorAction.FailTransform:
                        _wrapper.LogError(transaction, ex, "The credit memo could not be processed. The entry will be discarded.");
                        throw;
                    // Calls Update on the ApplicationObject created at the top of this method,
                    // then audits the header as inserted even though the Magento call failed.
                    case eTransformErrorAction.IgnoreErrorAndReplaceTransaction:
                        _wrapper.LogError(transaction, ex, "The credit memo could encountered an error. The entry will attempt re-save.");
                        creditMemo.Update();
                        _wrapper.AuditController.OnInsert(_transformId, transaction);
                        break;
                    case eTransformErrorAction.IgnoreErrorAndIgnoreTransaction:
                        _wrapper.LogError(transaction, ex, "The credit memo could not be processed. The entry will be discarded.");
                        break;
                    default:
                        break;
                }
            }
            finally
            {
                // If an exception left the iterator on a child row, for example one thrown from
                // CreateDetailEntry, this steps back to the header level. Otherwise the outer loop
                // would keep reading the child set.
                if (_iterator.Item().TransactionId != "CreditMemo")
                {
                    _iterator.MoveParent();
                }
            }
        }

        /// <summary>
        /// Adds one child row's quantity to qtys. A row missing either Order_Item_Id or Qty is
        /// skipped silently, with no error and no insert audit.
        /// </summary>
        private void CreateDetailEntry(ApplicationObject creditMemo, Transaction transaction)
        {
            _wrapper.AuditController.OnProcess(_transformId, transaction);

            try
            {
                // Found a detail child transaction


                if (transaction.HasField("Order_Item_Id") && transaction.IsFieldSet("Order_Item_Id")
                    && transaction.HasField("Qty") && transaction.IsFieldSet("Qty"))
                {

                    string orderItemId = GetFieldValuesOrEmptyString("Order_Item_Id", transaction);
                    string detailOrderQty = GetFieldValuesOrEmptyString("Qty", transaction);
                    int qty;
                    // Qty must parse as a whole number, so "2.5" or "" throws and goes to the
                    // catch below.
                    if (Int32.TryParse(detailOrderQty, out qty))
                    {
                        
                        // Repeated item ids are summed. Item 42 with Qty 2 and then Qty 3 ends up
                        // as 5: the old value is read back through ToString, removed, and
                        // re-added.
                        if (qtys.ContainsKey(orderItemId))
                        {
                            int oldQty = int.Parse(qtys[orderItemId].ToString());
                            qtys.Remove(orderItemId);
                            qtys.Add(orderItemId, (qty + oldQty));
                            _wrapper.AuditController.OnInsert(_transformId, transaction);
                        }
                        else
                        {                        
                            // The first occurrence is stored as the original string, which is why
                            // the duplicate branch above parses it back with ToString.
                            qtys.Add(orderItemId, detailOrderQty);
                            _wrapper.AuditController.OnInsert(_transformId, transaction);
                        }  
                    }
                    else
                    {
                        throw new Exception("Qty could not be parsed to an int.");
                    }              
                }                
            }
            catch (Exception ex)
            {
                _wrapper.LogError(transaction, ex, "Error whilst processing Credit Memo Item. The Item record will be discarded.");
                // For FailTransform and IgnoreErrorAndIgnoreTransaction the exception is rethrown
                // into CreateEntry's catch, where the header-level action decides the outcome.
                // Other actions drop just this item and continue with the rest.
                switch (_errAction)
                {
                    case eTransformErrorAction.IgnoreErrorAndIgnoreTransaction:
                    case eTransformErrorAction.FailTransform:
                        throw;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Returns "" when the field is absent or unset, so callers compare against "" rather than
        /// checking for null.
        /// </summary>
        private string GetFieldValuesOrEmptyString(string fieldname, Transaction transaction)
        {
            if (transaction.HasField(fieldname) && transaction.IsFieldSet(fieldname))
                return transaction.GetValue(fieldname).ToString();
            return "";
        }

        private void CacheTransactionFields(Transaction transaction)
        {

        }

        private void DisposeObj(IDisposable obj)
        {
            if (obj != null)
            {
                obj.Dispose();
                obj = null;
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Standard dispose pattern; Dispose(bool) has no body, so this call and the finalizer
        /// release nothing held by this class.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {

        }

        ~PushDataCreditMemo()
        {
            Dispose(false);
        }

        #endregion


    }
}
