// Part of the stand-in for the Crestron Home processor: what the processor provides to a
// driver before loading it - the Web API token file, the Web API itself served from a house
// file, and the console's replies.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK;
using Crestron.SimplSharp;
using Sellevan.Selvilin.Dashboard;
using Pyng.Library.Token;
using Pyng.Library.Transport;

namespace CrestronHome
{
    public sealed class Processor : IDisposable
    {
        private readonly HouseWebApi _api;

        /// <param name="houseFile">The house the Web API serves.</param>
        /// <param name="consoleFolder">The console's replies, one "&lt;command&gt;.txt" a command.</param>
        /// <param name="apiPath">The Web API's CWS path; the processor's own is "api".</param>
        public Processor(string houseFile, string consoleFolder, string apiPath = "api")
        {
            string token = Guid.NewGuid().ToString("N");
            HouseWebApi.WriteTokenFile(SystemConfigTokenReader.DefaultPath, token);
            _api = new HouseWebApi(apiPath, houseFile, token);
            Environment.SetEnvironmentVariable(HttpClientPyngTransport.BaseAddressVariable, _api.BaseAddress);
            Environment.SetEnvironmentVariable(CrestronConsole.RepliesFolderVariable, consoleFolder);
        }

        /// <summary>Loads the dashboard driver as the processor does: creates it, configures it, starts it.</summary>
        public DriverController Load(string controllerId, string licenceKey)
        {
            DriverController driver = new DashboardEntryPoint().CreateDriverControllerInstance(new DriverControllerCreationArgs(controllerId));
            driver.Configure(new Dictionary<string, string> { { DashboardEntity.LicenceKeySetting, licenceKey } });
            driver.Initialize();
            return driver;
        }

        public void Dispose()
        {
            _api.Dispose();
        }
    }
}
