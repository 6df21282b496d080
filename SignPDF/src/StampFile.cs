/*
 * Stores a stamp template in one file and restores it. Save copies the design and placement rule,
 * then swaps each signature, source and logo picture path for a key and puts that picture's
 * extension and base64 bytes in the Files map. It then writes a plain header followed by the
 * gzip-compressed JSON payload. Load checks that header and the version, writes each embedded
 * picture into the settings folder, and points the design and rule at those new files. Apply then
 * copies the loaded settings into a slot, bounding out-of-range values.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace SignPDF;

// The per-slot settings carried by a stamp file.
public sealed record StampFileSettings(HPosition Position, int MinScalePercent, bool Alone, string DateFormat,
                                       bool ShowPageDates, int BackgroundArgb, PlacementRule Rule, bool DateFromPage,
                                       float WidthMm, int ScalePercent = 100, bool ShowPageDatesAuto = false);

// Stamp templates as one .spstamp file: gzip-compressed JSON carrying the whole design, the text and the
// settings — with the signature and logo pictures embedded, so the file stands alone on another PC.
internal static class StampFile
{
    public const string Extension = ".spstamp";

    // "SIGNPDF-STAMP\n" followed by the GZip stream — instantly distinguishes a stamp from a PDF pick.
    static readonly byte[] Magic = "SIGNPDF-STAMP\n"u8.ToArray();
    /// <summary>
    /// Written into every payload; Load rejects only higher numbers, so files with this or an older
    /// number still open.
    /// </summary>
    const int Version = 1;
    static readonly JsonSerializerOptions Opts = new() { WriteIndented = false };

    sealed record Payload(int Version, string Name, StampDesign Design, string Inner, StampFileSettings Settings,
                          Dictionary<string, string> Files); // key → extension|base64

    // Cut from the owning StampSlot (position, scale, format, background, advanced rules).
    public static StampFileSettings SettingsOf(StampSlot s) =>
        new(s.Position, s.MinScalePercent, s.Alone, s.DateFormat, s.ShowPageDates, s.BackgroundArgb, s.Rule,
            s.DateFromPage, s.WidthMm, s.ScalePercent, s.ShowPageDatesAuto);

    /// <summary>
    /// Values may come from an edited or older file. MinScalePercent is clamped, so 10 becomes 25.
    /// A ScalePercent outside 25–200 is reset to 100 rather than clamped, so 250 becomes 100. A
    /// WidthMm of zero or less keeps the slot's current width, and a null format or rule becomes
    /// empty.
    /// </summary>
    public static void Apply(StampSlot s, StampFileSettings x)
    {
        s.Position = x.Position;
        s.MinScalePercent = Math.Clamp(x.MinScalePercent, 25, 100);
        s.Alone = x.Alone;
        s.DateFormat = x.DateFormat ?? "";
        s.ShowPageDates = x.ShowPageDates;
        s.ShowPageDatesAuto = x.ShowPageDatesAuto;
        s.BackgroundArgb = x.BackgroundArgb;
        s.Rule = x.Rule ?? new();
        s.DateFromPage = x.DateFromPage;
        if (x.WidthMm > 0) s.WidthMm = x.WidthMm;
        s.ScalePercent = x.ScalePercent is >= 25 and <= 200 ? x.ScalePercent : 100; // missing in old files → 100
    }

    public static void Save(string path, string name, StampDesign design, string inner, StampFileSettings settings)
    {
        // The JSON round trip makes copies, so replacing picture paths with keys below leaves the
        // caller's design and rule unchanged.
        var d = JsonSerializer.Deserialize<StampDesign>(JsonSerializer.Serialize(design, Opts), Opts)!;
        var r = JsonSerializer.Deserialize<PlacementRule>(JsonSerializer.Serialize(settings.Rule, Opts), Opts)!;
        var files = new Dictionary<string, string>();
        d.SignaturePath = Embed(files, "signature", d.SignaturePath);
        d.SignatureSourcePath = Embed(files, "signatureSource", d.SignatureSourcePath); // picture to re-zoom
        r.LogoPath = Embed(files, "logo", r.LogoPath);
        // The with expression replaces only Rule, so the saved settings hold the logo key instead
        // of a path.
        var payload = new Payload(Version, name, d, inner, settings with { Rule = r }, files);
        var json = JsonSerializer.SerializeToUtf8Bytes(payload, Opts);
        using var fs = File.Create(path);
        // The header goes out uncompressed before the gzip stream. Because gz is disposed before
        // fs, the compressed data is flushed before the file closes.
        fs.Write(Magic);
        using var gz = new GZipStream(fs, CompressionLevel.SmallestSize);
        gz.Write(json);
    }

    public static (string Name, StampDesign Design, string Inner, StampFileSettings Settings) Load(string path)
    {
        var data = File.ReadAllBytes(path);
        if (data.Length < Magic.Length || !data.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new InvalidDataException(L.T("The file isn't a Sign PDF stamp."));
        // Decompression starts right after the header bytes.
        using var gz = new GZipStream(new MemoryStream(data, Magic.Length, data.Length - Magic.Length),
                                      CompressionMode.Decompress);
        var p = JsonSerializer.Deserialize<Payload>(gz, Opts) ?? throw new InvalidDataException(L.T("The stamp file is damaged."));
        if (p.Version > Version) throw new InvalidDataException(L.T("The stamp was created with a newer version of Sign PDF."));
        p.Design.SignaturePath = Extract(p.Files, "signature", p.Design.SignaturePath, "semnatura");
        p.Design.SignatureSourcePath = Extract(p.Files, "signatureSource", p.Design.SignatureSourcePath, "semnatura_original");
        p.Settings.Rule.LogoPath = Extract(p.Files, "logo", p.Settings.Rule.LogoPath, Path.Combine("logo", "sigla"));
        return (p.Name, p.Design, p.Inner ?? "", p.Settings);
    }

    /// <summary>
    /// Returns the key as a marker in place of the path. An empty or missing file stores nothing
    /// and returns "", so Load later gives "" for that picture.
    /// </summary>
    static string Embed(Dictionary<string, string> files, string key, string file)
    {
        if (string.IsNullOrEmpty(file) || !File.Exists(file)) return "";
        files[key] = Path.GetExtension(file) + "|" + Convert.ToBase64String(File.ReadAllBytes(file));
        return key;
    }

    static string Extract(Dictionary<string, string> files, string key, string marker, string baseName)
    {
        // A file is written only when the stored marker equals this key and an entry exists. Every
        // other case gives "".
        if (marker != key || !files.TryGetValue(key, out var rec)) return "";
        var cut = rec.IndexOf('|');
        // With no extension before the '|' (for example "|AAAA", where cut is 0), the picture is
        // saved as .png. The GUID in the name gives each import its own file, so loading the same
        // stamp twice never overwrites an earlier picture.
        var ext = cut > 0 ? Path.GetExtension(rec[..cut]) : ".png";
        if (ext.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) ext = ".png";
        var path = Path.Combine(AppSettings.Dir, $"{baseName}_import_{Guid.NewGuid():N}{ext}"); // kept with the library
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, Convert.FromBase64String(rec[(cut + 1)..]));
        return path;
    }
}
