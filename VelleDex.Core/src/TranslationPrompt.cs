/*
 * Builds a Chinese translation prompt for selected text and strips a reasoning model's think block
 * from its reply. Clean returns empty while a think block is still unclosed.
 */
namespace VelleDex.Core;

/// <summary>选区翻译：构造提示词，并归一化模型回复。</summary>
public static class TranslationPrompt
{
    public static string Build(string text, TranslationLanguage source, TranslationLanguage target)
    {
        // A null source drops the language name from the prompt.
        var sourceWord = source is null ? "文本" : $"{ModelLanguage(source)}文本";
        return $"请将以下{sourceWord}翻译为{ModelLanguage(target)}，直接输出翻译结果，不要进行任何解释。\n\n{text.Trim()}";
    }

    /// <summary>
    /// Unlisted codes fall back to language.Name.
    /// </summary>
    private static string ModelLanguage(TranslationLanguage language) => language.Code switch
    {
        "en" => "英语", "es" => "西班牙语", "fr" => "法语", "de" => "德语", "it" => "意大利语",
        "pt" => "葡萄牙语", "nl" => "荷兰语", "pl" => "波兰语", "ru" => "俄语", "uk" => "乌克兰语",
        "tr" => "土耳其语", "ar" => "阿拉伯语", "hi" => "印地语", "zh-Hans" => "简体中文", "zh-Hant" => "繁体中文",
        "ja" => "日语", "ko" => "韩语", "vi" => "越南语", "id" => "印尼语", "th" => "泰语",
        _ => language.Name,
    };

    /// <summary>去掉思考模型的 &lt;think&gt; 标签/块，只保留最终译文。</summary>
    public static string Clean(string reply)
    {
        var text = reply ?? "";
        // Text after the first closing tag is kept: "<think>x</think> Hola " gives "Hola".
        var end = text.IndexOf("</think>", StringComparison.Ordinal);
        if (end >= 0)
        {
            text = text[(end + "</think>".Length)..];
        }
        else if (text.TrimStart().StartsWith("<think>", StringComparison.Ordinal))
        {
            // 思考块还没闭合（流式中途）：先不返回，等闭合
            return "";
        }
        // Replies without tags are only trimmed.
        return text.Trim();
    }
}
