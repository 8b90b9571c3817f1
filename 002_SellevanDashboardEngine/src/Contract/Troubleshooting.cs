/*
 * Holds troubleshooting output. CommandOutput keeps one console run verbatim with its timing.
 * TroubleshootReport gathers TroubleshootCheck results, each identified by a TroubleshootCheckIds
 * string and carrying its outcome, detail and remedy as text.
 */
using System.Collections.Generic;

namespace Sellevan.Dashboard.Engine.Contract
{
    /// <summary>
    /// The output of one console command run on the appliance.
    /// </summary>
    public sealed class CommandOutput
    {
        public string Name { get; set; }
        public string Command { get; set; }

        /// <summary>Verbatim, so a fix can be read off the screen when parsing falls short.</summary>
        public string Output { get; set; }

        /// <summary>
        /// DurationMs is a plain long here, so an absent timing reads as 0, unlike the nullable
        /// DurationMs on CommandHealth.
        /// </summary>
        public long DurationMs { get; set; }
        public string RanUtc { get; set; }
    }

    public sealed class TroubleshootReport
    {
        /// <summary>
        /// Checks starts empty, so a report with no checks run still has a list.
        /// </summary>
        public TroubleshootReport() { Checks = new List<TroubleshootCheck>(); }

        public List<TroubleshootCheck> Checks { get; set; }
        public string RanUtc { get; set; }
    }

    public sealed class TroubleshootCheck
    {
        public string Id { get; set; }
        public string Title { get; set; }

        /// <summary>Pass, Warn, Fail or Skipped (TroubleshootOutcome)</summary>
        public string Outcome { get; set; }

        public string Detail { get; set; }

        public string Remedy { get; set; }
    }

    public static class TroubleshootCheckIds
    {
        public const string TokenFound = "token-found";
        public const string ApiReachable = "api-reachable";
        public const string ApiLogin = "api-login";
        public const string ApiEndpoints = "api-endpoints";
        public const string DatabaseHealthy = "database-healthy";
        public const string StorageFree = "storage-free";
        public const string PollingOnTime = "polling-on-time";
        public const string FixedAddress = "fixed-address";
        public const string Licence = "licence";

        /// <summary>
        /// Builds a check id by prefixing the command: Console("status") returns "console-status".
        /// None of the fixed ids start with "console-", so these cannot collide with them; a null
        /// command yields just "console-".
        /// </summary>
        public static string Console(string command) { return "console-" + command; }
    }
}
