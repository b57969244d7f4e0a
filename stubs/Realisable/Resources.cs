// Stand-in for the host's API (Realisable.*): update operations, error actions and option names.
using System;

namespace Realisable.Resources
{
    /// <summary>
    /// Tested as bit flags by the imports. Create, CreateIfNotExist and InsertRecords are other
    /// names of Insert; UpdateExisting and UpdateRecords of Update; InsertUpdate holds both bits.
    /// </summary>
    [Flags]
    public enum eERPUpdateOperation
    {
        Insert = 1,
        Create = Insert,
        CreateIfNotExist = Insert,
        InsertRecords = Insert,
        Update = 2,
        UpdateExisting = Update,
        UpdateRecords = Update,
        InsertUpdate = Insert | Update,
        Delete = 4
    }

    public enum eTransformErrorAction
    {
        Abort,
        AuditRetry,
        Cancel,
        Continue,
        Discard,
        HaltTransform,
        Ignore,
        IgnoreCurrent,
        Quaranteen,
        Resave,
        Retry,
        Skip,
        StopAll,
        StopCurrent,
        WriteError
    }

    public static class GlobalResources
    {
        /// <summary>
        /// The option under which the transform definition carries the transaction (import) type.
        /// </summary>
        public const string SYS_CONNECT_TRAN_TYPE_OPT = "TransactionType";
    }
}
