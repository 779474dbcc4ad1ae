namespace Pelbera;

/// <summary>One text captured from the clipboard, newest first in the history.</summary>
public sealed class ClipboardEntry
{
    public string Text { get; set; } = "";
    public DateTime CopiedAt { get; set; }
}
