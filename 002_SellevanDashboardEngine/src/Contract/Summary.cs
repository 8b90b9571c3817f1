/*
 * Wire-name constants for history ranges, system history ranges and alert severities. System
 * history offers only the day and week ranges, and catalog rules store their severity as one of
 * these strings.
 */
namespace Sellevan.Dashboard.Engine.Contract
{
    /// <summary>History ranges as the wire names them.</summary>
    public static class HistoryRanges
    {
        public const string Day = "24h";
        public const string Week = "7d";
        public const string Month = "30d";
    }

    public static class SystemHistoryRanges
    {
        public const string Day = "24h";
        public const string Week = "7d";
    }

    public static class AlertSeverity
    {
        public const string Info = "Info";
        public const string Warning = "Warning";
        public const string Critical = "Critical";
    }
}
