/*
 * Plain data holders for the history behind the drill-downs: energy totals per room and per load,
 * periods a load was left on, thermostat readings over a range, and a weekly grid of room
 * occupancy. Each container type creates its child list in its constructor, so a new report,
 * history or room can be iterated at once, though the public setters can still replace a list with
 * null. Timestamps are strings rather than DateTime; IsoUtc in the same namespace formats and
 * parses that wire form.
 */
using System;
using System.Collections.Generic;

namespace Sellevan.Dashboard.Engine.Contract
{
    // Energy, left-on, climate and occupancy history shown in the drill-downs.

    public sealed class RoomEnergy
    {
        public int RoomId { get; set; }
        public string RoomName { get; set; }
        public double Kwh { get; set; }
        /// <summary>
        /// Cost is nullable while Kwh is not, so a missing cost stays distinct from a cost of zero.
        /// </summary>
        public double? Cost { get; set; }
    }

    public sealed class LoadEnergy
    {
        public int LoadId { get; set; }
        public string Name { get; set; }
        public int RoomId { get; set; }
        public string RoomName { get; set; }
        public double Kwh { get; set; }
        public double? Cost { get; set; }
        public double OnHours { get; set; }
    }

    public sealed class LeftOnReport
    {
        public LeftOnReport() { Items = new List<LeftOnItem>(); }
        public List<LeftOnItem> Items { get; set; }
    }

    public sealed class LeftOnItem
    {
        public int LoadId { get; set; }
        public string Name { get; set; }
        public int RoomId { get; set; }
        public string RoomName { get; set; }

        public string Kind { get; set; }

        /// <summary>
        /// StartUtc and EndUtc are strings, and IsoUtc.Parse turns blank or unparsable text into
        /// null, so a reader converting them back needs a null check.
        /// </summary>
        public string StartUtc { get; set; }

        public string EndUtc { get; set; }
        public double Minutes { get; set; }
        public double Kwh { get; set; }
    }

    public sealed class ClimateHistory
    {
        public ClimateHistory() { Thermostats = new List<ThermostatHistory>(); }

        public string Range { get; set; }
        public List<ThermostatHistory> Thermostats { get; set; }
    }

    public sealed class ThermostatHistory
    {
        public ThermostatHistory() { Points = new List<ClimatePoint>(); }

        public int Id { get; set; }
        public string Name { get; set; }
        public int RoomId { get; set; }
        public string RoomName { get; set; }
        public string Units { get; set; }
        public List<ClimatePoint> Points { get; set; }
    }

    public sealed class ClimatePoint
    {
        public string Utc { get; set; }
        /// <summary>
        /// Temperature and Setpoint are each nullable, so one point can carry a reading without a
        /// setpoint, or the reverse.
        /// </summary>
        public double? Temperature { get; set; }
        public double? Setpoint { get; set; }
        public string Mode { get; set; }
    }

    public sealed class OccupancyHistory
    {
        public OccupancyHistory() { Rooms = new List<RoomOccupancy>(); }

        public string Range { get; set; }
        public List<RoomOccupancy> Rooms { get; set; }
    }

    public sealed class RoomOccupancy
    {
        public RoomOccupancy() { Cells = new List<OccupancyCell>(); }

        public int RoomId { get; set; }
        public string RoomName { get; set; }
        public List<OccupancyCell> Cells { get; set; }
    }

    /// <summary>
    /// One hour of one day of the week, with how much of that slot the room was occupied.
    /// </summary>
    public sealed class OccupancyCell
    {
        public int DayOfWeek { get; set; }

        public int Hour { get; set; }

        /// <summary>
        /// Nullable, so an hour with no data is not shown as a fraction of zero.
        /// </summary>
        public double? OccupiedFraction { get; set; }
    }
}
