/*
 * Polls the processor's console for status on a background loop and answers on-demand console
 * commands. Each pass takes the groups that are due from a scheduler limited to the system and
 * system-slow groups. It runs every polled command of a group through the console runner and feeds
 * each output into a status builder; the slow group also reads free storage from the drives. After
 * each group, it hands a freshly built status to the sampled callback and the group name to the
 * group-applied callback. On-demand runs go through a cache keyed by command, so callers share a
 * run that is already in flight.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sellevan.Selvilin.Dashboard.Runtime;
using Sellevan.Dashboard.Engine.Contract;
using Sellevan.Dashboard.Engine.Polling;
using Sellevan.Dashboard.Engine.SystemMonitoring;
using Sellevan.Logging.Abstractions;

namespace Sellevan.Selvilin.Dashboard.Monitoring
{
    /// <summary>
    /// Keeps the system picture up to date by asking the processor's own console, in the
    /// background: the polled commands on the system and system-slow groups, and free storage
    /// from the drives. On-demand commands share a run already in flight.
    /// </summary>
    internal sealed class SystemMonitor : IDisposable
    {
        /// <summary>How long a command waits for the console before it is reported busy.</summary>
        public static readonly TimeSpan ConsoleWait = TimeSpan.FromSeconds(5);

        /// <summary>How long an on-demand caller stays with its run.</summary>
        public static readonly TimeSpan OnDemandWait = TimeSpan.FromSeconds(15);

        /// <summary>The processor's user folder, whose drive's free space is reported.</summary>
        public const string StoragePath = "/user";

        private readonly ILog _log;
        private readonly ConsoleRunner _console;
        private readonly Action<string> _groupApplied;
        private readonly Action<SystemStatus> _sampled;
        private readonly SystemStatusBuilder _builder;
        private readonly PollScheduler _scheduler;
        private readonly BackgroundLoop _loop;
        /// <summary>
        /// Shares one run per command name between concurrent on-demand callers.
        /// </summary>
        private readonly SharedRunCache<CommandOutput> _onDemand = new SharedRunCache<CommandOutput>(() => DateTime.UtcNow);
        private readonly object _gate = new object();
        /// <summary>
        /// Set by the first Start only, so the loop is started at most once.
        /// </summary>
        private DateTime? _startedUtc;

        public SystemMonitor(ILog log, ConsoleRunner console, Action<string> groupApplied, Action<SystemStatus> sampled)
        {
            // log and both callbacks may be null; each place that uses them checks first.
            if (console == null) throw new ArgumentNullException("console");
            _log = log;
            _console = console;
            _groupApplied = groupApplied;
            _sampled = sampled;

            // The engine's parsers, and the banner parser for "ver".
            CommandParserRegistry defaults = CommandParserRegistry.CreateDefault();
            // The registry is rebuilt from every command the default one knows, each looked up by
            // Find, plus VerOutputParser.
            _builder = new SystemStatusBuilder(new CommandParserRegistry(
                defaults.Commands.Select(defaults.Find).Concat(new ICommandOutputParser[] { new VerOutputParser() })));

            PollPlan plan = PollPlan.CreateDefault();
            // Only these two groups of the default plan are scheduled, and the clock is UTC.
            _scheduler = new PollScheduler(new PollPlan(new[] { plan.Find(PollGroupNames.System), plan.Find(PollGroupNames.SystemSlow) }), () => DateTime.UtcNow);
            // The error handler logs and returns, so an exception thrown by Tick does not end the
            // loop.
            _loop = new BackgroundLoop("Dashboard system monitor", Tick,
                (name, exception) => Log(LogEventLevel.Error, "The system monitor loop caught an error and carries on: {Error}", exception.GetBaseException().ToString()));
        }

        public PollScheduler Scheduler { get { return _scheduler; } }

        public DateTime? StartedUtc { get { lock (_gate) { return _startedUtc; } } }

        public void Start()
        {
            lock (_gate)
            {
                // A repeat Start returns here without starting the loop again.
                if (_startedUtc != null) return;
                _startedUtc = DateTime.UtcNow;
            }
            _loop.Start();
        }

        public bool Stop(TimeSpan timeout)
        {
            return _loop.Stop(timeout);
        }

        public SystemStatus GetStatus()
        {
            return _builder.Build();
        }

        /// <summary>Runs one of the polled commands now; a second caller shares the run in flight.</summary>
        public CommandOutput RunOnDemand(string key, out string refusal)
        {
            // Matching ignores case, but the run uses the catalogue's spelling, so two spellings
            // of one command share one cached run.
            ConsoleCommand known = ConsoleCommands.Polled.FirstOrDefault(c => string.Equals(c.Command, key, StringComparison.OrdinalIgnoreCase));
            if (known == null)
            {
                // Lists every polled command so the caller can see which names are accepted.
                refusal = "Unknown command '" + key + "'. Known: " + string.Join(", ", ConsoleCommands.Polled.Select(c => c.Command)) + ".";
                return null;
            }

            // This caller waits at most OnDemandWait (15 s) for the run.
            SharedRunResult<CommandOutput> result = _onDemand.Get(known.Command, () => Run(known.Command), OnDemandWait, TimeSpan.Zero);
            if (result.Value != null)
            {
                refusal = null;
                return result.Value;
            }
            // StillRunning means the wait ran out while the run went on; any other outcome without
            // a value is reported as a busy console.
            refusal = result.Outcome == SharedRunOutcome.StillRunning
                ? "The command is still running; try again in a moment."
                : "The processor console is busy with another command. Try again in a moment.";
            return null;
        }

        /// <summary>Null when the console stayed busy.</summary>
        private CommandOutput Run(string command)
        {
            // ConsoleWait (5 s) bounds the wait for the console; a busy console yields null rather
            // than an empty output.
            ConsoleResult result = _console.TryRun(command, ConsoleWait);
            if (result.Busy) return null;
            return new CommandOutput
            {
                Name = command,
                Command = command,
                Output = result.Output,
                DurationMs = result.DurationMs,
                RanUtc = IsoUtc.Format(result.RanUtc),
            };
        }

        private TimeSpan Tick()
        {
            // Every group due now runs in turn. The loop then sleeps until the next group is due,
            // or for one second when the scheduler gives no time.
            foreach (string group in _scheduler.TakeDue())
            {
                bool success = false;
                try
                {
                    if (_loop.IsStopping) return TimeSpan.Zero;
                    success = RunGroup(group);
                }
                finally
                {
                    // Each taken group is reported back to the scheduler, with success false when
                    // the loop is stopping or RunGroup throws.
                    _scheduler.Complete(group, success);
                }
                if (_loop.IsStopping) return TimeSpan.Zero;

                // Each callback runs inside Notify, so a failing callback is logged and does not
                // skip the other callback or the next group.
                Notify("record a sample", () => { if (_sampled != null) _sampled(GetStatus()); });
                Notify("apply the " + group + " group", () => { if (_groupApplied != null) _groupApplied(group); });
            }
            return _scheduler.UntilNextDue() ?? TimeSpan.FromSeconds(1);
        }

        /// <summary>Succeeds when every command of the group ran.</summary>
        private bool RunGroup(string group)
        {
            bool allRan = true;
            // A failed command is still applied, so the builder learns of the failure; it only
            // clears the group's success.
            foreach (ConsoleCommand command in ConsoleCommands.Polled.Where(c => c.Group == group))
            {
                if (_loop.IsStopping) return false;
                ConsoleResult result = _console.TryRun(command.Command, ConsoleWait);
                _builder.ApplyResult(command.Command, result.Ok, result.Output, result.DurationMs, result.RanUtc);
                allRan &= result.Ok;
            }
            // Storage is read once per slow-group pass, after its commands, whatever their
            // outcome.
            if (group == PollGroupNames.SystemSlow) ReadStorage();
            return allRan;
        }

        private void ReadStorage()
        {
            List<DriveReading> drives = DriveInfo.GetDrives().Select(Reading).ToList();
            StorageEstimate estimate = StorageFree.Estimate(StoragePath, drives, null, ThroughSymlink(StoragePath));
            // When no percentage comes back, the builder keeps its earlier value and only a
            // warning is logged.
            if (estimate.FreePercent.HasValue) _builder.Update(values => values.StorageFreePercent = estimate.FreePercent);
            else Log(LogEventLevel.Warning, "Free storage could not be read: {Problem}", estimate.Problem);
        }

        private static DriveReading Reading(DriveInfo drive)
        {
            // MountPoint is set before the try, so a drive that throws still appears with its
            // name, as not ready.
            DriveReading reading = new DriveReading { MountPoint = drive.Name };
            try
            {
                reading.Format = drive.DriveFormat;
                reading.IsReady = drive.IsReady;
                reading.TotalBytes = drive.TotalSize;
                reading.AvailableBytes = drive.AvailableFreeSpace;
                reading.TotalFreeBytes = drive.TotalFreeSpace;
            }
            catch (Exception)
            {
                // A drive that cannot be asked is not ready.
                reading.IsReady = false;
            }
            return reading;
        }

        /// <summary>Whether any existing part of the path is a symbolic link; null when that cannot be read.</summary>
        private static bool? ThroughSymlink(string path)
        {
            try
            {
                // For "/user" the only name is "user", so part becomes "/user". A missing folder
                // gives false and a link target gives true. Deeper paths are checked prefix by
                // prefix from the root, and the first link found returns true.
                string part = "/";
                foreach (string name in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    part = Path.Combine(part, name);
                    FileSystemInfo info = new DirectoryInfo(part);
                    // A missing part means no link can lie beyond it.
                    if (!info.Exists) return false;
                    if (info.LinkTarget != null) return true;
                }
                return false;
            }
            catch (Exception)
            {
                // Any error from the file system gives null rather than a yes or no.
                return null;
            }
        }

        private void Notify(string what, Action action)
        {
            try { action(); }
            catch (Exception exception) { Log(LogEventLevel.Error, "Could not {What}: {Error}", what, exception.GetBaseException().Message); }
        }

        private void Log(LogEventLevel level, string template, params object[] values)
        {
            // No log means no output, and an exception from the log is swallowed so it cannot stop
            // the loop.
            if (_log == null) return;
            try { _log.Event(level, template, values); }
            catch { }
        }

        public void Dispose()
        {
            // The loop is given two seconds, and whether it stopped is not reported.
            Stop(TimeSpan.FromSeconds(2));
        }

        /// <summary>The "ver" banner as a parser of the registry, so its health is kept like the others'.</summary>
        private sealed class VerOutputParser : ICommandOutputParser
        {
            public string Command { get { return VerParser.Command; } }

            public bool TryApply(string output, ISystemValues values)
            {
                VerInfo info = VerParser.TryParse(output);
                // Output the banner parser cannot read returns false and leaves the model and
                // firmware unchanged.
                if (info == null) return false;
                values.Model = info.Model;
                values.Firmware = info.Firmware;
                return true;
            }
        }
    }
}
