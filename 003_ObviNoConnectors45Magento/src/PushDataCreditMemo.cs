using System;
using System.Collections.Generic;
using Realisable.Assembly.DockManager;
using Realisable.JobDefinition;
using Realisable.Resources;
using Realisable.Data.Transform;
using Realisable.Log;
using Realisable.Utils.DTO;

namespace ObviNo.Connectors45.Magento {
	class PushDataCreditMemo : IImportProcess, IDisposable {
		//members for interface IImportProcess
		private Client _client = new Client();
		private string _transformId = null;
		private eTransformErrorAction _errAction;
		private TransactionIterator _iterator = null;
		private ImportHelper _wrapper = null;
		private eERPUpdateOperation _updateOp;
		private SystemConnectorDTO _system;
		private ITransformAuditController _auditController;

		private CookComputing.XmlRpc.XmlRpcStruct salesOrderCreditmemoData = null;
		private CookComputing.XmlRpc.XmlRpcStruct qtys = null;

		///	<summary>
		/// Initialises the import process and connects to Magento.
		/// </summary>
		public void Initialise(string transformId, Realisable.Data.Transform.TransactionIterator iterator, eERPUpdateOperation updateOperation, eTransformErrorAction errorAction, ImportHelper wrapper, SystemConnectorDTO system, ITransformAuditController auditController) {
			_auditController = auditController;
			_transformId = transformId;
			_iterator = iterator;
			_errAction = errorAction;
			_updateOp = updateOperation;
			_wrapper = wrapper;
			_system = system;
			_client.Connect(system);
		}
		public void CreateTransactions() {

			if (!_iterator.EOF) {
				int counter = 0;
				while (_iterator.Read()) {
					Transaction transaction = _iterator.Item();
					if (counter == 0) {
						// Only the first record's type is checked. The import is rejected outright
						// if it does not start with a CreditMemo header.
						if (transaction.TransactionId != "CreditMemo") {
							throw new Exception("Invalid Data Structure. The Credit Memo Import does not contain a [CreditMemo] record.");
						}
					}
					_wrapper.AuditController.OnProcess(_transformId, transaction);
					CreateEntry(transaction);
					counter++;
				}
			}
		}

		private void CreateEntry(Transaction transaction) {
			ApplicationObject creditMemo = ApplicationObject.Create();
			ErrorEntry errorEntry = new ErrorEntry();
			// qtys and salesOrderCreditmemoData are rebuilt for each memo. CreateDetailEntry
			// writes into the shared qtys field, so reusing them would carry one memo's lines into
			// the next.
			qtys = new CookComputing.XmlRpc.XmlRpcStruct();
			salesOrderCreditmemoData = new CookComputing.XmlRpc.XmlRpcStruct();
			try {
				// Without a mapped Order_Id the shop is never called and an error is audited.
				if (transaction.HasField("Order_Id") && transaction.IsFieldSet("Order_Id")) {
					string strOrderId = GetFieldValuesOrEmptyString("Order_Id", transaction);
					string strComment = GetFieldValuesOrEmptyString("Comment", transaction);

					string notifyCustomer = GetFieldValuesOrEmptyString("Notify_Customer", transaction);
					string refund = GetFieldValuesOrEmptyString("Refund", transaction);

					string adjustmentPositive = GetFieldValuesOrEmptyString("Adjustment_Positive", transaction);
					string adjustmentNegative = GetFieldValuesOrEmptyString("Adjustment_Negative", transaction);
					string shippingAmount = GetFieldValuesOrEmptyString("Shipping_Amount", transaction);

					//setData
					salesOrderCreditmemoData.Add("adjustment_positive", adjustmentPositive);
					salesOrderCreditmemoData.Add("adjustment_negative", adjustmentNegative);
					salesOrderCreditmemoData.Add("shipping_amount", shippingAmount);
					// Only the exact string "1" turns on notify or refund. Anything else,
					// including an empty or missing field, gives 0.
					int notifyCustInt = (notifyCustomer == "1") ? 1 : 0;
					// The comment is sent to the customer only when there is comment text and
					// notification is on.
					int includeCommentInt = ((strComment != "") && (notifyCustInt == 1)) ? 1 : 0;
					int refundInt = (refund == "1") ? 1 : 0;

					//This finds the detail transactions.
					//The relationship between the Complete Order transaction and the detail can easily be discern
					//simply by calling _iterator.HasChild() after each child transaction has been read.
					//To see the entire list of child transactions each call must reside between a MoveChild and MoveParent call.
					if (_iterator.HasChild("CreditMemoItem")) {
						if (_iterator.MoveChild("CreditMemoItem")) {
							int childCounter = 0;
							while (_iterator.Read()) {
								childCounter++;
								CreateDetailEntry(creditMemo, _iterator.Item());
							}
							_iterator.MoveParent();
						}
					}
					// The quantities are attached only after every child row has been merged in,
					// so the shop receives the totals.
					salesOrderCreditmemoData.Add("qtys", qtys);
					string strCreditMemoId = _client.CreateCreditMemo(strOrderId, salesOrderCreditmemoData, strComment, notifyCustInt, includeCommentInt, refundInt);
					// The id returned by the shop is written back only when the mapping defines a
					// CreditMemo_Id field.
					if (transaction.HasField("CreditMemo_Id")) {
						transaction.SetFieldValue("CreditMemo_Id", strCreditMemoId, true);
					}
					_wrapper.AuditController.OnInsert(_transformId, transaction);
				}
				else {
					errorEntry.ErrorReason = "No Magento Order_Id value mapped.";
					_auditController.OnError(_transformId, new List<ErrorEntry> { errorEntry }, transaction);
				}
			}
			catch (Exception e) {
				switch (_errAction) {
					case eTransformErrorAction.StopAll:
						_wrapper.LogError(transaction, e, "The credit memo could not be processed. The entry will be discarded.");
						// The exception is rethrown, which stops CreateTransactions and any memos
						// that follow.
						throw;
					case eTransformErrorAction.StopCurrent:
						_wrapper.LogError(transaction, e, "The credit memo could encountered an error. The entry will attempt re-save.");
						creditMemo.Update();
						_wrapper.AuditController.OnInsert(_transformId, transaction);
						break;
					case eTransformErrorAction.IgnoreCurrent:
						_wrapper.LogError(transaction, e, "The credit memo could not be processed. The entry will be discarded.");
						break;
				}
			}
			finally {
				// Every path through CreateEntry ends here. If the cursor was left on a child
				// record, this returns it to the CreditMemo level before the outer loop reads
				// again. MoveParent is also called after the child loop, so on that path this
				// check is what keeps the cursor from being moved up twice.
				if(_iterator.Item().TransactionId!="CreditMemo")_iterator.MoveParent();
			}
		}

		private void CreateDetailEntry(ApplicationObject creditMemo, Transaction transaction) {
			_wrapper.AuditController.OnProcess(_transformId, transaction);

			try {
				// Items with no Order_Item_Id or no Qty are skipped silently, with no audit or
				// error.
				if (transaction.HasField("Order_Item_Id") && transaction.IsFieldSet("Order_Item_Id")) {
					if (transaction.HasField("Qty") && transaction.IsFieldSet("Qty")) {
						string strOrderItemId = GetFieldValuesOrEmptyString("Order_Item_Id", transaction);
						string strQty = GetFieldValuesOrEmptyString("Qty", transaction);
						int qty;
						if (Int32.TryParse(strQty, out qty)) {
							//check to make sure the order_item_id isn't already present
							if (qtys.ContainsKey(strOrderItemId)) {
								// Repeated Order_Item_Id rows are summed into one entry, because
								// the shop takes one quantity per order line. For example, rows of
								// 2 and 3 for item 15 send 5. The stored value may be the original
								// string or an earlier int sum, so it goes through ToString before
								// parsing.
								int existingQty = int.Parse(qtys[strOrderItemId].ToString());
								qtys.Remove(strOrderItemId);
								qtys.Add(strOrderItemId, (qty + existingQty));
								_wrapper.AuditController.OnInsert(_transformId, transaction);
							}
							else {
								// The first quantity is stored as the raw string. TryParse has
								// already shown it is an integer, so a later duplicate can still
								// parse and add to it.
								qtys.Add(strOrderItemId, strQty);
								_wrapper.AuditController.OnInsert(_transformId, transaction);
							}
						}
						else {
							throw new Exception("Qty could not be parsed to an int.");
						}
					}
				}
			} catch (Exception e) {
				_wrapper.LogError(transaction, e, "Error whilst processing Credit Memo Item. The Item record will be discarded.");
				switch (_errAction) {
					case eTransformErrorAction.StopAll:
						// Under StopAll and IgnoreCurrent a bad item fails the whole memo, and
						// CreateEntry's handler decides the outcome. Under StopCurrent the item is
						// logged, dropped, and the memo goes ahead without it.
						throw;
					case eTransformErrorAction.IgnoreCurrent:
						throw;
					case eTransformErrorAction.StopCurrent:
						break;
					default:
						break;
				}
			}
		}
		/// <summary>
		/// Method to simply handle null references on.
		/// </summary>
		/// <param name="fieldname">the name of the transaction field to look for.</param>
		/// <returns>a string.  Empty string is returned if no value was found (or set).</returns>
		private static string GetFieldValuesOrEmptyString(string fieldname, Transaction transaction) {
			// A field that is missing or unset gives "" instead of throwing, so optional fields
			// such as the adjustments are sent as empty strings.
			if (transaction.HasField(fieldname) && transaction.IsFieldSet(fieldname)) {
				return transaction.GetValue(fieldname).ToString();
			}
			return "";
		}

		/// <summary>
		/// Disposes an object in memory.  Assumes the object passed implements IDisposable.
		/// </summary>
		/// <param name="obj">An object implementing IDisposable.</param>
		private static void DisposeObj(IDisposable obj) {
			if (obj != null) {
				obj.Dispose();
				obj = null;
			}
		}
		#region Combined IDisplose pattern.  See MS guidance and documentation here https://msdn.microsoft.com/en-us/library/b1yfkh5e(v=vs.110).aspx
		/// <summary>
		/// Performs tidy-up when the class is disposed.  
		/// </summary>
		public void Dispose() {
			// Dispose of unmanaged resources.
			Dispose(true);
			// Suppress finalization.
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// Dispose PushDataCreditMemo
		/// </summary>
		/// <param name="disposing">A boolean indicating if the instance of the object is Disposing or Finalising.</param>
		protected virtual void Dispose(bool disposing) {
			if (disposing) {
			}
			// _client is disposed on both the Dispose and finalizer paths, not only when disposing
			// is true.
			DisposeObj(_client);
		}
		/// <summary>
		/// The destructor and is called inside the system's Garbage Collection. It is non-deterministic, i.e. you cannot be sure it will be called.
		/// </summary>
		~PushDataCreditMemo() {
			Dispose(false);//pass false to indicate that the class instance is Finalising, not Disposing - assuming that the GC will handle the associated resources
		}
		#endregion
	}
}
