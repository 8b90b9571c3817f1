using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Dashboard.Engine.Energy {
    public static class ClimateHistoryBuilder
    {
        /// <summary>The window a range covers - 24h is the last 24 hours of samples.</summary>
        public static TimeSpan? WindowFor(string range)
        {
            switch (range)
            {
                case "24h": return TimeSpan.FromHours(24);
                case "7d": return TimeSpan.FromDays(7);
                case "30d": return TimeSpan.FromDays(30);
                default: return null;
            }
        }

        /// <summary>
        /// A window of the recorded climate, oldest first.
        ///
        /// The 24-hour range goes out at the recorder's own cadence. A week
        /// and a month go out as one temperature and one setpoint per hour:
        /// a thermostat records through the day, so the hour is the finest
        /// step with anything new in it.
        /// </summary>
        public static ClimateHistory Build(string range, DateTime nowUtc,
            IEnumerable<ClimateSample> samples, IEnumerable<Thermostat> thermostats,
            IEnumerable<Room> rooms, RoomScope scope = null)
        {
            scope = scope ?? RoomScope.Everything;

            var history = new ClimateHistory { Range = range };
            var window = WindowFor(range);
            if (window == null) return history;

            var now = IsoUtc.ToUtc(nowUtc);
            // Unlike the occupancy grid, this window is a plain duration back from now, not
            // aligned to local days. The samples at both ends are included.
            var from = now - window.Value;

            var thermostatById = (thermostats ?? Enumerable.Empty<Thermostat>())
                .Where(t => t != null)
                .GroupBy(t => t.Id)
                .ToDictionary(g => g.Key, g => g.First());

            var roomNames = (rooms ?? Enumerable.Empty<Room>())
                .Where(r => r != null)
                .GroupBy(r => r.Id)
                .ToDictionary(g => g.Key, g => g.First().Name);

            var inWindow = (samples ?? Enumerable.Empty<ClimateSample>())
                .Where(s => s.Utc >= from && s.Utc <= now)
                .ToList();

            // The ids come from both the samples and the known thermostats. A known thermostat
            // with no samples still gets an empty series, and a thermostat that recorded but is
            // not known still appears.
            foreach (var id in inWindow.Select(s => s.ThermostatId)
                .Concat(thermostatById.Keys).Distinct().OrderBy(i => i))
            {
                Thermostat meta;
                thermostatById.TryGetValue(id, out meta);

                // A thermostat without metadata counts as room 0, so the scope alone decides
                // whether it is shown.
                if (!scope.Includes(meta == null ? 0 : meta.RoomId)) continue;

                string roomName = null;
                if (meta != null) roomNames.TryGetValue(meta.RoomId, out roomName);

                var series = new ThermostatHistory
                {
                    Id = id,
                    Name = meta == null ? "Thermostat " + id.ToString(CultureInfo.InvariantCulture) : meta.Name,
                    RoomId = meta == null ? 0 : meta.RoomId,
                    RoomName = roomName,
                    Units = meta == null ? null : meta.Units
                };

                // Oldest first: a line chart reads left to right.
                var mine = inWindow.Where(s => s.ThermostatId == id).OrderBy(s => s.Utc).ToList();

                if (range == "24h")
                {
                    series.Points = mine.Select(s => new ClimatePoint
                    {
                        Utc = IsoUtc.Format(s.Utc),
                        Temperature = Round(s.Temperature),
                        Setpoint = Round(s.Setpoint),
                        Mode = s.Mode
                    }).ToList();
                }
                else
                {
                    // The buckets are UTC hour starts taken straight from each sample's time. Each
                    // point's timestamp is the start of its hour.
                    series.Points = mine.GroupBy(s => LocalTime.HourStart(s.Utc))
                        .OrderBy(g => g.Key)
                        .Select(g => new ClimatePoint
                        {
                            Utc = IsoUtc.Format(g.Key),
                            Temperature = Round(Average(g.Select(s => s.Temperature))),
                            Setpoint = Round(Average(g.Select(s => s.Setpoint))),

                            // The mode in force at the hour's close: the hour
                            // has no one mode, and a climate band reads where
                            // a reading ran to, not where one began.
                            Mode = g.Last().Mode
                        }).ToList();
                }

                history.Thermostats.Add(series);
            }

            return history;
        }

        private static double? Average(IEnumerable<double?> values)
        {
            var known = values.Where(v => v.HasValue).Select(v => v.Value).ToList();
            // Missing readings are skipped rather than counted as zero. An hour with no known
            // value yields null, not 0.
            return known.Count == 0 ? (double?)null : known.Average();
        }

        private static double? Round(double? value)
        {
            return value.HasValue ? Math.Round(value.Value, 1) : (double?)null;
        }
    }
}
