/*
 * Sends product records from a transaction iterator to a remote XML-RPC service in one mass
 * update, then matches the per-SKU response back onto each transaction. Initialise stores the job
 * settings and connects the client. CreateTransactions first reads every top-level record,
 * widening the shared _productFields list, and has CreateEntry turn each record and its tier and
 * group price child records into a dictionary in _massUpdateRecords. It then sends all queued
 * dictionaries in a single MassUpdater call and disposes the client. Finally it rewinds the
 * iterator and audits each SKU as inserted, updated, warned or failed from the parsed response.
 */
using System;
using System.Collections.Generic;
using Realisable.Connectors;
using Realisable.Resources;
using Realisable.Data.Transform;
using Realisable.Utils.DTO;
using Realisable.JobDefinition;
using Realisable.Log;

using CookComputing.XmlRpc;

namespace ObviNo.Connectors45.Magento
{
    internal class PushDataItemBatch : IImportProcess, IDisposable
    {
        private string _transformId;
        private eTransformErrorAction _errAction;
        private TransactionIterator _iterator;
        private ImportHelper _wrapper;
        private eERPUpdateOperation _updateOp;
        private SystemConnectorDTO _system;
        private ITransformAuditController _auditController;
        /// <summary>
        /// Per-product price buffers. CreateEntry replaces both lists for each product, and the
        /// detail-entry methods fill them while the iterator is on that product's child records.
        /// </summary>
        List<ProductTierPrice> _tierPrices;
        List<ProductGroupPrice> _groupPrices;

        /// <summary>
        /// Created with the instance and connected in Initialise. After the mass update
        /// CreateTransactions disposes it and sets it to null, and DisposeObj later skips it
        /// because of its null check.
        /// </summary>
        private Client _client = new Client();

        /// <summary>
        /// The key that links a queued record to its response entry in the second pass.
        /// </summary>
        private const string SKU_FIELD = "sku";
        private const string PRODUCT_ID_FIELD = "product_id";
        /// <summary>
        /// Passed unchanged to MassUpdater together with the whole record list.
        /// </summary>
        private const int BATCH_SIZE = 2000;

        #region IImportProcess implementation

        /// <summary>
        /// Must run before CreateTransactions, because it supplies the iterator and connects
        /// _client. The helper's AuditController receives the OnProcess and OnWarning calls, while
        /// the separate auditController receives OnInsert and OnUpdate.
        /// </summary>
        public void Initialise(string transformId, TransactionIterator iterator,
            eERPUpdateOperation updateOperation, eTransformErrorAction errorAction,
            ImportHelper wrapper, SystemConnectorDTO system, ITransformAuditController auditController)

        {
            _transformId = transformId;
            _iterator = iterator;
            _updateOp = updateOperation;
            _errAction = errorAction;
            _wrapper = wrapper;
            _system = system;
            _auditController = auditController;

            this._client.Connect(system);
        }

        // http://devdocs.magento.com/codebase/api_and_extension/legacy-api/quick-start/self-hosted-web-api-quick-start-xml-rpc.html
        // http://stackoverflow.com/questions/17029720/how-to-call-xml-rpc-in-c
        public void CreateTransactions()
        {
            // With no records, nothing is sent and the client stays connected.
            if (_iterator.EOF)
            {
                return;
            }

            int pos = 0;
            while (_iterator.Read())
            {
                Transaction item = _iterator.Item();
                // Only the first record's type is checked, and it must be ItemBatch. Its settable
                // fields replace the initial empty _productFields before the check can throw.
                if (pos == 0)
                {
                    _productFields = CacheTransactionFields(item);
                    if (item.TransactionId != "ItemBatch")
                    {
                        throw new Exception("Invalid Data Structure. The Item Import does not contain a [ItemBatch] record.");
                    }
                }
                // Some fields doesn't appear in the ItemBatch record. To get around this, we use the fields that appeared 
                // in the record.
                List<string> currentFields = CacheTransactionFields(item);
                // Builds a union of field names in first-seen order and skips duplicates. For
                // example, {sku,name} followed by {sku,price} gives {sku,name,price}. CreateEntry
                // has already run for earlier records with the shorter list, so a field first seen
                // on a later record is missing from the dictionaries already queued.
                foreach (string currField in currentFields)
                {
                    if (!_productFields.Contains(currField))
                    {
                        _productFields.Add(currField);
                    }
                }
                _wrapper.AuditController.OnProcess(_transformId, item);
                // CreateEntry moves the iterator into this record's child sets and leaves it back
                // on the record, so the next Read continues at the top level.
                CreateEntry(item);
                pos++;
            }

            TraceWriter.Write("Done with CreateEntry iteration.");

            // Both flags come from the update-operation bitmask, and either or both may be set.
            bool creatingProducts = (_updateOp & eERPUpdateOperation.InsertRecords) == eERPUpdateOperation.InsertRecords;
            bool updatingProducts = (_updateOp & eERPUpdateOperation.UpdateRecords) == eERPUpdateOperation.UpdateRecords;

            // Both flags give "create", update alone gives "update" and insert alone gives
            // "xcreate". With neither flag, the method returns without sending anything.
            bool creatingAndUpdating = creatingProducts && updatingProducts;
            string updateOperation;
            if (creatingAndUpdating)
            {
                updateOperation = "create";
            }
            else
            {
                if (updatingProducts)
                {
                    updateOperation = "update";
                }
                else
                {
                    if (creatingProducts)
                    {
                        updateOperation = "xcreate";
                    }
                    else
                    {
                        // The queued records are never sent, and the client is not disposed on
                        // this path.
                        return;
                    }
                }
            }

            // Counts only records that CreateEntry accepted. If every product was rejected,
            // nothing is sent.
            if (_massUpdateRecords.Count > 0)
            {
                TraceWriter.Write(String.Format("There were {0} MassUpdateRecords found.", _massUpdateRecords.Count));

                // Default passed to the response parser when MassUpdater throws.
                string response = @"<Records></Records>";
                // The failure is kept instead of rethrown, so the second pass can log it against
                // every transaction under the configured error action.
                Exception clientException = null;
                try
                {
                    response = _client.MassUpdater(_massUpdateRecords, updateOperation, _productFields.ToArray(), BATCH_SIZE);
                    TraceWriter.Write("Response from MassUpdate: " + response);
                }
                catch (Exception ex)
                {
                    clientException = ex;
                    // Fault codes 3 and 2 are rewrapped with setup guidance appended to the fault
                    // text. Any other failure keeps its original exception.
                    if (ex is XmlRpcFaultException)
                    {
                        XmlRpcFaultException fex = (XmlRpcFaultException)ex;
                        if (fex.FaultCode == 3) //No script file exists
                        {
                            clientException = new Exception(fex.FaultString + "\n\nMagento extension 'ObviNo_MassUpdater' not found.  This extension is either not installed or installed incorrectly.");
                        }
                        else if (fex.FaultCode == 2) //Insufficent ACL rights
                        {
                            clientException = new Exception(fex.FaultString + "\n\nPlease ensure Resouce Access is configured correctly for this API user.  You may need to switch your access to 'All' if you do not see 'MAGMI Mass Update' listed under the Catalog/Product node..");
                        }
                    }
                }
                finally
                {
                    // Runs whether or not the call succeeded, so _client is null from here on.
                    this._client.Dispose();
                    this._client = null;
                }                               

                // Each parsed entry supplies the sku, id, error, warning and isNew values used in
                // the matching loop below.
                List<ItemBatchRecord> recordList = Helper.ParseRecordListFromResponse(response);
                // The count is taken once as the loop bound. Matched entries are removed as the
                // pass goes on, so the list can become shorter than this bound.
                int recordListCount = recordList.Count;
                TraceWriter.Write(String.Format("Response contains {0} product records.  About to re-iterate through dataset...", recordListCount));

                // Iterate through Transactions again to separate processed/failed records
                _iterator.MoveFirst();
                while (_iterator.Read())
                {
                    Transaction item = _iterator.Item();
                    try
                    {
                        // A failed send becomes a per-transaction error. Under Cancel, the first
                        // transaction rethrows and stops the pass.
                        if (clientException != null)
                        {
                            throw new Exception(clientException.Message);
                        }

                        // A transaction without a settable sku is skipped with no audit entry at
                        // all.
                        if (ImportHelper.CanFieldBeSet(item, SKU_FIELD))
                        {
                            string sku = item.GetValue(SKU_FIELD).ToString();

                            bool foundMatch = false;
                            // Linear search in which the first matching entry wins and is then
                            // removed. If two transactions share SKU A and the response holds two
                            // A entries, the first transaction takes the first entry and the
                            // second takes the next.
                            for (int i = 0; i < recordListCount; i++)
                            {
                                // After removals, i can reach past the shortened list. For
                                // example, with a bound of 3 and one entry already removed, i = 2
                                // falls to the trace branch below.
                                if (i < recordList.Count) //May delete records during this loop, so double check
                                {
                                    if (recordList[i].sku == sku)
                                    {
                                        foundMatch = true;

                                        // We found a response with a matching SKU
                                        // Remove it from list so it is not processed again
                                        if (!String.IsNullOrEmpty(recordList[i].error))
                                        {
                                            // The entry is removed before throwing, so a later
                                            // transaction with the same SKU cannot match it again.
                                            string error = recordList[i].error + " - " + recordList[i].sku;
                                            recordList.RemoveAt(i);
                                            throw new Exception(error);
                                        }
                                        else if (!String.IsNullOrEmpty(recordList[i].warning))
                                        {
                                            // The record wasn't processed, but no error occured
                                            // Document the warning in the Process Log
                                            ErrorEntry err = new ErrorEntry();
                                            err.ErrorReason = recordList[i].warning;
                                            List<ErrorEntry> errs = new List<ErrorEntry>();
                                            errs.Add(err);
                                            // A warning is audited only as a warning. The product
                                            // id is still written back and the entry removed
                                            // below.
                                            _wrapper.AuditController.OnWarning(_transformId, errs, item);
                                        }
                                        else
                                        {
                                            // Document whether we updated or inserted
                                            if (recordList[i].isNew)
                                            {
                                                // The response's isNew flag alone decides between
                                                // the insert and update audit.
                                                _auditController.OnInsert(_transformId, item);
                                            }
                                            else
                                            {
                                                _auditController.OnUpdate(_transformId, item);
                                            }
                                        }

                                        // Save Product Entity ID
                                        if (item.HasField(PRODUCT_ID_FIELD))
                                        {
                                            // The returned entity id is written back only when the
                                            // transaction defines product_id.
                                            item.SetFieldValue(PRODUCT_ID_FIELD, recordList[i].id, true);
                                        }

                                        // Removing the entry shortens every later search.
                                        recordList.RemoveAt(i);
                                        break;
                                    }
                                }
                                else
                                {
                                    // Only a trace message; the loop carries on to the next index.
                                    TraceWriter.Write(String.Format("recordList[{0}] == null.  Sku: {1}", i, sku));
                                }
                            }
                            // A SKU with no remaining response entry is treated as a failure for
                            // this transaction.
                            if (!foundMatch)
                            {
                                TraceWriter.Write("Finished iterating through response for product: [" + sku + "]");
                                throw new Exception("No Magento response for product sku: [" + sku + "]");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                         // Document the error in the Process Log
                         this._wrapper.LogError(item, ex.Message);
                         // The error is already logged above. Cancel rethrows and abandons the
                         // remaining transactions, while every other action moves on to the next
                         // one.
                         switch (_errAction)
                         {
                            case eTransformErrorAction.Cancel:
                                throw;
                             case eTransformErrorAction.Discard:
                             case eTransformErrorAction.Resave:
                             default:
                                 // do nothing, continue
                                 break;
                         }
                    }
                }

                TraceWriter.Write("Done iterating...");
            }
            else
            {
            // Also reached when the input had records but CreateEntry rejected all of them.
            TraceWriter.WriteError("There were no records to process.");
            }            
        }

        #endregion

        /// <summary>
        /// Holds the union of settable top-level field names. The same list is sent to MassUpdater
        /// as the field list and decides which keys each queued dictionary gets.
        /// </summary>
        private List<string> _productFields = new List<string>();  // universal list
        /// <summary>
        /// Taken from the first tier-price child of a product and used as the keys of every
        /// tier-price dictionary. A product with no tier children leaves the previous product's
        /// list in place.
        /// </summary>
        private List<string> _productTierPriceFields = new List<string>();  // universal list
        /// <summary>
        /// Works like the tier-price field list, but for group-price children.
        /// </summary>
        private List<string> _productGroupPriceFields = new List<string>();  // universal list
        /// <summary>
        /// Holds one dictionary per accepted product, in iterator order. This is the whole payload
        /// of the mass update.
        /// </summary>
        private List<Dictionary<string, object>> _massUpdateRecords = new List<Dictionary<string, object>>();  // universal list

        #region IDisposable Members
        /// <summary>
        /// Both the Dispose call and the finalizer path dispose _client; the disposing branch adds
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
            }
            DisposeObj(_client);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs only if Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~PushDataItemBatch()
        {
            Dispose(false);
        }

        /// <summary>
        /// Setting obj to null only clears the local parameter, and the caller's field keeps its
        /// reference.
        /// </summary>
        private static void DisposeObj(IDisposable obj)
        {
            if (obj != null)
            {
                obj.Dispose();
                obj = null;
            }
        }
        #endregion

        /// <summary>
        ///  Queues the product record, with its tier and group prices, for the mass update. 
        /// </summary>
        private void CreateEntry(Transaction transaction)
        {
            // Fresh lists stop one product's prices from being carried onto the next product.
            this._tierPrices = new List<ProductTierPrice>();
            this._groupPrices = new List<ProductGroupPrice>();
            try
            {
                // Ensure the PK field is in the data stream
                if (_productFields.Contains(SKU_FIELD))
                {

                    //Collect TierPrices
                    if (_iterator.MoveChild("ItemBatchTierPrice"))
                    {
                        // The first child of the set decides the tier-price field list for this
                        // product.
                        int pos = 0;
                        while (_iterator.Read())
                        {
                            if (pos == 0)
                            {
                                _productTierPriceFields = CacheTransactionFields(_iterator.Item());
                            }
                            pos++;
                            // Each tier child record adds one entry to _tierPrices.
                            CreateDetailEntryTierPrices(_iterator.Item());
                        }
                        // Returns the iterator to the product record. If a detail method rethrows,
                        // this line is skipped and the finally block below does the move instead.
                        _iterator.MoveParent();
                    }

                    if (_iterator.MoveChild("ItemBatchGroupPrice"))
                    {
                        int pos = 0;
                        while (_iterator.Read())
                        {
                            if (pos == 0)
                            {
                                _productGroupPriceFields = CacheTransactionFields(_iterator.Item());
                            }
                            pos++;
                            CreateDetailEntryGroupPrices(_iterator.Item());
                        }
                        _iterator.MoveParent();
                    }

                    //Create record that will be passed to web service
                    System.Collections.Generic.Dictionary<string, object> data = new System.Collections.Generic.Dictionary<string, object>();
                    // Each key in the field union gets this record's value as a string. TierPrices
                    // and GroupPrices are added as nested lists only when they have entries.
                    foreach (string field in _productFields)
                    {
                        data.Add(field, transaction.GetValue(field).ToString());
                    }

                    if (_tierPrices.Count > 0)
                    {
                        System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> magentoTierPrices = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>>();

                        //Add TierPrices to array
                        foreach (ProductTierPrice priceRecord in this._tierPrices)
                        {
                            System.Collections.Generic.Dictionary<string, string> tierPrice = new System.Collections.Generic.Dictionary<string, string>();
                            foreach (string field in this._productTierPriceFields)
                            {
                                // Helper.GetValue reads the named value from the price object.
                                // Keys come from the first child's field list.
                                tierPrice.Add(field, Helper.GetValue(priceRecord, field));
                            }
                            magentoTierPrices.Add(tierPrice);
                        }

                        data.Add("TierPrices", magentoTierPrices);
                    }

                    if (_groupPrices.Count > 0)
                    {
                        System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> magentoGroupPrices = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>>();

                        //Add GroupPrices to array
                        foreach (ProductGroupPrice priceRecord in this._groupPrices)
                        {
                            System.Collections.Generic.Dictionary<string, string> groupPrice = new System.Collections.Generic.Dictionary<string, string>();
                            foreach (string field in this._productGroupPriceFields)
                            {
                                groupPrice.Add(field, Helper.GetValue(priceRecord, field));
                            }
                            magentoGroupPrices.Add(groupPrice);
                        }

                        data.Add("GroupPrices", magentoGroupPrices);
                    }

                    //Add record to list, so they can be iterated over after processing
                    this._massUpdateRecords.Add(data);
                }
                else
                {
                    // The check is against the field union, not this record. So this throws only
                    // when no record seen so far had a settable sku.
                    throw new Exception("sku is not set.");
                }
            }
            catch (Exception ex)
            {
                // On any failure the record is not queued. If the mass update still runs, the
                // second pass finds no response for this SKU and logs it again. Cancel logs and
                // rethrows; Resave and Discard only log. Any other action is swallowed.
                switch (_errAction)
                {
                    case eTransformErrorAction.Cancel:
                        this._wrapper.LogError(transaction, ex, "Error whilst processing Product record. The entry will be discarded.");
                        throw;
                    case eTransformErrorAction.Resave:
                        this._wrapper.LogError(transaction, ex, "Error whilst processing Product record. The entry will be attempt resave.");

                        break;  //No sense in re-saving as MAGMI will resave everything each time, and LIFO/LILO currently not supported
                    case eTransformErrorAction.Discard:
                        this._wrapper.LogError(transaction, ex, "Error whilst processing Product record. The entry will be discarded.");
                        break;
                }
            }
            finally
            {
                // If we are not on the master product record move back up
                if (_iterator.Item().TransactionId != "ItemBatch") _iterator.MoveParent();
            }
        }

        /// <summary>
        /// Records the child as processed and reads four optional fields, each defaulting to an
        /// empty string. Every child therefore adds one tier price, even one whose fields are all
        /// empty.
        /// </summary>
        private void CreateDetailEntryTierPrices(Transaction transaction)
        {
            this._wrapper.AuditController.OnProcess(_transformId, transaction);
            try
            {
                string customer_group_id = "";
                string website = "";
                string qty = "";
                string price = "";
                if (ImportHelper.CanFieldBeSet(transaction, "customer_group_id"))
                {
                    customer_group_id = transaction.GetValue("customer_group_id").ToString();
                }
                if (ImportHelper.CanFieldBeSet(transaction, "website"))
                {
                    website = transaction.GetValue("website").ToString();
                }
                if (ImportHelper.CanFieldBeSet(transaction, "qty"))
                {
                    qty = transaction.GetValue("qty").ToString();
                }
                if (ImportHelper.CanFieldBeSet(transaction, "price"))
                {
                    price = transaction.GetValue("price").ToString();
                }

                // Values are stored as strings exactly as read.
                ProductTierPrice tierPrice = new ProductTierPrice()
                {
                    customer_group_id = customer_group_id,
                    website = website,
                    qty = qty,
                    price = price,
                };

                this._tierPrices.Add(tierPrice);

            }
            catch (Exception ex)
            {
                // Document the error in the Process Log
                this._wrapper.LogError(transaction, ex, "Error whilst processing Item Tier Prices. The detail record will be discarded.");
                // Cancel and Discard both rethrow into CreateEntry's handler, which logs again and
                // drops the whole product. Resave drops only this child.
                switch (_errAction)
                {
                    case eTransformErrorAction.Cancel:
                    case eTransformErrorAction.Discard:
                        throw;
                    case eTransformErrorAction.Resave:
                        // do nothing, continue
                        break;
                    default:
                        // Any action not listed here turns the failure into a new exception that
                        // names the action.
                        throw new Exception("Unsupported eTransformErrorAction: " + _errAction);
                }
            }
        }

        /// <summary>
        /// Unlike tier prices, a group price is kept only when both group and price are non-empty.
        /// For example, group "1" with an empty price is silently skipped.
        /// </summary>
        private void CreateDetailEntryGroupPrices(Transaction transaction)
        {
            this._wrapper.AuditController.OnProcess(_transformId, transaction);
            try
            {
                string group = string.Empty;
                string price = string.Empty;
                string website_id = string.Empty;
                if (ImportHelper.CanFieldBeSet(transaction, "group"))
                {
                    group = transaction.GetValue("group").ToString();
                }
                if (ImportHelper.CanFieldBeSet(transaction, "price"))
                {
                    price = transaction.GetValue("price").ToString();
                }
                if (ImportHelper.CanFieldBeSet(transaction, "website_id"))
                {
                    website_id = transaction.GetValue("website_id").ToString();
                }

                // Missing fields leave string.Empty, so this test also covers fields that are
                // absent or cannot be set.
                if (group != string.Empty && price != string.Empty)
                {
                    ProductGroupPrice groupPrice = new ProductGroupPrice()
                    {
                        group = group,
                        price = price,
                    };
                    // website_id is set only when present, so the price object's own default stays
                    // otherwise.
                    if (website_id != string.Empty)
                    {
                        groupPrice.website_id = website_id;
                    }

                    this._groupPrices.Add(groupPrice);
                }

            }
            catch (Exception ex)
            {
                // Document the error in the Process Log
                this._wrapper.LogError(transaction, ex, "Error while processing Item Group Prices.  The detail record will be discarded.");
                // There is no default branch, so an action not listed here swallows the error like
                // Resave.
                switch (_errAction)
                {
                    case eTransformErrorAction.Cancel:
                    case eTransformErrorAction.Discard:
                        throw;
                    case eTransformErrorAction.Resave:
                        // do nothing, continue
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the names of fields, in Definition order, that ImportHelper allows to be set. A
        /// null transaction or a null Definition gives an empty list.
        /// </summary>
        private static List<string> CacheTransactionFields(Transaction trn)
        {
            List<String> fieldsToSet = new List<String>();
            if (trn != null)
            {
                if (trn.Definition != null)
                {
                    foreach (TransformRecordField field in trn.Definition)
                    {
                        if (ImportHelper.CanFieldBeSet(trn, field.Name))
                        {
                            fieldsToSet.Add(field.Name);
                        }
                    }
                }
            }
            return fieldsToSet;
        }
    }
}
