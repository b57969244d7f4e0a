using System.Collections;
using Realisable.Data.Transform;

namespace ObviNo.Connectors45.Magento.ExtensionMethods
{
    public static class IManExtension
    {
        /// <summary>
        /// Determines whether a transaction is able to have the given field set.
        /// </summary>
        /// <param name="transaction">The transaction being checked.</param>
        /// <param name="fieldName">The field being checked on the transaction.</param>
        /// <returns>true if the given field has ben declared on the transaction, is set and is not a list; otherwise, returns false.</returns>
        public static bool CanFieldBeSet(this Transaction transaction, string fieldName)
        {
            // A field that is declared but unset counts as not settable.
            var result = transaction.HasField(fieldName) && transaction.IsFieldSet(fieldName);

            if (result)
            {
                var item = transaction.GetValue(fieldName);
                // A field holding an ArrayList is treated as a child list, not a scalar, and is
                // reported as not settable.
                result = !(item is ArrayList);
            }

            return result;
        }

        /// <summary>
        /// Sets the value for a given field on a transaction
        /// </summary>
        /// <param name="transaction">The transaction being updated.</param>
        /// <param name="fieldName">The field being updated on the transaction.</param>
        /// <param name="value">The new value for the transaction.</param>
        public static void SetFieldValue(this Transaction transaction, string fieldName, object value)
        {
            // Passes true as the third argument of the library overload, which takes precedence
            // over this extension for the same call shape.
            transaction.SetFieldValue(fieldName, value, true);
        }
    }
}
