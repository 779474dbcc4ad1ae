/*
 * Adjusts screen brightness through two channels: DDC/CI for monitors reached via the Win32
 * monitor APIs, and WMI for a panel that exposes WmiMonitorBrightness. Targets are named by string
 * keys: "ddc:{device}:{index}", "wmi", or "all". Each public call takes the shared lock,
 * enumerates physical monitor handles afresh, uses them, and releases them in a finally block, so
 * no handle outlives a call. For "all", reads and writes fall back to WMI only when no DDC monitor
 * responded.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Pelbera;

/// <summary>Brightness control for laptop panels (WMI) and external monitors (DDC/CI).</summary>
public static class BrightnessService
{
    /// <summary>
    /// Key that addresses every DDC monitor at once, with WMI as the fallback.
    /// </summary>
    public const string AllKey = "all";
    private const string WmiKey = "wmi";
    /// <summary>
    /// Serializes discovery, reads and writes so that handle acquisition and destruction from
    /// different threads never interleave.
    /// </summary>
    private static readonly object Gate = new();

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(NativePoint point, uint flags);

    [DllImport("dxva2.dll", SetLastError = true)]
    private static extern bool GetNumberOfPhysicalMonitorsFromHMONITOR(IntPtr monitor, out uint count);

    [DllImport("dxva2.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetPhysicalMonitorsFromHMONITOR(IntPtr monitor, uint count, [Out] PhysicalMonitor[] physicalMonitors);

    [DllImport("dxva2.dll", SetLastError = true)]
    private static extern bool GetMonitorBrightness(IntPtr monitor, out uint minimum, out uint current, out uint maximum);

    [DllImport("dxva2.dll", SetLastError = true)]
    private static extern bool SetMonitorBrightness(IntPtr monitor, uint newBrightness);

    [DllImport("dxva2.dll", SetLastError = true)]
    private static extern bool DestroyPhysicalMonitors(uint count, [In] PhysicalMonitor[] physicalMonitors);

    /// <summary>
    /// Lists only monitors whose brightness range reads back with max greater than min, so "Display
    /// N" numbering skips monitors that reject DDC. The WMI panel is added last, and only if a
    /// brightness value can actually be read.
    /// </summary>
    public static List<BrightnessTarget> DiscoverTargets()
    {
        var targets = new List<BrightnessTarget>();
        lock (Gate)
        {
            var groups = GetPhysicalMonitors();
            try
            {
                int display = 1;
                foreach (var group in groups)
                {
                    for (int index = 0; index < group.Monitors.Length; index++)
                    {
                        if (!GetMonitorBrightness(group.Monitors[index].Handle, out uint min, out _, out uint max) || max <= min)
                            continue;

                        string description = string.IsNullOrWhiteSpace(group.Monitors[index].Description) ? "External monitor" : group.Monitors[index].Description.Trim();
                        targets.Add(new BrightnessTarget($"ddc:{group.DeviceName}:{index}", $"Display {display}", description));
                        display++;
                    }
                }
            }
            finally
            {
                DestroyMonitorGroups(groups);
            }

            // Uses a successful read as the test for whether a built-in panel is present.
            if (TryReadWmi(out _))
                targets.Add(new BrightnessTarget(WmiKey, "Built-in display", "Laptop panel (Windows WMI)"));
        }

        return targets;
    }

    public static double? Read(string key)
    {
        lock (Gate)
        {
            if (key == WmiKey)
                return TryReadWmi(out double wmiPercent) ? wmiPercent : null;

            var groups = GetPhysicalMonitors();
            try
            {
                foreach (var (group, monitorIndex) in Resolve(groups, key))
                {
                    if (!GetMonitorBrightness(group.Monitors[monitorIndex].Handle, out uint min, out uint current, out uint max) || max <= min)
                        continue;
                    // Scales the device range to a percentage. For example, min 10, max 60 and
                    // current 35 give (35-10)*100/50 = 50.
                    return (current - min) * 100.0 / (max - min);
                }
            }
            finally
            {
                DestroyMonitorGroups(groups);
            }

            // A specific ddc key that fails yields null. Only "all" falls back to the laptop
            // panel.
            return key == AllKey && TryReadWmi(out double fallbackPercent)
                ? fallbackPercent
                : null;
        }
    }

    public static bool Write(string key, double percent)
    {
        // Clamping happens before either path, so both the DDC scaling and WMI receive a value
        // from 0 to 100.
        percent = Math.Clamp(percent, 0, 100);
        lock (Gate)
        {
            if (key == WmiKey)
                return TrySetWmi(percent);

            bool written = false;
            var groups = GetPhysicalMonitors();
            try
            {
                foreach (var (group, monitorIndex) in Resolve(groups, key))
                {
                    var handle = group.Monitors[monitorIndex].Handle;
                    if (!GetMonitorBrightness(handle, out uint min, out _, out uint max) || max <= min)
                        continue;
                    // Maps the percentage onto the device range. For example, 50% with min 10 and
                    // max 60 gives round(10 + 50*50/100) = 35.
                    uint value = (uint)Math.Round(min + (max - min) * percent / 100.0);
                    // With "all", every monitor is written, and the result is true if at least one
                    // write succeeded.
                    written |= SetMonitorBrightness(handle, value);
                }
            }
            finally
            {
                DestroyMonitorGroups(groups);
            }

            if (!written && key == AllKey)
                written = TrySetWmi(percent);
            return written;
        }
    }

    /// <summary>
    /// Lazy iterator over (group, index) pairs. Callers consume it inside their try block, before
    /// the handles are destroyed. An unknown or malformed key yields nothing.
    /// </summary>
    private static IEnumerable<(MonitorGroup Group, int MonitorIndex)> Resolve(List<MonitorGroup> groups, string key)
    {
        if (key == AllKey)
        {
            foreach (var candidate in groups)
                for (int index = 0; index < candidate.Monitors.Length; index++)
                    yield return (candidate, index);
            yield break;
        }

        if (!key.StartsWith("ddc:", StringComparison.Ordinal))
            yield break;

        // Splits on the last colon, so the device part may itself contain colons. For example,
        // "ddc:X:1" gives device "X" and index 1.
        int split = key.LastIndexOf(':');
        // split <= 4 rejects an empty device part such as "ddc::0".
        if (split <= 4 || !int.TryParse(key[(split + 1)..], out int targetIndex))
            yield break;

        string device = key[4..split];
        var group = groups.FirstOrDefault(g => string.Equals(g.DeviceName, device, StringComparison.OrdinalIgnoreCase));
        if (group is not null && targetIndex >= 0 && targetIndex < group.Monitors.Length)
            yield return (group, targetIndex);
    }

    /// <summary>
    /// Each returned group holds native handles that the caller must pass to DestroyMonitorGroups.
    /// Any exception ends enumeration silently, and the groups gathered so far are still returned.
    /// </summary>
    private static List<MonitorGroup> GetPhysicalMonitors()
    {
        var groups = new List<MonitorGroup>();
        try
        {
            foreach (var screen in Screen.AllScreens)
            {
                Rectangle bounds = screen.Bounds;
                // Takes the screen's centre, offset by at least one pixel so that a zero-sized
                // bound still gives a point past the top-left corner.
                var point = new NativePoint { X = bounds.Left + Math.Max(1, bounds.Width / 2), Y = bounds.Top + Math.Max(1, bounds.Height / 2) };
                var monitor = MonitorFromPoint(point, 2);
                if (monitor == IntPtr.Zero || !GetNumberOfPhysicalMonitorsFromHMONITOR(monitor, out uint count) || count == 0)
                    continue;

                var physical = new PhysicalMonitor[count];
                if (GetPhysicalMonitorsFromHMONITOR(monitor, count, physical))
                    groups.Add(new MonitorGroup(screen.DeviceName, physical));
            }
        }
        catch
        {
        }

        return groups;
    }

    private static void DestroyMonitorGroups(List<MonitorGroup> groups)
    {
        foreach (var group in groups)
        {
            // Each group is released separately, so one failure does not leak the others.
            try { DestroyPhysicalMonitors((uint)group.Monitors.Length, group.Monitors); }
            catch { }
        }
    }

    private static bool TryReadWmi(out double percent)
    {
        percent = 0;
        try
        {
            // Returns the first instance's CurrentBrightness. Any WMI failure, or no instances at
            // all, yields false.
            using var searcher = new ManagementObjectSearcher("root\\WMI", "SELECT CurrentBrightness FROM WmiMonitorBrightness");
            using var values = searcher.Get();
            foreach (ManagementObject value in values)
            {
                using (value)
                {
                    percent = Convert.ToDouble(value["CurrentBrightness"]);
                    return true;
                }
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Applies the value to every WmiMonitorBrightnessMethods instance. Success means at least one
    /// invocation returned without throwing. An exception logs a warning and skips the remaining
    /// instances, but success from earlier instances is kept.
    /// </summary>
    private static bool TrySetWmi(double percent)
    {
        bool success = false;
        try
        {
            using var searcher = new ManagementObjectSearcher("root\\WMI", "SELECT * FROM WmiMonitorBrightnessMethods");
            using var methods = searcher.Get();
            foreach (ManagementObject method in methods)
            {
                using (method)
                {
                    using var inputs = method.GetMethodParameters("WmiSetBrightness");
                    inputs["Timeout"] = 1u;
                    // WMI expects a byte, so the value is rounded and clamped again. For example,
                    // 49.6 becomes 50.
                    inputs["Brightness"] = (byte)Math.Clamp((int)Math.Round(percent), 0, 100);
                    using var ignored = method.InvokeMethod("WmiSetBrightness", inputs, null);
                    success = true;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Setting built-in display brightness", ex);
        }
        return success;
    }

    private sealed record MonitorGroup(string DeviceName, PhysicalMonitor[] Monitors);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// The layout matches the native structure: a handle followed by a fixed 128-character Unicode
    /// description.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PhysicalMonitor
    {
        public IntPtr Handle;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Description;
    }
}
