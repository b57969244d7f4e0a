/*
 * Declares a two-step import contract: Initialise receives the transform id, transaction iterator,
 * update operation, error action, helper, system connector and audit controller;
 * CreateTransactions takes no arguments.
 */
using Realisable.Data;
using Realisable.Data.Transform;
using Realisable.Resources;
using Realisable.Utils;
using Realisable.Utils.DTO;
using System;
using System.Collections.Concurrent;
using Realisable.Utils.Aspects;

namespace ObviNo.Connectors45.Magento
{
    internal interface IImportProcess
    {
        void Initialise(String transformId, TransactionIterator iterator, eERPUpdateOperation updateOperation, eTransformErrorAction errorAction, ImportHelper wrapper, SystemConnectorDTO system, ITransformAuditController auditController);

        void CreateTransactions();
    }
}
