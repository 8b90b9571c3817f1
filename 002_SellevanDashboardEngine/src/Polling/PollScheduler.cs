/*
 * Keeps the mutable timing state for each group of a PollPlan and hands snapshots of it to the
 * plan's pure decisions. TakeDue asks the plan which groups are due, then marks them in flight and
 * stamps their start time. The caller must then call Complete for each taken group: that clears
 * the flag, records the duration, and resets or raises the failure count that widens the effective
 * interval. While a group is in flight, NextDueUtc returns null for it, so it cannot be taken
 * again until Complete runs. UntilNextDue and GetStatus read the same state, and every access goes
 * through one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Dashboard.Engine.Polling
{
    /// <summary>One group's timing state as seen by the diagnostics endpoint.</summary>
    public sealed class PollGroupStatus
    {
        public string Name { get; set; }
        public TimeSpan Interval { get; set; }
        public TimeSpan EffectiveInterval { get; set; }
        public DateTime? LastStartUtc { get; set; }
        public DateTime? LastSuccessUtc { get; set; }
        public long? LastDurationMs { get; set; }
        public int ConsecutiveFailures { get; set; }
        public bool InFlight { get; set; }
        public DateTime? NextDueUtc { get; set; }
    }

    /// <summary>
    /// The mutable timing state of a <see cref="PollPlan"/>: when a group was last asked,
    /// whether it is in flight, and for how long it keeps failing.
    /// </summary>
    public sealed class PollScheduler
    {
        private readonly PollPlan _plan;
        private readonly Func<DateTime> _utcNow;
        private readonly object _gate = new object();
        /// <summary>
        /// Holds one entry per plan group. Entries are created only in the constructor, so the
        /// direct indexing in TakeDue, UntilNextDue and GetStatus depends on every plan group
        /// having one.
        /// </summary>
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.Ordinal);

        public PollScheduler(PollPlan plan, Func<DateTime> utcNow)
        {
            if (plan == null)
            {
                throw new ArgumentNullException("plan");
            }
            if (utcNow == null)
            {
                throw new ArgumentNullException("utcNow");
            }
            _plan = plan;
            _utcNow = utcNow;
            // PollPlan rejects duplicate group names, so Add does not throw here.
            foreach (PollGroupDefinition group in plan.Groups)
            {
                _entries.Add(group.Name, new Entry());
            }
        }

        public PollPlan Plan { get { return _plan; } }

        /// <summary>The groups due now, marked in flight and stamped with their start time.</summary>
        public List<string> TakeDue()
        {
            lock (_gate)
            {
                DateTime now = Now();
                // The plan decides from a snapshot of the state, and only the groups it returns
                // are changed.
                List<string> due = _plan.DueGroups(now, States());
                foreach (string name in due)
                {
                    Entry entry = _entries[name];
                    entry.InFlight = true;
                    // The next due time counts from this start, not from when the poll ends. For
                    // example, a 5 s group started at 10:00:00 and completed successfully at
                    // 10:00:02 is due again at 10:00:05.
                    entry.LastStartUtc = now;
                }
                return due;
            }
        }

        /// <summary>Records how a group's poll ended. A successful round resets the
        /// backoff.</summary>
        public void Complete(string group, bool success)
        {
            lock (_gate)
            {
                Entry entry;
                // A Complete for an unknown group, or for one not in flight, is ignored, so a
                // second call for the same poll cannot count a failure twice.
                if (group == null || !_entries.TryGetValue(group, out entry) || !entry.InFlight)
                {
                    return;
                }
                DateTime now = Now();
                entry.InFlight = false;
                // Clamped at zero in case the clock reads earlier than the start stamp.
                entry.LastDurationMs = entry.LastStartUtc == null
                    ? (long?)null
                    : (long)Math.Max(0, (now - entry.LastStartUtc.Value).TotalMilliseconds);
                if (success)
                {
                    entry.ConsecutiveFailures = 0;
                    entry.LastSuccessUtc = now;
                }
                else
                {
                    // A single failure leaves the interval unchanged. After that, each failure
                    // doubles it up to the cap. For a 30 s group: 2 failures give 60 s, 3 give 120
                    // s, 4 give 240 s, and 5 give 480 s, which is capped at 5 min.
                    entry.ConsecutiveFailures++;
                }
            }
        }

        /// <summary>Time until the next group is due, zero when one is now, or null when none
        /// is scheduled - every group running, or the plan empty.</summary>
        public TimeSpan? UntilNextDue()
        {
            lock (_gate)
            {
                DateTime now = Now();
                Dictionary<string, PollGroupState> states = States();
                DateTime? next = null;
                foreach (PollGroupDefinition group in _plan.Groups)
                {
                    // Every plan group has a state in the snapshot, so this lookup does not miss.
                    DateTime? due = PollPlan.NextDueUtc(group, states[group.Name]);
                    if (due != null && (next == null || due.Value < next.Value))
                    {
                        next = due;
                    }
                }
                if (next == null)
                {
                    return null;
                }
                // A group never started is due at DateTime.MinValue, which makes this zero.
                return next.Value <= now ? TimeSpan.Zero : next.Value - now;
            }
        }

        /// <summary>Diagnostics view of every group, in plan order.</summary>
        public List<PollGroupStatus> GetStatus()
        {
            lock (_gate)
            {
                Dictionary<string, PollGroupState> states = States();
                return _plan.Groups.Select(g =>
                {
                    Entry entry = _entries[g.Name];
                    DateTime? due = PollPlan.NextDueUtc(g, states[g.Name]);
                    return new PollGroupStatus
                    {
                        Name = g.Name,
                        Interval = g.Interval,
                        EffectiveInterval = PollPlan.EffectiveInterval(g.Interval, entry.ConsecutiveFailures),
                        LastStartUtc = entry.LastStartUtc,
                        LastSuccessUtc = entry.LastSuccessUtc,
                        LastDurationMs = entry.LastDurationMs,
                        ConsecutiveFailures = entry.ConsecutiveFailures,
                        InFlight = entry.InFlight,
                        NextDueUtc = due == DateTime.MinValue ? (DateTime?)null : due
                    };
                }).ToList();
            }
        }

        /// <summary>Last poll duration per group, for the status file.</summary>
        public Dictionary<string, long> GetDurationsMs()
        {
            lock (_gate)
            {
                return _entries
                    .Where(e => e.Value.LastDurationMs.HasValue)
                    .ToDictionary(e => e.Key, e => e.Value.LastDurationMs.Value, StringComparer.Ordinal);
            }
        }

        private Dictionary<string, PollGroupState> States()
        {
            // Copies each entry into a new PollGroupState, so the plan reads fixed values rather
            // than the live entries. Callers hold the lock while it runs.
            return _entries.ToDictionary(e => e.Key, e => new PollGroupState(
                e.Value.LastStartUtc, e.Value.ConsecutiveFailures, e.Value.InFlight),
                StringComparer.Ordinal);
        }

        private DateTime Now()
        {
            return IsoUtc.ToUtc(_utcNow());
        }

        private sealed class Entry
        {
            public DateTime? LastStartUtc;
            public DateTime? LastSuccessUtc;
            public long? LastDurationMs;
            public int ConsecutiveFailures;
            public bool InFlight;
        }
    }
}
