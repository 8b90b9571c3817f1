// Part of the stand-in for the Crestron Home processor: its Web API, served from a house file
// through the CWS stand-in. The file is read again on every request, so a run can change the
// house while the driver polls.
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Sellevan.Crestron.Cws;
using Sellevan.Cws.Interfaces;

namespace CrestronHome
{
    public sealed class HouseWebApi : IDisposable
    {
        public static readonly string[] Collections =
            { "rooms", "lights", "shades", "sensors", "doorlocks", "securitydevices", "thermostats", "mediarooms", "scenes" };

        private readonly string _houseFile;
        private readonly string _token;
        private readonly CwsController _controller;
        private string _authKey;

        /// <param name="path">Served at http://127.0.0.1/cws/&lt;path&gt;/.</param>
        public HouseWebApi(string path, string houseFile, string token)
        {
            _houseFile = houseFile;
            _token = token;
            _controller = new CwsController(path, null);
            _controller.RegisterHandler("login", Login);
            foreach (string collection in Collections)
            {
                string name = collection;
                _controller.RegisterHandler(name, (request, response) => Collection(name, request, response));
            }
            _controller.Start();
            BaseAddress = "http://127.0.0.1/cws/" + path + "/";
        }

        public string BaseAddress { get; private set; }

        /// <summary>Writes the processor's config file that holds the Web API token.</summary>
        public static void WriteTokenFile(string path, string token)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "WebApiAuthToken=" + token + "\n");
        }

        private void Login(IHttpCwsRequest request, IHttpCwsResponse response)
        {
            if (Header(request, "Crestron-RestAPI-AuthToken") != _token)
            {
                Answer(response, 401, new JObject { ["errorSource"] = 5001, ["errorMessage"] = "Invalid token" });
                return;
            }
            _authKey = Guid.NewGuid().ToString("N");
            Answer(response, 200, new JObject { ["version"] = "2.000", ["AuthKey"] = _authKey });
        }

        private void Collection(string name, IHttpCwsRequest request, IHttpCwsResponse response)
        {
            if (_authKey == null || Header(request, "Crestron-RestAPI-AuthKey") != _authKey)
            {
                Answer(response, 401, new JObject { ["errorSource"] = 5001, ["errorMessage"] = "Invalid key" });
                return;
            }
            JObject house = JObject.Parse(File.ReadAllText(_houseFile));
            Answer(response, 200, new JObject { [name] = house[name] ?? new JArray(), ["version"] = "2.000" });
        }

        private static string Header(IHttpCwsRequest request, string name)
        {
            var headers = request as IHttpCwsHeaders;
            return headers == null ? null : headers.GetHeader(name);
        }

        private static void Answer(IHttpCwsResponse response, int status, JObject body)
        {
            response.SetStatusCode(status);
            response.SetContentType("application/json");
            response.SetContent(body.ToString());
        }

        public void Dispose() { _controller.Stop(); }
    }
}
