using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Dashboard.Engine.SystemMonitoring
{
    /// <summary>
    /// Holds the system monitor's current picture — the values the console reported, and how healthy
    /// each probe command has been — and builds the outbound <see cref="SystemStatus"/> from it.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>A parse failure keeps the previous values.</b> Each result is parsed into a copy of the
    /// working storage and committed only if the parse yields something; otherwise the prior values
    /// stand and the command is marked <c>Parsed = false</c> with the raw output attached. An operator
    /// therefore sees a result with the raw text behind it, rather than a gauge that has gone quietly
    /// to zero.
    /// </para>
    /// </remarks>
    public sealed class SystemStatusBuilder
    {
        /// <summary>The longest raw output retained on a parse failure.</summary>
        public const int MaxRawLength = 4000;

        private readonly object _gate = new object();
        private readonly CommandParserRegistry _registry;
        /// <summary>
        /// One entry per command, in the order commands were first seen; Build reports them in this
        /// order.
        /// </summary>
        private readonly List<CommandHealth> _health = new List<CommandHealth>();
        private SystemValues _values = new SystemValues();
        private DateTime? _sampledUtc;

        /// <summary>A builder seeded with a fresh health entry for every polled command.</summary>
        public SystemStatusBuilder(
            CommandParserRegistry registry,
            IEnumerable<string> polledCommands = null)
        {
            if (registry == null)
            {
                throw new ArgumentNullException("registry");
            }
            _registry = registry;

            // With no list given, the full default polled set is seeded, so every command shows up
            // before its first run.
            var commands = polledCommands ?? ConsoleCommands.Polled.Select(c => c.Command);
            foreach (var command in commands)
            {
                _health.Add(new CommandHealth { Command = command });
            }
        }

        /// <summary>A builder using the full default parser set and the full polled list.</summary>
        public SystemStatusBuilder() : this(CommandParserRegistry.CreateDefault())
        {
        }

        /// <summary>
        /// Applies the outcome of one probe command — parsing its output on success and committing the
        /// result, or keeping the previous values and recording why. Either way the command's health
        /// is recorded.
        /// </summary>
        /// <param name="command">The command just attempted — one of <see cref="ConsoleCommands.Polled"/>.</param>
        /// <param name="ok">Whether the command came back a success.</param>
        /// <param name="output">The raw text it returned; <c>null</c> or empty when it did not run.</param>
        /// <param name="durationMs">How long it took, when measured.</param>
        /// <param name="ranUtc">When it ran.</param>
        /// <returns>A snapshot of the command's health, with any raw failure attached.</returns>
        public CommandHealth ApplyResult(
            string command,
            bool ok,
            string output,
            long? durationMs,
            DateTime ranUtc)
        {
            if (string.IsNullOrEmpty(command))
            {
                throw new ArgumentException("A command is required.", "command");
            }

            lock (_gate)
            {
                var parsed = false;
                // A failed command is never parsed: the prior values stand and its output is kept
                // as raw text.
                var parser = ok ? _registry.Find(command) : null;
                if (parser != null)
                {
                    // Parse into a copy: only commit on success, so a failed parse leaves the prior
                    // values standing rather than half-applied.
                    var working = _values.Copy();
                    try
                    {
                        // A null output is parsed as empty text, so parsers never receive null.
                        parsed = parser.TryApply(output ?? "", working);
                    }
                    catch (Exception)
                    {
                        // A parser that fails on an unexpected shape must not take the poller down — a
                        // parse failure is recorded against the command and the cycle continues.
                        parsed = false;
                    }

                    if (parsed)
                    {
                        // The whole copy replaces the values at once, and the sample time moves
                        // only when a parse succeeds.
                        _values = working;
                        _sampledUtc = IsoUtc.ToUtc(ranUtc);
                    }
                }

                // A command outside the seeded list is appended on its first result rather than
                // rejected.
                var existing = _health.FirstOrDefault(h => h.Command == command);
                if (existing == null)
                {
                    existing = new CommandHealth { Command = command };
                    _health.Add(existing);
                }

                var updated = new CommandHealth
                {
                    Command = command,
                    Ok = ok,
                    Parsed = parsed,
                    DurationMs = durationMs,
                    LastRunUtc = IsoUtc.Format(ranUtc),
                    RawOnParseFailure = parsed ? null : Truncate(output),
                };
                // The entry is replaced, not edited, so snapshots already handed out keep their
                // old fields.
                _health[_health.IndexOf(existing)] = updated;
                // A copy is returned so the caller cannot change the stored health entry.
                return Copy(updated);
            }
        }

        /// <summary>Applies an edit directly to the values, outside a command result.</summary>
        public void Update(Action<ISystemValues> write)
        {
            if (write == null)
            {
                throw new ArgumentNullException("write");
            }
            lock (_gate)
            {
                // The edit runs under the lock against a copy, so a throwing delegate leaves the
                // prior values in place.
                var working = _values.Copy();
                write(working);
                _values = working;
            }
        }

        /// <summary>A consistent snapshot of the current system-status picture.</summary>
        public SystemStatus Build()
        {
            lock (_gate)
            {
                // Every field is read under the lock, so one snapshot never mixes two commits.
                var v = _values;
                return new SystemStatus
                {
                    SampledUtc = IsoUtc.Format(_sampledUtc),
                    Model = v.Model,
                    Firmware = v.Firmware,
                    Serial = v.Serial,
                    UptimeSeconds = v.UptimeSeconds,
                    CpuPercent = v.CpuPercent,
                    MemoryUsedPercent = v.MemoryUsedPercent,
                    MemoryTotalMb = v.MemoryTotalMb,
                    StorageFreePercent = v.StorageFreePercent,
                    ErrorCount = v.ErrorCount,
                    WarningCount = v.WarningCount,
                    ClockSynced = v.ClockSynced,
                    ClockSyncEnabled = v.ClockSyncEnabled,
                    NetworkDevices = (v.NetworkDevices ?? new List<NetworkDevice>()).Select(Copy).ToList(),
                    Commands = _health.Select(Copy).ToList(),
                };
            }
        }

        private static NetworkDevice Copy(NetworkDevice d) => new NetworkDevice
        {
            IpId = d.IpId,
            Type = d.Type,
            Status = d.Status,
            Online = d.Online,
            DevId = d.DevId,
            Port = d.Port,
            IpAddress = d.IpAddress,
            SiteName = d.SiteName,
            RoomName = d.RoomName,
        };

        private static CommandHealth Copy(CommandHealth h) => new CommandHealth
        {
            Command = h.Command,
            Ok = h.Ok,
            Parsed = h.Parsed,
            DurationMs = h.DurationMs,
            LastRunUtc = h.LastRunUtc,
            RawOnParseFailure = h.RawOnParseFailure,
        };

        private static string Truncate(string output)
        {
            if (output == null)
            {
                return "";
            }
            // Output of 5000 characters keeps its first 4000; anything at or under the limit
            // passes through unchanged.
            return output.Length <= MaxRawLength ? output : output.Substring(0, MaxRawLength);
        }
    }
}
