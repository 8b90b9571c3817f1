// Stand-in for the maker's licensing libraries (Sellevan.LicencingServer.Client,
// Sellevan.Licencing.Common.Models, Sellevan.Core.Utils, Sellevan.Core.Data.Sqlite.Mono).
// The licence server's client here always refuses: no licence is ever active, Iset stays
// false and there is no active key.
using System;
using System.Threading.Tasks;
using Sellevan.Core.Data.Sqlite.Mono;
using Sellevan.Core.Utils;
using Sellevan.Licencing.Common.Models;
using Sellevan.Logging.Abstractions;

namespace Sellevan.Core.Utils
{
    public class SellevanHttpClient { }
}

namespace Sellevan.Core.Data.Sqlite.Mono
{
    public class SqliteInstanceCreator
    {
        public SqliteInstanceCreator(string dbPath) { DbPath = dbPath; }
        public string DbPath { get; private set; }
    }
}

namespace Sellevan.Licencing.Common.Models
{
    public class Licence
    {
        public string Status { get; set; }
    }
}

namespace Sellevan.LicencingServer.Client
{
    public class SqliteLicenceClientDbFactory
    {
        public SqliteLicenceClientDbFactory(SqliteInstanceCreator creator) { Creator = creator; }
        public SqliteInstanceCreator Creator { get; private set; }
    }

    public class LicencingServerClient : IDisposable
    {
        private readonly ILog _log;

        public LicencingServerClient(SellevanHttpClient http, string url, ILog log, SqliteLicenceClientDbFactory dbFactory,
            string hardwareId, string productId, string licenceKey)
        {
            _log = log;
        }

        public string ActiveLicenceKey { get { return null; } }
        public bool Iset { get { return false; } }
        public string LicenceExpire { get { return null; } }

        public event EventHandler LicensingChanged;

        /// <summary>Always answers a licence that is not active.</summary>
        public Task<Licence> CheckLicence()
        {
            if (_log != null) _log.Event(LogEventLevel.Info, "No validated licence is held on this machine.");
            var handler = LicensingChanged;
            if (handler != null) handler(this, EventArgs.Empty);
            return Task.FromResult(new Licence { Status = "inactive" });
        }

        public void Dispose() { }
    }
}
