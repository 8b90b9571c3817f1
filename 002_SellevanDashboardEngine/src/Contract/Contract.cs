using System;
using System.Collections.Generic;

namespace Sellevan.Dashboard.Engine.Contract
{
    // The wire JSON model: plain DTOs with public get/set.
    // Times are UTC ISO 8601 strings. Collections are initialized in the constructors, so
    // they start empty rather than null.

    public sealed class AlertsResponse
    {
        /// <summary>
        /// All three lists start empty so serialisation never emits null for them.
        /// </summary>
        public AlertsResponse() { Active = new List<Alert>(); History = new List<Alert>(); Snoozed = new List<Alert>(); }
        public List<Alert> Active { get; set; }
        /// <summary>Snoozed alerts: still real (set not cleared), but silenced until the given time.</summary>
        public List<Alert> Snoozed { get; set; }
        public List<Alert> History { get; set; }
    }

    public sealed class Alert
    {
        public string Id { get; set; }
        public string RuleId { get; set; }
        public string Severity { get; set; }        // critical | warning | info
        public string Title { get; set; }
        public string Detail { get; set; }
        public string EntityKind { get; set; }      // "" / null when the alert isn't about one entity
        public int?   EntityId { get; set; }
        public string EntityName { get; set; }
        public string RoomName { get; set; }        // room context, "" when none
        public string RaisedUtc { get; set; }
        public string ClearedUtc { get; set; }      // empty/null until it clears
        public string SnoozedUntilUtc { get; set; } // non-empty (and future) while snoozed
        public string DismissedUtc { get; set; }    // non-empty when the user dismissed this set

        /// <summary>
        /// This is a shallow copy, but every field is a string or an int?, so the copy shares
        /// nothing that can change.
        /// </summary>
        public Alert Copy() { return (Alert)MemberwiseClone(); }
    }

    /// <summary>
    /// The fixed inventory of alert rules. The ids are the stable keys the per-rule settings
    /// use, so they never change once shipped.
    /// </summary>
    public static class AlertRuleIds
    {
        public const string DoorOpenTooLong = "door-open-too-long";
        public const string LockUnlockedTooLong = "lock-unlocked-too-long";
        public const string SecurityAlarm = "security-alarm";
        public const string SecurityFire = "security-fire";
        public const string DeviceOffline = "device-offline";
        public const string BatteryLow = "battery-low";
        public const string ProcessorRestarted = "processor-restarted";
        public const string ErrorsClimbing = "errors-climbing";
        public const string CpuHigh = "cpu-high";
        public const string MemoryHigh = "memory-high";
        public const string StorageLow = "storage-low";
        public const string ApiUnreachable = "api-unreachable";

        /// <summary>
        /// Settings rows are matched by these ids, so renaming one orphans the stored settings for
        /// that rule.
        /// </summary>
        public static readonly IReadOnlyList<string> All = new[]
        {
            DoorOpenTooLong, LockUnlockedTooLong,
            SecurityAlarm, SecurityFire,
            DeviceOffline, BatteryLow,
            ProcessorRestarted, ErrorsClimbing, CpuHigh, MemoryHigh, StorageLow,
            ApiUnreachable
        };
    }

    public sealed class AlertSettings
    {
        public AlertSettings() { Rules = new List<AlertRuleSetting>(); }
        public List<AlertRuleSetting> Rules { get; set; }
    }

    public sealed class AlertRuleSetting
    {
        public string RuleId { get; set; }
        public bool Enabled { get; set; }
        /// <summary>Duration threshold in minutes, for the rules that have one; null otherwise.</summary>
        public int? ThresholdMinutes { get; set; }
        /// <summary>Percentage threshold, for the system-health rules that have one; null otherwise.</summary>
        public double? ThresholdPercent { get; set; }
    }

    public sealed class AlertSnoozeRequest
    {
        public string Id { get; set; }
        /// <summary>Minutes from now; at most a week. Exactly one of Minutes / Clear.</summary>
        public int? Minutes { get; set; }
        /// <summary>Turn the snooze off (back on).</summary>
        public bool? Clear { get; set; }
    }

    public sealed class AlertDismissRequest
    {
        public string Id { get; set; }
        /// <summary>
        /// The raising being dismissed, so a dismissal aimed at one occurrence cannot
        /// silently reach a later raising of the same alert.
        /// </summary>
        public string RaisedUtc { get; set; }
    }

    public static class AlertSnooze
    {
        /// <summary>
        /// These are the preset snooze lengths offered to the user, and each lies within
        /// MinMinutes..MaxMinutes.
        /// </summary>
        public static readonly IReadOnlyList<int> OfferedMinutes = new[] { 60, 480, 1440 }; // 1 h, 8 h, 24 h

        public const int MinMinutes = 1;
        /// <summary>
        /// 7 × 24 × 60 = 10080 minutes.
        /// </summary>
        public const int MaxMinutes = 7 * 24 * 60; // one week

        /// <summary>
        /// Snoozed until turned back on, WITHOUT a timer. The date is a sentinel far enough
        /// out that no clock reaches it.
        /// </summary>
        public const string UntilTurnedBackOn = "9999-12-31T00:00:00Z";
    }
    public sealed class DashboardsResponse
    {
        public DashboardsResponse() { Dashboards = new List<SavedDashboard>(); }
        public List<SavedDashboard> Dashboards { get; set; }
        public string HomeDashboardId { get; set; }      // the "Dashboard" button's target
        public string InstallerDashboardId { get; set; } // private override for installers/admins; "" when unset
        public bool PinSet { get; set; }
        /// <summary>
        /// An update carries the version it was based on, so an edit made against an older version
        /// can be told apart from one made against the current version.
        /// </summary>
        public long Version { get; set; }                // device-global content version; guards concurrent edits
    }

    public sealed class SavedDashboard
    {
        public SavedDashboard() { RoomIds = new List<int>(); Cards = new List<DashboardCard>(); }
        public string Id { get; set; }
        public string Name { get; set; }
        public string Style { get; set; }            // a supplementary theme pack; "" for Classic
        public List<int> RoomIds { get; set; }
        public List<DashboardCard> Cards { get; set; }
        public KioskSettings Kiosk { get; set; }
    }

    /// <summary>
    /// A card is typed content placed in a box on the 24-column grid. Options carries the
    /// type's own fields (a heading's text, a room card's room id, ...), keyed camelCase,
    /// with values restricted to JSON-scalar kinds (string/number/bool). Layout holds
    /// one box per breakpoint.
    /// </summary>
    public sealed class DashboardCard
    {
        /// <summary>
        /// Options and Layout start non-null, so a card with no type-specific fields still
        /// serialises.
        /// </summary>
        public DashboardCard() { Options = new Dictionary<string, object>(); Layout = new CardLayout(); }
        public string CardId { get; set; }
        public string Type { get; set; }
        public Dictionary<string, object> Options { get; set; }
        public CardLayout Layout { get; set; }
    }

    public sealed class CardLayout
    {
        /// <summary>
        /// Each breakpoint starts as an all-zero box until a real box is set.
        /// </summary>
        public CardLayout() { Phone = new CardBox(); Tablet = new CardBox(); Desktop = new CardBox(); }
        public CardBox Phone { get; set; }
        public CardBox Tablet { get; set; }
        public CardBox Desktop { get; set; }
    }

    /// <summary>A card's box on one breakpoint's 24-column grid (column, row, width, height in cells).</summary>
    public sealed class CardBox
    {
        public CardBox() { }
        public CardBox(int x, int y, int w, int h) { X = x; Y = y; W = w; H = h; }
        public int X { get; set; }
        public int Y { get; set; }
        public int W { get; set; }
        public int H { get; set; }
    }

    /// <summary>The card block-type vocabulary.</summary>
    public static class CardTypes
    {
        public const string Summary = "summary";
        public const string Room = "room";
        public const string Lights = "lights";
        public const string Locks = "locks";
        public const string Doors = "doors";
        public const string Occupancy = "occupancy";
        public const string Climate = "climate";
        public const string Media = "media";
        public const string Scenes = "scenes";
        public const string Alerts = "alerts";
        public const string EnergyTotal = "energy-total";
        public const string EnergyChart = "energy-chart";
        public const string EnergyTopLoads = "energy-top-loads";
        public const string LightsLeftOn = "lights-left-on";
        public const string SystemHealth = "system-health";
        public const string Clock = "clock";
        public const string Note = "note";
        public const string Logo = "logo";

        /// <summary>
        /// This is the full set of card types, exposing every constant above.
        /// </summary>
        public static readonly IReadOnlyList<string> All = new[]
        {
            Summary, Room, Lights, Locks, Doors, Occupancy, Climate, Media, Scenes,
            Alerts, EnergyTotal, EnergyChart, EnergyTopLoads, LightsLeftOn, SystemHealth, Clock, Note,
            Logo
        };
    }

    /// <summary>Kiosk ("wall mount / fixed panel") mode, per saved dashboard: hide the
    /// chrome, keep the screen awake, and a dim schedule. DimFromHour &lt; DimToHour is
    /// a same-day window (13-15); DimFromHour &gt; DimToHour is overnight
    /// (22-7) and wraps midnight; equal hours means whole day.</summary>
    public sealed class KioskSettings
    {
        public bool HideChrome { get; set; }
        public bool KeepAwake { get; set; }
        /// <summary>
        /// The dim hours are nullable, so either one can be left unset.
        /// </summary>
        public int? DimFromHour { get; set; }
        public int? DimToHour { get; set; }
        public int? DimLevel { get; set; } // dim level in percent
    }

    public sealed class DashboardsUpdate
    {
        public DashboardsUpdate() { Dashboards = new List<SavedDashboard>(); }
        public List<SavedDashboard> Dashboards { get; set; }
        public string HomeDashboardId { get; set; }
        /// <summary>
        /// Here "" clears the override, so null and "" mean different things in an update.
        /// </summary>
        public string InstallerDashboardId { get; set; } // "" unsets the override
        public long Version { get; set; }                // the version this edit was based on
        public string Pin { get; set; }
    }

    public sealed class PinUpdate
    {
        public string CurrentPin { get; set; } // empty when no PIN is set yet
        /// <summary>
        /// An empty new PIN removes the PIN rather than setting an empty one.
        /// </summary>
        public string NewPin { get; set; }     // empty = remove the PIN
    }

    public sealed class PinCheck { public string Pin { get; set; } }

    public sealed class PinCheckResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }        // why not, when !Ok
        public string Token { get; set; }          // present when Ok
        public string ExpiresUtc { get; set; }
    }

    public sealed class VersionInfo
    {
        public string DriverVersion { get; set; }
        public string ApiVersion { get; set; }
    }

    /// <summary>Read-only runtime/link status for the maintenance footer.</summary>
    public sealed class DriverStatus
    {
        public DriverStatus() { PollDurationsMs = new Dictionary<string, long>(); }

        public string DriverVersion { get; set; }
        public bool Licensed { get; set; }
        public string LicenceMessage { get; set; }
        public bool IsPrimaryInstance { get; set; }
        public string NotPrimaryMessage { get; set; }
        public bool TokenFound { get; set; }
        public bool ApiReachable { get; set; }
        public string ApiError { get; set; }       // what is wrong with the API link (401, DNS failure, timeout…)
        public string LastPollUtc { get; set; }    // empty until the first poll completes
        public Dictionary<string, long> PollDurationsMs { get; set; }
        public long? DatabaseSizeBytes { get; set; }
        public string DashboardUrl { get; set; }
    }

    public sealed class ActionResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// A null message becomes "", so Message is never null in a result built here.
        /// </summary>
        public static ActionResult Success(string message) { return new ActionResult { Ok = true, Message = message ?? "" }; }
        public static ActionResult Failure(string message) { return new ActionResult { Ok = false, Message = message ?? "" }; }
    }

    public sealed class EventLogEntry
    {
        public string Time { get; set; }
        public string Event { get; set; }
        public string CrestronEvent { get; set; }
    }

    public sealed class EnergyLoad
    {
        public int LoadId { get; set; }
        public string Name { get; set; }
        public int RoomId { get; set; }
        public string RoomName { get; set; }
        public string SubType { get; set; }
        public double? Watts { get; set; }        // null when not configured
        /// <summary>
        /// Watts may be null, but EffectiveWatts is never null, so totals always have a number to
        /// use.
        /// </summary>
        public double EffectiveWatts { get; set; }
        public string LoadType { get; set; }      // LED | Incandescent | Fan | Other
        public bool Included { get; set; }
        public bool Orphaned { get; set; }
    }

    public static class EnergyLoadTypes
    {
        public const string Led = "LED";
        public const string Incandescent = "Incandescent";
        public const string Fan = "Fan";
        public const string Other = "Other";
        public static readonly IReadOnlyList<string> All = new[] { Led, Incandescent, Fan, Other };
    }

    public sealed class EnergyLoadsResponse
    {
        public EnergyLoadsResponse() { Loads = new List<EnergyLoad>(); RemapSuggestions = new List<RemapSuggestion>(); }
        public List<EnergyLoad> Loads { get; set; }
        public List<RemapSuggestion> RemapSuggestions { get; set; }
    }

    public sealed class RemapSuggestion
    {
        public int OrphanLoadId { get; set; }
        public int CandidateLoadId { get; set; }
        public string Name { get; set; }
        public string RoomName { get; set; }
    }

    public sealed class EnergyLoadsUpdate
    {
        public EnergyLoadsUpdate() { Loads = new List<EnergyLoadSetting>(); Remaps = new List<EnergyRemap>(); }
        public List<EnergyLoadSetting> Loads { get; set; }
        public List<EnergyRemap> Remaps { get; set; }
    }

    public sealed class EnergyLoadSetting
    {
        public int LoadId { get; set; }
        public double? Watts { get; set; }
        public string LoadType { get; set; }
        public bool Included { get; set; }
    }

    public sealed class EnergyRemap
    {
        public int OrphanLoadId { get; set; }
        public int CandidateLoadId { get; set; }
    }

    public sealed class EnergyImportRequest { public string Csv { get; set; } }
    public sealed class EnergyImportResult
    {
        public EnergyImportResult() { Unmatched = new List<string>(); }
        public bool Ok { get; set; }
        public string Message { get; set; }
        public int Applied { get; set; }
        public List<string> Unmatched { get; set; }
    }

    /// <summary>A downloadable file (the energy-loads CSV export): suggested name +
    /// CSV text.</summary>
    public sealed class CsvFile
    {
        public string FileName { get; set; }
        public string Csv { get; set; }
    }

    public static class EnergyRanges
    {
        public const string Today = "today";
        public const string Week = "week";
        public const string Month = "month";
        public const string Year = "year";
        public static readonly IReadOnlyList<string> All = new[] { Today, Week, Month, Year };
    }

    public sealed class EnergySummary
    {
        /// <summary>
        /// IsEstimate starts true, and the lists start empty, so an unfilled summary still
        /// serialises.
        /// </summary>
        public EnergySummary() { IsEstimate = true; Series = new List<EnergySeriesPoint>(); ByRoom = new List<RoomEnergy>(); TopLoads = new List<LoadEnergy>(); }
        public string Range { get; set; }
        public string FromUtc { get; set; }
        public string ToUtc { get; set; }
        public bool IsEstimate { get; set; }
        public double TotalKwh { get; set; }
        public double? TotalCost { get; set; }
        public string Currency { get; set; }
        /// <summary>
        /// Coverage is a fraction from 0 to 1. For example, 0.8 means that 20% of known on-time had
        /// no wattage to price.
        /// </summary>
        public double Coverage { get; set; } // 0-1, fraction of known on-time that had wattage
        public List<EnergySeriesPoint> Series { get; set; }
        public List<RoomEnergy> ByRoom { get; set; }
        public List<LoadEnergy> TopLoads { get; set; }
    }

    public sealed class EnergySeriesPoint
    {
        public string StartUtc { get; set; }
        public double Kwh { get; set; }
    }
}
