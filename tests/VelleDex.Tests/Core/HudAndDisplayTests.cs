/*
 * Checks the pure helpers behind the HUD and the display code. These cover weather labels, number
 * and time formatting, matching display ids, filling backdrop edges, the brightness write queue
 * and converting brightness ranges. The queue test drives a FakeTimeProvider, so the pause after a
 * write passes without real waiting.
 */
using Microsoft.Extensions.Time.Testing;
using VelleDex.Core;

namespace VelleDex.Tests.Core;

public class HudAndDisplayTests
{
    [Fact]
    public void Weather_describes_codes_by_day_and_night_with_a_fallback()
    {
        Assert.Equal(new WeatherCondition("Clear", WeatherIcon.Moon), Weather.Describe(0, day: false));
        Assert.Equal(new WeatherCondition("Overcast", WeatherIcon.Cloud), Weather.Describe(3, day: false));
        Assert.Equal(new WeatherCondition("Rain", WeatherIcon.Rain), Weather.Describe(81));
        // An unlisted code falls back to Cloudy, and Describe assumes daytime when no day argument
        // is given.
        Assert.Equal(new WeatherCondition("Cloudy", WeatherIcon.Cloud), Weather.Describe(100));
    }

    [Fact]
    public void HudFormat_rounds_compact_numbers_savings_and_elapsed_time()
    {
        Assert.Equal("1K", HudFormat.Compact(1_000));
        Assert.Equal("1.3M", HudFormat.Compact(1_250_000));
        // 999,950 shows as 1000K, so the K suffix is chosen before the value is rounded to one
        // decimal. Negative counts show as 0.
        Assert.Equal("1000K", HudFormat.Compact(999_950));
        Assert.Equal("0", HudFormat.Compact(-5));
        // 59.9 minutes is cut down to 59m, and 90 minutes is shown in hours as 1.5h. Elapsed
        // writes 3725 s as 1 h, 2 min, 5 s and clamps negative spans to 0:00.
        Assert.Equal("59m", HudFormat.Saved(TimeSpan.FromMinutes(59.9)));
        Assert.Equal("1.5h", HudFormat.Saved(TimeSpan.FromMinutes(90)));
        Assert.Equal("1:02:05", HudFormat.Elapsed(TimeSpan.FromSeconds(3725)));
        Assert.Equal("0:00", HudFormat.Elapsed(TimeSpan.FromSeconds(-4)));
    }

    [Fact]
    public void DisplayIds_match_a_device_path_to_its_wmi_instance()
    {
        const string path = @"\\?\DISPLAY#LEN42C3#7&1590fe30&0&UID0#{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}";
        // The \\?\ prefix and the trailing {guid} segment are dropped, each # becomes \ and
        // letters are uppercased. A string without those parts is only uppercased.
        Assert.Equal(@"DISPLAY\LEN42C3\7&1590FE30&0&UID0", DisplayIds.ToInstance(path));
        Assert.Equal("SHORT#PATH", DisplayIds.ToInstance("short#path"));
        // The trailing _0 of the WMI name is ignored, but the UID part must match.
        Assert.True(DisplayIds.SameMonitor(path, @"DISPLAY\LEN42C3\7&1590FE30&0&UID0_0"));
        Assert.False(DisplayIds.SameMonitor(path, @"DISPLAY\LEN42C3\7&1590FE30&0&UID1_0"));
    }

    [Fact]
    public void Backdrop_intersects_and_fills_the_strip_from_the_valid_edge()
    {
        // −10 to 40 on each axis, clipped to 40 by 30, gives (0, 0, 40, 30).
        Assert.Equal(new PixelRect(0, 0, 40, 30), Backdrop.Visible(new(-10, -10, 50, 50), new(0, 0, 40, 30)));

        // 3x2 pixels, only (1,0) is valid: every pixel takes its colour.
        var bgra = new byte[3 * 2 * 4];
        // Bytes 4 to 7 are pixel (1, 0), since (0 × 3 + 1) × 4 = 4, in B, G, R, A order.
        bgra[4] = 9; bgra[5] = 8; bgra[6] = 7; bgra[7] = 255;
        Backdrop.ExtendEdges(bgra, 3, 2, new PixelRect(1, 0, 2, 1));
        Assert.All(bgra.Chunk(4), px => Assert.Equal(new byte[] { 9, 8, 7, 255 }, px));

        var untouched = new byte[8];
        // An empty valid area is expected to leave the buffer all zeros.
        Backdrop.ExtendEdges(untouched, 2, 1, new PixelRect(1, 0, 1, 1));
        Assert.All(untouched, b => Assert.Equal(0, b));
    }

    [Fact]
    public void BrightnessQueue_writes_the_latest_value_once_per_display_then_pauses()
    {
        var clock = new FakeTimeProvider();
        var queue = new BrightnessQueue(clock);
        queue.Set("b", 10);
        queue.Set("a", 50);
        queue.Set("a", 150);
        // Displays come out in the order they were first set. The two values for a collapse to the
        // latest one, clamped from 150 to 100.
        Assert.Equal(("b", 10), queue.Next());
        Assert.Equal(("a", 100), queue.Next());

        // A display handed out by Next stays blocked until Done, then waits PostWriteDelay.
        // WaitHint reports that wait and is null once nothing is pending.
        queue.Set("a", 20);
        Assert.Null(queue.Next());               // still being written
        queue.Done("a");
        Assert.Null(queue.Next());               // under its pause
        Assert.Equal(BrightnessQueue.PostWriteDelay, queue.WaitHint);
        clock.Advance(BrightnessQueue.PostWriteDelay);
        Assert.Equal(("a", 20), queue.Next());
        Assert.False(queue.HasPending);
        Assert.Null(queue.WaitHint);
    }

    [Fact]
    public void BrightnessRange_converts_percentages_and_snaps_to_firmware_levels()
    {
        // A maximum of 0 or above 1000 gives no range.
        Assert.Null(BrightnessRange.Ddc(0));
        Assert.Null(BrightnessRange.Ddc(1001));
        var ddc = BrightnessRange.Ddc(255)!;
        // 180 of 255 is 70.6 %, rounded to 71, and 50 % of 255 is 127.5, rounded up to 128.
        // Results are clamped to 100 % and to 255.
        Assert.Equal(71, ddc.ToPercent(180));
        Assert.Equal(100, ddc.ToPercent(300));
        Assert.Equal(128u, ddc.FromPercent(50));
        Assert.Equal(255u, ddc.FromPercent(150));

        // Firmware levels are sorted and deduplicated, and the level above 100 is dropped.
        var wmi = BrightnessRange.Wmi([100, 0, 40, 70, 40, 200]);
        Assert.Equal(new byte[] { 0, 40, 70, 100 }, wmi.Levels);
        // 60 % snaps to the nearest level, 70, which is 10 away against 20 for 40.
        Assert.Equal(70u, wmi.FromPercent(60));
        Assert.Equal(40u, wmi.FromPercent(55));  // a tie keeps the lower level
    }
}
