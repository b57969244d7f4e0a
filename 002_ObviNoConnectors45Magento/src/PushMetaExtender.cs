/*
 * Supplies the Magento push connector's metadata to the framework: a logo, the permitted imports
 * and the record and field attributes for each import. Setting ConnectorSettings connects the
 * client, fetches the push-source XML, disconnects and parses the XML into a MetaDataDocument that
 * the other members read. ConnectorSettings must therefore be set before ImportType or
 * PermittedImports are used.
 */
using Realisable.Connectors;
using Realisable.Connectors.Push;
using Realisable.Utils;
using Realisable.Utils.DTO;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Xml;

namespace ObviNo.Connectors45.Magento {
    public class PushMetaExtender : Realisable.Connectors.ICustomMetaExtender {
        private SystemConnectorDTO _connectorSettings;
        private MetaDataDocument _metaDocument;
        private string _currentImportId;
        private Client _client = new Client();

        // ICustomMetaExtender methods
        public Bitmap ConnectorBitmap {
            // A new Bitmap is built from the embedded resource on each read.
            get { return new Bitmap(ResourceHelper.GetEmbeddedResource("MageLogoPush.bmp", this.GetType().Assembly)); }
        }

        public SystemConnectorDTO ConnectorSettings {
            get {
                return _connectorSettings;
            }
            set {
                // Metadata is fetched on the first set or when the SystemId changes; setting the
                // same system again keeps the loaded document.
                if (_connectorSettings == null || _connectorSettings.SystemId != value.SystemId) {
                    // The connection is opened only long enough to fetch the XML. It is closed
                    // before the XML is parsed, also when the fetch fails.
                    OpenConnection(value);
                    String xmlDocumentPushSource;
                    try {
                        xmlDocumentPushSource = _client.XmlDocumentPushSource();
                    } finally {
                        CloseConnection();
                    }

                    XmlDocument document = new XmlDocument();
                    document.LoadXml(xmlDocumentPushSource);
                    _metaDocument = new Realisable.Connectors.MetaDataDocument(document);
                    // The settings are kept only once their metadata has loaded, so a failed load
                    // is tried again when the same system is set again.
                    _connectorSettings = value;
                }
            }
        }

        /// <summary>
        /// Both attribute lists are new and empty on each read, so no custom attributes are
        /// offered.
        /// </summary>
        public List<string> CustomFieldAttributes {
            get {
                return new List<string>();
            }
        }

        public List<string> CustomRecordAttributes {
            get {
                return new List<string>();
            }
        }

        public string ImportType {
            get {
                return _currentImportId;
            }
            set {
                _currentImportId = value;

                // Walks the document's records for the given id, so ConnectorSettings must already
                // have loaded _metaDocument. A blank description is filled from the field id
                // through WordifyString, and a set description is left as it is.
                foreach (RecordAttributes ra in _metaDocument[_currentImportId]) {
                    foreach (FieldAttributes fa in ra.Fields) {
                        // Make defaults for blank options here
                        if (String.IsNullOrEmpty(fa.Description))
                            fa.Description = Helper.WordifyString(fa.Id);
                    }
                }
            }
        }

        public MetaDataDocument MetaDataDocument {
            get {
                return _metaDocument;
            }
        }

        public List<SystemImport> PermittedImports {
            get {
                if (_connectorSettings == null) {
                    throw new InvalidOperationException("SystemConnector has not been set.");
                }

                // Each call returns a new list built from the document's imports.
                return new List<SystemImport>(_metaDocument);
            }
        }

        public string PrettifiedConnectorName(string language) {
            return "Magento";
        }

        private void OpenConnection(SystemConnectorDTO system) {
            _client.ConnectToMagento(system);
        }

        private void CloseConnection() {
            _client.DisconnectFromMagento();
        }
    }
}
