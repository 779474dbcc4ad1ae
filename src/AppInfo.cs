/*
 * Holds the product's name, publisher and website constants. It also gives a display version that
 * is read once from assembly attributes when the class is first used. OpenUrl hands a URL to the
 * shell and logs failures, returning false instead of throwing.
 */
using System.Diagnostics;
using System.Reflection;

namespace Pelbera;

/// <summary>Product metadata.</summary>
public static class AppInfo
{
    public const string ProductName = "Pelbera";
    public const string Publisher = "Example Software Co.";
    public const string Website = "https://vendor.example";

    /// <summary>Display version. Uses the assembly's informational version with any "+hash"
    /// suffix trimmed off.</summary>
    public static string Version { get; } = ReadVersion();

    private static string ReadVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            // Drop the "+<commit hash>" suffix appended to the informational version.
            var plus = informational.IndexOf('+');
            // For "1.4.2+abc", plus is 5 and the result is "1.4.2". A '+' at index 0 is not cut,
            // so the whole string is kept.
            return plus > 0 ? informational[..plus] : informational;
        }
        var version = assembly.GetName().Version;
        return version is null ? "1.3.0" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    public static bool OpenUrl(string url)
    {
        try
        {
            // UseShellExecute lets the shell pick the handler for the URL instead of treating it
            // as an executable.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("Opening " + url, ex);
            return false;
        }
    }
}
