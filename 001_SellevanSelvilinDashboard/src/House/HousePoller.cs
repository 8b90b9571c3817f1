using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.Selvilin.Dashboard.Runtime;
using Sellevan.Dashboard.Engine.Polling;
using Sellevan.Dashboard.Engine.State;
using Sellevan.Logging.Abstractions;
using Pyng.Library;
using Pyng.Library.Models;

namespace Sellevan.Selvilin.Dashboard.House
{
    /// <summary>
    /// Keeps the house model up to date by calling the house's own Pyng Web API, in the background.
    ///
    /// Every reading is mapped through <see cref="PyngMapper"/> into the house state store. The
    /// groups are polled on the scheduler's cadence, and each endpoint's health is tracked so that
    /// a failing endpoint cools off instead of being asked on every pass.
    /// </summary>
    internal sealed class HousePoller : IDisposable
    {
        private readonly ILog _log;

        private readonly PyngClient _client;

        // What the last poll found, kept so the status can show it.
        private bool _tokenFound;
        private string _tokenError;
        private bool? _apiReachable;   // null until a poll runs
        private string _apiError;
        private bool? _loginOk;        // null until the processor has answered a call
        private string _loginError;
        private DateTime? _startedUtc;
        private bool _anyCallRecorded;
        private readonly object _gate = new object();
        private readonly EndpointHealthTracker _endpoints = new EndpointHealthTracker(() => DateTime.UtcNow);
        private readonly Dictionary<string, TimeSpan> _routeIntervals =
            new Dictionary<string, TimeSpan>(StringComparer.Ordinal);

        private readonly HouseStateStore _store;
        private readonly Action<string> _groupApplied;

        private readonly PollScheduler _scheduler;
        // The tick runs on its own thread per <see cref="BackgroundLoop"/>.
        private readonly BackgroundLoop _loop;

        public HousePoller(
            ILog log,
            PyngClient client,
            HouseStateStore store,
            Action<string> groupApplied)
        {
            if (client == null)
                throw new ArgumentNullException("client");
            // Only the client and the store are required. The log and the group callback may be
            // null.
            if (store == null) throw new ArgumentNullException("store");
            _log = log;
            _client = client;
            _store = store;
            _groupApplied = groupApplied;
            PollPlan defaults = PollPlan.CreateDefault();
            // Only these three groups from the default plan are scheduled.
            _scheduler = new PollScheduler(
                new PollPlan(new[]
                {
                    defaults.Find("slow"),
                    defaults.Find("fast"),
                    defaults.Find("medium")
                }),
                () => DateTime.UtcNow);
            // The error handler only logs. The message states that the loop carries on.
            _loop = new BackgroundLoop(
                "Dashboard house poller",
                Tick,
                (name, exception) => Log(LogEventLevel.Error,
                    "The house poller loop caught an error and carries on: {Error}",
                    exception.GetBaseException().ToString()));

        }

        /// <summary>The schedule the poller ticks, exposed for probes and tests.</summary>
        public PollScheduler Scheduler { get { return _scheduler; } }

        /// <summary>When the poller started, or null before it has been started.</summary>
        public DateTime? StartedUtc { get { lock (_gate) { return _startedUtc; } } }

        /// <summary>Whether a Web API token has been read from the processor.</summary>
        public bool TokenFound { get { lock (_gate) { return _tokenFound; } } }
        public string TokenError { get { lock (_gate) { return _tokenError; } } }

        /// <summary>Whether the last poll reached the API at all (not a token problem).</summary>
        public bool? ApiReachable { get { lock (_gate) { return _apiReachable; } } }
        public string ApiError { get { lock (_gate) { return _apiError; } } }

        /// <summary>
        /// Whether the processor has accepted a call. Null until one has been answered, so a
        /// login that has never been seen shows as unknown rather than refused.
        /// </summary>
        public bool? LoginOk { get { lock (_gate) { return _loginOk; } } }
        public string LoginError { get { lock (_gate) { return _loginError; } } }

        public void Start()
        {
            lock (_gate)
            {
                // Start works only once. The start time is claimed under the lock, so a second or
                // concurrent call returns before the token check and the loop start.
                if (_startedUtc != null) return;
                _startedUtc = DateTime.UtcNow;
            }

            CheckToken();
            _loop.Start();
            Log(LogEventLevel.Information, "House poller started. TokenFound={TokenFound}",
                TokenFound);
        }

        /// <summary>
        /// Stops the poller loop, waiting up to <paramref name="timeout"/> for it to finish.
        /// </summary>
        public bool Stop(TimeSpan timeout)
        {
            return _loop.Stop(timeout);
        }

        private TimeSpan Tick()
        {
            foreach (string group in _scheduler.TakeDue())
            {
                bool success = false;

                try
                {
                    // A stop seen before a group runs ends the pass with that group completed as
                    // failed.
                    if (_loop.IsStopping) return TimeSpan.Zero;
                    success = RunGroup(group);
                }
                finally
                {
                    // Complete runs even when RunGroup throws or the pass returns early for a
                    // stop. Every group TakeDue handed out is reported back, with success false in
                    // those cases.
                    _scheduler.Complete(group, success);
                }

                // After a stop, the callback is skipped but the group has already been completed.
                if (_loop.IsStopping) return TimeSpan.Zero;

                // The callback runs after every completed group, failed ones included. Its
                // exceptions are logged so that the remaining due groups still run.
                if (_groupApplied != null)
                {
                    try
                    {
                        _groupApplied(group);
                    }
                    catch (Exception exception)
                    {
                        Log(LogEventLevel.Error, "After the {Group} poll: {Error}", group,
                            exception.GetBaseException().Message);
                    }
                }
            }

            // When the scheduler has nothing due, the loop waits one second.
            return _scheduler.UntilNextDue() ?? TimeSpan.FromSeconds(1);
        }

        // The interval is taken from the scheduler's plan for the group, with a default when
        // the plan does not know it.
        private bool RunGroup(string group)
        {
            List<CallOutcome> outcomes = new List<CallOutcome>();
            PollGroupDefinition definition = _scheduler.Plan.Find(group);
            // A group missing from the plan is given 5 seconds.
            TimeSpan groupInterval = definition == null
                ? TimeSpan.FromSeconds(5)
                : definition.Interval;

            switch (group)
            {
                case "slow":
                {
                    // The token file is read again on every slow pass, so a token added or removed
                    // after Start is picked up.
                    CheckToken();

                    IReadOnlyList<PyngRoom> rooms = Call(
                        outcomes, groupInterval,
                        "rooms", delegate { return _client.GetRooms(); });

                    // rooms is null when the call failed or was cooling off, and it is still
                    // passed to the mapper. Unlike fast and medium, a stopping slow pass goes on
                    // to Record.
                    if (!_loop.IsStopping)
                        _store.ApplySlow(PyngMapper.MapSlow(rooms));
                    break;
                }

                case "fast":
                {
                    IReadOnlyList<PyngLight> lights = Call(outcomes, groupInterval,
                        "lights", delegate { return _client.GetLights(); });
                    IReadOnlyList<PyngShade> shades = Call(outcomes, groupInterval,
                        "shades", delegate { return _client.GetShades(); });
                    IReadOnlyList<PyngSensor> sensors = Call(outcomes, groupInterval,
                        "sensors", delegate { return _client.GetSensors(); });
                    IReadOnlyList<PyngDoorLock> locks = Call(outcomes, groupInterval,
                        "doorlocks", delegate { return _client.GetDoorLocks(); });
                    IReadOnlyList<PyngSecurityDevice> security = Call(outcomes, groupInterval,
                        "securitydevices", delegate { return _client.GetSecurityDevices(); });

                    // A stopping pass neither applies nor records what it got.
                    if (_loop.IsStopping) return false;

                    NoteUnclassifiedSensors(sensors);
                    _store.ApplyFast(PyngMapper.MapFast(lights, shades, sensors, locks, security));
                    break;
                }

                case "medium":
                {
                    IReadOnlyList<PyngThermostat> thermostats = Call(outcomes, groupInterval,
                        "thermostats", delegate { return _client.GetThermostats(); });
                    IReadOnlyList<PyngMediaRoom> media = Call(outcomes, groupInterval,
                        "mediarooms", delegate { return _client.GetMediaRooms(); });
                    IReadOnlyList<PyngScene> scenes = Call(outcomes, groupInterval,
                        "scenes", delegate { return _client.GetScenes(); });

                    if (_loop.IsStopping) return false;
                    _store.ApplyMedium(PyngMapper.MapMedium(thermostats, media, scenes));
                    break;
                }

                default:
                    return false;
            }

            // This result becomes the success that Tick hands to the scheduler's Complete.
            return Record(group, outcomes);
        }

        // Returns null instead of throwing, so one endpoint failing leaves the rest of
        // the poll applying. Returns null as well when the endpoint is cooling off:
        // nothing is sent and the previous reading stays on screen.
        private IReadOnlyList<T> Call<T>(List<CallOutcome> outcomes, TimeSpan groupInterval,
            string route, Func<PyngResult<IReadOnlyList<T>>> call)
        {
            // The stop is seen before the next endpoint is asked.
            if (_loop.IsStopping) return null;

            // The interval configured for this route, kept for reporting failing endpoints.
            lock (_gate) { _routeIntervals[route] = groupInterval; }

            // A route that is cooling off adds no outcome and sends nothing.
            if (!_endpoints.ShouldCall(route, groupInterval))
                return null;

            PyngResult<IReadOnlyList<T>> result;
            CallOutcome outcome;

            try
            {
                result = call();
            }
            catch (Exception exception)
            {
                // The caller will not record an outcome for a stopping pass.
                if (_loop.IsStopping) return null;

                string failing = route + " threw: " + exception.GetBaseException().Message;
                outcomes.Add(new CallOutcome
                {
                    Route = route,
                    Ok = false,
                    Failure = PyngFailure.Transport,
                    Summary = failing
                });

                // An exception is counted as a transport failure of this route.
                NoteEndpoint(_endpoints.RecordFailure(route, false, 0,
                    "threw|" + exception.GetBaseException().GetType().Name, failing, groupInterval));
                return null;
            }

            if (_loop.IsStopping) return null;

            outcome = new CallOutcome
            {
                Route = route,
                Ok = result.Ok,
                Failure = result.Failure,
                HttpStatus = result.HttpStatus,
                Summary = result.Ok ? null : result.ToString()
            };

            outcomes.Add(outcome);
            NoteEndpoint(result.Ok
                ? _endpoints.RecordSuccess(route)
                : _endpoints.RecordFailure(route, !IsUnreachable(result.Failure), result.HttpStatus,
                    FailureSignature(result), FailureText(result), groupInterval));
            NoteLogin(result);

            // A failed result still leaves its outcome and health record. Only the data is
            // withheld.
            if (!result.Ok) return null;
            return result.Data;
        }

        // Which way it failed and what it said, so that one failing way is one count and is
        // distinguished from another.
        private static string FailureSignature<T>(PyngResult<T> result)
        {
            // Example: ServerError, status 500, error source 3 and message "busy" give
            // "ServerError|500|3|busy". Two failures that differ only in their message are counted
            // separately.
            return result.Failure + "|" + result.HttpStatus + "|" + result.ErrorSource
                + "|" + result.ErrorMessage;
        }

        // The readable text for a failure: the processor's own message when it sends one,
        // otherwise the HTTP status, then what its error source means.
        private static string FailureText<T>(PyngResult<T> result)
        {
            // Example: ServerError with no message, status 503, no error source and an empty body
            // gives "ServerError: HTTP 503, empty body".
            string text = result.Failure.ToString();
            if (!string.IsNullOrEmpty(result.ErrorMessage))
                text = text + ": " + result.ErrorMessage;
            else if (result.HttpStatus != 0)
                text = text + ": HTTP " + result.HttpStatus;

            if (result.ErrorSource.HasValue)
                text = text + " (errorSource " + result.ErrorSourceDescription + ")";

            if (result.HttpStatus != 0 && string.IsNullOrEmpty(result.RawBody))
                text += ", empty body";

            return text;
        }

        // The endpoints currently failing, or null until the first poll has recorded a call.
        public List<EndpointFailure> GetFailingEndpoints()
        {
            Dictionary<string, TimeSpan> intervals;
            lock (_gate)
            {
                if (!_anyCallRecorded) return null;
                // The intervals are copied under the lock so GetFailing runs outside it on a
                // snapshot. Routes never polled report TimeSpan.Zero.
                intervals = new Dictionary<string, TimeSpan>(_routeIntervals, StringComparer.Ordinal);
            }

            return _endpoints.GetFailing(route =>
            {
                TimeSpan interval;
                return intervals.TryGetValue(route, out interval) ? interval : TimeSpan.Zero;
            });
        }

        // The API counts as reachable when any call succeeded or failed for a reason other
        // than reachability.
        private bool Record(string group, List<CallOutcome> outcomes)
        {
            // An empty list means every route was skipped, either because it was cooling off or
            // because the loop was stopping. The pass then counts as a success unless stopping,
            // and reachability, the API error and the store stay as they were.
            if (outcomes.Count == 0)
                return !_loop.IsStopping;

            // This is set only once an outcome exists, so a run where every route so far was
            // skipped still reports null.
            lock (_gate) { _anyCallRecorded = true; }

            // IsUnreachable includes the token and server failures. So a group where every call
            // failed with TokenRejected or ServerError counts as unreachable, while a single
            // failure of any other kind makes it reachable.
            bool reachable = outcomes.Any(o => o.Ok || !IsUnreachable(o.Failure));
            string firstError = outcomes.Where(o => !o.Ok).Select(o => o.Summary).FirstOrDefault();

            lock (_gate)
            {
                _apiReachable = reachable;
                // A reachable pass clears the previous error.
                _apiError = reachable ? null : firstError;
            }

            if (reachable)
                _store.RecordPollSuccess();
            else
                _store.RecordPollFailure(firstError);

            return reachable;
        }

        private static bool IsUnreachable(PyngFailure failure)
        {
            return failure == PyngFailure.NoCredentials || failure == PyngFailure.Transport
                || failure == PyngFailure.Timeout || failure == PyngFailure.TokenRejected
                || failure == PyngFailure.TokenMissing || failure == PyngFailure.ServerError;
        }

        // Reads what the result says about the login and the token.
        private void NoteLogin<T>(PyngResult<T> result)
        {
            lock (_gate)
            {
                // Any success marks the login as accepted. Token failures mark it refused,
                // NoCredentials clears the token flag, and other failures leave both untouched.
                if (result.Ok)
                {
                    _loginOk = true;
                    _loginError = null;
                }
                else if (result.Failure == PyngFailure.TokenRejected
                    || result.Failure == PyngFailure.TokenMissing)
                {
                    _loginOk = false;
                    _loginError = result.ErrorMessage ?? result.Failure.ToString();
                }
                else if (result.Failure == PyngFailure.NoCredentials)
                {
                    // A file that no longer yields a token is the same problem as one that
                    // never did.
                    _tokenFound = false;
                    _tokenError = result.ErrorMessage;
                }
            }

            // The store is updated outside the lock.
            if (result.Failure == PyngFailure.NoCredentials)
                _store.SetTokenFound(false);
        }

        private void CheckToken()
        {
            // Reading the processor config must not throw out of the poll.
            bool found;
            string reason;

            try
            {
                found = Pyng.Library.Token.SystemConfigTokenReader.TryReadTokenFromFile(
                    "/user/Data/Configuration/SystemConfig.cfg") != null;
                reason = found
                    ? null
                    : Pyng.Library.Token.SystemConfigTokenReader.DiagnoseFile(
                        "/user/Data/Configuration/SystemConfig.cfg");
            }
            catch (Exception exception)
            {
                found = false;
                reason = "Could not read the processor config: " + exception.GetBaseException().Message;
            }

            bool changed;
            lock (_gate)
            {
                // The reason is compared as well as the flag, so a change of reason is logged
                // again but an unchanged state is not logged on every slow pass.
                changed = found != _tokenFound || reason != _tokenError;
                _tokenFound = found;
                _tokenError = reason;
            }

            // The store is told on every check, changed or not.
            _store.SetTokenFound(found);

            if (changed)
            {
                if (found)
                    Log(LogEventLevel.Information, "Web API token found.");
                else
                    Log(LogEventLevel.Warning,
                        "No usable Web API token: {Reason}", reason ?? "unknown");
            }
        }

        // Mirrors the tracker's decision into the program's log: recoveries as information, failures
        // as a warning, when the tracker asked.
        private void NoteEndpoint(EndpointLogDecision decision)
        {
            // A null decision or one the tracker did not flag for logging writes nothing.
            if (decision == null || !decision.ShouldLog)
                return;

            Log(decision.IsWarning ? LogEventLevel.Warning : LogEventLevel.Information,
                "{EndpointHealth}", decision.Message);
        }

        /// <summary>
        /// Starting at -1 means the first pass always sets the count. A first count of 0 logs
        /// nothing.
        /// </summary>
        private int _unclassifiedSensors = -1;

        // The count is logged only when it changes.
        private void NoteUnclassifiedSensors(IReadOnlyList<PyngSensor> sensors)
        {
            if (sensors == null) return;

            int unclassified = PyngMapper.SplitSensors(sensors).Unclassified;
            if (unclassified == _unclassifiedSensors) return;

            _unclassifiedSensors = unclassified;
            if (unclassified > 0)
            {
                Log(LogEventLevel.Warning,
                    "{Count} sensor(s) are of a kind the dashboard does not show (not door, occupancy or photo).",
                    unclassified);
            }
        }

        private void Log(LogEventLevel level, string template, params object[] values)
        {
            // The log is optional. With none, all logging is skipped.
            if (_log == null) return;

            try
            {
                // Logging must never stop a poll or throw out of the background thread.
                _log.Event(level, template, values);
            }
            catch
            {
            }
        }

        public void Dispose()
        {
            // Dispose waits up to 2 seconds and ignores whether the loop finished.
            Stop(TimeSpan.FromSeconds(2));
        }

        private sealed class CallOutcome
        {
            public string Route;
            public bool Ok;
            public PyngFailure Failure;
            public int HttpStatus;
            public string Summary;
        }
    }
}
