using System;
using Realisable.Resources;
using Realisable.Utils.DTO;
using Realisable.Utils.Threading;
using Realisable.Data.Transform;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// Import that only records each entry through the audit controller. Nothing is sent to the
    /// store, although the client is connected.
    /// </summary>
    class PushDataCategory : IImportProcess
    {
        #region Private Constants

        private const string CATEGORY = "Category";
        
        #endregion

        #region Private Fields

        private Client _client = new Client();
        private string _transformId;
        private eTransformErrorAction _errAction;
        private TransactionIterator _iterator;
        private ImportHelper _wrapper;

        private eERPUpdateOperation _updateOp;
        private SystemConnectorDTO _system;
        private ITransformAuditController _auditController;

        #endregion

        #region IImportProcess Members

        public void Initialise(string transformId, TransactionIterator iterator, eERPUpdateOperation updateOperation, eTransformErrorAction errorAction, ImportHelper wrapper, SystemConnectorDTO system, ITransformAuditController auditController)
        {
            _auditController = auditController;
            _transformId = transformId;
            _iterator = iterator;
            _errAction = errorAction;
            _updateOp = updateOperation;
            _wrapper = wrapper;
            _system = system;

            _client.Connect(system);
        }

        public void CreateTransactions()
        {
            // Nothing is done when the iterator is already at its end.
            if (!_iterator.EOF)
            {
                int counter = 0;
                while (_iterator.Read())
                {
                    Transaction transaction = _iterator.Item();

                    // Only the first transaction is checked for the Category type. Later
                    // transactions are processed regardless of their type.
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
        /// Creates the entry.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        /// <exception cref="Exception">There was en error with the data.</exception>
        private void CreateEntry(Transaction transaction)
        {
            try 
            {                          
                // Each entry is recorded as both an update and an insert, in that order.
                _wrapper.AuditController.OnUpdate(_transformId, transaction);
                _wrapper.AuditController.OnInsert(_transformId, transaction);
            }
            catch (Exception ex)
            {
                // Error actions other than the three handled here are swallowed without logging.
                switch (_errAction)
                {
                    case eTransformErrorAction.Abort:
                        _wrapper.LogError(transaction, ex, "The sales invoice could not be processed. The entry will be discarded.");
                        throw;

                    // Ignore logs the error and calls OnInsert again. An exception from that
                    // second call propagates to the caller.
                    case eTransformErrorAction.Ignore:
                        _wrapper.LogError(transaction, ex, "The sales invoice could encountered an error. The entry will attempt re-save.");
                        _wrapper.AuditController.OnInsert(_transformId, transaction);
                        break;
                    // Skip logs the error and continues with the next transaction.
                    case eTransformErrorAction.Skip:
                        _wrapper.LogError(transaction, ex, "The sales invoice could not be processed. The entry will be discarded.");
                        break;
                }
            }
        }

        private void CacheTransactionFields(Transaction transaction)
        {

        }

        /// <summary>
        /// Disposes the object if it is not null
        /// </summary>
        /// <param name="obj">The obj.</param>
        private void DisposeObj(IDisposable obj)
        {
            if (obj != null)
            {
                obj.Dispose();
                obj = null;
            }
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // Call Dispose -- you pass true because you do want to
            // explicitly dispose of the managed resources.
            Dispose(true);
            // Take yourself off the Finalization queue so the Finalize method
            // does not get called when the garbage collector runs.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeObj(_client);
            }
        }

        /// <summary>
        /// The finalizer calls Dispose(false), which releases nothing because the class holds no
        /// unmanaged resources.
        /// </summary>
        ~PushDataCategory()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }
        #endregion
    }
}
