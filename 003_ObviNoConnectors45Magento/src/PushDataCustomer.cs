/*
 * Imports customer records from a transaction iterator and writes them to a remote store through a
 * single Client. Initialise keeps the run settings, connects the client and caches the customer
 * groups. CreateTransactions then reads the top-level records, checks that the first one is a
 * Customer, and passes each record to CreateEntry. CreateEntry picks an update or an insert from
 * Customer_Id and the update-operation flags, syncs credit and an inline address, and writes any
 * generated ids back into the transaction. It then walks the CustomerAddress, CustomerSublogin and
 * ObviNoCustomerSublogin child sets, and every handler logs its failures and acts on them
 * according to the configured error action.
 */
using ObviNo.Connectors45.Magento.ExtensionMethods;
using Realisable.Data.Transform;
using Realisable.Resources;
using Realisable.Utils.DTO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// One instance serves one import run; it owns the _client connection from Initialise until
    /// Dispose releases it.
    /// </summary>
    internal class PushDataCustomer : IImportProcess, IDisposable
    {
        #region Constants

        private const string ENTITY = "Customer";
        private const string ENTITY_DESC = "Customer";

        /// <summary>
        /// Holds the remote customer id. A mapped but empty value selects an insert and a non-empty
        /// value selects an update; after a successful insert the new id is written back into this
        /// field.
        /// </summary>
        private const string ENTITY_ID_FIELD = "Customer_Id";
        /// <summary>
        /// Id field on child CustomerAddress records, handled by CreateDetailEntryAddress in the
        /// same way Customer_Id is handled for the parent.
        /// </summary>
        private const string CUSTOMER_ADDRESS_ID_FIELD = "Customer_Address_Id";
        /// <summary>
        /// Id of the address carried inline on the parent customer record, as distinct from the
        /// child address set; it matches the Address_ prefix used for inline street lines.
        /// </summary>
        private const string CUSTOMER_ADDRESS_INLINE_ID_FIELD = "Address_Customer_Address_Id";

        /// <summary>
        /// Number of street line fields read for each address: StreetLine1 to StreetLine4, or
        /// Address_StreetLine1 to Address_StreetLine4 for the inline address.
        /// </summary>
        private const int CUSTOMER_ADDRESS_LINE_COUNT = 4;

        /// <summary>
        /// Id field shared by both sublogin child sets; a value of "0" is treated the same as
        /// unset.
        /// </summary>
        private const string CUSTOMER_SUBLOGIN_ID_FIELD = "Id";
        private const string OBVINO_CUSTOMER_SUBLOGIN_ID_FIELD = "Id";

        #endregion

        private string _transformId;
        private TransactionIterator _iterator;
        /// <summary>
        /// CreateEntry and CreateDetailEntryAddress test the Create and Update bits separately with
        /// a bitwise AND, so a value that carries both bits allows either path for each record.
        /// </summary>
        private eERPUpdateOperation _updateOperation;
        /// <summary>
        /// Read in every catch block: Abort rethrows, while AuditRetry and Skip log the error and
        /// let the run continue.
        /// </summary>
        private eTransformErrorAction _errorAction;
        private ImportHelper _importHelper;
        private SystemConnectorDTO _systemConnector;
        private ITransformAuditController _auditController;

        /// <summary>
        /// Filled by Initialise and read only by ParseCustomerFromTransaction to turn group names
        /// into ids, so Initialise must run before any record is parsed.
        /// </summary>
        private CustomerGroup[] _customerGroups = null;

        /// <summary>
        /// Initialised with the Process specific customisation parameters.
        /// </summary>
        /// <param name="transformId">The transformation ID.</param>
        /// <param name="iterator">The data Iterator.</param>
        /// <param name="updateOperation">The preferred Update opertaion.</param>
        /// <param name="errorAction">The preferred Error handling Action.</param>
        /// <param name="helper">The Import Helper.</param> 
        /// <param name="systemConnector">The System Connector.</param> 
        /// <param name="auditController">The Audit Controller.</param>
        public void Initialise(string transformId, 
                                    TransactionIterator iterator, 
                                    eERPUpdateOperation updateOperation,
                                    eTransformErrorAction errorAction,
                                    ImportHelper helper,
                                    SystemConnectorDTO systemConnector,
                                    ITransformAuditController auditController)
        {
            // The settings are stored before the client connects, so every later method reads them
            // from these fields rather than from parameters.
            _transformId = transformId;
            _iterator = iterator;
            _updateOperation = updateOperation;
            _errorAction = errorAction;
            _importHelper = helper;
            _systemConnector = systemConnector;
            _auditController = auditController;

            // The connection is made here, ahead of the group lookup on the next line and ahead of
            // every client call made from CreateTransactions.
            _client.Connect(systemConnector);
            // Fetched once per run; group names in each record's Group_Id are matched against this
            // cached array, not looked up again for each record.
            _customerGroups = _client.GetCustomerGroups();
        }

        /// <summary>
        /// A core process that will create all of the transaction master/detail record mappings.
        /// </summary>
        public void CreateTransactions()
        {
            // An empty iterator does nothing at all: no structure check is made and no exception
            // is raised.
            if (!_iterator.EOF)
            {
                // Counts the records read so far, so that only the first record is checked for the
                // expected entity.
                int nEntries = 0;

                while (_iterator.Read())
                {
                    Transaction transaction = _iterator.Item();

                    // Only the first record's TransactionId is checked against Customer; later
                    // records go to CreateEntry whatever their id is.
                    if (nEntries == 0)
                    {
                        if (transaction.TransactionId != ENTITY)
                        {
                            throw new Exception("Invalid Data Structure. The Customer Import does not contain a [" + ENTITY + "] record.");
                        }
                    }

                    // OnProcess is reported before CreateEntry runs, so the audit sees the record
                    // even when CreateEntry fails and then swallows the error under Skip or
                    // AuditRetry.
                    _importHelper.AuditController.OnProcess(_transformId, transaction);

                    CreateEntry(transaction);

                    nEntries++;
                }
            }
        }

        #region IDisposable Support
        public void Dispose()
        {
            // Runs the same release path as the finalizer and then suppresses finalization, so the
            // client is not disposed twice.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the client in both the Dispose and the finalizer paths, then sets it to null so
        /// that a second call finds nothing to release.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {

            }

            if (_client != null)
            {
                _client.Dispose();
                _client = null;
            }
        }

        /// <summary>
        /// Fallback for an instance that was never disposed; it sends false, but the client is
        /// still released by the shared path.
        /// </summary>
        ~PushDataCustomer()
        {
            Dispose(false);
        }
        #endregion

        /// <summary>
        /// Create entry.
        /// </summary>
        protected void CreateEntry(Transaction transaction)
        {
            // Set only once a create succeeds, so the AuditRetry branch of the catch can report an
            // insert rather than an update for failures that happen after the customer exists.
            bool bIsInsert = false;

            // Bit tests: when _updateOperation carries both the Create and the Update bits,
            // bAllowInsert and bAllowUpdate are both true while bOnlyUpdate and bInsertOnly are
            // both false.
            bool bAllowInsert = ((((int)_updateOperation) & ((int)eERPUpdateOperation.Create)) == ((int)eERPUpdateOperation.Create));
            bool bAllowUpdate = ((((int)_updateOperation) & ((int)eERPUpdateOperation.Update)) == ((int)eERPUpdateOperation.Update));

            // Exact-equality tests, true only when the operation is solely Update or solely
            // Create; they drive the mode-specific rejections below.
            bool bOnlyUpdate = (_updateOperation == eERPUpdateOperation.Update);
            bool bInsertOnly = (_updateOperation == eERPUpdateOperation.Create);

            try
            {
                // Customer_Id has to be mapped even for pure inserts, because a newly created id
                // is written back into it.
                if (!transaction.HasField(ENTITY_ID_FIELD))
                {
                    throw new Exception("'" + ENTITY_ID_FIELD + "' field must be mapped.");
                }

                // Stays empty unless the field holds a value; an empty value is what sends the
                // record to the insert block and, if nothing gets created, skips the child sets.
                string customer_id = string.Empty;
                
                // The customer is parsed before the mode is decided, because both the update and
                // the insert paths send it; Group_Id names are resolved to ids at this point.
                Customer customer = ParseCustomerFromTransaction(transaction);
                // Placeholder only; it is replaced when the inline address field is mapped.
                CustomerAddress customerAddress = new CustomerAddress();

                // HasField above checks the mapping, while IsFieldSet checks for a value; a field
                // that is mapped but unset skips this block and goes on to the Update-only check
                // and the insert block.
                if (transaction.IsFieldSet(ENTITY_ID_FIELD))
                {
                    customer_id = transaction.GetValue(ENTITY_ID_FIELD).ToString();

                    TraceWriter.Write("Transaction has Customer_Id field set: " + customer_id + ".");

                    // In pure Create mode any supplied id is rejected rather than ignored, so an
                    // existing customer is never inserted again under Create.
                    if (bInsertOnly && (!string.IsNullOrEmpty(customer_id)))
                    {
                        throw new Exception("Unable to Insert customer with Customer_Id field set.");
                    }

                    // A non-empty id with Update allowed takes the update path; the insert block
                    // below is then skipped because customer_id is no longer empty.
                    if (bAllowUpdate && (customer_id != string.Empty))
                    {
                        TraceWriter.Write("Preparing Customer update...");

                        customer.customer_id = customer_id;
                        // The password hash is sent only on update; the insert path sends the
                        // plain Password field instead.
                        _importHelper.SetField(customer, "Password_hash", transaction);

                        // A false result throws, which hands the record to the error-action
                        // handling in the catch below.
                        if (_client.UpdateCustomer(customer))
                        {
                            TraceWriter.Write("Customer Updated.");

                            _importHelper.AuditController.OnUpdate(_transformId, transaction);

                            // Credit is handled only after the customer update succeeds; a value
                            // that does not parse as a double is ignored without any error.
                            if (ImportHelper.CanFieldBeSet(transaction, "CustomerCredit")) 
                            {
                                TraceWriter.Write("CustomerCredit field is mapped and set.");

                                string customerCreditSetValue = transaction.GetValue("CustomerCredit").ToString();

                                double newCredit;
                                if (double.TryParse(customerCreditSetValue, out newCredit))
                                {
                                    // The current credit is read first so that no write is made
                                    // when nothing has changed: an old value of 50 and a new value
                                    // of 50 only logs, while 50 and 75 calls SetCustomerCredit
                                    // with 75. The comparison is exact equality on doubles.
                                    double oldCredit = _client.GetCustomerCredit(customer_id); // Previous value.

                                    TraceWriter.Write(string.Format("Previous Credit: {0} - New Credit: {1}", oldCredit, newCredit));

                                    if (oldCredit != newCredit)
                                    {
                                        TraceWriter.Write("Previous and new credit values are different ==> Attempt update");

                                        // Update.
                                        _client.SetCustomerCredit(customer_id, newCredit);
                                    }
                                    else
                                    {
                                        TraceWriter.Write("Previous and new credit values are same ==> Do not attempt update");
                                    }
                                }
                            }

                            // Does the mapping have the inline address ID field defined?
                            if (transaction.HasField(CUSTOMER_ADDRESS_INLINE_ID_FIELD))
                            {
                                TraceWriter.Write("Transaction has Address_Customer_Address_Id mapped.");

                                string customer_address_id = string.Empty;
                                // Passing true reads the street lines from the Address_StreetLine
                                // fields, and SetField receives the same flag.
                                customerAddress = ParseAddressFromTransaction(transaction, true);
                                customerAddress.customer_id = customer_id;
                                // The inline address is always marked as default billing and
                                // shipping, overriding any Is_Default_* values parsed from the
                                // record.
                                customerAddress.is_default_billing = true;
                                customerAddress.is_default_shipping = true;

                                // The client returns the address object to use from here on, so
                                // the result replaces the local before it is sent.
                                customerAddress = _client.SetCustomerAddressRegionId(customerAddress);

                                // Has the inline address ID just been set to something?
                                if (transaction.IsFieldSet(CUSTOMER_ADDRESS_INLINE_ID_FIELD))
                                {
                                    customer_address_id = transaction.GetValue(CUSTOMER_ADDRESS_INLINE_ID_FIELD).ToString();

                                    TraceWriter.Write("Transaction has Address_Customer_Address_Id field set: " + customer_address_id + ".");

                                    // If inline ID is set..
                                    if (customer_address_id != string.Empty)
                                    {
                                        // Unlike the insert path, this update does not check the
                                        // address's required fields before sending it.
                                        customerAddress.customer_address_id = customer_address_id;

                                        if (_client.UpdateCustomerAddress(customerAddress))
                                        {
                                            TraceWriter.Write("Customer Address updated.");
                                        }
                                        else
                                        {
                                            throw new Exception("Unable to update Customer Address.");
                                        }
                                    }
                                }
                                else // Not set, therefore need to add and set it.
                                {
                                    TraceWriter.Write("Transaction does not have Address_Customer_Address_Id field set.");

                                    string newCustomerAddressId = _client.AddCustomerAddress(customerAddress);
                                    if (newCustomerAddressId != string.Empty)
                                    {
                                        TraceWriter.Write("Customer Address added with ID of " + newCustomerAddressId + ".");

                                        transaction.SetFieldValue(CUSTOMER_ADDRESS_INLINE_ID_FIELD, newCustomerAddressId, true);
                                    }
                                    else
                                    {
                                        throw new Exception("Unable to add Customer Address.");
                                    }

                                }
                            }
                            else
                            {
                                TraceWriter.Write("Transaction does not have Address_Customer_Address_Id mapped.");
                            }

                        }
                        else
                        {
                            // Raised when UpdateCustomer returns false. Credit and address
                            // handling run only after a successful update, so none of them happen
                            // for this record.
                            throw new Exception("Unable to update Customer.");
                        }
                    }
                }
                else
                {
                    // Customer_Id is mapped but has no value: only pure Update mode rejects this,
                    // and every other mode goes on to the insert block below.
                    if (bOnlyUpdate)
                    {
                        throw new Exception("Customer_Id must be mapped to a valid value for Update mode.");
                    }
                }

                // Reached both when the id was unset and when it was set to an empty string; for
                // example, a mapped Customer_Id of "" with Create allowed inserts a new customer.
                if (bAllowInsert && (customer_id == string.Empty))
                {
                    TraceWriter.Write("Preparing insert...");

                    if (customer.HasRequiredFieldsSet()) // Note, this doesn't consider the DOB or Password fields.
                    {
                        TraceWriter.Write("Customer has required fields set.");

                        // Password is set only on the insert path, after the required-field check
                        // and just before the create call.
                        _importHelper.SetField(customer, "Password", transaction);

                        // An empty return value means the create failed, and that leads to the
                        // exception further down.
                        customer_id = _client.CreateCustomer(customer);
                        if (customer_id != string.Empty)
                        {
                            TraceWriter.Write("Customer created with Customer_Id: " + customer_id);

                            // The new id is written back before OnInsert so that the audit and the
                            // child-set processing below both see the created id.
                            transaction.SetFieldValue(ENTITY_ID_FIELD, customer_id, true);
                            // Flagged straight after the create, so any failure in the later
                            // credit or address steps is re-audited as an insert under AuditRetry.
                            bIsInsert = true;

                            _importHelper.AuditController.OnInsert(_transformId, transaction);

                            // Same credit handling as on the update path; the credit of the newly
                            // created customer is still read first and written only if it differs.
                            if (ImportHelper.CanFieldBeSet(transaction, "CustomerCredit"))
                            {
                                TraceWriter.Write("CustomerCredit field is mapped and set.");

                                string customerCreditSetValue = transaction.GetValue("CustomerCredit").ToString();

                                double newCredit;
                                if (double.TryParse(customerCreditSetValue, out newCredit))
                                {
                                    double oldCredit = _client.GetCustomerCredit(customer_id); // Previous value.

                                    TraceWriter.Write(string.Format("Previous Credit: {0} - New Credit: {1}", oldCredit, newCredit));

                                    if (oldCredit != newCredit)
                                    {
                                        TraceWriter.Write("Previous and new credit values are different ==> Attempt update");

                                        // Update.
                                        _client.SetCustomerCredit(customer_id, newCredit);
                                    }
                                    else
                                    {
                                        TraceWriter.Write("Previous and new credit values are same ==> Do not attempt update");
                                    }
                                }
                            }

                            // Does the mapping have the inline address ID field defined?
                            if (transaction.HasField(CUSTOMER_ADDRESS_INLINE_ID_FIELD))
                            {
                                TraceWriter.Write("This transaction has Address_Customer_Address_Id mapped.");

                                string customer_address_id = string.Empty;
                                customerAddress = ParseAddressFromTransaction(transaction, true);
                                customerAddress.customer_id = customer_id;
                                customerAddress.is_default_billing = true;
                                customerAddress.is_default_shipping = true;

                                // Fails the whole customer record while listing the missing
                                // address fields. By this point the customer has already been
                                // created and audited as an insert.
                                if (!customerAddress.HasRequiredFieldsSet())
                                {
                                    throw new Exception("Required fields not set for inline Customer Address: " +
                                                        string.Join(", ", customerAddress.GetMissingRequiredFields().ToArray()));
                                }

                                // Region id is resolved after the required-field check and before
                                // the add, matching the order used for child addresses.
                                customerAddress = _client.SetCustomerAddressRegionId(customerAddress);

                                string newCustomerAddressId = _client.AddCustomerAddress(customerAddress);
                                if (newCustomerAddressId != string.Empty)
                                {
                                    TraceWriter.Write("Customer Address created with Customer_Address_Id: " + newCustomerAddressId);

                                    // The new inline address id is written back so the transaction
                                    // holds the id of the address that was created.
                                    transaction.SetFieldValue(CUSTOMER_ADDRESS_INLINE_ID_FIELD, newCustomerAddressId, true);
                                }
                                else
                                {
                                    throw new Exception("Unable to insert Customer Address.");
                                }
                            }
                            else
                            {
                                TraceWriter.Write("This transaction does not have Address_Customer_Address_Id mapped.");
                            }

                        }
                        else
                        {
                            throw new Exception("Unable to insert Customer.");
                        }
                    }
                    else
                    {
                        throw new Exception("Required fields (FirstName, Lastname, Email) not set.");
                    }

                }

                ////////////////////////////////////////////////////////////////////////////////////////////////////////////
                if (customer_id != string.Empty)
                {
                    // Process address entities if available.
                    if (_iterator.HasChild("CustomerAddress"))
                    {
                        // HasChild confirms the set exists and MoveChild moves the iterator into
                        // it; Read then walks the child records until they run out.
                        if (_iterator.MoveChild("CustomerAddress"))
                        {
                            int nDetailEntries = 0;

                            while (_iterator.Read())
                            {
                                nDetailEntries++;

                                // The parent's id is passed down so that each address is attached
                                // to this customer.
                                CreateDetailEntryAddress(_iterator.Item(), customer_id);
                            }

                            // Returns the iterator to the parent level so that the outer Read in
                            // CreateTransactions moves on to the next customer.
                            _iterator.MoveParent();
                        }
                    }

                    // Process Magento DEFAULT Customer Sublogin entities if available.
                    if (_iterator.HasChild("CustomerSublogin"))
                    {
                        if (_iterator.MoveChild("CustomerSublogin"))
                        {
                            int nDetailEntries = 0;

                            while (_iterator.Read())
                            {
                                nDetailEntries++;

                                // No customer id is passed here; the sublogin is built only from
                                // the child record's own mapped fields.
                                CreateDetailEntrySublogin(_iterator.Item());
                            }

                            _iterator.MoveParent();
                        }
                    }

                    // Process CUSTOM ObviNo Customer Sublogin entities if available.
                    if (_iterator.HasChild("ObviNoCustomerSublogin"))
                    {
                        if (_iterator.MoveChild("ObviNoCustomerSublogin"))
                        {
                            int nDetailEntries = 0;

                            while (_iterator.Read())
                            {
                                nDetailEntries++;

                                // The ObviNo sublogin is also built only from its own fields,
                                // which include a mapped CustomerId.
                                CreateDetailEntryObviNoSublogin(_iterator.Item());
                            }

                            _iterator.MoveParent();
                        }
                    }
                }
                ////////////////////////////////////////////////////////////////////////////////////////////////////////////
            }
            catch (Exception ex)
            {
                // Every error action logs the exception through LogError with this message; only
                // Abort lets the exception leave CreateEntry and end the loop in
                // CreateTransactions.
                string strError = "Error processing " + ENTITY + " record.";
                TraceWriter.WriteError(transaction.TransactionId + " - " + ex.Message);

                switch (_errorAction)
                {
                    case eTransformErrorAction.Abort:
                        {
                            _importHelper.LogError(transaction, ex, strError + "  The entry will be discarded.");
                            throw; // Rethrow the error so that this process (and the thread) aborts!
                        }

                    // The record is audited again as an insert or an update according to
                    // bIsInsert; for example, a credit failure after a successful create is
                    // reported as OnInsert, while a failure before any write is reported as
                    // OnUpdate.
                    case eTransformErrorAction.AuditRetry:
                        {
                            _importHelper.LogError(transaction, ex, strError + "  The entry will attempt to re-save.");

                            if (bIsInsert)
                            {
                                _importHelper.AuditController.OnInsert(_transformId, transaction);
                            }
                            else
                            {
                                _importHelper.AuditController.OnUpdate(_transformId, transaction);
                            }
                            break;
                        }

                    // The record is logged and dropped, and CreateTransactions goes on with the
                    // next record.
                    case eTransformErrorAction.Skip:
                        {
                            _importHelper.LogError(transaction, ex, strError + "  The entry will be discarded.");
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Creates a Customer Address Insert/Update/Create entry for the customer ID.
        /// </summary>
        private void CreateDetailEntryAddress(Transaction transaction, string customer_id)
        {
            TraceWriter.Write("CreateDetailEntryAddress(transaction, " + customer_id + ")");

            // The same bit tests as in CreateEntry, repeated for each address record.
            bool bAllowUpdate = ((((int)_updateOperation) & ((int)eERPUpdateOperation.Update)) == ((int)eERPUpdateOperation.Update));
            bool bAllowInsert = ((((int)_updateOperation) & ((int)eERPUpdateOperation.Create)) == ((int)eERPUpdateOperation.Create));

            // True only when Update is allowed and Create is not; it decides whether an address
            // whose id is set but empty counts as an error.
            bool isUpdate = (bAllowUpdate && !bAllowInsert);

            // Reported before the try block, so every child address is audited as processed
            // whether or not it fails.
            _importHelper.AuditController.OnProcess(_transformId, transaction);

            try
            {
                // For an Address Detail record, if the Customer_Address_Id Field is not mapped, do not update or insert therefore, nothing will happen period.
                if (transaction.HasField(CUSTOMER_ADDRESS_ID_FIELD))
                {
                    TraceWriter.Write("Transaction has Customer_Address_Id mapped.");

                    string customer_address_id = string.Empty;
                    // Passing false reads the plain StreetLine1 to StreetLine4 fields.
                    CustomerAddress customerAddress = ParseAddressFromTransaction(transaction, false);
                    customerAddress.customer_id = customer_id;

                    // Only a set id can lead to an update; an unset id goes straight to the insert
                    // check below.
                    if (transaction.IsFieldSet(CUSTOMER_ADDRESS_ID_FIELD))
                    {
                        customer_address_id = transaction.GetValue(CUSTOMER_ADDRESS_ID_FIELD).ToString();

                        TraceWriter.Write("Transaction has Customer_Address_Id field set:" + customer_address_id + ".");

                        // If an Update entry.
                        if (bAllowUpdate && (customer_address_id != string.Empty))
                        {
                            TraceWriter.Write("Preparing CustomerAddress update...");

                            customerAddress.customer_address_id = customer_address_id;
                            // Region id is resolved just before the update, so the address that is
                            // sent is the one the client returns.
                            customerAddress = _client.SetCustomerAddressRegionId(customerAddress);

                            if (_client.UpdateCustomerAddress(customerAddress))
                            {
                                TraceWriter.Write("Customer Address updated.");

                                _importHelper.AuditController.OnUpdate(_transformId, transaction);
                            }
                            else
                            {
                                throw new Exception("Unable to update Customer Address for Customer_Id " + customer_id + ".");
                            }
                        }
                        else
                        {
                            // A set but empty id is an error only in pure Update mode; when Create
                            // is also allowed the record falls through to the insert block.
                            if (isUpdate)
                            {
                                throw new Exception("Customer_Address_Id must be mapped to a valid value for Update mode.");
                            }
                        }
                    }

                    // If Insert entry
                    if (bAllowInsert && (customer_address_id == string.Empty))
                    {
                        TraceWriter.Write("Preparing CustomerAddress insert for Customer_Id " + customer_id + "...");

                        // The required fields are checked before the region lookup and the add,
                        // and any missing names are listed in the exception.
                        if (customerAddress.HasRequiredFieldsSet())
                        {
                            TraceWriter.Write("Address has required fields set.");

                            customerAddress = _client.SetCustomerAddressRegionId(customerAddress);
                            customer_address_id = _client.AddCustomerAddress(customerAddress);
                            if (customer_address_id != string.Empty)
                            {
                                TraceWriter.Write("Customer Address created with Customer_Address_Id: " + customer_address_id + ".");

                                // The new address id is written back before OnInsert, so the audit
                                // records the created id.
                                transaction.SetFieldValue(CUSTOMER_ADDRESS_ID_FIELD, customer_address_id, true);
                                _importHelper.AuditController.OnInsert(_transformId, transaction);
                            }
                            else
                            {
                                throw new Exception("Unable to insert Customer Address.");
                            }
                        }
                        else
                        {
                            throw new Exception("Required fields not set on Customer Address: " +
                                                string.Join(", ", customerAddress.GetMissingRequiredFields().ToArray()));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged here, unlike CreateEntry, which passes the exception
                // and a descriptive text.
                _importHelper.LogError(transaction, ex.Message);

                switch (_errorAction)
                {
                    case eTransformErrorAction.Abort:      //records will not be loaded
                        {
                            // The child loop runs inside CreateEntry's try block, so this rethrow
                            // reaches CreateEntry's catch, where the parent customer record is
                            // logged and, under Abort, rethrown again.
                            throw; //rethrow error
                        }

                    case eTransformErrorAction.AuditRetry: //records can not be audited therefore there are no records to retry
                        {
                            break;
                        }

                    case eTransformErrorAction.Skip:        //records will not be loaded
                        {
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Creates a Customer Sublogin Insert/Update/Create entry for the customer ID.
        /// </summary>
        private void CreateDetailEntrySublogin(Transaction transaction)
        {
            TraceWriter.Write("CreateDetailEntrySublogin()");

            _importHelper.AuditController.OnProcess(_transformId, transaction);

            try
            {
                // For an Sublogin Detail record, if the Id Field is not mapped, do not update or insert therefore, nothing will happen period.
                if (transaction.HasField(CUSTOMER_SUBLOGIN_ID_FIELD))
                {
                    TraceWriter.Write("Sublogin transaction has Id mapped.");

                    Sublogin sublogin = ParseSubloginFromTransaction(transaction);
                    string subloginId = string.Empty;

                    // "0" counts as unset: an Id of "0" or no value creates a new sublogin, while
                    // an Id of "12" updates sublogin 12.
                    if (transaction.IsFieldSet(CUSTOMER_SUBLOGIN_ID_FIELD) && transaction.GetValue(CUSTOMER_SUBLOGIN_ID_FIELD).ToString() != "0")
                    {
                        subloginId = _client.SubloginUpdate(transaction.GetValue(CUSTOMER_SUBLOGIN_ID_FIELD).ToString(), sublogin);
                        // OnUpdate is reported without checking the returned id, so an empty
                        // result is still audited as an update.
                        _importHelper.AuditController.OnUpdate(_transformId, transaction);
                    }
                    else
                    {
                        subloginId = _client.SubloginCreate(sublogin);
                        _importHelper.AuditController.OnInsert(_transformId, transaction);
                    }

                    // Whichever call ran, its returned id is written back, so a created sublogin's
                    // id replaces the "0" or blank value.
                    transaction.SetFieldValue(CUSTOMER_SUBLOGIN_ID_FIELD, subloginId, true);
                }
                else
                {
                    // The record is logged and left untouched, with no create or update and no
                    // audit beyond OnProcess.
                    TraceWriter.Write("Sublogin transaction DOES NOT HAVE Id mapped.");
                }
            }
            catch (Exception ex)
            {
                _importHelper.LogError(transaction, ex.Message);

                switch (_errorAction)
                {
                    case eTransformErrorAction.Abort:      //records will not be loaded
                        {
                            throw; //rethrow error
                        }

                    case eTransformErrorAction.AuditRetry: //records can not be audited therefore there are no records to retry
                        {
                            break;
                        }

                    case eTransformErrorAction.Skip:        //records will not be loaded
                        {
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Creates an ObviNo Customer Sublogin Insert/Update/Create entry for the customer ID.
        /// </summary>
        private void CreateDetailEntryObviNoSublogin(Transaction transaction)
        {
            TraceWriter.Write("CreateDetailEntryObviNoSublogin()");

            // Reported before the try block, as for the other child handlers, so every ObviNo
            // sublogin record is audited as processed.
            _importHelper.AuditController.OnProcess(_transformId, transaction);

            try
            {
                // When the Id field is not mapped the record is skipped without a log message,
                // unlike the default sublogin handler.
                if (transaction.HasField(OBVINO_CUSTOMER_SUBLOGIN_ID_FIELD))
                {
                    TraceWriter.Write("ObviNoSublogin transaction has Id field [" + OBVINO_CUSTOMER_SUBLOGIN_ID_FIELD + "] mapped.");

                    ObviNoSublogin obviNoSublogin = ParseObviNoSubloginFromTransaction(transaction);
                    string obviNoSubloginId = string.Empty;

                    // As with the default sublogin, an Id of "0" counts as unset, so the sublogin
                    // is created rather than updated.
                    if (transaction.IsFieldSet(OBVINO_CUSTOMER_SUBLOGIN_ID_FIELD) && transaction.GetValue(OBVINO_CUSTOMER_SUBLOGIN_ID_FIELD).ToString() != "0")
                    {
                        string possibleId = transaction.GetValue(OBVINO_CUSTOMER_SUBLOGIN_ID_FIELD).ToString();

                        // The raw Id is logged before the update call, so it appears in the trace
                        // even if the call fails.
                        TraceWriter.Write("Sublogin Id: [" + possibleId + "]");

                        if (possibleId != "0")
                        {
                            obviNoSubloginId = _client.ObviNoSubloginUpdate(transaction.GetValue(OBVINO_CUSTOMER_SUBLOGIN_ID_FIELD).ToString(), obviNoSublogin);
                            _importHelper.AuditController.OnUpdate(_transformId, transaction);
                        }
                    }
                    else
                    {
                        // Reached when the Id is unset or "0"; the new sublogin's id is written
                        // back below.
                        obviNoSubloginId = _client.ObviNoSubloginCreate(obviNoSublogin);
                        _importHelper.AuditController.OnInsert(_transformId, transaction);
                    }

                    // The returned id replaces the value in the transaction after either the
                    // update or the create.
                    transaction.SetFieldValue(OBVINO_CUSTOMER_SUBLOGIN_ID_FIELD, obviNoSubloginId, true);
                }
            }
            catch (Exception ex)
            {
                _importHelper.LogError(transaction, ex.Message);

                switch (_errorAction)
                {
                    case eTransformErrorAction.Abort:      //records will not be loaded
                        {
                            throw; //rethrow error
                        }

                    case eTransformErrorAction.AuditRetry: //records can not be audited therefore there are no records to retry
                        {
                            break;
                        }

                    case eTransformErrorAction.Skip:        //records will not be loaded
                        {
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Builds a Customer from fifteen mapped fields through ImportHelper.SetField, then
        /// replaces any group names in Group_Id with group ids taken from the cached
        /// _customerGroups.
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

            // Validate the value of Group Id
            if (!string.IsNullOrEmpty(customer.group_id))
            {
                var idsToAdd = new List<string>();
                // Group_Id may hold several comma-separated entries; entries that are empty
                // between commas are dropped by the split options.
                var values = customer.group_id.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var groupId in values)
                {
                    // Integer entries are passed through trimmed. They are not checked against
                    // the fetched groups.
                    if (groupId.Trim().IsInteger()) 
                    {
                        // For example, "3, Wholesale" keeps "3" unchanged and looks up "Wholesale"
                        // by name.
                        idsToAdd.Add(groupId.Trim());
                    }
                    else
                    {
                        // Find the name.
                        var matchedGroups = _customerGroups.Where(group => string.Compare(group.Code, groupId.Trim(), true) == 0);
                        if (matchedGroups.Count() > 0)
                        {
                            idsToAdd.Add(matchedGroups.First().Id);
                        }
                    }
                }

                // Joined with ", ": for example, if "Wholesale" has Id 7 the result is "3, 7". If
                // every entry is dropped, group_id ends up as an empty string.
                customer.group_id = string.Join(", ", idsToAdd.ToArray());
            }

            return customer;
        }

        /// <summary>
        /// Builds an address from its mapped fields; the inline flag is passed to SetField and
        /// selects the street line prefix.
        /// </summary>
        private CustomerAddress ParseAddressFromTransaction(Transaction transaction, bool inline)
        {
            CustomerAddress customerAddress = new CustomerAddress();

            _importHelper.SetField(customerAddress, "City", transaction, inline);
            _importHelper.SetField(customerAddress, "Company", transaction, inline);
            _importHelper.SetField(customerAddress, "Country_Id", transaction, inline);
            _importHelper.SetField(customerAddress, "Fax", transaction, inline);
            _importHelper.SetField(customerAddress, "Firstname", transaction, inline);
            _importHelper.SetField(customerAddress, "Lastname", transaction, inline);
            _importHelper.SetField(customerAddress, "Middlename", transaction, inline);
            _importHelper.SetField(customerAddress, "Postcode", transaction, inline);
            _importHelper.SetField(customerAddress, "Prefix", transaction, inline);
            _importHelper.SetField(customerAddress, "Region_Id", transaction, inline);
            _importHelper.SetField(customerAddress, "Region", transaction, inline);
            _importHelper.SetField(customerAddress, "Suffix", transaction, inline);
            _importHelper.SetField(customerAddress, "Telephone", transaction, inline);
            _importHelper.SetField(customerAddress, "Tax_Id", transaction, inline);
            _importHelper.SetField(customerAddress, "Is_Default_Billing", transaction, inline);
            _importHelper.SetField(customerAddress, "Is_Default_Shipping", transaction, inline);

            List<string> streetLineValues = new List<string>();
            // Inline addresses read Address_StreetLine1 to Address_StreetLine4, and child
            // addresses read StreetLine1 to StreetLine4.
            string streetLineFieldName = inline ? "Address_StreetLine" : "StreetLine";
            // Runs with i from 1 to CUSTOMER_ADDRESS_LINE_COUNT, so the field names are numbered
            // from 1 rather than 0.
            for (int i = 1; i < (CUSTOMER_ADDRESS_LINE_COUNT + 1); i++)
            {
                string fieldName = streetLineFieldName + i.ToString();
                streetLineValues.Add(GetValueOrEmptyString(transaction, fieldName));
            }

            // Always four lines joined by newlines, including empty ones; for example, only
            // StreetLine1 set to "High St" gives "High St\n\n\n".
            customerAddress.street = string.Join("\n", streetLineValues.ToArray());

            return customerAddress;
        }

        /// <summary>
        /// Maps the six fields of a default sublogin; the Id field is read separately by
        /// CreateDetailEntrySublogin.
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
        /// Maps the fields of an ObviNo sublogin, including its own CustomerId and Password; the Id
        /// field is read separately by the caller.
        /// </summary>
        private ObviNoSublogin ParseObviNoSubloginFromTransaction(Transaction transaction)
        {
            ObviNoSublogin obviNoSublogin = new ObviNoSublogin();

            _importHelper.SetField(obviNoSublogin, "EntityId", transaction);
            _importHelper.SetField(obviNoSublogin, "CustomerId", transaction);
            _importHelper.SetField(obviNoSublogin, "Email", transaction);
            _importHelper.SetField(obviNoSublogin, "OptionalEmail", transaction);
            _importHelper.SetField(obviNoSublogin, "Password", transaction);
            _importHelper.SetField(obviNoSublogin, "FirstName", transaction);
            _importHelper.SetField(obviNoSublogin, "LastName", transaction);
            _importHelper.SetField(obviNoSublogin, "ExpireDate", transaction);
            _importHelper.SetField(obviNoSublogin, "Active", transaction);
            _importHelper.SetField(obviNoSublogin, "SendBackendEmails", transaction);
            _importHelper.SetField(obviNoSublogin, "StoreId", transaction);
            _importHelper.SetField(obviNoSublogin, "AddressIds", transaction);
            _importHelper.SetField(obviNoSublogin, "CreateSublogins", transaction);
            _importHelper.SetField(obviNoSublogin, "IsSubscribed", transaction);
            _importHelper.SetField(obviNoSublogin, "Prefix", transaction);
            _importHelper.SetField(obviNoSublogin, "Acl", transaction);
            _importHelper.SetField(obviNoSublogin, "OrderNeedsApproval", transaction);
            _importHelper.SetField(obviNoSublogin, "OrderApprovalAmountCheck", transaction);

            return obviNoSublogin;
        }

        /// <summary>
        /// Both checks must pass; a field that is mapped but has no value also yields the empty
        /// string.
        /// </summary>
        private static string GetValueOrEmptyString(Transaction transaction, string field)
        {
            // Used where a field value could be null to prevent null ref exceptions.
            return transaction.HasField(field) && transaction.IsFieldSet(field) ? transaction.GetValue(field).ToString() : string.Empty;
        }

        /// <summary>
        /// Created along with the instance and used for every remote read and write; Initialise
        /// connects it, and Dispose releases it and clears the field.
        /// </summary>
        private Client _client = new Client();
    }
}
