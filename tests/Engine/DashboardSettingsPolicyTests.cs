/*
 * Covers the two static operations of DashboardSettingsPolicy. Merge fills the sections an older
 * settings document left null with defaults and stamps the current schema version. Validate
 * returns a result whose message names the field at fault.
 */
using Sellevan.Dashboard.Engine.Contract;
using Sellevan.Dashboard.Engine.Settings;
using Xunit;

namespace Dashboard.Tests.Engine
{
    public class DashboardSettingsPolicyTests
    {
        [Fact]
        public void MergeFillsWhatAnOlderDocumentOmits()
        {
            // Only HomeStyle is given, and the three null sections stand in for an older document
            // that lacked them. Merge must still return Classic for InstallerStyle.
            DashboardSettings merged = DashboardSettingsPolicy.Merge(new DashboardSettings
            {
                Appearance = new AppearanceSettings { HomeStyle = DashboardStyleIds.Glance },
                Energy = null,
                Tile = null,
                Dashboards = null,
            });
            Assert.Equal(DashboardStyleIds.Glance, merged.Appearance.HomeStyle);
            Assert.Equal(DashboardStyleIds.Classic, merged.Appearance.InstallerStyle);
            Assert.Equal(EnergySettings.DefaultCurrency, merged.Energy.Currency);
            Assert.True(merged.Tile.ShowOnHomePage);
            Assert.NotNull(merged.Dashboards);
            Assert.Equal(DashboardSettingsPolicy.CurrentSchemaVersion, merged.SchemaVersion);
        }

        [Fact]
        public void ValidateSaysWhatIsWrong()
        {
            // A default-constructed settings object must pass, so every default lies within the
            // rules.
            Assert.True(DashboardSettingsPolicy.Validate(new DashboardSettings()).Ok);
            Assert.Contains("installer style", DashboardSettingsPolicy.Validate(new DashboardSettings { Appearance = new AppearanceSettings { InstallerStyle = "neon" } }).Message);
            Assert.Contains("currency", DashboardSettingsPolicy.Validate(new DashboardSettings { Energy = new EnergySettings { Currency = "pounds" } }).Message);
            Assert.Contains("tariff", DashboardSettingsPolicy.Validate(new DashboardSettings { Energy = new EnergySettings { TariffPerKwh = -1 } }).Message);
            // NaN must be refused as a dimmer draw. Because NaN fails every comparison, a plain
            // range check alone would let it through.
            Assert.Contains("draws", DashboardSettingsPolicy.Validate(new DashboardSettings { Energy = new EnergySettings { DefaultDimmerWatts = double.NaN } }).Message);
            // A company name of 81 characters is refused.
            Assert.Contains("company name", DashboardSettingsPolicy.Validate(new DashboardSettings { Branding = new BrandingSettings { CompanyName = new string('x', 81) } }).Message);
        }
    }
}
