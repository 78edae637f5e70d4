using VelleDex.Core;

namespace VelleDex.Drop;

/// <summary>What arrived from a phone or a LocalSend sender: a text, or a file stored at <see cref="Path"/>.</summary>
public sealed record DropItem(DropItemKind Kind, string? Text, string? Path, string? Name, long Size, string From, DateTimeOffset At)
{
    public static DropItem ForText(string text, string from, DateTimeOffset at) =>
        new(DropItemKind.Text, text, null, null, 0, from, at);

    public static DropItem ForFile(string path, string name, long size, string from, DateTimeOffset at) =>
        new(DropItemKind.File, null, path, name, size, from, at);
}

/// <summary>Whether an incoming drop is taken before any byte of it is read.</summary>
internal static class DropAdmission
{
    /// <summary>The most files one offer may carry.</summary>
    public const int MaxFiles = 1000;

    public static DropRefusal Check(int count, long bytes, long freeBytes) =>
        count < 1 || bytes < 0 ? DropRefusal.Invalid
        : count > MaxFiles ? DropRefusal.TooManyFiles
        : bytes > freeBytes ? DropRefusal.NotEnoughSpace
        : DropRefusal.None;
}
