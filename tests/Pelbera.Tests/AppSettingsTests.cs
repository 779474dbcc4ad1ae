/*
 * Saves and reloads AppSettings through AppPaths.SettingsFile in a temporary roaming folder,
 * checks that a corrupt file gives defaults and keeps a copy of it, and checks that an unknown
 * theme name maps to System.
 */
namespace Pelbera.Tests;

public class AppSettingsTests
{
    [Fact]
    public void SaveThenLoad_KeepsValuesAndLeavesDerivedOnesOut()
    {
        using var roaming = new TempRoaming();
        AppPaths.Initialize();
        // The lowercase "dark" must still come back as AppThemeMode.Dark from GetThemeMode.
        var settings = new AppSettings { ClipboardCaptureEnabled = true, BrightnessTarget = "wmi", Theme = "dark", WeatherLatitude = 59.9 };

        Assert.True(settings.Save());
        var loaded = AppSettings.Load();

        Assert.True(loaded.ClipboardCaptureEnabled);
        Assert.Equal("wmi", loaded.BrightnessTarget);
        Assert.Equal(59.9, loaded.WeatherLatitude);
        Assert.Equal(AppThemeMode.Dark, loaded.GetThemeMode());
        // UsesSmartCapsule is derived, so Save must leave it out of the file.
        Assert.DoesNotContain("UsesSmartCapsule", File.ReadAllText(AppPaths.SettingsFile));
    }

    [Fact]
    public void Load_UnreadableFileGivesDefaultsAndIsCopiedAside()
    {
        using var roaming = new TempRoaming();
        AppPaths.Initialize();
        File.WriteAllText(AppPaths.SettingsFile, "{ not json");

        var loaded = AppSettings.Load();

        Assert.False(loaded.ClipboardCaptureEnabled);
        Assert.Equal("all", loaded.BrightnessTarget);
        // Exactly one settings.json.unreadable-* copy must appear, and it must hold the bad text
        // unchanged.
        var backup = Assert.Single(Directory.GetFiles(AppPaths.DataFolder, "settings.json.unreadable-*"));
        Assert.Equal("{ not json", File.ReadAllText(backup));
    }

    [Fact]
    public void GetThemeMode_UnknownThemeFallsBackToSystem()
        => Assert.Equal(AppThemeMode.System, new AppSettings { Theme = "Sepia" }.GetThemeMode());
}
