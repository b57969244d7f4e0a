// Stand-in for the host's SQL Server database: the LOOKUP table in memory and the statements run on it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    /// <summary>
    /// The LOOKUP table, empty at start, and the three statement forms the connector sends:
    /// SELECT * ... WHERE, INSERT INTO LOOKUP(cols) VALUES (...) and UPDATE LOOKUP SET ... WHERE, with
    /// every value a quoted literal ('' stands for a quote) and conditions joined by AND.
    /// </summary>
    public class LookupTable
    {
        public static readonly string[] Columns = new[] { "LOOKUPID", "LKUPKEY", "LKUPRESULT", "LKUPDESC" }
            .Concat(Enumerable.Range(1, 20).Select(i => string.Format("FLD{0:00}", i))).ToArray();

        private const string Literal = @"'(?<{0}>(?:[^']|'')*)'";
        private static readonly string Where = string.Format(@"\s+WHERE\s+(?<col>\w+)\s*=\s*{0}(?:\s+AND\s+(?<col>\w+)\s*=\s*{0})*\s*;?\s*$", string.Format(Literal, "val"));
        private static readonly Regex Select = new Regex(@"^\s*SELECT\s+\*\s+FROM\s+LOOKUP" + Where, RegexOptions.IgnoreCase);
        private static readonly Regex Insert = new Regex(string.Format(@"^\s*INSERT\s+INTO\s+LOOKUP\s*\(\s*(?<col>\w+)(?:\s*,\s*(?<col>\w+))*\s*\)\s*VALUES\s*\(\s*{0}(?:\s*,\s*{0})*\s*\)\s*;?\s*$", string.Format(Literal, "val")), RegexOptions.IgnoreCase);
        private static readonly Regex Update = new Regex(string.Format(@"^\s*UPDATE\s+LOOKUP\s+SET\s+(?<set>\w+)\s*=\s*{0}(?:\s*,\s*(?<set>\w+)\s*=\s*{0})*", string.Format(Literal, "new")) + Where, RegexOptions.IgnoreCase);

        public LookupTable()
        {
            Rows = new List<Dictionary<string, string>>();
        }

        /// <summary>
        /// Each row maps every column name (any case) to its text, or null.
        /// </summary>
        public List<Dictionary<string, string>> Rows { get; private set; }

        /// <summary>
        /// Runs one statement. A SELECT answers its rows; INSERT and UPDATE answer null, and count is
        /// the rows returned or affected. Anything else throws ArgumentException.
        /// </summary>
        public List<Dictionary<string, string>> Execute(string sql, out int count)
        {
            Match match;
            if ((match = Select.Match(sql)).Success)
            {
                List<Dictionary<string, string>> rows = Rows.Where(row => Matches(row, match)).ToList();
                count = rows.Count;
                return rows;
            }
            if ((match = Insert.Match(sql)).Success)
            {
                List<string> columns = Names(match, "col");
                List<string> values = Values(match, "val");
                if (columns.Count != values.Count)
                {
                    throw new ArgumentException("There are fewer columns in the INSERT statement than values specified in the VALUES clause.");
                }
                Dictionary<string, string> row = Columns.ToDictionary(column => column, column => (string)null, StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < columns.Count; i++)
                {
                    row[columns[i]] = values[i];
                }
                Rows.Add(row);
                count = 1;
                return null;
            }
            if ((match = Update.Match(sql)).Success)
            {
                List<string> columns = Names(match, "set");
                List<string> values = Values(match, "new");
                List<Dictionary<string, string>> rows = Rows.Where(row => Matches(row, match)).ToList();
                foreach (Dictionary<string, string> row in rows)
                {
                    for (int i = 0; i < columns.Count; i++)
                    {
                        row[columns[i]] = values[i];
                    }
                }
                count = rows.Count;
                return null;
            }
            throw new ArgumentException("The stand-in serves only SELECT * FROM LOOKUP, INSERT INTO LOOKUP and UPDATE LOOKUP statements: " + sql);
        }

        /// <summary>
        /// The WHERE conditions, compared as SQL Server's default collation does: ignoring case and
        /// trailing spaces.
        /// </summary>
        private static bool Matches(Dictionary<string, string> row, Match match)
        {
            List<string> columns = Names(match, "col");
            List<string> values = Values(match, "val");
            return columns.Select((column, i) => row[column] != null && string.Equals(row[column].TrimEnd(' '), values[i].TrimEnd(' '), StringComparison.OrdinalIgnoreCase)).All(same => same);
        }

        private static List<string> Names(Match match, string group)
        {
            List<string> names = match.Groups[group].Captures.Cast<Capture>().Select(capture => capture.Value).ToList();
            string unknown = names.FirstOrDefault(name => !Columns.Contains(name, StringComparer.OrdinalIgnoreCase));
            if (unknown != null)
            {
                throw new ArgumentException("Invalid column name '" + unknown + "'.");
            }
            return names;
        }

        private static List<string> Values(Match match, string group)
        {
            return match.Groups[group].Captures.Cast<Capture>().Select(capture => capture.Value.Replace("''", "'")).ToList();
        }
    }
}
