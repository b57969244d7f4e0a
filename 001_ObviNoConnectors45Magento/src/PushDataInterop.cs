/*
 * Selects and runs one import implementation for a transform, chosen by a transaction-type option
 * in the transform definition. Initialise only stores the run settings, and Process must come
 * after it. Process builds an ImportHelper, creates the matching importer, hands it those settings
 * and calls its CreateTransactions. The importer is disposed in a finally block when it implements
 * IDisposable, so it is released whether the import finishes or throws.
 */
using System;


using Realisable.Resources;
using Realisable.Data;
using Realisable.Utils;
using Realisable.Data.Transform;
using Realisable.JobDefinition;
using Realisable.Utils.DTO;
using Realisable.Log;

namespace ObviNo.Connectors45.Magento
{
    public class PushDataInterop : ITransformProcess, IDisposable
    {
        #region Setup
        /// <summary>
        /// Stores every argument unchanged for Process to use. Nothing is validated here, so a null
        /// definition only surfaces when Process reads _transformDef.
        /// </summary>
        public void Initialise(Realisable.JobDefinition.TransformDefinition transformDef, Realisable.Data.Transform.TransactionIterator iterator, bool testMode, eTransformErrorAction errAction, eERPUpdateOperation updateOperation, Realisable.Utils.DTO.SystemConnectorDTO system, Realisable.Data.Transform.ITransformAuditController auditController)
        {
            _transformDef = transformDef;
            _iterator = iterator;
            _testMode = testMode;
            _errAction = errAction;
            _updateOperation = updateOperation;
            _system = system;
            _auditController = auditController;
        }
        #endregion

        #region Process
        public void Process()
        {
            IImportProcess importProcess = null;

            try
            {
                ImportHelper wrapper = new ImportHelper(_transformDef.TransformId, _auditController);
                // If the type option matches no case, CreateImportObject throws before
                // importProcess is assigned, so the finally block below has nothing to dispose.
                importProcess = CreateImportObject();
                importProcess.Initialise(_transformDef.TransformId, _iterator, _updateOperation, _errAction, wrapper, _system, _auditController);
                importProcess.CreateTransactions();
            }
            finally
            {
                // Runs on success and on failure. Any exception from Initialise or
                // CreateTransactions still propagates to the caller after disposal.
                if ((importProcess != null) && (importProcess is IDisposable))
                {
                    ((IDisposable)importProcess).Dispose();
                    importProcess = null;
                }
            }
        }
        #endregion

        #region Dispose
        public void Dispose()
        {
            Dispose(true);
            // Stops the finalizer from running later for an object that has already been disposed
            // explicitly.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {

            }
        }

        ~PushDataInterop()
        {
            Dispose(false);
        }
        #endregion

        #region Object Instantiation
        /// <summary>
        /// Reads the option named by GlobalResources.SYS_CONNECT_TRAN_TYPE_OPT as a string,
        /// converts it to ImportTypeEnum and returns a new importer for that type. For example, a
        /// value converting to ItemBatch yields a PushDataItemBatch. Each call creates a fresh
        /// instance.
        /// </summary>
        private IImportProcess CreateImportObject()
        {
            ImportTypeEnum importType = Realisable.Utils.Converter.ConvertTo<ImportTypeEnum>(_transformDef.Options.GetProperty<string>(GlobalResources.SYS_CONNECT_TRAN_TYPE_OPT));
            switch (importType)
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
            }

            throw new NotImplementedException();
        }
        #endregion

        private Realisable.JobDefinition.TransformDefinition _transformDef;
        private Realisable.Data.Transform.TransactionIterator _iterator;
        private bool _testMode;
        private eTransformErrorAction _errAction;
        private eERPUpdateOperation _updateOperation;
        private Realisable.Utils.DTO.SystemConnectorDTO _system;
        private Realisable.Data.Transform.ITransformAuditController _auditController;
    }
}
