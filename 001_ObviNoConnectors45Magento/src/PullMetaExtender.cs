using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using Realisable.Connectors;
using Realisable.JobDefinition;
using Realisable.Utils;
using Realisable.Utils.DTO;
using System.Linq;
using Realisable.Log;

namespace ObviNo.Connectors45.Magento
{
  // ReSharper disable once UnusedMember.Global
  public class PullMetaExtender : ICustomMetaExtender, ICustomReader
  {
    private Dictionary<string, bool> _updateFlag = new Dictionary<string, bool>();
    private SystemConnectorDTO _connectorSettings;
    private MetaDataDocument _metaDocument;
    private Client _client = new Client();
    private string _currentImportId;
    private string[] _customHeaderFields;
    private string[] _customDetailFields;

    // ReSharper disable once UnusedMember.Global
    public PullMetaExtender()
    {
    }

    #region ICustomMetaExtender members

    /// <summary>
    /// Represents the connector's logo as a bitmap
    /// </summary>
    public Bitmap ConnectorBitmap
    {
      // A new Bitmap is created on every read, and the caller owns it.
      get { return new Bitmap(ResourceHelper.GetEmbeddedResource("MageLogoPull.bmp",GetType().Assembly)); }
    }

    /// <summary>
    /// Stores connection information that will be needed for when clients
    /// interact with the connector (connection string to the database, path to the
    /// XML, ect..)
    /// </summary>
    public SystemConnectorDTO ConnectorSettings
    {
      get { return _connectorSettings; }
      set
      {
        // Metadata is rebuilt only when there were no settings before or the SystemId changes.
        // Setting the same system again keeps the cached document and its description flags.
        if (_connectorSettings == null || _connectorSettings.SystemId != value.SystemId)
        {
          // The flags belong to the old metadata document, so they are reset with it. Otherwise
          // records in the new document would be treated as already described and keep blank
          // descriptions.
          _updateFlag = new Dictionary<string, bool>();
          OpenConnection(value);
          // Empty arrays fetch the base layout without custom header or detail fields.
          // ValidateSettings later rebuilds the layout with them.
          string xmlString;
          try
          {
            xmlString = _client.XmlDocumentSource(new string[] { }, new string[] { });
          }
          finally
          {
            CloseConnection();
          }
          // open document from string source.
          var doc = new XmlDocument();
          doc.LoadXml(xmlString);

          _metaDocument = PullConnectorMetaGatherer.RetrieveMetaDocument(doc);
          // The settings are kept only once their layout has loaded, so a failed load is tried
          // again when the same system is set again.
          _connectorSettings = value;
        }
      }
    }

    /// <summary>
    /// Custom attribute to be added to all the record attributes for this connector instance
    /// </summary>
    public List<string> CustomFieldAttributes
    {
      get { return new List<string>(); }
    }

    /// <summary>
    /// Custom attribute to be added to all the record attributes for this connector instance
    /// </summary>
    public List<string> CustomRecordAttributes
    {
      get { return new List<string>(); }
    }

    public string ImportType
    {
      get { return _currentImportId; }
      set
      {
        _currentImportId = value;
        // ConnectorSettings must be set first, because _metaDocument is only built there or in
        // ValidateSettings.
        foreach (var ra in _metaDocument[_currentImportId])
        {
          // Each record's fields are described once per metadata document. For example, import
          // "Order" with record "Lines" gives the key "Order-Lines".
          string key = _currentImportId + "-" + ra.Id;
          if (!_updateFlag.ContainsKey(key) || !_updateFlag[key])
          {
            var fields = ra.Fields;
            foreach (var item in fields)
              if (item.Description == null || item.Description == String.Empty)
              {
                // Only blank descriptions are filled in, so descriptions supplied by the metadata
                // are kept.
                item.Description = Helper.WordifyString(item.Id);
              }
            // Only true is ever stored, so a key reaching here is absent and Add cannot collide.
            _updateFlag.Add(key, true);
          }
        }
      }
    }

    /// <summary>
    /// The document that a user should take a look at in order to work with this connector
    /// </summary>
    public MetaDataDocument MetaDataDocument
    {
      get { return _metaDocument; }
    }

    /// <summary>
    /// A user may only select one of these imports when trying to retrieve records or add
    /// data to the translation of the connector
    /// </summary>
    public List<SystemImport> PermittedImports
    {
      get
      {
        if (_connectorSettings == null)
        {
          throw new InvalidOperationException("SystemConnector has not been set.");
        }
        // This is a new list, so adding or removing entries does not change the metadata document.
        // The SystemImport objects are shared.
        return new List<SystemImport>(_metaDocument);
      }
    }

    /// <summary>
    /// Name to display signifying the connector being used
    /// </summary>
    /// <param name="language">language id</param>
    /// <returns>connector name</returns>
    public string PrettifiedConnectorName(string language)
    {
      // The same name is returned for every language.
      return "Magento";
    }

    /// <summary>
    /// Returns the available options for this connector
    /// </summary>
    /// <param name="language">Not used</param>
    /// <returns></returns>
    public IList<ReaderOption> GetReaderOptions(string language)
    {
      IList<ReaderOption> options = new List<ReaderOption>();
      // The reader looks values up by these ids, not by list position, so Option6 can be listed
      // before Option5.
      options.Add(new ReaderOption("Option1", "Comma-Separated Order Status List (Defaults to 'pending')"));
      options.Add(new ReaderOption("Option2", "Number of Records to Pull (Defaults to 'all')"));
      options.Add(new ReaderOption("Option3", "Starting Increment Id Number (Defaults to '1' if empty or if Store_ID list is blank)"));
      options.Add(new ReaderOption("Option4", "Comma-Separated Custom Header Field List"));
      options.Add(new ReaderOption("Option6", "Comma-Separated Custom Detail Field List"));
      options.Add(new ReaderOption("Option5", "Comma-Separated Store_ID List (Leave blank for 'all')"));
      return options;
    }

    /// <summary>
    /// Please validate the parameters sent to you
    /// </summary>
    /// <param name="transformDefinition">The definition of the system.</param>
    /// <param name="options">The options definition</param>
    /// <param name="optionValues">Will match the options provided by"GetReaderOptions". If return true, these values will
    /// be saved in to the transformation definition options.</param>
    /// <exception cref="Exception"><c>Exception</c>.</exception>
    public void ValidateSettings(TransformDefinition transformDefinition, IList<ReaderOption> options,
      string[] optionValues)
    {
      // optionValues must be at least as long as options and in the same order, because values are
      // matched to options by index.
      for (var i = 0; i < options.Count; i++)
      {
        TraceWriter.Write(string.Format("Found option: {0} - value:{1}", i, optionValues[i]));
        var opt = options[i];
        switch (opt.Id)
        {
          case "Option4":
            // Empty entries are dropped, then each name is trimmed. For example, "sku , color"
            // gives "sku" and "color".
            _customHeaderFields = optionValues[i].Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries);
            _customHeaderFields = _customHeaderFields.Select(sVal => sVal.Trim()).ToArray();
            break;
          case "Option6":
            _customDetailFields = optionValues[i].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            _customDetailFields = _customDetailFields.Select(sVal => sVal.Trim()).ToArray();
            break;
        }
      }

      // get the raw XML document here based on the setting from 'transformDefinition'
      OpenConnection(_connectorSettings);
      // If Option4 or Option6 is not among the options, its field list keeps the value from an
      // earlier call on this instance, or null if it was never set.
      string resultXmlString;
      try
      {
        resultXmlString = _client.XmlDocumentSource(_customHeaderFields, _customDetailFields);
      }
      finally
      {
        CloseConnection();
      }
      // open document from string source.
      var doc = new XmlDocument();
      doc.LoadXml(resultXmlString);

      // The layout is rebuilt with the custom fields so they appear in the record definitions.
      _metaDocument = PullConnectorMetaGatherer.RetrieveMetaDocument(doc);
    }

    #endregion

    /// <summary>
    /// Method to initiate a connection to the database
    /// </summary>
    /// <param name="system">the system connector</param>
    private void OpenConnection(SystemConnectorDTO system)
    {
      _client.ConnectToMagento(system);
    }

    private void CloseConnection()
    {
      _client.DisconnectFromMagento();
    }
  }
}
