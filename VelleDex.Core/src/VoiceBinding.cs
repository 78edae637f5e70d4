/*
 * Converts key bindings between a stored form and readable labels, and builds request frames for
 * the dictation engine's command socket. The stored form is lowercase tokens joined by '+', built
 * by Compose with modifiers first and the key last. Display splits that string back into tokens
 * and passes each one through Part, which adds side prefixes, applies the name table and
 * capitalizes. Request wraps a method call in a small JSON envelope.
 */
namespace VelleDex.Core;

/// <summary>The shared conjugator: <c>Compose</c> is what the picker sends,
/// <c>Display</c> turns the stored form into what people read.</summary>
public static class VoiceBindingText
{
    /// <summary>
    /// Lookup ignores case, so "CTRL" and "ctrl" both give "Ctrl", and both "super" (which Compose
    /// writes) and "win" show as "Win".
    /// </summary>
    private static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ctrl"] = "Ctrl", ["alt"] = "Alt", ["shift"] = "Shift", ["super"] = "Win", ["win"] = "Win", ["fn"] = "Fn",
        ["space"] = "Space", ["escape"] = "Esc", ["return"] = "Enter", ["enter"] = "Enter", ["delete"] = "Backspace",
        ["forwarddelete"] = "Delete", ["pageup"] = "Page Up", ["pagedown"] = "Page Down", ["capslock"] = "Caps Lock",
        ["mouseleft"] = "Left Click", ["mouseright"] = "Right Click", ["mousemiddle"] = "Middle Click",
        ["mousex1"] = "Mouse X1", ["mousex2"] = "Mouse X2", ["leftarrow"] = "Left", ["rightarrow"] = "Right",
        ["uparrow"] = "Up", ["downarrow"] = "Down",
    };

    /// <summary>
    /// Modifiers always come in ctrl, alt, shift, super order and the key is appended as given,
    /// e.g. Compose(true, false, true, false, "k") yields "ctrl+shift+k".
    /// </summary>
    public static string Compose(bool ctrl, bool alt, bool shift, bool win, string key)
    {
        var parts = new List<string>(5);
        if (ctrl) parts.Add("ctrl");
        if (alt) parts.Add("alt");
        if (shift) parts.Add("shift");
        if (win) parts.Add("super");
        parts.Add(key);
        return string.Join("+", parts);
    }

    public static string Display(string binding)
    {
        // Tokens are trimmed and empty ones dropped, so "ctrl++ k" displays as "Ctrl+K".
        if (string.IsNullOrWhiteSpace(binding)) return "Not set";
        return string.Join("+", binding.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(Part));
    }

    private static string Part(string token)
    {
        // A "_left" or "_right" suffix in any case is stripped and becomes a prefix, with the
        // remainder handled recursively, so "shift_left" becomes "Left Shift".
        foreach (var suffix in new[] { "_left", "_right" })
            if (token.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return (suffix == "_left" ? "Left " : "Right ") + Part(token[..^suffix.Length]);
        if (Names.TryGetValue(token, out var name)) return name;
        // Tokens not in the table get their first letter uppercased, e.g. "f5" gives "F5" and "k"
        // gives "K".
        return token.Length > 1 ? char.ToUpperInvariant(token[0]) + token[1..] : token.ToUpperInvariant();
    }
}

/// <summary>The wire format for the dictation engine's command socket.</summary>
public static class VoiceProtocol
{
    /// <summary>The command socket sits next to the event stream.</summary>
    public static string CommandPipe(string eventPipe) => eventPipe + "-cmd";

    /// <summary>
    /// A null parameters value is replaced by an empty object, so the "p" key is always present,
    /// e.g. {"id":1,"m":"start","p":{}}.
    /// </summary>
    public static string Request(long id, string method, object? parameters)
        => System.Text.Json.JsonSerializer.Serialize(new Envelope(id, method, parameters ?? new { }), VoiceJson.Options);

    private sealed record Envelope(
        [property: System.Text.Json.Serialization.JsonPropertyName("id")] long Id,
        [property: System.Text.Json.Serialization.JsonPropertyName("m")] string Method,
        [property: System.Text.Json.Serialization.JsonPropertyName("p")] object Parameters);
}
