/*
 * Runs a Magento connector from the command line in one of three modes chosen by the first
 * argument. meta prints the imports, record fields and reader options of the pull or push
 * metadata; push loads an XML file, hands its transactions to the push interop and prints the
 * audit entries afterwards; pull applies Option settings from the arguments, validates them
 * through the pull metadata, and walks the reader's records as an indented tree. Each mode builds
 * its connection settings from the URL, user and password arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ObviNo.Connectors45.Magento;
using Realisable.Connectors;
using Realisable.Data.Transform;
using Realisable.JobDefinition;
using Realisable.Resources;
using Realisable.Utils;
using Realisable.Utils.DTO;

namespace MagentoExample
{
    /// <summary>
    /// Does the host's part: builds the system and transform settings from the arguments and runs
    /// the connector's reader, import or meta extender.
    /// </summary>
    public static class Program
    {
        private const string Usage =
            "MagentoExample pull URL USER PASSWORD IMPORTTYPE [test|normal] [OptionN=value ...]\n" +
            "MagentoExample push URL USER PASSWORD IMPORTTYPE FILE.xml [UPDATEOPERATION] [ERRORACTION]\n" +
            "MagentoExample meta pull|push URL USER PASSWORD";

        public static int Main(string[] args)
        {
            try
            {
                return Run(args);
            }
            finally
            {
                // The connector ends its Magento sessions from Client's finalizer: let that run now,
                // while the shop still answers, rather than at process exit.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        private static int Run(string[] args)
        {
            // Pull and push need at least the mode, URL, user, password and import type.
            if (args.Length < 4 || (args[0] != "meta" && args.Length < 5))
            {
                Console.WriteLine(Usage);
                return 1;
            }

            if (args[0] == "meta")
            {
                ICustomMetaExtender extender = args[1] == "push" ? (ICustomMetaExtender)new PushMetaExtender() : new PullMetaExtender();
                extender.ConnectorSettings = System(args[2], args[3], args[4]);
                PrintMeta(extender);
                return 0;
            }

            SystemConnectorDTO system = System(args[1], args[2], args[3]);
            TransformDefinition transform = new TransformDefinition { TransformId = "Example" };
            // The import type reaches the connector as a transform option rather than as a
            // separate argument.
            transform.Options.SetProperty(GlobalResources.SYS_CONNECT_TRAN_TYPE_OPT, args[4]);

            if (args[0] == "push")
            {
                XmlDocument data = new XmlDocument();
                data.Load(args[5]);
                // Without the optional arguments the update operation defaults to InsertUpdate and
                // the error action to WriteError; a given argument is converted from its text to
                // the enum type.
                eERPUpdateOperation operation = Converter.ConvertTo<eERPUpdateOperation>(args.Length > 6 ? args[6] : "InsertUpdate");
                eTransformErrorAction errorAction = Converter.ConvertTo<eTransformErrorAction>(args.Length > 7 ? args[7] : "WriteError");
                AuditController audit = new AuditController();
                PushDataInterop push = new PushDataInterop();
                push.Initialise(transform, new TransactionIterator(data), false, errorAction, operation, system, audit);
                push.Process();
                audit.Entries.ForEach(entry => Console.WriteLine(entry));
                return 0;
            }

            // Options start at the seventh argument because the sixth is the test or normal mode;
            // an option without an equals sign gets an empty value, and the split keeps later
            // equals signs, so A=b=c sets A to b=c.
            foreach (string option in args.Skip(6))
            {
                string[] pair = option.Split(new[] { '=' }, 2);
                transform.Options.SetProperty(pair[0], pair.Length > 1 ? pair[1] : string.Empty);
            }

            // The host knows the records and fields of an import from the metadata; saving the reader
            // options validates them, which adds the custom fields of Option4 and Option6.
            PullMetaExtender meta = new PullMetaExtender { ConnectorSettings = system };
            IList<ReaderOption> readerOptions = meta.GetReaderOptions("en");
            // The values are taken in the same order as the reader options, so the nth value
            // belongs to the nth option.
            meta.ValidateSettings(transform, readerOptions, readerOptions.Select(option => transform.Options.GetProperty(option.Id)).ToArray());
            meta.ImportType = args[4];
            List<RecordAttributes> records = meta.MetaDataDocument[args[4]];

            using (PullDataInterop reader = new PullDataInterop())
            {
                // Test mode is on unless the sixth argument is exactly normal, so leaving it out
                // also runs in test mode.
                reader.Initialise(transform, args.Length <= 5 || args[5] != "normal", system);
                // The first record of the import's metadata is taken as the root and printed at
                // depth 0.
                PrintRecords(reader, records, records[0], 0);
            }
            return 0;
        }

        private static SystemConnectorDTO System(string url, string user, string password)
        {
            return new SystemConnectorDTO("Magento") { ConnectionString = url, UserId = user, Password = password };
        }

        private static void PrintRecords(IReader reader, List<RecordAttributes> records, RecordAttributes record, int depth)
        {
            string[] fieldIds = record.Fields.Select(field => field.Id).ToArray();
            while (reader.MoveNext())
            {
                string[] values = reader.GetValues(ref fieldIds);
                // Only fields with a non-empty value are printed: for field ids a, b with values 1
                // and empty, the line reads a=1; the filter indexes values, which lines up with
                // fieldIds.
                Console.WriteLine("{0}{1}: {2}", new string(' ', depth * 2), record.Id,
                    string.Join(", ", fieldIds.Select((id, i) => id + "=" + values[i]).Where((text, i) => !string.IsNullOrEmpty(values[i]))));
                // Every other record of the import is tried as a child at every level, not only
                // those under this record, and MoveParent follows each attempt whether MoveChild
                // found a child or not.
                foreach (RecordAttributes child in records.Where(child => child != record))
                {
                    if (reader.MoveChild(child.Id))
                    {
                        PrintRecords(reader, records, child, depth + 1);
                    }
                    reader.MoveParent();
                }
            }
        }

        private static void PrintMeta(ICustomMetaExtender extender)
        {
            foreach (SystemImport import in extender.PermittedImports)
            {
                extender.ImportType = import.Id;
                Console.WriteLine("{0} ({1})", import.Id, import.Name);
                foreach (RecordAttributes record in import.Records)
                {
                    Console.WriteLine("  {0}: {1}", record.Id, string.Join(", ", record.Fields.Select(field => field.Id)));
                }
            }

            // Reader options are printed only when the extender also implements ICustomReader.
            ICustomReader reader = extender as ICustomReader;
            if (reader != null)
            {
                foreach (ReaderOption option in reader.GetReaderOptions("en"))
                {
                    Console.WriteLine("{0}: {1}", option.Id, option.Text);
                }
            }
        }
    }
}
