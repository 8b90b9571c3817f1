using System.Collections.Generic;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Dashboard.Engine.SystemMonitoring
{
    /// <summary>
    /// Reads one console command's output into system values.
    /// </summary>
    public interface ICommandOutputParser
    {
        string Command { get; }

        /// <summary>
        /// Parsed fields are written into the values object passed in, not returned, so more than
        /// one parser can fill the same ISystemValues.
        /// </summary>
        bool TryApply(string output, ISystemValues values);
    }

    /// <summary>
    /// Values parsed out of the processor's command-line output for
    /// SystemMonitoring, before they are published as signals.
    /// Absent values are carried as nullable value types.
    /// </summary>
    public interface ISystemValues
    {
        string Model { get; set; }
        string Firmware { get; set; }
        string Serial { get; set; }
        /// <summary>
        /// Null means the value was not read, which is distinct from a real 0.
        /// </summary>
        long? UptimeSeconds { get; set; }
        double? CpuPercent { get; set; }
        double? MemoryUsedPercent { get; set; }
        double? MemoryTotalMb { get; set; }
        double? StorageFreePercent { get; set; }
        int? ErrorCount { get; set; }
        int? WarningCount { get; set; }
        bool? ClockSynced { get; set; }
        bool? ClockSyncEnabled { get; set; }
        List<NetworkDevice> NetworkDevices { get; set; }
    }
}
