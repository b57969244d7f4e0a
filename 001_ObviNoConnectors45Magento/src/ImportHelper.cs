/*
 * Copies values from Transaction fields onto customers, addresses, sublogins, products or any
 * object, by matching property names through reflection. Each public SetField stores the
 * transaction in _currentTran only while it runs and clears it in a finally block. Each one also
 * checks CanFieldBeSet before the private SetField converts the value to the property's type. The
 * logging methods forward error and warning entries, tagged with the transform id, to the audit
 * controller.
 */
using System;
using System.Collections;
using System.Reflection;
using Realisable.Data.Transform;
using Realisable.Log;
using CookComputing.XmlRpc;

namespace ObviNo.Connectors45.Magento
{
  internal class ImportHelper
  {
    public ImportHelper(string transformId, ITransformAuditController auditController)
    {
      _transformId = transformId;
      AuditController = auditController;
    }

    public ITransformAuditController AuditController { get; private set; }
    private string _transformId;

    private Transaction _currentTran;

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
    /// In inline mode the transaction field is read as "Address_" plus the name, but the property
    /// written is the bare name. For example, "City" reads Address_City and sets the address's City
    /// property.
    /// </summary>
    public void SetField(CustomerAddress address, string fieldName, Transaction transaction, bool isInline)
    {
      try
      {
        _currentTran = transaction;

        if (isInline)
        {
          string inlineFieldName = "Address_" + fieldName;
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
    /// Lets the property name differ from the transaction field name. Only tranFieldName is checked
    /// and read from the transaction.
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
    /// decimal.Round uses banker's rounding by default, so 2.345 to 2 places gives 2.34. A null
    /// value leaves the property untouched, while text that is not a number makes Convert.ToDecimal
    /// throw.
    /// </summary>
    public void SetFieldDecimal(object obj, string fieldName, object value, int decimalPlaces)
    {
      if (value != null)
      {
        var decimalValue = decimal.Round(Convert.ToDecimal(value), decimalPlaces);
        
        SetField(obj, fieldName, decimalValue);
      }
    }

    /// <summary>
    /// The property lookup ignores case but only searches properties declared on the runtime type
    /// itself, so inherited properties are not found and the call does nothing. For a type not
    /// listed below, the value is assigned only when its runtime type matches exactly; otherwise
    /// null is assigned.
    /// </summary>
    private void SetField(object obj, string fieldName, object value)
    {
      object fieldValue = null;
      Type type = obj.GetType();

      PropertyInfo field = type.GetProperty(fieldName, BindingFlags.DeclaredOnly | BindingFlags.IgnoreCase | BindingFlags.Instance |
                                                        BindingFlags.Public);
      if (field != null)
      {
        Type fieldType = field.PropertyType;
        if (value.GetType() == fieldType)
        {
          fieldValue = value;
        }

        if (fieldType == typeof(string))
        {
          fieldValue = value.ToString();
        }

        else if (fieldType == typeof(string[]))
        {
          // Commas split the text and empty pieces are dropped, so "a,,b" becomes ["a","b"].
          fieldValue = value.ToString().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        else if (fieldType == typeof(DateTime))
        {
          // Parsing follows the current culture and keeps only the date part, so any time of day
          // is discarded.
          fieldValue = DateTime.Parse(value.ToString()).Date;
        }

        else if (fieldType == typeof(decimal))
        {
          fieldValue = Convert.ToDecimal(value);
        }
        else if (fieldType == typeof(Int32))
        {
          fieldValue = Convert.ToInt32(value);
        }
        else if (fieldType == typeof(Int64))
        {
          fieldValue = Convert.ToInt64(value);
        }
        else if (fieldType == typeof(Int16))
        {
          fieldValue = Convert.ToInt16(value);
        }
        else if (fieldType == typeof(bool))
        {
          fieldValue = Convert.ToBoolean(value);
        }

        field.SetValue(obj, fieldValue, null);
      }
    }

    /// <summary>
    /// A field qualifies only if the transaction has it, it is set, and its value is not an
    /// ArrayList. List values are therefore never passed to the scalar conversion in SetField.
    /// </summary>
    public bool CanFieldBeSet(Transaction transaction, string fieldName)
    {
      bool result = transaction.HasField(fieldName) && transaction.IsFieldSet(fieldName);
      if (result)
      {
        object val = transaction.GetValue(fieldName);
        result = !(val is ArrayList);
      }
      return result;
    }
    /// <summary>
    /// With an exception, the reason becomes "errorMsg - ex.Message" and the result code becomes
    /// the exception type name. For example, "Save failed" with an InvalidOperationException whose
    /// message is "x" gives "Save failed - x" and code "InvalidOperationException". Without an
    /// exception, errorMsg is used alone with an empty code.
    /// </summary>
    public void LogError(Transaction transaction, Exception ex, string errorMsg)
    {
      string msg = string.Empty;
      if (ex != null)
      {
        msg = string.Format("{0} - {1}", errorMsg, ex.Message);
      }
      else
      {
        msg = errorMsg;
      }
      AuditController.OnError(_transformId, new System.Collections.Generic.List<ErrorEntry>() { new ErrorEntry() { ErrorReason = msg, ResultCode = ex != null ? ex.GetType().Name : string.Empty } }, transaction);
    }

    public void LogError(Transaction transaction, string error)
    {
      AuditController.OnError(_transformId, new System.Collections.Generic.List<ErrorEntry>() { new ErrorEntry() { ErrorReason = error} }, transaction);
    }

    public void LogWarning(Transaction transaction, string warning)
    {
      AuditController.OnWarning(_transformId, new System.Collections.Generic.List<ErrorEntry>() { new ErrorEntry() { ErrorReason = warning } }, transaction);
    }
  }
}
