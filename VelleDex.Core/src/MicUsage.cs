namespace VelleDex.Core;

/// <summary>
/// Pure helpers over the (RootKey, Start, Stop) tuples the Windows CapabilityAccessManager
/// store yields — a key containing '#' is an unpackaged app's executable path, any other
/// key is a packaged app's family name.
/// </summary>
public static class MicUsage
{
    public static IReadOnlyList<string> ActiveApps(
        IEnumerable<(string RootKey, long Start, long Stop)> entries,
        IEnumerable<string>? exclude = null)
    {
        // A null exclude list skips nothing.
        var skip = new HashSet<string>(exclude ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        // Only sessions that have started and not yet stopped count as active. Exclusion matches
        // the process name, so a packaged app is only skipped by its full key. Labels are
        // deduplicated ignoring case, keeping first-seen order.
        return entries.Where(e => e.Start > 0 && e.Stop == 0)
            .Select(e => (name: ProcessName(e.RootKey), label: Label(e.RootKey)))
            .Where(e => !skip.Contains(e.name))
            .Select(e => e.label)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // Unpackaged apps: the path is stored with '#' in place of '\'; it is turned into '/', which
    // Path splits on everywhere. Packaged keys are returned as they are.
    private static string ProcessName(string key) =>
        key.Contains('#') ? Path.GetFileNameWithoutExtension(key.Replace('#', '/')) : key;

    // Display name: the executable name for unpackaged apps, otherwise the last dotted segment
    // of the family name before its first '_'.
    private static string Label(string key)
    {
        if (key.Contains('#'))
            return ProcessName(key);
        var family = key.Split('_')[0];
        // A family name with no dot gives LastIndexOf -1, so the whole name is kept;
        // "Vendor.Recorder_abc" becomes "Recorder".
        return family[(family.LastIndexOf('.') + 1)..];
    }
}
