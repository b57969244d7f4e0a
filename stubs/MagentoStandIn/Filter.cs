// Stand-in for the Magento shop: matches entities against a Magento v1 list filter.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace MagentoStandIn
{
    /// <summary>
    /// A filter is a struct of field -> value (equals) or field -> struct of operator -> value
    /// (eq, neq, like, nlike, in, nin, gt, lt, gteq, moreq, lteq, from, to, null, notnull, finset).
    /// Values compare as numbers when both sides are numbers, else as text ignoring case, as MySQL
    /// does. A missing field matches only "null".
    /// </summary>
    public static class Filter
    {
        public static List<Hashtable> Apply(IEnumerable<Hashtable> entities, object filters)
        {
            Hashtable conditions = filters as Hashtable;
            if (conditions == null)
            {
                return entities.ToList();
            }
            return entities.Where(entity => Matches(entity, conditions)).ToList();
        }

        public static bool Matches(Hashtable entity, Hashtable conditions)
        {
            foreach (DictionaryEntry condition in conditions)
            {
                string value = Store.Str(entity[condition.Key]);
                Hashtable operators = condition.Value as Hashtable;
                if (operators == null)
                {
                    if (!Test(value, "eq", condition.Value))
                    {
                        return false;
                    }
                    continue;
                }
                foreach (DictionaryEntry op in operators)
                {
                    if (!Test(value, op.Key.ToString(), op.Value))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private static bool Test(string value, string op, object operand)
        {
            if (op == "null")
            {
                return value == null;
            }
            if (op == "notnull")
            {
                return value != null;
            }
            if (value == null)
            {
                return false;
            }
            switch (op)
            {
                case "eq":
                    return Compare(value, Store.Str(operand)) == 0;
                case "neq":
                    return Compare(value, Store.Str(operand)) != 0;
                case "like":
                    return Like(value, Store.Str(operand));
                case "nlike":
                    return !Like(value, Store.Str(operand));
                case "in":
                    return List(operand).Any(item => Compare(value, item) == 0);
                case "nin":
                    return !List(operand).Any(item => Compare(value, item) == 0);
                case "gt":
                    return Compare(value, Store.Str(operand)) > 0;
                case "lt":
                    return Compare(value, Store.Str(operand)) < 0;
                case "gteq":
                case "moreq":
                case "from":
                    return Compare(value, Store.Str(operand)) >= 0;
                case "lteq":
                case "to":
                    return Compare(value, Store.Str(operand)) <= 0;
                case "finset":
                    // Items are trimmed before they are compared, unlike MySQL's FIND_IN_SET,
                    // which compares each comma-separated item exactly, spaces included.
                    return value.Split(',').Any(item => Compare(item.Trim(), Store.Str(operand)) == 0);
                default:
                    throw new MagentoFault(101, "Invalid filters given. Details in error message.\nUnknown operator '" + op + "'.");
            }
        }

        private static IEnumerable<string> List(object operand)
        {
            if (operand is IEnumerable && !(operand is string))
            {
                return ((IEnumerable)operand).Cast<object>().Select(Store.Str);
            }
            string text = Store.Str(operand) ?? string.Empty;
            return text.Split(',').Select(item => item.Trim());
        }

        private static int Compare(string left, string right)
        {
            if (right == null)
            {
                return 1;
            }
            decimal leftNumber, rightNumber;
            if (decimal.TryParse(left, NumberStyles.Float, CultureInfo.InvariantCulture, out leftNumber)
                && decimal.TryParse(right, NumberStyles.Float, CultureInfo.InvariantCulture, out rightNumber))
            {
                return leftNumber.CompareTo(rightNumber);
            }
            return string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Like(string value, string pattern)
        {
            if (pattern == null)
            {
                return false;
            }
            // A backslash in the pattern matches only a literal backslash here and does not escape
            // % or _, unlike MySQL's LIKE, where \% and \_ match a literal percent sign or
            // underscore.
            string regex = "^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$";
            return Regex.IsMatch(value, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
