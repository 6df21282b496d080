/*
 * Packs a project into one zip archive holding a JSON data entry, an optional copy of the PDF and
 * one stamp file per slot, and reads those pieces back. Save builds the archive in a temporary
 * file beside the target and only then moves it over the target. Each slot is written through
 * StampFile to a temporary file, and that file is then copied into the archive. Read, ExtractPdf,
 * SamePdf and LoadStamp take an archive the caller has already opened, so the caller keeps its
 * lifetime.
 */
using System.IO.Compression;
using System.Text.Json;

namespace SignPDF;

/// <summary>A manually marked area (prepared signature/mark → AP /N).</summary>
public sealed record ProjectMark(
    int Page, int Slot,
    float X, float Y, float W, float H, float AtX, float AtY);

/// <summary>Everything in a project + optional marks and comments.</summary>
public sealed record ProjectData(
    int Version,
    string FileName,
    string? OriginalPath,
    string? OutputPath,
    List<ProjectSlot> Slots,
    List<int> AutoSlots,
    List<ProjectPlace> Places,
    List<int> Manual,
    List<ProjectIssue> Issues,
    DateTime Saved,
    List<ProjectMark>? Marks = null,
    List<PdfComment>? Comments = null);

/// <summary>Sign PDF project file (zip): proiect.json + document.pdf + stamp files.</summary>
internal static class ProjectFile
{
    public const string Extension = ".signpdf";
    public const int Version = 1;
    private const string DataEntry = "proiect.json";
    private const string PdfEntry = "document.pdf";

    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };

    /// <summary>Writes atomically (temp + rename) so a crash in the middle never spoils the saved project.</summary>
    public static void Save(string target, string? pdf, ProjectData data,
        IEnumerable<(ProjectSlot Meta, StampSlot Slot)> slots)
    {
        var tmp = target + ".tmp";
        // One temporary stamp path is reused for every slot; each StampFile.Save overwrites it,
        // and that works because CreateEntryFromFile has copied the previous content into the
        // archive by then.
        var tmpStamp = Path.Combine(Path.GetTempPath(), $"signpdf_{Guid.NewGuid():N}{StampFile.Extension}");
        try
        {
            using (var fs = File.Create(tmp))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
            {
                // With no PDF the archive has no document entry, so ExtractPdf later throws and
                // SamePdf returns false.
                if (pdf != null)
                    zip.CreateEntryFromFile(pdf, PdfEntry, CompressionLevel.Optimal);
                foreach (var (m, s) in slots)
                {
                    StampFile.Save(tmpStamp, s.Name, s.Design, s.InnerText, StampFile.SettingsOf(s));
                    // The entry name is taken from m.File, which is the name LoadStamp expects as
                    // its entry argument.
                    zip.CreateEntryFromFile(tmpStamp, m.File, CompressionLevel.NoCompression);
                }

                using var stream = zip.CreateEntry(DataEntry, CompressionLevel.Optimal).Open();
                JsonSerializer.Serialize(stream, data, Opts);
            }
            // The move happens only after the archive and its file stream are disposed, so the
            // complete archive is what replaces the target.
            File.Move(tmp, target, overwrite: true);
        }
        finally
        {
            // Errors here are swallowed so that an exception from the try block still propagates;
            // after a successful move the temporary file is already gone.
            try { File.Delete(tmp); } catch { }
            try { File.Delete(tmpStamp); } catch { }
        }
    }

    public static ProjectData Read(ZipArchive zip)
    {
        var de = zip.GetEntry(DataEntry)
            ?? throw new InvalidDataException(L.T("The file isn't a Sign PDF project."));
        using var stream = de.Open();
        var data = JsonSerializer.Deserialize<ProjectData>(stream, Opts)
            ?? throw new InvalidDataException(L.T("The project is damaged."));
        // Versions equal to or below the constant load; a file with Version 2 is rejected while
        // the constant is 1.
        if (data.Version > Version)
            throw new InvalidDataException(L.T("The project was created with a newer version of Sign PDF."));
        return data;
    }

    public static void ExtractPdf(ZipArchive zip, string target)
    {
        var pe = zip.GetEntry(PdfEntry)
            ?? throw new InvalidDataException(L.T("The project doesn't contain the document."));
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        pe.ExtractToFile(target, overwrite: true);
    }

    /// <summary>
    /// True if <paramref name="file"/> is byte-for-byte the same as the document inside the project —
    /// i.e. it hasn't changed since the project was saved.
    /// </summary>
    public static bool SamePdf(ZipArchive zip, string file)
    {
        var pe = zip.GetEntry(PdfEntry);
        // Comparing sizes first avoids hashing at all when the uncompressed entry length and the
        // file length differ.
        if (pe == null || !File.Exists(file) || new FileInfo(file).Length != pe.Length) return false;
        using var whole = pe.Open();
        using var loose = File.OpenRead(file);
        return System.Security.Cryptography.SHA256.HashData(whole)
            .AsSpan().SequenceEqual(System.Security.Cryptography.SHA256.HashData(loose));
    }

    public static (string Name, StampDesign Design, string InnerText, StampFileSettings Settings)
        LoadStamp(ZipArchive zip, string entry)
    {
        var se = zip.GetEntry(entry)
            ?? throw new InvalidDataException(L.T("The project is damaged."));
        // A fresh random name for each call keeps concurrent loads apart, and the finally block
        // removes the file even when StampFile.Load throws.
        var tmp = Path.Combine(Path.GetTempPath(), $"signpdf_{Guid.NewGuid():N}{StampFile.Extension}");
        try
        {
            se.ExtractToFile(tmp, overwrite: true);
            return StampFile.Load(tmp);
        }
        finally
        {
            try { File.Delete(tmp); } catch { }
        }
    }
}
