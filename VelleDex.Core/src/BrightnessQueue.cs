namespace VelleDex.Core;

/// <summary>
/// One brightness write per display at a time, each with the latest value asked for,
/// and each followed by a pause.
/// </summary>
/// <remarks>
/// A later <see cref="Set"/> for a display that is still waiting replaces its value, so only the value the user settled on is written.
/// After <see cref="Done"/> the display is left alone for <see cref="PostWriteDelay"/> before its next write.
/// </remarks>
public sealed class BrightnessQueue(TimeProvider? clock = null)
{
    public static readonly TimeSpan PostWriteDelay = TimeSpan.FromMilliseconds(50);

    readonly TimeProvider _clock = clock ?? TimeProvider.System;
    readonly Dictionary<string, int> _pending = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> _busy = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, DateTimeOffset> _readyAt = new(StringComparer.OrdinalIgnoreCase);
    readonly List<string> _order = [];

    public void Set(string display, int percent)
    {
        // A display already waiting keeps its place in the order and only has its value replaced.
        if (!_pending.ContainsKey(display)) _order.Add(display);
        _pending[display] = Math.Clamp(percent, 0, 100);
    }

    /// <summary>The next display that has something to write and is not still under its pause.</summary>
    public (string Display, int Percent)? Next()
    {
        var now = _clock.GetUtcNow();
        // Iterating a copy, since the matching display is removed from _order inside the loop.
        foreach (var d in _order.ToArray())
        {
            // A busy display is skipped even with a newer value pending; that value waits until
            // Done and the pause after it.
            if (_busy.Contains(d) || (_readyAt.TryGetValue(d, out var at) && at > now)) continue;
            var value = _pending[d];
            _pending.Remove(d);
            _order.Remove(d);
            _busy.Add(d);
            return (d, value);
        }
        return null;
    }

    public void Done(string display)
    {
        _busy.Remove(display);
        // Done must be called for every display Next returned, or that display stays busy and is
        // never written again.
        _readyAt[display] = _clock.GetUtcNow() + PostWriteDelay;
    }

    /// <summary>How long to wait before asking again when nothing was runnable.</summary>
    public TimeSpan? WaitHint => _order.Count == 0
        ? null
        : _order.Where(d => !_busy.Contains(d)).Select(d => _readyAt.TryGetValue(d, out var at) ? at - _clock.GetUtcNow() : TimeSpan.Zero).DefaultIfEmpty(TimeSpan.FromMilliseconds(10)).Min();

    public bool HasPending => _order.Count > 0;
}
