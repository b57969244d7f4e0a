/*
 * Pushes category records from a transform's transaction iterator. Initialise stores the run
 * settings and connects the Magento client, and must be called before CreateTransactions.
 * CreateTransactions requires the first record to be a Category record, then reports each record
 * to the audit controller and passes it to CreateEntry. CreateEntry records the row as updated and
 * inserted through the audit controller and makes no call on the client. Failures are handled by
 * the configured error action, and Dispose disconnects the client if it is still connected.
 */
using System;
using Realisable.Data.Transform;
using Realisable.Resources;
using Realisable.Utils.Helper;
using Realisable.Utils.DTO;
using Realisable.Utils.Context;
using Realisable.Log;
using CookComputing.XmlRpc;

namespace ObviNo.Connectors45.Magento
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses")]
    internal class PushDataCategory : IImportProcess , IDisposable
    {
        #region Declarations

        /// <summary>
        /// TransactionId the first record read must have, or the whole import is rejected.
        /// </summary>
        private const string CATEGORY = "Category";

        /// <summary>
        /// Created with the instance, connected in Initialise and disconnected in Dispose.
        /// </summary>
        private Client _client = new Client();

        private string _transformId;
        private eTransformErrorAction _errAction;
        private TransactionIterator _iterator;
        private ImportHelper _wrapper;
        private eERPUpdateOperation _updateOp;
        private SystemConnectorDTO _system;
        private ITransformAuditController _auditController;
        #endregion

        #region IImportProcess Methods

        /// <summary>
        /// Stores every argument for later use and opens the Magento connection at once, so a
        /// connection failure surfaces here rather than during processing.
        /// </summary>
        public void Initialise(string transformId, TransactionIterator iterator,
            eERPUpdateOperation updateOperation, eTransformErrorAction errorAction, ImportHelper wrapper, SystemConnectorDTO system, ITransformAuditController auditController)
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

        public void CreateTransactions()
        {
            // An iterator already at end of data leaves the method without reading, validating or
            // auditing anything.
            if (! _iterator.EOF)
            {
                var i = 0;

                while (_iterator.Read())
                {
                    var transaction = _iterator.Item();

                    // Only the first record's TransactionId is checked; records read after it are
                    // processed whatever their TransactionId.
                    if (i == 0)
                    {
                        // Validate transaction
                        CacheTransactionFields(transaction);

                        if (transaction.TransactionId != CATEGORY)
                        {
                            throw new Exception(String.Format("Invalid Data Structure. The Category Import does not contain a [{1}] record.", transaction.TransactionId, CATEGORY));
                        }
                    }
                    //  Set the Transaction on the Interface Application
                    _wrapper.AuditController.OnProcess(_transformId, transaction);

                    CreateEntry(transaction);
                    i++;
                }
            }
        }


        /// <summary>
        /// Reports the record to the audit controller as an update followed by an insert; an
        /// exception from either call is routed through the configured error action.
        /// </summary>
        private void CreateEntry(Transaction transaction)
        {
            try
            {
                _wrapper.AuditController.OnUpdate(_transformId, transaction);
                _wrapper.AuditController.OnInsert(_transformId, transaction);
            }
            catch (Exception exp)
            {
                // An error action not listed here leaves the exception swallowed with nothing
                // logged.
                switch (_errAction)
                {
                    case eTransformErrorAction.Abort:
                        {
                            _wrapper.LogError(transaction, exp, "The sales invoice could not be processed. The entry will be discarded.");
                            throw;
                        }

                    // The repeated OnInsert call sits outside the try, so if it fails again the
                    // exception propagates to CreateTransactions and ends the run.
                    case eTransformErrorAction.Retry:
                        {
                            _wrapper.LogError(transaction, exp, "The sales invoice could encountered an error. The entry will attempt re-save.");

                            _wrapper.AuditController.OnInsert(_transformId, transaction);
                            break;
                        }

                    // Logs and discards the record, letting CreateTransactions move on to the next
                    // one.
                    case eTransformErrorAction.Continue:
                        {
                            _wrapper.LogError(transaction, exp, "The sales invoice could not be processed. The entry will be discarded.");
                            break;
                        }
                }
            }
        }
   
      
        private void CacheTransactionFields(Transaction transaction)
        {
    
        }
        #endregion

        #region IDisposable Implementation

        private void DisposeObj(IDisposable obj)
        {
            if (obj != null)
            {
                obj.Dispose();
                obj = null;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only a direct Dispose call (disposing true) disconnects, and only while the client
        /// reports a live connection, so a second Dispose does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_client._isConnected) _client.DisconnectFromMagento();
            }
        }

        /// <summary>
        /// Passes false, so the finalizer never touches the client.
        /// </summary>
        ~PushDataCategory()
        {
            Dispose(false);
        }
        #endregion
    }
}
