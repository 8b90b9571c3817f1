/*
 * Turns hourly per-load energy rows into a summary for one named range: a time series, per-room
 * totals with costs, and the largest loads. Build fills in missing arguments and gets the range's
 * first instant from RangeStart. It keeps only rows from that hour up to now whose room the scope
 * admits. Those rows feed the series, then a per-load tally grouped into room buckets, then the
 * same tally ranked as top loads. All rounding goes through Kwh and Cost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Dashboard.Engine.Energy
{
    /// <summary>
    /// Per-load energy over a requested range, scoped by the caller's room set.
    /// </summary>
    public static class EnergySummaryBuilder
    {
        public const int TopLoadCount = 10;

        public static bool IsValidRange(string range)
        {
            // A null range is rejected before the lookup; any value not in EnergyRanges.All is
            // invalid, and Build then uses "today".
            return range != null && EnergyRanges.All.Contains(range);
        }

        // "today" is from local midnight; the other ranges are whole local days ending today.
        public static DateTime RangeStart(string range, DateTime nowUtc, LocalTime clock)
        {
            var today = clock.LocalDate(nowUtc);
            // Today counts as the last day of each longer range, so if today is the 10th, week
            // starts at local midnight on the 4th; month spans 30 days and year 365.
            switch (range)
            {
                case "week": return clock.DayStartUtc(today.AddDays(-6));
                case "month": return clock.DayStartUtc(today.AddDays(-29));
                case "year": return clock.DayStartUtc(today.AddDays(-364));
                default: return clock.DayStartUtc(today);
            }
        }

        public static EnergySummary Build(string range, DateTime nowUtc, LocalTime clock,
            IEnumerable<LoadPeriodEnergy> hourly, IEnumerable<RecordingSession> sessions,
            EnergyCatalogue catalogue, EnergySettings settings, RoomScope scope = null)
        {
            // Defaults let the rest of the method skip null checks: every room in scope, default
            // settings and an empty catalogue.
            scope = scope ?? RoomScope.Everything;
            if (!IsValidRange(range)) range = "today";
            settings = settings ?? new EnergySettings();
            catalogue = catalogue ?? new EnergyCatalogue(null);
            var now = IsoUtc.ToUtc(nowUtc);
            var from = RangeStart(range, now, clock);

            // The lower bound is rounded down to the hour, so the row for the hour holding from is
            // kept; the current partial hour is kept too. Loads without a catalogue record are
            // tested against the scope as room 0.
            var rows = (hourly ?? Enumerable.Empty<LoadPeriodEnergy>())
                .Where(r => r.StartUtc >= LocalTime.HourStart(from) && r.StartUtc < now)
                .Where(r => scope.Includes(RoomOf(catalogue, r.LoadId)))
                .ToList();

            var result = new EnergySummary
            {
                Range = range,
                FromUtc = IsoUtc.Format(from),
                ToUtc = IsoUtc.Format(now),
                Currency = settings.Currency ?? "GBP",
                Coverage = Math.Round(EnergyIntegrator.Coverage(sessions, from, now), 3),
            };

            // Today breaks down by hour; longer ranges by day. Always one point per unit elapsed.
            if (range == "today")
            {
                // At 14:20 local, with from at midnight, this gives 15 points, 00:00 to 14:00; a
                // row counts only in the point whose start equals its StartUtc exactly.
                for (var hour = LocalTime.HourStart(from); hour < now; hour = hour.AddHours(1))
                {
                    result.Series.Add(new EnergySeriesPoint
                    {
                        StartUtc = IsoUtc.Format(hour),
                        Kwh = Kwh(rows.Where(r => r.StartUtc == hour).Sum(r => r.WattHours) / 1000.0),
                    });
                }
            }
            else
            {
                var byDay = rows.GroupBy(r => clock.LocalDate(r.StartUtc))
                    .ToDictionary(g => g.Key, g => g.Sum(r => r.WattHours));
                // The loop includes both local end dates, so a week gives seven points; a day with
                // no rows reads 0 because TryGetValue leaves wattHours at its default.
                for (var day = clock.LocalDate(from); day <= clock.LocalDate(now); day = day.AddDays(1))
                {
                    byDay.TryGetValue(day, out var wattHours);
                    result.Series.Add(new EnergySeriesPoint
                    {
                        StartUtc = IsoUtc.Format(clock.DayStartUtc(day)),
                        Kwh = Kwh(wattHours / 1000.0),
                    });
                }
            }

            // Load is null for ids the catalogue lacks. The room grouping below turns a null
            // bucket into 0 and takes a name only from loads actually in that room before asking
            // the scope.
            var priced = rows.GroupBy(r => r.LoadId).Select(g => new
            {
                LoadId = g.Key,
                Load = catalogue.Find(g.Key),
                Kwh = g.Sum(r => r.WattHours) / 1000.0,
                OnSeconds = g.Sum(r => r.OnSeconds),
            }).ToList();

            // Room 1001 is the whole house; a room-scoped caller sees it under that name.
            result.ByRoom = priced.GroupBy(l => scope.Bucket(l.Load == null ? 0 : l.Load.RoomId).GetValueOrDefault())
                .Select(g => new RoomEnergy
                {
                    RoomId = g.Key,
                    RoomName = scope.IsFiltered && g.Key == Room.WholeHouseId
                        ? scope.NameOf(Room.WholeHouseId) ?? "Whole House"
                        : g.Where(l => l.Load != null && l.Load.RoomId == g.Key)
                              .Select(l => l.Load.RoomName).FirstOrDefault(n => n != null)
                          ?? scope.NameOf(g.Key),
                    Kwh = Kwh(g.Sum(l => l.Kwh)),
                    Cost = Cost(g.Sum(l => l.Kwh), settings),
                })
                .OrderByDescending(r => r.Kwh)
                .ThenBy(r => r.RoomName ?? "", StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Totals add already-rounded room figures, so they match the rows shown; with no
            // tariff, TotalCost is null rather than zero.
            result.TotalKwh = Kwh(result.ByRoom.Sum(r => r.Kwh));
            result.TotalCost = settings.TariffPerKwh == null
                ? (double?)null
                : Math.Round(result.ByRoom.Sum(r => r.Cost ?? 0), 2, MidpointRounding.AwayFromZero);

            // Loads with no energy are left out; kWh ties go to the longer on time, then the lower
            // id. An unknown load 42 appears as "Load 42" in room 0.
            result.TopLoads = priced.Where(l => l.Kwh > 0)
                .OrderByDescending(l => l.Kwh)
                .ThenByDescending(l => l.OnSeconds)
                .ThenBy(l => l.LoadId)
                .Take(TopLoadCount)
                .Select(l => new LoadEnergy
                {
                    LoadId = l.LoadId,
                    Name = l.Load != null ? l.Load.Name : "Load " + l.LoadId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    RoomId = l.Load != null ? l.Load.RoomId : 0,
                    RoomName = l.Load != null ? l.Load.RoomName : null,
                    Kwh = Kwh(l.Kwh),
                    Cost = Cost(l.Kwh, settings),
                    OnHours = Math.Round(l.OnSeconds / 3600.0, 2),
                })
                .ToList();

            return result;
        }

        /// <summary>
        /// A null catalogue or an unknown load both give room 0.
        /// </summary>
        public static int RoomOf(EnergyCatalogue catalogue, int loadId)
        {
            var record = catalogue == null ? null : catalogue.Find(loadId);
            return record == null ? 0 : record.RoomId;
        }

        /// <summary>
        /// Three decimals, midpoints away from zero: 2.71828 becomes 2.718.
        /// </summary>
        public static double Kwh(double kwh)
        {
            return Math.Round(kwh, 3, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Gives null without settings or tariff; otherwise 3.2 kWh at 0.25 per kWh gives 0.8.
        /// </summary>
        public static double? Cost(double kwh, EnergySettings settings)
        {
            return settings != null && settings.TariffPerKwh.HasValue
                ? Math.Round(kwh * settings.TariffPerKwh.Value, 2, MidpointRounding.AwayFromZero)
                : (double?)null;
        }
    }
}
