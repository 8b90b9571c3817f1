using System.Collections.Generic;

namespace Sellevan.Dashboard.Engine.Contract
{
    public sealed class DashboardSettings
    {
        public DashboardSettings()
        {
            Appearance = new AppearanceSettings();
            Branding = new BrandingSettings();
            Energy = new EnergySettings();
            Dashboards = new DashboardsDocument();
            Tile = new TileSettings();
        }

        /// <summary>
        /// Plain int, so it defaults to 0 unless it is set.
        /// </summary>
        public int SchemaVersion { get; set; }

        public AppearanceSettings Appearance { get; set; }

        public BrandingSettings Branding { get; set; }

        public EnergySettings Energy { get; set; }

        public DashboardsDocument Dashboards { get; set; }

        /// <summary>The touch panel tile settings.</summary>
        public TileSettings Tile { get; set; }
    }

    /// <summary>
    /// Whether the touch panel tile shows on the home page and on the room pages. Both default to shown.
    /// </summary>
    public sealed class TileSettings
    {
        /// <summary>
        /// Both default to true, so a settings object missing these fields still shows the tile.
        /// </summary>
        public TileSettings()
        {
            ShowOnHomePage = true;
            ShowOnRoomPage = true;
        }

        public bool ShowOnHomePage { get; set; }

        public bool ShowOnRoomPage { get; set; }
    }

    public sealed class DashboardsDocument
    {
        public DashboardsDocument()
        {
            Dashboards = new List<SavedDashboard>();
            RetiredIds = new List<string>();
        }

        public List<SavedDashboard> Dashboards { get; set; }

        /// <summary>
        /// The id of the dashboard shown on a bare open.
        /// </summary>
        public string HomeDashboardId { get; set; }

        /// <summary>The id of the dashboard the installer surface shows.</summary>
        public string InstallerDashboardId { get; set; }

        /// <summary>
        /// Plain long, so it defaults to 0 unless it is set.
        /// </summary>
        public long Version { get; set; }

        /// <summary>
        /// Ids of built-in dashboards the owner switched off.
        /// </summary>
        public List<string> RetiredIds { get; set; }
    }

    public sealed class AppearanceSettings
    {
        public string HomeStyle { get; set; }

        /// <summary>Which style the installer views use.</summary>
        public string InstallerStyle { get; set; }
    }

    public sealed class BrandingSettings
    {
        public string CompanyName { get; set; }

        public string SupportPhone { get; set; }

        public string SupportWebsite { get; set; }

        public string SupportEmail { get; set; }

        /// <summary>Whether a logo is stored. The bytes travel in BrandingLogo, not here.</summary>
        public bool HasLogo { get; set; }

        /// <summary>Which bytes are stored, so a client decides whether it needs to refetch.</summary>
        public string LogoVersion { get; set; }
    }

    public sealed class EnergySettings
    {
        /// <summary>ISO 4217</summary>
        public const string DefaultCurrency = "GBP";

        /// <summary>
        /// One default for both dimmers and switches: 20 W, so a load left on for 10 hours adds 0.2
        /// kWh.
        /// </summary>
        public const double DefaultWatts = 20.0;

        public EnergySettings()
        {
            // Constructor defaults apply to a fresh object; a deserializer that sets properties
            // after construction can overwrite them.
            Currency = DefaultCurrency;
            DefaultDimmerWatts = DefaultWatts;
            DefaultSwitchWatts = DefaultWatts;
        }

        /// <summary>Null when no tariff is set.</summary>
        public double? TariffPerKwh { get; set; }

        public string Currency { get; set; }

        /// <summary>
        /// The draw assumed for a dimmer that has no override.
        /// </summary>
        public double DefaultDimmerWatts { get; set; }
        /// <summary>
        /// The draw assumed for a switch that has no override, parallel to DefaultDimmerWatts.
        /// </summary>
        public double DefaultSwitchWatts { get; set; }
    }

    public static class DashboardStyleIds
    {
        public const string Classic = "classic";
        public const string Ambient = "ambient";
        public const string Glance = "glance";
        public const string Console = "console";

        /// <summary>
        /// Every known style id, in a fixed order; check HomeStyle and InstallerStyle values
        /// against this list.
        /// </summary>
        public static readonly IReadOnlyList<string> All = new[] { Classic, Ambient, Glance, Console };
    }

    /// <summary>
    /// The identity image as base64 in a transfer object of its own, not in the settings.
    /// </summary>
    public sealed class BrandingLogo
    {
        public string MimeType { get; set; }

        public string DataBase64 { get; set; }

        /// <summary>
        /// Matches BrandingSettings.LogoVersion when the two describe the same stored bytes.
        /// </summary>
        public string LogoVersion { get; set; }
    }

    public sealed class BrandingLogoUpload
    {
        public string MimeType { get; set; }

        public string DataBase64 { get; set; }

        /// <summary>Removes the stored logo rather than requiring a blank image</summary>
        public bool Remove { get; set; }
    }
}
