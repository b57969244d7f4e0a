/*
 * Imports customer records from a transform's transaction iterator into the store through Client.
 * For each customer it creates or updates the customer, then handles its child addresses and two
 * kinds of sub-login. Initialise must run first: it stores the run settings, connects the client
 * and caches the store's customer groups, which ParseCustomerFromTransaction uses to turn group
 * codes into ids. CreateTransactions hands each top-level record to CreateEntry. CreateEntry
 * chooses insert or update from the Update and Append bits and from whether an id is present,
 * writes new ids back into the transaction, and steps the shared iterator into each child
 * collection and back out. Failures are logged, then rethrown, skipped or re-audited according to
 * the error action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Realisable.Data;
using Realisable.Data.Transform;
using Realisable.Resources;
using Realisable.Utils.DTO;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// Import process for one transform run. Per-run state is kept in fields, so the single
    /// Initialise call configures every later CreateTransactions call.
    /// </summary>
    class PushDataCustomer : IImportProcess
    {
        /// <summary>
        /// Transaction id that the first record of the import must carry, or CreateTransactions
        /// rejects the whole import.
        /// </summary>
        private const string ENTITY = "Customer";
        private const string ENTITY_DESC = "Customer";
        private const string ENTITY_ID_FIELD = "Customer_Id";
        /// <summary>
        /// Id field on a customer record. If it is not mapped, the record fails. If it is mapped
        /// but not set, the record is inserted. If it holds a value, the record is updated.
        /// </summary>
        private const string CUSTOMER_ID_FIELD = "Customer_Id";
        private const string CUSTOMER_ADDRESS_ID_FIELD = "Customer_Address_Id";
        /// <summary>
        /// Id of the address carried on the customer record itself. Child address records use
        /// Customer_Address_Id instead.
        /// </summary>
        private const string CUSTOMER_ADDRESS_INLINE_ID_FIELD = "Address_Customer_Address_Id";
        /// <summary>
        /// Number of street line fields read per address, numbered from 1, which gives StreetLine1
        /// to StreetLine4 or the Address_ forms of those names.
        /// </summary>
        private const int CUSTOMER_ADDRESS_LINE_COUNT = 4;
        /// <summary>
        /// Both sub-login child types use the id field name Id, and a value of "0" counts as no id.
        /// </summary>
        private const string CUSTOMER_SUBLOGIN_ID_FIELD = "Id";
        private const string OBVINO_CUSTOMER_SUBLOGIN_ID_FIELD = "Id";

        private string _transformId;
        /// <summary>
        /// Cursor shared by the whole import. CreateEntry moves it into child collections and must
        /// move it back before CreateTransactions reads the next top-level record.
        /// </summary>
        private TransactionIterator _iterator;
        /// <summary>
        /// Flag value whose Update and Append bits are tested separately, so both can be on at
        /// once.
        /// </summary>
        private eERPUpdateOperation _updateOperation;
        /// <summary>
        /// Chooses what the catch blocks do after a failure: Exit rethrows, while Retry and Discard
        /// continue with the next record.
        /// </summary>
        private eTransformErrorAction _errorAction;
        private ImportHelper _importHelper;
        private SystemConnectorDTO _systemConnector;
        private ITransformAuditController _auditController;
        /// <summary>
        /// Created with the instance but only connected in Initialise, so calls made through it
        /// depend on Initialise having run.
        /// </summary>
        private Client _client = new Client();
        /// <summary>
        /// Customer groups fetched once in Initialise and then searched by code for every customer,
        /// instead of being fetched once per record.
        /// </summary>
        private CustomerGroup[] _customerGroups;

        /// <summary>
        /// Stores the run context and prepares the client. It must precede CreateTransactions
        /// because the parse and client calls use these fields.
        /// </summary>
        public void Initialise(string transformId, TransactionIterator iterator, eERPUpdateOperation updateOperation,
            eTransformErrorAction errorAction, ImportHelper helper, SystemConnectorDTO systemConnector,
            ITransformAuditController auditController)
        {
            _transformId = transformId;
            _iterator = iterator;
            _updateOperation = updateOperation;
            _errorAction = errorAction;
            _importHelper = helper;
            _systemConnector = systemConnector;
            _auditController = auditController;

            // The connection has to be made before the groups are fetched, because both use the
            // same client.
            _client.ConnectToMagento(systemConnector);
            _customerGroups = _client.GetCustomerGroups();
        }

        public void CreateTransactions()
        {
            // An iterator that is already at EOF makes the whole call a no-op, with no structure
            // check.
            if (!_iterator.EOF)
            {
                int recCount = 0;
                while (_iterator.Read())
                {
                    Transaction transaction = _iterator.Item();
                    // Only the first record's transaction id is checked. Later records are passed
                    // to CreateEntry whatever their id.
                    if (recCount == 0)
                    {
                        //check that the iterator's first item is of the Customer Type
                        if (transaction.TransactionId != ENTITY)
                        {
                            throw new Exception(string.Format("Invalid Data Structure. The {0} Import does not contain a [{1}] record.", ENTITY_DESC, ENTITY));
                        }
                    }
                    // OnProcess is reported before CreateEntry, so a record that then fails still
                    // counts as processed.
                    _importHelper.AuditController.OnProcess(_transformId, transaction);

                    CreateEntry(transaction);
                    recCount++;
                }
            }
        }

        /// <summary>
        /// Handles one customer record and its children. All work sits inside one try, so an error
        /// in any step, including one rethrown from a child handler, goes to the error-action
        /// switch at the end.
        /// </summary>
        private void CreateEntry(Transaction transaction)
        {
            // Set only after the store has created the customer. In Retry mode the catch uses it
            // to choose between OnInsert and OnUpdate.
            bool isInsert = false;
            // Example: with both bits on, a Customer_Id value means update and no value means
            // insert. With only Update on, forceUpdate is true. With only Append on, forceInsert
            // is true.
            bool bUpdateMode = ((_updateOperation & eERPUpdateOperation.Update) == eERPUpdateOperation.Update);
            bool bInsertMode = ((_updateOperation & eERPUpdateOperation.Append) == eERPUpdateOperation.Append);

            // In forced update, a record whose Customer_Id is mapped but not set fails. In forced
            // insert, a record that has a Customer_Id value fails.
            bool forceUpdate = (bUpdateMode && !bInsertMode);
            bool forceInsert = (bInsertMode && !bUpdateMode);

            try
            {
                if (transaction.HasField(CUSTOMER_ID_FIELD))
                {
                    TraceWriter.Write("Transaction has {0} mapped.", CUSTOMER_ID_FIELD);
                    string customerId = string.Empty;
                    // The customer is parsed before the mode is known, so the field copying and
                    // group-code lookup run for both insert and update.
                    Customer customer = ParseCustomerFromTransaction(transaction);
                    CustomerAddress address = new CustomerAddress();

                    //check does the transaction have a Customer_Id populated
                    if (transaction.IsFieldSet(CUSTOMER_ID_FIELD))
                    {
                        // The value is read as text. A value that is set but converts to an empty
                        // string skips the update below. With Append on it falls through to the
                        // insert. Otherwise nothing further happens, because customerId stays
                        // empty and the child step is skipped.
                        customerId = transaction.GetValue(CUSTOMER_ID_FIELD).ToString();
                        TraceWriter.Write("Transaction has {0} field set: {1}.", CUSTOMER_ID_FIELD, customerId);
                        if (forceInsert && !String.IsNullOrEmpty(customerId))
                            throw new Exception(string.Format("Unable to Insert customer with {0} field set.", CUSTOMER_ID_FIELD));

                        if (bUpdateMode && customerId != string.Empty)
                        {
                            TraceWriter.Write("Preparing Customer update...");
                            customer.customer_id = customerId; //set the Customer ID
                            _importHelper.SetField(customer, "Password_hash", transaction); //for update we need to set the hash not the password in Helper!

                            // If UpdateCustomer returns false, an exception is thrown so that the
                            // error action applies. Credit and inline-address steps run only after
                            // a successful update.
                            if (_client.UpdateCustomer(customer))
                            {
                                TraceWriter.Write("Customer Updated.");
                                _importHelper.AuditController.OnUpdate(_transformId, transaction);

                                // Credit is read back from the store and written only when it
                                // differs. A CustomerCredit that does not parse as a number is
                                // skipped without error. For example, a stored 50 and an import
                                // value of "50.00" parse as equal, so no write follows.
                                if (_importHelper.CanFieldBeSet(transaction, "CustomerCredit"))
                                {
                                    TraceWriter.Write("{0} field is mapped and set.", "CustomerCredit");
                                    string customerCreditValue = transaction.GetValue("CustomerCredit").ToString();
                                    double customerCreditValueDbl;
                                    if (double.TryParse(customerCreditValue, out customerCreditValueDbl))
                                    {
                                        double currentCreditValue = _client.GetCustomerCredit(customerId);
                                        TraceWriter.Write("Previous Credit: {0} - New Credit: {1}", currentCreditValue, customerCreditValueDbl);
                                        if (currentCreditValue != customerCreditValueDbl)
                                        {
                                            TraceWriter.Write("Previous and new credit values are different ==> Attempt update");
                                            _client.SetCustomerCredit(customerId, customerCreditValueDbl);
                                        }
                                        else
                                        {
                                            TraceWriter.Write("Previous and new credit values are same ==> Do not attempt update");
                                        }
                                    }
                                }

                                //check whether the transaction has mapped Customer Address IDs
                                if (transaction.HasField(CUSTOMER_ADDRESS_INLINE_ID_FIELD))
                                {
                                    TraceWriter.Write("Transaction has {0} mapped.", CUSTOMER_ADDRESS_INLINE_ID_FIELD);
                                    string addressId = string.Empty;
                                    // Passing true makes ParseAddressFromTransaction read the
                                    // street lines from Address_StreetLine1 to 4 and passes the
                                    // same inline flag to each SetField call.
                                    address = ParseAddressFromTransaction(transaction, true);
                                    address.customer_id = customerId;
                                    // The inline address always becomes the default billing and
                                    // shipping address, overriding any Is_Default values read from
                                    // the record.
                                    address.is_default_billing = true;
                                    address.is_default_shipping = true;

                                    //set the region ID
                                    address = _client.SetCustomerAddressRegionId(address);

                                    //check to see if the transaction has an address ID value set - this will determine whether an insert or update should occur
                                    if (transaction.IsFieldSet(CUSTOMER_ADDRESS_INLINE_ID_FIELD))
                                    {
                                        // Region resolution has already run before this point, so
                                        // a region lookup that throws fails the record whether the
                                        // address is updated or added.
                                        addressId = transaction.GetValue(CUSTOMER_ADDRESS_INLINE_ID_FIELD).ToString();
                                        TraceWriter.Write("Transaction has {0} field set: {1}.", CUSTOMER_ADDRESS_INLINE_ID_FIELD, addressId);
                                        // An address id that is set but empty leads to neither an
                                        // update nor an add.
                                        if (addressId != string.Empty)
                                        {
                                            //set the Address ID
                                            address.customer_address_id = addressId;
                                            // Unlike the insert path, the update path sends the
                                            // address without checking HasRequiredFieldsSet.
                                            if (_client.UpdateCustomerAddress(address))
                                            {
                                                TraceWriter.Write("Customer Address updated.");
                                            }
                                            else
                                            {
                                                throw new Exception("Unable to update Customer Address.");
                                            }
                                        }

                                    }
                                    else
                                    {
                                        TraceWriter.Write("Transaction does not have {0} field set.", CUSTOMER_ADDRESS_INLINE_ID_FIELD);
                                        // The address id field is mapped but not set, so the
                                        // address is added. Its new id is then written back into
                                        // the transaction.
                                        string newAddressId = _client.AddCustomerAddress(address);
                                        if (newAddressId != string.Empty)
                                        {
                                            TraceWriter.Write("Customer Address added with ID of {0}.", newAddressId);
                                            transaction.SetFieldValue(CUSTOMER_ADDRESS_INLINE_ID_FIELD, newAddressId, true);
                                        }
                                        else
                                        {
                                            // An empty id returned by the client counts as a
                                            // failed add.
                                            throw new Exception(string.Format("Unable to add Customer Address."));
                                        }
                                    }
                                }
                                else
                                {
                                    TraceWriter.Write("Transaction does not have {0} mapped.", CUSTOMER_ADDRESS_INLINE_ID_FIELD);
                                }
                            }
                            else
                            {
                                throw new Exception(string.Format("Unable to update Customer."));
                            }

                        }
                    }
                    else
                    {
                        // This branch runs only when Customer_Id is mapped but not set. Only
                        // forced update treats that as an error. With Append on, the insert below
                        // handles it.
                        if (forceUpdate)
                        {
                            throw new Exception(string.Format("{0} must be mapped to a valid value for Update mode.", CUSTOMER_ID_FIELD));
                        }
                    }

                    // This block is reached after the update branch too, but it inserts only when
                    // no id came in. customerId is then replaced by the id the store returns.
                    if (bInsertMode && customerId == string.Empty)
                    {
                        TraceWriter.Write("Preparing insert...");

                        // Required fields are checked before the password is set, so a customer
                        // that fails the check never reaches CreateCustomer.
                        if (customer.HasRequiredFieldsSet())
                        {
                            TraceWriter.Write("Customer has required fields set.");

                            _importHelper.SetField(customer, "Password", transaction); //For Magento for insertion we need to set the password in Helper!

                            customerId = _client.CreateCustomer(customer);
                            if (customerId != string.Empty)
                            {
                                TraceWriter.Write("Customer created with Customer_Id: {0}", customerId);
                                // The new id is written back into the transaction, and the now
                                // non-empty customerId enables the child processing below.
                                transaction.SetFieldValue(CUSTOMER_ID_FIELD, customerId, true);

                                // Set before the audit call, so a failure in the credit or address
                                // steps is still re-audited as an insert under Retry.
                                isInsert = true;
                                _importHelper.AuditController.OnInsert(_transformId, transaction);


                                // Same credit rule as the update path: read the stored credit and
                                // write only when the parsed import value differs.
                                if (_importHelper.CanFieldBeSet(transaction, "CustomerCredit"))
                                {
                                    TraceWriter.Write("CustomerCredit field is mapped and set.");
                                    string customerCreditValue = transaction.GetValue("CustomerCredit").ToString();
                                    double customerCreditValueDbl;
                                    if (double.TryParse(customerCreditValue, out customerCreditValueDbl))
                                    {
                                        double currentCreditValue = _client.GetCustomerCredit(customerId);
                                        TraceWriter.Write("Previous Credit: {0} - New Credit: {1}", currentCreditValue, customerCreditValueDbl);
                                        if (currentCreditValue != customerCreditValueDbl)
                                        {
                                            TraceWriter.Write("Previous and new credit values are different ==> Attempt update");
                                            _client.SetCustomerCredit(customerId, customerCreditValueDbl);
                                        }
                                        else
                                        {
                                            TraceWriter.Write("Previous and new credit values are same ==> Do not attempt update");
                                        }
                                    }
                                }

                                //check whether the transaction has mapped Customer Address IDs
                                if (transaction.HasField(CUSTOMER_ADDRESS_INLINE_ID_FIELD))
                                {
                                    TraceWriter.Write("This transaction has {0} mapped.", CUSTOMER_ADDRESS_INLINE_ID_FIELD);
                                    string addressId = string.Empty;
                                    // On insert, the inline address must pass
                                    // HasRequiredFieldsSet. The error message lists the names of
                                    // the missing fields.
                                    address = ParseAddressFromTransaction(transaction, true);
                                    address.customer_id = customerId;
                                    address.is_default_billing = true;
                                    address.is_default_shipping = true;

                                    // If the address check fails, the customer stays created and
                                    // the transaction already carries its new Customer_Id.
                                    if (address.HasRequiredFieldsSet())
                                    {
                                        TraceWriter.Write("Address has required fields.");

                                        //needs to be done separately 
                                        address = _client.SetCustomerAddressRegionId(address); //this can throw back exception if it can't find the Magento Region ID

                                        //add the address
                                        addressId = _client.AddCustomerAddress(address);
                                        if (addressId != string.Empty)
                                        {

                                            TraceWriter.Write("Customer Address created with Customer_Address_Id: {0}", addressId);
                                            transaction.SetFieldValue(CUSTOMER_ADDRESS_INLINE_ID_FIELD, addressId, true);

                                        }
                                        else
                                        {
                                            throw new Exception(string.Format("Unable to insert Customer Address."));
                                        }
                                    }
                                    else
                                    {
                                        throw new Exception("Required fields not set for inline Customer Address: " + string.Join(", ", address.GetMissingRequiredFields().ToArray()));
                                    }
                                }
                                else
                                {
                                    TraceWriter.Write("This transaction does not have {0} mapped.", CUSTOMER_ADDRESS_INLINE_ID_FIELD);
                                }
                            }
                            else
                            {
                                throw new Exception(string.Format("Unable to insert Customer."));
                            }
                        }
                        else
                        {
                            throw new Exception("Required fields (FirstName, Lastname, Email) not set.");
                        }
                    }
                    // Children are processed whenever customerId ends up non-empty, whether it
                    // came in on the record or was just created.
                    if (customerId != string.Empty)
                    {
                        //create customer addresses
                        if (_iterator.HasChild("CustomerAddress"))
                        {
                            // MoveChild places the shared iterator on the child rows and Read
                            // walks them. MoveParent then returns to the customer so
                            // CreateTransactions can read the next record.
                            if (_iterator.MoveChild("CustomerAddress"))
                            {
                                int recCount = 0;
                                while (_iterator.Read())
                                {
                                    recCount++;
                                    // Each address is tied to this customer's id, including an id
                                    // created a moment earlier.
                                    CreateDetailEntryAddress(_iterator.Item(), customerId);
                                }
                                _iterator.MoveParent();
                            }
                        }

                        //create customer sublogins
                        if (_iterator.HasChild("CustomerSublogin"))
                        {
                            if (_iterator.MoveChild("CustomerSublogin"))
                            {
                                int recCount = 0;
                                while (_iterator.Read())
                                {
                                    recCount++;
                                    // Unlike addresses, sub-login children are not passed
                                    // customerId. Their data comes only from their own record.
                                    CreateDetailEntrySublogin(_iterator.Item());
                                }
                                _iterator.MoveParent();
                            }
                        }

                        //create ObviNo customer sublogins
                        if (_iterator.HasChild("ObviNoCustomerSublogin"))
                        {
                            if (_iterator.MoveChild("ObviNoCustomerSublogin"))
                            {
                                int recCount = 0;
                                while (_iterator.Read())
                                {
                                    recCount++;
                                    // Same child walk as above, for the second sub-login
                                    // collection.
                                    CreateDetailEntryObviNoSublogin(_iterator.Item());
                                }
                                _iterator.MoveParent();
                            }
                        }
                    }
                }
                else
                {
                    throw new Exception(string.Format("'{0}' field not set.", CUSTOMER_ID_FIELD));
                }

            }
            catch (Exception ex)
            {
                // Child-record failures reach this point only under Exit, because the detail
                // methods otherwise handle their own errors.
                string errorMsg = string.Format("Error whilst processing {0} record.", ENTITY);
                TraceWriter.WriteError(transaction.TransactionId + " - " + ex.Message);
                switch (_errorAction)
                {
                    // Exit logs the error and rethrows, which ends the loop in CreateTransactions.
                    case eTransformErrorAction.Exit:
                        _importHelper.LogError(transaction, ex, string.Format("{0}  The entry will be discarded.", errorMsg));
                        throw;
                    case eTransformErrorAction.Retry:
                        // Retry logs the error and reports the record to the audit controller: as
                        // an insert if the customer was created before the failure, otherwise as
                        // an update. It then returns, so the loop moves on.
                        _importHelper.LogError(transaction, ex, string.Format("{0}  The entry will attempt to re-save.", errorMsg));

                        if (isInsert)
                        {
                            _importHelper.AuditController.OnInsert(_transformId, transaction);
                        }
                        else
                        {
                            _importHelper.AuditController.OnUpdate(_transformId, transaction);
                        }
                        break;
                    case eTransformErrorAction.Discard:
                        // Discard only logs, and the loop carries on with the next customer.
                        _importHelper.LogError(transaction, ex, string.Format("{0}  The entry will be discarded.", errorMsg));
                        break;
                }
            }
        }

        /// <summary>
        /// Creates or updates one child address for the given customer id. Records without a mapped
        /// Customer_Address_Id are skipped quietly.
        /// </summary>
        private void CreateDetailEntryAddress(Transaction transaction, string customer_id)
        {
            TraceWriter.Write("CreateDetailEntryAddress(transaction, {0})", customer_id);
            // Uses the same mode flags as CreateEntry, but here forceInsert does not reject an
            // address that already has an id.
            bool bUpdateMode = ((_updateOperation & eERPUpdateOperation.Update) == eERPUpdateOperation.Update);
            bool bInsertMode = ((_updateOperation & eERPUpdateOperation.Append) == eERPUpdateOperation.Append);

            bool forceUpdate = (bUpdateMode && !bInsertMode);
            bool forceInsert = (bInsertMode && !bUpdateMode);

            // OnProcess is reported outside the try, so it is reported even if the address then
            // fails.
            _importHelper.AuditController.OnProcess(_transformId, transaction);
            try
            {
                if (transaction.HasField(CUSTOMER_ADDRESS_ID_FIELD))
                {
                    TraceWriter.Write("Transaction has {0} mapped.", CUSTOMER_ADDRESS_ID_FIELD);
                    string customerAddressId = string.Empty;
                    CustomerAddress address = ParseAddressFromTransaction(transaction, false);
                    // The parent's id always overrides any customer id that might come from the
                    // record.
                    address.customer_id = customer_id;

                    //check does the transaction have a Address Id populated
                    if (transaction.IsFieldSet(CUSTOMER_ADDRESS_ID_FIELD))
                    {
                        customerAddressId = transaction.GetValue(CUSTOMER_ADDRESS_ID_FIELD).ToString();
                        TraceWriter.Write("Transaction has {0} field set:{1}.", CUSTOMER_ADDRESS_ID_FIELD, customerAddressId);

                        // If the id is set and Update is on, the address is updated. If the id is
                        // set and only Append is on, nothing happens: no update here, and the
                        // insert below is skipped because the id is non-empty.
                        if (bUpdateMode && customerAddressId != string.Empty)
                        {
                            TraceWriter.Write("Preparing CustomerAddress update...");

                            address.customer_address_id = customerAddressId; //set the ID

                            address = _client.SetCustomerAddressRegionId(address);

                            if (_client.UpdateCustomerAddress(address))
                            {
                                TraceWriter.Write("Customer Address updated.");
                                _importHelper.AuditController.OnUpdate(_transformId, transaction);
                            }
                            else
                            {
                                throw new Exception(string.Format("Unable to update Customer Address for Customer_Id {0}.", customer_id));
                            }
                        }
                        else
                        {
                            // Only an id that is set but empty raises this error. An address whose
                            // id is mapped but not set, in Update-only mode, is skipped without
                            // error.
                            if (forceUpdate)
                            {
                                throw new Exception(string.Format("{0} must be mapped to a valid value for Update mode.", CUSTOMER_ADDRESS_ID_FIELD));
                            }
                        }
                    }

                    if (bInsertMode && customerAddressId == string.Empty)
                    {
                        TraceWriter.Write("Preparing CustomerAddress insert for Customer_Id {0}...", customer_id);

                        if (address.HasRequiredFieldsSet())
                        {
                            TraceWriter.Write("Address has required fields set.");

                            // The region id is resolved before the add, as on every other address
                            // path.
                            address = _client.SetCustomerAddressRegionId(address);

                            customerAddressId = _client.AddCustomerAddress(address);
                            if (customerAddressId != string.Empty)
                            {
                                TraceWriter.Write("Customer Address created with Customer_Address_Id: {0}.", customerAddressId);
                                // The new id is written back into the child record before it is
                                // audited.
                                transaction.SetFieldValue(CUSTOMER_ADDRESS_ID_FIELD, customerAddressId, true);
                                _importHelper.AuditController.OnInsert(_transformId, transaction);
                            }
                            else
                            {
                                throw new Exception(string.Format("Unable to insert Customer Address."));
                            }
                        }
                        else
                        {
                            throw new Exception("Required fields not set on Customer Address: " + String.Join(", ", address.GetMissingRequiredFields().ToArray()));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged here. Exit rethrows to CreateEntry, while Retry and
                // Discard both give up on this address and let the caller read the next child.
                _importHelper.LogError(transaction, ex.Message);
                switch (_errorAction)
                {
                    case eTransformErrorAction.Exit:
                        throw;
                    case eTransformErrorAction.Retry:
                        break;
                    case eTransformErrorAction.Discard:
                        break;
                }
            }
        }

        /// <summary>
        /// Creates or updates one sub-login child record. Records without a mapped Id are traced
        /// and skipped.
        /// </summary>
        private void CreateDetailEntrySublogin(Transaction transaction)
        {
            TraceWriter.Write("CreateDetailEntrySublogin()");
            _importHelper.AuditController.OnProcess(_transformId, transaction);
            try
            {
                if (transaction.HasField(CUSTOMER_SUBLOGIN_ID_FIELD))
                {
                    TraceWriter.Write("Sublogin transaction has {0} mapped.", CUSTOMER_SUBLOGIN_ID_FIELD);

                    // The sub-login is parsed before the create-or-update choice, so the same
                    // field set is sent either way.
                    Sublogin sublogin = ParseSubloginFromTransaction(transaction);
                    string customerSubloginId = string.Empty;

                    //check does the transaction have an Id populated
                    if (transaction.IsFieldSet(CUSTOMER_SUBLOGIN_ID_FIELD) && transaction.GetValue(CUSTOMER_SUBLOGIN_ID_FIELD).ToString() != "0")
                    {
                        // An Id other than "0" updates that sub-login. An Id that is not set, or
                        // is "0", creates one.
                        customerSubloginId = _client.SubloginUpdate(transaction.GetValue(CUSTOMER_SUBLOGIN_ID_FIELD).ToString(), sublogin);
                        _importHelper.AuditController.OnUpdate(_transformId, transaction);
                    }
                    else
                    {
                        customerSubloginId = _client.SubloginCreate(sublogin);
                        _importHelper.AuditController.OnInsert(_transformId, transaction);
                    }
                    // Whichever call ran, its returned id replaces the record's Id. For example,
                    // "0" becomes the id the store returned.
                    transaction.SetFieldValue(CUSTOMER_SUBLOGIN_ID_FIELD, customerSubloginId, true);
                }
                else
                {
                    TraceWriter.Write("Sublogin transaction DOES NOT HAVE {0} mapped.", CUSTOMER_SUBLOGIN_ID_FIELD);
                }
            }
            catch (Exception ex)
            {
                // Same error handling as the address child: message logged, rethrow only under
                // Exit.
                _importHelper.LogError(transaction, ex.Message);
                switch (_errorAction)
                {
                    case eTransformErrorAction.Exit:
                        throw;
                    case eTransformErrorAction.Retry:
                        break;
                    case eTransformErrorAction.Discard:
                        break;
                }
            }
        }

        /// <summary>
        /// Creates or updates one sub-login from a ObviNoCustomerSublogin child record. An
        /// unmapped Id skips the record quietly.
        /// </summary>
        private void CreateDetailEntryObviNoSublogin(Transaction transaction)
        {
            TraceWriter.Write("CreateDetailEntryObviNoSublogin()");
            // OnProcess is reported for every record, including records that are then skipped
            // because Id is not mapped.
            _importHelper.AuditController.OnProcess(_transformId, transaction);
            try
            {
                if (transaction.HasField(OBVINO_CUSTOMER_SUBLOGIN_ID_FIELD))
                {
                    TraceWriter.Write("ObviNoSublogin transaction has Id field [{0}] mapped.", OBVINO_CUSTOMER_SUBLOGIN_ID_FIELD);

                    ObviNoSublogin sublogin = ParseObviNoSubloginFromTransaction(transaction);
                    string customerSubloginId = string.Empty;

                    //check does the transaction have an Id populated; as in CreateDetailEntrySublogin, "0" counts as none
                    if (transaction.IsFieldSet(OBVINO_CUSTOMER_SUBLOGIN_ID_FIELD) && transaction.GetValue(OBVINO_CUSTOMER_SUBLOGIN_ID_FIELD).ToString() != "0")
                    {
                        // Only reached when the Id is set and not "0". It is traced before the
                        // update.
                        string possibleId = transaction.GetValue(OBVINO_CUSTOMER_SUBLOGIN_ID_FIELD).ToString();
                        TraceWriter.Write("Sublogin Id: [{0}]", possibleId);
                        if (possibleId != "0")
                        {
                            // The update call passes the existing id together with the parsed
                            // sub-login and returns the id used afterwards.
                            customerSubloginId = _client.ObviNoSubloginUpdate(transaction.GetValue(OBVINO_CUSTOMER_SUBLOGIN_ID_FIELD).ToString(), sublogin);
                            _importHelper.AuditController.OnUpdate(_transformId, transaction);
                        }
                    }
                    else
                    {
                        // A create happens when Id is mapped but not set, or set to "0".
                        customerSubloginId = _client.ObviNoSubloginCreate(sublogin);
                        _importHelper.AuditController.OnInsert(_transformId, transaction);
                    }
                    // The returned id is written back, as in CreateDetailEntrySublogin.
                    transaction.SetFieldValue(OBVINO_CUSTOMER_SUBLOGIN_ID_FIELD, customerSubloginId, true);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged by message. Only Exit ends the customer's processing.
                _importHelper.LogError(transaction, ex.Message);
                switch (_errorAction)
                {
                    case eTransformErrorAction.Exit:
                        throw;
                    case eTransformErrorAction.Retry:
                        break;
                    case eTransformErrorAction.Discard:
                        break;
                }
            }
        }

        /// <summary>
        /// Copies the listed customer fields from the record through ImportHelper.SetField, then
        /// rewrites group_id from a comma list that may mix numeric ids and group codes.
        /// </summary>
        private Customer ParseCustomerFromTransaction(Transaction transaction)
        {
            Customer customer = new Customer();
            _importHelper.SetField(customer, "Created_At", transaction);
            _importHelper.SetField(customer, "Default_Billing", transaction);
            _importHelper.SetField(customer, "Default_Shipping", transaction);
            _importHelper.SetField(customer, "DOB", transaction);
            _importHelper.SetField(customer, "Email", transaction);
            _importHelper.SetField(customer, "FirstName", transaction);
            _importHelper.SetField(customer, "Gender", transaction);
            _importHelper.SetField(customer, "Group_Id", transaction);
            _importHelper.SetField(customer, "LastName", transaction);
            _importHelper.SetField(customer, "MiddleName", transaction);
            _importHelper.SetField(customer, "Prefix", transaction);
            _importHelper.SetField(customer, "Store_Id", transaction);
            _importHelper.SetField(customer, "Suffix", transaction);
            _importHelper.SetField(customer, "Taxvat", transaction);
            _importHelper.SetField(customer, "Website_Id", transaction);

            //process group_id
            if (!string.IsNullOrEmpty(customer.group_id)) {

                List<string> groupIDs = new List<string>();

                // Example: "3, wholesale,,Retail" splits into "3", " wholesale" and "Retail". The
                // empty entry between the commas is dropped.
                string[] groups = customer.group_id.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string group_id in groups)
                {
                    // Numeric entries are passed through trimmed, without being checked against
                    // the store's groups.
                    if (Helper.IsNumeric(group_id.Trim())) //if a numeric value just add the string representation
                    {
                        groupIDs.Add(group_id.Trim());
                    } else
                    {
                        //find group by internal code
                        var matchedGroups = _customerGroups.Where(group => string.Compare(group.customer_group_code, group_id.Trim(), true) == 0);
                        // Codes match without regard to case, and the first match wins. An unknown
                        // code is dropped, so input made only of unknown codes leaves group_id as
                        // an empty string.
                        if (matchedGroups.Count() > 0)
                        {
                            groupIDs.Add(matchedGroups.First().customer_group_id);
                        }
                    }
                }

                // The ids are rejoined with ", ". If "wholesale" had id 2 and "Retail" was
                // unknown, the example above gives "3, 2".
                customer.group_id = string.Join(", ", groupIDs.ToArray());
            }

            return customer;
        }

        /// <summary>
        /// Builds an address from the record. The inline flag goes to every SetField call and also
        /// selects the street field prefix.
        /// </summary>
        private CustomerAddress ParseAddressFromTransaction(Transaction transaction, bool inline)
        {
            CustomerAddress address = new CustomerAddress();
            _importHelper.SetField(address, "City", transaction, inline);
            _importHelper.SetField(address, "Company", transaction, inline);
            _importHelper.SetField(address, "Country_Id", transaction, inline);
            _importHelper.SetField(address, "Fax", transaction, inline);
            _importHelper.SetField(address, "Firstname", transaction, inline);
            _importHelper.SetField(address, "Lastname", transaction, inline);
            _importHelper.SetField(address, "Middlename", transaction, inline);
            _importHelper.SetField(address, "Postcode", transaction, inline);
            _importHelper.SetField(address, "Prefix", transaction, inline);
            _importHelper.SetField(address, "Region_Id", transaction, inline);
            _importHelper.SetField(address, "Region", transaction, inline);
            _importHelper.SetField(address, "Suffix", transaction, inline);
            _importHelper.SetField(address, "Telephone", transaction, inline);
            _importHelper.SetField(address, "Tax_Id", transaction, inline);

            _importHelper.SetField(address, "Is_Default_Billing", transaction, inline);
            _importHelper.SetField(address, "Is_Default_Shipping", transaction, inline);

            List<string> streetValues = new List<string>();
            // Inline addresses live on the customer record, so their street lines use the Address_
            // prefix. Child address records use plain StreetLine names.
            string streetLineFieldName = (inline ? "Address_StreetLine" : "StreetLine");

            // Runs for i from 1 to CUSTOMER_ADDRESS_LINE_COUNT inclusive, so with 4 it reads
            // StreetLine1 to StreetLine4.
            for (int i = 1; i < CUSTOMER_ADDRESS_LINE_COUNT + 1; i++)
            {
                string fieldName = streetLineFieldName + i.ToString();
                // A missing or unset line contributes an empty string, so the list always has
                // exactly four entries.
                streetValues.Add(GetValueOrEmptyString(transaction, fieldName));
            }
            address.street = string.Join("\n", streetValues.ToArray());
            return address;
        }

        /// <summary>
        /// Copies the sub-login fields used by CreateDetailEntrySublogin. The Id is read separately
        /// by the caller.
        /// </summary>
        private Sublogin ParseSubloginFromTransaction(Transaction transaction)
        {
            Sublogin sublogin = new Sublogin();
            _importHelper.SetField(sublogin, "EntityId", transaction);
            _importHelper.SetField(sublogin, "Email", transaction);
            _importHelper.SetField(sublogin, "FirstName", transaction);
            _importHelper.SetField(sublogin, "LastName", transaction);
            _importHelper.SetField(sublogin, "Active", transaction);
            _importHelper.SetField(sublogin, "StoreId", transaction);
            return sublogin;
        }

        /// <summary>
        /// Copies the larger field set of the second sub-login type, including password, expiry,
        /// access and approval settings. Id is handled by the caller.
        /// </summary>
        private ObviNoSublogin ParseObviNoSubloginFromTransaction(Transaction transaction)
        {
            ObviNoSublogin sublogin = new ObviNoSublogin();
            _importHelper.SetField(sublogin, "EntityId", transaction);
            _importHelper.SetField(sublogin, "CustomerId", transaction);
            _importHelper.SetField(sublogin, "Email", transaction);
            _importHelper.SetField(sublogin, "OptionalEmail", transaction);
            _importHelper.SetField(sublogin, "Password", transaction);
            _importHelper.SetField(sublogin, "FirstName", transaction);
            _importHelper.SetField(sublogin, "LastName", transaction);
            _importHelper.SetField(sublogin, "ExpireDate", transaction);
            _importHelper.SetField(sublogin, "Active", transaction);
            _importHelper.SetField(sublogin, "SendBackendEmails", transaction);
            _importHelper.SetField(sublogin, "StoreId", transaction);
            _importHelper.SetField(sublogin, "AddressIds", transaction);
            _importHelper.SetField(sublogin, "CreateSublogins", transaction);
            _importHelper.SetField(sublogin, "IsSubscribed", transaction);
            _importHelper.SetField(sublogin, "Prefix", transaction);
            _importHelper.SetField(sublogin, "Acl", transaction);
            _importHelper.SetField(sublogin, "OrderNeedsApproval", transaction);
            _importHelper.SetField(sublogin, "OrderApprovalAmountCheck", transaction);
            return sublogin;
        }

        /// <summary>
        /// Returns the field as text only when the field is both mapped and set. Otherwise it
        /// returns an empty string, so callers never see a null.
        /// </summary>
        private string GetValueOrEmptyString(Transaction transaction, string field)
        {
            if (transaction.HasField(field) && transaction.IsFieldSet(field))
                return transaction.GetValue(field).ToString();
            return String.Empty;
        }
    }
}
