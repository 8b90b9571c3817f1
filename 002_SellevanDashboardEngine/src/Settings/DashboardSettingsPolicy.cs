/*
 * Checks, completes and copies the dashboard settings document without touching storage. Validate
 * reports only the first problem it finds in a sent document and lets absent sections through.
 * Merge builds a complete new document in which every absent section, and every empty style or
 * currency, takes its default. Defaults, Copy, WithLogo and WithDashboards are all built on Merge.
 * The saved-dashboards part is validated and deep-copied by DashboardsPolicy, so Merge relies on
 * its Copy and Empty.
 */
using System;
using System.Globalization;
using System.Linq;
using Sellevan.Dashboard.Engine.Alerts;
using Sellevan.Dashboard.Engine.Contract;

namespace Sellevan.Dashboard.Engine.Settings
{
    /// Pure rules for the dashboard settings document - no I/O. Every method returns a new
    /// object and leaves its argument as it was.
    public static class DashboardSettingsPolicy
    {
        /// <summary>
        /// Stamped on every document Merge returns, whatever version the input carried.
        /// </summary>
        public const int CurrentSchemaVersion = 1;

        public const int MaxNameLength = 80;
        public const int MaxPhoneLength = 40;
        public const int MaxAddressLength = 200;
        public const double MaxWatts = 5000;
        public const double MaxTariffPerKwh = 100;

        /// <summary>
        /// Merging nothing gives Classic for both styles, EnergySettings.DefaultCurrency, an empty
        /// dashboards document, and branding and tile values as fresh BrandingSettings and
        /// TileSettings objects hold them.
        /// </summary>
        public static DashboardSettings Defaults()
        {
            return Merge(null);
        }

        /// <summary>Says what is wrong with a sent document, or Ok. Missing sections and styles are allowed: Merge fills them.</summary>
        public static SettingsValidationResult Validate(DashboardSettings settings)
        {
            // Checks run in a fixed order and stop at the first failure, so one message comes back
            // even when several fields are wrong.
            if (settings == null) return SettingsValidationResult.Invalid("No dashboard settings were sent.");

            var appearance = settings.Appearance;
            if (appearance != null)
            {
                // A null or empty style passes here because Merge replaces it with Classic.
                if (!IsStyle(appearance.HomeStyle))
                    return SettingsValidationResult.Invalid("Unknown home style '" + appearance.HomeStyle + "'; use one of " + string.Join(", ", DashboardStyleIds.All) + ".");
                if (!IsStyle(appearance.InstallerStyle))
                    return SettingsValidationResult.Invalid("Unknown installer style '" + appearance.InstallerStyle + "'; use one of " + string.Join(", ", DashboardStyleIds.All) + ".");
            }

            var branding = settings.Branding;
            if (branding != null)
            {
                // The ?? chain stops at the first field over its limit, and a null field is never
                // too long. Length counts UTF-16 characters, so a 41-character phone gives "The
                // support phone is longer than 40 characters."
                string problem = TooLong("The company name", branding.CompanyName, MaxNameLength)
                    ?? TooLong("The support phone", branding.SupportPhone, MaxPhoneLength)
                    ?? TooLong("The support website", branding.SupportWebsite, MaxAddressLength)
                    ?? TooLong("The support email", branding.SupportEmail, MaxAddressLength);
                if (problem != null) return SettingsValidationResult.Invalid(problem);
            }

            var energy = settings.Energy;
            if (energy != null)
            {
                if (energy.TariffPerKwh.HasValue && !InRange(energy.TariffPerKwh.Value, 0, MaxTariffPerKwh))
                    return SettingsValidationResult.Invalid(string.Format(CultureInfo.InvariantCulture,
                        "The tariff must be from 0 to {0} per kWh (got {1}).", MaxTariffPerKwh, energy.TariffPerKwh.Value));
                // Null passes and Merge then supplies the default, but an empty string fails the
                // length test here, even though Merge would also default it. Only upper-case A to
                // Z count, so "gbp" and "GB1" are refused.
                if (energy.Currency != null && (energy.Currency.Length != 3 || !energy.Currency.All(c => c >= 'A' && c <= 'Z')))
                    return SettingsValidationResult.Invalid("The currency must be a three-letter ISO 4217 code such as GBP (got '" + energy.Currency + "').");
                // These draws are always checked: 0 and 5000 are both accepted, while 5000.5 or
                // any negative value is not.
                if (!InRange(energy.DefaultDimmerWatts, 0, MaxWatts) || !InRange(energy.DefaultSwitchWatts, 0, MaxWatts))
                    return SettingsValidationResult.Invalid(string.Format(CultureInfo.InvariantCulture,
                        "The default dimmer and switch draws must be from 0 to {0} W.", MaxWatts));
            }
            return SettingsValidationResult.Valid();
        }

        /// <summary>A full document: what <paramref name="partial"/> omits (an older stored one, or
        /// none at all) takes its default.</summary>
        public static DashboardSettings Merge(DashboardSettings partial)
        {
            // Each section comes from the input or, when it is absent, from a fresh default
            // object, so the copies below never read a null section.
            var given = partial ?? new DashboardSettings();
            var appearance = given.Appearance ?? new AppearanceSettings();
            var branding = given.Branding ?? new BrandingSettings();
            var energy = given.Energy ?? new EnergySettings();
            var tile = given.Tile ?? new TileSettings();
            // Every section is a new object, so later edits such as WithLogo's never reach the
            // caller's document. Tariff and watts are carried unchanged, because Merge fills gaps
            // but does not validate.
            return new DashboardSettings
            {
                SchemaVersion = CurrentSchemaVersion,
                Appearance = new AppearanceSettings
                {
                    HomeStyle = string.IsNullOrEmpty(appearance.HomeStyle) ? DashboardStyleIds.Classic : appearance.HomeStyle,
                    InstallerStyle = string.IsNullOrEmpty(appearance.InstallerStyle) ? DashboardStyleIds.Classic : appearance.InstallerStyle,
                },
                Branding = new BrandingSettings
                {
                    CompanyName = branding.CompanyName,
                    SupportPhone = branding.SupportPhone,
                    SupportWebsite = branding.SupportWebsite,
                    SupportEmail = branding.SupportEmail,
                    HasLogo = branding.HasLogo,
                    LogoVersion = branding.LogoVersion,
                },
                Energy = new EnergySettings
                {
                    TariffPerKwh = energy.TariffPerKwh,
                    Currency = string.IsNullOrEmpty(energy.Currency) ? EnergySettings.DefaultCurrency : energy.Currency,
                    DefaultDimmerWatts = energy.DefaultDimmerWatts,
                    DefaultSwitchWatts = energy.DefaultSwitchWatts,
                },
                Dashboards = DashboardsPolicy.Copy(given.Dashboards) ?? DashboardsPolicy.Empty(),
                Tile = new TileSettings { ShowOnHomePage = tile.ShowOnHomePage, ShowOnRoomPage = tile.ShowOnRoomPage },
            };
        }

        /// <summary>
        /// Unlike Merge, a null input stays null here instead of becoming the defaults.
        /// </summary>
        public static DashboardSettings Copy(DashboardSettings settings)
        {
            return settings == null ? null : Merge(settings);
        }

        /// <summary>
        /// The change is made on a merged copy. A null settings argument yields the defaults with
        /// the logo fields set.
        /// </summary>
        public static DashboardSettings WithLogo(DashboardSettings settings, bool hasLogo, string version)
        {
            var copy = Merge(settings);
            copy.Branding.HasLogo = hasLogo;
            copy.Branding.LogoVersion = version;
            return copy;
        }

        /// <summary>
        /// A null dashboards argument becomes an empty document rather than keeping the old
        /// dashboards.
        /// </summary>
        public static DashboardSettings WithDashboards(DashboardSettings settings, DashboardsDocument dashboards)
        {
            var copy = Merge(settings);
            copy.Dashboards = DashboardsPolicy.Copy(dashboards) ?? DashboardsPolicy.Empty();
            return copy;
        }

        private static bool IsStyle(string style)
        {
            return string.IsNullOrEmpty(style) || DashboardStyleIds.All.Contains(style);
        }

        private static bool InRange(double value, double min, double max)
        {
            // NaN and both infinities are refused, and both bounds are inclusive.
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= min && value <= max;
        }

        private static string TooLong(string what, string text, int max)
        {
            return text != null && text.Length > max ? what + " is longer than " + max + " characters." : null;
        }
    }
}
