using System.Globalization;

namespace Sellevan.Dashboard.Engine.Alerts
{
    /// A shared naming convention for alert ids.
    public static class AlertIds
    {
        /// "{ruleId}:{entityKind}:{entityId}" — e.g. "security-alarm:SecurityDevice:12".
        public static string ForEntity(string ruleId, string entityKind, string entityId)
        {
            // Parts are joined unchanged with ':'. A null part adds nothing, e.g. ("cpu-high",
            // null, "1") gives "cpu-high::1".
            return ruleId + ":" + entityKind + ":" + entityId;
        }

        /// Int overload. Invariant culture so an id never renders
        /// with a thousands separator.
        public static string ForEntity(string ruleId, string entityKind, int entityId)
        {
            return ForEntity(ruleId, entityKind, entityId.ToString(CultureInfo.InvariantCulture));
        }

        /// "{ruleId}" alone, for system-level alerts with no entity.
        public static string ForSystem(string ruleId)
        {
            // A system id is the bare rule id, so it has no ':' unless the rule id does.
            return ruleId;
        }
    }
}
