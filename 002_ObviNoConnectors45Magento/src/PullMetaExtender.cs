/*
 * Supplies metadata and reader options for a Magento order-pull connector. Setting
 * ConnectorSettings to a new system connects through the shared Client, fetches an XML document
 * source with no custom fields, and turns it into a MetaDataDocument. ValidateSettings fetches
 * again, this time passing the custom header and detail field lists parsed from the reader
 * options. Setting ImportType fills in blank field descriptions for each record of that import,
 * and _updateFlag ensures each record is processed only once per document. ConnectorSettings must
 * be set before ImportType, PermittedImports or ValidateSettings are used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Realisable.Utils;
using System.Drawing;
using Realisable.Connectors;
using Realisable.JobDefinition;
using System.Xml;
using System.Reflection;
using Realisable.Utils.DTO;
using System.ComponentModel;


namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    ///  A utility class used to configure and expose meta data (e.g.column/field names) for a specific <see cref="Realisable.Utils.DTO.SystemConnectorDTO"/>
    /// </summary>
    public class PullMetaExtender : ICustomMetaExtender, ICustomReader
    {
        /// <summary>
        /// Keys join the import id and record id with a hyphen, so import "A" and record "B" give
        /// "A-B"; true means that record's blank descriptions are already filled.
        /// </summary>
        private Dictionary<string, bool> _updateFlag = new Dictionary<string, bool>();

        private Realisable.Utils.DTO.SystemConnectorDTO _connectorSettings;
        private MetaDataDocument _metaDocument;
        private string _currentImportId;

        /// <summary>
        /// Both arrays stay null until ValidateSettings finds Option4 or Option6, and they are
        /// passed to the client as they stand.
        /// </summary>
        private string[] _customHeaderFields;
        private string[] _customDetailFields;

        /// <summary>
        /// One client serves every fetch; each fetch opens the connection before it starts and
        /// closes it afterwards.
        /// </summary>
        private Client _client = new Client();

        public Bitmap ConnectorBitmap
        {
            get
            {
                // Each read builds a new Bitmap from the assembly's embedded logo resource.
                return new Bitmap(Realisable.Utils.ResourceHelper.GetEmbeddedResource("MageLogoPull.bmp", this.GetType().Assembly));
            }
        }

        public Realisable.Utils.DTO.SystemConnectorDTO ConnectorSettings
        {
            get { return _connectorSettings; }
            set
            {
                // The metadata is reloaded only on the first set or when SystemId changes, so
                // setting the same system again keeps the cached document and its filled
                // descriptions.
                if (_connectorSettings == null || _connectorSettings.SystemId != value.SystemId)
                {
                    //reset the update flag for the new connector settings
                    _updateFlag = new Dictionary<string, bool>();

                    OpenConnection(value);
                    string xmlResult;
                    try
                    {
                        // Empty arrays request the document without any custom header or detail
                        // fields.
                        xmlResult = _client.XmlDocumentSource(new string[0], new string[0]);
                    }
                    finally
                    {
                        CloseConnection();
                    }
                    XmlDocument xDoc = new XmlDocument();
                    // With no resolver, external entities or DTDs referenced by the returned XML
                    // are not fetched while it loads.
                    xDoc.XmlResolver = null;
                    xDoc.LoadXml(xmlResult);
                    _metaDocument = PullConnectorMetaGatherer.RetrieveMetaDocument(xDoc);
                    // The settings are kept only once their metadata has loaded, so a failed load
                    // is tried again when the same system is set again.
                    _connectorSettings = value;
                }
            }
        }

        public List<string> CustomFieldAttributes
        {
            get { return new List<string> {}; }
        }

        public List<string> CustomRecordAttributes
        {
            get { return new List<string> {}; }
        }

        public string ImportType
        {
            get 
            {
                return _currentImportId; 
            }
            set 
            {
                
                _currentImportId = value;
                // Indexing by the import id needs _metaDocument to be loaded, which happens when
                // ConnectorSettings is set.
                foreach (RecordAttributes attribute in _metaDocument[_currentImportId])
                {
                    string key = _currentImportId + "-" + attribute.Id;
                    //if this record is not in the list, or not already updated
                    if (!_updateFlag.ContainsKey(key) || _updateFlag[key] == false)
                    {
                        foreach (FieldAttributes field in attribute.Fields)
                        {
                            // Only null or empty descriptions are replaced, so descriptions
                            // already present in the metadata are kept.
                            if (String.IsNullOrEmpty(field.Description))
                            {
                                field.Description = Helper.WordifyString(field.Id);
                            }
                        }
                        //add the record id, and mark it as updated.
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
                // Throws instead of reading metadata that has not been loaded yet.
                if (_connectorSettings == null)
                {
                    throw new InvalidOperationException("SystemConnector has not been set.");
                }
                else
                {
                    return _metaDocument.ToList();
                } 
            }
        }

        public string PrettifiedConnectorName(string language)
        {
            // The name does not depend on the language argument.
            return "Magento";
        }

        public IList<ReaderOption> GetReaderOptions(string language)
        {
            // Option6 is listed before Option5, but ValidateSettings matches options by Id, so the
            // order of this list does not affect parsing.
            List<ReaderOption> retList = new List<ReaderOption>();

            //optional order state  -- default = "pending"
            retList.Add(new ReaderOption("Option1", "Comma-Separated Order Status List (Defaults to 'pending')"));
            //optional # of Records returned -- default = "all"
            retList.Add(new ReaderOption("Option2", "Number of Records to Pull (Defaults to 'all')"));
            //optional starting magento increment_id -- default = 1
            retList.Add(new ReaderOption("Option3", "Starting Increment Id Number (Defaults to '1' if empty or if Store_ID list is blank)"));
            //optional list of "custom" non-standard header fields
            retList.Add(new ReaderOption("Option4", "Comma-Separated Custom Header Field List"));
            //optional list of "custom" non-standard detail fields
            retList.Add(new ReaderOption("Option6", "Comma-Separated Custom Detail Field List"));
            //optional list of stores to pull orders from.
            retList.Add(new ReaderOption("Option5", "Comma-Separated Store_ID List (Leave blank for 'all')"));

            return retList;
        }


        public void ValidateSettings(TransformDefinition transformDefinition, IList<ReaderOption> options, string[] optionValues)
        {
            // optionValues is read at the same index as options and must have at least as many
            // entries.
            for (int y = 0; y < options.Count; y++)
            {
                TraceWriter.Write(string.Format("Found option: {0} - value:{1}", y, optionValues[y]));
                switch (options[y].Id)
                {
                    case "Option4":
                        // Split drops empty entries and Trim removes the spaces around each one,
                        // so " a, b,,c" becomes ["a","b","c"]; an entry of only spaces survives
                        // Split and ends up as "".
                        _customHeaderFields = optionValues[y].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        _customHeaderFields = _customHeaderFields.Select(delegate(string sVal)
                        {
                            return sVal.Trim();
                        }).ToArray<string>();
                        break;
                    case "Option6":
                        _customDetailFields = optionValues[y].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        _customDetailFields = _customDetailFields.Select(delegate(string sVal)
                        {
                            return sVal.Trim();
                        }).ToArray<string>();
                        break;
                }
            }
            // The new document has new field objects, so their descriptions are filled again.
            _updateFlag = new Dictionary<string, bool>();
            // Uses the settings stored by ConnectorSettings, so that property must be set first.
            OpenConnection(_connectorSettings);
            string xmlResult;
            try
            {
                xmlResult = _client.XmlDocumentSource(_customHeaderFields, _customDetailFields);
            }
            finally
            {
                CloseConnection();
            }
            XmlDocument xDoc = new XmlDocument();
            xDoc.XmlResolver = null;
            xDoc.LoadXml(xmlResult);
            _metaDocument = PullConnectorMetaGatherer.RetrieveMetaDocument(xDoc);
        }

        /// <summary>
        /// Connects the shared client to the given system; every call is paired with
        /// CloseConnection in a finally block.
        /// </summary>
        private void OpenConnection(Realisable.Utils.DTO.SystemConnectorDTO system)
        {
            _client.ConnectToMagento(system);
        }

        private void CloseConnection()
        {
            _client.DisconnectFromMagento();
        }
    }
}
