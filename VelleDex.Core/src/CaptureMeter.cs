/*
 * Smooths raw band readings into an overall level and sixteen bars, rising faster than falling,
 * and labels the level only after twelve updates since the last reset. Quiet and loud each need
 * the level to cross a farther threshold to leave than to enter, so the label does not flicker
 * near a boundary.
 */
namespace VelleDex.Core;

/// <summary>
/// Smoothing and hysteresis for the capture bars. Pure so the thresholds can be tuned without a microphone.
/// </summary>
public sealed class CaptureMeter
{
    public const int BandCount = 16;
    public const int MeasuringSamples = 12;

    const double Attack = 0.45, Release = 0.15;
    const double QuietEnter = 0.22, QuietExit = 0.26, LoudEnter = 0.82, LoudExit = 0.72;

    int _samples;

    public double Level { get; private set; }
    public double[] Bands { get; private set; } = new double[BandCount];
    public Audibility Audibility { get; private set; } = Audibility.Measuring;
    public int LevelPercent => (int)Math.Round(Level * 100, MidpointRounding.AwayFromZero);

    public void Reset()
    {
        _samples = 0;
        Bands = new double[BandCount];
        Level = 0;
        Audibility = Audibility.Measuring;
    }

    public void Update(double[] raw)
    {
        var b = Enumerable.Range(0, BandCount)
            .Select(i => i < raw.Length && double.IsFinite(raw[i]) ? Math.Clamp(raw[i], 0, 1) : 0.0)
            .ToArray();
        // Level is the root mean square of the sixteen clamped bands, with missing or non-finite
        // ones counting as zero: one band at 1 alone gives 0.25.
        Level = Smooth(Level, Math.Sqrt(b.Sum(v => v * v) / BandCount));
        _samples = Math.Min(MeasuringSamples, _samples + 1);

        Bands = Bands.Zip(b, Smooth).ToArray();
        Audibility = Classify(Audibility, Level, _samples);
    }

    /// <summary>
    /// Rising moves 45% of the gap and falling 15%: from 0 toward 1, the first update gives 0.45.
    /// </summary>
    static double Smooth(double previous, double target) =>
        previous + (target - previous) * (target > previous ? Attack : Release);

    static Audibility Classify(Audibility previous, double level, int samples)
    {
        if (samples < MeasuringSamples) return Audibility.Measuring;
        return previous switch
        {
            Audibility.Quiet => level > LoudEnter ? Audibility.Loud : level < QuietExit ? Audibility.Quiet : Audibility.Detected,
            Audibility.Loud => level < QuietEnter ? Audibility.Quiet : level < LoudExit ? Audibility.Detected : Audibility.Loud,
            _ => level < QuietEnter ? Audibility.Quiet : level > LoudEnter ? Audibility.Loud : Audibility.Detected
        };
    }
}
