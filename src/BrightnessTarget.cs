namespace Pelbera;

/// <summary>A target for brightness control: every display, or one specific monitor.</summary>
public sealed record BrightnessTarget(string Key, string Name, string Detail);
