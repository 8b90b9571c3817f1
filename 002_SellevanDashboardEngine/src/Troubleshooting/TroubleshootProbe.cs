/*
 * Turns a probe of what the driver already knows into the troubleshooting report. Report appends
 * checks in a fixed order: token, Web API reachability, login, endpoints, database, storage,
 * polling, fixed address, licence, then one check per console command. Most probe values are
 * nullable, and null means "not known yet", which becomes a Skipped check instead of a failure.
 * Polling and FixedAddressCheck hold the longer decisions, and every check is built through Check
 * and Skipped. Nothing is kept between calls, so the result depends only on the probe and nowUtc.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sellevan.Dashboard.Engine.Contract;
using Sellevan.Dashboard.Engine.Polling;

namespace Sellevan.Dashboard.Engine.Troubleshooting
{
    /// <summary>What the driver already knows that the troubleshooting page judges. Null: not known yet.</summary>
    public sealed class TroubleshootProbe
    {
        /// <summary>
        /// The two lists start empty, but FailingEndpoints stays null, so the endpoint check is
        /// skipped until a poll sets it. Empty PollGroups still makes the polling check skip.
        /// </summary>
        public TroubleshootProbe()
        {
            PollGroups = new List<PollGroupStatus>();
            ConsoleCommands = new List<CommandHealth>();
        }

        /// <summary>
        /// TokenFound is a plain bool with no "unknown" state, so the token check never skips:
        /// false always fails.
        /// </summary>
        public bool TokenFound { get; set; }
        public string TokenError { get; set; }
        /// <summary>
        /// The nullable flags below share one pattern in Report: null skips, true passes, and false
        /// fails with the matching error text or a default sentence.
        /// </summary>
        public bool? ApiReachable { get; set; }
        public string ApiError { get; set; }
        public bool? ApiLoginOk { get; set; }
        public string ApiLoginError { get; set; }

        /// <summary>Null until the first poll has recorded a call.</summary>
        public List<EndpointFailure> FailingEndpoints { get; set; }
        public List<PollGroupStatus> PollGroups { get; set; }
        public DateTime? PollingStartedUtc { get; set; }
        public List<CommandHealth> ConsoleCommands { get; set; }
        public double? StorageFreePercent { get; set; }
        public bool? DatabaseOk { get; set; }
        public string DatabaseError { get; set; }
        public long? DatabaseSizeBytes { get; set; }

        /// <summary>
        /// A null state reaches the default branch of FixedAddressCheck and is reported as Skipped.
        /// </summary>
        public FixedAddressState? FixedAddress { get; set; }
        public string FixedAddressDetail { get; set; }
        public bool? Licensed { get; set; }
        public string LicenceDetail { get; set; }
    }

    /// <summary>Turns a probe into the troubleshooting page's checks, each with a verdict in plain words.</summary>
    public static class Troubleshooter
    {
        /// <summary>Free storage under this fails; under twice this warns.</summary>
        public const double StorageFailPercent = 10;

        /// <summary>A poll group is late once its last success is this many intervals old.</summary>
        public const int LateAfterIntervals = 3;

        /// <summary>
        /// The probe must not be null, because its members are read with no guard. The checks land
        /// in the list in the order they are added here.
        /// </summary>
        public static TroubleshootReport Report(TroubleshootProbe probe, DateTime nowUtc)
        {
            var report = new TroubleshootReport { RanUtc = IsoUtc.Format(nowUtc) };
            var checks = report.Checks;

            checks.Add(probe.TokenFound
                ? Check(TroubleshootCheckIds.TokenFound, "Web API token", TroubleshootOutcome.Pass, "The processor's Web API token was found.")
                : Check(TroubleshootCheckIds.TokenFound, "Web API token", TroubleshootOutcome.Fail, probe.TokenError ?? "No Web API token was found.",
                    "Turn on the Web API in Crestron Home's settings and create a token, then wait for the next poll."));

            checks.Add(probe.ApiReachable == null
                ? Skipped(TroubleshootCheckIds.ApiReachable, "Web API reachable", "No poll has run yet.")
                : probe.ApiReachable == true
                    ? Check(TroubleshootCheckIds.ApiReachable, "Web API reachable", TroubleshootOutcome.Pass, "The Web API answers.")
                    : Check(TroubleshootCheckIds.ApiReachable, "Web API reachable", TroubleshootOutcome.Fail, probe.ApiError ?? "The Web API did not answer.",
                        "Check that the Web API is on and that the processor's web server is running."));

            checks.Add(probe.ApiLoginOk == null
                ? Skipped(TroubleshootCheckIds.ApiLogin, "Web API login", "The processor has not answered a call yet.")
                : probe.ApiLoginOk == true
                    ? Check(TroubleshootCheckIds.ApiLogin, "Web API login", TroubleshootOutcome.Pass, "The processor accepts the token.")
                    : Check(TroubleshootCheckIds.ApiLogin, "Web API login", TroubleshootOutcome.Fail, probe.ApiLoginError ?? "The processor refused the token.",
                        "The token may have been replaced or removed: create a new Web API token in Crestron Home."));

            // This check has three states: null skips, an empty list passes, and any entry warns
            // rather than fails. Each failing endpoint is listed as route, count and error, for
            // example "/rooms (3× timeout)".
            if (probe.FailingEndpoints == null)
                checks.Add(Skipped(TroubleshootCheckIds.ApiEndpoints, "Web API endpoints", "No endpoint has been asked yet."));
            else if (probe.FailingEndpoints.Count == 0)
                checks.Add(Check(TroubleshootCheckIds.ApiEndpoints, "Web API endpoints", TroubleshootOutcome.Pass, "Every endpoint answers."));
            else
                checks.Add(Check(TroubleshootCheckIds.ApiEndpoints, "Web API endpoints", TroubleshootOutcome.Warn,
                    "Failing: " + string.Join("; ", probe.FailingEndpoints.Select(f => f.Route + " (" + f.ConsecutiveFailures + "× " + f.Error + ")")) + ".",
                    "The rest of the dashboard keeps working; what these endpoints feed stays at its last reading."));

            checks.Add(probe.DatabaseOk == null
                ? Skipped(TroubleshootCheckIds.DatabaseHealthy, "Database", "The database has not been opened yet.")
                : probe.DatabaseOk == true
                    ? Check(TroubleshootCheckIds.DatabaseHealthy, "Database", TroubleshootOutcome.Pass,
                        "The database is healthy" + (probe.DatabaseSizeBytes.HasValue ? " (" + (probe.DatabaseSizeBytes.Value / 1024).ToString(CultureInfo.InvariantCulture) + " KB)." : "."))
                    : Check(TroubleshootCheckIds.DatabaseHealthy, "Database", TroubleshootOutcome.Fail, probe.DatabaseError ?? "The database is unavailable.",
                        "History and settings are kept in memory only until the driver restarts. Free some storage, or restart the driver to rebuild the database."));

            if (!probe.StorageFreePercent.HasValue)
                checks.Add(Skipped(TroubleshootCheckIds.StorageFree, "Free storage", "Free storage has not been read yet."));
            else
            {
                // Below 10% fails, 10% up to but not including 20% warns, and 20% or more passes.
                // For example, 9.94 is shown as "9.9%" and fails, while 15 is shown as "15%" and
                // warns.
                double free = probe.StorageFreePercent.Value;
                string detail = free.ToString("0.#", CultureInfo.InvariantCulture) + "% of the processor's storage is free.";
                checks.Add(free < StorageFailPercent
                    ? Check(TroubleshootCheckIds.StorageFree, "Free storage", TroubleshootOutcome.Fail, detail, "Remove old files or logs from the processor.")
                    : free < 2 * StorageFailPercent
                        ? Check(TroubleshootCheckIds.StorageFree, "Free storage", TroubleshootOutcome.Warn, detail, "Storage is getting low; remove old files or logs.")
                        : Check(TroubleshootCheckIds.StorageFree, "Free storage", TroubleshootOutcome.Pass, detail));
            }

            checks.Add(Polling(probe, nowUtc));
            checks.Add(FixedAddressCheck(probe));

            checks.Add(probe.Licensed == null
                ? Skipped(TroubleshootCheckIds.Licence, "Licence", "The licence has not been checked yet.")
                : probe.Licensed == true
                    ? Check(TroubleshootCheckIds.Licence, "Licence", TroubleshootOutcome.Pass, "The driver is licensed.")
                    : Check(TroubleshootCheckIds.Licence, "Licence", TroubleshootOutcome.Fail, probe.LicenceDetail ?? "The driver is not licensed.",
                        "Enter a valid licence key in the driver's settings, with the processor online."));

            // A null command list counts as empty. Ok is tested before Parsed, so a command that
            // failed is reported as Fail even when its output was also not parsed.
            foreach (var command in probe.ConsoleCommands ?? new List<CommandHealth>())
            {
                // The check id comes from the command text, so each command gets its own check.
                string id = TroubleshootCheckIds.Console(command.Command);
                string title = "Console: " + command.Command;
                if (command.LastRunUtc == null) checks.Add(Skipped(id, title, "Not run yet."));
                else if (!command.Ok)
                    checks.Add(Check(id, title, TroubleshootOutcome.Fail, "The command failed: " + (command.RawOnParseFailure ?? ""),
                        "Run the command on the processor's console to see whether it works there."));
                else if (!command.Parsed)
                    checks.Add(Check(id, title, TroubleshootOutcome.Warn, "The output was not understood; the previous values stand. Output: " + command.RawOnParseFailure));
                else checks.Add(Check(id, title, TroubleshootOutcome.Pass, "Last run " + command.LastRunUtc + "."));
            }
            return report;
        }

        /// <summary>
        /// Lateness takes priority over failure. If any group is late the check fails, and only the
        /// late groups are named, even if others have failures. Otherwise any group with failures
        /// makes it warn, and if neither applies it passes.
        /// </summary>
        private static TroubleshootCheck Polling(TroubleshootProbe probe, DateTime nowUtc)
        {
            const string title = "Polling on time";
            if (probe.PollGroups == null || probe.PollGroups.Count == 0)
                return Skipped(TroubleshootCheckIds.PollingOnTime, title, "Polling has not started.");

            var late = probe.PollGroups.Where(g =>
            {
                // The bound is three of the group's intervals. With a 30-second interval the bound
                // is 90 seconds, so a last success 100 seconds ago makes the group late.
                var bound = TimeSpan.FromTicks(g.EffectiveInterval.Ticks * LateAfterIntervals);
                // A group with no success yet is measured from when polling started. If neither
                // time is known, the group is never counted as late.
                DateTime? reference = g.LastSuccessUtc ?? probe.PollingStartedUtc;
                return reference.HasValue && nowUtc - reference.Value > bound;
            }).Select(g => g.Name).ToList();
            var failing = probe.PollGroups.Where(g => g.ConsecutiveFailures > 0).Select(g => g.Name + " (" + g.ConsecutiveFailures + " failures)").ToList();

            if (late.Count > 0)
                return Check(TroubleshootCheckIds.PollingOnTime, title, TroubleshootOutcome.Fail, "No recent success for: " + string.Join(", ", late) + ".",
                    "See the Web API and console checks above for the cause.");
            if (failing.Count > 0)
                return Check(TroubleshootCheckIds.PollingOnTime, title, TroubleshootOutcome.Warn, "Failing: " + string.Join(", ", failing) + ".");
            return Check(TroubleshootCheckIds.PollingOnTime, title, TroubleshootOutcome.Pass, "Every poll group is on time.");
        }

        private static TroubleshootCheck FixedAddressCheck(TroubleshootProbe probe)
        {
            const string title = "Fixed address";
            // Any detail the probe carries replaces the default sentence for every state,
            // including the skipped one.
            string detail = probe.FixedAddressDetail;
            switch (probe.FixedAddress)
            {
                case FixedAddressState.Self:
                    return Check(TroubleshootCheckIds.FixedAddress, title, TroubleshootOutcome.Pass, detail ?? "The fixed address serves this instance.");
                case FixedAddressState.Unverified:
                    return Check(TroubleshootCheckIds.FixedAddress, title, TroubleshootOutcome.Warn, detail ?? "The fixed address is bound but could not be checked.",
                        "Links use the fixed address; if it does not open, use the instance's own address.");
                case FixedAddressState.Failed:
                    return Check(TroubleshootCheckIds.FixedAddress, title, TroubleshootOutcome.Fail, detail ?? "The fixed address does not serve this instance.",
                        "Links fall back to this instance's own address. If another dashboard driver runs on this processor, remove one of them.");
                default:
                    return Skipped(TroubleshootCheckIds.FixedAddress, title, detail ?? "The fixed address has not been checked yet.");
            }
        }

        private static TroubleshootCheck Skipped(string id, string title, string detail)
        {
            return Check(id, title, TroubleshootOutcome.Skipped, detail);
        }

        /// <summary>
        /// Outcome is passed as a string, taken from the TroubleshootOutcome members. Remedy is
        /// null for checks that offer no advice.
        /// </summary>
        private static TroubleshootCheck Check(string id, string title, string outcome, string detail, string remedy = null)
        {
            return new TroubleshootCheck { Id = id, Title = title, Outcome = outcome, Detail = detail, Remedy = remedy };
        }
    }
}
