using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Dashboard.Engine.Energy
{
    /// <summary>
    /// Day and hour boundaries in a given timezone (UTC when none), DST-correct.
    /// Storage is UTC, but "a day" always means local midnight.
    /// Converting local→UTC can be ambiguous (a fall-back hour runs twice) or invalid
    /// (inside a spring-forward gap); the earlier instant is taken for ambiguous, and the
    /// first valid minute at or after an impossible time is taken for invalid.
    /// </summary>
    public sealed class LocalTime
    {
        /// <summary>
        /// A null zone falls back to UTC, so every boundary below is a plain UTC midnight.
        /// </summary>
        public LocalTime(TimeZoneInfo zone)
        {
            Zone = zone ?? TimeZoneInfo.Utc;
        }

        public TimeZoneInfo Zone { get; private set; }

        /// <summary>The local calendar date a UTC instant falls on.</summary>
        public DateTime LocalDate(DateTime utc)
        {
            // The value is normalised to UTC before conversion, because ConvertTimeFromUtc throws
            // on a Local-kind input.
            return TimeZoneInfo.ConvertTimeFromUtc(IsoUtc.ToUtc(utc), Zone).Date;
        }

        /// <summary>A UTC instant's local wall-clock reading (a DateTime, not Local kind).</summary>
        public DateTime ToLocal(DateTime utc)
        {
            // The result is marked Unspecified so later code never treats the wall-clock reading
            // as machine-local time.
            return DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(IsoUtc.ToUtc(utc), Zone), DateTimeKind.Unspecified);
        }

        /// <summary>
        /// This maps a local wall-clock time to UTC. Gap times move forward to the first valid
        /// minute, and fall-back times take the earlier instant.
        /// </summary>
        public DateTime ToUtc(DateTime local)
        {
            // The kind is set to Unspecified so the zone's rules apply rather than the kind's own.
            DateTime l = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
            // Impossible local times (inside a spring-forward gap) shift forward a
            // minute at a time until valid, jumping the skipped hour.
            int guard = 0;
            while (Zone.IsInvalidTime(l) && guard++ < 180) l = l.AddMinutes(1);
            // After the gap loop the time is valid, but during a fall-back it can still match two
            // instants.
            if (Zone.IsAmbiguousTime(l))
            {
                TimeSpan[] offsets = Zone.GetAmbiguousTimeOffsets(l);
                // The larger offset is the daylight one, and subtracting it gives the earlier UTC
                // instant. For example, 01:30 with -4h and -5h gives 05:30Z, not 06:30Z.
                TimeSpan earlier = offsets[0] > offsets[1] ? offsets[0] : offsets[1]; // DST offset larger
                return DateTime.SpecifyKind(l - earlier, DateTimeKind.Utc);
            }
            // This is reached only for unambiguous times. The 180-minute guard caps the gap loop,
            // so a time still invalid after that would reach this call.
            return TimeZoneInfo.ConvertTimeToUtc(l, Zone);
        }

        /// <summary>UTC instant of a local date's midnight.</summary>
        public DateTime DayStartUtc(DateTime localDate) { return ToUtc(localDate.Date); }

        /// <summary>
        /// This is the next local midnight, so a day lasts 23, 24 or 25 hours across DST changes.
        /// </summary>
        public DateTime DayEndUtc(DateTime localDate) { return ToUtc(localDate.Date.AddDays(1)); }

        /// <summary>
        /// The UTC instant of the local midnight that begins the day containing the given instant.
        /// </summary>
        public DateTime StartOfLocalDayUtc(DateTime utc) { return DayStartUtc(LocalDate(utc)); }

        /// <summary>Truncates a UTC instant to the start of its UTC hour (hour buckets are UTC).</summary>
        public static DateTime HourStart(DateTime utc)
        {
            // Hour buckets are UTC, not local, so half-hour-offset zones still bucket on whole UTC
            // hours.
            DateTime u = IsoUtc.ToUtc(utc);
            // Minutes, seconds and ticks are dropped. For example, 10:59:59.9Z becomes 10:00Z.
            return new DateTime(u.Year, u.Month, u.Day, u.Hour, 0, 0, DateTimeKind.Utc);
        }
    }

    /// <summary>
    /// One sample for the day/period planners: a timestamp and the value from then
    /// until the next sample.
    /// </summary>
    public sealed class LevelRow
    {
        /// <summary>
        /// A null level marks a sample whose value is unknown from this time on.
        /// </summary>
        public LevelRow(DateTime utc, int loadId, int? level)
        {
            Utc = utc; LoadId = loadId; Level = level;
        }
        public DateTime Utc { get; private set; }
        public int LoadId { get; private set; }
        public int? Level { get; private set; }
    }

    public sealed class OccupancyRow
    {
        public OccupancyRow(DateTime utc, int sensorId, int roomId, string presence)
        {
            Utc = utc; SensorId = sensorId; RoomId = roomId; Presence = presence;
        }
        public DateTime Utc { get; private set; }
        public int SensorId { get; private set; }
        public int RoomId { get; private set; }
        public string Presence { get; private set; }
    }

    public sealed class ClimateSample
    {
        public ClimateSample(DateTime utc, int thermostatId, double? temperature, double? setpoint, string mode)
        {
            Utc = utc; ThermostatId = thermostatId; Temperature = temperature;
            Setpoint = setpoint; Mode = mode;
        }
        public DateTime Utc { get; private set; }
        public int ThermostatId { get; private set; }
        public double? Temperature { get; private set; }
        public double? Setpoint { get; private set; }
        public string Mode { get; private set; }
    }

    public sealed class RecordingSession
    {
        public RecordingSession(DateTime startUtc, DateTime endUtc)
        {
            StartUtc = startUtc;
            // A reversed end is clamped to the start, so a session never has negative length.
            EndUtc = endUtc < startUtc ? startUtc : endUtc;
        }
        public DateTime StartUtc { get; private set; }
        public DateTime EndUtc { get; private set; }
    }

    /// <summary>Energy one load used in a period starting at StartUtc (an hour or a local day).</summary>
    public sealed class LoadPeriodEnergy
    {
        public LoadPeriodEnergy(DateTime startUtc, int loadId, double wattHours, double onSeconds)
        {
            StartUtc = startUtc; LoadId = loadId; WattHours = wattHours; OnSeconds = onSeconds;
        }
        public DateTime StartUtc { get; private set; }
        public int LoadId { get; private set; }
        public double WattHours { get; private set; }
        public double OnSeconds { get; private set; }
    }

    /// <summary>
    /// A wattage in effect from FromUtc, and whether it counts toward totals.
    /// </summary>
    public sealed class WattsPoint
    {
        public WattsPoint(DateTime fromUtc, double watts, bool included)
        {
            FromUtc = fromUtc; Watts = watts; Included = included;
        }
        public DateTime FromUtc { get; private set; }
        public double Watts { get; private set; }
        public bool Included { get; private set; }
    }

    /// <summary>
    /// A stretch of some derived state spanning [StartUtc, EndUtc). Inclusivity is the
    /// caller's business.
    /// </summary>
    public sealed class StatePiece<T>
    {
        public StatePiece(DateTime startUtc, DateTime endUtc, T state)
        {
            StartUtc = startUtc; EndUtc = endUtc; State = state;
        }
        public DateTime StartUtc { get; private set; }
        public DateTime EndUtc { get; private set; }
        public T State { get; private set; }
    }

    /// <summary>
    /// A report's room selection: every room, or a chosen set. Non-positive, unknown and
    /// HIDDEN-named room ids report under the Unfiled bucket (1001) when that bucket is
    /// chosen; a selection that doesn't name the bucket never includes them.
    /// </summary>
    public sealed class RoomScope
    {
        public const int MaxTextLength = 600;
        public const int MaxIds = 100;

        /// <summary>
        /// This is the unfiltered scope, shared by every request with no room selection. Its sets
        /// are empty and are never consulted, because IsFiltered is false.
        /// </summary>
        public static readonly RoomScope Everything = new RoomScope(false, new HashSet<int>(),
            new HashSet<int>(), new HashSet<int>(),
            new Dictionary<int, string>());

        readonly HashSet<int> _explicit;
        readonly HashSet<int> _known;
        readonly HashSet<int> _hidden;
        readonly Dictionary<int, string> _names;

        RoomScope(bool filtered, HashSet<int> explicitIds,
            HashSet<int> known, HashSet<int> hidden,
            Dictionary<int, string> names)
        {
            IsFiltered = filtered; _explicit = explicitIds; _known = known; _hidden = hidden; _names = names;
        }

        public bool IsFiltered { get; private set; }

        /// <summary>The chosen ids (current rooms and the unfiled bucket), in order.</summary>
        public IReadOnlyList<int> RoomIds
        {
            // A fresh sorted copy is returned each time, so callers cannot change the scope.
            get { return _explicit.OrderBy(i => i).ToList(); }
        }

        /// <summary>
        /// A scope over the current room list. requested null = every room (and every
        /// future room, including ones not cached yet).
        /// </summary>
        public static RoomScope Create(IEnumerable<int> requested,
            IEnumerable<Room> currentRooms)
        {
            if (requested == null) return Everything;
            // Null rooms are skipped, and the first room with a given id wins, so ToDictionary
            // cannot throw on a duplicate id.
            var rooms = (currentRooms ?? Enumerable.Empty<Room>())
                .Where(r => r != null).GroupBy(r => r.Id).Select(g => g.First()).ToList();
            var known = new HashSet<int>(rooms.Select(r => r.Id));
            var hidden = new HashSet<int>(
                rooms.Where(r => Room.IsHiddenName(r.Name)).Select(r => r.Id));
            var names = rooms.ToDictionary(r => r.Id, r => r.Name);
            // Requested ids are kept only when the room is known or the id is the bucket 1001.
            // Unknown requested ids are dropped silently.
            var picked = new HashSet<int>(
                requested.Where(id => id == Room.WholeHouseId || known.Contains(id)));
            // An empty pick still gives a filtered scope, which includes nothing.
            return new RoomScope(true, picked, known, hidden, names);
        }

        /// <summary>
        /// Parses "rooms" query text: null or blank = everything (ids stay null); otherwise
        /// comma-separated whole ids, empty entries skipped and duplicates dropped.
        /// </summary>
        public static bool TryParse(string text, out List<int> ids, out string error)
        {
            ids = null;
            error = null;
            if (string.IsNullOrWhiteSpace(text)) return true;
            // The length is checked before splitting, which caps the work spent on oversized
            // input.
            if (text.Length > MaxTextLength)
            {
                error = "'rooms' is too long.";
                return false;
            }
            var parsed = new List<int>();
            foreach (string part in text.Split(','))
            {
                string t = part.Trim();
                if (t.Length == 0) continue;
                int n;
                // NumberStyles.None rejects signs, spaces inside a number and separators, so "-3"
                // and "1 2" fail.
                if (!int.TryParse(t, NumberStyles.None,
                    CultureInfo.InvariantCulture, out n))
                {
                    error = "'rooms' must be comma-separated room ids (whole numbers).";
                    return false;
                }
                // Duplicates are dropped while order is kept. The 100-id cap counts distinct ids,
                // after empty entries are skipped.
                if (!parsed.Contains(n)) parsed.Add(n);
            }
            if (parsed.Count > MaxIds)
            {
                error = "'rooms' lists more than " + MaxIds + " rooms.";
                return false;
            }
            ids = parsed;
            return true;
        }

        /// <summary>
        /// Whether a raw room id belongs in this scope: a real id only when chosen, the
        /// unfiled bucket 1001 only when chosen, and any other id (non-positive, unknown
        /// or hidden-named) only when 1001 is chosen.
        /// </summary>
        public bool Includes(int roomId)
        {
            if (!IsFiltered) return true;
            return Bucket(roomId).HasValue;
        }

        /// <summary>
        /// The chosen-room key this id's rows report under: the id when chosen, else
        /// 1001 for the non-positive, unknown or hidden ids the bucket absorbs when chosen,
        /// else null (not part of this scope).
        /// </summary>
        public int? Bucket(int roomId)
        {
            if (!IsFiltered) return roomId;
            if (_explicit.Contains(roomId)) return roomId;
            // Only unchosen ids reach this point. A hidden room that was chosen explicitly was
            // already returned above, under its own id.
            if (_explicit.Contains(Room.WholeHouseId) &&
                (roomId <= 0 || !_known.Contains(roomId) || _hidden.Contains(roomId)))
                return Room.WholeHouseId;
            return null;
        }

        public string NameOf(int roomId)
        {
            string name;
            return _names.TryGetValue(roomId, out name) ? name : null;
        }
    }
}
