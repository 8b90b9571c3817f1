/*
 * Keeps this instance reachable at the shared CWS path "sellevan-dashboard": it starts an
 * in-process controller there, registers the dashboard API under the route prefix plus a check
 * route that answers with a per-instance token, and then fetches that route over loopback to learn
 * which listener really answers. Bind does a first bind-and-check and starts a timer; each tick
 * either rebinds after a Failed verdict or only checks again. State, detail, controller and timer
 * are shared under _gate, and _busy keeps bind-and-check runs from overlapping. Release is final:
 * later ticks, binds and verdicts are dropped. Each change of state or detail goes to the changed
 * callback.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using Sellevan.Cws.Interfaces;
using Sellevan.Crestron.Cws;
using Sellevan.Dashboard.Engine.Troubleshooting;
using Sellevan.Logging.Abstractions;

namespace Sellevan.Selvilin.Dashboard.Cws
{
    /// <summary>
    /// Hosts this instance at the fixed path, in-process, and keeps it there.
    /// </summary>
    internal sealed class FixedAddressHost
    {
        /// <summary>Bounds for each request of the check.</summary>
        public static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Used both as the controller's path and in the loopback URLs, so the check reaches
        /// whichever listener holds the path right now.
        /// </summary>
        private const string FixedPath = "sellevan-dashboard";
        private const string CheckRoute = "fixed-address-check";

        private readonly ILog _log;
        private readonly DashboardApi _api;
        private readonly string _routePrefix;
        private readonly object _gate = new object();
        private readonly Action _changed;
        /// <summary>
        /// HandleCheck sends this token back, and Check compares the fetched body against it to
        /// tell this instance's answer from another's.
        /// </summary>
        private readonly string _token;

        private CwsController _controller;
        private Timer _timer;
        private bool _released;

        /// <summary>Whether a bind-and-check is in flight.</summary>
        private bool _busy;

        /// <summary>
        /// What the browsers on the LAN are being redirected and QR-coded to right now.
        /// </summary>
        private FixedAddressState _state = FixedAddressState.NotBound;

        /// <summary>
        /// Explains the current state; changes in it alone still count as a change in SetState.
        /// </summary>
        private string _detail;

        public FixedAddressHost(ILog log, DashboardApi api, string routePrefix, string instanceId, Action changed)
        {
            if (api == null)
            {
                throw new ArgumentNullException("api");
            }

            _log = log;
            _api = api;
            _routePrefix = routePrefix;
            _changed = changed;
            // A fresh GUID for each host, so no two hosts, even of the same instance id, share a
            // token; e.g. a null id gives "instance:" and 32 hex digits, since "N" drops the
            // hyphens.
            _token = (instanceId ?? "instance") + ":" + Guid.NewGuid().ToString("N");
        }

        /// <summary>What the browsers on the LAN are being sent to.</summary>
        public FixedAddressState State { get { lock (_gate) { return _state; } } }

        public string Detail { get { lock (_gate) { return _detail; } } }

        /// <summary>
        /// Binds the fixed path and starts checking it, and keeps doing so.
        /// </summary>
        public void Bind()
        {
            try
            {
                BindAndCheck();
            }
            catch (Exception exception)
            {
                // A failure here still gets the timer below, whose tick rebinds a Failed address.
                // SetState drops the verdict if Release has already run.
                SetState(FixedAddressState.Failed, "Binding cws/" + FixedPath + " failed: " + exception.GetBaseException().Message);
            }

            // The timer is made once and never after Release, so calling Bind again keeps the
            // existing timer.
            lock (_gate)
            {
                if (!_released && _timer == null)
                {
                    // Due time and period are both RecheckInterval, so the first tick comes one
                    // interval after Bind, not at once.
                    _timer = new Timer(delegate { Recheck(); }, null, FixedAddress.RecheckInterval, FixedAddress.RecheckInterval);
                }
            }
        }

        /// <summary>Releases the listener and stops trying to keep it.</summary>
        public void Release(TimeSpan wait)
        {
            CwsController controller;
            Timer timer;
            // Fields are taken out under the lock and the slow work is done outside it, so a tick
            // waiting on _gate is not held behind a stopping listener.
            lock (_gate)
            {
                if (_released)
                {
                    return;
                }

                _released = true;
                controller = _controller;
                _controller = null;
                timer = _timer;
                _timer = null;
                // Set directly rather than through SetState, which drops anything once _released
                // is set, so no log or callback follows this reset.
                _state = FixedAddressState.NotBound;
                _detail = null;
            }

            if (timer != null)
            {
                // A failure to dispose the timer is ignored so the controller below is still
                // stopped.
                try { timer.Dispose(); } catch { }
            }

            if (controller != null && !StopBounded(controller, wait))
            {
                Log(LogEventLevel.Warning, "The listener on cws/{Path} is still stopping after {Seconds} s; teardown carries on without it.", FixedPath, (int)wait.TotalSeconds);
            }

            Log(LogEventLevel.Info, "Fixed address cws/{Path} released.", FixedPath);
        }

        private void BindAndCheck()
        {
            // Claimed under the lock so that Bind and a tick that meet here return at once instead
            // of queueing a second bind.
            lock (_gate)
            {
                if (_released || _busy)
                {
                    return;
                }

                _busy = true;
            }

            try
            {
                // Checked again because Release can run between the two lock blocks; without it a
                // controller could start after Release had already stopped the old one.
                lock (_gate)
                {
                    if (_released)
                    {
                        return;
                    }

                    // Creating, starting and storing the controller all under _gate means Release
                    // never misses a started controller. If Start throws, nothing is stored and
                    // the exception reaches Bind's catch, which sets Failed, or Recheck's, which
                    // only logs, leaving Failed for the next tick.
                    var controller = new CwsController(FixedPath, _log == null ? null : _log.ForContext("FixedAddress"));
                    _api.RegisterOn(controller, _routePrefix);
                    controller.RegisterHandler(CheckRoute, HandleCheck);
                    controller.Start();
                    _controller = controller;
                    // Bound means started but not yet checked; Check replaces it with a verdict,
                    // and this direct write raises no callback.
                    _state = FixedAddressState.Bound;
                    _detail = null;
                }

                Log(LogEventLevel.Info, "Fixed address: bound cws/{Path}/{Prefix} beside this instance's own path; checking it.", FixedPath, _routePrefix);

                // Runs outside the lock because it can wait on two network timeouts.
                Check();
            }
            finally
            {
                // Cleared even when binding or checking throws; otherwise no later tick could run.
                lock (_gate)
                {
                    _busy = false;
                }
            }
        }

        /// <summary>
        /// Timer callback on a pool thread; the catch below keeps any exception from escaping it
        /// unhandled.
        /// </summary>
        private void Recheck()
        {
            try
            {
                FixedAddressState state;
                lock (_gate)
                {
                    // Skips the tick while Bind or an earlier tick is still working, e.g. a check
                    // waiting out both timeouts.
                    if (_released || _busy)
                    {
                        return;
                    }

                    state = _state;
                }

                // Only a Failed address is rebound. Any other state keeps its controller and
                // is only checked again.
                if (state == FixedAddressState.Failed)
                {
                    // The old controller is taken out under the lock and stopped outside it, for
                    // at most 5 s; if it is still stopping, the rebind goes ahead anyway.
                    CwsController stale;
                    lock (_gate)
                    {
                        stale = _controller;
                        _controller = null;
                    }

                    if (stale != null)
                    {
                        StopBounded(stale, TimeSpan.FromSeconds(5));
                    }

                    Log(LogEventLevel.Info, "Fixed address: retrying cws/{Path}.", FixedPath);
                    // BindAndCheck runs its own check, so returning here avoids checking twice.
                    BindAndCheck();
                    return;
                }

                Check();
            }
            catch (Exception exception)
            {
                Log(LogEventLevel.Warning, "Fixed address recheck failed: {Error}", exception.GetBaseException().Message);
            }
        }

        /// <summary>One check, and the verdict from it.</summary>
        private void Check()
        {
            // Plain HTTP is tried first; HTTPS only when HTTP gave no status at all. Any status,
            // even 404 or 500, counts as an answer.
            int? status;
            string body;
            string error;
            Fetch("http://127.0.0.1/cws/" + FixedPath + "/" + CheckRoute, out status, out body, out error);

            if (!status.HasValue)
            {
                var httpError = error;
                // The same out variables are reused, so HTTPS's status, body and error replace
                // HTTP's; e.g. refused on HTTP and a timeout on HTTPS give "http: <refusal>;
                // https: <timeout>".
                Fetch("https://127.0.0.1/cws/" + FixedPath + "/" + CheckRoute, out status, out body, out error);

                if (!status.HasValue)
                {
                    error = "http: " + httpError + "; https: " + error;
                }
            }

            // Status, body, this host's token and any transport error go to FixedAddress.Judge,
            // and its verdict is applied through SetState.
            var verdict = FixedAddress.Judge(status, body, _token, error);
            SetState(verdict.State, verdict.Detail);
        }

        /// <summary>
        /// One GET of our own fixed path through ourselves.
        /// </summary>
        private static void Fetch(string url, out int? status, out string body, out string error)
        {
            status = null;
            body = null;
            error = null;

            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                // Timeout bounds getting the response and ReadWriteTimeout bounds reading its
                // stream, each to CheckTimeout.
                request.Timeout = (int)CheckTimeout.TotalMilliseconds;
                request.ReadWriteTimeout = (int)CheckTimeout.TotalMilliseconds;
                // A redirect is returned as its own status rather than followed elsewhere.
                request.AllowAutoRedirect = false;
                // Goes straight to the loopback address, not through any configured proxy.
                request.Proxy = null;
                request.ServerCertificateValidationCallback = delegate { return true; };

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    status = (int)response.StatusCode;
                    body = Read(response);
                }
            }
            catch (WebException exception)
            {
                // A broken status is an answer, not a failure of the check.
                var response = exception.Response as HttpWebResponse;
                // Without a response (refused, timed out, name failure) the status stays null and
                // only the error text is set.
                if (response != null)
                {
                    using (response)
                    {
                        status = (int)response.StatusCode;
                        body = Read(response);
                    }

                    return;
                }

                error = exception.Message;
            }
            catch (Exception exception)
            {
                error = exception.GetBaseException().Message;
            }
        }

        /// <summary>
        /// Gives "" when there is no stream or reading fails, so a status with an unreadable body
        /// still counts as an answer.
        /// </summary>
        private static string Read(HttpWebResponse response)
        {
            try
            {
                using (var stream = response.GetResponseStream())
                {
                    if (stream == null)
                    {
                        return "";
                    }

                    using (var reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Writes the success envelope with the token as its data; any failure while writing is
        /// swallowed inside the handler.
        /// </summary>
        private void HandleCheck(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            try
            {
                response.SetStatusCode(200);
                response.SetContentType("application/json");
                response.SetContent("{\"status\":\"success\",\"data\":\"" + _token + "\"}");
            }
            catch
            {
            }
        }

        private void SetState(FixedAddressState state, string detail)
        {
            bool changed;
            lock (_gate)
            {
                // Verdicts that arrive after Release are dropped, so the state stays NotBound.
                if (_released)
                {
                    return;
                }

                // String != compares values, so a repeated verdict returns early: a stable Failed
                // address warns once per change, not on every tick.
                changed = state != _state || detail != _detail;
                _state = state;
                _detail = detail;
            }

            if (!changed)
            {
                return;
            }

            // Bound and NotBound are not logged here.
            if (state == FixedAddressState.Self)
            {
                Log(LogEventLevel.Info, "Fixed address cws/{Path} is serving this instance: {Detail}", FixedPath, detail);
            }
            else if (state == FixedAddressState.Unverified)
            {
                Log(LogEventLevel.Warning, "Fixed address cws/{Path} is bound but unverified: {Detail} Links use it.", FixedPath, detail);
            }
            else if (state == FixedAddressState.Failed)
            {
                Log(LogEventLevel.Warning, "Fixed address cws/{Path} is NOT serving this instance: {Detail} Links and QR codes fall back to this instance's own path; retrying every {Minutes} min.", FixedPath, detail, (int)FixedAddress.RecheckInterval.TotalMinutes);
            }

            // Called outside _gate, so the callback can read State and Detail; its exceptions are
            // logged, not thrown back into the check.
            if (_changed != null)
            {
                try { _changed(); }
                catch (Exception exception) { Log(LogEventLevel.Warning, "After a fixed address change: {Error}", exception.GetBaseException().Message); }
            }
        }

        /// <summary>
        /// Stops a controller without letting a slow one hold a timer callback or the
        /// process exit.
        /// </summary>
        private bool StopBounded(CwsController controller, TimeSpan wait)
        {
            // Stop runs on a pool task that is waited on for at most wait. True means Stop
            // returned or threw (logged inside the task); false means it timed out, and the task
            // is left running.
            try
            {
                return System.Threading.Tasks.Task.Run(delegate
                {
                    try { controller.Stop(); }
                    catch (Exception exception) { Log(LogEventLevel.Warning, "Stopping the listener on cws/{Path} failed: {Error}", FixedPath, exception.GetBaseException().Message); }
                }).Wait(wait);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// With no logger nothing is written, and a throwing logger is ignored so logging cannot
        /// break a bind, tick or release.
        /// </summary>
        private void Log(LogEventLevel level, string template, params object[] values)
        {
            if (_log == null)
            {
                return;
            }

            try { _log.Event(level, template, values); }
            catch { }
        }
    }
}
