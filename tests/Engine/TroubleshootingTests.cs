/*
 * Tests the troubleshooting engine with fixed inputs. They cover how a fixed-address reply is
 * judged, how a filled-in probe becomes a per-check report, and how the status builder handles
 * console output it cannot parse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.Dashboard.Engine.Contract;
using Sellevan.Dashboard.Engine.Polling;
using Sellevan.Dashboard.Engine.SystemMonitoring;
using Sellevan.Dashboard.Engine.Troubleshooting;
using Xunit;

namespace Dashboard.Tests.Engine
{
    public class TroubleshootingTests
    {
        /// <summary>
        /// Every test uses this pinned clock, so ages such as ten minutes ago are exact.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void FixedAddressVerdictFollowsWhoAnswered()
        {
            // Judge takes a status code, the reply body, this machine's own address and a
            // transport error. A success reply naming the same address means this machine
            // answered.
            Assert.Equal(FixedAddressState.Self, FixedAddress.Judge(200, "{\"status\":\"success\",\"data\":\"me:1\"}", "me:1", null).State);
            FixedAddressVerdict other = FixedAddress.Judge(200, "{\"status\":\"success\",\"data\":\"other:2\"}", "me:1", null);
            Assert.Equal(FixedAddressState.Failed, other.State);
            Assert.Contains("other", other.Detail);
            // A non-success status fails even with an empty body.
            Assert.Equal(FixedAddressState.Failed, FixedAddress.Judge(404, "", "me:1", null).State);
            // With no reply at all the check cannot decide, so it stays unverified and carries the
            // transport error.
            FixedAddressVerdict silent = FixedAddress.Judge(null, null, "me:1", "connection refused");
            Assert.Equal(FixedAddressState.Unverified, silent.State);
            Assert.Contains("connection refused", silent.Detail);
        }

        [Fact]
        public void ReportJudgesEachCheckFromTheProbe()
        {
            TroubleshootProbe probe = new TroubleshootProbe
            {
                TokenFound = true,
                ApiReachable = false,
                ApiError = "Transport: connection refused",
                FailingEndpoints = new List<EndpointFailure>(),
                DatabaseOk = true,
                StorageFreePercent = 15,
                PollingStartedUtc = Now.AddMinutes(-10),
                FixedAddress = FixedAddressState.Self,
                Licensed = false,
                LicenceDetail = "No licence key was entered.",
            };
            probe.PollGroups.Add(new PollGroupStatus { Name = "fast", EffectiveInterval = TimeSpan.FromSeconds(5), LastSuccessUtc = Now.AddMinutes(-2) });
            probe.ConsoleCommands.Add(new CommandHealth { Command = "cpuload", Ok = true, Parsed = false, LastRunUtc = "2026-06-01T11:59:00Z", RawOnParseFailure = "??" });
            probe.ConsoleCommands.Add(new CommandHealth { Command = "err" });

            // Checks are keyed by id, and console commands get ids of the form console- followed
            // by the command.
            Dictionary<string, TroubleshootCheck> checks = Troubleshooter.Report(probe, Now).Checks.ToDictionary(c => c.Id);

            Assert.Equal(TroubleshootOutcome.Pass, checks[TroubleshootCheckIds.TokenFound].Outcome);
            TroubleshootCheck api = checks[TroubleshootCheckIds.ApiReachable];
            Assert.Equal(TroubleshootOutcome.Fail, api.Outcome);
            Assert.Equal("Transport: connection refused", api.Detail);
            Assert.False(string.IsNullOrEmpty(api.Remedy));
            // With the API unreachable, login is expected to be skipped rather than failed.
            Assert.Equal(TroubleshootOutcome.Skipped, checks[TroubleshootCheckIds.ApiLogin].Outcome);
            Assert.Equal(TroubleshootOutcome.Pass, checks[TroubleshootCheckIds.ApiEndpoints].Outcome);
            Assert.Equal(TroubleshootOutcome.Warn, checks[TroubleshootCheckIds.StorageFree].Outcome);
            // The fast group last succeeded two minutes ago against a five-second interval, long
            // after polling started, so it counts as late.
            Assert.Equal(TroubleshootOutcome.Fail, checks[TroubleshootCheckIds.PollingOnTime].Outcome);
            Assert.Equal(TroubleshootOutcome.Pass, checks[TroubleshootCheckIds.FixedAddress].Outcome);
            Assert.Equal("No licence key was entered.", checks[TroubleshootCheckIds.Licence].Detail);
            // The command ran but its output did not parse, which is expected to warn rather than
            // fail.
            Assert.Equal(TroubleshootOutcome.Warn, checks["console-cpuload"].Outcome);
            Assert.Equal(TroubleshootOutcome.Skipped, checks["console-err"].Outcome);
        }

        [Fact]
        public void UnparsableOutputKeepsThePreviousValuesAndIsMarked()
        {
            SystemStatusBuilder builder = new SystemStatusBuilder();
            builder.ApplyResult("cpuload", true, "CPU: 7.50% user 89.00% idle", 3, Now);
            CommandHealth health = builder.ApplyResult("cpuload", true, "Bad command", 3, Now.AddMinutes(1));

            Assert.False(health.Parsed);
            Assert.Equal("Bad command", health.RawOnParseFailure);
            SystemStatus status = builder.Build();
            // 11.0 is 100 minus the 89.00 idle figure from the first run, not the 7.50 user
            // figure. The unparsable second run leaves both this value and the sample time at the
            // first run.
            Assert.Equal(11.0, status.CpuPercent);
            Assert.Equal(IsoUtc.Format(Now), status.SampledUtc);
        }
    }
}
