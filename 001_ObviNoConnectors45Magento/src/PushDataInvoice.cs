/*
 * Creates invoices in Magento for existing orders, one per Invoice record read from the
 * transaction iterator. Initialise stores the run settings and connects the Client.
 * CreateTransactions then walks the top-level records and hands each one to CreateEntry.
 * CreateEntry checks whether the given invoice number already exists and descends into
 * InvoiceDetail children so CreateDetailEntry can fill _item_ids with item and quantity pairs. It
 * calls CreateInvoice when no invoice exists, an order id is present and creating is allowed.
 * Failures follow the configured error action, and a finally block returns the iterator to the
 * parent level.
 */
using System;

using Realisable.Utils;
using Realisable.Data.Transform;
using Realisable.Utils.Enums;
using Realisable.Utils.DTO;
using Realisable.JobDefinition.DTO;
using Realisable.Data;
using Realisable.Resources;

using CookComputing.XmlRpc;


namespace ObviNo.Connectors45.Magento
{
    class PushDataInvoice : IImportProcess
    {
        /// <summary>
        /// Transform Id 
        /// Used by iterator for querying the transform store.
        /// </summary>
        string _transformId;
        /// <summary>
        /// Error handling to use upon error
        /// </summary>
        eTransformErrorAction _errAction;

        /// <summary>
        /// Flag set that CreateEntry tests with bitwise AND to decide whether a new invoice may be
        /// created.
        /// </summary>
        eERPUpdateOperation _updateOperation;

        /// <summary>
        /// Transaction Iterator
        /// Provides access to the transform store for reading and writing.
        /// </summary>
        TransactionIterator _iterator;

        /// <summary>
        /// ImportWrapper, provides helper functions for transform operations re: setting field values, determining length/type checks, etc.
        /// </summary>
        ImportHelper _wrapper;

        SystemConnectorDTO _system;

        ITransformAuditController _auditController;


        /// <summary>
        /// Item id to quantity map for the invoice being processed. CreateEntry replaces it with an
        /// empty struct for each record, CreateDetailEntry adds to it, and it is sent as-is to
        /// CreateInvoice.
        /// </summary>
        private XmlRpcStruct _item_ids;

        /// <summary>
        /// Created with the instance but only usable after Initialise has connected it. Both the
        /// existence lookup and invoice creation go through it.
        /// </summary>
        private Client _client = new Client();

        /// <summary>
        /// Initialise instance of PushDataInvoice
        /// </summary>
        /// <param name="transformId"></param>
        /// <param name="iterator"></param>
        /// <param name="updateOperation"></param>
        /// <param name="errorAction"></param>
        /// <param name="wrapper"></param>
        /// <param name="system"></param>
        /// <param name="auditController"></param>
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
        /// Iterate through the Invoice records and process transactions.
        /// </summary>
        public void CreateTransactions()
        {
            // An iterator already at EOF produces no work and no structure error.
            if (!_iterator.EOF)
            {
                int recordCount = 0;

                while (_iterator.Read())
                {
                    Transaction transaction = _iterator.Item();

                    // Only the first record's TransactionId is checked. If it is not Invoice, the
                    // exception leaves CreateTransactions directly, outside any error-action
                    // handling, so nothing is imported.
                    if (recordCount == 0)
                    {
                        CacheTransactionFields(transaction);

                        if (transaction.TransactionId != "Invoice")
                        {
                            throw new Exception(
                                string.Format("Invalid Data Structure. The Invoice Import does not contain a [{1}] record."
                                , transaction.TransactionId
                                , "Invoice"));
                        }
                    }

                    // The record is reported as processed before CreateEntry runs, so it is
                    // audited even when creation later fails.
                    _wrapper.AuditController.OnProcess(_transformId, transaction);
                    CreateEntry(transaction);
                    recordCount++;
                }
            }
        }

        /// <summary>
        /// Create a Magento invoice for an order.
        /// </summary>
        /// <param name="transaction">An invoice to be imported to Magento.</param>
        private void CreateEntry(Transaction transaction)
        {
            bool isNew = false;

            // Each flag is tested with bitwise AND, so an operation value carrying both
            // UpdateExisting and CreateNew sets both booleans.
            bool bAllowUpdate = (((_updateOperation & eERPUpdateOperation.UpdateExisting) == eERPUpdateOperation.UpdateExisting));
            bool bAllowCreate = (((_updateOperation & eERPUpdateOperation.CreateNew) == eERPUpdateOperation.CreateNew));

            bool bIsIncrementSet = false;
            bool bIsOrderSet = false;
            bool bInvoicePreviouslyCreated = false;

            ApplicationObject invoice = ApplicationObject.Create();
            _item_ids = new XmlRpcStruct();

            string increment_id;
            string order_id;
            string comment;
            string sendemail;

            try
            {
                // Missing and unset fields both come back as an empty string, so the emptiness
                // tests below treat them alike.
                increment_id = GetFieldValuesOrEmptyString("InvoiceNumber", transaction);
                order_id = GetFieldValuesOrEmptyString("MagentoOrderID", transaction);
                comment = GetFieldValuesOrEmptyString("Comment", transaction);
                sendemail = GetFieldValuesOrEmptyString("SendEmail", transaction);

                bIsIncrementSet = (increment_id != "");
                bIsOrderSet = (order_id != "");

                // The existence check runs whenever an invoice number is given. Otherwise
                // bInvoicePreviouslyCreated stays false, and a create is attempted whenever
                // creating is allowed.
                if (bIsIncrementSet)
                {
                    bInvoicePreviouslyCreated = _client.DoesInvoiceExist(increment_id);
                }

                //Invoice is an array, and should only HAVE invoice records.
                if (_iterator.HasChild("InvoiceDetail"))
                {
                    // MoveChild steps the shared iterator down to the detail rows, Read walks
                    // them, and MoveParent returns so the outer Read in CreateTransactions
                    // continues with the next invoice. If a detail rethrows, MoveParent is skipped
                    // and the finally block restores the level instead.
                    if (_iterator.MoveChild("InvoiceDetail"))
                    {
                        int detailCount = 0;

                        while (_iterator.Read())
                        {
                            detailCount++;

                            CreateDetailEntry(invoice, _iterator.Item());
                        }

                        _iterator.MoveParent();
                    }
                }

                // Example: an empty InvoiceNumber, a MagentoOrderID of 100 and CreateNew in the
                // operation lead to a create call. A number that already exists, or an empty order
                // id, skips creation with no insert or update audit.
                if ((!bInvoicePreviouslyCreated) && (bIsOrderSet) && bAllowCreate)
                {
                    isNew = true;

                    // The number returned by Magento replaces increment_id. It is written back
                    // only when the record defines an InvoiceNumber field.
                    increment_id = _client.CreateInvoice(order_id, _item_ids, comment, sendemail);

                    _auditController.OnInsert(_transformId, transaction);

                    if (transaction.HasField("InvoiceNumber"))
                    {
                        transaction.SetFieldValue("InvoiceNumber", increment_id, true);
                    }
                }



            }
            catch (Exception ex)
            {
                // HaltProcess logs and rethrows, so the error propagates out of CreateTransactions
                // and Process. ReattemptTransaction logs, calls invoice.Update and audits as an
                // insert or an update depending on isNew. LogErrorAndContinueTransform only logs,
                // and any other action drops the error silently and moves on to the next record.
                switch (_errAction)
                {
                    case eTransformErrorAction.HaltProcess:
                        _wrapper.LogError(transaction, ex, "Error whilst processing Invoice record. The entry will be discarded.");
                        throw;
                    case eTransformErrorAction.ReattemptTransaction:
                        _wrapper.LogError(transaction, ex, "Error whilst processing Invoice record. The entry will be attempt resave.");
                        invoice.Update();
                        if (isNew)
                        {
                            _wrapper.AuditController.OnInsert(_transformId, transaction);
                        }
                        else
                        {
                            _wrapper.AuditController.OnUpdate(_transformId, transaction);
                        }
                        break;
                    case eTransformErrorAction.LogErrorAndContinueTransform:
                        _wrapper.LogError(transaction, ex, "Error whilst processing Invoice record. The entry will be discarded.");
                        break;
                    default:
                        break;
                }
            }
            finally
            {
                // If we are not on the master invoice record move back up
                if (_iterator.Item().TransactionId != "Invoice")
                    _iterator.MoveParent();
            }
        }

        /// <summary>
        /// Adds one pair to _item_ids only when both item_id and quantity are present and set; a
        /// row missing either is ignored without logging. On an exception the row is logged.
        /// HaltProcess and LogErrorAndContinueTransform then rethrow into CreateEntry's catch,
        /// which applies the action again for the whole invoice, while ReattemptTransaction lets
        /// the remaining rows continue.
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
                        string item_id = (transaction.GetValue("item_id")).ToString();
                        string quantity = (transaction.GetValue("quantity")).ToString();

                        _item_ids.Add(item_id, quantity);
                    }
                }
            }
            catch (Exception ex)
            {
                _wrapper.LogError(transaction, ex, "Error whilst processing Invoice detail. The detail record will be discarded.");
                switch (_errAction)
                {
                    case eTransformErrorAction.HaltProcess:
                    case eTransformErrorAction.LogErrorAndContinueTransform:
                        throw;
                    case eTransformErrorAction.ReattemptTransaction:
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the field value as a string only when the field exists and is set; otherwise it
        /// returns an empty string rather than null.
        /// </summary>
        public string GetFieldValuesOrEmptyString(string fieldname, Transaction transaction)
        {
            if (transaction.HasField(fieldname) && transaction.IsFieldSet(fieldname))
            {
                return (transaction.GetValue(fieldname)).ToString();
            }
            return "";
        }

        private void CacheTransactionFields(Transaction trn)
        {

        }
    }
}
