using System.Collections.Immutable;

namespace VelleDex.Core;

/// <summary>
/// The per-clip counterpart of LiveTranslation. It carries the clip id in place of the original
/// text, and the book keys it by that id.
/// </summary>
public sealed record ClipTranslation(
    string ClipId, string Source, string Target, TranslationStatus Status,
    string Text = "", TranslationQuality Quality = TranslationQuality.Good, string Error = "");

/// <summary>
/// Every translation this session has gathered, keyed by the clip it belongs to.
///
/// This is what carries a translation over the gap between "done" and "shown": the user can have
/// long since moved on by the time the text is ready, or the answer can arrive while the panel is
/// showing something else. Keeping the book outside the panel is what lets that answer still be
/// waiting for them when they come back - and what lets an open panel show it live, because the
/// same object is what the pump fills in.
///
/// Keyed by clip rather than held as one "current" entry because a second translation of the same
/// clip is a real thing the user does: wrong direction, try again. The copy has to answer for the
/// row in view, not for whatever was asked last.
/// </summary>
public sealed class TranslationBook
{
    /// <summary>
    /// The starting book. It is immutable, so every change returns a new instance and this one is
    /// never touched.
    /// </summary>
    public static readonly TranslationBook Empty = new(ImmutableDictionary<string, ClipTranslation>.Empty);
    private readonly ImmutableDictionary<string, ClipTranslation> _items;

    private TranslationBook(ImmutableDictionary<string, ClipTranslation> items) => _items = items;

    /// <summary>
    /// Returns null for a clip that was never started or has been removed.
    /// </summary>
    public ClipTranslation? Get(string clipId) => _items.GetValueOrDefault(clipId);

    /// <summary>
    /// Replaces any earlier entry for the clip, whatever its status. A retry in another direction
    /// therefore starts clean and drops the old text and error.
    /// </summary>
    public TranslationBook Start(string clipId, string source, string target) =>
        new(_items.SetItem(clipId, new ClipTranslation(clipId, source, target, TranslationStatus.Working)));

    /// <summary>
    /// An answer for a clip that is no longer in the book, because it was removed or trimmed away,
    /// is dropped: the same book comes back unchanged. Clears any earlier error so a Done entry
    /// never shows one.
    /// </summary>
    public TranslationBook Finish(string clipId, string text, TranslationQuality quality)
    {
        ClipTranslation? t = Get(clipId);
        return t == null ? this
            : new TranslationBook(_items.SetItem(clipId, t with { Status = TranslationStatus.Done, Text = text, Quality = quality, Error = "" }));
    }

    /// <summary>
    /// Like Finish, failing an unknown clip is a no-op. Text is not cleared here.
    /// </summary>
    public TranslationBook Fail(string clipId, string error)
    {
        ClipTranslation? t = Get(clipId);
        return t == null ? this
            : new TranslationBook(_items.SetItem(clipId, t with { Status = TranslationStatus.Failed, Error = error }));
    }

    /// <summary>
    /// Returns the same instance when there is nothing to remove, so callers can compare by
    /// reference to see whether anything changed.
    /// </summary>
    public TranslationBook Remove(string clipId) =>
        _items.ContainsKey(clipId) ? new TranslationBook(_items.Remove(clipId)) : this;

    /// <summary>Drop everything for clips that no longer exist, so trimming history also trims this.</summary>
    public TranslationBook Keep(IEnumerable<string> clipIds)
    {
        // Ids are compared ordinally, as exact strings with no culture or case folding.
        var live = clipIds.ToHashSet(StringComparer.Ordinal);
        // Only rebuilds the dictionary when at least one entry would be dropped. Otherwise the
        // same book comes back.
        return _items.Keys.All(live.Contains)
            ? this
            : new TranslationBook(_items.Where(x => live.Contains(x.Key)).ToImmutableDictionary());
    }
}
