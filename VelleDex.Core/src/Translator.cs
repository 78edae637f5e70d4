using System.Text.RegularExpressions;

namespace VelleDex.Core;

/// <summary>A language ID's guess at what a text is written in: a language code and how sure it is.</summary>
public sealed record LanguageGuess(string Code, double Probability);

/// <summary>
/// Everything that decides, from a clip and where it is pointed, whether to spend a model call on
/// it - and how long to let that call run once decided.
///
/// Kept free of any runtime so it is testable without a model loaded. The bar is uneven on
/// purpose. Translating an instruction into the wrong language is wrong but undoable, so the
/// confidence bar is moderate. Replacing a code snippet with prose is destructive, so the guards
/// on what counts as prose are hard.
/// </summary>
public static partial class TranslationGate
{
    /// <summary>
    /// What an automatic copy is willing to translate without being asked. This is a guess, and a
    /// wrong job is not free: it is a model call spent on a translation nobody wanted. Manual
    /// translation uses <see cref="MaxManualLength"/>.
    /// </summary>
    public const int MaxAutoLength = 2_000;

    /// <summary>
    /// What a deliberate translation is allowed. Auto is a guess and has to stay shorter: it is a
    /// whole model call on every copy, so what it will even consider is what every copy can cost.
    /// </summary>
    public const int MaxManualLength = 6_000;

    /// <summary>
    /// The confidence floor. Anything under this is the language ID naming several languages at
    /// once, and translating under a coin toss is exactly how text gets turned into the wrong thing.
    /// </summary>
    public const double MinConfidence = 0.6;

    /// <summary>
    /// Any character from this set in the text counts once toward the code-symbol ratio checked in
    /// LooksLikeProse.
    /// </summary>
    private const string CodeSymbols = "{}[]();=<>`|\\$*";

    // Characters that are almost only spelt one way, one list per script. A character that is in
    // both lists counts for neither.
    private const string Simplified =
        "们这个说时国会来对为后发过还没么样经现学车书长门问间见东电话让认语读写边点开关买卖钱银专业义务头题实应该";
    /// <summary>
    /// Matched character by character with Simplified, and kept in the same order. Only the
    /// characters unique to one list count toward that list.
    /// </summary>
    private const string Traditional =
        "們這個說時國會來對為後發過還沒麼樣經現學車書長門問間見東電話讓認語讀寫邊點開關買賣錢銀專業義務頭題實應該";

    /// <summary>
    /// Whole-conversation context the translation runs in, in tokens. A window that is too small
    /// shifts itself mid-generation and the answer rewrites the first words it produced while it
    /// is still running, so the window is opened up well beyond what one translation needs.
    /// </summary>
    public const int ContextTokens = 16_384;

    /// <summary>
    /// The answer is at most the text plus a generous allowance, within what is left of the
    /// context.
    /// </summary>
    public static int MaxReplyTokens(string text) =>
        Math.Clamp(text.Length * 2 + 64, 128, Math.Max(512, ContextTokens - text.Length * 2 - 256));

    /// <summary><see cref="TranslationSkip.None"/> means this clip should be translated; anything else is why not.</summary>
    public static TranslationSkip Check(string text, LanguageGuess? guess, TranslationLanguage target)
    {
        // A null or all-whitespace text becomes empty, and LooksLikeProse then rejects it as
        // NotProse.
        string trimmed = (text ?? "").Trim();
        // Checked before length, so a long block of code reports NotProse rather than TooLong.
        if (!LooksLikeProse(trimmed)) return TranslationSkip.NotProse;
        if (trimmed.Length > MaxAutoLength) return TranslationSkip.TooLong;
        // A missing guess is treated the same as a low-confidence one.
        if (guess is null || guess.Probability < MinConfidence) return TranslationSkip.Unsure;

        // The guess has passed the confidence bar, but a language outside the supported list still
        // stops here.
        TranslationLanguage? detected = TranslationLanguages.Find(guess.Code);
        if (detected is null) return TranslationSkip.Unsupported;

        // Both sides are Chinese, so the language codes alone cannot say whether the script needs
        // changing.
        if (detected.IsChinese && target.IsChinese)
            // Decided on the text, not on the language guess: whatever the ID model said, the
            // script of what is actually there is what it already is. Anything that is neither or
            // both is left alone.
            return Script(trimmed) switch
            {
                ChineseScript.Simplified => target.Code == "zh-Hans" ? TranslationSkip.AlreadyTarget : TranslationSkip.None,
                ChineseScript.Traditional => target.Code == "zh-Hant" ? TranslationSkip.AlreadyTarget : TranslationSkip.None,
                _ => TranslationSkip.AlreadyTarget,
            };

        // The detected language and the target are compared only by their codes.
        return detected.Code == target.Code ? TranslationSkip.AlreadyTarget : TranslationSkip.None;
    }

    /// <summary>
    /// The gate for a <i>requested</i> translation, which is not the automatic one.
    ///
    /// Auto copy translates whatever looks foreign and caps at 2,000 because it is a guess and a
    /// guess that fires on a long block of something is a model call spent on text nobody
    /// selected. A requested one is the opposite situation: the user pointed at this exact thing
    /// and asked, so the cost is their choice - the cap is higher, and everything else here is
    /// conditional on a guess that is not made.
    /// </summary>
    public static TranslationSkip CheckManual(string text)
    {
        // There is no prose check and no language guess here. The only rule is that the text
        // contains at least one letter, within MaxManualLength characters.
        string trimmed = (text ?? "").Trim();
        // Symbols, digits or whitespace alone give the model nothing to translate.
        if (trimmed.Count(char.IsLetter) == 0) return TranslationSkip.NotProse;
        // The limit is inclusive: a text of exactly 6,000 characters is still allowed.
        return trimmed.Length <= MaxManualLength ? TranslationSkip.None : TranslationSkip.TooLong;
    }

    /// <summary>
    /// Which script of Chinese these characters are written in, by counting the ones that give it
    /// away. Unknown when both scripts count the same - including when neither is there.
    /// </summary>
    public static ChineseScript Script(string text)
    {
        // A character present in both lists counts for neither script.
        int simplified = text.Count(c => Simplified.Contains(c) && !Traditional.Contains(c));
        int traditional = text.Count(c => Traditional.Contains(c) && !Simplified.Contains(c));
        // A tie, including zero against zero, gives Unknown. Check treats Unknown as already in
        // the target script.
        return simplified == traditional ? ChineseScript.Unknown
            : simplified > traditional ? ChineseScript.Simplified : ChineseScript.Traditional;
    }

    /// <summary>Would a translation have anything sensible to say about this - prose, not code.</summary>
    public static bool LooksLikeProse(string text)
    {
        // Each pattern is anchored to the whole text, so a link or path inside a sentence does not
        // reject it.
        if (text.Length == 0
            || LinkPattern().IsMatch(text)
            || EmailPattern().IsMatch(text)
            || PathPattern().IsMatch(text)) return false;
        // Whitespace is left out, so the ratios below are measured over visible characters only.
        char[] core = [.. text.Where(c => !char.IsWhiteSpace(c))];
        int letters = core.Count(char.IsLetter);
        int dense = core.Count(IsDenseScript);
        // Needs at least 3 letters, or 2 when any dense-script character is present, and letters
        // must be at least half of the visible characters. "ok" fails with 2 letters; 10 visible
        // characters with 4 letters fails too.
        if (letters < (dense > 0 ? 2 : 3) || letters < core.Length * 0.5) return false;
        int codeSymbols = core.Count(c => CodeSymbols.Contains(c));
        // With 20 visible characters the threshold is 1.6, so 2 code symbols already reject the
        // text. A single symbol never does.
        if (codeSymbols >= 2 && codeSymbols >= core.Length * 0.08) return false;

        // Single-word identifiers have no spaces and no cues of their own, so they were the
        // surviving passthrough case: a hex run or a mangled name reached the model, which
        // faithfully produced a confident "translation" instead of replying SKIP - and a
        // confident translation is the expensive failure, since it replaces code with prose.
        // Only for spaceless text: phrasal terms ("El Niño drought") read as prose above.
        if (!text.Any(char.IsWhiteSpace) && dense == 0 && LooksLikeToken(text)) return false;
        return true;
    }

    /// <summary>
    /// Does a spaceless word look minted rather than written.
    ///
    /// Only machine forms: a long run with digits in it, a symbol no word carries (underscores,
    /// at signs, percent, hash, ampersand, exclamation mark), or mixed case past the first letter
    /// (<c>InstrID</c>, <c>FrameConstants</c>). Length alone is not a cue. Known gap: a long
    /// single-case joined word with no machine cue.
    /// </summary>
    private static bool LooksLikeToken(string word)
    {
        // Length counts the whole word. "abc12345" has 8 characters, so it qualifies; "v2" is too
        // short.
        if (word.Length >= 8 && word.Any(char.IsDigit)) return true;
        if (word.Any(c => c is '_' or '@' or '%' or '#' or '&' or '!')) return true;
        // Needs both an uppercase letter after the first character and some lowercase letter.
        // "Paris" and "NASA" pass as words, "iPhone" does not.
        return word.Skip(1).Any(char.IsUpper) && word.Any(char.IsLower);
    }

    /// <summary>
    /// The scripts written without spaces between words. There a short clip can be one word, so
    /// no amount of word-shaping can tell it apart from a token, and the spaceless-word check
    /// does not apply to it.
    /// </summary>
    private static bool IsDenseScript(char c) =>
        c is >= '\u3040' and <= '\u30FF'   // kana
          or >= '\u3400' and <= '\u9FFF'   // han ideographs, incl. Ext.A
          or >= '\uAC00' and <= '\uD7AF'   // hangul syllables
          or >= '\u0E00' and <= '\u0E7F';  // Thai runs unspaced too

    [GeneratedRegex(@"^(\w+://|www\.)\S*$|^\S*://\S*$", RegexOptions.IgnoreCase)] private static partial Regex LinkPattern();
    /// <summary>
    /// One @ with a dot somewhere after it, and no whitespace anywhere.
    /// </summary>
    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")] private static partial Regex EmailPattern();
    /// <summary>
    /// Only the last alternative is anchored at the end. A drive letter or a "\\" prefix rejects
    /// the text even when a sentence follows it.
    /// </summary>
    [GeneratedRegex(@"^([A-Za-z]:[\\/]|\\\\|[/~][^\s]*$)")] private static partial Regex PathPattern();
}
