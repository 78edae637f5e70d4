using System.Globalization;

namespace VelleDex.Core;

/// <summary>
/// How the HUD numbers are written, kept apart from the window so the rounding can be tested on its own.
/// </summary>
public static class HudFormat
{
    /// <summary>One decimal, locale independent. <c>K</c> is thousands, not kilobytes.</summary>
    public static string Compact(long value)
    {
        value = Math.Max(0, value);
        // 999,950 gives 999.95K, which rounds to 1000K rather than 1M, because the suffix is
        // chosen before rounding.
        var (scaled, suffix) = value switch
        {
            >= 1_000_000_000_000 => (value / 1e12, "T"),
            >= 1_000_000_000 => (value / 1e9, "B"),
            >= 1_000_000 => (value / 1e6, "M"),
            >= 1_000 => (value / 1e3, "K"),
            _ => (value, "")
        };
        // The "0.#" format drops a trailing .0, so 1,000 prints as 1K.
        return Math.Round(scaled, 1, MidpointRounding.AwayFromZero).ToString("0.#", CultureInfo.InvariantCulture) + suffix;
    }

    /// <summary>Under an hour it is minutes, not minutes and seconds: this is an average, not a stopwatch.</summary>
    public static string Saved(TimeSpan saved)
    {
        // Minutes are floored before the hour check, so 59.9 minutes prints as 59m and 90 minutes
        // as 1.5h.
        var minutes = (long)Math.Floor(Math.Max(0, saved.TotalMinutes));
        return minutes >= 60
            ? Math.Round(minutes / 60.0, 1, MidpointRounding.AwayFromZero).ToString("0.#", CultureInfo.InvariantCulture) + "h"
            : minutes + "m";
    }

    /// <summary>Elapsed time: minutes and seconds, plus the hour only once there is one.</summary>
    public static string Elapsed(TimeSpan elapsed)
    {
        // Negative durations print as 0:00; 3,725 seconds prints as 1:02:05.
        var seconds = Math.Max(0, (long)Math.Floor(elapsed.TotalSeconds));
        return seconds >= 3600
            ? $"{seconds / 3600}:{seconds % 3600 / 60:00}:{seconds % 60:00}"
            : $"{seconds / 60}:{seconds % 60:00}";
    }
}
