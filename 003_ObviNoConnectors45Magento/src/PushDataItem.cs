/*
 * Sends product records from a transaction iterator to Magento through a Client that connects
 * during Initialise. CreateTransactions requires the first top-level record to be an "Item" record
 * and hands each record to CreateEntry. CreateEntry fills a CatalogProduct from a fixed list of
 * fields and collects tier prices from "ItemTierPrice" children through CreateDetailEntry into the
 * shared _tierPrices list. It then updates the product by SKU when it exists, or creates a simple
 * product when creation is allowed, and afterwards sets stock from the Inventory and Is_In_Stock
 * fields. Failures are logged through ImportHelper and then rethrown or skipped by error action,
 * and the finally block returns the iterator to the parent level.
 */
using System;
using Realisable.Resources;
using Realisable.Data.Transform;
using Realisable.Utils.DTO;
using System.Collections.Generic;
using CookComputing.XmlRpc;

namespace ObviNo.Connectors45.Magento
{
    class PushDataItem : IImportProcess
    {
        #region Private Declarations

        private Client _client = new Client();
        /// <summary>
        /// Record type that the first top-level record must carry and that the finally block uses
        /// to tell parent records from child records.
        /// </summary>
        private const string ITEM_RECORD_ID = "Item";
        /// <summary>
        /// Name of the child record set read for tier prices.
        /// </summary>
        private const string ITEM_RECORD_DETAIL_ID = "ItemTierPrice";

        private string _transformId;
        private eTransformErrorAction _errAction;

        private TransactionIterator _iterator;
        private ImportHelper _wrapper;
        private eERPUpdateOperation _updateOp;
        private SystemConnectorDTO _system;
        private ITransformAuditController _auditController;
        /// <summary>
        /// Recreated in each CreateEntry, appended to by CreateDetailEntry and copied into
        /// item.tier_price before sending.
        /// </summary>
        List<ProductTierPrice> _tierPrices;

        #endregion

        #region IImportProcess Implementation

        public void Initialise(string transformId, TransactionIterator iterator, eERPUpdateOperation updateOperation, eTransformErrorAction errorAction, ImportHelper wrapper, SystemConnectorDTO system, ITransformAuditController auditController)
        {
            _auditController = auditController;
            _transformId = transformId;
            _iterator = iterator;
            _errAction = errorAction;
            _updateOp = updateOperation;
            _wrapper = wrapper;
            _system = system;
            // Connect runs after the settings are stored; if it throws, the exception propagates
            // to the caller.
            _client.Connect(system);
        }

        public void CreateTransactions()
        {
            if (_iterator.EOF == false)
            {

                int iRecord = 0;
                
                while (_iterator.Read())
                {
                    Transaction trn = _iterator.Item();
                    if (iRecord == 0)
                    {
                        // Receives only the first top-level record, and before its type is
                        // checked.
                        CacheTransactionFields(trn);
                        if (trn.TransactionId != ITEM_RECORD_ID)
                            throw new Exception(string.Format("Invalid Data Structure. The Item Import does not contain a [{1}] record.", trn.TransactionId, ITEM_RECORD_ID));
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
            bool recordExists=false;

            bool allowUpdate = ((_updateOp & eERPUpdateOperation.Update) == eERPUpdateOperation.Update);
            bool allowCreate = ((_updateOp & eERPUpdateOperation.Create) == eERPUpdateOperation.Create);
            // True only when both the Create and Update flags are set in _updateOp.
            bool allowCreateAndUpdate = allowCreate && allowUpdate;
            
            CatalogProduct item = new CatalogProduct();
            _tierPrices = new List<ProductTierPrice>();
            // Store_Id is read before the try block, and when it is absent "" is passed to
            // UpdateProductBySku.
            string storeId = "";

            if (transaction.HasField("Store_Id") && transaction.IsFieldSet("Store_Id"))
            {
                storeId = transaction.GetValue("Store_Id").ToString();
            }

            try
            {
                // A record without a set SKU raises "No SKU field mapped.", which is then handled
                // by the error action.
                if (transaction.HasField("SKU") && transaction.IsFieldSet("SKU"))
                {
                    item.sku = transaction.GetValue("SKU").ToString();
                    // The lookup runs only when Update is allowed; otherwise recordExists stays
                    // false and the create path is taken. Its true result is what selects the
                    // update branch.
                    if (allowUpdate) recordExists = _client.DoesItemExistBySKU(item.sku);

                    // Tier-price children are read before the field mapping, and each valid child
                    // adds one entry to _tierPrices.
                    if (_iterator.HasChild(ITEM_RECORD_DETAIL_ID))
                    {
                        if (_iterator.MoveChild(ITEM_RECORD_DETAIL_ID))
                        {
                            int detailRecord = 0;

                            while (_iterator.Read())
                            {
                                detailRecord++;
                                CreateDetailEntry(_iterator.Item());
                            }

                            _iterator.MoveParent();
                        }
                    }
                   
                    // Only these named fields are passed to SetField for the product; other fields
                    // in the record are not copied onto item here.
                    _wrapper.SetField(item, "Name", transaction);
                    _wrapper.SetField(item, "Description", transaction);
                    _wrapper.SetField(item, "Short_Description", transaction);
                    _wrapper.SetField(item, "Weight", transaction);
                    _wrapper.SetField(item, "Status", transaction);
                    _wrapper.SetField(item, "Country_Of_Manufacture", transaction);
                    _wrapper.SetField(item, "Price", transaction);                
                    _wrapper.SetField(item, "Special_Price", transaction);
                    _wrapper.SetField(item, "Cost", transaction);   
                    _wrapper.SetField(item, "MSRP_Enabled", transaction);
                    _wrapper.SetField(item, "MSRP_Display_Actual_Price_Type", transaction);
                    _wrapper.SetField(item, "MSRP", transaction);
                    _wrapper.SetField(item, "Enable_Googlecheckout", transaction);
                    _wrapper.SetField(item, "Meta_Title", transaction);
                    _wrapper.SetField(item, "Meta_Keyword", transaction);
                    _wrapper.SetField(item, "Meta_Description", transaction);
                    _wrapper.SetField(item, "Websites", transaction); 
                   
                    // With no tier-price children, or when every child was dropped, this is an
                    // empty array.
                    item.tier_price = _tierPrices.ToArray();

                    if (recordExists)
                    {
                        // A false result raises "cannot be updated" and skips the stock update and
                        // the update audit.
                        if (_client.UpdateProductBySku(item,storeId)== true)
                        {
                            if (transaction.HasField("Inventory") && transaction.IsFieldSet("Inventory"))
                            {
                                string stockLevel = transaction.GetValue("Inventory").ToString();
                                int qty;
                                // Inventory must parse as Int32: "12" gives qty 12, while "12.5"
                                // or "" fails and throws. When Is_In_Stock is also set it must
                                // parse too, and the three-argument UpdateInventory is used;
                                // otherwise only the quantity is sent.
                                if (Int32.TryParse(stockLevel, out qty))
                                {
                                    if (transaction.HasField("Is_In_Stock") && transaction.IsFieldSet("Is_In_Stock"))
                                    {
                                        string stockStatus = transaction.GetValue("Is_In_Stock").ToString();
                                        int inStock;
                                        if (Int32.TryParse(stockStatus, out inStock))
                                        {
                                            _client.UpdateInventory(item.sku, qty, inStock);
                                        }
                                        else
                                        {
                                            throw new Exception("Is_In_Stock cannot be parsed to an Int.");
                                        }
                                    }
                                    else
                                    {
                                        _client.UpdateInventory(item.sku, qty);
                                    }
                                }
                                else
                                {
                                    throw new Exception("Inventory cannot be parsed to an Int.");
                                }
                            }
                            // Audited as an update only after the product update and any stock
                            // update succeed.
                            _auditController.OnUpdate(_transformId, transaction);
                        }
                        else
                        {
                            throw new Exception("Product '" + item.sku + "' cannot be updated.");
                        }
                        
                    }
                    else
                    {
                        // When the product is not found and Create is not allowed, nothing is sent
                        // and no insert or update is audited.
                        if (allowCreate)
                        {
                            // Fixed default strings are applied only to members that are still
                            // null at this point, so values already set on item are kept.
                            if (item.tax_class_id == null)
                            {
                                item.tax_class_id = "2";
                            }

                            if (item.visibility == null)
                            {
                                item.visibility = "4";
                            }

                            if (item.status == null)
                            {
                                item.status = "1";
                            }

                            if (item.weight == null)
                            {
                                item.weight = "1";
                            }

                            string productId = _client.CreateProductSimple(item);

                            // An empty product id counts as a failed create; otherwise the id is
                            // written back when the record defines Product_Id.
                            if (productId == "")
                            {
                                throw new Exception("Product '" + item.sku + "' could not be added.");
                            }
                            else
                            {
                                // Set before the stock step, so if Inventory then fails to parse,
                                // the Retry branch audits the record as an insert.
                                newRecord = true;
                                if (transaction.HasField("Product_Id")) transaction.SetFieldValue("Product_Id", productId, true);
                            }

                            // On create only the quantity is sent; Is_In_Stock is not read on this
                            // path.
                            if (transaction.HasField("Inventory") && transaction.IsFieldSet("Inventory"))
                            {
                                string stockLevel = transaction.GetValue("Inventory").ToString();
                                int qty;
                                if (Int32.TryParse(stockLevel, out qty))
                                {
                                    _client.UpdateInventory(item.sku, qty);
                                }
                                else
                                {
                                    throw new Exception("Inventory cannot be parsed to an Int.");
                                }
                            }
                            _auditController.OnInsert(_transformId, transaction);
                        }
                    }

                }
                else
                {
                    throw new Exception("No SKU field mapped.");
                }
            }
            catch (Exception ex)
            {

                // Abort logs and rethrows, which stops CreateTransactions. Retry logs and audits
                // an insert or update by newRecord without resending. Continue logs and moves to
                // the next record.
                switch (_errAction)
                {
                    case eTransformErrorAction.Abort:
                        _wrapper.LogError(transaction, ex, "Error whilst processing Product record. The entry will be discarded.");
                        throw;
                    case eTransformErrorAction.Retry:
                        _wrapper.LogError(transaction, ex, "Error whilst processing Product record. The entry will be attempt resave.");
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
                        _wrapper.LogError(transaction, ex, "Error whilst processing Product record. The entry will be discarded.");
                        break;
                }
            }
            finally
            {
                // If we are not on the master item record move back up
                if (_iterator.Item().TransactionId != ITEM_RECORD_ID) _iterator.MoveParent();
            }
        }

        /// <summary>
        /// Builds one tier price per child record. Customer_Group_Id, Website and Qty are required
        /// and each throws when missing, while Price is optional and stays "".
        /// </summary>
        private void CreateDetailEntry(Transaction transaction)
        {
            _wrapper.AuditController.OnProcess(_transformId, transaction);

            try
            {
                string custGroupId = "";
                string storeWebsite = "";
                string qty = "";
                string price = "";

                if (transaction.HasField("Customer_Group_Id") && transaction.IsFieldSet("Customer_Group_Id"))
                {
                    custGroupId = transaction.GetValue("Customer_Group_Id").ToString();

                    if (transaction.HasField("Website") && transaction.IsFieldSet("Website"))
                    {
                        storeWebsite = transaction.GetValue("Website").ToString();
                    }
                    else
                    {
                        throw new Exception("Website must be set on Tier Price");
                    }

                    
                    if (transaction.HasField("Qty") && transaction.IsFieldSet("Qty"))
                    {
                        qty = transaction.GetValue("Qty").ToString();
                    }
                    else
                    {
                        throw new Exception("Qty must be set on Tier Price");
                    }

                    if (transaction.HasField("Price") && transaction.IsFieldSet("Price"))
                    {
                        price = transaction.GetValue("Price").ToString();
                    }

                    var tierPrice = new ProductTierPrice();
                    tierPrice.customer_group_id = custGroupId;
                    tierPrice.website = storeWebsite;
                    tierPrice.qty = qty;
                    tierPrice.price = price;

                    // Appends to the list that CreateEntry copies into item.tier_price after all
                    // children are read.
                    _tierPrices.Add(tierPrice);
                }
                else
                {
                    throw new Exception("Customer_Group_Id must be set on Tier Price");
                }
            }
            catch (Exception ex)
            {
                _wrapper.LogError(transaction, ex, "Error whilst processing Item detail. The detail record will be discarded.");
                // Abort and Retry rethrow into CreateEntry's catch, which then applies the
                // item-level action; Continue drops only this tier price.
                switch (_errAction)
                {
                    case eTransformErrorAction.Abort:
                    case eTransformErrorAction.Retry:
                        throw;
                }
            }
        }

        /// <summary>
        /// Called once, with the first top-level record, before that record's type is checked.
        /// </summary>
        private void CacheTransactionFields(Transaction trn)
        {

        }
        #endregion
    }

}
