/*
 * Immutable records describing a voice-history change with optional details, and an audio device
 * with its default status.
 */
namespace VelleDex.Core;

public sealed record VoiceHistoryUpdate
{
    public required string Action { get; init; } = "";
    public VoiceHistoryEntry? Entry { get; init; }
    public long? Id { get; init; }
    public bool? Saved { get; init; }
}

public sealed record AudioDevice
{
    public string Index { get; init; } = "";
    /// <summary>
    /// Marked required despite the empty default, so every initializer must set Name while Index
    /// may be left out.
    /// </summary>
    public required string Name { get; init; } = "";
    public bool IsDefault { get; init; }
}
