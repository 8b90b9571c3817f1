using System;
using System.Text.RegularExpressions;

namespace Sellevan.Dashboard.Engine.SystemMonitoring
{
    /// <summary>Reads <c>cpuload</c>.</summary>
    /// <remarks>
    /// The load is taken as what remains of the idle percentage on the
    /// command's summary line.
    /// </remarks>
    public sealed class CpuLoadParser : ICommandOutputParser
    {
        public string Command { get { return "cpuload"; } }

        // "CPU: ... 89.00% idle".  The first line of this shape is the
        // summary; the first percentage followed by "idle" is read from it.
        private static readonly Regex Summary = new Regex(
            @"^\s*CPU:\s.*?(?<idle>\d+(?:\.\d+)?)\s*%\s*(?i:idle)\b",
            RegexOptions.CultureInvariant);

        public bool TryApply(string output, ISystemValues values)
        {
            foreach (string line in ConsoleText.Lines(output))
            {
                // Only the first summary line counts; a malformed idle value fails outright rather
                // than trying a later line.
                Match match = Summary.Match(line);
                if (!match.Success)
                {
                    continue;
                }
                double idle;
                if (!ConsoleText.TryDouble(match.Groups["idle"].Value, out idle) || idle < 0.0 || idle > 100.0)
                {
                    return false;
                }
                // For 89.00 idle the load is 11.0.
                values.CpuPercent = Math.Round(100.0 - idle, 1);
                return true;
            }
            return false;
        }
    }

    /// <summary>Reads <c>ramfree</c>.</summary>
    public sealed class RamFreeParser : ICommandOutputParser
    {
        public string Command { get { return "ramfree"; } }

        public const double BytesPerMb = 1024.0 * 1024.0;

        private static readonly Regex PercentLine = ConsoleText.Line(@"^\s*(?<n>\d+(?:\.\d+)?)\s*percent\s+of\s+memory\s+in\s+use\b");
        private static readonly Regex TotalLine   = ConsoleText.Line(@"^\s*(?<n>\d+)\s+total\s+bytes\s+of\s+physical\s+memory\b");
        private static readonly Regex UsedLine    = ConsoleText.Line(@"^\s*(?<n>\d+)\s+bytes\s+actually\s+used\b");

        public bool TryApply(string output, ISystemValues values)
        {
            double? percent = null;
            long? total = null;
            long? used = null;

            foreach (string line in ConsoleText.Lines(output))
            {
                Match match = PercentLine.Match(line);
                double asPercent;
                // When a line repeats, the last occurrence wins for each of the three figures.
                if (match.Success && ConsoleText.TryDouble(match.Groups["n"].Value, out asPercent))
                {
                    percent = asPercent;
                    continue;
                }
                match = TotalLine.Match(line);
                long asBytes;
                if (match.Success && ConsoleText.TryLong(match.Groups["n"].Value, out asBytes))
                {
                    total = asBytes;
                    continue;
                }
                match = UsedLine.Match(line);
                if (match.Success && ConsoleText.TryLong(match.Groups["n"].Value, out asBytes))
                {
                    used = asBytes;
                }
            }

            // A zero total would divide by zero below and is treated as unreadable output.
            if (total.HasValue && total.Value <= 0)
            {
                return false;
            }
            // The percentage line is the firmware's own figure; prefer it, and
            // derive it only when the line is absent.
            if (percent == null && total.HasValue && used.HasValue)
            {
                // For 300 of 1000 bytes used this gives 30.0.
                percent = Math.Round(100.0 * used.Value / total.Value, 1);
            }
            // A derived percentage above 100 (used larger than total) is rejected as well as a bad
            // printed one.
            if (percent == null || percent.Value < 0.0 || percent.Value > 100.0)
            {
                return false;
            }

            values.MemoryUsedPercent = percent.Value;
            if (total.HasValue)
            {
                // A total is stored only when printed; otherwise the older total is left as it
                // was.
                values.MemoryTotalMb = Math.Round(total.Value / BytesPerMb, 1);
            }
            return true;
        }
    }

    /// <summary>Reads <c>uptime</c>.</summary>
    public sealed class UptimeParser : ICommandOutputParser
    {
        public string Command { get { return "uptime"; } }

        // "running for 3 days, 1:42:07": the day count is optional, seconds
        // may carry a fraction.
        private static readonly Regex Running = ConsoleText.Line(
            @"running\s+for\s+(?:(?<d>\d+)\s+days?\s*,?\s*)?(?<h>\d+):(?<m>\d{1,2}):(?<s>\d{1,2}(?:\.\d+)?)\b");

        public bool TryApply(string output, ISystemValues values)
        {
            foreach (string line in ConsoleText.Lines(output))
            {
                Match match = Running.Match(line);
                if (!match.Success)
                {
                    continue;
                }
                long days = 0;
                if (match.Groups["d"].Success && !ConsoleText.TryLong(match.Groups["d"].Value, out days))
                {
                    return false;
                }
                long hours, minutes;
                double seconds;
                if (!ConsoleText.TryLong(match.Groups["h"].Value, out hours)
                    || !ConsoleText.TryLong(match.Groups["m"].Value, out minutes)
                    || !ConsoleText.TryDouble(match.Groups["s"].Value, out seconds))
                {
                    return false;
                }
                // Hours are not capped, since without a day count they may exceed 23.
                if (minutes > 59 || seconds >= 60.0)
                {
                    return false;
                }
                // For 3 days, 1:42:07.5 this gives 259200 + 3600 + 2520 + 8 = 265328 seconds.
                values.UptimeSeconds = days * 86400 + hours * 3600 + minutes * 60 + (long)Math.Round(seconds, MidpointRounding.AwayFromZero);
                return true;
            }
            return false;
        }
    }

    /// <summary>What the error log held, counted.</summary>
    public sealed class ErrLogCounts
    {
        public int Entries { get; set; }
        public int Errors { get; set; }
        public int Warnings { get; set; }
        public int Notices { get; set; }
        public int Info { get; set; }
        public int Other { get; set; }
    }

    /// <summary>Reads <c>err</c>, which dumps the whole retained error log.</summary>
    /// <remarks>
    /// The log is counted by level, so that it shows whether anything has
    /// gone wrong, which the displayed status does not.
    /// </remarks>
    public sealed class ErrParser : ICommandOutputParser
    {
        public string Command { get { return "err"; } }

        // "1. WARNING: message # 2024-03-21 09:14:02".  Each matching line
        // is one entry, so a repeated message is counted every time.
        private static readonly Regex Entry = ConsoleText.Line(
            @"^\s*(?:\d+\.\s+)?(?<level>[A-Za-z]+):\s+[^#]*?\s#\s*\d{4}-\d{2}-\d{2}[ T]\d{2}:\d{2}:\d{2}");

        /// <summary>Counts an already-fetched log, or returns null when the text holds no entries.</summary>
        public static ErrLogCounts Count(string output)
        {
            ErrLogCounts counts = new ErrLogCounts();
            foreach (string line in ConsoleText.Lines(output))
            {
                Match match = Entry.Match(line);
                if (!match.Success)
                {
                    continue;
                }
                counts.Entries++;
                // Levels outside these names are counted as Other, so Entries always equals the
                // sum of all six counts.
                switch (match.Groups["level"].Value.ToUpperInvariant())
                {
                    case "ERROR":
                    case "FATAL":
                    case "CRITICAL":
                        counts.Errors++;
                        break;
                    case "WARNING":
                        counts.Warnings++;
                        break;
                    case "NOTICE":
                        counts.Notices++;
                        break;
                    case "INFO":
                    case "OK":
                        counts.Info++;
                        break;
                    default:
                        counts.Other++;
                        break;
                }
            }
            // Null for no entries means an empty log cannot be told apart from unreadable output.
            return counts.Entries == 0 ? null : counts;
        }

        public bool TryApply(string output, ISystemValues values)
        {
            ErrLogCounts counts = Count(output);
            if (counts == null)
            {
                return false;
            }
            // Only errors and warnings reach the values; the other counts are available through
            // Count alone.
            values.ErrorCount = counts.Errors;
            values.WarningCount = counts.Warnings;
            return true;
        }
    }

    /// <summary>Reads <c>sntp</c>, which prints <c>time synchronisation: ENABLED</c> or <c>DISABLED</c>.</summary>
    /// <remarks>
    /// The line only says whether network clock synchronisation is
    /// configured, not whether the clock actually agrees.
    /// </remarks>
    public sealed class SntpParser : ICommandOutputParser
    {
        public string Command { get { return "sntp"; } }

        private static readonly Regex State = ConsoleText.Line(@"^\s*time\s+synchroni[sz]ation\s*:\s*(?<state>[A-Za-z]+)\s*$");

        public bool TryApply(string output, ISystemValues values)
        {
            foreach (string line in ConsoleText.Lines(output))
            {
                Match match = State.Match(line);
                if (!match.Success)
                {
                    continue;
                }
                // An unrecognised state fails rather than moving on to a later line.
                switch (match.Groups["state"].Value.ToUpperInvariant())
                {
                    case "ENABLED":
                        values.ClockSyncEnabled = true;
                        // Being configured to synchronise says nothing about
                        // whether it has succeeded, so that is left unknown.
                        values.ClockSynced = null;
                        return true;
                    case "DISABLED":
                        values.ClockSyncEnabled = false;
                        values.ClockSynced = false;
                        return true;
                    default:
                        return false;
                }
            }
            return false;
        }
    }
}
