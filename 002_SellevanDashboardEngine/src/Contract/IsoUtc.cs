using System;
using System.Globalization;

namespace Sellevan.Dashboard.Engine.Contract
{
    /// <summary>
    /// Every timestamp on the wire is UTC with a trailing "Z", in this exact format, so both
    /// sides print the same shape no matter what culture the machine running them uses.
    /// </summary>
    public static class IsoUtc
    {
        /// <summary>
        /// Quoted T and Z are literals, and HH is a 24-hour clock. For example 5 March 2024 at
        /// 14:07:09 UTC formats as "2024-03-05T14:07:09Z". Fractional seconds are dropped.
        /// </summary>
        private const string Pattern = "yyyy-MM-dd'T'HH:mm:ss'Z'";

        public static string Format(DateTime utc)
        {
            // Converts before formatting, because a Local time printed as is would carry a "Z" it
            // doesn't deserve.
            return ToUtc(utc).ToString(Pattern, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null stays null, so a missing time is sent as null rather than as an empty string.
        /// </summary>
        public static string Format(DateTime? utc)
        {
            return utc.HasValue ? Format(utc.Value) : null;
        }

        public static DateTime? Parse(string value)
        {
            // Blank or whitespace-only input gives null rather than a parse failure.
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            DateTime parsed;
            // AssumeUniversal reads a value with no zone as UTC; AdjustToUniversal converts a
            // value with an offset, so "…+01:00" comes back one hour earlier. Input that will not
            // parse gives null, not an exception.
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
            {
                // Makes the Kind Utc explicitly, so a later ToUtc call returns the value
                // unchanged.
                return DateTime.SpecifyKind(parsed, DateTimeKind.Utc);
            }

            return null;
        }

        public static DateTime ToUtc(DateTime value)
        {
            switch (value.Kind)
            {
                case DateTimeKind.Utc:
                    return value;
                case DateTimeKind.Local:
                    // Uses this machine's time zone; the shift depends on where the code runs.
                    return value.ToUniversalTime();
                default:
                    // Unspecified is treated as UTC, because every value on this wire is UTC.
                    return DateTime.SpecifyKind(value, DateTimeKind.Utc);
            }
        }
    }
}
