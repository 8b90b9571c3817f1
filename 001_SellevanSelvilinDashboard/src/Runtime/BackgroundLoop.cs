using System;
using System.Threading;

namespace Sellevan.Selvilin.Dashboard.Runtime
{
    /// <summary>
    /// One named background thread that runs a group until it is asked to stop.
    ///
    /// The groups poll on their own cadences, and a group that stalled -- a single request
    /// the hub never answers -- must not hold up the groups that keep the live page fresh.
    /// Each group therefore gets a thread of its own for as long as the driver runs.
    ///
    /// Stopping is cooperative: the loop waits on an event rather than sleeping, so asking
    /// it to stop releases it immediately, and <see cref="MaxWait"/> bounds how long a
    /// single wait runs before the stop question is asked again.
    /// </summary>
    public sealed class BackgroundLoop : IDisposable
    {
        /// <summary>
        /// The longest one wait runs before the group is run again.
        ///
        /// A group does not know when it will next be due until it has run, so the loop
        /// never waits in one unbounded stretch.
        /// </summary>
        public static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(5);

        /// <summary>
        /// How long to wait after a group's own code fails, before starting the next round.
        ///
        /// A group that throws gives no answer for when it is next due; carrying on at once
        /// could spin the thread for as long as the fault lasts. Waiting keeps the loop alive
        /// and quiet through a fault that persists.
        /// </summary>
        public static readonly TimeSpan AfterFailure = TimeSpan.FromSeconds(5);

        private readonly string _name;
        private readonly Func<TimeSpan> _body;
        private readonly Action<string, Exception> _onError;

        private Thread _thread;
        private bool _stopping;
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private readonly object _gate = new object();

        /// <param name="name">Names the thread.</param>
        /// <param name="body">
        /// Runs the group once and returns how long to wait before the next round.
        /// </param>
        /// <param name="onError">Reports a failure without stopping the thread.</param>
        public BackgroundLoop(string name, Func<TimeSpan> body, Action<string, Exception> onError)
        {
            if (body == null) throw new ArgumentNullException("body");

            _name = name ?? "Dashboard loop";
            _body = body;
            _onError = onError;
        }

        /// <summary>Whether the loop has been asked to stop.</summary>
        public bool IsStopping
        {
            get { lock (_gate) { return _stopping; } }
        }

        /// <summary>Starts the thread. A loop already running, or already stopped, is left alone.</summary>
        public void Start()
        {
            lock (_gate)
            {
                // `_stopping` is never cleared, so a stopped loop cannot be started again.
                if (_thread != null || _stopping) return;

                _thread = new Thread(Run) { IsBackground = true, Name = _name };
                _thread.Start();
            }
        }

        /// <summary>
        /// Asks the loop to stop, and waits up to <paramref name="timeout"/> for it to do so.
        ///
        /// Returns false when it is still running at the deadline. The loop then finishes on
        /// its own.
        /// </summary>
        public bool Stop(TimeSpan timeout)
        {
            Thread thread;
            lock (_gate)
            {
                _stopping = true;
                thread = _thread;
            }

            // The event is set after the flag, so a wait in progress returns at once and the loop
            // then sees the stop.
            try { _stop.Set(); }
            catch (ObjectDisposedException) { }

            // A stop requested from the loop's own thread cannot join itself. It returns at once,
            // and the loop exits at its next check.
            if (thread == null || thread == Thread.CurrentThread) return true;

            bool stopped;
            // A join that throws counts as not stopped.
            try { stopped = thread.Join(timeout); }
            catch { stopped = false; }
            return stopped;
        }

        private void Run()
        {
            try
            {
                while (!IsStopping)
                {
                    TimeSpan wait;
                    try
                    {
                        wait = _body();
                    }
                    catch (Exception exception)
                    {
                        Report(exception);
                        wait = AfterFailure;
                    }

                    // Example: a body asking for 30 s waits 5 s and then runs again. A negative or
                    // zero answer runs it again straight away, after the stop check.
                    if (wait < TimeSpan.Zero) wait = TimeSpan.Zero;
                    if (wait > MaxWait) wait = MaxWait;

                    // `WaitOne` returns true only when a stop was signalled.
                    if (wait > TimeSpan.Zero && _stop.WaitOne(wait)) break;
                }
            }
            catch (Exception exception)
            {
                // Anything escaping the inner catch ends the thread after it is reported.
                Report(exception);
            }
        }

        private void Report(Exception exception)
        {
            // A throwing error handler is swallowed so it cannot end the loop.
            try { if (_onError != null) _onError(_name, exception); }
            catch { }
        }

        /// <summary>Stops the loop, waiting up to two seconds for it to finish, then releases the
        /// wait handle once no thread can still wait on it.</summary>
        public void Dispose()
        {
            if (Stop(TimeSpan.FromSeconds(2)) && _thread != Thread.CurrentThread) _stop.Dispose();
        }
    }
}
