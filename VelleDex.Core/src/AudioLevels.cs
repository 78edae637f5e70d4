/*
 * Turns one session peak into four bar heights, each swinging at its own rate and phase offset so
 * they move out of step.
 */
namespace VelleDex.Core;

/// <summary>
/// Derives the little "audio playing" waveform from the real session peak.
/// </summary>
public static class AudioLevels
{
    static readonly double[] Rates = [7.1, 9.7, 8.3, 11.3];
    public const double MinBar = 0.18;

    public static double[] Bars(double peak, double phaseSeconds)
    {
        var bars = new double[Rates.Length];
        // The square root lifts quiet peaks: a peak of 0.25 gives 0.5.
        var target = double.IsFinite(peak) ? Math.Sqrt(Math.Clamp(peak, 0, 1)) : 0;
        if (!double.IsFinite(phaseSeconds)) phaseSeconds = 0;
        for (var i = 0; i < bars.Length; i++)
            bars[i] = MinBar + (1 - MinBar) * target * (0.55 + 0.45 * Math.Abs(Math.Sin(phaseSeconds * Rates[i] + i * 1.3)));
        return bars;
    }
}
