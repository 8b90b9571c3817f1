using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Sellevan.Selvilin.Dashboard.Data;
using Sellevan.Selvilin.Dashboard.House;
using Sellevan.Selvilin.Dashboard.Monitoring;
using Sellevan.Dashboard.Engine;
using Sellevan.Dashboard.Engine.Alerts;
using Sellevan.Dashboard.Engine.Contract;
using Sellevan.Dashboard.Engine.Energy;
using Sellevan.Dashboard.Engine.Polling;
using Sellevan.Dashboard.Engine.Settings;
using Sellevan.Dashboard.Engine.State;
using Sellevan.Dashboard.Engine.SystemMonitoring;
using Sellevan.Dashboard.Engine.Troubleshooting;
using Sellevan.Logging.Abstractions;
using Newtonsoft.Json;
using Pyng.Library;
using Pyng.Library.Transport;

namespace Sellevan.Selvilin.Dashboard.Runtime
{
	/// <summary>
	/// Everything the driver does once it knows its settings: owns the house poller, the
	/// system monitor, the store and the alert engine; keeps the current state snapshot.
	///
	/// Request threads READ the current state and never wait on a poll or on a command to
	/// the house. The poller, the system monitor and maintenance each report their own
	/// failures and keep running.
	/// </summary>
	internal sealed partial class DashboardRuntime : IDisposable
	{
		/// <summary>Every API call has this timeout.</summary>
		public static readonly TimeSpan ApiTimeout = TimeSpan.FromSeconds(10);

		/// <summary>How long Dispose may take in total.</summary>
		public static readonly TimeSpan DisposeBudget = TimeSpan.FromMilliseconds(1500);
		public static readonly TimeSpan FlushNeeds = TimeSpan.FromMilliseconds(300);

		/// <summary>
		/// 524288 = 512 × 1024 characters.
		/// </summary>
		public const int MaxPostBodyChars = 524288;

		private readonly object _gate = new object();
		private readonly object _evaluateGate = new object();
		private readonly ILog _log;
		private readonly Func<string, bool> _raiseAlertEvent;
		private readonly Action<string, string> _recordEvent;
		private readonly Action<HouseSummary, bool> _summaryChanged;

		private readonly HouseStateStore _house = new HouseStateStore(() => DateTime.UtcNow);
		private readonly ConsoleRunner _console = new ConsoleRunner();
		private AlertEngine _alerts = new AlertEngine(null, AlertHistoryCap);
		// Replaced as a whole, never mutated.
		private DashboardSettings _dashboardSettings = DashboardSettingsPolicy.Defaults();
		private readonly PinGate _pinGate = new PinGate();
		private EnergyService _energy;
		private readonly DashboardStore _store;

		// The dashboard editor's PIN, stored as its own setting row. Null = no PIN =
		// editing is open.
		private PinRecord _pinRecord;
		/// <summary>
		/// Set once the first dashboards are generated.
		/// </summary>
		private bool _dashboardsChecked;
		/// <summary>
		/// Set once the one repair pass per run is decided.
		/// </summary>
		private bool _dashboardsRepaired;

		// The logo's version, cached under the gate.
		private string _logoVersion;

		private HttpClientPyngTransport _transport;
		private PyngClient _client;
		private HousePoller _poller;
		private SystemMonitor _monitor;
		private BackgroundLoop _maintenance;

		private bool _started;
		private bool _disposed;
		private string _startError;

		// The last collected sample's key, so the same sample is stored only once.
		private string _lastSampleKey;

		// When the next flush and the next maintenance run are due.
		private DateTime _nextFlushUtc;
		private DateTime _nextMaintenanceUtc;

		public DashboardRuntime(ILog log, Func<string, bool> raiseAlertEvent,
			Action<string, string> recordEvent, Action<HouseSummary, bool> summaryChanged)
		{
			_log = log;
			_raiseAlertEvent = raiseAlertEvent;
			_recordEvent = recordEvent;
			_summaryChanged = summaryChanged;
			// The database behind every read, sample and alert: its own log context "Database".
			_store = new DashboardStore("/user/Data/ThirdParty/SELLEVAN/LCDCHOMEDASHBOARD/dashboard.db", log == null ? null : log.ForContext("Database"));
		}

		/// <summary>
		/// Both flags are read under one hold of the gate, so a Dispose racing Start is seen
		/// consistently.
		/// </summary>
		public bool IsRunning { get { lock (_gate) { return _started && !_disposed; } } }
		public string StartError { get { lock (_gate) { return _startError; } } }

		public void Dispose()
		{
			// Whatever is left of DisposeBudget is passed on.
			Stopwatch watch = Stopwatch.StartNew();
			Dispose(() =>
				{
					// Recomputed on every call, so later steps of Dispose get what is left, never
					// less than zero.
					TimeSpan left = DisposeBudget - watch.Elapsed;
					return left > TimeSpan.Zero ? left : TimeSpan.Zero;
				});
		}

		/// <summary>Snapshot for the API, never blocks on a poll.</summary>
		public SnapshotResponse GetSnapshot(long? since)
		{
			return _house.GetSnapshot(since);
		}

		public AlertsResponse GetAlerts(int historyLimit)
		{
			return _alerts.GetAlerts(historyLimit);
		}

		public ActionResult SnoozeAlert(string json)
		{
			AlertSnoozeRequest request;
			try { request = JsonConvert.DeserializeObject<AlertSnoozeRequest>(json); }
			catch (Exception e) { return ActionResult.Failure("The snooze could not be read: " + e.GetBaseException().Message); }
			if (request == null) { return ActionResult.Failure("No alert was sent."); }

			// A missing Clear flag counts as false.
			ActionResult result = _alerts.Snooze(request.Id, request.Minutes, request.Clear == true, DateTime.UtcNow);
			// Stored and recorded only on success. A refused snooze leaves no trace.
			if (result.Ok) { StoreAlert(request.Id); Record("Alert " + request.Id + ": " + result.Message, null); }
			return result;
		}

		public ActionResult DismissAlert(string json)
		{
			AlertDismissRequest request;
			try { request = JsonConvert.DeserializeObject<AlertDismissRequest>(json); }
			catch (Exception e) { return ActionResult.Failure("The dismiss could not be read: " + e.GetBaseException().Message); }
			if (request == null) { return ActionResult.Failure("No alert was sent."); }

			ActionResult result = _alerts.Dismiss(request.Id, request.RaisedUtc, DateTime.UtcNow);
			if (result.Ok) { StoreAlert(request.Id); Record("Alert " + request.Id + ": " + result.Message, null); }
			return result;
		}

		/// <summary>A snoozed or dismissed alert is stored again, so the history shows it.</summary>
		private void StoreAlert(string alertId)
		{
			Alert alert = _alerts.Find(alertId);
			if (alert != null) { _store.EnqueueAlert(alert); }
		}

		public AlertSettings GetAlertSettings()
		{
			return _alerts.GetSettings();
		}

		public SystemStatus GetSystemStatus()
		{
			SystemMonitor monitor = _monitor;   // the timer may cut it loose between read and call
			return monitor != null ? monitor.GetStatus() : new SystemStatus();
		}

		public SystemHistory GetSystemHistory(string range)
		{
			DateTime now = DateTime.UtcNow;
			// Any range other than "7d", null included, gets the day window.
			TimeSpan window = range == "7d" ? SystemHistoryBuilder.WeekWindow : SystemHistoryBuilder.DayWindow;
			return SystemHistoryBuilder.Build(_store.LoadSamples(now - window), range, now);
		}

		public CommandOutput RunCommand(string key, out string refusal)
		{
			SystemMonitor monitor = _monitor;   // the timer may cut it loose between read and call
			if (monitor == null) { refusal = "The system monitor is not running yet."; return null; }
			return monitor.RunOnDemand(key, out refusal);
		}

		public ActionResult SaveAlertSettings(string json)
		{
			AlertSettings incoming;
			try { incoming = JsonConvert.DeserializeObject<AlertSettings>(json); }
			catch (Exception e) { return ActionResult.Failure("The alert settings could not be read: " + e.GetBaseException().Message); }

			// Check before applying, and reply with the problem.
			SettingsValidationResult check = AlertSettingsPolicy.Validate(incoming);
			if (!check.Ok) { return ActionResult.Failure(check.Message); }

			AlertSettings settings = AlertSettingsPolicy.Merge(incoming);
			bool stored = _store.SaveSetting(DashboardStore.AlertSettingsKey,
				JsonConvert.SerializeObject(settings), DateTime.UtcNow);
			// Applied even when storing failed, matching the warning in the reply.
			_alerts.ApplySettings(settings);   // applied now as well as stored
			Record("Alert settings changed", null);
			// Re-evaluated at once, so new thresholds show without waiting for the next poll.
			EvaluateAlerts();

			if (!stored) { return ActionResult.Success("Alert settings applied, but the database is unavailable, so they will return to their previous values when the driver restarts."); }
			return ActionResult.Success("Alert settings saved.");
		}

		/// <summary>Look and feel, with the current logo's version.</summary>
		public DashboardSettings GetDashboardSettings()
		{
			// The logo counts as present exactly when a version is cached.
			lock (_gate) { return DashboardSettingsPolicy.WithLogo(_dashboardSettings, _logoVersion != null, _logoVersion); }
		}

		/// <summary>A copy of the tile section; both placements default when it is missing.</summary>
		public TileSettings TilePlacement
		{
			get
			{
				lock (_gate)
				{
					// A fresh copy, so a caller cannot change the settings held under the gate.
					TileSettings tile = _dashboardSettings.Tile ?? new TileSettings();
					return new TileSettings { ShowOnHomePage = tile.ShowOnHomePage, ShowOnRoomPage = tile.ShowOnRoomPage };
				}
			}
		}

		/// <summary>
		/// Validated like the alert settings. The pages read the new values on their next reload.
		/// </summary>
		public ActionResult SaveDashboardSettings(string json)
		{
			DashboardSettings incoming;
			try { incoming = JsonConvert.DeserializeObject<DashboardSettings>(json); }
			catch (Exception e)
			{
				return ActionResult.Failure("The dashboard settings could not be read: " + e.GetBaseException().Message);
			}

			SettingsValidationResult check = DashboardSettingsPolicy.Validate(incoming);
			if (!check.Ok) { return ActionResult.Failure(check.Message); }

			// The dashboards list is kept as it is; this save changes the rest.
			DashboardSettings settings = DashboardSettingsPolicy.Merge(incoming);
			// The dashboards list is taken from the current settings, not from the request. A
			// dashboard list sent here is ignored. Taken, stored and applied under one hold of the
			// gate, so a dashboards save cannot land in between and be overwritten.
			bool stored;
			lock (_gate)
			{
				settings = DashboardSettingsPolicy.WithDashboards(settings, _dashboardSettings.Dashboards);
				stored = PersistSettings(settings, DateTime.UtcNow);
				// Applied in memory even when the database save failed. The reply below says they will
				// not survive a restart.
				_dashboardSettings = settings;
			}

			// The energy section is part of this document: apply it now.
			EnergyService energy = _energy;   // the timer may cut it loose between read and call
			if (energy != null) { energy.OnSettingsChanged(DateTime.UtcNow); }

			Record("Dashboard settings changed (home style " + settings.Appearance.HomeStyle
				+ ", installer style " + settings.Appearance.InstallerStyle + ")", null);

			if (!stored)
			{
				return ActionResult.Success("Dashboard settings applied, but the database is unavailable, so they will return to their previous values when the driver restarts.");
			}
			return ActionResult.Success("Dashboard settings saved.");
		}

		/// <summary>The current logo, null when none is saved.</summary>
		public BrandingLogo GetBrandingLogo()
		{
			StoredLogo logo = _store.LoadLogo();
			if (logo == null) { return null; }
			return new BrandingLogo
			{
				MimeType = logo.MimeType,
				DataBase64 = Convert.ToBase64String(logo.Bytes),
				LogoVersion = logo.Version,
			};
		}

		/// <summary>Validated by BrandingLogoPolicy before it is stored.</summary>
		public ActionResult SaveBrandingLogo(string json)
		{
			// An oversized body is reported, so the installer knows the upload failed.
			if (json != null && json.Length > MaxPostBodyChars)
			{
				// 524288 / 2048 = 256, so the message asks for an image under 256 KB.
				return ActionResult.Failure("The logo upload is too large. Use an image under " + (MaxPostBodyChars / 2048) + " KB.");
			}

			BrandingLogoUpload upload;
			try { upload = JsonConvert.DeserializeObject<BrandingLogoUpload>(json); }
			catch (Exception e)
			{
				return ActionResult.Failure("The logo upload could not be read: " + e.GetBaseException().Message);
			}

			LogoValidation check = BrandingLogoPolicy.Validate(upload);
			if (!check.Ok) { return ActionResult.Failure(check.Message); }

			if (check.Remove)
			{
				// Unlike the settings saves, a logo change that fails in the database is reported
				// as a failure. The cached version only changes after the store succeeded, so it
				// always follows the database.
				if (!_store.DeleteLogo()) { return ActionResult.Failure("The logo could not be removed: the database is unavailable."); }
				lock (_gate) { _logoVersion = null; }
				Record("Branding logo removed", null);
				return ActionResult.Success("Logo removed.");
			}

			string version = BrandingLogoPolicy.VersionOf(check.Bytes);
			if (!_store.SaveLogo(check.MimeType, check.Bytes, version, DateTime.UtcNow))
			{
				return ActionResult.Failure("The logo could not be saved: the database is unavailable.");
			}
			lock (_gate) { _logoVersion = version; }
			// Integer division: a 1500-byte logo is logged as 1 KB, and one under 1024 bytes as 0
			// KB.
			Record("Branding logo saved (" + check.MimeType + ", " + (check.Bytes.Length / 1024) + " KB)", null);
			return ActionResult.Success("Logo saved.");
		}

		/// <summary>The recorder behind every energy answer; started with the runtime.</summary>
		private EnergyService Energy
		{
			get
			{
				EnergyService energy = _energy;
				if (energy == null) { throw new InvalidOperationException("The energy recorder has not started yet."); }
				return energy;
			}
		}

		/// <summary>The lights of the current snapshot; null before the first poll.</summary>
		private ICollection<int> CurrentLightIds()
		{
			// Null, not an empty set, before the first poll, so "no lights known" differs from "no
			// lights".
			if (!_house.GetApiState().LastPollUtc.HasValue) { return null; }
			HouseSnapshot house = _house.GetSnapshot();
			return new HashSet<int>(house.Lights.Where(l => l != null).Select(l => l.Id));
		}

		public EnergyLoadsResponse GetEnergyLoads()
		{
			return Energy.GetLoads(CurrentLightIds());
		}

		public ActionResult SaveEnergyLoads(string json)
		{
			return Energy.SaveLoads(json, DateTime.UtcNow);
		}

		public CsvFile ExportEnergyLoads()
		{
			return Energy.ExportLoads(DateTime.UtcNow);
		}

		public EnergyImportResult ImportEnergyLoads(string json)
		{
			return Energy.ImportLoads(json, DateTime.UtcNow);
		}

		public EnergySummary GetEnergySummary(string range, IList<int> rooms)
		{
			return Energy.Summary(range, Scope(rooms), DateTime.UtcNow);
		}

		public LeftOnReport GetLeftOn(int days, IList<int> rooms)
		{
			return Energy.LeftOn(days, Scope(rooms), DateTime.UtcNow);
		}

		public ClimateHistory GetClimateHistory(string range, IList<int> rooms)
		{
			HouseSnapshot house = _house.GetSnapshot();
			return Energy.Climate(range, house, RoomScope.Create(rooms, house.Rooms), DateTime.UtcNow);
		}

		public OccupancyHistory GetOccupancyHistory(string range, IList<int> rooms)
		{
			HouseSnapshot house = _house.GetSnapshot();
			return Energy.Occupancy(range, house, RoomScope.Create(rooms, house.Rooms), DateTime.UtcNow);
		}

		public CsvFile ExportHistory(string kind, string range, IList<int> rooms)
		{
			HouseSnapshot house = _house.GetSnapshot();
			return Energy.Export(kind, range, house, RoomScope.Create(rooms, house.Rooms), DateTime.UtcNow);
		}

		/// <summary>No room list means every room of the house.</summary>
		private RoomScope Scope(IList<int> rooms)
		{
			// Only null means every room. An empty list goes to RoomScope.Create like any other
			// list.
			return rooms == null ? RoomScope.Everything : RoomScope.Create(rooms, _house.GetSnapshot().Rooms);
		}

		/// <summary>Fills the parts of the answer this driver owns; the handlers fill the rest.</summary>
		public void FillStatus(DriverStatus status)
		{
			HousePoller poller = _poller;   // the timer may cut it loose between read and call
			ApiState api = _house.GetApiState();
			// Before the poller exists, the token flag comes from the last API state instead.
			status.TokenFound = poller != null ? poller.TokenFound : api.TokenFound;
			status.ApiReachable = api.Reachable;
			status.ApiError = api.Error;
			status.LastPollUtc = IsoUtc.Format(api.LastPollUtc);
			status.PollDurationsMs = PollDurations();
			status.DatabaseSizeBytes = _store.SizeBytes;
		}

		/// <summary>Everything the troubleshooting page shows, from data the driver already keeps.</summary>
		public TroubleshootProbe BuildProbe()
		{
			TroubleshootProbe probe = new TroubleshootProbe();
			HousePoller poller = _poller;
			SystemMonitor monitor = _monitor;

			if (poller != null)
			{
				probe.TokenFound = poller.TokenFound;
				probe.TokenError = poller.TokenError;
				probe.ApiReachable = poller.ApiReachable;
				probe.ApiError = poller.ApiError;
				probe.ApiLoginOk = poller.LoginOk;
				probe.ApiLoginError = poller.LoginError;
				probe.FailingEndpoints = poller.GetFailingEndpoints();
				probe.PollGroups.AddRange(poller.Scheduler.GetStatus());
				probe.PollingStartedUtc = poller.StartedUtc;
			}
			else
			{
				probe.TokenError = StartError ?? "The house poller has not started.";
			}

			if (monitor != null)
			{
				SystemStatus system = monitor.GetStatus();
				probe.ConsoleCommands = system.Commands;
				probe.StorageFreePercent = system.StorageFreePercent;
				probe.PollGroups.AddRange(monitor.Scheduler.GetStatus());
				// The house poller's start time wins. The monitor's is used only when there is no
				// poller.
				if (!probe.PollingStartedUtc.HasValue) { probe.PollingStartedUtc = monitor.StartedUtc; }
			}

			probe.DatabaseOk = _store.Healthy;
			probe.DatabaseError = _store.LastError;
			probe.DatabaseSizeBytes = _store.SizeBytes;
			return probe;
		}

		private Dictionary<string, long> PollDurations()
		{
			Dictionary<string, long> durations = new Dictionary<string, long>(StringComparer.Ordinal);
			foreach (PollScheduler scheduler in new[] { _poller == null ? null : _poller.Scheduler, _monitor == null ? null : _monitor.Scheduler })
			{
				if (scheduler == null) { continue; }
				// Group names from both schedulers share one map. On a name clash, the system
				// monitor's duration overwrites the house poller's.
				foreach (KeyValuePair<string, long> group in scheduler.GetDurationsMs()) { durations[group.Key] = group.Value; }
			}
			return durations;
		}

		private void AfterHouseGroup(string group)
		{
			// Every fast or medium poll re-evaluates the alerts; afterwards the energy
			// recorder reads the same snapshot.
			if (group != "fast" && group != "medium") { return; }
			EvaluateAlerts();
			// The disposed flag and the service are checked together under the gate, so no
			// reading is taken after Dispose.
			EnergyService energy = _energy;
			// The energy recorder was read before the gate. Under the gate, Dispose having run or
			// no recorder both end the call before any house reading is passed on.
			lock (_gate) { if (_disposed || energy == null) { return; } }

			DateTime now = DateTime.UtcNow;
			bool serverReachable = _house.GetApiState().Reachable;
			// Fast polls feed the energy recorder only. Medium polls also generate or repair the
			// dashboards.
			if (group == "fast") { energy.OnFastGroup(_house.GetSnapshot(), serverReachable, now); }
			else
			{
				energy.OnMediumGroup(_house.GetSnapshot(), serverReachable, now);
				EnsureDashboardsAfterPoll();
			}
		}

		private EnergySettings EnergySettingsNow()
		{
			lock (_gate)
			{
				// Copied under the gate, so the energy settings handed out are not the live
				// object.
				DashboardSettings settings = DashboardSettingsPolicy.Copy(_dashboardSettings);
				return settings == null || settings.Energy == null ? new EnergySettings() : settings.Energy;
			}
		}

		/// <summary>Logs the time zone every day and "overnight" in the recorder is cut by.</summary>
		private void LogTimeZone(DateTime nowUtc)
		{
			try
			{
				TimeZoneInfo zone = TimeZoneInfo.Local;
				DateTime local = TimeZoneInfo.ConvertTimeFromUtc(nowUtc, zone);
				Info("Local time zone for energy days and 'overnight': " + zone.Id + " (" + zone.DisplayName
					+ "), UTC offset now " + zone.GetUtcOffset(nowUtc) + ", daylight saving now " + zone.IsDaylightSavingTime(local)
					+ ", supports DST " + zone.SupportsDaylightSavingTime + "; local time " + local.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + ".");
			}
			catch (Exception exception)
			{
				// A logging line must not be what breaks the driver.
				Error("Could not read the local time zone (energy days use UTC): " + exception.GetBaseException().Message);
			}
		}

		private void AfterSystemGroup(string group)
		{
			// Every system group, whatever its name, re-evaluates the alerts.
			EvaluateAlerts();
		}

		/// <summary>
		/// One evaluation at a time, and none before start or after Dispose.
		/// </summary>
		/// <remarks>CA1031: isolation barrier - catches everything; the exception is reported and the loop carries on.</remarks>
		[SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Failure isolation: an evaluation that throws must not stop the next one.")]
		private void EvaluateAlerts()
		{
			// Lock order is _evaluateGate, then _gate. _gate is only held briefly inside it, so
			// code holding _gate must never call EvaluateAlerts.
			lock (_evaluateGate)
			{
				lock (_gate) { if (_disposed || !_started) { return; } }
				try
				{
					DateTime now = DateTime.UtcNow;
					SystemMonitor monitor = _monitor;   // the timer may cut it loose between read and call
					AlertEvaluation result = _alerts.Evaluate(_house.GetSnapshot(),
						monitor == null ? null : monitor.GetStatus(), _house.GetApiState(), now);
					// Counts are written to the house store on every evaluation, even when nothing
					// was raised or cleared.
					_house.SetAlertCounts(result.ActiveCount, result.CriticalCount);

					foreach (Alert raised in result.Raised)
					{
						_store.EnqueueAlert(raised);
						// A throwing or missing event handler counts as no event raised. The alert
						// is still stored and logged, with the log line saying so.
						bool raiseEvent = SafelyGet(() => _raiseAlertEvent != null && _raiseAlertEvent(raised.RuleId));
						Info("Alert raised: " + raised.Id + " (" + raised.Severity + ") " + raised.Title
							+ (raiseEvent ? "" : " - no Crestron Home event was raised"));
					}
					// A cleared alert is stored again, so the history shows when it ended.
					foreach (Alert cleared in result.Cleared) { _store.EnqueueAlert(cleared); Record("Alert cleared: " + cleared.Id, null); }

					if (_summaryChanged != null)
					{
						HouseSnapshot house = _house.GetSnapshot();
						SafelyDo("update the tile", () => _summaryChanged(house.Summary, house.ApiReachable));
					}
				}
				catch (Exception exception)
				{
					Error("Alert evaluation failed: " + (exception.GetBaseException() == null ? "" : exception.GetBaseException().ToString()));
				}
			}
		}

		/// <summary>A sample is stored once: either value may be missing, but there must be one, and each sample at most once per key.</summary>
		private void RecordSample(SystemStatus status)
		{
			// Samples are deduplicated by the exact SampledUtc text. The same instant written
			// differently would be stored twice.
			if (status == null || status.SampledUtc == null || status.SampledUtc == _lastSampleKey) { return; }
			if (!status.CpuPercent.HasValue && !status.MemoryUsedPercent.HasValue) { return; }

			DateTime? sampled = IsoUtc.Parse(status.SampledUtc);
			if (!sampled.HasValue) { return; }

			// The key is set only once the stamp parses. A status with an unparsable stamp is
			// skipped every time, not remembered.
			_lastSampleKey = status.SampledUtc;
			// Either value may be null here, but never both, per the check above.
			_store.EnqueueSample(new SystemSample(sampled.Value, status.CpuPercent, status.MemoryUsedPercent));
		}

		/// <summary>Flush every minute, maintenance just past every hour; the next wait is whichever comes first.</summary>
		private TimeSpan MaintenanceTick()
		{
			// While disposed, the loop keeps ticking every second but never touches the store.
			lock (_gate) { if (_disposed) { return TimeSpan.FromSeconds(1); } }

			DateTime now = DateTime.UtcNow;
			if (now >= _nextFlushUtc) { _store.Flush(now); _nextFlushUtc = NextMinute(now); }
			if (now >= _nextMaintenanceUtc)
			{
				_store.RunMaintenance(now);
				EnergyService energy = _energy;   // the timer may cut it loose between read and call
				if (energy != null) { energy.RunMaintenance(now); }
				// The next run falls one minute past the following hour boundary. If HourStart
				// gives the top of the hour, a run at 14:37:20 sets the next one for 15:01:00.
				_nextMaintenanceUtc = SystemHistoryBuilder.HourStart(now).AddHours(1).AddMinutes(1);
			}

			// The wait is measured from a fresh clock reading, so time spent flushing or
			// maintaining shortens it. It can come out zero or negative when a run overruns the
			// next due time.
			return (_nextFlushUtc < _nextMaintenanceUtc ? _nextFlushUtc : _nextMaintenanceUtc) - DateTime.UtcNow;
		}

		/// <summary>
		/// Drops seconds and ticks and adds a minute, always as UTC. For example, 14:37:20.5 gives
		/// 14:38:00, and exactly 14:37:00 also gives 14:38:00.
		/// </summary>
		private static DateTime NextMinute(DateTime utc) { return new DateTime(utc.Year, utc.Month, utc.Day, utc.Hour, utc.Minute, 0, DateTimeKind.Utc).AddMinutes(1); }

		private void OnMaintenanceError(string name, Exception exception)
		{
			Error("The maintenance loop caught an error and carries on: " + (exception.GetBaseException() == null ? "" : exception.GetBaseException().ToString()));
		}

		private void FlushStore()
		{
			_store.Flush(DateTime.UtcNow);
		}

		/// <summary>Back from the database between runs; the shipped defaults when there is nothing, or nothing readable, there.</summary>
		/// <remarks>CA1031: unreadable stored data is reported and the defaults apply rather than blocking driver start-up.</remarks>
		[SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Unreadable stored settings are reported; the shipped defaults apply so the driver can still start.")]
		private DashboardSettings LoadDashboardSettings()
		{
			string stored = _store.LoadSetting(DashboardStore.DashboardSettingsKey);
			// An empty row is treated like a missing one.
			if (string.IsNullOrEmpty(stored)) { return DashboardSettingsPolicy.Defaults(); }

			try
			{
				// Merge fills in the areas an older stored document omits.
				return DashboardSettingsPolicy.Merge(JsonConvert.DeserializeObject<DashboardSettings>(stored));
			}
			catch (Exception exception)
			{
				Error("The stored dashboard settings could not be read, so the defaults apply: " + exception.GetBaseException().Message);
				return DashboardSettingsPolicy.Defaults();
			}
		}

		/// <summary>Backed up in the database; the shipped defaults when there is no stored copy.</summary>
		/// <remarks>CA1031: unreadable stored settings are reported and the defaults apply, so a bad settings row does not block driver start-up.</remarks>
		[SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Unreadable stored settings are reported; the shipped defaults apply so the driver can still start.")]
		private AlertSettings LoadSettings()
		{
			string stored = _store.LoadSetting(DashboardStore.AlertSettingsKey);
			// An empty row is treated like a missing one.
			if (string.IsNullOrEmpty(stored)) { return AlertSettingsPolicy.Defaults(); }

			try { return AlertSettingsPolicy.Merge(JsonConvert.DeserializeObject<AlertSettings>(stored)); }
			catch (Exception exception)
			{
				Error("The stored alert settings could not be read, so the defaults apply: " + exception.GetBaseException().Message);
				return AlertSettingsPolicy.Defaults();
			}
		}

		private ILog Context(string name) { return _log == null ? null : _log.ForContext(name); }

		/// <summary>Events are best effort: a status or alert change that cannot be recorded must not change what the panel does.</summary>
		/// <remarks>CA1031: report UI events are best-effort and must not change panel state.</remarks>
		[SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Report events are best-effort; a failure here must not change panel state.")]
		private void Record(string what, string crestronEvent)
		{
			// A throwing event handler is logged and never reaches the caller.
			SafelyDo("record an event", () => { if (_recordEvent != null) { _recordEvent(what, crestronEvent); } });
		}

		/// <remarks>CA1031: isolation barrier - catches everything so a failure cannot stop alert processing.</remarks>
		[SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Isolation barrier: one failed action must not stop the rest.")]
		private void SafelyDo(string what, Action action)
		{
			try { action(); }
			catch (Exception exception) { Error("Could not " + what + ": " + exception.GetBaseException().Message); }
		}

		/// <remarks>CA1031: best-effort read - a query failure reads as not-raised rather than propagating.</remarks>
		[SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Best-effort: a failed query reads as not-raised without propagating.")]
		private static bool SafelyGet(Func<bool> func) { try { return func(); } catch { return false; } }

		private void Info(string message) { Write(LogEventLevel.Information, message); }
		private void Error(string message) { Write(LogEventLevel.Error, message); }
		/// <remarks>CA1031: logging is best-effort - a broken log sink must not break the caller.</remarks>
		[SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Logging is best-effort; a broken sink must not break the caller.")]
		private void Write(LogEventLevel level, string message) { if (_log == null) { return; } try { _log.Event(level, "{Message}", new object[] { message }); } catch { } }

		public DashboardsResponse GetDashboards()
		{
			// The first dashboards are generated on the first read when none exist yet.
			DashboardsDocument document = EnsureDashboards(false);
			lock (_gate)
			{
				// The PIN flag is read under the gate.
				return DashboardsPolicy.ToResponse(document, PinPolicy.IsPinSet(_pinRecord));
			}
		}

		/// <summary>
		/// Held in memory and backed up in the database, like the alert settings.
		/// Never touches the panel.
		/// </summary>
		public ActionResult SaveDashboards(string json)
		{
			DashboardsUpdate update;
			try { update = JsonConvert.DeserializeObject<DashboardsUpdate>(json); }
			catch (Exception e)
			{
				return ActionResult.Failure("The dashboards could not be read: " + e.GetBaseException().Message);
			}
			if (update == null) { return ActionResult.Failure("No dashboards were sent."); }

			DateTime now = DateTime.UtcNow;

			// The PIN gate comes first and reports first: a wrong PIN says so even when
			// the list itself is also wrong.
			PinRecord record;
			lock (_gate) { record = _pinRecord; }
			// With no PIN set, the update is applied without any check.
			if (PinPolicy.IsPinSet(record))
			{
				PinResult check = _pinGate.Check(record, update.Pin, now);
				if (!check.Ok) { return ActionResult.Failure(check.Message); }
			}

			// The generated dashboards exist before the update is applied to them.
			EnsureDashboards(false);

			DashboardsSaveResult validated;
			DashboardsDocument applied;
			bool stored;
			lock (_gate)
			{
				// Validation and replacement happen under one hold of the gate, so two saves
				// cannot both apply against the same old document.
				validated = DashboardsPolicy.Apply(_dashboardSettings.Dashboards, update);
				if (!validated.Ok) { return ActionResult.Failure(validated.Message); }
				_dashboardSettings = DashboardSettingsPolicy.WithDashboards(_dashboardSettings, validated.Document);
				applied = validated.Document;
				// Stored under the same hold, so an older document never overwrites a newer one.
				// The in-memory change stands whether or not this store succeeds.
				stored = PersistSettings(_dashboardSettings, now);
			}
			Record("Dashboards saved (" + applied.Dashboards.Count + " saved, version " + applied.Version + ")", null);

			if (!stored)
			{
				return ActionResult.Success(validated.Message + " The database is unavailable, so the dashboards will return to their previous state when the driver restarts.");
			}
			return ActionResult.Success(validated.Message);
		}

		/// <remarks>No Crestron Home call - this turns the dashboards website's own PIN on or off, nothing else.</remarks>
		public ActionResult SetDashboardsPin(string json)
		{
			PinUpdate update;
			try { update = JsonConvert.DeserializeObject<PinUpdate>(json); }
			catch (Exception e)
			{
				return ActionResult.Failure("The PIN could not be read: " + e.GetBaseException().Message);
			}
			if (update == null) { return ActionResult.Failure("No PIN was sent."); }

			DateTime now = DateTime.UtcNow;
			PinRecord current;
			lock (_gate) { current = _pinRecord; }

			// Changing or removing an existing PIN needs the current one, under its own
			// lockout: otherwise anyone could replace or remove it.
			if (PinPolicy.IsPinSet(current))
			{
				// The lockout is checked before the PIN is verified. While locked out, even the
				// right current PIN is refused.
				if (_pinGate.Limiter.IsLockedOut(now))
				{
					return ActionResult.Failure(_pinGate.Limiter.LockoutMessage(now));
				}
				if (!PinPolicy.Verify(current, update.CurrentPin))
				{
					_pinGate.Limiter.RecordFailure(now);
					// Asked again straight after the failure, so the attempt that triggers the
					// lockout already reports it.
					return ActionResult.Failure(_pinGate.Limiter.IsLockedOut(now)
						? _pinGate.Limiter.LockoutMessage(now)
						: "The current PIN is wrong.");
				}
				_pinGate.Limiter.RecordSuccess();
			}

			PinResult applied = PinPolicy.Change(current, update, now);
			if (!applied.Ok) { return ActionResult.Failure(applied.Message); }

			lock (_gate) { _pinRecord = applied.Record; }
			// Dropped only after the new record is in place, so a token issued for the old PIN
			// cannot be checked against the new one.
			_pinGate.DropToken();   // a token for the old (or removed) PIN stops working

			bool stored = _store.SaveSetting(DashboardStore.DashboardsPinKey,
				applied.Record == null ? "" : JsonConvert.SerializeObject(applied.Record), now);

			Record(applied.Cleared ? "Dashboard editing PIN removed" : "Dashboard editing PIN set", null);

			if (!stored)
			{
				return ActionResult.Success(applied.Message + " The database is unavailable, so the PIN will return to what it was when the driver restarts.");
			}
			return ActionResult.Success(applied.Message);
		}

		/// <remarks>CA1031: the whole call is wrapped so a reply is always sent.</remarks>
		[SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "The whole operation is wrapped so a reply is always sent; a single failure must not be swallowed silently or propagate to the caller.")]
		public PinCheckResult CheckDashboardsPin(string json)
		{
			PinCheck request;
			try { request = JsonConvert.DeserializeObject<PinCheck>(json); }
			catch (Exception e)
			{
				return new PinCheckResult { Ok = false, Message = "The PIN could not be read: " + e.GetBaseException().Message };
			}

			PinRecord record;
			lock (_gate) { record = _pinRecord; }
			// A body that deserializes to null is passed on as a null PIN, not refused here.
			return _pinGate.CheckForToken(record, request == null ? null : request.Pin, DateTime.UtcNow);
		}

		/// <summary>
		/// Generates the first dashboards from the house when there are none yet, and
		/// stores them like any other save. With onlyWithRooms, a snapshot without rooms
		/// generates nothing.
		/// </summary>
		private DashboardsDocument EnsureDashboards(bool onlyWithRooms)
		{
			lock (_gate)
			{
				if (_disposed) { return DashboardsPolicy.Empty(); }
				DashboardsDocument current = _dashboardSettings.Dashboards;
				if (!NeedsGenerating(current)) { return current; }
				// On the poll path, generation is tried at most once per run. GetDashboards and
				// SaveDashboards pass false and can still generate a document that is untouched
				// again.
				if (onlyWithRooms && _dashboardsChecked) { return current ?? DashboardsPolicy.Empty(); }
			}

			// The snapshot and generation stay outside the gate, so a poll or request is not held
			// up by generation.
			HouseSnapshot house = _house.GetSnapshot();
			if (onlyWithRooms && (house.Rooms == null || house.Rooms.Count == 0))
			{
				return DashboardsPolicy.Empty();
			}
			// Generated outside the gate, from the snapshot.
			DashboardsDocument generated = DashboardGenerator.Generate(house);

			lock (_gate)
			{
				DashboardsDocument existing = _dashboardSettings.Dashboards;
				// Second check after generating outside the gate. If another thread stored a
				// document meanwhile, theirs is kept and this generated one is thrown away.
				if (!NeedsGenerating(existing)) { return existing; }   // a save beat this to the gate
				_dashboardSettings = DashboardSettingsPolicy.WithDashboards(_dashboardSettings, generated);
				_dashboardsChecked = true;
				PersistSettings(_dashboardSettings, DateTime.UtcNow);
			}

			Record("Dashboards generated from the house (" + generated.Dashboards.Count + " saved)", null);
			return generated;
		}

		/// <summary>
		/// No dashboard list, or an untouched document (version 0 and no dashboards):
		/// both carry no saved edit and are generated from the house.
		/// </summary>
		private static bool NeedsGenerating(DashboardsDocument document)
		{
			// A document with a version above 0 and no dashboards is a saved empty list. It is
			// kept empty, not regenerated.
			return document == null || (document.Version == 0 && document.Dashboards.Count == 0);
		}

		/// <summary>
		/// After a medium poll: generates the first dashboards once rooms are known, then
		/// repairs the stored ones once.
		/// </summary>
		private void EnsureDashboardsAfterPoll()
		{
			try
			{
				EnsureDashboards(true);
				RepairDashboards();
			}
			catch (Exception exception)
			{
				Error("Could not generate the first dashboards: " + exception.GetBaseException().Message);
			}
		}

		private void RepairDashboards()
		{
			lock (_gate) { if (_disposed || _dashboardsRepaired) { return; } }
			HouseSnapshot house = _house.GetSnapshot();
			// No rooms yet: the repaired flag stays unset, and the next medium poll tries again.
			if (house.Rooms == null || house.Rooms.Count == 0) { return; }

			DashboardRepairResult repair;
			lock (_gate)
			{
				if (_dashboardsRepaired) { return; }

				repair = DashboardRepair.Fix(_dashboardSettings.Dashboards, house);
				// Set even when nothing changed, so the repair runs at most once per run.
				_dashboardsRepaired = true;   // decided - a failed save below must not loop the next poll
				if (!repair.Changed) { return; }

				_dashboardSettings = DashboardSettingsPolicy.WithDashboards(_dashboardSettings, repair.Document);
				// The result is not checked. On a failed store, the repaired document stays in memory
				// for this run only.
				PersistSettings(_dashboardSettings, DateTime.UtcNow);
			}

			string message = "Removed " + string.Join(", ", repair.Removed.ToArray())
				+ ": Crestron Home's hidden room is shown as part of Whole House.";
			Info(message);
			Record(message, null);
		}

		/// <remarks>One setting row holding the whole document.</remarks>
		private bool PersistSettings(DashboardSettings settings, DateTime nowUtc)
		{
			return _store.SaveSetting(DashboardStore.DashboardSettingsKey,
				JsonConvert.SerializeObject(settings), nowUtc);
		}

		/// <summary>Back from the database between runs; null when never set (editing open) or when what is stored cannot be read (reported, also open).</summary>
		/// <remarks>CA1031: unreadable stored PIN data is reported; editing opens rather than being locked by a corrupt row.</remarks>
		[SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Unreadable stored PIN data is reported; editing opens rather than being locked by a corrupt row.")]
		private PinRecord LoadPinRecord()
		{
			string stored = _store.LoadSetting(DashboardStore.DashboardsPinKey);
			// A missing or empty row means no PIN, so editing is open.
			if (string.IsNullOrEmpty(stored)) { return null; }
			try
			{
				PinRecord record = JsonConvert.DeserializeObject<PinRecord>(stored);
				// A row that parses but holds no PIN counts as never set.
				return PinPolicy.IsPinSet(record) ? record : null;
			}
			catch (Exception exception)
			{
				Error("The stored dashboard PIN could not be read, so editing is open: " + exception.GetBaseException().Message);
				return null;
			}
		}
	}
}
