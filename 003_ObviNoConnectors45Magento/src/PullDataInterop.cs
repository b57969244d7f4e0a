/*
 * Reads a downloaded XML document and walks it as nested record sets for the transform engine.
 * Initialise connects the client, reads six reader options, downloads XML for the import type,
 * loads it and pushes a state for the root Records element. The caller then moves through records
 * with MoveNext, MoveChild, GetValues and MoveParent, which all work on a shared stack of position
 * states whose top is the current level. In normal mode, Invoice, Shipment and CreditMemo imports
 * keep one LOOKUP row per system, type and store: FLD01 holds the next starting value, FLD02 a UTC
 * timestamp. Those rows are read or created before the download and updated afterwards with the
 * values the client reports. Initialise must run before any navigation, because Peek on an empty
 * stack throws InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using Realisable.Data.Transform;
using System.Linq;
using Realisable.Utils;
using Realisable.Utils.DTO;
using System.Xml;
using Realisable.JobDefinition;
using Realisable.Resources;
using System.Data.SqlClient;
using System.Data;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// The reader expects a document shaped as Records elements with a name attribute, holding
    /// Record elements; each Record holds Field elements with name and value attributes, and may
    /// hold nested named Records.
    /// </summary>
    public class PullDataInterop : IReader
    {
        #region Constants

        // Query records for the current job
        private const string LOOKUPID = "ECIMAG";
        /// <summary>
        /// Lookup keys are system id, type code and store id joined by hyphens; for example, system
        /// "SYS", type "INV" and store 2 give "SYS-INV-2".
        /// </summary>
        private const string LOOKUP_KEY_FORMAT_STRING = "{0}-{1}-{2}";
        /// <summary>
        /// Returns every row for one key; callers treat zero rows as a first run, one row as
        /// existing state, and more than one as an error.
        /// </summary>
        private const string SELECT_FORMAT_STRING = "SELECT * FROM LOOKUP WHERE LOOKUPID = '{0}' AND LKUPKEY = '{1}'";
        /// <summary>
        /// Arguments in order are result into LKUPRESULT, last number into FLD01, UTC timestamp
        /// into FLD02, message into FLD03, then the lookup id and key that select the row.
        /// </summary>
        private const string UPDATE_FORMAT_STRING = "UPDATE LOOKUP SET LKUPRESULT = '{0}', FLD01 = '{1}', FLD02 = '{2}', FLD03 = '{3}' WHERE LOOKUPID = '{4}' AND LKUPKEY = '{5}'";
        /// <summary>
        /// Touches only the timestamp, so the FLD01 starting value read earlier stays unchanged
        /// until a successful download writes it.
        /// </summary>
        private const string UPDATE_DATETIME_FORMAT_STRING = "UPDATE LOOKUP SET FLD02 = '{0}' WHERE LOOKUPID = '{1}' AND LKUPKEY = '{2}'";
        /// <summary>
        /// Seven placeholders fill LOOKUPID through FLD03; FLD04 to FLD20 are written as empty
        /// strings.
        /// </summary>
        private const string INSERT_FORMAT_STRING = "INSERT INTO LOOKUP(LOOKUPID, LKUPKEY, LKUPRESULT, LKUPDESC, FLD01, FLD02, FLD03, FLD04, FLD05, FLD06, FLD07, FLD08, FLD09, FLD10, FLD11, FLD12, FLD13, FLD14, FLD15, FLD16, FLD17, FLD18, FLD19, FLD20) VALUES ('{0}', '{1}', '{2}', '{3}', '{4}', '{5}', '{6}', '', '', '', '', '', '', '', '', '', '', '', '', '', '', '', '', '')";

        #endregion

        #region Private fields

        /// <summary>
        /// Loaded once by OpenDataDocument; every node held in the state stack points into this
        /// document.
        /// </summary>
        private readonly XmlDocument _data = new XmlDocument();
        /// <summary>
        /// Bottom entry is the root Records state pushed after loading; MoveChild pushes one entry
        /// and MoveParent pops one, so the top is always the level being read.
        /// </summary>
        private readonly Stack<ReaderPositionState> _readerState = new Stack<ReaderPositionState>();

        /// <summary>
        /// Created with the instance, but connected only in Initialise, and every download and the
        /// store id list go through it.
        /// </summary>
        private Client _client = new Client();

        /// <summary>
        /// First segment of every lookup key, which keeps each system's LOOKUP rows apart.
        /// </summary>
        private string _systemId;
        /// <summary>
        /// Picks the branch in OpenDataDocument: test mode never reads or writes the LOOKUP table.
        /// </summary>
        private bool _testMode;

        private string _readerOption1;     // Option (1) - Comma separated list of Order Status to fetch.
        private string _readerOption2;     // Option (2) - Max number of records to download.
        private string _readerOption3;     // Option (3) - The increment_id that will be used when a single store_id is requested.
        private string _readerOption4;
        private string _readerOption5;     // Option (5) - Comma separated list of store ids to download.
        private string _readerOption6;     // Option (6) - What columns to include in Order Detail records.

        #endregion

        #region Public Methods

        public PullDataInterop()
        {
        }
        /// <summary>
        /// The order of the steps matters: the system id and test flag must be set, the client
        /// connected and the options read before OpenDataDocument. That method builds lookup keys,
        /// calls the client and parses the options.
        /// </summary>
        public void Initialise(TransformDefinition transformDef, bool testMode, SystemConnectorDTO system)
        {
            // Retrieve the import type, which is required regardless of mode (normal, test, etc...)
            string importId = transformDef.Options.GetProperty(GlobalResources.SYS_CONNECT_TRAN_TYPE_OPT);

            _systemId = system.SystemId;
            _testMode = testMode;

            // Must come before OpenDataDocument, since GetRequestedStoreIds may ask the client for
            // its store list.
            Connect(system);

            GetReaderOptions(transformDef);

            // Loads the document and pushes the root state, so navigation works only after this
            // returns.
            OpenDataDocument(importId);
        }

        /// <summary>
        /// Reads from the record MoveNext last selected. Each slot stays null when the record has
        /// no Field of that name; for example, ids ["A","B"] where only A exists give [valueA,
        /// null].
        /// </summary>
        public string[] GetValues(ref string[] fieldIds)
        {
            XmlNode node = _readerState.Peek().CurrentNode;

            string[] values = new string[fieldIds.Length];

            for (int i = 0; i < fieldIds.Length; i++)
            {
                string id = fieldIds[i];
                XmlNode field = node.SelectSingleNode("Field[@name='" + id + "']");

                if (field != null)
                {
                    // Each matching Field element is expected to carry a value attribute.
                    values[i] = field.Attributes["value"].Value;
                }
            }

            return values;
        }
        /// <summary>
        /// Searches only the direct children of the current record. A state is pushed even when no
        /// child matches, so the caller must call MoveParent after either result to keep pushes and
        /// pops balanced.
        /// </summary>
        public bool MoveChild(string recordId)
        {
            XmlNode currentNode = _readerState.Peek().CurrentNode;
            XmlNode childNode = currentNode.SelectSingleNode("Records[@name='" + recordId + "']");

            // A missing child pushes an empty state, so MoveNext on it returns false and
            // RecordCount returns 0.
            PushReaderState(childNode);

            return childNode != null;
        }
        public bool MoveNext()
        {
            ReaderPositionState state = _readerState.Peek();

            // The position starts at -1, so the first call selects index 0. With 3 records, three
            // calls return true (positions 0, 1, 2) and the fourth returns false. The empty state
            // of a missing child or root has no node list and returns false.
            if (state.CurrentNodes != null && state.CurrentNodes.Count > state.CurrentPosition + 1)
            {
                state.CurrentPosition++;

                // GetValues and MoveChild read this node, so it must move together with the
                // position.
                state.CurrentNode = state.CurrentNodes[state.CurrentPosition];

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false only when the stack is already empty. Popping the root state leaves
        /// nothing for Peek, so later navigation throws.
        /// </summary>
        public bool MoveParent()
        {
            if (_readerState.Count > 0)
            {
                // Pop the most current state
                _readerState.Pop();

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Counts the Record elements at the current level, whatever the position. It is 0 for the
        /// empty state pushed for a missing child.
        /// </summary>
        public int RecordCount
        {
            get
            {
                ReaderPositionState state = _readerState.Peek();

                if (state.CurrentNodes != null)
                {
                    return state.CurrentNodes.Count;
                }
                else
                {
                    return 0;
                }
            }
        }
        /// <summary>
        /// Always returns an empty string; no source name is reported.
        /// </summary>
        public string Source
        {
            get { return string.Empty; }
        }
        public void Dispose()
        {
            // nothing to dispose
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// A real node gives a state with its name attribute as id, its Record children as the
        /// list, and position -1, so the first MoveNext selects index 0. A null node gives an empty
        /// state, so a missing level reads as having no records. The name attribute is read with no
        /// null check, so every pushed node, including the root, must carry one.
        /// </summary>
        private void PushReaderState(XmlNode node)
        {
            if (node != null)
            {
                ReaderPositionState childState = new ReaderPositionState
                {
                    CurrentId = node.Attributes["name"].Value,
                    CurrentNodes = node.SelectNodes("Record"),
                    CurrentPosition = -1
                };
                _readerState.Push(childState);
            }
            else
            {
                _readerState.Push(new ReaderPositionState());
            }
        }

        /// <summary>
        /// Opens the data document.
        /// </summary>
        /// <param name="importId">The import identifier.</param>
        /// <exception cref="System.NotImplementedException">We do not support Import Type '" + importId + "'</exception>
        private void OpenDataDocument(string importId)
        {
            TraceWriter.Write("PullDataInterop.OpenDataDocument(" + importId + ")");

            TraceWriter.Write(string.Format("TestMode: {0}", _testMode));

            string xml = string.Empty;

            // All options are parsed before branching on the import type. GetRequestedStoreIds may
            // call the client for every import type, even those that never use the store list.
            string[] requestedOrderStatuses = GetRequestedOrderStatuses();      // Option (1)
            int requestedRecordCount = GetRequestedRecordCount();               // Option (2)
            List<string> requestedOrderDetailColumns = GetRequestedOrderDetailColumns();                        // Option (6)
            List<string> requestedStoreIds = GetRequestedStoreIds();            // Option (5)

            // Pairs of store id and starting value passed to the client; its shape depends on the
            // branch taken below.
            List<KeyValuePair<string, string>> storeIdIncrementIds = new List<KeyValuePair<string, string>>();

            // Test Mode - Uses Option 3 if present
            XmlResult result;
            // Test mode builds the pairs from the requested stores and Option 3 for every type and
            // never touches the LOOKUP table. The item downloads are capped at 32 instead of
            // int.MaxValue.
            if (_testMode)
            {
                storeIdIncrementIds = BuildStoreIdIncrementIdList(requestedStoreIds);


                switch (importId)
                {
                    case "Customer":
                        xml = _client.XmlDocumentCustomers(storeIdIncrementIds);
                        break;
                    case "Order":
                        xml = _client.XmlDocumentOrder(requestedOrderStatuses, storeIdIncrementIds, requestedOrderDetailColumns, requestedRecordCount);
                        break;

                    case "Item":
                        // The item download takes no store or status arguments.
                        xml = _client.XmlDocumentCatalogProducts();
                        break;
                    case "Invoice":
                        // Option 2 is passed as the raw string here, not the count parsed into
                        // requestedRecordCount.
                        result = _client.XmlDocumentSalesInvoices(storeIdIncrementIds, _readerOption2);
                        xml = result.Xml;
                        break;
                    case "Shipment":
                        result = _client.XmlDocumentSalesShipments(storeIdIncrementIds, _readerOption2);
                        xml = result.Xml;
                        break;
                    case "CreditMemo":
                        result = _client.XmlDocumentSalesCreditMemos(storeIdIncrementIds, _readerOption2);
                        xml = result.Xml;
                        break;

                    case "RAPIDWebSyncItemMaster":
                        xml = _client.XmlDocumentMasterItemDownload(32);
                        break;
                    case "RAPIDWebSyncItemCategory":
                        xml = _client.XmlDocumentCategoryItemDownload(32);
                        break;

                    default:
                        // Only the test branch rejects an unknown type. The normal branch has no
                        // default, so an unknown type leaves xml empty and LoadXml below throws.
                        throw new NotImplementedException("We do not support Import Type '" + importId + "'");
                }
            }
            else // Normal Operations
            {
                // Supplies the connection used for each lookup read.
                RealisableDataUtils data = new RealisableDataUtils();
                switch (importId)
                {
                    case "Customer":
                        storeIdIncrementIds = BuildStoreIdIncrementIdList(requestedStoreIds);
                        xml = _client.XmlDocumentCustomers(storeIdIncrementIds);
                        break;
                    case "Order":
                        storeIdIncrementIds = BuildStoreIdIncrementIdList(requestedStoreIds);
                        xml = _client.XmlDocumentOrder(requestedOrderStatuses, storeIdIncrementIds, requestedOrderDetailColumns, requestedRecordCount);
                        break;
                    case "Item":
                        storeIdIncrementIds = BuildStoreIdIncrementIdList(requestedStoreIds);
                        xml = _client.XmlDocumentCatalogProducts();
                        break;

                    case "RAPIDWebSyncItemMaster":
                        storeIdIncrementIds = BuildStoreIdIncrementIdList(requestedStoreIds);
                        xml = _client.XmlDocumentMasterItemDownload(int.MaxValue);
                        break;
                    case "RAPIDWebSyncItemCategory":
                        storeIdIncrementIds = BuildStoreIdIncrementIdList(requestedStoreIds);
                        xml = _client.XmlDocumentCategoryItemDownload(int.MaxValue);
                        break;

                    // For each requested store, the lookup row decides the starting value. With no
                    // row, the value is "1" and a row is inserted. With one row, FLD01 is used and
                    // only the timestamp changes. With more rows, the import stops. After the
                    // download, each store the client reports is written back. For example, store
                    // "2" with no row sends ("2", "1"); if the client then reports (2, 57), that
                    // row gets LKUPRESULT "Success" and FLD01 57.
                    case "Invoice":
                        foreach (var storeId in requestedStoreIds)
                        {
                            using (SqlConnection connection = data.IntegrationManagerDatabase())
                            {
                                string query = LookupSelect("INV", storeId);
                                // Default starting value for a store that has no lookup row yet.
                                string nextStartingVal = "1";

                                DataTable tableData = new DataTable();
                                SqlDataAdapter da = new SqlDataAdapter(query, connection);
                                // The adapter opens the closed connection for the query and closes
                                // it again afterwards.
                                da.Fill(tableData);
                                if (tableData.Rows.Count == 0)
                                {
                                    storeIdIncrementIds.Add(new KeyValuePair<string, string>(storeId, nextStartingVal));
                                    // The new row stores the starting value in FLD01 and a
                                    // description such as "Invoice - Store 2", with the result and
                                    // message left empty.
                                    InsertLookupRecord("INV", storeId, "", nextStartingVal, "");
                                }
                                else if (tableData.Rows.Count == 1)
                                {
                                    nextStartingVal = tableData.Rows[0]["FLD01"].ToString().Trim();
                                    storeIdIncrementIds.Add(new KeyValuePair<string, string>(storeId, nextStartingVal));
                                    // Only FLD02 changes here. If no successful download is
                                    // reported for this store, FLD01 keeps its value and the next
                                    // run starts from the same number.
                                    UpdateLookupRecordDateTime("INV", storeId);
                                }
                                else
                                {
                                    throw new Exception(string.Format("There were more than 1 records in Lookup Table where LOOKUPID = 'ECIMAG' and LKUPKEY = '{0}-INV-{1}'", _systemId, storeId));
                                }
                            }
                        }
                        result = _client.XmlDocumentSalesInvoices(storeIdIncrementIds, _readerOption2);
                        xml = result.Xml;
                        // Each entry pairs an int store id with the value stored as the new FLD01;
                        // the row is found again by key, because it may not have existed for a
                        // store the client reported.
                        if (result.SuccessfulDownloads.Count > 0)
                        {
                            foreach (KeyValuePair<int, int> download in result.SuccessfulDownloads)
                            {
                                using (SqlConnection connection = data.IntegrationManagerDatabase())
                                {
                                    string query = LookupSelect("INV", download.Key);

                                    DataTable tableData = new DataTable();
                                    SqlDataAdapter da = new SqlDataAdapter(query, connection);
                                    da.Fill(tableData);
                                    if (tableData.Rows.Count == 0)
                                    {
                                        // A reported store with no row, for example one not in the
                                        // requested list, gets a new row holding the reported
                                        // value.
                                        InsertLookupRecord("INV", download.Key, "", download.Value, "");
                                    }
                                    else if (tableData.Rows.Count == 1)
                                    {
                                        // Sets LKUPRESULT "Success", FLD01 to the reported value,
                                        // FLD02 to the current UTC time and FLD03 to the message.
                                        UpdateLookupRecord("Success", download.Value, "Invoices downloaded.", "INV", download.Key);
                                    }
                                    else // Should never get here
                                    {
                                        throw new Exception(string.Format("There were more than 1 records in Lookup Table where LOOKUPID = 'ECIMAG' and LKUPKEY = '{0}-INV-{1}'", _systemId, download.Key));
                                    }
                                }
                            }
                        }
                        break;
                    // Same flow as Invoice, with type code "SHIP" and its own lookup rows.
                    case "Shipment":
                        foreach (var storeId in requestedStoreIds)
                        {
                            using (SqlConnection connection = data.IntegrationManagerDatabase())
                            {
                                string query = LookupSelect("SHIP", storeId);
                                string nextStartingVal = "1";

                                DataTable tableData = new DataTable();
                                SqlDataAdapter da = new SqlDataAdapter(query, connection);
                                da.Fill(tableData);
                                if (tableData.Rows.Count == 0)
                                {
                                    storeIdIncrementIds.Add(new KeyValuePair<string, string>(storeId, nextStartingVal));
                                    InsertLookupRecord("SHIP", storeId, "", nextStartingVal, "");
                                }
                                else if (tableData.Rows.Count == 1)
                                {
                                    nextStartingVal = tableData.Rows[0]["FLD01"].ToString().Trim();
                                    storeIdIncrementIds.Add(new KeyValuePair<string, string>(storeId, nextStartingVal));
                                    UpdateLookupRecordDateTime("SHIP", storeId);
                                }
                                else
                                {
                                    throw new Exception(string.Format("There were more than 1 records in Lookup Table where LOOKUPID = 'ECIMAG' and LKUPKEY = '{0}-SHIP-{1}'", _systemId, storeId));
                                }
                            }
                        }
                        result = _client.XmlDocumentSalesShipments(storeIdIncrementIds, _readerOption2);
                        xml = result.Xml;
                        if (result.SuccessfulDownloads.Count > 0)
                        {
                            foreach (KeyValuePair<int, int> download in result.SuccessfulDownloads)
                            {
                                using (SqlConnection connection = data.IntegrationManagerDatabase())
                                {
                                    string query = LookupSelect("SHIP", download.Key);

                                    DataTable tableData = new DataTable();
                                    SqlDataAdapter da = new SqlDataAdapter(query, connection);
                                    da.Fill(tableData);
                                    if (tableData.Rows.Count == 0)
                                    {
                                        InsertLookupRecord("SHIP", download.Key, "", download.Value, "");
                                    }
                                    else if (tableData.Rows.Count == 1)
                                    {
                                        UpdateLookupRecord("Success", download.Value, "Shipments downloaded.", "SHIP", download.Key);
                                    }
                                    else // Should never get here
                                    {
                                        throw new Exception(string.Format("There were more than 1 records in Lookup Table where LOOKUPID = 'ECIMAG' and LKUPKEY = '{0}-SHIP-{1}'", _systemId, download.Key));
                                    }
                                }
                            }
                        }
                        break;
                    // Same flow as Invoice, with type code "CRM" and extra trace lines for each
                    // lookup decision.
                    case "CreditMemo":
                        foreach (var storeId in requestedStoreIds)
                        {
                            using (SqlConnection connection = data.IntegrationManagerDatabase())
                            {
                                string query = LookupSelect("CRM", storeId);
                                string nextStartingVal = "1";

                                DataTable tableData = new DataTable();
                                SqlDataAdapter da = new SqlDataAdapter(query, connection);
                                da.Fill(tableData);
                                if (tableData.Rows.Count == 0)
                                {
                                    TraceWriter.Write("SELECT found 0 rows.  Creating INSERT.");
                                    storeIdIncrementIds.Add(new KeyValuePair<string, string>(storeId, nextStartingVal));
                                    InsertLookupRecord("CRM", storeId, "", nextStartingVal, "");
                                }
                                else if (tableData.Rows.Count == 1)
                                {
                                    TraceWriter.Write("SELECT found 1 row.  Creating UPDATE.");
                                    // The stored value is trimmed before it is sent to the client
                                    // as the starting value.
                                    nextStartingVal = tableData.Rows[0]["FLD01"].ToString().Trim();
                                    TraceWriter.Write("NextStaringVal found: " + nextStartingVal + ".");
                                    storeIdIncrementIds.Add(new KeyValuePair<string, string>(storeId, nextStartingVal));
                                    UpdateLookupRecordDateTime("CRM", storeId);
                                }
                                else
                                {
                                    TraceWriter.Write("SELECT found more than 1 row.  ERROR.");
                                    throw new Exception("There were more than 1 records in Lookup Table where LOOKUPID = 'ECIMAG' and LKUPKEY = '" + _systemId + "-CRM-" + storeId + "'");
                                }
                            }
                        }
                        result = _client.XmlDocumentSalesCreditMemos(storeIdIncrementIds, _readerOption2);
                        xml = result.Xml;
                        if (result.SuccessfulDownloads.Count > 0)
                        {
                            foreach (KeyValuePair<int, int> download in result.SuccessfulDownloads)
                            {
                                using (SqlConnection connection = data.IntegrationManagerDatabase())
                                {
                                    string query = LookupSelect("CRM", download.Key);

                                    DataTable tableData = new DataTable();
                                    SqlDataAdapter da = new SqlDataAdapter(query, connection);
                                    da.Fill(tableData);
                                    if (tableData.Rows.Count == 0)
                                    {
                                        TraceWriter.Write("SELECT found 0 rows.  Creating INSERT.");
                                        InsertLookupRecord("CRM", download.Key, "", download.Value, "");
                                    }
                                    else if (tableData.Rows.Count == 1)
                                    {
                                        TraceWriter.Write("SELECT found 1 row.  Creating UPDATE.");
                                        UpdateLookupRecord("Success", download.Value, "Credit Memos downloaded.", "CRM", download.Key);
                                    }
                                    else // Should never get here
                                    {
                                        TraceWriter.Write("SELECT found more than 1 row.  ERROR.");
                                        throw new Exception(string.Format("There were more than 1 records in Lookup Table where LOOKUPID = 'ECIMAG' and LKUPKEY = '{0}-CRM-{1}'", _systemId, download.Key));
                                    }
                                }
                            }
                        }
                        break;
                }
            }

            // Convert the XML content to a document
            _data.LoadXml(xml);

            // Push the reader state onto the Records Stack
            PushReaderState(_data.SelectSingleNode("/Records"));
        }

        /// <summary>
        /// Reads the reader options from the transform definition.
        /// </summary>
        /// <param name="transformDef">The transform definition.</param>
        private void GetReaderOptions(TransformDefinition transformDef)
        {
            // Options are read by the names "Option1" to "Option6" and stored as raw text; the
            // GetRequested methods parse them when the document is opened.
            _readerOption1 = GetReaderOptionValue(transformDef, "Option1");
            _readerOption2 = GetReaderOptionValue(transformDef, "Option2");
            _readerOption3 = GetReaderOptionValue(transformDef, "Option3");
            _readerOption4 = GetReaderOptionValue(transformDef, "Option4");
            _readerOption5 = GetReaderOptionValue(transformDef, "Option5");
            _readerOption6 = GetReaderOptionValue(transformDef, "Option6");
        }
        private string GetReaderOptionValue(TransformDefinition transformDef, string property)
        {
            return transformDef.Options.GetProperty(property);
        }
        private void Connect(SystemConnectorDTO system)
        {
            _client.Connect(system);
        }
        /// <summary>
        /// The string and int overloads produce the same key text, so a row written for store "2"
        /// is found again from store id 2.
        /// </summary>
        private string LookupSelect(string type, string storeId)
        {
            return string.Format(SELECT_FORMAT_STRING, LOOKUPID, EscapeSql(BuildLookupKey(type, storeId)));
        }
        private string LookupSelect(string type, int storeId)
        {
            return string.Format(SELECT_FORMAT_STRING, LOOKUPID, EscapeSql(BuildLookupKey(type, storeId)));
        }
        /// <summary>
        /// Both ints are formatted as plain text; for example, store 2 and value 57 become "2" and
        /// "57", which match the keys built from string store ids.
        /// </summary>
        private void InsertLookupRecord(string type, int store_id, string result, int nextStartingVal, string message)
        {
            InsertLookupRecord(type, string.Format("{0}", store_id), result, string.Format("{0}", nextStartingVal), message);
        }
        /// <summary>
        /// Maps the type code to a readable description. Any other code leaves it empty, which
        /// gives a description like " - Store 2". The current UTC time goes into FLD02 as text.
        /// </summary>
        private void InsertLookupRecord(string type, string storeId, string result, string nextStartingVal, string message)
        {
            string desc = string.Empty;
            switch (type)
            {
                case "INV":
                    desc = "Invoice";
                    break;
                case "SHIP":
                    desc = "Shipment";
                    break;
                case "CRM":
                    desc = "Credit Memo";
                    break;
            }
            
            InsertLookupRecord(BuildLookupKey(type, storeId), result, desc + " - Store " + storeId, nextStartingVal, DateTime.UtcNow.ToString(), message);
        }
        private void InsertLookupRecord(string lookupKey, string result, string desc, string fld1, string fld2, string fld3)
        {
            // Every value is quote-escaped before it is placed in the statement.
            string query = string.Format(INSERT_FORMAT_STRING, LOOKUPID, EscapeSql(lookupKey), EscapeSql(result), EscapeSql(desc), EscapeSql(fld1), EscapeSql(fld2), EscapeSql(fld3));
            Execute(query);
        }
        private void UpdateLookupRecordDateTime(string type, string storeId)
        {
            // The timestamp uses DateTime.ToString, so its text follows the current culture's
            // format.
            string query = string.Format(UPDATE_DATETIME_FORMAT_STRING, DateTime.UtcNow.ToString(), LOOKUPID, EscapeSql(BuildLookupKey(type, storeId)));
            Execute(query);
        }
        private void UpdateLookupRecord(string result, int lastNumber, string message, string type, int storeId)
        {
            // The int last number goes in as is; the strings, including the key, are
            // quote-escaped.
            string query = string.Format(UPDATE_FORMAT_STRING, EscapeSql(result), lastNumber, DateTime.UtcNow.ToString(), EscapeSql(message), LOOKUPID, EscapeSql(BuildLookupKey(type, storeId)));
            Execute(query);
        }
        private void UpdateLookupRecord(string result, string lastNumber, string message, string type, string storeId)
        {
            string query = string.Format(UPDATE_FORMAT_STRING, EscapeSql(result), EscapeSql(lastNumber), DateTime.UtcNow.ToString(), EscapeSql(message), LOOKUPID, EscapeSql(BuildLookupKey(type, storeId)));
            Execute(query);
        }
        /// <summary>
        /// Pairs each store id with an increment_id filter. One store gets Option 3, which may be
        /// empty. Several stores each get an empty filter; for example, ["1","2"] gives ("1",""),
        /// ("2","").
        /// </summary>
        private List<KeyValuePair<string, string>> BuildStoreIdIncrementIdList(List<string> storeIds)
        {
            List<KeyValuePair<string, string>> storeIdIncrementIds = new List<KeyValuePair<string, string>>();

            if (storeIds.Count == 0)    // Happens with Customer downloads
            {
                storeIdIncrementIds.Add(new KeyValuePair<string, string>("", ""));
            }
            else if (storeIds.Count == 1)
            {
                TraceWriter.Write("Single store_id / increment_id record: [" + storeIds[0] + "] - [" + _readerOption3 + "]");
                storeIdIncrementIds.Add(new KeyValuePair<string, string>(storeIds[0], _readerOption3)); // Testing Order Import
            }
            else // Multiple store_id values won't allow a search by increment_id value.
            {
                TraceWriter.Write("Multiple store_ids found.  Not filtering by increment_id, only store_id.");
                foreach (var storeId in storeIds)
                {
                    TraceWriter.Write("Adding store_id [" + storeId + "].");
                    storeIdIncrementIds.Add(new KeyValuePair<string, string>(storeId, ""));
                }
            }

            return storeIdIncrementIds;
        }
        private string BuildLookupKey(string type, int storeId)
        {
            return string.Format(LOOKUP_KEY_FORMAT_STRING, _systemId, type, storeId);
        }
        private string BuildLookupKey(string type, string storeId)
        {
            return string.Format(LOOKUP_KEY_FORMAT_STRING, _systemId, type, storeId);
        }
        /// <summary>
        /// For example, "pending, complete," gives ["pending", "complete"].
        /// </summary>
        private string[] GetRequestedOrderStatuses()
        {
            // Split into string[].  Remove empty values.  Trim remaining values.
            return _readerOption1.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(val => val.Trim()).ToArray();
        }
        /// <summary>
        /// Falls back to int.MaxValue when Option 2 is empty or not an integer; "50" gives 50, and
        /// a negative number parses as is.
        /// </summary>
        private int GetRequestedRecordCount()
        {
            int requestedRecordCount = int.MaxValue;
            int recordCountTest;
            if (int.TryParse(_readerOption2, out recordCountTest))
            {
                requestedRecordCount = recordCountTest;
            }
            return requestedRecordCount;
        }
        private List<string> GetRequestedOrderDetailColumns()
        {
            // Split into string[].  Remove empty values.  Trim remaining values.
            return _readerOption6.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(val => val.Trim()).ToList();
        }
        private List<string> GetRequestedStoreIds()
        {
            List<string> storeIdList = new List<string>();
            // Split without options keeps empty entries. For example, "1, 2" becomes ["1", "2"].
            // An empty option leaves the list empty, so every store is requested below.
            if (_readerOption5 != "")
            {
                storeIdList = _readerOption5.Split(',').Select(o => o.Trim()).ToList();
            }
            if (storeIdList.Count == 0)
            {
                // "0" is listed first, followed by the client's ids, so an empty Option 5 always
                // gives more than one store and no increment_id filtering.
                storeIdList.Add("0");
                storeIdList.AddRange(_client.GetStoreIdList());
            }
            
            return storeIdList;
        }
        /// <summary>
        /// Doubles each apostrophe and turns null into an empty string; for example, O'Neil becomes
        /// O''Neil.
        /// </summary>
        private static string EscapeSql(object value)
        {
            return value == null ? string.Empty : value.ToString().Replace("'", "''");
        }
        /// <summary>
        /// Logs the full statement and then runs it. On failure, it logs the message and rethrows
        /// the same exception. A failure inside a store loop stops the remaining stores and the
        /// rest of the import.
        /// </summary>
        private static void Execute(string query)
        {
            TraceWriter.Write("Updating LOOKUP Table: [" + query + "]");
            try
            {
                RealisableDataUtils.ExecuteCommand(query);
            }
            catch (Exception ex)
            {
                TraceWriter.WriteError(ex.Message);
                throw;
            }
        }

        #endregion
    }
}
