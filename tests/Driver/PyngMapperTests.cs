/*
 * Feeds hand-built Pyng models to PyngMapper's static functions and checks the records they
 * produce. Items without an id are expected to be dropped, and a null input list to give a null
 * list. Sensors are sorted by kind, and thermostat readings and setpoints are scaled by their
 * units.
 */
using System.Collections.Generic;
using System.Linq;
using Pyng.Library.Models;
using Sellevan.Dashboard.Engine.Contract;
using Sellevan.Dashboard.Engine.State;
using Sellevan.Selvilin.Dashboard.House;
using Xunit;

namespace Dashboard.Tests.Driver
{
    public class PyngMapperTests
    {
        [Fact]
        public void EachKindIsMappedAndItemsWithoutIdsSkipped()
        {
            // The second light has no HasId and is expected to be skipped, leaving one light.
            FastPollData fast = PyngMapper.MapFast(
                new[] { new PyngLight { Id = 1, HasId = true, Name = "L", RoomId = 3, Level = 65535, ConnectionStatus = false }, new PyngLight { Name = "no id" } },
                new[] { new PyngShade { Id = 2, HasId = true, Position = 100 } },
                null,
                new[] { new PyngDoorLock { Id = 4, HasId = true, IsLocked = false } },
                new[] { new PyngSecurityDevice { Id = 5, HasId = true, CurrentState = "Alarm", AvailableStates = new[] { "Alarm", "Disarmed" } } });

            Light light = Assert.Single(fast.Lights);
            Assert.Equal(3, light.RoomId);
            // The level passes through unscaled, and a false ConnectionStatus gives Online false.
            Assert.Equal(65535, light.Level);
            Assert.False(light.Online);
            // A shade given no RoomId maps to room 0.
            Assert.Equal(0, fast.Shades[0].RoomId);
            Assert.False(fast.Locks[0].Locked);
            Assert.Equal(new[] { "Alarm", "Disarmed" }, fast.SecurityDevices[0].AvailableStates);
            // A null input list comes back null, not empty; the null passed to MapMedium below
            // gives null Thermostats in the same way.
            Assert.Null(fast.DoorSensors);

            MediumPollData medium = PyngMapper.MapMedium(null,
                new[] { new PyngMediaRoom { Id = 6, HasId = true, IsPoweredOn = true, CurrentVolumeLevel = 30, CurrentSourceName = "Radio" } },
                new[] { new PyngScene { Id = 7, HasId = true, Type = "Lighting" } });
            Assert.Null(medium.Thermostats);
            Assert.Equal("Radio", medium.MediaRooms[0].CurrentSourceName);
            // A scene with no active flag set maps to Active false.
            Assert.False(medium.Scenes[0].Active);
        }

        [Fact]
        public void SensorsAreSplitByKind()
        {
            // A security panel with a door state becomes a door sensor, an occupancy sensor with
            // Unknown state and a blank Presence gets UnknownPresence, a photo sensor keeps its
            // level, and a sensor of unknown kind is only counted in Unclassified.
            PyngMapper.SensorSplit split = PyngMapper.SplitSensors(new[]
            {
                new PyngSensor { Id = 1, HasId = true, Kind = PyngSensorKind.SecurityPanel, DoorState = PyngDoorState.Open, BatteryLevel = "Low" },
                new PyngSensor { Id = 2, HasId = true, Kind = PyngSensorKind.Occupancy, PresenceState = PyngPresence.Unknown, Presence = " " },
                new PyngSensor { Id = 3, HasId = true, Kind = PyngSensorKind.PhotoSensor, Level = 120 },
                new PyngSensor { Id = 4, HasId = true, Kind = PyngSensorKind.Unknown },
            });

            DoorSensor door = Assert.Single(split.DoorSensors);
            Assert.True(door.Open);
            // BatteryLevel "Low" gives BatteryLow true.
            Assert.True(door.BatteryLow);
            Assert.Equal(PyngMapper.UnknownPresence, Assert.Single(split.OccupancySensors).Presence);
            Assert.Equal(120, Assert.Single(split.PhotoSensors).Level);
            Assert.Equal(1, split.Unclassified);
        }

        [Fact]
        public void ThermostatSetpointsJoinByTypeInTheUnitsGiven()
        {
            // The current " heat " setpoint is expected to join the available "Heat" one despite
            // its case and spaces. The "Off" entry, which has no matching available setpoint, is
            // expected to be left out.
            PyngThermostat stat = new PyngThermostat
            {
                Id = 9, HasId = true, CurrentTemperature = 215, TemperatureUnits = "DeciCelsius", Mode = "Heat",
                AvailableSetPoints = new List<PyngSetPoint> { new PyngSetPoint { Type = "Heat", MinValue = 50, MaxValue = 320 } },
                CurrentSetPoints = new[] { new PyngSetPoint { Type = " heat ", Temperature = 200 }, new PyngSetPoint { Type = "Off" } },
            };
            Thermostat mapped = PyngMapper.MapThermostats(new[] { stat }).Single();
            // DeciCelsius values are tenths of a degree: 215 gives 21.5 in units C, the setpoint's
            // 200 gives 20.0, and the 50 to 320 range gives 5.0 to 32.0.
            Assert.Equal(21.5, mapped.CurrentTemperature);
            Assert.Equal("C", mapped.Units);
            Setpoint heat = Assert.Single(mapped.Setpoints);
            Assert.Equal(20.0, heat.Temperature);
            Assert.Equal(5.0, heat.Min);
            Assert.Equal(32.0, heat.Max);

            // An unpopulated unit's 0 is no reading.
            Assert.Null(PyngMapper.CurrentTemperature(new PyngThermostat { CurrentTemperature = 0, Mode = "Off" }));
        }
    }
}
