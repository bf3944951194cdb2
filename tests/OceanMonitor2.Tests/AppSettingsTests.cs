/*
 * Checks that every setting survives Save and Load, that T falls back to the key when no
 * translation exists, and that a blank server URL gives the default. AppSettings is shared across
 * the process, so language changes are set back to "en".
 */
namespace OceanMonitor2.Tests;

public class AppSettingsTests
{
    [Fact]
    public void SaveThenLoad_RestoresEveryValue()
    {
        AppSettings.Language = "fr";
        AppSettings.Theme = "light";
        AppSettings.ServerUrl = " http://127.0.0.1:5080/ ";
        AppSettings.Save();

        AppSettings.Language = "en";
        AppSettings.Theme = "dark";
        AppSettings.ServerUrl = "http://elsewhere.test";
        AppSettings.Load();

        // The stored URL is expected without its surrounding spaces and trailing slash.
        Assert.Equal(("fr", "light", "http://127.0.0.1:5080"), (AppSettings.Language, AppSettings.Theme, AppSettings.ServerUrl));
        // Restores English for tests that run later.
        AppSettings.Language = "en";
    }

    [Fact]
    public void T_TranslatesToFrench_AndGivesUnknownKeysBack()
    {
        AppSettings.Language = "fr";
        Assert.Equal("ALERTES", AppSettings.T("nav.alerts"));
        Assert.Equal("no.such.key", AppSettings.T("no.such.key"));
        AppSettings.Language = "en";
        Assert.Equal("ALERTS", AppSettings.T("nav.alerts"));
    }

    [Fact]
    public void BlankServerUrl_FallsBackToTheDefault()
    {
        AppSettings.ServerUrl = "   ";
        Assert.Equal("https://telemetry-server.example", AppSettings.ServerUrl);
    }
}
