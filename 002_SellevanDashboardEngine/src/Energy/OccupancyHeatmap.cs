using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Dashboard.Engine.Energy {
    public static class OccupancyHeatmap
    {
        /// <summary>
        /// Only the week and month ranges map to a day count. Any other string, including null,
        /// gives 0, which Build treats as "no grid".
        /// </summary>
        public static int DaysFor(string range)
        {
            switch (range)
            {
                case "7d": return 7;
                case "30d": return 30;
                default: return 0;
            }
        }

        /// <summary>
        /// The weekly room x hour grid: the fraction of each local hour a
        /// room's sensors reported presence. Buckets align to real hours.
        ///
        /// Empty outside the week and month ranges: a grid over one day
        /// is not one.
        /// </summary>
        public static OccupancyHistory Build(string range, DateTime nowUtc, LocalTime clock,
            IEnumerable<OccupancyRow> rows, IList<RecordingSession> sessions, IEnumerable<Room> rooms,
            RoomScope scope = null)
        {
            scope = scope ?? RoomScope.Everything;

            int days = DaysFor(range);
            var history = new OccupancyHistory { Range = range };
            if (days == 0) return history;

            var now = IsoUtc.ToUtc(nowUtc);
            // The window starts at the local midnight that opens the first of the calendar days,
            // counted so today is the last. For 7d, days 1 - 7 = -6 days back from today's local
            // date, so the span is six whole days plus today so far.
            var from = clock.DayStartUtc(clock.LocalDate(now).AddDays(1 - days));

            var roomNames = (rooms ?? Enumerable.Empty<Room>())
                .Where(r => r != null)
                .GroupBy(r => r.Id)
                .ToDictionary(g => g.Key, g => g.First().Name);

            // The rows are materialized once, since each room's rows are grouped and walked
            // several times. Rooms are ordered by id so the output order is stable from run to
            // run.
            foreach (var roomGroup in (rows ?? Enumerable.Empty<OccupancyRow>())
                .ToList().GroupBy(r => r.RoomId).Where(g => scope.Includes(g.Key)).OrderBy(g => g.Key))
            {
                // One piece chain per sensor, measured over the whole range:
                // a sensor that stopped reporting mid-history contributes the
                // time it was heard and nothing past the close.
                var sensors = roomGroup
                    .GroupBy(r => r.SensorId)
                    .Select(s => EnergyIntegrator.Pieces(s,
                        r => r.Utc, r => r.Presence != null, r => r.Presence,
                        sessions, from, now))
                    .ToList();

                var seen = new double[7, 24];
                var occupied = new double[7, 24];

                // The hours are UTC hours starting from the hour that holds the window's start.
                // The first hour is clipped to the start so time before the window never counts.
                for (var hour = LocalTime.HourStart(from); hour < now; hour = hour.AddHours(1))
                {
                    // Clipped to the window: the hour in progress contributes
                    // only what has happened, so its fraction is over observed
                    // time rather than diluted by the future.
                    var end = EnergyIntegrator.Min(hour.AddHours(1), now);
                    var start = EnergyIntegrator.Max(hour, from);

                    var local = clock.ToLocal(start);
                    // Each hour is bucketed by the local weekday and hour at its clipped start.
                    // DayOfWeek runs from Sunday = 0, which matches the grid's first index.
                    int day = (int)local.DayOfWeek;
                    int h = local.Hour;

                    // Splitting at every piece boundary keeps each interval
                    // uniform in what the sensors reported: a sensor that
                    // joined mid-hour sees only the remainder, so taking one
                    // sample at the hour's start would bias the room's reading
                    // with whatever that sensor happened to say.
                    var cuts = new List<DateTime> { start, end };
                    foreach (var sensor in sensors)
                    {
                        foreach (var p in sensor)
                        {
                            // Only boundaries strictly inside the hour are added. A piece edge
                            // that falls on the hour's own edge is already covered by start and
                            // end.
                            if (p.StartUtc > start && p.StartUtc < end) cuts.Add(p.StartUtc);
                            if (p.EndUtc > start && p.EndUtc < end) cuts.Add(p.EndUtc);
                        }
                    }
                    // Two sensors can share a boundary, so duplicate cuts are removed. Otherwise a
                    // zero-length interval would be tested at a midpoint equal to its edge.
                    cuts = cuts.Distinct().OrderBy(c => c).ToList();

                    for (int i = 0; i < cuts.Count - 1; i++)
                    {
                        // The midpoint lies strictly inside the interval, so a piece ending
                        // exactly at a cut is never mistaken for the one covering the interval.
                        // For example, the cuts 10:00 and 10:20 are sampled at 10:10.
                        var mid = cuts[i] + TimeSpan.FromTicks((cuts[i + 1] - cuts[i]).Ticks / 2);

                        // Any sensor reading Occupied makes the room occupied.
                        // Otherwise the room is vacant only when every sensor
                        // reads Vacant; any other interval contributes no time.
                        var readings = sensors
                            .Select(pieces => pieces.FirstOrDefault(p => p.StartUtc <= mid && p.EndUtc > mid))
                            .Select(p => p == null ? null : p.State)
                            .ToList();

                        bool? presence;
                        if (readings.Any(s => s == OccupancySensor.Occupied)) presence = true;
                        else if (readings.All(s => s == OccupancySensor.Vacant)) presence = false;
                        else { presence = null; }

                        if (!presence.HasValue) continue;

                        double seconds = (cuts[i + 1] - cuts[i]).TotalSeconds;
                        seen[day, h] += seconds;
                        if (presence.Value) occupied[day, h] += seconds;
                    }
                }

                // A room with readings but no catalogue entry keeps a null name rather than being
                // dropped.
                string name; roomNames.TryGetValue(roomGroup.Key, out name);
                var row = new RoomOccupancy { RoomId = roomGroup.Key, RoomName = name };

                // Every room always gets all 168 cells, so each room's export has the same shape.
                for (int day = 0; day < 7; day++)
                {
                    for (int h = 0; h < 24; h++)
                    {
                        // An hour no sensor covered stays absent rather than
                        // reading empty: the honest answer to a gap is silence.
                        row.Cells.Add(new OccupancyCell
                        {
                            DayOfWeek = day,
                            Hour = h,
                            OccupiedFraction = seen[day, h] > 0
                                ? Math.Round(occupied[day, h] / seen[day, h], 3) : (double?)null
                        });
                    }
                }

                history.Rooms.Add(row);
            }

            return history;
        }
    }
}
