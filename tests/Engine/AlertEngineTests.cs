/*
 * Steps AlertEngine through sequences of Evaluate calls with an explicit clock, moving time by
 * adding minutes to T0. House builds a one-room snapshot whose door and security state each test
 * sets. With starts from the default alert settings and changes one rule. Each Evaluate reports
 * what was raised, cleared and active at that moment. Between evaluations, GetAlerts, Snooze and
 * Dismiss read and change the engine's own state.
 */
using System;
using System.Linq;
using Sellevan.Dashboard.Engine.Alerts;
using Sellevan.Dashboard.Engine.Contract;
using Sellevan.Dashboard.Engine.State;
using Xunit;

namespace Dashboard.Tests.Engine
{
    public class AlertEngineTests
    {
        /// <summary>
        /// T0 is read once. Every time passed to the engine is T0 plus some minutes, so results do
        /// not depend on how long the tests take.
        /// </summary>
        private static readonly DateTime T0 = DateTime.UtcNow;
        private static readonly ApiState Polled = new ApiState(true, true, true, null, 0, null, T0, T0);

        private static HouseSnapshot House(bool doorOpen = false, string security = "Disarmed")
        {
            HouseSnapshot house = new HouseSnapshot();
            house.Rooms.Add(new Room { Id = 2, Name = "Hall" });
            house.DoorSensors.Add(new DoorSensor { Id = 30, Name = "Front Door", RoomId = 2, Open = doorOpen, Online = true });
            house.SecurityDevices.Add(new SecurityDevice { Id = 70, Name = "Panel", RoomId = 2, State = security });
            return house;
        }

        /// <summary>
        /// Single throws if ruleId is not among the defaults. The threshold changes only when
        /// percent is given; otherwise the rule keeps its default.
        /// </summary>
        private static AlertSettings With(string ruleId, bool enabled, double? percent = null)
        {
            AlertSettings settings = AlertSettingsPolicy.Defaults();
            AlertRuleSetting rule = settings.Rules.Single(r => r.RuleId == ruleId);
            rule.Enabled = enabled;
            if (percent.HasValue) rule.ThresholdPercent = percent;
            return settings;
        }

        [Fact]
        public void DoorOpenPastThresholdIsRaisedOnceAndClearedWhenItCloses()
        {
            // The second constructor argument caps the alert history: 500 here, and 2 in the cap
            // test.
            AlertEngine engine = new AlertEngine(null, 500);
            // With the door open at T0 and at 9 minutes nothing is raised, but at 10 minutes the
            // alert is raised. So the default wait is reached at exactly 10 minutes of open time.
            Assert.Empty(engine.Evaluate(House(doorOpen: true), null, Polled, T0).Raised);
            Assert.Empty(engine.Evaluate(House(doorOpen: true), null, Polled, T0.AddMinutes(9)).Raised);

            AlertEvaluation raised = engine.Evaluate(House(doorOpen: true), null, Polled, T0.AddMinutes(10));
            Alert alert = Assert.Single(raised.Raised);
            // Ids combine the rule id, the device type and the device id, separated by colons.
            Assert.Equal("door-open-too-long:DoorSensor:30", alert.Id);
            Assert.Equal("Front Door in Hall has been open for 10 minutes.", alert.Detail);
            // At 11 minutes the door is still open and nothing new is raised, so an alert is
            // raised only once while its condition lasts.
            Assert.Empty(engine.Evaluate(House(doorOpen: true), null, Polled, T0.AddMinutes(11)).Raised);

            AlertEvaluation closed = engine.Evaluate(House(), null, Polled, T0.AddMinutes(12));
            Assert.Equal(alert.Id, Assert.Single(closed.Cleared).Id);
            Assert.Equal(0, closed.ActiveCount);
            // The cleared alert moves into history, stamped with the time it cleared.
            Assert.Equal(IsoUtc.Format(T0.AddMinutes(12)), Assert.Single(engine.GetAlerts(10).History).ClearedUtc);
        }

        [Fact]
        public void NoneRuleRaisesAtOnceAndDisabledRuleRaisesNothing()
        {
            AlertEngine engine = new AlertEngine(null, 500);
            // The security alarm rule has no wait, so an Alarm state raises at once and counts as
            // critical.
            AlertEvaluation alarm = engine.Evaluate(House(security: "Alarm"), null, Polled, T0);
            Assert.Equal("security-alarm:SecurityDevice:70", Assert.Single(alarm.Raised).Id);
            Assert.Equal(1, alarm.CriticalCount);

            // Switching the rule off clears what it raised, and it raises nothing more.
            engine.ApplySettings(With(AlertRuleIds.SecurityAlarm, false));
            Assert.Single(engine.Evaluate(House(security: "Alarm"), null, Polled, T0.AddMinutes(1)).Cleared);
            Assert.Empty(engine.Evaluate(House(security: "Alarm"), null, Polled, T0.AddMinutes(2)).Active);
        }

        [Fact]
        public void PercentRuleUsesTheThresholdFromTheSettings()
        {
            AlertEngine engine = new AlertEngine(null, 500);
            engine.ApplySettings(With(AlertRuleIds.CpuHigh, true, 95));
            // A load of 90 stays under the 95 threshold taken from the settings; 96 goes over it.
            Assert.Empty(engine.Evaluate(null, new SystemStatus { CpuPercent = 90 }, null, T0).Raised);
            Alert high = Assert.Single(engine.Evaluate(null, new SystemStatus { CpuPercent = 96 }, null, T0.AddMinutes(1)).Raised);
            Assert.Equal("CPU load is 96% (threshold 95%).", high.Detail);
        }

        [Fact]
        public void RestartAndClimbingErrorsAreRaisedFromTheSystemStatus()
        {
            AlertEngine engine = new AlertEngine(null, 500);
            // The first evaluation gives the engine its starting point. At 5 minutes uptime rose
            // from 5000 to 5300 and errors went from 5 to 7, with nothing raised.
            engine.Evaluate(null, new SystemStatus { UptimeSeconds = 5000, ErrorCount = 5 }, null, T0);
            Assert.Empty(engine.Evaluate(null, new SystemStatus { UptimeSeconds = 5300, ErrorCount = 7 }, null, T0.AddMinutes(5)).Raised);

            // At 10 minutes uptime fell to 60 while errors reached 8, which raises both alerts.
            // Ordering the ids makes the check independent of the order they were raised in.
            AlertEvaluation climbing = engine.Evaluate(null, new SystemStatus { UptimeSeconds = 60, ErrorCount = 8 }, null, T0.AddMinutes(10));
            Assert.Equal(new[] { "errors-climbing", "processor-restarted" }, climbing.Raised.Select(a => a.Id).OrderBy(i => i));

            // Once the climb falls out of the 15 minutes, it clears; the restart holds for an hour.
            AlertEvaluation later = engine.Evaluate(null, new SystemStatus { UptimeSeconds = 1000, ErrorCount = 8 }, null, T0.AddMinutes(26));
            Assert.Equal("errors-climbing", Assert.Single(later.Cleared).Id);
            Assert.Equal("processor-restarted", Assert.Single(later.Active).Id);
            // At 71 minutes, just over an hour after the restart was seen at 10, the restart alert
            // clears.
            Assert.Single(engine.Evaluate(null, new SystemStatus { UptimeSeconds = 5000, ErrorCount = 8 }, null, T0.AddMinutes(71)).Cleared);
        }

        [Fact]
        public void SnoozeIsBoundedListedAndEndsOnExpiryOrClear()
        {
            AlertEngine engine = new AlertEngine(null, 500);
            engine.Evaluate(House(security: "Alarm"), null, Polled, T0);
            string id = "security-alarm:SecurityDevice:70";

            // An unknown id is refused, as are a zero duration and one minute over MaxMinutes.
            Assert.False(engine.Snooze("nope", 60, false, T0).Ok);
            Assert.False(engine.Snooze(id, 0, false, T0).Ok);
            Assert.False(engine.Snooze(id, AlertSnooze.MaxMinutes + 1, false, T0).Ok);

            Assert.True(engine.Snooze(id, 60, false, T0).Ok);
            AlertsResponse listed = engine.GetAlerts(10);
            Assert.Empty(listed.Active);
            Assert.Equal(id, Assert.Single(listed.Snoozed).Id);
            // At 30 minutes the snoozed alert stays out of the active count. At 61 minutes its
            // 60-minute snooze has ended and it is raised again.
            Assert.Equal(0, engine.Evaluate(House(security: "Alarm"), null, Polled, T0.AddMinutes(30)).ActiveCount);
            Assert.Single(engine.Evaluate(House(security: "Alarm"), null, Polled, T0.AddMinutes(61)).Raised);

            // A null duration snoozes until the alert is turned back on, stored as the
            // UntilTurnedBackOn marker. Calling again with the third argument true ends that
            // snooze and makes the alert active again.
            Assert.True(engine.Snooze(id, null, false, T0.AddMinutes(62)).Ok);
            Assert.Equal(AlertSnooze.UntilTurnedBackOn, engine.Find(id).SnoozedUntilUtc);
            Assert.True(engine.Snooze(id, null, true, T0.AddMinutes(63)).Ok);
            Assert.Single(engine.GetAlerts(10).Active);
        }

        [Fact]
        public void DismissHidesOnlyTheRaisingNamed()
        {
            AlertEngine engine = new AlertEngine(null, 500);
            Alert first = engine.Evaluate(House(security: "Alarm"), null, Polled, T0).Raised.Single();

            // Dismiss must name a raising by its RaisedUtc, and a different timestamp is refused.
            // This keeps a dismissal from hiding a later raising of the same alert.
            Assert.False(engine.Dismiss(first.Id, "2000-01-01T00:00:00Z", T0).Ok);
            Assert.True(engine.Dismiss(first.Id, first.RaisedUtc, T0).Ok);
            Assert.Empty(engine.GetAlerts(10).Active);

            // Clearing at 1 minute and raising again at 2 produces a fresh raising that carries no
            // dismissal.
            engine.Evaluate(House(), null, Polled, T0.AddMinutes(1));
            Alert again = Assert.Single(engine.Evaluate(House(security: "Alarm"), null, Polled, T0.AddMinutes(2)).Raised);
            Assert.Null(again.DismissedUtc);
            Assert.Single(engine.GetAlerts(10).Active);
        }

        [Fact]
        public void HistoryKeepsTheNewestUpToItsCap()
        {
            AlertEngine engine = new AlertEngine(null, 2);
            // The three cycles raise at minutes 0, 2 and 4. With a cap of 2, history keeps the
            // raisings from 4 and 2, newest first, and drops the one from 0.
            for (int i = 0; i < 3; i++)
            {
                engine.Evaluate(House(security: "Alarm"), null, Polled, T0.AddMinutes(2 * i));
                engine.Evaluate(House(), null, Polled, T0.AddMinutes(2 * i + 1));
            }
            Assert.Equal(new[] { IsoUtc.Format(T0.AddMinutes(4)), IsoUtc.Format(T0.AddMinutes(2)) },
                engine.GetAlerts(10).History.Select(a => a.RaisedUtc));
        }
    }
}
