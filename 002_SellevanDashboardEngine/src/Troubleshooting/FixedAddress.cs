using System;
using System.Text.Json;

namespace Sellevan.Dashboard.Engine.Troubleshooting
{
    /// <summary>A verdict on who answers at the fixed address.</summary>
    public sealed class FixedAddressVerdict
    {
        public FixedAddressState State { get; set; }
        public string Detail { get; set; }
    }

    /// <summary>
    /// Judges the fixed address's check route. This instance answers it with
    /// {"status":"success","data":"&lt;token&gt;"}, so a reply carrying this instance's token
    /// means the fixed address serves this instance.
    /// </summary>
    public static class FixedAddress
    {
        /// <summary>How often the fixed address is checked again, and a failed one retried.</summary>
        public static readonly TimeSpan RecheckInterval = TimeSpan.FromMinutes(5);

        /// <param name="status">The HTTP status of the check, null when nothing answered.</param>
        /// <param name="body">What came back with the status.</param>
        /// <param name="token">This instance's token.</param>
        /// <param name="error">Why nothing answered, when nothing did.</param>
        public static FixedAddressVerdict Judge(int? status, string body, string token, string error)
        {
            // Bound here but not reachable through the loopback: links still use it.
            if (!status.HasValue)
                return Verdict(FixedAddressState.Unverified, "The check got no answer (" + (error ?? "no reason given") + ").");
            if (status.Value != 200)
                return Verdict(FixedAddressState.Failed, "The check was answered with HTTP " + status.Value + ", so something else serves the fixed address.");

            string answered = DataOf(body);
            if (answered == null)
                return Verdict(FixedAddressState.Failed, "The check was answered, but not by a dashboard.");
            if (!string.Equals(answered, token, StringComparison.Ordinal))
                return Verdict(FixedAddressState.Failed, "Another dashboard instance (" + InstanceOf(answered) + ") answers at the fixed address.");
            return Verdict(FixedAddressState.Self, "The check was answered with this instance's token.");
        }

        /// <summary>The "data" string of a success reply, or null.</summary>
        private static string DataOf(string body)
        {
            try
            {
                using (var document = JsonDocument.Parse(body ?? ""))
                {
                    JsonElement status, data;
                    var root = document.RootElement;
                    if (root.ValueKind != JsonValueKind.Object
                        || !root.TryGetProperty("status", out status) || status.ValueKind != JsonValueKind.String || status.GetString() != "success"
                        || !root.TryGetProperty("data", out data) || data.ValueKind != JsonValueKind.String)
                        return null;
                    return data.GetString();
                }
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>The instance part of a token "instance:guid".</summary>
        private static string InstanceOf(string token)
        {
            int colon = token.LastIndexOf(':');
            return colon > 0 ? token.Substring(0, colon) : token;
        }

        private static FixedAddressVerdict Verdict(FixedAddressState state, string detail)
        {
            return new FixedAddressVerdict { State = state, Detail = detail };
        }
    }
}
