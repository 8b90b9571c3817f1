using System;
using System.Collections.Generic;
using System.Linq;

namespace Sellevan.Dashboard.Engine.Polling
{
    /// <summary>The poll groups the Engine knows. Their names are part of the contract.</summary>
    public static class PollGroupNames
    {
        public const string Fast = "fast";
        public const string Medium = "medium";
        public const string Slow = "slow";
        public const string System = "system";
        /// <summary>The machine group asked even less often than <see cref="System"/>.</summary>
        public const string SystemSlow = "system-slow";

        /// <summary>
        /// Same order as CreateDefault.
        /// </summary>
        public static readonly IReadOnlyList<string> All = new[] { Fast, Medium, Slow, System, SystemSlow };
    }

    /// <summary>One poll group: a name and how often its endpoints are worth asking.</summary>
    public sealed class PollGroupDefinition
    {
        public PollGroupDefinition(string name, TimeSpan interval)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("A name is required.", "name");
            }
            // A zero interval would make a group due continuously and would never back off.
            if (interval <= TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException("interval");
            }
            Name = name;
            Interval = interval;
        }

        public string Name { get; private set; }
        public TimeSpan Interval { get; private set; }
    }

    /// <summary>The state the <see cref="PollPlan"/> decision needs about one group.</summary>
    public sealed class PollGroupState
    {
        public PollGroupState(DateTime? lastStartUtc, int consecutiveFailures, bool inFlight)
        {
            LastStartUtc = lastStartUtc;
            ConsecutiveFailures = consecutiveFailures;
            InFlight = inFlight;
        }

        public DateTime? LastStartUtc { get; private set; }
        public int ConsecutiveFailures { get; private set; }
        public bool InFlight { get; private set; }
    }

    /// <summary>
    /// The poll plan and the pure decisions made from it: which groups are due and when
    /// the next one is due. The Engine's scheduler applies these to its mutable state;
    /// <see cref="PollPlan"/> itself holds no state and is safe to share.
    /// </summary>
    public sealed class PollPlan
    {
        /// <summary>Never back off a group more than this far past its interval.</summary>
        public static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(5);

        private readonly List<PollGroupDefinition> _groups;

        public PollPlan(IEnumerable<PollGroupDefinition> groups)
        {
            if (groups == null)
            {
                throw new ArgumentNullException("groups");
            }
            _groups = groups.ToList();
            // Names are the dictionary keys in PollScheduler, so a duplicate would fail there or
            // hide a group.
            int distinct = _groups.Select(g => g.Name).Distinct(StringComparer.Ordinal).Count();
            if (distinct != _groups.Count)
            {
                throw new ArgumentException("Poll group names must be unique.", "groups");
            }
        }

        /// <summary>The default plan, in endpoint order: fast data at 5 s, state at 30 s, slow
        /// counters at 5 min, system modules at 60 s and the slower system group at 5 min.</summary>
        public static PollPlan CreateDefault()
        {
            return new PollPlan(new[]
            {
                new PollGroupDefinition(PollGroupNames.Fast, TimeSpan.FromSeconds(5)),
                new PollGroupDefinition(PollGroupNames.Medium, TimeSpan.FromSeconds(30)),
                new PollGroupDefinition(PollGroupNames.Slow, TimeSpan.FromMinutes(5)),
                new PollGroupDefinition(PollGroupNames.System, TimeSpan.FromSeconds(60)),
                new PollGroupDefinition(PollGroupNames.SystemSlow, TimeSpan.FromMinutes(5))
            });
        }

        public IReadOnlyList<PollGroupDefinition> Groups { get { return _groups; } }

        /// <returns>Null when the name is unknown.</returns>
        public PollGroupDefinition Find(string name)
        {
            return _groups.FirstOrDefault(g => g.Name == name);
        }

        /// <summary>The interval a group is actually polled at, backed off after failures.</summary>
        public static TimeSpan EffectiveInterval(TimeSpan interval, int consecutiveFailures)
        {
            // One failure leaves the interval as it is; back-off starts with the second in a row.
            if (consecutiveFailures <= 1)
            {
                return interval;
            }
            // A group slower than MaxBackoff is never slowed further; its own interval is the cap.
            // Example: 5 s group with 3 failures is 5 s × 4 = 20 s; with 8 failures it reaches the
            // 5 min cap.
            TimeSpan cap = interval > MaxBackoff ? interval : MaxBackoff;
            // Capped at 20 so the power of two stays small enough to multiply without overflowing
            // before the cap test.
            int exponent = Math.Min(consecutiveFailures - 1, 20);
            double ticks = interval.Ticks * Math.Pow(2, exponent);
            if (ticks >= cap.Ticks)
            {
                return cap;
            }
            return TimeSpan.FromTicks((long)ticks);
        }

        /// <summary>When a group is next due, or null when it is running (an in-flight
        /// poll must finish before it can be asked again).</summary>
        public static DateTime? NextDueUtc(PollGroupDefinition group, PollGroupState state)
        {
            if (state != null && state.InFlight)
            {
                return null;
            }
            if (state == null || state.LastStartUtc == null)
            {
                // A group never started is due at once: MinValue is earlier than any now.
                return DateTime.MinValue;
            }
            return state.LastStartUtc.Value
                + EffectiveInterval(group.Interval, state.ConsecutiveFailures);
        }

        /// <summary>The groups due at <paramref name="nowUtc"/>, in plan order.</summary>
        public List<string> DueGroups(DateTime nowUtc, IReadOnlyDictionary<string, PollGroupState> states)
        {
            var result = new List<string>();
            foreach (PollGroupDefinition group in _groups)
            {
                PollGroupState state = null;
                if (states != null)
                {
                    states.TryGetValue(group.Name, out state);
                }
                DateTime? due = NextDueUtc(group, state);
                // An in-flight group has no due time and is skipped, so a group never runs twice
                // at once.
                if (due != null && nowUtc >= due.Value)
                {
                    result.Add(group.Name);
                }
            }
            return result;
        }
    }
}
