namespace VelleDex.Core;

/// <summary>
/// How one monitor's brightness is spoken in: the maximum a DDC/CI reply reports, and which steps a backlight will take.
/// </summary>
/// <remarks>
/// A display's numbers are its own (0–100, 0–255, 0–1000…). Outside this type brightness is a percentage of
/// <see cref="Maximum"/>.
/// </remarks>
public sealed record BrightnessRange(
    /// <summary><c>MaximumBrightness</c> the display reported. A DDC/CI reply is only accepted when it is at least 1 and at most 1000.</summary>
    uint Maximum,
    /// <summary>The levels the firmware is known to take. Empty means the monitor is driven over DDC/CI, which accepts any value.</summary>
    byte[] Levels)
{
    public static BrightnessRange? Ddc(uint maximum) => maximum is < 1 or > 1000 ? null : new BrightnessRange(maximum, []);

    public static BrightnessRange Wmi(byte[] levels) => new(100, [.. levels.Where(l => l <= 100).Distinct().Order()]);

    /// <summary>
    /// Raw values above Maximum are capped at 100%; for example 180 with Maximum 255 gives 71.
    /// </summary>
    public int ToPercent(uint raw) => (int)Math.Round(Math.Min(raw, Maximum) * 100.0 / Maximum);

    /// <summary>The raw value for <paramref name="percent"/>, snapped to the nearest step the firmware takes when it has fixed levels.</summary>
    public uint FromPercent(int percent)
    {
        // Multiplying as long keeps percent times Maximum from overflowing before the division;
        // 50% of 255 rounds to 128.
        var raw = (uint)Math.Round(Math.Clamp(percent, 0, 100) * (long)Maximum / 100.0);
        // With levels 0, 40, 70 and 100, 60% snaps to 70. Equal distances keep the lower level,
        // since MinBy takes the first.
        return Levels.Length == 0 ? raw : Levels.MinBy(l => Math.Abs(l - (int)raw));
    }
}
