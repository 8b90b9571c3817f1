/*
 * Hosts one driver instance of the dashboard. The constructor wires up the runtime's three
 * callbacks and the licence manager. It also creates the CWS controller at the instance's path and
 * the fixed-address host; both serve one DashboardApi that calls back into this object. Initialize
 * adds the instance to a process-wide list whose first entry is the primary, then starts serving,
 * starts the runtime and runs a background licence check. Dispose undoes these steps within the
 * runtime's dispose budget. Configuration may arrive before or after Initialize, and _gate guards
 * the key and flags it shares with the background licence task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Sellevan.Crestron.Cws;
using Sellevan.Selvilin.Dashboard.Commissioning;
using Sellevan.Selvilin.Dashboard.Cws;
using Sellevan.Selvilin.Dashboard.Licensing;
using Sellevan.Selvilin.Dashboard.Runtime;
using Sellevan.Dashboard.Engine.Alerts;
using Sellevan.Dashboard.Engine.Contract;
using Sellevan.Dashboard.Engine.Troubleshooting;
using Sellevan.Logging.Abstractions;

namespace Sellevan.Selvilin.Dashboard
{
    /// <summary>
    /// The driver object the host talks to. It owns the runtime, the dashboard's HTTP side at the
    /// instance's own path and at the fixed address, the licence check and the event log, and it
    /// answers the API from the runtime.
    /// </summary>
    public sealed class DashboardEntity : ReflectedAttributeDriverEntity, IDashboardHost
    {
        /// <summary>What every API route starts with, after the CWS path.</summary>
        public const string RoutePrefix = "api/";

        /// <summary>The configuration value that holds the licence key.</summary>
        public const string LicenceKeySetting = "LicenceKey";

        /// <summary>
        /// Handed to LicenceManager as the product the key is for.
        /// </summary>
        private const string ProductId = "sellevan-dashboard";

        /// <summary>Live instances in the order they started; the first is the primary one.</summary>
        private static readonly List<DashboardEntity> Live = new List<DashboardEntity>();

        /// <summary>
        /// Guards the licence key, the checked and initialized flags, and the last tile text and
        /// placement; Live is locked on itself instead.
        /// </summary>
        private readonly object _gate = new object();
        private readonly ILog _log = new CrestronConsoleLog();
        private readonly EventLogBuffer _events = new EventLogBuffer();
        private readonly DashboardRuntime _runtime;
        private readonly LicenceManager _licence;
        private readonly CwsController _controller;
        private readonly FixedAddressHost _fixedAddress;
        private string _licenceKey;
        private bool _licenceChecked;
        private bool _initialized;
        /// <summary>
        /// The last text and placement sent to the tile, kept so an unchanged summary is not sent
        /// again.
        /// </summary>
        private string _tileText;
        private TileSettings _tilePlacement;

        public DashboardEntity(DriverControllerCreationArgs args, DriverImplementationResources resources)
            : base(args.ControllerId)
        {
            // ApplyConfiguration receives the configuration values and copes with being called
            // either before or after Initialize.
            ConfigurationController = new ConfigurationController(ApplyConfiguration);
            // The runtime reports back through three callbacks: raising a Crestron event for an
            // alert, writing the event log, and handing over a changed house summary for the tile.
            _runtime = new DashboardRuntime(_log, RaiseAlertEvent, RecordEvent, SummaryChanged);
            _licence = new LicenceManager(ProductId, _log);
            _controller = new CwsController(ControllerId, _log.ForContext("Cws"));
            // One DashboardApi serves both addresses, so the instance path and the fixed address
            // answer the same routes.
            DashboardApi api = new DashboardApi(_controller, this, RoutePrefix);
            // The callback reads _fixedAddress when it fires, so it logs the state as it is at
            // that moment.
            _fixedAddress = new FixedAddressHost(_log, api, RoutePrefix, ControllerId,
                () => RecordEvent("Fixed address: " + _fixedAddress.State, null));
        }

        public ConfigurationController ConfigurationController { get; private set; }

        public string DriverVersion { get { return typeof(DashboardEntity).Assembly.GetName().Version.ToString(); } }

        /// <summary>
        /// Primary means first in Live, so when the primary disposes, the next instance in start
        /// order takes over with no further call.
        /// </summary>
        public bool IsPrimaryInstance { get { lock (Live) { return Live.Count > 0 && Live[0] == this; } } }

        public string NotPrimaryMessage
        {
            get
            {
                lock (Live)
                {
                    if (Live.Count == 0 || Live[0] == this) { return null; }
                    return "This is not the active SELLEVAN Dashboard on this processor: driver " + Live[0].ControllerId + " serves it.";
                }
            }
        }

        public override void Initialize()
        {
            // The flag is set under _gate, so a second Initialize returns early and the instance
            // enters Live only once.
            lock (_gate)
            {
                if (_initialized) { return; }
                _initialized = true;
            }
            lock (Live) { Live.Add(this); }

            // A failure to serve at the instance path is only logged, so the fixed address, the
            // runtime and the licence check still start.
            try { _controller.Start(); }
            catch (Exception exception) { _log.Event(LogEventLevel.Error, "The dashboard could not be served at cws/{Path}: {Error}", ControllerId, exception.GetBaseException().Message); }
            _fixedAddress.Bind();
            _runtime.Start();
            // Runs last and off this thread; until the task finishes, the troubleshooter reports
            // the licence as not yet checked.
            CheckLicence();
        }

        private void ApplyConfiguration(IDictionary<string, string> values)
        {
            // A missing setting leaves key null, so removing the setting clears the stored key.
            string key;
            values.TryGetValue(LicenceKeySetting, out key);
            bool initialized;
            lock (_gate)
            {
                _licenceKey = key;
                initialized = _initialized;
            }
            // Before Initialize, only the key is stored, and Initialize's own check picks it up;
            // after it, each new configuration starts a fresh check.
            if (initialized) { CheckLicence(); }
        }

        /// <summary>Off the start path: the check can take half a minute.</summary>
        private void CheckLicence()
        {
            string key;
            // The key is copied under _gate, so the task checks the key that was current at the
            // call even if the configuration changes meanwhile.
            lock (_gate) { key = _licenceKey; }
            Task.Run(() =>
            {
                bool licensed = _licence.Initialize(key);
                // Set even when the check fails, so the troubleshooter can tell "checked and not
                // licensed" from "not yet checked".
                lock (_gate) { _licenceChecked = true; }
                RecordEvent(licensed ? "Licensed." : "Not licensed: " + _licence.FailureReason, null);
            });
        }

        public override void Dispose()
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Measured from the start of Dispose and clamped at zero, so the time spent releasing
            // the fixed address and stopping the controller comes out of the runtime's share. If
            // those steps took 1.2 s, the runtime gets the budget less 1.2 s.
            Func<TimeSpan> left = () =>
            {
                TimeSpan remaining = DashboardRuntime.DisposeBudget - watch.Elapsed;
                return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
            };
            // Leaving Live first hands the primary role to the next instance before this one stops
            // serving.
            lock (Live) { Live.Remove(this); }

            // The fixed address is given 200 ms to let go.
            _fixedAddress.Release(TimeSpan.FromMilliseconds(200));
            try { _controller.Stop(); }
            catch (Exception exception) { _log.Event(LogEventLevel.Warning, "Stopping cws/{Path} failed: {Error}", ControllerId, exception.GetBaseException().Message); }
            _runtime.Dispose(left);
            _licence.Dispose();
        }

        // ------------------------------------------------------------- the runtime's callbacks

        private bool RaiseAlertEvent(string ruleId)
        {
            string eventName = AlertRuleCatalog.EventNameFor(ruleId);
            // When the Crestron event cannot be raised, nothing is written to the event log, and
            // false goes back to the runtime.
            if (!RaiseEvent(eventName)) { return false; }
            AlertRuleDefinition rule = AlertRuleCatalog.Find(ruleId);
            // A rule missing from the catalogue is logged by its id instead of its title.
            RecordEvent("Alert raised: " + (rule == null ? ruleId : rule.Title), eventName);
            return true;
        }

        private void RecordEvent(string what, string crestronEvent)
        {
            _events.Add(new EventLogEntry { Time = IsoUtc.Format(DateTime.UtcNow), Event = what, CrestronEvent = crestronEvent });
        }

        private void SummaryChanged(HouseSummary summary, bool apiReachable)
        {
            // Unreachable wins over alerts, and alerts win over lights. One alert gives "1 alert",
            // two give "2 alerts", and with none and 3 of 12 lights on the text is "3 of 12 lights
            // on".
            string text = !apiReachable ? "House unreachable"
                : summary.ActiveAlerts > 0 ? summary.ActiveAlerts + (summary.ActiveAlerts == 1 ? " alert" : " alerts")
                : summary.LightsOn + " of " + summary.LightsTotal + " lights on";
            TileSettings tile = _runtime.TilePlacement;
            lock (_gate)
            {
                // _tileText starts null and text never is, so the first call always sends; later
                // calls send only when the text or either placement flag changed.
                if (text == _tileText && tile.ShowOnHomePage == _tilePlacement.ShowOnHomePage && tile.ShowOnRoomPage == _tilePlacement.ShowOnRoomPage) { return; }
                _tileText = text;
                _tilePlacement = tile;
            }
            // Called outside the lock, with the values just stored.
            SetTileStatus(tile.ShowOnHomePage, tile.ShowOnRoomPage, text);
        }

        // ------------------------------------------------------------- IDashboardHost

        public DriverStatus GetStatus()
        {
            // The Self and Unverified states point the URL at the fixed path; any other state
            // falls back to cws/ plus this instance's controller id.
            FixedAddressState fixedState = _fixedAddress.State;
            DriverStatus status = new DriverStatus
            {
                DriverVersion = DriverVersion,
                Licensed = _licence.IsLicensed,
                LicenceMessage = _licence.IsLicensed ? "Licensed." : _licence.FailureReason,
                IsPrimaryInstance = IsPrimaryInstance,
                NotPrimaryMessage = NotPrimaryMessage,
                DashboardUrl = "/cws/" + (fixedState == FixedAddressState.Self || fixedState == FixedAddressState.Unverified ? "sellevan-dashboard" : ControllerId) + "/",
            };
            // The runtime fills in its own fields after the entity's.
            _runtime.FillStatus(status);
            return status;
        }

        public IReadOnlyList<EventLogEntry> GetEventLog() { return _events.Snapshot(); }

        public TroubleshootReport RunTroubleshooter()
        {
            TroubleshootProbe probe = _runtime.BuildProbe();
            // Only the entity holds the fixed-address and licence facts, so they are added to the
            // runtime's probe here.
            probe.FixedAddress = _fixedAddress.State;
            probe.FixedAddressDetail = _fixedAddress.Detail;
            bool checkedYet;
            lock (_gate) { checkedYet = _licenceChecked; }
            // Null until the first licence task finishes.
            probe.Licensed = checkedYet ? _licence.IsLicensed : (bool?)null;
            probe.LicenceDetail = _licence.FailureReason;
            return Troubleshooter.Report(probe, DateTime.UtcNow);
        }

        /// <summary>
        /// The get routes wrap the runtime's result in a success reply; the save and action routes
        /// go through Reply, which turns a failed ActionResult into a failed reply with its
        /// message.
        /// </summary>
        public DashboardReply GetSnapshot(long? since) { return DashboardReply.Success(_runtime.GetSnapshot(since)); }
        public DashboardReply GetAlerts(int historyLimit) { return DashboardReply.Success(_runtime.GetAlerts(historyLimit)); }
        public DashboardReply GetAlertSettings() { return DashboardReply.Success(_runtime.GetAlertSettings()); }
        public DashboardReply SaveAlertSettings(string json) { return Reply(_runtime.SaveAlertSettings(json)); }
        public DashboardReply SnoozeAlert(string json) { return Reply(_runtime.SnoozeAlert(json)); }
        public DashboardReply DismissAlert(string json) { return Reply(_runtime.DismissAlert(json)); }

        public DashboardReply GetSystemStatus() { return DashboardReply.Success(_runtime.GetSystemStatus()); }
        public DashboardReply GetSystemHistory(string range) { return DashboardReply.Success(_runtime.GetSystemHistory(range)); }

        public DashboardReply RunCommand(string name)
        {
            string refusal;
            CommandOutput output = _runtime.RunCommand(name, out refusal);
            // A null output means the runtime refused, and its refusal text becomes the failure
            // message.
            return output == null ? DashboardReply.Fail(refusal) : DashboardReply.Success(output);
        }

        public DashboardReply GetDashboardSettings() { return DashboardReply.Success(_runtime.GetDashboardSettings()); }
        public DashboardReply SaveDashboardSettings(string json) { return Reply(_runtime.SaveDashboardSettings(json)); }
        public DashboardReply GetBrandingLogo() { return DashboardReply.Success(_runtime.GetBrandingLogo()); }
        public DashboardReply SaveBrandingLogo(string json) { return Reply(_runtime.SaveBrandingLogo(json)); }

        public DashboardReply GetDashboards() { return DashboardReply.Success(_runtime.GetDashboards()); }
        public DashboardReply SaveDashboards(string json) { return Reply(_runtime.SaveDashboards(json)); }
        public DashboardReply SetDashboardsPin(string json) { return Reply(_runtime.SetDashboardsPin(json)); }

        public DashboardReply CheckDashboardsPin(string json)
        {
            PinCheckResult result = _runtime.CheckDashboardsPin(json);
            // A failed check returns only its message; a passed check returns the whole result.
            return result.Ok ? DashboardReply.Success(result) : DashboardReply.Fail(result.Message);
        }

        public DashboardReply GetEnergyLoads() { return DashboardReply.Success(_runtime.GetEnergyLoads()); }
        public DashboardReply SaveEnergyLoads(string json) { return Reply(_runtime.SaveEnergyLoads(json)); }
        public DashboardReply ExportEnergyLoads() { return DashboardReply.Success(_runtime.ExportEnergyLoads()); }

        public DashboardReply ImportEnergyLoads(string json)
        {
            EnergyImportResult result = _runtime.ImportEnergyLoads(json);
            return result.Ok ? DashboardReply.Success(result) : DashboardReply.Fail(result.Message);
        }

        public DashboardReply GetEnergySummary(string range, List<int> rooms) { return DashboardReply.Success(_runtime.GetEnergySummary(range, rooms)); }
        public DashboardReply GetLeftOn(int days, List<int> rooms) { return DashboardReply.Success(_runtime.GetLeftOn(days, rooms)); }
        public DashboardReply GetClimateHistory(string range, List<int> rooms) { return DashboardReply.Success(_runtime.GetClimateHistory(range, rooms)); }
        public DashboardReply GetOccupancyHistory(string range, List<int> rooms) { return DashboardReply.Success(_runtime.GetOccupancyHistory(range, rooms)); }
        public DashboardReply ExportHistory(string kind, string range, List<int> rooms) { return DashboardReply.Success(_runtime.ExportHistory(kind, range, rooms)); }

        private static DashboardReply Reply(ActionResult result)
        {
            // A success carries the whole ActionResult, including its message.
            return result.Ok ? DashboardReply.Success(result) : DashboardReply.Fail(result.Message);
        }
    }
}
