using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Sellevan.Dashboard.Engine.Contract;
using Sellevan.Dashboard.Engine.Energy;
using Sellevan.Dashboard.Engine.SystemMonitoring;
using Mono.Data.Sqlite;

namespace Sellevan.Selvilin.Dashboard.Data
{
	/// <summary>
	/// The dashboard's evidence file: one SQLite database holding the system
	/// samples and their hourly rollups, the alert log, the settings, the branding
	/// logo and the energy history.
	///
	/// <para>Queuing never touches the database and never blocks for long. When the
	/// file cannot be opened, read or written the store flips unhealthy, remembers
	/// why (<see cref="LastError"/>), and the driver carries on with pure RAM: only
	/// the history is gone, not the dashboard.</para>
	/// </summary>
	internal sealed class DashboardStore : IDisposable
	{
		/// <summary>Keys of the settings table.</summary>
		public const string AlertSettingsKey = "alert-settings";

		public const string DashboardSettingsKey = "dashboard-settings";

		/// <summary>The wall PIN.</summary>
		public const string DashboardsPinKey = "dashboards-pin";

		/// <summary>
		/// The last <see cref="MemorySampleCap"/> samples kept in RAM when the file
		/// is not available, so the Diagnostics page still has something to draw.
		/// The RAM history is a convenience for the page, never a substitute for the file.
		/// </summary>
		public const int MemorySampleCap = 10140;

		/// <summary>
		/// Rows waiting for the next flush, per queue. A cap against a stuck flush
		/// eating the heap, not a limit anyone should reason about in the normal case.
		/// </summary>
		public const int PendingCap = 5000;

		/// <summary>How many migrations this driver knows. A newer file is accepted and left alone.</summary>
		public static int SchemaVersion
		{
			// Appending a migration raises this value, and the next Open applies it.
			get { return Migrations.Length; }
		}

		private readonly object _gate = new object();
		private readonly string _path;
		private readonly Sellevan.Logging.Abstractions.ILog _log;

		private readonly List<SystemSample> _pendingSamples = new List<SystemSample>();
		private readonly Dictionary<string, Alert> _pendingAlerts = new Dictionary<string, Alert>(StringComparer.Ordinal);
		/// <summary>
		/// Insertion order of the alert keys. Flush walks this list, not the dictionary, so alerts
		/// are written in the order they were first queued.
		/// </summary>
		private readonly List<string> _pendingAlertOrder = new List<string>();
		private readonly LinkedList<SystemSample> _memorySamples = new LinkedList<SystemSample>();

		private readonly List<LevelRow> _pendingLevels = new List<LevelRow>();
		private readonly List<OccupancyRow> _pendingOccupancy = new List<OccupancyRow>();
		private readonly List<ClimateSample> _pendingClimate = new List<ClimateSample>();
		/// <summary>
		/// Recording session start (Unix seconds) to the latest end seen for it.
		/// </summary>
		private readonly Dictionary<long, long> _pendingSessions = new Dictionary<long, long>();

		/// <summary>
		/// Three states: null until Open runs, true after a successful open, false after any
		/// database failure.
		/// </summary>
		private bool? _healthy;
		private string _lastError;
		private bool _disposed;
		private DateTime? _lastFlushUtc;

		public DashboardStore(string path, Sellevan.Logging.Abstractions.ILog log)
		{
			_path = path;
			_log = log;
		}

		/// <summary>Null until the first <see cref="Open"/> call.</summary>
		public bool? Healthy
		{
			get { lock (_gate) return _healthy; }
		}

		public string LastError
		{
			get { lock (_gate) return _lastError; }
		}

		public DateTime? LastFlushUtc
		{
			get { lock (_gate) return _lastFlushUtc; }
		}

		/// <summary>Database plus journal, in bytes, for the panel. Null when it cannot be looked up.</summary>
		public long? SizeBytes
		{
			get
			{
				try
				{
					if (!System.IO.File.Exists(_path))
					{
						// Null, not 0: the panel can tell "no file" from "empty file".
						return null;
					}
					long size = new System.IO.FileInfo(_path).Length;
					string journal = _path + "-journal";
					// The rollback journal exists only while a write is in progress, so it is
					// added when present.
					if (System.IO.File.Exists(journal))
					{
						size = size + new System.IO.FileInfo(journal).Length;
					}
					return size;
				}
				catch
				{
					// The file can vanish between the existence check and the length lookup.
					return null;
				}
			}
		}

		// --- lifecycle --------------------------------------------------------

		/// <summary>
		/// Open (creating and migrating as needed) and remember whether it worked.
		/// Always returns without throwing. Runs an integrity check first; a damaged
		/// file leaves the store unhealthy.
		/// </summary>
		public bool Open()
		{
			lock (_gate)
			{
				try
				{
					string folder = System.IO.Path.GetDirectoryName(_path);
					if (!string.IsNullOrEmpty(folder) && !System.IO.Directory.Exists(folder))
					{
						System.IO.Directory.CreateDirectory(folder);
					}

					// Checked before connecting, because connecting can create the file, and
					// afterwards it would always exist.
					bool existed = System.IO.File.Exists(_path);

					using (var cnn = Connect())
					{
						string integrity = Convert.ToString(Sql.Scalar(cnn, null, "PRAGMA quick_check"), CultureInfo.InvariantCulture);
						// quick_check answers the single row "ok" on a sound file. Anything else
						// is a list of problems, cut to 200 characters for the error.
						if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
						{
							throw new System.IO.InvalidDataException("PRAGMA quick_check reported: " + Shorten(integrity));
						}

						int from = Migrate(cnn);
						Info("Dashboard database " + (existed ? "opened" : "created") + " at " + _path +
								" (schema v" + SchemaVersion + (from == SchemaVersion ? "" : ", migrated from v" + from) + ").");
					}

					// Healthy only after the check and every migration have succeeded.
					_healthy = true;
					_lastError = null;
					return true;
				}
				catch (Exception ex)
				{
					GoUnhealthy("open", ex);
					return false;
				}
			}
		}

		private int Migrate(SqliteConnection cnn)
		{
			Sql.Execute(cnn, null, "CREATE TABLE IF NOT EXISTS schema_version (version INTEGER NOT NULL)");

			int current = Convert.ToInt32(Sql.Scalar(cnn, null, "SELECT MAX(version) FROM schema_version") ?? 0, CultureInfo.InvariantCulture);
			if (current > SchemaVersion)
			{
				Warn("The dashboard database is schema v" + current + ", newer than this driver's v" + SchemaVersion + ". Continuing with the tables it has.");
				return current;
			}

			// One transaction per version, each ending with the single schema_version row being
			// replaced. A failure part way keeps every earlier version committed, and the next
			// Open resumes at the first version that did not commit.
			for (int version = current + 1; version <= SchemaVersion; version++)
			{
				using (var transaction = cnn.BeginTransaction())
				{
					foreach (var statement in Migrations[version - 1])
					{
						Sql.Execute(cnn, transaction, statement);
					}
					Sql.Execute(cnn, transaction, "DELETE FROM schema_version");
					Sql.Execute(cnn, transaction, "INSERT INTO schema_version (version) VALUES (@v)", Sql.Args("@v", version));
					transaction.Commit();
				}
			}

			// This is the version found before migrating, which Open reports as "migrated from".
			return current;
		}

		// --- the engine's side of the store ----------------------------------

		/// <summary>
		/// Queue one sample. Never touches SQL, and never blocks for long: unhealthy,
		/// it goes into the in-memory tail instead; over the cap, it is dropped.
		/// Safe from any thread.
		/// </summary>
		public void EnqueueSample(SystemSample sample)
		{
			if (sample == null) return;

			lock (_gate)
			{
				if (_disposed)
				{
					return;
				}

				// Only an explicit true counts as healthy. Before Open has run (null) and after a
				// failure (false), samples go to the RAM tail rather than the queue.
				if (_healthy == true)
				{
					// Past the cap stop accumulating rather than growing without limit.
					if (_pendingSamples.Count < PendingCap)
					{
						_pendingSamples.Add(sample);
					}
				}
				else
				{
					RememberInMemory(sample);
				}
			}
		}

		/// <summary>Queue one alert row. Upserted on (id, raised_utc) at flush.</summary>
		public void EnqueueAlert(Alert alert)
		{
			if (alert == null || string.IsNullOrEmpty(alert.Id) || string.IsNullOrEmpty(alert.RaisedUtc))
			{
				return;
			}

			lock (_gate)
			{
				if (_disposed || _healthy != true)
				{
					return;
				}

				string key = alert.Id + "|" + alert.RaisedUtc;
				// The order slot is fixed by the first enqueue of an (id, raised) pair. Later
				// enqueues of the same pair replace the content but keep the slot and do not count
				// against the cap.
				if (!_pendingAlerts.ContainsKey(key))
				{
					if (_pendingAlertOrder.Count >= PendingCap)
					{
						return; // same reasoning as samples, and at the same cap
					}
					_pendingAlertOrder.Add(key);
				}
				// The result of Copy is queued rather than the caller's instance.
				_pendingAlerts[key] = alert.Copy();
			}
		}

		/// <summary>Rows computed and waiting.</summary>
		public int PendingCount
		{
			get { lock (_gate) return _pendingSamples.Count + _pendingAlertOrder.Count + PendingEnergyCount; }
		}

		/// <summary>
		/// Write everything queued in one transaction. Returns the rows written.
		/// A failed flush keeps the samples in RAM and leaves the store unhealthy.
		/// </summary>
		public int Flush(DateTime nowUtc)
		{
			lock (_gate)
			{
				if (_healthy != true)
				{
					return 0;
				}
				// An empty queue still counts as a flush for LastFlushUtc, so the panel's "last
				// flush" advances while there is nothing to write.
				if (_pendingSamples.Count == 0 && _pendingAlertOrder.Count == 0 && PendingEnergyCount == 0)
				{
					_lastFlushUtc = nowUtc;
					return 0;
				}

				try
				{
					int wrote = 0;
					using (var cnn = Connect())
					using (var transaction = cnn.BeginTransaction())
					{
						foreach (var sample in _pendingSamples)
						{
							wrote = wrote + Sql.Execute(cnn, transaction,
								"INSERT INTO system_samples (utc, cpu, memory) VALUES (@utc, @cpu, @memory)",
								Sql.Args("@utc", UnixSeconds(sample.Utc), "@cpu", sample.CpuPercent, "@memory", sample.MemoryPercent));
						}

						foreach (var id in _pendingAlertOrder)
						{
							Alert alert = _pendingAlerts[id];
							wrote = wrote + Sql.Execute(cnn, transaction,
								@"INSERT OR REPLACE INTO alerts
									(id, raised_utc, rule_id, severity, title, detail, entity_kind, entity_id, entity_name, room_name,
									 cleared_utc, snoozed_until_utc, dismissed_utc)
								  VALUES
									(@id, @raised, @rule, @severity, @title, @detail, @kind, @entityId, @entityName, @room,
									 @cleared, @snoozed, @dismissed)",
								Sql.Args(
									"@id", alert.Id,
									"@raised", alert.RaisedUtc,
									"@rule", alert.RuleId,
									"@severity", alert.Severity ?? "Warning",
									"@title", alert.Title,
									"@detail", alert.Detail,
									"@kind", alert.EntityKind,
									"@entityId", alert.EntityId,
									"@entityName", alert.EntityName,
									"@room", alert.RoomName,
									"@cleared", alert.ClearedUtc,
									"@snoozed", alert.SnoozedUntilUtc,
									"@dismissed", alert.DismissedUtc));
						}

						wrote = wrote + FlushEnergy(cnn, transaction);

						transaction.Commit();
					}

					_pendingSamples.Clear();
					_pendingAlerts.Clear();
					_pendingAlertOrder.Clear();
					ClearPendingEnergy();
					_lastFlushUtc = nowUtc;
					return wrote;
				}
				catch (Exception ex)
				{
					// Keep the samples: the RAM history still serves the page.
					foreach (var sample in _pendingSamples)
					{
						RememberInMemory(sample);
					}
					_pendingSamples.Clear();
					_pendingAlerts.Clear();
					_pendingAlertOrder.Clear();
					ClearPendingEnergy();
					GoUnhealthy("write", ex);
					return 0;
				}
			}
		}

		// --- settings ---------------------------------------------------------

		public bool SaveSetting(string key, string value, DateTime nowUtc)
		{
			lock (_gate)
			{
				if (_healthy != true || _disposed)
				{
					return false;
				}

				try
				{
					using (var cnn = Connect())
					{
						Sql.Execute(cnn, null,
							"INSERT OR REPLACE INTO settings (key, value, updated_utc) VALUES (@key, @value, @updated)",
							Sql.Args("@key", key, "@value", value, "@updated", IsoUtc.Format(nowUtc)));
					}
					return true;
				}
				catch (Exception ex)
				{
					GoUnhealthy("save a setting", ex);
					return false;
				}
			}
		}

		/// <summary>Raw stored value, or null when absent or unreadable. The caller validates.</summary>
		public string LoadSetting(string key)
		{
			lock (_gate)
			{
				if (_healthy != true)
				{
					return null;
				}

				try
				{
					using (var cnn = Connect())
					{
						return Sql.Scalar(cnn, null, "SELECT value FROM settings WHERE key = @key", Sql.Args("@key", key)) as string;
					}
				}
				catch (Exception ex)
				{
					GoUnhealthy("read a setting", ex);
					return null;
				}
			}
		}

		// --- alert log --------------------------------------------------------

		/// <summary>Newest first, raised. The panel's history view.</summary>
		public List<Alert> LoadAlerts(int limit)
		{
			var alerts = new List<Alert>();

			lock (_gate)
			{
				if (_healthy != true)
				{
					return alerts;
				}

				try
				{
					using (var cnn = Connect())
					{
						// raised_utc sorts correctly as text because it is fixed-width ISO. In
						// SQLite a negative limit returns every row.
						Sql.Query(cnn,
							@"SELECT id, raised_utc, rule_id, severity, title, detail, entity_kind, entity_id, entity_name, room_name,
									 cleared_utc, snoozed_until_utc, dismissed_utc
							  FROM alerts ORDER BY raised_utc DESC LIMIT @limit",
							Sql.Args("@limit", limit),
							row => alerts.Add(new Alert
							{
								Id = Sql.NullableString(row, 0),
								RaisedUtc = Sql.NullableString(row, 1),
								RuleId = Sql.NullableString(row, 2),
								Severity = Sql.NullableString(row, 3),
								Title = Sql.NullableString(row, 4),
								Detail = Sql.NullableString(row, 5),
								EntityKind = Sql.NullableString(row, 6),
								EntityId = Sql.NullableInt(row, 7),
								EntityName = Sql.NullableString(row, 8),
								RoomName = Sql.NullableString(row, 9),
								ClearedUtc = Sql.NullableString(row, 10),
								SnoozedUntilUtc = Sql.NullableString(row, 11),
								DismissedUtc = Sql.NullableString(row, 12)
							}));
					}
				}
				catch (Exception ex)
				{
					GoUnhealthy("read the alert log", ex);
					alerts.Clear();
				}
			}

			return alerts;
		}

		// --- system history: load and measure ---------------------------------

		/// <summary>
		/// Oldest first, from strictly after <paramref name="fromUtc"/>: the file's rows plus whatever is still
		/// queued, merged. The fallback when the file is unhealthy is the RAM tail.
		/// </summary>
		public List<SystemSample> LoadSamples(DateTime fromUtc)
		{
			lock (_gate)
			{
				var samples = new List<SystemSample>();
				if (_healthy == true)
				{
					try
					{
						using (var cnn = Connect())
						{
							Sql.Query(cnn,
								"SELECT utc, cpu, memory FROM system_samples WHERE utc > @from ORDER BY utc",
								Sql.Args("@from", UnixSeconds(fromUtc)),
								row => samples.Add(new SystemSample(
									FromUnixSeconds(Convert.ToInt64(row.GetValue(0), CultureInfo.InvariantCulture)),
									Sql.NullableDouble(row, 1),
									Sql.NullableDouble(row, 2))));
						}

						// Queued samples are merged so the page shows readings that have not been
						// flushed yet. The final OrderBy restores time order across both sources.
						samples.AddRange(_pendingSamples.Where(s => s.Utc > fromUtc));
					}
					catch (Exception ex)
					{
						GoUnhealthy("read system samples", ex);
						samples.Clear();
					}
				}

				// This check is deliberately not an else. A failed read above flips the store
				// unhealthy, so the same call falls back to the RAM tail instead of returning
				// nothing.
				if (_healthy != true)
				{
					samples.AddRange(_memorySamples.Where(s => s.Utc > fromUtc));
				}

				return samples.OrderBy(s => s.Utc).ToList();
			}
		}

		// --- maintenance ------------------------------------------------------

		/// <summary>
		/// One pass over the tables. Deliberately in this order: roll up the finished
		/// hours first, then delete -- so no hour is deleted before it is rolled up.
		///
		/// <para>Settings are never deleted here.</para>
		/// </summary>
		public void RunMaintenance(DateTime nowUtc)
		{
			lock (_gate)
			{
				if (_healthy != true || _disposed)
				{
					return;
				}

				try
				{
					long currentHour = UnixSeconds(SystemHistoryBuilder.HourStart(nowUtc));
					long rawCutoff = UnixSeconds(RetentionPolicy.RawSystemSamplesDeleteBefore(nowUtc));

					int rolledUp;
					int deletedSamples;
					int deletedHourly;
					int deletedAlerts;

					using (var cnn = Connect())
					using (var transaction = cnn.BeginTransaction())
					{
						// Re-roll the last rolled hour out of the raw rows too. Idempotent, and
						// it picks up samples that arrived after the previous pass.
						object last = Sql.Scalar(cnn, transaction, "SELECT MAX(hour_utc) FROM system_hourly");
						// The last rolled hour is recomputed again, because the lower bound is
						// inclusive, so samples that landed in it after the previous pass are
						// picked up. With nothing rolled yet it starts at the raw cutoff, since
						// anything older is deleted in the same transaction anyway.
						long recomputeFrom = last == null ? rawCutoff : Convert.ToInt64(last, CultureInfo.InvariantCulture);

						var raw = new List<SystemSample>();
						using (var command = new SqliteCommand(
							"SELECT utc, cpu, memory FROM system_samples WHERE utc >= @from AND utc < @to",
							cnn, transaction))
						{
							command.Parameters.AddWithValue("@from", recomputeFrom);
							// The upper bound is the start of the current hour, so the hour still
							// in progress is never rolled. For a run at 14:25 it rolls up to
							// 13:59:59 and 14:00 waits for a later pass.
							command.Parameters.AddWithValue("@to", currentHour);
							using (var reader = command.ExecuteReader())
							{
								while (reader.Read())
								{
									raw.Add(new SystemSample(
										FromUnixSeconds(Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture)),
										Sql.NullableDouble(reader, 1),
										Sql.NullableDouble(reader, 2)));
								}
							}
						}

						List<SystemPoint> hourly = SystemHistoryBuilder.BucketHourly(raw);
						foreach (var point in hourly)
						{
							Sql.Execute(cnn, transaction,
								@"INSERT OR REPLACE INTO system_hourly (hour_utc, cpu_avg, cpu_max, memory_avg, memory_max)
								  VALUES (@hour, @cpuAvg, @cpuMax, @memAvg, @memMax)",
								Sql.Args(
									"@hour", UnixSeconds(IsoUtc.Parse(point.Utc).Value),
									"@cpuAvg", point.CpuAvg,
									"@cpuMax", point.CpuMax,
									"@memAvg", point.MemoryAvg,
									"@memMax", point.MemoryMax));
						}
						rolledUp = hourly.Count;

						// The deletes run after the rollup in the same transaction. If any step
						// fails, nothing is deleted and nothing is half rolled up.
						deletedSamples = Sql.Execute(cnn, transaction,
							"DELETE FROM system_samples WHERE utc < @cutoff", Sql.Args("@cutoff", rawCutoff));
						deletedHourly = Sql.Execute(cnn, transaction,
							"DELETE FROM system_hourly WHERE hour_utc < @cutoff",
							Sql.Args("@cutoff", UnixSeconds(RetentionPolicy.HourlySystemRollupsDeleteBefore(nowUtc))));
						// Only cleared alerts expire, so an alert still open is kept however old
						// it is. The cutoff is compared as ISO text, which relies on the
						// fixed-width format.
						deletedAlerts = Sql.Execute(cnn, transaction,
							"DELETE FROM alerts WHERE cleared_utc IS NOT NULL AND raised_utc < @cutoff",
							Sql.Args("@cutoff", IsoUtc.Format(RetentionPolicy.AlertsDeleteBefore(nowUtc))));

						transaction.Commit();
					}

					if (deletedSamples + deletedHourly + deletedAlerts > 0 || rolledUp > 0)
					{
						Info("Database maintenance: rolled up " + rolledUp + " hour(s); deleted " +
								deletedSamples + " sample(s), " + deletedHourly + " hourly row(s), " + deletedAlerts + " alert(s).");
					}
				}
				catch (Exception ex)
				{
					GoUnhealthy("run maintenance", ex);
				}
			}
		}

		// --- helpers ----------------------------------------------------------

		private SqliteConnection Connect()
		{
			var cnn = new SqliteConnection(Sql.ConnectionString(_path));
			cnn.Open();
			return cnn;
		}

		private void RememberInMemory(SystemSample sample)
		{
			_memorySamples.AddLast(sample);
			// Oldest samples drop first, so the tail holds the most recent MemorySampleCap
			// readings.
			while (_memorySamples.Count > MemorySampleCap)
			{
				_memorySamples.RemoveFirst();
			}
		}

		/// <summary>Called under the gate. One log line, on the transition only.</summary>
		private void GoUnhealthy(string what, Exception exception)
		{
			string message = "Could not " + what + ": " + exception.GetBaseException().Message;
			// True for both the healthy and the not-yet-opened state. The error line is therefore
			// logged once per drop into unhealthy, while LastError still tracks the most recent
			// failure.
			bool wasUnknown = _healthy != false;

			_healthy = false;
			_lastError = message;

			if (wasUnknown && _log != null)
			{
				try
				{
					_log.Event(Sellevan.Logging.Abstractions.LogEventLevel.Error,
						"Dashboard database unavailable, running WITHOUT persistence. Path={Path} Error={Error}",
						_path, message);
				}
				catch
				{
					// The driver must carry on regardless.
				}
			}
		}

		private void Info(string message)
		{
			if (_log == null) return;
			try { _log.Event(Sellevan.Logging.Abstractions.LogEventLevel.Information, "{Message}", message); } catch { }
		}

		private void Warn(string message)
		{
			if (_log == null) return;
			try { _log.Event(Sellevan.Logging.Abstractions.LogEventLevel.Warning, "{Message}", message); } catch { }
		}

		private static string Shorten(string text)
		{
			if (string.IsNullOrEmpty(text)) return "(nothing)";
			return text.Length <= 200 ? text : text.Substring(0, 200) + "...";
		}

		internal static long UnixSeconds(DateTime utc)
		{
			// The cast truncates toward zero, dropping fractions of a second. For example,
			// 00:01:30.7 UTC on 1970-01-01 becomes 90.
			return (long)(IsoUtc.ToUtc(utc) - Epoch).TotalSeconds;
		}

		internal static DateTime FromUnixSeconds(long seconds)
		{
			return Epoch.AddSeconds(seconds);
		}

		public void Dispose()
		{
			lock (_gate)
			{
				// Only blocks further queuing and writes. Connections are opened per call, so no
				// connection is held here to release.
				_disposed = true;
			}
		}

		// ======================================================================
		// Branding logo (version 2)
		//
		// One row: the installation logo. The version string is an opaque token
		// that lets a client see a change without transferring the image.
		// ======================================================================

		/// <summary>
		/// Replace the stored logo wholesale.
		/// Returns false when the database is not available (this method, like the
		/// rest of the class, never throws); the caller keeps its previous copy.
		/// </summary>
		public bool SaveLogo(string mimeType, byte[] bytes, string version, DateTime nowUtc)
		{
			lock (_gate)
			{
				if (_healthy != true || _disposed)
				{
					return false;
				}
				try
				{
					using (var cnn = Connect())
					{
						Sql.Execute(cnn, null,
							"INSERT OR REPLACE INTO branding_logo (id, mime, data, version, updated_utc) VALUES (1, @mime, @data, @version, @updated)",
							Sql.Args(
								"@mime", mimeType,
								"@data", bytes,
								"@version", version,
								"@updated", IsoUtc.Format(nowUtc)));
					}
					return true;
				}
				catch (Exception ex)
				{
					GoUnhealthy("save the logo", ex);
					return false;
				}
			}
		}

		public bool DeleteLogo()
		{
			lock (_gate)
			{
				if (_healthy != true || _disposed)
				{
					return false;
				}
				try
				{
					using (var cnn = Connect())
					{
						Sql.Execute(cnn, null, "DELETE FROM branding_logo");
					}
					return true;
				}
				catch (Exception ex)
				{
					GoUnhealthy("delete the logo", ex);
					return false;
				}
			}
		}

		/// <summary>
		/// Load the stored logo. Null when nothing is stored, the bytes are empty, or
		/// the database is not available.
		/// </summary>
		public StoredLogo LoadLogo()
		{
			lock (_gate)
			{
				if (_healthy != true)
				{
					return null;
				}
				try
				{
					StoredLogo logo = null;
					using (var cnn = Connect())
					{
						Sql.Query(cnn, "SELECT mime, data, version FROM branding_logo WHERE id = 1", null, row =>
						{
							logo = new StoredLogo
							{
								MimeType = Sql.NullableString(row, 0),
								Bytes = row.IsDBNull(1) ? null : (byte[])row.GetValue(1),
								Version = Sql.NullableString(row, 2)
							};
						});
					}
					// A stored row with empty bytes is reported as no logo at all.
					if (logo == null || logo.Bytes == null || logo.Bytes.Length == 0)
					{
						return null;
					}
					return logo;
				}
				catch (Exception ex)
				{
					GoUnhealthy("read the logo", ex);
					return null;
				}
			}
		}

		// ======================================================================
		// Energy history
		//
		// Raw levels, occupancy changes, climate samples and recording sessions,
		// with hourly and daily energy rollups per load.
		// ======================================================================

		/// <summary>
		/// Queue what the recorder produced this pass. Never touches SQL and never
		/// blocks for long -- the same rule the samples follow. Capped like the
		/// samples: past the cap a backlog loses the newest rows rather than eating
		/// the heap while the database cannot be written.
		/// </summary>
		public void EnqueueEnergy(RecorderOutput output, IEnumerable<ClimateSample> climate)
		{
			lock (_gate)
			{
				if (_disposed || _healthy != true)
				{
					return;
				}

				if (output != null)
				{
					AddCapped(_pendingLevels, output.Levels);
					AddCapped(_pendingOccupancy, output.Occupancy);

					// Closed is the session that ended this pass, Session the one still running;
					// either may be null.
					foreach (RecordingSession session in new[] { output.Closed, output.Session })
					{
						if (session == null) continue;
						long start = UnixSeconds(session.StartUtc);
						long end = UnixSeconds(session.EndUtc);
						long previous;
						// Sessions are keyed by their start second and keep only the latest end.
						// Both the closed and the running session can be enqueued on every pass,
						// and repeated passes just extend the same entry.
						if (!_pendingSessions.TryGetValue(start, out previous) || end > previous)
						{
							_pendingSessions[start] = end;
						}
					}
				}

				if (climate != null)
				{
					AddCapped(_pendingClimate, climate);
				}
			}
		}

		private static void AddCapped<T>(List<T> list, IEnumerable<T> items)
		{
			foreach (var item in items)
			{
				// Once the cap is reached, the rest of this batch is dropped, so a backlog loses
				// its newest rows.
				if (list.Count >= PendingCap)
				{
					return;
				}
				list.Add(item);
			}
		}

		/// <summary>
		/// Read only under the gate; the callers hold it.
		/// </summary>
		private int PendingEnergyCount
		{
			get { return _pendingLevels.Count + _pendingOccupancy.Count + _pendingClimate.Count + _pendingSessions.Count; }
		}

		/// <summary>Called inside <see cref="Flush"/>'s transaction.</summary>
		private int FlushEnergy(SqliteConnection cnn, SqliteTransaction transaction)
		{
			int wrote = 0;

			foreach (var row in _pendingLevels)
			{
				wrote += Sql.Execute(cnn, transaction,
					"INSERT INTO energy_levels (utc, load_id, level) VALUES (@utc, @load, @level)",
					Sql.Args("@utc", UnixSeconds(row.Utc), "@load", row.LoadId, "@level", row.Level));
			}

			foreach (var row in _pendingOccupancy)
			{
				wrote += Sql.Execute(cnn, transaction,
					"INSERT INTO occupancy_changes (utc, sensor_id, room_id, presence) VALUES (@utc, @sensor, @room, @presence)",
					Sql.Args("@utc", UnixSeconds(row.Utc), "@sensor", row.SensorId, "@room", row.RoomId, "@presence", row.Presence));
			}

			foreach (var row in _pendingClimate)
			{
				wrote += Sql.Execute(cnn, transaction,
					"INSERT INTO climate_samples (utc, thermostat_id, temperature, setpoint, mode) VALUES (@utc, @id, @t, @s, @mode)",
					Sql.Args("@utc", UnixSeconds(row.Utc), "@id", row.ThermostatId, "@t", row.Temperature, "@s", row.Setpoint, "@mode", row.Mode));
			}

			foreach (var pair in _pendingSessions)
			{
				var args = Sql.Args("@start", pair.Key, "@end", pair.Value);
				// Insert first, then stretch the end. The UPDATE only ever moves end_utc forward,
				// so an older queued copy never shortens a stored session. Only the insert is
				// counted: extending a stored span from 100 to 160 adds 0 to the rows written.
				wrote += Sql.Execute(cnn, transaction, "INSERT OR IGNORE INTO recording_sessions (start_utc, end_utc) VALUES (@start, @end)", args);
				Sql.Execute(cnn, transaction, "UPDATE recording_sessions SET end_utc = @end WHERE start_utc = @start AND end_utc < @end", args);
			}

			return wrote;
		}

		private void ClearPendingEnergy()
		{
			_pendingLevels.Clear();
			_pendingOccupancy.Clear();
			_pendingClimate.Clear();
			_pendingSessions.Clear();
		}

		public List<LevelRow> LoadLevels(DateTime fromUtc, DateTime toUtc)
		{
			var rows = Read("energy levels",
				"SELECT utc, load_id, level FROM energy_levels WHERE utc >= @from AND utc < @to ORDER BY utc",
				fromUtc, toUtc,
				r => new LevelRow(Time(r, 0), Convert.ToInt32(r.GetValue(1), CultureInfo.InvariantCulture), Sql.NullableInt(r, 2)));

			// Queued rows are appended after the file's rows without re-sorting, so only the
			// stored part is in time order.
			lock (_gate)
			{
				rows.AddRange(_pendingLevels.Where(r => r.Utc >= fromUtc && r.Utc < toUtc));
			}
			return rows;
		}

		public List<OccupancyRow> LoadOccupancy(DateTime fromUtc, DateTime toUtc)
		{
			var rows = Read("occupancy changes",
				"SELECT utc, sensor_id, room_id, presence FROM occupancy_changes WHERE utc >= @from AND utc < @to ORDER BY utc",
				fromUtc, toUtc,
				r => new OccupancyRow(Time(r, 0), Convert.ToInt32(r.GetValue(1), CultureInfo.InvariantCulture), Convert.ToInt32(r.GetValue(2), CultureInfo.InvariantCulture), Sql.NullableString(r, 3)));

			lock (_gate)
			{
				rows.AddRange(_pendingOccupancy.Where(r => r.Utc >= fromUtc && r.Utc < toUtc));
			}
			return rows;
		}

		public List<ClimateSample> LoadClimate(DateTime fromUtc, DateTime toUtc)
		{
			var rows = Read("climate samples",
				"SELECT utc, thermostat_id, temperature, setpoint, mode FROM climate_samples WHERE utc >= @from AND utc < @to ORDER BY utc",
				fromUtc, toUtc,
				r => new ClimateSample(Time(r, 0), Convert.ToInt32(r.GetValue(1), CultureInfo.InvariantCulture), Sql.NullableDouble(r, 2), Sql.NullableDouble(r, 3), Sql.NullableString(r, 4)));

			lock (_gate)
			{
				rows.AddRange(_pendingClimate.Where(r => r.Utc >= fromUtc && r.Utc < toUtc));
			}
			return rows;
		}

		/// <summary>Stored spans overlapping the range, plus the ones still queued in memory -- each with its latest end.</summary>
		public List<RecordingSession> LoadSessions(DateTime fromUtc, DateTime toUtc)
		{
			var merged = new Dictionary<long, long>();

			foreach (var row in Read("recording sessions",
				"SELECT start_utc, end_utc FROM recording_sessions WHERE end_utc >= @from AND start_utc <= @to",
				fromUtc, toUtc,
				r => new KeyValuePair<long, long>(Convert.ToInt64(r.GetValue(0), CultureInfo.InvariantCulture), Convert.ToInt64(r.GetValue(1), CultureInfo.InvariantCulture))))
			{
				merged[row.Key] = row.Value;
			}

			lock (_gate)
			{
				foreach (var pending in _pendingSessions)
				{
					long stored;
					if (!merged.TryGetValue(pending.Key, out stored) || pending.Value > stored)
					{
						merged[pending.Key] = pending.Value;
					}
				}
			}

			long from = UnixSeconds(fromUtc);
			long to = UnixSeconds(toUtc);
			// Queued spans are merged without a range filter, so the overlap test is applied again
			// here. Both ends are inclusive: a span ending exactly at fromUtc is returned.
			return merged
				.Where(p => p.Value >= from && p.Key <= to)
				.OrderBy(p => p.Key)
				.Select(p => new RecordingSession(FromUnixSeconds(p.Key), FromUnixSeconds(p.Value)))
				.ToList();
		}

		// --- rollups ----------------------------------------------------------

		public List<LoadPeriodEnergy> LoadHourlyEnergy(DateTime fromUtc, DateTime toUtc)
		{
			return Read("hourly energy",
				"SELECT hour_utc, load_id, wh, on_seconds FROM energy_hourly WHERE hour_utc >= @from AND hour_utc < @to",
				fromUtc, toUtc,
				r => new LoadPeriodEnergy(Time(r, 0), Convert.ToInt32(r.GetValue(1), CultureInfo.InvariantCulture), Convert.ToDouble(r.GetValue(2), CultureInfo.InvariantCulture), Convert.ToDouble(r.GetValue(3), CultureInfo.InvariantCulture)));
		}

		public DateTime? LastRolledHour()
		{
			object value = ScalarOrNull("SELECT MAX(hour_utc) FROM energy_hourly");
			return value == null ? (DateTime?)null : FromUnixSeconds(Convert.ToInt64(value, CultureInfo.InvariantCulture));
		}

		public DateTime? EarliestLevel()
		{
			object value = ScalarOrNull("SELECT MIN(utc) FROM energy_levels");
			return value == null ? (DateTime?)null : FromUnixSeconds(Convert.ToInt64(value, CultureInfo.InvariantCulture));
		}

		public DateTime? LastRolledDay()
		{
			var day = ScalarOrNull("SELECT MAX(day) FROM energy_daily") as string;
			DateTime parsed;
			// The day is a local date, so the parsed value has an unspecified kind, not UTC. Text
			// that does not parse yields null.
			return day != null && DateTime.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) ? parsed : (DateTime?)null;
		}

		/// <summary>
		/// Replace the per-load hourly rows in <c>[from, to)</c>: delete the range,
		/// then insert the given rows, in one transaction.
		/// </summary>
		public bool ReplaceHourlyEnergy(DateTime fromUtc, DateTime toUtc, IEnumerable<LoadPeriodEnergy> rows)
		{
			return Write("roll up hourly energy", (cnn, transaction) =>
			{
				// The whole range is cleared first, so a load absent from the new rows loses its
				// stale hourly row. INSERT OR REPLACE lets a repeated (hour, load) in rows
				// overwrite the earlier one.
				Sql.Execute(cnn, transaction,
					"DELETE FROM energy_hourly WHERE hour_utc >= @from AND hour_utc < @to",
					Sql.Args("@from", UnixSeconds(fromUtc), "@to", UnixSeconds(toUtc)));

				foreach (var row in rows)
				{
					Sql.Execute(cnn, transaction,
						"INSERT OR REPLACE INTO energy_hourly (hour_utc, load_id, wh, on_seconds) VALUES (@hour, @load, @wh, @on)",
						Sql.Args("@hour", UnixSeconds(row.StartUtc), "@load", row.LoadId, "@wh", row.WattHours, "@on", row.OnSeconds));
				}
			});
		}

		public bool UpsertDailyEnergy(IEnumerable<Tuple<DateTime, LoadPeriodEnergy>> rows)
		{
			return Write("roll up daily energy", (cnn, transaction) =>
			{
				foreach (var pair in rows)
				{
					var row = pair.Item2;
					Sql.Execute(cnn, transaction,
						"INSERT OR REPLACE INTO energy_daily (day, load_id, wh, on_seconds) VALUES (@day, @load, @wh, @on)",
						Sql.Args("@day", pair.Item1.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "@load", row.LoadId, "@wh", row.WattHours, "@on", row.OnSeconds));
				}
			});
		}

		/// <summary>The retention job for the energy tables. Returns the rows deleted, 0 when the
		/// transaction was rolled back.</summary>
		public int DeleteExpiredEnergy(DateTime nowUtc)
		{
			int deleted = 0;
			bool committed = Write("apply energy retention", (cnn, transaction) =>
			{
				// Each table has its own retention window. energy_daily is not touched here.
				deleted += Sql.Execute(cnn, transaction, "DELETE FROM energy_levels WHERE utc < @cutoff",
					Sql.Args("@cutoff", UnixSeconds(nowUtc - EnergyRetention.RawLevels)));
				deleted += Sql.Execute(cnn, transaction, "DELETE FROM occupancy_changes WHERE utc < @cutoff",
					Sql.Args("@cutoff", UnixSeconds(nowUtc - EnergyRetention.RawOccupancyAndClimate)));
				deleted += Sql.Execute(cnn, transaction, "DELETE FROM climate_samples WHERE utc < @cutoff",
					Sql.Args("@cutoff", UnixSeconds(nowUtc - EnergyRetention.RawOccupancyAndClimate)));
				deleted += Sql.Execute(cnn, transaction, "DELETE FROM energy_hourly WHERE hour_utc < @cutoff",
					Sql.Args("@cutoff", UnixSeconds(nowUtc - EnergyRetention.Hourly)));
				// Sessions expire by their end, so a long session is kept while its end is recent.
				deleted += Sql.Execute(cnn, transaction, "DELETE FROM recording_sessions WHERE end_utc < @cutoff",
					Sql.Args("@cutoff", UnixSeconds(nowUtc - EnergyRetention.Sessions)));
			});
			return committed ? deleted : 0;
		}

		private List<T> Read<T>(string what, string sql, DateTime fromUtc, DateTime toUtc, Func<IDataRecord, T> map)
		{
			var rows = new List<T>();
			lock (_gate)
			{
				if (_healthy != true)
				{
					return rows;
				}

				try
				{
					using (var cnn = Connect())
					{
						Sql.Query(cnn, sql, Sql.Args("@from", UnixSeconds(fromUtc), "@to", UnixSeconds(toUtc)), r => rows.Add(map(r)));
					}
				}
				catch (Exception ex)
				{
					GoUnhealthy("read " + what, ex);
					rows.Clear();
				}
			}
			return rows;
		}

		private object ScalarOrNull(string sql)
		{
			lock (_gate)
			{
				if (_healthy != true)
				{
					return null;
				}

				try
				{
					using (var cnn = Connect())
					{
						return Sql.Scalar(cnn, null, sql);
					}
				}
				catch (Exception ex)
				{
					GoUnhealthy("read the energy tables", ex);
					return null;
				}
			}
		}

		private bool Write(string what, Action<SqliteConnection, SqliteTransaction> body)
		{
			lock (_gate)
			{
				if (_healthy != true || _disposed)
				{
					return false;
				}

				try
				{
					using (var cnn = Connect())
					using (var transaction = cnn.BeginTransaction())
					{
						// An exception skips Commit, and disposing the uncommitted transaction
						// rolls back everything body did.
						body(cnn, transaction);
						transaction.Commit();
					}
					return true;
				}
				catch (Exception ex)
				{
					GoUnhealthy(what, ex);
					return false;
				}
			}
		}

		private static DateTime Time(IDataRecord row, int ordinal)
		{
			return FromUnixSeconds(Convert.ToInt64(row.GetValue(ordinal), CultureInfo.InvariantCulture));
		}

		/// <summary>The statements for each version, applied in order. Append only -- never edit a shipped migration.</summary>
		private static readonly string[][] Migrations = new[]
		{
			new[]
			{
				@"CREATE TABLE IF NOT EXISTS system_samples (
					utc        INTEGER NOT NULL,   -- Unix seconds, UTC
					cpu        REAL NULL,
					memory     REAL NULL
				)",
				"CREATE INDEX IF NOT EXISTS ix_system_samples_utc ON system_samples(utc)",
				@"CREATE TABLE IF NOT EXISTS system_hourly (
					hour_utc   INTEGER NOT NULL PRIMARY KEY,   -- Unix seconds of the start of the UTC hour
					cpu_avg    REAL NULL,
					cpu_max    REAL NULL,
					memory_avg REAL NULL,
					memory_max REAL NULL
				)",
				@"CREATE TABLE IF NOT EXISTS alerts (
					id          TEXT NOT NULL,
					raised_utc  TEXT NOT NULL,   -- ISO-8601 UTC; fixed width, so it sorts and compares as text
					rule_id     TEXT NOT NULL,
					severity    TEXT NOT NULL,
					title       TEXT NULL,
					detail      TEXT NULL,
					entity_kind TEXT NULL,
					entity_id   INTEGER NULL,
					entity_name TEXT NULL,
					room_name   TEXT NULL,
					cleared_utc TEXT NULL,
					PRIMARY KEY (id, raised_utc)
				)",
				"CREATE INDEX IF NOT EXISTS ix_alerts_raised ON alerts(raised_utc)",
				@"CREATE TABLE IF NOT EXISTS settings (
					key         TEXT NOT NULL PRIMARY KEY,
					value       TEXT NOT NULL,
					updated_utc TEXT NOT NULL
				)"
			},
			new[]
			{
				@"CREATE TABLE IF NOT EXISTS branding_logo (
					id          INTEGER NOT NULL PRIMARY KEY CHECK (id = 1),
					mime        TEXT NOT NULL,
					data        BLOB NOT NULL,
					version     TEXT NOT NULL,
					updated_utc TEXT NOT NULL
				)"
			},
			new[]
			{
				// The raw reading. Unix seconds; level NULL = unknown from here on.
				@"CREATE TABLE IF NOT EXISTS energy_levels (
					utc     INTEGER NOT NULL,
					load_id INTEGER NOT NULL,
					level   INTEGER NULL         -- 0-65535; NULL = unknown from here (the light vanished)
				)",
				"CREATE INDEX IF NOT EXISTS ix_energy_levels_utc ON energy_levels(utc)",
				@"CREATE TABLE IF NOT EXISTS occupancy_changes (
					utc       INTEGER NOT NULL,
					sensor_id INTEGER NOT NULL,
					room_id   INTEGER NOT NULL,
					presence  TEXT NULL
				)",
				"CREATE INDEX IF NOT EXISTS ix_occupancy_changes_utc ON occupancy_changes(utc)",
				@"CREATE TABLE IF NOT EXISTS climate_samples (
					utc           INTEGER NOT NULL,
					thermostat_id INTEGER NOT NULL,
					temperature   REAL NULL,
					setpoint      REAL NULL,
					mode          TEXT NULL
				)",
				"CREATE INDEX IF NOT EXISTS ix_climate_samples_utc ON climate_samples(utc)",
				@"CREATE TABLE IF NOT EXISTS recording_sessions (
					start_utc INTEGER NOT NULL PRIMARY KEY,
					end_utc   INTEGER NOT NULL
				)",
				// The rollups, per load: hourly and daily.
				@"CREATE TABLE IF NOT EXISTS energy_hourly (
					hour_utc   INTEGER NOT NULL,
					load_id    INTEGER NOT NULL,
					wh         REAL NOT NULL,
					on_seconds REAL NOT NULL,
					PRIMARY KEY (hour_utc, load_id)
				)",
				@"CREATE TABLE IF NOT EXISTS energy_daily (
					day        TEXT NOT NULL,     -- local date, yyyy-MM-dd
					load_id    INTEGER NOT NULL,
					wh         REAL NOT NULL,
					on_seconds REAL NOT NULL,
					PRIMARY KEY (day, load_id)
				)"
			},
			new[]
			{
				// A silenced alert: snoozed until a moment, or dismissed outright. Both nullable.
				"ALTER TABLE alerts ADD COLUMN snoozed_until_utc TEXT NULL",
				"ALTER TABLE alerts ADD COLUMN dismissed_utc TEXT NULL"
			}
		};

		private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
	}
}
