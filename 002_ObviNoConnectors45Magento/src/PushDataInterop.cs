/*
 * Acts as the transform-process entry point that hands a push of transaction data to one of
 * several import classes. Initialise only stores the definition, iterator, test flag, error
 * action, update operation, system connector and audit controller, so it must run before Process,
 * which reads them. Process builds an ImportHelper for the transform, asks CreateImportObject for
 * the import class chosen by the definition's transaction-type option, passes it the stored state
 * and runs its CreateTransactions. The import object is disposed afterwards when it implements
 * IDisposable.
 */
using System;

namespace ObviNo.Connectors45.Magento
{
    public class PushDataInterop : Realisable.Data.Transform.ITransformProcess, IDisposable
    {
        private Realisable.JobDefinition.TransformDefinition _transformDef;
        private Realisable.Data.Transform.TransactionIterator _iterator;
        private bool _testMode;
        private Realisable.Resources.eTransformErrorAction _errAction;
        private Realisable.Resources.eERPUpdateOperation _updateOperation;
        private Realisable.Utils.DTO.SystemConnectorDTO _system;
        private Realisable.Data.Transform.ITransformAuditController _auditController;

        public void Initialise(Realisable.JobDefinition.TransformDefinition transformDef,
                        Realisable.Data.Transform.TransactionIterator iterator,
                        bool testMode,
                        Realisable.Resources.eTransformErrorAction errAction,
                        Realisable.Resources.eERPUpdateOperation updateOperation,
                        Realisable.Utils.DTO.SystemConnectorDTO system,
                        Realisable.Data.Transform.ITransformAuditController auditController)
        {
            _transformDef = transformDef;
            _iterator = iterator;
            _testMode = testMode;
            _errAction = errAction;
            _updateOperation = updateOperation;
            _system = system;
            _auditController = auditController;
        }

        /// <summary>
        /// Disposal sits in finally so a disposable import object is released even when its
        /// Initialise or CreateTransactions throws; if CreateImportObject throws, importProcess
        /// stays null and nothing is disposed.
        /// </summary>
        public void Process()
        {
            IImportProcess importProcess = null;
            try
            {
                ImportHelper helper = new ImportHelper(_transformDef.TransformId, _auditController);
                importProcess = this.CreateImportObject();
                importProcess.Initialise(_transformDef.TransformId, _iterator, _updateOperation, _errAction, helper, _system, _auditController);
                importProcess.CreateTransactions();
            }
            finally
            {
                if (importProcess != null && importProcess is IDisposable)
                {
                    ((IDisposable)importProcess).Dispose();
                    importProcess = null;
                }
            }
        }

        /// <summary>
        /// Standard dispose pattern: after an explicit Dispose the finalizer is suppressed, so
        /// Dispose(false) does not run again later.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            //'When overridden in a derived class, this method will be called for any sub-class that requires clean up on dispose.
            //'Usually this will be for the closing connection to any files, database tables etc.
            //'It is only when disposing is true that the inheriting class should do any real work.
        }

        /// <summary>
        /// Runs only when Dispose was never called, and passes false so overrides skip managed
        /// cleanup.
        /// </summary>
        ~PushDataInterop()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Reads the transaction-type option as a string, converts it to ImportTypeEnum and returns
        /// a new import object for that type; an enum value without a case throws
        /// NotImplementedException, which Process lets escape after its finally block.
        /// </summary>
        private IImportProcess CreateImportObject()
        {
            string tranTypeString = _transformDef.Options.GetProperty<string>(Realisable.Resources.GlobalResources.SYS_CONNECT_TRAN_TYPE_OPT);
            ImportTypeEnum tranType = Realisable.Utils.Converter.ConvertTo<ImportTypeEnum>(tranTypeString);
            switch (tranType)
            {
                case ImportTypeEnum.CustomerBatch:
                    return new PushDataCustomerBatch();
                case ImportTypeEnum.Customer:
                    return new PushDataCustomer();
                case ImportTypeEnum.SalesOrder:
                    return new PushDataSalesOrder();
                case ImportTypeEnum.Item:
                    return new PushDataItem();
                case ImportTypeEnum.ItemBatch:
                    return new PushDataItemBatch();
                case ImportTypeEnum.Shipment:
                    return new PushDataShipment();
                case ImportTypeEnum.CreditMemo:
                    return new PushDataCreditMemo();
                case ImportTypeEnum.Invoice:
                    return new PushDataInvoice();
                default:
                    throw new NotImplementedException();
            }
        }
    }
}
