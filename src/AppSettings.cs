/*
 * Stores user preferences as public properties that System.Text.Json writes to and reads from
 * settings.json. Each property has an initializer, so keys missing from the file keep their
 * default. The JsonIgnore properties turn free-form strings into flags and are never stored. Load
 * returns defaults when the file is absent, deserializes to null or fails to read; on failure it
 * first copies the unreadable file aside.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelbera;

/// <summary>User preferences, persisted as settings.json.</summary>
public sealed class AppSettings
{
    // ---- Personalise -------------------------------------------------
    public bool ShowFocus { get; set; } = true;
    public bool ShowMedia { get; set; } = true;
    public bool ShowQuickLaunch { get; set; } = true;
    public bool ShowSystemMonitor { get; set; } = true;
    public bool StartWithWindows { get; set; } = false;
    public bool StartHidden { get; set; } = false;
    public bool ShowTrayIcon { get; set; } = true;
    /// <summary>
    /// Read through GetThemeMode, so a value it cannot parse behaves as System.
    /// </summary>
    public string Theme { get; set; } = "System";
    /// <summary>"Tab" = icon tab on the edge; "Strip" = the legacy full-height edge strip.</summary>
    public string SideDockStyle { get; set; } = "Tab";

    // ---- Focus -------------------------------------------------------
    public int FocusMinutes { get; set; } = 25;
    public int BreakMinutes { get; set; } = 5;
    public bool FocusNotifications { get; set; } = true;

    // ---- Clipboard ---------------------------------------------------
    public bool ClipboardCaptureEnabled { get; set; } = false; // off until explicitly enabled

    // ---- Capsule -------------------------------------------------------
    /// <summary>How the collapsed capsule speaks: "Smart" or "Name".</summary>
    public string CapsuleStatus { get; set; } = "Smart";
    /// <summary>
    /// Only "Name", in any letter case, turns the smart capsule off; every other value, including
    /// unknown text, counts as smart.
    /// </summary>
    [JsonIgnore]
    public bool UsesSmartCapsule => !string.Equals(CapsuleStatus, "Name", StringComparison.OrdinalIgnoreCase);

    // ---- Weather -----------------------------------------------------
    public bool ShowWeather { get; set; } = true;
    public string WeatherCity { get; set; } = "";
    /// <summary>Display label for the selected city.</summary>
    public string WeatherCityDisplay { get; set; } = "";
    /// <summary>null until a location is set.</summary>
    public double? WeatherLatitude { get; set; }
    public double? WeatherLongitude { get; set; }
    public bool WeatherFahrenheit { get; set; } = false;

    /// <summary>
    /// Both coordinates are needed; a file with only one of them counts as having no location.
    /// </summary>
    [JsonIgnore]
    public bool HasWeatherLocation => WeatherLatitude.HasValue && WeatherLongitude.HasValue;

    // ---- Tasks -------------------------------------------------------
    public bool ShowTasks { get; set; } = true;

    // ---- Edge dock ---------------------------------------------------
    [JsonIgnore]
    public bool UsesSideTab => !string.Equals(SideDockStyle, "Strip", StringComparison.OrdinalIgnoreCase);

    // ---- Global hotkey -----------------------------------------------
    public bool GlobalHotkeyEnabled { get; set; } = true;

    // ---- Brightness --------------------------------------------------
    public string BrightnessTarget { get; set; } = "all"; // "all" or a Windows display device name

    /// <summary>
    /// Enum names match regardless of case, and a failed parse falls back to AppThemeMode.System.
    /// </summary>
    public AppThemeMode GetThemeMode()
        => Enum.TryParse(Theme, ignoreCase: true, out AppThemeMode mode) ? mode : AppThemeMode.System;

    /// <summary>
    /// A shallow copy is enough here because every stored property is a value type, a nullable
    /// double or an immutable string.
    /// </summary>
    public AppSettings Clone() => (AppSettings)MemberwiseClone();

    // ---------------------------------------------------------------
    public static AppSettings Load()
    {
        try
        {
            // A file that holds only JSON null deserializes to null, and the ?? turns that into
            // defaults.
            if (File.Exists(AppPaths.SettingsFile))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.SettingsFile)) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            Log.Error("Loading settings.json (defaults used)", ex);
            // The damaged file stays where it is; the next successful Save overwrites it, so the
            // timestamped copy keeps the old content.
            AppPaths.BackupCorruptFile(AppPaths.SettingsFile);
        }
        return new AppSettings();
    }

    public bool Save()
    {
        try
        {
            // Creates the data folder if it is missing, so saving works even before anything else
            // has written there.
            Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.SettingsFile)!);
            File.WriteAllText(AppPaths.SettingsFile, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch (Exception ex)
        {
            // Errors are logged and reported as false rather than thrown, so callers decide
            // whether to tell the user.
            Log.Error("Saving settings.json", ex);
            return false;
        }
    }
}
