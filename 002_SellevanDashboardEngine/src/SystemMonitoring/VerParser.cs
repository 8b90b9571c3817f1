using System;
using System.Text.RegularExpressions;

namespace Sellevan.Dashboard.Engine.SystemMonitoring
{
    /// <summary>
    /// The identity fields lifted from a <c>ver</c> banner — what the processor is and what it runs.
    /// Plain values, so the parser is testable without a <see cref="SystemValues"/> to write into.
    /// </summary>
    public sealed class VerInfo
    {
        /// <summary>The product type.</summary>
        public string Model { get; set; }
        /// <summary>The running firmware version.</summary>
        public string Firmware { get; set; }
        /// <summary>Always <c>null</c> from <c>ver</c>.</summary>
        public string Serial { get; set; }
    }

    /// <summary>
    /// Parses <c>ver</c>, which states the hardware's model and firmware in one line.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <c>RMC4 Cntrl Eng [ v3.0.15 r1226855 ] Host Type Def[rmc4]</c>
    /// </para>
    /// <para>
    /// The <c>v</c> before the version is required, so only the version that follows it is read as
    /// the firmware. Output without a matching banner yields <c>null</c>.
    /// </para>
    /// </remarks>
    public static class VerParser
    {
        /// <summary>The command this parser is for.</summary>
        public const string Command = "ver";

        // Anchored at the start of the line, case-sensitive, and deliberately not supplied with a
        // trailing word boundary: <c>Host Type Def[rmc4]</c> follows with no space, and <c>\]</c> is
        // itself a non-word character.
        private static readonly Regex Banner = new Regex(
            @"^\s*(?<model>[A-Za-z0-9][A-Za-z0-9\-_]*)\s+Cntrl\s+Eng\s*\[\s*v(?<firmware>\d+(?:\.\d+)+)",
            RegexOptions.CultureInvariant | RegexOptions.Multiline);

        /// <summary>
        /// Parses the output of <c>ver</c>.
        /// </summary>
        /// <param name="output">All the text the command returned; may be empty.</param>
        /// <returns>The parsed identity fields, or <c>null</c> when the output holds no banner.</returns>
        public static VerInfo TryParse(string output)
        {
            // Null and empty are treated alike: no banner, no result.
            if (string.IsNullOrEmpty(output))
            {
                return null;
            }

            // Multiline lets the banner sit on any line of a longer output; the first matching
            // line wins.
            var match = Banner.Match(output);
            if (!match.Success)
            {
                return null;
            }

            // The serial is left null because the banner carries none; it is set from elsewhere.
            return new VerInfo
            {
                Model = match.Groups["model"].Value,
                Firmware = match.Groups["firmware"].Value,
                Serial = null,
            };
        }
    }
}
