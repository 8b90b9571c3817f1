using System;
using System.Linq;
using Sellevan.Selvilin.Dashboard.Data;
using Sellevan.Selvilin.Dashboard.House;
using Sellevan.Selvilin.Dashboard.Monitoring;
using Sellevan.Dashboard.Engine.Alerts;
using Sellevan.Dashboard.Engine.Lifecycle;
using Pyng.Library;
using Pyng.Library.Transport;

namespace Sellevan.Selvilin.Dashboard.Runtime
{
	/// <summary>Start and stop: what the runtime loads, creates and starts, and how it lets go of it.</summary>
	internal sealed partial class DashboardRuntime
	{
		/// <summary>The most cleared alerts kept in the history.</summary>
		public const int AlertHistoryCap = 500;

		/// <summary>
		/// Opens the store, loads what earlier runs saved, and starts the house poller, the system
		/// monitor and maintenance. A part that fails is reported in <see cref="StartError"/>; the
		/// parts that started keep running.
		/// </summary>
		public void Start()
		{
			lock (_gate) { if (_started || _disposed || _startError != null) { return; } }
			DateTime now = DateTime.UtcNow;
			string error = null;

			// An unopenable store leaves the runtime on its defaults; every store call is then a no-op.
			_store.Open();
			Starting("load the alerts", ref error, () =>
			{
				AlertEngine alerts = new AlertEngine(_store.LoadAlerts(AlertHistoryCap), AlertHistoryCap);
				alerts.ApplySettings(LoadSettings());
				_alerts = alerts;
			});
			Starting("load the dashboard settings", ref error, () =>
			{
				StoredLogo logo = _store.LoadLogo();
				lock (_gate)
				{
					_dashboardSettings = LoadDashboardSettings();
					_pinRecord = LoadPinRecord();
					_logoVersion = logo == null ? null : logo.Version;
				}
			});
			LogTimeZone(now);
			Starting("start the energy recorder", ref error, () =>
			{
				EnergyService energy = new EnergyService(Context("Energy"), _store, EnergySettingsNow, TimeZoneInfo.Local);
				energy.Load();
				_energy = energy;
			});
			Starting("start the house poller", ref error, () =>
			{
				_transport = new HttpClientPyngTransport(HttpClientPyngTransport.DefaultBaseAddress, ApiTimeout);
				_client = new PyngClient(_transport);
				_poller = new HousePoller(Context("House"), _client, _house, AfterHouseGroup);
			});
			Starting("start the system monitor", ref error, () => _monitor = new SystemMonitor(Context("System"), _console, AfterSystemGroup, RecordSample));
			_maintenance = new BackgroundLoop("Dashboard maintenance", MaintenanceTick, OnMaintenanceError);

			lock (_gate)
			{
				if (_disposed) { return; }
				_started = error == null;
				_startError = error;
			}
			if (_poller != null) { _poller.Start(); }
			if (_monitor != null) { _monitor.Start(); }
			_maintenance.Start();
			Info(error == null ? "Dashboard runtime started." : "Dashboard runtime started in part: " + error);
		}

		private void Starting(string what, ref string error, Action step)
		{
			try { step(); }
			catch (Exception exception)
			{
				string reason = "Could not " + what + ": " + exception.GetBaseException().Message;
				Error(reason);
				error = error ?? reason;
			}
		}

		/// <summary>
		/// Stops the loops side by side, then makes the final flush with what is left of the
		/// budget (at least <see cref="FlushNeeds"/> is kept for it), then closes the store and the
		/// transport. A loop still running at its deadline is left to finish alone.
		/// </summary>
		internal void Dispose(Func<TimeSpan> remaining)
		{
			lock (_gate)
			{
				if (_disposed) { return; }
				_disposed = true;
			}

			HousePoller poller = _poller;
			SystemMonitor monitor = _monitor;
			BackgroundLoop maintenance = _maintenance;
			_poller = null;
			_monitor = null;
			_energy = null;

			TimeSpan forLoops = remaining() - FlushNeeds;
			ShutdownCoordinator loops = new ShutdownCoordinator(forLoops > TimeSpan.Zero ? forLoops : TimeSpan.Zero);
			if (poller != null) { loops.Begin("house poller", () => poller.Stop(loops.Remaining)); }
			if (monitor != null) { loops.Begin("system monitor", () => monitor.Stop(loops.Remaining)); }
			if (maintenance != null) { loops.Begin("maintenance", () => maintenance.Stop(loops.Remaining)); }
			ShutdownResult stopped = loops.WaitAll();
			if (stopped.Abandoned.Count > 0) { Info("Still stopping when the budget ran out: " + string.Join(", ", stopped.Abandoned.ToArray()) + "."); }

			ShutdownCoordinator flush = new ShutdownCoordinator(remaining());
			flush.Begin("final flush", () => { FlushStore(); _store.Dispose(); });
			ShutdownResult flushed = flush.WaitAll();
			foreach (var failed in flushed.Failed) { Error("The " + failed.Key + " failed: " + failed.Value); }
			if (flushed.Abandoned.Count > 0) { Error("The final flush did not finish within the shutdown budget; the last samples may be lost."); }

			HttpClientPyngTransport transport = _transport;
			_transport = null;
			if (transport != null) { transport.Dispose(); }
		}
	}
}
