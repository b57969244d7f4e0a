/*
 * Declares a two-step import contract: Initialise stores the transform context and connection
 * settings, and CreateTransactions is called afterwards to process the iterator's records.
 */
using Realisable.Data.Transform;
using Realisable.Resources;
using Realisable.Utils.DTO;

namespace ObviNo.Connectors45.Magento
{
    internal interface IImportProcess
    {
        void Initialise(string transformId, TransactionIterator iterator, eERPUpdateOperation updateOperation,
            eTransformErrorAction errorAction, ImportHelper wrapper, SystemConnectorDTO system, ITransformAuditController auditController);

        void CreateTransactions();
    }
}
