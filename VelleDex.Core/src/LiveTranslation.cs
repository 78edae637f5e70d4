namespace VelleDex.Core;

/// <summary>
/// Everything the island shows about one selection translation: the text it came from, the
/// direction asked, and - while it is showing - what the model has answered so far.
///
/// A copy is a complete event: it arrives whole, so it needs no state to carry along. A
/// translation is not - it types its answer out over seconds and can end in a failure - so it
/// becomes an object of the same kind as <see cref="AiTool.Result"/>: one thing the panel reads
/// to know what to show, rather than four booleans that can disagree.
///
/// Nothing here is a command and nothing knows how it is drawn. The island draws one value; the
/// pump that turns a stream of tokens into these replaces it.
/// </summary>
public sealed record LiveTranslation(
    string Original,
    string Source,
    string Target,
    TranslationStatus Status,
    string Text = "",
    TranslationQuality Quality = TranslationQuality.Good,
    string Error = "")
{
    /// <summary>
    /// The shortcut that starts one on what is highlighted, anywhere. A sentence or a paragraph of
    /// selection, said right now - not the clipboard, which is for text that has to travel.
    /// </summary>
    public const string ShortcutAction = "TranslateSelection";
    /// <summary>
    /// Paired with ShortcutAction. This is only the key combination used when none has been chosen.
    /// </summary>
    public const string DefaultShortcut = "Ctrl+Alt+T";

    /// <summary>
    /// Starts with no text and no error, so the panel shows Working until the pump streams the
    /// first piece.
    /// </summary>
    public static LiveTranslation Start(string original, string source, string target) =>
        new(original, source, target, TranslationStatus.Working);

    /// <summary>One more piece of the answer. <paramref name="textSoFar"/> is everything streamed so far.</summary>
    public LiveTranslation Stream(string textSoFar) => this with { Text = textSoFar };

    /// <summary>
    /// Quality is set only here. Before the translation is done it stays at the default of Good.
    /// </summary>
    public LiveTranslation Finish(string text, TranslationQuality quality) =>
        this with { Status = TranslationStatus.Done, Text = text, Quality = quality };

    /// <summary>
    /// Keeps whatever text was already streamed, so a failure can still show the partial answer
    /// next to the error.
    /// </summary>
    public LiveTranslation Fail(string error) => this with { Status = TranslationStatus.Failed, Error = error };

    /// <summary>
    /// The direction as the corner shows it: the source's short name, an arrow, the target's.
    /// A source that is not known leaves only the arrow in front of the target.
    /// </summary>
    public string Label
    {
        get
        {
            // Find returns null for an unknown code. Short is then never read, and the source part
            // of the label is left out.
            string? from = TranslationLanguages.Find(Source)?.Short;
            // An unknown target adds nothing after the arrow, because concatenating null gives an
            // empty string. An unknown source gives "→ " followed by the target's short name.
            return (from == null ? "→ " : from + " → ") + TranslationLanguages.Find(Target)?.Short;
        }
    }
}
