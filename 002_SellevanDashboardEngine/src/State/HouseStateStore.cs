using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Dashboard.Engine.State;

/// <summary>
/// The live house snapshot: the entity lists plus its summary, held in memory and
/// kept consistent.
///
///  - The whole snapshot sits behind one lock, and each entity list is replaced
///    wholesale, so a snapshot holds either all of an old list or all of a new one.
///  - The revision only moves when an entity list, the alert counts or the API
///    reachability actually changes.
///  - Summary counts are recomputed from the entity lists every time the revision
///    moves, never maintained as an independently toggled counter.
/// </summary>
public sealed class HouseStateStore
{
    private readonly object _gate = new object();
    private readonly Func<DateTime> _utcNow;

    private long _revision;
    private List<Room> _rooms = new List<Room>();
    private List<Light> _lights = new List<Light>();
    private List<Shade> _shades = new List<Shade>();
    private List<Scene> _scenes = new List<Scene>();
    private List<DoorSensor> _doorSensors = new List<DoorSensor>();
    private List<OccupancySensor> _occupancySensors = new List<OccupancySensor>();
    private List<PhotoSensor> _photoSensors = new List<PhotoSensor>();
    private List<DoorLock> _locks = new List<DoorLock>();
    private List<SecurityDevice> _securityDevices = new List<SecurityDevice>();
    private List<Thermostat> _thermostats = new List<Thermostat>();
    private List<MediaRoom> _mediaRooms = new List<MediaRoom>();

    private int _activeAlerts;
    private int _criticalAlerts;
    private HouseSummary _summary = new HouseSummary();

    // Pipeline state reported through GetApiState.
    private bool _tokenChecked;
    private bool _tokenFound;
    private bool _reachable;
    private string? _apiError;
    private int _consecutiveFailures;
    private DateTime? _failingSinceUtc;
    private DateTime? _lastPollUtc;
    private DateTime? _lastSuccessUtc;

    /// <summary>
    /// The clock is injected so revisions and timestamps can be driven by a fixed clock; a null
    /// clock is refused at construction rather than failing on first use.
    /// </summary>
    public HouseStateStore(Func<DateTime> utcNow, long? initialRevision = null)
    {
        if (utcNow == null) throw new ArgumentNullException(nameof(utcNow));
        _utcNow = utcNow;
        // Seeded from the clock, unless a starting revision is given.
        _revision = initialRevision ?? UnixMilliseconds(IsoUtc.ToUtc(utcNow()));
    }

    /// <summary>The current revision, without taking the snapshot.</summary>
    public long Revision { get { lock (_gate) return _revision; } }

    /// <summary>
    /// Applies a fast-poll page (live device state). Levels are translated to
    /// percent here, before the page is stored.
    /// </summary>
    public HouseUpdateResult ApplyFast(FastPollData data)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));

        // Conversion happens outside the lock and mutates the incoming items in place, so the page
        // must not be shared with another store or reused after this call.
        foreach (var light in data.Lights ?? Enumerable.Empty<Light>())
        {
            if (light == null) continue;
            light.LevelPercent = Conversions.LevelToPercent(light.Level);
            // IsOn is derived from the raw level, not the percent, so any level above zero counts
            // as on even if it rounds to 0 percent.
            light.IsOn = light.Level > 0;
        }
        foreach (var shade in data.Shades ?? Enumerable.Empty<Shade>())
        {
            if (shade == null) continue;
            shade.PositionPercent = Conversions.LevelToPercent(shade.Position);
        }

        lock (_gate)
        {
            var now = Now();
            var changes = new List<EntityChange>();
            var lightLevels = new List<LightLevelChange>();

            // Light level changes are diffed against the old list before Replace swaps it out;
            // moving this after Replace would compare the page with itself.
            if (data.Lights != null)
                lightLevels = ChangeDetector.LightLevels(_lights, data.Lights, now);

            // A null list in the page means "not polled this time" and leaves that entity list
            // untouched; an empty list clears it.
            Replace(EntityDescriptors.Light, ref _lights, data.Lights, changes, now);
            Replace(EntityDescriptors.Shade, ref _shades, data.Shades, changes, now);
            Replace(EntityDescriptors.DoorSensor, ref _doorSensors, data.DoorSensors, changes, now);
            Replace(EntityDescriptors.OccupancySensor, ref _occupancySensors, data.OccupancySensors, changes, now);
            Replace(EntityDescriptors.PhotoSensor, ref _photoSensors, data.PhotoSensors, changes, now);
            Replace(EntityDescriptors.DoorLock, ref _locks, data.Locks, changes, now);
            Replace(EntityDescriptors.SecurityDevice, ref _securityDevices, data.SecurityDevices, changes, now);

            // One page yields at most one revision step, however many entity lists changed.
            return Finish(changes, lightLevels);
        }
    }

    /// <summary>Applies a medium-poll page (thermostats, media rooms, scenes).</summary>
    public HouseUpdateResult ApplyMedium(MediumPollData data)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));

        foreach (var media in data.MediaRooms ?? Enumerable.Empty<MediaRoom>())
        {
            if (media == null) continue;
            media.VolumePercent = Conversions.LevelToPercent(media.Volume);
        }

        lock (_gate)
        {
            var now = Now();
            var changes = new List<EntityChange>();

            Replace(EntityDescriptors.Thermostat, ref _thermostats, data.Thermostats, changes, now);
            Replace(EntityDescriptors.MediaRoom, ref _mediaRooms, data.MediaRooms, changes, now);
            Replace(EntityDescriptors.Scene, ref _scenes, data.Scenes, changes, now);

            // Only fast polls report light level changes; the other tiers pass null.
            return Finish(changes, null);
        }
    }

    /// <summary>Applies a slow-poll page (the house shape: rooms).</summary>
    public HouseUpdateResult ApplySlow(SlowPollData data)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));

        lock (_gate)
        {
            var now = Now();
            var changes = new List<EntityChange>();
            Replace(EntityDescriptors.Room, ref _rooms, data.Rooms, changes, now);
            return Finish(changes, null);
        }
    }

    /// <summary>
    /// Records whether the collector has a long-lived token, as reported by
    /// <see cref="GetApiState"/>.
    /// </summary>
    public void SetTokenFound(bool found)
    {
        lock (_gate)
        {
            _tokenChecked = true;
            _tokenFound = found;
        }
    }

    /// <summary>Records a successful poll page.</summary>
    public bool RecordPollSuccess()
    {
        lock (_gate)
        {
            var now = Now();
            _lastPollUtc = now;
            _lastSuccessUtc = now;
            _consecutiveFailures = 0;
            _failingSinceUtc = null;
            return SetReachability(reachable: true, error: null);
        }
    }

    /// <summary>
    /// Records a poll page that did not return data. The API is marked
    /// unreachable with the given error, or a default message when none is given.
    /// </summary>
    public bool RecordPollFailure(string? error)
    {
        lock (_gate)
        {
            var now = Now();
            _lastPollUtc = now;
            // The failing-since time is stamped only on the first failure of a run, so it keeps
            // the start of the outage while the count grows.
            if (_consecutiveFailures == 0) _failingSinceUtc = now;
            _consecutiveFailures++;
            // A null or empty error becomes the default message, so two failures with no error
            // text compare equal and do not move the revision.
            return SetReachability(reachable: false, error: string.IsNullOrEmpty(error) ? "The API did not respond." : error!);
        }
    }

    /// <summary>Pipeline state of the collector.</summary>
    public ApiState GetApiState()
    {
        lock (_gate)
        {
            return new ApiState(_tokenChecked, _tokenFound, _reachable, _apiError, _consecutiveFailures, _failingSinceUtc, _lastPollUtc, _lastSuccessUtc);
        }
    }

    /// <summary>Sets the alert counts. The engine owns the rules; the store owns the figure.</summary>
    public bool SetAlertCounts(int active, int critical)
    {
        lock (_gate)
        {
            // Unchanged counts return false without bumping, keeping the revision tied to real
            // changes.
            if (active == _activeAlerts && critical == _criticalAlerts) return false;
            _activeAlerts = active;
            _criticalAlerts = critical;
            Bump();
            return true;
        }
    }

    /// <summary>The full snapshot (cold start).</summary>
    public HouseSnapshot GetSnapshot()
    {
        lock (_gate)
        {
            return BuildSnapshot();
        }
    }

    /// <summary>
    /// A conditional snapshot: when the caller already holds the current
    /// revision, only that revision is returned instead of the full snapshot.
    /// </summary>
    public SnapshotResponse GetSnapshot(long? sinceRevision)
    {
        lock (_gate)
        {
            // A null since-revision always gets the full snapshot.
            if (sinceRevision.HasValue && sinceRevision.Value == _revision)
                return new SnapshotUnchanged { Revision = _revision };

            return BuildSnapshot();
        }
    }

    private HouseSnapshot BuildSnapshot()
    {
        return new HouseSnapshot
        {
            Revision = _revision,
            GeneratedUtc = IsoUtc.Format(Now()),
            ApiReachable = _reachable,
            ApiError = _apiError,
            Summary = _summary,
            Rooms = _rooms,
            Lights = _lights,
            Shades = _shades,
            Scenes = _scenes,
            DoorSensors = _doorSensors,
            OccupancySensors = _occupancySensors,
            PhotoSensors = _photoSensors,
            Locks = _locks,
            SecurityDevices = _securityDevices,
            Thermostats = _thermostats,
            MediaRooms = _mediaRooms,
        };
    }

    /// <summary>
    /// Replaces one entity list when the incoming page differs from it. The
    /// incoming items are adopted directly into a new list, without null entries.
    /// </summary>
    private static void Replace<T>(EntityDescriptor<T> descriptor, ref List<T> current, List<T>? incoming,
        List<EntityChange> changes, DateTime now)
        where T : class
    {
        // Null incoming is skipped before diffing, so ChangeDetector never sees a null page.
        if (incoming == null) return;

        var diff = ChangeDetector.Diff(descriptor, current, incoming, now);
        // An identical page leaves the existing list in place and adds no changes.
        if (diff.Count == 0) return;

        changes.AddRange(diff);

        // Null entries are dropped only from the stored copy; they were still passed to the diff
        // above.
        var copy = new List<T>(incoming.Count);
        foreach (var item in incoming)
            if (item != null) copy.Add(item);
        current = copy;
    }

    private HouseUpdateResult Finish(List<EntityChange> changes, List<LightLevelChange>? lightLevels)
    {
        if (changes.Count > 0) Bump();
        return new HouseUpdateResult(_revision, changes, lightLevels);
    }

    private bool SetReachability(bool reachable, string? error)
    {
        // Compares both flag and message, so a new error text while still unreachable also moves
        // the revision.
        if (_reachable == reachable && _apiError == error) return false;
        _reachable = reachable;
        _apiError = error;
        Bump();
        return true;
    }

    private void Bump()
    {
        _revision++;
        // The summary is rebuilt inside Bump from a fresh snapshot, so it always matches the
        // revision it is published with.
        _summary = HouseSummaryCalculator.Compute(BuildSnapshot(), _activeAlerts, _criticalAlerts);
    }

    private DateTime Now() => IsoUtc.ToUtc(_utcNow());

    private static long UnixMilliseconds(DateTime utc)
    {
        // Example: 1970-01-01T00:00:01Z gives 1000.
        return (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
    }
}
