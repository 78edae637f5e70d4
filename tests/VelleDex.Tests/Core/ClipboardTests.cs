/*
 * Checks clip entries and the text history through their public members. For each clip kind it
 * covers how the key, byte count and search match are built, and it covers how the history
 * reorders, caps and trims its list.
 */
using VelleDex.Core;

namespace VelleDex.Tests.Core;

public class ClipboardTests
{
    static readonly DateTimeOffset At = new(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);

    [Fact]
    public void ClipEntry_keys_sizes_and_searches_each_kind()
    {
        // An empty Html and a 1,000,001-character Rtf both come back null. The expected 22 bytes
        // is twice the 11 characters of the text alone.
        var text = ClipEntry.ForText("Hello there", "", new string('x', 1_000_001), At);
        Assert.Equal(ClipKind.Text, text.Kind);
        Assert.Null(text.Html);
        Assert.Null(text.Rtf);
        Assert.Equal("t:Hello there", text.Key);
        Assert.Equal(22, text.Bytes);
        Assert.True(text.Matches("HELLO"));
        Assert.False(text.Matches("bye"));

        var image = ClipEntry.ForImage([1, 2, 3], 2, 1, "abc", At);
        Assert.Equal(("i:abc", 3L), (image.Key, image.Bytes));
        Assert.True(image.Matches("ima"));
        Assert.False(image.Matches("png"));

        // 100 paths go in but only 64 are kept. 'F63' matches the last kept name in any case,
        // while 'd/f1' finds nothing, so the search does not run over the directory part.
        var files = ClipEntry.ForFiles([.. Enumerable.Range(0, 100).Select(i => $"/d/f{i}.txt")], At);
        Assert.Equal(64, files.Files!.Length);
        // Keys ignore both the order of the paths and their letter case.
        Assert.Equal(ClipEntry.ForFiles(["/b/two", "/a/One"], At).Key, ClipEntry.ForFiles(["/A/ONE", "/b/two"], At).Key);
        Assert.True(files.Matches("F63"));
        Assert.False(files.Matches("d/f1"));
        Assert.True(files.Matches(""));
        // Two entries with equal content and the same time still get different ids.
        Assert.NotEqual(text.Id, ClipEntry.ForText("Hello there", null, null, At).Id);
    }

    [Fact]
    public void ClipboardHistory_moves_repeats_to_the_top_and_keeps_the_newest()
    {
        var history = new ClipboardHistory();
        Assert.False(history.Add("  "));
        Assert.False(history.Add(new string('x', ClipboardHistory.MaxLength + 1)));
        history.Add("a");
        history.Add("b");
        // Re-adding an existing entry returns true and moves it to the top, while 'A' is kept
        // apart from 'a'.
        Assert.True(history.Add("a"));
        history.Add("A");
        Assert.Equal(["A", "a", "b"], history.Items);

        // Capacity more adds push out the oldest entries. Since the last one added is n{Capacity -
        // 1} and the top is n24, Capacity is 25.
        for (var i = 0; i < ClipboardHistory.Capacity; i++) history.Add($"n{i}");
        Assert.Equal(ClipboardHistory.Capacity, history.Items.Count);
        Assert.Equal("n24", history.Items[0]);
        Assert.DoesNotContain("b", history.Items);
        history.Remove("n24");
        Assert.Equal("n23", history.Items[0]);
        history.Clear();
        Assert.Empty(history.Items);
    }
}
