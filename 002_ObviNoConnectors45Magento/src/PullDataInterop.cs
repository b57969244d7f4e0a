/*
 * Pulls data from a Magento connection into an in-memory XML document and serves it to the
 * transform engine as a nested cursor over Records and Record nodes. Initialise must run first: it
 * connects the client, reads the reader options, then builds the XML for the requested import type
 * and pushes the root /Records node as the first cursor level. MoveChild pushes a level for a
 * named child Records element. MoveNext steps through that level's Record nodes, GetValues reads
 * Field values from the current record, and MoveParent pops back. Outside test mode, invoice,
 * shipment and credit-memo pulls keep a per-store starting value in the LOOKUP table, read before
 * the download and written back after it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Xml;
using Realisable.Data.Transform;
using Realisable.JobDefinition;
using Realisable.Resources;
using Realisable.Utils;
using Realisable.Utils.DTO;
using ObviNo.Tools;
using ObviNo.Connectors45.Magento.Structs.Order;

namespace ObviNo.Connectors45.Magento
{
    public class PullDataInterop : IReader, IDisposable
    {
        /// <summary>
        /// Magento client used both for the store id list and for every XML download; it must be
        /// connected in Initialise before any download.
        /// </summary>
        private Client _client = new Client();
        /// <summary>
        /// LOOKUPID column value shared by every lookup row this reader selects, inserts or
        /// updates; it goes into the SQL as is, without escaping.
        /// </summary>
        private const string LOOKUPID = "ECIMAG";
        /// <summary>
        /// Lookup key layout is system id, record type code (INV, SHIP or CRM) and store id; e.g.
        /// system S1, type INV, store 2 gives "S1-INV-2".
        /// </summary>
        private const string LOOKUP_KEY_FORMAT_STRING = "{0}-{1}-{2}";
        /// <summary>
        /// Placeholders are filled with string.Format; callers pass the key through EscapeSql
        /// first.
        /// </summary>
        private const string SELECT_FORMAT_STRING = "SELECT * FROM LOOKUP WHERE LOOKUPID = '{0}' AND LKUPKEY = '{1}'";
        /// <summary>
        /// LKUPRESULT takes the outcome text, FLD01 the next starting value, FLD02 a UTC timestamp
        /// and FLD03 a message.
        /// </summary>
        private const string UPDATE_FORMAT_STRING = "UPDATE LOOKUP SET LKUPRESULT = '{0}', FLD01 = '{1}', FLD02 = '{2}', FLD03 = '{3}' WHERE LOOKUPID = '{4}' AND LKUPKEY = '{5}'";
        /// <summary>
        /// Touches only the FLD02 timestamp, so the stored starting value in FLD01 is left as it
        /// was.
        /// </summary>
        private const string UPDATE_DATETIME_FORMAT_STRING = "UPDATE LOOKUP SET FLD02 = '{0}' WHERE LOOKUPID = '{1}' AND LKUPKEY = '{2}'";
        /// <summary>
        /// Only LKUPRESULT, LKUPDESC and FLD01 to FLD03 get values; FLD04 to FLD20 are written as
        /// empty strings.
        /// </summary>
        private const string INSERT_FORMAT_STRING = "INSERT INTO LOOKUP(LOOKUPID, LKUPKEY, LKUPRESULT, LKUPDESC, FLD01, FLD02, FLD03, FLD04, FLD05, FLD06, FLD07, FLD08, FLD09, FLD10, FLD11, FLD12, FLD13, FLD14, FLD15, FLD16, FLD17, FLD18, FLD19, FLD20) VALUES ('{0}', '{1}', '{2}', '{3}', '{4}', '{5}', '{6}', '', '', '', '', '', '', '', '', '', '', '', '', '', '', '', '', '')";

        /// <summary>
        /// Loaded once in OpenDataDocument; every node held by the cursor stack points into this
        /// document.
        /// </summary>
        private readonly XmlDocument _data = new XmlDocument();
        /// <summary>
        /// Cursor stack whose top entry is the level being read; MoveChild pushes a level and
        /// MoveParent pops it.
        /// </summary>
        private readonly Stack<ReaderPositionState> _readerState = new Stack<ReaderPositionState>();
        private string _systemId;
        private bool _testMode;
        /// <summary>
        /// Option1 holds comma-separated order statuses, Option2 a record limit, Option3 a starting
        /// increment value used when there is a single store, and Option5 comma-separated store
        /// ids.
        /// </summary>
        private string _readerOption1;
        private string _readerOption2;
        private string _readerOption3;
        private string _readerOption4;
        private string _readerOption5;
        private string _readerOption6;

        /// <summary>
        /// The order matters: OpenDataDocument needs the connected client and the option fields.
        /// The import id comes from the transform's transaction type option and picks which Magento
        /// data is pulled.
        /// </summary>
        public void Initialise(TransformDefinition transformDef, bool testMode, SystemConnectorDTO system)
        {
            var importId = transformDef.Options.GetProperty(GlobalResources.SYS_CONNECT_TRAN_TYPE_OPT);
            _systemId = system.SystemId;
            _testMode = testMode;
            Connect(system);
            GetReaderOptions(transformDef);
            OpenDataDocument(importId);
        }

        /// <summary>
        /// Returns one value per requested field id, in the same order, taken from the value
        /// attribute of the current record's Field child with a matching name. A field that is not
        /// present leaves null in its slot; e.g. ids [a, b] where only b exists gives [null, b's
        /// value]. It reads CurrentNode of the top level, so MoveNext must already have positioned
        /// that level on a record.
        /// </summary>
        public string[] GetValues(ref string[] fieldIds)
        {
            var node = _readerState.Peek().CurrentNode;
            var values = new string[fieldIds.Length];
            for (var k = 0; k < fieldIds.Length; ++k)
            {
                var fId = fieldIds[k];
                // The field id is placed between the XPath quotes as given.
                var field = node.SelectSingleNode("Field[@name='" + fId + "']");
                if (field != null)
                {
                    values[k] = field.Attributes["value"].Value;
                }
            }
            return values;
        }

        /// <summary>
        /// Pushes a level whether or not the named Records child exists, so every MoveChild needs a
        /// matching MoveParent whatever it returned. The return value only reports whether the
        /// child was found; for a missing child the pushed level is empty, so MoveNext returns
        /// false and RecordCount is 0.
        /// </summary>
        public bool MoveChild(string recordId)
        {
            var node = _readerState.Peek().CurrentNode.SelectSingleNode("Records[@name='" + recordId + "']");
            PushReaderState(node);
            return node != null;
        }

        public bool MoveNext()
        {
            // Positions start at -1, so the first MoveNext lands on record 0. An empty state has
            // null CurrentNodes and no records.
            var rps = _readerState.Peek();
            // Example: with 3 records and the position at 2, 3 > 3 fails, so the call returns
            // false and the position stays at 2.
            if (rps.CurrentNodes != null && rps.CurrentNodes.Count > rps.CurrentPosition + 1)
            {
                ++rps.CurrentPosition;
                rps.CurrentNode = rps.CurrentNodes[rps.CurrentPosition];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false only when the stack is already empty. Popping the root level leaves
        /// nothing for Peek, so GetValues, MoveNext and RecordCount then throw.
        /// </summary>
        public bool MoveParent()
        {
            if (_readerState.Count > 0)
            {
                _readerState.Pop();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Counts the Record nodes at the current level, not the ones still ahead of the cursor.
        /// </summary>
        public int RecordCount
        {
            get
            {
                var state = _readerState.Peek();
                if (state.CurrentNodes != null)
                {
                    return state.CurrentNodes.Count;
                }
                return 0;
            }
        }

        public string Source
        {
            get
            {
                return string.Empty;
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// A found node gives a level over its Record children, with CurrentId taken from its name
        /// attribute and the position set to -1. A null node pushes an empty state, so the stack
        /// depth still matches the MoveChild calls.
        /// </summary>
        private void PushReaderState(XmlNode node)
        {
            if (node != null)
            {
                var rps = new ReaderPositionState
                {
                    CurrentId = node.Attributes["name"].Value,
                    CurrentNodes = node.SelectNodes("Record"),
                    CurrentPosition = -1
                };
                _readerState.Push(rps);
            }
            else
            {
                _readerState.Push(new ReaderPositionState());
            }
        }

        /// <summary>
        /// Builds the XML for importId from the options and the store list, then loads it and makes
        /// /Records the root cursor level. In live mode the INV, SHIP and CRM lookup rows are read
        /// before the download and updated after it, so the next run resumes from the saved value.
        /// </summary>
        private void OpenDataDocument(string importId)
        {
            TraceWriter.Write(string.Format("PullDataInterop.OpenDataDocument({0})", importId));
            TraceWriter.Write(string.Format("TestMode: {0}", _testMode));

            string xmlData = string.Empty;
            string[] requestedOrderStatuses;
            int maxRecords;
            List<string> storeIdList = new List<string>();
            List<KeyValuePair<string, string>> storeIdAndStartingValuesList = new List<KeyValuePair<string, string>>();

            // A missing or non-numeric Option2 means no limit on the number of orders.
            if (!int.TryParse(_readerOption2, out maxRecords))
            {
                maxRecords = System.Int32.MaxValue;
            }
            // Entries are trimmed but empty ones are kept; e.g. "1, 2" gives ["1", "2"].
            if (_readerOption5 != "")
            {
                storeIdList = _readerOption5.Split(',').Select(o => o.Trim()).ToList();
            }
            // With no store ids configured, the list becomes "0" followed by every store id the
            // client returns, so it is never empty from here on.
            if (storeIdList.Count == 0)
            {
                storeIdList.Add("0");
                storeIdList.AddRange(_client.GetStoreIdList());
            }

            // Empty entries are dropped before trimming; e.g. "pending,,complete" gives [pending,
            // complete].
            requestedOrderStatuses = _readerOption1.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(val => val.Trim())
                .ToArray();

            // Test mode uses Option3 through BuildStoreIdIncrementIdList for every type and never
            // reads or writes the LOOKUP table. It also caps the two item-sync downloads at 32
            // instead of Int32.MaxValue.
            if (_testMode)
            {
                storeIdAndStartingValuesList = BuildStoreIdIncrementIdList(storeIdList);
                switch (importId)
                {
                    case "Customer":
                        xmlData = _client.XmlDocumentCustomers(storeIdAndStartingValuesList);
                        break;
                    case "Order":
                        xmlData = _client.XmlDocumentOrder(requestedOrderStatuses, storeIdAndStartingValuesList, maxRecords);
                        break;
                    case "Item":
                        xmlData = _client.XmlDocumentItems();
                        break;
                    case "Invoice":
                        XmlResult invoiceResult = _client.XmlDocumentInvoices(storeIdAndStartingValuesList, _readerOption2);
                        xmlData = invoiceResult.Xml;
                        break;
                    case "Shipment":
                        XmlResult shipmentResult = _client.XmlDocumentShipments(storeIdAndStartingValuesList, _readerOption2);
                        xmlData = shipmentResult.Xml;
                        break;
                    case "CreditMemo":
                        XmlResult creditMemoResult = _client.XmlDocumentCreditMemos(storeIdAndStartingValuesList, _readerOption2);
                        xmlData = creditMemoResult.Xml;
                        break;
                    case "RAPIDWebSyncItemMaster":
                        xmlData = _client.XmlDocumentMasterItemDownload(32);
                        break;
                    case "RAPIDWebSyncItemCategory":
                        xmlData = _client.XmlDocumentCategoryItemDownload(32);
                        break;
                }
            } else
            {
                // Customer, Order, Item and the item-sync types build the store list the same way
                // as test mode. Invoice, Shipment and CreditMemo instead take one starting value
                // per store from the LOOKUP table.
                var utils = new RealisableDataUtils();
                switch (importId)
                {
                    case "Customer":
                        storeIdAndStartingValuesList = BuildStoreIdIncrementIdList(storeIdList);
                        xmlData = _client.XmlDocumentCustomers(storeIdAndStartingValuesList);
                        break;
                    case "Order":
                        storeIdAndStartingValuesList = BuildStoreIdIncrementIdList(storeIdList);
                        xmlData = _client.XmlDocumentOrder(requestedOrderStatuses, storeIdAndStartingValuesList, maxRecords);
                        break;
                    case "Item":
                        storeIdAndStartingValuesList = BuildStoreIdIncrementIdList(storeIdList);
                        xmlData = _client.XmlDocumentItems();
                        break;
                    case "RAPIDWebSyncItemMaster":
                        storeIdAndStartingValuesList = BuildStoreIdIncrementIdList(storeIdList);
                        xmlData = _client.XmlDocumentMasterItemDownload(System.Int32.MaxValue);
                        break;
                    case "RAPIDWebSyncItemCategory":
                        storeIdAndStartingValuesList = BuildStoreIdIncrementIdList(storeIdList);
                        xmlData = _client.XmlDocumentCategoryItemDownload(System.Int32.MaxValue);
                        break;
                    case "Invoice":
                        // For each store: with no lookup row, start at "1" and create the row;
                        // with one row, resume from its FLD01 and refresh its timestamp; with more
                        // than one, throw and stop the whole pull. Each store opens its own
                        // connection, which the using block closes.
                        foreach (string storeId in storeIdList)
                        {
                            using (var conn = utils.IntegrationManagerDatabase())
                            {
                                string query = LookupSelect("INV", storeId);
                                string startingValue = "1";
                                var lkup = new DataTable();
                                var rowCount = new SqlDataAdapter(query, conn).Fill(lkup);
                                if (lkup.Rows.Count == 0)
                                {
                                    storeIdAndStartingValuesList.Add(new KeyValuePair<string, string>(storeId, startingValue));
                                    InsertLookupRecord("INV", storeId, "", startingValue, "");
                                }
                                else if (lkup.Rows.Count == 1)
                                {
                                    // FLD01 holds the value saved after the last successful
                                    // invoice download for this store.
                                    startingValue = lkup.Rows[0]["FLD01"].ToString().Trim();
                                    storeIdAndStartingValuesList.Add(new KeyValuePair<string, string>(storeId, startingValue));
                                    UpdateLookupRecordDateTime("INV", storeId);
                                }
                                else
                                {
                                    throw new Exception(String.Format("There were more than 1 records in Lookup Table where LOOKUPID = 'ECIMAG' and LKUPKEY = '{0}-INV-{1}'", _systemId, storeId));
                                }
                            }
                        }
                        // Option2 is passed as raw text. The result carries the XML plus a map
                        // from store id to the value to save in FLD01.
                        XmlResult invoiceResult = _client.XmlDocumentInvoices(storeIdAndStartingValuesList, _readerOption2);
                        xmlData = invoiceResult.Xml;
                        // Each store in SuccessfulDownloads gets FLD01 set to the returned value
                        // and result Success; a row that is missing by now is inserted instead.
                        // Stores not in the map keep their old FLD01, so the next run starts from
                        // the same value.
                        if (invoiceResult.SuccessfulDownloads.Count > 0)
                        {
                            foreach (var dictionaryItem in invoiceResult.SuccessfulDownloads)
                            {
                                using (var conn = utils.IntegrationManagerDatabase())
                                {
                                    string query = LookupSelect("INV", dictionaryItem.Key);
                                    var lkup = new DataTable();
                                    var rowCount = new SqlDataAdapter(query, conn).Fill(lkup);
                                    if (lkup.Rows.Count == 0)
                                    {
                                        InsertLookupRecord("INV", dictionaryItem.Key, "", dictionaryItem.Value, "");
                                    }
                                    else if (lkup.Rows.Count == 1)
                                    {
                                        UpdateLookupRecord("Success", dictionaryItem.Value, "Invoices downloaded.", "INV", dictionaryItem.Key);
                                    }
                                    else
                                    {
                                        throw new Exception(String.Format("There were more than 1 records in Lookup Table where LOOKUPID = 'ECIMAG' and LKUPKEY = '{0}-INV-{1}'", _systemId, dictionaryItem.Key));
                                    }
                                }
                            }
                        }
                        break;
                    case "Shipment":
                        // Same lookup handling as Invoice, keyed with type SHIP.
                        foreach (string storeId in storeIdList)
                        {
                            using (var conn = utils.IntegrationManagerDatabase())
                            {
                                string query = LookupSelect("SHIP", storeId);
                                string startingValue = "1";
                                var lkup = new DataTable();
                                var rowCount = new SqlDataAdapter(query, conn).Fill(lkup);
                                if (lkup.Rows.Count == 0)
                                {
                                    storeIdAndStartingValuesList.Add(new KeyValuePair<string, string>(storeId, startingValue));
                                    InsertLookupRecord("SHIP", storeId, "", startingValue, "");
                                }
                                else if (lkup.Rows.Count == 1)
                                {
                                    startingValue = lkup.Rows[0]["FLD01"].ToString().Trim();
                                    storeIdAndStartingValuesList.Add(new KeyValuePair<string, string>(storeId, startingValue));
                                    UpdateLookupRecordDateTime("SHIP", storeId);
                                }
                                else
                                {
                                    throw new Exception(String.Format("There were more than 1 records in Lookup Table where LOOKUPID = 'ECIMAG' and LKUPKEY = '{0}-SHIP-{1}'", _systemId, storeId));
                                }
                            }
                        }
                        // As with invoices, the result pairs each successful store id with the
                        // value to save.
                        XmlResult shipmentResult = _client.XmlDocumentShipments(storeIdAndStartingValuesList, _readerOption2);
                        xmlData = shipmentResult.Xml;
                        if (shipmentResult.SuccessfulDownloads.Count > 0)
                        {
                            foreach (var dictionaryItem in shipmentResult.SuccessfulDownloads)
                            {
                                using (var conn = utils.IntegrationManagerDatabase())
                                {
                                    string query = LookupSelect("SHIP", dictionaryItem.Key);
                                    var lkup = new DataTable();
                                    var rowCount = new SqlDataAdapter(query, conn).Fill(lkup);
                                    if (lkup.Rows.Count == 0)
                                    {
                                        InsertLookupRecord("SHIP", dictionaryItem.Key, "", dictionaryItem.Value, "");
                                    }
                                    else if (lkup.Rows.Count == 1)
                                    {
                                        UpdateLookupRecord("Success", dictionaryItem.Value, "Shipments downloaded.", "SHIP", dictionaryItem.Key);
                                    }
                                    else
                                    {
                                        throw new Exception(String.Format("There were more than 1 records in Lookup Table where LOOKUPID = 'ECIMAG' and LKUPKEY = '{0}-SHIP-{1}'", _systemId, dictionaryItem.Key));
                                    }
                                }
                            }
                        }
                        break;
                    case "CreditMemo":
                        // Same lookup handling as Invoice, keyed with type CRM and with trace
                        // lines for each branch.
                        foreach (string storeId in storeIdList)
                        {
                            using (var conn = utils.IntegrationManagerDatabase())
                            {
                                string query = LookupSelect("CRM", storeId);
                                string startingValue = "1";
                                var lkup = new DataTable();
                                var rowCount = new SqlDataAdapter(query, conn).Fill(lkup);
                                if (lkup.Rows.Count == 0)
                                {
                                    TraceWriter.Write("SELECT found 0 rows.  Creating INSERT.");
                                    storeIdAndStartingValuesList.Add(new KeyValuePair<string, string>(storeId, startingValue));
                                    InsertLookupRecord("CRM", storeId, "", startingValue, "");
                                }
                                else if (lkup.Rows.Count == 1)
                                {
                                    TraceWriter.Write("SELECT found 1 row.  Creating UPDATE.");
                                    startingValue = lkup.Rows[0]["FLD01"].ToString().Trim();
                                    TraceWriter.Write(string.Format("NextStaringVal found: {0}.", startingValue));
                                    storeIdAndStartingValuesList.Add(new KeyValuePair<string, string>(storeId, startingValue));
                                    UpdateLookupRecordDateTime("CRM", storeId);
                                }
                                else
                                {
                                    TraceWriter.Write("SELECT found more than 1 row.  ERROR.");
                                    throw new Exception(String.Format("There were more than 1 records in Lookup Table where LOOKUPID = 'ECIMAG' and LKUPKEY = '{0}-CRM-{1}'", _systemId, storeId));
                                }
                            }
                        }
                        // Starting values gathered above are passed per store, with Option2 as raw
                        // text.
                        XmlResult creditMemoResult = _client.XmlDocumentCreditMemos(storeIdAndStartingValuesList, _readerOption2);
                        xmlData = creditMemoResult.Xml;
                        if (creditMemoResult.SuccessfulDownloads.Count > 0)
                        {
                            foreach (var dictionaryItem in creditMemoResult.SuccessfulDownloads)
                            {
                                using (var conn = utils.IntegrationManagerDatabase())
                                {
                                    string query = LookupSelect("CRM", dictionaryItem.Key);
                                    var lkup = new DataTable();
                                    var rowCount = new SqlDataAdapter(query, conn).Fill(lkup);
                                    if (lkup.Rows.Count == 0)
                                    {
                                        TraceWriter.Write("SELECT found 0 rows.  Creating INSERT.");
                                        InsertLookupRecord("CRM", dictionaryItem.Key, "", dictionaryItem.Value, "");
                                    }
                                    else if (lkup.Rows.Count == 1)
                                    {
                                        TraceWriter.Write("SELECT found 1 row.  Creating UPDATE.");
                                        UpdateLookupRecord("Success", dictionaryItem.Value, "Credit Memos downloaded.", "CRM", dictionaryItem.Key);
                                    }
                                    else
                                    {
                                        TraceWriter.Write("SELECT found more than 1 row.  ERROR.");
                                        throw new Exception(String.Format("There were more than 1 records in Lookup Table where LOOKUPID = 'ECIMAG' and LKUPKEY = '{0}-CRM-{1}'", _systemId, dictionaryItem.Key));
                                    }
                                }
                            }
                        }
                        break;
                }
            }

            // A null resolver stops LoadXml from resolving external resources referenced by the
            // downloaded XML.
            _data.XmlResolver = null;
            // When importId matches no case, xmlData is still empty, and LoadXml throws on an
            // empty string.
            _data.LoadXml(xmlData);
            // If the document has no root Records element, an empty level is pushed and MoveNext
            // returns false straight away.
            PushReaderState(_data.SelectSingleNode("/Records"));
        }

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

        private void Connect(SystemConnectorDTO system)
        {
            _client.ConnectToMagento(system);
        }

        /// <summary>
        /// The string and int overloads build the same query; the key is quote-escaped before it
        /// goes into the SQL.
        /// </summary>
        private string LookupSelect(string type, string storeId)
        {
            var query = string.Format(SELECT_FORMAT_STRING, LOOKUPID, EscapeSql(BuildLookupKey(type, storeId)));
            TraceWriter.Write(string.Format("QUERY: {0}", query));
            return query;
        }

        private string LookupSelect(string type, int storeId)
        {
            var query = string.Format(SELECT_FORMAT_STRING, LOOKUPID, EscapeSql(BuildLookupKey(type, storeId)));
            TraceWriter.Write(string.Format("QUERY: {0}", query));
            return query;
        }

        /// <summary>
        /// Converts both numbers to text and uses the string overload.
        /// </summary>
        private void InsertLookupRecord(string type, int store_id, string result, int nextStartingVal, string message)
        {
            InsertLookupRecord(type, string.Format("{0}", store_id), result, string.Format("{0}", nextStartingVal), message);
        }

        /// <summary>
        /// Maps the type code to the text used in LKUPDESC; e.g. INV with store 2 gives "Invoice -
        /// Store 2", and an unknown code gives " - Store 2". The starting value goes to FLD01, the
        /// current UTC time as text to FLD02, and the message to FLD03.
        /// </summary>
        private void InsertLookupRecord(string type, string storeId, string result, string nextStartingVal, string message)
        {
            string typeDescription = string.Empty;
            switch (type)
            {
                // Invoice
                case "INV":
                    typeDescription = "Invoice";
                    break;
                // Shipment
                case "SHIP":
                    typeDescription = "Shipment";
                    break;
                // Credit Memo
                case "CRM":
                    typeDescription = "Credit Memo";
                    break;
            }
            InsertLookupRecord(BuildLookupKey(type, storeId), result, string.Format("{0} - Store {1}", typeDescription, storeId), nextStartingVal, DateTime.UtcNow.ToString(), message);
        }

        /// <summary>
        /// Every caller-supplied value is quote-escaped before formatting, and the statement runs
        /// at once through Execute.
        /// </summary>
        private void InsertLookupRecord(string lookupKey, string result, string desc, string fld1, string fld2, string fld3)
        {
            var query = string.Format(INSERT_FORMAT_STRING, LOOKUPID, EscapeSql(lookupKey), EscapeSql(result), EscapeSql(desc), EscapeSql(fld1), EscapeSql(fld2), EscapeSql(fld3));
            TraceWriter.Write(string.Format("INSERT: {0}", query));
            Execute(query);
        }

        private void UpdateLookupRecordDateTime(string type, string storeId)
        {
            string query = string.Format(UPDATE_DATETIME_FORMAT_STRING, DateTime.UtcNow.ToString(), LOOKUPID, EscapeSql(BuildLookupKey(type, storeId)));
            TraceWriter.Write(string.Format("UPDATE: {0}", query));
            Execute(query);
        }

        /// <summary>
        /// lastNumber is an int and is formatted directly, so it needs no escaping.
        /// </summary>
        private void UpdateLookupRecord(string result, int lastNumber, string message, string type, int storeId)
        {
            var query = string.Format(UPDATE_FORMAT_STRING, EscapeSql(result), lastNumber, DateTime.UtcNow.ToString(), EscapeSql(message), LOOKUPID, EscapeSql(BuildLookupKey(type, storeId)));
            TraceWriter.Write(string.Format("UPDATE: {0}", query));
            Execute(query);
        }

        /// <summary>
        /// Records a successful download: the outcome in LKUPRESULT, the new starting value in
        /// FLD01, the current UTC time in FLD02 and the message in FLD03.
        /// </summary>
        private void UpdateLookupRecord(string result, string lastNumber, string message, string type, string storeId)
        {
            var query = string.Format(UPDATE_FORMAT_STRING, EscapeSql(result), EscapeSql(lastNumber), DateTime.UtcNow.ToString(), EscapeSql(message), LOOKUPID, EscapeSql(BuildLookupKey(type, storeId)));
            TraceWriter.Write(string.Format("UPDATE: {0}", query));
            Execute(query);
        }

        /// <summary>
        /// Pairs store ids with starting increment values. No ids gives one blank pair, so nothing
        /// is filtered. Exactly one id pairs that store with Option3. Several ids each get an empty
        /// value, so Option3 is ignored. Example: ["1"] with Option3 "500" gives [(1, 500)]; ["0",
        /// "1"] gives [(0, ""), (1, "")].
        /// </summary>
        private List<KeyValuePair<string, string>> BuildStoreIdIncrementIdList(List<string> storeIds)
        {
            TraceWriter.Write(string.Format("BuildStoreIdIncrementIdList({0})", string.Join("| ", storeIds.ToArray())));
            List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
            if (storeIds.Count == 0)
            {
                TraceWriter.Write("No store_ids set.  Not filtering by store_id or increment_id.");
                values.Add(new KeyValuePair<string, string>("", ""));
            }
            else if (storeIds.Count == 1)
            {
                TraceWriter.Write(string.Format("Single store_id / increment_id record: [{0}] - [{1}]", storeIds[0], _readerOption3));
                values.Add(new KeyValuePair<string, string>(storeIds[0], _readerOption3));
            }
            else
            {
                TraceWriter.Write("Multiple store_ids found.  Not filtering by increment_id, only store_id.");
                foreach (string storeId in storeIds)
                {
                    TraceWriter.Write(string.Format("Adding store_id [{0}].", storeId));
                    values.Add(new KeyValuePair<string, string>(storeId, ""));
                }
            }
            return values;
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
        /// Doubles each single quote so the value stays inside its SQL string literal; e.g. O'Neil
        /// becomes O''Neil. Null stays null, which string.Format writes as an empty string.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Logs the statement, and on failure logs the error message and rethrows with the original
        /// stack trace.
        /// </summary>
        private static void Execute(string query)
        {
            TraceWriter.Write(string.Format("ExecuteQuery: {0}", query));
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
    }
}
