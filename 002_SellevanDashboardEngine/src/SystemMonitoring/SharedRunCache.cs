using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Sellevan.Dashboard.Engine.SystemMonitoring
{
    /// <summary>How a request received the value it asked for.</summary>
    public enum SharedRunOutcome
    {
        /// <summary>The caller's own run produced it.</summary>
        Ran = 0,

        /// <summary>A run already under way when the caller arrived produced it.</summary>
        Joined = 1,

        /// <summary>A kept result from within its max age was served without running again.</summary>
        Cached = 2,

        /// <summary>The run had not finished within the caller's wait.</summary>
        StillRunning = 3,
    }

    /// <summary>What <see cref="SharedRunCache{T}.Get"/> obtained.</summary>
    public sealed class SharedRunResult<T> where T : class
    {
        public SharedRunResult(SharedRunOutcome outcome, T value, DateTime? startedUtc, DateTime? finishedUtc)
        {
            Outcome = outcome;
            Value = value;
            StartedUtc = startedUtc;
            FinishedUtc = finishedUtc;
        }

        public SharedRunOutcome Outcome { get; private set; }

        /// <summary>The value, or null when the run is still going or produced nothing.</summary>
        public T Value { get; private set; }

        public DateTime? StartedUtc { get; private set; }
        public DateTime? FinishedUtc { get; private set; }
    }

    /// <summary>
    /// Runs one pass per key and shares its outcome with every request that
    /// arrives while it is running, and with later ones while the result is
    /// still worth keeping.
    /// </summary>
    /// <remarks>
    /// Sharing but not keeping would satisfy a pile-up of callers but do
    /// nothing between them, so two requests seconds apart would each start
    /// a pass.  The result is therefore kept for a caller-supplied age and
    /// tested against a caller-supplied rule.
    /// </remarks>
    public sealed class SharedRunCache<T> where T : class
    {
        private readonly object _gate = new object();
        private readonly Dictionary<string, Run> _running = new Dictionary<string, Run>(StringComparer.Ordinal);
        private readonly Dictionary<string, Kept> _kept = new Dictionary<string, Kept>(StringComparer.Ordinal);
        private readonly Func<DateTime> _utcNow;
        private readonly Action<Action> _start;

        public SharedRunCache(Func<DateTime> utcNow, Action<Action> start = null)
        {
            if (utcNow == null)
            {
                throw new ArgumentNullException("utcNow");
            }
            _utcNow = utcNow;
            _start = start ?? StartThread;
        }

        /// <summary>Whether a run is in progress right now.</summary>
        public bool IsRunning(string key)
        {
            lock (_gate)
            {
                return key != null && _running.ContainsKey(key);
            }
        }

        /// <summary>
        /// Obtains the value for <paramref name="key"/>, running
        /// <paramref name="run"/> only when there is neither a kept result that
        /// is new enough nor a run already under way.
        /// </summary>
        /// <param name="wait">How long to stay with a run before reporting <see cref="SharedRunOutcome.StillRunning"/>.</param>
        /// <param name="maxAge">A kept result may be served while it is younger than this. Zero or less serves nothing kept.</param>
        /// <param name="keep">
        /// Whether a result is worth holding for later requests; consulted only
        /// once, because what is kept is what a later caller may be served as
        /// <see cref="SharedRunOutcome.Cached"/>.  Null keeps every value.
        /// </param>
        public SharedRunResult<T> Get(string key, Func<T> run, TimeSpan wait, TimeSpan maxAge, Func<T, bool> keep = null)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            if (run == null)
            {
                throw new ArgumentNullException("run");
            }

            Run joined;
            bool existing;
            lock (_gate)
            {
                // One clock reading serves both the freshness test and the new run's start time.
                DateTime now = _utcNow();
                Kept kept;
                // A kept result dated after now, as after the clock going back, is not served.
                if (maxAge > TimeSpan.Zero
                    && _kept.TryGetValue(key, out kept)
                    && now - kept.FinishedUtc < maxAge
                    && now >= kept.FinishedUtc)
                {
                    return new SharedRunResult<T>(SharedRunOutcome.Cached, kept.Value, kept.StartedUtc, kept.FinishedUtc);
                }

                // Only the first caller for a key creates the run; later ones join it and never
                // launch their own.
                existing = _running.TryGetValue(key, out joined);
                if (!existing)
                {
                    joined = new Run { StartedUtc = now };
                    _running[key] = joined;
                }
            }

            // Started outside the lock, so that a starter that runs the work
            // inline does not hold it.
            if (!existing)
            {
                Launch(key, joined, run, keep);
            }

            lock (_gate)
            {
                // The wait is timed by a stopwatch, not the injected clock, so a clock change
                // cannot shorten or lengthen it.
                Stopwatch started = Stopwatch.StartNew();
                while (!joined.FinishedUtc.HasValue)
                {
                    TimeSpan remaining = wait - started.Elapsed;
                    if (remaining <= TimeSpan.Zero)
                    {
                        break;
                    }
                    // Monitor.Wait releases the lock while waiting, letting Finish take it and
                    // pulse; the loop rechecks because a pulse may be for another key.
                    Monitor.Wait(_gate, remaining);
                }
                if (!joined.FinishedUtc.HasValue)
                {
                    // The run keeps going after this; a later caller may join it or, once
                    // finished, be served its kept result.
                    return new SharedRunResult<T>(SharedRunOutcome.StillRunning, null, joined.StartedUtc, null);
                }
                return new SharedRunResult<T>(
                    existing ? SharedRunOutcome.Joined : SharedRunOutcome.Ran,
                    joined.Value,
                    joined.StartedUtc,
                    joined.FinishedUtc);
            }
        }

        private void Launch(string key, Run current, Func<T> run, Func<T, bool> keep)
        {
            Action body = delegate
            {
                T value = null;
                try
                {
                    // A throwing run counts as finishing with no value, so waiters are always
                    // released.
                    value = run();
                }
                catch (Exception)
                {
                    value = null;
                }
                Finish(key, current, value, keep);
            };
            try
            {
                _start(body);
            }
            catch (Exception)
            {
                // The run could not be started; finish it empty so that any
                // waiters are released.
                Finish(key, current, null, keep);
            }
        }

        private void Finish(string key, Run current, T value, Func<T, bool> keep)
        {
            lock (_gate)
            {
                if (current.FinishedUtc.HasValue)
                {
                    // Already finished once; a second completion is ignored.
                    return;
                }

                current.Value = value;
                current.FinishedUtc = _utcNow();

                Run ownerOfKey;
                // The key is freed only if it still belongs to this run, never another run's
                // entry.
                if (_running.TryGetValue(key, out ownerOfKey) && ReferenceEquals(ownerOfKey, current))
                {
                    _running.Remove(key);
                }

                bool wanted = false;
                // A null value is never kept, so a failed run leaves any older kept result in
                // place.
                if (value != null)
                {
                    try
                    {
                        // A throwing keep rule counts as "do not keep" and cannot stop the waiters
                        // being woken.
                        wanted = keep == null || keep(value);
                    }
                    catch (Exception)
                    {
                        wanted = false;
                    }
                }
                if (wanted)
                {
                    _kept[key] = new Kept { Value = value, StartedUtc = current.StartedUtc, FinishedUtc = current.FinishedUtc.Value };
                }

                Monitor.PulseAll(_gate);
            }
        }

        private static void StartThread(Action body)
        {
            // A background thread does not keep the process alive on shutdown.
            new Thread(delegate () { body(); }) { IsBackground = true, Name = "Dashboard shared run" }.Start();
        }

        private sealed class Run
        {
            public DateTime StartedUtc;
            public DateTime? FinishedUtc;
            public T Value;
        }

        private sealed class Kept
        {
            public T Value;
            public DateTime StartedUtc;
            public DateTime FinishedUtc;
        }
    }
}
