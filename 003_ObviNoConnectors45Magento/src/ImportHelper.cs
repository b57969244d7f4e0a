/*
 * Copies fields from an import Transaction onto model objects and reports problems to the audit
 * controller under the transform id. Each public SetField overload records the transaction in
 * _currentTran and checks CanFieldBeSet, so only present, set, non-ArrayList fields are copied. It
 * then hands the value to the private reflection-based SetField, which converts it to the
 * property's type. _currentTran is cleared in finally even when conversion throws. LogError and
 * LogWarning wrap a message in a single ErrorEntry and pass it, with the transaction, to the audit
 * controller.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using Realisable.Data.Transform;

namespace ObviNo.Connectors45.Magento
{
    class ImportHelper
    {
        /// <summary>
        /// Identifies the transform on every error or warning sent to AuditController.
        /// </summary>
        private string _transformId;
        /// <summary>
        /// Holds the transaction only for the duration of a SetField call and is null otherwise.
        /// </summary>
        private Transaction _currentTran;

        public ITransformAuditController AuditController { get; private set; }

        public ImportHelper(string transformId, ITransformAuditController auditController)
        {
            _transformId = transformId;
            AuditController = auditController;
        }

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

        /// <summary>
        /// With isInline the value is read from the transaction field prefixed Address_ but written
        /// to the unprefixed property, so fieldName "City" reads Address_City and sets City.
        /// </summary>
        public void SetField(CustomerAddress address, string fieldName, Transaction transaction, bool isInline)
        {
            try
            {
                _currentTran = transaction;
                if (isInline)
                {
                    var inlineFieldName = "Address_" + fieldName;
                    if (CanFieldBeSet(transaction, inlineFieldName))
                    {
                        SetField(address, fieldName, transaction.GetValue(inlineFieldName));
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
        /// Lets the transaction field name differ from the property name: the check and the read
        /// use tranFieldName, and the write uses fieldName.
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
                    var value = transaction.GetValue(fieldName);
                    SetFieldDecimal(obj, fieldName, value, decimalPlaces);
                }
            }
            finally
            {
                _currentTran = null;
            }
        }

        /// <summary>
        /// Null values are ignored. Decimal.Round with no mode rounds halves to even, so 2.345 to 2
        /// places gives 2.34 and 2.355 gives 2.36. Convert.ToDecimal throws on text that is not a
        /// number in the current culture.
        /// </summary>
        public static void SetFieldDecimal(object obj, string fieldName, object value, int decimalPlaces)
        {
            if (value != null)
            {
                var decimalValue = Decimal.Round(Convert.ToDecimal(value), decimalPlaces);
                SetField(obj, fieldName, decimalValue);
            }
        }

        private static void SetField(object obj, string fieldName, object value)
        {
            object convertedValue = null;
            var objType = obj.GetType();

            // The name match ignores case, but DeclaredOnly excludes properties inherited from a
            // base class; when no property matches, the call does nothing.
            var prop = objType.GetProperty(fieldName,
                BindingFlags.IgnoreCase |
                BindingFlags.DeclaredOnly |
                BindingFlags.Instance |
                BindingFlags.Public);

            if (prop != null)
            {
                var propType = prop.PropertyType;

                // An exact type match is taken as is, but the chain below still runs and may
                // replace it; for an unlisted property type with a value of a different type,
                // convertedValue stays null and null is written.
                if (value.GetType() == propType)
                {
                    convertedValue = value;
                }

                if (propType == typeof(string))
                {
                    convertedValue = value.ToString();
                }
                else if (propType == typeof(string[]))
                {
                    // Comma-separated text becomes an array with empty entries dropped but spaces
                    // kept, so "a,,b" gives {"a","b"} and "a, b" gives {"a"," b"}.
                    convertedValue = value.ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                }
                else if (propType == typeof(System.DateTime))
                {
                    // Only the date part is kept, and the time of day is dropped.
                    convertedValue = DateTime.Parse(value.ToString()).Date;
                }
                else if (propType == typeof(decimal))
                {
                    convertedValue = Convert.ToDecimal(value);
                }
                else if (propType == typeof(int))
                {
                    convertedValue = Convert.ToInt32(value);
                }
                else if (propType == typeof(long))
                {
                    convertedValue = Convert.ToInt64(value);
                }
                else if (propType == typeof(short))
                {
                    convertedValue = Convert.ToInt16(value);
                }
                else if (propType == typeof(bool))
                {
                    convertedValue = Convert.ToBoolean(value);
                }

                prop.SetValue(obj, convertedValue, null);
            }
        }

        /// <summary>
        /// True only when the field exists, is set and its value is not an ArrayList, so
        /// list-valued fields are never copied by the SetField overloads.
        /// </summary>
        public static bool CanFieldBeSet(Transaction transaction, string fieldName)
        {
            var retVal = (transaction.HasField(fieldName) && transaction.IsFieldSet(fieldName));

            if (retVal)
            {
                var value = transaction.GetValue(fieldName);
                retVal = !(value is ArrayList);
            }

            return retVal;
        }

        public void LogError(Transaction transaction, Exception ex, string errorMsg)
        {
            string errorMessage = string.Empty;

            if (ex != null)
            {
                // The exception message is appended after a dash, and the exception's type name,
                // such as FormatException, goes into ResultCode.
                errorMessage = errorMsg + " - " + ex.Message;
            }
            else
            {
                errorMessage = errorMsg;
            }

            AuditController.OnError(_transformId, new List<Realisable.Log.ErrorEntry>()
            {
                new Realisable.Log.ErrorEntry()
                {
                    ErrorReason = errorMessage,
                    ResultCode = ex != null ? ex.GetType().Name : null
                }
            }, transaction);
        }

        public void LogError(Transaction transaction, string error)
        {
            AuditController.OnError(_transformId, new List<Realisable.Log.ErrorEntry>()
                {
                    new Realisable.Log.ErrorEntry()
                    {
                        ErrorReason = error
                    }
                }, transaction);
        }

        /// <summary>
        /// Uses the same single-entry shape as LogError but is sent through OnWarning.
        /// </summary>
        public void LogWarning(Transaction transaction, string warning)
        {
            AuditController.OnWarning(_transformId, new List<Realisable.Log.ErrorEntry>()
                {
                    new Realisable.Log.ErrorEntry()
                    {
                        ErrorReason = warning
                    }
                }, transaction);
        }
    }
}
