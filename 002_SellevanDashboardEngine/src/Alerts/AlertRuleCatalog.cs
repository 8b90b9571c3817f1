/*
 * Holds the fixed table of alert rules and the lookups over it. Each rule carries its id, its
 * event name, title, severity, whether it is on by default, and what kind of threshold it takes
 * with a default and inclusive bounds. Because static fields initialise in textual order, Rules
 * must stay declared before ById, which is built from it. Find, EventNameFor and AllEventNames
 * read only these two static fields, so they need no setup before use. AlertSettingsPolicy uses
 * the table to build, check and repair user settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Dashboard.Engine.Alerts
{
    /// <summary>
    /// Chooses which threshold field of a rule setting is read and checked: Minutes uses
    /// ThresholdMinutes, Percent uses ThresholdPercent, and None means the rule takes no threshold
    /// at all.
    /// </summary>
    public enum ThresholdKind
    {
        None,
        Minutes,
        Percent,
    }

    /// <summary>
    /// An immutable rule description, since every property is set only in the constructor.
    /// </summary>
    public sealed class AlertRuleDefinition
    {
        /// <summary>
        /// Does no checking of its own. For a Minutes rule, DefaultThreshold must be non-null,
        /// because AlertSettingsPolicy calls .Value on it. In the table, None rules pass null with
        /// bounds of 0 and 0.
        /// </summary>
        public AlertRuleDefinition(
            string ruleId,
            string crestronEventName,
            string title,
            string severity,
            bool enabledByDefault,
            ThresholdKind thresholdKind,
            double? defaultThreshold,
            double minThreshold,
            double maxThreshold,
            string description)
        {
            RuleId = ruleId;
            CrestronEventName = crestronEventName;
            Title = title;
            Severity = severity;
            EnabledByDefault = enabledByDefault;
            ThresholdKind = thresholdKind;
            DefaultThreshold = defaultThreshold;
            MinThreshold = minThreshold;
            MaxThreshold = maxThreshold;
            Description = description;
        }

        public string RuleId { get; private set; }
        public string CrestronEventName { get; private set; }
        public string Title { get; private set; }
        public string Severity { get; private set; }
        public bool EnabledByDefault { get; private set; }
        public ThresholdKind ThresholdKind { get; private set; }
        /// <summary>
        /// Null only for None rules in the table, where no threshold is used.
        /// </summary>
        public double? DefaultThreshold { get; private set; }
        /// <summary>
        /// MinThreshold and MaxThreshold are inclusive. For example, door-open-too-long accepts
        /// whole values from 1 to 1440.
        /// </summary>
        public double MinThreshold { get; private set; }
        public double MaxThreshold { get; private set; }
        public string Description { get; private set; }
    }

    public static class AlertRuleCatalog
    {
        /// A day.
        public const int MaxThresholdMinutes = 1440;

        /// Order defines display order. Declared before ById, which is built
        /// from it.
        public static readonly IReadOnlyList<AlertRuleDefinition> Rules = new[]
        {
            new AlertRuleDefinition("door-open-too-long", "AlertDoorOpenTooLong", "Door open too long", AlertSeverity.Warning, true, ThresholdKind.Minutes, 10, 1, MaxThresholdMinutes, "A door sensor has reported open for longer than the threshold."),
            new AlertRuleDefinition("lock-unlocked-too-long", "AlertLockUnlockedTooLong", "Lock unlocked too long", AlertSeverity.Warning, false, ThresholdKind.Minutes, 30, 1, MaxThresholdMinutes, "A door lock has reported unlocked for longer than the threshold."),
            new AlertRuleDefinition("security-alarm", "AlertSecurityAlarm", "Security alarm", AlertSeverity.Critical, true, ThresholdKind.None, null, 0, 0, "A security panel is in alarm."),
            new AlertRuleDefinition("security-fire", "AlertSecurityFire", "Fire alarm", AlertSeverity.Critical, true, ThresholdKind.None, null, 0, 0, "A security panel is reporting fire."),
            new AlertRuleDefinition("device-offline", "AlertDeviceOffline", "Device offline", AlertSeverity.Warning, true, ThresholdKind.Minutes, 5, 1, MaxThresholdMinutes, "A device has reported offline for longer than the threshold."),
            new AlertRuleDefinition("battery-low", "AlertBatteryLow", "Battery low", AlertSeverity.Warning, true, ThresholdKind.None, null, 0, 0, "A sensor reports a low battery."),
            new AlertRuleDefinition("processor-restarted", "AlertProcessorRestarted", "Processor restarted", AlertSeverity.Info, true, ThresholdKind.None, null, 0, 0, "The processor's uptime went backwards, so it restarted."),
            new AlertRuleDefinition("errors-climbing", "AlertErrorsClimbing", "Errors climbing", AlertSeverity.Warning, true, ThresholdKind.None, null, 0, 0, "The processor's error count has risen by at least 3 within 15 minutes."),
            new AlertRuleDefinition("cpu-high", "AlertCpuHigh", "CPU high", AlertSeverity.Warning, true, ThresholdKind.Percent, 85, 1, 100, "Processor CPU load has stayed at or above the threshold."),
            new AlertRuleDefinition("memory-high", "AlertMemoryHigh", "Memory high", AlertSeverity.Warning, true, ThresholdKind.Percent, 90, 1, 100, "Processor memory use has stayed at or above the threshold."),
            new AlertRuleDefinition("storage-low", "AlertStorageLow", "Storage low", AlertSeverity.Warning, true, ThresholdKind.Percent, 10, 1, 100, "Free storage on the processor is below the threshold."),
            new AlertRuleDefinition("api-unreachable", "AlertApiUnreachable", "Web API unreachable", AlertSeverity.Critical, true, ThresholdKind.None, null, 0, 0, "The driver cannot read the house through the processor's web API."),
        };

        /// <summary>
        /// ToDictionary throws on a repeated RuleId, so a duplicate id in Rules fails the whole
        /// type's initialisation on first use. The ordinal comparer makes lookups case-sensitive,
        /// so "CPU-HIGH" does not find "cpu-high".
        /// </summary>
        private static readonly Dictionary<string, AlertRuleDefinition> ById =
            Rules.ToDictionary(r => r.RuleId, r => r, StringComparer.Ordinal);

        public static AlertRuleDefinition Find(string ruleId)
        {
            // Guarded here because Dictionary.TryGetValue throws on a null key. Null and unknown
            // ids both come back as null.
            if (ruleId == null) return null;
            AlertRuleDefinition rule;
            return ById.TryGetValue(ruleId, out rule) ? rule : null;
        }

        /// <summary>
        /// Maps an id to its event name, for example "cpu-high" to "AlertCpuHigh". Returns null for
        /// a null or unknown id.
        /// </summary>
        public static string EventNameFor(string ruleId)
        {
            var rule = Find(ruleId);
            return rule == null ? null : rule.CrestronEventName;
        }

        public static IReadOnlyList<string> AllEventNames
        {
            // Builds a fresh list in table order on every read, one name per rule, so a caller
            // cannot change the catalog through it.
            get { return Rules.Select(r => r.CrestronEventName).ToList(); }
        }
    }
}
