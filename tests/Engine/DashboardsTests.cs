/*
 * Covers the dashboards document workflow. DashboardGenerator builds a document from a house
 * snapshot, tests edit a copy of it through an update, and DashboardsPolicy.Apply checks the
 * update against the current document, returning either the next version or a reason. Id
 * generation and the climate CSV export are tested too.
 */
using System.Collections.Generic;
using System.Linq;
using Sellevan.Dashboard.Engine.Contract;
using Sellevan.Dashboard.Engine.Energy;
using Sellevan.Dashboard.Engine.Settings;
using Xunit;

namespace Dashboard.Tests.Engine
{
    public class DashboardsTests
    {
        /// <summary>
        /// Kitchen holds a light and a thermostat, Hidden Room holds only the light named Secret,
        /// and Empty holds nothing. Of the three rooms, the generator is expected to give a
        /// dashboard only to Kitchen.
        /// </summary>
        private static HouseSnapshot House()
        {
            HouseSnapshot house = new HouseSnapshot();
            house.Rooms.Add(new Room { Id = 1, Name = "Kitchen" });
            house.Rooms.Add(new Room { Id = 2, Name = "Hidden Room" });
            house.Rooms.Add(new Room { Id = 3, Name = "Empty" });
            house.Lights.Add(new Light { Id = 10, Name = "Pendant", RoomId = 1 });
            house.Thermostats.Add(new Thermostat { Id = 20, Name = "Stat", RoomId = 1 });
            house.Lights.Add(new Light { Id = 11, Name = "Secret", RoomId = 2 });
            return house;
        }

        /// <summary>
        /// Edits go to a Copy, so changing an update never reaches the document it came from. The
        /// update carries that document's Version as the version the edit is based on.
        /// </summary>
        private static DashboardsUpdate UpdateOf(DashboardsDocument document)
        {
            DashboardsDocument copy = DashboardsPolicy.Copy(document);
            return new DashboardsUpdate { Dashboards = copy.Dashboards, HomeDashboardId = copy.HomeDashboardId, Version = copy.Version };
        }

        [Fact]
        public void GeneratedFromHouseSkipsHiddenAndEmptyRooms()
        {
            DashboardsDocument document = DashboardGenerator.Generate(House());
            // The generator produces home, then installer, then one dashboard per kept room;
            // Kitchen becomes kitchen.
            Assert.Equal(new[] { "home", "installer", "kitchen" }, document.Dashboards.Select(d => d.Id));
            Assert.Equal("home", document.HomeDashboardId);
            Assert.Empty(document.RetiredIds);
            SavedDashboard kitchen = document.Dashboards[2];
            Assert.Equal(new[] { "summary", "room", "lights", "climate" }, kitchen.Cards.Select(c => c.Type));
            // The first kitchen card, the summary, spans 12 columns on desktop.
            Assert.Equal(new CardBox(0, 0, 12, 2).W, kitchen.Cards[0].Layout.Desktop.W);
        }

        [Fact]
        public void NewIdAvoidsTakenIds()
        {
            HashSet<string> taken = new HashSet<string> { "living-room" };
            // "Living  Room!" becomes living-room, which is taken, so -2 is appended. "***" leaves
            // nothing to build an id from and falls back to dashboard.
            Assert.Equal("living-room-2", DashboardsPolicy.NewId("Living  Room!", taken));
            Assert.Equal("dashboard", DashboardsPolicy.NewId("***", taken));
        }

        [Fact]
        public void ApplySavesWithNewVersionAndRefusesStaleEdits()
        {
            DashboardsDocument current = DashboardGenerator.Generate(House());
            DashboardsUpdate update = UpdateOf(current);
            update.Dashboards.RemoveAt(2);
            // The new dashboard has no Id, so Apply derives garden from its name.
            update.Dashboards.Add(new SavedDashboard { Name = "Garden", Cards = { new DashboardCard { CardId = "c1", Type = CardTypes.Clock } } });

            DashboardsSaveResult saved = DashboardsPolicy.Apply(current, update);
            Assert.True(saved.Ok, saved.Message);
            Assert.Equal(current.Version + 1, saved.Document.Version);
            Assert.Equal("garden", saved.Document.Dashboards[2].Id);

            // A second edit based on the old version is refused.
            DashboardsSaveResult stale = DashboardsPolicy.Apply(saved.Document, update);
            Assert.False(stale.Ok);
            Assert.Contains("changed elsewhere", stale.Message);
        }

        [Fact]
        public void ApplyRefusesInvalidUpdates()
        {
            DashboardsDocument current = DashboardGenerator.Generate(House());
            DashboardsUpdate badType = UpdateOf(current);
            badType.Dashboards[0].Cards[0].Type = "rocket";
            Assert.Contains("unknown card type", DashboardsPolicy.Apply(current, badType).Message);

            DashboardsUpdate duplicate = UpdateOf(current);
            // Giving the second dashboard the first one's id makes the ids collide.
            duplicate.Dashboards[1].Id = duplicate.Dashboards[0].Id;
            Assert.Contains("more than once", DashboardsPolicy.Apply(current, duplicate).Message);

            DashboardsUpdate noHome = UpdateOf(current);
            noHome.HomeDashboardId = "nowhere";
            Assert.False(DashboardsPolicy.Apply(current, noHome).Ok);

            DashboardsUpdate offGrid = UpdateOf(current);
            // A desktop box starting at column 20 is refused as off the grid.
            offGrid.Dashboards[0].Cards[0].Layout.Desktop = new CardBox(20, 0, 8, 2);
            Assert.Contains("grid", DashboardsPolicy.Apply(current, offGrid).Message);
        }

        [Fact]
        public void ClimateCsvQuotesGuardsAndLeavesGapsEmpty()
        {
            ClimateHistory history = new ClimateHistory();
            // The name starts with = and contains a comma. The CSV prefixes a single quote so
            // spreadsheets do not treat it as a formula, and wraps the field in double quotes
            // because of the comma. The null Setpoint becomes an empty field.
            ThermostatHistory stat = new ThermostatHistory { Id = 7, Name = "=Hall, upstairs", RoomName = "Hall", Units = "C" };
            stat.Points.Add(new ClimatePoint { Utc = "2026-01-01T00:00:00Z", Temperature = 20.5, Setpoint = null, Mode = "Heat" });
            history.Thermostats.Add(stat);

            string csv = HistoryCsv.ClimateCsv(history);
            Assert.Equal("Utc,ThermostatId,Thermostat,Room,Units,Temperature,Setpoint,Mode\r\n"
                + "2026-01-01T00:00:00Z,7,\"'=Hall, upstairs\",Hall,C,20.5,,Heat\r\n", csv);
        }
    }
}
