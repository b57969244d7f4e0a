/*
 * Pushes a batch of customer rows to a remote XML-RPC service, together with each customer's
 * optional inline address and its child address rows, then writes the returned ids back into the
 * dataset and raises audit events. Initialise connects the client and caches the customer groups
 * and push field lists. CreateTransactions reads every top-level row, and CreateEntry turns each
 * row into queued customer, inline-address and child-address calls, each keyed by its row and
 * address index. After the customer multicall, the iterator is rewound and each response is
 * matched back to its row by position. Only address calls whose parent customer succeeded are
 * copied into the valid lists, which are then sent in two more multicalls, each followed by its
 * own rewind-and-match pass. Errors are logged against their row and either halt the run or let it
 * continue, depending on the error action.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CookComputing.XmlRpc;
using ObviNo.Connectors45.Magento.ExtensionMethods;
using Realisable.Data.Transform;
using Realisable.Resources;
using Realisable.Utils.DTO;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// Implements the customer batch import. Initialise must run before CreateTransactions, because
    /// the call lists, the iterator and the connection are all set up there. Dispose, or the
    /// finalizer, releases the client.
    /// </summary>
    class PushDataCustomerBatch : IImportProcess, IDisposable
    {
        /// <summary>
        /// Created with the instance and connected in Initialise. CreateEntry uses it to build the
        /// multicall payloads, and CreateTransactions uses it to send them.
        /// </summary>
        private Client _client = new Client();

        /// <summary>
        /// TransactionId that the first top-level row must carry. Any other value aborts
        /// CreateTransactions before any call is queued.
        /// </summary>
        private const string CUSTOMER_RECORD_ID = "CustomerBatch";

        /// <summary>
        /// When this field is set and updates are allowed, the row becomes an update. After a
        /// successful create, the returned id is written back into this field.
        /// </summary>
        private const string CUSTOMER_ID_FIELD = "Customer_Id";
        /// <summary>
        /// A parent row carries an inline address only when this field is mapped and set. The id of
        /// a created inline address is written back into it.
        /// </summary>
        private const string CUSTOMER_ADDRESS_INLINE_ID_FIELD = "Address_Customer_Address_Id";

        /// <summary>
        /// Name of the child record set that holds a customer's separate address rows.
        /// </summary>
        private const string CUSTOMER_ADDRESS_RECORD_ID = "CustomerAddressBatch";
        /// <summary>
        /// Address id on child rows, used like the customer id: a non-empty value means update, an
        /// empty one means create, and created ids are written back here.
        /// </summary>
        private const string CUSTOMER_ADDRESS_ID_FIELD = "Customer_Address_Id";

        private string _transformId;
        /// <summary>
        /// Decides what a caught error does: HaltTransform rethrows, while WriteError and
        /// Quaranteen let processing go on with the next row.
        /// </summary>
        private eTransformErrorAction _errAction;
        /// <summary>
        /// Cursor shared by CreateEntry and every write-back pass. The first pass reads it from the
        /// start, and each later pass rewinds it with MoveFirst, so all passes count rows in the
        /// same order.
        /// </summary>
        private TransactionIterator _iterator;
        private ImportHelper _wrapper;
        /// <summary>
        /// Flag set tested bitwise for UpdateExisting and CreateIfNotExist. It is also handed to
        /// SyncComplete at the end.
        /// </summary>
        private eERPUpdateOperation _updateOp;
        private SystemConnectorDTO _system;
        /// <summary>
        /// The write-back passes raise insert and update events on this controller. OnProcess and
        /// CreateEntry's error path go through _wrapper.AuditController instead.
        /// </summary>
        private ITransformAuditController _auditController;

        /// <summary>
        /// Fetched once in Initialise. ParseCustomerFromTransaction resolves group codes in
        /// group_id against these entries.
        /// </summary>
        private CustomerGroup[] _customerGroups;
        /// <summary>
        /// Holds at most one entry per row, appended in ascending row order. The write-back pass
        /// relies on this order to pair the k-th matched row with the k-th multicall response.
        /// </summary>
        private List<CustomerCall> _customerCalls;

        /// <summary>
        /// Filled by CreateEntry during the first pass, before it is known whether the row's
        /// customer call will succeed.
        /// </summary>
        private List<CustomerAddressCall> _allInlineCustomerAddressCalls;  // All calls - needs to be filtered
        /// <summary>
        /// Copied from the full list by ProcessInlineCustomerAddressCalls, only for rows whose
        /// customer call succeeded. Create calls are given the customer's id in place of their
        /// empty one.
        /// </summary>
        private List<CustomerAddressCall> _validInlineCustomerAddressCalls;  // Filtered calls
        /// <summary>
        /// Every child address call queued by CreateDetailEntryAddress, tagged with the parent row
        /// index and the child's position.
        /// </summary>
        private List<CustomerAddressCall> _allCustomerAddressCalls;  // All calls - needs to be filtered
        /// <summary>
        /// Built in parent-row order and, within a row, in child order. The child write-back pass
        /// depends on this ordering to pair child rows with responses.
        /// </summary>
        private List<CustomerAddressCall> _validCustomerAddressCalls;  // Filtered calls

        /// <summary>
        /// Field names supplied by the client. Only these fields are copied from a customer row
        /// into the outgoing struct.
        /// </summary>
        private List<string> _customerBatchFields;
        /// <summary>
        /// Address field names. Inline addresses look up each name with an Address_ prefix on the
        /// parent row.
        /// </summary>
        private List<string> _customerAddressBatchFields;

        /// <summary>
        /// Stores the run settings and creates the empty call lists. It connects before fetching
        /// the groups and field lists, because those fetches go through the connected client.
        /// </summary>
        public void Initialise(string transformId, TransactionIterator iterator, eERPUpdateOperation updateOperation, eTransformErrorAction errorAction, ImportHelper wrapper, SystemConnectorDTO system, ITransformAuditController auditController)
        {
            _transformId = transformId;
            _iterator = iterator;
            _errAction = errorAction;
            _updateOp = updateOperation;
            _wrapper = wrapper;
            _system = system;
            _auditController = auditController;
            _customerCalls = new List<CustomerCall>();
            _allInlineCustomerAddressCalls = new List<CustomerAddressCall>();
            _validInlineCustomerAddressCalls = new List<CustomerAddressCall>();
            _allCustomerAddressCalls = new List<CustomerAddressCall>();
            _validCustomerAddressCalls = new List<CustomerAddressCall>();

            _client.Connect(system);

            // Groups and both field lists are fetched once per run, and the parse methods reuse
            // these copies for every row.
            _customerGroups = _client.GetCustomerGroups();
            _customerBatchFields = _client.CustomerBatchXMLPushFields();
            _customerAddressBatchFields = _client.CustomerAddressBatchXMLPushFields();
        }

        /// <summary>
        /// Runs in phases. A first pass queues calls for every row. The customer multicall follows,
        /// with a pass that writes results back. Then come the inline and child address multicalls,
        /// each with its own pass. If no customer call was queued, nothing after the first pass
        /// runs, so address calls never go out on their own.
        /// </summary>
        public void CreateTransactions()
        {
            // An empty dataset skips every phase; only the closing trace is written.
            if (!_iterator.EOF)
            {
                // Zero-based row counter. It becomes the recordIndex stored in every queued call,
                // and it must stay equal to the counters the later passes keep.
                var recordIndex = 0;
                while (_iterator.Read())
                {
                    var transaction = _iterator.Item();

                    // Test that parent is valid
                    if (recordIndex == 0)
                    {
                        // If an Audit Event and there's an issue with the dataset structure
                        // then we need to throw an exception as there's nothing we can
                        // meaningfully put into the Event screen to help them fix it.
                        if (transaction.TransactionId != CUSTOMER_RECORD_ID)
                        {
                            // Thrown outside any handler here, so a wrong structure stops the
                            // whole run whatever the error action is.
                            throw new Exception("Invalid Data Structure. The " + transaction.TransactionId + " does not contain a [" + CUSTOMER_RECORD_ID + "] record.");
                        }
                    }

                    // Every top-level row is reported as processed before its calls are built,
                    // even if CreateEntry then fails.
                    _wrapper.AuditController.OnProcess(_transformId, transaction);

                    // CreateEntry may step into the child address set and back. It returns with
                    // the iterator on the parent row unless a HaltTransform error is rethrown.
                    CreateEntry(transaction, recordIndex);
                    recordIndex++;
                }

                // Guards the whole send-and-write-back sequence, SyncComplete included.
                if (_customerCalls.Count > 0)
                {
                    TraceWriter.Write("Found " + _customerCalls.Count + " customer calls to attempt.");
                    // call the XML Rpc and other stuff
                    var multicallResults = _client.CustomerMultiCall(_customerCalls, 100);
                    // The code below treats entry k of this array as the answer to
                    // _customerCalls[k], so the results must come back in the order the calls were
                    // queued.
                    TraceWriter.Write("CustomerMultiCall returned " + multicallResults.Length + " responses");

                    TraceWriter.Write("Done with Customer MultiCall, iterate through IMan dataset.");
                    // Iterate through IMan dataset to write back values.
                    _iterator.MoveFirst();

                    // Rewinding lets the rows be read again in first-pass order, so actualRecord
                    // here equals the recordIndex stored when each call was queued.
                    var actualRecord = 0;   // Track the IMan Dataset Index.
                    // Counts matched rows. After the increment, validResponse - 1 indexes both
                    // multicallResults and _customerCalls. For example, with calls queued for rows
                    // 0 and 2, row 0 takes index 0, row 1 is passed over, and row 2 takes index 1.
                    var validResponse = 0;  // Track the valid Xml response index from CustomerMultiCall.

                    // Each row is tested against all queued calls with Any, so the work grows with
                    // rows times calls.
                    while (_iterator.Read())
                    {
                        // If the curretn record was found in validCustomerCalls, we want write that record back.
                        if (_customerCalls.Any(customerCall => customerCall.index == actualRecord))
                        {
                            validResponse++;
                            TraceWriter.Write("Row " + (actualRecord + 1) + " had a valid call.  This is validResponse #" + validResponse);

                            var transaction = _iterator.Item();
                            var response = multicallResults[validResponse - 1];
                            // For an update this is the id read from the row. A create call was
                            // queued with an empty id, and its new id arrives in the string
                            // response instead.
                            var customerMagentoId = _customerCalls[validResponse - 1].customer_id;

                            try
                            {
                                // A null answer is turned into an error so it goes through the
                                // same logging and error-action handling as other failures.
                                if (response == null)
                                {
                                    throw new System.Exception("Null response from Magento.");
                                }

                                TraceWriter.Write("Response is not null: " + response);

                                // The shape of the response decides the outcome: true is a
                                // successful update, an integer string is a new customer id, a
                                // struct may carry a fault, and any other type is an error.
                                if (response is bool)
                                {
                                    var r = (bool)response;

                                    if (r)
                                    {
                                        _auditController.OnUpdate(_transformId, transaction);
                                        // Address calls are promoted into the valid lists only
                                        // here and in the insert branch, so addresses belonging to
                                        // a failed customer are never sent.
                                        ProcessCustomerAddressCalls(actualRecord, customerMagentoId);
                                        ProcessInlineCustomerAddressCalls(actualRecord, customerMagentoId);
                                    }
                                    else
                                    {
                                        throw new System.Exception("Update returned false.");
                                    }
                                }
                                else if (response is string)
                                {
                                    var r = response.ToString();
                                    // A string that is not an integer falls through with no audit
                                    // event, no write-back and no address promotion.
                                    if (r.IsInteger())
                                    {
                                        // The new id is stored in the row, and the same value is
                                        // passed on so that create address calls target this
                                        // customer.
                                        transaction.SetFieldValue(CUSTOMER_ID_FIELD, r, true);
                                        _auditController.OnInsert(_transformId, transaction);

                                        ProcessCustomerAddressCalls(actualRecord, r);
                                        ProcessInlineCustomerAddressCalls(actualRecord, r);
                                    }
                                }
                                else if (response is XmlRpcStruct)
                                {
                                    // The struct is read through its Hashtable base to get isFault
                                    // and faultMessage.
                                    var r = (Hashtable)response;

                                    if (r.ContainsKey("isFault"))
                                    {
                                        bool isFault;
                                        // A struct with no isFault key, an unparseable isFault or
                                        // isFault false is accepted silently: no audit event and
                                        // no address promotion follow.
                                        if (Boolean.TryParse(r["isFault"].ToString(), out isFault))
                                        {
                                            if (isFault)
                                            {
                                                if (r.ContainsKey("faultMessage"))
                                                {
                                                    var faultMessage = r["faultMessage"].ToString();
                                                    TraceWriter.WriteError(faultMessage);
                                                    throw new System.Exception(faultMessage);
                                                }
                                                else
                                                {
                                                    throw new System.Exception("No fault message returned.");
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    throw new System.Exception("Response is an unknown value/type.");
                                }
                            }
                            catch (Exception ex)
                            {
                                // An error from one response is logged against that row, and the
                                // loop continues unless the action is HaltTransform.
                                _wrapper.LogError(transaction, ex.Message);
                                TraceWriter.Write(ex.Message);
                                switch (_errAction)
                                {
                                    case eTransformErrorAction.HaltTransform:
                                        throw;
                                    case eTransformErrorAction.WriteError:
                                    case eTransformErrorAction.Quaranteen:
                                        break;
                                    default:
                                        // Any error action outside the three handled here stops
                                        // the run with this exception.
                                        throw new IndexOutOfRangeException(string.Format("Unexpected ErrorAction found: [{0}]", _errAction));
                                }
                            }
                        }
                        else
                        {
                            TraceWriter.Write("Row " + (actualRecord + 1) + " did not have a valid call.");
                        }

                        // Incremented for every row, matched or not, so it stays equal to the
                        // first-pass recordIndex.
                        actualRecord++;
                    }

                    // Inline addresses are sent after the customer write-back because their create
                    // calls need the customer id that the write-back supplies.
                    if (_validInlineCustomerAddressCalls.Count > 0)
                    {
                        TraceWriter.Write("Found " + _validInlineCustomerAddressCalls.Count + " inline customer address call(s).");
                        // call the XML Rpc and other stuff
                        var inlineMultiCallResults = _client.CustomerAddressMultiCall(_validInlineCustomerAddressCalls, 100);
                        TraceWriter.Write("Done with inline CustomerAddress MultiCall.  " + inlineMultiCallResults.Length + " records found.");

                        TraceWriter.Write("Iterate through IMan dataset.");
                        // Iterate through IMan dataset to write back values.
                        _iterator.MoveFirst();

                        // Row counter for this pass. Each row has at most one inline call, so
                        // validInlineResponse - 1 indexes the results in row order.
                        var inlineCAIndex = 0;   // Track the IMan Dataset Index.
                        var validInlineResponse = 0;  // Track the valid Xml response index from CustomerAddressMultiCall.

                        while (_iterator.Read())
                        {
                            TraceWriter.Write("Testing row " + inlineCAIndex + " for a valid inline CustomerAddress call...");
                            // Only rows whose customer succeeded have an entry here. Other rows
                            // are passed over without using a response slot.
                            if (_validInlineCustomerAddressCalls.Any(call => call.recordIndex == inlineCAIndex))
                            {
                                validInlineResponse++;
                                TraceWriter.Write("Found an inline CustomerAddress for this customer.  This is validResponse #" + validInlineResponse);

                                var transaction = _iterator.Item();
                                var inlineResponse = inlineMultiCallResults[validInlineResponse - 1];

                                try
                                {
                                    // Unlike in the customer pass, a null inline response is
                                    // ignored rather than treated as an error.
                                    if (inlineResponse != null)
                                    {
                                        // A false from an inline update is not turned into an
                                        // error, and no audit event is raised either way.
                                        if (inlineResponse is bool)
                                        {
                                            // Nothing to do but no error.
                                        }
                                        else if (inlineResponse is string)
                                        {
                                            var r = inlineResponse.ToString();
                                            if (r.IsInteger())
                                            {
                                                // A created inline address id is written back to the
                                                // parent row. No audit event is raised for inline
                                                // addresses.
                                                transaction.SetFieldValue(CUSTOMER_ADDRESS_INLINE_ID_FIELD, r, true);
                                            }
                                        }
                                        else if (inlineResponse is XmlRpcStruct)
                                        {
                                            TraceWriter.Write("inlineResponse is a HashTable");
                                            var r = (Hashtable) inlineResponse;

                                            if (r.ContainsKey("isFault"))
                                            {
                                                bool isFault;
                                                // The parse result and the true value are tested
                                                // together. A struct without a fault has no effect.
                                                if (Boolean.TryParse(r["isFault"].ToString(), out isFault) && isFault)
                                                {
                                                    if (r.ContainsKey("faultMessage"))
                                                    {
                                                        var faultMessage = r["faultMessage"].ToString();
                                                        TraceWriter.WriteError(faultMessage);
                                                        throw new System.Exception(faultMessage);
                                                    }
                                                    else
                                                    {
                                                        throw new System.Exception("No fault message returned.");
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Same per-row error handling as the customer pass.
                                    _wrapper.LogError(transaction, ex.Message);
                                    TraceWriter.Write(ex.Message);

                                    switch (_errAction)
                                    {
                                        case eTransformErrorAction.HaltTransform:
                                            throw;
                                        case eTransformErrorAction.WriteError:
                                        case eTransformErrorAction.Quaranteen:
                                            break;
                                        default:
                                            throw new IndexOutOfRangeException(string.Format("Unexpected ErrorAction found: [{0}]", _errAction));
                                    }
                                }
                            }

                            // Counts every parent row so that it tracks the first-pass
                            // recordIndex.
                            inlineCAIndex++;
                        }
                    }
                    else
                    {
                        TraceWriter.Write("Did not find an inline customer address call.");
                    }

                    // Child addresses go last and are matched both by parent row and by position
                    // within that row's child set.
                    if (_validCustomerAddressCalls.Count > 0)
                    {
                        TraceWriter.Write("Found " + _validCustomerAddressCalls.Count + " customer address calls to attempt.");
                        // call the XML Rpc and other stuff
                        var multiCallResults = _client.CustomerAddressMultiCall(_validCustomerAddressCalls, 100);
                        TraceWriter.Write("Done with CustomerAddress MultiCall.  " + multiCallResults.Length + " records found.");

                        TraceWriter.Write("Iterate through IMan dataset.");
                        // Iterate through IMan dataset to write back values.
                        _iterator.MoveFirst();

                        // Parent row counter. caValidResponse counts matched child rows across all
                        // parents, so it indexes multiCallResults correctly only because the valid
                        // list is ordered by row and then by address index.
                        var caActualRecord = 0;   // Track the IMan Dataset Index.
                        var caValidResponse = 0;  // Track the valid Xml response index from CustomerAddressMultiCall.

                        while (_iterator.Read())
                        {
                            TraceWriter.Write("Test row " + caActualRecord + " for a valid CustomerAddress call");

                            // If the curretn record was found in validCustomerCalls, we want write that record back.
                            if (_validCustomerAddressCalls.Any(call => call.recordIndex == caActualRecord))
                            {
                                TraceWriter.Write("Found a customerAddress for this customer");

                                // The child set is entered only for parents with at least one
                                // valid address call. MoveParent restores the parent position
                                // before the next parent Read.
                                if (_iterator.HasChild(CUSTOMER_ADDRESS_RECORD_ID))
                                {
                                    // Move to the child IMan record set.
                                    if (_iterator.MoveChild(CUSTOMER_ADDRESS_RECORD_ID))
                                    {
                                        // Incremented before use, so caDetailIndex - 1 gives the
                                        // zero-based addressIndex that CreateDetailEntryAddress
                                        // received in the first pass.
                                        var caDetailIndex = 0;

                                        while (_iterator.Read())
                                        {
                                            caDetailIndex++;
                                            TraceWriter.Write("Looking for records where recordIndex: " + caActualRecord + " and addressIndex: " +
                                                              (caDetailIndex - 1));
                                            // Child rows whose call was never queued or never
                                            // promoted use no response slot. This includes rows
                                            // without Customer_Address_Id and updates missing a
                                            // required field.
                                            if (
                                                _validCustomerAddressCalls.Any(
                                                    caCall =>
                                                        caCall.recordIndex == caActualRecord &&
                                                        caCall.addressIndex == (caDetailIndex - 1)))
                                            {
                                                TraceWriter.Write("Found some");

                                                caValidResponse++;
                                                TraceWriter.Write("Writing back address: recordIndex: " + caActualRecord + ", addressIndex: " + (caDetailIndex - 1));
                                                TraceWriter.Write("This is validAddressResponse #" + caValidResponse);

                                                var transaction = _iterator.Item();
                                                var validAddressResponse = multiCallResults[caValidResponse - 1];

                                                try
                                                {
                                                    TraceWriter.Write("Testing validAddressResponse for null.");
                                                    // A null child response is skipped without an error.
                                                    if (validAddressResponse != null)
                                                    {
                                                        TraceWriter.Write("validAddressResponse is not null");

                                                        // Write back the customer_id field where appropriate.
                                                        if (validAddressResponse is string || validAddressResponse is bool)
                                                        {
                                                            // Both types are turned into text, so a bool true
                                                            // reads as True and a bool false as False. False is
                                                            // neither true nor an integer, so it raises no audit
                                                            // event and no error.
                                                            var r = validAddressResponse.ToString();

                                                            // An update comes back as boolean true ("True" here), so it is
                                                            // audited as an update. An integer string is the id
                                                            // of a created address and is written back to
                                                            // Customer_Address_Id.
                                                            if (r.ToLower() == "true") // The initial Update returns true.
                                                            {
                                                                _auditController.OnUpdate(_transformId, transaction);
                                                            }
                                                            else
                                                            {
                                                                if (r.IsInteger())
                                                                {
                                                                    transaction.SetFieldValue(CUSTOMER_ADDRESS_ID_FIELD, r, true);
                                                                    _auditController.OnInsert(_transformId, transaction);
                                                                }
                                                            }
                                                        }
                                                        else if (validAddressResponse is XmlRpcStruct)
                                                        {
                                                            // Fault structs are handled as in the customer pass,
                                                            // and a struct without a fault has no effect.
                                                            var r = (Hashtable)validAddressResponse;

                                                            if (r.ContainsKey("isFault"))
                                                            {
                                                                bool isFault;
                                                                if (Boolean.TryParse(r["isFault"].ToString(), out isFault))
                                                                {
                                                                    if (isFault)
                                                                    {
                                                                        if (r.ContainsKey("faultMessage"))
                                                                        {
                                                                            var faultMessage = r["faultMessage"].ToString();
                                                                            TraceWriter.WriteError(faultMessage);
                                                                            throw new System.Exception(faultMessage);
                                                                        }
                                                                        else
                                                                        {
                                                                            throw new System.Exception("No fault message returned.");
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // The error is logged against the child row, and
                                                    // unless halting, reading continues with the next
                                                    // child.
                                                    _wrapper.LogError(transaction, ex.Message);
                                                    TraceWriter.Write(ex.Message);

                                                    switch (_errAction)
                                                    {
                                                        case eTransformErrorAction.HaltTransform:
                                                            throw;
                                                        case eTransformErrorAction.WriteError:
                                                        case eTransformErrorAction.Quaranteen:
                                                            break;
                                                        default:
                                                            throw new IndexOutOfRangeException(string.Format("Unexpected ErrorAction found: [{0}]", _errAction));
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                TraceWriter.Write("Didn't find any.");
                                            }
                                        }

                                        // Returns to the parent row so the outer Read moves on to
                                        // the next parent.
                                        _iterator.MoveParent();
                                    }
                                }
                            }

                            caActualRecord++;
                        }
                    }

                    // Called once after all three phases with the run's update flags. It is not
                    // called when no customer call was queued.
                    _client.SyncComplete(ImportTypeEnum.CustomerBatch, _updateOp);
                }
            }
            TraceWriter.Write("END - CreateTransactions();");
        }

        /// <summary>
        /// Turns one parent row into at most one customer call, at most one inline address call and
        /// one call per qualifying child row, each tagged with recordIndex. It reads the child set
        /// through the shared iterator and returns to the parent row.
        /// </summary>
        private void CreateEntry(Transaction transaction, int recordIndex)
        {
            // Set once a create call is queued. When a WriteError failure follows, it selects an
            // insert audit instead of an update audit.
            bool createNew = false;
            // Determine the updateOp setting.
            var updateExisting = (_updateOp & eERPUpdateOperation.UpdateExisting) == eERPUpdateOperation.UpdateExisting;
            var createIfNotExist = (_updateOp & eERPUpdateOperation.CreateIfNotExist) == eERPUpdateOperation.CreateIfNotExist;

            var updateOnly = _updateOp == eERPUpdateOperation.UpdateExisting;
            var createOnly = _updateOp == eERPUpdateOperation.CreateIfNotExist;

            try
            {
                // Without the Customer_Id field mapped, the row fails. If the field is mapped but
                // unset, the row goes to create, or fails in update-only mode.
                if (transaction.HasField(CUSTOMER_ID_FIELD))
                {
                    var id = string.Empty;

                    // The struct is built before the mode is known and is adjusted afterwards for
                    // either update or create.
                    XmlRpcStruct customer = ParseCustomerFromTransaction(transaction);

                    if (transaction.IsFieldSet(CUSTOMER_ID_FIELD))
                    {
                        id = transaction.GetValue(CUSTOMER_ID_FIELD).ToString();
                        if (updateExisting && id != string.Empty)
                        {
                            // Set the magento id and remove the password field for updates.
                            customer["customer_id"] = id;
                            // Updates never send the plain password. A password_hash value from
                            // the row is sent instead when the row can supply one.
                            customer.Remove("password");

                            if (ImportHelper.CanFieldBeSet(transaction, "password_hash"))
                            {
                                customer["password_hash"] = transaction.GetValue("password_hash").ToString();
                            }

                            // The client builds the call now and it is sent later in one
                            // multicall. The id is kept so the write-back pass and the address
                            // calls know the customer.
                            _customerCalls.Add(new CustomerCall(id, _client.UpdateCustomerMultiCall(customer), recordIndex));
                        }
                    }
                    else
                    {
                        if (updateOnly)
                        {
                            throw new Exception(CUSTOMER_ID_FIELD + " must be mapped to a valid value for Update mode.");
                        }
                    }

                    // id is still empty when the field was unset or held an empty string, so with
                    // CreateIfNotExist on both cases reach creation.
                    if (createIfNotExist && id == string.Empty)
                    {
                        // This customer does not exist

                        if (CustomerHasRequiredFieldsSet(customer))
                        {
                            if (ImportHelper.CanFieldBeSet(transaction, "password"))
                            {
                                // Hash the password and store as "password_hash"
                                string password = transaction.GetValue("password").ToString();
                                customer["password_hash"] = Helper.ConvertPasswordToHash(password);
                            }

                            // do not store un-hashed password.
                            customer.Remove("password");

                            // Create calls carry an empty id. The real id is taken from the string
                            // response in the write-back pass.
                            _customerCalls.Add(new CustomerCall("", _client.CreateCustomerMultiCall(customer), recordIndex));
                            createNew = true;
                        }
                        else
                        {
                            // Thrown before createNew is set, so under WriteError this row is
                            // audited as an update.
                            throw new Exception("Required fields (" + string.Join(", ", "firstname", "lastname", "email") + ") not set.");
                        }
                    }

                    // An inline address is considered only when its id field is mapped and set. A
                    // set but empty value leads to a create call below.
                    if (transaction.HasField(CUSTOMER_ADDRESS_INLINE_ID_FIELD) &&
                        transaction.IsFieldSet(CUSTOMER_ADDRESS_INLINE_ID_FIELD))
                    {
                        var inlineId = string.Empty;
                        // With inline set to true, every address field is read from the parent row
                        // itself under the Address_ prefix.
                        XmlRpcStruct inlineAddress = ParseCustomerAddressFromTransaction(transaction, true);

                        // Set something for is_default_billing and is_default_shipping?
                        inlineAddress["is_default_billing"] = 1;
                        // Both default flags are forced on after parsing, overriding any values
                        // read from the row.
                        inlineAddress["is_default_shipping"] = 1;

                        // The struct returned by the client replaces the parsed one before the
                        // call is built.
                        inlineAddress = _client.SetCustomerAddressRegionId(inlineAddress);

                        if (transaction.IsFieldSet(CUSTOMER_ADDRESS_INLINE_ID_FIELD) &&
                            transaction.GetValue(CUSTOMER_ADDRESS_INLINE_ID_FIELD).ToString() != string.Empty)
                        {
                            string addressId = transaction.GetValue(CUSTOMER_ADDRESS_INLINE_ID_FIELD).ToString();
                            inlineAddress["customer_address_id"] = addressId;
                            // Inline calls are tagged with addressIndex 0. Unlike child addresses,
                            // they are not checked for required fields before being queued.
                            _allInlineCustomerAddressCalls.Add(new CustomerAddressCall(addressId, _client.UpdateCustomerAddressMultiCall(inlineAddress), recordIndex, 0));
                        }
                        else
                        {
                            _allInlineCustomerAddressCalls.Add(new CustomerAddressCall("", _client.CreateCustomerAddressMultiCall(inlineAddress), recordIndex, 0));
                        }
                    }

                    // Child rows are read now, while the iterator sits on this parent, so each
                    // child's addressIndex follows its order in the child set.
                    if (_iterator.HasChild(CUSTOMER_ADDRESS_RECORD_ID))
                    {
                        TraceWriter.Write("CreateEntry - HasChild(CustomerAddressBatch)");
                        // Move to the child CustomerAddressBatch record set.
                        if (_iterator.MoveChild(CUSTOMER_ADDRESS_RECORD_ID))
                        {
                            TraceWriter.Write("CreateEntry - MoveChild(CustomerAddressBatch)");
                            // Keep reading through the detail lines to get addresses.
                            var detailIndex = 0;
                            while (_iterator.Read())
                            {
                                var detailTransaction = _iterator.Item();
                                TraceWriter.Write("CreateEntry - READ("+detailIndex+")");
                                detailIndex++;
                                // detailIndex is incremented first, so detailIndex - 1 gives 0, 1,
                                // 2 for the first, second and third child.
                                CreateDetailEntryAddress(detailTransaction, recordIndex, detailIndex - 1);
                            }
                            TraceWriter.Write("CreateEntry - MoveParent()");
                            _iterator.MoveParent();  // Move back to the parent record.
                        }
                    }
                }
                else
                {
                    throw new Exception("No " + CUSTOMER_ID_FIELD + " field mapped.");
                }
            }
            catch (Exception err)
            {
                // Any failure above is logged, including one thrown after a customer call was
                // already queued; such a call stays in the list.
                _wrapper.LogError(transaction, err.Message);
                TraceWriter.WriteError(transaction.TransactionId + " - " + err.Message);
                switch (_errAction)
                {
                    case eTransformErrorAction.HaltTransform:
                        throw;
                    case eTransformErrorAction.WriteError:
                        // WriteError still raises an insert or update audit for the failed row,
                        // chosen by createNew. Quaranteen raises none, and an unlisted action is
                        // swallowed without a rethrow.
                        if (createNew)
                        {
                            _wrapper.AuditController.OnInsert(_transformId, transaction); 
                        }
                        else
                        {
                            _wrapper.AuditController.OnUpdate(_transformId, transaction);
                        }
                        break;
                    case eTransformErrorAction.Quaranteen:
                        break;
                }
            }
        }

        /// <summary>
        /// Queues at most one create or update call for a child address row, tagged with its
        /// parent's recordIndex and its position in the child set. It handles its own errors, so
        /// one bad child does not stop the others unless the action is HaltTransform.
        /// </summary>
        private void CreateDetailEntryAddress(Transaction transaction, int recordIndex, int addressIndex)
        {
            TraceWriter.Write("CreateDetailEntryAddress(transaction, " + recordIndex + ", " + addressIndex + ")");
            // Determine the updateOp setting.
            var updateExisting = (_updateOp & eERPUpdateOperation.UpdateExisting) == eERPUpdateOperation.UpdateExisting;
            var createIfNotExist = (_updateOp & eERPUpdateOperation.CreateIfNotExist) == eERPUpdateOperation.CreateIfNotExist;

            // updateOnly means update is allowed and create is not; createOnly is the reverse.
            var updateOnly = updateExisting && !createIfNotExist;
            var createOnly = createIfNotExist && !updateExisting;

            // Every child row is reported as processed, including rows that fail or queue nothing.
            _wrapper.AuditController.OnProcess(_transformId, transaction);

            try
            {
                // A child without the Customer_Address_Id field is skipped with no call and no
                // error, unlike a parent without Customer_Id.
                if (transaction.HasField(CUSTOMER_ADDRESS_ID_FIELD))
                {
                    var id = string.Empty;

                    XmlRpcStruct address = ParseCustomerAddressFromTransaction(transaction);

                    if (transaction.IsFieldSet(CUSTOMER_ADDRESS_ID_FIELD))
                    {
                        id = transaction.GetValue(CUSTOMER_ADDRESS_ID_FIELD).ToString();
                        if (updateExisting && id != string.Empty)
                        {
                            address["customer_address_id"] = id;
                            // An update whose address lacks a required field is dropped without an
                            // error. The missing fields only appear in the trace.
                            if (CustomerAddressHasRequiredFieldsSet(address))
                            {
                                _allCustomerAddressCalls.Add(new CustomerAddressCall(id, _client.UpdateCustomerAddressMultiCall(address), recordIndex, addressIndex));
                            }
                        }
                    }
                    else
                    {
                        if (updateOnly)
                        {
                            throw new Exception(CUSTOMER_ADDRESS_ID_FIELD + " must be mapped to a valid value for Update mode.");
                        }
                    }

                    // An unset or empty id reaches creation when CreateIfNotExist is on. Missing
                    // required fields then fail the row.
                    if (createIfNotExist && id == string.Empty)
                    {
                        // This customer Address does not exist.

                        if (CustomerAddressHasRequiredFieldsSet(address))
                        {
                            _allCustomerAddressCalls.Add(new CustomerAddressCall("", _client.CreateCustomerAddressMultiCall(address), recordIndex, addressIndex));
                        }
                        else
                        {
                            throw new Exception("Required fields not set on Customer Address");
                        }
                    }
                }
            }
            catch (Exception err)
            {
                // The error stays with the child row and only HaltTransform escapes. Unlike in
                // CreateEntry, WriteError raises no audit here.
                _wrapper.LogError(transaction, err.Message);
                TraceWriter.WriteError(transaction.TransactionId + " - " + err.Message);

                switch (_errAction)
                {
                    case eTransformErrorAction.HaltTransform:
                        throw;
                    case eTransformErrorAction.WriteError:
                        break;
                    case eTransformErrorAction.Quaranteen:
                        break;
                }
            }
        }

        /// <summary>
        /// Builds the customer struct from the fields in the push list that are mapped and set on
        /// the row, with every value stored as a string, then normalises group_id.
        /// </summary>
        private XmlRpcStruct ParseCustomerFromTransaction(Transaction transaction)
        {
            XmlRpcStruct entity = new XmlRpcStruct();

            // Populate IMan mapped fields
            foreach (string field in _customerBatchFields)
            {
                if (transaction.HasField(field) && transaction.IsFieldSet(field))
                {
                    entity.Add(field, transaction.GetValue(field).ToString());
                }
            }

            // Remove any non-numeric group_id's and replace valid values with the group's ID.
            if (entity.ContainsKey("group_id") && (entity["group_id"].ToString() != string.Empty))
            {
                // Create a list
                var groupIds = new List<string>();

                // Split the string
                var parsed =
                   entity["group_id"].ToString().Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);

                // Each comma-separated entry is trimmed and resolved in turn: a group whose Code
                // matches ignoring case gives its Id, an integer entry is kept as is, and anything
                // else is dropped. For example, with a group coded Retail whose Id is 3, "retail,
                // 7, vip" becomes "3, 7" when vip matches no code.
                foreach (var groupId in parsed)
                {
                    var matchedGroups = _customerGroups.Where(group => string.Compare(group.Code, groupId.Trim(), true) == 0);
                    // Compare the group code to the group name using case-insensitive comparison.
                    if (matchedGroups.Count() > 0)
                    {
                        // When several groups share a code, the first one in the fetched array
                        // wins.
                        groupIds.Add(matchedGroups.First().Id);
                    }
                    else
                    {
                        if (groupId.Trim().IsInteger())
                        {
                            groupIds.Add(groupId.Trim());
                        }
                        else
                        {
                            // Not found and not an integer, skip.
                        }
                    }
                }

                // The kept entries are rejoined with a comma and a space. If every entry was
                // dropped, group_id becomes an empty string rather than being removed.
                entity["group_id"] = string.Join(", ", groupIds.ToArray());
            }

            return entity;
        }

        /// <summary>
        /// Builds an address struct from the address push fields. With inline set to true, each
        /// field is read from the parent row under the Address_ prefix but stored under its plain
        /// name.
        /// </summary>
        private XmlRpcStruct ParseCustomerAddressFromTransaction(Transaction transaction, bool inline = false)
        {
            TraceWriter.Write("ParseCustomerAddressFromTransaction()");
            XmlRpcStruct entity = new XmlRpcStruct();

            // Populate IMan mapped fields
            foreach (string field in _customerAddressBatchFields)
            {
                var transactionField = field;
                var structField = field;

                if (inline)
                {
                    transactionField = "Address_" + field;
                }

                if (transaction.HasField(transactionField) && transaction.IsFieldSet(transactionField))
                {

                    // The two default flags are sent as booleans. A value that does not parse as
                    // true or false is left out instead of failing the row.
                    if (field == "is_default_billing" || field == "is_default_shipping")
                    {
                        bool isDefault;
                        if (Boolean.TryParse(transaction.GetValue(transactionField).ToString(), out isDefault))
                        {
                            entity.Add(structField, isDefault);
                        }
                    }
                    else
                    {
                        // Every other field is sent as a string.
                        entity.Add(structField, transaction.GetValue(transactionField).ToString());
                    }
                }
            }

            return entity;
        }

        /// <summary>
        /// Checks only that the keys exist. Since the parse adds only set fields, this means the
        /// row set firstname, lastname and email.
        /// </summary>
        private static bool CustomerHasRequiredFieldsSet(Hashtable customer)
        {
            TraceWriter.Write("CustomerHasRequiredFields()");
            string[] requiredFields = { "firstname", "lastname", "email" };
            return (customer.Keys.Count > 0) && requiredFields.All(key => customer.ContainsKey(key));
        }

        /// <summary>
        /// Traces every missing required key before answering, so one failed check lists all the
        /// gaps rather than just the first.
        /// </summary>
        private static bool CustomerAddressHasRequiredFieldsSet(Hashtable customerAddress)
        {
            TraceWriter.Write("CustomerAddressHasRequiredFields()");
            string[] requiredFields = { "firstname", "lastname", "streetline1", "city", "region", "country_id", "postcode", "telephone" };

            foreach (var field in requiredFields)
            {
                if(!customerAddress.ContainsKey(field))
                    TraceWriter.Write("customerAddress does not have required field '"+field+"'.");
            }

            // True only when the struct has all eight keys. Their values are not checked.
            return (customerAddress.Keys.Count > 0) && requiredFields.All(key => customerAddress.ContainsKey(key));
        }

        #region Cleanup

        /// <summary>
        /// Null-checking dispose helper used by Dispose(bool).
        /// </summary>
        private static void DisposeObj(IDisposable obj)
        {
            if (obj != null)
            {
                obj.Dispose();
                obj = null;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Implementation of Dispose according to .NET guidelines.
        /// http://msdn.microsoft.com/en-us/library/b1yfkh5e%28VS.80%29.aspx
        /// </summary>
        public void Dispose()
        {
            // Suppressing finalization after an explicit Dispose keeps the finalizer from
            // disposing the client a second time.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// The client is disposed on both the explicit and the finalizer path, because the call
        /// sits outside the disposing check, which is empty.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
            }

            // Dispose of Unmanaged objects
            DisposeObj(_client);
        }

        /// <summary>
        /// Destructor, incase we forget to CleanUp()
        /// </summary>
        ~PushDataCustomerBatch()
        {
            // Runs only if Dispose was not called. It passes false, which still reaches the
            // client's dispose.
            Dispose(false);
        }

        #endregion

        /// <summary>
        /// Promotes this row's child address calls into _validCustomerAddressCalls once its
        /// customer call has succeeded, keeping their original order and address indexes.
        /// </summary>
        private void ProcessCustomerAddressCalls(int recordIndex, string customer_id)
        {
            if (_allCustomerAddressCalls != null)
            {
                // Filters by recordIndex. The customer pass calls this once per successful row, so
                // each call is promoted at most once.
                var calls = _allCustomerAddressCalls.Where(customerAddressCall => customerAddressCall.recordIndex == recordIndex);
                if (calls.Count() > 0)
                {
                    foreach (var addressCall in calls)
                    {
                        TraceWriter.Write("Iterating through all AddressCalls for this user.  ID: " + addressCall.id + ".");
                        // call is XmlArray
                        if (addressCall.call != null && addressCall.call is Array)
                        {
                            // [0] should be the method call string
                            // [1] (if create) should be the customer identifier
                            // [1] (if update) should be the address identifier
                            // [2] (if update) should be the customer identifier
                            // [2] (if create) should be the address data structure
                            // [3] (if update) will be the address data structure
                            var call = (object[])addressCall.call;
                            // The first element of the built call array names the remote method. A
                            // call whose first element is not a string, or names another method,
                            // is not promoted.
                            if (call[0] != null && call[0] is string)
                            {
                                var operation = (string)call[0];
                                TraceWriter.Write("Operation: " + operation + ".");
                                // Only validate the valid calls.
                                if (operation == "customer_address.update")
                                {
                                    TraceWriter.Write("UPDATE: Adding to ValidCustomerAddressCalls: id: " +
                                                      addressCall.id + ", recordIndex: " + addressCall.recordIndex +
                                                      ", addressIndex: " + addressCall.addressIndex);
                                    // Update calls keep their own id, which is the address id.
                                    _validCustomerAddressCalls.Add(new CustomerAddressCall(addressCall.id, addressCall.call, addressCall.recordIndex, addressCall.addressIndex));
                                }
                                else if (operation == "customer_address.create")
                                {
                                    TraceWriter.Write("CREATE: Adding to ValidCustomerAddressCalls: id: " + customer_id +
                                                      ", recordIndex: " + addressCall.recordIndex + ", addressIndex: " +
                                                      addressCall.addressIndex);
                                    // Create calls take the customer id passed in. For a new
                                    // customer, that is the id just returned in the string
                                    // response.
                                    _validCustomerAddressCalls.Add(new CustomerAddressCall(customer_id, addressCall.call, addressCall.recordIndex, addressCall.addressIndex));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same promotion for a row's inline address call, into _validInlineCustomerAddressCalls
        /// with addressIndex fixed at 0.
        /// </summary>
        private void ProcessInlineCustomerAddressCalls(int recordIndex, string customer_id)
        {
            if (_allInlineCustomerAddressCalls != null)
            {
                var calls = _allInlineCustomerAddressCalls.Where(customerAddressCall => customerAddressCall.recordIndex == recordIndex);
                if (calls.Count() > 0)
                {
                    foreach (var addressCall in calls)
                    {
                        TraceWriter.Write("Iterating through all AddressCalls for this user.  ID: " + addressCall.id + ".");
                        // call is XmlArray
                        if (addressCall.call != null && addressCall.call is Array)
                        {
                            // [0] should be the method call string
                            // [1] (if create) should be the customer identifier
                            // [1] (if update) should be the address identifier
                            // [2] (if update) should be the customer identifier
                            // [2] (if create) should be the address data structure
                            // [3] (if update) will be the address data structure
                            var call = (object[])addressCall.call;
                            if (call[0] != null && call[0] is string)
                            {
                                var operation = (string)call[0];
                                TraceWriter.Write("Operation: " + operation + ".");
                                // Only validate the valid calls.
                                if (operation == "customer_address.update")
                                {
                                    TraceWriter.Write("UPDATE: Adding to ValidCustomerAddressCalls: id: " +
                                                      addressCall.id + ", recordIndex: " + addressCall.recordIndex +
                                                      ", addressIndex: " + addressCall.addressIndex);
                                    _validInlineCustomerAddressCalls.Add(new CustomerAddressCall(addressCall.id, addressCall.call, addressCall.recordIndex, 0));
                                }
                                else if (operation == "customer_address.create")
                                {
                                    TraceWriter.Write("CREATE: Adding to ValidCustomerAddressCalls: id: " + customer_id +
                                                      ", recordIndex: " + addressCall.recordIndex + ", addressIndex: " +
                                                      addressCall.addressIndex);
                                    // As with child addresses, a create call takes the customer
                                    // id, while an update call keeps its own address id.
                                    _validInlineCustomerAddressCalls.Add(new CustomerAddressCall(customer_id, addressCall.call, addressCall.recordIndex, 0));
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
