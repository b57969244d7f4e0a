using System;
using Realisable.Connectors;
using System.Drawing;
using Realisable.Utils.DTO;
using System.Collections.Generic;
using Realisable.Resources;
using Realisable.Utils;
using System.Xml;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// Loads the push metadata document from the store when the connector settings change and
    /// supplies it for import mapping.
    /// </summary>
    public class PushMetaExtender : ICustomMetaExtender
    {
        private Client _client;
        private SystemConnectorDTO _connectorSettings;
        private MetaDataDocument _metaDocument;
        private string _currentImportId;

        /// <summary>
        /// Returns a Bitmap for the custom connector that will be used in the User Interface.
        /// </summary>
        public System.Drawing.Bitmap ConnectorBitmap
        {
            get { return new Bitmap(ResourceHelper.GetEmbeddedResource("MageLogoPush.bmp", this.GetType().Assembly)); }
        }

        /// <summary>
        /// The connection settings (essentially the SystemConnectorDTO) of the the connector.
        /// </summary>
        public Realisable.Utils.DTO.SystemConnectorDTO ConnectorSettings
        {
            get
            {
                return this._connectorSettings;
            }
            set
            {
                // Metadata is fetched again only the first time, or when the system id changes.
                // Setting null the first time throws when the system id is read. The settings are
                // kept only once their metadata is loaded, so a failed fetch is tried again.
                if (this._connectorSettings == null || this._connectorSettings.SystemId != value.SystemId)
                {
                    OpenConnection(value);

                    String metaData;
                    try
                    {
                        metaData = this._client.XmlDocumentPushMetaData();
                    }
                    finally
                    {
                        CloseConnection();
                    }

                    System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
                    xDoc.LoadXml(metaData);
                    this._metaDocument = new MetaDataDocument(xDoc);
                    this._connectorSettings = value;
                }
            }
        }

        /// <summary>
        /// A list of standardised FieldAttributes that are available to be set during MetaData configuration.  These
        /// FieldAttributes have already been evaluated and their DataTypes and FieldTypes are assigned.
        /// </summary>
        public List<string> CustomFieldAttributes
        {
            get { return new List<string>(); }
        }

        /// <summary>
        /// A list of the standardised RecordAttributes that are available to be set during MetaData configuration.
        /// </summary>
        public List<string> CustomRecordAttributes
        {
            get { return new List<string>(); }
        }

        /// <summary>
        /// Can be used to re-define the previously supplied Import ID for the MetaData document. This can be useful when extended
        /// the functionality of existing connectors.
        /// </summary>
        public string ImportType
        {
            get { return this._currentImportId; }
            set
            {
                this._currentImportId = value;
                // Fills in missing field descriptions for the chosen import by making words out of
                // the field id. The metadata must have been loaded through ConnectorSettings
                // first.
                foreach (RecordAttributes record in this._metaDocument[this._currentImportId])
                {
                    string unlocalisedRecordKey = this._currentImportId + "-" + record.Id;
                    List<FieldAttributes> fields = record.Fields;
                    foreach (FieldAttributes field in fields)
                    {
                        if (String.IsNullOrEmpty(field.Description))
                        {
                            // Translate underscores, tabs and replace multi-spaces with a single space.
                            field.Description = Helper.WordifyString(field.Id);
                        }
                    }
                }
            }
        }

        public Realisable.Connectors.MetaDataDocument MetaDataDocument
        {
            get
            {
                return this._metaDocument;
            }
        }

        /// <summary>
        /// Returns a list of the system import that are available for the current accounting system.
        /// </summary>
        public List<Realisable.Connectors.SystemImport> PermittedImports
        {
            get
            {
                if (this._connectorSettings == null)
                {
                    throw new InvalidOperationException("SystemConnector has not been set.");
                }
                // Each call returns a new list, so changing it does not change the document.
                return new List<SystemImport>(this._metaDocument);
            }
        }

        /// <summary>
        /// The prettified (ie. human readable) name of custom connector<br />
        /// This property must be language specific.
        /// </summary>
        /// <param name="language">String representing the desired language of the name, eg. "EN"</param>
        public string PrettifiedConnectorName(string language)
        {
            return "Magento";
        }

        private void OpenConnection(SystemConnectorDTO system)
        {
            this._client = new Client(system);
        }

        private void CloseConnection()
        {
            this._client.DisconnectFromMagento();
        }
    }
}
