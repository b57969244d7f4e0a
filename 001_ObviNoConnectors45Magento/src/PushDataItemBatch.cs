/*
 * Sends all ItemBatch product records to Magento in one mass update call, then reconciles the
 * response against each record. In the first pass, CreateTransactions turns each record and its
 * ItemBatchTierPrice and ItemBatchGroupPrice children into a dictionary appended to
 * _MassUpdateRecords. Meanwhile _productFields accumulates every settable field name seen. A mode
 * derived from the update flags is sent to MassUpdater together with the records, that field list
 * and BATCH_SIZE. The second pass rewinds the iterator and matches each record's sku against the
 * parsed response to log errors or warnings, audit inserts and updates, and write back product_id.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using Realisable.Utils;
using Realisable.Data.Transform;
using Realisable.Utils.Enums;
using Realisable.Utils.DTO;
using Realisable.JobDefinition.DTO;
using Realisable.Data;
using Realisable.Resources;
using LogError = Realisable.Log;
using CookComputing.XmlRpc;

namespace ObviNo.Connectors45.Magento
{
    class PushDataItemBatch : IImportProcess
    {
        /// <summary>
        /// Field that CreateEntry requires in the accumulated field list and that the second pass
        /// matches against response entries.
        /// </summary>
        private const string SKU_FIELD = "sku";
        /// <summary>
        /// Field that receives the id from the response; it is written only when the record defines
        /// it.
        /// </summary>
        private const string PRODUCT_ID_FIELD = "product_id";
        private const int BATCH_SIZE = 2000;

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
        /// Transaction Iterator
        /// Provides access to the transform store for reading and writing.
        /// </summary>
        TransactionIterator _iterator;
        /// <summary>
        /// ImportWrapper, provides helper functions for transform operations re: setting field values, determining length/type checks, etc.
        /// </summary>
        ImportHelper _wrapper;

        eERPUpdateOperation _updateOp;
        SystemConnectorDTO _system;

        ITransformAuditController _auditController;

        /// <summary>
        /// Both lists are reset at the start of each CreateEntry and filled by the detail methods,
        /// so they only ever hold the current product's prices.
        /// </summary>
        List<ProductTierPrice> _tierPrices;
        List<ProductGroupPrice> _groupPrices;

        private Client _client = new Client();

        /// <summary>
        /// Union of the settable field names across all records read so far. It supplies both the
        /// keys of each record dictionary and the field list sent to MassUpdater.
        /// </summary>
        private List<string> _productFields = new List<string>();
        /// <summary>
        /// Overwritten from the first tier price row of each product that has any. It then serves
        /// as the key set for every tier price of that product.
        /// </summary>
        private List<string> _productTierPriceFields = new List<string>();
        /// <summary>
        /// Overwritten from the first group price row of each product that has any, and used as the
        /// key set for that product's group prices.
        /// </summary>
        private List<string> _productGroupPriceFields = new List<string>();

        /// <summary>
        /// One dictionary per record that CreateEntry accepted. Records rejected there never reach
        /// Magento and later fail matching with a no-response error.
        /// </summary>
        private List<Dictionary<string, object>> _MassUpdateRecords = new List<Dictionary<string, object>>();

        /// <summary>
        /// Initialise instance of PushDataItemBatch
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
            _transformId = transformId;
            _iterator = iterator;
            _updateOp = updateOperation;
            _errAction = errorAction;
            _wrapper = wrapper;
            _system = system;
            _auditController = auditController;

            // Connecting during Initialise means a connection failure is raised before any record
            // is read.
            _client.ConnectToMagento(system);
        }

        /// <summary>
        /// Iterate through the ItemBatch records and process transactions.
        /// </summary>
        public void CreateTransactions()
        {
            TraceWriter.Write("CreateTransactions() - START");
            if (!_iterator.EOF)
            {
                int recordCount = 0;

                while (_iterator.Read())
                {
                    Transaction transaction = _iterator.Item();

                    if (recordCount == 0)
                    {
                        // The first record seeds the field list. The structure check comes after
                        // it and throws out of CreateTransactions, bypassing the error action.
                        _productFields = CacheTransactionFields(transaction);

                        if (transaction.TransactionId != "ItemBatch")
                        {
                            throw new Exception(
                                string.Format("Invalid Data Structure. The Item Import does not contain a [{1}] record."
                                , transaction.TransactionId
                                , "ItemBatch"));
                        }
                    }

                    // Merging each record's fields grows the union. Example: record 1 sets sku and
                    // name, and record 2 sets sku, name and price. Record 1's dictionary gets only
                    // sku and name, because it was built before price joined the list, but
                    // MassUpdater receives all three names.
                    List<string> tranFields = CacheTransactionFields(transaction);
                    foreach (string field in tranFields)
                    {
                        if (!_productFields.Contains(field))
                            _productFields.Add(field);
                    }

                    _wrapper.AuditController.OnProcess(_transformId, transaction);
                    CreateEntry(transaction);
                    recordCount++;
                }

                TraceWriter.Write("Done with CreateEntry iteration.");

                // Bitwise AND flag tests that feed the mode choice below.
                bool bAllowUpdate = (((_updateOp & eERPUpdateOperation.UpdateExisting) == eERPUpdateOperation.UpdateExisting));
                bool bAllowCreate = (((_updateOp & eERPUpdateOperation.CreateNew) == eERPUpdateOperation.CreateNew));
                bool bAllowCreateAndUpdate = bAllowCreate & bAllowUpdate;

                /* bAllowCreate = true and bAllowUpdate = false
                 * Create new only.  Do not update existing.  MagmiEcommerce does this automatically.
                 * 
                 * bAllowCreate = false and bAllowUpdate = true
                 * Update existing only.  Do not create new.
                 * 
                 * bAllowCreate = true and bAllowUpdate = true
                 * Create new if does not exist, else update existing.
                 */
                string mode;

                // With neither flag set, the method returns before contacting Magento, so every
                // record keeps only its OnProcess audit and no error is logged.
                if (bAllowCreateAndUpdate)
                {
                    mode = "create";
                }
                else if (bAllowUpdate)
                {
                    mode = "update";
                }
                else if (bAllowCreate)
                {
                    mode = "xcreate";  //Create New Only - never update existing.
                }
                else
                {
                    return; //if create and update are both false, nothing happens.
                }

                // An empty batch, such as one where every record was rejected in CreateEntry,
                // skips both the call and the second pass.
                if (_MassUpdateRecords.Count > 0)
                {
                    TraceWriter.Write("There were {0} MassUpdateRecords found.", _MassUpdateRecords.Count);
                    // Kept when MassUpdater throws, so the parsing below still has a response to
                    // read.
                    string response = "<Records></Records>";

                    // The failure is held rather than thrown so that the second pass can log it
                    // against each record individually.
                    Exception clientException = null;
                    try
                    {
                        response = _client.MassUpdater(_MassUpdateRecords, mode, _productFields.ToArray(), BATCH_SIZE);
                        TraceWriter.Write("Response from MassUpdate: {0}", response);
                    }
                    catch (Exception ex)
                    {
                        clientException = ex;

                        //specific XMLRPC error messages, based on FaultCode
                        if (ex is XmlRpcFaultException)
                        {
                            XmlRpcFaultException xre = (XmlRpcFaultException)ex;
                            // Fault codes 3 and 2 are replaced by messages explaining the setup
                            // problem. Any other fault, or any exception that is not an XML-RPC
                            // fault, keeps its own message.
                            if (xre.FaultCode == 3)
                            {
                                //Mass updater extension was not found.
                                clientException = new Exception(xre.FaultString + "\n\nMagento extension 'ObviNo_MassUpdater' not found.  This extension is either not installed or installed incorrectly.");
                            }
                            else if (xre.FaultCode == 2)
                            {
                                //Access Permssion denied for current API user to use MassUpdater.  API Role did not have rights.
                                clientException = new Exception(xre.FaultString + "\n\nPlease ensure Resouce Access is configured correctly for this API user.  You may need to switch your access to 'All' if you do not see 'MAGMI Mass Update' listed under the Catalog/Product node..");
                            }
                        }
                    }

                    // numItems keeps the original count, because matched entries are removed from
                    // recordList during the second pass.
                    List<ItemBatchRecord> recordList = Helper.ParseRecordListFromResponse(response);
                    int numItems = recordList.Count;
                    TraceWriter.Write("Response contains {0} product records.  About to re-iterate through dataset...", numItems);

                    // Rewinds so that each record read in the first pass is visited again for
                    // reconciliation.
                    _iterator.MoveFirst();

                    while (_iterator.Read())
                    {
                        Transaction transaction = _iterator.Item();

                        try
                        {
                            // With a stored client failure, every record throws its message, so
                            // each record is logged, and HaltProcess stops at the first.
                            if (clientException != null)
                                throw new Exception(clientException.Message);

                            string product_sku;

                            // Records whose sku cannot be set skip matching entirely and get no
                            // insert, update or error entry.
                            if (_wrapper.CanFieldBeSet(transaction, SKU_FIELD))
                            {
                                product_sku = (transaction.GetValue(SKU_FIELD)).ToString();
                                bool found = false;
                                // Linear scan for the first entry with an equal sku. Removing
                                // matches shrinks recordList while the bound stays numItems, so
                                // the i < recordList.Count guard catches indexes past the end. For
                                // example, with numItems 3 after one removal, i = 2 is out of
                                // range and is only traced.
                                for (int i=0; i < numItems; i++)
                                {
                                    if (i < recordList.Count)
                                    {
                                        if (recordList[i].sku == product_sku)
                                        {
                                            found = true;
                                            // An error entry throws before RemoveAt, so it stays
                                            // in the list. A warning is reported through OnWarning
                                            // instead of an insert or update audit. Otherwise,
                                            // isNew from the response picks OnInsert or OnUpdate.
                                            if (!string.IsNullOrEmpty(recordList[i].error))
                                            {
                                                throw new Exception(recordList[i].error + " - " + recordList[i].sku);
                                            }
                                            else if (!string.IsNullOrEmpty(recordList[i].warning))
                                            {
                                                LogError.ErrorEntry errorEntry = new LogError.ErrorEntry();
                                                errorEntry.ErrorReason = recordList[i].warning;
                                                List<LogError.ErrorEntry> errorEntryList = new List<LogError.ErrorEntry>();
                                                errorEntryList.Add(errorEntry);
                                                _wrapper.AuditController.OnWarning(_transformId, errorEntryList, transaction);
                                            }
                                            else
                                            {
                                                if (recordList[i].isNew)
                                                {
                                                    _auditController.OnInsert(_transformId, transaction);
                                                }
                                                else
                                                {
                                                    _auditController.OnUpdate(_transformId, transaction);
                                                }

                                            }

                                            // Reached for warnings and successes. The returned id
                                            // is written only when the record defines product_id.
                                            if (transaction.HasField(PRODUCT_ID_FIELD))
                                            {
                                                transaction.SetFieldValue(PRODUCT_ID_FIELD, recordList[i].id, true);
                                            }

                                            // Removing the match means two records with the same
                                            // sku pair with successive response entries, in order.
                                            recordList.RemoveAt(i);

                                            break;
                                        }
                                    }
                                    else
                                    {
                                        TraceWriter.Write("recordList[{0}] == null.  Sku: {1}", i, product_sku);
                                    }
                                }
                                // No matching entry means the response held nothing for this sku,
                                // which is treated as an error.
                                if (!found)
                                {
                                    TraceWriter.Write("Finished iterating through response for product: " + product_sku);
                                    throw new Exception("No Magento response for product sku: " + product_sku);
                                }
                            }
                        }
                        catch (Exception ex)
                        {

                            // Only the message is logged here. HaltProcess rethrows and ends the
                            // run; every other action moves on to the next record.
                            _wrapper.LogError(transaction, ex.Message);
                            switch (_errAction)
                            {
                                case eTransformErrorAction.HaltProcess:
                                    throw;
                                case eTransformErrorAction.LogErrorAndContinueTransform:
                                    break;
                                case eTransformErrorAction.ReattemptTransaction:
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    TraceWriter.Write("Done iterating...");
                }
                else
                {
                    TraceWriter.WriteError("There were no records to process.");
                }
            }

            
        }

        /// <summary>
        /// Create a Magento product and add a line to the record.
        /// </summary>
        /// <param name="transaction">An item to be imported to Magento.</param>
        private void CreateEntry(Transaction transaction)
        {
            // Fresh lists per product, so price rows from the previous record never leak into this
            // one.
            _tierPrices = new List<ProductTierPrice>();
            _groupPrices = new List<ProductGroupPrice>();

            try
            {
                // Tested against the accumulated field list, not this record. Once any earlier
                // record has set sku, a record without it still passes this check.
                if (_productFields.Contains(SKU_FIELD))
                {
                    //Product_Tier_Price is an array, and should only HAVE Tier_Price records.
                    if (_iterator.MoveChild("ItemBatchTierPrice"))
                    {
                        // MoveChild has stepped the shared iterator into the tier price rows, and
                        // the first row's fields become the tier price key set. MoveParent returns
                        // afterwards; if a detail method rethrows, the finally block moves the
                        // iterator back up instead.
                        int detailCount = 0;

                        while (_iterator.Read())
                        {
                            if (detailCount == 0)
                            {
                                _productTierPriceFields = CacheTransactionFields(_iterator.Item());
                            }
                            detailCount++;

                            CreateDetailEntryTierPrices(_iterator.Item());
                        }

                        _iterator.MoveParent();
                    }

                    //Product_Group_Price is an array, and should only HAVE Group_Price records.
                    if (_iterator.MoveChild("ItemBatchGroupPrice"))
                    {
                        // Same pattern for group price rows, which have their own key set.
                        int detailCount = 0;

                        while (_iterator.Read())
                        {
                            if (detailCount == 0)
                            {
                                _productGroupPriceFields = CacheTransactionFields(_iterator.Item());
                            }
                            detailCount++;

                            CreateDetailEntryGroupPrices(_iterator.Item());
                        }

                        _iterator.MoveParent();
                    }

                   

                    // Keys come from the accumulated field list, and each value is converted with
                    // ToString.
                    Dictionary<string, object> data = new Dictionary<string, object>();

                    foreach (string field in _productFields)
                    {
                        data.Add(field, (transaction.GetValue(field)).ToString());
                    }

                    // TierPrices and GroupPrices are added only when the product has rows. Each
                    // row becomes a dictionary keyed by the cached field names, with values taken
                    // from Helper.GetValue.
                    if (_tierPrices.Count > 0)
                    {
                        List<Dictionary<string, string>> magentoTierPrices = new List<Dictionary<string, string>>();
                        foreach (ProductTierPrice priceRecord in _tierPrices)
                        {
                            Dictionary<string, string> tierPrice = new Dictionary<string, string>();
                            foreach (string field in _productTierPriceFields)
                            {
                                tierPrice.Add(field, Helper.GetValue(priceRecord, field));
                            }
                            magentoTierPrices.Add(tierPrice);
                        }
                        data.Add("TierPrices", magentoTierPrices);
                    }
                    if (_groupPrices.Count > 0)
                    {
                        List<Dictionary<string, string>> magentoGroupPrices = new List<Dictionary<string, string>>();
                        foreach (ProductGroupPrice priceRecord in _groupPrices)
                        {
                            Dictionary<string, string> groupPrice = new Dictionary<string, string>();
                            foreach (string field in _productGroupPriceFields)
                            {
                                groupPrice.Add(field, Helper.GetValue(priceRecord, field));
                            }
                            magentoGroupPrices.Add(groupPrice);
                        }
                        data.Add("GroupPrices", magentoGroupPrices);
                    }

                    // Only records that reach this point are sent to Magento.
                    _MassUpdateRecords.Add(data);
                 

                }
                else
                {
                    throw new Exception("sku is not set.");
                }
            }
            catch (Exception ex)
            {
                // Only HaltProcess rethrows. The other actions log and leave the record out of
                // _MassUpdateRecords, so if the record has a sku, the second pass later reports it
                // as having no Magento response.
                switch (_errAction)
                {
                    case eTransformErrorAction.HaltProcess:
                        _wrapper.LogError(transaction, ex, "Error whilst processing Product record. The entry will be discarded.");
                        throw;
                    case eTransformErrorAction.ReattemptTransaction:
                        _wrapper.LogError(transaction, ex, "Error whilst processing Product record. The entry will be attempt resave.");
                        break;
                    case eTransformErrorAction.LogErrorAndContinueTransform:
                        _wrapper.LogError(transaction, ex, "Error whilst processing Product record. The entry will be discarded.");
                        break;
                    default:
                        break;
                }
            }
            finally
            {
                // If we are not on the master item batch record move back up
                if (_iterator.Item().TransactionId != "ItemBatch")
                    _iterator.MoveParent();
            }
        }

        /// <summary>
        /// Create a Magento detail
        /// </summary>
        /// <param name="transaction">A Transaction record to be stored in the Magento detail table.</param>
        private void CreateDetailEntryTierPrices(Transaction transaction)
        {
            // Each of the four fields defaults to empty when it cannot be set, and a tier price is
            // always added; no field is required here. On an exception, HaltProcess and
            // LogErrorAndContinueTransform rethrow into CreateEntry, rejecting the product, while
            // ReattemptTransaction drops only this row.
            _wrapper.AuditController.OnProcess(_transformId, transaction);

            try
            {
                string customer_group_id = "";
                string website = "";
                string qty = "";
                string price = "";

                if (_wrapper.CanFieldBeSet(transaction, "customer_group_id"))
                {
                    customer_group_id = (transaction.GetValue("customer_group_id")).ToString();
                }
                if (_wrapper.CanFieldBeSet(transaction, "website"))
                {
                    website = (transaction.GetValue("website")).ToString();
                }
                if (_wrapper.CanFieldBeSet(transaction, "qty"))
                {
                    qty = (transaction.GetValue("qty")).ToString();
                }
                if (_wrapper.CanFieldBeSet(transaction, "price"))
                {
                    price = (transaction.GetValue("price")).ToString();
                }

                ProductTierPrice tierPrice = new ProductTierPrice();

                tierPrice.customer_group_id = customer_group_id;
                tierPrice.website = website;
                tierPrice.qty = qty;
                tierPrice.price = price;

                _tierPrices.Add(tierPrice);
            }
            catch (Exception ex)
            {
                _wrapper.LogError(transaction, ex, "Error whilst processing Item Tier Prices. The detail record will be discarded.");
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
        /// Create a Magento product group price detail
        /// </summary>
        /// <param name="transaction">A Transaction record from the transform table.</param>
        private void CreateDetailEntryGroupPrices(Transaction transaction)
        {
            // A group price is added only when both group and price are non-empty. website_id is
            // optional and left unset when empty. Rows missing either required value are skipped
            // without logging.
            _wrapper.AuditController.OnProcess(_transformId, transaction);

            try
            {
                string group = string.Empty;
                string price = string.Empty;
                string website_id = string.Empty;

                if (_wrapper.CanFieldBeSet(transaction, "group"))
                {
                    group = (transaction.GetValue("group")).ToString();
                }
                if (_wrapper.CanFieldBeSet(transaction, "price"))
                {
                    price = (transaction.GetValue("price")).ToString();
                }
                if (_wrapper.CanFieldBeSet(transaction, "website_id"))
                {
                    website_id = (transaction.GetValue("website_id")).ToString();
                }

                if (group != string.Empty && price != string.Empty)
                {
                    ProductGroupPrice groupPrice = new ProductGroupPrice()
                    {
                        group = group,
                        price = price
                    };

                    if (website_id != string.Empty)
                    {
                        groupPrice.website_id = website_id;
                    }

                    _groupPrices.Add(groupPrice);
                }
            }
            catch (Exception ex)
            {
                _wrapper.LogError(transaction, ex, "Error while processing Item Group Prices.  The detail record will be discarded.");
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
        /// Iterate the Transaction, caching each field used in the transaction
        /// </summary>
        /// <param name="trn">Transaction to cache.</param>
        private List<string> CacheTransactionFields(Transaction trn)
        {
            // Returns the names of the definition fields that ImportHelper.CanFieldBeSet accepts
            // for this record, in definition order. A null record or a null definition yields an
            // empty list.
            List<string> fieldsToSet = new List<string>();

            if (trn != null)
            {
                if (trn.Definition != null)
                {
                    foreach (Realisable.JobDefinition.TransformRecordField fld in trn.Definition)
                    {
                        if (_wrapper.CanFieldBeSet(trn, fld.Name))
                        {
                            fieldsToSet.Add(fld.Name);
                        }
                    }
                }
            }

            TraceWriter.Write("Returning fields: {0}", string.Join(", ", fieldsToSet.ToArray()));

            return fieldsToSet;
        }
    }
}
