/*
 * Parses comma-separated text into rows of trimmed string fields and writes values back as
 * comma-separated lines, quoting a value only when it needs it. Parse walks the text one character
 * at a time with a quoted flag, passing each finished field to Finish and each finished line to
 * AddRow. Guard and Unguard are a pair: Guard puts an apostrophe in front of text whose first
 * character after any apostrophes is =, +, @, tab or carriage return, and Unguard removes exactly
 * one such apostrophe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Sellevan.Dashboard.Engine.Energy
{
    public static class Csv
    {
        /// <summary>
        /// A quote opens a quoted field only when nothing but whitespace has been gathered, and
        /// that whitespace is dropped. Text after the closing quote is kept untrimmed, so `a, "b,c"
        /// ,d` gives the row a, "b,c " (with its trailing space), d.
        /// </summary>
        public static List<List<string>> Parse(string text)
        {
            var rows = new List<List<string>>();
            if (string.IsNullOrEmpty(text)) return rows;
            // A leading byte order mark is dropped so it does not end up inside the first field.
            if (text[0] == '\uFEFF') text = text.Substring(1);
            var row = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;   // inside a quoted field
            bool wasQuoted = false; // current field began with a quote
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c == '"')
                    {
                        // Inside quotes, a doubled quote stands for one literal quote. Any other
                        // quote closes the field.
                        if (i + 1 < text.Length && text[i + 1] == '"')
                        {
                            field.Append('"');
                            i++;
                        }
                        else
                        {
                            quoted = false;
                        }
                    }
                    else
                    {
                        field.Append(c);
                    }
                    continue;
                }
                switch (c)
                {
                    // Carriage returns are skipped only outside quotes, so CRLF line ends act like
                    // LF while a CR inside a quoted field is kept.
                    case '\r':
                        continue;
                    case '"':
                        if (field.ToString().Trim().Length == 0)
                        {
                            field.Clear();
                            quoted = true;
                            wasQuoted = true;
                        }
                        else
                        {
                            // A quote after other text is taken literally, so x"y stays x"y.
                            field.Append(c);
                        }
                        continue;
                    case ',':
                        row.Add(Finish(field, wasQuoted));
                        field.Clear();
                        wasQuoted = false;
                        continue;
                    case '\n':
                        row.Add(Finish(field, wasQuoted));
                        field.Clear();
                        // AddRow is given whether the last field was quoted, so a line holding
                        // only "" still counts as a row.
                        AddRow(rows, row, wasQuoted);
                        wasQuoted = false;
                        row = new List<string>();
                        continue;
                }
                field.Append(c);
            }
            // This handles text that does not end in a newline. The check stops a final newline
            // from adding an empty extra row.
            if (field.Length > 0 || wasQuoted || row.Count > 0)
            {
                row.Add(Finish(field, wasQuoted));
                AddRow(rows, row, wasQuoted);
            }
            return rows;
        }

        public static string Line(params string[] fields)
        {
            return string.Join(",", fields.Select(Field));
        }

        public static string Guard(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // Apostrophes already in front are looked past, so '=x is guarded again and comes back
            // from Unguard as it was.
            char first = text.TrimStart('\'').FirstOrDefault();
            if (first == '=' || first == '+' || first == '@'
                || first == '\t' || first == '\r')
            {
                return "'" + text;
            }
            return text;
        }

        public static string Unguard(string text)
        {
            if (text != null && text.Length > 1 && text[0] == '\'')
            {
                char first = text.TrimStart('\'').FirstOrDefault();
                if (first == '=' || first == '+' || first == '@'
                    || first == '\t' || first == '\r')
                {
                    return text.Substring(1);
                }
            }
            return text;
        }

        /// <summary>
        /// A null value becomes an empty field. A value is quoted if it holds a comma, quote, CR or
        /// LF, or has leading or trailing whitespace, because Parse would otherwise trim it away; "
        /// a" is written as "\" a\"".
        /// </summary>
        private static string Field(string value)
        {
            if (value == null) return "";
            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0
                && value == value.Trim())
            {
                return value;
            }
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        private static string Finish(StringBuilder field, bool quoted)
        {
            string value = field.ToString();
            // Quoted fields keep their whitespace exactly; unquoted fields are trimmed.
            return quoted ? value : value.Trim();
        }

        private static void AddRow(List<List<string>> rows, List<string> row, bool lastQuoted)
        {
            // A row holding one empty unquoted field is a blank line and is skipped.
            if (row.Count == 1 && row[0].Length == 0 && !lastQuoted) return;
            rows.Add(row);
        }
    }
}
