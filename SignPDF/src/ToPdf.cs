using System.Drawing.Imaging;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace SignPDF;

/// <summary>
/// Converts files to PDF: images (one page per image and frame), plain text, and Word or
/// PowerPoint documents through Office's own automation.
/// </summary>
internal static class ToPdf
{
    // One list of extensions serves both KindOf and the open-file filter, so the two always match.
    static readonly (ToPdfKind Kind, string Name, string[] Exts)[] Kinds =
    [
        (ToPdfKind.Image, "Images", [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff"]),
        (ToPdfKind.Text, "Text files", [".txt"]),
        (ToPdfKind.Word, "Word documents", [".doc", ".docx", ".rtf"]),
        (ToPdfKind.PowerPoint, "PowerPoint presentations", [".ppt", ".pptx"]),
    ];

    static string Pattern(IEnumerable<string> exts) => string.Join(";", exts.Select(e => "*" + e));

    /// <summary>Every convertible file first, then one entry per kind.</summary>
    public static string Filter =>
        L.T("All supported files") + "|" + Pattern(Kinds.SelectMany(k => k.Exts)) + "|"
        + string.Join("|", Kinds.Select(k => L.T(k.Name) + "|" + Pattern(k.Exts)));

    public static ToPdfKind KindOf(string path)
    {
        var ext = Path.GetExtension(path);
        return Kinds.FirstOrDefault(k => k.Exts.Contains(ext, StringComparer.OrdinalIgnoreCase)).Kind;
    }

    /// <summary>A PDF path in <paramref name="dir"/> not yet taken: "name.pdf", then "name (2).pdf" and so on.</summary>
    public static string FreePath(string dir, string baseName)
    {
        var path = Path.Combine(dir, baseName + ".pdf");
        for (var n = 2; File.Exists(path); n++)
            path = Path.Combine(dir, $"{baseName} ({n}).pdf");
        return path;
    }

    /// <summary>One PDF with a page per image and per frame, each page the image's size at its own resolution.</summary>
    public static void Images(List<string> images, string target, CancellationToken ct)
    {
        using var pdf = new PdfDocument();
        foreach (var file in images)
        {
            ct.ThrowIfCancellationRequested();
            using var img = Image.FromFile(file);
            var dim = new FrameDimension(img.FrameDimensionsList[0]);
            var frames = img.GetFrameCount(dim);
            for (var f = 0; f < frames; f++)
            {
                img.SelectActiveFrame(dim, f);
                using var ms = new MemoryStream();
                // A single-frame JPEG goes in as it is; every other frame is handed over as PNG.
                if (frames == 1 && img.RawFormat.Equals(ImageFormat.Jpeg))
                    ms.Write(File.ReadAllBytes(file), 0, (int)new FileInfo(file).Length);
                else
                    img.Save(ms, ImageFormat.Png);
                ms.Position = 0;
                using var x = XImage.FromStream(ms);
                // A missing resolution counts as 96 dpi, the screen's.
                double dx = img.HorizontalResolution > 1 ? img.HorizontalResolution : 96;
                double dy = img.VerticalResolution > 1 ? img.VerticalResolution : 96;
                var page = pdf.AddPage();
                page.Width = XUnit.FromPoint(img.Width * 72 / dx);
                page.Height = XUnit.FromPoint(img.Height * 72 / dy);
                using var g = XGraphics.FromPdfPage(page);
                g.DrawImage(x, 0, 0, page.Width.Point, page.Height.Point);
            }
        }
        pdf.Save(target);
    }

    /// <summary>A text file on A4 pages in a fixed-width font, long lines wrapped.</summary>
    public static void Text(string path, string target)
    {
        PdfFonts.Install();
        const double margin = 50;
        var font = new XFont("Consolas", 10);
        var lh = font.GetHeight();
        var lines = File.ReadAllText(path).Replace("\t", "    ").Replace("\r\n", "\n").Split('\n', '\r', '\f');
        using var pdf = new PdfDocument();
        XGraphics? g = null;
        double y = 0, width = 0, bottom = 0;
        foreach (var raw in lines)
        {
            var rest = raw;
            do
            {
                if (g == null || y + lh > bottom)
                {
                    g?.Dispose();
                    // A new PdfDocument's pages are A4.
                    var page = pdf.AddPage();
                    g = XGraphics.FromPdfPage(page);
                    (y, width, bottom) = (margin, page.Width.Point - 2 * margin, page.Height.Point - margin);
                }
                // As many characters as fit the width go on the line; the rest wraps to the next.
                var n = rest.Length;
                while (n > 1 && g.MeasureString(rest.Substring(0, n), font).Width > width) n--;
                if (n > 0) g.DrawString(rest.Substring(0, n), font, XBrushes.Black, margin, y, XStringFormats.TopLeft);
                y += lh;
                rest = rest.Substring(n);
            } while (rest.Length > 0);
        }
        g?.Dispose();
        pdf.Save(target);
    }

    static readonly Dictionary<ToPdfKind, string> ProgIds = new()
    {
        [ToPdfKind.Word] = "Word.Application",
        [ToPdfKind.PowerPoint] = "PowerPoint.Application",
    };

    /// <summary>The Office application for the kind is registered for automation.</summary>
    public static bool HasOffice(ToPdfKind kind)
    {
        try
        {
            return ProgIds.TryGetValue(kind, out var id) && Type.GetTypeFromProgID(id) != null;
        }
        // A runtime without COM has no registered applications.
        catch (Exception ex) when (ex is NotImplementedException or NotSupportedException or PlatformNotSupportedException)
        {
            return false;
        }
    }

    public static string NoOffice(ToPdfKind kind) => kind == ToPdfKind.PowerPoint
        ? L.T("To convert PowerPoint presentations to PDF, Microsoft PowerPoint must be installed.")
        : L.T("To convert Word documents to PDF, Microsoft Word must be installed.");

    public static Task WordAsync(string path, string target, CancellationToken ct) => Task.Run(() =>
    {
        dynamic app = Activator.CreateInstance(Type.GetTypeFromProgID(ProgIds[ToPdfKind.Word], true)!)!;
        try
        {
            app.Visible = false;
            // wdAlertsNone: no dialog waits for a click nobody can give.
            app.DisplayAlerts = 0;
            // ConfirmConversions off, read-only, not added to the recent files.
            dynamic doc = app.Documents.Open(Path.GetFullPath(path), false, true, false);
            try
            {
                // wdExportFormatPDF
                doc.ExportAsFixedFormat(Path.GetFullPath(target), 17);
            }
            finally
            {
                // wdDoNotSaveChanges
                doc.Close(0);
            }
        }
        finally
        {
            app.Quit(0);
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(app);
        }
    }, ct);

    public static Task PowerPointAsync(string path, string target, CancellationToken ct) => Task.Run(() =>
    {
        dynamic app = Activator.CreateInstance(Type.GetTypeFromProgID(ProgIds[ToPdfKind.PowerPoint], true)!)!;
        try
        {
            // Read-only, untitled, without a window (msoTrue = -1, msoFalse = 0).
            dynamic pres = app.Presentations.Open(Path.GetFullPath(path), -1, 0, 0);
            try
            {
                // ppSaveAsPDF
                pres.SaveAs(Path.GetFullPath(target), 32);
            }
            finally
            {
                pres.Close();
            }
        }
        finally
        {
            app.Quit();
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(app);
        }
    }, ct);
}
