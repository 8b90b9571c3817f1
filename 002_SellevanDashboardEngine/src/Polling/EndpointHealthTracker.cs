using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Dashboard.Engine.Polling
{
    /// <summary>One endpoint that is failing.</summary>
    public sealed class EndpointFailure
    {
        public string Route { get; set; }
        public int ConsecutiveFailures { get; set; }
        /// <summary>True when the processor answered and refused the request, rather than
        /// the call itself failing.</summary>
        public bool Answered { get; set; }
        public int HttpStatus { get; set; }
        public string Error { get; set; }
        public DateTime FirstFailedUtc { get; set; }
        public DateTime LastFailedUtc { get; set; }
        /// <summary>True when repeated answered failures have made the driver ask this
        /// endpoint less often than its group interval, or when it is parked.</summary>
        public bool BackedOff { get; set; }
        /// <summary>True when the same answered failure has repeated often enough that the
        /// endpoint is now asked only rarely, because every refusal is an error in the
        /// processor's own log. A parked endpoint is also <see cref="BackedOff"/>.</summary>
        public bool Parked { get; set; }
        /// <summary>How many answered failures in a row gave exactly this answer. Once it
        /// reaches <see cref="EndpointHealthTracker.ParkAfter"/> the endpoint is parked.</summary>
        public int SameFailuresInARow { get; set; }
        /// <summary>When the driver is next willing to ask. Absent while the endpoint is not
        /// being held back, so "time left" means time left until a real attempt rather than
        /// until the next group is due.</summary>
        public DateTime? NextAttemptUtc { get; set; }
    }

    /// <summary>What <see cref="EndpointHealthTracker.RecordFailure"/> or
    /// <see cref="EndpointHealthTracker.RecordSuccess"/> says should be written to the
    /// log.</summary>
    public sealed class EndpointLogDecision
    {
        public static readonly EndpointLogDecision Nothing =
            new EndpointLogDecision(false, false, null);

        public EndpointLogDecision(bool log, bool isWarning, string message)
        {
            ShouldLog = log;
            IsWarning = isWarning;
            Message = message;
        }

        public bool ShouldLog { get; private set; }
        /// <summary>True when the line is about something going wrong rather than something
        /// resolving.</summary>
        public bool IsWarning { get; private set; }
        public string Message { get; private set; }
    }

    /// <summary>
    /// Which endpoints keep failing, on how, and since when - so the driver can back off,
    /// park a repeating failure, and report a failure once rather than on every call.
    /// </summary>
    /// <remarks>
    /// Two failures count differently. The processor not answering at all is a network
    /// problem that goes away, so it does not add to the back-off. A processor that answers
    /// with a refusal is healthy, and its refusal is a fault that will not go away on its
    /// own - re-asking it only makes the processor's log longer. So once an endpoint has
    /// refused <see cref="BackOffAfter"/> times, it is asked at twice its group interval,
    /// doubling with each further refusal up to <see cref="MaxRetryInterval"/>, and the
    /// first good reply puts it back.
    ///
    /// The same refusal is also counted in a row - the signature is what the call failed
    /// with, so a refusal for a different reason starts the count again. Once that reaches
    /// <see cref="ParkAfter"/> the endpoint is parked: asked only every
    /// <see cref="ParkedRetryInterval"/>, and again after the driver is restarted.
    ///
    /// <see cref="RecordFailure"/> returns one line when an endpoint first fails, when its
    /// failure changes, when it starts being asked less often or is parked, and otherwise
    /// at most once every <see cref="RepeatLogInterval"/> while it keeps failing. A success
    /// clears the record, so the first good reply back is noticed the same way.
    /// </remarks>
    public sealed class EndpointHealthTracker
    {
        /// <summary>
        /// Counted in answered failures, not all failures, so a processor that is unreachable is
        /// never backed off.
        /// </summary>
        public const int BackOffAfter = 3;
        /// <summary>
        /// Counted only over the same signature in a row; twelve refusals with mixed reasons do not
        /// park.
        /// </summary>
        public const int ParkAfter = 12;

        public static readonly TimeSpan RepeatLogInterval = TimeSpan.FromMinutes(15);
        public static readonly TimeSpan MaxRetryInterval = TimeSpan.FromMinutes(5);
        /// <summary>How often a parked endpoint is asked. Long enough that a removed module
        /// stops filling the processor's log and still comes back within the day.</summary>
        public static readonly TimeSpan ParkedRetryInterval = TimeSpan.FromHours(6);

        private readonly Func<DateTime> _utcNow;
        private readonly object _gate = new object();
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.Ordinal);

        public EndpointHealthTracker(Func<DateTime> utcNow)
        {
            if (utcNow == null)
            {
                throw new ArgumentNullException("utcNow");
            }
            _utcNow = utcNow;
        }

        /// <summary>False while a run of answered failures on this endpoint has made the
        /// driver wait longer than its group interval before asking again. Any endpoint that
        /// is not failing is always asked.</summary>
        public bool ShouldCall(string route, TimeSpan groupInterval)
        {
            lock (_gate)
            {
                Entry entry;
                // A null route or an endpoint with no failure record is always asked.
                if (route == null || !_entries.TryGetValue(route, out entry))
                {
                    return true;
                }
                DateTime? next = NextAttempt(entry, groupInterval);
                // Null means failing but not held back, so the group interval alone decides.
                return !next.HasValue || Now() >= next.Value;
            }
        }

        /// <summary>Clears the endpoint and says it is working again, but only if it had been
        /// failing - the log is not added to on every round in a healthy network.</summary>
        public EndpointLogDecision RecordSuccess(string route)
        {
            lock (_gate)
            {
                Entry entry;
                if (route == null || !_entries.TryGetValue(route, out entry))
                {
                    return EndpointLogDecision.Nothing;
                }
                // Removing the entry resets every counter, including the park run, so one good
                // reply unparks at once.
                _entries.Remove(route);
                return new EndpointLogDecision(true, false,
                    "API " + route + " is answering again after " + entry.Failures.ToString()
                    + " failed call" + Plural(entry.Failures) + " over "
                    + Duration(Now() - entry.FirstFailedUtc) + ".");
            }
        }

        /// <summary>Records one failure and, when there is something worth saying about it,
        /// the line to say: on the first failure, a failure under a different signature,
        /// the first time an answered endpoint is asked less often, the moment it is parked,
        /// and otherwise once every <see cref="RepeatLogInterval"/> while it keeps failing.</summary>
        public EndpointLogDecision RecordFailure(string route, bool answered, int httpStatus,
            string signature, string error, TimeSpan groupInterval)
        {
            if (route == null)
            {
                throw new ArgumentNullException("route");
            }

            lock (_gate)
            {
                DateTime now = Now();
                Entry entry;
                // The first failure makes the entry and stamps FirstFailedUtc; later failures keep
                // it, so durations run from the start of the streak.
                bool wasAbsent = !_entries.TryGetValue(route, out entry);
                if (wasAbsent)
                {
                    entry = new Entry { FirstFailedUtc = now };
                    _entries[route] = entry;
                }
                // A first failure never counts as differing; it is logged through wasAbsent
                // instead.
                bool differs = !wasAbsent && !string.Equals(entry.Signature, signature, StringComparison.Ordinal);

                // Whether the endpoint was already parked before this failure, so crossing
                // into it is noticed exactly once.
                bool wasParked = IsParked(entry);
                entry.Failures++;
                if (answered)
                {
                    // AnsweredFailures is never reset by an unanswered failure, so a streak that
                    // mixes both keeps its back-off.
                    entry.AnsweredFailures++;
                }
                // The same refusal in a row is what parks an endpoint, so a refusal for a
                // different reason starts the run again rather than adding to the last one's.
                entry.SameAnsweredInARow = !answered ? 0 : differs ? 1 : entry.SameAnsweredInARow + 1;
                entry.Answered = answered;
                entry.HttpStatus = httpStatus;
                entry.Signature = signature;
                entry.Error = error;
                entry.LastFailedUtc = now;

                // Crossing a threshold is itself worth a line: from then on the endpoint is
                // asked differently.
                bool becameBackedOff = answered && entry.AnsweredFailures == BackOffAfter;
                bool becameParked = !wasParked && IsParked(entry);
                bool log = wasAbsent
                    || differs
                    || becameBackedOff
                    || becameParked
                    || (now - entry.LastLoggedUtc) >= RepeatLogInterval;
                if (!log)
                {
                    return EndpointLogDecision.Nothing;
                }

                string message;
                if (wasAbsent)
                {
                    message = "API " + route + " failed: " + error;
                }
                else if (differs)
                {
                    message = "API " + route + " is failing differently ("
                        + entry.Failures.ToString() + " in a row): " + error;
                }
                else if (becameBackedOff || becameParked)
                {
                    // Parking and back-off share this wording; the note added below says which one
                    // happened.
                    message = "API " + route + " failed " + entry.Failures.ToString()
                        + " times in a row: " + error;
                }
                else
                {
                    // Example: logged at 4 failures, now at 19, gives "15 more failed calls since
                    // the last report, 19 in a row".
                    message = "API " + route + " is still failing: "
                        + (entry.Failures - entry.LoggedAtCount).ToString()
                        + " more failed call" + Plural(entry.Failures - entry.LoggedAtCount)
                        + " since the last report, " + entry.Failures.ToString()
                        + " in a row over " + Duration(now - entry.FirstFailedUtc) + ". Last: " + error;
                }

                // The note is about what this means from now on, so it attaches to the line
                // that makes the new behaviour happen and is not repeated on every repeat
                // fifteen minutes later.
                if (becameParked)
                {
                    message += " It failed the same way " + entry.SameAnsweredInARow.ToString()
                        + " times while the processor answered. Each failed call adds an error to"
                        + " the processor's log, so it is now parked and asked only every "
                        + Duration(ParkedRetryInterval) + " and after a driver restart.";
                }
                else if (becameBackedOff)
                {
                    message += " The processor answers but this endpoint keeps failing, so it is"
                        + " now asked less often (up to every " + Duration(MaxRetryInterval)
                        + ") until it answers. Repeats are logged every "
                        + Duration(RepeatLogInterval) + ".";
                }

                entry.LastLoggedUtc = now;
                // Remembering the count at this line is what lets the next repeat line say how
                // many failed since.
                entry.LoggedAtCount = entry.Failures;
                return new EndpointLogDecision(true, true, message);
            }
        }

        /// <summary>Everything currently failing, in endpoint order.</summary>
        public List<EndpointFailure> GetFailing(Func<string, TimeSpan> groupIntervalOf = null)
        {
            lock (_gate)
            {
                return _entries
                    .OrderBy(e => e.Key, StringComparer.Ordinal)
                    .Select(e =>
                    {
                        // Without a group interval lookup the interval is zero, so only parked
                        // endpoints report a next attempt time.
                        TimeSpan interval = groupIntervalOf == null
                            ? TimeSpan.Zero
                            : groupIntervalOf(e.Key);
                        DateTime? next = NextAttempt(e.Value, interval);
                        return new EndpointFailure
                        {
                            Route = e.Key,
                            ConsecutiveFailures = e.Value.Failures,
                            Answered = e.Value.Answered,
                            HttpStatus = e.Value.HttpStatus,
                            Error = e.Value.Error,
                            FirstFailedUtc = e.Value.FirstFailedUtc,
                            LastFailedUtc = e.Value.LastFailedUtc,
                            BackedOff = e.Value.AnsweredFailures >= BackOffAfter || IsParked(e.Value),
                            Parked = IsParked(e.Value),
                            SameFailuresInARow = e.Value.SameAnsweredInARow,
                            NextAttemptUtc = next
                        };
                    })
                    .ToList();
            }
        }

        /// <summary>How long a refused endpoint waits between asks: nothing before
        /// <see cref="BackOffAfter"/> answered failures, then twice the group interval,
        /// doubling with each further refusal, up to <see cref="MaxRetryInterval"/>.</summary>
        public static TimeSpan RetryInterval(TimeSpan groupInterval, int answeredFailures)
        {
            // A zero or negative group interval never backs off, since doubling it would give
            // nothing.
            if (answeredFailures < BackOffAfter || groupInterval <= TimeSpan.Zero)
            {
                return TimeSpan.Zero;
            }
            // The exponent is capped at 20 so Math.Pow stays finite and the product fits before
            // the cap test. Example: 30 s group, third refusal gives 2^1 × 30 s = 60 s; fourth
            // gives 120 s; fifth 240 s; sixth reaches the 5 min cap.
            int exponent = Math.Min(answeredFailures - BackOffAfter + 1, 20);
            double ticks = groupInterval.Ticks * Math.Pow(2, exponent);
            // Compared as a double before converting, so an overlarge product never overflows the
            // long tick count.
            if (ticks >= MaxRetryInterval.Ticks)
            {
                return MaxRetryInterval;
            }
            return TimeSpan.FromTicks((long)ticks);
        }

        private static bool IsParked(Entry entry)
        {
            return entry.SameAnsweredInARow >= ParkAfter;
        }

        /// <summary>The earliest a repeating answered failure should be asked again, or
        /// nothing when the endpoint is failing but not being backed off, in which case the
        /// group interval alone rules.</summary>
        private static DateTime? NextAttempt(Entry entry, TimeSpan groupInterval)
        {
            // Parking wins over the back-off schedule and does not depend on the group interval.
            if (IsParked(entry))
            {
                // Asked every `ParkedRetryInterval`, counted from the last failed call.
                return entry.LastFailedUtc + ParkedRetryInterval;
            }
            TimeSpan wait = RetryInterval(groupInterval, entry.AnsweredFailures);
            if (wait <= TimeSpan.Zero)
            {
                return null;
            }
            return entry.LastFailedUtc + wait;
        }

        private DateTime Now()
        {
            // Every stored time goes through IsoUtc.ToUtc so comparisons between entries use one
            // time kind.
            return IsoUtc.ToUtc(_utcNow());
        }

        private static string Plural(int count)
        {
            return count == 1 ? "" : "s";
        }

        /// <summary>A duration short enough to read in a log line.</summary>
        private static string Duration(TimeSpan span)
        {
            if (span < TimeSpan.FromMinutes(1))
            {
                // Rounding can make a slightly negative span -0 or below; Max keeps the shown
                // value at zero or above.
                return Math.Max(0, (int)Math.Round(span.TotalSeconds))
                    .ToString(CultureInfo.InvariantCulture) + " s";
            }
            if (span < TimeSpan.FromHours(1))
            {
                // Truncated, so 59 min 59 s reads as "59 min".
                return ((int)span.TotalMinutes).ToString(CultureInfo.InvariantCulture) + " min";
            }
            if (span < TimeSpan.FromDays(1))
            {
                return span.TotalHours.ToString("0.#", CultureInfo.InvariantCulture) + " h";
            }
            return span.TotalDays.ToString("0.#", CultureInfo.InvariantCulture) + " days";
        }

        private sealed class Entry
        {
            public int Failures;
            public int AnsweredFailures;
            public int SameAnsweredInARow;
            public bool Answered;
            public int HttpStatus;
            public string Signature;
            public string Error;
            public DateTime FirstFailedUtc;
            public DateTime LastFailedUtc;
            public DateTime LastLoggedUtc;
            public int LoggedAtCount;
        }
    }
}
