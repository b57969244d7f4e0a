/*
 * Sends a job's product rows to Magento in one mass-update call, then records each product's
 * outcome back against its row. Initialise stores the job settings and connects the client, so it
 * must run before CreateTransactions. The first pass checks that the first row is an ItemBatch and
 * gathers the settable product fields. In that pass CreateEntry turns each product and its tier
 * and group price children into a dictionary in _MassUpdateRecords. After one MassUpdater call, a
 * second pass rewinds the iterator and matches each row to a response record by SKU. It audits the
 * row as an insert, update, warning or error, and writes the returned id into product_id.
 */
using Realisable.Connectors.Push;
using Realisable.Data.Transform;
using Realisable.JobDefinition;
using Realisable.Log;
using Realisable.Resources;
using Realisable.Utils.DTO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CookComputing.XmlRpc;

namespace ObviNo.Connectors45.Magento {
    class PushDataItemBatch : IImportProcess {
        private const String SKU_FIELD = "sku";
        private const String PRODUCT_ID_FIELD = "product_id";
        /// <summary>
        /// CreateTransactions makes a single MassUpdater call for the whole job and passes this
        /// value along with it.
        /// </summary>
        private const int BATCH_SIZE = 2000;

        // Instance variables
        private Client _client = new Client();
        private string _transformId;
        private eTransformErrorAction _errAction;
        private TransactionIterator _iterator;
        private ImportHelper _wrapper;
        private eERPUpdateOperation _updateOp;
        private SystemConnectorDTO _system;
        private ITransformAuditController _auditController;
        /// <summary>
        /// Holds every settable product field seen across rows, in first-seen order, and is also
        /// sent to MassUpdater as the field list. A record is built from the fields known when its
        /// row is read, so a field that first appears in row 3 is absent from the records of rows 1
        /// and 2.
        /// </summary>
        private List<string> _productFields = new List<string>();
        /// <summary>
        /// Holds the settable fields of the first tier price child of the latest product that had
        /// tier prices; they become the keys of every tier price dictionary for that product.
        /// </summary>
        private List<string> _productTierPriceFields = new List<string>();
        private List<string> _productGroupPriceFields = new List<string>();
        /// <summary>
        /// Holds one dictionary per product that got through CreateEntry, in row order; it only
        /// grows and is sent whole to MassUpdater.
        /// </summary>
        private List<Dictionary<string, object>> _MassUpdateRecords = new List<Dictionary<string, object>>();
        /// <summary>
        /// Rebuilt empty by CreateEntry for each product and filled by the detail methods, which
        /// rely on that reset having just run.
        /// </summary>
        private List<ProductTierPrice> _tierPrices;
        private List<ProductGroupPrice> _groupPrices;

        /// <summary>
        /// Called by the framework to initialise an import process, a number of parameters are passed in that the implementation
        /// must use correctly
        /// </summary>
        /// <param name="transformId">The id of this transform</param>
        /// <param name="iterator">The iterator to use to (as the name suggests) iterate through the records in the import</param>
        /// <param name="updateOperation">The current tranform update operation (create/update/create & update) the transform
        /// is running with</param>
        /// <param name="errorAction">The current error action the transform should run with</param>
        /// <param name="wrapper">A helper wrapper object that facilitates communication back to SyncManager.  This instance should always be used to call back
        /// to SyncManager</param>
        /// <param name="system">Registration information about the System Connector that is running the jobs</param>
        public void Initialise(string transformId, TransactionIterator iterator, eERPUpdateOperation updateOperation,
            eTransformErrorAction errorAction, ImportHelper wrapper, SystemConnectorDTO system, ITransformAuditController auditController) {
            _transformId = transformId;
            _iterator = iterator;
            _updateOp = updateOperation;
            _errAction = errorAction;
            _wrapper = wrapper;
            _system = system;
            _auditController = auditController;

            _client.ConnectToMagento(system);
        }

        /// <summary>
        /// Creates transactions and passes them to the SyncManager database
        /// </summary>
        public void CreateTransactions() {
            TraceWriter.Write("CreateTransactions() - START");
            // An empty iterator sends nothing and audits nothing.
            if (!_iterator.EOF) {
                int counter = 0;

                // Mass update magento product items in batches because updates sent one by one take very long due to overhead
                while (_iterator.Read()) {
                    Transaction transaction = _iterator.Item();
                    if (counter == 0) {
                        // The first row's fields are cached before its type is checked. If that
                        // row is not an ItemBatch, the exception below stops the job whatever the
                        // error action, because it is thrown outside CreateEntry's handler.
                        _productFields = CacheTransactionFields(transaction);
                        if (transaction.TransactionId != "ItemBatch") {
                            throw new Exception(String.Format("Invalid Data Structure. The Item Import does not contain a [{1}] record.", transaction.TransactionId, "ItemBatch"));
                        }
                    }

                    // Later rows append any new settable fields; for example, a first row with
                    // [sku, name] and a second with [sku, price] give [sku, name, price].
                    foreach (string field in CacheTransactionFields(transaction)) {
                        if (!_productFields.Contains(field))
                            _productFields.Add(field);
                    }

                    // Each row is audited as processed before it is built, including rows that
                    // CreateEntry then rejects.
                    _wrapper.AuditController.OnProcess(_transformId, transaction);
                    CreateEntry(transaction);
                    counter++;
                }
                TraceWriter.Write("Done with CreateEntry iteration.");

                // CREATE and UPDATE together give "create", UPDATE alone gives "update" and CREATE
                // alone gives "xcreate". With neither flag the method returns after the first
                // pass, so the built records are never sent and no row gets an insert or update
                // audit.
                bool doCreate = (_updateOp & eERPUpdateOperation.CREATE) == eERPUpdateOperation.CREATE;
                bool doUpdate = (_updateOp & eERPUpdateOperation.UPDATE) == eERPUpdateOperation.UPDATE;

                string updateMode;
                if (doCreate && doUpdate)
                    updateMode = "create";
                else if (doUpdate)
                    updateMode = "update";
                else if (doCreate)
                    updateMode = "xcreate";
                else
                    return;

                if (_MassUpdateRecords.Count > 0) { 
                    TraceWriter.Write(String.Format("There were {0} MassUpdateRecords found.", _MassUpdateRecords.Count));
                    // Stays the response when MassUpdater throws, so the second pass still runs
                    // and logs the stored server error against each row.
                    string response = "<Records></Records>";
                    Exception serverException = null;
                    try {
                        response = _client.MassUpdater(_MassUpdateRecords, updateMode, _productFields.ToArray(), BATCH_SIZE);
                        TraceWriter.Write(String.Format("Response from MassUpdate: {0}", response));
                    } catch (Exception ex) {
                        // The failure is stored rather than thrown so the second pass can log it
                        // per row. Fault codes 3 and 2 get an explanatory message appended, and
                        // any other exception keeps its own message.
                        serverException = ex;
                        if (ex is XmlRpcFaultException) {
                            XmlRpcFaultException faultEx = (XmlRpcFaultException)ex;

                            if (faultEx.FaultCode == 3) {
                                serverException = new Exception(faultEx.FaultString + "\n\nMagento extension 'ObviNo_MassUpdater' not found.  This extension is either not installed or installed incorrectly.");
                            } else if (faultEx.FaultCode == 2) {
                                serverException = new Exception(faultEx.FaultString + "\n\nPlease ensure Resouce Access is configured correctly for this API user.  You may need to switch your access to 'All' if you do not see 'MAGMI Mass Update' listed under the Catalog/Product node..");
                            }
                        }
                    }

                    List<ItemBatchRecord> products = Helper.ParseRecordListFromResponse(response);
                    // numRecords is fixed here, while products shrinks as results are matched;
                    // that is why the loop checks i against products.Count. For 3 results with 2
                    // already removed, products.Count is 1, so i = 1 and i = 2 only write a trace
                    // line.
                    int numRecords = products.Count;
                    TraceWriter.Write(String.Format("Response contains {0} product records.  About to re-iterate through dataset...", numRecords));
                    // Rewinds to the first top-level row, so the second pass reads the same rows
                    // in the same order as the first.
                    _iterator.MoveFirst();
                    while (_iterator.Read()) {
                        Transaction transaction = _iterator.Item();
                        try {
                            // Only the message is rethrown. Under CANCEL_JOB the first row
                            // therefore stops the job; under any other action each row logs the
                            // same server error.
                            if (serverException != null)
                                throw new Exception(serverException.Message);

                            // Rows without a settable sku are passed over here, since CreateEntry
                            // already rejected them in the first pass.
                            if (_wrapper.CanFieldBeSet(transaction, SKU_FIELD)) {
                                string sku = transaction.GetValue(SKU_FIELD).ToString();
                                bool foundMatch = false;
                                for (int i = 0; i < numRecords; i++) {
                                    if (i < products.Count) {
                                        // The SKU test is an exact, case-sensitive string match,
                                        // and the first remaining result that matches is used.
                                        if (products[i].sku == sku) {
                                            foundMatch = true;

                                            // Results are tested in the order error, warning, new,
                                            // existing, so a result with a warning gets a warning
                                            // audit and neither an insert nor an update audit.
                                            if (!String.IsNullOrEmpty(products[i].error)) {
                                                Exception error = new Exception(products[i].error + " - " + products[i].sku);
                                                products.RemoveAt(i);
                                                throw error;
                                            } else if (!String.IsNullOrEmpty(products[i].warning)) {
                                                ErrorEntry warn = new ErrorEntry();
                                                warn.ErrorReason = products[i].warning;
                                                List<ErrorEntry> warnList = new List<ErrorEntry>();
                                                warnList.Add(warn);
                                                _wrapper.AuditController.OnWarning(_transformId, warnList, transaction);
                                            } else if (products[i].isNew) {
                                                _auditController.OnInsert(_transformId, transaction);
                                            } else {
                                                _auditController.OnUpdate(_transformId, transaction);
                                            }

                                            // The returned id is written only when the row's
                                            // definition has a product_id field.
                                            if (transaction.HasField(PRODUCT_ID_FIELD)) {
                                                transaction.SetFieldValue(PRODUCT_ID_FIELD, products[i].id, true);
                                            }
                                            // The matched result is removed so each one is used
                                            // only once (an error result is removed before it is
                                            // thrown). If two rows share a SKU, they match
                                            // successive results in order.
                                            products.RemoveAt(i);
                                            break;
                                        }
                                    } else {
                                        TraceWriter.Write(String.Format("recordList[{0}] == null.  Sku: {1}", i, sku));
                                    }
                                }

                                // A row with no remaining result, such as one whose record
                                // CreateEntry dropped, is logged as an error here.
                                if (!foundMatch) {
                                    TraceWriter.Write(String.Format("Finished iterating through response for product: [{0}]", sku));
                                    throw new Exception(String.Format("No Magento response for product sku: [{0}]", sku));
                                }
                            }
                        } catch (Exception ex) {
                            _wrapper.LogError(transaction, ex.Message);
                            // The error is logged in every case. Only CANCEL_JOB rethrows and
                            // stops the pass; any other action moves on to the next row.
                            switch (_errAction) {
                                case eTransformErrorAction.CANCEL_JOB:
                                    throw;
                                default:
                                    break;
                            }
                        }
                    }
                    TraceWriter.Write("Done iterating...");
                } else {
                    // Reached when rows were read but none produced a record, so nothing is sent.
                    TraceWriter.WriteError("There were no records to process.");
                }
            }
        }

        private void CreateEntry(Transaction transaction) {
            // The price lists are reset for each product, so each record carries only its own
            // children.
            _tierPrices = new List<ProductTierPrice>();
            _groupPrices = new List<ProductGroupPrice>();
            try {
                // A row without a settable "sku" is rejected, whatever the other rows hold.
                if (_wrapper.CanFieldBeSet(transaction, SKU_FIELD)) {
                    // Tier price children are read beneath this product, and the settable fields
                    // of the first child become the dictionary keys for all of them.
                    if (_iterator.MoveChild("ItemBatchTierPrice")) {
                        int counter = 0;
                        while (_iterator.Read()) {
                            if (counter == 0) {
                                _productTierPriceFields = CacheTransactionFields(_iterator.Item());
                            }
                            counter++;
                            CreateDetailEntryTierPrices(_iterator.Item());
                        }
                        _iterator.MoveParent();
                    }

                    if (_iterator.MoveChild("ItemBatchGroupPrice")) {
                        int counter = 0;
                        while (_iterator.Read()) {
                            if (counter == 0) {
                                _productGroupPriceFields = CacheTransactionFields(_iterator.Item());
                            }
                            counter++;
                            CreateDetailEntryGroupPrices(_iterator.Item());
                        }
                        _iterator.MoveParent();
                    }

                    // Each product field cached so far is copied as a string. The price lists are
                    // nested under TierPrices and GroupPrices only when non-empty, so a product
                    // without children sends neither key.
                    Dictionary<string, object> record = new Dictionary<string, object>();
                    foreach (string field in _productFields) {
                        record.Add(field, transaction.GetValue(field).ToString());
                    }
                    if (_tierPrices.Count > 0) {
                        List<Dictionary<string, string>> magentoTierPrices = new List<Dictionary<string, string>>();
                        foreach (ProductTierPrice priceRecord in _tierPrices) {
                            Dictionary<string, string> tierPrice = new Dictionary<string, string>();
                            foreach (string key in _productTierPriceFields) {
                                tierPrice.Add(key, Helper.GetValue(priceRecord, key));
                            }
                            magentoTierPrices.Add(tierPrice);
                        }
                        record.Add("TierPrices", magentoTierPrices);
                    }

                    if (_groupPrices.Count > 0) {
                        List<Dictionary<string, string>> magentoGroupPrices = new List<Dictionary<string, string>>();
                        foreach (ProductGroupPrice priceRecord in _groupPrices) {
                            Dictionary<string, string> groupPrice = new Dictionary<string, string>();
                            foreach (string key in _productGroupPriceFields) {
                                groupPrice.Add(key, Helper.GetValue(priceRecord, key));
                            }
                            magentoGroupPrices.Add(groupPrice);
                        }
                        record.Add("GroupPrices", magentoGroupPrices);
                    }

                    // Only a record that gets this far is sent; an exception anywhere above leaves
                    // the product out of the batch.
                    _MassUpdateRecords.Add(record);
                }
                else
                    throw new Exception("sku is not set.");
            }
            catch (Exception ex) {
                // CANCEL_JOB logs and rethrows, which ends the first pass. RESAVE_ERROR and
                // CONTINUE_WITH_ERROR only log, and under both the product stays out of
                // _MassUpdateRecords.
                switch (_errAction) {
                    case eTransformErrorAction.CANCEL_JOB:
                        _wrapper.LogError(transaction, ex, "Error whilst processing Product record. The entry will be discarded.");
                        throw;
                    case eTransformErrorAction.RESAVE_ERROR:
                        _wrapper.LogError(transaction, ex, "Error whilst processing Product record. The entry will be attempt resave.");
                        break;
                    case eTransformErrorAction.CONTINUE_WITH_ERROR:
                        _wrapper.LogError(transaction, ex, "Error whilst processing Product record. The entry will be discarded.");
                        break;
                }
            }
            finally {
                // A failed price row can leave the iterator on a child record, so step back to
                // the product level before the outer loop reads on.
                if (_iterator.Item().TransactionId != "ItemBatch") {
                    _iterator.MoveParent();
                }
            }
        }

        /// <summary>
        /// This method is called to create a tier prices detail (child of transaction) transaction
        /// </summary>
        /// <param name="transaction">A ProductTierPrice transaction that comes directly from the syncmanager transformed
        /// instance document</param>
        private void CreateDetailEntryTierPrices(Transaction transaction) {
            _wrapper.AuditController.OnProcess(_transformId, transaction);
            try {
                String customerGroupId = "";
                // A field that cannot be set stays an empty string, so every tier price carries
                // all four values. For example, a row with only qty 5 and price 9.99 gives empty
                // customer_group_id and website.
                if (_wrapper.CanFieldBeSet(transaction, "customer_group_id")) {
                    customerGroupId = transaction.GetValue("customer_group_id").ToString();
                }
                String website = "";
                if (_wrapper.CanFieldBeSet(transaction, "website")) {
                    website = transaction.GetValue("website").ToString();
                }
                String qty = "";
                if (_wrapper.CanFieldBeSet(transaction, "qty")) {
                    qty = transaction.GetValue("qty").ToString();
                }
                String price = "";
                if (_wrapper.CanFieldBeSet(transaction, "price")) {
                    price = transaction.GetValue("price").ToString();
                }

                ProductTierPrice tierPrice = new ProductTierPrice();
                tierPrice.customer_group_id = customerGroupId;
                tierPrice.website = website;
                tierPrice.qty = qty;
                tierPrice.price = price;
                _tierPrices.Add(tierPrice);
            }
            catch (Exception ex) {
                _wrapper.LogError(transaction, ex, "Error whilst processing Item Tier Prices. The detail record will be discarded.");
                // CANCEL_JOB and CONTINUE_WITH_ERROR rethrow into CreateEntry, which then drops
                // the whole product; any other action drops only this price row, and reading of
                // the other children goes on.
                switch (_errAction) {
                    case eTransformErrorAction.CANCEL_JOB:
                    case eTransformErrorAction.CONTINUE_WITH_ERROR:
                        throw;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// This method is called to create a item group prices detail (child of transaction) transaction.
        /// </summary>
        /// <param name="transaction">A ProductGroupPrice transaction that comes directly from the syncmanager transformed
        /// instance document</param>
        private void CreateDetailEntryGroupPrices(Transaction transaction) {
            _wrapper.AuditController.OnProcess(_transformId, transaction);
            try {
                String group = string.Empty;
                if (_wrapper.CanFieldBeSet(transaction, "group")) {
                    group = transaction.GetValue("group").ToString();
                }
                String price = string.Empty;
                if (_wrapper.CanFieldBeSet(transaction, "price")) {
                    price = transaction.GetValue("price").ToString();
                }
                String website_id = string.Empty;
                if (_wrapper.CanFieldBeSet(transaction, "website_id")) {
                    website_id = transaction.GetValue("website_id").ToString();
                }

                // A group price is kept only when it has both a group and a price; a row missing
                // either is skipped without an error. website_id is assigned only when it has a
                // value.
                if (group != string.Empty && price != string.Empty) {
                    ProductGroupPrice groupPrice = new ProductGroupPrice { group = group, price = price };
                    if (website_id != string.Empty) {
                        groupPrice.website_id = website_id;
                    }
                    _groupPrices.Add(groupPrice);
                }
            }
            catch (Exception ex) {
                _wrapper.LogError(transaction, ex, "Error while processing Item Group Prices.  The detail record will be discarded.");
                // As with tier prices, a rethrow here makes CreateEntry drop the whole product.
                switch (_errAction) {
                    case eTransformErrorAction.CANCEL_JOB:
                    case eTransformErrorAction.CONTINUE_WITH_ERROR:
                        throw;
                    default:
                        break;
                }
            }
        }

        private List<string> CacheTransactionFields(Transaction trn) {
            List<string> fieldsToSet = new List<string>();
            // A null transaction or definition yields an empty list. Otherwise names follow the
            // definition's order and include only fields the helper reports as settable.
            if (trn != null) {
                if (trn.Definition != null) {
                    foreach (TransformRecordField field in trn.Definition) {
                        if (_wrapper.CanFieldBeSet(trn, field.Name)) {
                            fieldsToSet.Add(field.Name);
                        }
                    }
                }
            }
            TraceWriter.Write(String.Format("Returning fields: {0}", String.Join(", ", fieldsToSet.ToArray())));
            return fieldsToSet;
        }
    }
}
