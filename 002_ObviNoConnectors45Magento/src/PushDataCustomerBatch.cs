/*
 * Imports a batch of customer records, with an optional inline address and child address rows,
 * into Magento through XML-RPC multicalls made by the Client. Initialise must run first: it opens
 * the connection, loads the customer groups and loads the lists of field names to push.
 * CreateTransactions then walks the iterator once, and CreateEntry and CreateDetailEntryAddress
 * queue customer and address calls tagged with their row position. All customer calls go out as
 * one multicall, and the iterator is rewound so each response can be matched back to its row by
 * order. Only rows whose customer call succeeded have their address calls promoted into the valid
 * lists. Those lists are sent as two more multicalls, inline first and then child, and the
 * returned ids are written back into the rows and reported to the audit controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Realisable.Resources;
using Realisable.Data.Transform;
using System.Xml.Serialization;
using System.Collections;
using CookComputing.XmlRpc;
using Realisable.Utils;
using Realisable.Utils.DTO;
using ObviNo.Connectors45.Magento;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// Holds the state for one import run across Initialise and CreateTransactions. Initialise
    /// recreates every call list, so each call to it starts with an empty set of queued calls.
    /// </summary>
    class PushDataCustomerBatch : IImportProcess
    {
        /// <summary>
        /// Created with the instance and connected in Initialise. The group lookup, the field lists
        /// and every multicall go through this one client.
        /// </summary>
        private Client _client = new Client();

        /// <summary>
        /// The first top-level record must carry this transaction id, or CreateTransactions throws
        /// before any call is queued.
        /// </summary>
        private const string CUSTOMER_RECORD_ID = "CustomerBatch";
        /// <summary>
        /// An existing Magento customer id selects an update. A set but empty value selects a
        /// create, and the numeric id from a create response is written back into this field.
        /// </summary>
        private const string CUSTOMER_ID_FIELD = "Customer_Id";

        /// <summary>
        /// Inline address values live on the customer row itself under an "Address_" prefix. This
        /// field chooses between update and create for the single inline address, and it receives
        /// the new address id.
        /// </summary>
        private const string CUSTOMER_ADDRESS_INLINE_ID_FIELD = "Address_Customer_Address_Id";
        /// <summary>
        /// Child record type under each customer row; each child row is a separate address for that
        /// customer.
        /// </summary>
        private const string CUSTOMER_ADDRESS_RECORD_ID = "CustomerAddressBatch";
        /// <summary>
        /// Chooses between update and create for a child address row, and receives the new id when
        /// an address is created.
        /// </summary>
        private const string CUSTOMER_ADDRESS_ID_FIELD = "Customer_Address_Id";

        private string _transformId;
        private eTransformErrorAction _errAction;
        private TransactionIterator _iterator;
        private ImportHelper _wrapper;
        private eERPUpdateOperation _updateOp;
        private SystemConnectorDTO _system;
        private ITransformAuditController _auditController;

        /// <summary>
        /// Loaded once in Initialise. ParseCustomerFromTransaction matches group codes against it
        /// to turn them into group ids.
        /// </summary>
        private CustomerGroup[] _customerGroups;

        /// <summary>
        /// Holds at most one entry per row, appended in row order during the first pass. An entry's
        /// position in this list must equal the position of its response in the customer multicall
        /// result.
        /// </summary>
        private List<CustomerCall> _customerCalls;

        /// <summary>
        /// Built during the first pass, before the customer result is known. Each row queues at
        /// most one, and always with address index 0.
        /// </summary>
        private List<CustomerAddressCall> _allInlineCustomerAddressCalls;
        /// <summary>
        /// The subset promoted in the second pass, only for rows whose customer call returned true
        /// or a numeric id. This is the list actually sent.
        /// </summary>
        private List<CustomerAddressCall> _validInlineCustomerAddressCalls;

        /// <summary>
        /// Child address calls built during the first pass, tagged with the parent row index and
        /// the zero-based child position.
        /// </summary>
        private List<CustomerAddressCall> _allCustomerAddressCalls;
        /// <summary>
        /// Promoted in the second pass from the list above, in row order and then child order. The
        /// fourth pass relies on that order to index the responses.
        /// </summary>
        private List<CustomerAddressCall> _validCustomerAddressCalls;

        /// <summary>
        /// Field names supplied by the client. Only these names are copied from a transaction into
        /// the struct sent to Magento.
        /// </summary>
        private List<string> _customerBatchFields;
        private List<string> _customerAddressBatchFields;
        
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

            // The connection is opened before the group and field lookups below, which run through
            // the same client.
            _client.ConnectToMagento(system);

            _customerGroups = _client.GetCustomerGroups();
            _customerBatchFields = _client.CustomerBatchXMLPushFields();
            _customerAddressBatchFields = _client.CustomerAddressBatchXMLPushFields();
        }

        public void CreateTransactions()
        {
            // With an empty iterator no call is queued or sent, and only the end trace is written.
            if (!_iterator.EOF)
            {

                // Zero-based position of the top-level row. Every queued call carries it so the
                // later passes can find the same row again after MoveFirst.
                var rowIndex = 0;

                while (_iterator.Read())
                {
                    var trn = _iterator.Item();

                    // Only the first row's transaction id is checked. Later rows go to CreateEntry
                    // whatever their id.
                    if (rowIndex == 0)
                    {
                        CacheTransactionFields(trn);
                        if (trn.TransactionId != CUSTOMER_RECORD_ID)
                            throw new Exception(string.Format("Invalid Data Structure. The Customer Batch Import does not contain a [{1}] record.", trn.TransactionId, CUSTOMER_RECORD_ID));
                    }

                    _wrapper.AuditController.OnProcess(_transformId, trn);

                    CreateEntry(trn, rowIndex);

                    rowIndex = rowIndex + 1;
                }

                // If no row queued a customer call, every later pass is skipped, including the
                // address multicalls, even when address calls were queued.
                if (_customerCalls.Count > 0)
                {
                    TraceWriter.Write(string.Format("Found {0} customer calls to attempt.", _customerCalls.Count), "CreateTransactions");
                    // Sends all queued customer calls in one multicall. The returned array is
                    // matched to the calls by position, not by id.
                    var customerResponses = _client.CustomerMultiCall(_customerCalls, 100);

                    TraceWriter.Write(string.Format("CustomerMultiCall returned {0} responses", customerResponses.Length), "CreateTransactions");


                    TraceWriter.Write("Done with Customer MultiCall, iterate through IMan dataset.", "CreateTransactions");
                    // Rewinds so this pass reads rows in the same order as the first pass, which
                    // the positional matching depends on.
                    _iterator.MoveFirst();

                    int actualRecord = 0;

                    int validResponse = 0;

                    while (_iterator.Read())
                    {
                        // validResponse counts only rows that made a call. It stays in
                        // step with the response array and with _customerCalls, as long as both
                        // were filled in row order during the first pass.
                        if (_customerCalls.Any(customerCall => customerCall.index == actualRecord))
                        {
                            validResponse++;
                            TraceWriter.Write(string.Format("Row {0} had a valid call.  This is validResponse #{1}", actualRecord + 1, validResponse), "CreateTransactions");

                            var trn = _iterator.Item();
                            // Example: if rows 0 and 2 queued calls and row 1 did not, row 2
                            // becomes validResponse 2 and reads index 1 of both the response array
                            // and _customerCalls.
                            var response = customerResponses[validResponse - 1];
                            // For an update this is the id that was sent. For a create it is
                            // empty, and the numeric response supplies the id instead.
                            var customerId = _customerCalls[validResponse - 1].customer_id;

                            try
                            {
                                if (response == null)
                                    throw new Exception("Null response from Magento.");

                                TraceWriter.Write(string.Format("Response is not null: {0}", response.ToString()), "CreateTransactions");

                                // Boolean true is the result of an update. False produces no
                                // audit, no error and no address processing for the row.
                                if (response is bool)
                                {
                                    if ((bool)response == true)
                                    {
                                        _auditController.OnUpdate(_transformId, trn);
                                        // Address calls for this row are promoted only here, once
                                        // the customer is known to exist. The existing id is
                                        // passed on for address creates.
                                        ProcessCustomerAddressCalls(actualRecord, customerId);
                                        ProcessInlineCustomerAddressCalls(actualRecord, customerId);
                                    }



                                }
                                else if (response is string)
                                {
                                    var strResponse = response.ToString();
                                    // A numeric string is the new id from a create. It is written
                                    // back, audited as an insert and passed to the address calls.
                                    // A non-numeric string is ignored without an error.
                                    if (Helper.IsNumeric(strResponse))
                                    {
                                        trn.SetFieldValue(CUSTOMER_ID_FIELD, strResponse, true);
                                        _auditController.OnInsert(_transformId, trn);
                                        ProcessCustomerAddressCalls(actualRecord, strResponse);
                                        ProcessInlineCustomerAddressCalls(actualRecord, strResponse);
                                    }

                                }
                                else if (response is XmlRpcStruct)
                                {
                                    var hash = (Hashtable)response;
                                    bool isFault = false;

                                    // A struct with no isFault key, or with a value that does not
                                    // parse or parses as false, counts as neither success nor
                                    // failure, so there is no audit and no address promotion.
                                    if (hash.ContainsKey("isFault") && bool.TryParse(hash["isFault"].ToString(), out isFault))
                                    {
                                        if (isFault)
                                        {
                                            if (hash.ContainsKey("faultMessage"))
                                            {
                                                var faultMessage = hash["faultMessage"].ToString();
                                                TraceWriter.WriteError(faultMessage, "CreateTransactions");
                                                throw new Exception(faultMessage);
                                            }

                                            throw new Exception("No fault message returned.");
                                        }
                                    }
                                }
                                else
                                {
                                    // Any other response type is raised here and handled by the
                                    // catch below as an error for this row alone.
                                    throw new Exception("Response is an unknown value/type.");
                                }
                            }
                            catch (Exception ex)
                            {
                                _wrapper.LogError(trn, ex.Message);
                                TraceWriter.Write(ex.Message, "CreateTransactions");

                                // Only throwerror ends the run. Every other action logs the error
                                // and moves on to the next row.
                                switch (_errAction)
                                {
                                    case eTransformErrorAction.throwerror: throw;
                                }
                            }
                        }
                        else
                        {
                            TraceWriter.Write(string.Format("Row {0} did not have a valid call.", actualRecord + 1), "CreateTransactions");
                        }
                        actualRecord = actualRecord + 1;
                    }




                    // This list holds only calls promoted in the second pass, so a row whose
                    // customer call failed sends no inline address.
                    if (_validInlineCustomerAddressCalls.Count > 0)
                    {
                        TraceWriter.Write(string.Format("Found {0} inline customer address call(s).", _validInlineCustomerAddressCalls.Count), "CreateTransactions");

                        var customerInlineAddressResponses = _client.CustomerAddressMultiCall(_validInlineCustomerAddressCalls, 100);

                        TraceWriter.Write(string.Format("Done with inline CustomerAddress MultiCall.  {0} records found.", customerInlineAddressResponses.Length), "CreateTransactions");


                        TraceWriter.Write("Iterate through IMan dataset.", "CreateTransactions");
                        // Rewinds for a third ordered pass. Queue order matches row order because
                        // promotion happened during the ordered customer pass.
                        _iterator.MoveFirst();



                        // validInlineResponse counts only rows whose inline address call was
                        // queued. It indexes the response array in queue order, which is row order
                        // because queuing happens during the ordered customer pass.
                        int inlineCARecordIndex = 0;
                        int validInlineResponse = 0;

                        while (_iterator.Read())
                        {
                            TraceWriter.Write(string.Format("Test row {0} for a valid inline CustomerAddress call.", inlineCARecordIndex), "CreateTransactions");

                            // Matches the row index stored when the call was queued in
                            // CreateEntry. Rows without a promoted inline call only advance the
                            // counter.
                            if (_validInlineCustomerAddressCalls.Any(call => call.recordIndex == inlineCARecordIndex))
                            {
                                validInlineResponse++;
                                TraceWriter.Write(string.Format("Found an inline CustomerAddress for this customer.  This is validResponse #{0}", validInlineResponse), "CreateTransactions");
                                var trn = _iterator.Item();
                                var response = customerInlineAddressResponses[validInlineResponse - 1];

                                try
                                {
                                    // Null and boolean responses are accepted without any
                                    // write-back or audit. A boolean is the result of an address
                                    // update.
                                    if (response != null && !(response is bool))
                                    {
                                        if (response is string)
                                        {
                                            var strResponse = response.ToString();
                                            if (Helper.IsNumeric(strResponse))
                                            {
                                                // Only a create returns a numeric id, and that id is
                                                // written into the inline address id field.
                                                trn.SetFieldValue(CUSTOMER_ADDRESS_INLINE_ID_FIELD, strResponse, true);
                                            }
                                        }
                                        else if (response is XmlRpcStruct)

                                        {
                                            TraceWriter.Write("inlineResponse is a HashTable", "CreateTransactions");
                                            var hash = (Hashtable)response;
                                            bool isFault = false;

                                            // A struct counts as a fault only when isFault parses
                                            // as true.
                                            if (hash.ContainsKey("isFault") && bool.TryParse(hash["isFault"].ToString(), out isFault) && isFault)
                                            {
                                                if (hash.ContainsKey("faultMessage"))
                                                {
                                                    var faultMessage = hash["faultMessage"].ToString();
                                                    TraceWriter.WriteError(faultMessage, "CreateTransactions");
                                                    throw new Exception(faultMessage);
                                                }

                                                throw new Exception("No fault message returned.");
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _wrapper.LogError(trn, ex.Message);
                                    TraceWriter.Write(ex.Message, "CreateTransactions");

                                    switch (_errAction)
                                    {
                                        case eTransformErrorAction.throwerror: throw;
                                    }
                                }
                            }


                            inlineCARecordIndex++;
                        }
                    }
                    else
                    {
                        TraceWriter.Write("Did not find an inline customer address call.", "CreateTransactions");
                    }




                    // Sent only when at least one child address call was promoted, meaning its
                    // parent customer succeeded.
                    if (_validCustomerAddressCalls.Count > 0)
                    {
                        TraceWriter.Write(string.Format("Found {0} customer address calls to attempt.", _validCustomerAddressCalls.Count), "CreateTransactions");

                        var customerAddressResponses = _client.CustomerAddressMultiCall(_validCustomerAddressCalls, 100);

                        TraceWriter.Write(string.Format("Done with CustomerAddress MultiCall.  {0} records found.", customerAddressResponses.Length), "CreateTransactions");


                        TraceWriter.Write("Iterate through IMan dataset.", "CreateTransactions");
                        // Rewinds for the fourth pass, which walks down into the child records of
                        // the matched rows.
                        _iterator.MoveFirst();



                        int recordIndex = 0;

                        int caValidResponse = 0;

                        while (_iterator.Read())
                        {
                            TraceWriter.Write(string.Format("Test row {0} for a valid CustomerAddress call", recordIndex), "CreateTransactions");

                            // Rows with no promoted child address call are skipped without
                            // entering their children.
                            if (_validCustomerAddressCalls.Any(call => call.recordIndex == recordIndex))
                            {
                                TraceWriter.Write("Found a customerAddress for this customer", "CreateTransactions");


                                if (_iterator.HasChild(CUSTOMER_ADDRESS_RECORD_ID))
                                {
                                    // The child level is entered only for matched rows. MoveParent
                                    // at the end returns to the top-level row so the outer Read
                                    // continues with the next customer.
                                    if (_iterator.MoveChild(CUSTOMER_ADDRESS_RECORD_ID))
                                    {

                                        int addressIndex = 0;
                                        while (_iterator.Read())
                                        {
                                            // Incremented before use, so addressIndex - 1 is the
                                            // same zero-based position CreateEntry passed as
                                            // detailIndex - 1. Example: the third child reads
                                            // addressIndex 3 and looks for address index 2.
                                            addressIndex++;
                                            TraceWriter.Write(string.Format("Looking for records where recordIndex: {0} and addressIndex: {1}", recordIndex, addressIndex - 1), "CreateTransactions");

                                            if (_validCustomerAddressCalls.Any(caCall => caCall.recordIndex == recordIndex && caCall.addressIndex == (addressIndex - 1)))
                                            {
                                                TraceWriter.Write("Found some", "CreateTransactions");

                                                // Counts across all rows, not per row, because the
                                                // response array holds every promoted child call in
                                                // row order and then child order.
                                                caValidResponse++;

                                                TraceWriter.Write(string.Format("Writing back address: recordIndex: {0}, addressIndex: {1}", recordIndex, addressIndex - 1), "CreateTransactions");
                                                TraceWriter.Write(string.Format("This is validAddressResponse #{0}", caValidResponse), "CreateTransactions");

                                                var trn = _iterator.Item();
                                                var response = customerAddressResponses[caValidResponse - 1];
                                                try
                                                {
                                                    TraceWriter.Write("Testing validAddressResponse for null.", "CreateTransactions");

                                                    if (response != null)
                                                    {
                                                        TraceWriter.Write("validAddressResponse is not null", "CreateTransactions");

                                                        // Both kinds are compared as text. Boolean true
                                                        // becomes "True", which ToLower turns into "true".
                                                        if (response is string || response is bool)
                                                        {
                                                            var strResponse = response.ToString();

                                                            // An address update response, boolean true, reads
                                                            // here as "true". A numeric string is the new address
                                                            // id.
                                                            if (strResponse.ToLower() == "true")
                                                            {
                                                                _auditController.OnUpdate(_transformId, trn);
                                                            }
                                                            else if (Helper.IsNumeric(strResponse))
                                                            {
                                                                trn.SetFieldValue(CUSTOMER_ADDRESS_ID_FIELD, strResponse, true);
                                                                _auditController.OnInsert(_transformId, trn);
                                                            }
                                                        }
                                                        else if (response is XmlRpcStruct)
                                                        {
                                                            var hash = (Hashtable)response;
                                                            bool isFault = false;

                                                            // As with customers, a struct is treated as an error
                                                            // only when isFault parses as true. Otherwise the
                                                            // child row gets no audit.
                                                            if (hash.ContainsKey("isFault") && bool.TryParse(hash["isFault"].ToString(), out isFault))
                                                            {
                                                                if (isFault)
                                                                {
                                                                    if (hash.ContainsKey("faultMessage"))
                                                                    {
                                                                        var faultMessage = hash["faultMessage"].ToString();
                                                                        TraceWriter.WriteError(faultMessage, "CreateTransactions");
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
                                                    _wrapper.LogError(trn, ex.Message);
                                                    TraceWriter.Write(ex.Message, "CreateTransactions");

                                                    switch (_errAction)
                                                    {
                                                        case eTransformErrorAction.throwerror: throw;
                                                    }
                                                }


                                            }
                                            else
                                            {
                                                TraceWriter.Write("Didn't find any.", "CreateTransactions");
                                            }



                                        }
                                        _iterator.MoveParent();
                                    }

                                }
                            }

                            recordIndex++;
                        }
                    }
                }
            }
            // Written on every path that returns normally, including the empty-iterator path.
            TraceWriter.Write("END - CreateTransactions();", "CreateTransactions");
        }

        /// <summary>
        /// Creates the transaction and calls
        /// the Magento API with the required
        /// values for creating and or updating
        /// a Customer
        /// </summary>
        private void CreateEntry(Transaction trn, int recordIndex)
        {

            // Records whether a create was queued, so an auditskip error reports the row as an
            // insert and otherwise as an update.
            bool wasCallCreate = false;

            // The update operation is a flag set, so both modes can be on together.
            // updateOnly is true only when update is the only flag, and then a missing id is
            // an error.
            var isUpdate = (_updateOp & eERPUpdateOperation.updateonlyifidexists) == eERPUpdateOperation.updateonlyifidexists;
            var isInsert = (_updateOp & eERPUpdateOperation.insertifidnotexists) == eERPUpdateOperation.insertifidnotexists;
            var updateOnly = _updateOp == eERPUpdateOperation.updateonlyifidexists;

            try
            {
                // A customer row without the Customer_Id field is rejected in every mode,
                // including insert-only.
                if (trn.HasField(CUSTOMER_ID_FIELD))
                {
                    var id = string.Empty;
                    var customer = ParseCustomerFromTransaction(trn);

                    if (trn.IsFieldSet(CUSTOMER_ID_FIELD))
                    {
                        id = trn.GetValue(CUSTOMER_ID_FIELD).ToString();
                        // An id that is set but empty falls through to the insert test below. A
                        // non-empty id while update is off queues no customer call, but its
                        // addresses are still queued.
                        if (isUpdate && id != string.Empty)
                        {
                            customer["customer_id"] = id;
                            // The plain password is never sent on update. A mapped password_hash
                            // is sent as it stands instead.
                            customer.Remove("password");
                            if (_wrapper.CanFieldBeSet(trn, "password_hash"))
                            {
                                customer["password_hash"] = trn.GetValue("password_hash").ToString();
                            }

                            // The queued call carries the row index so the second pass can
                            // recognise that this row made a call.
                            _customerCalls.Add(new CustomerCall(id, _client.UpdateCustomerMultiCall(customer), recordIndex));
                        }
                    }
                    else
                    {
                        if (updateOnly)
                            throw new Exception("Customer_Id must be mapped to a valid value for Update mode.");
                    }

                    // The update branch needs a non-empty id and this branch needs an empty one,
                    // so each row queues at most one customer call.
                    if (isInsert && id == string.Empty)
                    {
                        // Checks only that the keys are present. A field that is set but empty
                        // still passes.
                        if (CustomerHasRequiredFieldsSet(customer))
                        {
                            if (_wrapper.CanFieldBeSet(trn, "password"))
                            {
                                var password = trn.GetValue("password").ToString();
                                // The plain password is hashed locally through Helper and sent
                                // only as password_hash. The key password is removed whether or
                                // not it was mapped.
                                customer["password_hash"] = Helper.ConvertPasswordToHash(password);
                            }
                            customer.Remove("password");

                            _customerCalls.Add(new CustomerCall("", _client.CreateCustomerMultiCall(customer), recordIndex));
                            wasCallCreate = true;
                        }
                        else
                        {
                            throw new Exception("Required fields (firstname, lastname, email) not set.");
                        }
                    }


                    // An inline address needs the inline id field mapped and set. If it is unset,
                    // the row has no inline address at all.
                    if (trn.HasField(CUSTOMER_ADDRESS_INLINE_ID_FIELD) && trn.IsFieldSet(CUSTOMER_ADDRESS_INLINE_ID_FIELD))
                    {
                        var addressId = string.Empty;
                        var customerAddress = ParseCustomerAddressFromTransaction(trn, true);
                        // The inline address is always made default billing and shipping, which
                        // overrides any mapped Address_is_default values.
                        customerAddress["is_default_billing"] = 1;
                        customerAddress["is_default_shipping"] = 1;

                        customerAddress = _client.SetCustomerAddressRegionId(customerAddress);

                        // The outer test already requires the field to be set, so the create
                        // branch below runs only when the value is set but converts to an empty
                        // string.
                        if (trn.IsFieldSet(CUSTOMER_ADDRESS_INLINE_ID_FIELD) && trn.GetValue(CUSTOMER_ADDRESS_INLINE_ID_FIELD).ToString() != string.Empty)
                        {
                            addressId = trn.GetValue(CUSTOMER_ADDRESS_INLINE_ID_FIELD).ToString();

                            customerAddress["customer_address_id"] = addressId;

                            // Queued only in the all list. It is sent only if the customer call
                            // for this row succeeds later.
                            _allInlineCustomerAddressCalls.Add(new CustomerAddressCall(addressId, _client.UpdateCustomerAddressMultiCall(customerAddress), recordIndex, 0));
                        }
                        else
                        {
                            _allInlineCustomerAddressCalls.Add(new CustomerAddressCall("", _client.CreateCustomerAddressMultiCall(customerAddress), recordIndex, 0));



                        }

                    }

                    // Child addresses are read while the iterator is still positioned on this
                    // customer row.
                    if (_iterator.HasChild(CUSTOMER_ADDRESS_RECORD_ID))
                    {
                        TraceWriter.Write(string.Format("CreateEntry - HasChild({0})", CUSTOMER_ADDRESS_RECORD_ID), "CreateEntry");

                        if (_iterator.MoveChild(CUSTOMER_ADDRESS_RECORD_ID))
                        {

                            TraceWriter.Write(string.Format("CreateEntry - MoveChild({0})", CUSTOMER_ADDRESS_RECORD_ID), "CreateEntry");


                            int detailIndex = 0;

                            while (_iterator.Read())
                            {
                                var detailTrn = _iterator.Item();
                                TraceWriter.Write(string.Format("CreateEntry - READ({0})", detailIndex), "CreateEntry");

                                detailIndex = detailIndex + 1;
                                // detailIndex is incremented first, so the child's zero-based
                                // position is passed on.
                                CreateDetailEntryAddress(detailTrn, recordIndex, detailIndex - 1);
                            }

                            TraceWriter.Write("CreateEntry - MoveParent()", "CreateEntry");

                            // Returns the iterator to the top level. Without this, the outer Read
                            // in CreateTransactions would keep reading at the child level.
                            _iterator.MoveParent();
                        }
                    }



                }
                else
                    throw new Exception("No Customer_Id field mapped.");

            }
            catch (Exception ex)
            {
                _wrapper.LogError(trn,ex.Message);
                TraceWriter.WriteError(trn.TransactionId + " - " + ex.Message, "CreateEntry");

                // throwerror rethrows. auditskip records the failed row as an insert or update
                // using wasCallCreate, and other actions only log.
                switch (_errAction)
                {
                    case eTransformErrorAction.throwerror: throw;
                    case eTransformErrorAction.auditskip:
                        if (wasCallCreate)
                        {
                            _wrapper.AuditController.OnInsert(_transformId, trn);
                        }
                        else
                        {
                            _wrapper.AuditController.OnUpdate(_transformId, trn);
                        }
                        break;
                }
            }


        }

        /// <summary>
        /// Queues an update or create for one child address row, tagged with the parent row index
        /// and its zero-based child position. A row without the Customer_Address_Id field produces
        /// no call and no error.
        /// </summary>
        private void CreateDetailEntryAddress(Transaction trn, int recordIndex, int addressIndex)
        {
            TraceWriter.Write(string.Format("CreateDetailEntryAddress(transaction, {0}, {1})", recordIndex, addressIndex), "CreateDetailEntryAddress");

            var update = (_updateOp & eERPUpdateOperation.updateonlyifidexists) == eERPUpdateOperation.updateonlyifidexists;
            var insert = (_updateOp & eERPUpdateOperation.insertifidnotexists) == eERPUpdateOperation.insertifidnotexists;
            // updateOnly means update-only mode, in which a child address without an id is rejected.
            var updateOnly = (update && !insert);

            // Each child row is reported as processed, even when it queues no call.
            _wrapper.AuditController.OnProcess(_transformId, trn);
            try
            {
                if (trn.HasField(CUSTOMER_ADDRESS_ID_FIELD))
                {
                    var id = string.Empty;
                    var customerAddress = ParseCustomerAddressFromTransaction(trn);

                    if (trn.IsFieldSet(CUSTOMER_ADDRESS_ID_FIELD))
                    {
                        id = trn.GetValue(CUSTOMER_ADDRESS_ID_FIELD).ToString();
                        if (update && id != string.Empty)
                        {
                            customerAddress["customer_address_id"] = id;

                            // An update that lacks required fields is skipped without an error,
                            // unlike the insert branch below, which throws.
                            if (CustomerAddressHasRequiredFieldsSet(customerAddress))
                            {

                                _allCustomerAddressCalls.Add(new CustomerAddressCall(id, _client.UpdateCustomerAddressMultiCall(customerAddress), recordIndex, addressIndex));
                            }

                        }
                    }
                    else
                    {
                        if (updateOnly)
                            throw new Exception("Customer_Address_Id must be mapped to a valid value for Update mode.");
                    }

                    // Runs for unset ids and for ids that are set but empty. A non-empty id while
                    // update is off queues nothing.
                    if (insert && id == string.Empty)
                    {
                        if (CustomerAddressHasRequiredFieldsSet(customerAddress))
                        {

                            _allCustomerAddressCalls.Add(new CustomerAddressCall("", _client.CreateCustomerAddressMultiCall(customerAddress), recordIndex, addressIndex));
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
                _wrapper.LogError(trn, ex.Message);
                TraceWriter.WriteError(trn.TransactionId + " - " + ex.Message, "CreateDetailEntryAddress");

                switch (_errAction)
                {
                    case eTransformErrorAction.throwerror: throw;
                }
            }
        }

        private void CacheTransactionFields(Transaction trn)
        {
        }

        /// <summary>
        /// Copies every mapped and set push field into the struct as a string, then rewrites
        /// group_id into Magento group ids.
        /// </summary>
        private XmlRpcStruct ParseCustomerFromTransaction(Transaction transaction)
        {
            var customer = new XmlRpcStruct();

            foreach (var key in _customerBatchFields)
            {
                if (transaction.HasField(key) && transaction.IsFieldSet(key))
                    customer.Add(key, transaction.GetValue(key).ToString());
            }

            if (customer.ContainsKey("group_id") && customer["group_id"].ToString() != string.Empty)
            {
                var groupIds = new List<string>();

                // Example: if the group with code "retail" has id "3", the value "Retail,5,foo"
                // becomes "3, 5". Codes match case-insensitively, numeric entries pass through,
                // and "foo" is dropped unless it is a code.
                var groups = customer["group_id"].ToString().Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var group_id in groups)
                {
                    var matchedGroups = _customerGroups.Where(group => string.Compare(group.customer_group_code, group_id.Trim(), true) == 0);

                    if (matchedGroups.Count() > 0)
                    {
                        groupIds.Add(matchedGroups.First().customer_group_id);
                    }
                    else if (Helper.IsNumeric(group_id.Trim()))
                    {
                        groupIds.Add(group_id.Trim());
                    }
                }

                // If nothing matches, group_id is set to an empty string and still sent.
                customer["group_id"] = string.Join(", ", groupIds.ToArray());
            }

            return customer;
        }

        /// <summary>
        /// With inline set, each push field is read from the prefixed transaction field but stored
        /// under its plain name. For example, the key "city" reads "Address_city".
        /// </summary>
        private XmlRpcStruct ParseCustomerAddressFromTransaction(Transaction transaction, bool inline = false)
        {
            TraceWriter.Write("ParseCustomerAddressFromTransaction()", "ParseCustomerAddressFromTransaction");

            var customerAddress = new XmlRpcStruct();

            foreach (var key in _customerAddressBatchFields)
            {
                var magentoField = key;

                var field = key;

                if (inline)
                {
                    field = "Address_" + key;
                }

                if (transaction.HasField(field) && transaction.IsFieldSet(field))
                {
                    // The two default flags are sent as booleans. A value that does not parse as a
                    // boolean is left out rather than sent.
                    if (key == "is_default_billing" || key == "is_default_shipping")
                    {
                        var boolValue = false;
                        if (bool.TryParse(transaction.GetValue(field).ToString(), out boolValue))
                        {
                            customerAddress.Add(magentoField, boolValue);
                        }
                    }
                    else
                    {
                        customerAddress.Add(magentoField, transaction.GetValue(field).ToString());
                    }
                }
            }

            return customerAddress;
        }

        private bool CustomerHasRequiredFieldsSet(Hashtable customer)
        {
            TraceWriter.Write("CustomerHasRequiredFields()", "CustomerHasRequiredFieldsSet");
            string[] requiredFields = { "firstname", "lastname", "email" };

            // Only presence is tested. Values were copied only when set, but they may still be
            // empty strings.
            return (customer.Keys.Count > 0 && requiredFields.All(key => customer.ContainsKey(key)));
        }

        private bool CustomerAddressHasRequiredFieldsSet(Hashtable customerAddress)
        {
            TraceWriter.Write("CustomerAddressHasRequiredFields()", "CustomerAddressHasRequiredFieldsSet");
            // The loop below only traces each field's presence. The return value alone decides
            // whether a call is queued or an error is raised.
            string[] requiredFields = { "firstname", "lastname", "streetline1", "city", "region", "country_id", "postcode", "telephone" };


            foreach (String key in requiredFields)
            {
                if (customerAddress.ContainsKey(key))
                {
                    TraceWriter.Write(string.Format("customerAddress has field {0}", key), "CustomerAddressHasRequiredFieldsSet");
                }
                else
                {
                    TraceWriter.Write(string.Format("customerAddress does not has field {0}", key), "CustomerAddressHasRequiredFieldsSet");
                }
            }

            return (customerAddress.Keys.Count > 0 && requiredFields.All(key => customerAddress.ContainsKey(key)));
        }

        /// <summary>
        /// Returns the field's value as a string when the field exists and is set, and an empty
        /// string otherwise.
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

        /// <summary>
        /// Copies this row's queued child address calls into the valid list, so they are sent only
        /// after the customer call succeeds.
        /// </summary>
        private void ProcessCustomerAddressCalls(int recordIndex, string customer_id)
        {
            if (_allCustomerAddressCalls != null)
            {
                var customerAddressCalls = _allCustomerAddressCalls.Where(customerAddressCall => customerAddressCall.recordIndex == recordIndex);

                if (customerAddressCalls.Count() > 0)
                {
                    foreach (var customerAddressCall in customerAddressCalls)
                    {
                        TraceWriter.Write(string.Format("Iterating through all AddressCalls for this user.  ID: {0}.", customerAddressCall.id), "ProcessCustomerAddressCalls");

                        // Only calls whose payload is an array with a string operation name first
                        // are considered. Any operation name other than the two below is dropped.
                        if (customerAddressCall.call != null && customerAddressCall.call is Array)
                        {
                            var call = (object[])customerAddressCall.call;

                            if (call[0] != null && call[0] is string)
                            {
                                var operation = (string)call[0];
                                TraceWriter.Write(string.Format("Operation: {0}.", operation), "ProcessCustomerAddressCalls");
                                if (operation == "customer_address.update")
                                {
                                    TraceWriter.Write(string.Format("UPDATE: Adding to ValidCustomerAddressCalls: id: {0}, recordIndex: {1}, addressIndex: {2}", customerAddressCall.id, customerAddressCall.recordIndex, customerAddressCall.addressIndex), "ProcessCustomerAddressCalls");
                                    // An update keeps the address id it was queued with.
                                    _validCustomerAddressCalls.Add(new CustomerAddressCall(customerAddressCall.id, customerAddressCall.call, customerAddressCall.recordIndex, customerAddressCall.addressIndex));
                                }
                                else if (operation == "customer_address.create")
                                {
                                    TraceWriter.Write(string.Format("CREATE: Adding to ValidCustomerAddressCalls: id: {0}, recordIndex: {1}, addressIndex: {2}", customer_id, customerAddressCall.recordIndex, customerAddressCall.addressIndex), "ProcessCustomerAddressCalls");
                                    // A create has no address id, so the parent customer id, which
                                    // for a new customer is the id just returned, is stored in its
                                    // place.
                                    _validCustomerAddressCalls.Add(new CustomerAddressCall(customer_id, customerAddressCall.call, customerAddressCall.recordIndex, customerAddressCall.addressIndex));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same promotion as ProcessCustomerAddressCalls but for the single inline address, so the
        /// copied calls always carry address index 0.
        /// </summary>
        private void ProcessInlineCustomerAddressCalls(int recordIndex, string customer_id)
        {
            if (_allInlineCustomerAddressCalls != null)
            {
                var customerAddressCalls = _allInlineCustomerAddressCalls.Where(customerAddressCall => customerAddressCall.recordIndex == recordIndex);

                if (customerAddressCalls.Count() > 0)
                {
                    foreach (var customerAddressCall in customerAddressCalls)
                    {
                        TraceWriter.Write(string.Format("Iterating through all AddressCalls for this user.  ID: {0}.", customerAddressCall.id), "ProcessInlineCustomerAddressCalls");

                        if (customerAddressCall.call != null && customerAddressCall.call is Array)
                        {
                            var call = (object[])customerAddressCall.call;

                            if (call[0] != null && call[0] is string)
                            {
                                var operation = (string)call[0];
                                TraceWriter.Write(string.Format("Operation: {0}.", operation), "ProcessInlineCustomerAddressCalls");
                                if (operation == "customer_address.update")
                                {
                                    TraceWriter.Write(string.Format("UPDATE: Adding to ValidCustomerAddressCalls: id: {0}, recordIndex: {1}, addressIndex: {2}", customerAddressCall.id, customerAddressCall.recordIndex, customerAddressCall.addressIndex), "ProcessInlineCustomerAddressCalls");
                                    _validInlineCustomerAddressCalls.Add(new CustomerAddressCall(customerAddressCall.id, customerAddressCall.call, customerAddressCall.recordIndex, 0));
                                }
                                else if (operation == "customer_address.create")
                                {
                                    TraceWriter.Write(string.Format("CREATE: Adding to ValidCustomerAddressCalls: id: {0}, recordIndex: {1}, addressIndex: {2}", customer_id, customerAddressCall.recordIndex, customerAddressCall.addressIndex), "ProcessInlineCustomerAddressCalls");
                                    _validInlineCustomerAddressCalls.Add(new CustomerAddressCall(customer_id, customerAddressCall.call, customerAddressCall.recordIndex, 0));
                                }
                            }
                        }
                    }
                }
            }
        }

    }
}
