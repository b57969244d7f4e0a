/*
 * Sends invoice records from a transaction iterator to Magento through a Client that connects
 * during Initialise. CreateTransactions walks the top-level records, requiring the first one to be
 * an "Invoice" record, and hands each record to CreateEntry. CreateEntry resets _item_ids, lets
 * CreateDetailEntry fill it from the record's InvoiceDetail children, and then creates an invoice
 * for the order when the given invoice number is not found or not set and creation is allowed. The
 * new invoice number is written back into the transaction. Failures are logged through
 * ImportHelper and then rethrown, retried or skipped according to the error action.
 */
using System;
using Realisable.Resources;
using Realisable.Data.Transform;
using Realisable.Utils.DTO;
using CookComputing.XmlRpc;

namespace ObviNo.Connectors45.Magento
{
    class PushDataInvoice : IImportProcess
    {
        #region Private Declarations

        private Client _client = new Client();
        private string _transformId;
        private eTransformErrorAction _errAction;
        private TransactionIterator _iterator;
        private ImportHelper _wrapper;
        private eERPUpdateOperation _updateOperation;
        private SystemConnectorDTO _system;
        private ITransformAuditController _auditController;
        /// <summary>
        /// Maps item_id to quantity strings for the current invoice; CreateEntry replaces it and
        /// CreateDetailEntry fills it before it is passed to CreateInvoice.
        /// </summary>
        private XmlRpcStruct _item_ids;

        #endregion

        #region IImportProcess Implementation

        /// <summary>
        /// Connect runs last, after the settings are stored; if it throws, the exception propagates
        /// to the caller.
        /// </summary>
        public void Initialise(string transformId, TransactionIterator iterator, eERPUpdateOperation updateOperation, eTransformErrorAction errorAction, ImportHelper wrapper, SystemConnectorDTO system, ITransformAuditController auditController)
        {
            _auditController = auditController;
            _transformId = transformId;
            _iterator = iterator;
            _errAction = errorAction;
            _updateOperation = updateOperation;
            _wrapper = wrapper;
            _system = system;
            _client.Connect(system);
        }

        public void CreateTransactions()
        {
            // An iterator already at EOF produces no work.
            if (_iterator.EOF == false)
            {

                int iRecord = 0;

                while (_iterator.Read())
                {
                    Transaction trn = _iterator.Item();
                    // Only the first record's type is checked; later top-level records of any type
                    // still go to CreateEntry.
                    if (iRecord == 0)
                    {
                        if (trn.TransactionId != "Invoice")
                            throw new Exception("Invalid Data Structure. The " + trn.TransactionId + " Import does not contain a [Invoice] record.");
                    }

                    // Called before CreateEntry, so a record is audited as processed even when
                    // CreateEntry then fails.
                    _wrapper.AuditController.OnProcess(_transformId, trn);

                    CreateEntry(trn);

                    iRecord++;
                }
            }
        }

        #endregion

        #region Helper Methods

        private void CreateEntry(Transaction transaction)
        {
            bool newRecord = false;
            bool allowUpdate = ((_updateOperation & eERPUpdateOperation.Update) == eERPUpdateOperation.Update);
            // Flag tests on the update operation: with Create|Update both are true, and with
            // Update alone allowCreate is false, so no invoice is ever created.
            bool allowCreate = ((_updateOperation & eERPUpdateOperation.Create) == eERPUpdateOperation.Create);
            bool invoiceNumberSet = false;
            bool orderIdSet = false;

            bool exists = false;
            // This object is passed to CreateDetailEntry and has Update called on it only in the
            // Retry branch.
            ApplicationObject invoice = ApplicationObject.Create();

            // Reset for every invoice so item lines from the previous record are not sent again.
            _item_ids = new XmlRpcStruct();

            try
            {
                // Missing or unset fields come back as "", which the checks below rely on.
                string invoiceNumber = GetFieldValuesOrEmptyString("InvoiceNumber", transaction);
                string magentoOrderId = GetFieldValuesOrEmptyString("MagentoOrderID", transaction);
                string comment = GetFieldValuesOrEmptyString("Comment", transaction);
                string sendEmail = GetFieldValuesOrEmptyString("SendEmail", transaction);

                invoiceNumberSet = invoiceNumber != "";
                orderIdSet = magentoOrderId != "";

                // The existence lookup runs only when a number is given; otherwise exists stays
                // false and the record may be created.
                if(invoiceNumberSet) exists = _client.DoesInvoiceExist(invoiceNumber);
                // The iterator moves down into the detail records and back with MoveParent; if a
                // detail throws first, the finally block does the move instead.
                if (_iterator.HasChild("InvoiceDetail"))
                {
                    if (_iterator.MoveChild("InvoiceDetail")) { 
                        int detailRecord = 0;

                        while (_iterator.Read())
                        {
                            detailRecord++;
                            CreateDetailEntry(invoice, _iterator.Item());
                        }

                        _iterator.MoveParent();
                    }
                }

                // Example: InvoiceNumber unset, MagentoOrderID "1001", Create allowed, gives
                // exists false and a new invoice. An existing invoice number or an empty order id
                // sends nothing and audits neither insert nor update.
                if (exists == false && orderIdSet == true && allowCreate == true)
                {
                    newRecord = true;
                    invoiceNumber = _client.CreateInvoice(magentoOrderId, _item_ids, comment, sendEmail);
                    _auditController.OnInsert(_transformId, transaction);
                    // The returned number is written back only when the record defines an
                    // InvoiceNumber field.
                    if (transaction.HasField("InvoiceNumber")) transaction.SetFieldValue("InvoiceNumber", invoiceNumber, true);
                }
            }
            catch (Exception ex)
            {
                // Abort logs and rethrows, which stops CreateTransactions. Retry logs, calls
                // Update and audits an insert or update depending on whether newRecord was set
                // before the failure. Continue logs and moves to the next record.
                switch (_errAction)
                {
                    case eTransformErrorAction.Abort:
                        _wrapper.LogError(transaction, ex, "Error whilst processing Invoice record. The entry will be discarded.");
                        throw;
                    case eTransformErrorAction.Retry:
                        _wrapper.LogError(transaction, ex, "Error whilst processing Invoice record. The entry will be attempt resave.");
                        invoice.Update();
                        if (newRecord)
                        {
                            _wrapper.AuditController.OnInsert(_transformId, transaction);
                        }
                        else
                        {
                            _wrapper.AuditController.OnUpdate(_transformId, transaction);
                        }
                        break;
                    case eTransformErrorAction.Continue:
                        _wrapper.LogError(transaction, ex, "Error whilst processing Invoice record. The entry will be discarded.");
                        break;
                }
            }
            finally
            {
                // If we are not on the master invoice record move back up
                if (_iterator.Item().TransactionId != "Invoice") _iterator.MoveParent();
            }
        }

        /// <summary>
        /// Audits each detail as processed and adds a line only when both item_id and quantity
        /// exist and are set; a detail missing either is skipped without an error.
        /// </summary>
        private void CreateDetailEntry(ApplicationObject invoice, Transaction transaction)
        {
            _wrapper.AuditController.OnProcess(_transformId, transaction);

            try
            {
                if (transaction.HasField("item_id") && transaction.IsFieldSet("item_id"))
                {
                    if (transaction.HasField("quantity") && transaction.IsFieldSet("quantity"))
                    {
                        string itemId = transaction.GetValue("item_id").ToString();
                        string quantity = transaction.GetValue("quantity").ToString();

                        // XmlRpcStruct is a Hashtable, so a repeated item_id within one invoice
                        // makes Add throw, which is handled by the catch below.
                        _item_ids.Add(itemId, quantity);
                    }
                }
            }
            catch (Exception ex)
            {
                _wrapper.LogError(transaction, ex, "Error whilst processing Invoice detail. The detail record will be discarded.");
                // Abort and Retry rethrow into CreateEntry's catch, which then applies the
                // invoice-level action; Continue drops only this detail line.
                switch (_errAction)
                {
                    case eTransformErrorAction.Abort:
                    case eTransformErrorAction.Retry:
                        throw;
                }
            }
        }

        #endregion

        #region Static Methods
        /// <summary>
        /// Returns the field's value as a string, or "" when the field is absent or unset.
        /// </summary>
        public static string GetFieldValuesOrEmptyString(string fieldname, Transaction transaction)
        {
            if (transaction.HasField(fieldname) && transaction.IsFieldSet(fieldname))
                return transaction.GetValue(fieldname).ToString();
            else
                return "";
        }
        #endregion
    }

}
