/*
 * Serves records pulled from Magento as a cursor over one XML document, under the IReader
 * interface. Initialise connects the client, reads the six reader options and then has
 * OpenDataDocument download the XML for the requested import type, load it and push the root
 * Records node as the first reader state. Navigation works on a stack of position states:
 * MoveChild pushes, MoveParent pops, MoveNext advances within the top state's Record list, and
 * GetValues reads Field elements of the current record. Outside test mode, Invoice, Shipment and
 * CreditMemo pulls keep a per-store starting number in the LOOKUP table, reading it before the
 * download and writing it back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Xml;
using Realisable.Data.Transform;
using Realisable.JobDefinition;
using Realisable.Log;
using Realisable.Utils;
using Realisable.Utils.DTO;
using Realisable.Resources;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// Each ReaderPositionState on the stack holds one Records level: its Record children, the
    /// index reached and the node at that index.
    /// </summary>
    public class PullDataInterop : IReader, IDisposable
	{
        /// <summary>
        /// Holds the downloaded XML for the life of the reader; every state on the stack points
        /// into this document.
        /// </summary>
        private readonly XmlDocument _data = new XmlDocument();
        /// <summary>
        /// The top of the stack is the level all reads and moves act on; the root Records level is
        /// pushed last in OpenDataDocument.
        /// </summary>
        private readonly Stack<ReaderPositionState> _readerState = new Stack<ReaderPositionState>();
        private string _systemId;
        private bool _testMode;
        private Client _client = new Client();
        /// <summary>
        /// Every LOOKUP row this class reads or writes has this LOOKUPID; rows are told apart by
        /// LKUPKEY.
        /// </summary>
        private const string LOOKUPID = "ECIMAG";

        /// <summary>
        /// From the use in OpenDataDocument: Option1 is the order status list, Option2 the record
        /// count, Option3 the starting increment id, Option4 and Option6 the custom header and
        /// detail fields, Option5 the store id list.
        /// </summary>
        private string _readerOption1;
        private string _readerOption2;
        private string _readerOption3;
        private string _readerOption4;
        private string _readerOption5;
        private string _readerOption6;

        /// <summary>
        /// Must run before any read or move, since it pushes the only root state; a reader that was
        /// never initialised has an empty stack and Peek throws.
        /// </summary>
        public void Initialise(TransformDefinition transformDef, bool testMode, SystemConnectorDTO system)
		{
			var importId = transformDef.Options.GetProperty(GlobalResources.SYS_CONNECT_TRAN_TYPE_OPT);

            // _systemId is set first because it is the first part of every LOOKUP key built during
            // OpenDataDocument.
            _systemId = system.SystemId;
            _testMode = testMode;

            // The order matters: the client must be connected and the option fields filled before
            // OpenDataDocument, which calls the client and reads those fields.
            Connect(system);
            GetReaderOptions(transformDef);
            OpenDataDocument(importId);
		}

        /// <summary>
        /// Retrieves the values from the requested fields
        /// </summary>
        /// <param name="fieldIds">IDs of the fields to retrieve</param>
        /// <returns>Corresponding values</returns>
        public string[] GetValues(ref string[] fieldIds)
        {
            // Reads the node the last MoveNext landed on, so MoveNext must have been called at
            // least once on the current level.
            var currentNode = _readerState.Peek().CurrentNode;
            var values = new string[fieldIds.Length];
            for (var i = 0; i < fieldIds.Length; i++)
            {
                var id = fieldIds[i];
                // Takes the first Field child whose name attribute equals the id; an id with no
                // matching Field leaves null in that slot of the result, e.g. ids ["Sku","Nope"]
                // give ["ABC-1", null].
                var node = currentNode.SelectSingleNode("Field[@name='" + id + "']");
                if (node != null)
                    values[i] = node.Attributes["value"].Value;
            }
            return values;
        }

        /// <summary>
        /// Moves to a specific child if that child exists
        /// </summary>
        /// <param name="recordId">ID of the child</param>
        /// <returns>True for success, false for failure</returns>
        public bool MoveChild(string recordId)
        {
            // Looks for a Records child of the current record with the given name; the found level
            // starts before its first Record, so MoveNext is needed before reading.
            var currentNode = _readerState.Peek().CurrentNode;
            var childNode = currentNode.SelectSingleNode("Records[@name='" + recordId + "']");
            // A state is pushed even when the child is missing, so callers must call MoveParent
            // after every MoveChild, whatever it returned, to keep the stack balanced.
            PushReaderState(childNode);
            return childNode != null;
        }

        /// <summary>
        /// Moves to the next node on the same level
        /// </summary>
        /// <returns>True for success, false for failure</returns>
        public bool MoveNext()
        {
            var state = _readerState.Peek();
            // Position starts at -1, so with three records the calls move to 0, 1 and 2, and the
            // fourth returns false because 3 is not greater than 3; an empty pushed state has no
            // list and returns false at once.
            if (state.CurrentNodes != null && state.CurrentNodes.Count > state.CurrentPosition + 1)
            {
                state.CurrentPosition++;
                state.CurrentNode = state.CurrentNodes[state.CurrentPosition];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Moves to the parent of the current node
        /// </summary>
        /// <returns>True for success, false for failure</returns>
        public bool MoveParent()
        {
            // Popping the root state is allowed too; after that every Peek-based member throws
            // because the stack is empty.
            if (_readerState.Count > 0)
            {
                _readerState.Pop();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Number of records returned by the transform
        /// </summary>
        public int RecordCount
        {
            get
            {
                // Counts the Record children of the current level only, not of the whole document;
                // the empty state left by a failed MoveChild gives 0.
                var state = _readerState.Peek();
                return state.CurrentNodes != null ? state.CurrentNodes.Count : 0;
            }
        }

        public string Source { get { return string.Empty; } }

        public void Dispose()
        {
        }

        private void PushReaderState(XmlNode node)
        {
            if (node != null)
            {
                // CurrentNodes takes only direct Record children; CurrentPosition of -1 means no
                // record is current until MoveNext.
                var state = new ReaderPositionState
                {
                    CurrentId = node.Attributes["name"].Value,
                    CurrentNodes = node.SelectNodes("Record"),
                    CurrentPosition = -1
                };
                _readerState.Push(state);
            }
            else
            {
                // The empty state stands in for a missing level so MoveNext returns false and
                // RecordCount returns 0 instead of failing.
                _readerState.Push(new ReaderPositionState());
            }
        }

        /// <summary>
        /// Use this method to open your datasource
        /// </summary>
        /// <param name="importId">this is the id of the type of data you want returned ("Customers")</param>
        private void OpenDataDocument(string importId)
        {
            TraceWriter.Write("PullDataInterop.OpenDataDocument({0})", importId);
            TraceWriter.Write("TestMode: {0}", _testMode);

            var xmlResult = string.Empty;
            string[] status;
            var numberOfRecordsToPull = 0;
            string[] customHeaders, customDetails;
            var storeIdList = new List<string>();
            var storeIncOrderList = new List<KeyValuePair<string, string>>();

            // Any Option2 that is not an integer, an empty value included, means no limit: "50"
            // gives 50, "" gives Int32.MaxValue.
            if (!int.TryParse(_readerOption2, out numberOfRecordsToPull))
            {
                numberOfRecordsToPull = Int32.MaxValue;
            }

            // set custom fields for header and detail connectors
            customHeaders = _readerOption4.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries).Select(val => val.Trim()).ToArray();
            // Empty entries are dropped and spaces trimmed, so "a, ,b," becomes ["a","b"].
            customDetails = _readerOption6.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries).Select(val => val.Trim()).ToArray();

            // Option5 is split without dropping empty entries, so "1, 2" gives ["1","2"] and the
            // list can only stay empty when Option5 is exactly empty.
            if (_readerOption5 != "")
            {
                storeIdList = _readerOption5.Split(new[] { ',' }).Select(o => o.Trim()).ToList();
            }

            // A blank store list means all stores: "0" plus every id the client reports, which
            // always leaves at least one entry.
            if (storeIdList.Count == 0)
            {
                storeIdList.Add("0");
                storeIdList.AddRange(_client.GetStoreIdList());
            }

            // The status list is trimmed and cleaned the same way as the custom field lists.
            status = _readerOption1.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries).Select(val => val.Trim()).ToArray();

            XmlResult downloadResult;

            // we cannot use the LOOKUP table content when in Test Mode
            if (_testMode)
            {
                // Test mode takes starting increment ids from Option3 through
                // BuildStoreIdIncrementIdList and never reads or writes the LOOKUP table.
                storeIncOrderList = BuildStoreIdIncrementIdList(storeIdList);
                switch (importId)
                {
                    case "Customer":
                        xmlResult = _client.XmlDocumentCustomers(storeIncOrderList);
                        break;
                    case "Order":
                        xmlResult = _client.XmlDocumentOrder(status, numberOfRecordsToPull, customHeaders, customDetails, storeIncOrderList);
                        break;
                    case "Item":
                        xmlResult = _client.XmlDocumentItems();
                        break;
                    case "Invoice":
                        downloadResult = _client.XmlDocumentInvoices(storeIncOrderList, _readerOption2);
                        xmlResult = downloadResult.Xml;
                        break;
                    case "Shipment":
                        downloadResult = _client.XmlDocumentShipments(storeIncOrderList, _readerOption2);
                        xmlResult = downloadResult.Xml;
                        break;
                    case "CreditMemo":
                        downloadResult = _client.XmlDocumentCreditMemos(storeIncOrderList, _readerOption2);
                        xmlResult = downloadResult.Xml;
                        break;
                    case "RAPIDWebSyncItemMaster":
                        // Test mode caps the item master download at 32 where the live path passes
                        // Int32.MaxValue.
                        xmlResult = _client.XmlDocumentMasterItemDownload(32);
                        break;
                    case "RAPIDWebSyncItemCategory":
                        xmlResult = _client.XmlDocumentCategoryItemDownload(32);
                        break;
                }
            }
            else
            {
                // Supplies the integration database connection used for the LOOKUP reads below.
                var utils = new RealisableDataUtils();

                // Only Invoice, Shipment and CreditMemo use the LOOKUP table; the other types
                // build their store list the same way as in test mode.
                switch (importId)
                {
                    case "Customer":
                        storeIncOrderList = BuildStoreIdIncrementIdList(storeIdList);
                        xmlResult = _client.XmlDocumentCustomers(storeIncOrderList);
                        break;

                    case "Order":
                        storeIncOrderList = BuildStoreIdIncrementIdList(storeIdList);
                        xmlResult = _client.XmlDocumentOrder(status, numberOfRecordsToPull, customHeaders, customDetails, storeIncOrderList);
                        break;

                    case "Item":
                        storeIncOrderList = BuildStoreIdIncrementIdList(storeIdList);
                        xmlResult = _client.XmlDocumentItems();
                        break;

                    case "RAPIDWebSyncItemMaster":
                        storeIncOrderList = BuildStoreIdIncrementIdList(storeIdList);
                        xmlResult = _client.XmlDocumentMasterItemDownload(Int32.MaxValue);
                        break;

                    case "RAPIDWebSyncItemCategory":
                        storeIncOrderList = BuildStoreIdIncrementIdList(storeIdList);
                        xmlResult = _client.XmlDocumentCategoryItemDownload(Int32.MaxValue);
                        break;

                    case "Invoice":
                        // Each store's starting number comes from its LOOKUP row, not from
                        // Option3; a store with no row starts at "1" and gets a row created.
                        foreach (var store_id in storeIdList)
                        {
                            // A fresh connection is opened and closed for each store by the using
                            // block.
                            using (var conn = utils.IntegrationManagerDatabase())
                            {
                                var query = lookupSelect("INV", store_id);
                                var nextStartingVal = "1";

                                var dataAd = new SqlDataAdapter(query, conn);
                                var lookupTable = new DataTable();
                                dataAd.Fill(lookupTable);

                                if (lookupTable.Rows.Count == 0)
                                {
                                    storeIncOrderList.Add(new KeyValuePair<string, string>(store_id, nextStartingVal));
                                    InsertLookupRecord("INV", store_id, string.Empty, nextStartingVal, string.Empty);
                                }
                                else if (lookupTable.Rows.Count == 1)
                                {
                                    // FLD01 holds the number to start from for this store; FLD02
                                    // is only stamped with the time of this read.
                                    nextStartingVal = lookupTable.Rows[0]["FLD01"].ToString().Trim();
                                    storeIncOrderList.Add(new KeyValuePair<string, string>(store_id, nextStartingVal));

                                    UpdateLookupRecordDateTime("INV", store_id);
                                }
                                else
                                {
                                    // Two or more rows for one key stop the whole pull before any
                                    // download, since the starting number would be ambiguous.
                                    throw new Exception(string.Format("There were more than 1 records in Lookup Table where LOOKUPID = '{0}' and LKUPKEY = '{1}'", LOOKUPID, string.Format("{0}-INV-{1}", _systemId, store_id)));
                                }
                            }
                        }

                        // Option2 is passed as its raw string here, not the parsed
                        // numberOfRecordsToPull.
                        downloadResult = _client.XmlDocumentInvoices(storeIncOrderList, _readerOption2);
                        xmlResult = downloadResult.Xml;

                        // Only stores listed as successful get their row updated, so a store whose
                        // download failed keeps its old FLD01 and is retried from the same number
                        // next run.
                        if (downloadResult.SuccessfulDownloads.Count > 0)
                        {
                            foreach (var download in downloadResult.SuccessfulDownloads)
                            {
                                using (var conn = utils.IntegrationManagerDatabase())
                                {
                                    var query = lookupSelect("INV", download.Key);
                                    var dataAd = new SqlDataAdapter(query, conn);
                                    var lookupTable = new DataTable();
                                    dataAd.Fill(lookupTable);

                                    if (lookupTable.Rows.Count == 0)
                                    {
                                        // A row missing at this point is created with the value
                                        // returned for the store rather than updated.
                                        InsertLookupRecord("INV", download.Key, string.Empty, download.Value, string.Empty);
                                    }
                                    else if (lookupTable.Rows.Count == 1)
                                    {
                                        // Writes the value returned for this store into FLD01 as
                                        // the next starting number, with a success result and
                                        // message.
                                        UpdateLookupRecord("Success", download.Value, "Invoices downloaded.", "INV", download.Key);
                                    }
                                    else
                                    {
                                        throw new Exception(string.Format("There were more than 1 records in Lookup Table where LOOKUPID = '{0}' and LKUPKEY = '{1}'", LOOKUPID, string.Format("{0}-INV-{1}", _systemId, download.Key)));
                                    }
                                }
                            }
                        }
                        break;

                    case "Shipment":
                        // Same per-store LOOKUP read as for invoices, under the SHIP type so the
                        // numbers are kept apart.
                        foreach (var store_id in storeIdList)
                        {
                            using (var conn = utils.IntegrationManagerDatabase())
                            {
                                var query = lookupSelect("SHIP", store_id);
                                var nextStartingVal = "1";

                                var dataAd = new SqlDataAdapter(query, conn);
                                var lookupTable = new DataTable();
                                dataAd.Fill(lookupTable);

                                if (lookupTable.Rows.Count == 0)
                                {
                                    storeIncOrderList.Add(new KeyValuePair<string, string>(store_id, nextStartingVal));
                                    InsertLookupRecord("SHIP", store_id, string.Empty, nextStartingVal, string.Empty);
                                }
                                else if (lookupTable.Rows.Count == 1)
                                {
                                    nextStartingVal = lookupTable.Rows[0]["FLD01"].ToString().Trim();
                                    storeIncOrderList.Add(new KeyValuePair<string, string>(store_id, nextStartingVal));

                                    UpdateLookupRecordDateTime("SHIP", store_id);
                                }
                                else
                                {
                                    throw new Exception(string.Format("There were more than 1 records in Lookup Table where LOOKUPID = '{0}' and LKUPKEY = '{1}'", LOOKUPID, string.Format("{0}-SHIP-{1}", _systemId, store_id)));
                                }
                            }
                        }

                        // Only after every store's starting number is known is the shipment
                        // download made.
                        downloadResult = _client.XmlDocumentShipments(storeIncOrderList, _readerOption2);
                        xmlResult = downloadResult.Xml;

                        // Stores missing from SuccessfulDownloads keep their stored number.
                        if (downloadResult.SuccessfulDownloads.Count > 0)
                        {
                            foreach (var download in downloadResult.SuccessfulDownloads)
                            {
                                using (var conn = utils.IntegrationManagerDatabase())
                                {
                                    var query = lookupSelect("SHIP", download.Key);
                                    var dataAd = new SqlDataAdapter(query, conn);
                                    var lookupTable = new DataTable();
                                    dataAd.Fill(lookupTable);

                                    if (lookupTable.Rows.Count == 0)
                                    {
                                        InsertLookupRecord("SHIP", download.Key, string.Empty, download.Value, string.Empty);
                                    }
                                    else if (lookupTable.Rows.Count == 1)
                                    {
                                        UpdateLookupRecord("Success", download.Value, "Shipments downloaded.", "SHIP", download.Key);
                                    }
                                    else
                                    {
                                        throw new Exception(string.Format("There were more than 1 records in Lookup Table where LOOKUPID = '{0}' and LKUPKEY = '{1}'", LOOKUPID, string.Format("{0}-SHIP-{1}", _systemId, download.Key)));
                                    }
                                }
                            }
                        }
                        break;

                    case "CreditMemo":
                        // Same per-store LOOKUP read as for invoices, under the CRM type, with
                        // extra trace lines.
                        foreach (var store_id in storeIdList)
                        {
                            using (var conn = utils.IntegrationManagerDatabase())
                            {
                                var query = lookupSelect("CRM", store_id);
                                var nextStartingVal = "1";

                                var dataAd = new SqlDataAdapter(query, conn);
                                var lookupTable = new DataTable();
                                dataAd.Fill(lookupTable);

                                if (lookupTable.Rows.Count == 0)
                                {
                                    TraceWriter.Write("SELECT found 0 rows.  Creating INSERT.");
                                    storeIncOrderList.Add(new KeyValuePair<string, string>(store_id, nextStartingVal));
                                    InsertLookupRecord("CRM", store_id, string.Empty, nextStartingVal, string.Empty);
                                }
                                else if (lookupTable.Rows.Count == 1)
                                {
                                    TraceWriter.Write("SELECT found 1 row.  Creating UPDATE.");
                                    nextStartingVal = lookupTable.Rows[0]["FLD01"].ToString().Trim();
                                    TraceWriter.Write("NextStaringVal found: {0}.", nextStartingVal);
                                    storeIncOrderList.Add(new KeyValuePair<string, string>(store_id, nextStartingVal));

                                    UpdateLookupRecordDateTime("CRM", store_id);
                                }
                                else
                                {
                                    TraceWriter.Write("SELECT found more than 1 row.  ERROR.");
                                    throw new Exception(string.Format("There were more than 1 records in Lookup Table where LOOKUPID = '{0}' and LKUPKEY = '{1}'", LOOKUPID, string.Format("{0}-CRM-{1}", _systemId, store_id)));
                                }
                            }
                        }

                        // The credit memo download gets one pair per store built from the LOOKUP
                        // rows above.
                        downloadResult = _client.XmlDocumentCreditMemos(storeIncOrderList, _readerOption2);
                        xmlResult = downloadResult.Xml;

                        // As with invoices and shipments, only successful stores get a new FLD01
                        // written back.
                        if (downloadResult.SuccessfulDownloads.Count > 0)
                        {
                            foreach (var download in downloadResult.SuccessfulDownloads)
                            {
                                using (var conn = utils.IntegrationManagerDatabase())
                                {
                                    var query = lookupSelect("CRM", download.Key);
                                    var dataAd = new SqlDataAdapter(query, conn);
                                    var lookupTable = new DataTable();
                                    dataAd.Fill(lookupTable);

                                    if (lookupTable.Rows.Count == 0)
                                    {
                                        TraceWriter.Write("SELECT found 0 rows.  Creating INSERT.");
                                        InsertLookupRecord("CRM", download.Key, string.Empty, download.Value, string.Empty);
                                    }
                                    else if (lookupTable.Rows.Count == 1)
                                    {
                                        TraceWriter.Write("SELECT found 1 row.  Creating UPDATE.");
                                        UpdateLookupRecord("Success", download.Value, "Credit Memos downloaded.", "CRM", download.Key);
                                    }
                                    else
                                    {
                                        TraceWriter.Write("SELECT found more than 1 row.  ERROR.");
                                        throw new Exception(string.Format("There were more than 1 records in Lookup Table where LOOKUPID = '{0}' and LKUPKEY = '{1}'", LOOKUPID, string.Format("{0}-CRM-{1}", _systemId, download.Key)));
                                    }
                                }
                            }
                        }
                        break;
                }
            }

            // An import type matching no case leaves xmlResult empty, and LoadXml then throws, so
            // no state is pushed.
            _data.LoadXml(xmlResult);
            // If the document has no root Records node the pushed state is empty and the reader
            // shows no records.
            PushReaderState(_data.SelectSingleNode("/Records"));
        }

        /// <summary>
        /// All six values are read up front because OpenDataDocument uses them as plain fields.
        /// </summary>
        private void GetReaderOptions(TransformDefinition transformDef)
        {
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

        #region --- DB and XML Connections
        /// <summary>
        /// Initiates a connection to the Store or Magento Core.
        /// </summary>
        /// <param name="system">the database connector</param>
        private void Connect(SystemConnectorDTO system)
        {
            // Must succeed before OpenDataDocument, which calls the same client for store ids and
            // downloads.
            _client.ConnectToMagento(system);
        }
        #endregion

        #region --- Integration Manager Database LOOKUP table functions
        /// <summary>
        /// Doubles each single quote so a value ends inside its SQL string literal, e.g. O'Neil
        /// becomes O''Neil; null stays null.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        private string lookupSelect(string type, string store_id)
        {
            // The key joins system id, type and store with dashes, e.g. system MAG1, type INV,
            // store 2 gives LKUPKEY 'MAG1-INV-2'.
            var query = string.Format("SELECT * FROM LOOKUP WHERE LOOKUPID = '{0}' AND LKUPKEY = '{1}-{2}-{3}'", LOOKUPID, EscapeSql(_systemId), EscapeSql(type), EscapeSql(store_id));
            TraceWriter.Write("QUERY: {0}", query);
            return query;
        }
        /// <summary>
        /// Formats the int store id as text and uses the string overload, so both build the same
        /// key.
        /// </summary>
        private string lookupSelect(string type, int store_id)
        {
            return lookupSelect(type, string.Format("{0}", store_id));
        }

        /// <summary>
        /// Formats the int store id and starting number as text and passes them to the string
        /// overload.
        /// </summary>
        private void InsertLookupRecord(string type, int store_id, string result, int nextStartingVal, string message)
        {
            InsertLookupRecord(type, string.Format("{0}", store_id), result, string.Format("{0}", nextStartingVal), message);
        }

        private void InsertLookupRecord(string type, string store_id, string result, string nextStartingVal, string message)
        {
            var typeDescription = string.Empty;
            // Only INV, SHIP and CRM have descriptions; any other type gives an empty one, e.g. "
            // - Store 2".
            switch (type)
            {
                case "INV":
                    typeDescription = "Invoice";
                    break;
                case "SHIP":
                    typeDescription = "Shipment";
                    break;
                case "CRM":
                    typeDescription = "Credit Memo";
                    break;
            }

            // The new row gets FLD01 as the starting number, FLD02 as the current UTC time and
            // FLD03 as the message.
            InsertLookupRecord(
                LOOKUPID,
                string.Format("{0}-{1}-{2}", _systemId, type, store_id),
                result,
                string.Format("{0} - Store {1}", typeDescription, store_id),
                nextStartingVal,
                DateTime.UtcNow.ToString(),
                message);
        }

        private void InsertLookupRecord(string pLOOKUPID, string pLKUPKEY, string pLKUPRESULT, string pLKUPDESC, string pFLD01, string pFLD02, string pFLD03)
        {
            var sb = new System.Text.StringBuilder();
            // Every one of the twenty FLD columns is named; FLD04 to FLD20 are written as empty
            // strings.
            sb.AppendFormat("INSERT INTO LOOKUP(LOOKUPID, LKUPKEY, LKUPRESULT, LKUPDESC, FLD01, FLD02, FLD03, FLD04, FLD05, FLD06, FLD07, FLD08, FLD09, FLD10, FLD11, FLD12, FLD13, FLD14, FLD15, FLD16, FLD17, FLD18, FLD19, FLD20) ");
            sb.AppendFormat("VALUES ('{0}', '{1}', '{2}', '{3}', '{4}', '{5}', '{6}', '', '', '', '', '', '', '', '', '', '', '', '', '', '', '', '', '')", EscapeSql(pLOOKUPID), EscapeSql(pLKUPKEY), EscapeSql(pLKUPRESULT), EscapeSql(pLKUPDESC), EscapeSql(pFLD01), EscapeSql(pFLD02), EscapeSql(pFLD03));

            TraceWriter.Write("INSERT: {0}", sb.ToString());
            Execute(sb.ToString());
        }

        /// <summary>
        /// Changes only the timestamp in FLD02 and leaves the starting number in FLD01 as it was.
        /// </summary>
        private void UpdateLookupRecordDateTime(string type, string store_id)
        {
            var query = string.Format("UPDATE LOOKUP SET FLD02 = '{0}' WHERE LOOKUPID = '{1}' AND LKUPKEY = '{2}-{3}-{4}'", EscapeSql(DateTime.UtcNow.ToString()), LOOKUPID, EscapeSql(_systemId), EscapeSql(type), EscapeSql(store_id));
            TraceWriter.Write("UPDATE: {0}", query);
            Execute(query);
        }

        /// <summary>
        /// Formats the int number and store id as text and passes them to the string overload.
        /// </summary>
        private void UpdateLookupRecord(string pLKUPRESULT, int pLastNumber, string pMessage, string pType, int pStore_id)
        {
            UpdateLookupRecord(pLKUPRESULT, string.Format("{0}", pLastNumber), pMessage, pType, string.Format("{0}", pStore_id));
        }

        private void UpdateLookupRecord(string pLKUPRESULT, string pLastNumber, string pMessage, string pType, string pStore_id)
        {
            // Sets result, next starting number, UTC timestamp and message in one statement for
            // the row keyed by system, type and store.
            var query = string.Format("UPDATE LOOKUP SET LKUPRESULT = '{0}', FLD01 = '{1}', FLD02 = '{2}', FLD03 = '{3}' WHERE LOOKUPID = '{4}' AND LKUPKEY = '{5}-{6}-{7}'", EscapeSql(pLKUPRESULT), EscapeSql(pLastNumber), EscapeSql(DateTime.UtcNow.ToString()), EscapeSql(pMessage), LOOKUPID, EscapeSql(_systemId), EscapeSql(pType), EscapeSql(pStore_id));
            TraceWriter.Write("UPDATE: {0}", query);
            Execute(query);
        }

        /// <summary>
        /// Every LOOKUP insert and update passes through here, so each statement is traced before
        /// it runs.
        /// </summary>
        private void Execute(string query)
        {
            TraceWriter.Write("ExecuteQuery: {0}", query);
            try
            {
                RealisableDataUtils.ExecuteCommand(query);
            }
            catch (Exception ex)
            {
                TraceWriter.WriteError(ex.Message);
                // The error is logged and rethrown unchanged, so a failed write stops the pull.
                throw;
            }
        }
        #endregion


        /// <summary>
        /// Build an StoreIdIncrementIdList based on the parameters given.
        /// </summary>
        /// <param name="store_ids">List of Store_IDs</param>
        /// <returns></returns>
        private List<KeyValuePair<string, string>> BuildStoreIdIncrementIdList(List<string> store_ids)
        {
            TraceWriter.Write("BuildStoreIdIncrementIdList({0})", string.Join("| ", store_ids.ToArray()));
            var returnval = new List<KeyValuePair<string, string>>();

            if (store_ids.Count == 0)
            {
                TraceWriter.Write("No store_ids set.  Not filtering by store_id or increment_id.");
                // An empty list gives one pair of empty strings, meaning no store or increment
                // filter.
                returnval.Add(new KeyValuePair<string, string>(string.Empty, string.Empty));
            }
            else if (store_ids.Count == 1)
            {
                TraceWriter.Write("Single store_id / increment_id record: [{0}] - [{1}]", store_ids[0], _readerOption3);
                // One store, e.g. ["3"] with Option3 "100000050", gives the single pair ("3",
                // "100000050").
                returnval.Add(new KeyValuePair<string, string>(store_ids[0], _readerOption3));
            }
            else
            {
                TraceWriter.Write("Multiple store_ids found.  Not filtering by increment_id, only store_id.");
                foreach (var store in store_ids)
                {
                    TraceWriter.Write("Adding store_id [{0}].", store);
                    // Several stores, e.g. ["0","1","2"], give three pairs each with an empty
                    // increment id.
                    returnval.Add(new KeyValuePair<string, string>(store, string.Empty));
                }
            }

            return returnval;
        }
    }
}
