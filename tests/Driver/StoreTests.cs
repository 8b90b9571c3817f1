/*
 * Tests DashboardStore against throwaway database files in a per-instance temp folder, which
 * Dispose deletes. One test writes a setting, a logo and a system sample, closes the store, and
 * reopens the same path to read them back. The other test hands Open a plain text file and expects
 * the store to stay unusable.
 */
using System;
using System.IO;
using Sellevan.Dashboard.Engine.SystemMonitoring;
using Sellevan.Selvilin.Dashboard.Data;
using Xunit;

namespace Dashboard.Tests.Driver
{
    public class StoreTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps folders apart, and xUnit builds a fresh instance for each
        /// test.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "dashboard-store-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Directory.Delete throws when the folder was never created, and that exception is
        /// swallowed.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_folder, true); } catch { } }

        [Fact]
        public void NewFileIsCreatedMigratedAndKeepsSettingsLogoAndSamples()
        {
            // The sub folder does not exist beforehand, so Open must create missing directories on
            // the way to the file.
            string path = Path.Combine(_folder, "sub", "dashboard.db");
            DateTime now = new DateTime(2026, 5, 1, 10, 0, 0, DateTimeKind.Utc);
            using (DashboardStore store = new DashboardStore(path, null))
            {
                Assert.True(store.Open());
                Assert.True(store.Healthy);
                Assert.True(store.SaveSetting(DashboardStore.DashboardSettingsKey, "{\"a\":1}", now));
                Assert.True(store.SaveLogo("image/png", new byte[] { 1, 2, 3 }, "v1", now));
                // EnqueueSample only queues the sample. Flush with the current time writes it out
                // before the store is disposed.
                store.EnqueueSample(new SystemSample(now.AddMinutes(-1), 12.5, 40));
                store.Flush(now);
            }

            using (DashboardStore again = new DashboardStore(path, null))
            {
                Assert.True(again.Open());
                Assert.Equal("{\"a\":1}", again.LoadSetting(DashboardStore.DashboardSettingsKey));
                StoredLogo logo = again.LoadLogo();
                Assert.Equal(new byte[] { 1, 2, 3 }, logo.Bytes);
                Assert.Equal("v1", logo.Version);
                // LoadSamples takes a lower time bound. Going back one hour takes in the sample
                // stamped one minute before now.
                SystemSample sample = Assert.Single(again.LoadSamples(now.AddHours(-1)));
                Assert.Equal(12.5, sample.CpuPercent);
            }
        }

        [Fact]
        public void UnopenableFileLeavesTheStoreUnhealthyWithTheReason()
        {
            Directory.CreateDirectory(_folder);
            string path = Path.Combine(_folder, "broken.db");
            File.WriteAllText(path, "this is not a database, just some text that is long enough to look like a header");
            using (DashboardStore store = new DashboardStore(path, null))
            {
                Assert.False(store.Open());
                Assert.False(store.Healthy);
                Assert.False(string.IsNullOrEmpty(store.LastError));
                // While unhealthy, the store also refuses writes, reporting false rather than
                // throwing.
                Assert.False(store.SaveSetting("x", "y", DateTime.UtcNow));
            }
        }
    }
}
