using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.Selvilin.Dashboard.Data;
using Sellevan.Dashboard.Engine.Contract;
using Sellevan.Dashboard.Engine.Energy;
using Sellevan.Logging.Abstractions;
using Newtonsoft.Json;

namespace Sellevan.Selvilin.Dashboard.Runtime
{
    /// <summary>
    /// Energy estimation for the dashboard.
    ///
    /// The estimate comes from what the hub tells it -- lighting (<c>Light.Level</c>) and
    /// blinds and shades (<c>Shade.Position</c>). Neither is a metered reading, and the
    /// numbers say so.
    ///
    /// A reading is a moment and an estimate is a figure, so the two are kept apart
    /// (<see cref="EnergyRecorder"/>): stored levels and sessions are rolled up into hourly
    /// and daily totals.
    /// </summary>
    internal sealed class EnergyService
    {
        /// <summary>The engine's scratch key under which the load table is stored.</summary>
        public const string LoadsKey = "energy-loads";

        private readonly ILog _log;
        private readonly DashboardStore _store;
        private readonly Func<EnergySettings> _settings;

        /// <summary>The household's own clock, from the time zone the processor reports.</summary>
        private readonly LocalTime _clock;

        private readonly object _gate = new object();

        /// <summary>The current reading -- in memory only, by design.</summary>
        private readonly EnergyRecorder _recorder = new EnergyRecorder();

        /// <summary>The committed load table. Starts empty until <see cref="Load"/> runs.</summary>
        private EnergyCatalogue _catalogue = new EnergyCatalogue(null);

        /// <summary>Failures already reported, by what failed.</summary>
        private readonly HashSet<string> _reported = new HashSet<string>(StringComparer.Ordinal);

        public EnergyService(ILog log, DashboardStore store, Func<EnergySettings> settings, TimeZoneInfo zone)
        {
            _log = log;
            _store = store;
            // A missing settings source falls back to default settings on every read, so
            // `_settings()` always has a function to call.
            _settings = settings ?? (() => new EnergySettings());
            // With no zone given, household time is the processor's own local zone.
            _clock = new LocalTime(zone ?? TimeZoneInfo.Local);
        }

        /// <summary>Household (processor-local) calendar time, for summaries and the report.</summary>
        public LocalTime Clock => _clock;

        /// <summary>Restores the committed load table.</summary>
        public void Load()
        {
            try
            {
                var json = _store.LoadSetting(LoadsKey);
                // With no stored table, the document is null and the catalogue starts empty, the
                // same as the field's starting value.
                EnergyCatalogueDocument document = string.IsNullOrEmpty(json)
                    ? null
                    : JsonConvert.DeserializeObject<EnergyCatalogueDocument>(json);

                // Parsing happens outside the gate. Only the swap is taken under it, so polling
                // threads wait no longer than the assignment.
                lock (_gate)
                {
                    _catalogue = new EnergyCatalogue(document);
                }

                Info("Energy load table: " + (document == null ? "none stored yet" : document.Loads.Count + " load(s)") + ".");
            }
            catch (Exception exception)
            {
                // On failure the previous catalogue stays in place. At startup that is the empty
                // one.
                Fail("load the energy load table (starting a new one)", exception);
            }
        }

        /// <summary>
        /// One fast poll applied: the table grows to the lights and blinds the hub reports,
        /// then the reading moves on and anything worth keeping is queued for writing.
        /// </summary>
        public void OnFastGroup(HouseSnapshot house, bool apiReachable, DateTime nowUtc)
        {
            try
            {
                RecorderOutput output;
                bool changed = false;

                lock (_gate)
                {
                    // The table only learns from a reachable hub with a snapshot. The recorder
                    // below still observes every poll, including unreachable ones and a null
                    // house.
                    if (apiReachable && house != null)
                    {
                        changed = _catalogue.Observe(house.Lights, house.Rooms, _settings(), nowUtc);
                    }

                    output = _recorder.Observe(nowUtc, house, apiReachable);
                }

                // The gate is released before anything is handed to the store. `SaveCatalogue`
                // takes it again to serialise and write, so copies reach the store in order.
                if (changed) SaveCatalogue();
                if (!output.IsEmpty) _store.EnqueueEnergy(output, null);
            }
            catch (Exception exception)
            {
                Fail("record energy", exception);
            }
        }

        /// <summary>One medium poll applied, for climate detail alone.</summary>
        public void OnMediumGroup(HouseSnapshot house, bool apiReachable, DateTime nowUtc)
        {
            try
            {
                List<ClimateSample> samples;
                lock (_gate)
                {
                    // A null house passes null thermostats; the recorder receives `apiReachable`
                    // alongside them.
                    samples = _recorder.SampleClimate(nowUtc, house == null ? null : house.Thermostats, apiReachable);
                }

                if (samples.Count > 0) _store.EnqueueEnergy(null, samples);
            }
            catch (Exception exception)
            {
                Fail("record climate", exception);
            }
        }

        /// <summary>Reconciles the load table when the household changes the energy settings.</summary>
        public void OnSettingsChanged(DateTime nowUtc)
        {
            try
            {
                bool changed;
                lock (_gate)
                {
                    changed = _catalogue.Reconcile(_settings(), nowUtc);
                }

                if (changed) SaveCatalogue();
            }
            catch (Exception exception)
            {
                Fail("apply the energy settings", exception);
            }
        }

        /// <summary>
        /// Hourly and daily roll-ups and retention.
        /// </summary>
        public void RunMaintenance(DateTime nowUtc)
        {
            try
            {
                // Levels and sessions hold the truth; hours and days are sums over them.
                var hours = EnergyRetention.HoursToRoll(_store.LastRolledHour(), _store.EarliestLevel(), nowUtc);
                var hoursRolled = 0;
                if (hours != null)
                {
                    var rows = Integrate(hours.Item1, hours.Item2);
                    // Hours count as rolled only if the replace succeeded. For example, 02:00 to
                    // 05:00 reports 3.
                    if (_store.ReplaceHourlyEnergy(hours.Item1, hours.Item2, rows))
                        hoursRolled = (int)(hours.Item2 - hours.Item1).TotalHours;
                }

                // Days up to the last day that ended before today, starting a day before the
                // last one rolled and never more than 31 days back.
                var rolled = _store.LastRolledDay();
                DateTime today = _clock.LocalDate(nowUtc);
                // Example: last rolled day 10 June, today 20 June gives a start of 9 June, so the
                // last two rolled days are summed and upserted again. With nothing rolled, or a
                // last roll long ago, the start is clamped to 20 May.
                DateTime fromDay = rolled.HasValue ? rolled.Value.AddDays(-1) : today.AddDays(-31);
                if (fromDay < today.AddDays(-31))
                    fromDay = today.AddDays(-31);

                // Hourly rows are read up to the start of today, so today's unfinished day is
                // never summed into a daily row.
                var daily = EnergyRetention.DailyFromHourly(
                    _store.LoadHourlyEnergy(_clock.DayStartUtc(fromDay), _clock.DayStartUtc(today)),
                    _clock,
                    _clock.DayStartUtc(today));
                if (daily.Count > 0) _store.UpsertDailyEnergy(daily);

                var deleted = _store.DeleteExpiredEnergy(nowUtc);
                if (hoursRolled > 0 || deleted > 0)
                    Info(string.Concat(
                        "Energy maintenance: rolled up ", hoursRolled.ToString(), " hour(s) and ",
                        daily.Select(d => d.Item1).Distinct().Count().ToString(), " day(s); deleted ",
                        deleted.ToString(), " expired row(s)."));
            }
            catch (Exception exception)
            {
                Fail("run energy maintenance", exception);
            }
        }

        /// <summary>
        /// Hourly slices from the stored levels between two instants, with the earlier seed
        /// the first slice needs.
        /// </summary>
        private List<LoadPeriodEnergy> Integrate(DateTime fromUtc, DateTime toUtc)
        {
            // Reading from `SeedLookback` before the first hour lets earlier levels and sessions
            // supply the state in force at that hour's start.
            var levels = _store.LoadLevels(fromUtc - EnergyRetention.SeedLookback, toUtc);
            var sessions = _store.LoadSessions(fromUtc - EnergyRetention.SeedLookback, toUtc);
            var profiles = Profiles();
            return EnergyIntegrator.Integrate(
                levels,
                sessions,
                EnergyIntegrator.HourBoundaries(fromUtc, toUtc),
                id => { LoadProfile p; return profiles.TryGetValue(id, out p) ? p : null; });
        }

        /// <summary>Current profiles of every load in the table.</summary>
        private Dictionary<int, LoadProfile> Profiles()
        {
            lock (_gate)
            {
                // The profiles are copied under the gate, so integration and its database reads
                // run without holding it.
                return _catalogue.Document.Loads.ToDictionary(l => l.LoadId, l => _catalogue.ProfileOf(l.LoadId));
            }
        }

        /// <summary>
        /// The finished hours the database holds, topped up with hours integrated from the
        /// levels after the last one rolled. The hour still in progress carries right up to
        /// the instant asked for, so the topical summary reads "today so far".
        /// </summary>
        private List<LoadPeriodEnergy> HourlyUpToNow(DateTime fromUtc, DateTime nowUtc)
        {
            var fromHour = LocalTime.HourStart(fromUtc);

            var rolled = _store.LastRolledHour();
            // `rolledTo` is the end of the last rolled hour, never earlier than `fromHour`.
            // Example: last rolled 13:00, from 09:00 gives stored hours 09:00–14:00, then live
            // integration from 14:00 to now.
            var rolledTo = rolled.HasValue ? rolled.Value.AddHours(1) : fromHour;
            if (rolledTo < fromHour) rolledTo = fromHour;

            var finished = rolledTo > fromHour ? _store.LoadHourlyEnergy(fromHour, rolledTo) : new List<LoadPeriodEnergy>();

            // Beyond what is still retained at full detail there are no levels to read.
            var liveFrom = rolledTo < nowUtc - EnergyRetention.RawLevels
                ? LocalTime.HourStart(nowUtc - EnergyRetention.RawLevels)
                : rolledTo;
            // The final slice ends at `nowUtc`, partway through the current hour.
            if (liveFrom < nowUtc) finished.AddRange(Integrate(liveFrom, nowUtc));
            return finished;
        }

        /// <summary>The household's load table, with a reading of what it costs now.</summary>
        public EnergyLoadsResponse GetLoads(ICollection<int> currentLightIds)
        {
            lock (_gate)
            {
                return _catalogue.BuildResponse(currentLightIds, _settings());
            }
        }

        /// <summary>Applies load descriptions from the settings screen.</summary>
        public ActionResult SaveLoads(string json, DateTime nowUtc)
        {
            EnergyLoadsUpdate update;
            try
            {
                update = JsonConvert.DeserializeObject<EnergyLoadsUpdate>(json);
            }
            catch (Exception exception)
            {
                return ActionResult.Failure("The load settings could not be read: " + exception.GetBaseException().Message);
            }

            ActionResult result;
            lock (_gate)
            {
                result = _catalogue.Apply(update, _settings(), nowUtc);
            }
            if (!result.Ok) return result;

            // The new descriptions are already live in memory. A failed save still reports
            // success, with a warning that they will not survive a restart.
            if (!SaveCatalogue())
                return ActionResult.Success(result.Message + " The database is unavailable, so they will be lost when the driver restarts.");
            return result;
        }

        /// <summary>The load names and power as CSV, to edit in a spreadsheet and import back.</summary>
        public CsvFile ExportLoads(DateTime nowUtc)
        {
            lock (_gate)
            {
                return new CsvFile
                {
                    FileName = "sellevan-dashboard-loads-" + _clock.LocalDate(nowUtc).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + ".csv",
                    Csv = _catalogue.ExportCsv(_settings()),
                };
            }
        }

        /// <summary>Parses the posted CSV and applies each usable row.</summary>
        public EnergyImportResult ImportLoads(string json, DateTime nowUtc)
        {
            EnergyImportRequest request;
            try
            {
                request = JsonConvert.DeserializeObject<EnergyImportRequest>(json);
            }
            catch (Exception exception)
            {
                return new EnergyImportResult { Ok = false, Message = "The import could not be read: " + exception.GetBaseException().Message };
            }

            EnergyImportResult result;
            lock (_gate)
            {
                result = _catalogue.ImportCsv(request == null ? null : request.Csv, _settings(), nowUtc);
            }

            // The result the caller needs is the import itself; a database that cannot hold
            // it yet says so without throwing the import away.
            if (result.Ok && result.Applied > 0 && !SaveCatalogue())
                result.Message += " The database is unavailable, so the changes will be lost when the driver restarts.";
            return result;
        }

        /// <summary>The Energy tab's range bar and summary stat cards.</summary>
        public EnergySummary Summary(string range, RoomScope scope, DateTime nowUtc)
        {
            var fromUtc = EnergySummaryBuilder.RangeStart(range, nowUtc, _clock);
            var hours = HourlyUpToNow(fromUtc, nowUtc);
            var sessions = _store.LoadSessions(fromUtc, nowUtc);

            lock (_gate)
            {
                return EnergySummaryBuilder.Build(range, nowUtc, _clock, hours, sessions, _catalogue, _settings(), scope);
            }
        }

        /// <summary>Detected left-on periods, from the stored levels and occupancy readings.</summary>
        public LeftOnReport LeftOn(int days, RoomScope scope, DateTime nowUtc)
        {
            // The look-back is clamped to 1–30 days.
            var fromUtc = nowUtc.AddDays(-Math.Max(1, Math.Min(LeftOnDetector.MaxDays, days)));

            // Read back two further days, plus the seed look-back.
            var seedFrom = fromUtc.AddDays(-2) - EnergyRetention.SeedLookback;

            // Reaching one second past now takes in rows stamped at `nowUtc` itself.
            var levels = _store.LoadLevels(seedFrom, nowUtc.AddSeconds(1));
            var occupancy = _store.LoadOccupancy(seedFrom, nowUtc.AddSeconds(1));
            var sessions = _store.LoadSessions(seedFrom, nowUtc);

            DateTime? openedUtc;
            lock (_gate)
            {
                var open = _recorder.Session;
                openedUtc = open == null ? (DateTime?)null : open.EndUtc;
            }
            // While a session is open and its end lies past now, detection runs up to that end
            // rather than to now.
            var recordingEnd = openedUtc.HasValue && openedUtc.Value > nowUtc ? openedUtc.Value : nowUtc;

            lock (_gate)
            {
                return LeftOnDetector.Detect(fromUtc, recordingEnd, _clock, levels, occupancy, sessions, openedUtc, _catalogue, scope);
            }
        }

        /// <summary>Climate series for the Climate tab's range window.</summary>
        public ClimateHistory Climate(string range, HouseSnapshot house, RoomScope scope, DateTime nowUtc)
        {
            var window = ClimateHistoryBuilder.WindowFor(range);
            // A range with no window gives a zero span, so only samples at `nowUtc` fall inside.
            var from = nowUtc - (window ?? TimeSpan.Zero);
            var samples = _store.LoadClimate(from, nowUtc.AddSeconds(1));
            return ClimateHistoryBuilder.Build(
                range, nowUtc, samples,
                house == null ? null : house.Thermostats,
                house == null ? null : house.Rooms,
                scope);
        }

        /// <summary>Occupancy heat map rows for the Occupancy tab.</summary>
        public OccupancyHistory Occupancy(string range, HouseSnapshot house, RoomScope scope, DateTime nowUtc)
        {
            var window = OccupancyHeatmap.DaysFor(range);
            // Example: a window of 7 starts at local midnight six days ago, covering seven
            // calendar days including today. A window of 0 or less is treated as 1.
            var seedFrom = _clock.DayStartUtc(_clock.LocalDate(nowUtc).AddDays(1 - Math.Max(1, window))) - EnergyRetention.SeedLookback;
            var rows = _store.LoadOccupancy(seedFrom, nowUtc.AddSeconds(1));
            var sessions = _store.LoadSessions(seedFrom, nowUtc);
            return OccupancyHeatmap.Build(range, nowUtc, _clock, rows, sessions, house == null ? null : house.Rooms, scope);
        }

        /// <summary>A stored-data CSV for the current Dashboard History tab/range.</summary>
        public CsvFile Export(string kind, string range, HouseSnapshot house, RoomScope scope, DateTime nowUtc)
        {
            string csv;
            switch (kind)
            {
                case "energy":
                    var fromUtc = EnergySummaryBuilder.RangeStart(range, nowUtc, _clock);
                    var hours = HourlyUpToNow(fromUtc, nowUtc);
                    lock (_gate)
                    {
                        csv = HistoryCsv.EnergyCsv(range, nowUtc, _clock, hours, _catalogue, scope);
                    }
                    break;
                case "climate":
                    csv = HistoryCsv.ClimateCsv(Climate(range, house, scope, nowUtc));
                    break;
                // Any other kind, null included, exports occupancy.
                default:
                    csv = HistoryCsv.OccupancyCsv(Occupancy(range, house, scope, nowUtc));
                    break;
            }

            return new CsvFile { FileName = HistoryCsv.FileName(kind, range, nowUtc, _clock), Csv = csv };
        }

        private bool SaveCatalogue()
        {
            lock (_gate)
            {
                string json = JsonConvert.SerializeObject(_catalogue.Document);
                // Written under the gate too, so an older copy never overwrites a newer one. The
                // write time is the wall clock at saving, not the poll's `nowUtc`. The store's
                // result is what callers use to warn about non-persistence.
                return _store.SaveSetting(LoadsKey, json, DateTime.UtcNow);
            }
        }

        private void Info(string message)
        {
            if (_log == null) return;
            // A failing logger is ignored so that logging can never break energy work.
            try { _log.Event(LogEventLevel.Information, "{Message}", message); } catch { }
        }

        /// <summary>
        /// Reports an energy failure, once per thing that failed, and moves on.
        ///
        /// Energy must never disturb the rest of the dashboard, so the poll handler calls
        /// this and carries on rather than propagating.
        /// </summary>
        private void Fail(string what, Exception exception)
        {
            // Each `what` is logged once for the life of the service. Later failures of the same
            // kind stay silent, even after a recovery in between.
            lock (_reported)
            {
                if (!_reported.Add(what)) return;
            }

            if (_log == null) return;
            try
            {
                _log.Event(LogEventLevel.Error, "Could not {What}: {Error}", what, exception.GetBaseException().ToString());
            }
            catch
            {
            }
        }
    }
}
