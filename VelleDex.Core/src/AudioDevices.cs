namespace VelleDex.Core;

public static class AudioDevices
{
    /// <summary>The favourites still plugged in, in the order the user put them. Unplugging one never reorders the rest.</summary>
    static List<AudioEndpoint> Order(IReadOnlyList<string> favorites, IReadOnlyList<AudioEndpoint> present) => favorites.Count > 0
        ? favorites.Select(id => present.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase))).OfType<AudioEndpoint>().ToList()
        : present.ToList();

    /// <summary>
    /// The one that comes after <paramref name="current"/>, wrapping around. <see langword="null"/> when nothing would actually change.
    /// </summary>
    /// <remarks>
    /// With no favourites this is every output that is currently present, in the order they are reported, so the list still works the first time it is opened.
    /// If the device the user is on is not in the list at all, they are pushed onto the first one.
    /// </remarks>
    public static AudioEndpoint? Next(IReadOnlyList<string> favorites, IReadOnlyList<AudioEndpoint> present, string current)
    {
        var candidates = Order(favorites, present);
        if (candidates.Count == 0) return null;

        // A current device that is not in the list gives -1, so the step below lands on index 0.
        var i = candidates.FindIndex(p => string.Equals(p.Id, current, StringComparison.OrdinalIgnoreCase));
        var next = candidates[(i + 1) % candidates.Count];
        // With a single candidate that is already current, wrapping returns it again, which is
        // reported as no change.
        return string.Equals(next.Id, current, StringComparison.OrdinalIgnoreCase) ? null : next;
    }
}
