// Stand-in for the host's API (Realisable.*): the interfaces a connector's metadata extender and reader settings implement.
using System.Collections.Generic;
using System.Drawing;
using Realisable.JobDefinition;
using Realisable.Utils.DTO;

namespace Realisable.Connectors
{
    /// <summary>
    /// The host sets ConnectorSettings first, then reads PermittedImports, sets ImportType and
    /// reads MetaDataDocument.
    /// </summary>
    public interface ICustomMetaExtender
    {
        Bitmap ConnectorBitmap { get; }

        SystemConnectorDTO ConnectorSettings { get; set; }

        List<string> CustomFieldAttributes { get; }

        List<string> CustomRecordAttributes { get; }

        string ImportType { get; set; }

        MetaDataDocument MetaDataDocument { get; }

        List<SystemImport> PermittedImports { get; }

        string PrettifiedConnectorName(string language);
    }

    public interface ICustomReader
    {
        IList<ReaderOption> GetReaderOptions(string language);

        void ValidateSettings(TransformDefinition transformDefinition, IList<ReaderOption> options, string[] optionValues);
    }

    public class ReaderOption
    {
        public ReaderOption(string id, string text)
        {
            Id = id;
            Text = text;
        }

        public string Id { get; private set; }

        public string Text { get; private set; }
    }
}
