/*
 * Drives the driver end to end: each test loads it through the Rig's processor under an id of its
 * own, calls its routes with Http, and checks the replies for versioning, snapshots, alerts,
 * console-backed system routes, settings, dashboards, energy data and the hand-over between two
 * instances. xUnit creates a new instance, and so a new Rig, for each test; Dispose tears down the
 * Rig and any driver still loaded. Because Http keeps the last reply, api.Data after a call reads
 * that call's reply. The class shares the Processor collection with the poller and licence tests,
 * so xUnit does not run them in parallel.
 */
using System;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.SDK;
using Newtonsoft.Json.Linq;
using Sellevan.Selvilin.Dashboard;
using Xunit;

namespace Dashboard.Tests.Driver
{
    /// <summary>The jobs, over HTTP, through the driver as the Crestron Home stand-in loads it.</summary>
    [Collection("Processor")]
    public class DriverHttpTests : IDisposable
    {
        private const string Png = "iVBORw0KGgoAAAANSUhEUg==";
        /// <summary>
        /// Shared by all instances; Interlocked.Increment gives each test a distinct suffix
        /// (dash-1, dash-2, ...), so drivers loaded by different tests get different ids and paths.
        /// </summary>
        private static int _next;
        private readonly Rig _rig = new Rig();
        private readonly string _id = "dash-" + System.Threading.Interlocked.Increment(ref _next);
        private DriverController _driver;
        private readonly Http _api;

        public DriverHttpTests()
        {
            // Http appends its own slash after the path, so the route prefix's trailing slash is
            // trimmed to leave one slash before each route.
            _api = new Http(_id + "/" + DashboardEntity.RoutePrefix.TrimEnd('/'));
        }

        public void Dispose()
        {
            // Null when the test never loaded a driver, or when it disposed the driver itself and
            // cleared the field.
            if (_driver != null) _driver.Dispose();
            _rig.Dispose();
        }

        private Http Loaded()
        {
            _driver = _rig.Processor.Load(_id, "ABCD-1234");
            // Waits until the first polls have brought in the fixture house, with two rooms and
            // one thermostat. Get returns the same Http object, so Data after && reads the
            // snapshot reply just fetched, and && keeps Data from being read when that call
            // failed.
            Wait.For(() => _api.Get("snapshot").Success && ((JArray)_api.Data["Rooms"]).Count == 2 && ((JArray)_api.Data["Thermostats"]).Count == 1, "the first polls");
            return _api;
        }

        [Fact]
        public void VersionAndStatusReportTheDriverUnlicensed()
        {
            Http api = Loaded();
            Assert.Equal("2", (string)api.Get("version").Data["ApiVersion"]);
            // The licence check finishes after loading, so status is polled until its message says
            // the server could not be reached; the asserts after it read that last status reply.
            Wait.For(() => ((string)api.Get("status").Data["LicenceMessage"]).Contains("could not be reached"), "the licence check");
            Assert.False((bool)api.Data["Licensed"]);
            Assert.True((bool)api.Data["IsPrimaryInstance"]);
            Assert.True((bool)api.Data["ApiReachable"]);
            // The dashboard URL is the fixed address, not one built from this driver's own id.
            Assert.Equal("/cws/sellevan-dashboard/", (string)api.Data["DashboardUrl"]);
        }

        [Fact]
        public void SnapshotAnswersWholeOrUnchanged()
        {
            Http api = Loaded();
            Assert.Equal(3, ((JArray)api.Get("snapshot").Data["Lights"]).Count);
            // The inner Get runs first and supplies the current revision. Asking since that
            // revision answers Unchanged only if no poll moved the revision between the two calls,
            // hence the wait rather than a single check.
            Wait.For(() => (bool)api.Get("snapshot?since=" + (long)api.Get("snapshot").Data["Revision"]).Data["Unchanged"], "a steady revision");
            // A since value that is not a number is refused with 400.
            Assert.Equal(400, api.Get("snapshot?since=yesterday").Status);
        }

        [Fact]
        public void DoorLeftOpenRaisesAnAlertThatCanBeSnoozedAndDismissed()
        {
            // Edited before loading, so the door sensor reads open from the first poll on.
            _rig.EditHouse(house => house.Replace("\"doorStatus\": \"Closed\"", "\"doorStatus\": \"Open\""));
            Http api = Loaded();
            JObject settings = (JObject)api.Get("alerts/settings").Data;
            // Lowers the door rule's threshold to one minute so the alert can fire within the wait
            // below; the other settings are posted back as read.
            settings["Rules"].First(r => (string)r["RuleId"] == "door-open-too-long")["ThresholdMinutes"] = 1;
            Assert.True(api.Post("alerts/settings", settings).Success);
            // A rule id the driver does not know fails the post, and the reply's Data is the
            // message as a plain string.
            Assert.False(api.Post("alerts/settings", "{\"Rules\":[{\"RuleId\":\"door-ajar\"}]}").Success);
            Assert.Contains("Unknown alert rule 'door-ajar'", (string)api.Data);

            Wait.For(() => ((JArray)api.Get("alerts").Data["Active"]).Count == 1, "the door alert", 90);
            JToken alert = api.Data["Active"][0];
            // The alert id joins the rule id, the device kind and a number with colons.
            Assert.Equal("door-open-too-long:DoorSensor:30", (string)alert["Id"]);
            Assert.Contains(api.Get("event-log").Data, e => (string)e["CrestronEvent"] == "AlertDoorOpenTooLong");

            // A 60-minute snooze is accepted and lists the alert under Snoozed; a 99999-minute
            // snooze is refused.
            Assert.True(api.Post("alerts/snooze", new { Id = (string)alert["Id"], Minutes = 60 }).Success);
            Assert.Single((JArray)api.Get("alerts").Data["Snoozed"]);
            Assert.False(api.Post("alerts/snooze", new { Id = (string)alert["Id"], Minutes = 99999 }).Success);
            // Dismissal must name the time the alert was raised. A mismatched time is refused,
            // while the RaisedUtc string read back, kept verbatim because Http turns off date
            // parsing, is accepted and clears the snooze as well.
            Assert.False(api.Post("alerts/dismiss", new { Id = (string)alert["Id"], RaisedUtc = "2000-01-01T00:00:00Z" }).Success);
            Assert.True(api.Post("alerts/dismiss", new { Id = (string)alert["Id"], RaisedUtc = (string)alert["RaisedUtc"] }).Success);
            Assert.Empty((JArray)api.Get("alerts").Data["Snoozed"]);
        }

        [Fact]
        public void SystemRoutesAnswerFromTheConsole()
        {
            Http api = Loaded();
            // The expected 11.0 matches 100 minus the 89.00% idle that the cpuload reply below
            // shows.
            Wait.For(() => (double?)api.Get("system").Data["CpuPercent"] == 11.0, "the system status");
            Assert.True(api.Get("system/history?range=24h").Success);
            Assert.Equal(400, api.Get("system/history?range=1y").Status);
            Assert.Contains("89.00% idle", (string)api.Get("system/command?name=cpuload").Data["Output"]);
            // A command name the driver does not recognise, here reboot, is refused with an
            // Unknown command message.
            Assert.False(api.Get("system/command?name=reboot").Success);
            Assert.Contains("Unknown command", (string)api.Data);

            JArray checks = (JArray)api.Get("troubleshoot").Data["Checks"];
            Assert.Equal("Pass", (string)checks.First(c => (string)c["Id"] == "fixed-address")["Outcome"]);
            Assert.Equal("Pass", (string)checks.First(c => (string)c["Id"] == "console-cpuload")["Outcome"]);
        }

        [Fact]
        public void SettingsAndLogoAreSavedReadAndSurviveARestart()
        {
            Http api = Loaded();
            StringWriter console = new StringWriter();
            TextWriter original = Console.Out, synced = TextWriter.Synchronized(console);
            // The driver writes to the console from other threads, so output is captured through a
            // synchronized writer. Reading it under a lock on that writer keeps ToString from
            // running during a write, and the finally restores Console.Out so later tests do not
            // write into this buffer.
            Console.SetOut(synced);
            try
            {
                Assert.True(api.Post("settings", new { Appearance = new { HomeStyle = "glance" }, Energy = new { TariffPerKwh = 0.3, Currency = "EUR" }, Tile = new { ShowOnHomePage = false, ShowOnRoomPage = true } }).Success);
                // Showing the tile on the room page alone is expected to print a line with this
                // driver's id followed by "tile room: ".
                Wait.For(() => { lock (synced) { return console.ToString().Contains(_id + " tile room: "); } }, "the tile on the room page alone");
            }
            finally { Console.SetOut(original); }
            Assert.False(api.Post("settings", new { Energy = new { Currency = "euro" } }).Success);
            Assert.True(api.Post("branding/logo", new { MimeType = "image/png", DataBase64 = Png }).Success);
            // Both payloads declare image/png, so acceptance depends on the data itself.
            Assert.False(api.Post("branding/logo", new { MimeType = "image/png", DataBase64 = "aGVsbG8=" }).Success);
            // As a string, this 600000-character body is sent as it is rather than as JSON, and
            // the refusal mentions its size.
            Assert.Contains("too large", (string)api.Post("branding/logo", new string('x', 600000)).Data);

            // The Rig clears its database file only when it is created, so reloading under the
            // same id and Rig is a restart that keeps stored data.
            _driver.Dispose();
            _driver = null;
            Http again = Loaded();
            Assert.Equal("glance", (string)again.Get("settings").Data["Appearance"]["HomeStyle"]);
            Assert.Equal("EUR", (string)again.Data["Energy"]["Currency"]);
            Assert.Equal((string)again.Data["Branding"]["LogoVersion"], (string)again.Get("branding/logo").Data["LogoVersion"]);
            Assert.True(again.Post("branding/logo", new { Remove = true }).Success);
            Assert.Equal(JTokenType.Null, again.Get("branding/logo").Data.Type);
        }

        [Fact]
        public void DashboardsAreGeneratedSavedAndGuardedByPin()
        {
            Http api = Loaded();
            JObject dashboards = (JObject)api.Get("dashboards").Data;
            // Dashboards are expected for home, installer and the fixture's two rooms, in that
            // order.
            Assert.Equal(new[] { "home", "installer", "kitchen", "hall" }, dashboards["Dashboards"].Select(d => (string)d["Id"]));
            long version = (long)dashboards["Version"];
            // A save raises Version by one, so posting the same body again carries a stale version
            // and is refused as changed elsewhere.
            Assert.True(api.Post("dashboards", dashboards).Success);
            Assert.Contains("changed elsewhere", (string)api.Post("dashboards", dashboards).Data);
            Assert.Equal(version + 1, (long)api.Get("dashboards").Data["Version"]);

            Assert.True(api.Post("dashboards/pin", new { NewPin = "2468" }).Success);
            Assert.False(api.Post("dashboards/pin/check", new { Pin = "1111" }).Success);
            string token = (string)api.Post("dashboards/pin/check", new { Pin = "2468" }).Data["Token"];
            JObject current = (JObject)api.Get("dashboards").Data;
            current["Pin"] = token;
            Assert.True(api.Post("dashboards", current).Success);
            // The save just made raised Version by one: if it was 5, the server now holds 6, and
            // the body must say 6. Matching it makes the next post fail on the wrong PIN rather
            // than on the version.
            current["Version"] = (long)current["Version"] + 1;
            current["Pin"] = "0000";
            Assert.Equal("That PIN is wrong.", (string)api.Post("dashboards", current).Data);
        }

        [Fact]
        public void EnergyLoadsAndReportsAnswer()
        {
            Http api = Loaded();
            // Three load rows are expected, as many as the fixture's lights.
            Wait.For(() => ((JArray)api.Get("energy/loads").Data["Loads"]).Count == 3, "the load table");
            Assert.True(api.Post("energy/loads", new { Loads = new[] { new { LoadId = 10, Watts = 60, LoadType = "LED", Included = true } } }).Success);
            // Remapping 10 to 11 and 11 to 10 in one post is refused, and the load table still
            // holds three rows afterwards.
            Assert.False(api.Post("energy/loads", new { Remaps = new[] { new { OrphanLoadId = 10, CandidateLoadId = 11 }, new { OrphanLoadId = 11, CandidateLoadId = 10 } } }).Success);
            Assert.Equal(3, ((JArray)api.Get("energy/loads").Data["Loads"]).Count);
            Assert.Contains("10,Kitchen,Pendant", (string)api.Get("energy/loads/export").Data["Csv"]);
            // Load 11 matches and load 999 does not, so one row is applied and one reported
            // unmatched.
            JToken imported = api.Post("energy/loads/import", new { Csv = "LoadId,Watts\r\n11,40\r\n999,10\r\n" }).Data;
            Assert.Equal(1, (int)imported["Applied"]);
            Assert.Single((JArray)imported["Unmatched"]);
            // A data row with only an empty quoted field comes back as one unmatched row rather
            // than failing the import.
            Assert.Single((JArray)api.Post("energy/loads/import", new { Csv = "LoadId,Watts\r\n\"\"" }).Data["Unmatched"]);

            Assert.True(api.Get("energy/summary?range=week&rooms=1").Success);
            Assert.Equal(400, api.Get("energy/summary?range=decade").Status);
            Assert.True(api.Get("energy/left-on?days=7").Success);
            Assert.Equal(400, api.Get("energy/left-on?days=99").Status);
            Assert.True(api.Get("history/climate?range=7d").Success);
            Assert.True(api.Get("history/occupancy").Success);
            Assert.StartsWith("Utc,ThermostatId", (string)api.Get("history/export?kind=climate").Data["Csv"]);
            Assert.Equal(400, api.Get("history/export?kind=weather").Status);
        }

        [Fact]
        public void SecondInstanceDefersToThePrimaryAndTakesOverAfterIt()
        {
            Http first = Loaded();
            Assert.True(new Http("sellevan-dashboard/api").Get("version").Success);

            // Loaded under a derived id with an empty second argument, so it serves its own path
            // beside the first.
            DriverController second = _rig.Processor.Load(_id + "-b", "");
            try
            {
                Http other = new Http(_id + "-b/api");
                Assert.False(other.Get("snapshot").Success);
                Assert.Contains("not the active SELLEVAN Dashboard", (string)other.Data);
                Assert.False((bool)other.Get("status").Data["IsPrimaryInstance"]);

                _driver.Dispose();
                _driver = null;
                // With the first driver gone, the second answers snapshots on its own path at
                // once, before it holds the fixed address.
                Assert.True(other.Get("snapshot").Success);
                // The second's own bind of the fixed address failed while the first held it; its
                // periodic retry takes the address over.
                Wait.For(() => { try { return new Http("sellevan-dashboard/api").Get("status").Success; } catch { return false; } }, "the fixed address to pass to the second instance", 330);
                Assert.Equal("/cws/sellevan-dashboard/", (string)other.Get("status").Data["DashboardUrl"]);
            }
            finally { second.Dispose(); }
        }
    }
}
