/*
 * Defines what GetSnapshot returns and the records inside a full answer. A response is one of two
 * shapes that share Revision: SnapshotUnchanged, whose Unchanged is always true, or HouseSnapshot,
 * whose Unchanged is always false and which carries a summary and one list per kind of device. A
 * reader tests Unchanged to choose the shape before reaching for the house data. The device
 * classes are flat property bags with no behaviour; the only logic is Room.IsHiddenName, which
 * matches room names against a fixed list. Nullable fields let a record keep null apart from false
 * or zero.
 */
using System;
using System.Collections.Generic;

namespace Sellevan.Dashboard.Engine.Contract
{
    // ---------------------------------------------------------------
    //  The one request, and what comes back
    // ---------------------------------------------------------------
    //
    // The answer is either SnapshotUnchanged, when nothing has moved since the
    // revision the dashboard holds, or a full HouseSnapshot.

    /// <summary>
    /// The two shapes GetSnapshot returns.
    /// </summary>
    public abstract class SnapshotResponse
    {
        /// <summary>
        /// Each subclass returns a constant here, so the flag alone tells the two shapes apart
        /// without a type test.
        /// </summary>
        public abstract bool Unchanged { get; }

        /// <summary>
        /// The engine's revision counter at the moment this answer was made.
        /// </summary>
        public long Revision { get; set; }

    }

    /// <summary>
    /// The dashboard's revision is current; everything it already holds still applies.
    /// </summary>
    public sealed class SnapshotUnchanged : SnapshotResponse
    {
        public override bool Unchanged
        {
            get { return true; }
        }
    }

    /// <summary>Revision, generated time and the whole house as it stands.</summary>
    public sealed class HouseSnapshot : SnapshotResponse
    {
        /// <summary>
        /// Fills Summary and all eleven device lists up front, so a snapshot for an empty house
        /// still yields zero counts and empty lists rather than nulls.
        /// </summary>
        public HouseSnapshot()
        {
            Summary = new HouseSummary();
            Rooms = new List<Room>();
            Lights = new List<Light>();
            Shades = new List<Shade>();
            Scenes = new List<Scene>();
            DoorSensors = new List<DoorSensor>();
            OccupancySensors = new List<OccupancySensor>();
            PhotoSensors = new List<PhotoSensor>();
            Locks = new List<DoorLock>();
            SecurityDevices = new List<SecurityDevice>();
            Thermostats = new List<Thermostat>();
            MediaRooms = new List<MediaRoom>();
        }

        public override bool Unchanged
        {
            get { return false; }
        }

        /// <summary>
        /// A string, not a DateTime; IsoUtc.Format gives the shape yyyy-MM-dd'T'HH:mm:ss'Z' in the
        /// invariant culture, converting a local time to UTC first.
        /// </summary>
        public string GeneratedUtc { get; set; }
        public bool ApiReachable { get; set; }
        public string ApiError { get; set; }

        public HouseSummary Summary { get; set; }

        public List<Room> Rooms { get; set; }
        public List<Light> Lights { get; set; }
        public List<Shade> Shades { get; set; }
        public List<Scene> Scenes { get; set; }
        public List<DoorSensor> DoorSensors { get; set; }
        public List<OccupancySensor> OccupancySensors { get; set; }
        public List<PhotoSensor> PhotoSensors { get; set; }
        public List<DoorLock> Locks { get; set; }
        public List<SecurityDevice> SecurityDevices { get; set; }
        public List<Thermostat> Thermostats { get; set; }
        public List<MediaRoom> MediaRooms { get; set; }
    }

    // ---------------------------------------------------------------
    //  Summary and room cards
    // ---------------------------------------------------------------

    public sealed class HouseSummary
    {
        public int LightsOn { get; set; }
        public int LightsTotal { get; set; }
        public int ShadesOpen { get; set; }
        public int ShadesTotal { get; set; }

        public int DoorsOpen { get; set; }
        public int LocksUnlocked { get; set; }
        public int OccupiedRooms { get; set; }
        public int DevicesOffline { get; set; }
        public int ActiveAlerts { get; set; }
        public int CriticalAlerts { get; set; }

        public string SecurityState { get; set; }
    }

    public sealed class Room
    {
        /// <summary>
        /// The id of the room called "Whole House".
        /// </summary>
        public const int WholeHouseId = 1001;

        /// <summary>
        /// Room names that are matched, trimmed and case-insensitively, as hidden.
        /// </summary>
        public static readonly IReadOnlyList<string> HiddenNames = new[] { "Hidden Room" };

        /// <summary>
        /// Null returns false. Otherwise the name is trimmed and compared with each HiddenNames
        /// entry by ordinal comparison that ignores case: "  hidden room " trims to "hidden room"
        /// and matches "Hidden Room", while "Hidden Rooms" matches nothing. Only the input is
        /// trimmed, so an entry stored with surrounding spaces could never match.
        /// </summary>
        public static bool IsHiddenName(string name)
        {
            if (name == null)
            {
                return false;
            }

            var trimmed = name.Trim();
            for (int i = 0; i < HiddenNames.Count; i++)
            {
                if (string.Equals(trimmed, HiddenNames[i], StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public int Id { get; set; }
        public string Name { get; set; }
    }

    // ---------------------------------------------------------------
    //  One record per controllable thing
    // ---------------------------------------------------------------

    public sealed class Light
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// RoomId is a plain int, so an unset RoomId reads as 0 rather than as a missing value.
        /// </summary>
        public int RoomId { get; set; }

        /// <summary>Relay or Dimmer</summary>
        public string SubType { get; set; }

        /// <summary>
        /// The raw 0-65535 level; LevelPercent is the same level as a whole percent.
        /// </summary>
        public int Level { get; set; }

        /// <summary>
        /// Nothing in this class keeps LevelPercent in step with Level; whoever fills the record
        /// sets both. On the 0-65535 scale, Level 65535 pairs with 100, 0 with 0, and 32768 with
        /// 50.
        /// </summary>
        public int LevelPercent { get; set; }

        /// <summary>
        /// IsOn is its own flag and is not worked out here from Level.
        /// </summary>
        public bool IsOn { get; set; }
        /// <summary>
        /// Nullable, so null stays distinct from false.
        /// </summary>
        public bool? Online { get; set; }
    }

    public sealed class Shade
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int RoomId { get; set; }

        public string SubType { get; set; }

        public int Position { get; set; }

        /// <summary>
        /// As with Light, nothing here ties PositionPercent to Position; both are set by whoever
        /// builds the record.
        /// </summary>
        public int PositionPercent { get; set; }

        public bool? Online { get; set; }
    }

    public sealed class Scene
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int RoomId { get; set; }

        public string Type { get; set; }

        public bool Active { get; set; }
    }

    public sealed class DoorSensor
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int RoomId { get; set; }
        /// <summary>
        /// Open, BatteryLow and Online are all nullable, so each can stay null on its own while the
        /// others are known.
        /// </summary>
        public bool? Open { get; set; }
        public bool? BatteryLow { get; set; }
        public bool? Online { get; set; }
    }

    /// <summary>
    /// Presence as the panel sees it.
    /// </summary>
    public sealed class OccupancySensor
    {
        /// <summary>
        /// Values for Presence. Presence is a plain string, so this class accepts any text; compare
        /// against these constants rather than repeating the literals.
        /// </summary>
        public const string Occupied = "Occupied";
        public const string Vacant = "Vacant";
        public const string Unavailable = "Unavailable";

        public int Id { get; set; }
        public string Name { get; set; }
        public int RoomId { get; set; }

        /// <summary>Occupied, Vacant or Unavailable</summary>
        public string Presence { get; set; }
    }

    public sealed class PhotoSensor
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int RoomId { get; set; }

        /// <summary>
        /// Level is nullable, so a sensor with no reading keeps null instead of 0.
        /// </summary>
        public int? Level { get; set; }

        public bool? Online { get; set; }
    }

    public sealed class DoorLock
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int RoomId { get; set; }

        /// <summary>Null when the lock state is not known.</summary>
        public bool? Locked { get; set; }

        public bool? Online { get; set; }
    }

    /// <summary>
    /// A gate or garage door - not a lock.
    /// </summary>
    public sealed class SecurityDevice
    {
        /// <summary>
        /// AvailableStates starts empty. State is not checked against it here, so State can hold a
        /// value the list lacks.
        /// </summary>
        public SecurityDevice() { AvailableStates = new List<string>(); }

        public int Id { get; set; }
        public string Name { get; set; }
        public int RoomId { get; set; }

        public string State { get; set; }

        public List<string> AvailableStates { get; set; }

        public bool? Online { get; set; }
    }

    public sealed class Thermostat
    {
        /// <summary>
        /// Setpoints starts empty; a thermostat can carry any number of them, each with its own
        /// Type string.
        /// </summary>
        public Thermostat() { Setpoints = new List<Setpoint>(); }

        public int Id { get; set; }
        public string Name { get; set; }
        public int RoomId { get; set; }
        public double? CurrentTemperature { get; set; }

        /// <summary>Celsius or Fahrenheit</summary>
        public string Units { get; set; }

        public string Mode { get; set; }

        public string FanMode { get; set; }

        public string SchedulerState { get; set; }

        public List<Setpoint> Setpoints { get; set; }
        public bool? Online { get; set; }
    }

    public sealed class Setpoint
    {
        /// <summary>
        /// Temperature, Min and Max are each nullable, and nothing here requires Min &lt;=
        /// Temperature &lt;= Max.
        /// </summary>
        public string Type { get; set; }

        public double? Temperature { get; set; }
        public double? Min { get; set; }
        public double? Max { get; set; }
    }

    /// <summary>A switcher/receiver: power, volume, mute and the selected source.</summary>
    public sealed class MediaRoom
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int RoomId { get; set; }
        public bool? PowerOn { get; set; }

        public int? Volume { get; set; }

        /// <summary>
        /// Volume and VolumePercent are filled independently; this class does not derive one from
        /// the other.
        /// </summary>
        public int? VolumePercent { get; set; }

        public bool? Muted { get; set; }
        /// <summary>
        /// CurrentSourceId and CurrentSourceName are separate fields, with nothing here keeping
        /// them in agreement.
        /// </summary>
        public int? CurrentSourceId { get; set; }
        public string CurrentSourceName { get; set; }
    }
}
