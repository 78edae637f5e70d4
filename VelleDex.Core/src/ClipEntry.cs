using System;
using System.IO;
using System.Linq;

namespace VelleDex.Core;

/// <summary>
/// One clipboard item. Immutable: changes produce modified copies.
/// HTML and RTF payloads are bounded (see <see cref="Bound"/>); images keep their
/// PNG bytes in <see cref="Png"/> and a hash in <see cref="Fingerprint"/>.
/// </summary>
public sealed record ClipEntry(
    string Id,
    ClipKind Kind,
    DateTimeOffset CopiedUtc,
    bool Pinned,
    string? Text,
    string? Html,
    string? Rtf,
    byte[]? Png,
    int Width,
    int Height,
    string? Fingerprint,
    string[]? Files)
{
    // Keep one clip from single-handedly blowing the store budget; formats
    // beyond these cut points are dropped rather than truncated mid-tag.
    const int MaxTextChars = 1_000_000;

    /// <summary>
    /// Text itself is not bounded here; only HTML and RTF pass through Bound.
    /// </summary>
    public static ClipEntry ForText(string text, string? html, string? rtf, DateTimeOffset at)
        => new(NewId(), ClipKind.Text, at, false, text, Bound(html), Bound(rtf), null, 0, 0, null, null);

    public static ClipEntry ForImage(byte[] png, int width, int height, string fingerprint, DateTimeOffset at)
        => new(NewId(), ClipKind.Image, at, false, null, null, null, png, width, height, fingerprint, null);

    /// <summary>
    /// Only the first 64 paths are kept, so a 100-file copy stores 64 and its Key covers those 64.
    /// </summary>
    public static ClipEntry ForFiles(string[] paths, DateTimeOffset at)
        => new(NewId(), ClipKind.Files, at, false, null, null, null, null, 0, 0, null, paths.Take(64).ToArray());

    /// <summary>Rough retained size in bytes.</summary>
    public long Bytes
        => 2L * ((Text?.Length ?? 0) + (Html?.Length ?? 0) + (Rtf?.Length ?? 0) + (Files?.Sum(f => f.Length) ?? 0)) + (Png?.Length ?? 0);

    /// <summary>Identity key: two clips with equal keys hold the same content.</summary>
    public string Key => Kind switch
    {
        ClipKind.Text => "t:" + Text,
        ClipKind.Image => "i:" + Fingerprint,
        ClipKind.Files => "f:" + string.Join('\n', (Files ?? []).Select(f => f.ToUpperInvariant()).OrderBy(f => f, StringComparer.Ordinal)),
        _ => "?",
    };

    /// <summary>
    /// An empty or null query matches every clip; images match only substrings of "image", such as
    /// "ima".
    /// </summary>
    public bool Matches(string query)
    {
        if (string.IsNullOrEmpty(query)) return true;
        // Text and Files are assumed non-null for their kinds, as the factories set them.
        return Kind switch
        {
            ClipKind.Text => Text!.Contains(query, StringComparison.CurrentCultureIgnoreCase),
            ClipKind.Files => Files!.Any(f => Path.GetFileName(f).Contains(query, StringComparison.CurrentCultureIgnoreCase)),
            ClipKind.Image => "image".Contains(query, StringComparison.CurrentCultureIgnoreCase),
            _ => false,
        };
    }

    /// <summary>
    /// Twelve hex chars of a fresh GUID: short for display, unique only in practice, not by
    /// construction.
    /// </summary>
    static string NewId() => Guid.NewGuid().ToString("N")[..12];
    /// <summary>
    /// Keeps the format only when it is non-empty and at most MaxTextChars long; an empty, null or
    /// oversized format becomes null, so a 1,000,001-char HTML payload is dropped whole.
    /// </summary>
    static string? Bound(string? format) => format is { Length: > 0 and var n } && n <= MaxTextChars ? format : null;
}
