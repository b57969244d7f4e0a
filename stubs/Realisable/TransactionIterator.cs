// Stand-in for the host's API (Realisable.*): the transactions an import reads, built from a Records/Record/Field XML document.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Realisable.Data.Transform
{
    /// <summary>
    /// Walks the document's root &lt;Records name="..."&gt; one &lt;Record&gt; per Read. A Record may
    /// hold child &lt;Records name="..."&gt;: MoveChild makes them the set being read, MoveParent
    /// returns to the parent set at the same parent record. Values written with SetFieldValue go
    /// into the document.
    /// </summary>
    public class TransactionIterator
    {
        private readonly Dictionary<string, List<TransformRecordField>> _definitions = new Dictionary<string, List<TransformRecordField>>();
        private readonly Stack<RecordSet> _sets = new Stack<RecordSet>();

        public TransactionIterator(XmlDocument document)
        {
            XmlElement root = document.DocumentElement;
            if (root == null || root.Name != "Records")
            {
                throw new ArgumentException("The document's root element must be <Records>.");
            }

            // The definition of a record set is every field name its records carry, across the
            // whole document.
            foreach (XmlElement records in document.GetElementsByTagName("Records"))
            {
                List<TransformRecordField> definition = GetDefinition(records.GetAttribute("name"));
                foreach (XmlElement field in ChildElements(records, "Record").SelectMany(record => ChildElements(record, "Field")))
                {
                    string name = field.GetAttribute("name");
                    if (!definition.Exists(f => f.Name == name))
                    {
                        definition.Add(new TransformRecordField(name));
                    }
                }
            }

            _sets.Push(new RecordSet(root, GetDefinition(root.GetAttribute("name"))));
        }

        /// <summary>
        /// True when a Read on the current record set would return false.
        /// </summary>
        public bool EOF
        {
            get { return _sets.Peek().Position + 1 >= _sets.Peek().Items.Count; }
        }

        /// <summary>
        /// Moves to the next record of the current set; false once past the last one.
        /// </summary>
        public bool Read()
        {
            RecordSet set = _sets.Peek();
            if (set.Position < set.Items.Count)
            {
                set.Position++;
            }
            return set.Position < set.Items.Count;
        }

        public Transaction Item()
        {
            Transaction current = Current;
            if (current == null)
            {
                throw new InvalidOperationException("The iterator is not on a record.");
            }
            return current;
        }

        /// <summary>
        /// Rewinds the current set, so the next Read gives its first record.
        /// </summary>
        public void MoveFirst()
        {
            _sets.Peek().Position = -1;
        }

        public bool HasChild(string recordId)
        {
            return Current != null && FindChildRecords(Current.Record, recordId) != null;
        }

        /// <summary>
        /// When the current record holds child records of that id, makes them the set being read
        /// (before its first record) and returns true; otherwise stays put and returns false.
        /// </summary>
        public bool MoveChild(string recordId)
        {
            XmlElement records = Current != null ? FindChildRecords(Current.Record, recordId) : null;
            if (records == null)
            {
                return false;
            }

            _sets.Push(new RecordSet(records, GetDefinition(recordId)));
            return true;
        }

        /// <summary>
        /// Leaves a child set; the parent set is back on the record it was on. Does nothing at the
        /// root set.
        /// </summary>
        public void MoveParent()
        {
            if (_sets.Count > 1)
            {
                _sets.Pop();
            }
        }

        private Transaction Current
        {
            get
            {
                RecordSet set = _sets.Peek();
                return set.Position >= 0 && set.Position < set.Items.Count ? set.Items[set.Position] : null;
            }
        }

        private List<TransformRecordField> GetDefinition(string recordId)
        {
            List<TransformRecordField> definition;
            if (!_definitions.TryGetValue(recordId, out definition))
            {
                definition = new List<TransformRecordField>();
                _definitions.Add(recordId, definition);
            }
            return definition;
        }

        private static XmlElement FindChildRecords(XmlElement record, string recordId)
        {
            return ChildElements(record, "Records").FirstOrDefault(records => records.GetAttribute("name") == recordId);
        }

        internal static IEnumerable<XmlElement> ChildElements(XmlElement parent, string name)
        {
            return parent.ChildNodes.OfType<XmlElement>().Where(element => element.Name == name);
        }

        private class RecordSet
        {
            public RecordSet(XmlElement records, List<TransformRecordField> definition)
            {
                string recordId = records.GetAttribute("name");
                Items = ChildElements(records, "Record").Select(record => new Transaction(recordId, record, definition)).ToList();
                Position = -1;
            }

            public List<Transaction> Items { get; private set; }

            public int Position { get; set; }
        }
    }

    /// <summary>
    /// One record. A field is declared (HasField) when any record of the same id carries a
    /// &lt;Field name="..."&gt;, and set (IsFieldSet) when this record's Field has a value attribute.
    /// </summary>
    public class Transaction
    {
        internal Transaction(string transactionId, XmlElement record, List<TransformRecordField> definition)
        {
            TransactionId = transactionId;
            Record = record;
            Definition = definition;
        }

        public string TransactionId { get; private set; }

        public List<TransformRecordField> Definition { get; private set; }

        internal XmlElement Record { get; private set; }

        public bool HasField(string name)
        {
            return Definition.Exists(field => field.Name == name);
        }

        public bool IsFieldSet(string name)
        {
            XmlElement field = FindField(name);
            return field != null && field.HasAttribute("value");
        }

        /// <summary>
        /// The field's text, or null when the field is not set.
        /// </summary>
        public object GetValue(string name)
        {
            return IsFieldSet(name) ? FindField(name).GetAttribute("value") : null;
        }

        /// <summary>
        /// Writes the value into the record (declaring the field if needed); a null value unsets it.
        /// With overwrite false a field that is already set is left as it is.
        /// </summary>
        public void SetFieldValue(string name, object value, bool overwrite)
        {
            if (!overwrite && IsFieldSet(name))
            {
                return;
            }

            XmlElement field = FindField(name);
            if (field == null)
            {
                field = Record.OwnerDocument.CreateElement("Field");
                field.SetAttribute("name", name);
                Record.InsertBefore(field, TransactionIterator.ChildElements(Record, "Records").FirstOrDefault());
            }
            if (!HasField(name))
            {
                Definition.Add(new TransformRecordField(name));
            }

            if (value == null)
            {
                field.RemoveAttribute("value");
            }
            else
            {
                field.SetAttribute("value", Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }

        private XmlElement FindField(string name)
        {
            return TransactionIterator.ChildElements(Record, "Field").FirstOrDefault(field => field.GetAttribute("name") == name);
        }
    }

    public class TransformRecordField
    {
        public TransformRecordField(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
