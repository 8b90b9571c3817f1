using System;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Dashboard.Engine.SystemMonitoring
{
    /// <summary>One raw system sample: when it was taken and what it measured.</summary>
    /// <remarks>
    /// Only the CPU and memory figures are kept; no process names or raw
    /// command output are ever stored on a sample.
    /// </remarks>
    public sealed class SystemSample
    {
        public SystemSample(DateTime utc, double? cpuPercent, double? memoryPercent)
        {
            // The time is stored as UTC however it was passed in.
            Utc = IsoUtc.ToUtc(utc);
            CpuPercent = cpuPercent;
            MemoryPercent = memoryPercent;
        }

        public DateTime Utc { get; private set; }
        public double? CpuPercent { get; private set; }
        public double? MemoryPercent { get; private set; }
    }
}
