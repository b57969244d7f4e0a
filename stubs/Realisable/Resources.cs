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

    /// <summary>
    /// Three actions under several names: each import names them its own way (Abort, Cancel,
    /// StopAll, HaltTransform stop the run; Retry, Resave, StopCurrent, AuditRetry, WriteError,
    /// Ignore audit the entry again; Continue, Discard, IgnoreCurrent, Skip, Quaranteen drop it).
    /// </summary>
    public enum eTransformErrorAction
    {
        Abort = 0,
        Cancel = Abort,
        StopAll = Abort,
        HaltTransform = Abort,
        Retry = 1,
        Resave = Retry,
        StopCurrent = Retry,
        AuditRetry = Retry,
        WriteError = Retry,
        Ignore = Retry,
        Continue = 2,
        Discard = Continue,
        IgnoreCurrent = Continue,
        Skip = Continue,
        Quaranteen = Continue
    }

    public static class GlobalResources
    {
        /// <summary>
        /// The option under which the transform definition carries the transaction (import) type.
        /// </summary>
        public const string SYS_CONNECT_TRAN_TYPE_OPT = "TransactionType";
    }
}
