/*
 * Checks the pure parts of translation: the immutable LiveTranslation and TranslationBook states,
 * building prompts and cleaning replies, and TranslationGate. The gate decides whether a clip is
 * translated and how many reply tokens to allow. Languages are looked up by code in any letter
 * case.
 */
using VelleDex.Core;

namespace VelleDex.Tests.Core;

public class TranslationTests
{
    static readonly TranslationLanguage English = TranslationLanguages.Find("EN")!;
    static readonly TranslationLanguage Simplified = TranslationLanguages.Find("zh-hans")!;
    static readonly TranslationLanguage Traditional = TranslationLanguages.Find("zh-Hant")!;

    [Fact]
    public void LiveTranslation_streams_finishes_fails_and_labels_its_direction()
    {
        // Each step returns a new value, so live still holds its Start state when its Label is
        // read below.
        var live = LiveTranslation.Start("Bonjour", "fr", "zh-Hans");
        Assert.Equal((TranslationStatus.Working, ""), (live.Status, live.Text));
        var streamed = live.Stream("你");
        Assert.Equal("你", streamed.Text);
        Assert.Equal((TranslationStatus.Done, "你好", TranslationQuality.Check),
            (streamed.Finish("你好", TranslationQuality.Check) is var done ? (done.Status, done.Text, done.Quality) : default));
        // Failing after a partial stream keeps the text received so far and records the error.
        var failed = streamed.Fail("timeout");
        Assert.Equal((TranslationStatus.Failed, "你", "timeout"), (failed.Status, failed.Text, failed.Error));

        Assert.Equal("FR → 简中", live.Label);
        // An unknown source code leaves only the arrow and the target.
        Assert.Equal("→ EN", LiveTranslation.Start("x", "klingon", "en").Label);
    }

    [Fact]
    public void TranslationPrompt_builds_the_request_and_cleans_thinking_from_replies()
    {
        // The text is trimmed and placed after the instruction, following a blank line. With a
        // null source, the wording leaves out the source language.
        Assert.Equal("请将以下英语文本翻译为繁体中文，直接输出翻译结果，不要进行任何解释。\n\nHello", TranslationPrompt.Build("  Hello ", English, Traditional));
        Assert.StartsWith("请将以下文本翻译为英语", TranslationPrompt.Build("x", null!, English));
        Assert.Equal("Hola", TranslationPrompt.Clean("<think>hmm</think>\n Hola "));
        // An unclosed think block removes everything after it, leaving an empty reply, and null
        // also gives an empty string.
        Assert.Equal("", TranslationPrompt.Clean("  <think>still thinking"));
        Assert.Equal("Hola", TranslationPrompt.Clean("Hola"));
        Assert.Equal("", TranslationPrompt.Clean(null!));
    }

    [Fact]
    public void TranslationBook_keeps_one_entry_per_clip_and_ignores_unknown_clips()
    {
        var book = TranslationBook.Empty.Start("c1", "en", "fr").Fail("c1", "offline").Start("c2", "en", "de");
        Assert.Equal((TranslationStatus.Failed, "offline"), (book.Get("c1")!.Status, book.Get("c1")!.Error));

        // Starting a clip again replaces its failed entry instead of adding a second one.
        var retried = book.Start("c1", "en", "es").Finish("c1", "Hola", TranslationQuality.Good);
        Assert.Equal(new ClipTranslation("c1", "en", "es", TranslationStatus.Done, "Hola"), retried.Get("c1"));
        // Calls that name an unknown clip, and a Keep that drops nothing, return the very same
        // instance.
        Assert.Same(retried, retried.Finish("gone", "x", TranslationQuality.Good));
        Assert.Same(retried, retried.Fail("gone", "x"));
        Assert.Same(retried, retried.Remove("gone"));
        Assert.Same(retried, retried.Keep(["c1", "c2", "c3"]));

        var kept = retried.Keep(["c2"]);
        Assert.Null(kept.Get("c1"));
        Assert.NotNull(kept.Get("c2"));
        Assert.Null(kept.Remove("c2").Get("c2"));
    }

    [Fact]
    public void TranslationGate_Check_translates_confident_foreign_prose_only()
    {
        // A detection at 0.9 passes, while one at 0.5, or no detection at all, is Unsure. 'sv' is
        // not a supported source.
        Assert.Equal(TranslationSkip.None, TranslationGate.Check("Bonjour tout le monde", new("fr", 0.9), English));
        Assert.Equal(TranslationSkip.AlreadyTarget, TranslationGate.Check("Hello there everyone", new("en", 0.9), English));
        Assert.Equal(TranslationSkip.Unsure, TranslationGate.Check("Bonjour tout le monde", new("fr", 0.5), English));
        Assert.Equal(TranslationSkip.Unsure, TranslationGate.Check("Bonjour tout le monde", null, English));
        Assert.Equal(TranslationSkip.Unsupported, TranslationGate.Check("Hej alla vänner", new("sv", 0.9), English));
        // Code detected as English still reports NotProse, not AlreadyTarget, so the prose check
        // runs first.
        Assert.Equal(TranslationSkip.NotProse, TranslationGate.Check("x = f(a); y = g(b);", new("en", 0.9), English));
        // 600 repeated words go past the automatic length limit.
        Assert.Equal(TranslationSkip.TooLong, TranslationGate.Check(string.Join(' ', Enumerable.Repeat("mot", 600)), new("fr", 0.9), English));
    }

    [Fact]
    public void TranslationGate_Check_between_chinese_scripts_looks_at_the_characters()
    {
        // The script is decided by characters written differently in the two scripts. 你好 is
        // written the same in both, so its script is Unknown.
        Assert.Equal(ChineseScript.Simplified, TranslationGate.Script("这个问题"));
        Assert.Equal(ChineseScript.Traditional, TranslationGate.Script("這個問題"));
        Assert.Equal(ChineseScript.Unknown, TranslationGate.Script("你好"));

        Assert.Equal(TranslationSkip.None, TranslationGate.Check("这个问题", new("zh-Hans", 0.9), Traditional));
        // The characters override the detected tag, so simplified text tagged zh-Hant is still
        // AlreadyTarget for a Simplified target.
        Assert.Equal(TranslationSkip.AlreadyTarget, TranslationGate.Check("这个问题", new("zh-Hant", 0.9), Simplified));
        // Text whose script is Unknown counts as already in the Chinese target.
        Assert.Equal(TranslationSkip.AlreadyTarget, TranslationGate.Check("你好朋友", new("zh-Hans", 0.9), Traditional));
    }

    [Fact]
    public void TranslationGate_prose_rules_manual_limit_and_reply_budget()
    {
        Assert.True(TranslationGate.LooksLikeProse("Paris"));
        // A link inside a sentence counts as prose. A bare link, an email address, a Windows path,
        // a CamelCase identifier and a two-letter word do not.
        Assert.True(TranslationGate.LooksLikeProse("See https://example.com for details"));
        Assert.False(TranslationGate.LooksLikeProse("https://example.com/page"));
        Assert.False(TranslationGate.LooksLikeProse("someone@example.com"));
        Assert.False(TranslationGate.LooksLikeProse(@"C:\Users\me notes"));
        Assert.False(TranslationGate.LooksLikeProse("FrameConstants"));
        Assert.False(TranslationGate.LooksLikeProse("ok"));

        Assert.Equal(TranslationSkip.NotProse, TranslationGate.CheckManual(" 12 + 3 "));
        // The manual limit is inclusive: MaxManualLength characters pass, and one more is TooLong.
        Assert.Equal(TranslationSkip.None, TranslationGate.CheckManual(new string('a', TranslationGate.MaxManualLength)));
        Assert.Equal(TranslationSkip.TooLong, TranslationGate.CheckManual(new string('a', TranslationGate.MaxManualLength + 1)));

        // The reply budget grows with the input length, from a floor of 128 tokens to a cap of
        // 512.
        Assert.Equal(128, TranslationGate.MaxReplyTokens(""));
        Assert.Equal(264, TranslationGate.MaxReplyTokens(new string('a', 100)));
        Assert.Equal(512, TranslationGate.MaxReplyTokens(new string('a', 10_000)));
    }
}
