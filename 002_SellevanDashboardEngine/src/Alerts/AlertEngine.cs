using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sellevan.Dashboard.Engine.Contract;
using Sellevan.Dashboard.Engine.State;

namespace Sellevan.Dashboard.Engine.Alerts
{
    /// <summary>
    /// Judges the alert rules against the house, the processor and the Web API link, and keeps
    /// what follows from that: the alerts raised now, the snoozes and dismissals the user set,
    /// and the history of cleared alerts, newest first.
    /// </summary>
    /// <remarks>
    /// <para>An alert is one raising of one rule for one entity (or for the system). It is tracked
    /// from the tick its condition first holds (for the Minutes rules, holds for the threshold)
    /// until the tick it no longer holds; then it is cleared and goes to the history.</para>
    /// <para>A tracked alert is shown (Active) unless it is snoozed or its raising was dismissed.
    /// With no data for a rule yet (no house poll, no system status), its alerts are left as they
    /// are: there is nothing to judge them by.</para>
    /// </remarks>
    public sealed class AlertEngine
    {
        /// <summary>The window the error count must climb within.</summary>
        public static readonly TimeSpan ErrorsWindow = TimeSpan.FromMinutes(15);
        public const int ErrorsClimb = 3;

        /// <summary>How long a restart stays raised after the uptime went backwards.</summary>
        public static readonly TimeSpan RestartHold = TimeSpan.FromHours(1);

        private readonly object _gate = new object();
        private readonly int _historyCap;
        private readonly List<Alert> _history = new List<Alert>();
        private readonly Dictionary<string, Tracked> _tracked = new Dictionary<string, Tracked>(StringComparer.Ordinal);
        /// <summary>Since when each Minutes-rule state has held; rebuilt every house tick, so a device that is gone is forgotten.</summary>
        private Dictionary<string, DateTime> _since = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly List<KeyValuePair<DateTime, int>> _errorCounts = new List<KeyValuePair<DateTime, int>>();
        private AlertSettings _settings = AlertSettingsPolicy.Defaults();
        private long? _lastUptime;
        private DateTime? _restartSeenUtc;

        /// <param name="stored">What the store kept of earlier runs, newest first: cleared alerts
        /// become the history, alerts still open are taken up again as they were.</param>
        /// <param name="historyCap">The most cleared alerts kept.</param>
        public AlertEngine(IEnumerable<Alert> stored, int historyCap)
        {
            _historyCap = Math.Max(0, historyCap);
            foreach (var alert in (stored ?? Enumerable.Empty<Alert>()).Where(a => a != null && !string.IsNullOrEmpty(a.Id)))
            {
                if (!string.IsNullOrEmpty(alert.ClearedUtc))
                {
                    if (_history.Count < _historyCap) _history.Add(alert.Copy());
                }
                else if (!_tracked.ContainsKey(alert.Id))
                {
                    _tracked[alert.Id] = new Tracked { Alert = alert.Copy(), Shown = true };
                }
            }
        }

        public AlertSettings GetSettings()
        {
            lock (_gate) { return AlertSettingsPolicy.Merge(_settings); }
        }

        /// <summary>Takes effect at the next <see cref="Evaluate"/>: a disabled rule's alerts are cleared there.</summary>
        public void ApplySettings(AlertSettings settings)
        {
            lock (_gate) { _settings = AlertSettingsPolicy.Merge(settings); }
        }

        /// <summary>One tick: judges every enabled rule and reports what entered and left Active.</summary>
        public AlertEvaluation Evaluate(HouseSnapshot house, SystemStatus system, ApiState api, DateTime nowUtc)
        {
            lock (_gate)
            {
                var evaluation = new AlertEvaluation();
                var holding = new Dictionary<string, Alert>(StringComparer.Ordinal);
                var judged = new HashSet<string>(StringComparer.Ordinal);

                bool housePolled = api != null && api.HasPolled && house != null;
                if (housePolled) JudgeHouse(house, nowUtc, holding, judged);
                if (system != null) JudgeSystem(system, nowUtc, holding, judged);
                if (api != null && api.HasPolled)
                {
                    judged.Add(AlertRuleIds.ApiUnreachable);
                    if (!api.Reachable)
                        Hold(holding, AlertRuleIds.ApiUnreachable, null, null, null, null,
                            "The driver cannot read the house through the processor's web API" + (string.IsNullOrEmpty(api.Error) ? "." : ": " + api.Error), nowUtc);
                }
                // A rule switched off has nothing left to hold, whatever data there is.
                foreach (var rule in _settings.Rules.Where(r => !r.Enabled)) judged.Add(rule.RuleId);

                // Raised and cleared, in a stable order.
                foreach (var entry in _tracked.ToList())
                {
                    if (!holding.ContainsKey(entry.Key) && judged.Contains(entry.Value.Alert.RuleId))
                    {
                        var cleared = entry.Value.Alert;
                        cleared.ClearedUtc = IsoUtc.Format(nowUtc);
                        _tracked.Remove(entry.Key);
                        _history.Insert(0, cleared.Copy());
                        evaluation.Cleared.Add(cleared.Copy());
                    }
                }
                if (_history.Count > _historyCap) _history.RemoveRange(_historyCap, _history.Count - _historyCap);

                foreach (var alert in holding.Values)
                {
                    if (!_tracked.ContainsKey(alert.Id)) _tracked[alert.Id] = new Tracked { Alert = alert };
                }

                foreach (var tracked in _tracked.Values)
                {
                    bool show = IsShown(tracked.Alert, nowUtc);
                    if (show && !tracked.Shown) evaluation.Raised.Add(tracked.Alert.Copy());
                    tracked.Shown = show;
                    if (show) evaluation.Active.Add(tracked.Alert.Copy());
                }
                return evaluation;
            }
        }

        public AlertsResponse GetAlerts(int historyLimit)
        {
            lock (_gate)
            {
                var now = DateTime.UtcNow;
                var response = new AlertsResponse();
                foreach (var tracked in _tracked.Values)
                {
                    if (!string.IsNullOrEmpty(tracked.Alert.DismissedUtc)) continue;
                    (IsSnoozed(tracked.Alert, now) ? response.Snoozed : response.Active).Add(tracked.Alert.Copy());
                }
                response.History.AddRange(_history.Take(Math.Max(0, historyLimit)).Select(a => a.Copy()));
                return response;
            }
        }

        /// <summary>An alert still raised, else the newest raising of it in the history; null when neither.</summary>
        public Alert Find(string id)
        {
            if (id == null) return null;
            lock (_gate)
            {
                Tracked tracked;
                if (_tracked.TryGetValue(id, out tracked)) return tracked.Alert.Copy();
                var past = _history.FirstOrDefault(a => a.Id == id);
                return past == null ? null : past.Copy();
            }
        }

        /// <summary>
        /// Silences a raised alert for <paramref name="minutes"/>, or until turned back on when no
        /// minutes are given; <paramref name="clear"/> turns the snooze off.
        /// </summary>
        public ActionResult Snooze(string id, int? minutes, bool clear, DateTime nowUtc)
        {
            lock (_gate)
            {
                Tracked tracked;
                if (id == null || !_tracked.TryGetValue(id, out tracked))
                    return ActionResult.Failure("There is no raised alert '" + id + "'.");
                if (clear && minutes.HasValue) return ActionResult.Failure("Give either minutes or clear, not both.");

                if (clear)
                {
                    tracked.Alert.SnoozedUntilUtc = null;
                    return ActionResult.Success("Snooze turned off.");
                }
                if (minutes.HasValue && (minutes.Value < AlertSnooze.MinMinutes || minutes.Value > AlertSnooze.MaxMinutes))
                {
                    return ActionResult.Failure(string.Format(CultureInfo.InvariantCulture,
                        "A snooze must be from {0} to {1} minutes (got {2}).", AlertSnooze.MinMinutes, AlertSnooze.MaxMinutes, minutes.Value));
                }

                tracked.Alert.SnoozedUntilUtc = minutes.HasValue ? IsoUtc.Format(nowUtc.AddMinutes(minutes.Value)) : AlertSnooze.UntilTurnedBackOn;
                return ActionResult.Success(minutes.HasValue
                    ? "Snoozed for " + AlertText.Duration(TimeSpan.FromMinutes(minutes.Value)) + "."
                    : "Snoozed until turned back on.");
            }
        }

        /// <summary>Dismisses the one raising named; a later raising of the same alert shows again.</summary>
        public ActionResult Dismiss(string id, string raisedUtc, DateTime nowUtc)
        {
            lock (_gate)
            {
                Tracked tracked;
                if (id == null || !_tracked.TryGetValue(id, out tracked))
                    return ActionResult.Failure("There is no raised alert '" + id + "'.");
                if (!string.Equals(tracked.Alert.RaisedUtc, raisedUtc, StringComparison.Ordinal))
                    return ActionResult.Failure("That raising of the alert has already ended; the alert was raised again at " + tracked.Alert.RaisedUtc + ".");

                tracked.Alert.DismissedUtc = IsoUtc.Format(nowUtc);
                return ActionResult.Success("Dismissed.");
            }
        }

        // ------------------------------------------------------------------ rules

        private void JudgeHouse(HouseSnapshot house, DateTime now, Dictionary<string, Alert> holding, HashSet<string> judged)
        {
            var rooms = (house.Rooms ?? new List<Room>()).Where(r => r != null).GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First().Name);
            Func<int, string> room = id => { string name; return rooms.TryGetValue(id, out name) ? name : null; };
            var previous = _since;
            _since = new Dictionary<string, DateTime>(StringComparer.Ordinal);
            judged.UnionWith(new[] { AlertRuleIds.DoorOpenTooLong, AlertRuleIds.LockUnlockedTooLong, AlertRuleIds.SecurityAlarm,
                AlertRuleIds.SecurityFire, AlertRuleIds.DeviceOffline, AlertRuleIds.BatteryLow });

            foreach (var door in house.DoorSensors ?? new List<DoorSensor>())
            {
                if (door == null) continue;
                string where = AlertText.NameInRoom(door.Name, room(door.RoomId));
                Lasting(holding, previous, AlertRuleIds.DoorOpenTooLong, EntityKinds.DoorSensor, door.Id, door.Name, room(door.RoomId), door.Open == true,
                    span => where + " has been open for " + AlertText.Duration(span) + ".", now);
                if (door.BatteryLow == true)
                    Hold(holding, AlertRuleIds.BatteryLow, EntityKinds.DoorSensor, door.Id, door.Name, room(door.RoomId), where + " reports a low battery.", now);
            }

            foreach (var doorLock in house.Locks ?? new List<DoorLock>())
            {
                if (doorLock == null) continue;
                string where = AlertText.NameInRoom(doorLock.Name, room(doorLock.RoomId));
                Lasting(holding, previous, AlertRuleIds.LockUnlockedTooLong, EntityKinds.DoorLock, doorLock.Id, doorLock.Name, room(doorLock.RoomId), doorLock.Locked == false,
                    span => where + " has been unlocked for " + AlertText.Duration(span) + ".", now);
            }

            foreach (var device in house.SecurityDevices ?? new List<SecurityDevice>())
            {
                if (device == null || string.IsNullOrEmpty(device.State)) continue;
                string where = AlertText.NameInRoom(device.Name, room(device.RoomId));
                if (device.State.IndexOf("fire", StringComparison.OrdinalIgnoreCase) >= 0)
                    Hold(holding, AlertRuleIds.SecurityFire, EntityKinds.SecurityDevice, device.Id, device.Name, room(device.RoomId), where + " reports " + device.State + ".", now);
                else if (device.State.IndexOf("alarm", StringComparison.OrdinalIgnoreCase) >= 0)
                    Hold(holding, AlertRuleIds.SecurityAlarm, EntityKinds.SecurityDevice, device.Id, device.Name, room(device.RoomId), where + " reports " + device.State + ".", now);
            }

            // The devices that say whether they are online; occupancy sensors do not.
            var devices = new List<Tuple<string, int, string, int, bool?>>();
            devices.AddRange((house.Lights ?? new List<Light>()).Where(x => x != null).Select(x => Tuple.Create(EntityKinds.Light, x.Id, x.Name, x.RoomId, x.Online)));
            devices.AddRange((house.Shades ?? new List<Shade>()).Where(x => x != null).Select(x => Tuple.Create(EntityKinds.Shade, x.Id, x.Name, x.RoomId, x.Online)));
            devices.AddRange((house.DoorSensors ?? new List<DoorSensor>()).Where(x => x != null).Select(x => Tuple.Create(EntityKinds.DoorSensor, x.Id, x.Name, x.RoomId, x.Online)));
            devices.AddRange((house.PhotoSensors ?? new List<PhotoSensor>()).Where(x => x != null).Select(x => Tuple.Create(EntityKinds.PhotoSensor, x.Id, x.Name, x.RoomId, x.Online)));
            devices.AddRange((house.Locks ?? new List<DoorLock>()).Where(x => x != null).Select(x => Tuple.Create(EntityKinds.DoorLock, x.Id, x.Name, x.RoomId, x.Online)));
            devices.AddRange((house.SecurityDevices ?? new List<SecurityDevice>()).Where(x => x != null).Select(x => Tuple.Create(EntityKinds.SecurityDevice, x.Id, x.Name, x.RoomId, x.Online)));
            devices.AddRange((house.Thermostats ?? new List<Thermostat>()).Where(x => x != null).Select(x => Tuple.Create(EntityKinds.Thermostat, x.Id, x.Name, x.RoomId, x.Online)));
            foreach (var device in devices)
            {
                string where = AlertText.NameInRoom(device.Item3, room(device.Item4));
                Lasting(holding, previous, AlertRuleIds.DeviceOffline, device.Item1, device.Item2, device.Item3, room(device.Item4), device.Item5 == false,
                    span => where + " has been offline for " + AlertText.Duration(span) + ".", now);
            }
        }

        private void JudgeSystem(SystemStatus system, DateTime now, Dictionary<string, Alert> holding, HashSet<string> judged)
        {
            judged.UnionWith(new[] { AlertRuleIds.ProcessorRestarted, AlertRuleIds.ErrorsClimbing, AlertRuleIds.CpuHigh,
                AlertRuleIds.MemoryHigh, AlertRuleIds.StorageLow });

            if (system.UptimeSeconds.HasValue)
            {
                if (_lastUptime.HasValue && system.UptimeSeconds.Value < _lastUptime.Value) _restartSeenUtc = now;
                _lastUptime = system.UptimeSeconds;
            }
            if (_restartSeenUtc.HasValue && now - _restartSeenUtc.Value < RestartHold)
                Hold(holding, AlertRuleIds.ProcessorRestarted, null, null, null, null,
                    "The processor's uptime went backwards: it restarted and has been up for " + AlertText.Duration(TimeSpan.FromSeconds(system.UptimeSeconds ?? 0)) + ".", now);

            if (system.ErrorCount.HasValue)
            {
                _errorCounts.RemoveAll(c => now - c.Key > ErrorsWindow);
                _errorCounts.Add(new KeyValuePair<DateTime, int>(now, system.ErrorCount.Value));
                int lowest = _errorCounts.Min(c => c.Value);
                if (system.ErrorCount.Value - lowest >= ErrorsClimb)
                    Hold(holding, AlertRuleIds.ErrorsClimbing, null, null, null, null, string.Format(CultureInfo.InvariantCulture,
                        "The processor's error count rose from {0} to {1} within {2} minutes.", lowest, system.ErrorCount.Value, (int)ErrorsWindow.TotalMinutes), now);
            }

            var cpu = Threshold(AlertRuleIds.CpuHigh);
            if (cpu.HasValue && system.CpuPercent >= cpu.Value)
                Hold(holding, AlertRuleIds.CpuHigh, null, null, null, null, "CPU load is " + AlertText.Percent(system.CpuPercent.Value) + " (threshold " + AlertText.Percent(cpu.Value) + ").", now);
            var memory = Threshold(AlertRuleIds.MemoryHigh);
            if (memory.HasValue && system.MemoryUsedPercent >= memory.Value)
                Hold(holding, AlertRuleIds.MemoryHigh, null, null, null, null, "Memory use is " + AlertText.Percent(system.MemoryUsedPercent.Value) + " (threshold " + AlertText.Percent(memory.Value) + ").", now);
            var storage = Threshold(AlertRuleIds.StorageLow);
            if (storage.HasValue && system.StorageFreePercent < storage.Value)
                Hold(holding, AlertRuleIds.StorageLow, null, null, null, null, "Free storage is " + AlertText.Percent(system.StorageFreePercent.Value) + " (threshold " + AlertText.Percent(storage.Value) + ").", now);
        }

        /// <summary>A Minutes rule: holds once its state has lasted the threshold; once raised, for as long as the state lasts.</summary>
        private void Lasting(Dictionary<string, Alert> holding, Dictionary<string, DateTime> previous, string ruleId, string kind, int id, string name, string roomName,
            bool state, Func<TimeSpan, string> detail, DateTime now)
        {
            string alertId = AlertIds.ForEntity(ruleId, kind, id);
            if (!state) return;
            DateTime since;
            if (!previous.TryGetValue(alertId, out since)) since = now;
            _since[alertId] = since;

            var minutes = Threshold(ruleId);
            if (minutes.HasValue && (now - since >= TimeSpan.FromMinutes(minutes.Value) || _tracked.ContainsKey(alertId)))
                Hold(holding, ruleId, kind, id, name, roomName, detail(now - since), now);
        }

        /// <summary>Marks an alert as holding this tick, when its rule is on.</summary>
        private void Hold(Dictionary<string, Alert> holding, string ruleId, string kind, int? id, string name, string roomName, string detail, DateTime now)
        {
            var rule = AlertRuleCatalog.Find(ruleId);
            var setting = _settings.Rules.FirstOrDefault(r => r.RuleId == ruleId);
            if (rule == null || setting == null || !setting.Enabled) return;

            string alertId = id.HasValue ? AlertIds.ForEntity(ruleId, kind, id.Value) : AlertIds.ForSystem(ruleId);
            holding[alertId] = new Alert
            {
                Id = alertId,
                RuleId = ruleId,
                Severity = rule.Severity,
                Title = rule.Title,
                Detail = detail,
                EntityKind = kind ?? "",
                EntityId = id,
                EntityName = name,
                RoomName = roomName ?? "",
                RaisedUtc = IsoUtc.Format(now),
            };
        }

        /// <summary>The rule's threshold as set now; null when the rule is off or has none.</summary>
        private double? Threshold(string ruleId)
        {
            var setting = _settings.Rules.FirstOrDefault(r => r.RuleId == ruleId);
            if (setting == null || !setting.Enabled) return null;
            return setting.ThresholdMinutes.HasValue ? setting.ThresholdMinutes : setting.ThresholdPercent;
        }

        private static bool IsShown(Alert alert, DateTime now)
        {
            return string.IsNullOrEmpty(alert.DismissedUtc) && !IsSnoozed(alert, now);
        }

        private static bool IsSnoozed(Alert alert, DateTime now)
        {
            if (string.IsNullOrEmpty(alert.SnoozedUntilUtc)) return false;
            var until = IsoUtc.Parse(alert.SnoozedUntilUtc);
            return !until.HasValue || now < until.Value;
        }

        private sealed class Tracked
        {
            public Alert Alert;

            /// <summary>Whether it was in Active at the last tick.</summary>
            public bool Shown;
        }
    }
}
