using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Dashboard.Engine.Energy
{
    /// <summary>
    /// Retention windows for energy history. Raw load levels are kept 30 days, and raw
    /// occupancy and climate samples 31 days. Past that, history lives on as hourly and
    /// then daily roll-ups.
    ///
    /// Roll-ups are restart-safe: the next window is worked out from the newest rolled
    /// hour, re-rolling an hour rewrites it whole, and daily rows are grouped by
    /// (local day, load).
    /// </summary>
    public static class EnergyRetention
    {
        /// <summary>Raw load levels kept this long; older history lives in hourly roll-ups.</summary>
        public static readonly TimeSpan RawLevels = TimeSpan.FromDays(30);
        /// <summary>Raw occupancy and climate samples kept this long.</summary>
        public static readonly TimeSpan RawOccupancyAndClimate = TimeSpan.FromDays(31);
        /// <summary>Hourly roll-ups kept this long.</summary>
        public static readonly TimeSpan Hourly = TimeSpan.FromDays(396);
        /// <summary>
        /// Sessions are kept as long as the hourly roll-ups, 396 days.
        /// </summary>
        public static readonly TimeSpan Sessions = TimeSpan.FromDays(396);
        /// <summary>Seed samples read just before a window so a stretch with no rows still
        /// inherits the state in effect; a day, give or take.</summary>
        public static readonly TimeSpan SeedLookback = TimeSpan.FromHours(26);
        /// <summary>
        /// A single pass rolls at most one week of hours, so catching up after a long gap takes
        /// several passes.
        /// </summary>
        public const int MaxHoursPerPass = 24 * 7;

        /// <summary>
        /// The hour window [from, toExclusive) to roll up next, from the newest rolled
        /// hour or, when nothing is rolled yet, the earliest raw row. Null = nothing to do.
        /// The window restarts an hour before the newest rolled hour, never earlier than
        /// the raw retention allows, and ends at the current hour or MaxHoursPerPass later,
        /// whichever comes first. The newest persisted hour may be a partial one; re-rolling
        /// it rewrites it whole.
        /// </summary>
        public static Tuple<DateTime, DateTime> HoursToRoll(DateTime? lastRolledHourUtc,
            DateTime? earliestRawUtc, DateTime nowUtc)
        {
            DateTime currentHour = LocalTime.HourStart(nowUtc);
            DateTime cursor;
            if (lastRolledHourUtc.HasValue)
            {
                // This steps back one hour from the newest rolled hour, so the hour that was
                // partial when it was last written gets rolled again whole.
                cursor = LocalTime.HourStart(lastRolledHourUtc.Value).AddHours(-1);
            }
            else if (earliestRawUtc.HasValue)
            {
                cursor = LocalTime.HourStart(earliestRawUtc.Value);
            }
            else
            {
                return null;
            }
            // The window never starts before raw retention, because raw rows older than 30 days
            // may already be gone. For example, at 2024-03-31T12:xx the floor is 03-01T12:00.
            DateTime floor = LocalTime.HourStart(currentHour - RawLevels);
            if (cursor < floor)
            {
                cursor = floor;
            }
            DateTime to = currentHour;
            // For example, with the cursor 200 hours back, the window is cut to 168 hours and the
            // rest is left to the next pass.
            if ((to - cursor).TotalHours > MaxHoursPerPass)
            {
                to = cursor.AddHours(MaxHoursPerPass);
            }
            // When the cursor has reached the current hour the window is empty, so the method
            // returns null.
            return to > cursor ? Tuple.Create(cursor, to) : null;
        }

        /// <summary>
        /// Aggregates hourly rows into daily rows keyed by LOCAL day and emits only days
        /// whose END has passed (a partial local day must not be compacted early).
        /// Returned tuples are (localDate, row), the row starting at the local day's start.
        /// </summary>
        public static List<Tuple<DateTime, LoadPeriodEnergy>> DailyFromHourly(IEnumerable<LoadPeriodEnergy> hourly,
            LocalTime clock, DateTime beforeUtc)
        {
            // Rows are grouped by local day rather than UTC day, so a DST day groups 23 or 25
            // hourly rows.
            return (hourly ?? Enumerable.Empty<LoadPeriodEnergy>())
                .GroupBy(r => new { Day = clock.LocalDate(r.StartUtc), r.LoadId })
                .Where(g => clock.DayEndUtc(g.Key.Day) <= beforeUtc)
                .Select(g => Tuple.Create(g.Key.Day, new LoadPeriodEnergy(
                    clock.DayStartUtc(g.Key.Day), g.Key.LoadId,
                    g.Sum(r => r.WattHours), g.Sum(r => r.OnSeconds))))
                .OrderBy(t => t.Item1).ThenBy(t => t.Item2.LoadId)
                .ToList();
        }
    }
}
