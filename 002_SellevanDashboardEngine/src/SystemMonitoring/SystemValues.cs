using System.Collections.Generic;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Dashboard.Engine.SystemMonitoring
{
    /// <summary>Mutable working storage for the system monitor.</summary>
    public sealed class SystemValues : ISystemValues
    {
        /// <summary>A values block with no dimensions measured and nothing on the network.</summary>
        public SystemValues()
        {
            // The list starts empty rather than null, so readers can enumerate it without a null
            // check.
            NetworkDevices = new List<NetworkDevice>();
        }

        /// <summary>The product type from the <c>ver</c> banner.</summary>
        public string Model { get; set; }
        /// <summary>The running firmware from the <c>ver</c> banner.</summary>
        public string Firmware { get; set; }
        /// <summary>The processor's serial number.</summary>
        public string Serial { get; set; }
        /// <summary>Seconds since the processor booted.</summary>
        public long? UptimeSeconds { get; set; }
        /// <summary>Processor load, 0–100.</summary>
        public double? CpuPercent { get; set; }
        /// <summary>RAM in use, 0–100.</summary>
        public double? MemoryUsedPercent { get; set; }
        /// <summary>Total processor memory in megabytes.</summary>
        public double? MemoryTotalMb { get; set; }
        /// <summary>Free storage, 0–100.</summary>
        public double? StorageFreePercent { get; set; }
        /// <summary>Standing error count.</summary>
        public int? ErrorCount { get; set; }
        /// <summary>Standing warning count.</summary>
        public int? WarningCount { get; set; }
        /// <summary>Whether the clock is synchronised, if reported.</summary>
        public bool? ClockSynced { get; set; }
        /// <summary>Whether clock synchronisation is enabled, if reported.</summary>
        public bool? ClockSyncEnabled { get; set; }
        /// <summary>One entry per device on the processor's network.</summary>
        public List<NetworkDevice> NetworkDevices { get; set; }

        /// <summary>An independent copy, so a failed parse cannot leave a half-applied change behind.</summary>
        public SystemValues Copy()
        {
            // MemberwiseClone copies the scalar and string fields; only the list needs its own
            // instance.
            var copy = (SystemValues)MemberwiseClone();
            // A new list object, so adding or removing devices on the copy does not touch the
            // committed values. The device objects themselves are still shared.
            copy.NetworkDevices = NetworkDevices == null
                ? new List<NetworkDevice>()
                : new List<NetworkDevice>(NetworkDevices);
            return copy;
        }
    }
}
