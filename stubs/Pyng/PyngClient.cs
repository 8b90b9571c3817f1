// Stand-in for Pyng.Library (the client of the Crestron Home processor's Web API): a working
// replacement that logs in with the processor's Web API token, sends the session key on every
// call, logs in again when the key is refused, maps each collection's JSON to the models, and
// reports every failure as a PyngResult.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Pyng.Library.Models;
using Pyng.Library.Token;
using Pyng.Library.Transport;

namespace Pyng.Library
{
    public enum PyngFailure { None, NoCredentials, Transport, Timeout, TokenRejected, TokenMissing, ServerError }

    public sealed class PyngResult<T>
    {
        public bool Ok { get; set; }
        public T Data { get; set; }
        public PyngFailure Failure { get; set; }
        public int HttpStatus { get; set; }
        public int? ErrorSource { get; set; }
        public string ErrorSourceDescription { get { return ErrorSource.HasValue ? ErrorSource.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : null; } }
        public string ErrorMessage { get; set; }
        public string RawBody { get; set; }

        public override string ToString()
        {
            if (Ok) return "OK";
            return Failure + (string.IsNullOrEmpty(ErrorMessage) ? "" : ": " + ErrorMessage)
                + (HttpStatus != 0 ? " (HTTP " + HttpStatus + ")" : "");
        }
    }

    public sealed class PyngClient
    {
        private readonly HttpClientPyngTransport _transport;
        private readonly string _tokenFile;
        private readonly object _gate = new object();
        private string _authKey;

        public PyngClient(HttpClientPyngTransport transport, string tokenFile = SystemConfigTokenReader.DefaultPath)
        {
            if (transport == null) throw new ArgumentNullException("transport");
            _transport = transport;
            _tokenFile = tokenFile;
        }

        public PyngResult<IReadOnlyList<PyngRoom>> GetRooms() { return Get("rooms", j => Item(new PyngRoom(), j)); }

        public PyngResult<IReadOnlyList<PyngLight>> GetLights()
        {
            return Get("lights", j => Item(new PyngLight { SubType = Text(j, "subType"), Level = Int(j, "level"), ConnectionStatus = Online(j) }, j));
        }

        public PyngResult<IReadOnlyList<PyngShade>> GetShades()
        {
            return Get("shades", j => Item(new PyngShade { SubType = Text(j, "subType"), Position = Int(j, "position"), ConnectionStatus = Online(j) }, j));
        }

        public PyngResult<IReadOnlyList<PyngSensor>> GetSensors()
        {
            return Get("sensors", j => Item(new PyngSensor
            {
                Kind = Kind(Text(j, "subType")),
                DoorState = Parse(Text(j, "doorStatus"), PyngDoorState.Unknown),
                BatteryLevel = Text(j, "batteryLevel"),
                PresenceState = Parse(Text(j, "presence"), PyngPresence.Unknown),
                Presence = Text(j, "presence"),
                Level = Int(j, "level"),
                ConnectionStatus = Online(j),
            }, j));
        }

        public PyngResult<IReadOnlyList<PyngDoorLock>> GetDoorLocks()
        {
            return Get("doorlocks", j =>
            {
                string status = Text(j, "status");
                return Item(new PyngDoorLock
                {
                    IsLocked = status == null ? (bool?)null : string.Equals(status, "locked", StringComparison.OrdinalIgnoreCase),
                    ConnectionStatus = Online(j),
                }, j);
            });
        }

        public PyngResult<IReadOnlyList<PyngSecurityDevice>> GetSecurityDevices()
        {
            return Get("securitydevices", j => Item(new PyngSecurityDevice
            {
                CurrentState = Text(j, "currentState"),
                AvailableStates = Texts(j, "availableStates"),
                ConnectionStatus = Online(j),
            }, j));
        }

        public PyngResult<IReadOnlyList<PyngThermostat>> GetThermostats()
        {
            return Get("thermostats", j => Item(new PyngThermostat
            {
                CurrentTemperature = Int(j, "currentTemperature"),
                TemperatureUnits = Text(j, "temperatureUnits"),
                Mode = Text(j, "currentMode"),
                CurrentFanMode = Text(j, "currentFanMode"),
                SchedulerState = Text(j, "schedulerState"),
                Schedule = Text(j, "schedule"),
                AvailableSystemModes = Texts(j, "availableSystemModes"),
                AvailableSetPoints = SetPoints(j, "availableSetPoints"),
                CurrentSetPoints = SetPoints(j, "currentSetPoint"),
                ConnectionStatus = Online(j),
            }, j));
        }

        public PyngResult<IReadOnlyList<PyngMediaRoom>> GetMediaRooms()
        {
            return Get("mediarooms", j =>
            {
                int? source = Int(j, "currentProviderId");
                JToken provider = (j["availableProviders"] as JArray ?? new JArray()).FirstOrDefault(p => source.HasValue && Int(p, "id") == source);
                return Item(new PyngMediaRoom
                {
                    IsPoweredOn = Word(Text(j, "currentPowerState"), "On", "Off"),
                    CurrentVolumeLevel = Int(j, "currentVolumeLevel"),
                    IsMuted = Word(Text(j, "currentMuteState"), "Muted", "Unmuted"),
                    CurrentSourceId = source,
                    CurrentSourceName = provider == null ? null : Text(provider, "name"),
                }, j);
            });
        }

        public PyngResult<IReadOnlyList<PyngScene>> GetScenes()
        {
            return Get("scenes", j => Item(new PyngScene { Type = Text(j, "type"), IsActive = (bool?)j["status"] }, j));
        }

        /// <summary>One collection: logs in when there is no key, and once more when the key is refused.</summary>
        private PyngResult<IReadOnlyList<T>> Get<T>(string collection, Func<JToken, T> map)
        {
            for (int attempt = 0; ; attempt++)
            {
                string key;
                lock (_gate) { key = _authKey; }
                if (key == null)
                {
                    var login = Login();
                    if (!login.Ok) return Fail<IReadOnlyList<T>>(login);
                    key = login.Data;
                }

                PyngResult<IReadOnlyList<T>> result = Send<IReadOnlyList<T>>(collection, "Crestron-RestAPI-AuthKey", key, body =>
                    (JObject.Parse(body)[collection] as JArray ?? new JArray()).Select(map).ToList());
                if (result.HttpStatus != 401 && result.HttpStatus != 511) return result;

                lock (_gate) { if (_authKey == key) _authKey = null; }
                if (attempt > 0)
                {
                    result.Failure = PyngFailure.TokenRejected;
                    return result;
                }
            }
        }

        private PyngResult<string> Login()
        {
            string token = SystemConfigTokenReader.TryReadTokenFromFile(_tokenFile);
            if (token == null)
            {
                return new PyngResult<string> { Failure = PyngFailure.NoCredentials, ErrorMessage = SystemConfigTokenReader.DiagnoseFile(_tokenFile) };
            }

            PyngResult<string> login = Send("login", "Crestron-RestAPI-AuthToken", token, body => (string)JObject.Parse(body)["AuthKey"]);
            if (login.HttpStatus == 401 || login.HttpStatus == 403 || login.HttpStatus == 511)
            {
                login.Failure = PyngFailure.TokenRejected;
                login.ErrorMessage = login.ErrorMessage ?? "The processor refused the Web API token.";
            }
            else if (login.Ok && string.IsNullOrEmpty(login.Data))
            {
                login.Ok = false;
                login.Failure = PyngFailure.TokenMissing;
                login.ErrorMessage = "The processor's login answer carried no AuthKey.";
            }
            if (login.Ok) lock (_gate) { _authKey = login.Data; }
            return login;
        }

        private PyngResult<T> Send<T>(string path, string header, string value, Func<string, T> read)
        {
            var result = new PyngResult<T>();
            HttpResponseMessage response;
            try
            {
                response = _transport.Get(path, header, value);
                result.HttpStatus = (int)response.StatusCode;
                result.RawBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            catch (Exception exception) when (exception is TaskCanceledException || exception is TimeoutException)
            {
                result.Failure = PyngFailure.Timeout;
                result.ErrorMessage = "No answer within " + _transport.Timeout.TotalSeconds + " s.";
                return result;
            }
            catch (Exception exception)
            {
                result.Failure = PyngFailure.Transport;
                result.ErrorMessage = exception.GetBaseException().Message;
                return result;
            }

            if (!response.IsSuccessStatusCode)
            {
                result.Failure = PyngFailure.ServerError;
                ReadError(result);
                return result;
            }
            try
            {
                result.Data = read(result.RawBody);
                result.Ok = true;
            }
            catch (Exception exception)
            {
                result.Failure = PyngFailure.ServerError;
                result.ErrorMessage = "The answer could not be read: " + exception.GetBaseException().Message;
            }
            return result;
        }

        /// <summary>The API's error body: {"errorSource": n, "errorMessage": "..."}.</summary>
        private static void ReadError<T>(PyngResult<T> result)
        {
            try
            {
                var error = JObject.Parse(result.RawBody);
                result.ErrorSource = Int(error, "errorSource");
                result.ErrorMessage = Text(error, "errorMessage");
            }
            catch (Exception)
            {
                // Not JSON: the status says it all.
            }
        }

        private static PyngResult<T> Fail<T>(PyngResult<string> login)
        {
            return new PyngResult<T>
            {
                Failure = login.Failure, HttpStatus = login.HttpStatus, ErrorSource = login.ErrorSource,
                ErrorMessage = login.ErrorMessage, RawBody = login.RawBody,
            };
        }

        private static T Item<T>(T item, JToken json) where T : PyngItem
        {
            int? id = Int(json, "id");
            item.HasId = id.HasValue;
            item.Id = id ?? 0;
            item.Name = Text(json, "name");
            item.RoomId = Int(json, "roomId");
            return item;
        }

        private static PyngSensorKind Kind(string subType)
        {
            switch ((subType ?? "").Trim().ToLowerInvariant())
            {
                // Door contacts report through the security panel.
                case "doorsensor": return PyngSensorKind.SecurityPanel;
                case "occupancysensor": return PyngSensorKind.Occupancy;
                case "photosensor": return PyngSensorKind.PhotoSensor;
                default: return PyngSensorKind.Unknown;
            }
        }

        private static TEnum Parse<TEnum>(string text, TEnum unknown) where TEnum : struct
        {
            TEnum value;
            return Enum.TryParse((text ?? "").Trim(), true, out value) ? value : unknown;
        }

        private static bool? Word(string text, string yes, string no)
        {
            if (string.Equals(text, yes, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(text, no, StringComparison.OrdinalIgnoreCase)) return false;
            return null;
        }

        private static bool? Online(JToken json)
        {
            JToken status = json["connectionStatus"];
            if (status == null || status.Type == JTokenType.Null) return null;
            if (status.Type == JTokenType.Boolean) return (bool)status;
            return Word((string)status, "online", "offline");
        }

        private static string Text(JToken json, string name)
        {
            JToken value = json[name];
            return value == null || value.Type == JTokenType.Null ? null : value.ToString();
        }

        private static int? Int(JToken json, string name)
        {
            JToken value = json[name];
            if (value == null || value.Type == JTokenType.Null) return null;
            int parsed;
            return int.TryParse(value.ToString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out parsed) ? parsed : (int?)null;
        }

        private static List<string> Texts(JToken json, string name)
        {
            return (json[name] as JArray ?? new JArray()).Select(t => t.ToString()).ToList();
        }

        private static List<PyngSetPoint> SetPoints(JToken json, string name)
        {
            return (json[name] as JArray ?? new JArray()).Select(p => new PyngSetPoint
            {
                Type = Text(p, "type"),
                Temperature = Int(p, "temperature"),
                MinValue = Int(p, "minValue"),
                MaxValue = Int(p, "maxValue"),
            }).ToList();
        }
    }
}

namespace Pyng.Library.Transport
{
    /// <summary>HTTP to the processor's Web API at a base address, each call bounded by a timeout.</summary>
    public sealed class HttpClientPyngTransport : IDisposable
    {
        /// <summary>The environment variable that points the client at another Web API.</summary>
        public const string BaseAddressVariable = "PYNG_BASE_ADDRESS";

        private readonly HttpClient _http;

        public HttpClientPyngTransport(string baseAddress, TimeSpan timeout)
        {
            Timeout = timeout;
            _http = new HttpClient(new HttpClientHandler { UseProxy = false }) { BaseAddress = new Uri(baseAddress.TrimEnd('/') + "/"), Timeout = timeout };
        }

        /// <summary>The setting: <see cref="BaseAddressVariable"/>, else the processor's own loopback.</summary>
        public static string DefaultBaseAddress
        {
            get
            {
                string configured = Environment.GetEnvironmentVariable(BaseAddressVariable);
                return string.IsNullOrEmpty(configured) ? "http://127.0.0.1/cws/api/" : configured;
            }
        }

        public TimeSpan Timeout { get; private set; }

        public HttpResponseMessage Get(string path, string header, string value)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, path);
            request.Headers.TryAddWithoutValidation(header, value);
            return _http.SendAsync(request).GetAwaiter().GetResult();
        }

        public void Dispose() { _http.Dispose(); }
    }
}

namespace Pyng.Library.Token
{
    /// <summary>
    /// Reads the Web API token from the processor's system configuration, a file of
    /// "name=value" lines in which "WebApiAuthToken" holds the token.
    /// </summary>
    public static class SystemConfigTokenReader
    {
        public const string DefaultPath = "/user/Data/Configuration/SystemConfig.cfg";
        public const string TokenName = "WebApiAuthToken";

        /// <summary>The token, or null when the file does not hold one.</summary>
        public static string TryReadTokenFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            foreach (string line in File.ReadAllLines(path))
            {
                int equals = line.IndexOf('=');
                if (equals > 0 && line.Substring(0, equals).Trim() == TokenName)
                {
                    string token = line.Substring(equals + 1).Trim();
                    return token.Length == 0 ? null : token;
                }
            }
            return null;
        }

        /// <summary>Why the file yields no token, in plain words.</summary>
        public static string DiagnoseFile(string path)
        {
            if (!File.Exists(path)) return "The processor config " + path + " does not exist; the Web API may be off.";
            if (TryReadTokenFromFile(path) != null) return null;
            return File.ReadAllLines(path).Any(l => l.TrimStart().StartsWith(TokenName, StringComparison.Ordinal))
                ? "The Web API token in " + path + " is empty."
                : "The processor config " + path + " holds no " + TokenName + "; turn on the Web API and make a token.";
        }
    }
}
