using System;
using System.Collections.Generic;

namespace Sellevan.Dashboard.Engine.Contract
{
    /// <summary>
    /// The appliance's own health, separate from the site's devices.
    ///
    /// Most fields are nullable: the engine fills what it was able to read, and gaps read as gaps.
    /// </summary>
    public sealed class SystemStatus
    {
        public SystemStatus()
        {
            // Both lists start empty, so a status read that fails partway still serializes with
            // arrays.
            NetworkDevices = new List<NetworkDevice>();
            Commands = new List<CommandHealth>();
        }

        /// <summary>
        /// UTC in the IsoUtc shape.
        /// </summary>
        public string SampledUtc { get; set; }

        public string Model { get; set; }
        public string Firmware { get; set; }
        public string Serial { get; set; }
        /// <summary>
        /// Null when uptime could not be read, which is distinct from zero.
        /// </summary>
        public long? UptimeSeconds { get; set; }

        public double? CpuPercent { get; set; }
        public double? MemoryUsedPercent { get; set; }
        public double? MemoryTotalMb { get; set; }
        public double? StorageFreePercent { get; set; }

        public int? ErrorCount { get; set; }
        public int? WarningCount { get; set; }
        public bool? ClockSynced { get; set; }
        /// <summary>Null when the appliance did not say.</summary>
        public bool? ClockSyncEnabled { get; set; }

        public List<NetworkDevice> NetworkDevices { get; set; }

        public List<CommandHealth> Commands { get; set; }
    }

    public sealed class NetworkDevice
    {
        public string IpId { get; set; }

        public string Type { get; set; }

        public string Status { get; set; }
        public bool? Online { get; set; }

        public string DevId { get; set; }

        public int? Port { get; set; }

        public string IpAddress { get; set; }
        public string SiteName { get; set; }
        public string RoomName { get; set; }
    }

    /// <summary>One console command - its last run, and whether its output parsed.</summary>
    public sealed class CommandHealth
    {
        public string Command { get; set; }
        public bool Ok { get; set; }
        public bool Parsed { get; set; }
        /// <summary>
        /// Null when no duration was recorded.
        /// </summary>
        public long? DurationMs { get; set; }
        /// <summary>
        /// UTC in the IsoUtc shape.
        /// </summary>
        public string LastRunUtc { get; set; }

        /// <summary>Kept when the command ran but its output was not understood.</summary>
        public string RawOnParseFailure { get; set; }
    }

    /// <summary>CPU and memory over a window.</summary>
    public sealed class SystemHistory
    {
        /// <summary>
        /// Starts empty, so a window with no samples reads as an empty list.
        /// </summary>
        public SystemHistory() { Points = new List<SystemPoint>(); }

        public string Range { get; set; }
        public List<SystemPoint> Points { get; set; }
    }

    public sealed class SystemPoint
    {
        public string Utc { get; set; }
        public double? CpuAvg { get; set; }
        public double? CpuMax { get; set; }
        public double? MemoryAvg { get; set; }
        public double? MemoryMax { get; set; }
    }
}
