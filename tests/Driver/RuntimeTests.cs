/*
 * Drives a DashboardRuntime end to end. Each test starts a runtime, waits on its snapshot or calls
 * its JSON-taking save and check methods, and disposes it, all inside a Rig scope. The restart
 * tests open a second runtime to read back what the first one stored, so they check that saved
 * data outlives one instance.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Newtonsoft.Json;
using Sellevan.Dashboard.Engine.Contract;
using Sellevan.Selvilin.Dashboard.Runtime;
using Xunit;

namespace Dashboard.Tests.Driver
{
    /// <summary>
    /// Joining the Processor collection stops these tests from running in parallel with any other
    /// test in that collection.
    /// </summary>
    [Collection("Processor")]
    public class RuntimeTests
    {
        private const string Png = "iVBORw0KGgoAAAANSUhEUg==";

        /// <summary>
        /// Passes null for all four constructor arguments and starts the runtime. The caller owns
        /// disposal of the returned runtime and checks IsRunning itself.
        /// </summary>
        private static DashboardRuntime Started()
        {
            DashboardRuntime runtime = new DashboardRuntime(null, null, null, null);
            runtime.Start();
            return runtime;
        }

        /// <summary>
        /// Waits until the first polls have filled the snapshot with 2 rooms, 3 lights and 1
        /// thermostat, then reads the snapshot again for the caller. Passing null to GetSnapshot is
        /// how these tests ask for the current snapshot.
        /// </summary>
        private static HouseSnapshot Polled(DashboardRuntime runtime)
        {
            Wait.For(() => { HouseSnapshot h = runtime.GetSnapshot(null) as HouseSnapshot; return h.Rooms.Count == 2 && h.Lights.Count == 3 && h.Thermostats.Count == 1; }, "the first polls");
            return (HouseSnapshot)runtime.GetSnapshot(null);
        }

        [Fact]
        public void StartPollsTheHouseIntoTheSnapshot()
        {
            using (new Rig())
            using (DashboardRuntime runtime = Started())
            {
                Assert.True(runtime.IsRunning, runtime.StartError);
                HouseSnapshot house = Polled(runtime);
                Assert.Contains(house.Lights, l => l.Name == "Pendant" && l.IsOn);
                // Passing back the snapshot's own Revision asks whether anything changed since
                // then. Waiting for Unchanged shows that repeated polls of an unchanged house
                // settle on a steady revision.
                Wait.For(() => runtime.GetSnapshot(runtime.GetSnapshot(null).Revision).Unchanged, "a steady revision");
            }
        }

        [Fact]
        public void SettingsPinAndLogoComeBackAfterARestart()
        {
            using (new Rig())
            {
                using (DashboardRuntime first = Started())
                {
                    // Only HomeStyle and CompanyName are sent. The restarted runtime still reports
                    // InstallerStyle as classic, so fields left out of a save come back with their
                    // defaults.
                    Assert.True(first.SaveDashboardSettings("{\"Appearance\":{\"HomeStyle\":\"ambient\"},\"Branding\":{\"CompanyName\":\"Acme AV\"}}").Ok);
                    Assert.True(first.SetDashboardsPin("{\"NewPin\":\"2468\"}").Ok);
                    // The logo is sent as a MIME type plus base64 data. After the restart, the
                    // settings must report HasLogo, with the same LogoVersion that GetBrandingLogo
                    // returns.
                    Assert.True(first.SaveBrandingLogo("{\"MimeType\":\"image/png\",\"DataBase64\":\"" + Png + "\"}").Ok);
                }

                using (DashboardRuntime second = Started())
                {
                    DashboardSettings settings = second.GetDashboardSettings();
                    Assert.Equal("ambient", settings.Appearance.HomeStyle);
                    Assert.Equal("classic", settings.Appearance.InstallerStyle);
                    Assert.Equal("Acme AV", settings.Branding.CompanyName);
                    Assert.True(settings.Branding.HasLogo);
                    Assert.Equal(settings.Branding.LogoVersion, second.GetBrandingLogo().LogoVersion);
                    Assert.True(second.GetDashboards().PinSet);
                    // A wrong PIN is tried before the right one, so the later success shows that
                    // only the stored PIN passes.
                    Assert.False(second.CheckDashboardsPin("{\"Pin\":\"1111\"}").Ok);
                    Assert.True(second.CheckDashboardsPin("{\"Pin\":\"2468\"}").Ok);
                }
            }
        }

        [Fact]
        public void DashboardsAndSettingsSavedAtOnceBothStay()
        {
            using (new Rig())
            {
                long version;
                using (DashboardRuntime runtime = Started())
                {
                    Polled(runtime);
                    for (int round = 0; round < 30; round++)
                    {
                        DashboardsResponse current = runtime.GetDashboards();
                        // The current document is sent back unchanged, so it carries the Version
                        // it was read at. Each accepted save must raise Version by exactly one.
                        string dashboards = JsonConvert.SerializeObject(current);
                        string settings = "{\"Appearance\":{\"HomeStyle\":\"" + (round % 2 == 0 ? "glance" : "ambient") + "\"}}";
                        // A two-party Barrier releases both threads together, so SaveDashboards
                        // and SaveDashboardSettings run at the same moment. Thirty rounds give
                        // either write many chances to be lost.
                        Barrier together = new Barrier(2);
                        ActionResult saved = null;
                        Thread other = new Thread(() => { together.SignalAndWait(); saved = runtime.SaveDashboards(dashboards); });
                        other.Start();
                        together.SignalAndWait();
                        Assert.True(runtime.SaveDashboardSettings(settings).Ok);
                        other.Join();
                        Assert.True(saved.Ok, saved.Message);
                        Assert.Equal(current.Version + 1, runtime.GetDashboards().Version);
                    }
                    // The last round is 29, which is odd, so it wrote ambient. The restarted
                    // runtime must report that style along with this final dashboards version.
                    version = runtime.GetDashboards().Version;
                }

                using (DashboardRuntime again = Started())
                {
                    Assert.Equal(version, again.GetDashboards().Version);
                    Assert.Equal("ambient", again.GetDashboardSettings().Appearance.HomeStyle);
                }
            }
        }

        [Fact]
        public void InvalidSettingsAreRefusedWithTheReason()
        {
            using (new Rig())
            using (DashboardRuntime runtime = Started())
            {
                // neon is not a known home style. The refusal names the value, and the stored
                // style stays at its classic default.
                ActionResult refused = runtime.SaveDashboardSettings("{\"Appearance\":{\"HomeStyle\":\"neon\"}}");
                Assert.False(refused.Ok);
                Assert.Contains("Unknown home style 'neon'", refused.Message);
                Assert.Equal("classic", runtime.GetDashboardSettings().Appearance.HomeStyle);
            }
        }

        [Fact]
        public void DisposeReturnsInsideItsBudget()
        {
            using (new Rig())
            {
                DashboardRuntime runtime = Started();
                Polled(runtime);
                // The runtime is disposed directly rather than through using, so that only Dispose
                // is timed. DisposeBudget plus 250 ms of slack bounds it, and the elapsed time
                // serves as the failure message.
                Stopwatch watch = Stopwatch.StartNew();
                runtime.Dispose();
                Assert.True(watch.Elapsed < DashboardRuntime.DisposeBudget + TimeSpan.FromMilliseconds(250), watch.Elapsed.ToString());
                Assert.False(runtime.IsRunning);
            }
        }
    }
}
