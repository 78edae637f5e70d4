namespace VelleDex.Core;

/// <summary>A program as the mixer panel shows it: one row, however many sessions it opened.</summary>
public sealed record AudioApp(
    /// <summary>The key <see cref="AudioMixer"/> groups by, so the panel can recognise a row it is already showing.</summary>
    string Key,
    string Name,
    string ExePath,
    float Volume,
    bool Muted,
    /// <summary>Its sessions disagree. Any slider drag would flatten that on purpose.</summary>
    bool Mixed,
    float Peak,
    bool IsSystem,
    /// <summary>The one device all its sessions play on when that is not the default, otherwise <see langword="null"/>.</summary>
    string OtherDevice,
    IReadOnlyList<AudioSessionReading> Sessions);

public static class AudioMixer
{
    /// <remarks>
    /// A program can open more than one session, so its sessions are grouped into one row by executable,
    /// and all system sounds share a single row.
    /// </remarks>
    public static IReadOnlyList<AudioApp> Group(IEnumerable<AudioSessionReading> sessions, string defaultDeviceId) => sessions
        .GroupBy(s => s.IsSystem ? "\u0001system" : s.ExePath, StringComparer.OrdinalIgnoreCase)
        .Select(g =>
        {
            var readings = g.ToList();
            // The row's volume is the loudest session's, so the slider never starts below any of
            // them.
            var loudest = readings.Max(s => s.Volume);
            var quietest = readings.Min(s => s.Volume);
            // Distinct devices decide OtherDevice: only a program whose sessions all play on one
            // non-default device gets a device label.
            var devices = readings.Select(s => s.DeviceId).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Mixed uses a 0.005 tolerance so float noise between equal sessions does not mark the
            // row as mixed.
            return new AudioApp(
                g.Key,
                readings[0].IsSystem ? "System sounds" : readings[0].Name,
                readings[0].ExePath,
                loudest,
                readings.All(s => s.Muted),
                loudest - quietest > 0.005f,
                readings.Max(s => s.Peak),
                readings[0].IsSystem,
                devices.Length == 1 && !string.Equals(devices[0], defaultDeviceId, StringComparison.OrdinalIgnoreCase) ? devices[0] : null,
                readings);
        })
        .OrderBy(a => a.IsSystem)
        .ThenByDescending(a => a.Peak > 0 || a.Sessions.Any(s => s.Active))
        .ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
        .ToList();
}
