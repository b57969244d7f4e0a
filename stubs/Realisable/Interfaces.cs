// Stand-in for the host's API (Realisable.*): the reader (export) and transform process (import) a connector implements.
using System;
using Realisable.JobDefinition;
using Realisable.Resources;
using Realisable.Utils.DTO;

namespace Realisable.Data.Transform
{
    /// <summary>
    /// The host calls Initialise, then walks the records with MoveNext, GetValues, MoveChild and
    /// MoveParent.
    /// </summary>
    public interface IReader : IDisposable
    {
        void Initialise(TransformDefinition transformDef, bool testMode, SystemConnectorDTO system);

        string[] GetValues(ref string[] fieldIds);

        bool MoveChild(string recordId);

        bool MoveNext();

        bool MoveParent();

        int RecordCount { get; }

        string Source { get; }
    }

    /// <summary>
    /// The host calls Initialise, then Process.
    /// </summary>
    public interface ITransformProcess
    {
        void Initialise(TransformDefinition transformDef, TransactionIterator iterator, bool testMode, eTransformErrorAction errAction, eERPUpdateOperation updateOperation, SystemConnectorDTO system, ITransformAuditController auditController);

        void Process();
    }
}
