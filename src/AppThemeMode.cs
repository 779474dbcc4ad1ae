namespace Pelbera;

/// <summary>The theme the user picked in settings; System follows Windows' app theme.</summary>
public enum AppThemeMode
{
    System,
    Light,
    Dark
}
