using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Sellevan.Dashboard.Engine.SystemMonitoring
{
    /// <summary>Helpers shared by the console output parsers.</summary>
    internal static class ConsoleText
    {
        private static readonly string[] LineBreaks = new string[] { "\r\n", "\n", "\r" };

        /// <summary>Splits console output into lines, whatever line ending it uses.</summary>
        public static string[] Lines(string output)
        {
            // A null output yields one empty line rather than none, so callers' loops still run
            // once and find nothing.
            return (output ?? "").Split(LineBreaks, StringSplitOptions.None);
        }

        /// <summary>
        /// Invariant culture keeps "89.00" from being read as 8900 on a machine whose decimal mark
        /// is a comma.
        /// </summary>
        public static bool TryDouble(string text, out double value)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        public static bool TryLong(string text, out long value)
        {
            // NumberStyles.None rejects signs, spaces and separators, so only plain digit runs are
            // accepted; a value beyond long's range fails rather than wrapping.
            return long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>A case-insensitive, culture-invariant pattern for one console line.</summary>
        public static Regex Line(string pattern)
        {
            return new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }
}
