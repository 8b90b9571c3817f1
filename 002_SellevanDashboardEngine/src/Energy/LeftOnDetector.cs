/*
 * Reports stretches when a load was on, either across a whole local night window or while its room
 * was vacant. Detect groups level rows by load, skips loads outside the scope, and merges each
 * load's on pieces into continuous spans. Each span is tested against the night windows through
 * CoversAnyNight. It is also intersected with the room's vacant stretches from RoomVacant. Item
 * prices each hit from the on pieces, and Merge and Intersect do the interval work on start and
 * end pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Dashboard.Engine.Energy
{
    /// <summary>
    /// Finds load-on stretches worth drawing someone's attention to: anything on through the
    /// local night, or anything on in a room the house has measured vacant.
    /// </summary>
    public static class LeftOnDetector
    {
        /// <summary>
        /// The night window runs from 01:00 to 05:00 local time on each date.
        /// </summary>
        public const int OvernightFromHour = 1;
        public const int OvernightToHour = 5;
        /// <summary>
        /// The longest look-back a report may ask for, in days.
        /// </summary>
        public const int MaxDays = 30;
        /// <summary>
        /// Vacant overlaps shorter than this are not reported.
        /// </summary>
        public static readonly TimeSpan MinimumVacant = TimeSpan.FromMinutes(15);

        public static LeftOnReport Detect(DateTime fromUtc, DateTime toUtc, LocalTime clock,
            IEnumerable<LevelRow> levels, IEnumerable<OccupancyRow> occupancy,
            IList<RecordingSession> sessions, DateTime? openSessionEndUtc,
            EnergyCatalogue catalogue, RoomScope scope = null)
        {
            scope = scope ?? RoomScope.Everything;
            var result = new LeftOnReport();
            // Levels are read from two days before fromUtc, so a span that began earlier is seen
            // whole and reported with its true start.
            var queryFrom = fromUtc.AddDays(-2);
            var occupancyRows = (occupancy ?? Enumerable.Empty<OccupancyRow>()).ToList();

            var items = new List<LeftOnItem>();
            foreach (var group in (levels ?? Enumerable.Empty<LevelRow>()).GroupBy(r => r.LoadId))
            {
                var record = catalogue == null ? null : catalogue.Find(group.Key);
                // A load with no record is tested as room 0 and, if admitted, is checked only for
                // overnight use.
                if (!scope.Includes(record == null ? 0 : record.RoomId)) continue;
                var profile = (catalogue == null ? null : catalogue.ProfileOf(group.Key))
                              ?? new LoadProfile(false, null);
                // Only pieces with a positive state count as on; their own boundaries still split
                // the energy later.
                var pieces = EnergyIntegrator.LevelPieces(group, sessions, queryFrom, toUtc)
                                             .Where(p => p.State > 0).ToList();

                // A stretch that spans a whole local-night window counts as left on overnight.
                var merged = Merge(pieces.Select(p => Tuple.Create(p.StartUtc, p.EndUtc)));
                foreach (var span in merged)
                {
                    // A span that ended before the report window is dropped, but one that started
                    // earlier and runs into it is kept.
                    if (span.Item2 < fromUtc) continue;
                    if (!CoversAnyNight(span, clock)) continue;
                    items.Add(Item(group.Key, record, LeftOnKinds.Overnight,
                                   span.Item1, span.Item2, openSessionEndUtc, pieces, profile));
                }

                // Vacancy is the room's answer, so it needs a room to ask.
                if (record == null) continue;
                // With no occupancy sensors in the room, or none reporting vacancy, the room
                // yields no vacancy items.
                var vacant = RoomVacant(record.RoomId, occupancyRows, sessions, queryFrom, toUtc);
                if (vacant.Count == 0) continue;
                foreach (var span in merged)
                {
                    foreach (var overlap in Merge(Intersect(new[] { span }, vacant)))
                    {
                        if (overlap.Item2 < fromUtc) continue;
                        // One stretch can be reported twice, as Overnight and as VacantRoom, when
                        // it meets both tests.
                        if (overlap.Item2 - overlap.Item1 < MinimumVacant) continue;
                        items.Add(Item(group.Key, record, LeftOnKinds.VacantRoom,
                                       overlap.Item1, overlap.Item2, openSessionEndUtc, pieces, profile));
                    }
                }
            }

            // Items are ordered by their formatted start text in reverse ordinal order, then by
            // load id.
            result.Items = items.OrderByDescending(i => i.StartUtc, StringComparer.Ordinal)
                                .ThenBy(i => i.LoadId)
                                .ToList();
            return result;
        }

        /// <summary>
        /// Checks each local date the span touches. A span from 23:30 to 06:10 the next day covers
        /// that next night's 01:00 to 05:00. A span from 02:00 to 07:00 covers no window, since it
        /// starts after 01:00.
        /// </summary>
        private static bool CoversAnyNight(Tuple<DateTime, DateTime> span, LocalTime clock)
        {
            for (var day = clock.LocalDate(span.Item1); day <= clock.LocalDate(span.Item2); day = day.AddDays(1))
            {
                var nightFrom = clock.ToUtc(day.AddHours(OvernightFromHour));
                var nightTo = clock.ToUtc(day.AddHours(OvernightToHour));
                if (span.Item1 <= nightFrom && span.Item2 >= nightTo) return true;
            }
            return false;
        }

        // The stretches where every sensor in the room reports it vacant.
        private static List<Tuple<DateTime, DateTime>> RoomVacant(int roomId, List<OccupancyRow> rows,
            IList<RecordingSession> sessions, DateTime from, DateTime to)
        {
            // Readings are split by sensor so each sensor's vacant time is found on its own before
            // the sets are combined.
            var sensors = rows.Where(r => r.RoomId == roomId)
                              .GroupBy(r => r.SensorId).ToList();
            if (sensors.Count == 0) return new List<Tuple<DateTime, DateTime>>();

            List<Tuple<DateTime, DateTime>> vacant = null;
            foreach (var sensor in sensors)
            {
                // Rows without a presence value are left out of the pieces.
                var pieces = EnergyIntegrator.Pieces(sensor, r => r.Utc, r => r.Presence != null,
                                                     r => r.Presence, sessions, from, to);
                var sensorVacant = Merge(pieces.Where(p => p.State == OccupancySensor.Vacant)
                                               .Select(p => Tuple.Create(p.StartUtc, p.EndUtc)));
                // Each further sensor narrows the running set, so a moment stays vacant only if
                // every sensor agrees.
                vacant = vacant == null ? sensorVacant : Intersect(vacant, sensorVacant);
            }
            return vacant ?? new List<Tuple<DateTime, DateTime>>();
        }

        private static LeftOnItem Item(int loadId, LoadRecord record, string kind,
            DateTime start, DateTime end, DateTime? openEnd,
            List<StatePiece<int>> pieces, LoadProfile profile)
        {
            // Each on piece is clipped to the reported stretch, so energy outside it is not
            // counted.
            var wattHours = pieces.Sum(p =>
            {
                var pieceStart = EnergyIntegrator.Max(p.StartUtc, start);
                var pieceEnd = EnergyIntegrator.Min(p.EndUtc, end);
                return pieceEnd > pieceStart ? EnergyIntegrator.WattHours(profile, p.State, pieceStart, pieceEnd) : 0;
            });
            return new LeftOnItem
            {
                LoadId = loadId,
                Name = record != null ? record.Name : "Load " + loadId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                RoomId = record != null ? record.RoomId : 0,
                RoomName = record != null ? record.RoomName : null,
                Kind = kind,
                StartUtc = IsoUtc.Format(start),
                // Still on is reported as an open end.
                EndUtc = openEnd != null && end >= openEnd.Value ? null : IsoUtc.Format(end),
                Minutes = Math.Round((end - start).TotalMinutes, 0),
                Kwh = EnergySummaryBuilder.Kwh(wattHours / 1000.0),
            };
        }

        /// <summary>
        /// Drops zero-length and reversed pairs, sorts by start, and joins touching ones: [1,3],
        /// [3,5], [6,7] become [1,5], [6,7].
        /// </summary>
        internal static List<Tuple<DateTime, DateTime>> Merge(IEnumerable<Tuple<DateTime, DateTime>> intervals)
        {
            var merged = new List<Tuple<DateTime, DateTime>>();
            foreach (var piece in intervals.Where(i => i.Item2 > i.Item1).OrderBy(i => i.Item1))
            {
                if (merged.Count > 0 && piece.Item1 <= merged[merged.Count - 1].Item2)
                {
                    var last = merged[merged.Count - 1];
                    merged[merged.Count - 1] = Tuple.Create(last.Item1,
                        EnergyIntegrator.Max(last.Item2, piece.Item2));
                }
                else merged.Add(piece);
            }
            return merged;
        }

        internal static List<Tuple<DateTime, DateTime>> Intersect(IEnumerable<Tuple<DateTime, DateTime>> a,
            IEnumerable<Tuple<DateTime, DateTime>> b)
        {
            var result = new List<Tuple<DateTime, DateTime>>();
            // b is read into a list once because it is walked again for every item of a.
            var others = b.ToList();
            foreach (var x in a)
            {
                foreach (var y in others)
                {
                    var start = EnergyIntegrator.Max(x.Item1, y.Item1);
                    var end = EnergyIntegrator.Min(x.Item2, y.Item2);
                    // Pairs that only touch or do not overlap add nothing.
                    if (end > start) result.Add(Tuple.Create(start, end));
                }
            }
            return result;
        }
    }
}
