/*
 * Tests the export and to-PDF paths end to end by handing generated files to PdfExporter, ToPdf
 * and OcrLanguages and reading back what they write. Sample uses PdfSharp to draw a PDF with a
 * bold heading, a line in two styles, a ruled 2×2 table and a picture on each page. ReadBack opens
 * each output with a reader that suits its format and returns its text for substring checks; for
 * Word it also asserts styles, the table and the image, and for pictures it checks the pixel
 * width. Each test instance gets its own temporary folder, made in the field initializer and
 * removed in Dispose.
 */
using System.Drawing.Imaging;
using DocumentFormat.OpenXml.Packaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SignPDF;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace SignPDF.Tests;

public sealed class ExportTests : IDisposable
{
    /// <summary>
    /// The GUID in the name keeps each instance's folder apart from other runs and from folders
    /// left behind.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "signpdf-export-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// The recursive delete also removes the per-page folders that image exports create.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Draws on a white w×h bitmap and returns it as PNG in a new stream that the caller owns.
    /// </summary>
    private static MemoryStream Png(int w, int h, Action<Graphics> draw)
    {
        using var bmp = new Bitmap(w, h);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            draw(g);
        }

        var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        // Rewinding lets readers such as XImage.FromStream start at the PNG header instead of at
        // the end of the data.
        ms.Position = 0;
        return ms;
    }

    // A heading, a paragraph in two styles, a 2×2 ruled table and a picture, on each of `pages` pages.
    private static string Sample(string dir, int pages = 1)
    {
        // The program's font setup runs before any XFont below is created.
        PdfFonts.Install();
        var path = Path.Combine(dir, "sample.pdf");
        using var doc = new PdfDocument();
        for (var i = 0; i < pages; i++)
        {
            using var g = XGraphics.FromPdfPage(doc.AddPage());
            g.DrawString("Quarterly Report", new XFont("Arial", 20, XFontStyleEx.Bold), XBrushes.Black, 72, 80);
            var plain = new XFont("Arial", 11);
            g.DrawString("Plain words then", plain, XBrushes.Black, 72, 120);
            // The italic run starts at x 72 plus the width of "Plain words then " in the same
            // plain font, so the two runs continue one line at the same baseline.
            g.DrawString("red italic words", new XFont("Arial", 11, XFontStyleEx.Italic), XBrushes.Red, 72 + g.MeasureString("Plain words then ", plain).Width, 120);
            // Lines at y 160, 190, 220 and x 72, 222, 372 make a 2×2 grid of 150×30 pt cells; each
            // word drawn below falls inside one cell, for example Alpha at (80,180) in the top
            // left and Delta-4 at (230,210) in the bottom right.
            foreach (var y in new[] { 160, 190, 220 }) g.DrawLine(XPens.Black, 72, y, 372, y);
            foreach (var x in new[] { 72, 222, 372 }) g.DrawLine(XPens.Black, x, 160, x, 220);
            var cell = new XFont("Arial", 10);
            g.DrawString("Alpha", cell, XBrushes.Black, 80, 180);
            g.DrawString("Beta", cell, XBrushes.Black, 230, 180);
            g.DrawString("Gamma", cell, XBrushes.Black, 80, 210);
            g.DrawString("Delta-4", cell, XBrushes.Black, 230, 210);
            // A 100×80 PNG with a blue ellipse, drawn at 100×80 pt under the table.
            using var img = XImage.FromStream(Png(100, 80, g2 => g2.FillEllipse(Brushes.Blue, 10, 10, 80, 60)));
            g.DrawImage(img, 72, 260, 100, 80);
        }

        doc.Save(path);
        return path;
    }

    private static string ReadBack(ExportFormat f, string file)
    {
        switch (f)
        {
            case ExportFormat.Word:
                // Opened read-only; the using block closes the package before the text is
                // returned.
                using (var d = WordprocessingDocument.Open(file, false))
                {
                    var body = d.MainDocumentPart!.Document.Body!;
                    // The runs keep their styles, the table stays a table, the picture comes along.
                    Assert.Contains(body.Descendants<W.Run>(), r => r.InnerText == "Quarterly Report" && r.RunProperties?.Bold != null);
                    // FF0000 is the red of XBrushes.Red written as hex RGB, which is how the run's
                    // colour must be stored.
                    Assert.Contains(body.Descendants<W.Run>(), r => r.InnerText.Contains("italic") && r.RunProperties?.Italic != null && r.RunProperties.Color?.Val == "FF0000");
                    // Exactly one table and one image part: the grid must not split into several
                    // tables, and the picture must not be duplicated.
                    Assert.Single(body.Descendants<W.Table>());
                    Assert.Single(d.MainDocumentPart.ImageParts);
                    return body.InnerText;
                }
            case ExportFormat.Excel:
                using (var d = SpreadsheetDocument.Open(file, false))
                    return string.Join("\n", d.WorkbookPart!.WorksheetParts.Select(p => p.Worksheet.InnerText));
            case ExportFormat.PowerPoint:
                using (var d = PresentationDocument.Open(file, false))
                    return string.Join("\n", d.PresentationPart!.SlideParts.Select(p => p.Slide.InnerText));
            case ExportFormat.Jpg or ExportFormat.Png or ExportFormat.Tiff:
                // An A4 page at 72 dpi is 595 pixels wide.
                using (var img = Image.FromFile(file)) Assert.Equal(595, img.Width);
                return "";
            case ExportFormat.Ps or ExportFormat.Eps:
                // Read as printed: Ghostscript's text device gives the glyphs the fonts draw.
                var gs = new System.Diagnostics.ProcessStartInfo("gs", $"-q -dSAFER -dBATCH -dNOPAUSE -sDEVICE=txtwrite -sOutputFile=- \"{file}\"")
                    { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.UTF8 };
                // -sOutputFile=- sends the txtwrite text to standard output, and ReadToEnd returns
                // only after gs closes it.
                using (var run = System.Diagnostics.Process.Start(gs)!) return run.StandardOutput.ReadToEnd();
            default:
                // Any other format is read back as the file's raw text.
                return File.ReadAllText(file);
        }
    }

    [Fact]
    public async Task EveryFormatCarriesTheHeadingTableAndParagraph()
    {
        var pdf = Sample(_dir);
        // The loop runs over every ExportFormat value, so a member added to the enum is tested
        // without a change here.
        foreach (ExportFormat f in Enum.GetValues(typeof(ExportFormat)))
        {
            // Per-page formats get a folder named after the format, for example "Png"; the rest
            // get a single file "out" + name + extension.
            var target = PdfExporter.PerPage(f) ? Directory.CreateDirectory(Path.Combine(_dir, f.ToString())).FullName : Path.Combine(_dir, "out" + f + PdfExporter.Extension(f));
            if (f == ExportFormat.Jpeg2000)
            {
                // The JPEG 2000 stand-in refuses, and the export says so.
                await Assert.ThrowsAsync<NotSupportedException>(() => PdfExporter.ExportAsync(pdf, f, target, 72, null, default, null, null));
                continue;
            }

            // Assert.Single in the next line requires exactly one file for this one-page sample,
            // including from the per-page formats.
            var files = (await PdfExporter.ExportAsync(pdf, f, target, 72, null, default, null, null)).ToList();
            var text = ReadBack(f, Assert.Single(files));
            // Pictures carry no text to search, so they stop after the width check.
            if (f is ExportFormat.Jpg or ExportFormat.Png or ExportFormat.Tiff) continue;
            foreach (var s in new[] { "Quarterly Report", "Plain words", "red italic words", "Alpha", "Beta", "Gamma", "Delta-4" })
                Assert.True(text.Contains(s), $"{f}: {s}");
        }
    }

    [Fact]
    public void TheOcrLanguageFollowsTheDisplayLanguage()
    {
        // The UI culture is saved and restored in finally so that later tests on this thread keep
        // their own culture.
        var ui = System.Globalization.CultureInfo.CurrentUICulture;
        try
        {
            // zh-CN reaches zh-Hans through zh-CHS; zh-HK is a child of zh-Hant.
            foreach (var (name, tag) in new[] { ("zh-CN", "zh-Hans"), ("zh-HK", "zh-Hant") })
            {
                System.Globalization.CultureInfo.CurrentUICulture = new System.Globalization.CultureInfo(name);
                Assert.Equal(tag, OcrLanguages.Default());
            }
        }
        finally { System.Globalization.CultureInfo.CurrentUICulture = ui; }
    }

    [Fact]
    public async Task ScannedPageExportsItsOcrText()
    {
        // The words exist only as pixels, 1700 px drawn over 595 pt (about 206 ppi), with no text
        // layer, so a text export can find them only through OCR.
        var pdf = Path.Combine(_dir, "scan.pdf");
        using (var doc = new PdfDocument())
        {
            using var g = XGraphics.FromPdfPage(doc.AddPage());
            using var font = new Font(FontFamily.GenericSansSerif, 48);
            using var img = XImage.FromStream(Png(1700, 600, g2 => g2.DrawString("INVOICE NUMBER 4711", font, Brushes.Black, 60, 200)));
            g.DrawImage(img, 0, 0, 595, 210);
            doc.Save(pdf);
        }

        var target = Path.Combine(_dir, "scan.txt");
        await PdfExporter.ExportAsync(pdf, ExportFormat.Text, target, 150, null, default, null, "en-US");
        // Only the first word is required, which leaves room for OCR errors in the rest of the
        // line.
        Assert.Contains("INVOICE", File.ReadAllText(target));
    }

    /// <summary>
    /// Cancels the token on the first progress report, whatever its values.
    /// </summary>
    private sealed class CancelOnReport(CancellationTokenSource cts) : IProgress<(int Step, int Of)>
    {
        public void Report((int Step, int Of) value) => cts.Cancel();
    }

    [Fact]
    public async Task CancellingStopsTheExport()
    {
        // With two pages, work remains after the first report, so the cancellation has something
        // to stop.
        var pdf = Sample(_dir, 2);
        var target = Path.Combine(_dir, "out.docx");
        using var cts = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => PdfExporter.ExportAsync(pdf, ExportFormat.Word, target, 72, new CancelOnReport(cts), cts.Token, null, null));
        // A cancelled export must leave no partial .docx behind.
        Assert.False(File.Exists(target));
    }

    [Fact]
    public void ImagesAndTextConvertToPdfs()
    {
        // A 200×100 PNG, a 300×200 JPEG and a text file whose first line is followed by a blank
        // line and one 400-character line.
        var a = Path.Combine(_dir, "a.png");
        var b = Path.Combine(_dir, "b.jpg");
        File.WriteAllBytes(a, Png(200, 100, _ => { }).ToArray());
        using (var img = Image.FromStream(Png(300, 200, _ => { }))) img.Save(b, ImageFormat.Jpeg);
        var txt = Path.Combine(_dir, "notes.txt");
        File.WriteAllText(txt, "First line of the notes\n\n" + new string('x', 400));
        Assert.Equal([ToPdfKind.Image, ToPdfKind.Image, ToPdfKind.Text], new[] { a, b, txt }.Select(ToPdf.KindOf));

        // Images writes to this free path, which the later FreePath call for "a" has to step past.
        var images = ToPdf.FreePath(_dir, "a");
        ToPdf.Images([a, b], images, default);
        var text = ToPdf.FreePath(_dir, "notes");
        ToPdf.Text(txt, text);

        using (var d = PdfReader.Open(images, PdfDocumentOpenMode.Import))
        using (var first = Image.FromFile(a))
        {
            // One page per image. The page width in points is pixels × 72 / resolution, for
            // example 200 px at 96 ppi gives 150 pt, checked to one decimal place.
            Assert.Equal(2, d.PageCount);
            // A page is its image's size at the image's own resolution.
            Assert.Equal(200 * 72 / first.HorizontalResolution, d.Pages[0].Width.Point, 1);
        }

        // ReadContent must return a value for index 1 of the image PDF.
        Assert.NotNull(PdfRasterizer.ReadContent(images, 1));
        Assert.Contains("First line of the notes", PdfRasterizer.ExtractText(text, 0)!.Value.Text);
        // The next PDF for the same name does not overwrite the first.
        Assert.EndsWith("a (2).pdf", ToPdf.FreePath(_dir, "a"));
    }

    [Fact]
    public void WordFileGetsNoOfficeMessageWithoutOffice()
    {
        // Mono has no COM: Word is never registered here, so the file gets NoOffice's message.
        Assert.Equal(ToPdfKind.Word, ToPdf.KindOf("report.docx"));
        // With no Word found, the NoOffice message must name the missing program.
        Assert.False(ToPdf.HasOffice(ToPdfKind.Word));
        Assert.Contains("Microsoft Word", ToPdf.NoOffice(ToPdfKind.Word));
    }
}
