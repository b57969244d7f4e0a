/*
 * Pushes invoice records to Magento through the Client wrapper, with one create call per invoice
 * header. Initialise stores the run settings and connects the client, so it must run before
 * CreateTransactions. CreateTransactions reads header records from the iterator, checks that the
 * first one is an Invoice record, audits each and passes it to CreateEntry. CreateEntry gathers
 * the InvoiceDetail children into the shared _item_ids struct through CreateDetailEntry, then
 * creates the invoice only when none exists, a Magento order id is present and the update
 * operation allows creation. The main path has no update call for an invoice that already exists.
 */
using CookComputing.XmlRpc;
using Realisable.Data.Transform;
using Realisable.Resources;
using Realisable.Utils.DTO;
using System;
using System.Web;

namespace ObviNo.Connectors45.Magento
{
    class PushDataInvoice : IImportProcess
    {
        /// <summary>
        /// Connected in Initialise; every Client call below depends on that connection.
        /// </summary>
        Client _client = new Client();
        string _transformId;
        eTransformErrorAction _errAction;
        eERPUpdateOperation _updateOperation;
        TransactionIterator _iterator;
        ImportHelper _wrapper;
        SystemConnectorDTO _system;
        ITransformAuditController _auditController;

        /// <summary>
        /// Maps item id to quantity, both as strings; replaced at the start of each CreateEntry so
        /// each invoice carries only its own detail lines.
        /// </summary>
        XmlRpcStruct _item_ids;

        public void Initialise(string transformId, TransactionIterator iterator, eERPUpdateOperation updateOperation, eTransformErrorAction errorAction, ImportHelper wrapper, SystemConnectorDTO system, ITransformAuditController auditController)
        {
            _auditController = auditController;
            _transformId = transformId;
            _iterator = iterator;
            _errAction = errorAction;
            _updateOperation = updateOperation;
            _wrapper = wrapper;
            _system = system;
            _client.ConnectToMagento(system);
        }

        /// <summary>
        /// Only the first record's type is checked; later records of other types still reach
        /// CreateEntry.
        /// </summary>
        public void CreateTransactions()
        {
            if (!_iterator.EOF)
            {
                int recordCount = 0;
                while (_iterator.Read())
                {
                    Transaction trn = _iterator.Item();
                    if (recordCount == 0)
                    {
                        CacheTransactionFields(trn);
                        // The format string uses placeholder {1}, so the message names the
                        // expected Invoice type, not the type found.
                        if (trn.TransactionId != "Invoice") throw (new Exception(string.Format("Invalid Data Structure. The Invoice Import does not contain a [{1}] record.", trn.TransactionId, "Invoice")));
                    }
                    _wrapper.AuditController.OnProcess(_transformId, trn);
                    CreateEntry(trn);
                    recordCount++;
                }
            }
        }

        /// <summary>
        /// Example: a header with MagentoOrderID set, no matching invoice and two details, item 12
        /// quantity 3 and item 15 quantity 1, fills _item_ids with {12: 3, 15: 1}, which
        /// CreateInvoice receives with the comment and email flag.
        /// </summary>
        private void CreateEntry(Transaction transaction)
        {
            bool insert = false;
            bool allowUpdate = (((int)_updateOperation & (int)eERPUpdateOperation.Update) == (int)eERPUpdateOperation.Update);
            // Tests the Create bit of the flags value, so an operation combining Create and Update
            // also allows inserts.
            bool canInsert = (((int)_updateOperation & (int)eERPUpdateOperation.Create) == (int)eERPUpdateOperation.Create);
            bool recordExists = false;
            bool hasMagentoId = false;

            ApplicationObject invoice = ApplicationObject.Create();
            _item_ids = new XmlRpcStruct();

            try
            {
                // Missing or unset fields become empty strings, which the checks below treat as
                // absent.
                string invoiceNumber = GetFieldValuesOrEmptyString("InvoiceNumber", transaction);
                string order_id = GetFieldValuesOrEmptyString("MagentoOrderID", transaction);
                string comment = GetFieldValuesOrEmptyString("Comment", transaction);
                string send_email = GetFieldValuesOrEmptyString("SendEmail", transaction);

                bool invoiceNumberSet = (invoiceNumber != "");
                hasMagentoId = (order_id != "");

                if (invoiceNumberSet)
                {
                    // The existence lookup runs whenever an invoice number is supplied, so an
                    // existing invoice is not created again.
                    // Does the invoice exist
                    recordExists = _client.DoesInvoiceExist(invoiceNumber);
                }

                // Details are read before the create call because they fill _item_ids; MoveParent
                // returns the iterator to the header level so the outer loop continues with the
                // next header.
                if (_iterator.HasChild("InvoiceDetail"))
                {
                    if (_iterator.MoveChild("InvoiceDetail"))
                    {
                        int recordChildCount = 0;
                        while (_iterator.Read())
                        {
                            recordChildCount++;
                            CreateDetailEntry(invoice, _iterator.Item());
                        }
                        _iterator.MoveParent();
                    }
                }

                // With an empty invoice number the lookup is skipped and recordExists stays false,
                // so such a record is created whenever an order id is present and Create is
                // allowed.
                if (!(recordExists) && (hasMagentoId) && canInsert)
                {
                    // Set before the create call, so a failure inside CreateInvoice is still
                    // audited as an insert under ForceAndIgnoreChecksum.
                    insert = true;

                    invoiceNumber = _client.CreateInvoice(order_id, _item_ids, comment, send_email);

                    _auditController.OnInsert(_transformId, transaction);

                    // The number returned by Magento is written back only when the record has an
                    // InvoiceNumber field.
                    if (transaction.HasField("InvoiceNumber"))
                    {
                        transaction.SetFieldValue("InvoiceNumber", invoiceNumber, true);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Abort logs and rethrows, ending the run in Process; ForceAndIgnoreChecksum logs,
                // calls Update on the local ApplicationObject and audits an insert or update by
                // whether the create branch was reached; SkipErroneous only logs; any other action
                // drops the error.
                if (_errAction == eTransformErrorAction.Abort)
                {
                    _wrapper.LogError(transaction, ex, "Error whilst processing Invoice record. The entry will be discarded.");
                    throw;
                }
                else if (_errAction == eTransformErrorAction.ForceAndIgnoreChecksum)
                {
                    _wrapper.LogError(transaction, ex, "Error whilst processing Invoice record. The entry will be attempt resave.");
                    invoice.Update();
                    if (insert)
                    {
                        _wrapper.AuditController.OnInsert(_transformId, transaction);
                    }
                    else
                    {
                        _wrapper.AuditController.OnUpdate(_transformId, transaction);
                    }
                }
                else if (_errAction == eTransformErrorAction.SkipErroneous)
                {
                    _wrapper.LogError(transaction, ex, "Error whilst processing Invoice record. The entry will be discarded.");
                }
            }
            finally
            {
                // A failed detail can leave the iterator on an InvoiceDetail, so step back to the
                // header level before the outer loop reads on.
                if (_iterator.Item().TransactionId != "Invoice")
                {
                    _iterator.MoveParent();
                }
            }
        }

        /// <summary>
        /// Adds a line only when both item_id and quantity are present and set; a line missing
        /// either is skipped without an error.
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
                        string item_id = transaction.GetValue("item_id").ToString();
                        string qty = transaction.GetValue("quantity").ToString();

                        // A repeated item_id within one invoice makes Add raise an error, which
                        // the catch below handles.
                        _item_ids.Add(item_id, qty);
                    }
                }
            }
            catch (System.Exception ex)
            {
                _wrapper.LogError(transaction, ex, "Error whilst processing Invoice detail. The detail record will be discarded.");
                // Under Abort or SkipErroneous the error goes up to CreateEntry, which discards
                // the whole invoice; under other actions only this line is dropped and reading
                // continues.
                if (_errAction == eTransformErrorAction.Abort || _errAction == eTransformErrorAction.SkipErroneous)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the field's text, or an empty string when the field is absent from the record or
        /// not set.
        /// </summary>
        public string GetFieldValuesOrEmptyString(string fieldname, Transaction transaction)
        {
            if (transaction.HasField(fieldname) && transaction.IsFieldSet(fieldname))
            {
                return transaction.GetValue(fieldname).ToString();
            }
            return "";
        }

        private void CacheTransactionFields(Transaction trn)
        {
        }
    }
}
