using System;
using System.Diagnostics;
using System.Threading;
using Crestron.SimplSharp;

namespace Sellevan.Selvilin.Dashboard.Runtime
{
    /// <summary>
    /// The outcome of one processor console command from the dashboard.
    /// </summary>
    public sealed class ConsoleResult
    {
        /// <summary>The processor command that ran.</summary>
        public string Command { get; set; }

        /// <summary>Whether the console accepted the command and returned output.</summary>
        public bool Ok { get; set; }

        /// <summary>Whether a concurrent request held the gate until the attempt timed out.</summary>
        public bool Busy { get; set; }

        /// <summary>The processor's response, or the reason the command did not run.</summary>
        public string Output { get; set; }

        /// <summary>How long the processor took to answer, in milliseconds.</summary>
        public long DurationMs { get; set; }

        /// <summary>When the command was issued, in UTC.</summary>
        public DateTime RanUtc { get; set; }
    }

    /// <summary>
    /// Runs commands on the processor's own console and reports what came back.
    /// </summary>
    internal sealed class ConsoleRunner
    {
        private readonly object _gate = new object();

        /// <summary>
        /// Runs one command, waiting for any command already in flight to finish first.
        ///
        /// Two overlapping console calls are never allowed. Waiting behind a slower command
        /// is acceptable; queueing work without bound is not, so the attempt gives up and
        /// reports the processor busy.
        /// </summary>
        public ConsoleResult TryRun(string command, TimeSpan wait)
        {
            var entered = false;
            try
            {
                // The `ref` flag records acquisition even if an exception interrupts `TryEnter`,
                // so the `finally` exits only a monitor actually held.
                Monitor.TryEnter(_gate, wait, ref entered);
                if (!entered)
                {
                    return new ConsoleResult
                    {
                        Command = command,
                        Ok = false,
                        Busy = true,
                        Output = "The processor console is busy with another command. Try again in a moment.",
                        DurationMs = 0,
                        RanUtc = DateTime.UtcNow,
                    };
                }

                // The gate is held for the whole console call, so `wait` bounds how long a second
                // caller queues behind it.
                return RunLocked(command);
            }
            finally
            {
                if (entered) Monitor.Exit(_gate);
            }
        }

        private static ConsoleResult RunLocked(string command)
        {
            // `RanUtc` is taken before the call, and `DurationMs` covers only the console call
            // itself, not the time spent waiting for the gate.
            var when = DateTime.UtcNow;
            var clock = Stopwatch.StartNew();

            try
            {
                string response = null;

                var success = CrestronConsole.SendControlSystemCommand(command, ref response);
                clock.Stop();

                // A command that only changes state returns nothing at all, so "success" on
                // its own is not proof that the call ran; the caller reports both halves.
                var ran = success && !string.IsNullOrEmpty(response);
                return new ConsoleResult
                {
                    Command = command,
                    Ok = ran,
                    Output = ran
                        ? response
                        : string.Concat("The console returned ", success ? "no output" : "false", string.IsNullOrEmpty(response) ? "." : ": " + response),
                    DurationMs = clock.ElapsedMilliseconds,
                    RanUtc = when,
                };
            }
            catch (Exception exception)
            {
                // A thrown call still reports its elapsed time and start instant, with `Busy` left
                // false.
                clock.Stop();
                return new ConsoleResult
                {
                    Command = command,
                    Ok = false,
                    Output = "The console call failed: " + exception.GetBaseException().Message,
                    DurationMs = clock.ElapsedMilliseconds,
                    RanUtc = when,
                };
            }
        }
    }
}
