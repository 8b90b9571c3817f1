using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Dashboard.Engine.Energy
{
    /// <summary>
    /// Everything one poll produced: the journal rows to append (level changes, occupancy
    /// changes), the open session, and/or a session that just closed.
    /// </summary>
    public sealed class RecorderOutput
    {
        public RecorderOutput()
        {
            Levels = new List<LevelRow>();
            Occupancy = new List<OccupancyRow>();
        }

        public List<LevelRow> Levels { get; private set; }
        public List<OccupancyRow> Occupancy { get; private set; }

        /// <summary>The session that just opened, or the one still open; null while nothing is
        /// recording.</summary>
        public RecordingSession Session { get; set; }

        /// <summary>Set once, on the poll where recording stopped; <see cref="Session"/> is null
        /// then.</summary>
        public RecordingSession Closed { get; set; }

        public bool IsEmpty { get { return Levels.Count == 0 && Occupancy.Count == 0 && Session == null && Closed == null; } }
    }

    /// <summary>
    /// Builds the energy journal: rows only for changes, plus a baseline of every device when a
    /// session starts or the day changes. State is in-memory — the caller persists the rows this
    /// returns.
    /// </summary>
    public sealed class EnergyRecorder
    {
        /// <summary>Room climate sampling period — a trend, not a per-poll journal.</summary>
        public static readonly TimeSpan ClimateInterval = TimeSpan.FromMinutes(5);

        private readonly Dictionary<int, int> _levels = new Dictionary<int, int>();
        private readonly Dictionary<int, string> _presence = new Dictionary<int, string>();
        private readonly Dictionary<int, int> _sensorRooms = new Dictionary<int, int>();

        private DateTime? _sessionStart;
        private DateTime? _lastGood;
        private DateTime? _lastBaselineDay;
        private DateTime? _lastClimate;

        /// <summary>The open session; null while the API is unreachable or nothing has run yet.</summary>
        public RecordingSession Session
        {
            // The session end is the last successful poll, so time after it is not claimed as
            // recorded until another poll succeeds.
            get { return _sessionStart.HasValue ? new RecordingSession(_sessionStart.Value, _lastGood ?? _sessionStart.Value) : null; }
        }

        /// <param name="nowUtc">The instant this poll's rows are stamped with.</param>
        public RecorderOutput Observe(DateTime nowUtc, HouseSnapshot house, bool apiReachable)
        {
            var output = new RecorderOutput();
            DateTime now = IsoUtc.ToUtc(nowUtc);

            if (!apiReachable || house == null)
            {
                if (_sessionStart.HasValue)
                {
                    // Closing forgets all device state so the next session starts from a full
                    // baseline rather than comparing against stale values.
                    output.Closed = new RecordingSession(_sessionStart.Value, _lastGood ?? _sessionStart.Value);
                    _sessionStart = null;
                    _levels.Clear();
                    _presence.Clear();
                    _sensorRooms.Clear();
                }
                return output;
            }

            // A new UTC date forces a baseline even inside an open session, so every day's journal
            // opens with every device's state and can be read on its own.
            bool freshStart = !_sessionStart.HasValue || _lastBaselineDay != now.Date;
            if (!_sessionStart.HasValue)
                _sessionStart = now;
            if (freshStart)
                _lastBaselineDay = now.Date;

            var seen = new HashSet<int>();
            foreach (Light light in (house.Lights ?? new List<Light>()).Where(l => l != null))
            {
                // A repeated id in one snapshot is ignored after its first occurrence, so
                // duplicates cannot write two rows.
                if (!seen.Add(light.Id))
                    continue;
                int previous;
                if (freshStart || !_levels.TryGetValue(light.Id, out previous) || previous != light.Level)
                    output.Levels.Add(new LevelRow(now, light.Id, light.Level));
                _levels[light.Id] = light.Level;
            }
            foreach (int gone in _levels.Keys.Where(id => !seen.Contains(id)).ToList())
            {
                // A light that disappears gets a null-level row, which ends its lit piece rather
                // than letting the last level run on.
                output.Levels.Add(new LevelRow(now, gone, null));
                _levels.Remove(gone);
            }

            var sensors = new HashSet<int>();
            foreach (OccupancySensor sensor in (house.OccupancySensors ?? new List<OccupancySensor>()).Where(s => s != null))
            {
                if (!sensors.Add(sensor.Id))
                    continue;
                string previous;
                if (freshStart || !_presence.TryGetValue(sensor.Id, out previous) || previous != sensor.Presence)
                    output.Occupancy.Add(new OccupancyRow(now, sensor.Id, sensor.RoomId, sensor.Presence));
                _presence[sensor.Id] = sensor.Presence;
                // The sensor's room is remembered so its disappearance row can still name the
                // room.
                _sensorRooms[sensor.Id] = sensor.RoomId;
            }
            foreach (int gone in _presence.Keys.Where(id => !sensors.Contains(id)).ToList())
            {
                int roomId;
                // An unknown room leaves roomId at 0.
                _sensorRooms.TryGetValue(gone, out roomId);
                output.Occupancy.Add(new OccupancyRow(now, gone, roomId, null));
                _presence.Remove(gone);
                _sensorRooms.Remove(gone);
            }

            _lastGood = now;
            output.Session = Session;
            return output;
        }

        /// <summary>Periodic room-climate trend samples (every <see cref="ClimateInterval"/>;
        /// empty otherwise): measured temperature plus the setpoint in force.</summary>
        public List<ClimateSample> SampleClimate(DateTime nowUtc, IEnumerable<Thermostat> thermostats, bool apiReachable)
        {
            var samples = new List<ClimateSample>();
            DateTime now = IsoUtc.ToUtc(nowUtc);
            if (!apiReachable || thermostats == null)
                return samples;
            // Fewer than five minutes since the last sample returns nothing; unreachable polls do
            // not reset the timer, so sampling resumes immediately once the API answers again.
            if (_lastClimate.HasValue && now - _lastClimate.Value < ClimateInterval)
                return samples;

            // Only the first thermostat per id is sampled.
            foreach (Thermostat thermostat in thermostats.Where(t => t != null).GroupBy(t => t.Id).Select(g => g.First()))
            {
                samples.Add(new ClimateSample(now, thermostat.Id, thermostat.CurrentTemperature, SetpointOf(thermostat), thermostat.Mode));
            }
            _lastClimate = now;
            return samples;
        }

        /// <summary>The setpoint in force: the one whose type matches the mode, else the first
        /// one with a temperature. Null when none carries a temperature.</summary>
        public static double? SetpointOf(Thermostat thermostat)
        {
            List<Setpoint> setpoints = (thermostat.Setpoints ?? new List<Setpoint>()).Where(s => s != null && s.Temperature.HasValue).ToList();
            if (setpoints.Count == 0)
                return null;
            string mode = (thermostat.Mode ?? "").Trim();
            // Matching is substring either way and case-insensitive, so a mode contained in a
            // setpoint type, or the reverse, counts; an empty mode never matches and falls back to
            // the first setpoint with a temperature.
            Setpoint match = setpoints.FirstOrDefault(s => s.Type != null && mode.Length > 0 &&
                (s.Type.IndexOf(mode, StringComparison.OrdinalIgnoreCase) >= 0
                 || mode.IndexOf(s.Type, StringComparison.OrdinalIgnoreCase) >= 0));
            return (match ?? setpoints[0]).Temperature;
        }
    }
}
