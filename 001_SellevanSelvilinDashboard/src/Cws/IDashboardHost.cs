/*
 * Declares what a dashboard driver must answer. Status, the event log and troubleshooting come
 * back as typed results; every other member returns a DashboardReply. Request bodies arrive as raw
 * JSON strings, and queries arrive as a range, a day count or a list of room ids. DashboardEntity
 * implements it and passes itself to the DashboardApi it builds.
 */
using System.Collections.Generic;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Selvilin.Dashboard.Cws
{
    /// <summary>The driver that answers <see cref="DashboardApi"/>'s routes.</summary>
    public interface IDashboardHost
    {
        string DriverVersion { get; }
        bool IsPrimaryInstance { get; }
        /// <summary>
        /// DashboardEntity returns null here when it is the first live instance or when none is
        /// live; otherwise the text names the instance that serves.
        /// </summary>
        string NotPrimaryMessage { get; }

        DriverStatus GetStatus();
        IReadOnlyList<EventLogEntry> GetEventLog();
        TroubleshootReport RunTroubleshooter();

        DashboardReply GetSnapshot(long? since);
        DashboardReply GetAlerts(int historyLimit);
        DashboardReply GetAlertSettings();
        DashboardReply SaveAlertSettings(string json);
        DashboardReply SnoozeAlert(string json);
        DashboardReply DismissAlert(string json);

        DashboardReply GetSystemStatus();
        DashboardReply GetSystemHistory(string range);
        /// <summary>
        /// DashboardEntity turns a null command output into a failed reply that carries the
        /// runtime's refusal text.
        /// </summary>
        DashboardReply RunCommand(string name);

        DashboardReply GetDashboardSettings();
        DashboardReply SaveDashboardSettings(string json);
        DashboardReply GetBrandingLogo();
        DashboardReply SaveBrandingLogo(string json);

        DashboardReply GetDashboards();
        DashboardReply SaveDashboards(string json);
        DashboardReply SetDashboardsPin(string json);
        DashboardReply CheckDashboardsPin(string json);

        DashboardReply GetEnergyLoads();
        DashboardReply SaveEnergyLoads(string json);
        DashboardReply ExportEnergyLoads();
        DashboardReply ImportEnergyLoads(string json);
        DashboardReply GetEnergySummary(string range, List<int> rooms);
        DashboardReply GetLeftOn(int days, List<int> rooms);
        DashboardReply GetClimateHistory(string range, List<int> rooms);
        DashboardReply GetOccupancyHistory(string range, List<int> rooms);
        DashboardReply ExportHistory(string kind, string range, List<int> rooms);
    }
}
