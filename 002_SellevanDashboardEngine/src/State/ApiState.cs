using System;

namespace Sellevan.Dashboard.Engine.State
{
    /// <summary>
    /// Everything the engine knows about the HTTP API's reachability right now, as one object:
    /// not only whether it is reachable, but why not, how many failures in a row, and since when.
    /// </summary>
    public sealed class ApiState
    {
        /// <summary>
        /// Holds the values as given; no consistency between them is checked here.
        /// </summary>
        public ApiState(
            bool tokenChecked,
            bool tokenFound,
            bool reachable,
            string error,
            int consecutiveFailures,
            DateTime? failingSinceUtc,
            DateTime? lastPollUtc,
            DateTime? lastSuccessUtc)
        {
            TokenChecked = tokenChecked;
            TokenFound = tokenFound;
            Reachable = reachable;
            Error = error;
            ConsecutiveFailures = consecutiveFailures;
            FailingSinceUtc = failingSinceUtc;
            LastPollUtc = lastPollUtc;
            LastSuccessUtc = lastSuccessUtc;
        }

        public bool TokenChecked { get; private set; }
        public bool TokenFound { get; private set; }
        public bool Reachable { get; private set; }
        /// <summary>The failure behind the outage, verbatim.</summary>
        public string Error { get; private set; }
        public int ConsecutiveFailures { get; private set; }
        public DateTime? FailingSinceUtc { get; private set; }
        public DateTime? LastPollUtc { get; private set; }
        public DateTime? LastSuccessUtc { get; private set; }
        /// <summary>
        /// False until the first poll has completed, whatever the other fields say.
        /// </summary>
        public bool HasPolled { get { return LastPollUtc != null; } }
    }
}
