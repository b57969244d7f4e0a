/*
 * Supplies a Magento pull connector with its logo, reader options, permitted imports and field
 * metadata, and fetches that metadata from the remote system as XML. Assigning settings for a new
 * system, or validating reader options, resets the per-record description flags and calls
 * UpdateMetaDocument, which opens a Client, requests metadata built from the custom header and
 * detail field lists, always disconnects, and then parses the reply. ImportType should be set only
 * after metadata has loaded, because it indexes the current document.
 */
using System.Collections.Generic;
using Realisable.Connectors;
using Realisable.JobDefinition;
using Realisable.Utils;
using Realisable.Utils.DTO;
using System;
using System.Drawing;
using System.Xml;
using System.Linq;

namespace ObviNo.Connectors45.Magento
{
    public class PullMetaExtender : ICustomMetaExtender, ICustomReader
    {
        public PullMetaExtender()
        {
        }

        #region Implementation of ICustomMetaExtender

        public Bitmap ConnectorBitmap
        {
            get { return new Bitmap(ResourceHelper.GetEmbeddedResource("MageLogoPull.bmp", GetType().Assembly)); }
        }

        public SystemConnectorDTO ConnectorSettings
        {
            get { return _connectorSettings; }
            // The fetch runs only on the first assignment or when SystemId changes, so reassigning
            // the same system reuses the cached document.
            set
            {
                if (_connectorSettings == null || _connectorSettings.SystemId != value.SystemId)
                {
                    _connectorSettings = value;
                    // Flags are cleared because the new document's fields have no generated
                    // descriptions yet.
                    _updateFlag = new Dictionary<string, bool>();
                    try
                    {
                        UpdateMetaDocument();
                    }
                    catch
                    {
                        // Without settings, setting the same system again fetches again.
                        _connectorSettings = null;
                        throw;
                    }
                }
            }
        }

        public List<string> CustomFieldAttributes
        {
            get { return new List<string>(); }
        }

        public List<string> CustomRecordAttributes
        {
            get { return new List<string>(); }
        }

        public string ImportType
        {
            get { return _currentImportId; }
            // Fills each blank field description from its Id, at most once per import and record
            // pair, so descriptions set later are not overwritten when the same import is selected
            // again.
            set
            {
                _currentImportId = value;

                foreach (RecordAttributes attribute in _metaDocument[_currentImportId])
                {
                    // Key example: import "Orders" with record "Header" gives "Orders-Header".
                    string key = _currentImportId + "-" + attribute.Id;
                    if (!_updateFlag.ContainsKey(key) || !_updateFlag[key])
                    {
                        var fields = attribute.Fields;
                        foreach (var field in fields)
                        {
                            if (string.IsNullOrEmpty(field.Description))
                            {
                                field.Description = Helper.WordifyString(field.Id);
                            }
                        }
                        _updateFlag.Add(key, true);
                    }
                }
            }
        }

        public MetaDataDocument MetaDataDocument
        {
            get { return _metaDocument; }
        }

        public List<SystemImport> PermittedImports
        {
            get
            {
                if (_connectorSettings == null)
                {
                    throw new InvalidOperationException("SystemConnector has not been set.");
                }

                // Returns a new list built from the document's imports, so callers adding or
                // removing entries do not change the document.
                return new List<SystemImport>(_metaDocument);
            }
        }
        #endregion

        public string PrettifiedConnectorName(string language)
        {
            return "Magento";
        }

        public IList<ReaderOption> GetReaderOptions(string language)
        {
            // Option6 is listed before Option5, and ValidateSettings matches options by Id rather
            // than by position, so this order is harmless there.
            IList<ReaderOption> options = new List<ReaderOption>();

            options.Add(new ReaderOption("Option1", "Comma-Separated Order Status List (Defaults to 'pending') (Ignored if Records to Pull='1' and Starting Increment ID is specified.)"));
            options.Add(new ReaderOption("Option2", "Number of Records to Pull (Defaults to 'all')"));
            options.Add(new ReaderOption("Option3", "Starting Increment ID Number (Defaults to '1' if empty or if Store_ID list is blank)"));
            options.Add(new ReaderOption("Option4", "Comma-Separated Custom Header Field List"));
            options.Add(new ReaderOption("Option6", "Comma-Separated Custom Detail Field List"));
            options.Add(new ReaderOption("Option5", "Comma-Separated Store_ID List (Leave blank for 'all')"));

            return options;
        }

        /// <summary>
        /// Expects optionValues to line up index by index with options; only Option4 and Option6
        /// are stored, and the metadata is then fetched again so the custom fields appear in it.
        /// </summary>
        public void ValidateSettings(TransformDefinition transformDefinition, IList<ReaderOption> options, string[] optionValues)
        {
            for (int cnt = 0; cnt < options.Count; cnt++)
            {
                TraceWriter.Write(string.Format("Found option: {0} - value:{1}", cnt, optionValues[cnt]), "ValidateSettings");
                ReaderOption option = options[cnt];

                switch (option.Id)
                {
                    case "Option4":
                        // Example: "sku, weight" splits to "sku" and " weight", which the trim
                        // below turns into "sku" and "weight"; an empty value gives an empty
                        // array.
                        _customHeaderFields = optionValues[cnt].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        _customHeaderFields = _customHeaderFields.Select(sVal => sVal.Trim()).ToArray();
                        break;
                    case "Option6":
                        _customDetailFields = optionValues[cnt].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        _customDetailFields = _customDetailFields.Select(sVal => sVal.Trim()).ToArray();
                        break;
                }
            }
            // The flags are reset because the refetched document replaces every field.
            _updateFlag = new Dictionary<string, bool>();
            UpdateMetaDocument();
        }

        private void UpdateMetaDocument()
        {
            // Replaces _client with a new Client on every call, so no connection outlives one
            // fetch.
            OpenConnection(_connectorSettings);
            string xmlString;
            try
            {
                xmlString = _client.XmlDocumentPullMetaData(_customHeaderFields, _customDetailFields);
            }
            finally
            {
                // Disconnects whether or not the request throws.
                CloseConnection();
            }
            XmlDocument doc = new XmlDocument();
            // With no resolver, the parser does not fetch external DTDs or entities referenced by
            // the reply.
            doc.XmlResolver = null;
            doc.LoadXml(xmlString);
            _metaDocument = PullConnectorMetaGatherer.RetrieveMetaDocument(doc);
        }

        private void OpenConnection(SystemConnectorDTO system)
        {
            _client = new Client(system);
        }

        private void CloseConnection()
        {
            _client.DisconnectFromMagento();
        }

        private SystemConnectorDTO _connectorSettings;
        private MetaDataDocument _metaDocument;
        private string _currentImportId;
        private Dictionary<string, bool> _updateFlag = new Dictionary<string, bool>();
        private Client _client;
        /// <summary>
        /// Starts as empty arrays so the first metadata fetch can run before any options are
        /// validated.
        /// </summary>
        private string[] _customHeaderFields = new string[0];
        private string[] _customDetailFields = new string[0];
    }
}
