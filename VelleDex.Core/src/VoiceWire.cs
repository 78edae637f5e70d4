using System.Text.Json;

namespace VelleDex.Core;

/// <summary>A hotkey binding as the dictation engine reports it.</summary>
public sealed record VoiceBinding
{
    /// <summary>The action the hotkey triggers.</summary>
    public string Action { get; init; } = "";
    /// <summary>The chord in the form <see cref="VoiceBindingText.Compose"/> stores, such as "ctrl+alt+space".</summary>
    public string Binding { get; init; } = "";
}

/// <summary>One dictation history row.</summary>
public sealed record VoiceHistoryEntry
{
    /// <summary>The row id that <see cref="VoiceHistoryUpdate.Id"/> and <see cref="MeetingResult.HistoryId"/> point at.</summary>
    public long Id { get; init; }
    public string Text { get; init; } = "";
    public bool Saved { get; init; }
}

/// <summary>The JSON settings of the dictation engine's wire.</summary>
public static class VoiceJson
{
    /// <summary>camelCase names, read without regard to case.</summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}
