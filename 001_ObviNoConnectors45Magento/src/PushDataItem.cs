/*
 * Creates or updates Magento simple products, one per Item record, including tier prices and stock
 * levels. CreateTransactions requires the first record to be an Item, audits each record and
 * passes it to CreateEntry. CreateEntry needs a SKU and checks whether the product exists when
 * updates are allowed. It descends into ItemTierPrice children so CreateDetailEntry can fill the
 * shared _tierPrices list, copies mapped fields onto a CatalogProduct through
 * ImportHelper.SetField, and then either updates the product by SKU or creates it and applies
 * inventory. Errors follow the configured error action, and a finally block returns the iterator
 * to the Item level.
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

namespace ObviNo.Connectors45.Magento
{
    class PushDataItem : IImportProcess
    {
        /// <summary>
        /// Expected TransactionId of top-level records. CreateEntry's finally block compares
        /// against it to decide whether the iterator must move back up.
        /// </summary>
        private const string ITEM_RECORD_ID = "Item";
        /// <summary>
        /// Name of the child record that holds tier price rows under each Item.
        /// </summary>
        private const string ITEM_RECORD_DETAIL_ID = "ItemTierPrice";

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

        /// <summary>
        /// Flag set tested with bitwise AND in CreateEntry. UpdateExisting enables the existence
        /// lookup and CreateNew enables creation.
        /// </summary>
        eERPUpdateOperation _updateOp;
        SystemConnectorDTO _system;
        ITransformAuditController _auditController;
        /// <summary>
        /// Tier prices for the product currently in CreateEntry. The list is reset there for each
        /// record and appended to by CreateDetailEntry, so rows never carry over between products.
        /// </summary>
        List<ProductTierPrice> _tierPrices;

        /// <summary>
        /// Connected in Initialise. Every lookup, update, create and inventory call in this class
        /// goes through this one client.
        /// </summary>
        private Client _client = new Client();

        /// <summary>
        /// Initialise instance of PushDataItem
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
            _updateOp = updateOperation;
            _wrapper = wrapper;
            _system = system;
            _client.ConnectToMagento(system);
        }

        /// <summary>
        /// Iterate through the Item records and process transactions.
        /// </summary>
        public void CreateTransactions()
        {
            // No records means no work and no structure error.
            if (!_iterator.EOF)
            {
                int recordCount = 0;

                while (_iterator.Read())
                {
                    Transaction transaction = _iterator.Item();

                    // Only the first record is checked. A wrong TransactionId throws straight out
                    // of CreateTransactions, bypassing the error-action handling in CreateEntry.
                    if (recordCount == 0)
                    {
                        CacheTransactionFields(transaction);

                        if (transaction.TransactionId != ITEM_RECORD_ID)
                        {
                            throw new Exception(
                                string.Format("Invalid Data Structure. The Item Import does not contain a [{1}] record."
                                , transaction.TransactionId
                                , ITEM_RECORD_ID));
                        }
                    }

                    // Audited as processed before CreateEntry runs, so records that fail are still
                    // counted as processed.
                    _wrapper.AuditController.OnProcess(_transformId, transaction);
                    CreateEntry(transaction);
                    recordCount++;
                }
            }
        }

        /// <summary>
        /// Create a Magento product and add a line to the record.
        /// </summary>
        /// <param name="transaction">An item to be imported to Magento.</param>
        private void CreateEntry(Transaction transaction)
        {
            bool isNew = false;
            bool exists = false;

            // Bitwise AND flag tests. For example, an operation with only CreateNew gives
            // bAllowUpdate false, so no existence lookup runs.
            bool bAllowUpdate = (((_updateOp & eERPUpdateOperation.UpdateExisting) == eERPUpdateOperation.UpdateExisting));
            bool bAllowCreate = (((_updateOp & eERPUpdateOperation.CreateNew) == eERPUpdateOperation.CreateNew));
            bool bAllowCreateAndUpdate = bAllowCreate & bAllowUpdate;

            

            CatalogProduct product = new CatalogProduct();
            _tierPrices = new List<ProductTierPrice>();
            string product_id;
            // Empty unless Store_Id is set. It is passed only to UpdateProductBySku, never to
            // creation.
            string store_id = "";

            if (transaction.HasField("Store_Id") && transaction.IsFieldSet("Store_Id"))
            {
                store_id = (transaction.GetValue("Store_Id")).ToString();
            }

            try
            {
                // Without a SKU that is mapped and set, the record is rejected by the exception at
                // the end, which the error action then handles.
                if (transaction.HasField("SKU") && transaction.IsFieldSet("SKU"))
                {
                    //identifier
                    product.sku = (transaction.GetValue("SKU")).ToString();

                    // The lookup runs only when updates are allowed. With CreateNew alone, exists
                    // stays false and an existing SKU goes down the create path. With
                    // UpdateExisting alone, a missing SKU matches neither branch and the record
                    // ends with no insert or update audit.
                    if (bAllowUpdate)
                    {
                        exists = _client.DoesItemExistBySKU(product.sku);
                    }


                    //Items is an array, and should only HAVE item records.
                    if (_iterator.HasChild(ITEM_RECORD_DETAIL_ID))
                    {
                        // Descends into the tier price rows with the shared iterator. MoveParent
                        // restores the Item level after a normal loop; if CreateDetailEntry
                        // rethrows, the finally block in this method does it instead.
                        if (_iterator.MoveChild(ITEM_RECORD_DETAIL_ID))
                        {
                            int detailCount = 0;

                            while (_iterator.Read())
                            {
                                detailCount++;

                                CreateDetailEntry(_iterator.Item());
                            }

                            _iterator.MoveParent();
                        }
                    }

                    #region SET FIELDS

                    _wrapper.SetField(product, "Name", transaction);
                    _wrapper.SetField(product, "Description", transaction);
                    _wrapper.SetField(product, "Short_Description", transaction);
                    _wrapper.SetField(product, "Weight", transaction);
                    _wrapper.SetField(product, "Status", transaction);
                    _wrapper.SetField(product, "Country_Of_Manufacture", transaction);

                    _wrapper.SetField(product, "Price", transaction);
                    _wrapper.SetField(product, "Special_Price", transaction);
                    _wrapper.SetField(product, "Cost", transaction);

                    _wrapper.SetField(product, "MSRP_Enabled", transaction);
                    _wrapper.SetField(product, "MSRP_Display_Actual_Price_Type", transaction);
                    _wrapper.SetField(product, "MSRP", transaction);
                    _wrapper.SetField(product, "Enable_Googlecheckout", transaction);

                    _wrapper.SetField(product, "Meta_Title", transaction);
                    _wrapper.SetField(product, "Meta_Keyword", transaction);
                    _wrapper.SetField(product, "Meta_Description", transaction);
                    _wrapper.SetField(product, "Websites", transaction);

                    // Assigned after all detail rows are read. With no rows, the product gets an
                    // empty array.
                    product.tier_price = _tierPrices.ToArray();
                    #endregion

                    if (exists)
                    {
                        // A false return is turned into an exception so the failure goes through
                        // the error-action handling below.
                        if (_client.UpdateProductBySku(product, store_id))
                        {
                            //inventory
                            if (transaction.HasField("Inventory") && transaction.IsFieldSet("Inventory"))
                            {
                                string inventory = (transaction.GetValue("Inventory")).ToString();
                                // Inventory must parse as an int: "12" gives 12, while "12.5" or
                                // text throws. Is_In_Stock is optional. When it is set it must
                                // also parse and is passed along; otherwise the two-argument
                                // overload is used.
                                if (int.TryParse(inventory, out int inventory_num))
                                {
                                    if (transaction.HasField("Is_In_Stock") && transaction.IsFieldSet("Is_In_Stock"))
                                    {
                                        string is_in_stock = (transaction.GetValue("Is_In_Stock")).ToString();
                                        if (int.TryParse(is_in_stock, out int is_in_stock_num))
                                        {
                                            _client.UpdateInventory(product.sku, inventory_num, is_in_stock_num);
                                        }
                                        else
                                        {
                                            throw new Exception("Is_In_Stock cannot be parsed to an Int.");
                                        }
                                    }
                                    else
                                    {
                                        _client.UpdateInventory(product.sku, inventory_num);
                                    }
                                }
                                else
                                {
                                    throw new Exception("Inventory cannot be parsed to an Int.");
                                }
                            }

                            // Reached only after the product update and any inventory update have
                            // succeeded.
                            _auditController.OnUpdate(_transformId, transaction);
                        }
                        else
                        {
                            throw new Exception("Product '" + product.sku + "' cannot be updated.");
                        }

                    }
                    else
                    {
                        // When the lookup found no product and creation is not allowed, the record
                        // is skipped with no audit beyond OnProcess.
                        if (bAllowCreate)
                        {
                            /* There are some required fields for every product even if they are not mapped */
                            if (product.tax_class_id == null)
                                product.tax_class_id = "2";
                            // Like tax_class_id above, each default is applied only when the
                            // mapped value is still null, so a mapped value is never overwritten.
                            if(product.visibility == null)
                                product.visibility = "4";
                            if (product.status == null)
                                product.status = "1";
                            if (product.weight == null)
                                product.weight = "1";


                            // An empty id from Magento is treated as a failure and raised as an
                            // exception.
                            product_id = _client.CreateProductSimple(product);

                            if (product_id == "")
                            {
                                throw new Exception("Product '" + product.sku + "' could not be added.");
                            }

                            // Set only after creation succeeds. If the inventory step then fails
                            // under ReattemptTransaction, the record is audited as an insert.
                            isNew = true;

                            // The new id is written back only if the record defines a Product_Id
                            // field.
                            if (transaction.HasField("Product_Id"))
                            {
                                transaction.SetFieldValue("Product_Id", product_id, true);
                            }

                            //inventory
                            if (transaction.HasField("Inventory") && transaction.IsFieldSet("Inventory"))
                            {
                                string inventory = (transaction.GetValue("Inventory")).ToString();
                                // The create path ignores Is_In_Stock and always uses the
                                // two-argument inventory call.
                                if (int.TryParse(inventory, out int inventory_num))
                                {
                                    _client.UpdateInventory(product.sku, inventory_num);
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
                // HaltProcess logs and rethrows, so the error propagates out of
                // CreateTransactions. ReattemptTransaction logs and audits as an insert or an
                // update depending on isNew, without repeating any Magento call.
                // LogErrorAndContinueTransform only logs, and any other action drops the error
                // silently.
                switch (_errAction)
                {
                    case eTransformErrorAction.HaltProcess:
                        _wrapper.LogError(transaction, ex, "Error whilst processing Product record. The entry will be discarded.");
                        throw;
                    case eTransformErrorAction.ReattemptTransaction:
                        _wrapper.LogError(transaction, ex, "Error whilst processing Product record. The entry will be attempt resave.");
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
                        _wrapper.LogError(transaction, ex, "Error whilst processing Product record. The entry will be discarded.");
                        break;
                    default:
                        break;
                }
            }
            finally
            {
                // If we are not on the master item record move back up
                if (_iterator.Item().TransactionId != ITEM_RECORD_ID)
                    _iterator.MoveParent();
            }
        }

        /// <summary>
        /// Create a Magento detail
        /// </summary>
        /// <param name="transaction">A Transaction record to be stored in the Magento detail table.</param>
        private void CreateDetailEntry(Transaction transaction)
        {
            // Builds one tier price from a detail row. Customer_Group_Id, Website and Qty are
            // required and throw when missing; Price is optional and stays empty. The row is
            // audited as processed first. On an exception it is logged. HaltProcess and
            // LogErrorAndContinueTransform then rethrow into CreateEntry, abandoning the whole
            // product, while ReattemptTransaction drops only this row and continues.
            _wrapper.AuditController.OnProcess(_transformId, transaction);

            try
            {
                string customer_group_id = "";
                string website = "";
                string qty = "";
                string price = "";

                //required fields
                if (transaction.HasField("Customer_Group_Id") && transaction.IsFieldSet("Customer_Group_Id"))
                {
                    customer_group_id = (transaction.GetValue("Customer_Group_Id")).ToString();

                    if (transaction.HasField("Website") && transaction.IsFieldSet("Website"))
                    {
                        website = (transaction.GetValue("Website")).ToString();
                    }
                    else
                    {
                        throw new Exception("Website must be set on Tier Price");
                    }

                    if (transaction.HasField("Qty") && transaction.IsFieldSet("Qty"))
                    {
                        qty = (transaction.GetValue("Qty")).ToString();
                    }
                    else
                    {
                        throw new Exception("Qty must be set on Tier Price");
                    }
                    
                    if (transaction.HasField("Price") && transaction.IsFieldSet("Price"))
                    {
                        price = (transaction.GetValue("Price")).ToString();
                    }

                    ProductTierPrice tierPrice = new ProductTierPrice();

                    tierPrice.customer_group_id = customer_group_id;
                    tierPrice.website = website;
                    tierPrice.qty = qty;
                    tierPrice.price = price;

                    // Collected into the list that CreateEntry later copies onto
                    // product.tier_price.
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

        private void CacheTransactionFields(Transaction trn)
        {

        }
    }
}
