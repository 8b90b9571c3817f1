using System;
using System.Collections.Generic;

namespace Sellevan.Dashboard.Engine.Lifecycle
{
    /// <summary>The outcome of one shutdown pass over the background workers.</summary>
    public sealed class ShutdownResult
    {
        public ShutdownResult(IList<string> finished, IList<string> abandoned,
            IDictionary<string, string> failed, TimeSpan elapsed)
        {
            // The lists are kept as given, not copied.
            Finished = finished;
            Abandoned = abandoned;
            Failed = failed;
            Elapsed = elapsed;
        }

        public IList<string> Finished { get; private set; }
        /// <summary>Workers that ignored cancellation: named, but their threads are left to
        /// die with the process rather than being aborted.</summary>
        public IList<string> Abandoned { get; private set; }
        /// <summary>Workers that finished by throwing, keyed by name, with the outcome text.</summary>
        public IDictionary<string, string> Failed { get; private set; }
        public TimeSpan Elapsed { get; private set; }
    }
}
