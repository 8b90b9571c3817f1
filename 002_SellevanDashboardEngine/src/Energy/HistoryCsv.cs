/*
 * Turns dashboard history into downloadable CSV text. Energy rows are filtered, grouped and summed
 * here, while climate and occupancy histories arrive already built and are only flattened, one row
 * per point or cell. Each of the three exports writes a header row first and ends every line with
 * CRLF, the last line included. FileName builds the download name from the kind, the range and the
 * local date. Free-text cells pass through Csv.Guard, and numbers use the invariant culture, so
 * the decimal separator is a dot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Dashboard.Engine.Energy {
    public static class HistoryCsv
    {
        public const string Energy = "energy";
        public const string Climate = "climate";
        public const string Occupancy = "occupancy";

        /// <summary>
        /// Accepts only the three constants, compared exactly and case-sensitively, so null or
        /// "Energy" is rejected.
        /// </summary>
        public static bool IsValidKind(string kind)
        {
            return kind == Energy || kind == Climate || kind == Occupancy;
        }

        /// <summary>"sellevan-dashboard-energy-7d-2024-06-28.csv" - the surface, the range and
        /// the calendar day it was taken, so a folder of downloads sorts itself.</summary>
        public static string FileName(string kind, string range, DateTime nowUtc, LocalTime clock)
        {
            return "sellevan-dashboard-" + kind + "-" + range + "-"
                + clock.LocalDate(nowUtc).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                + ".csv";
        }

        /// <summary>
        /// Keeps hourly load periods that start at or after the hour holding the range start and
        /// strictly before nowUtc, and only those whose load's room passes the scope. A null scope
        /// falls back to RoomScope.Everything.
        /// </summary>
        public static string EnergyCsv(string range, DateTime nowUtc, LocalTime clock,
            IEnumerable<LoadPeriodEnergy> hourly, EnergyCatalogue catalogue, RoomScope scope = null)
        {
            scope = scope ?? RoomScope.Everything;

            var from = EnergySummaryBuilder.RangeStart(range, nowUtc, clock);

            // One row per bucket a load drew in, of any weight.
            var periods = (hourly ?? Enumerable.Empty<LoadPeriodEnergy>())
                .Where(r => r.StartUtc >= LocalTime.HourStart(from) && r.StartUtc < nowUtc)
                .Where(r => scope.Includes(EnergySummaryBuilder.RoomOf(catalogue, r.LoadId)))
                .ToList();

            var lines = new List<string>();
            lines.Add(Csv.Line("Start", "StartUtc", "LoadId", "Room", "Name", "Kwh", "OnHours"));

            // Today stays hourly; longer ranges fold to local days.
            IEnumerable<Tuple<DateTime, string, int, double, double>> grouped;
            // "today" yields one row per period start and load, summing duplicates. Any other
            // range groups by the local date of each period's start, so an hour counts toward the
            // day it begins in, and the row's StartUtc becomes that day's start. For example,
            // three hourly rows for load 4 on one local day become one row with their watt-hours
            // and seconds summed.
            if (range == "today")
            {
                grouped = periods.GroupBy(r => new { Start = r.StartUtc, r.LoadId })
                    .Select(g => Tuple.Create(g.Key.Start,
                        clock.ToLocal(g.Key.Start).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                        g.Key.LoadId, g.Sum(r => r.WattHours), g.Sum(r => r.OnSeconds)));
            }
            else
            {
                grouped = periods.GroupBy(r => new { Day = clock.LocalDate(r.StartUtc), r.LoadId })
                    .Select(g => Tuple.Create(clock.DayStartUtc(g.Key.Day),
                        g.Key.Day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        g.Key.LoadId, g.Sum(r => r.WattHours), g.Sum(r => r.OnSeconds)));
            }

            // Rows are ordered by bucket start, then load id. Watt-hours become kWh to three
            // decimals (2500 becomes "2.5"), and on-seconds become hours to two (5400 becomes
            // "1.5"). A load the catalogue cannot find, or a null catalogue, leaves Room and Name
            // empty.
            foreach (var row in grouped.OrderBy(r => r.Item1).ThenBy(r => r.Item3))
            {
                var load = catalogue == null ? null : catalogue.Find(row.Item3);
                lines.Add(Csv.Line(
                    row.Item2,
                    IsoUtc.Format(row.Item1),
                    row.Item3.ToString(CultureInfo.InvariantCulture),
                    Csv.Guard(load != null ? load.RoomName ?? "" : ""),
                    Csv.Guard(load != null ? load.Name ?? "" : ""),
                    (row.Item4 / 1000.0).ToString("0.###", CultureInfo.InvariantCulture),
                    (row.Item5 / 3600.0).ToString("0.##", CultureInfo.InvariantCulture)));
            }

            return Join(lines);
        }

        public static string ClimateCsv(ClimateHistory history)
        {
            var lines = new List<string>();
            lines.Add(Csv.Line("Utc", "ThermostatId", "Thermostat", "Room", "Units",
                "Temperature", "Setpoint", "Mode"));

            // Thermostats and their points keep the order the history holds them in, and a missing
            // temperature or setpoint writes an empty cell.
            foreach (var series in history.Thermostats)
            {
                foreach (var point in series.Points)
                {
                    lines.Add(Csv.Line(
                        point.Utc,
                        series.Id.ToString(CultureInfo.InvariantCulture),
                        Csv.Guard(series.Name ?? ""),
                        Csv.Guard(series.RoomName ?? ""),
                        series.Units ?? "",
                        Number(point.Temperature),
                        Number(point.Setpoint),
                        Csv.Guard(point.Mode ?? "")));
                }
            }

            return Join(lines);
        }

        public static string OccupancyCsv(OccupancyHistory history)
        {
            var lines = new List<string>();
            lines.Add(Csv.Line("RoomId", "Room", "DayOfWeek", "Hour", "OccupiedFraction"));

            // The integer day is cast to System.DayOfWeek, so 0 writes "Sunday". A null fraction
            // writes an empty cell.
            foreach (var room in history.Rooms)
            {
                foreach (var cell in room.Cells)
                {
                    lines.Add(Csv.Line(
                        room.RoomId.ToString(CultureInfo.InvariantCulture),
                        Csv.Guard(room.RoomName ?? ""),

                        // The name, not the number: what a spreadsheet
                        // column means.
                        ((System.DayOfWeek)cell.DayOfWeek).ToString(),
                        cell.Hour.ToString(CultureInfo.InvariantCulture),
                        Number(cell.OccupiedFraction)));
                }
            }

            return Join(lines);
        }

        private static string Number(double? value)
        {
            // Prints at most three decimals with trailing zeros dropped: 21.0 becomes "21" and
            // 0.2504 becomes "0.25".
            return value.HasValue ? value.Value.ToString("0.###", CultureInfo.InvariantCulture) : "";
        }

        private static string Join(List<string> lines)
        {
            // Because of the trailing CRLF, an export with no data rows is still the header line
            // followed by a line break.
            return string.Join("\r\n", lines) + "\r\n";
        }
    }
}
