/*
 * Imports category transactions by walking the iterator and reporting each one to the audit
 * controller; the shown code makes no Magento call per transaction, although Initialise connects
 * the client. CreateTransactions requires the first transaction to have the Category id, then
 * raises OnProcess for each transaction and hands it to CreateEntry. CreateEntry raises OnUpdate
 * and OnInsert, and on an exception it follows the configured error action.
 */
using System;
using ObviNo.Connectors45.Magento.Structs.Order;
using ObviNo.Connectors45.Magento.Structs.Shipment;
using Realisable.Data.Transform;
using Realisable.Resources;
using Realisable.Utils;
using Realisable.Utils.DTO;
using ObviNo.Tools;
using CookComputing.XmlRpc;
using ObviNo.Connectors45.Magento.Structs.Category;

namespace ObviNo.Connectors45.Magento
{
    internal class PushDataCategory : IImportProcess, IDisposable
    {
        private const string CATEGORY = "Category";
        private string _transformId;
        private eTransformErrorAction _errAction;
        private TransactionIterator _iterator;
        private ImportHelper _wrapper;
        private eERPUpdateOperation _updateOp;
        private Client _client = new Client();
        private SystemConnectorDTO _system;
        private ITransformAuditController _auditController;

        public void Initialise(string transformId, TransactionIterator iterator, eERPUpdateOperation updateOperation, eTransformErrorAction errorAction, ImportHelper wrapper, SystemConnectorDTO system, ITransformAuditController auditController)
        {
            _auditController = auditController;
            _transformId = transformId;
            _iterator = iterator;
            _errAction = errorAction;
            _updateOp = updateOperation;
            _wrapper = wrapper;
            _system = system;

            _client.ConnectToMagento(system);
        }

        /// <summary>
        /// Does nothing when the iterator is already at EOF. Only the first transaction is checked
        /// for the Category id; the ones after it are not checked.
        /// </summary>
        public void CreateTransactions()
        {
            if (!_iterator.EOF)
            {
                int counter = 0;
                while (_iterator.Read())
                {
                    Transaction transaction = _iterator.Item();
                    if (counter == 0)
                    {
                        CacheTransactionFields(transaction);
                        if (transaction.TransactionId != CATEGORY)
                        {
                            throw new Exception(string.Format("Invalid Data Structure. The Category Import does not contain a [{1}] record.", transaction.TransactionId, CATEGORY));
                        }
                    }
                    _wrapper.AuditController.OnProcess(_transformId, transaction);
                    CreateEntry(transaction);
                    counter++;
                }
            }
        }

        /// <summary>
        /// On failure, DiscardAndQuit logs and rethrows, which ends the loop in CreateTransactions.
        /// DiscardAndRetry logs and calls OnInsert once more outside the try, so a second failure
        /// propagates. DiscardAndContinue logs and goes on, and any other action swallows the
        /// exception without logging.
        /// </summary>
        private void CreateEntry(Transaction transaction)
        {
            try
            {
                _wrapper.AuditController.OnUpdate(_transformId, transaction);
                _wrapper.AuditController.OnInsert(_transformId, transaction);
            }
            catch (Exception e)
            {
                switch (_errAction)
                {
                    case Realisable.Resources.eTransformErrorAction.eTransformErrorActionDiscardAndQuit:
                        _wrapper.LogError(transaction, e, "The sales invoice could not be processed. The entry will be discarded.");
                        throw;
                    case Realisable.Resources.eTransformErrorAction.eTransformErrorActionDiscardAndRetry:
                        _wrapper.LogError(transaction, e, "The sales invoice could encountered an error. The entry will attempt re-save.");
                        _wrapper.AuditController.OnInsert(_transformId, transaction);
                        break;
                    case Realisable.Resources.eTransformErrorAction.eTransformErrorActionDiscardAndContinue:
                        _wrapper.LogError(transaction, e, "The sales invoice could not be processed. The entry will be discarded.");
                        break;
                }
            }
        }

        private void CacheTransactionFields(Transaction transaction)
        {
        }

        private void DisposeObj(IDisposable obj)
        {
            if (obj != null)
            {
                obj.Dispose();
                obj = null;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Runs the dispose path once and suppresses the finalizer; neither the finalizer nor
        /// Dispose(bool) releases anything in the shown code.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~PushDataCategory()
        {
            Dispose(false);
        }
    }
}
