// The stand-in for the Crestron Home processor, as a program: it does the host's part and no
// more. It serves the house's Web API from a house file, points the console at a folder of
// replies, loads the dashboard driver with the licence key from its command line, runs until
// Ctrl-C or SIGTERM, then disposes the driver.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Crestron.DeviceDrivers.SDK;
using Sellevan.Selvilin.Dashboard;

namespace CrestronHome
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string here = AppContext.BaseDirectory;
            string licenceKey = Option(args, "--licence-key", "");
            string house = Option(args, "--house", Path.Combine(here, "house.json"));
            string console = Option(args, "--console", Path.Combine(here, "console"));
            string id = Option(args, "--id", "dashboard-1");

            using (ManualResetEventSlim stop = new ManualResetEventSlim())
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stop.Set(); }))
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; stop.Set(); }))
            using (Processor processor = new Processor(house, console))
            {
                DriverController driver = processor.Load(id, licenceKey);
                Console.WriteLine("[Crestron Home] Driver " + id + " loaded. Try: curl http://127.0.0.1/cws/" + id + "/" + DashboardEntity.RoutePrefix + "status");
                stop.Wait();
                Console.WriteLine("[Crestron Home] Stopping driver " + id + ".");
                driver.Dispose();
            }
            return 0;
        }

        private static string Option(string[] args, string name, string fallback)
        {
            int at = Array.IndexOf(args, name);
            return at >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;
        }
    }
}
