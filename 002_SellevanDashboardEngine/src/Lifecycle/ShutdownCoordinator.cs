/*
 * Runs named shutdown steps at the same time and waits for them within one time budget, measured
 * by a clock that starts when the coordinator is built. Begin adds a step to a list shared under
 * _gate and hands a wrapper to the start delegate, which by default uses a background thread. The
 * wrapper records completion and any error, then pulses the gate. WaitAll sleeps on the gate until
 * every listed step is done or the budget runs out, then reports finished, unfinished and failed
 * steps. Steps begun after WaitAll returns do not appear in its result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Sellevan.Dashboard.Engine.Lifecycle
{
    public sealed class ShutdownCoordinator
    {
        private readonly TimeSpan _budget;
        private readonly object _gate = new object();
        private readonly List<Step> _steps = new List<Step>();
        private readonly Action<Action> _start;
        /// <summary>
        /// The injected clock lets tests control time. The default stopwatch starts in the
        /// constructor, not in WaitAll.
        /// </summary>
        private readonly Func<TimeSpan> _elapsed;

        public ShutdownCoordinator(TimeSpan budget,
            Action<Action> start = null, Func<TimeSpan> elapsed = null)
        {
            // A negative budget is clamped to zero, so WaitAll returns at once with any steps
            // still running listed as unfinished.
            _budget = budget < TimeSpan.Zero ? TimeSpan.Zero : budget;
            _start = start ?? StartThread;
            if (elapsed == null)
            {
                var watch = Stopwatch.StartNew();
                elapsed = () => watch.Elapsed;
            }
            _elapsed = elapsed;
        }

        public TimeSpan Budget
        {
            get { return _budget; }
        }

        public TimeSpan Elapsed
        {
            get { return _elapsed(); }
        }

        public TimeSpan Remaining
        {
            get
            {
                var remaining = _budget - _elapsed();
                return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
            }
        }

        public void Begin(string name, Action action)
        {
            var step = new Step { Name = name ?? "step" };
            // The step is listed before it starts, so WaitAll still sees it even if the body
            // finishes at once on another thread.
            lock (_gate) _steps.Add(step);
            Action body = () =>
            {
                string error = null;
                try
                {
                    if (action != null) action();
                }
                catch (Exception ex)
                {
                    // Only the innermost exception's message is kept as the step's error.
                    error = ex.GetBaseException().Message;
                }
                lock (_gate)
                {
                    step.Done = true;
                    step.Error = error;
                    // PulseAll wakes WaitAll so it can check the steps again without waiting out
                    // its slice.
                    Monitor.PulseAll(_gate);
                }
            };
            try
            {
                _start(body);
            }
            catch (Exception ex)
            {
                // If the start delegate throws, the step is still marked done with an error, so
                // WaitAll does not wait on it until the budget runs out.
                lock (_gate)
                {
                    step.Done = true;
                    step.Error = "could not be started: "
                        + ex.GetBaseException().Message;
                    Monitor.PulseAll(_gate);
                }
            }
        }

        public ShutdownResult WaitAll()
        {
            lock (_gate)
            {
                // The wait runs in slices of at most 50 ms and reads the clock again after each
                // one. With 120 ms left, it waits 50, 50, then 20 ms. Monitor.Wait releases the
                // lock so steps can finish meanwhile.
                while (_steps.Any(s => !s.Done))
                {
                    var remaining = Remaining;
                    if (remaining <= TimeSpan.Zero) break;
                    Monitor.Wait(_gate,
                        remaining < TimeSpan.FromMilliseconds(50)
                        ? remaining : TimeSpan.FromMilliseconds(50));
                }
                // Built under the lock so finished, unfinished and error lists agree with each
                // other; failed steps that share a name share one entry, their errors joined.
                return new ShutdownResult(
                    _steps.Where(s => s.Done).Select(s => s.Name).ToList(),
                    _steps.Where(s => !s.Done).Select(s => s.Name).ToList(),
                    _steps.Where(s => s.Done && s.Error != null).GroupBy(s => s.Name)
                        .ToDictionary(g => g.Key, g => string.Join("; ", g.Select(s => s.Error))),
                    _elapsed());
            }
        }

        /// <summary>
        /// The thread is a background thread, so a step that hangs past the budget does not keep
        /// the process alive.
        /// </summary>
        private static void StartThread(Action body)
        {
            var thread = new Thread(() => body())
            {
                IsBackground = true,
                Name = "Dashboard shutdown step"
            };
            thread.Start();
        }

        /// <summary>
        /// Step fields are read and written only under _gate.
        /// </summary>
        private sealed class Step
        {
            public string Name;
            public bool Done;
            public string Error;
        }
    }
}
