using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace Pelbera;

/// <summary>
/// Gives every attached window the light or dark background and text colour. System follows
/// Windows' app theme and is applied again when the user changes it.
/// </summary>
public static class ThemeManager
{
    private const string PersonalizeKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    private static readonly List<Window> Attached = new();
    private static AppThemeMode _mode = AppThemeMode.System;

    public static void Initialize(AppThemeMode mode)
    {
        _mode = mode;
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
    }

    public static void Attach(Window window)
    {
        Attached.Add(window);
        // Dropped on close so a closed window is neither kept alive nor themed again.
        window.Closed += (_, _) => Attached.Remove(window);
        Apply(window);
    }

    public static void Shutdown() => SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;

    private static void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // SystemEvents may raise this off the UI thread, so the windows are reached through the
        // dispatcher.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            foreach (var window in Attached) Apply(window);
        }));
    }

    private static void Apply(Window window)
    {
        bool dark = _mode == AppThemeMode.Dark || (_mode == AppThemeMode.System && WindowsUsesDarkTheme());
        window.Background = new SolidColorBrush(dark ? Color.FromRgb(0x20, 0x20, 0x20) : Colors.White);
        window.Foreground = dark ? Brushes.White : Brushes.Black;
    }

    /// <summary>AppsUseLightTheme 0 means dark; a missing value or an unreadable key means light.</summary>
    private static bool WindowsUsesDarkTheme()
    {
        try
        {
            return Registry.GetValue(PersonalizeKey, "AppsUseLightTheme", 1) is int light && light == 0;
        }
        catch (Exception ex)
        {
            Log.Warn("Reading Windows app theme", ex);
            return false;
        }
    }
}
