/*
 * Runs one import for a transform definition by picking an import engine from the definition's
 * transaction type option. Initialise stores the definition, iterator, test flag, error action,
 * update operation, system and audit controller, so it must run before Process. Process builds an
 * ImportHelper, creates the engine, passes it the stored settings and calls CreateTransactions.
 * Any exception from that sequence is written to the trace and not rethrown. The engine is
 * disposed afterwards when it implements IDisposable, while this class's own dispose pattern
 * releases nothing.
 */
using System;
using Realisable.JobDefinition;
using Realisable.Data.Transform;
using Realisable.Resources;
using Realisable.Utils;
using Realisable.Utils.DTO;

namespace ObviNo.Connectors45.Magento
{
    public class PushDataInterop : Realisable.Data.Transform.ITransformProcess, IDisposable
    {
        private TransformDefinition _transformDef;
        private TransactionIterator _iterator;
        private bool _testMode;
        private eTransformErrorAction _errAction;
        private eERPUpdateOperation _updateOperation;
        private SystemConnectorDTO _system;
        private ITransformAuditController _auditController;

        #region ITransformProcess Implementation
        /// <summary>
        /// Only stores the arguments without checking them, so a null transformDef fails inside
        /// Process's try block and is only traced there.
        /// </summary>
        public void Initialise(TransformDefinition transformDef, TransactionIterator iterator, bool testMode, eTransformErrorAction errAction, eERPUpdateOperation updateOperation, SystemConnectorDTO system, ITransformAuditController auditController)
        {
            _transformDef = transformDef;
            _iterator = iterator;
            _testMode = testMode;
            _errAction = errAction;
            _updateOperation = updateOperation;
            _system = system;
            _auditController = auditController;

        }

        public void Process()
        {
            IImportProcess importEngine = null;
            try
            {
                // A new ImportHelper is built on each Process call from the transform id and audit
                // controller, and the engine receives it as its wrapper.
                ImportHelper wrapper = new ImportHelper(_transformDef.TransformId, _auditController);
                importEngine = CreateImportObject();

                // The engine gets the stored settings except _testMode and _transformDef, which it
                // receives only as the transform id.
                importEngine.Initialise(_transformDef.TransformId, _iterator, _updateOperation, _errAction, wrapper, _system, _auditController);
                importEngine.CreateTransactions();
            }
            catch (Exception e)
            {
                // Exceptions from engine creation, Connect in the engine's Initialise, or
                // CreateTransactions end here, so the caller sees Process return normally even
                // when the import type is unsupported or an Abort rethrow occurs.
                TraceWriter.Write("PushDataInterop.Process(EXCEPTION) - START / FINISH");
                TraceWriter.Write("PushDataInterop.Process(EXCEPTION) - {0}", e.Message);
            }
            finally
            {
                // IImportProcess is not assumed to be disposable, so disposal happens only through
                // this type test, and the engine is released whether or not the import failed.
                if(importEngine != null && importEngine is IDisposable)
                {
                    ((IDisposable)importEngine).Dispose();
                    importEngine = null;  
                }
            }
        }
        #endregion
     
        #region IDispose Implementation
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// Virtual so a derived class can release its own resources; disposing is true from
        /// Dispose() and false from the finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {

            }
        }

        /// <summary>
        /// The finalizer only runs if Dispose() was not called, because Dispose() suppresses
        /// finalization.
        /// </summary>
        ~PushDataInterop()
        { 
            Dispose(false); 
        }

        #endregion

        #region Helper Methods

        private IImportProcess CreateImportObject()
        {
            // The option value is read as a string from the transform options and converted to
            // ImportTypeEnum before selecting the engine.
            ImportTypeEnum importOption = Converter.ConvertTo<ImportTypeEnum>(_transformDef.Options.GetProperty<string>(GlobalResources.SYS_CONNECT_TRAN_TYPE_OPT));

            switch (importOption)
            {
                case ImportTypeEnum.CustomerBatch: return new PushDataCustomerBatch();
                case ImportTypeEnum.Customer: return new PushDataCustomer();
                case ImportTypeEnum.SalesOrder: return new PushDataSalesOrder();
                case ImportTypeEnum.Item: return new PushDataItem();
                case ImportTypeEnum.ItemBatch: return new PushDataItemBatch();
                case ImportTypeEnum.Shipment: return new PushDataShipment();
                case ImportTypeEnum.CreditMemo: return new PushDataCreditMemo();
                case ImportTypeEnum.Invoice: return new PushDataInvoice();
                // An option outside the eight handled values throws NotImplementedException, which
                // Process catches and traces.
                default:
                    throw new NotImplementedException(string.Format("We do not support Import Type '{0}'", importOption));
            }
        }
        #endregion
    }
}
