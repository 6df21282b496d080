using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace SignPDF;

/// <summary>
/// The application's languages and translations.
/// <para>
/// In the source, texts are still written in English and passed through L.T(...);
/// at startup, L.Init(language) chooses the current language, and L.T returns the translation
/// from the embedded catalog (Locales.{language}.json) or the text as written if the language is English.
/// </para>
/// </summary>
public static class L
{
    public static string Language { get; private set; } = "en";
    public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("en-US");

    /// <summary>Supported languages: code, name in that language, culture (for numbers and dates).</summary>
    public static readonly (string Code, string Native, string Culture)[] Languages =
    [
        ("en", "English", "en-US"),
        ("ro", "Română", "ro-RO"),
    ];

    private static Dictionary<string, string>? _catalog;

    public static void Init(string language)
    {
        var lang = Languages.FirstOrDefault(l => l.Code == language);
        // An unknown or null code falls back to English.
        if (lang == default) lang = Languages[0];

        Language = lang.Code;
        Culture = CultureInfo.GetCultureInfo(lang.Culture);
        // A null catalog makes T return its input, so a missing resource behaves like English.
        _catalog = lang.Code == "en" ? null : Load(lang.Code);   // English renders as written
    }

    private static Dictionary<string, string>? Load(string code)
    {
        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"Locales.{code}.json");
            return stream == null ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
        }
        catch
        {
            return null; // no catalog: English renders
        }
    }

    /// <summary>Translates the English text into the current language, with the arguments to be inserted.</summary>
    public static string T(string text, params object[] args)
    {
        var translated = _catalog != null && _catalog.TryGetValue(text, out var t) ? t : text;
        // Without args, braces in the text are returned as written. With args, literal braces must
        // be doubled.
        return args.Length == 0 ? translated : string.Format(Culture, translated, args);
    }

    /// <summary>
    /// Plural. Translations give the plural forms separated by "|" in the catalog:
    /// <c>"{0} agents selected": "{0} agenți selectați|{0} de agenți selectați"</c>.
    /// </summary>
    public static string N(int n, string one, string other, params object[] args)
    {
        var all = new object[args.Length + 1];
        // The count is always {0}, and the caller's args shift to {1} onward.
        all[0] = n;
        Array.Copy(args, 0, all, 1, args.Length);
        // Singular skips the plural split, so a "one" text must not contain "|".
        if (n == 1) return T(one, all);

        // The English fallback has no "|", so it always yields a single form.
        var forms = (_catalog != null && _catalog.TryGetValue(other, out var t) ? t : other).Split('|');
        // In Romanian, numbers with n%100 >= 20, and multiples of 100, take the second form; the rest take the first
        var ro20 = n % 100 >= 20 || (n != 0 && n % 100 == 0);
        var form = forms.Length > 1 && Language == "ro" && ro20 ? forms[1] : forms[0];
        return string.Format(Culture, form, all);
    }

    public static string Pages(int n) => N(n, "{0} page", "{0} pages");
}
