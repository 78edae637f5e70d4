namespace VelleDex.Core;

/// <summary>
/// What ties a DXGI output to the monitor <c>WmiMonitorBrightness</c> reports. Kept off Win32 so the
/// rule for telling them apart can be tested without a screen attached.
/// </summary>
public static class DisplayIds
{
    /// <summary>
    /// <c>\\?\DISPLAY#LEN42C3#7&amp;1590FE30&amp;0&amp;UID0#{GUID}</c> becomes
    /// <c>DISPLAY\LEN42C3\7&amp;1590FE30&amp;0&amp;UID0</c>: the first three parts of the device path, upper-cased,
    /// without the interface GUID.
    /// </summary>
    public static string ToInstance(string devicePath)
    {
        // Leading backslashes and question marks are stripped, then the path is split on '#' into
        // its parts.
        var parts = devicePath.TrimStart('\\', '?').Split('#');
        // A path with fewer than three parts is compared whole, only upper-cased.
        return parts.Length < 3 ? devicePath.ToUpperInvariant() : string.Join('\\', parts.Take(3)).ToUpperInvariant();
    }

    /// <remarks>The WMI instance name carries a trailing <c>_0</c>-style suffix, which is cut off before comparing.</remarks>
    public static bool SameMonitor(string devicePath, string wmiInstanceName)
    {
        var wmi = wmiInstanceName.ToUpperInvariant();
        var suffix = wmi.LastIndexOf('_');
        // The suffix is cut only when '_' is not the first character, so a name starting with '_'
        // is kept whole.
        if (suffix > 0) wmi = wmi[..suffix];
        return ToInstance(devicePath) == wmi;
    }
}
