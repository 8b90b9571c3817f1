/*
 * Builds, checks and repairs alert settings against the rule catalog, with no state of its own.
 * Defaults gives one setting per catalog rule. Validate walks the supplied list and stops at the
 * first problem with a readable message. Merge rebuilds a complete list in catalog order, keeping
 * supplied values that pass and filling the rest from defaults. Validate and Merge both use
 * InRange, so they agree on which thresholds are acceptable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Dashboard.Engine.Alerts
{
    /// <summary>
    /// The constructor is private, so results come only from Valid or Invalid.
    /// </summary>
    public sealed class SettingsValidationResult
    {
        private SettingsValidationResult(bool ok, string message)
        {
            Ok = ok;
            Message = message;
        }

        public bool Ok { get; private set; }
        public string Message { get; private set; }

        internal static SettingsValidationResult Valid()
        {
            return new SettingsValidationResult(true, "OK");
        }

        internal static SettingsValidationResult Invalid(string message)
        {
            return new SettingsValidationResult(false, message);
        }
    }

    /// Pure rules for alert settings - no I/O.
    public static class AlertSettingsPolicy
    {
        /// <summary>
        /// One entry per catalog rule, in catalog order, each with its default enabled flag and
        /// threshold.
        /// </summary>
        public static AlertSettings Defaults()
        {
            return new AlertSettings
            {
                Rules = AlertRuleCatalog.Rules.Select(DefaultFor).ToList(),
            };
        }

        /// Validation of what arrived. Says what is wrong, not just no.
        ///
        /// Unknown rules are rejected rather than ignored.
        public static SettingsValidationResult Validate(AlertSettings settings)
        {
            if (settings == null) return SettingsValidationResult.Invalid("No alert settings were sent.");
            if (settings.Rules == null) return SettingsValidationResult.Invalid("The alert settings have no Rules list.");

            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < settings.Rules.Count; i++)
            {
                var rule = settings.Rules[i];
                // The position in the message is 1-based, so a null third entry reads "Alert rule
                // 3 is empty."
                if (rule == null) return SettingsValidationResult.Invalid("Alert rule " + (i + 1) + " is empty.");

                // Find returns null for a null RuleId, so a missing id is reported as an unknown
                // rule with empty quotes.
                var definition = AlertRuleCatalog.Find(rule.RuleId);
                if (definition == null) return SettingsValidationResult.Invalid("Unknown alert rule '" + rule.RuleId + "'.");
                // Runs after the unknown check, so the set only ever holds catalog ids.
                if (!seen.Add(rule.RuleId)) return SettingsValidationResult.Invalid("Alert rule '" + rule.RuleId + "' appears more than once.");

                // Only the field that matches the rule's kind is checked. A missing threshold
                // passes, and a value in the other field is ignored, such as a ThresholdPercent on
                // door-open-too-long.
                if (definition.ThresholdKind == ThresholdKind.Minutes && rule.ThresholdMinutes.HasValue)
                {
                    if (!InRange(rule.ThresholdMinutes.Value, definition))
                    {
                        // The message uses invariant culture. For example, door-open-too-long with
                        // 0 gives "Door open too long: the threshold must be between 1 and 1440
                        // minutes (got 0)."
                        return SettingsValidationResult.Invalid(string.Format(
                            CultureInfo.InvariantCulture,
                            "{0}: the threshold must be between {1} and {2} minutes (got {3}).",
                            definition.Title, definition.MinThreshold, definition.MaxThreshold, rule.ThresholdMinutes.Value));
                    }
                }

                if (definition.ThresholdKind == ThresholdKind.Percent && rule.ThresholdPercent.HasValue)
                {
                    // A fraction fails the whole-number test in InRange, so cpu-high with 85.5 is
                    // rejected even though it lies within 1 to 100.
                    if (!InRange(rule.ThresholdPercent.Value, definition))
                    {
                        return SettingsValidationResult.Invalid(string.Format(
                            CultureInfo.InvariantCulture,
                            "{0}: the threshold must be a whole number between {1}% and {2}% (got {3}).",
                            definition.Title, definition.MinThreshold, definition.MaxThreshold, rule.ThresholdPercent.Value));
                    }
                }
            }
            return SettingsValidationResult.Valid();
        }

        /// The defaults for any rule that was not supplied, and out-of-range
        /// thresholds replaced by their defaults.
        ///
        /// Unknown rule ids are dropped here (Validate is the place that
        /// reports them).
        public static AlertSettings Merge(AlertSettings partial)
        {
            // The first entry for an id wins, and later repeats are skipped. Null entries and null
            // ids are dropped.
            var supplied = new Dictionary<string, AlertRuleSetting>(StringComparer.Ordinal);
            if (partial != null && partial.Rules != null)
            {
                foreach (var r in partial.Rules)
                {
                    if (r != null && r.RuleId != null && !supplied.ContainsKey(r.RuleId))
                    {
                        supplied.Add(r.RuleId, r);
                    }
                }
            }

            var result = new AlertSettings();
            // Walks the catalog rather than the input, so the result is always complete, in
            // catalog order, and free of unknown ids.
            foreach (var definition in AlertRuleCatalog.Rules)
            {
                AlertRuleSetting given;
                if (!supplied.TryGetValue(definition.RuleId, out given))
                {
                    result.Rules.Add(DefaultFor(definition));
                    continue;
                }

                // Enabled is copied as given. Only the threshold field that matches the rule's
                // kind is filled in below.
                var rule = new AlertRuleSetting { RuleId = definition.RuleId, Enabled = given.Enabled };

                if (definition.ThresholdKind == ThresholdKind.Minutes)
                {
                    // A missing or out-of-range value falls back to the default. For example,
                    // device-offline with 2000 exceeds 1440 and becomes 5.
                    rule.ThresholdMinutes = (given.ThresholdMinutes.HasValue && InRange(given.ThresholdMinutes.Value, definition))
                        ? given.ThresholdMinutes
                        : (int)definition.DefaultThreshold.Value;
                }
                if (definition.ThresholdKind == ThresholdKind.Percent)
                {
                    // For example, storage-low given no percent becomes 10, and cpu-high given 150
                    // becomes 85.
                    rule.ThresholdPercent = (given.ThresholdPercent.HasValue && InRange(given.ThresholdPercent.Value, definition))
                        ? given.ThresholdPercent
                        : definition.DefaultThreshold;
                }
                result.Rules.Add(rule);
            }
            return result;
        }

        /// <summary>
        /// Sets only the threshold field that matches the rule's kind and leaves the other null. It
        /// relies on Minutes rules having a non-null default.
        /// </summary>
        private static AlertRuleSetting DefaultFor(AlertRuleDefinition rule)
        {
            var setting = new AlertRuleSetting { RuleId = rule.RuleId, Enabled = rule.EnabledByDefault };
            setting.ThresholdMinutes = rule.ThresholdKind == ThresholdKind.Minutes ? (int?)rule.DefaultThreshold.Value : null;
            setting.ThresholdPercent = rule.ThresholdKind == ThresholdKind.Percent ? rule.DefaultThreshold : null;
            return setting;
        }

        /// <summary>
        /// Accepts finite whole values within the rule's inclusive bounds. For cpu-high, 85 passes,
        /// while 85.5 fails the floor test and 101 fails the upper bound. It is not called for None
        /// rules.
        /// </summary>
        private static bool InRange(double value, AlertRuleDefinition rule)
        {
            return !double.IsNaN(value)
                && !double.IsInfinity(value)
                // A whole number of minutes / whole percent.
                && value == Math.Floor(value)
                && value >= rule.MinThreshold
                && value <= rule.MaxThreshold;
        }
    }
}
