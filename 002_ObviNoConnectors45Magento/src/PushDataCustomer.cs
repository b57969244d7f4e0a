/*
 * Imports customer records from a TransactionIterator into a remote store reached through a
 * Client, choosing for each record whether to update or insert from the eERPUpdateOperation flags.
 * Initialise must run first: it stores the settings, connects the client and caches the customer
 * groups that are later used to turn group codes into IDs. CreateTransactions walks the top-level
 * transactions and hands each one to CreateEntry. CreateEntry writes the customer, its credit and
 * an optional inline default address, then steps the shared iterator into the CustomerAddress,
 * CustomerSublogin and ObviNoCustomerSublogin child collections and processes each child. New IDs
 * are written back into the transactions, and failures are logged and then either rethrown or
 * absorbed according to the eTransformErrorAction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Realisable.Resources;
using Realisable.Data.Transform;
using Realisable.Data;
using Realisable.Utils.DTO;
using Realisable.Log;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// Imports Customer records into the store, one transaction at a time, together with their
    /// CustomerAddress, CustomerSublogin and ObviNoCustomerSublogin child records. Each record is
    /// updated, inserted or both, depending on the eERPUpdateOperation flags given to Initialise.
    /// </summary>
    internal class PushDataCustomer : IImportProcess
    {
        #region Private Constants
        /// <summary>
        ///     Defines the name of the Helper Entity
        /// </summary>
        private const string ENTITY = "Customer";
        /// <summary>
        ///     Defines the description of the Helper Entity
        /// </summary>
        private const string ENTITY_DESC = "Customer";
        /// <summary>
        ///     Defines the ID Field name
        /// </summary>
        private const string ENTITY_ID_FIELD = "Customer_Id";
        /// <summary>
        /// Holds the same field name as ENTITY_ID_FIELD. CreateEntry checks that the field is
        /// mapped through ENTITY_ID_FIELD and reads its value through this constant, so the two
        /// must stay equal.
        /// </summary>
        private const string CUSTOMER_ID_FIELD = "Customer_Id";
        private const string CUSTOMER_ADDRESS_ID_FIELD = "Customer_Address_Id";
        /// <summary>
        /// The address ID field carried on the Customer transaction itself, for the inline default
        /// address. Its street lines are read with the "Address_StreetLine" prefix rather than
        /// "StreetLine" (see ParseAddressFromTransaction).
        /// </summary>
        private const string CUSTOMER_ADDRESS_INLINE_ID_FIELD = "Address_Customer_Address_Id";
        /// <summary>
        /// Number of numbered street-line fields read for each address, counting from 1. For
        /// example, StreetLine1 to StreetLine4 are read for a child address and Address_StreetLine1
        /// to Address_StreetLine4 for the inline one.
        /// </summary>
        private const int CUSTOMER_ADDRESS_LINE_COUNT = 4;
        /// <summary>
        /// Both sublogin handlers key on a field called "Id". A set value other than "0" selects an
        /// update of that sublogin.
        /// </summary>
        private const string CUSTOMER_SUBLOGIN_ID_FIELD = "Id";
        private const string OBVINO_CUSTOMER_SUBLOGIN_ID_FIELD = "Id";

        #endregion


        #region Private Data members

        /// <summary>
        /// All of these fields are assigned only in Initialise, so CreateTransactions and every
        /// handler it reaches depend on Initialise having been called first.
        /// </summary>
        private String _transformId;
        private TransactionIterator _iterator;
        /// <summary>
        /// Bit flags tested with &amp; against UpdateExisting and AddNew. With both bits set, a
        /// record with an ID is updated and a record without one is inserted.
        /// </summary>
        private eERPUpdateOperation _updateOperation;
        /// <summary>
        /// Decides what each catch block does after logging. Abort rethrows, and the other values
        /// let processing move on to the next record.
        /// </summary>
        private eTransformErrorAction _errorAction;
        private ImportHelper _importHelper;
        private SystemConnectorDTO _systemConnector;
        private ITransformAuditController _auditController;

        #endregion

        #region Public Methods

        /// <summary>
        /// Stores the arguments, then connects the client and loads the customer groups once for
        /// the whole run. Neither remote call is guarded here, so a connection or lookup failure
        /// propagates to the caller before any record is read.
        /// </summary>
        public void Initialise(
            string transformId,
            TransactionIterator iterator,
            eERPUpdateOperation updateOperation,
            eTransformErrorAction errorAction,
            ImportHelper helper,
            SystemConnectorDTO systemConnector,
            Realisable.Data.Transform.ITransformAuditController auditController)
        {
            _transformId = transformId;
            _iterator = iterator;
            _updateOperation = updateOperation;
            _errorAction = errorAction;
            _importHelper = helper;
            _systemConnector = systemConnector;
            _auditController = auditController;

            // The client receives the connector settings here, before the group lookup and every
            // later remote call made through the same _client.
            _client.ConnectToMagento(systemConnector);

            // Cached once per import. ParseCustomerFromTransaction searches this array for every
            // customer whose group value is not numeric.
            _customerGroups = _client.GetCustomerGroups();
        }

        /// <summary>
        /// Reads top-level transactions in order. Only the first one is checked to be a Customer
        /// record, and every record read is audited as processed and passed to CreateEntry. An
        /// iterator already at EOF does nothing. The structure check throws outside any catch, so
        /// it stops the import whatever the error action is.
        /// </summary>
        public void CreateTransactions()
        {
            if (!_iterator.EOF)
            {
                int count = 0;
                while (_iterator.Read())
                {
                    Transaction transaction = _iterator.Item();

                    // count only identifies the first record. If the first TransactionId is, for
                    // example, "CustomerAddress", the exception fires before anything is sent to
                    // the store.
                    if (count == 0)
                    {
                        if (transaction.TransactionId != ENTITY)
                        {
                            throw new Exception(String.Format("Invalid Data Structure. The {0} Import does not contain a [{1}] record.", ENTITY_DESC, ENTITY));
                        }
                    }

                    // OnProcess is recorded before CreateEntry, so the record appears in the audit
                    // even when CreateEntry fails and only logs the error.
                    _importHelper.AuditController.OnProcess(_transformId, transaction);
                    CreateEntry(transaction);
                    count++;
                }
            }
        }
        
        #endregion

        #region Private Methods

        /// <summary>
        ///     Creates a Customer Entry.
        /// </summary>
        private void CreateEntry(Transaction transaction)
        {
            // Set to true only once CreateCustomer has returned an ID. This lets the TryUpdate
            // error path audit the record as an insert instead of an update when a later step
            // (credit, address, children) fails.
            bool inserted = false;

            // The two flags decode the mode. UpdateExisting alone gives onlyUpdate, AddNew alone
            // gives onlyInsert, and both allow either path. With neither flag set no customer is
            // written, but a set Customer_Id still leads into child processing further down.
            bool flagUpdate = ((_updateOperation & eERPUpdateOperation.UpdateExisting) == eERPUpdateOperation.UpdateExisting);
            bool flagInsert = ((_updateOperation & eERPUpdateOperation.AddNew) == eERPUpdateOperation.AddNew);

            bool onlyInsert = flagInsert && !flagUpdate;

            bool onlyUpdate = flagUpdate && !flagInsert;

            try
            {
                // The ID field must be mapped even for inserts, where its value is left empty.
                // Without the mapping, the record fails before any remote call and goes to the
                // catch below.
                if (!transaction.HasField(ENTITY_ID_FIELD)) { throw new Exception(String.Format("'{0}' field not set.", ENTITY_ID_FIELD)); }
                TraceWriter.Write(String.Format("Transaction has {0} mapped.", ENTITY_ID_FIELD));
                
                // Unique Key and Primary Key are the same.
                String id = String.Empty;

                // Built before the mode is decided, so both the update and the insert path send
                // the same parsed values. Group codes have already been resolved to IDs at this
                // point.
                Customer newCustomer = ParseCustomerFromTransaction(transaction);
                // A placeholder only. Each branch that uses an address replaces it with a freshly
                // parsed one.
                CustomerAddress newCustomerAddress = new CustomerAddress();
                
                // IsFieldSet separates "mapped but empty" from "mapped with a value". When it is
                // not set, id stays empty, which leads to the insert block when AddNew is on or to
                // the onlyUpdate exception otherwise.
                if (transaction.IsFieldSet(CUSTOMER_ID_FIELD))
                {
                    id = transaction.GetValue(CUSTOMER_ID_FIELD).ToString();
                    TraceWriter.Write(String.Format("Transaction has {0} field set: {1}.", CUSTOMER_ID_FIELD, id));

                    // In insert-only mode a supplied ID is an error. For example, Customer_Id "15"
                    // with only AddNew set throws here and nothing is sent.
                    if (onlyInsert && !String.IsNullOrEmpty(id))
                    {
                        throw new Exception(String.Format("Unable to Insert customer with {0} field set.", CUSTOMER_ID_FIELD));
                    }

                    // Runs when updates are allowed and an ID is present. Because id stays
                    // non-empty, the insert block below is skipped even when AddNew is also set.
                    if (flagUpdate && id != String.Empty)
                    {
                        TraceWriter.Write("Preparing Customer update...");
                        newCustomer.customer_id = id;

                        // Only the update path maps Password_hash. The insert path maps the plain
                        // Password field instead.
                        _importHelper.SetField(newCustomer, "Password_hash", transaction);

                        // A false return throws, so the credit and inline address steps run only
                        // after the customer update has succeeded.
                        if (_client.UpdateCustomer(newCustomer))
                        {
                            // Update has succeeded.
                            TraceWriter.Write("Customer Updated.");
                            _importHelper.AuditController.OnUpdate(_transformId, transaction);

                            // Credit is written separately, after the customer. The mapped value
                            // must parse as a double (current culture), or the step is skipped
                            // without error. The current credit is fetched first and
                            // SetCustomerCredit is called only on a difference: old 10 and new 10
                            // makes no call, while old 10 and new 25.5 sets 25.5.
                            if (_importHelper.CanFieldBeSet(transaction, "CustomerCredit"))
                            {
                                TraceWriter.Write(string.Format("{0} field is mapped and set.", "CustomerCredit"));
                                double newCredit;
                                if (double.TryParse(transaction.GetValue("CustomerCredit").ToString(), out newCredit))
                                {
                                    var oldCredit = _client.GetCustomerCredit(id);
                                    TraceWriter.Write(string.Format("Previous Credit: {0} - New Credit: {1}", oldCredit, newCredit));
                                    if (oldCredit != newCredit)
                                    {
                                        TraceWriter.Write(string.Format("Previous and new credit values are different ==> Attempt update"));
                                        _client.SetCustomerCredit(id, newCredit);
                                    }
                                    else
                                    {
                                        TraceWriter.Write(string.Format("Previous and new credit values are same ==> Do not attempt update"));
                                    }
                                }
                            }

                            // HasField only tests that the inline address is mapped. The parsed
                            // address is always marked as the default billing and shipping address
                            // and gets its region resolved before any write.
                            if (transaction.HasField(CUSTOMER_ADDRESS_INLINE_ID_FIELD))
                            {
                                TraceWriter.Write(String.Format("Transaction has {0} mapped.", CUSTOMER_ADDRESS_INLINE_ID_FIELD), "CreateEntry");
                                string addressId = String.Empty;

                                newCustomerAddress = ParseAddressFromTransaction(transaction, true);
                                newCustomerAddress.customer_id = id;
                                newCustomerAddress.is_default_billing = true;
                                newCustomerAddress.is_default_shipping = true;
                                // The result of SetCustomerAddressRegionId replaces the local
                                // object, so what is sent afterwards is the returned address.
                                newCustomerAddress = _client.SetCustomerAddressRegionId(newCustomerAddress);

                                // A set ID updates that existing address, and an unset ID adds a
                                // new one. A set value that converts to an empty string matches
                                // neither branch, so no address is written.
                                if (transaction.IsFieldSet(CUSTOMER_ADDRESS_INLINE_ID_FIELD))
                                {
                                    addressId = transaction.GetValue(CUSTOMER_ADDRESS_INLINE_ID_FIELD).ToString();
                                    TraceWriter.Write(String.Format("Transaction has {0} field set: {1}.", CUSTOMER_ADDRESS_INLINE_ID_FIELD, addressId), "CreateEntry");

                                    // Mapped correctly and has a value set
                                    // Update CustomerAddress
                                    if (addressId != string.Empty)
                                    {
                                        newCustomerAddress.customer_address_id = addressId;
                                        // A false return from UpdateCustomerAddress is only not
                                        // traced. No exception is raised, unlike a failed customer
                                        // update.
                                        if (_client.UpdateCustomerAddress(newCustomerAddress))
                                        {
                                            TraceWriter.Write("Customer Address updated.", "CreateEntry");
                                        }
                                    }
                                }
                                else
                                { 
                                    // Not mapped or not set.
                                    // Insert CustomerAddress
                                    TraceWriter.Write(String.Format("Transaction does not have {0} field set.", CUSTOMER_ADDRESS_INLINE_ID_FIELD), "CreateEntry");
                                    // On this update path the new address is added without the
                                    // HasRequiredFieldsSet check that the insert path performs. An
                                    // empty returned ID throws.
                                    string newCustomerAddressId = _client.AddCustomerAddress(newCustomerAddress);

                                    if (newCustomerAddressId != string.Empty)
                                    {
                                        TraceWriter.Write(String.Format("Customer Address added with ID of {0}.", newCustomerAddressId), "CreateEntry");
                                        // Stores the returned address ID in the transaction's
                                        // inline address field, so the transaction now carries the
                                        // created ID.
                                        transaction.SetFieldValue(CUSTOMER_ADDRESS_INLINE_ID_FIELD, newCustomerAddressId, true);
                                    }
                                    else
                                    {
                                        throw new Exception(String.Format("Unable to add Customer Address.", "CreateEntry"));
                                    }
                                }
                            }
                            else
                            {
                                TraceWriter.Write(String.Format("Transaction does not have {0} mapped.", CUSTOMER_ADDRESS_INLINE_ID_FIELD));
                            }
                        }
                        else
                        {
                            // Customer update failed.
                            throw new Exception(String.Format("Unable to update Customer."));
                        }
                    }
                }
                else if (onlyUpdate)
                {
                    // Reached when Customer_Id is mapped but has no value and only UpdateExisting
                    // is set. Inserting is not allowed in that mode, so the record fails.
                    throw new Exception(String.Format("Customer_Id must be mapped to a valid value for Update mode.", CUSTOMER_ID_FIELD));
                }

                // Set the Primary Key field AND the Unique Key(s) field(s) - If the Unique Key is mapped Correctly.
                if (flagInsert && id == string.Empty)
                {
                    // The Primary Key and the Unique Key are evaluated.                    
                    TraceWriter.Write("Preparing insert...", "CreateEntry");

                    // Unique Key is blank - Proceed with Insert
                    // Perform Required Field Check
                    if (newCustomer.HasRequiredFieldsSet())
                    {
                        TraceWriter.Write("Customer has required fields set.", "CreateEntry");
                        // The plain Password is applied only after the required-field check has
                        // passed and only for new customers.
                        _importHelper.SetField(newCustomer, "Password", transaction);
                        
                        // CreateCustomer's result becomes id. An empty result throws "Unable to
                        // insert Customer", while a non-empty one also enables the child
                        // processing below for this new customer.
                        id = _client.CreateCustomer(newCustomer);

                        // Check for Success
                        if (id != string.Empty)
                        {
                            TraceWriter.Write(String.Format("Customer created with Customer_Id: {0}", id), "CreateEntry");

                            // Set the Primary Key

                            /******** NOTE: This is only out of the box setup as the Primary Key appears to be the Unique Key in Magento ********/

                            transaction.SetFieldValue(CUSTOMER_ID_FIELD, id, true);


                            // Set inserted flag
                            inserted = true;
                            // inserted is set before the credit and address steps. If either of
                            // them throws, the customer already exists, and TryUpdate audits the
                            // record as an insert.
                            _importHelper.AuditController.OnInsert(_transformId, transaction);

                            // The same credit rule as the update path: parse, read the stored
                            // credit of the just-created customer, and write only when the two
                            // values differ.
                            if (_importHelper.CanFieldBeSet(transaction, "CustomerCredit"))
                            {
                                TraceWriter.Write("CustomerCredit field is mapped and set.", "CreateEntry");
                                double newCredit;
                                if (double.TryParse(transaction.GetValue("CustomerCredit").ToString(), out newCredit))
                                {
                                    var oldCredit = _client.GetCustomerCredit(id);
                                    TraceWriter.Write(string.Format("Previous Credit: {0} - New Credit: {1}", oldCredit, newCredit));
                                    if (oldCredit != newCredit)
                                    {
                                        TraceWriter.Write(string.Format("Previous and new credit values are different ==> Attempt update"));
                                        _client.SetCustomerCredit(id, newCredit);
                                    }
                                    else
                                    {
                                        TraceWriter.Write(string.Format("Previous and new credit values are same ==> Do not attempt update"));
                                    }
                                }
                            }

                            // Address also present so perform insert.
                            if (transaction.HasField(CUSTOMER_ADDRESS_INLINE_ID_FIELD))
                            {
                                TraceWriter.Write(String.Format("This transaction has {0} mapped.", CUSTOMER_ADDRESS_INLINE_ID_FIELD), "CreateEntry");
                                string addressId = String.Empty;

                                // The inline address of a new customer must pass
                                // HasRequiredFieldsSet. Otherwise the exception lists whatever
                                // GetMissingRequiredFields returns, joined with ", ". That
                                // exception reaches the catch after the customer itself has been
                                // created.
                                newCustomerAddress = ParseAddressFromTransaction(transaction, true);
                                newCustomerAddress.customer_id = id;
                                newCustomerAddress.is_default_billing = true;
                                newCustomerAddress.is_default_shipping = true;
                                
                                if (newCustomerAddress.HasRequiredFieldsSet())
                                {
                                    TraceWriter.Write("Address has required fields.", "CreateEntry");
                                    // The region ID is resolved just before the add, as on the
                                    // other address paths, and the returned object is the one that
                                    // is sent.
                                    newCustomerAddress = _client.SetCustomerAddressRegionId(newCustomerAddress);
                                    string newCustomerAddressId = _client.AddCustomerAddress(newCustomerAddress);

                                    if (newCustomerAddressId != string.Empty)
                                    {
                                        TraceWriter.Write(String.Format("Customer Address created with Customer_Address_Id: {0}", newCustomerAddressId), "CreateEntry");
                                        transaction.SetFieldValue(CUSTOMER_ADDRESS_INLINE_ID_FIELD, newCustomerAddressId, true);
                                    }
                                    else
                                    {
                                        throw new Exception("Unable to insert Customer Address.");
                                    }
                                }
                                else
                                {
                                    throw new Exception("Required fields not set for inline Customer Address: " + String.Join(", ", newCustomerAddress.GetMissingRequiredFields().ToArray()));
                                }
                            }
                            else
                            {
                                TraceWriter.Write(String.Format("This transaction does not have {0} mapped.", CUSTOMER_ADDRESS_INLINE_ID_FIELD), "CreateEntry");
                            }
                        }
                        else
                        {
                            // Insert failed.
                            throw new Exception("Unable to insert Customer.");
                        }
                    }
                    else
                    { 
                        // Required fields not set.
                        throw new Exception(String.Format("Required fields (FirstName, Lastname, Email) not set."));
                    }
                }

                // Children are processed only when a customer ID is known, either supplied in the
                // transaction or returned by the insert. Any exception above jumps straight to the
                // catch, so a failed customer never has its children visited.
                if (id != string.Empty)
                {
                    // Each child block uses the same pattern: HasChild, MoveChild, a Read loop,
                    // then MoveParent. MoveParent returns the shared iterator to the customer
                    // level so the Read loop in CreateTransactions continues with the next
                    // top-level transaction.
                    if (_iterator.HasChild("CustomerAddress"))
                    {
                        if (_iterator.MoveChild("CustomerAddress"))
                        {
                            int count = 0;
                            while (_iterator.Read())
                            {
                                count++;
                                // Address children receive the parent customer ID as a parameter.
                                // Both sublogin handlers receive only their own transaction, so
                                // they take any customer link from their own mapped fields.
                                CreateDetailEntryAddress(_iterator.Item(), id);
                            }
                            _iterator.MoveParent();
                        }
                    }

                    if (_iterator.HasChild("CustomerSublogin"))
                    {
                        if (_iterator.MoveChild("CustomerSublogin"))
                        {
                            int count = 0;
                            while (_iterator.Read())
                            {
                                count++;
                                // Every child handler has its own catch that swallows errors
                                // unless the action is Abort, so one failing sublogin does not
                                // stop the others.
                                CreateDetailEntrySublogin(_iterator.Item());
                                
                            }
                            _iterator.MoveParent();
                        }
                    }

                    if (_iterator.HasChild("ObviNoCustomerSublogin"))
                    {
                        if (_iterator.MoveChild("ObviNoCustomerSublogin"))
                        {
                            int count = 0;
                            while (_iterator.Read())
                            {
                                count++;
                                CreateDetailEntryObviNoSublogin(_iterator.Item());
                                
                            }
                            _iterator.MoveParent();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The shared prefix for the error messages below. The full exception text also
                // goes to the trace, prefixed with the transaction's ID.
                string errorMessage = String.Format(System.Globalization.CultureInfo.CurrentCulture, "Error whilst processing {0} record.", ENTITY);
                TraceWriter.WriteError(transaction.TransactionId + " - " + ex.Message, "CreateEntry");

                // Abort logs and rethrows, which ends CreateTransactions and the import. TryUpdate
                // logs and then audits the record as inserted or updated according to inserted.
                // Continue logs and drops the record. Any other value matches no case, so only the
                // trace line above records the error and processing carries on.
                switch (_errorAction)
                {
                    case eTransformErrorAction.Abort:
                        // Abort Entire Import
                        // This needs to be thrown so that the entire import is stopped.
                        _importHelper.LogError(transaction, ex, string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0}  The entry will be discarded.", errorMessage));
                        // A bare throw rethrows the original exception with its stack trace
                        // intact.
                        throw;
                    case eTransformErrorAction.TryUpdate:
                        _importHelper.LogError(transaction, ex, string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0}  The entry will attempt to re-save.", errorMessage));
                        // For example, a customer created by CreateCustomer whose inline address
                        // then fails is audited again here as an insert. A failed update is
                        // audited as an update.
                        if (inserted)
                        {
                            _importHelper.AuditController.OnInsert(_transformId, transaction);
                        }
                        else
                        {
                            _importHelper.AuditController.OnUpdate(_transformId, transaction);
                        }
                        break;
                    case eTransformErrorAction.Continue:
                        _importHelper.LogError(transaction, ex, string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0}  The entry will be discarded.", errorMessage));
                        break;
                }
            }
        }

        /// <summary>
        /// Applies the customer's mode flags to one child address, using Customer_Address_Id and
        /// the non-inline field names. When that ID field is not mapped, the address is only
        /// audited as processed and nothing is written. Errors are logged by message, and only
        /// Abort rethrows.
        /// </summary>
        private void CreateDetailEntryAddress(Transaction transaction, string customer_id)
        {
            TraceWriter.Write(String.Format("CreateDetailEntryAddress(transaction, {0})", customer_id), "CreateDetailEntryAddress");

            bool flagUpdate = ((_updateOperation & eERPUpdateOperation.UpdateExisting) == eERPUpdateOperation.UpdateExisting);
            bool flagInsert = ((_updateOperation & eERPUpdateOperation.AddNew) == eERPUpdateOperation.AddNew);

            bool onlyInsert = flagInsert && !flagUpdate;

            bool onlyUpdate = flagUpdate && !flagInsert;

            // Set the Primary Key field AND the Unique Key(s) field(s)
            _importHelper.AuditController.OnProcess(_transformId, transaction);

            try
            {
                // Primary Key
                if (transaction.HasField(CUSTOMER_ADDRESS_ID_FIELD))
                {
                    TraceWriter.Write(String.Format("Transaction has {0} mapped.", CUSTOMER_ADDRESS_ID_FIELD), "CreateDetailEntryAddress");
                    String id = String.Empty;
                    // Parsed with inline false, so the plain field names and StreetLine1 to
                    // StreetLine4 are read. customer_id comes from the parent record, not from the
                    // child's own fields.
                    CustomerAddress newCustomerAddress = ParseAddressFromTransaction(transaction, false);
                    newCustomerAddress.customer_id = customer_id;


                    if (transaction.IsFieldSet(CUSTOMER_ADDRESS_ID_FIELD))
                    {
                        id = transaction.GetValue(CUSTOMER_ADDRESS_ID_FIELD).ToString();
                        TraceWriter.Write(String.Format("Transaction has {0} field set:{1}.", CUSTOMER_ADDRESS_ID_FIELD, id), "CreateDetailEntryAddress");

                        // An update needs the UpdateExisting flag and a non-empty ID. With both
                        // flags set and no ID, control falls through to the insert block.
                        if (flagUpdate && id != String.Empty)
                        {
                            TraceWriter.Write("Preparing CustomerAddress update...", "CreateDetailEntryAddress");
                            newCustomerAddress.customer_address_id = id;
                            // The region is resolved before the update, and the returned object is
                            // the one passed to UpdateCustomerAddress.
                            newCustomerAddress = _client.SetCustomerAddressRegionId(newCustomerAddress);

                            if (_client.UpdateCustomerAddress(newCustomerAddress))
                            {
                                // The update has succeeded.
                                TraceWriter.Write("Customer Address updated.", "CreateDetailEntryAddress");
                                _importHelper.AuditController.OnUpdate(_transformId, transaction);
                            }
                            else
                            {
                                // Update failed
                                throw new Exception(String.Format("Unable to update Customer Address for Customer_Id {0}.", customer_id));
                            }
                        }
                        else if (onlyUpdate)
                        {
                            // Reached only when the ID field is set but empty in update-only mode.
                            // An ID field that is not set at all reaches neither this throw nor
                            // the insert, so that address is skipped without an error.
                            throw new Exception(String.Format("{0} must be mapped to a valid value for Update mode.", CUSTOMER_ADDRESS_ID_FIELD));
                        }
                    }
                    // Set the Primary Key and the Unique Key(s)
                    if (flagInsert && id == String.Empty)
                    {
                        // The Primary Key and the Unique Key(s) are evaluated.
                        TraceWriter.Write(String.Format("Preparing CustomerAddress insert for Customer_Id {0}...", customer_id), "CreateDetailEntryAddress");

                        // Perform Required Field Check
                        if (newCustomerAddress.HasRequiredFieldsSet())
                        {
                            TraceWriter.Write("Address has required fields set.", "CreateDetailEntryAddress");
                            // The region is resolved only after the required-field check has
                            // passed. The add returns the new ID, or an empty string, which
                            // throws.
                            newCustomerAddress = _client.SetCustomerAddressRegionId(newCustomerAddress);
                            id = _client.AddCustomerAddress(newCustomerAddress);

                            // Check for Success
                            if (id != string.Empty)
                            {
                                TraceWriter.Write(String.Format("Customer Address created with Customer_Address_Id: {0}.", id), "CreateDetailEntryAddress");

                                // Set the Primary Key
                                transaction.SetFieldValue(CUSTOMER_ADDRESS_ID_FIELD, id, true);
                                // Audited as inserted only after the new ID has been written back
                                // into Customer_Address_Id.
                                _importHelper.AuditController.OnInsert(_transformId, transaction);
                            }
                            else
                            {
                                throw new Exception(String.Format("Unable to insert Customer Address."));
                            }
                        }
                        else
                        {
                            // Required fields not set.
                            throw new Exception("Required fields not set on Customer Address: " + String.Join(", ", newCustomerAddress.GetMissingRequiredFields().ToArray()));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike CreateEntry, this overload receives only the message text, and the
                // TryUpdate and Continue actions are treated the same way.
                _importHelper.LogError(transaction, ex.Message);
                switch (_errorAction)
                {
                    case eTransformErrorAction.Abort:
                        // Abort Entire Import
                        throw;

                    case eTransformErrorAction.TryUpdate:
                    case eTransformErrorAction.Continue:
                    default:
                        break;
                }
            }
        }

        /// <summary>
        ///     Creates a Customer Sublogin Detail Entry.
        /// </summary>
        /// <param name="transaction">
        /// </param>
        private void CreateDetailEntrySublogin(Transaction transaction)
        {
            // Sublogins ignore the eERPUpdateOperation flags. A set Id other than "0" calls
            // SubloginUpdate with that Id, while an unset Id or "0" calls SubloginCreate. Either
            // way the returned ID is written back into Id. For example, Id "0" creates a new
            // sublogin and "0" is replaced by the ID the store returns.
            TraceWriter.Write("CreateDetailEntrySublogin()", "CreateDetailEntrySublogin");

            // Set the Primary Key field AND the Unique Key(s) field(s)
            _importHelper.AuditController.OnProcess(_transformId, transaction);

            try
            {
                if (transaction.HasField(CUSTOMER_SUBLOGIN_ID_FIELD))
                {
                    TraceWriter.Write(String.Format("Sublogin transaction has {0} mapped.", CUSTOMER_SUBLOGIN_ID_FIELD), "CreateDetailEntrySublogin");

                    Sublogin subLogin = ParseSubloginFromTransaction(transaction);
                    string id = string.Empty;
                    if (transaction.IsFieldSet(CUSTOMER_SUBLOGIN_ID_FIELD) && transaction.GetValue(CUSTOMER_SUBLOGIN_ID_FIELD).ToString() != "0")
                    {
                        id = _client.SubloginUpdate(transaction.GetValue(CUSTOMER_SUBLOGIN_ID_FIELD).ToString(), subLogin);
                        // The audit event is recorded only after the remote call returns. A
                        // throwing call skips it and goes to the catch.
                        _importHelper.AuditController.OnUpdate(_transformId, transaction);
                    }
                    else
                    {
                        id = _client.SubloginCreate(subLogin);
                        _importHelper.AuditController.OnInsert(_transformId, transaction);
                    }
                    transaction.SetFieldValue(CUSTOMER_SUBLOGIN_ID_FIELD, id, true);
                }
                else
                {
                    // With Id unmapped the sublogin is only traced. It is still counted as
                    // processed by the OnProcess call above.
                    TraceWriter.Write(String.Format("Sublogin transaction DOES NOT HAVE {0} mapped.", CUSTOMER_SUBLOGIN_ID_FIELD), "CreateDetailEntrySublogin");
                }
            }
            catch (Exception ex)
            {
                _importHelper.LogError(transaction, ex.Message);
                switch (_errorAction)
                {
                    case eTransformErrorAction.Abort:
                        // Abort Entire Import
                        throw;

                    case eTransformErrorAction.TryUpdate:
                    case eTransformErrorAction.Continue:
                    default:
                        break;
                }
            }
        }

        private void CreateDetailEntryObviNoSublogin(Transaction transaction)
        {
            // Works like CreateDetailEntrySublogin but for the ObviNo sublogin type, again without
            // consulting the update flags. An unset Id creates a new record, a set Id other than
            // "0" updates it, and the resulting ID is written back into Id.
            TraceWriter.Write("CreateDetailEntryObviNoSublogin()", "CreateDetailEntryObviNoSublogin");

            // Set the Primary Key field AND the Unique Key(s) field(s)
            _importHelper.AuditController.OnProcess(_transformId, transaction);

            try
            {
                if (transaction.HasField(CUSTOMER_SUBLOGIN_ID_FIELD))
                {
                    TraceWriter.Write(String.Format("ObviNoSublogin transaction has Id field [{0}] mapped.", OBVINO_CUSTOMER_SUBLOGIN_ID_FIELD), "CreateDetailEntryObviNoSublogin");

                    ObviNoSublogin subLogin = ParseObviNoSubloginFromTransaction(transaction);
                    string id = string.Empty;
                    if (transaction.IsFieldSet(CUSTOMER_SUBLOGIN_ID_FIELD))
                    {
                        var possibleId = transaction.GetValue(CUSTOMER_SUBLOGIN_ID_FIELD).ToString();
                        TraceWriter.Write(string.Format("Sublogin Id: [{0}]", possibleId));
                        if (possibleId != "0")
                        {
                            id = _client.ObviNoSubloginUpdate(transaction.GetValue(CUSTOMER_SUBLOGIN_ID_FIELD).ToString(), subLogin);
                            _importHelper.AuditController.OnUpdate(_transformId, transaction);
                        }
                    }
                    else
                    {
                        id = _client.ObviNoSubloginCreate(subLogin);
                        _importHelper.AuditController.OnInsert(_transformId, transaction);
                    }
                    transaction.SetFieldValue(CUSTOMER_SUBLOGIN_ID_FIELD, id, true);

                }
            }
            catch (Exception ex)
            {
                _importHelper.LogError(transaction, ex.Message);
                switch (_errorAction)
                {
                    case eTransformErrorAction.Abort:
                        // Abort Entire Import
                        throw;

                    case eTransformErrorAction.TryUpdate:
                    case eTransformErrorAction.Continue:
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Fills a new Customer from the listed mapped fields through _importHelper.SetField, then
        /// rewrites group_id so that it holds only numeric group IDs.
        /// </summary>
        private Customer ParseCustomerFromTransaction(Transaction transaction)
        {
            var parsedCustomer = new Customer();
            _importHelper.SetField(parsedCustomer, "Created_At", transaction);
            _importHelper.SetField(parsedCustomer, "Default_Billing", transaction);
            _importHelper.SetField(parsedCustomer, "Default_Shipping", transaction);
            _importHelper.SetField(parsedCustomer, "DOB", transaction);
            _importHelper.SetField(parsedCustomer, "Email", transaction);
            _importHelper.SetField(parsedCustomer, "FirstName", transaction);
            _importHelper.SetField(parsedCustomer, "Gender", transaction);
            _importHelper.SetField(parsedCustomer, "Group_Id", transaction);
            _importHelper.SetField(parsedCustomer, "LastName", transaction);
            _importHelper.SetField(parsedCustomer, "MiddleName", transaction);
            _importHelper.SetField(parsedCustomer, "Prefix", transaction);
            _importHelper.SetField(parsedCustomer, "Store_Id", transaction);
            _importHelper.SetField(parsedCustomer, "Suffix", transaction);
            _importHelper.SetField(parsedCustomer, "Taxvat", transaction);
            _importHelper.SetField(parsedCustomer, "Website_Id", transaction);

            // Dealing with group_id is problematic as it could be an ID or code
            // If it is an ID then do nothing as it is already populated
            // If it is a code then find the customer group record and lookup the ID, then use this.
            // This can end up with a comma-separated list of groups name or IDs.
            if (!string.IsNullOrEmpty(parsedCustomer.group_id))
            {
                // Trace: with "1,Wholesale" and a cached group whose code is "wholesale" and whose
                // ID is "2", the result is "1, 2". Codes are compared case-insensitively after
                // trimming, an unknown code is dropped without error, and if nothing matches,
                // group_id becomes an empty string.
                var groupIds = new List<string>();

                // Split the groups into their own Id/code elements...
                string[] groups = parsedCustomer.group_id.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);

                for (int i = 0; i < groups.Length; i++)
                {
                    string group_id = groups[i];
                    // If this is already a group ID then just attempt to set it.
                    if (Helper.IsNumeric(group_id.Trim()))
                    {
                        groupIds.Add(group_id.Trim());
                    }
                    else
                    {
                        // Attempt to find a group where the code matches this
                        var matchedGroups = _customerGroups.Where(group => String.Compare(group.customer_group_code, group_id.Trim(), true) == 0);

                        // When several cached groups share a code, the first match in array order
                        // is used.
                        if (matchedGroups.Count() > 0)
                        {
                            groupIds.Add(matchedGroups.First().customer_group_id);
                        }
                    }
                }
                // Rejoined with ", " (comma and space), so the separator sent on can differ from
                // the one mapped in.
                parsedCustomer.group_id = string.Join(", ", groupIds.ToArray());
            }

            return parsedCustomer;
        }

        /// <summary>
        /// inline is passed on to every SetField call and also chooses the street-line prefix. This
        /// lets one parser serve both the Address_* fields on the customer and the child
        /// CustomerAddress fields.
        /// </summary>
        private CustomerAddress ParseAddressFromTransaction(Transaction transaction, bool inline)
        {
            var parsedAddress = new CustomerAddress();
            _importHelper.SetField(parsedAddress, "City", transaction, inline);
            _importHelper.SetField(parsedAddress, "Company", transaction, inline);
            _importHelper.SetField(parsedAddress, "Country_Id", transaction, inline);
            _importHelper.SetField(parsedAddress, "Fax", transaction, inline);
            _importHelper.SetField(parsedAddress, "Firstname", transaction, inline);
            _importHelper.SetField(parsedAddress, "Lastname", transaction, inline);
            _importHelper.SetField(parsedAddress, "Middlename", transaction, inline);
            _importHelper.SetField(parsedAddress, "Postcode", transaction, inline);
            _importHelper.SetField(parsedAddress, "Prefix", transaction, inline);
            _importHelper.SetField(parsedAddress, "Region_Id", transaction, inline);
            _importHelper.SetField(parsedAddress, "Region", transaction, inline);
            _importHelper.SetField(parsedAddress, "Suffix", transaction, inline);
            _importHelper.SetField(parsedAddress, "Telephone", transaction, inline);
            _importHelper.SetField(parsedAddress, "Tax_Id", transaction, inline);
            _importHelper.SetField(parsedAddress, "Is_Default_Billing", transaction, inline);
            _importHelper.SetField(parsedAddress, "Is_Default_Shipping", transaction, inline);
            List<string> streetLines = new List<string>();
            string fieldPrefix = inline ? "Address_StreetLine" : "StreetLine";
            for (int streetLine = 1; streetLine <= CUSTOMER_ADDRESS_LINE_COUNT; streetLine++)
            {
                string addressField = fieldPrefix + streetLine;
                streetLines.Add(GetValueOrEmptyString(transaction, addressField));
            }
            parsedAddress.street = string.Join("\n", streetLines.ToArray());
            return parsedAddress;
        }

        /// <summary>
        /// Copies the listed sublogin fields through SetField. The Id field is not among them; the
        /// caller reads it directly to choose between update and create.
        /// </summary>
        private Sublogin ParseSubloginFromTransaction(Transaction transaction)
        {
            var parsedSublogin = new Sublogin();
            _importHelper.SetField(parsedSublogin, "EntityId", transaction);
            _importHelper.SetField(parsedSublogin, "Email", transaction);
            _importHelper.SetField(parsedSublogin, "FirstName", transaction);
            _importHelper.SetField(parsedSublogin, "LastName", transaction);
            _importHelper.SetField(parsedSublogin, "Active", transaction);
            _importHelper.SetField(parsedSublogin, "StoreId", transaction);
            return parsedSublogin;
        }

        /// <summary>
        /// Copies the listed fields for the ObviNo sublogin, including CustomerId. The caller does
        /// not pass the parent customer ID, so this mapped field is the only customer link.
        /// </summary>
        private ObviNoSublogin ParseObviNoSubloginFromTransaction(Transaction transaction)
        {
            var parsedObviNoSublogin = new ObviNoSublogin();
            _importHelper.SetField(parsedObviNoSublogin, "EntityId", transaction);
            _importHelper.SetField(parsedObviNoSublogin, "CustomerId", transaction);
            _importHelper.SetField(parsedObviNoSublogin, "Email", transaction);
            _importHelper.SetField(parsedObviNoSublogin, "OptionalEmail", transaction);
            _importHelper.SetField(parsedObviNoSublogin, "Password", transaction);
            _importHelper.SetField(parsedObviNoSublogin, "FirstName", transaction);
            _importHelper.SetField(parsedObviNoSublogin, "LastName", transaction);
            _importHelper.SetField(parsedObviNoSublogin, "ExpireDate", transaction);
            _importHelper.SetField(parsedObviNoSublogin, "Active", transaction);
            _importHelper.SetField(parsedObviNoSublogin, "SendBackendEmails", transaction);
            _importHelper.SetField(parsedObviNoSublogin, "StoreId", transaction);
            _importHelper.SetField(parsedObviNoSublogin, "AddressIds", transaction);
            _importHelper.SetField(parsedObviNoSublogin, "CreateSublogins", transaction);
            _importHelper.SetField(parsedObviNoSublogin, "IsSubscribed", transaction);
            _importHelper.SetField(parsedObviNoSublogin, "Prefix", transaction);
            _importHelper.SetField(parsedObviNoSublogin, "Acl", transaction);
            _importHelper.SetField(parsedObviNoSublogin, "OrderNeedsApproval", transaction);
            _importHelper.SetField(parsedObviNoSublogin, "OrderApprovalAmountCheck", transaction);
            return parsedObviNoSublogin;
        }

        /// <summary>
        /// Returns the value only when the field is both mapped and set, so unmapped street lines
        /// become empty strings instead of failing in GetValue.
        /// </summary>
        private string GetValueOrEmptyString(Transaction transaction, string field)
        {
            if (transaction.HasField(field) && transaction.IsFieldSet(field))
            {
                return transaction.GetValue(field).ToString();
            }
            else
            {
                return string.Empty;
            }
        }
        #endregion

        #region Private Data members

        /// <summary>
        /// A single client per importer. Initialise connects it, and every remote read and write in
        /// this class goes through it.
        /// </summary>
        private Client _client = new Client();
        /// <summary>
        /// Stays null until Initialise fills it. A non-numeric group value parsed before then would
        /// fail in the Where call.
        /// </summary>
        private CustomerGroup[] _customerGroups;
        #endregion
    }
}
