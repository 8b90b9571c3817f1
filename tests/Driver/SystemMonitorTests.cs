/*
 * Runs SystemMonitor against canned console replies. The constructor copies the reply files
 * shipped beside the test binaries into a fresh temp folder and points the replies-folder
 * environment variable at it; Dispose clears the variable and deletes the folder. One test lets
 * the monitor poll and checks the parsed status. The other calls commands on demand, replacing one
 * reply file with a named pipe so that a run stays open while a second caller arrives.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Crestron.SimplSharp;
using Sellevan.Dashboard.Engine.Contract;
using Sellevan.Selvilin.Dashboard.Monitoring;
using Sellevan.Selvilin.Dashboard.Runtime;
using Xunit;

namespace Dashboard.Tests.Driver
{
    /// <summary>
    /// The replies-folder variable is process-wide, so these tests must not overlap others in the
    /// collection.
    /// </summary>
    [Collection("Processor")]
    public class SystemMonitorTests : IDisposable
    {
        private readonly string _replies = Path.Combine(Path.GetTempPath(), "console-" + Guid.NewGuid().ToString("N"));

        public SystemMonitorTests()
        {
            Directory.CreateDirectory(_replies);
            // The replies are copied rather than used in place, so the on-demand test can replace
            // sntp.txt without touching the shipped files.
            foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "console")))
                File.Copy(file, Path.Combine(_replies, Path.GetFileName(file)));
            Environment.SetEnvironmentVariable(CrestronConsole.RepliesFolderVariable, _replies);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(CrestronConsole.RepliesFolderVariable, null);
            try { Directory.Delete(_replies, true); } catch { }
        }

        [Fact]
        public void PolledRepliesBecomeTheSystemStatus()
        {
            int samples = 0;
            // The last constructor argument is a callback invoked per sample. The wait below needs
            // two calls, one for each system group.
            SystemMonitor monitor = new SystemMonitor(null, new ConsoleRunner(), null, s => Interlocked.Increment(ref samples));
            monitor.Start();
            try
            {
                Wait.For(() => samples >= 2, "both system groups");
                SystemStatus status = monitor.GetStatus();
                Assert.Equal(11.0, status.CpuPercent);
                Assert.Equal(40.0, status.MemoryUsedPercent);
                // Three days plus 6127 seconds is 259200 + 6127 = 265327 seconds.
                Assert.Equal(3 * 86400 + 6127, status.UptimeSeconds);
                Assert.Equal(1, status.ErrorCount);
                Assert.Equal("RMC4", status.Model);
                Assert.Equal("3.0.15", status.Firmware);
                Assert.Equal(true, status.ClockSyncEnabled);
                Assert.Equal(2, status.NetworkDevices.Count);
                Assert.NotNull(status.StorageFreePercent);
                // Every command the poll ran must report Parsed, and the command text is the
                // failure message for any that did not.
                Assert.All(status.Commands, c => Assert.True(c.Parsed, c.Command));
            }
            finally { monitor.Stop(TimeSpan.FromSeconds(2)); }
        }

        [Fact]
        public void OnDemandRefusesUnknownCommandsAndSharesARunInFlight()
        {
            SystemMonitor monitor = new SystemMonitor(null, new ConsoleRunner(), null, null);
            string refusal;
            // A command outside the known set returns null and gives its reason through refusal.
            Assert.Null(monitor.RunOnDemand("reboot", out refusal));
            Assert.Contains("Unknown command 'reboot'", refusal);

            // A console that answers only when the test says so.
            string fifo = Path.Combine(_replies, "sntp.txt");
            // The reply file is replaced by a FIFO, so reading it blocks until the test writes.
            // This keeps the first run in flight.
            File.Delete(fifo);
            Process.Start("mkfifo", "\"" + fifo + "\"").WaitForExit();
            CommandOutput first = null, second = null;
            Thread a = new Thread(() => first = monitor.RunOnDemand("sntp", out _)) { IsBackground = true };
            Thread b = new Thread(() => second = monitor.RunOnDemand("sntp", out _)) { IsBackground = true };
            a.Start();
            // The 200 ms sleeps set the order: a starts reading first, b arrives while a is
            // blocked, and only then does the write release them.
            Thread.Sleep(200);
            b.Start();
            Thread.Sleep(200);
            File.WriteAllText(fifo, "time synchronization: ENABLED\n");
            Assert.True(a.Join(10000) && b.Join(10000));
            Assert.Equal("time synchronization: ENABLED\n", first.Output);
            // Assert.Same shows that b received the very object from a's run instead of running
            // the command again.
            Assert.Same(first, second);
        }
    }
}
