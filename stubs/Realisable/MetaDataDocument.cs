// Stand-in for the host's API (Realisable.*): the connector's metadata (imports, their records and fields) read from the XML the connector writes.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Realisable.Connectors
{
    /// <summary>
    /// The imports of a metadata document, in document order.
    /// </summary>
    public class MetaDataDocument : IEnumerable<SystemImport>
    {
        private readonly List<SystemImport> _imports;

        /// <summary>
        /// Reads the import metadata: IMPORTS/IMPORT (id, name) / VIEWS/VIEW (id) / FIELD (id).
        /// </summary>
        public MetaDataDocument(XmlDocument document)
        {
            _imports = new List<SystemImport>();
            foreach (XmlElement import in document.SelectNodes("/IMPORTS/IMPORT"))
            {
                SystemImport systemImport = new SystemImport(import.GetAttribute("id"), import.GetAttribute("name"));
                foreach (XmlElement view in import.SelectNodes("VIEWS/VIEW"))
                {
                    systemImport.Records.Add(new RecordAttributes(view.GetAttribute("id"), view.SelectNodes("FIELD"), "id"));
                }
                _imports.Add(systemImport);
            }
        }

        internal MetaDataDocument(List<SystemImport> imports)
        {
            _imports = imports;
        }

        /// <summary>
        /// The records of the import with that id; KeyNotFoundException when there is none.
        /// </summary>
        public List<RecordAttributes> this[string importId]
        {
            get
            {
                SystemImport import = _imports.FirstOrDefault(i => i.Id == importId);
                if (import == null)
                {
                    throw new KeyNotFoundException("No import '" + importId + "' in the metadata.");
                }
                return import.Records;
            }
        }

        public IEnumerator<SystemImport> GetEnumerator()
        {
            return _imports.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public static class PullConnectorMetaGatherer
    {
        /// <summary>
        /// Reads the export metadata: MetaData/DataType (name) holding Record (name) elements,
        /// nested or not, each with Field (name) elements. The records come in document order.
        /// </summary>
        public static MetaDataDocument RetrieveMetaDocument(XmlDocument document)
        {
            List<SystemImport> imports = new List<SystemImport>();
            foreach (XmlElement dataType in document.SelectNodes("/MetaData/DataType"))
            {
                string name = dataType.GetAttribute("name");
                SystemImport systemImport = new SystemImport(name, name);
                foreach (XmlElement record in dataType.SelectNodes(".//Record"))
                {
                    systemImport.Records.Add(new RecordAttributes(record.GetAttribute("name"), record.SelectNodes("Field"), "name"));
                }
                imports.Add(systemImport);
            }
            return new MetaDataDocument(imports);
        }
    }

    public class SystemImport
    {
        public SystemImport(string id, string name)
        {
            Id = id;
            Name = name;
            Records = new List<RecordAttributes>();
        }

        public string Id { get; private set; }

        public string Name { get; private set; }

        public List<RecordAttributes> Records { get; private set; }
    }

    public class RecordAttributes
    {
        internal RecordAttributes(string id, XmlNodeList fields, string fieldIdAttribute)
        {
            Id = id;
            Fields = fields.Cast<XmlElement>().Select(field => new FieldAttributes(field.GetAttribute(fieldIdAttribute))).ToList();
        }

        public string Id { get; private set; }

        public List<FieldAttributes> Fields { get; private set; }
    }

    public class FieldAttributes
    {
        public FieldAttributes(string id)
        {
            Id = id;
        }

        public string Id { get; private set; }

        public string Description { get; set; }
    }
}
