using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Dashboard.Engine.Energy {
    /// <summary>The load catalogue on top of the energy watts history. For every switch and
    /// dimmer it holds the set watts, the load type and whether the load counts, and it keeps
    /// a series of watts points for each load. It introduces nothing: every load is one a
    /// <see cref="Light"/> has reported, and every change is the load's next watts series point.
    /// 
    /// A load that is no longer among the current lights is listed as orphaned, and a current
    /// load in the same room with the same name is offered as a remap suggestion.
    /// <see cref="Apply"/> records what the settings page decided, including such remaps.</summary>
    public sealed class EnergyCatalogue {
        /// <summary>The largest watts a load may be set to.</summary>
        public const double MaxWatts = 5000;

        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>The catalogue's csv header, written by <see cref="ExportCsv"/>.</summary>
        public static readonly string[] CsvHeader = new string[] {
            "LoadId", "Room", "Name", "SubType", "Watts", "LoadType", "Included"
        };

        readonly EnergyCatalogueDocument _doc;

        public EnergyCatalogue(EnergyCatalogueDocument document = null) {
            _doc = Sanitise(document);
        }

        /// <summary>The catalogue as it stands: one record per load, one point per watts
        /// change.</summary>
        public EnergyCatalogueDocument Document { get { return _doc; } }

        public LoadRecord Find(int loadId) {
            return _doc.Loads.FirstOrDefault(l => l.LoadId == loadId);
        }

        /// <summary>Whether the sub-type names a switch, ignoring case and surrounding
        /// whitespace.</summary>
        public static bool IsSwitch(string subType) {
            // Null is not a switch, so it takes the dimmer default in EffectiveWatts.
            return subType != null && subType.Trim().Equals("Switch", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The load's own watts when the catalogue has them, else the settings'
        /// default for a switch or, for anything else, the dimmer default.</summary>
        public static double EffectiveWatts(LoadRecord load, EnergySettings settings) {
            // A set watts of 0 is a real setting and is used as is. Only an unset watts falls back
            // to a default.
            if (load != null && load.Watts.HasValue) return load.Watts.Value;
            settings = settings ?? new EnergySettings();
            return load != null && IsSwitch(load.SubType) ? settings.DefaultSwitchWatts : settings.DefaultDimmerWatts;
        }

        /// <summary>One load's whole watts history, oldest change first, for the load editor's
        /// chart. Null when the catalogue does not know this load.</summary>
        public LoadProfile ProfileOf(int loadId) {
            LoadRecord load = Find(loadId);
            if (load == null) return null;
            return new LoadProfile(IsSwitch(load.SubType), _doc.Watts
                .Where(w => w.LoadId == loadId)
                .OrderBy(w => w.FromUnix)
                .Select(w => new WattsPoint(Epoch.AddSeconds(w.FromUnix), w.Watts, w.Included))
                .ToList());
        }

        /// <summary>Watch the loads: an unknown one becomes a record at the default watts, and
        /// a known one whose room, name or sub-type has changed is updated; then the watts
        /// series is reconciled. Returns whether anything changed, so the caller need only
        /// rewrite the catalogue then.</summary>
        public bool Observe(IEnumerable<Light> lights, IEnumerable<Room> rooms, EnergySettings settings, DateTime nowUtc) {
            if (lights == null) return false;
            bool changed = false;

            // When the room list has duplicate ids, the first room's name wins.
            Dictionary<int, string> roomName = (rooms ?? Enumerable.Empty<Room>())
                .Where(r => r != null)
                .GroupBy(r => r.Id)
                .ToDictionary(g => g.Key, g => g.First().Name);

            foreach (Light light in lights.Where(l => l != null)) {
                string room;
                roomName.TryGetValue(light.RoomId, out room);
                LoadRecord record = Find(light.Id);
                if (record == null) {
                    // A new load starts with no set watts, so it follows the default. Its type is
                    // "Other" for a switch and "LED" for anything else.
                    _doc.Loads.Add(new LoadRecord {
                        LoadId = light.Id, Name = light.Name, RoomId = light.RoomId, RoomName = room,
                        SubType = light.SubType, Watts = null,
                        LoadType = IsSwitch(light.SubType) ? "Other" : "LED", Included = true
                    });
                    changed = true;
                } else if (record.Name != light.Name || record.RoomId != light.RoomId || record.SubType != light.SubType ||
                           (room != null && record.RoomName != room)) {
                    record.Name = light.Name;
                    record.RoomId = light.RoomId;
                    record.SubType = light.SubType;
                    if (room != null) record.RoomName = room;
                    changed = true;
                }
            }

            // The non-short-circuiting | makes Reconcile run even when a record already changed.
            // That way new records get their first point in the same call.
            return changed | Reconcile(settings, nowUtc);
        }

        /// <summary>Append a watts series point for every load whose effective watts or
        /// inclusion no longer matches its last point; a load without any point gets one from
        /// the start of time. A point already stamped this second is reshaped in place rather
        /// than opening a new one. <c>Observe</c>, <c>Apply</c> and <c>ImportCsv</c> call this
        /// themselves; it is public so a host can fold changed settings into the series
        /// straight away.</summary>
        public bool Reconcile(EnergySettings settings, DateTime nowUtc) {
            bool changed = false;
            long now = UnixSeconds(nowUtc);
            foreach (LoadRecord load in _doc.Loads) {
                // An unset watts follows the settings' defaults. Changing a default therefore adds
                // a point for every load that relies on it.
                double watts = EffectiveWatts(load, settings);
                WattsRecord last = _doc.Watts.Where(w => w.LoadId == load.LoadId)
                    .OrderBy(w => w.FromUnix).LastOrDefault();
                if (last == null) {
                    // A load's first point is stamped at 0, so its series covers all earlier time.
                    // Every later point is stamped from the clock.
                    _doc.Watts.Add(new WattsRecord { LoadId = load.LoadId, FromUnix = 0, Watts = watts, Included = load.Included });
                    changed = true;
                } else if (last.Watts != watts || last.Included != load.Included) {
                    // Two changes within the same second would otherwise leave two points with
                    // equal FromUnix, and the order between them would be undefined. Overwriting
                    // the existing point keeps one value per second.
                    if (last.FromUnix == now) {
                        last.Watts = watts;
                        last.Included = load.Included;
                    } else {
                        // The new point starts one second after the last one whenever the clock
                        // reads earlier than that point. If the last point is at 1000 and now is
                        // 900, the new point goes at 1001, so each load's FromUnix values keep
                        // strictly rising.
                        _doc.Watts.Add(new WattsRecord {
                            LoadId = load.LoadId, FromUnix = Math.Max(now, last.FromUnix + 1),
                            Watts = watts, Included = load.Included
                        });
                    }
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>The catalogue as the settings page shows it: every load that has not been
        /// remapped, room by room, name by name, then by id, each marked orphaned when it is
        /// not among the current light ids, plus the remap suggestions.</summary>
        public EnergyLoadsResponse BuildResponse(ICollection<int> currentLightIds, EnergySettings settings) {
            EnergyLoadsResponse response = new EnergyLoadsResponse();
            foreach (LoadRecord load in _doc.Loads.Where(l => !l.RemappedTo.HasValue)
                    .OrderBy(l => l.RoomName ?? "", StringComparer.OrdinalIgnoreCase)
                    .ThenBy(l => l.Name ?? "", StringComparer.OrdinalIgnoreCase)
                    .ThenBy(l => l.LoadId)) {
                response.Loads.Add(new EnergyLoad {
                    LoadId = load.LoadId, Name = load.Name, RoomId = load.RoomId, RoomName = load.RoomName,
                    SubType = load.SubType, Watts = load.Watts,
                    EffectiveWatts = EffectiveWatts(load, settings),
                    LoadType = load.LoadType, Included = load.Included,
                    Orphaned = currentLightIds != null && !currentLightIds.Contains(load.LoadId)
                });
            }
            response.RemapSuggestions = RemapSuggestions(currentLightIds);
            return response;
        }

        /// <summary>Loads still in the catalogue that are not among the current light ids,
        /// paired by room and name with a load that is. Empty when the current ids are not
        /// known.</summary>
        public List<RemapSuggestion> RemapSuggestions(ICollection<int> currentLightIds) {
            var suggestions = new List<RemapSuggestion>();
            // Without current ids no load can be told to be orphaned, so nothing is suggested.
            if (currentLightIds == null) return suggestions;
            var known = _doc.Loads.Where(l => !l.RemappedTo.HasValue);
            var current = known.Where(l => currentLightIds.Contains(l.LoadId)).ToList();
            foreach (LoadRecord orphan in known.Where(l => !currentLightIds.Contains(l.LoadId))) {
                // An orphan with several same-named candidates in its room gets one suggestion per
                // candidate.
                foreach (LoadRecord candidate in current.Where(c => SameRoom(c, orphan) && Same(c.Name, orphan.Name))) {
                    suggestions.Add(new RemapSuggestion {
                        OrphanLoadId = orphan.LoadId, CandidateLoadId = candidate.LoadId,
                        Name = candidate.Name, RoomName = candidate.RoomName
                    });
                }
            }
            return suggestions;
        }

        /// <summary>One save from the load list as the settings page sends it: every setting
        /// and remap is validated before anything is recorded (an impossible watts, an unknown
        /// load type or an impossible remap refuses the lot, so nothing half applies), then
        /// stored. A remap copies the orphan's watts, load type and inclusion onto the new
        /// load and marks the orphan as remapped to it.</summary>
        public ActionResult Apply(EnergyLoadsUpdate update, EnergySettings settings, DateTime nowUtc) {
            if (update == null) return ActionResult.Failure("No load settings were sent.");
            List<EnergyLoadSetting> loads = update.Loads ?? new List<EnergyLoadSetting>();
            List<EnergyRemap> remaps = update.Remaps ?? new List<EnergyRemap>();
            foreach (EnergyLoadSetting setting in loads) {
                if (setting == null) return ActionResult.Failure("A load setting is empty.");
                LoadRecord load = Find(setting.LoadId);
                if (load == null || load.RemappedTo.HasValue)
                    return ActionResult.Failure("Unknown load " + setting.LoadId.ToString(CultureInfo.InvariantCulture) + ".");
                string problem = CheckWatts(setting.Watts) ?? CheckLoadType(setting.LoadType);
                if (problem != null) return ActionResult.Failure(Label(load) + ": " + problem);
            }
            var orphans = new HashSet<int>();
            var candidates = new HashSet<int>();
            foreach (EnergyRemap remap in remaps) {
                if (remap == null) return ActionResult.Failure("A remap is empty.");
                LoadRecord orphan = Find(remap.OrphanLoadId);
                LoadRecord candidate = Find(remap.CandidateLoadId);
                // A remap is accepted only between two distinct known loads, neither of them
                // already remapped, nor remapped earlier in this save; an orphan is remapped once
                // and is no other remap's candidate.
                if (orphan != null && candidate != null && !orphan.RemappedTo.HasValue && !candidate.RemappedTo.HasValue &&
                    remap.OrphanLoadId != remap.CandidateLoadId && !candidates.Contains(remap.OrphanLoadId) &&
                    !orphans.Contains(remap.CandidateLoadId) && orphans.Add(remap.OrphanLoadId)) {
                    candidates.Add(remap.CandidateLoadId);
                    continue;
                }
                return ActionResult.Failure("Can't remap load " + remap.OrphanLoadId.ToString(CultureInfo.InvariantCulture) +
                    " to " + remap.CandidateLoadId.ToString(CultureInfo.InvariantCulture) + ".");
            }

            // This runs only after both loops above have passed every entry, so Find is non-null
            // here and a refused save leaves every record as it was.
            foreach (EnergyLoadSetting setting in loads) {
                LoadRecord load = Find(setting.LoadId);
                load.Watts = setting.Watts;
                load.LoadType = NormaliseLoadType(setting.LoadType);
                load.Included = setting.Included;
            }
            // Remaps run after the plain settings. The orphan's values from this same save are
            // what get copied, and they overwrite anything this save set on the candidate.
            foreach (EnergyRemap remap in remaps) {
                LoadRecord orphan = Find(remap.OrphanLoadId);
                LoadRecord candidate = Find(remap.CandidateLoadId);
                candidate.Watts = orphan.Watts;
                candidate.LoadType = orphan.LoadType;
                candidate.Included = orphan.Included;
                // Once marked, the orphan drops out of the response, the suggestions, the export
                // and the import, and later saves refuse it.
                orphan.RemappedTo = candidate.LoadId;
            }
            // The watts series is reconciled once after all records are written, so the whole save
            // shares one timestamp.
            Reconcile(settings, nowUtc);
            return ActionResult.Success("Saved " + loads.Count.ToString() + " load" + (loads.Count == 1 ? "" : "s") +
                (remaps.Count > 0 ? " and " + remaps.Count.ToString() + " remap" + (remaps.Count == 1 ? "" : "s") : "") + ".");
        }

        /// <summary>Every listed load as csv rows: the id, the room and name an id-stripped
        /// round trip matches on, the sub-type, the set watts, the load type, and whether it
        /// counts. Imported back by <see cref="ImportCsv"/>.</summary>
        public string ExportCsv(EnergySettings settings) {
            var lines = new List<string> { Csv.Line(CsvHeader) };
            // Passing null ids means no load is flagged orphaned and no suggestions are built.
            // Remapped loads are left out of the export.
            foreach (EnergyLoad load in BuildResponse(null, settings).Loads) {
                lines.Add(Csv.Line(new[] {
                    load.LoadId.ToString(CultureInfo.InvariantCulture), Csv.Guard(load.RoomName ?? ""),
                    Csv.Guard(load.Name ?? ""), Csv.Guard(load.SubType ?? ""),
                    load.Watts.HasValue ? load.Watts.Value.ToString("0.##", CultureInfo.InvariantCulture) : "",
                    load.LoadType ?? "", load.Included ? "true" : "false"
                }));
            }
            // Lines end in CRLF, including the last one.
            return string.Join("\r\n", lines) + "\r\n";
        }

        /// <summary>Watts, load types and inclusion matched to loads by <c>LoadId</c> when
        /// the row carries a known one, else by room and name (whitespace trimmed, case ignored):
        /// a name that two loads share in one room is never guessed at. An empty watts cell
        /// means the load's own default, not 'leave it alone'; an empty cell in the other two
        /// columns does. A row that matches nothing or holds an invalid value is reported and
        /// skipped, and the rest still apply.</summary>
        public EnergyImportResult ImportCsv(string text, EnergySettings settings, DateTime nowUtc) {
            var result = new EnergyImportResult();
            List<List<string>> rows = Csv.Parse(text);
            if (rows.Count == 0) return Fail(result, "The CSV is empty.");
            var header = rows[0].Select(h => (h ?? "").Trim()).ToList();
            Func<string, int> column = name => header.FindIndex(h => h.Equals(name, StringComparison.OrdinalIgnoreCase));
            int idColumn = column("LoadId");
            int roomColumn = column("Room");
            int nameColumn = column("Name");
            int wattsColumn = column("Watts");
            int typeColumn = column("LoadType");
            int includedColumn = column("Included");
            if (idColumn < 0 && (roomColumn < 0 || nameColumn < 0))
                return Fail(result, "The CSV needs a header row with LoadId, or Room and Name.");
            if (wattsColumn < 0 && typeColumn < 0 && includedColumn < 0)
                return Fail(result, "The CSV has no Watts, LoadType or Included column, so there is nothing to import.");
            // Remapped loads are excluded, so a row can never reach them by id or by room and
            // name.
            List<LoadRecord> known = _doc.Loads.Where(l => !l.RemappedTo.HasValue).ToList();
            for (int row = 1; row < rows.Count; row++) {
                List<string> cells = rows[row];
                Func<int, string> cell = c => c < 0 || c >= cells.Count ? null : Csv.Unguard(cells[c]);
                string where = "row " + (row + 1).ToString(CultureInfo.InvariantCulture) + ": ";
                int id;
                LoadRecord load = null;
                string idCell = cell(idColumn);
                // An id that is blank, not an integer or not a known load falls back to matching
                // by room and name.
                if (!string.IsNullOrWhiteSpace(idCell) && int.TryParse(idCell.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                    load = known.FirstOrDefault(l => l.LoadId == id);
                if (load == null) {
                    string room = cell(roomColumn), name = cell(nameColumn);
                    List<LoadRecord> matches = known.Where(l => Same(l.RoomName, room) && Same(l.Name, name)).ToList();
                    // Only exactly one match applies. Zero matches, or a name shared by two loads
                    // in one room, is reported instead of guessed.
                    if (matches.Count == 1) load = matches[0];
                    else {
                        result.Unmatched.Add(where + (string.IsNullOrWhiteSpace(room) && string.IsNullOrWhiteSpace(name) ?
                            (string.IsNullOrWhiteSpace(idCell) ? "no LoadId, Room or Name" : "no load with LoadId " + idCell.Trim()) :
                            (room ?? "").Trim() + " · " + (name ?? "").Trim()));
                        continue;
                    }
                }
                // Each value starts from the record, so a column missing from the header leaves
                // that value unchanged.
                double? watts = load.Watts;
                if (wattsColumn >= 0) {
                    string wattsText = (cell(wattsColumn) ?? "").Trim();
                    // An empty watts cell clears the set watts, and the load then follows the
                    // settings' default.
                    if (wattsText.Length == 0) watts = null;
                    else {
                        double value;
                        if (double.TryParse(wattsText, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && CheckWatts(value) == null) watts = value;
                        else { result.Unmatched.Add(where + "watts '" + wattsText + "' must be a whole number from 0 to " + MaxWatts.ToString("0", CultureInfo.InvariantCulture) + " (" + RoomAndName(load) + ")"); continue; }
                    }
                }
                string loadType = load.LoadType;
                if (typeColumn >= 0 && !string.IsNullOrWhiteSpace(cell(typeColumn))) {
                    if (CheckLoadType(cell(typeColumn)) != null) { result.Unmatched.Add(where + "load type '" + cell(typeColumn).Trim() + "' is not one of " + string.Join(", ", EnergyLoadTypes.All) + " (" + RoomAndName(load) + ")"); continue; }
                    loadType = NormaliseLoadType(cell(typeColumn));
                }
                bool included = load.Included;
                if (includedColumn >= 0 && !string.IsNullOrWhiteSpace(cell(includedColumn))) {
                    bool? value = ParseBool(cell(includedColumn));
                    if (!value.HasValue) { result.Unmatched.Add(where + "Included '" + cell(includedColumn).Trim() + "' must be true or false (" + RoomAndName(load) + ")"); continue; }
                    included = value.Value;
                }
                // Nothing is written until every cell in the row has been checked, so a rejected
                // row changes nothing.
                load.Watts = watts;
                load.LoadType = loadType;
                load.Included = included;
                result.Applied++;
            }
            // This runs even when no row applied. The result is Ok whenever the header was usable,
            // even if every row was reported.
            Reconcile(settings, nowUtc);
            result.Ok = true;
            result.Message = "Applied " + result.Applied.ToString() + " row" + (result.Applied == 1 ? "" : "s") +
                (result.Unmatched.Count > 0 ? "; " + result.Unmatched.Count.ToString() + " not applied." : ".");
            return result;
        }

        /// <summary>'Watts' in the catalogue: none, or a whole number from 0 to
        /// <see cref="MaxWatts"/>. Null when it is valid.</summary>
        public static string CheckWatts(double? watts) {
            if (!watts.HasValue) return null;
            double value = watts.Value;
            // Only whole watts pass. For example, 60.5, -1 and 5001 are all refused, while null
            // means unset and is allowed.
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0 || value > MaxWatts || value != Math.Floor(value))
                return "watts must be a whole number from 0 to " + MaxWatts.ToString("0", CultureInfo.InvariantCulture);
            return null;
        }

        static string CheckLoadType(string loadType) {
            if (NormaliseLoadType(loadType) != null) return null;
            return "load type must be one of " + string.Join(", ", EnergyLoadTypes.All);
        }

        static string NormaliseLoadType(string loadType) {
            if (loadType == null) return null;
            // The listed spelling is returned, so " led " is stored in the catalogue's own casing.
            // Null means the type is not one of the listed ones.
            return EnergyLoadTypes.All.FirstOrDefault(t => t.Equals(loadType.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        static bool? ParseBool(string text) {
            switch ((text ?? "").Trim().ToLowerInvariant()) {
                // Besides true and false, yes/no, y/n and 1/0 are accepted, with case and
                // surrounding whitespace ignored.
                case "true": case "yes": case "y": case "1": return true;
                case "false": case "no": case "n": case "0": return false;
                default: return null;
            }
        }

        /// <summary>
        /// Names decide whenever either load has a room name. Ids are compared only when both names
        /// are blank.
        /// </summary>
        static bool SameRoom(LoadRecord a, LoadRecord b) {
            if (!string.IsNullOrWhiteSpace(a.RoomName) || !string.IsNullOrWhiteSpace(b.RoomName))
                return Same(a.RoomName, b.RoomName);
            return a.RoomId == b.RoomId;
        }
        static bool Same(string a, string b) {
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }
        static string Label(LoadRecord load) {
            return (load.RoomName ?? "?") + " / " + (load.Name ?? "?") + " (" + load.LoadId.ToString(CultureInfo.InvariantCulture) + ")";
        }
        static string RoomAndName(LoadRecord load) {
            return (load.RoomName ?? "").Trim() + " · " + (load.Name ?? "").Trim();
        }
        static EnergyImportResult Fail(EnergyImportResult result, string message) {
            result.Ok = false;
            result.Message = message;
            return result;
        }

        static long UnixSeconds(DateTime utc) {
            // The time is turned to UTC first, and any fraction of a second is dropped.
            return (long)(IsoUtc.ToUtc(utc) - Epoch).TotalSeconds;
        }

        static EnergyCatalogueDocument Sanitise(EnergyCatalogueDocument document) {
            var doc = document ?? new EnergyCatalogueDocument();
            if (doc.Loads == null) doc.Loads = new List<LoadRecord>();
            if (doc.Watts == null) doc.Watts = new List<WattsRecord>();
            // When loads share an id, the first record is kept and the others are dropped. Null
            // entries are removed.
            doc.Loads = doc.Loads.Where(l => l != null).GroupBy(l => l.LoadId).Select(g => g.First()).ToList();
            doc.Watts = doc.Watts.Where(w => w != null).ToList();
            foreach (LoadRecord load in doc.Loads) {
                // A stored load type that is not one of the listed types is reset to the same
                // default that new loads get.
                if (NormaliseLoadType(load.LoadType) == null) load.LoadType = IsSwitch(load.SubType) ? "Other" : "LED";
            }
            return doc;
        }
    }
}
