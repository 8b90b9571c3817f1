using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dashboard.Tests.Driver
{
    /// <summary>Calls a driver's routes as a browser does, and reads the {"Status", "Data"} envelope.</summary>
    internal sealed class Http
    {
        /// <summary>
        /// One client serves all instances; the proxy is bypassed so loopback calls go direct, and
        /// a call gives up after 30 seconds.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(30) };
        private readonly string _base;

        public Http(string path) { _base = "http://127.0.0.1/cws/" + path + "/"; }

        public int Status { get; private set; }
        public JObject Body { get; private set; }
        public JToken Data { get { return Body["Data"]; } }
        public bool Success { get { return (string)Body["Status"] == "success"; } }

        public Http Get(string route) { return Send(new HttpRequestMessage(HttpMethod.Get, _base + route)); }

        public Http Post(string route, object body)
        {
            // A string body is sent as it is, which lets tests post prebuilt or malformed JSON;
            // anything else is serialized.
            string json = body as string ?? JsonConvert.SerializeObject(body);
            return Send(new HttpRequestMessage(HttpMethod.Post, _base + route) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
        }

        private Http Send(HttpRequestMessage request)
        {
            HttpResponseMessage response = Client.SendAsync(request).GetAwaiter().GetResult();
            Status = (int)response.StatusCode;
            // Date strings stay strings, so values such as RaisedUtc can be posted back exactly as
            // received. A reply that is not JSON makes this throw after Status has already been
            // updated.
            Body = JsonConvert.DeserializeObject<JObject>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult(),
                new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            return this;
        }
    }
}
