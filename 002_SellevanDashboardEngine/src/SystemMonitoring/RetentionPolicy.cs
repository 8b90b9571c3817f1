using System;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Dashboard.Engine.SystemMonitoring
{
    /// <summary>
    /// How much system history is kept, and the rule that removes the rest.
    /// </summary>
    /// <remarks>
    /// Samples and hourly rollups have different lifetimes: a rollup is much
    /// smaller than its source, so it is kept long enough to show the trend.
    /// </remarks>
    public static class RetentionPolicy
    {
        /// <summary>Raw samples are deleted once they are older than a week.</summary>
        public static readonly TimeSpan RawSystemSamples = TimeSpan.FromDays(7);

        /// <summary>Hourly rollups are deleted once they are older than a year.</summary>
        public static readonly TimeSpan HourlySystemRollups = TimeSpan.FromDays(365);

        /// <summary>Alerts are deleted once they are older than ninety days.</summary>
        public static readonly TimeSpan Alerts = TimeSpan.FromDays(90);

        /// <summary>The cut-off for raw samples at a given moment.</summary>
        /// <remarks>Rows are removed when <c>captured_at_utc &lt; cut-off</c> — exactly a week old is kept.</remarks>
        public static DateTime RawSystemSamplesDeleteBefore(DateTime nowUtc)
        {
            // Each cut-off is taken from the UTC form of the given time, so a local time still
            // yields a UTC cut-off.
            return IsoUtc.ToUtc(nowUtc) - RawSystemSamples;
        }

        public static DateTime HourlySystemRollupsDeleteBefore(DateTime nowUtc)
        {
            return IsoUtc.ToUtc(nowUtc) - HourlySystemRollups;
        }

        public static DateTime AlertsDeleteBefore(DateTime nowUtc)
        {
            return IsoUtc.ToUtc(nowUtc) - Alerts;
        }

        /// <summary>Whether a row dated <paramref name="rowUtc"/> has fallen out of retention as of <paramref name="cutoff"/>.</summary>
        public static bool IsExpired(DateTime rowUtc, DateTime cutoff)
        {
            // Both sides are brought to UTC before comparing, so a row equal to the cut-off is
            // kept.
            return IsoUtc.ToUtc(rowUtc) < IsoUtc.ToUtc(cutoff);
        }
    }
}
