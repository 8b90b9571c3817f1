using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Dashboard.Engine.Alerts
{
    /// <summary>
    /// The result of one evaluator tick against the house as it stands now.
    /// </summary>
    public sealed class AlertEvaluation
    {
        public AlertEvaluation()
        {
            // All three lists start empty and their setters are private, so they are never null.
            Active = new List<Alert>();
            Raised = new List<Alert>();
            Cleared = new List<Alert>();
        }

        /// <summary>What this tick says to show.</summary>
        public List<Alert> Active { get; private set; }

        /// <summary>Entered Active this tick</summary>
        public List<Alert> Raised { get; private set; }

        /// <summary>
        /// Left Active this tick.
        /// </summary>
        public List<Alert> Cleared { get; private set; }

        public int ActiveCount
        {
            get { return Active.Count; }
        }

        public int CriticalCount
        {
            // An exact, case-sensitive match on "Critical", so "critical" is not counted.
            get { return Active.Count(a => a.Severity == "Critical"); }
        }

        /// <summary>True when a tick raised or cleared any alert</summary>
        public bool HasTransitions
        {
            // False on a steady tick, even when alerts are still active.
            get { return Raised.Count > 0 || Cleared.Count > 0; }
        }
    }
}
