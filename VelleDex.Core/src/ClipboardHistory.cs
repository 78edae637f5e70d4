namespace VelleDex.Core;

/// <summary>
/// A small most-recent text history for clipboard utilities. Copying matching text again only moves it to the top.
/// </summary>
public sealed class ClipboardHistory
{
    public const int Capacity = 25;
    public const int MaxLength = 100_000;

    readonly List<string> _items = [];
    public IReadOnlyList<string> Items => _items;

    public bool Add(string text)
    {
        // Blank text and text over MaxLength are rejected, and false reports that the history did
        // not change.
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaxLength) return false;
        // Matching is ordinal and case-sensitive, so text differing only in case is kept as a
        // separate entry.
        _items.Remove(text);
        _items.Insert(0, text);
        // Each Add inserts one item, so removing the oldest one keeps the history at Capacity.
        if (_items.Count > Capacity) _items.RemoveAt(_items.Count - 1);
        return true;
    }

    public void Remove(string text) => _items.Remove(text);
    public void Clear() => _items.Clear();
}
