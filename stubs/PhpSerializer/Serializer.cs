// Replacement for the PHP serialized-text reader that Client uses for order product_options.
using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace ObviNo.Connectors45.Magento
{
    /// <summary>
    /// Reads text written by PHP's serialize(). A PHP array whose keys are 0..n-1 in order (n > 0) becomes
    /// an ArrayList; any other array, and an object's properties, become a Hashtable. Scalars become
    /// string, int (long when too large), double, bool or null.
    /// </summary>
    public class Serializer
    {
        private byte[] _text;
        private int _pos;

        public object Deserialize(string text)
        {
            // String lengths count UTF-8 bytes, so the reader walks the bytes.
            _text = Encoding.UTF8.GetBytes(text);
            _pos = 0;
            return ReadValue();
        }

        private object ReadValue()
        {
            if (_pos >= _text.Length)
            {
                throw new FormatException("Unexpected end of PHP serialized text.");
            }

            char type = (char)_text[_pos];
            switch (type)
            {
                case 'N':
                    Expect("N;");
                    return null;
                case 'b':
                    Expect("b:");
                    return ReadUntil(';') != "0";
                case 'i':
                    Expect("i:");
                    long number = long.Parse(ReadUntil(';'), CultureInfo.InvariantCulture);
                    if (number >= int.MinValue && number <= int.MaxValue)
                    {
                        return (int)number;
                    }

                    return number;
                case 'd':
                    Expect("d:");
                    return ReadDouble(ReadUntil(';'));
                case 's':
                    Expect("s:");
                    return ReadString();
                case 'a':
                    Expect("a:");
                    return ReadArray();
                case 'O':
                    Expect("O:");
                    // The object's class name is read and then dropped. An object therefore comes
                    // back as a plain Hashtable of its properties, the same shape an associative
                    // array gives.
                    ReadString();
                    Expect(":");
                    // An object is read as the Hashtable of its properties.
                    return ToHashtable(ReadArray());
                default:
                    // PHP's serialize() also writes r: and R: for references and C: for objects
                    // with custom serialization. Those letters, like any other unknown type
                    // letter, throw here instead of being read.
                    throw new FormatException(string.Format("Unsupported PHP serialized type '{0}' at byte {1}.", type, _pos));
            }
        }

        /// <summary>
        /// Reads N:"..." (the part after "s:"); N is the length in UTF-8 bytes.
        /// </summary>
        private string ReadString()
        {
            int length = int.Parse(ReadUntil(':'), CultureInfo.InvariantCulture);
            Expect("\"");
            string value = Encoding.UTF8.GetString(_text, _pos, length);
            _pos += length;
            Expect("\"");
            // PHP's unserialize() requires the semicolon after a string value. This reader also
            // accepts a string without one, because an object's class name is followed by a colon
            // instead.
            if (_pos < _text.Length && _text[_pos] == ';')
            {
                _pos++;
            }

            return value;
        }

        /// <summary>
        /// Reads N:{key;value...} (the part after "a:").
        /// </summary>
        private object ReadArray()
        {
            int count = int.Parse(ReadUntil(':'), CultureInfo.InvariantCulture);
            Expect("{");
            object[] keys = new object[count];
            object[] values = new object[count];
            bool isList = count > 0;
            for (int i = 0; i < count; i++)
            {
                keys[i] = ReadValue();
                values[i] = ReadValue();
                isList = isList && keys[i] is int && (int)keys[i] == i;
            }

            Expect("}");

            if (isList)
            {
                return new ArrayList(values);
            }

            Hashtable table = new Hashtable();
            for (int i = 0; i < count; i++)
            {
                table[keys[i]] = values[i];
            }

            return table;
        }

        private static Hashtable ToHashtable(object array)
        {
            ArrayList list = array as ArrayList;
            if (list == null)
            {
                return (Hashtable)array;
            }

            Hashtable table = new Hashtable();
            for (int i = 0; i < list.Count; i++)
            {
                table[i] = list[i];
            }

            return table;
        }

        private static double ReadDouble(string text)
        {
            switch (text)
            {
                case "INF":
                    return double.PositiveInfinity;
                case "-INF":
                    return double.NegativeInfinity;
                case "NAN":
                    return double.NaN;
                default:
                    return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
        }

        private string ReadUntil(char end)
        {
            int start = _pos;
            while (_pos < _text.Length && _text[_pos] != end)
            {
                _pos++;
            }

            if (_pos >= _text.Length)
            {
                throw new FormatException(string.Format("Missing '{0}' after byte {1}.", end, start));
            }

            string value = Encoding.ASCII.GetString(_text, start, _pos - start);
            _pos++;
            return value;
        }

        private void Expect(string token)
        {
            for (int i = 0; i < token.Length; i++)
            {
                if (_pos >= _text.Length || _text[_pos] != token[i])
                {
                    throw new FormatException(string.Format("Expected '{0}' at byte {1}.", token, _pos));
                }

                _pos++;
            }
        }
    }
}
