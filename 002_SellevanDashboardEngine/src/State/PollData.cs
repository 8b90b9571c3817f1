/*
 * One parsed page per poll tier, taken by HouseStateStore's ApplyFast, ApplyMedium and ApplySlow
 * respectively.
 */
using System.Collections.Generic;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Dashboard.Engine.State;

/// <summary>
/// The pages the processing engine parses into, one per poll tier.
/// </summary>
public sealed class FastPollData
{
    /// <summary>
    /// A null list leaves the store's list for that type untouched, while an empty list is diffed
    /// like any other page.
    /// </summary>
    public List<Light>? Lights { get; set; }
    public List<Shade>? Shades { get; set; }
    public List<DoorSensor>? DoorSensors { get; set; }
    public List<OccupancySensor>? OccupancySensors { get; set; }
    public List<PhotoSensor>? PhotoSensors { get; set; }
    public List<DoorLock>? Locks { get; set; }
    public List<SecurityDevice>? SecurityDevices { get; set; }
}

public sealed class MediumPollData
{
    public List<Thermostat>? Thermostats { get; set; }
    public List<MediaRoom>? MediaRooms { get; set; }
    public List<Scene>? Scenes { get; set; }
}

public sealed class SlowPollData
{
    public List<Room>? Rooms { get; set; }
}
