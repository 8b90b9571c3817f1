/*
 * Builds a starter dashboard document from a house snapshot, and repairs stored documents whose
 * generated pages show hidden rooms. Generate drops null rooms, works out the hidden room ids and
 * records which device kinds each room has, with hidden rooms folded into the whole-home room. It
 * always adds a Home page and an Installer page, and adds one page per room only when between one
 * and MaxRoomDashboardsRooms rooms have devices. Every page is then laid out at 4, 8 and 12
 * columns through Lay, Flow and Size. DashboardRepair.Fix applies the same hidden-room rule as
 * Generate, removing pages shaped like generated hidden-room pages and room cards that point at
 * hidden rooms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Dashboard.Engine.Settings
{
    /// <summary>
    /// Builds the starter dashboards for a house. It asks what each room has and lays that out;
    /// it never decides what belongs in a room. This only keeps rooms with something to show and arranges
    /// the result for phone, tablet and desktop sizes.
    /// </summary>
    public static class DashboardGenerator
    {
        /// <summary>The names the generated whole-home pages carry.</summary>
        public const string HomeName      = "Home";
        public const string InstallerName = "Installer";

        /// <summary>
        /// The most rooms with devices for which room pages are generated; above this many, no room
        /// pages are generated at all.
        /// </summary>
        public const int MaxRoomDashboardsRooms = 8;

        /// <summary>
        /// Builds both fixed dashboards and one page per occupied room.
        /// </summary>
        public static DashboardsDocument Generate(HouseSnapshot house)
        {
            // A null house or a null room list gives an empty list. Null rooms are dropped here so
            // the later r.Id reads cannot throw.
            var rooms   = (house == null || house.Rooms == null) ? new List<Room>() : house.Rooms.Where(r => r != null).ToList();
            var document = new DashboardsDocument { Version = 1 };
            // This one set is passed to every Add call so that ids stay distinct across the whole
            // document. Ordinal comparison means ids that differ only in case count as different.
            var taken = new HashSet<string>(StringComparer.Ordinal);
            var hidden = HiddenRoomIds(rooms);
            var devices = Presence(house, hidden);
            // A room qualifies only if it is not hidden and Presence filed at least one device
            // under its own id. The whole-home room can qualify through devices folded in from
            // hidden rooms, provided it is in the room list.
            var withDevices = rooms.Where(r => !hidden.Contains(r.Id) && Devices(devices, r.Id).Any).ToList();

            var home = Home(withDevices);
            var installer = Installer();
            // Home and Installer are added before any room page, so they get their ids first and
            // always count toward the MaxDashboards cap.
            Add(document, taken, home);
            Add(document, taken, installer);
            document.HomeDashboardId = home.Id;
            document.InstallerDashboardId = installer.Id;

            // With nine rooms that have devices, no room pages are built; Home still gets a room
            // card for each room, up to the card limit.
            if (withDevices.Count > 0 && withDevices.Count <= MaxRoomDashboardsRooms)
            {
                foreach (var room in withDevices)
                {
                    var page = RoomPage(room, Devices(devices, room.Id));
                    // Once the document reaches DashboardsPolicy.MaxDashboards, the remaining
                    // rooms are skipped. The loop keeps running but adds nothing.
                    if (page == null || document.Dashboards.Count >= DashboardsPolicy.MaxDashboards) continue;
                    Add(document, taken, page);
                }
            }
            return document;
        }

        /// <summary>The ids of rooms whose names mark them hidden; the whole-home room is never among them.</summary>
        public static HashSet<int> HiddenRoomIds(IEnumerable<Room> rooms)
        {
            var hidden = new HashSet<int>();
            foreach (var room in rooms ?? new List<Room>())
            {
                // The whole-home room is excluded so that the devices folded into it from hidden
                // rooms still have somewhere visible to appear.
                if (room != null && room.Id != Room.WholeHouseId && Room.IsHiddenName(room.Name))
                    hidden.Add(room.Id);
            }
            return hidden;
        }

        private static void Add(DashboardsDocument document, HashSet<string> taken, SavedDashboard dashboard)
        {
            // The id comes from the page name and the ids already taken. Recording it in taken
            // straight away lets later NewId calls see it.
            dashboard.Id = DashboardsPolicy.NewId(dashboard.Name, taken);
            taken.Add(dashboard.Id);
            document.Dashboards.Add(dashboard);
        }

        private static SavedDashboard Home(IList<Room> withDevices)
        {
            var cards = new List<DashboardCard> { Card("summary", "summary") };
            foreach (var room in withDevices)
            {
                // With c cards already present, a room card is added only while c + 3 <= MaxCards.
                // That leaves room for alerts and energy-total, so the list never exceeds
                // MaxCards.
                if (cards.Count + 2 >= DashboardsPolicy.MaxCards) break; // keep the two whole-home cards
                // Invariant culture keeps the id text, such as "room-12", the same on every
                // machine locale.
                cards.Add(RoomCard(room, "room-" + room.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            }
            cards.Add(Card("alerts", "alerts"));
            cards.Add(Card("energy-total", "energy-total"));
            return Lay(new SavedDashboard { Name = HomeName, Cards = cards });
        }

        private static SavedDashboard Installer()
        {
            // The Installer page is fixed: four whole-home cards and no room content, whatever the
            // house holds.
            var cards = new List<DashboardCard> { Card("summary", "summary"), Card("alerts", "alerts"), Card("system-health", "system-health"), Card("energy-chart", "energy-chart") };
            return Lay(new SavedDashboard { Name = InstallerName, Cards = cards });
        }

        private static SavedDashboard RoomPage(Room room, RoomDevices devices)
        {
            if (!devices.Any) return null; // an empty room is no page at all
            // These card ids and types must match DashboardRepair.GeneratedRoomCards. A card added
            // or renamed here stops Fix from recognising the page as generated. A room with only
            // shades or sensors gets just these two cards.
            var cards = new List<DashboardCard> { Card("summary", "summary"), RoomCard(room, "room") };
            if (devices.Lights)      cards.Add(Card("lights", "lights"));
            if (devices.Thermostats) cards.Add(Card("climate", "climate"));
            if (devices.Media)       cards.Add(Card("media", "media"));
            if (devices.Locks)       cards.Add(Card("locks", "locks"));
            if (devices.Scenes)      cards.Add(Card("scenes", "scenes"));
            // The page takes a single room id, which is the shape IsGeneratedHiddenRoomPage
            // requires.
            return Lay(new SavedDashboard { Name = Trimmed(room.Name), RoomIds = new List<int> { room.Id }, Cards = cards });
        }

        /// <summary>
        /// Every device kind sets Any. The other flags are set only for kinds that have their own
        /// card on a room page.
        /// </summary>
        private sealed class RoomDevices { public bool Any, Lights, Thermostats, Media, Locks, Scenes; }
        /// <summary>
        /// This single shared instance is returned for rooms with no entry; callers only read it.
        /// </summary>
        private static readonly RoomDevices Nothing = new RoomDevices();

        private static RoomDevices Devices(Dictionary<int, RoomDevices> map, int roomId)
        {
            RoomDevices devices;
            return map.TryGetValue(roomId, out devices) ? devices : Nothing;
        }

        /// <summary>
        /// What each room has. Devices in a hidden room are collected under the whole-home room
        /// rather than their own, because a hidden room has no page.
        /// </summary>
        private static Dictionary<int, RoomDevices> Presence(HouseSnapshot house, HashSet<int> hidden)
        {
            var map = new Dictionary<int, RoomDevices>();
            if (house == null) return map;
            // Entries are created on first use. A device in a hidden room is filed under
            // Room.WholeHouseId, so a light in hidden room 5 sets Lights on the whole-home entry.
            RoomDevices For(int roomId)
            {
                var key = hidden.Contains(roomId) ? Room.WholeHouseId : roomId;
                RoomDevices devices;
                if (!map.TryGetValue(key, out devices)) { devices = new RoomDevices(); map[key] = devices; }
                return devices;
            }
            foreach (var light in house.Lights ?? new List<Light>())             if (light != null)  { var d = For(light.RoomId);  d.Any = true; d.Lights = true; }
            foreach (var thermostat in house.Thermostats ?? new List<Thermostat>()) if (thermostat != null) { var d = For(thermostat.RoomId); d.Any = true; d.Thermostats = true; }
            foreach (var media in house.MediaRooms ?? new List<MediaRoom>())     if (media != null)  { var d = For(media.RoomId);  d.Any = true; d.Media = true; }
            foreach (var doorLock in house.Locks ?? new List<DoorLock>())        if (doorLock != null) { var d = For(doorLock.RoomId); d.Any = true; d.Locks = true; }
            foreach (var scene in house.Scenes ?? new List<Scene>())             if (scene != null)  { var d = For(scene.RoomId);  d.Any = true; d.Scenes = true; }
            // Shades and the sensor and security kinds below only mark a room as occupied. They
            // earn the room a page but add no card of their own.
            foreach (var shade in house.Shades ?? new List<Shade>())             if (shade != null)   For(shade.RoomId).Any = true;
            foreach (var sensor in house.DoorSensors ?? new List<DoorSensor>())        if (sensor != null) For(sensor.RoomId).Any = true;
            foreach (var sensor in house.OccupancySensors ?? new List<OccupancySensor>()) if (sensor != null) For(sensor.RoomId).Any = true;
            foreach (var sensor in house.PhotoSensors ?? new List<PhotoSensor>())      if (sensor != null) For(sensor.RoomId).Any = true;
            foreach (var device in house.SecurityDevices ?? new List<SecurityDevice>()) if (device != null) For(device.RoomId).Any = true;
            return map;
        }

        private static DashboardCard RoomCard(Room room, string cardId)
        {
            var card = Card("room", cardId);
            // A room card carries exactly these two option keys, which IsGeneratedHiddenRoomPage
            // checks for.
            card.Options["RoomId"] = room.Id;
            card.Options["Title"]  = Trimmed(room.Name);
            return card;
        }

        private static DashboardCard Card(string type, string cardId)
        {
            return new DashboardCard { CardId = cardId, Type = type };
        }

        private static string Trimmed(string name)
        {
            // A null or blank name becomes "Room". A long name is cut to MaxNameLength and trimmed
            // again, so a space exposed by the cut is not left at the end.
            var trimmed = (name ?? "").Trim();
            if (trimmed.Length == 0) trimmed = "Room";
            return trimmed.Length <= DashboardsPolicy.MaxNameLength
                ? trimmed : trimmed.Substring(0, DashboardsPolicy.MaxNameLength).Trim();
        }

        // ---------------------------------------------------------------- layout

        /// <summary>
        /// The columns and rows a card takes at one panel width.
        /// </summary>
        private readonly struct CardSize
        {
            public readonly int Width;
            public readonly int Height;
            public CardSize(int width, int height) { Width = width; Height = height; }
        }

        private static SavedDashboard Lay(SavedDashboard dashboard)
        {
            // Phone, tablet and desktop grids are 4, 8 and 12 columns wide. Each pass sets only
            // its own box on every card.
            Flow(dashboard.Cards, 4,  (card, box) => card.Layout.Phone = box);
            Flow(dashboard.Cards, 8,  (card, box) => card.Layout.Tablet = box);
            Flow(dashboard.Cards, 12, (card, box) => card.Layout.Desktop = box);
            return dashboard;
        }

        /// <summary>
        /// Places cards in order and wraps to a new row when they will not fit.
        /// </summary>
        private static void Flow(IEnumerable<DashboardCard> cards, int columns, Action<DashboardCard, CardBox> place)
        {
            // Desktop trace for Home with two rooms: summary 12x2 at (0,0); room cards 4 wide wrap
            // to (0,2) and (4,2); alerts 6 wide wraps to (0,5); energy-total fits at (6,5).
            int x = 0, y = 0, rowHeight = 0;
            foreach (var card in cards)
            {
                var size  = Size(card.Type, columns);
                // Clamping to the grid width means a card placed at x = 0 always fits, so the wrap
                // below cannot loop on one card.
                var width = Math.Min(size.Width, columns);
                // Wrapping happens before placement. The next row starts below the tallest card of
                // the row just finished.
                if (x + width > columns) { x = 0; y += rowHeight; rowHeight = 0; }
                place(card, new CardBox(x, y, width, size.Height));
                x += width;
                rowHeight = Math.Max(rowHeight, size.Height);
            }
        }

        private static CardSize Size(string type, int columns)
        {
            // tablet is also true at phone widths, but every conditional tests phone first.
            bool phone   = columns <= 4;
            bool tablet  = columns <= 8;
            switch (type)
            {
                case "summary":      return new CardSize(columns, 2);
                case "alerts":       return new CardSize(phone ? columns : columns / 2, 3);
                case "energy-total": return new CardSize(phone ? columns : columns / 2, 2);
                // The energy chart spans the full width on a tablet and half on a desktop, at four
                // rows high.
                case "energy-chart": return new CardSize(phone ? columns : tablet ? columns : columns / 2, 4);
                case "system-health": return new CardSize(phone ? columns : columns / 2, 3);
                case "clock":
                // These types are sized here although Generate never creates them; on a desktop
                // they take 3 of 12 columns.
                case "logo":         return new CardSize(phone ? columns : columns / 4, 2);
                case "note":         return new CardSize(phone ? columns : columns / 2, 2);
                // Room cards: one to a phone row, two on a tablet, three across a desktop row.
                default:             return new CardSize(phone ? columns : tablet ? columns / 2 : columns / 3, 3);
            }
        }
    }

    /// <summary>The result of a repair pass over a stored dashboard library.</summary>
    public sealed class DashboardRepairResult
    {
        /// <summary>
        /// Removed starts empty, so callers can read it even when nothing changed. Document stays
        /// null and Changed stays false in that case.
        /// </summary>
        public DashboardRepairResult() { Removed = new List<string>(); }
        public bool Changed { get; set; }
        public DashboardsDocument Document { get; set; }
        public List<string> Removed { get; private set; }
    }

    /// <summary>
    /// Repairs generated dashboards that show hidden rooms. It only affects generated room pages and
    /// room cards and never rewrites an unrelated user design.
    /// </summary>
    public static class DashboardRepair
    {
        /// <summary>
        /// Removes only pages shaped exactly like generated hidden-room pages, plus room cards
        /// on surviving pages that point at hidden rooms. It operates on a copy of <paramref name="document"/>
        /// and leaves the document unchanged when nothing is removed.
        /// </summary>
        public static DashboardRepairResult Fix(DashboardsDocument document, HouseSnapshot house)
        {
            var result = new DashboardRepairResult();
            // With no document, no pages or no hidden rooms, the result carries no Document, and
            // the caller keeps what it has.
            if (document == null || document.Dashboards.Count == 0) return result;
            var hidden = DashboardGenerator.HiddenRoomIds(house == null ? null : house.Rooms);
            if (hidden.Count == 0) return result;

            // All edits are made to what DashboardsPolicy.Copy returns, never to the document
            // passed in.
            var repaired = DashboardsPolicy.Copy(document);
            var survivors = new List<SavedDashboard>();
            foreach (var dashboard in repaired.Dashboards)
            {
                // Matching pages are dropped whole. Every other page keeps its cards except room
                // cards aimed at hidden rooms, which covers Home's "room-N" cards.
                if (IsGeneratedHiddenRoomPage(dashboard, hidden))
                {
                    result.Removed.Add("the generated '" + dashboard.Name + "' dashboard (" + dashboard.Id + ")");
                    continue;
                }
                var before = dashboard.Cards.Count;
                dashboard.Cards = dashboard.Cards.Where(card => !IsHiddenRoomCard(card, hidden)).ToList();
                if (dashboard.Cards.Count != before)
                    result.Removed.Add((before - dashboard.Cards.Count) + " hidden-room card(s) from '" + dashboard.Name + "'");
                survivors.Add(dashboard);
            }
            // If nothing was removed, the edited copy is discarded and the version is left alone.
            if (result.Removed.Count == 0) return result;

            repaired.Dashboards = survivors;
            // The version goes up by exactly one per repair that changes something.
            repaired.Version = document.Version + 1;
            var ids = new HashSet<string>(survivors.Select(d => d.Id), StringComparer.Ordinal);
            // The Home and Installer pointers are cleared when the page they named was removed, so
            // neither points at a missing page.
            if (repaired.HomeDashboardId != null && !ids.Contains(repaired.HomeDashboardId)) repaired.HomeDashboardId = null;
            if (repaired.InstallerDashboardId != null && !ids.Contains(repaired.InstallerDashboardId)) repaired.InstallerDashboardId = null;
            result.Changed = true;
            result.Document = repaired;
            return result;
        }

        /// <summary>The card ids a generated room page carries, with the type each must have.</summary>
        private static readonly Dictionary<string, string> GeneratedRoomCards = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "summary", "summary" }, { "room", "room" }, { "lights", "lights" },
            { "climate", "climate" }, { "media", "media" }, { "locks", "locks" }, { "scenes", "scenes" },
        };

        private static bool IsGeneratedHiddenRoomPage(SavedDashboard dashboard, ICollection<int> hidden)
        {
            // A page must name exactly one room, that room must be hidden, and the page name must
            // itself read as hidden. Any Style or Kiosk setting keeps the page.
            if (dashboard.RoomIds.Count != 1 || !hidden.Contains(dashboard.RoomIds[0])) return false;
            if (!Room.IsHiddenName(dashboard.Name)) return false;
            if (dashboard.Style != null || dashboard.Kiosk != null) return false;
            foreach (var card in dashboard.Cards)
            {
                string ownedType;
                // Each card id must be one of the generated ids with its matching type. The cards
                // may be any subset of them, and an empty card list still matches.
                if (card.CardId == null || !GeneratedRoomCards.TryGetValue(card.CardId, out ownedType) || !string.Equals(card.Type, ownedType, StringComparison.Ordinal)) return false;
                // Option keys are sorted ordinally and compared exactly: a room card needs only
                // RoomId and Title, and other cards need none. Any extra option keeps the page.
                var keys = card.Options.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray();
                var ownedKeys = card.Type == "room" ? new[] { "RoomId", "Title" } : new string[0];
                if (!keys.SequenceEqual(ownedKeys, StringComparer.Ordinal)) return false;
            }
            return true;
        }

        private static bool IsHiddenRoomCard(DashboardCard card, ICollection<int> hidden)
        {
            // Only cards of type room are candidates. A missing or unreadable RoomId keeps the
            // card.
            if (!string.Equals(card.Type, "room", StringComparison.Ordinal)) return false;
            object value;
            if (!card.Options.TryGetValue("RoomId", out value)) return false;
            var roomId = AsRoomId(value);
            return roomId != null && hidden.Contains(roomId.Value);
        }

        /// <summary>
        /// Options may hold boxed numbers of several types, or text. A double of 3.7 converts to 4,
        /// and a long of 3000000000 overflows and gives null. The string " 12 " parses to 12. Any
        /// other type, such as byte, gives null.
        /// </summary>
        private static int? AsRoomId(object value)
        {
            if (value == null) return null;
            if (value is int) return (int)value;
            try
            {
                if (value is long || value is short || value is double || value is decimal || value is float)
                    return Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
                string text;
                int parsed;
                if ((text = value as string) != null && int.TryParse(text.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out parsed))
                    return parsed;
            }
            catch (OverflowException) { return null; }
            return null;
        }
    }
}
