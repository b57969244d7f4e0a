/*
 * Copies values from a Transaction onto connector objects by reflection and reports problems to
 * the audit controller under the transform id given at construction. Each public SetField overload
 * stores the transaction in _currentTran for the length of the call and clears it in a finally
 * block. It then checks CanFieldBeSet, reads the value and hands it to the private SetField, which
 * finds the property and coerces the value to the property's type. SetFieldDecimal rounds the
 * value before that same step.
 */
using System;
using System.Collections;
using System.Reflection;
using Realisable.Data.Transform;
using Realisable.Log;
using System.Collections.Generic;

namespace ObviNo.Connectors45.Magento
{
    internal class ImportHelper
    {
        private string _transformId;
        /// <summary>
        /// Holds the transaction only while a SetField call runs; the finally blocks reset it to
        /// null even when coercion throws.
        /// </summary>
        private Transaction _currentTran;

        public ImportHelper(string transformId, ITransformAuditController auditController)
        {
            _transformId = transformId;
            AuditController = auditController;
        }
    
        public ITransformAuditController AuditController { get; private set; }

        public void SetField(Customer cust, string fieldName, Transaction transaction)
        {
            try
            {
                _currentTran = transaction;

                if (CanFieldBeSet(transaction, fieldName))
                {
                    SetField(cust, fieldName, transaction.GetValue(fieldName));
                }
            }
            finally
            {
                _currentTran = null;
            }
        }

        public void SetField(CustomerAddress address, string fieldName, Transaction transaction, bool isInline)
        {
            try
            {
                _currentTran = transaction;

                // Inline addresses read prefixed transaction fields, so fieldName "City" reads
                // "Address_City" from the transaction but sets the property City.
                if (isInline)
                {
                    string tranFieldName = "Address_" + fieldName;
                    if (CanFieldBeSet(transaction, tranFieldName))
                    {
                        SetField(address, fieldName, transaction.GetValue(tranFieldName));
                    }
                }
                else
                {
                    if (CanFieldBeSet(transaction, fieldName))
                    {
                        SetField(address, fieldName, transaction.GetValue(fieldName));
                    }
                }
            }
            finally
            {
                _currentTran = null;
            }
        }

        public void SetField(Sublogin sublogin, string fieldName, Transaction transaction)
        {
            try
            {
                _currentTran = transaction;

                if (CanFieldBeSet(transaction, fieldName))
                {
                    SetField(sublogin, fieldName, transaction.GetValue(fieldName));
                }
            }
            finally
            {
                _currentTran = null;
            }
        }

        public void SetField(ObviNoSublogin sublogin, string fieldName, Transaction transaction)
        {
            try
            {
                _currentTran = transaction;

                if (CanFieldBeSet(transaction, fieldName))
                {
                    SetField(sublogin, fieldName, transaction.GetValue(fieldName));
                }
            }
            finally
            {
                _currentTran = null;
            }
        }

        public void SetField(CatalogProduct prod, string fieldName, Transaction transaction)
        {
            try
            {
                _currentTran = transaction;

                if (CanFieldBeSet(transaction, fieldName))
                {
                    SetField(prod, fieldName, transaction.GetValue(fieldName));
                }
            }
            finally
            {
                _currentTran = null;
            }
        }

        /// <summary>
        /// The transaction field and the target property can have different names here;
        /// tranFieldName is checked and read, while fieldName selects the property.
        /// </summary>
        public void SetField(object obj, string fieldName, Transaction transaction, string tranFieldName)
        {
            try
            {
                _currentTran = transaction;

                if (CanFieldBeSet(transaction, tranFieldName))
                {
                    SetField(obj, fieldName, transaction.GetValue(tranFieldName));
                }
            }
            finally
            {
                _currentTran = null;
            }
        }

        public void SetFieldDecimal(object obj, string fieldName, Transaction transaction, int decimalPlaces)
        {
            try
            {
                _currentTran = transaction;

                if (CanFieldBeSet(transaction, fieldName))
                {
                    object value = transaction.GetValue(fieldName);
                    SetFieldDecimal(obj, fieldName, value, decimalPlaces);
                }
            }
            finally
            {
                _currentTran = null;
            }
        }

        /// <summary>
        /// decimal.Round uses banker's rounding by default, so 2.345 rounded to 2 places gives 2.34
        /// and 2.355 gives 2.36. A null value sets nothing.
        /// </summary>
        public void SetFieldDecimal(object obj, string fieldName, object value, int decimalPlaces)
        {
            if (value != null)
            {
                value = decimal.Round(Convert.ToDecimal(value), decimalPlaces);
                SetField(obj, fieldName, value);
            }
        }

        /// <summary>
        /// The property is matched case-insensitively, must be public, must be an instance member
        /// and must be declared on the object's own runtime type, so inherited properties are not
        /// found. When no property matches, nothing is set.
        /// </summary>
        private void SetField(object obj, string fieldName, object value)
        {
            object coercedValue = null;

            PropertyInfo prop = obj.GetType().GetProperty(fieldName, BindingFlags.IgnoreCase | BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
            if (prop != null)
            {
                Type propertyType = prop.PropertyType;
                if (value.GetType() == propertyType)
                {
                    coercedValue = value;               // No conversion neeed
                }
                if (propertyType == typeof (string))
                {
                    coercedValue = value.ToString();
                }

                else if (propertyType == typeof (string[]))
                {
                    // The value is split on commas with empty entries dropped, so "a,,b" gives
                    // ["a","b"]; the parts are not trimmed, so "a, b" gives "a" and " b".
                    coercedValue = value.ToString().Split(new char[]
                    {
                        ','
                    }, StringSplitOptions.RemoveEmptyEntries);
                }

                else if (propertyType == typeof (DateTime))
                {
                    // Parsing uses the current culture, and .Date drops the time of day.
                    coercedValue = DateTime.Parse(value.ToString()).Date;
                }

                else if (propertyType == typeof (decimal))
                {
                    // The Convert methods parse strings with the current culture and throw
                    // FormatException or OverflowException for text that does not fit the target
                    // type.
                    coercedValue = Convert.ToDecimal(value);
                }

                else if (propertyType == typeof (int))
                {
                    coercedValue = Convert.ToInt32(value);
                }
                else if (propertyType == typeof (long))
                {
                    coercedValue = Convert.ToInt64(value);
                }
                 else if (propertyType == typeof(short))
                {
                    coercedValue = Convert.ToInt16(value);
                }
                else if (propertyType == typeof(bool))
                {
                    coercedValue = Convert.ToBoolean(value);
                }
                
                prop.SetValue(obj, coercedValue, null);
            }
        }

        /// <summary>
        /// A field qualifies only when the transaction has it, it is marked as set, and its value
        /// is not an ArrayList, so list-valued fields are never copied by these methods.
        /// </summary>
        public bool CanFieldBeSet(Transaction transaction, string fieldName)
        {
            bool result = transaction.HasField(fieldName) && transaction.IsFieldSet(fieldName);
            if (result)
            {
                result = !(transaction.GetValue(fieldName) is ArrayList);
            }
            return result;
        }

        public void LogError(Transaction transaction, Exception ex, string errorMsg)
        {
            string errorMessage = string.Empty;
            if (ex != null)
            {
                // The audit message becomes "errorMsg - exception message", and ResultCode is the
                // exception's type name, such as "FormatException".
                errorMessage = (ex != null) ? string.Format("{0} - {1}", errorMsg, ex.Message) : string.Format("{0} {1}", errorMsg, ex.Message);
            }
            else
            {
                // Without an exception, the message is used unchanged and ResultCode stays null.
                errorMessage = errorMsg;
            }

            AuditController.OnError(_transformId, new List<ErrorEntry>
            {
                new ErrorEntry
                {
                    ErrorReason = errorMessage,
                    ResultCode = ex != null ? ex.GetType().Name : null
                }
            }, transaction);
        }

        public void LogError(Transaction transaction, string error)
        {
            // Reports a single error entry carrying only a reason, with no result code.
            AuditController.OnError(_transformId, new List<ErrorEntry>
            {
                new ErrorEntry
                {
                    ErrorReason = error
                }
            }, transaction);
        }

        public void LogWarning(Transaction transaction, string warning)
        {
            // Warnings go through OnWarning in the same one-entry shape as errors.
            AuditController.OnWarning(_transformId, new List<ErrorEntry>
            {
                new ErrorEntry
                {
                    ErrorReason = warning
                }
            }, transaction);
        }


    }
}
