/*
 * Exercises the PDF engines on small PDFs the tests write themselves, and checks what the engines
 * report against ranges worked out from where the content was drawn. Pdf assembles a PDF as text:
 * a catalog, a page tree, a Helvetica font, and a stream object plus a page object for each
 * content string, then an xref table of byte offsets and a trailer. Save writes the bytes to a
 * uniquely named temp file and returns its path. Text gives one line of content-stream text, and
 * the tests join such lines into a page.
 */
using System.Drawing.Drawing2D;
using System.Text;
using PdfSharp.Drawing;
using SignPDF;

namespace SignPDF.Tests;

/// <summary>The PDF engines on PDFs the tests write: render, text, dates, OCR, free space, stamps, logos.</summary>
public class EngineTests
{
    /// <summary>
    /// The geometry given to PageReader for the upright Letter pages that Pdf writes; the third
    /// value is the rotation, as ReadPages reports 90 for a turned page.
    /// </summary>
    static readonly PageGeom Letter = new(612, 792, 0);

    /// <summary>A US Letter PDF, one page per content stream, with Helvetica as /F1.</summary>
    internal static string Pdf(int rotate, params string[] pages)
    {
        // Object numbers are the list index plus one, so the catalog is 1, the page tree 2 and the
        // font 3, matching the references. Slot 1 stays empty until the kids are known.
        var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
        var kids = new List<string>();
        foreach (var c in pages)
        {
            // The length counts characters, which equals bytes only because the whole file is
            // encoded as ASCII at the end.
            objs.Add($"<< /Length {c.Length} >>\nstream\n{c}\nendstream");
            // After the stream is added, objs.Count is the stream's object number, so Contents
            // points at it. After the page is added, objs.Count is the page's number: for the
            // first page, the stream is 4 and the page is 5.
            objs.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Rotate {rotate} /Resources << /Font << /F1 3 0 R >> >> /Contents {objs.Count} 0 R >>");
            kids.Add($"{objs.Count} 0 R");
        }
        // Filled last, because the kids list and the count exist only after every page has been
        // added.
        objs[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids)}] /Count {pages.Length} >>";
        var sb = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        // Each offset is taken before its object is appended, and it is a byte offset because
        // ASCII gives one byte per character.
        for (int i = 0; i < objs.Count; i++) { offsets.Add(sb.Length); sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n"); }
        int xref = sb.Length;
        // The count includes the free object 0, and each entry is exactly 20 bytes, including the
        // space before the newline.
        sb.Append($"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) sb.Append($"{o:D10} 00000 n \n");
        // startxref must hold the byte position where the xref table begins, which was recorded
        // just before it was written.
        sb.Append($"trailer\n<< /Size {objs.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Save(Encoding.ASCII.GetBytes(sb.ToString()));
    }

    internal static string Save(byte[] data, string ext = ".pdf")
    {
        // A fresh name per call keeps tests that run in parallel from writing over each other's
        // files.
        string path = Path.Combine(Path.GetTempPath(), "signpdf-test-" + Guid.NewGuid().ToString("N") + ext);
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>Text in PDF user space (origin bottom left).</summary>
    internal static string Text(float x, float y, float size, string s) => FormattableString.Invariant($"BT /F1 {size} Tf {x} {y} Td ({s}) Tj ET\n");

    [Fact]
    public async Task RendersAPageAndReadsItsTextWithBoxes()
    {
        var path = Pdf(0, Text(72, 700, 12, "Inspection report"));
        // Rendering 612 px wide for a 612 pt page gives one pixel per point, so the pixel checks
        // below use point coordinates directly.
        using var bmp = await PdfRasterizer.RenderAsync(path, 0, 612);
        Assert.Equal((612, 792), (bmp.Width, bmp.Height));
        // Ink stands where the text is (top-left origin: the baseline at 792 - 700).
        Assert.Contains(Enumerable.Range(72, 100), x => bmp.GetPixel(x, 88).R < 128);
        // A spot far from the text stays white.
        Assert.True(bmp.GetPixel(300, 400).R > 250);

        var (text, boxes) = PdfRasterizer.ExtractText(path, 0)!.Value;
        Assert.StartsWith("Inspection report", text);
        // One box per character of the extracted text.
        Assert.Equal(text.Length, boxes.Length);
        // Left near x 72, and bottom near the baseline at 792 - 700 = 92 from the top.
        Assert.InRange(boxes[0].Left, 71, 74);
        Assert.InRange(boxes[0].Bottom, 89, 94);
        // The page's words, each with its box (page.words).
        var words = PdfCompare.Words(path, 0);
        Assert.Equal(new[] { "Inspection", "report" }, words.Select(w => w.Text));
        // The second word lies right of the first, and its top is above the baseline.
        Assert.True(words[1].Box.Left > words[0].Box.Right && words[1].Box.Top < 92, words[1].Box.ToString());
    }

    [Fact]
    public async Task FindsThePageDatesAndRecommendsTheLabelledOne()
    {
        var path = Pdf(0, Text(72, 700, 11, "Calibration due 01.06.2025 Date: 03.04.2021") + Text(72, 680, 11, "Marketing 12, 2021 plan"));
        var facts = await PageReader.ReadAsync(path, 0, Letter);
        Assert.False(facts.FromOcr);
        // "Marketing 12, 2021" is no date; the due date's label does not reach the later "Date:".
        Assert.Equal(new[] { new DateTime(2025, 6, 1), new DateTime(2021, 4, 3) }, facts.Dates.Select(d => d.Date));
        var best = DateFinder.Recommend(facts.Plain, facts.Dates)!;
        Assert.Equal(new DateTime(2021, 4, 3), best.Date);
        // The recommended date is the later one on the first line, so its box starts well right of
        // the line's start at 72.
        Assert.InRange(best.Box.Left, 225, 250);
        Assert.InRange(best.Box.Top, 80, 95);
        // Half a surrogate pair (an emoji) folds as it is instead of throwing.
        Assert.Equal("ok \U0001F600", PageReader.ToPlain("OK \U0001F600"));
    }

    [Fact]
    public void ReadsTheFontSizeOnARotatedPage()
    {
        // The page is turned a quarter, yet every non-space glyph must still report the 11 pt size
        // it was written at.
        var content = PdfRasterizer.ReadContent(Pdf(90, Text(72, 700, 11, "Rotated page text")), 0);
        Assert.NotEmpty(content.Glyphs);
        Assert.All(content.Glyphs.Where(g => g.C != ' '), g => Assert.Equal(11f, g.Size));
    }

    [Fact]
    public async Task ReadsAPageThatIsOnlyAnImageOfTextByOcr()
    {
        // Saving no bytes only reserves a unique path, which the PNG then overwrites.
        var png = Save([], ".png");
        // 1275 x 1650 px has the same proportions as 612 x 792 pt, so the image fills the page
        // without distortion.
        using (var img = new Bitmap(1275, 1650))
        using (var g = Graphics.FromImage(img))
        using (var font = new Font("DejaVu Sans", 28, GraphicsUnit.Pixel))
        {
            g.Clear(Color.White);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            g.DrawString("INSPECTION REPORT", font, Brushes.Black, 150, 150);
            g.DrawString("Material certificate for the customer order", font, Brushes.Black, 150, 220);
            g.DrawString("Date: 03.04.2021", font, Brushes.Black, 150, 290);
            img.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        }
        var doc = new PdfSharp.Pdf.PdfDocument();
        var page = doc.AddPage();
        page.Width = XUnit.FromPoint(612); page.Height = XUnit.FromPoint(792);
        using (var gfx = XGraphics.FromPdfPage(page))
        using (var ximg = XImage.FromFile(png))
            gfx.DrawImage(ximg, 0, 0, 612, 792);
        var path = Save([]);
        doc.Save(path);

        var facts = await PageReader.ReadAsync(path, 0, Letter);
        Assert.True(facts.FromOcr);
        Assert.Contains("INSPECTION REPORT", facts.Text);
        Assert.Equal(facts.Text.Length, facts.Boxes.Length);
        // The one date written, found once.
        var date = Assert.Single(facts.DistinctDates());
        Assert.Equal(new DateTime(2021, 4, 3), date.Date);
        // 290 px of a 1275 px-wide image on a 612 pt page is about 139 pt from the top.
        Assert.InRange(date.Box.Top, 130, 150);

        // The language-picked reading goes through PaddleOcr.
        var (text, _, ocr) = await PageReader.ReadTextAsync(path, 0, Letter, "en-US");
        // This reading too must come from OCR.
        Assert.True(ocr);
        Assert.Contains("certificate", text);
    }

    [Fact]
    public async Task AnEmptyPageReadsAsNoTextAndAMissingFileThrows()
    {
        // The content stream is empty: no text, no dates, and FromOcr stays false.
        var facts = await PageReader.ReadAsync(Pdf(0, ""), 0, Letter);
        Assert.Equal("", facts.Text.Trim());
        Assert.Empty(facts.Dates);
        Assert.False(facts.FromOcr);
        // A missing file throws FileNotFoundException instead of giving an empty render.
        await Assert.ThrowsAsync<FileNotFoundException>(() => PdfRasterizer.RenderAsync(Path.Combine(Path.GetTempPath(), "missing.pdf"), 0, 100));
    }

    [Fact]
    public async Task FindsFreeSpaceForAStampAwayFromText()
    {
        var lines = new StringBuilder();
        // Text down the whole left column and a block in the lower right corner.
        for (int y = 740; y > 60; y -= 14) lines.Append(Text(40, y, 10, "Measured values within the tolerance of the drawing"));
        for (int y = 140; y > 60; y -= 14) lines.Append(Text(360, y, 10, "Remarks of the inspector"));
        var path = Pdf(0, lines.ToString());
        // 1224 px for 612 pt gives 2 px per point.
        using var bmp = await PdfRasterizer.RenderAsync(path, 0, 1224);
        // The stamp needs 150 x 60 pt on a 612 x 792 pt page.
        var p = SpaceFinder.Find(bmp, new SizeF(612, 792), new SizeF(150, 60), HPosition.Right, 0.5f);
        Assert.True(p.Fits);
        var (_, boxes) = PdfRasterizer.ExtractText(path, 0)!.Value;
        // Only characters with a non-empty box count, and the chosen rectangle must overlap none
        // of them.
        Assert.DoesNotContain(boxes, b => !b.IsEmpty && b.IntersectsWith(p.Rect));
        // Bottom right is preferred: the stamp sits in the lower half of the page, right of the column.
        Assert.True(p.Rect.Top > 396 && p.Rect.Left > 300, p.Rect.ToString());
    }

    [Fact]
    public async Task FramesTheStampAroundAClick()
    {
        // A blue stamp: a frame 130 x 60 pt with its text, beside black text.
        var path = Pdf(0, Text(72, 700, 11, "Black text is not a stamp at all") +
                          "0 0 1 RG 3 w 400 100 130 60 re S 0 0 1 rg\n" + Text(410, 125, 14, "QC PASSED"));
        // Rendered at 2 px per point, matching the 2f scale passed to Find.
        using var bmp = await PdfRasterizer.RenderAsync(path, 0, 1224);
        // The frame spans x 400 to 530 and, from the top, 792 - 160 = 632 to 792 - 100 = 692, so
        // the click at (465, 662) is its centre. The ranges allow for the 3 pt line width.
        var box = StampDetector.Find(bmp, 2f, new PointF(465, 662));
        Assert.NotNull(box);
        Assert.InRange(box.Value.Left, 394, 402);
        Assert.InRange(box.Value.Right, 528, 536);
        Assert.InRange(box.Value.Top, 626, 634);
        Assert.InRange(box.Value.Bottom, 690, 698);
        // A click on the black text, at its baseline, finds no stamp.
        Assert.Null(StampDetector.Find(bmp, 2f, new PointF(100, 88)));
    }

    [Fact]
    public void FindsALogoDrawnAtAnotherScale()
    {
        var logoFile = Save([], ".png");
        using (var logo = new Bitmap(240, 120))
        using (var g = Graphics.FromImage(logo))
        {
            g.Clear(Color.White);
            g.FillEllipse(Brushes.DarkRed, 10, 10, 100, 100);
            g.FillRectangle(Brushes.Navy, 120, 30, 110, 25);
            g.FillPolygon(Brushes.Black, new[] { new Point(120, 110), new Point(175, 65), new Point(230, 110) });
            logo.Save(logoFile, System.Drawing.Imaging.ImageFormat.Png);
            // The page render is 1100 px wide for 612 pt; the logo stands at 0.6 of its size at (700, 120) px.
            using var page = new Bitmap(1100, 1424);
            using var pg = Graphics.FromImage(page);
            pg.Clear(Color.White);
            pg.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // 144 x 72 px is 0.6 of the logo's 240 x 120 px.
            pg.DrawImage(logo, 700, 120, 144, 72);
            using var font = new Font("DejaVu Sans", 20, GraphicsUnit.Pixel);
            for (int y = 300; y < 1300; y += 40) pg.DrawString("Some text on the page that is no logo", font, Brushes.Black, 80, y);
            var tpl = LogoFinder.Load(logoFile);
            Assert.NotNull(tpl);
            // Prepare gives one grey value per pixel, row by row.
            var (gray, w, h) = LogoFinder.Prepare(page);
            Assert.Equal(w * h, gray.Length);
            // The page size in points lets Find turn pixels into points: 1100 px over 612 pt is
            // about 1.8 px per point.
            var r = LogoFinder.Find(gray, w, h, new SizeF(612, 792), tpl!);
            Assert.NotNull(r);
            // 700 px → 389 pt, 120 px → 67 pt; the logo is 80 pt wide.
            Assert.InRange(r.Value.Left, 384, 394);
            Assert.InRange(r.Value.Top, 62, 72);
            Assert.InRange(r.Value.Width, 72, 88);
            // A page without the logo gives nothing.
            pg.FillRectangle(Brushes.White, 690, 110, 170, 90);
            (gray, w, h) = LogoFinder.Prepare(page);
            // The white fill covers the logo drawn at (700, 120) with 144 x 72 px, so Find returns
            // null.
            Assert.Null(LogoFinder.Find(gray, w, h, new SizeF(612, 792), tpl!));
        }
    }

    [Fact]
    public void StampsACopyThatTheCheckAcceptsAndReadsBackAsStamped()
    {
        using var stamp = new Bitmap(300, 120);
        using (var g = Graphics.FromImage(stamp))
        using (var pen = new Pen(Color.Blue, 8))
        {
            g.Clear(Color.White);
            g.DrawRectangle(pen, 4, 4, 292, 112);
        }
        // The placement in points, with the origin at the top left.
        var rect = new RectangleF(350, 600, 150, 60);
        // Upright and on a page turned a quarter: the written stamp stands where it was placed, or Stamp throws.
        foreach (int rotate in new[] { 0, 90 })
        {
            var input = Pdf(rotate, Text(72, 500, 12, "Quality report"));
            var output = Save([]);
            // The entry holds the page index, the rectangle, the image and a last value of 0f.
            Assert.False(PdfStamper.Stamp(input, output, [(0, rect, stamp, 0f)]));
            // Stamped lists the indexes of stamped pages: page 0 in the output, none in the input.
            Assert.Equal(new[] { 0 }, PdfStamper.ReadPages(output).Stamped);
            Assert.Empty(PdfStamper.ReadPages(input).Stamped);
            // The check accepts the stamp where it stands and refuses it anywhere else.
            var width = rotate == 0 ? 612f : 792f;
            // The width is the page as seen: 792 once turned 90. A match gives no entries; a
            // rectangle elsewhere gives one.
            Assert.Empty(StampVerifier.Check(input, output, new Dictionary<int, (float, List<RectangleF>)> { [0] = (width, [rect]) }));
            Assert.Single(StampVerifier.Check(input, output, new Dictionary<int, (float, List<RectangleF>)> { [0] = (width, [new RectangleF(100, 100, 150, 60)]) }));
        }
    }

    [Fact]
    public void ReadsBackAPdfWrittenWithPdfSharpAndRefusesAPasswordProtectedOne()
    {
        var doc = new PdfSharp.Pdf.PdfDocument();
        var a4 = doc.AddPage();
        a4.Width = XUnit.FromPoint(595); a4.Height = XUnit.FromPoint(842);
        var turned = doc.AddPage();
        turned.Width = XUnit.FromPoint(612); turned.Height = XUnit.FromPoint(792);
        turned.Rotate = 90;
        var path = Save([]);
        doc.Save(path);
        var (pages, stamped) = PdfStamper.ReadPages(path);
        // A page turned 90 is reported with its width and height swapped.
        Assert.Equal(new[] { new PageGeom(595, 842, 0), new PageGeom(792, 612, 90) }, pages);
        Assert.Empty(stamped);

        var locked = new PdfSharp.Pdf.PdfDocument();
        locked.AddPage();
        locked.SecuritySettings.UserPassword = "secret";
        var lockedPath = Save([]);
        locked.Save(lockedPath);
        var ex = Assert.ThrowsAny<Exception>(() => PdfStamper.ReadPages(lockedPath));
        Assert.Contains("password", ex.Message, StringComparison.OrdinalIgnoreCase);
        // Text extraction on the locked file gives null rather than throwing.
        Assert.Null(PdfRasterizer.ExtractText(lockedPath, 0));
    }

    [Fact]
    public async Task ComparesTwoPdfsDifferingByAWord()
    {
        var before = Pdf(0, Text(72, 700, 12, "The part was approved by the inspector"));
        var after = Pdf(0, Text(72, 700, 12, "The part was rejected by the inspector"));
        var report = Save([]);
        var r = await PdfCompare.RunAsync(before, after, false, report);
        // A single replaced word: nothing inserted, deleted or visual.
        Assert.Equal((0, 0, 1, 0), (r.Inserted, r.Deleted, r.Replaced, r.Visual));
        Assert.True(PdfStamper.ReadPages(report).Pages.Count >= 2);
    }

    [Fact]
    public async Task LearnsAMarkedStampAndFindsItOnAnotherPage()
    {
        static string Stamp(float x, float y) => FormattableString.Invariant($"0 0 1 RG 3 w {x} {y} 130 60 re S 0 0 1 rg\n") + Text(x + 10, y + 25, 14, "QC PASSED");
        // A red heading on each page is coloured too, and no stamp.
        static string Page(string s) => "1 0 0 rg\n" + Text(72, 720, 20, "DELIVERY NOTE") + "0 g\n" + Text(72, 680, 11, "Parts delivered and inspected") + s;
        // The two pages carry the same stamp, at (400, 100) on the first and at (100, 300) on the
        // second, in user space.
        var path = Pdf(0, Page(Stamp(400, 100)), Page(Stamp(100, 300)));
        using var first = await PdfRasterizer.RenderAsync(path, 0, 1224);
        // The owner marks the stamp on the first page, as page.toggleExisting does.
        var box = StampDetector.Find(first, 2f, new PointF(465, 662))!.Value;
        StampEye.Learn(path, 0, box, InspectionStamps.Describe(first, 2f, box));
        Assert.True(StampEye.Knows(path, 0, box));

        // Model is read on a pool thread.
        var model = await Task.Run(() => StampEye.Model);
        Assert.NotNull(model);
        using var second = await PdfRasterizer.RenderAsync(path, 1, 1224);
        // One hit only, though the red heading is coloured too. The second stamp's top is 792 -
        // 360 = 432 and its left is 100.
        var hit = Assert.Single(InspectionStamps.Find(second, StampEye.Library, model!));
        Assert.InRange(hit.Box.Left, 94, 104);
        Assert.InRange(hit.Box.Top, 426, 438);
    }
}
