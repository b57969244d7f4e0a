using System;
using System.Linq;

namespace ObviNo.Connectors45.Magento.ExtensionMethods
{
    public static class ConnectorExtension
    {
        /// <summary>
        /// Checks if string contains only digits 0-9
        /// </summary>
        /// <param name="str"> The string</param>
        /// <returns>true if string contains only digits and is not empty otherwise false</returns>
        public static bool IsInteger(this string str)
        {
            // char.IsDigit also accepts other Unicode decimal digits, and any length passes, so a
            // true result does not guarantee int.Parse succeeds.
            return !string.IsNullOrEmpty(str) && str.All(char.IsDigit);
        }

        /// <summary>
        /// Capitalize first letter of given string
        /// </summary>
        /// <param name="s">string</param>
        /// <returns>string</returns>
        public static string UppercaseFirst(this string s)
        {
            // Check for empty string.
            if (string.IsNullOrEmpty(s))
            {
                // A null input also comes back as an empty string rather than null.
                return string.Empty;
            }
            // Return string with its first char uppercased.
            char[] chars = s.ToCharArray();
            // Only the first char changes, using the current culture; the rest stay as given.
            chars[0] = char.ToUpper(chars[0]);
            return new string(chars);
        }

        /// <summary>
        /// Determines if a Type is an array of specified type.
        /// </summary>
        /// <typeparam name="T">The type of the array element.</typeparam>
        /// <param name="type">The type to test.</param>
        /// <returns>true if the Type is an array of the specified type; otherwise, returns false.</returns>
        public static bool IsArrayOf<T>(this Type type)
        {
            // Matches single-dimension arrays of exactly T; arrays of derived types and
            // multi-dimensional arrays return false.
            return type == typeof(T[]);
        }
    }
}
