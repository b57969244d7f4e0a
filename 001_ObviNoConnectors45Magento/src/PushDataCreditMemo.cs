/*
 * Creates Magento credit memos from a transform's transaction iterator. CreateTransactions
 * requires the first record to be a CreditMemo record, then passes each one to CreateEntry.
 * CreateEntry reads order and amount fields and walks the CreditMemoItem children through
 * CreateDetailEntry, which merges item quantities into the shared qtys structure. It then sends
 * everything to Magento in a single client call and writes the returned id back onto the
 * transaction. The two XmlRpcStruct fields carry one memo's request data between these methods and
 * are rebuilt for every memo, so the order of calls matters. Errors are logged and handled by the
 * configured error action.
 */
using System;
using Realisable.Data.Transform;
using Realisable.Resources;
using Realisable.Utils.Helper;
using Realisable.Utils.DTO;
using Realisable.Utils.Context;
using Realisable.Log;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CookComputing.XmlRpc;

namespace ObviNo.Connectors45.Magento
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses")]
    internal class PushDataCreditMemo : IImportProcess, IDisposable
    {
        #region Declarations

        /// <summary>
        /// Connected in Initialise and disconnected in Dispose; every credit memo in the run goes
        /// through this one connection.
        /// </summary>
        private Client _client = new Client();

        private string _transformId;
        private eTransformErrorAction _errAction;
        private TransactionIterator _iterator;
        private ImportHelper _wrapper;
        private eERPUpdateOperation _updateOp;
        private SystemConnectorDTO _system;
        private ITransformAuditController _auditController;

        /// <summary>
        /// Request data for the memo being built. CreateEntry fills these fields and
        /// CreateDetailEntry adds to qtys, so they are only valid during one CreateEntry call.
        /// </summary>
        XmlRpcStruct salesOrderCreditmemoData;
        XmlRpcStruct qtys;

        #endregion

        #region IImportProcess Methods

        /// <summary>
        /// Stores the run settings and connects to Magento at once; it must run before
        /// CreateTransactions, which uses the stored iterator.
        /// </summary>
        public void Initialise(string transformId, TransactionIterator iterator,
            eERPUpdateOperation updateOperation, eTransformErrorAction errorAction, ImportHelper wrapper, SystemConnectorDTO system, ITransformAuditController auditController)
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
                var i = 0;

                while (_iterator.Read())
                {
                    var transaction = _iterator.Item();

                    // Only the first record is validated; if it is not a CreditMemo record, the
                    // exception stops the import before anything is sent.
                    if (i == 0)
                    {
                        // Validate transaction
                        CacheTransactionFields(transaction);

                        if (transaction.TransactionId != "CreditMemo")
                        {
                            throw new Exception(String.Format("Invalid Data Structure. The Credit Memo Import does not contain a [{1}] record.", transaction.TransactionId, "CreditMemo"));
                        }
                    }
                    //  Set the Transaction on the Interface Application
                    _wrapper.AuditController.OnProcess(_transformId, transaction);

                    CreateEntry(transaction);
                    i++;
                }
            }
        }

        /// <summary>
        /// Create the Magento credit memo for the transaction read
        /// </summary>
        /// <param name="transaction">The Transaction read</param>
        private void CreateEntry(Transaction transaction)
        {
            var updateOnError = (_updateOp & eERPUpdateOperation.ERPUpdateOnError) == eERPUpdateOperation.ERPUpdateOnError;

            var insertOnUpdate = (_updateOp & eERPUpdateOperation.ERPUpdateOnUpdate) == eERPUpdateOperation.ERPUpdateOnUpdate;


            var creditMemo = ApplicationObject.Create();
            var errorEntry = new ErrorEntry();

            // Fresh structures for each memo, so quantities from a previous memo cannot leak into
            // this request.
            qtys = new XmlRpcStruct();
            salesOrderCreditmemoData = new XmlRpcStruct();

            try
            {
                // Without an order id no refund is created and the record is reported as an error.
                if (transaction.HasField("Order_Id") && transaction.IsFieldSet("Order_Id"))
                {
                    //Required fields
                    var orderId = GetFieldValuesOrEmptyString("Order_Id", transaction);
                    var comment = GetFieldValuesOrEmptyString("Comment", transaction);
                    var notifyCustomer = GetFieldValuesOrEmptyString("Notify_Customer", transaction);
                    var refund = GetFieldValuesOrEmptyString("Refund", transaction);

                    //Optional fields
                    var adjustment_positive = GetFieldValuesOrEmptyString("Adjustment_Positive", transaction);
                    var adjustment_negative = GetFieldValuesOrEmptyString("Adjustment_Negative", transaction);
                    var shipping_amount = GetFieldValuesOrEmptyString("Shipping_Amount", transaction);

                    // Unmapped optional amounts are still sent, as empty strings, because the
                    // helper returns "" for absent or unset fields.
                    salesOrderCreditmemoData.Add("adjustment_positive", adjustment_positive);
                    salesOrderCreditmemoData.Add("adjustment_negative", adjustment_negative);
                    salesOrderCreditmemoData.Add("shipping_amount", shipping_amount);



                    // Only an exact "1" turns a flag on, so "true" or "yes" give 0. The comment is
                    // included only when it is non-empty and the customer is notified: Comment
                    // "Damaged", Notify_Customer "1" gives includeComment 1, but Notify_Customer
                    // "0" gives 0.
                    var notify = notifyCustomer == "1" ? 1 : 0; 
                    var includeComment = comment != "" && notify == 1 ? 1 : 0;
                    var refundToStoreCreditAmount = refund == "1" ? 1 : 0;



                    // Grab the credit memo line items
                    if (_iterator.HasChild("CreditMemoItem"))
                    {
                        if (_iterator.MoveChild("CreditMemoItem"))
                        {
                            var n = 0;

                            while (_iterator.Read())
                            {
                                n++;
                                CreateDetailEntry(creditMemo, _iterator.Item());
                            }
                            _iterator.MoveParent();
                        }
                    }
                    
                    //These need to be moved after the qty loop so we can append the items if we have any attached
                    salesOrderCreditmemoData.Add("qtys", qtys);

                    // One call per memo; Magento returns the new credit memo id.
                    string creditMemoId = _client.CreateCreditMemo(orderId, salesOrderCreditmemoData, comment, notify, includeComment, refundToStoreCreditAmount);  
            

                    // The id is written back only when the transform defines a CreditMemo_Id
                    // field.
                    if (transaction.HasField("CreditMemo_Id"))
                    {
                        transaction.SetFieldValue("CreditMemo_Id", creditMemoId, true);
                    }

                    // Set the transaction on the interface application
                    _wrapper.AuditController.OnInsert(_transformId, transaction);
                }
                else
                {
                    // A missing Order_Id is reported through the injected audit controller rather
                    // than thrown, so the error action is not applied and the memo's items are
                    // never read.
                    errorEntry.ErrorReason = "No Magento Order_Id value mapped.";
                    _auditController.OnError(_transformId, new List<ErrorEntry> { errorEntry }, transaction);
                }
            }
            catch (Exception exp)
            {
                // Also receives item errors that CreateDetailEntry rethrows under Abort or
                // Continue.
                switch (_errAction)
                {
                    case eTransformErrorAction.Abort:
                        {
                            _wrapper.LogError(transaction, exp, "The credit memo could not be processed. The entry will be discarded.");
                            throw;
                        }
                    // Calls Update on the otherwise unused application object, then marks the memo
                    // as inserted, even though no Magento credit memo was created.
                    case eTransformErrorAction.Retry:
                        {
                            _wrapper.LogError(transaction, exp, "The credit memo could encountered an error. The entry will attempt re-save.");

                            creditMemo.Update();

                            _wrapper.AuditController.OnInsert(_transformId, transaction);
                            break;
                        }
                    case eTransformErrorAction.Continue:
                        {
                            _wrapper.LogError(transaction, exp, "The credit memo could not be processed. The entry will be discarded.");
                            break;
                        }
                }
            }
            finally
            {
                // If we are not on the master credit memo record move back up
                if (_iterator.Item().TransactionId != "CreditMemo")
                    _iterator.MoveParent();
            }
        }
        /// <summary>
        /// Adds one item's quantity to qtys, keyed by Order_Item_Id. Items missing Order_Item_Id or
        /// Qty are skipped silently, with no insert reported.
        /// </summary>
        private void CreateDetailEntry(ApplicationObject creditMemo, Transaction transaction)
        {
            // Set the transaction on the Interface Application
            _wrapper.AuditController.OnProcess(_transformId, transaction);

            try
            {
                if (transaction.HasField("Order_Item_Id") && transaction.IsFieldSet("Order_Item_Id"))
                {
                    if (transaction.HasField("Qty") && transaction.IsFieldSet("Qty"))
                    {
                        var orderItemId = GetFieldValuesOrEmptyString("Order_Item_Id", transaction);
                        var qty = GetFieldValuesOrEmptyString("Qty", transaction);

                        int parsedQty;

                        // Qty must be a whole number: "2" is accepted, while "2.5" or "" throws
                        // and the item goes to the error handling below.
                        if (int.TryParse(qty, out parsedQty))
                        {
                            //Magento expects qty_id = qty
                            if (qtys.ContainsKey(orderItemId))
                            {
                                // A repeated order item id is summed into one entry. For example,
                                // item "12" with Qty 2 and then 3 ends up as 5. The stored value
                                // may be the original string or an earlier int sum, and ToString
                                // followed by int.Parse reads either.
                                int existingQty = int.Parse(qtys[orderItemId].ToString());
                                qtys.Remove(orderItemId);
                                qtys.Add(orderItemId, parsedQty + existingQty);
                                _wrapper.AuditController.OnInsert(_transformId, transaction);
                            }
                            else
                            {
                                // The first time an item id is seen, the raw Qty string is stored
                                // rather than the parsed int.
                                qtys.Add(orderItemId, qty);
                                _wrapper.AuditController.OnInsert(_transformId, transaction);
                            }
                        }
                        else
                        {
                            throw new Exception("Qty could not be parsed to an int.");
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                _wrapper.LogError(transaction, exp, "Error whilst processing Credit Memo Item. The Item record will be discarded.");
                // Abort and Continue rethrow, so CreateEntry's handler decides what happens to the
                // whole memo. Retry swallows the error, leaving the memo to be sent without this
                // item's quantity.
                switch (_errAction)
                {
                    case eTransformErrorAction.Abort:
                    case eTransformErrorAction.Continue:
                        throw;
                    case eTransformErrorAction.Retry:
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the field's value as text, or "" when the field is absent or unset, so callers
        /// never handle null for unmapped fields.
        /// </summary>
        private string GetFieldValuesOrEmptyString(string fieldname, Transaction transaction)
        {
            if (transaction.HasField(fieldname) && transaction.IsFieldSet(fieldname))
            {
                return transaction.GetValue(fieldname).ToString();
            }

            return "";
        }

        private void CacheTransactionFields(Transaction transaction)
        {
        }
        #endregion

        #region IDisposable Implementation

        private void DisposeObj(IDisposable obj)
        {
            if (obj != null)
            {
                obj.Dispose();
                obj = null;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disconnects only on an explicit Dispose and only while the client reports a connection.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_client._isConnected) _client.DisconnectFromMagento();
            }
        }

        /// <summary>
        /// Passes false, so finalization never tries to disconnect.
        /// </summary>
        ~PushDataCreditMemo()
        {
            Dispose(false);
        }
        #endregion
    }
}
