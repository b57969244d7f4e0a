/*
 * Equality comparer that treats two Hashtable rows as the same item when both have a non-empty
 * "sku" entry with identical text. Anything else compares unequal, even an object with itself.
 * GetHashCode hashes the sku text when present, so rows that compare equal share a hash; other
 * objects fall back to their own hash code.
 */
using System.Collections;
using System.Collections.Generic;

namespace ObviNo.Connectors45.Magento
{
    public class MassDownloadComparer : IEqualityComparer<object>
    {
        public bool Equals(object x, object y)
        {
            if (x != null && y != null)
            {
                var firstTable = x as Hashtable;
                var secondTable = y as Hashtable;

                if (firstTable != null && secondTable != null)
                {
                    if (firstTable["sku"] != null && secondTable["sku"] != null)
                    {
                        var firstSku = firstTable["sku"].ToString();
                        var secondSku = secondTable["sku"].ToString();

                        if (!string.IsNullOrEmpty(firstSku) && !string.IsNullOrEmpty(secondSku))
                        {
                            return firstSku == secondSku;
                        }
                    }
                }

            }
            return false;
        }

        public int GetHashCode(object obj)
        {
            var table = obj as Hashtable;
            if (table != null && table.ContainsKey("sku") && table["sku"] != null)
            {
                return table["sku"].ToString().GetHashCode();
            }

            return obj.GetHashCode();
        }
    }
}
