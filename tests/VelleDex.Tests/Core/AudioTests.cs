using VelleDex.Core;

namespace VelleDex.Tests.Core;

public class AudioTests
{
    static readonly AudioEndpoint Speakers = new("SPK"), Headset = new("hs"), Hdmi = new("hdmi");

    [Fact]
    public void AudioDevices_Next_steps_through_present_favourites_and_wraps()
    {
        // Ids match ignoring case, and a missing favourite ("gone") is skipped, so "spk" follows
        // "HS".
        Assert.Equal(Speakers, AudioDevices.Next(["hs", "gone", "spk"], [Speakers, Headset, Hdmi], "HS"));
        // After the last favourite, the order wraps to the first.
        Assert.Equal(Headset, AudioDevices.Next(["hs", "spk"], [Speakers, Headset], "spk"));
        // A current device outside the favourites starts at the first favourite that is present.
        Assert.Equal(Headset, AudioDevices.Next(["hs", "spk"], [Speakers, Headset], "elsewhere"));
        Assert.Equal(Hdmi, AudioDevices.Next([], [Speakers, Headset, Hdmi], "hs"));
        // Null when the only present favourite is already current, or when no favourite is present
        // at all.
        Assert.Null(AudioDevices.Next(["spk"], [Speakers, Headset], "spk"));
        Assert.Null(AudioDevices.Next(["gone"], [Speakers], "spk"));
    }

    [Fact]
    public void AudioLevels_Bars_follow_the_square_root_of_the_peak()
    {
        var bars = AudioLevels.Bars(0.25, 0);
        Assert.Equal(4, bars.Length);
        // The square root of 0.25 is 0.5, and the first bar scales that by 0.55 above MinBar.
        Assert.Equal(AudioLevels.MinBar + (1 - AudioLevels.MinBar) * 0.5 * 0.55, bars[0], 9);
        // Input that is not finite leaves every bar at MinBar.
        Assert.All(AudioLevels.Bars(double.NaN, double.PositiveInfinity), b => Assert.Equal(AudioLevels.MinBar, b));
    }

    [Fact]
    public void AudioMixer_groups_sessions_by_program_and_puts_system_sounds_last()
    {
        AudioSessionReading Reading(string name, string exe, float volume, float peak, string device, bool system = false, bool muted = false) =>
            new(name, exe, volume, muted, peak, system, device, Active: false);
        var rows = AudioMixer.Group(
        [
            Reading("Sys", "", 1, 0.9f, "out", system: true),
            Reading("Zed", @"C:\z.exe", 1, 0, "out"),
            Reading("Player", @"C:\p.exe", 0.5f, 0, "usb"),
            Reading("Player", @"C:\P.EXE", 0.8f, 0.4f, "USB", muted: true),
            Reading("Alpha", @"C:\a.exe", 1, 0, "out"),
        ], "out");

        // Alpha comes before Zed by name. System sounds go last, even with the loudest peak.
        Assert.Equal(["Player", "Alpha", "Zed", "System sounds"], rows.Select(r => r.Name));
        var player = rows[0];
        // The two sessions match by exe path ignoring case. Their volumes differ (0.5 and 0.8),
        // and Mixed flags that.
        Assert.Equal(0.8f, player.Volume);
        Assert.True(player.Mixed);
        // One muted session out of two leaves the row unmuted.
        Assert.False(player.Muted);
        // Neither session is on "out", the current device, so the row names theirs, spelled as in
        // the first reading.
        Assert.Equal("usb", player.OtherDevice);
        Assert.Equal(2, player.Sessions.Count);
        Assert.Null(rows[1].OtherDevice);
        Assert.True(rows[3].IsSystem);
    }

    [Fact]
    public void CaptureMeter_measures_first_then_labels_with_hysteresis_until_reset()
    {
        var meter = new CaptureMeter();
        var loud = Enumerable.Repeat(1.0, CaptureMeter.BandCount).ToArray();
        // The label stays Measuring until MeasuringSamples updates have arrived.
        for (var i = 1; i < CaptureMeter.MeasuringSamples; i++) meter.Update(loud);
        Assert.Equal(Audibility.Measuring, meter.Audibility);
        meter.Update(loud);
        Assert.Equal(Audibility.Loud, meter.Audibility);

        // Falling slowly, the label leaves Loud only under 0.72, then Detected until under 0.22.
        var seen = new List<Audibility>();
        // An empty array is read as silence.
        for (var i = 0; i < 12; i++) { meter.Update([]); seen.Add(meter.Audibility); }
        Assert.Equal([Audibility.Loud, Audibility.Loud, Audibility.Detected], seen.Take(3));
        Assert.Equal(Audibility.Quiet, seen[^1]);

        // Back from Quiet it takes 0.26, not 0.22, to count as heard: one band at 1 is RMS 0.25.
        var oneBand = new double[CaptureMeter.BandCount];
        oneBand[0] = 1;
        // The NaN band is read as silence, since the level still settles at 25.
        for (var i = 0; i < 20; i++) meter.Update([1, double.NaN, .. oneBand[2..]]);
        Assert.Equal(Audibility.Quiet, meter.Audibility);
        Assert.Equal(25, meter.LevelPercent);

        meter.Reset();
        // Reset returns the meter to Measuring with a level of zero.
        Assert.Equal((Audibility.Measuring, 0.0), (meter.Audibility, meter.Level));
    }

    [Fact]
    public void MicUsage_lists_running_apps_by_readable_name()
    {
        (string, long, long)[] entries =
        [
            ("C:#Apps#Recorder.exe", 5, 0),
            ("Vendor.Recorder_8wekyb", 3, 0),
            ("Contoso.Notes_abc", 4, 0),
            ("C:#Apps#Old.exe", 5, 9),
            ("C:#Apps#Never.exe", 0, 0),
        ];
        // Old.exe and Never.exe are left out, and the two entries that read as Recorder give one
        // row.
        Assert.Equal(["Recorder", "Notes"], MicUsage.ActiveApps(entries));
        // Exclusion matches the process name, so only the full key skips a packaged app.
        Assert.Equal(["Recorder"], MicUsage.ActiveApps(entries, ["recorder", "Contoso.Notes_abc"]));
    }
}
