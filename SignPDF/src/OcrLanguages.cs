using System.Globalization;

namespace SignPDF;

/// <summary>An OCR language and the writing system whose model reads it.</summary>
public sealed record OcrLanguage(string Tag, string Name, OcrScript Script)
{
    /// <summary>1 when the app's own Latin model reads it, 2 when its script loads a model of its own.</summary>
    public int Tier => Script == OcrScript.Latin ? 1 : 2;
}

/// <summary>
///     OCR languages the app offers, each with its display name and the writing
///     system whose recognition model reads it.
/// </summary>
public static class OcrLanguages
{
    /// <summary>
    /// Tags are unique and matched case-insensitively by Find; the script chosen here decides which
    /// recognition model reads the page, so a wrong script gives wrong letters, not an error.
    /// </summary>
    public static readonly IReadOnlyList<OcrLanguage> All = new List<OcrLanguage>
    {
        new("eu", L.T("Basque"), OcrScript.Latin),
        new("bg", L.T("Bulgarian"), OcrScript.Cyrillic),
        new("ca", L.T("Catalan"), OcrScript.Latin),
        new("cs", L.T("Czech"), OcrScript.Latin),
        new("zh-Hans", L.T("Chinese (Simplified)"), OcrScript.Chinese),
        new("zh-Hant", L.T("Chinese (Traditional)"), OcrScript.Chinese),
        new("ko", L.T("Korean"), OcrScript.Korean),
        new("hr", L.T("Croatian"), OcrScript.Latin),
        new("da", L.T("Danish"), OcrScript.Latin),
        new("en-US", L.T("English (United States)"), OcrScript.Latin),
        new("en-GB", L.T("English (United Kingdom)"), OcrScript.Latin),
        new("et", L.T("Estonian"), OcrScript.Latin),
        new("fi", L.T("Finnish"), OcrScript.Latin),
        new("fr", L.T("French"), OcrScript.Latin),
        new("gl", L.T("Galician"), OcrScript.Latin),
        new("de", L.T("German"), OcrScript.Latin),
        new("de-CH", L.T("German (Switzerland)"), OcrScript.Latin),
        new("el", L.T("Greek"), OcrScript.Greek),
        new("it", L.T("Italian"), OcrScript.Latin),
        new("ja", L.T("Japanese"), OcrScript.Chinese),
        new("lv", L.T("Latvian"), OcrScript.Latin),
        new("lt", L.T("Lithuanian"), OcrScript.Latin),
        new("mk", L.T("Macedonian"), OcrScript.Cyrillic),
        new("hu", L.T("Hungarian"), OcrScript.Latin),
        new("mt", L.T("Maltese"), OcrScript.Latin),
        new("nb", L.T("Norwegian (Bokmål)"), OcrScript.Latin),
        new("nn", L.T("Norwegian (Nynorsk)"), OcrScript.Latin),
        new("oc", L.T("Occitan"), OcrScript.Latin),
        new("nl", L.T("Dutch"), OcrScript.Latin),
        new("pl", L.T("Polish"), OcrScript.Latin),
        new("pt-PT", L.T("Portuguese"), OcrScript.Latin),
        new("pt-BR", L.T("Portuguese (Brazil)"), OcrScript.Latin),
        new("ro", L.T("Romanian"), OcrScript.Latin),
        new("ru", L.T("Russian"), OcrScript.Cyrillic),
        new("sr-Cyrl", L.T("Serbian (Cyrillic)"), OcrScript.Cyrillic),
        new("sr-Latn", L.T("Serbian (Latin)"), OcrScript.Latin),
        new("sk", L.T("Slovak"), OcrScript.Latin),
        new("sl", L.T("Slovenian"), OcrScript.Latin),
        new("es", L.T("Spanish"), OcrScript.Latin),
        new("sv", L.T("Swedish"), OcrScript.Latin),
        new("tr", L.T("Turkish"), OcrScript.Latin),
        new("uk", L.T("Ukrainian"), OcrScript.Cyrillic)
    };

    /// <summary>
    /// Null or empty tags return null. Otherwise the match is exact apart from case, so "fr-FR"
    /// does not match "fr" here.
    /// </summary>
    public static OcrLanguage Find(string tag)
    {
        return string.IsNullOrEmpty(tag)
            ? null
            : All.FirstOrDefault(l => string.Equals(l.Tag, tag, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    ///     The language for this machine's display language, falling back to
    ///     English (United States). "fr-FR" finds French, etc.
    /// </summary>
    public static string Default()
    {
        // The UI culture follows the display language, which can differ from the formatting
        // culture.
        var culture = CultureInfo.CurrentUICulture;
        // Tries the full name first ("de-CH" keeps Swiss German), then its parent and the parent's
        // parent ("zh-CN" goes through zh-CHS to zh-Hans, "zh-HK" to zh-Hant), then the two-letter
        // code ("fr-FR" gives "fr"), then "en-US". The final lookup is on a tag in the list, so the
        // null-forgiving operator holds while "en-US" stays in All.
        return (Find(culture.Name) ?? Find(culture.Parent.Name) ?? Find(culture.Parent.Parent.Name)
                ?? Find(culture.TwoLetterISOLanguageName) ?? Find("en-US"))!.Tag;
    }
}
