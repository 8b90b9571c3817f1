using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Dashboard.Engine.SystemMonitoring
{
    /// <summary>
    /// Turns stored samples into a history series for the UI charts.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Twenty-four hours is drawn raw, one point per sample. A week is bucketed to the hour, about 168
    /// points, and each point carries the mean and the peak of its hour. Averaging alone would hide a
    /// short spike.
    /// </para>
    /// <para>
    /// Each point is emitted only for a dimension that point actually has data for, so a gap in CPU
    /// data never drags a memory mean toward zero.
    /// </para>
    /// </remarks>
    public static class SystemHistoryBuilder
    {
        /// <summary>The UI's 24-hour range.</summary>
        public static readonly TimeSpan DayWindow = TimeSpan.FromHours(24);
        /// <summary>The UI's week range.</summary>
        public static readonly TimeSpan WeekWindow = TimeSpan.FromDays(7);

        /// <summary>Whether a range name is one the endpoint serves.</summary>
        public static bool IsValidRange(string range) =>
            range == "24h" || range == "7d";

        /// <summary>The history for one range, measured back from <paramref name="nowUtc"/>.</summary>
        /// <exception cref="ArgumentException">
        /// The range is neither <c>24h</c> nor <c>7d</c>.
        /// </exception>
        public static SystemHistory Build(IEnumerable<SystemSample> samples, string range, DateTime nowUtc)
        {
            // The range is checked before anything else, so an unknown name fails even when there
            // are no samples.
            if (!IsValidRange(range))
            {
                throw new ArgumentException(
                    "Unknown history range '" + range + "'; expected 24h or 7d.", "range");
            }

            // Normalised to UTC so the window bounds compare like for like with the sample
            // timestamps.
            var now = IsoUtc.ToUtc(nowUtc);
            var window = range == "24h" ? DayWindow : WeekWindow;
            // For 7d: now 2024-style 12:00 Sunday gives from = 12:00 the previous Sunday; samples
            // strictly after that count.
            var from = now - window;

            // Exclusive at the start, inclusive at the end: a range is the window that ends now, so a
            // sample taken at exactly now - 24h belongs to the previous window, not both.
            var inWindow = (samples ?? Enumerable.Empty<SystemSample>())
                .Where(s => s != null && s.Utc > from && s.Utc <= now)
                .OrderBy(s => s.Utc)
                .ToList();

            var history = new SystemHistory { Range = range };
            if (range == "24h")
            {
                // Raw points put the one reading in both the mean and the peak, so the chart reads
                // both fields the same way in either range.
                history.Points = inWindow.Select(s => new SystemPoint
                {
                    Utc = IsoUtc.Format(s.Utc),
                    CpuAvg = s.CpuPercent,
                    CpuMax = s.CpuPercent,
                    MemoryAvg = s.MemoryPercent,
                    MemoryMax = s.MemoryPercent,
                }).ToList();
            }
            else
            {
                // Bucketing runs on the already windowed and sorted list, so the first and last
                // hours may be partial.
                history.Points = BucketHourly(inWindow);
            }
            return history;
        }

        /// <summary>
        /// Buckets samples to the clock hour they were taken in, emitting mean and peak per dimension
        /// per bucket — and only for a dimension a given bucket actually has data for.
        /// </summary>
        public static List<SystemPoint> BucketHourly(IEnumerable<SystemSample> samples) =>
            (samples ?? Enumerable.Empty<SystemSample>())
            .Where(s => s != null)
            .GroupBy(s => HourStart(s.Utc))
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                // Only samples that carry a value count, so a bucket with three CPU readings and
                // one missing averages over three.
                var cpu = g.Where(s => s.CpuPercent.HasValue).Select(s => s.CpuPercent.Value).ToList();
                var memory = g.Where(s => s.MemoryPercent.HasValue).Select(s => s.MemoryPercent.Value).ToList();
                // A dimension with no readings in the hour stays null rather than 0, so the chart
                // shows a gap.
                return new SystemPoint
                {
                    Utc = IsoUtc.Format(g.Key),
                    CpuAvg = cpu.Count == 0 ? null : (double?)Math.Round(cpu.Average(), 1, MidpointRounding.AwayFromZero),
                    CpuMax = cpu.Count == 0 ? null : (double?)cpu.Max(),
                    MemoryAvg = memory.Count == 0 ? null : (double?)Math.Round(memory.Average(), 1, MidpointRounding.AwayFromZero),
                    MemoryMax = memory.Count == 0 ? null : (double?)memory.Max(),
                };
            })
            .ToList();

        /// <summary>The UTC start of the clock hour a timestamp falls in.</summary>
        public static DateTime HourStart(DateTime utc)
        {
            // Minutes, seconds and ticks are dropped: 14:59:59.9 and 14:00:00 share the 14:00
            // bucket.
            var u = IsoUtc.ToUtc(utc);
            return new DateTime(u.Year, u.Month, u.Day, u.Hour, 0, 0, DateTimeKind.Utc);
        }
    }
}
