/*
 * Defines a two-method import routine: Initialise takes the transform id, the transaction
 * iterator, the update and error settings, the helper, the system and the audit controller, and
 * CreateTransactions performs the import.
 */
using Realisable.Data.Transform;
using Realisable.Resources;
using Realisable.Utils.DTO;

namespace ObviNo.Connectors45.Magento
{
    internal interface IImportProcess
    {
        void Initialise(string transformId, TransactionIterator iterator, eERPUpdateOperation updateOperation, eTransformErrorAction errorAction, ImportHelper wrapper, SystemConnectorDTO system, ITransformAuditController auditController);

        void CreateTransactions();
    }
}
