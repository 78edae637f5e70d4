namespace VelleDex.Core;

/// <summary>A language translation can read or write: its code, its name and the short name the corner shows.</summary>
public sealed record TranslationLanguage(string Code, string Name, string Short)
{
    public bool IsChinese => Code is "zh-Hans" or "zh-Hant";
}

/// <summary>The languages the translation model is asked to work in.</summary>
public static class TranslationLanguages
{
    private static readonly TranslationLanguage[] Supported =
    [
        new("en", "English", "EN"), new("es", "Spanish", "ES"), new("fr", "French", "FR"), new("de", "German", "DE"),
        new("it", "Italian", "IT"), new("pt", "Portuguese", "PT"), new("nl", "Dutch", "NL"), new("pl", "Polish", "PL"),
        new("ru", "Russian", "RU"), new("uk", "Ukrainian", "UK"), new("tr", "Turkish", "TR"), new("ar", "Arabic", "AR"),
        new("hi", "Hindi", "HI"), new("zh-Hans", "Chinese (Simplified)", "简中"), new("zh-Hant", "Chinese (Traditional)", "繁中"),
        new("ja", "Japanese", "JA"), new("ko", "Korean", "KO"), new("vi", "Vietnamese", "VI"), new("id", "Indonesian", "ID"),
        new("th", "Thai", "TH"),
    ];

    /// <summary>The supported language with this code, ignoring case; null for any other code.</summary>
    public static TranslationLanguage? Find(string? code) =>
        Supported.FirstOrDefault(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase));
}
