/*
 * Two data shapes for a quick-launch shortcut with the same four persisted fields. QuickLaunchItem
 * adds an icon that is excluded from JSON.
 */
using System.Text.Json.Serialization;
using System.Windows.Media;

namespace Pelbera;

public sealed class QuickLaunchItem
{
    public string Name { get; set; } = "";
    public string TargetPath { get; set; } = "";
    public string Glyph { get; set; } = "\uE8A5";
    public string Group { get; set; } = "Tools";
    /// <summary>
    /// Excluded from serialization, so the icon has to be rebuilt after loading.
    /// </summary>
    [JsonIgnore]
    public ImageSource? Icon { get; set; }
}

public sealed class QuickLaunchEntry
{
    public string Name { get; set; } = "";
    public string TargetPath { get; set; } = "";
    public string Glyph { get; set; } = "\uE8A5";
    public string Group { get; set; } = "Tools";
}
