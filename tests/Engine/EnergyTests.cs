/*
 * Checks that EnergyIntegrator counts time covered by overlapping recording sessions only once.
 * Sessions from 10:00 to 10:40 and from 10:30 to 11:00 share ten minutes and together cover the
 * hour from 10:00 to 11:00, during which a 60 W load is on.
 */
using System;
using System.Collections.Generic;
using Sellevan.Dashboard.Engine.Energy;
using Xunit;

namespace Dashboard.Tests.Engine
{
    public class EnergyTests
    {
        [Fact]
        public void OverlappingSessionsCountTheirSharedTimeOnce()
        {
            DateTime ten = new DateTime(2026, 12, 14, 10, 0, 0, DateTimeKind.Utc);
            LevelRow[] rows = { new LevelRow(ten, 10, 65535), new LevelRow(ten.AddMinutes(35), 10, 65535) };
            RecordingSession[] sessions = { new RecordingSession(ten, ten.AddMinutes(40)), new RecordingSession(ten.AddMinutes(30), ten.AddHours(1)) };
            LoadProfile lamp = new LoadProfile(true, new[] { new WattsPoint(ten, 60, true) });

            List<LoadPeriodEnergy> hour = EnergyIntegrator.Integrate(rows, sessions, new[] { ten, ten.AddHours(1) }, id => lamp);

            // One full hour gives 3600 on-seconds and 60 watt-hours. Counting the shared ten
            // minutes twice would give 4200 s and 70 Wh.
            Assert.Equal(3600, Assert.Single(hour).OnSeconds, 3);
            Assert.Equal(60, hour[0].WattHours, 3);
        }
    }
}
