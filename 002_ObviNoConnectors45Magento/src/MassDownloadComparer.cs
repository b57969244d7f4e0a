/*
 * Equality comparer that counts two Hashtables as equal when both hold a non-empty sku whose
 * string forms match exactly. The hash code uses the same sku, so equal records always fall in the
 * same bucket.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace ObviNo.Connectors45.Magento
{
	public class MassDownloadComparer : IEqualityComparer<object>
	{ 
		public bool Equals(object x, object y) {
			if (x != null && y != null && x is Hashtable && y is Hashtable) {
				var xDict = (Hashtable)x;
				var yDict = (Hashtable)y;
                if (xDict.ContainsKey("sku") && yDict.ContainsKey("sku")) {
                    var xSku = Convert.ToString(xDict["sku"]);
                    var ySku = Convert.ToString(yDict["sku"]);
                    if (!string.IsNullOrEmpty(xSku) && !string.IsNullOrEmpty(ySku)) {
                        return xSku == ySku;
                    }
                }
			}
			// Anything else compares unequal, even the same Hashtable reference without a sku, so
			// such items are never merged.
			return false;
		}

		public int GetHashCode(object obj) { 
			var dict = obj as Hashtable;
			if (dict != null && dict.ContainsKey("sku")) {
				var sku = Convert.ToString(dict["sku"]);
				if (!string.IsNullOrEmpty(sku)) {
					return sku.GetHashCode();
				}
			}
			// Falls back to the object's own hash code; a null obj throws here.
			return obj.GetHashCode();
		}
	}
}
