/*
 * Derives the dashboard's summary figures from a house snapshot plus alert counts passed in
 * separately. HouseStateStore calls it each time its revision moves, with a freshly built
 * snapshot, so the figures match the current entity lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Dashboard.Engine.State;

/// <summary>
/// Recomputes <see cref="HouseSummary"/> figures from the entity lists. Every
/// figure is derived rather than maintained, so it cannot drift from the entities.
/// </summary>
public static class HouseSummaryCalculator
{
    public static HouseSummary Compute(HouseSnapshot house, int activeAlerts, int criticalAlerts)
    {
        if (house == null) throw new ArgumentNullException(nameof(house));

        // A missing list counts as empty, so every figure for that entity type comes out as zero
        // rather than failing.
        var lights = house.Lights ?? new List<Light>();
        var shades = house.Shades ?? new List<Shade>();
        var doors = house.DoorSensors ?? new List<DoorSensor>();
        var locks = house.Locks ?? new List<DoorLock>();
        var occupancy = house.OccupancySensors ?? new List<OccupancySensor>();
        var photo = house.PhotoSensors ?? new List<PhotoSensor>();
        var securityDevices = house.SecurityDevices ?? new List<SecurityDevice>();
        var thermostats = house.Thermostats ?? new List<Thermostat>();

        // Occupancy sensors and media rooms are left out of the offline count; only the seven
        // types summed here contribute to it.
        int offline = lights.Count(x => x.Online == false)
                    + shades.Count(x => x.Online == false)
                    + doors.Count(x => x.Online == false)
                    + photo.Count(x => x.Online == false)
                    + locks.Count(x => x.Online == false)
                    + securityDevices.Count(x => x.Online == false)
                    + thermostats.Count(x => x.Online == false);

        // A room is counted once however many of its sensors report occupied: occupied sensors in
        // rooms 3, 3 and 5 give 2. A shade counts as open at any position above zero. The security
        // state is taken from the first security device only, and is null when there are none.
        return new HouseSummary
        {
            LightsOn = lights.Count(x => x.IsOn),
            LightsTotal = lights.Count,
            ShadesOpen = shades.Count(x => x.Position > 0),
            ShadesTotal = shades.Count,
            DoorsOpen = doors.Count(x => x.Open == true),
            LocksUnlocked = locks.Count(x => x.Locked == false),
            OccupiedRooms = occupancy
                .Where(x => string.Equals(x.Presence, OccupancySensor.Occupied, StringComparison.OrdinalIgnoreCase))
                .Select(x => x.RoomId)
                .Distinct()
                .Count(),
            DevicesOffline = offline,
            ActiveAlerts = activeAlerts,
            CriticalAlerts = criticalAlerts,
            SecurityState = securityDevices.Count > 0 ? securityDevices[0].State : null,
        };
    }
}
