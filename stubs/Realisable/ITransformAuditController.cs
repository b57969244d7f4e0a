// Stand-in for the host's API (Realisable.*): the audit controller an import reports each transaction to, and a recording implementation.
using System.Collections.Generic;
using System.Linq;
using Realisable.Log;

namespace Realisable.Data.Transform
{
    public interface ITransformAuditController
    {
        void OnProcess(string transformId, Transaction transaction);

        void OnInsert(string transformId, Transaction transaction);

        void OnUpdate(string transformId, Transaction transaction);

        void OnError(string transformId, List<ErrorEntry> errors, Transaction transaction);

        void OnWarning(string transformId, List<ErrorEntry> errors, Transaction transaction);
    }

    /// <summary>
    /// Records every call, in order, in Entries.
    /// </summary>
    public class AuditController : ITransformAuditController
    {
        public AuditController()
        {
            Entries = new List<AuditEntry>();
        }

        public List<AuditEntry> Entries { get; private set; }

        public void OnProcess(string transformId, Transaction transaction)
        {
            Entries.Add(new AuditEntry("Process", transformId, transaction, null));
        }

        public void OnInsert(string transformId, Transaction transaction)
        {
            Entries.Add(new AuditEntry("Insert", transformId, transaction, null));
        }

        public void OnUpdate(string transformId, Transaction transaction)
        {
            Entries.Add(new AuditEntry("Update", transformId, transaction, null));
        }

        public void OnError(string transformId, List<ErrorEntry> errors, Transaction transaction)
        {
            Entries.Add(new AuditEntry("Error", transformId, transaction, errors));
        }

        public void OnWarning(string transformId, List<ErrorEntry> errors, Transaction transaction)
        {
            Entries.Add(new AuditEntry("Warning", transformId, transaction, errors));
        }
    }

    /// <summary>
    /// One audit call: Action is Process, Insert, Update, Error or Warning; Messages holds the
    /// error reasons of an Error or Warning.
    /// </summary>
    public class AuditEntry
    {
        public AuditEntry(string action, string transformId, Transaction transaction, List<ErrorEntry> errors)
        {
            Action = action;
            TransformId = transformId;
            Transaction = transaction;
            TransactionId = transaction != null ? transaction.TransactionId : string.Empty;
            Messages = errors != null ? errors.Select(e => e.ErrorReason).ToList() : new List<string>();
        }

        public string Action { get; private set; }

        public string TransformId { get; private set; }

        public string TransactionId { get; private set; }

        public Transaction Transaction { get; private set; }

        public List<string> Messages { get; private set; }

        public override string ToString()
        {
            return Messages.Count == 0 ? Action + " " + TransactionId : Action + " " + TransactionId + ": " + string.Join("; ", Messages);
        }
    }
}
