/*
 * Exposes the dashboard driver over HTTP by registering one handler per route on a CWS controller
 * and forwarding each request to the IDashboardHost given at construction. Each handler runs
 * inside Guard and checks the HTTP method and, for most routes, that the host is the primary
 * instance. It then validates query parameters or the request body before calling the host. Every
 * outcome, including validation failures and thrown exceptions, goes through Respond, which writes
 * one JSON object with Status and Data and uses the reply's HTTP status. Each handler or helper
 * that needs the query string parses it afresh with ParseQuery, so the only state shared between
 * requests is _host.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Sellevan.Cws.Interfaces;
using Sellevan.Dashboard.Engine.Contract;
using Sellevan.Dashboard.Engine.Energy;
using Newtonsoft.Json;

namespace Sellevan.Selvilin.Dashboard.Cws
{
    /// <summary>
    /// The dashboard's HTTP side: the driver's data as JSON endpoints on a CWS controller.
    ///
    /// Every answer is a {"Status":..., "Data":...} object - OK with the data, or ERROR
    /// with the reason. Only the primary instance hands out data; any other driver answers
    /// with a failure instead of sitting silent.
    ///
    /// One request's failure is that request's answer, never the program's.
    /// </summary>
    public class DashboardApi
    {
        /// <summary>Bumped when an endpoint or a field below changes shape.</summary>
        public const string ApiVersion = "2";

        /// <summary>The history limit when the caller does not give one.</summary>
        const int DefaultHistoryLimit = 100;

        /// <summary>Every endpoint the controller serves.</summary>
        public static readonly string[] Routes = new[]
        {
            "version",
            "status",
            "snapshot",
            "alerts",
            "alerts/settings",
            "alerts/snooze",
            "alerts/dismiss",
            "system",
            "system/history",
            "system/command",
            "troubleshoot",
            "settings",
            "branding/logo",
            "dashboards",
            "dashboards/pin",
            "dashboards/pin/check",
            "energy/loads",
            "energy/loads/export",
            "energy/loads/import",
            "energy/summary",
            "energy/left-on",
            "history/climate",
            "history/occupancy",
            "history/export",
            "event-log",
        };

        /// <summary>
        /// The only instance state. Every handler reads it at request time, so IsPrimaryInstance
        /// and the data the host returns can change between requests without registering again.
        /// </summary>
        readonly IDashboardHost _host;

        /// <param name="controller">The CWS controller</param>
        /// <param name="host">The driver that answers</param>
        /// <param name="routePrefix">What every route starts with, including the trailing slash</param>
        public DashboardApi(Sellevan.Crestron.Cws.CwsController controller, IDashboardHost host, string routePrefix)
        {
            // Both arguments are rejected up front because the constructor registers handlers
            // straight away. routePrefix is not checked, and a null prefix concatenates as empty,
            // which gives bare paths such as "status".
            if (controller == null)
                throw new ArgumentNullException("controller");
            if (host == null)
                throw new ArgumentNullException("host");

            // The host is stored before RegisterOn, so a request that arrives as soon as a handler
            // is attached already finds _host set.
            _host = host;
            RegisterOn(controller, routePrefix);
        }

        /// <summary>Attaches every route to the controller; a server carries one handler per path.</summary>
        public void RegisterOn(Sellevan.Crestron.Cws.CwsController controller, string routePrefix)
        {
            if (controller == null)
                throw new ArgumentNullException("controller");

            // Each path is routePrefix plus one entry of Routes, in the same order, so keep the
            // two lists in step. With routePrefix "dashboard/" this registers "dashboard/version",
            // "dashboard/status" and so on.
            controller.RegisterHandler(routePrefix + "version", HandleVersion);
            controller.RegisterHandler(routePrefix + "status", HandleStatus);
            controller.RegisterHandler(routePrefix + "snapshot", HandleSnapshot);
            controller.RegisterHandler(routePrefix + "alerts", HandleAlerts);
            controller.RegisterHandler(routePrefix + "alerts/settings", HandleAlertSettings);
            controller.RegisterHandler(routePrefix + "alerts/snooze", HandleAlertSnooze);
            controller.RegisterHandler(routePrefix + "alerts/dismiss", HandleAlertDismiss);
            controller.RegisterHandler(routePrefix + "system", HandleSystem);
            controller.RegisterHandler(routePrefix + "system/history", HandleSystemHistory);
            controller.RegisterHandler(routePrefix + "system/command", HandleSystemCommand);
            controller.RegisterHandler(routePrefix + "troubleshoot", HandleTroubleshoot);
            controller.RegisterHandler(routePrefix + "settings", HandleDashboardSettings);
            controller.RegisterHandler(routePrefix + "branding/logo", HandleBrandingLogo);
            controller.RegisterHandler(routePrefix + "dashboards", HandleDashboards);
            controller.RegisterHandler(routePrefix + "dashboards/pin", HandleDashboardsPin);
            controller.RegisterHandler(routePrefix + "dashboards/pin/check", HandleDashboardsPinCheck);
            controller.RegisterHandler(routePrefix + "energy/loads", HandleEnergyLoads);
            controller.RegisterHandler(routePrefix + "energy/loads/export", HandleEnergyLoadsExport);
            controller.RegisterHandler(routePrefix + "energy/loads/import", HandleEnergyLoadsImport);
            controller.RegisterHandler(routePrefix + "energy/summary", HandleEnergySummary);
            controller.RegisterHandler(routePrefix + "energy/left-on", HandleLeftOn);
            controller.RegisterHandler(routePrefix + "history/climate", HandleClimateHistory);
            controller.RegisterHandler(routePrefix + "history/occupancy", HandleOccupancyHistory);
            controller.RegisterHandler(routePrefix + "history/export", HandleHistoryExport);
            controller.RegisterHandler(routePrefix + "event-log", HandleEventLog);
        }

        /// <summary>
        /// Version and status skip RequirePrimary, so a driver that is not the primary instance
        /// still answers these two routes.
        /// </summary>
        void HandleVersion(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                if (!RequireMethod(request, response, "GET")) return;

                // The reply pairs the host's DriverVersion with this class's ApiVersion, so a
                // client can tell a driver change apart from a change in endpoint shape.
                Respond(response, DashboardReply.Success(new VersionInfo
                {
                    DriverVersion = _host.DriverVersion,
                    ApiVersion = ApiVersion,
                }));
            });
        }

        void HandleStatus(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                if (!RequireMethod(request, response, "GET")) return;

                // Status is wrapped in Success here, while most other handlers send the host's
                // DashboardReply unchanged and leave success or failure to the host.
                Respond(response, DashboardReply.Success(_host.GetStatus()));
            });
        }

        void HandleEventLog(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                // For GET-only routes the method is checked before the primary check, and || stops
                // at the first failure, so each refusal writes one response. A POST to an instance
                // that is not primary gets the method error, not the not-primary one.
                if (!RequireMethod(request, response, "GET") || !RequirePrimary(response)) return;

                Respond(response, DashboardReply.Success(_host.GetEventLog()));
            });
        }

        void HandleTroubleshoot(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                if (!RequireMethod(request, response, "GET") || !RequirePrimary(response)) return;

                Respond(response, DashboardReply.Success(_host.RunTroubleshooter()));
            });
        }

        void HandleSnapshot(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                if (!RequireMethod(request, response, "GET") || !RequirePrimary(response)) return;

                var query = ParseQuery(request.Url);

                long? since = null;
                string sinceText;
                // An empty value, as in "?since=", counts as absent, so since stays null and is
                // passed to the host that way.
                if (query.TryGetValue("since", out sinceText) && sinceText.Length > 0)
                {
                    long parsed;
                    // Only non-negative whole numbers in invariant culture are accepted. "42"
                    // becomes 42, while "-1", "4.2" or a value beyond the range of long answers
                    // BadRequest.
                    if (!long.TryParse(sinceText, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) || parsed < 0)
                    {
                        Respond(response, DashboardReply.BadRequest("'since' must be a revision number."));
                        return;
                    }
                    since = parsed;
                }

                // GetSnapshot's reply is sent exactly as the host returns it.
                Respond(response, _host.GetSnapshot(since));
            });
        }

        void HandleAlerts(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                if (!RequireMethod(request, response, "GET") || !RequirePrimary(response)) return;

                var query = ParseQuery(request.Url);

                // `historyLimit` bounds how much of the history is sent.
                int historyLimit = DefaultHistoryLimit;
                string limitText;
                if (query.TryGetValue("historyLimit", out limitText) && limitText.Length > 0)
                {
                    // TryParse writes its out value even on failure, but the early return means a
                    // rejected value is never used. "historyLimit=0" is allowed and passes 0 to
                    // the host, while "-5" or "ten" is refused.
                    if (!int.TryParse(limitText, NumberStyles.Integer, CultureInfo.InvariantCulture, out historyLimit) || historyLimit < 0)
                    {
                        Respond(response, DashboardReply.BadRequest("'historyLimit' must be a whole number, 0 or more."));
                        return;
                    }
                }

                Respond(response, _host.GetAlerts(historyLimit));
            });
        }

        void HandleEnergyLoads(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                // For routes that take both GET and POST the primary check comes first, so an
                // instance that is not primary refuses every method, unsupported ones included,
                // with its not-primary message.
                if (!RequirePrimary(response)) return;

                string method = Method(request);
                if (method == "GET") { Respond(response, _host.GetEnergyLoads()); return; }

                if (method == "POST")
                {
                    // The body is passed to the host as raw text. Only a null or empty body is
                    // caught here, and anything else goes to SaveEnergyLoads as it arrived.
                    string body = request.GetContents();
                    Respond(response, string.IsNullOrEmpty(body)
                        ? DashboardReply.BadRequest("The request needs the load settings as JSON.")
                        : _host.SaveEnergyLoads(body));
                    return;
                }

                // Any method other than GET or POST, for example PUT, ends here with a BadRequest
                // that names the allowed methods.
                Respond(response, MethodNotAllowed(method, "GET, POST"));
            });
        }

        void HandleEnergyLoadsExport(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                if (!RequireMethod(request, response, "GET") || !RequirePrimary(response)) return;

                Respond(response, _host.ExportEnergyLoads());
            });
        }

        void HandleEnergyLoadsImport(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                if (!RequireMethod(request, response, "POST") || !RequirePrimary(response)) return;

                // The error text names the { "Csv": ... } shape, but this handler only checks that
                // some body arrived, and the whole body is handed to ImportEnergyLoads.
                string body = request.GetContents();
                Respond(response, string.IsNullOrEmpty(body)
                    ? DashboardReply.BadRequest("The request needs { \"Csv\": \"...\" }.")
                    : _host.ImportEnergyLoads(body));
            });
        }

        void HandleEnergySummary(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                if (!RequireMethod(request, response, "GET") || !RequirePrimary(response)) return;

                string range;
                ParseQuery(request.Url).TryGetValue("range", out range);
                // A missing or empty range defaults to "today". Any other value must pass
                // EnergySummaryBuilder.IsValidRange before rooms are read.
                range = string.IsNullOrEmpty(range) ? "today" : range;

                if (!EnergySummaryBuilder.IsValidRange(range))
                {
                    Respond(response, DashboardReply.BadRequest("'range' must be today, week, month or year."));
                    return;
                }

                List<int> rooms;
                // On failure TryRooms has already written the BadRequest, so the handler must
                // return without writing a second response.
                if (!TryRooms(request, response, out rooms)) return;

                Respond(response, _host.GetEnergySummary(range, rooms));
            });
        }

        void HandleLeftOn(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                if (!RequireMethod(request, response, "GET") || !RequirePrimary(response)) return;

                int days = 7;
                string daysText;
                // days stays 7 when the parameter is absent or empty. Otherwise it must parse and
                // lie between 1 and LeftOnDetector.MaxDays inclusive: "days=14" gives 14, while
                // "days=0" or "days=abc" answers BadRequest.
                if (ParseQuery(request.Url).TryGetValue("days", out daysText) && daysText.Length > 0
                    && !(int.TryParse(daysText, NumberStyles.Integer, CultureInfo.InvariantCulture, out days) && days >= 1 && days <= LeftOnDetector.MaxDays))
                {
                    Respond(response, DashboardReply.BadRequest("'days' must be a whole number from 1 to 30."));
                    return;
                }

                List<int> rooms;
                if (!TryRooms(request, response, out rooms)) return;

                Respond(response, _host.GetLeftOn(days, rooms));
            });
        }

        void HandleClimateHistory(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                if (!RequireMethod(request, response, "GET") || !RequirePrimary(response)) return;

                string range = RangeParameter(request, "24h");
                // Climate history accepts 24h, 7d or 30d and defaults to 24h. The comparison is
                // exact and case-sensitive, so "7D" is refused even though query keys ignore case.
                if (range != "24h" && range != "7d" && range != "30d")
                {
                    Respond(response, DashboardReply.BadRequest("'range' must be 24h, 7d or 30d."));
                    return;
                }

                List<int> rooms;
                if (!TryRooms(request, response, out rooms)) return;

                Respond(response, _host.GetClimateHistory(range, rooms));
            });
        }

        void HandleOccupancyHistory(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                if (!RequireMethod(request, response, "GET") || !RequirePrimary(response)) return;

                string range = RangeParameter(request, "7d");
                // Occupancy history has no 24h range and defaults to 7d.
                if (range != "7d" && range != "30d")
                {
                    Respond(response, DashboardReply.BadRequest("'range' must be 7d or 30d."));
                    return;
                }

                List<int> rooms;
                if (!TryRooms(request, response, out rooms)) return;

                Respond(response, _host.GetOccupancyHistory(range, rooms));
            });
        }

        void HandleHistoryExport(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                if (!RequireMethod(request, response, "GET") || !RequirePrimary(response)) return;

                string kind;
                ParseQuery(request.Url).TryGetValue("kind", out kind);

                string[] ranges;
                // A missing kind arrives as null, matches no case and falls to default, which
                // answers BadRequest. Each kind's list of allowed ranges puts its default first.
                switch (kind)
                {
                    case "energy": ranges = new[] { "today", "week", "month", "year" }; break;
                    case "climate": ranges = new[] { "24h", "7d", "30d" }; break;
                    case "occupancy": ranges = new[] { "7d", "30d" }; break;
                    default: Respond(response, DashboardReply.BadRequest("'kind' must be energy, climate or occupancy.")); return;
                }

                // The first entry of the kind's list is the default: kind=climate with no range
                // exports "24h", and kind=energy exports "today".
                string range = RangeParameter(request, ranges[0]);
                // Array.IndexOf uses exact string equality, so a range that is valid for another
                // kind, such as "24h" for energy, is refused with a message listing this kind's
                // ranges.
                if (Array.IndexOf(ranges, range) < 0)
                {
                    Respond(response, DashboardReply.BadRequest(
                        "For " + kind + ", 'range' must be " + string.Join(", ", ranges) + "."));
                    return;
                }

                List<int> rooms;
                if (!TryRooms(request, response, out rooms)) return;

                Respond(response, _host.ExportHistory(kind, range, rooms));
            });
        }

        /// <summary>Reads `rooms` from the query string; answers BadRequest and returns false when it is no list of ids.</summary>
        static bool TryRooms(IHttpCwsRequest request, IHttpCwsResponse response, out List<int> rooms)
        {
            string text;
            // A missing rooms parameter leaves text null, and it is passed to RoomScope.TryParse
            // as it is, which decides what an absent scope means.
            ParseQuery(request.Url).TryGetValue("rooms", out text);

            string error;
            if (RoomScope.TryParse(text, out rooms, out error)) return true;

            // This helper has already answered by the time it returns false, which is why every
            // caller returns at once when it gets false.
            Respond(response, DashboardReply.BadRequest(error));
            return false;
        }

        /// <summary>The `range` asked for, or the one that fits the endpoint when none was given.</summary>
        static string RangeParameter(IHttpCwsRequest request, string fallback)
        {
            string range;
            ParseQuery(request.Url).TryGetValue("range", out range);
            // An empty "range=" and an absent range both give the fallback. The value is not
            // checked here, so each caller compares it against its own list.
            return string.IsNullOrEmpty(range) ? fallback : range;
        }

        void HandleBrandingLogo(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                if (!RequirePrimary(response)) return;

                string method = Method(request);
                if (method == "GET") { Respond(response, _host.GetBrandingLogo()); return; }

                if (method == "POST")
                {
                    string body = request.GetContents();
                    // The error text describes the expected logo JSON, but only an empty body is
                    // refused here, and the content goes to SaveBrandingLogo unread.
                    if (string.IsNullOrEmpty(body))
                    {
                        Respond(response, DashboardReply.BadRequest(
                            "The request needs the logo as JSON (MimeType and DataBase64, or Remove)."));
                        return;
                    }
                    Respond(response, _host.SaveBrandingLogo(body));
                    return;
                }

                Respond(response, MethodNotAllowed(method, "GET, POST"));
            });
        }

        void HandleDashboardSettings(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                if (!RequirePrimary(response)) return;

                string method = Method(request);
                if (method == "GET") { Respond(response, _host.GetDashboardSettings()); return; }

                if (method == "POST")
                {
                    string body = request.GetContents();
                    if (string.IsNullOrEmpty(body))
                    {
                        Respond(response, DashboardReply.BadRequest("The request needs the dashboard settings as JSON."));
                        return;
                    }
                    Respond(response, _host.SaveDashboardSettings(body));
                    return;
                }

                Respond(response, MethodNotAllowed(method, "GET, POST"));
            });
        }

        void HandleDashboards(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                if (!RequirePrimary(response)) return;

                string method = Method(request);
                if (method == "GET") { Respond(response, _host.GetDashboards()); return; }

                if (method == "POST")
                {
                    string body = request.GetContents();
                    if (string.IsNullOrEmpty(body))
                    {
                        Respond(response, DashboardReply.BadRequest("The request needs the dashboards as JSON."));
                        return;
                    }
                    Respond(response, _host.SaveDashboards(body));
                    return;
                }

                Respond(response, MethodNotAllowed(method, "GET, POST"));
            });
        }

        void HandleDashboardsPin(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                if (!RequirePrimary(response)) return;

                string method = Method(request);
                // Changing the PIN accepts only POST with a JSON body. A GET gets the method
                // error, and this handler never reads the query string.
                if (method != "POST") { Respond(response, MethodNotAllowed(method, "POST")); return; }

                string body = request.GetContents();
                if (string.IsNullOrEmpty(body))
                {
                    Respond(response, DashboardReply.BadRequest("The request needs the PIN change as JSON."));
                    return;
                }
                Respond(response, _host.SetDashboardsPin(body));
            });
        }

        void HandleDashboardsPinCheck(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                if (!RequirePrimary(response)) return;

                string method = Method(request);
                // Checking a PIN is also POST-only with the PIN in the body, and the host's answer
                // is sent unchanged.
                if (method != "POST") { Respond(response, MethodNotAllowed(method, "POST")); return; }

                string body = request.GetContents();
                if (string.IsNullOrEmpty(body))
                {
                    Respond(response, DashboardReply.BadRequest("The request needs the PIN as JSON."));
                    return;
                }
                Respond(response, _host.CheckDashboardsPin(body));
            });
        }

        void HandleAlertSnooze(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            // Snooze and dismiss differ only in the missing-body message and the host call, so
            // both go through PostToHost.
            PostToHost(request, response, "The request needs the snooze as JSON.",
                body => _host.SnoozeAlert(body));
        }

        void HandleAlertDismiss(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            PostToHost(request, response, "The request needs the alert to dismiss as JSON.",
                body => _host.DismissAlert(body));
        }

        /// <summary>The shape both alert actions share: a primary instance, a JSON body, one answer.</summary>
        void PostToHost(IHttpCwsRequest request, IHttpCwsResponse response, string needsBody, Func<string, DashboardReply> answer)
        {
            Guard(response, () =>
            {
                if (!RequirePrimary(response)) return;

                string method = Method(request);
                if (method != "POST") { Respond(response, MethodNotAllowed(method, "POST")); return; }

                string body = request.GetContents();
                if (string.IsNullOrEmpty(body)) { Respond(response, DashboardReply.BadRequest(needsBody)); return; }

                // answer receives the non-empty body. If it returns a null DashboardReply, Respond
                // turns that into an Error reply.
                Respond(response, answer(body));
            });
        }

        void HandleAlertSettings(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                if (!RequirePrimary(response)) return;

                string method = Method(request);
                if (method == "GET") { Respond(response, _host.GetAlertSettings()); return; }

                if (method == "POST")
                {
                    string body = request.GetContents();
                    if (string.IsNullOrEmpty(body))
                    {
                        Respond(response, DashboardReply.BadRequest("The request needs the alert settings as JSON."));
                        return;
                    }
                    Respond(response, _host.SaveAlertSettings(body));
                    return;
                }

                Respond(response, MethodNotAllowed(method, "GET, POST"));
            });
        }

        void HandleSystem(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                if (!RequireMethod(request, response, "GET") || !RequirePrimary(response)) return;

                Respond(response, _host.GetSystemStatus());
            });
        }

        void HandleSystemHistory(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                if (!RequireMethod(request, response, "GET") || !RequirePrimary(response)) return;

                string range;
                ParseQuery(request.Url).TryGetValue("range", out range);

                // This parameter has no default, unlike the other range parameters. A missing
                // range is null, fails this check and answers BadRequest, so callers must send 24h
                // or 7d.
                if (range != "24h" && range != "7d")
                {
                    Respond(response, DashboardReply.BadRequest("'range' must be 24h or 7d."));
                    return;
                }

                Respond(response, _host.GetSystemHistory(range));
            });
        }

        void HandleSystemCommand(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            Guard(response, () =>
            {
                if (!RequireMethod(request, response, "GET") || !RequirePrimary(response)) return;

                string name;
                ParseQuery(request.Url).TryGetValue("name", out name);

                // The command name comes from the query of a GET. An empty or missing name is
                // refused, and any other name is passed to RunCommand without further checks here.
                if (string.IsNullOrEmpty(name))
                {
                    Respond(response, DashboardReply.BadRequest("'name' is required."));
                    return;
                }

                Respond(response, _host.RunCommand(name));
            });
        }

        bool RequirePrimary(IHttpCwsResponse response)
        {
            // IsPrimaryInstance is read on every call, so a driver that becomes primary, or stops
            // being primary, changes its answers at once.
            if (_host.IsPrimaryInstance) return true;

            // The host's own NotPrimaryMessage is preferred, and the fixed text is used only when
            // it is null. The reply goes out through Fail, not BadRequest.
            Respond(response, DashboardReply.Fail(_host.NotPrimaryMessage
                ?? "This is not the active SELLEVAN Dashboard on this processor."));
            return false;
        }

        static bool RequireMethod(IHttpCwsRequest request, IHttpCwsResponse response, string expected)
        {
            string method = Method(request);
            // The comparison is ordinal against an upper-cased method, so expected must be given
            // in upper case, as every caller does.
            if (method == expected) return true;

            Respond(response, MethodNotAllowed(method, expected));
            return false;
        }

        static string Method(IHttpCwsRequest request)
        {
            // A request without a method is treated as GET, and "get" or "Get" become "GET", so
            // the comparisons elsewhere see one spelling.
            string method = request.HttpMethod ?? "GET";
            return method.ToUpperInvariant();
        }

        static DashboardReply MethodNotAllowed(string method, string allowed)
        {
            // The refusal is a BadRequest, for example "Method PUT is not supported here (use GET,
            // POST)."
            return DashboardReply.BadRequest("Method " + method + " is not supported here (use " + allowed + ").");
        }

        static void Guard(IHttpCwsResponse response, Action body)
        {
            try
            {
                // Everything a handler does runs inside this try, including the host call and
                // Respond itself, so an exception becomes that request's Error reply.
                // GetBaseException reports the innermost cause.
                body();
            }
            catch (Exception error)
            {
                // A request's failure is its answer, never the program's.
                try { Respond(response, DashboardReply.Error(error.GetBaseException().Message)); }
                catch { }
            }
        }

        static void Respond(IHttpCwsResponse response, DashboardReply reply)
        {
            if (reply == null)
                reply = DashboardReply.Error("The driver returned no answer.");

            // The HTTP status and content type are set from the reply before the content is
            // written. The JSON Status field is carried separately in the body.
            response.SetStatusCode(reply.HttpStatus);
            response.SetContentType("application/json");
            // The anonymous object serializes as {"Status": ..., "Data": ...}, the one envelope
            // every endpoint returns. Json.NET serializes Data whatever its runtime type.
            response.SetContent(JsonConvert.SerializeObject(new { Status = reply.Status, Data = reply.Data }));
        }

        /// <summary>The query string's parameters, keys and values decoded.</summary>
        static Dictionary<string, string> ParseQuery(string url)
        {
            // Keys are compared without regard to case, so "?Range=7d" and "?range=7d" both reach
            // the "range" lookups. Values keep their case.
            var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrEmpty(url))
                return parameters;

            int question = url.IndexOf('?');
            // A URL without '?', or one that ends in it such as "/status?", has no parameters.
            if (question < 0 || question == url.Length - 1)
                return parameters;

            foreach (string pair in url.Substring(question + 1).Split('&'))
            {
                // Empty pairs from "a=1&&b=2", or from a trailing '&', are skipped.
                if (pair.Length == 0)
                    continue;

                // Splitting into at most two parts keeps any further '=' in the value: "name=a=b"
                // gives name the value "a=b".
                string[] parts = pair.Split(new[] { '=' }, 2);
                // '+' becomes a space before percent-decoding, so a literal plus must arrive as
                // %2B. "rooms=1%2B2" gives "1+2", while "a+b" gives "a b".
                string key = Uri.UnescapeDataString(parts[0].Replace('+', ' '));
                string value = parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : string.Empty;
                // A key with no '=' maps to an empty string, and a repeated key keeps its last
                // value: "?range=24h&range=7d" yields "7d".
                parameters[key] = value;
            }

            return parameters;
        }
    }
}
