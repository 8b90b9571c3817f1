/*
 * Checks two refusals by LicenceManager, for an empty key and for a key no server confirms, and
 * checks how CrestronConsoleLog fills message templates and filters by level, which it reads from
 * a captured Console.Out.
 */
using System;
using System.IO;
using Sellevan.Logging.Abstractions;
using Sellevan.Selvilin.Dashboard.Licensing;
using Xunit;

namespace Dashboard.Tests.Driver
{
    [Collection("Processor")]
    public class LicenceAndLogTests
    {
        [Fact]
        public void EmptyKeyIsRejectedWithItsReason()
        {
            using (LicenceManager manager = new LicenceManager("dashboard"))
            {
                // An empty key ends Rejected with a fixed reason, unlike the unconfirmed key
                // below, which ends Unverified.
                Assert.False(manager.Initialize(""));
                Assert.Equal(LicenceState.Rejected, manager.State);
                Assert.Equal("No licence key was entered.", manager.FailureReason);
            }
        }

        [Fact]
        public void KeyTheServerCannotConfirmLeavesTheDriverUnlicensed()
        {
            using (LicenceManager manager = new LicenceManager("dashboard"))
            {
                // A non-empty key is not licensed when the server cannot confirm it and nothing is
                // cached, and no active key is reported.
                Assert.False(manager.Initialize("ABCD-1234-EFGH"));
                Assert.False(manager.IsLicensed);
                Assert.Equal(LicenceState.Unverified, manager.State);
                Assert.Contains("no validated licence is cached", manager.FailureReason);
                Assert.Null(manager.ActiveLicenceKey);
            }
        }

        [Fact]
        public void ConsoleLogFillsTemplateTokensByPosition()
        {
            StringWriter output = new StringWriter();
            TextWriter original = Console.Out;
            // Console.Out is swapped for a buffer and restored in the finally, so later tests keep
            // the real console.
            Console.SetOut(output);
            try
            {
                CrestronConsoleLog log = new CrestronConsoleLog();
                // Tokens are filled by position, not by name. "Front" fills {Name}, the null fills
                // {Minutes} as (null), and {Extra}, with no argument left, stays as written.
                log.Event(LogEventLevel.Information, "Door {Name} open for {Minutes} min, {Extra}", "Front", null);
                // Arguments with no token to fill are appended in brackets after the message.
                log.Event(LogEventLevel.Warning, "No tokens here", 1, 2);
                // A Debug event is expected to be dropped, so "hidden" must not reach the output.
                log.Event(LogEventLevel.Debug, "hidden {X}", 1);
            }
            finally { Console.SetOut(original); }

            string text = output.ToString();
            Assert.Contains("[Dashboard] Door Front open for (null) min, {Extra}", text);
            Assert.Contains("[Dashboard] No tokens here [1, 2]", text);
            Assert.DoesNotContain("hidden", text);
        }
    }
}
