using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;

namespace SignPDF;

// Tesseract language data for scan OCR, in the layout the engine reads: `fast` and `best` subfolders of
// `<code>.traineddata`. The catalogue and the files come from the vendor's download site.
internal static class OcrData
{
    static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    static readonly string[] Modes = ["fast", "best"];
    static string Site => CloudConfig.DownloadBase + "/tessdata";

    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sign PDF", "tessdata");

    public sealed record Language(string Code, string Name, long FastSize, long BestSize, bool Installed);
    sealed record Entry(string Code, long FastSize, long BestSize);

    public static void Prepare()
    {
        foreach (var mode in Modes) Directory.CreateDirectory(Path.Combine(Folder, mode));
    }

    // A language counts once both of its models are there, so either mode can read it.
    public static bool IsInstalled(string code) =>
        Modes.All(m => File.Exists(Path.Combine(Folder, m, code + ".traineddata")));

    // Tesseract codes are ISO 639-2 language codes, some with a script after '_'.
    public static string NameOf(string code)
    {
        var lang = code.Split('_')[0];
        var culture = CultureInfo.GetCultures(CultureTypes.NeutralCultures)
            .FirstOrDefault(c => c.ThreeLetterISOLanguageName == lang);
        return culture is null ? code : L.T(culture.EnglishName) + (lang.Length < code.Length ? $" ({code.Substring(lang.Length + 1)})" : "");
    }

    public static async Task<IEnumerable<Language>> ListAsync(CancellationToken ct)
    {
        var entries = await Http.GetFromJsonAsync<List<Entry>>(Site + "/index.json",
            new JsonSerializerOptions(JsonSerializerDefaults.Web), ct) ?? [];
        return entries.Select(e => new Language(e.Code, NameOf(e.Code), e.FastSize, e.BestSize, IsInstalled(e.Code)))
            .OrderBy(l => l.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    // Both models of each language; each file lands as `.part` and is moved into place once whole.
    public static async Task DownloadAsync(string[] codes, long totalBytes, Action<long, long> progress, CancellationToken ct)
    {
        Prepare();
        var all = totalBytes > 0 ? totalBytes
            : (await ListAsync(ct)).Where(l => codes.Contains(l.Code)).Sum(l => l.FastSize + l.BestSize);
        var done = 0L;
        var buffer = new byte[81920];
        foreach (var code in codes)
        foreach (var mode in Modes)
        {
            var target = Path.Combine(Folder, mode, code + ".traineddata");
            var part = target + ".part";
            using (var res = await Http.GetAsync($"{Site}/{mode}/{Uri.EscapeDataString(code)}.traineddata",
                       HttpCompletionOption.ResponseHeadersRead, ct))
            {
                res.EnsureSuccessStatusCode();
                using var from = await res.Content.ReadAsStreamAsync();
                using var to = File.Create(part);
                int n;
                while ((n = await from.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                {
                    await to.WriteAsync(buffer, 0, n, ct);
                    done += n;
                    progress(done, Math.Max(all, done));
                }
            }
            File.Delete(target);
            File.Move(part, target);
        }
    }
}
