// Stand-in for Pyng.Library (the client of the Crestron Home processor's Web API): the models
// the driver's mapper reads, filled from the API's JSON by PyngClient.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pyng.Library.Models
{
    public enum PyngSensorKind { Unknown, SecurityPanel, Occupancy, PhotoSensor }

    public enum PyngDoorState { Unknown, Open, Closed }

    public enum PyngPresence { Unknown, Occupied, Vacant, Unavailable }

    /// <summary>What every item of a collection carries.</summary>
    public abstract class PyngItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int? RoomId { get; set; }

        /// <summary>Whether the API sent an id for the item.</summary>
        public bool HasId { get; set; }
    }

    public class PyngRoom : PyngItem { }

    public class PyngLight : PyngItem
    {
        public string SubType { get; set; }
        public int? Level { get; set; }
        public bool? ConnectionStatus { get; set; }
    }

    public class PyngShade : PyngItem
    {
        public string SubType { get; set; }
        public int? Position { get; set; }
        public bool? ConnectionStatus { get; set; }
    }

    public class PyngScene : PyngItem
    {
        public string Type { get; set; }
        public bool? IsActive { get; set; }
    }

    public class PyngDoorLock : PyngItem
    {
        public bool? IsLocked { get; set; }
        public bool? ConnectionStatus { get; set; }
    }

    public class PyngSecurityDevice : PyngItem
    {
        public string CurrentState { get; set; }
        public IEnumerable<string> AvailableStates { get; set; }
        public bool? ConnectionStatus { get; set; }
    }

    public class PyngSetPoint
    {
        public string Type { get; set; }
        public int? Temperature { get; set; }
        public int? MinValue { get; set; }
        public int? MaxValue { get; set; }
        public bool HasValues { get { return Temperature.HasValue || MinValue.HasValue || MaxValue.HasValue; } }
        public bool IsOff { get { return string.Equals((Type ?? "").Trim(), "Off", StringComparison.OrdinalIgnoreCase); } }
    }

    public class PyngThermostat : PyngItem
    {
        public int? CurrentTemperature { get; set; }
        public string TemperatureUnits { get; set; }
        public bool? IsCelsius { get { return PyngTemperatureUnits.IsCelsius(TemperatureUnits); } }
        public string Mode { get; set; }
        public string CurrentFanMode { get; set; }
        public string SchedulerState { get; set; }
        public string Schedule { get; set; }
        public IEnumerable<string> AvailableSystemModes { get; set; }
        public List<PyngSetPoint> AvailableSetPoints { get; set; }
        public IEnumerable<PyngSetPoint> CurrentSetPoints { get; set; }
        public bool? ConnectionStatus { get; set; }
    }

    public class PyngMediaRoom : PyngItem
    {
        public bool? IsPoweredOn { get; set; }
        public int? CurrentVolumeLevel { get; set; }
        public bool? IsMuted { get; set; }
        public int? CurrentSourceId { get; set; }
        public string CurrentSourceName { get; set; }
    }

    public class PyngSensor : PyngItem
    {
        public PyngSensorKind Kind { get; set; }
        public PyngDoorState DoorState { get; set; }
        public string BatteryLevel { get; set; }
        public PyngPresence PresenceState { get; set; }
        public string Presence { get; set; }
        public int? Level { get; set; }
        public bool? ConnectionStatus { get; set; }
    }

    /// <summary>
    /// The API sends temperatures as whole numbers in the unit it names: "DeciCelsius" and
    /// "DeciFahrenheit" are tenths of a degree, "Celsius" and "Fahrenheit" whole degrees.
    /// </summary>
    public static class PyngTemperatureUnits
    {
        public static decimal? ToDegrees(int? raw, string units)
        {
            if (!raw.HasValue) return null;
            return (units ?? "").Trim().StartsWith("Deci", StringComparison.OrdinalIgnoreCase) ? raw.Value / 10m : raw.Value;
        }

        public static bool? IsCelsius(string units)
        {
            if (string.IsNullOrWhiteSpace(units)) return null;
            if (units.IndexOf("Celsius", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (units.IndexOf("Fahrenheit", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return null;
        }
    }
}
