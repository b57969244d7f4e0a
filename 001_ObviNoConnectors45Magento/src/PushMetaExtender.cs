/*
 * Supplies the import layout and logo for the Magento push connector. Setting ConnectorSettings
 * connects, fetches an XML description of the push source, disconnects and parses that description
 * into the metadata document. ImportType then fills in blank field descriptions for the chosen
 * import, and PermittedImports lists the imports in that document. ConnectorSettings must
 * therefore be set before either of those is used.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Realisable.Connectors;
using Realisable.Utils;
using Realisable.Utils.DTO;
using Realisable.Resources;
using Realisable.Utils.Data;
using System.Drawing;
using Realisable.Resources.Entities;

namespace ObviNo.Connectors45.Magento
{
    public class PushMetaExtender : ICustomMetaExtender
    {
        #region Private members

        private SystemConnectorDTO _connectorSettings;
        /// <summary>
        /// Stays null until ConnectorSettings has loaded a layout successfully.
        /// </summary>
        private MetaDataDocument _metaDocument = null;

        private string _currentImportId;
        #endregion

        #region ICustomMetaExtender implementation
        public Bitmap ConnectorBitmap
        {
            get
            {
                // Each read builds a new Bitmap from the embedded image, so every caller gets its
                // own instance to dispose.
                return new Bitmap(ResourceHelper.GetEmbeddedResource("MageLogoPush.bmp", this.GetType().Assembly));
            }
        }

        public SystemConnectorDTO ConnectorSettings
        {
            get { return this._connectorSettings; }
            set
            {
                // Settings for the same SystemId are not fetched again. Only a first assignment or
                // a change of system goes back to Magento.
                if (this._connectorSettings == null || this._connectorSettings.SystemId != value.SystemId)
                {
                    // Build a new meta document from a magento call.
                    OpenConnection(value);
                    string xmlDocumentPushSource;
                    try
                    {
                        xmlDocumentPushSource = this._client.XmlDocumentPushSource();
                    }
                    finally
                    {
                        // The connection is closed even when the fetch throws. The exception then
                        // leaves the setter before any field has changed.
                        this.CloseConnection();
                    }

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(xmlDocumentPushSource);
                    this._metaDocument = new MetaDataDocument(doc);
                    // The settings are kept only once their layout has loaded, so a failed load
                    // is tried again when the same system is set again.
                    this._connectorSettings = value;
                }
            }
        }

        /// <summary>
        /// Each read returns a new empty list, so no custom attributes are offered.
        /// </summary>
        public List<string> CustomFieldAttributes { get { return new List<string>(); } }
        public List<string> CustomRecordAttributes { get { return new List<string>(); } }

        public string ImportType
        {
            get { return _currentImportId; }
            set
            {
                this._currentImportId = value;
                // This depends on ConnectorSettings having been set. Until then _metaDocument is
                // null and the loop throws.
                foreach (RecordAttributes record in this._metaDocument[this._currentImportId])
                {
                    string currentEntityId = this._currentImportId + "-" + record.Id;
                    List<FieldAttributes> fields = record.Fields;
                    foreach (FieldAttributes field in fields)
                    {
                        if (String.IsNullOrEmpty(field.Description))
                        {
                            // Only blank descriptions are filled, using Helper.WordifyString on
                            // the field Id. Descriptions that already have text are left
                            // unchanged.
                            field.Description = Helper.WordifyString(field.Id);
                        }
                    }
                }
            }
        }

        public MetaDataDocument MetaDataDocument { get { return this._metaDocument; } }

        public List<SystemImport> PermittedImports
        {
            get
            {
                // The check is on the settings rather than on the document. Because
                // _connectorSettings is assigned only after parsing succeeds, a document is
                // present whenever this check passes.
                if (this._connectorSettings == null)
                    throw new InvalidOperationException("SystemConnector has not been set.");

                return new List<SystemImport>(this._metaDocument);
            }
        }

        public string PrettifiedConnectorName(string language) { return "Magento"; }
        #endregion

        #region Private Methods
        /// <summary>
        /// Connected only while the ConnectorSettings setter fetches the layout, and disconnected
        /// again straight after.
        /// </summary>
        private Client _client = new Client();

        private void OpenConnection(SystemConnectorDTO system)
        {
            _client.ConnectToMagento(system);
        }

        /// <summary>
        /// Finalise the connection to Magento
        /// </summary>
        private void CloseConnection()
        {
            _client.DisconnectFromMagento();
        }
        #endregion

    }
}
