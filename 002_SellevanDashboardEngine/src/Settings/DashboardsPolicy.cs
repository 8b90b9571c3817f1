/*
 * Holds the rules for the saved dashboards document: deep copying, id generation, shaping the
 * response, and accepting or refusing an edit. Apply first compares the edit's version with the
 * current one. It then runs Check over each sent dashboard in order, sharing one id set,
 * deep-copies the accepted list and resolves the home and installer choices against those ids. The
 * Copy overloads drop null dashboards and cards and fill in missing layout boxes.
 * DashboardsSaveResult carries either the new document or the refusal message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Dashboard.Engine.Settings
{
    /// <summary>What <see cref="DashboardsPolicy.Apply"/> came to: the document to keep, or why not.</summary>
    public sealed class DashboardsSaveResult
    {
        /// <summary>
        /// Set to true only by Apply's final success path; a refusal leaves Document null and puts
        /// the reason in Message.
        /// </summary>
        public bool Ok { get; set; }
        public string Message { get; set; }
        public DashboardsDocument Document { get; set; }

        internal static DashboardsSaveResult Refused(string message) { return new DashboardsSaveResult { Ok = false, Message = message }; }
    }

    /// <summary>Pure rules for the saved dashboards - no I/O.</summary>
    public static class DashboardsPolicy
    {
        public const int MaxDashboards = 20;
        public const int MaxCards = 60;
        public const int MaxNameLength = 40;
        /// <summary>
        /// Cards are placed on a grid this many columns wide; Fits checks X + W against it.
        /// </summary>
        public const int GridColumns = 24;

        public static DashboardsDocument Empty()
        {
            return new DashboardsDocument();
        }

        /// <summary>A deep copy: nothing in it is shared with <paramref name="document"/>.</summary>
        public static DashboardsDocument Copy(DashboardsDocument document)
        {
            if (document == null) return null;
            // Null dashboards are skipped, so the copy can hold fewer than the source, and
            // RetiredIds goes into a new list so the two documents never share it.
            return new DashboardsDocument
            {
                Dashboards = (document.Dashboards ?? new List<SavedDashboard>()).Where(d => d != null).Select(Copy).ToList(),
                HomeDashboardId = document.HomeDashboardId,
                InstallerDashboardId = document.InstallerDashboardId,
                Version = document.Version,
                RetiredIds = new List<string>(document.RetiredIds ?? new List<string>()),
            };
        }

        /// <summary>
        /// An id made from the name (lower case, letters and digits, dashes between), with
        /// "-2", "-3" … added until it is not in <paramref name="taken"/>.
        /// </summary>
        public static string NewId(string name, HashSet<string> taken)
        {
            var slug = new StringBuilder();
            // Any character outside a-z and 0-9, accented letters included, acts as a separator. A
            // run of them gives one dash, and none is added at the start. Example: "Living Room!"
            // builds "living-room-", which the trim turns into "living-room".
            foreach (var c in (name ?? "").ToLowerInvariant())
            {
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) slug.Append(c);
                else if (slug.Length > 0 && slug[slug.Length - 1] != '-') slug.Append('-');
            }
            var stem = slug.ToString().Trim('-');
            // A null name, or one with no ASCII letters or digits, falls back to "dashboard".
            if (stem.Length == 0) stem = "dashboard";
            var id = stem;
            // Suffixes start at 2 and rise until one is free: with living-room and living-room-2
            // taken, the result is living-room-3. A null set counts as empty.
            for (int n = 2; taken != null && taken.Contains(id); n++)
            {
                id = stem + "-" + n.ToString(CultureInfo.InvariantCulture);
            }
            return id;
        }

        public static DashboardsResponse ToResponse(DashboardsDocument document, bool pinSet)
        {
            // A null document is answered as an empty one, and a null installer id goes out as "",
            // the value Apply reads as clearing the override.
            var copy = Copy(document) ?? Empty();
            return new DashboardsResponse
            {
                Dashboards = copy.Dashboards,
                HomeDashboardId = copy.HomeDashboardId,
                InstallerDashboardId = copy.InstallerDashboardId ?? "",
                PinSet = pinSet,
                Version = copy.Version,
            };
        }

        /// <summary>
        /// Checks an edit against the document it replaces. An edit based on another version than
        /// the current one is refused, so two editors cannot overwrite each other; a saved edit
        /// moves the version on by one.
        /// </summary>
        public static DashboardsSaveResult Apply(DashboardsDocument current, DashboardsUpdate update)
        {
            // The first failing check is the only one reported, and a document is returned only
            // when every check passes.
            if (update == null) return DashboardsSaveResult.Refused("No dashboards were sent.");
            current = current ?? Empty();
            // With the current version at 4, an edit based on 4 is saved as 5. A second edit also
            // based on 4 is then refused, because 4 no longer matches 5.
            if (update.Version != current.Version)
            {
                return DashboardsSaveResult.Refused(string.Format(CultureInfo.InvariantCulture,
                    "The dashboards were changed elsewhere (version {0}, this edit was based on version {1}). Reload them and make the change again.",
                    current.Version, update.Version));
            }
            if (update.Dashboards == null) return DashboardsSaveResult.Refused("The update has no Dashboards list.");
            if (update.Dashboards.Count > MaxDashboards) return DashboardsSaveResult.Refused("At most " + MaxDashboards + " dashboards can be saved.");

            // Shared by every Check call so that duplicates are caught across dashboards and
            // generated ids avoid ids already seen. Because it fills in list order, a later
            // dashboard that sends an id already generated for an earlier one is refused as a
            // duplicate.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < update.Dashboards.Count; i++)
            {
                var problem = Check(update.Dashboards[i], i + 1, ids);
                if (problem != null) return DashboardsSaveResult.Refused(problem);
            }

            // Check has already written generated ids into the sent dashboards, so this copy
            // carries them. Retired ids come from the current document, not from the edit.
            var document = Copy(new DashboardsDocument { Dashboards = update.Dashboards, RetiredIds = current.RetiredIds });
            document.Version = current.Version + 1;

            // A missing home page falls back to the current one while it still exists, then to the first.
            var home = update.HomeDashboardId ?? current.HomeDashboardId;
            // An explicit home id, "" included, must name a sent dashboard. If no id resolves, an
            // empty list leaves the home id null.
            if (update.HomeDashboardId != null && !ids.Contains(update.HomeDashboardId))
                return DashboardsSaveResult.Refused("The home dashboard '" + update.HomeDashboardId + "' is not in the list.");
            // If the current home was removed and no home was sent, the first dashboard in the new
            // list becomes home.
            document.HomeDashboardId = home != null && ids.Contains(home) ? home : document.Dashboards.Select(d => d.Id).FirstOrDefault();

            // "" clears the installer override; null keeps the current one while it still exists.
            if (update.InstallerDashboardId == null)
                document.InstallerDashboardId = current.InstallerDashboardId != null && ids.Contains(current.InstallerDashboardId) ? current.InstallerDashboardId : null;
            else if (update.InstallerDashboardId.Length == 0)
                document.InstallerDashboardId = null;
            else if (ids.Contains(update.InstallerDashboardId))
                document.InstallerDashboardId = update.InstallerDashboardId;
            else
                return DashboardsSaveResult.Refused("The installer dashboard '" + update.InstallerDashboardId + "' is not in the list.");

            return new DashboardsSaveResult
            {
                Ok = true,
                Message = "Dashboards saved (" + document.Dashboards.Count.ToString(CultureInfo.InvariantCulture) + ").",
                Document = document,
            };
        }

        /// <summary>What is wrong with one sent dashboard, or null. Gives a dashboard with no id one.</summary>
        private static string Check(SavedDashboard dashboard, int position, HashSet<string> ids)
        {
            if (dashboard == null) return "Dashboard " + position + " is empty.";
            var name = (dashboard.Name ?? "").Trim();
            if (name.Length == 0) return "Dashboard " + position + " has no name.";
            if (name.Length > MaxNameLength) return "The name of dashboard '" + name + "' is longer than " + MaxNameLength + " characters.";
            // This assigns to the sent object before the duplicate test, so a generated id is
            // checked and recorded like any other.
            if (string.IsNullOrEmpty(dashboard.Id)) dashboard.Id = NewId(name, ids);
            if (!ids.Add(dashboard.Id)) return "The dashboard id '" + dashboard.Id + "' appears more than once.";
            if (!string.IsNullOrEmpty(dashboard.Style) && !DashboardStyleIds.All.Contains(dashboard.Style))
                return "'" + name + "': unknown style '" + dashboard.Style + "'.";
            if (dashboard.Cards == null) return "'" + name + "' has no Cards list.";
            if (dashboard.Cards.Count > MaxCards) return "'" + name + "' has more than " + MaxCards + " cards.";

            var kiosk = dashboard.Kiosk;
            // An absent hour or level passes. Bounds are inclusive, so hour 23 and level 100 are
            // accepted.
            if (kiosk != null && (!InRange(kiosk.DimFromHour, 0, 23) || !InRange(kiosk.DimToHour, 0, 23) || !InRange(kiosk.DimLevel, 0, 100)))
                return "'" + name + "': the kiosk dim hours must be 0 to 23 and the dim level 0 to 100.";

            var cardIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var card in dashboard.Cards)
            {
                if (card == null) return "'" + name + "' has an empty card.";
                // Card ids need only be unique within one dashboard, compared ordinally and
                // case-sensitively.
                if (string.IsNullOrEmpty(card.CardId) || !cardIds.Add(card.CardId)) return "'" + name + "': every card needs an id of its own.";
                if (!CardTypes.All.Contains(card.Type)) return "'" + name + "': unknown card type '" + card.Type + "'.";
                // A null option value is allowed; any type outside the listed strings, booleans
                // and numbers is refused.
                if (card.Options != null && card.Options.Values.Any(v => !IsScalar(v))) return "'" + name + "': card '" + card.CardId + "' has an option that is not text, a number or true/false.";
                if (card.Layout != null && (!Fits(card.Layout.Phone) || !Fits(card.Layout.Tablet) || !Fits(card.Layout.Desktop)))
                    return "'" + name + "': card '" + card.CardId + "' does not fit the " + GridColumns + "-column grid.";
            }
            return null;
        }

        private static bool InRange(int? value, int min, int max) { return !value.HasValue || (value.Value >= min && value.Value <= max); }

        private static bool Fits(CardBox box)
        {
            // A missing box fits. Only the width is bounded: X = 20 with W = 4 ends at 24 and
            // fits, but W = 5 does not. Y and H have no upper limit.
            return box == null || (box.X >= 0 && box.Y >= 0 && box.W >= 0 && box.H >= 0 && box.X + box.W <= GridColumns);
        }

        private static bool IsScalar(object value)
        {
            return value == null || value is string || value is bool || value is int || value is long
                || value is double || value is decimal || value is float || value is short;
        }

        private static SavedDashboard Copy(SavedDashboard d)
        {
            return new SavedDashboard
            {
                Id = d.Id,
                Name = d.Name,
                Style = d.Style,
                RoomIds = new List<int>(d.RoomIds ?? new List<int>()),
                Cards = (d.Cards ?? new List<DashboardCard>()).Where(c => c != null).Select(Copy).ToList(),
                Kiosk = d.Kiosk == null ? null : new KioskSettings
                {
                    HideChrome = d.Kiosk.HideChrome,
                    KeepAwake = d.Kiosk.KeepAwake,
                    DimFromHour = d.Kiosk.DimFromHour,
                    DimToHour = d.Kiosk.DimToHour,
                    DimLevel = d.Kiosk.DimLevel,
                },
            };
        }

        private static DashboardCard Copy(DashboardCard c)
        {
            // A missing layout or box becomes a new CardBox, so copied cards always have all three
            // boxes. Options go into a new dictionary holding the same entries.
            var layout = c.Layout ?? new CardLayout();
            return new DashboardCard
            {
                CardId = c.CardId,
                Type = c.Type,
                Options = new Dictionary<string, object>(c.Options ?? new Dictionary<string, object>()),
                Layout = new CardLayout { Phone = Copy(layout.Phone), Tablet = Copy(layout.Tablet), Desktop = Copy(layout.Desktop) },
            };
        }

        private static CardBox Copy(CardBox b) { return b == null ? new CardBox() : new CardBox(b.X, b.Y, b.W, b.H); }
    }
}
