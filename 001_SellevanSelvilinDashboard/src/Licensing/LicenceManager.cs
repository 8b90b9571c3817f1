using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using Sellevan.Core.Data.Sqlite.Mono;
using Sellevan.Core.Utils;
using Sellevan.Licencing.Common.Models;
using Sellevan.LicencingServer.Client;
using Sellevan.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Sellevan.Selvilin.Dashboard.Licensing
{
    /// <summary>
    /// Drives the licence check: the licence server first, and the cached licence only
    /// when the server cannot be reached.
    /// </summary>
    public class LicenceManager : IDisposable
    {
        private const string LicenceServerUrl = "https://licensing-server.example/licenceapi/";
        private const string LicenceDbFileName = "SELLEVAN_db";

        // Hard ceilings on blocking work, so a stalled request cannot hang the caller.
        private const int LicenceCheckTimeoutMs = 10000;  // direct GET
        private const int ClientCheckTimeoutMs = 20000;   // LicencingServerClient check
        private const int LicensingSettleMs = 2000;       // time to fire LicensingChanged before reading Iset

        private readonly string _productId;
        private readonly ILog _log;
        private LicencingServerClient _client;

        public LicenceManager(string productId, ILog log = null)
        {
            _productId = productId;
            // On CrestronConsoleLog, ForContext returns the same logger.
            _log = (log ?? new CrestronConsoleLog()).ForContext("Licence");
            // Before any Initialize, the manager reads as not licensed, with a reason.
            State = LicenceState.Unverified;
            FailureReason = "The licence has not been checked yet.";
        }

        private void Log(string message)
        {
            _log.Event(LogEventLevel.Info, message);
        }

        public LicenceState State { get; private set; }

        public string FailureReason { get; private set; }

        public bool IsLicensed => State == LicenceState.Licensed;

        public LicencingServerClient Client => _client;

        public string ActiveLicenceKey => _client != null ? _client.ActiveLicenceKey : null;

        /// <summary>
        /// Raised when the licensing client reports a licensing change.
        /// </summary>
        public event EventHandler LicensingChanged;

        /// <summary>
        /// Initialises the licensing client for the supplied key and returns whether the
        /// driver is now licensed. Blocks until the server answers or is found unreachable.
        /// </summary>
        public bool Initialize(string licenceKey)
        {
            // Replacing the key must not orphan the previous client.
            Dispose();

            // Reset first, so a failed Initialize never keeps the previous key's Licensed state.
            State = LicenceState.Unverified;
            FailureReason = null;

            if (string.IsNullOrEmpty(licenceKey))
            {
                State = LicenceState.Rejected;
                FailureReason = "No licence key was entered.";
                Log("Licence check: no key entered.");
                return false;
            }

            var hardwareId = GetHardwareId();
            // The folder must exist before SQLite opens the database file inside it.
            Directory.CreateDirectory(CrestronFileHelperClass.LicenceFolder);
            var licenceClientDbFactory = new SqliteLicenceClientDbFactory(new SqliteInstanceCreator(CrestronFileHelperClass.LicenceFolder + "/" + LicenceDbFileName));
            _client = new LicencingServerClient(
                new SellevanHttpClient(),
                LicenceServerUrl,
                _log.ForContext("SELLEVAN.Licencing"),
                licenceClientDbFactory,
                hardwareId,
                _productId,
                licenceKey);

            // Pass the client's licensing changes on to this manager's subscribers.
            var licensingSettled = new ManualResetEvent(false);
            // Subscribed before any check, so a change raised during the probe or the fallback is
            // not missed. It also releases the settle waits.
            _client.LicensingChanged += (s, a) =>
            {
                licensingSettled.Set();
                RaiseLicensingChanged();
            };

            // Only the key's length is logged, never the key.
            Log($"Licence check starting. product='{_productId}' hardwareId='{hardwareId}' keyLength={licenceKey?.Length ?? 0}");

            // 1. Direct server check. This is the authoritative answer about THIS key.
            var probe = TryDirectLicenceCheck(licenceKey);

            // A reached server is final. The cache is consulted only when the server was not
            // reached, even after a rejection.
            if (probe.Reached)
            {
                if (probe.Licensed)
                {
                    State = LicenceState.Licensed;

                    // Hydrate the client's own licence state off the critical path.
                    HydrateClientAsync(licensingSettled);
                }
                else
                {
                    State = LicenceState.Rejected;
                    // An empty server message falls back to a fixed rejection text.
                    FailureReason = string.IsNullOrEmpty(probe.Message) ? "The licence server rejected this licence key." : probe.Message;
                }
            }
            else
            {
                // 2. Server unreachable. Fall back to whatever is cached: run the client's own check, then trust its Iset flag.
                Log($"Licence server unreachable ({probe.Message}). Falling back to cached licence.");

                try
                {
                    // Throws TimeoutException after 20 s and leaves CheckLicence running. That is
                    // caught below like any other failure.
                    RunWithTimeout(() => _client.CheckLicence().GetAwaiter().GetResult(), ClientCheckTimeoutMs);
                }
                catch (Exception exception)
                {
                    Log($"Cached licence check failed: {exception.GetBaseException().Message}");
                }

                // Gives a late LicensingChanged up to 2 s to arrive before Iset is read. Timing
                // out here is not an error.
                licensingSettled.WaitOne(LicensingSettleMs);

                if (_client.Iset)
                {
                    State = LicenceState.Licensed;
                    Log("Using cached licence (server unreachable).");
                }
                else
                {
                    // Unverified rather than Rejected, because the key was never judged.
                    State = LicenceState.Unverified;
                    FailureReason = $"The licence server could not be reached ({probe.Message}) and no validated licence is cached on this processor.";
                }
            }

            // The key appears only as "(set)" or "(null)".
            Log($"Licence resolved: State={State}{(FailureReason == null ? "" : $" reason='{FailureReason}'")} activeKey='{(ActiveLicenceKey == null ? "(null)" : "(set)")}'");

            return IsLicensed;
        }

        /// <summary>
        /// Runs the client's own CheckLicence off the calling thread so the client can populate its internal state. The result is informational only, since Licensed is already established by the direct probe.
        /// </summary>
        private void HydrateClientAsync(ManualResetEvent licensingSettled)
        {
            // Captured so the task keeps this client even if Initialize or Dispose replaces
            // _client in the meantime.
            var client = _client;
            if (client == null)
            {
                return;
            }

            Task.Run(() =>
            {
                try
                {
                    // The result is logged only and never changes State.
                    var licence = client.CheckLicence().GetAwaiter().GetResult();
                    licensingSettled.WaitOne(LicensingSettleMs);
                    Log($"Client licence state hydrated. Iset={client.Iset} expires='{client.LicenceExpire ?? "(none)"}'" + (licence == null ? "" : $" status='{licence.Status}'"));
                }
                catch (Exception exception)
                {
                    Log($"Client licence hydration failed - the Product Wrapper will report the driver as unlicensed: {exception.GetBaseException().Message}");
                }
            });
        }

        /// <summary>
        /// A single, unambiguous answer: the licence server is authoritative about whether THIS key is valid for THIS product. Reached=false means the server could not be spoken to at all, which is the only situation in which the cached licence data should be used.
        /// </summary>
        private DirectCheckResult TryDirectLicenceCheck(string licenceKey)
        {
            try
            {
                var licenceDomain = GetLicenceDomain();
                // Every query value is URI-escaped.
                var url = $"{LicenceServerUrl}?woo_sl_action=activate&product_unique_id={Uri.EscapeDataString(_productId)}&licence_key={Uri.EscapeDataString(licenceKey)}&domain={Uri.EscapeDataString(licenceDomain)}";

                Log($"Direct licence check. domain='{licenceDomain}'");

                var stopWatch = Stopwatch.StartNew();
                var body = RunWithTimeout(() => HttpGet(url), LicenceCheckTimeoutMs);
                // The hash is masked before logging, keeping its spacing. For example, "hash":
                // "abc" logs as "hash": "***".
                var scrubbed = Regex.Replace(body, "(\"hash\"\\s*:\\s*\")[^\"]*\"", "$1***\"");
                Log($"Direct licence check responded in {stopWatch.ElapsedMilliseconds}ms. Body: {scrubbed}");

                // A body that is not a JSON array throws, and the catch below then reports the
                // server as unreached.
                var response = JArray.Parse(body);

                // An empty array also counts as unreached, so the cached licence decides.
                if (response.Count == 0)
                {
                    return new DirectCheckResult { Reached = false, Message = "the server returned an empty response" };
                }

                var entry = response[0];
                var status = (string)entry["status"];
                var statusCode = (string)entry["status_code"];
                var licenceStatus = (string)entry["licence_status"];
                var message = (string)entry["message"];

                // Accept either the status or the explicit status_code, and the licence_status the server derives, as the true/false signal.
                var licensed = string.Equals(status, "success", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(statusCode, "s100", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(licenceStatus, "active", StringComparison.OrdinalIgnoreCase);

                Log($"Direct licence check parsed. status='{status}' status_code='{statusCode}' licence_status='{licenceStatus}' => licensed={licensed}");

                return new DirectCheckResult
                {
                    Reached = true,
                    Licensed = licensed,
                    Message = string.IsNullOrEmpty(message) ? $"the licence server reported '{licenceStatus ?? status}'" : message
                };
            }
            catch (Exception exception)
            {
                var reason = exception.GetBaseException().Message;
                Log($"Direct licence check could not reach the server: {reason}");
                // Timeouts and parse errors land here too, as Reached=false.
                return new DirectCheckResult { Reached = false, Message = reason };
            }
        }

        /// <summary>
        /// A single direct GET with TLS 1.2 forced, bounded to the licence check timeout.
        /// </summary>
        private static string HttpGet(string url)
        {
            // The protocol is set process-wide, not only for this request.
            ServicePointManager.SecurityProtocol = global::System.Net.SecurityProtocolType.Tls12;

            using (var client = new HttpClient())
            {
                // Matches the 10 s RunWithTimeout ceiling that wraps this call.
                client.Timeout = TimeSpan.FromMilliseconds(LicenceCheckTimeoutMs);
                // The body is returned whatever the status code, and parsing it then decides the
                // outcome.
                var response = client.GetAsync(url).GetAwaiter().GetResult();
                return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// The hardware id stripped of colons and lower-cased, sent to the licence server as the domain.
        /// </summary>
        private static string GetLicenceDomain()
        {
            // For example, "a-B-00:11:22" becomes "a-b-001122".
            return GetHardwareId().Replace(":", String.Empty).ToLower();
        }

        /// <summary>
        /// Enforces a hard ceiling on blocking work - throws a TimeoutException rather than hanging the caller indefinitely. The underlying task may still be running and will be abandoned; its result is then ignored.
        /// </summary>
        private static T RunWithTimeout<T>(Func<T> func, int timeoutMs)
        {
            var task = Task.Run(func);

            // On timeout the task is abandoned. A faulted task throws AggregateException, which
            // callers unwrap with GetBaseException.
            if (!task.Wait(timeoutMs))
            {
                throw new TimeoutException();
            }

            return task.Result;
        }

        private void RaiseLicensingChanged()
        {
            // Copied once so an unsubscribe between the test and the call cannot leave a null
            // handler.
            var handler = LicensingChanged;
            if (handler != null)
            {
                // Raised on whichever thread the client raised its own event.
                handler(this, EventArgs.Empty);
            }
        }

        private static string GetHardwareId()
        {
            string macAddressString = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0);
            // Changing the room id, the prompt name or the MAC of adapter 0 changes both the
            // client's id and the domain sent to the server.
            return $"{InitialParametersClass.RoomId}-{InitialParametersClass.ControllerPromptName}-{macAddressString}";
        }

        /// <summary>
        /// Releases the licensing client so a new one can take its place. Idempotent.
        /// </summary>
        public void Dispose()
        {
            // Safe to call repeatedly. State and FailureReason are left as they were.
            if (_client == null)
            {
                return;
            }

            _client.Dispose();
            _client = null;
        }

        private class DirectCheckResult
        {
            public bool Reached { get; set; }

            public bool Licensed { get; set; }

            public string Message { get; set; }
        }
    }
}
