/*
 * Pushes product records to Magento. It updates a product already found by SKU or otherwise
 * creates a simple product, and it can set the stock level. Initialise stores the run settings and
 * connects the Client, so it must precede CreateTransactions, which checks that the first record
 * is an Item, audits each record and hands it to CreateEntry. CreateEntry collects ItemTierPrice
 * child records into _tierPrices through CreateDetailEntry, copies the mapped fields onto a
 * CatalogProduct through ImportHelper.SetField, and then calls update or create on the client.
 * Failures are handled per record according to the error action, and a failing tier price can
 * discard the whole product.
 */
using CookComputing.XmlRpc;
using Realisable.Data.Transform;
using Realisable.Resources;
using Realisable.Utils.DTO;
using System;
using System.Collections.Generic;

namespace ObviNo.Connectors45.Magento
{
    class PushDataItem : IImportProcess
    {

        #region variables and constants

        private Client _client = new Client();

        /// <summary>
        /// Record type names the iterator reports for product headers and tier-price children; the
        /// header name also tells the finally block in CreateEntry whether the iterator was left on
        /// a child.
        /// </summary>
        private const string ITEM_RECORD_ID = "Item";
        private const string ITEM_RECORD_DETAIL_ID = "ItemTierPrice";

        private string _transformId;
        private eTransformErrorAction _errAction;
        private TransactionIterator _iterator;
        private ImportHelper _wrapper;
        private eERPUpdateOperation _updateOp;
        private SystemConnectorDTO _system;
        private ITransformAuditController _auditController;

        /// <summary>
        /// Tier prices for the product being processed; replaced at the start of each CreateEntry
        /// and copied into the product's tier_price array.
        /// </summary>
        private List<ProductTierPrice> _tierPrices;

        #endregion

        public void Initialise(string transformId, TransactionIterator iterator, eERPUpdateOperation updateOperation, eTransformErrorAction errorAction, ImportHelper wrapper, SystemConnectorDTO system, ITransformAuditController auditController)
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
           // Only the first record's type is checked; the {1} placeholder makes the error name the
           // expected Item type rather than the type found.
           if (!_iterator.EOF)
            {
                int recordCount = 0;
                while (_iterator.Read())
                {
                    Transaction trn = _iterator.Item();
                    if (recordCount == 0)
                    {
                        CacheTransactionFields(trn);
                        if (trn.TransactionId != ITEM_RECORD_ID) throw(new Exception(string.Format("Invalid Data Structure. The Item Import does not contain a [{1}] record.", trn.TransactionId, ITEM_RECORD_ID)));
                    }
                    _wrapper.AuditController.OnProcess(_transformId, trn);
                    CreateEntry(trn);
                    recordCount++;
                }
            }
        }

        /// <summary>
        /// Outcomes per record: no SKU throws; with the Update bit set and the SKU found, the
        /// product is updated; otherwise, with the Create bit set, it is created; with neither,
        /// nothing is written and no insert or update audit fires.
        /// </summary>
        private void CreateEntry(Transaction transaction)
        {
            bool insert = false;
            bool recordExists = false;
            bool allowUpdate = (((int)_updateOp & (int)eERPUpdateOperation.Update) == (int)eERPUpdateOperation.Update);
            bool canInsert = (((int)_updateOp & (int)eERPUpdateOperation.Create) == (int)eERPUpdateOperation.Create);

            CatalogProduct item = new CatalogProduct();
            _tierPrices = new List<ProductTierPrice>();

            // Passed only to the update call; an empty store code is sent when Store_Id is not
            // set.
            string storeCode = "";
            if (transaction.HasField("Store_Id") && transaction.IsFieldSet("Store_Id"))
            {
                storeCode = transaction.GetValue("Store_Id").ToString();
            }

            try
            {
                if (transaction.HasField("SKU") && transaction.IsFieldSet("SKU"))
                {
                    item.sku = (transaction.GetValue("SKU").ToString());
                    // Without the Update bit the existence check is skipped and recordExists stays
                    // false, so a Create-only run goes to the create branch even for a SKU that
                    // already exists.
                    if (allowUpdate)
                    {
                        recordExists = _client.DoesItemExistBySKU(item.sku);
                    }

                    // Tier prices are read before the field mapping so _tierPrices is complete
                    // when copied into item.tier_price; MoveParent puts the iterator back on the
                    // product level.
                    if (_iterator.HasChild(ITEM_RECORD_DETAIL_ID))
                    {
                        if (_iterator.MoveChild(ITEM_RECORD_DETAIL_ID))
                        {
                            int recordChildCount = 0;
                            while (_iterator.Read())
                            {
                                recordChildCount++;
                                CreateDetailEntry(_iterator.Item());
                            }
                            _iterator.MoveParent();

                        }
                    }

                    // Mapping happens before the branch below, so the update and create paths send
                    // the same mapped values.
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

                    item.tier_price = _tierPrices.ToArray();

                    if (recordExists)
                    {
                        // After a successful update, Inventory, when set, must parse as an int;
                        // Is_In_Stock, when also set, must parse too and is passed along,
                        // otherwise the quantity is sent alone. Example: Inventory "25" with
                        // Is_In_Stock "1" calls UpdateInventory(sku, 25, 1), while Inventory
                        // "25.0" throws because int.TryParse rejects decimals.
                        if (_client.UpdateProductBySku(item, storeCode))
                        {
                            if (transaction.HasField("Inventory") && transaction.IsFieldSet("Inventory"))
                            {
                                int qty;
                                if (int.TryParse(transaction.GetValue("Inventory").ToString(), out qty))
                                {
                                    if (transaction.HasField("Is_In_Stock") && transaction.IsFieldSet("Is_In_Stock"))
                                    {
                                        int inStock;
                                        if (int.TryParse(transaction.GetValue("Is_In_Stock").ToString(), out inStock))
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

                            // The update audit fires only after the inventory step, so a stock
                            // parse or inventory failure reaches the catch with the product
                            // already updated in Magento.
                            _auditController.OnUpdate(_transformId, transaction);
                        }
                        else
                        {
                            // A false return from the update is turned into an exception so the
                            // error action applies.
                            throw new Exception("Product '" + item.sku + "' cannot be updated.");
                        }
                    }
                    else if (canInsert)
                    {
                        // Fallback values fill only the properties the mapping left null, so
                        // mapped values take precedence.
                        if (item.tax_class_id == null) item.tax_class_id = "2";
                        if (item.visibility == null) item.visibility = "4";
                        if (item.status == null) item.status = "1";
                        if (item.weight == null) item.weight = "1";

                        string productId = _client.CreateProductSimple(item);

                        // An empty id from the client counts as failure; insert becomes true only
                        // after a non-empty id, so a later inventory failure under
                        // ForceAndIgnoreChecksum is audited as an insert.
                        if (productId == "")
                        {
                            throw new Exception("Product '" + item.sku + "' could not be added.");
                        }
                        else
                        {
                            insert = true;
                        }

                        // The new id is written back only when the record has a Product_Id field.
                        if (transaction.HasField("Product_Id"))
                        {
                            transaction.SetFieldValue("Product_Id", productId, true);
                        }

                        // On creation Is_In_Stock is not read; only the quantity is sent.
                        if (transaction.HasField("Inventory") && transaction.IsFieldSet("Inventory"))
                        {
                            int qty;
                            if (int.TryParse(transaction.GetValue("Inventory").ToString(), out qty))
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
                else
                {
                    throw new Exception("No SKU field mapped.");
                }
            }
            catch (System.Exception ex)
            {
                // Abort logs and rethrows, ending the run; ForceAndIgnoreChecksum logs and records
                // an insert or update audit depending on whether creation returned an id;
                // SkipErroneous only logs; any other action drops the error.
                if (_errAction == eTransformErrorAction.Abort)
                {
                    _wrapper.LogError(transaction, ex, "Error whilst processing Product record. The entry will be discarded.");
                    throw;
                }
                else if (_errAction == eTransformErrorAction.ForceAndIgnoreChecksum)
                {
                    _wrapper.LogError(transaction, ex, "Error whilst processing Product record. The entry will be attempt resave.");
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
                    _wrapper.LogError(transaction, ex, "Error whilst processing Product record. The entry will be discarded.");
                }
            }
            finally
            {
                // A failed tier price can leave the iterator on a child record, so step back to
                // the product level before the outer loop reads on.
                if (_iterator.Item().TransactionId != ITEM_RECORD_ID)
                {
                    _iterator.MoveParent();
                }
            }
        }

        /// <summary>
        /// Customer_Group_Id, Website and Qty are required and each raises an error when missing,
        /// checked in that order; Price is optional and stays an empty string. Example: group 1,
        /// website 0, qty 10 and price 9.5 add one ProductTierPrice holding those four values as
        /// strings.
        /// </summary>
        private void CreateDetailEntry(Transaction transaction)
        {
            _wrapper.AuditController.OnProcess(_transformId, transaction);

            try
            {
                string group = "";
                string website = "";
                string qty = "";
                string price = "";

                if (transaction.HasField("Customer_Group_Id") && transaction.IsFieldSet("Customer_Group_Id"))
                {
                    group = transaction.GetValue("Customer_Group_Id").ToString();
                    
                    if (transaction.HasField("Website") && transaction.IsFieldSet("Website"))
                    {
                        website = transaction.GetValue("Website").ToString();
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

                    ProductTierPrice tierPrice = new ProductTierPrice();
                    tierPrice.customer_group_id = group;
                    tierPrice.website = website;
                    tierPrice.qty = qty;
                    tierPrice.price = price;
                    _tierPrices.Add(tierPrice);
                }
                else
                {
                    throw new Exception("Customer_Group_Id must be set on Tier Price");
                }
            }
            catch (System.Exception ex)
            {
                _wrapper.LogError(transaction, ex, "Error whilst processing Item detail. The detail record will be discarded.");
                // Under Abort or SkipErroneous the error goes up to CreateEntry, which discards
                // the whole product; under other actions only this tier price is dropped and the
                // product is still sent without it.
                if (_errAction == eTransformErrorAction.Abort || _errAction == eTransformErrorAction.SkipErroneous)
                {
                    throw;
                }
            }
        }

        private void CacheTransactionFields(Transaction trn)
        {
        }
    }
}
