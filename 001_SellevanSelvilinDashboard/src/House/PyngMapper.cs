using System;
using System.Collections.Generic;
using Sellevan.Dashboard.Engine.Contract;
using Sellevan.Dashboard.Engine.State;
using Pyng.Library.Models;

namespace Sellevan.Selvilin.Dashboard.House
{
    /// <summary>
    /// Pyng → board DTO mapping. The single place the controller’s Pyng vocabulary
    /// is translated into the shared dashboard engine contract + states. This keeps
    /// the controller-specific bits (Kind flags, Celsius flag, PresenceState enum,
    /// batteryLevel string, door state) out of both the driver and the dashboard browser.
    /// </summary>
    public static class PyngMapper
    {
        /// <summary>The battery level the controller reports when the battery is not low.</summary>
        public const string NormalBatteryLevel = "Normal";

        /// <summary>Occupancy label synthesised when the controller omits the presence attribute.</summary>
        public const string UnknownPresence = "Unknown";

        #region Poll-group mapping

        /// <summary>
        /// Builds the fast-poll record. Each collection is mapped independently, so a null
        /// collection yields a null list for that field only.
        /// </summary>
        public static FastPollData MapFast(
            IEnumerable<PyngLight> lights, IEnumerable<PyngShade> shades,
            IEnumerable<PyngSensor> sensors, IEnumerable<PyngDoorLock> locks,
            IEnumerable<PyngSecurityDevice> securityDevices)
        {
            FastPollData fast = new FastPollData
            {
                Lights = MapLights(lights),
                Shades = MapShades(shades),
                Locks = MapLocks(locks),
                SecurityDevices = MapSecurityDevices(securityDevices),
            };

            // When sensors is null the three sensor lists are not assigned here. The Unclassified
            // count is not carried into the result.
            if (sensors != null)
            {
                SensorSplit split = SplitSensors(sensors);
                fast.DoorSensors = split.DoorSensors;
                fast.OccupancySensors = split.OccupancySensors;
                fast.PhotoSensors = split.PhotoSensors;
            }
            return fast;
        }

        public static MediumPollData MapMedium(
            IEnumerable<PyngThermostat> thermostats, IEnumerable<PyngMediaRoom> mediaRooms,
            IEnumerable<PyngScene> scenes)
        {
            return new MediumPollData
            {
                Thermostats = MapThermostats(thermostats),
                MediaRooms = MapMediaRooms(mediaRooms),
                Scenes = MapScenes(scenes),
            };
        }

        public static SlowPollData MapSlow(IEnumerable<PyngRoom> rooms)
        {
            return new SlowPollData { Rooms = MapRooms(rooms) };
        }
        #endregion

        #region Room / per-type mapping

        public static List<Room> MapRooms(IEnumerable<PyngRoom> rooms)
        {
            return Map(rooms, r => new Room { Id = r.Id, Name = r.Name });
        }

        public static List<Light> MapLights(IEnumerable<PyngLight> lights)
        {
            return Map(lights, l => new Light
            {
                Id = l.Id,
                Name = l.Name,
                RoomId = RoomOf(l),
                SubType = l.SubType,
                Level = l.Level ?? 0,
                Online = l.ConnectionStatus,
            });
        }

        public static List<Shade> MapShades(IEnumerable<PyngShade> shades)
        {
            return Map(shades, s => new Shade
            {
                Id = s.Id,
                Name = s.Name,
                RoomId = RoomOf(s),
                SubType = s.SubType,
                Position = s.Position ?? 0,
                Online = s.ConnectionStatus,
            });
        }

        public static List<Scene> MapScenes(IEnumerable<PyngScene> scenes)
        {
            return Map(scenes, s => new Scene
            {
                Id = s.Id,
                Name = s.Name,
                RoomId = RoomOf(s),
                Type = s.Type,
                Active = s.IsActive ?? false,
            });
        }

        /// <summary>Door locks: the locked flag comes straight from the typed model.</summary>
        public static List<DoorLock> MapLocks(IEnumerable<PyngDoorLock> locks)
        {
            return Map(locks, l => new DoorLock
            {
                Id = l.Id,
                Name = l.Name,
                RoomId = RoomOf(l),
                Locked = l.IsLocked,
                Online = l.ConnectionStatus,
            });
        }

        public static List<SecurityDevice> MapSecurityDevices(IEnumerable<PyngSecurityDevice> devices)
        {
            return Map(devices, d => new SecurityDevice
            {
                Id = d.Id,
                Name = d.Name,
                RoomId = RoomOf(d),
                State = d.CurrentState,
                AvailableStates = d.AvailableStates == null ? new List<string>() : new List<string>(d.AvailableStates),
                Online = d.ConnectionStatus,
            });
        }

        public static List<Thermostat> MapThermostats(IEnumerable<PyngThermostat> thermostats)
        {
            return Map(thermostats, t => new Thermostat
            {
                Id = t.Id,
                Name = t.Name,
                RoomId = RoomOf(t),
                CurrentTemperature = CurrentTemperature(t),
                Units = Units(t.IsCelsius),
                Mode = t.Mode,
                FanMode = t.CurrentFanMode,
                SchedulerState = t.SchedulerState ?? t.Schedule,
                Setpoints = Setpoints(t),
                Online = t.ConnectionStatus,
            });
        }

        public static List<MediaRoom> MapMediaRooms(IEnumerable<PyngMediaRoom> mediaRooms)
        {
            return Map(mediaRooms, m => new MediaRoom
            {
                Id = m.Id,
                Name = m.Name,
                RoomId = RoomOf(m),
                PowerOn = m.IsPoweredOn,
                Volume = m.CurrentVolumeLevel,
                Muted = m.IsMuted,
                CurrentSourceId = m.CurrentSourceId,
                CurrentSourceName = m.CurrentSourceName,
            });
        }
        #endregion

        #region Interpretation helpers (public for tests)

        /// <summary>Open/closed from the typed door state; Unknown → null (unreadable).</summary>
        public static bool? DoorOpen(PyngDoorState state)
        {
            switch (state)
            {
                case PyngDoorState.Open: return true;
                case PyngDoorState.Closed: return false;
                // Unknown, and any other enum value, give null.
                default: return null;
            }
        }

        /// <summary>
        /// "Low" when the raw battery level is populated and is not the controller's
        /// normal state. Null when no reading exists.
        /// </summary>
        public static bool? BatteryLow(string batteryLevel)
        {
            // Null, empty or whitespace-only input gives null, meaning no reading, not false.
            if (string.IsNullOrWhiteSpace(batteryLevel)) return null;
            // Any non-blank value other than "Normal" (trimmed, any case) counts as low, so an
            // unexpected word reads as low rather than null.
            return !string.Equals(batteryLevel.Trim(), NormalBatteryLevel, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The typed models' Celsius flag → the string vocabulary ("C"/"F"); null when unknown.</summary>
        public static string Units(bool? isCelsius)
        {
            if (isCelsius == null) return null;
            return isCelsius.Value ? "C" : "F";
        }

        /// <summary>
        /// Pyng thermostat temperature → degrees, honouring the unit flag.
        /// </summary>
        public static double? Degrees(int? raw, string units)
        {
            decimal? d = PyngTemperatureUnits.ToDegrees(raw, units);
            // The decimal result is converted to double. Null stays null.
            return d == null ? (double?)null : (double)d.Value;
        }

        /// <summary>
        /// Current temperature in degrees. Null for the 0 placeholder an unpopulated
        /// unit returns in place of null — treated as "no reading". A genuine 0 reading
        /// from a populated unit passes through.
        /// </summary>
        public static double? CurrentTemperature(PyngThermostat thermostat)
        {
            if (thermostat == null || thermostat.CurrentTemperature == null) return null;
            // A current temperature of 0 counts as "no reading" only when the whole record looks
            // unpopulated. A thermostat that reports modes or setpoints passes a genuine 0 through
            // to Degrees.
            if (thermostat.CurrentTemperature.Value == 0 && IsUnpopulated(thermostat)) return null;
            // The conversion uses the TemperatureUnits string. The record's Units field comes from
            // IsCelsius instead.
            return Degrees(thermostat.CurrentTemperature, thermostat.TemperatureUnits);
        }

        /// <summary>
        /// A thermostat record is unpopulated when its mode and every available system
        /// mode are off or absent, it offers no available setpoints, and none of its
        /// current setpoints carries values.
        /// </summary>
        public static bool IsUnpopulated(PyngThermostat thermostat)
        {
            // A null thermostat counts as unpopulated.
            if (thermostat == null) return true;

            // For Mode, null, blank, "0" and "off" all count as off. Any other word means the unit
            // is populated.
            if (!IsOffWord(thermostat.Mode, allowAbsent: true)) return false;

            if (thermostat.AvailableSystemModes != null)
            {
                foreach (string mode in thermostat.AvailableSystemModes)
                {
                    // Entries in the available system modes are stricter. Only "off" counts, so a
                    // blank or "0" entry marks the unit populated. A null list is not checked.
                    if (!IsOffWord(mode, allowAbsent: false)) return false;
                }
            }

            // Offering any available setpoint is enough to mark the unit populated.
            if (thermostat.AvailableSetPoints != null && thermostat.AvailableSetPoints.Count > 0) return false;

            if (thermostat.CurrentSetPoints != null)
            {
                foreach (PyngSetPoint setPoint in thermostat.CurrentSetPoints)
                {
                    if (setPoint != null && setPoint.HasValues) return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Setpoints in degrees. Each available setpoint is joined by Type with the
        /// matching current setpoint: the current temperature wins, the available
        /// bounds win. Current setpoints with no available counterpart follow, except
        /// those that are off and carry no values.
        /// </summary>
        public static List<Setpoint> Setpoints(PyngThermostat thermostat)
        {
            List<Setpoint> setpoints = new List<Setpoint>();
            // A null thermostat gives an empty list, not null.
            if (thermostat == null) return setpoints;

            string units = thermostat.TemperatureUnits;

            // The current setpoints are copied, without nulls, into a working list so matched ones
            // can be removed without touching the thermostat's own list. Whatever is left becomes
            // the unmatched tail.
            List<PyngSetPoint> remaining = new List<PyngSetPoint>();
            if (thermostat.CurrentSetPoints != null)
            {
                foreach (PyngSetPoint current in thermostat.CurrentSetPoints)
                {
                    if (current != null) remaining.Add(current);
                }
            }

            if (thermostat.AvailableSetPoints != null)
            {
                foreach (PyngSetPoint available in thermostat.AvailableSetPoints)
                {
                    if (available == null) continue;

                    // Types are matched after trimming and ignoring case, so " Heat " pairs with
                    // "heat". The first remaining current setpoint of that Type wins.
                    PyngSetPoint current = remaining.Find(c =>
                        string.Equals(Trim(available.Type), Trim(c.Type), StringComparison.OrdinalIgnoreCase));
                    // Removing the match means each current setpoint is used at most once. With
                    // two available entries of one Type, the second pairs with the next current
                    // one of that Type, or with none.
                    if (current != null) remaining.Remove(current);

                    setpoints.Add(new Setpoint
                    {
                        Type = available.Type,
                        Temperature = Degrees(current != null ? (current.Temperature ?? available.Temperature) : available.Temperature, units),
                        Min = Degrees(available.MinValue ?? (current != null ? current.MinValue : null), units),
                        Max = Degrees(available.MaxValue ?? (current != null ? current.MaxValue : null), units),
                    });
                }
            }

            foreach (PyngSetPoint current in remaining)
            {
                // Leftover setpoints that are off and carry no values are dropped. An off setpoint
                // that still has values is kept.
                if (current.IsOff && !current.HasValues) continue;
                setpoints.Add(new Setpoint
                {
                    Type = current.Type,
                    Temperature = Degrees(current.Temperature, units),
                    Min = Degrees(current.MinValue, units),
                    Max = Degrees(current.MaxValue, units),
                });
            }

            return setpoints;
        }

        /// <summary>"off" always counts as off; an absent value or "0" counts only when allowed.</summary>
        static bool IsOffWord(string value, bool allowAbsent)
        {
            string v = Trim(value);
            if (string.IsNullOrEmpty(v)) return allowAbsent;
            // "off" is matched ignoring case. "0" must match exactly after trimming.
            if (string.Equals(v, "off", StringComparison.OrdinalIgnoreCase)) return true;
            return allowAbsent && v == "0";
        }

        /// <summary>Presence: prefer the typed enumeration, then the raw presence text, else "Unknown".</summary>
        static string Presence(PyngSensor sensor)
        {
            switch (sensor.PresenceState)
            {
                case PyngPresence.Occupied: return OccupancySensor.Occupied;
                case PyngPresence.Vacant: return OccupancySensor.Vacant;
                case PyngPresence.Unavailable: return OccupancySensor.Unavailable;
                default:
                    // Any enum value besides the three handled falls back to the raw presence
                    // text, which is passed on untrimmed. Blank text becomes "Unknown".
                    return string.IsNullOrWhiteSpace(sensor.Presence) ? UnknownPresence : sensor.Presence;
            }
        }

        static int RoomOf(PyngItem item)
        {
            // A missing room id maps to 0, so every item without a room shares RoomId 0.
            return item.RoomId ?? 0;
        }

        /// <summary>Trims defensively; null in, null out.</summary>
        static string Trim(string value)
        {
            return value == null ? null : value.Trim();
        }

        /// <summary>Maps the non-null items that have an Id; null in, null out.</summary>
        static List<TOut> Map<TIn, TOut>(IEnumerable<TIn> items, Func<TIn, TOut> map) where TIn : PyngItem
        {
            // A null collection gives null, not an empty list. SplitSensors instead returns empty
            // lists for null input.
            if (items == null) return null;
            List<TOut> result = new List<TOut>();
            foreach (TIn item in items)
            {
                // Null items and items without an Id are skipped. Duplicate Ids are kept.
                if (item == null || !item.HasId) continue;
                result.Add(map(item));
            }
            return result;
        }
        #endregion

        #region Sensor kinds

        /// <summary>
        /// This holds the result of SplitSensors. The three lists are never null when it comes from
        /// that method.
        /// </summary>
        public sealed class SensorSplit
        {
            public List<DoorSensor> DoorSensors { get; set; }
            public List<OccupancySensor> OccupancySensors { get; set; }
            public List<PhotoSensor> PhotoSensors { get; set; }

            /// <summary>Devices with no recognised Kind.</summary>
            public int Unclassified { get; set; }
        }

        /// <summary>
        /// Sensors are polymorphic on one endpoint and are discriminated by Kind into
        /// door, occupancy and photo sensors. Unrecognised Kinds are left out and
        /// counted via Unclassified.
        /// </summary>
        public static SensorSplit SplitSensors(IEnumerable<PyngSensor> sensors)
        {
            SensorSplit split = new SensorSplit
            {
                DoorSensors = new List<DoorSensor>(),
                OccupancySensors = new List<OccupancySensor>(),
                PhotoSensors = new List<PhotoSensor>(),
            };
            if (sensors == null) return split;

            foreach (PyngSensor sensor in sensors)
            {
                if (sensor == null || !sensor.HasId) continue;

                // Each sensor lands in exactly one list according to Kind. All other Kinds only
                // increment Unclassified.
                switch (sensor.Kind)
                {
                    case PyngSensorKind.SecurityPanel:
                        split.DoorSensors.Add(new DoorSensor
                        {
                            Id = sensor.Id,
                            Name = sensor.Name,
                            RoomId = RoomOf(sensor),
                            Open = DoorOpen(sensor.DoorState),
                            BatteryLow = BatteryLow(sensor.BatteryLevel),
                            Online = sensor.ConnectionStatus,
                        });
                        break;

                    case PyngSensorKind.Occupancy:
                        split.OccupancySensors.Add(new OccupancySensor
                        {
                            Id = sensor.Id,
                            Name = sensor.Name,
                            RoomId = RoomOf(sensor),
                            Presence = Presence(sensor),
                        });
                        break;

                    case PyngSensorKind.PhotoSensor:
                        split.PhotoSensors.Add(new PhotoSensor
                        {
                            Id = sensor.Id,
                            Name = sensor.Name,
                            RoomId = RoomOf(sensor),
                            Level = sensor.Level,
                            Online = sensor.ConnectionStatus,
                        });
                        break;

                    default:
                        split.Unclassified++;
                        break;
                }
            }
            return split;
        }
        #endregion
    }
}
