/*
 * Pushes customer rows and their addresses from an iterated import dataset to Magento over
 * XML-RPC, in three batched requests. Initialise connects the client and loads the customer groups
 * and allowed field lists, and it must run before CreateTransactions. CreateTransactions first
 * walks every parent row. On each one, CreateEntry and CreateDetailEntryAddress build call objects
 * without sending them, and tag each with the row position and child position. It then sends the
 * customer calls and rewinds the iterator to pair each response with its row. For each customer
 * Magento accepted, it promotes that row's address calls, and it sends those inline and child
 * address calls in two further batches that rewind again to write ids back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Web;
using CookComputing.XmlRpc;
using Realisable.Data;
using Realisable.Data.Transform;
using Realisable.Resources;
using Realisable.Utils;
using Realisable.Utils.DTO;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// Implements the customer batch import process. Its call lists are created in Initialise and
    /// only ever appended to, so the state they hold belongs to a single run.
    /// </summary>
    internal class PushDataCustomerBatch : IImportProcess  
    {
        #region Input Variables
        /// <summary>
        /// The transaction id the first parent row must carry; CreateTransactions throws if row 0
        /// has any other id.
        /// </summary>
        private const String CUSTOMER_RECORD_ID = "CustomerBatch";
        /// <summary>
        /// The Magento customer key. A set, non-empty value means update and an empty value means
        /// insert, and on insert the id Magento returns is written back into this field.
        /// </summary>
        private const String CUSTOMER_ID_FIELD = "Customer_Id";
        /// <summary>
        /// Evaluates to Address_Customer_Address_Id: the child key with the same prefix
        /// ParseCustomerAddressFromTransaction adds to inline fields. C# allows this reference to a
        /// constant declared further down.
        /// </summary>
        private const String CUSTOMER_ADDRESS_INLINE_ID_FIELD = "Address_" + CUSTOMER_ADDRESS_ID_FIELD;
        /// <summary>
        /// The child record under each customer row; CreateEntry and the third pass of
        /// CreateTransactions both descend into it.
        /// </summary>
        private const String CUSTOMER_ADDRESS_RECORD_ID = "CustomerAddressBatch";
        /// <summary>
        /// The Magento address key on child rows, following the same set-means-update,
        /// empty-means-insert rule as the customer key.
        /// </summary>
        private const String CUSTOMER_ADDRESS_ID_FIELD = "Customer_Address_Id";

        private String _transformId;
        /// <summary>
        /// Abort rethrows from every catch and the two log actions continue; LogDBCommitContinue
        /// also raises an audit event, but only in CreateEntry.
        /// </summary>
        private eTransformErrorAction _errAction;
        /// <summary>
        /// A shared cursor: CreateEntry moves it into children and back, and each result pass
        /// rewinds it with MoveFirst, so every child walk must end with MoveParent.
        /// </summary>
        private TransactionIterator _iterator;
        private ImportHelper _wrapper;
        /// <summary>
        /// Tested as bit flags, so a combined Insert and Update value enables both the update and
        /// the insert branches.
        /// </summary>
        private eERPUpdateOperation _updateOp;
        private SystemConnectorDTO _system;
        private ITransformAuditController _auditController;
        #endregion

        #region instance variables        
        /// <summary>
        /// Loaded once in Initialise and searched by ParseCustomerFromTransaction to turn group
        /// codes into group ids.
        /// </summary>
        private CustomerGroup[] _customerGroups;
        /// <summary>
        /// Holds at most one entry per parent row, appended in row order; the customer response
        /// array is read back in this same order.
        /// </summary>
        private List<CustomerCall> _customerCalls;
        /// <summary>
        /// Inline address calls queued by CreateEntry for each row, whether or not that row's
        /// customer call later succeeds.
        /// </summary>
        private List<CustomerAddressCall> _allInlineCustomerAddressCalls;
        /// <summary>
        /// The inline calls copied from the list above once the owning customer's response counts
        /// as a success; only these are sent.
        /// </summary>
        private List<CustomerAddressCall> _validInlineCustomerAddressCalls;
        /// <summary>
        /// Child address calls queued by CreateDetailEntryAddress, in parent-row then child order,
        /// before any response is known.
        /// </summary>
        private List<CustomerAddressCall> _allCustomerAddressCalls;
        /// <summary>
        /// The promoted child calls that the third batch sends. They are ordered by parent row and
        /// then child position, and the third pass depends on that order.
        /// </summary>
        private List<CustomerAddressCall> _validCustomerAddressCalls;

        /// <summary>
        /// This list holds all the fields that are supported / usable in a Customer Batch Push.  
        /// </summary>
        private List<String> _customerBatchFields;

        /// <summary>
        /// This list holds all the fields that are supported / usable in a Customer Address Batch Push.  
        /// </summary>
        private List<String> _customerAddressBatchFields;
        #endregion

        #region Constructor
        
        #region Initialise
        /// <summary>
        /// Performs the initialisation required for the batch process
        /// </summary>
        /// <param name="transformId">The ID of the transform for the import process</param>
        /// <param name="iterator">The <see cref="TransactionIterator" /> for the associated process</param>
        /// <param name="updateOperation">Whether the import is an Insert, Update or Insert/Update</param>
        /// <param name="errorAction">The action to take in the event of an error</param>
        /// <param name="wrapper">The <see cref="ImportHelper" /> for the associated process</param>
        public void Initialise(String transformId, TransactionIterator iterator, eERPUpdateOperation updateOperation, eTransformErrorAction errorAction, ImportHelper wrapper, SystemConnectorDTO system, ITransformAuditController auditController)
        {
            _transformId = transformId;
            _iterator = iterator;
            _errAction = errorAction;
            _updateOp = updateOperation;
            _wrapper = wrapper;
            _system = system;
            _auditController = auditController;
            // The lists are created here rather than at declaration, so CreateTransactions must
            // not run before Initialise.
            _customerCalls = new List<CustomerCall>();
            _allInlineCustomerAddressCalls = new List<CustomerAddressCall>();
            _validInlineCustomerAddressCalls = new List<CustomerAddressCall>();
            _allCustomerAddressCalls = new List<CustomerAddressCall>();
            _validCustomerAddressCalls = new List<CustomerAddressCall>();

            // Connects the client field created with the object; the lookups below all go through
            // it, so this must come first.
            _client.ConnectToMagento(system);

            // Fetched once per run, so group_id translation only sees the groups that exist at
            // this point.
            _customerGroups = _client.GetCustomerGroups();
            // These lists limit which transaction fields are ever copied into a customer or
            // address payload; a mapped field that is not in them is never sent.
            _customerBatchFields = _client.CustomerBatchXMLPushFields();
            _customerAddressBatchFields = _client.CustomerAddressBatchXMLPushFields();
        }
        #endregion

        #endregion

        #region CreateTransactions
        /// <summary>
        /// Iterates the collection of values from the <see cref="TransactionIterator" /> instance and performs the CRUD operation defined in the import job
        /// </summary>
        [SuppressMessage("ReSharper", "FunctionComplexityOverflow")]
        public void CreateTransactions()
        {
            // An empty dataset skips all three passes and only writes the closing trace.
            if (!_iterator.EOF)
            {
                // A zero-based position among parent rows. It counts every row, including rows
                // whose CreateEntry failed, so it matches the internalTransNo, inlineCAIndex and
                // caActualRecord counters of the later passes.
                var recordIndex = 0;
                while (_iterator.Read())
                {
                    Transaction transaction = _iterator.Item();

                    // Only the first row's record id is checked; later rows are not.
                    if (recordIndex == 0)
                    {
                        CacheTransactionFields(transaction);


                        if (transaction.TransactionId != CUSTOMER_RECORD_ID)
                        {
                            // Thrown outside any try block, so a wrong first record stops the run
                            // whatever the error action is.
                            throw (new Exception(string.Format("Invalid Data Structure. The Customer Batch Import does not contain a [{1}] record.", transaction.TransactionId, CUSTOMER_RECORD_ID)));
                        }
                    }

                    // Each parent row is reported as processed before its calls are built; child
                    // rows are reported inside CreateDetailEntryAddress.
                    _wrapper.AuditController.OnProcess(_transformId, transaction);

                    // Only queues calls; nothing is sent to Magento during this first pass.
                    CreateEntry(transaction, recordIndex);

                    recordIndex++;
                }
                //All of the magento updates and inserts happen within this block
                #region Magento Stuff

                #region Customer
                if (_customerCalls.Count > 0)//We have some calls to make
                {
                    //Do out multicalls
                    TraceWriter.Write("Found {0} customer calls to attempt.", _customerCalls.Count);
                    // One batched request for all queued customer calls; the loop below assumes
                    // res[n] answers _customerCalls[n].
                    var res = _client.CustomerMultiCall(_customerCalls, 100);
                    TraceWriter.Write("CustomerMultiCall returned {0} responses", res.Length);
                    //res will now hold an array of responses 
                    //iterate through the dataset using a counter as an index.  
                    //check the res array for the value at this index.
                    //if it's TRUE it was an update, so just log that to the audit Controller (UPDATED)
                    //if not check for a success message - log that to the audit controller
                    //if not check for an error message - throw an exception.

                    //reinitialise our iterator back to the start so we can iterate it again
                    TraceWriter.Write("Done with Customer MultiCall, iterate through IMan dataset.");
                    // Rewinds for the second pass, because the first pass left the cursor at the
                    // end.
                    _iterator.MoveFirst();
                    // Counts every parent row so it can be compared with CustomerCall.index, which
                    // was set from recordIndex.
                    var internalTransNo = 0;
                    var validResponse = 0; //Need to count when valid ones are iterated so we're using the correct response/call
                    while (_iterator.Read())
                    {
                        #region check success
                      
                        // Example: calls exist for rows 0 and 2 only. Row 0 sets validResponse to
                        // 1 and reads res[0], row 1 is skipped, and row 2 sets it to 2 and reads
                        // res[1]. This pairing holds because CreateEntry queues at most one
                        // CustomerCall per row, in row order.
                        if (_customerCalls.Any(customerCall => customerCall.index == internalTransNo))
                        {
                            validResponse++;
                            TraceWriter.Write("Row {0} had a valid call.  This is validResponse #{1}", internalTransNo + 1, validResponse);
                            Transaction transaction = _iterator.Item();//We're iterating the exact same objct to find the customer, so it's a Trans.
                            var customerResponse = res[validResponse - 1];
                            // For an update this is the id that was sent. For an insert it is the
                            // empty string, so the insert branch uses the response instead.
                            string customer_id = _customerCalls[validResponse - 1].customer_id;//Pass this to the addresses, so send it along too.
                            try
                            {
                                // Throwing sends the null into the catch below, so it is logged
                                // against this row and handled by the error action.
                                if (customerResponse == null)//Undefined response from magento means total error
                                {
                                    throw new Exception("Null response from Magento.");
                                }
                                TraceWriter.Write("Response is not null: {0}", customerResponse.ToString());
                                // A bool true marks an update, and only then are this customer's
                                // queued address calls promoted for sending.
                                if (customerResponse is bool)
                                {
                                    var isTrue = (bool)customerResponse;
                                    if (isTrue)
                                    {
                                        _auditController.OnUpdate(_transformId, transaction);
                                        // Promotion happens only inside the success branches, so
                                        // the addresses of a row whose customer call failed are
                                        // never sent.
                                        ProcessCustomerAddressCalls(internalTransNo, customer_id);
                                        //Addrss Stuff
                                        ProcessInlineCustomerAddressCalls(internalTransNo, customer_id);
                                    }
                                    else
                                    {
                                    }
                                }
                                else if (customerResponse is string) // Inserted - response is the inserted customer id
                                {
                                    // An insert answers with the new id as a string. A string that
                                    // is not numeric produces no audit event and no address calls.
                                    string strResponse = customerResponse.ToString();
                                    if (Helper.IsNumeric(strResponse))
                                    {
                                        // Stored before OnInsert so the audited row carries the id
                                        // Magento assigned.
                                        transaction.SetFieldValue(CUSTOMER_ID_FIELD, strResponse, true);
                                        _auditController.OnInsert(_transformId, transaction);
                                        //Process any address calls...
                                        ProcessCustomerAddressCalls(internalTransNo, strResponse);
                                        // The promoted create calls are tagged with this returned
                                        // id, not with the empty string queued alongside the
                                        // customer call.
                                        ProcessInlineCustomerAddressCalls(internalTransNo, strResponse);
                                    }
                                }
                                else if (customerResponse is XmlRpcStruct)//Error messages are returned as a hashtable with 2 parts: isFault (booleann) and faultMessage (string).  
                                {
                                    // The cast relies on XmlRpcStruct deriving from Hashtable. A
                                    // struct with no isFault key leaves the row with no audit
                                    // event and no address calls.
                                    var structResponse = (Hashtable)customerResponse;
                                    if (structResponse.ContainsKey("isFault"))
                                    {
                                        bool isFault;
                                        // Only a value that parses to true raises an error; false
                                        // or an unparseable value leaves the row unaudited.
                                        if (bool.TryParse(structResponse["isFault"].ToString(), out isFault))
                                        {
                                            if (isFault)//isFault was true
                                            {
                                                if (structResponse.ContainsKey("faultMessage"))
                                                {
                                                    var faultMessage = structResponse["faultMessage"].ToString();
                                                    TraceWriter.WriteError(faultMessage);
                                                    // The fault text becomes the error message logged
                                                    // against this row.
                                                    throw new Exception(faultMessage);
                                                }
                                                throw new Exception("No fault message returned.");
                                            }
                                        }
                                    }
                                }
                                else //What the hell is this?!?! Throw it
                                {
                                    // Any other response type is treated as a failure of this row
                                    // and goes to the catch below.
                                    throw new Exception("Response is an unknown value/type.");
                                }                                
                            }
                            catch (Exception ex)//Error handling for above nonsense
                            {
                                // Every catch in this method follows the same pattern: log against
                                // the row, then Abort rethrows and stops the remaining rows, while
                                // both log actions move on to the next row.
                                _wrapper.LogError(transaction, ex.Message);
                                TraceWriter.Write(ex.Message);
                                switch (_errAction)
                                {
                                    case eTransformErrorAction.Abort:
                                        throw;
                                    case eTransformErrorAction.LogDBAndContinue:
                                        break;
                                    case eTransformErrorAction.LogDBCommitContinue:
                                        break;
                                }                                
                            }                            
                        }
                        else
                        {
                            TraceWriter.Write("Row {0} did not have a valid call.", internalTransNo + 1);
                        }
                        #endregion
                        // Advanced on every row, matched or not, so it stays equal to the
                        // recordIndex the first pass gave that row.
                        internalTransNo++;
                    }


                    //Next, we handle any inline Address Calls
                    #region inline customer address calls
                    if (_validInlineCustomerAddressCalls.Count > 0)//We have some calls to make
                    {
                        //Do our multicalls
                        TraceWriter.Write("Found {0} inline customer address call(s).", _validInlineCustomerAddressCalls.Count);
                        // Sent only after all customer responses have been handled, because
                        // promotion into this list happens during that handling.
                        var inlineRes = _client.CustomerAddressMultiCall(_validInlineCustomerAddressCalls, 100);
                        TraceWriter.Write("Done with inline CustomerAddress MultiCall.  {0} records found.", inlineRes.Length);


                        TraceWriter.Write("Iterate through IMan dataset.");
                        _iterator.MoveFirst();
                        var inlineCAIndex = 0;
                        // Uses the same pairing as the customer pass: at most one inline call is
                        // promoted per row, in row order, so the nth matching row reads
                        // inlineRes[n - 1].
                        var validInlineResponse = 0; 
                        while (_iterator.Read())
                        {
                            TraceWriter.Write("Test row {0} for a valid inline CustomerAddress call.", inlineCAIndex);
                            #region check inline success

                            if (_validInlineCustomerAddressCalls.Any(call => call.recordIndex == inlineCAIndex))
                            {
                                validInlineResponse++;
                                TraceWriter.Write("Found an inline CustomerAddress for this customer.  This is validResponse #{0}", validInlineResponse);
                                Transaction transaction = _iterator.Item();//We're iterating the exact same objct to find the customer, so it's a Trans.
                                var caResponse = inlineRes[validInlineResponse - 1];
                                try
                                {
                                    if (caResponse != null)
                                    {
                                        if (caResponse is bool)//True = updated - we don't have the ID to save here, so let's skip it.
                                        { }
                                        else if (caResponse is string)//Inserted - ID is returned as string
                                        {
                                            string strResponse = caResponse.ToString();
                                            if (Helper.IsNumeric(strResponse))
                                            {
                                                // Inline ids are written back to the prefixed field
                                                // on the parent row, and no audit event is raised
                                                // for inline addresses.
                                                transaction.SetFieldValue(CUSTOMER_ADDRESS_INLINE_ID_FIELD, strResponse, true);
                                            }
                                        }
                                        else if (caResponse is XmlRpcStruct)//Hashtable - it is what it is - theoretically, the error, though, so let's make sure of that
                                        {
                                            TraceWriter.Write("inlineResponse is a HashTable");
                                            var structResponse = (Hashtable)caResponse;
                                            if (structResponse.ContainsKey("isFault"))//This means it is an error
                                            {
                                                bool isFault;
                                                if (bool.TryParse(structResponse["isFault"].ToString(), out isFault))
                                                {
                                                    if (structResponse.ContainsKey("faultMessage"))
                                                    {
                                                        var faultMessage = structResponse["faultMessage"].ToString();
                                                        TraceWriter.WriteError(faultMessage);
                                                        throw new Exception(faultMessage);
                                                    }
                                                    throw new Exception("No fault message returned.");
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _wrapper.LogError(transaction, ex.Message);
                                    TraceWriter.Write(ex.Message);
                                    switch (_errAction)
                                    {
                                        case eTransformErrorAction.Abort:
                                            throw;
                                        case eTransformErrorAction.LogDBAndContinue:
                                            break;
                                        case eTransformErrorAction.LogDBCommitContinue:
                                            break;
                                    }
                                }                                
                            } // If any
                            #endregion
                            // Advanced for every row so it keeps matching the recordIndex stored
                            // on each inline call.
                            inlineCAIndex++;
                        }
                    }// if (_validInlineCustomerAddressCalls.Count > 0)
                    #endregion
                    else
                    {
                        TraceWriter.Write("Did not find an inline customer address call.");
                    }

                    #region customer address calls
                    // Runs whether or not inline calls were sent; the else just above only writes
                    // a trace.
                    if (_validCustomerAddressCalls.Count > 0)//We have some calls to make
                    {
                        //Do our multicalls
                        TraceWriter.Write("Found {0} customer address calls to attempt.", _validCustomerAddressCalls.Count);
                        // The third batch, for child address rows; its responses are read in the
                        // order of _validCustomerAddressCalls.
                        var multiCallResults = _client.CustomerAddressMultiCall(_validCustomerAddressCalls, 100);
                        TraceWriter.Write("Done with CustomerAddress MultiCall.  {0} records found.", multiCallResults.Length);


                        TraceWriter.Write("Iterate through IMan dataset.");
                        _iterator.MoveFirst();

                        // The parent-row counter, compared with recordIndex as in the earlier
                        // passes.
                        var caActualRecord = 0;
                        var validRespCount = 0; //Need to count when valid ones are iterated so we're using the correct response/call
                        while (_iterator.Read())
                        {
                            TraceWriter.Write("Test row {0} for a valid CustomerAddress call", caActualRecord);
                            #region check success
                            // The valid address calls are ordered by parent row, then by child
                            // position. The running validRespCount therefore indexes
                            // multiCallResults across all customers. This only holds if the
                            // children are walked in the same order they were walked in
                            // CreateEntry.
                            if (_validCustomerAddressCalls.Any(call => call.recordIndex == caActualRecord))
                            {
                                TraceWriter.Write("Found a customerAddress for this customer");
                                //We need to iterate the CAL child here and line it up with it's call.  Nested loop setup.
                                if (_iterator.HasChild(CUSTOMER_ADDRESS_RECORD_ID))
                                {

                                    // If MoveChild returns false, this row's children are skipped
                                    // and no responses are consumed for them.
                                    if (_iterator.MoveChild(CUSTOMER_ADDRESS_RECORD_ID))
                                    {
                                        // Counts every child that is read, queued or not, so that
                                        // caDetail - 1 equals the addressIndex CreateEntry gave
                                        // that child.
                                        var caDetail = 0;//CounterB
                                        while (_iterator.Read())
                                        {
                                            // After this line, caDetail - 1 is the zero-based
                                            // index of the current child. Example: on the first
                                            // child, caDetail becomes 1 and the match uses
                                            // addressIndex 0.
                                            caDetail++;
                                            TraceWriter.Write("Looking for records where recordIndex: {0} and addressIndex: {1}", caActualRecord, caDetail - 1);
                                            // Children whose call was never queued, or never
                                            // promoted, are skipped without consuming a response.
                                            if (_validCustomerAddressCalls.Any(caCall => caCall.recordIndex == caActualRecord && caCall.addressIndex == caDetail - 1))
                                            {
                                                TraceWriter.Write("Found some");
                                                validRespCount++;
                                                TraceWriter.Write("Writing back address: recordIndex: {0}, addressIndex: {1}", caActualRecord, caDetail - 1);
                                                TraceWriter.Write("This is validAddressResponse #{0}", validRespCount);
                                                Transaction transaction = _iterator.Item();
                                                // Example: row 0 has promoted children 0 and 1, and
                                                // row 1 has promoted child 1 only. They read results
                                                // 0, 1 and 2, in that order.
                                                var thisResp = multiCallResults[validRespCount - 1];
                                                try
                                                {
                                                    TraceWriter.Write("Testing validAddressResponse for null.");
                                                    // A null result is neither audited nor logged as an
                                                    // error here, unlike in the customer pass.
                                                    if (thisResp != null)
                                                    {
                                                        TraceWriter.Write("validAddressResponse is not null");
                                                        // An update is recognised by a bool true (or the
                                                        // string "true"). A numeric string is taken as a new
                                                        // address id.
                                                        if (thisResp is string || thisResp is bool) //Inserted
                                                        {
                                                            string strResponse = thisResp.ToString();
                                                            // Example: a response of "57" is not "true" but is
                                                            // numeric, so it is stored as the new address id and
                                                            // audited as an insert.
                                                            if (strResponse.ToLower() == "true")//updated
                                                            {
                                                                _auditController.OnUpdate(_transformId, transaction);
                                                            }
                                                            else
                                                            {
                                                                // A string that is neither "true" nor accepted by
                                                                // Helper.IsNumeric leaves the child with no audit
                                                                // event.
                                                                if (Helper.IsNumeric(strResponse))
                                                                {
                                                                    transaction.SetFieldValue(CUSTOMER_ADDRESS_ID_FIELD, strResponse, true);
                                                                    _auditController.OnInsert(_transformId, transaction);
                                                                }
                                                            }
                                                        }
                                                        else if (thisResp is XmlRpcStruct)//error
                                                        {
                                                            var structResponse = (Hashtable)thisResp;
                                                            if (structResponse.ContainsKey("isFault"))//This is just the error message structure.
                                                            {
                                                                bool isFault;
                                                                if (bool.TryParse(structResponse["isFault"].ToString(), out isFault))
                                                                {
                                                                    if (isFault)//isFault was true
                                                                    {
                                                                        if (structResponse.ContainsKey("faultMessage"))
                                                                        {
                                                                            var faultMessage = structResponse["faultMessage"].ToString();
                                                                            TraceWriter.WriteError(faultMessage);
                                                                            throw new Exception(faultMessage);
                                                                        }
                                                                        throw new Exception("No fault message returned.");
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    _wrapper.LogError(transaction, ex.Message);
                                                    TraceWriter.Write(ex.Message);
                                                    switch (_errAction)
                                                    {
                                                        case eTransformErrorAction.Abort:
                                                            throw;
                                                        case eTransformErrorAction.LogDBAndContinue:
                                                            break;
                                                        case eTransformErrorAction.LogDBCommitContinue:
                                                            break;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                TraceWriter.Write("Didn't find any.");
                                            }
                                        } //Close while-inner
                                        // Returns the cursor to the parent row so the outer Read
                                        // continues with the next customer.
                                        _iterator.MoveParent();
                                    }
                                }
                            }
                            #endregion

                            // The counter has to move forward on every parent row, whether or not
                            // that row matched.
                            caActualRecord++;
                        }
                    }//End if Any...            
                    #endregion

                } //if count > 0

                #endregion

                #endregion

            }            
            TraceWriter.Write("END - CreateTransactions();");
        }
        #endregion
        #region CreateEntry
        /// <summary>
        /// Builds the calls for one parent row without sending them: a customer update or create,
        /// an optional inline address, and one entry per CustomerAddressBatch child through
        /// CreateDetailEntryAddress. Each call is tagged with recordIndex so CreateTransactions can
        /// pair it with this row later. Example: in Insert-only mode with Customer_Id 42, no
        /// customer call is queued and no error is raised. The row's address calls are still
        /// queued, but they are never promoted.
        /// </summary>
        [SuppressMessage("ReSharper", "FunctionComplexityOverflow")]
        /// <summary>
        /// Performs the create or update operation defined in the import job to Magento using the <see cref="Transaction" /> instance passed in.
        /// </summary>
        /// <param name="transaction">A representation of a record in the iman database</param>
        private void CreateEntry(Transaction transaction, int recordIndex)
        {
            var isInsert = false;
            // updateOnly requires the whole value to equal Update, so the combined Insert and
            // Update mode is not update-only.
            var updateOp = (_updateOp & eERPUpdateOperation.Update) == eERPUpdateOperation.Update;
            var insertOp = (_updateOp & eERPUpdateOperation.Insert) == eERPUpdateOperation.Insert;
            var updateOnly = _updateOp == eERPUpdateOperation.Update;
            var insertOnly = _updateOp == eERPUpdateOperation.Insert;
            try
            {

                // A row without the Customer_Id field mapped at all is rejected; a mapped but
                // unset field falls through to the insert branch.
                if (transaction.HasField(CUSTOMER_ID_FIELD)) //Primary key for customer in magento
                {
                    //Customer
                    #region Customer
                    var customer_id = string.Empty;
                    // Parsed before branching, so the update and insert paths start from the same
                    // field set.
                    var customerParams = ParseCustomerFromTransaction(transaction);
                    if (transaction.IsFieldSet(CUSTOMER_ID_FIELD)) //In magento, this must be set to UPDATE
                        //If it's not set, we will add it to the command list to insert
                    {
                        customer_id = transaction.GetValue(CUSTOMER_ID_FIELD).ToString();
                        if (updateOp && customer_id != string.Empty)
                        {
                            customerParams["customer_id"] = customer_id;
                            // Updates never carry the plain password; only a mapped password_hash
                            // is passed through as it is.
                            customerParams.Remove("password");
                            
                            if (_wrapper.CanFieldBeSet(transaction, "password_hash"))
                            {
                                customerParams["password_hash"] = transaction.GetValue("password_hash").ToString();
                            }
                            // The id is kept with the call so CreateTransactions can hand it to
                            // address promotion after a true response.
                            _customerCalls.Add(new CustomerCall(customer_id, _client.UpdateCustomerMultiCall(customerParams), recordIndex));
                        }
                    }
                    else
                    {
                        // Only pure Update mode rejects a missing key; in combined mode the row
                        // goes on to the insert check.
                        if (updateOnly)
                        {
                            throw new Exception("Customer_Id must be mapped to a valid value for Update mode.");
                        }
                    }

                    // customer_id is empty both when the field is unset and when it is set to an
                    // empty string, so either case reaches this branch.
                    if ((insertOp && customer_id == string.Empty))//Add to the Insert Checklist
                    {
                        if (CustomerHasRequiredFieldsSet(customerParams))
                        {
                            if (_wrapper.CanFieldBeSet(transaction, "password"))
                            {
                                string password = transaction.GetValue("password").ToString();
                                // On insert, the plain password is replaced by a hash computed
                                // here. The plain key is removed on the next line whether or not a
                                // password was mapped.
                                customerParams["password_hash"] = Helper.ConvertPasswordToHash(password);
                            }
                            customerParams.Remove("password");
                            // Queued with an empty id; the real id arrives later as the string
                            // response.
                            _customerCalls.Add(new CustomerCall("", _client.CreateCustomerMultiCall(customerParams), recordIndex));
                            // Set only after the create call is queued, so an error thrown before
                            // this point is audited as an update under LogDBCommitContinue.
                            isInsert = true;
                        }
                        else
                        {
                            throw new Exception("Required fields (firstname, lastname, email) not set.");
                        }
                    }
                    #endregion

                    #region New Inline Address
                    // The inline address is read from Address_-prefixed fields on the customer row
                    // itself, and only when the inline id field is both mapped and set.
                    if (transaction.HasField(CUSTOMER_ADDRESS_INLINE_ID_FIELD) && transaction.IsFieldSet(CUSTOMER_ADDRESS_INLINE_ID_FIELD))
                    {
                        String customerAddressId = string.Empty;
                        var newCAParams = ParseCustomerAddressFromTransaction(transaction, true);

                        // These override whatever the row mapped for the two default flags.
                        newCAParams["is_default_billing"] = 1;
                        newCAParams["is_default_shipping"] = 1;

                        // The returned struct replaces the parsed one, so the queued call uses
                        // SetCustomerAddressRegionId's result.
                        newCAParams = _client.SetCustomerAddressRegionId(newCAParams);

                        // The outer test already required the field to be set, so the create
                        // branch is reached only when the set value reads as an empty string.
                        // Neither branch checks the update mode or the required address fields.
                        if (transaction.IsFieldSet(CUSTOMER_ADDRESS_INLINE_ID_FIELD) && 
                            transaction.GetValue(CUSTOMER_ADDRESS_INLINE_ID_FIELD).ToString() != string.Empty)
                        {
                            var addressId = transaction.GetValue(CUSTOMER_ADDRESS_INLINE_ID_FIELD).ToString();
                            newCAParams["customer_address_id"] = addressId;
                            // Inline calls always use address position 0, and each row queues at
                            // most one.
                            _allInlineCustomerAddressCalls.Add(new CustomerAddressCall(addressId, _client.UpdateCustomerAddressMultiCall(newCAParams), recordIndex, 0));
                        }
                        else
                        {
                            _allInlineCustomerAddressCalls.Add(new CustomerAddressCall("", _client.CreateCustomerAddressMultiCall(newCAParams), recordIndex, 0));
                        }
                    }
                    #endregion

                    // Child rows are read while the cursor is on this parent, and MoveParent must
                    // run before CreateTransactions calls Read again.
                    if (_iterator.HasChild(CUSTOMER_ADDRESS_RECORD_ID))
                    {
                        TraceWriter.Write("CreateEntry - HasChild({0})", CUSTOMER_ADDRESS_RECORD_ID);
                        if (_iterator.MoveChild(CUSTOMER_ADDRESS_RECORD_ID))
                        {
                            TraceWriter.Write("CreateEntry - MoveChild({0})", CUSTOMER_ADDRESS_RECORD_ID);
                            var addressIndex = 0;
                            while (_iterator.Read())
                            {
                                var detailTransaction = _iterator.Item();
                                TraceWriter.Write("CreateEntry - READ({0})", addressIndex);
                                // Incremented before the call, so the first child gets
                                // addressIndex 0; the third pass reproduces this numbering with
                                // caDetail - 1.
                                addressIndex++;
                                CreateDetailEntryAddress(detailTransaction, recordIndex, addressIndex - 1);
                            }
                            TraceWriter.Write("CreateEntry - MoveParent()");
                            _iterator.MoveParent();
                        }
                    }
                }
                else
                {
                    throw new Exception("No Customer_Id field mapped.");                    
                }

            }
            catch (Exception e)
            {
                _wrapper.LogError(transaction, e.Message);
                TraceWriter.WriteError(transaction.TransactionId + " - " + e.Message);
                // Abort rethrows out of CreateTransactions. LogDBCommitContinue still raises an
                // insert or update audit event for the failed row, chosen by isInsert.
                switch (_errAction)
                {
                    case eTransformErrorAction.Abort:
                        throw;
                    case eTransformErrorAction.LogDBAndContinue:
                        break;
                    case eTransformErrorAction.LogDBCommitContinue:
                        if (isInsert)
                        {
                            _wrapper.AuditController.OnInsert(_transformId, transaction);
                        }
                        else
                        {
                            _wrapper.AuditController.OnUpdate(_transformId, transaction);
                        }
                        break;
                }
            }
        }


        /// <summary>
        /// Queues the call for one CustomerAddressBatch child row and reports the child as
        /// processed. Rows without Customer_Address_Id mapped queue nothing and raise no error. A
        /// set, non-empty id with Update enabled queues an update only when the required fields are
        /// present, and otherwise skips the row silently. An empty id with Insert enabled queues a
        /// create, or throws if required fields are missing.
        /// </summary>
        private void CreateDetailEntryAddress(Transaction transaction, int recordIndex, int addressIndex)
        {
            TraceWriter.Write("CreateDetailEntryAddress(transaction, {0}, {1})", recordIndex, addressIndex);
            var updateOp = (_updateOp & eERPUpdateOperation.Update) == eERPUpdateOperation.Update;
            var insertOp = (_updateOp & eERPUpdateOperation.Insert) == eERPUpdateOperation.Insert;
            var updateOnly = updateOp && !insertOp;
            var insertOnly = insertOp && !updateOp;

            _wrapper.AuditController.OnProcess(_transformId, transaction);

            try
            {
                if (transaction.HasField(CUSTOMER_ADDRESS_ID_FIELD))//This is the Primary Key of an Address within Magento.
                {
                    var customer_address_id = string.Empty;
                    XmlRpcStruct addressDictionary = ParseCustomerAddressFromTransaction(transaction);

                    if (transaction.IsFieldSet(CUSTOMER_ADDRESS_ID_FIELD)) //When not set, we will igore it. Magento will insert the next available 
                    {
                        customer_address_id = transaction.GetValue(CUSTOMER_ADDRESS_ID_FIELD).ToString();
                        if (updateOp && customer_address_id != string.Empty) // magento will update based on customer_address_id
                        {
                            addressDictionary["customer_address_id"] = customer_address_id;

                            //Check for required fields. If they don't exist don't bother.
                            if (CustomerAddressHasRequiredFieldsSet(addressDictionary))
                            {
                                // Tagged with both positions so the third pass can find this exact
                                // child again.
                                _allCustomerAddressCalls.Add(new CustomerAddressCall(customer_address_id, _client.UpdateCustomerAddressMultiCall(addressDictionary), recordIndex, addressIndex));
                            }                            
                        }
                    }
                    else
                    {
                        if (updateOnly)
                        {
                            throw new Exception("Customer_Address_Id must be mapped to a valid value for Update mode.");
                        }
                    }

                    // Also reached in combined mode when the id field is set but empty.
                    if (insertOp && customer_address_id == string.Empty)//Add to the Insert Checklist
                    {
                        if (CustomerAddressHasRequiredFieldsSet(addressDictionary))
                        {
                            // Create calls carry an empty id here; ProcessCustomerAddressCalls
                            // swaps in the owning customer's id when it promotes them.
                            _allCustomerAddressCalls.Add(new CustomerAddressCall("", _client.CreateCustomerAddressMultiCall(addressDictionary), recordIndex, addressIndex));                            
                        }
                        else
                        {
                            throw new Exception("Required fields not set on Customer Address");
                        }
                    }                    
                }
            }
            catch (Exception ex)
            {
                _wrapper.LogError(transaction, ex.Message);
                TraceWriter.WriteError(transaction.TransactionId + " - " + ex.Message);
                // Unlike CreateEntry, LogDBCommitContinue raises no audit event here.
                switch (_errAction)
                {
                    case eTransformErrorAction.Abort:
                        throw;
                    case eTransformErrorAction.LogDBAndContinue:
                        break;
                    case eTransformErrorAction.LogDBCommitContinue:
                        break;
                }
            }
        }


        private void CacheTransactionFields(Transaction trn)
        {

        }

        /// <summary>
        /// Constructs the parameters required to declare a new/or update a customer on Magento
        /// based on the <see cref="Transaction" /> instance passed in with the fields declared in the import job.
        /// </summary>
        /// <param name="transaction">A representation of a record in the iman database</param>
        /// <returns>The <see cref="XmlRpcStruct"/> of values to pass in to the web service call</returns>
        private XmlRpcStruct ParseCustomerFromTransaction(Transaction transaction)
        {
            // Only fields on the allowed list that the row both maps and sets are copied, and
            // every value is copied as a string.
            var customerValues = new XmlRpcStruct();

            foreach (var fld in _customerBatchFields)
            {
                if (transaction.HasField(fld) && (transaction.IsFieldSet(fld)))
                {


                    customerValues.Add(fld, transaction.GetValue(fld).ToString());
                }
            }
            //Need to translate the group_id on store.
            if (customerValues.ContainsKey("group_id"))
            {
                // group_id may hold a comma-separated mix of group codes and numeric ids. Example:
                // with a group whose code is Retail and id 1, and no group coded vip, "retail, 3,
                // vip" becomes "1, 3". Codes match case-insensitively, numbers pass through
                // unchanged, and anything else is dropped. If nothing survives, group_id becomes
                // an empty string.
                if (customerValues["group_id"].ToString() != string.Empty)
                {
                    var groupIds = new List<string>();
                    string[] groupVals = customerValues["group_id"].ToString().Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string group_id in groupVals)
                    {
                        string group_id_nospace = group_id.Trim();

                        var matchedGroups = _customerGroups.Where(group => string.Compare(group.customer_group_code, group_id_nospace.Trim(), true) == 0);
                        if (matchedGroups.Count() > 0)
                        {
                            // When several groups share a code, the first one in the loaded order
                            // wins.
                            groupIds.Add(matchedGroups.First().customer_group_id);
                        }
                        else //Didn't match a group name, try to see if it was a group number
                        {
                            if (Helper.IsNumeric(group_id_nospace))
                            {
                                groupIds.Add(group_id_nospace);
                            }
                            else //wasn't a name or a number.  Meh.
                            {
                            }
                        }
                    }
                    customerValues["group_id"] = String.Join(", ", groupIds.ToArray());
                }
            }
            return (customerValues);
        }



        /// <summary>
        /// Builds an address payload from the allowed address fields. With inline set, each value
        /// is read from the Address_-prefixed field but stored under the plain key, so inline and
        /// child payloads share one shape. The two default flags are parsed with bool.TryParse, and
        /// a value such as 1 or yes is dropped. Every other field is copied as a string.
        /// </summary>
        private XmlRpcStruct ParseCustomerAddressFromTransaction(Transaction transaction, bool inline = false)
        {
            TraceWriter.Write("ParseCustomerAddressFromTransaction()");
            var retVal = new XmlRpcStruct();
            foreach (var fld in _customerAddressBatchFields)
            {
                var structField = fld;
                var transactionField = fld;
                if (inline) //if we're making the call inline with the parent, we need to prepend the field name
                {
                    transactionField = "Address_" + fld;
                }

                if (transaction.HasField(transactionField) && (transaction.IsFieldSet(transactionField)))
                {
                    if (fld == "is_default_billing" || fld == "is_default_shipping")
                    {
                        bool isDefault;
                        if (bool.TryParse(transaction.GetValue(transactionField).ToString(), out isDefault))
                        {
                            retVal.Add(structField, isDefault);
                        }
                    }
                    else
                    {
                        retVal.Add(structField, transaction.GetValue(transactionField).ToString());
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Checks only that firstname, lastname and email exist as keys, not what their values are.
        /// </summary>
        private Boolean CustomerHasRequiredFieldsSet(Hashtable customer)
        {
            TraceWriter.Write("CustomerHasRequiredFields()");
            string[] requiredFields = new[]{
                "firstname",
                "lastname",
                "email"
            };            
            return customer.Keys.Count > 0 && requiredFields.All(customer.ContainsKey);
        }

        /// <summary>
        /// Applies the same key-only test to address payloads; the loop before the return only
        /// traces which required keys are present.
        /// </summary>
        private Boolean CustomerAddressHasRequiredFieldsSet(Hashtable customerAddress)
        {
            TraceWriter.Write("CustomerAddressHasRequiredFields()");
            string[] requiredFields = new[]{
                "firstname",
                "lastname",
                "streetline1",
                "city",
                "region",
                "country_id",
                "postcode",
                "telephone",
            };
            foreach (var k in requiredFields)
            {
                if (customerAddress.ContainsKey(k))
                {
                    TraceWriter.Write("customerAddress has field {0}", k);
                }
                else
                {
                    TraceWriter.Write("customerAddress does not has field {0}", k);
                }
            }
            return customerAddress.Keys.Count > 0 && requiredFields.All(customerAddress.ContainsKey);
        }


        private String GetValueOrEmptyString(Transaction transaction, string field)
        {
            if (transaction.HasField(field) && transaction.IsFieldSet(field))
            {
                return transaction.GetValue(field).ToString();
            }
            return string.Empty;
        }





        /// <summary>
        /// Promotes this row's queued child address calls into the list the third pass sends, once
        /// the owning customer has succeeded. Each call must be an array whose first element names
        /// the remote method. Update calls keep their own id, create calls are re-tagged with
        /// customer_id, and any other or malformed call is dropped. The call payload itself is
        /// reused unchanged.
        /// </summary>
        private void ProcessCustomerAddressCalls(int recordIndex, string customer_id)
        {
            if (_allCustomerAddressCalls != null)
            {
                var passCalls = _allCustomerAddressCalls.Where(customerAddressCall => customerAddressCall.recordIndex == recordIndex);
                if (passCalls.Count() > 0)//at least one call
                {
                    foreach (var call in passCalls)
                    {
                        TraceWriter.Write("Iterating through all AddressCalls for this user.  ID: {0}.", call.id);
                        if (call.call != null && call.call is Array)
                        {

                            var thisCall = (Array)call.call;
                            if (thisCall.Length > 0)
                            {
                                if (thisCall.GetValue(0) != null)
                                {
                                    if (thisCall.GetValue(0) is string) //First object should be the method name
                                    {
                                        var thisCallString = (string)thisCall.GetValue(0);
                                        TraceWriter.Write("Operation: {0}.", thisCallString);
                                        // The method names are compared exactly, so any other
                                        // value, including a different letter case, is not
                                        // promoted.
                                        if (thisCallString == "customer_address.update") //this is an update
                                        {
                                            TraceWriter.Write("UPDATE: Adding to ValidCustomerAddressCalls: id: {0}, recordIndex: {1}, addressIndex: {2}", call.id, call.recordIndex, call.addressIndex);
                                            _validCustomerAddressCalls.Add(new CustomerAddressCall(call.id, call.call, call.recordIndex, call.addressIndex));
                                        }
                                        else if (thisCallString == "customer_address.create") //This is a create
                                        {
                                            TraceWriter.Write("CREATE: Adding to ValidCustomerAddressCalls: id: {0}, recordIndex: {1}, addressIndex: {2}", customer_id, call.recordIndex, call.addressIndex);
                                            _validCustomerAddressCalls.Add(new CustomerAddressCall(customer_id, call.call, call.recordIndex, call.addressIndex));
                                        }
                                    }
                                }//Not null - it's a method name/string
                            }// if there's at least one element in the array
                        }//if call != null
                    }//foreach passCalls
                }//Count > 0
            }//AllCustomerAddresses != null            
        }


        /// <summary>
        /// Does the same for the row's inline call but forces addressIndex to 0, so each successful
        /// customer promotes at most one inline call.
        /// </summary>
        private void ProcessInlineCustomerAddressCalls(int recordIndex, string customer_id)
        {
            if (_allInlineCustomerAddressCalls != null)
            {
                var passCalls = _allInlineCustomerAddressCalls.Where(customerAddressCall => customerAddressCall.recordIndex == recordIndex);
                if (passCalls.Count() > 0)//at least one call
                {
                    foreach (var call in passCalls)
                    {
                        TraceWriter.Write("Iterating through all AddressCalls for this user.  ID: {0}.", call.id);
                        if (call.call != null && call.call is Array)
                        {
                            var thisCall = (Array)call.call;
                            if (thisCall.Length > 0)
                            {
                                if (thisCall.GetValue(0) != null)
                                {
                                    if (thisCall.GetValue(0) is string) //First object should be the method name
                                    {
                                        var thisCallString = (string)thisCall.GetValue(0);
                                        TraceWriter.Write("Operation: {0}.", thisCallString);
                                        if (thisCallString == "customer_address.update") //this is an update
                                        {
                                            TraceWriter.Write("UPDATE: Adding to ValidCustomerAddressCalls: id: {0}, recordIndex: {1}, addressIndex: {2}", call.id, call.recordIndex, call.addressIndex);
                                            _validInlineCustomerAddressCalls.Add(new CustomerAddressCall(call.id, call.call, call.recordIndex, 0));
                                        }
                                        else if (thisCallString == "customer_address.create") //This is a create
                                        {
                                            TraceWriter.Write("CREATE: Adding to ValidCustomerAddressCalls: id: {0}, recordIndex: {1}, addressIndex: {2}", customer_id, call.recordIndex, call.addressIndex);
                                            _validInlineCustomerAddressCalls.Add(new CustomerAddressCall(customer_id, call.call, call.recordIndex, 0));
                                        }
                                    }
                                }//Not null - it's a method name/string
                            }// if there's at least one element in the array
                        }//if call != null
                    }//foreach passCalls
                }//Count > 0
            }//AllCustomerAddresses != null            
        }


        /// <summary>
        /// Created with the object and connected in Initialise; every Magento request this class
        /// makes goes through it.
        /// </summary>
        Client _client = new Client();
    }




    /// <summary>
    /// Pairs a queued customer call with the zero-based parent row it came from. customer_id holds
    /// the key sent for an update, or is empty for a create.
    /// </summary>
    public class CustomerCall
    {
        public CustomerCall(String customer_id, object call, int index)
        {
            this.customer_id = customer_id;
            this.call = call;
            this.index = index;
        }

        public String customer_id { get; set; }
        public Object call { get; set; }
        public int index { get; set; }
    }

    /// <summary>
    /// Pairs a queued address call with its parent row and child position, with inline calls using
    /// position 0. id holds the address key for an update and, after promotion, the customer id for
    /// a create.
    /// </summary>
    public class CustomerAddressCall
    {
        public CustomerAddressCall(String id, object call, int recordIndex, int addressIndex)
        {
            this.id = id;
            this.call = call;
            this.recordIndex = recordIndex;
            this.addressIndex = addressIndex;
        }

        public String id { get; set; }
        public Object call { get; set; }
        public int recordIndex { get; set; }
        public int addressIndex { get; set; }
    }
    #endregion
}
