using System;
using System.IO;
using CrestronHome;

namespace Dashboard.Tests.Driver
{
    /// <summary>
    /// The processor as the tests set it up: the runtime's database removed, and a copy of the
    /// stand-in's house file and console replies, served under a path of the test's own.
    /// </summary>
    internal sealed class Rig : IDisposable
    {
        public const string Database = "/user/Data/ThirdParty/SELLEVAN/LCDCHOMEDASHBOARD/dashboard.db";
        private static int _next;

        public Rig()
        {
            foreach (string file in new[] { Database, Database + "-journal" }) if (File.Exists(file)) File.Delete(file);
            Folder = Path.Combine(Path.GetTempPath(), "rig-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Folder, "console"));
            HouseFile = Path.Combine(Folder, "house.json");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "house.json"), HouseFile);
            foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "console")))
                File.Copy(file, Path.Combine(Folder, "console", Path.GetFileName(file)));
            Processor = new Processor(HouseFile, Path.Combine(Folder, "console"), "rig-api-" + System.Threading.Interlocked.Increment(ref _next));
        }

        public string Folder { get; private set; }
        public string HouseFile { get; private set; }
        public Processor Processor { get; private set; }

        /// <summary>Rewrites the house file; the Web API serves the change at once.</summary>
        public void EditHouse(Func<string, string> edit) { File.WriteAllText(HouseFile, edit(File.ReadAllText(HouseFile))); }

        public void Dispose()
        {
            Processor.Dispose();
            try { Directory.Delete(Folder, true); } catch { }
        }
    }
}
