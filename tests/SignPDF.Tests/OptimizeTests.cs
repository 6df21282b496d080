/*
 * Tests the optimizer and the space audit on PDFs written byte by byte with Raw, so every object
 * number, filter, cross-reference layout and annotation is exactly what the assertions expect.
 * Sample, built once through Lazy, holds a JPEG photo, two identical raw logos, an embedded
 * TrueType font, a form field, a comment, a link and a 1-bit scan. GapFile holds sparse object
 * numbers, an object stream and a cross-reference stream. The tests run PdfOptimizer.RunAsync and
 * check sizes, image counts, filters and annotation subtypes through PdfSharp, and compare pixels
 * through Render.
 */
using System.IO;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SignPDF;
using SkiaSharp;

namespace SignPDF.Tests;

public class OptimizeTests
{
    /// <summary>
    /// One static folder is shared by every test in the class, and this class does not delete it.
    /// </summary>
    private static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "signpdf_optimize_" + Guid.NewGuid().ToString("N"))).FullName;

    // The fonts folder the program's PdfFonts reads.
    private static readonly string Font = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "consola.ttf");

    /// <summary>
    /// Runs SpaceAudit synchronously and requires the total to equal the file size and the rows to
    /// add up to it, so every byte is counted once. ToDictionary throws if a key repeats.
    /// </summary>
    private static Dictionary<string, long> Audit(string path, out long total)
    {
        var (rows, t) = SpaceAudit.RunAsync(path).GetAwaiter().GetResult();
        total = t;
        Assert.Equal(new FileInfo(path).Length, t);
        Assert.Equal(t, rows.Sum(r => r.Bytes));
        return rows.ToDictionary(r => r.Key, r => r.Bytes);
    }

    /// <summary>Writes a PDF object by object, as the test files need them.</summary>
    private sealed class Raw
    {
        /// <summary>
        /// Ms holds the file's bytes; At maps each object number to its byte offset for the
        /// cross-reference entries.
        /// </summary>
        public readonly MemoryStream Ms = new();
        public readonly Dictionary<int, long> At = new();
        public Raw(string version) => Put($"%PDF-{version}\n");
        /// <summary>
        /// ASCII writes one byte per char, so s.Length is the byte count.
        /// </summary>
        public void Put(string s) => Ms.Write(Encoding.ASCII.GetBytes(s), 0, s.Length);

        /// <summary>An object; a stream's dictionary gets its /Length here.</summary>
        public void Obj(int n, string dict, byte[]? data = null)
        {
            // The offset is recorded before "n 0 obj", so the cross-reference entry points at the
            // object's header.
            At[n] = Ms.Position;
            // dict[..^2] drops the closing ">>", so a stream dictionary must end in exactly ">>";
            // for example "<< >>" with 5 bytes becomes "<< /Length 5 >>".
            Put($"{n} 0 obj\n{(data is null ? dict : dict[..^2] + $"/Length {data.Length} >>")}");
            if (data is not null) { Put("\nstream\n"); Ms.Write(data, 0, data.Length); Put("\nendstream"); }
            Put("\nendobj\n");
        }

        /// <summary>
        /// The table has max object number + 1 entries, and gaps become free entries with
        /// generation 65535. Objects 1 to 6 plus 10 give /Size 11. Each line is 20 bytes, which the
        /// PDF format requires, and the trailer assumes the catalog is object 1.
        /// </summary>
        public string Save(string name, bool xrefTable = true)
        {
            if (xrefTable)
            {
                // The table's start offset, written after startxref.
                var x = Ms.Position;
                var size = At.Keys.Max() + 1;
                Put($"xref\n0 {size}\n");
                for (var n = 0; n < size; n++)
                    Put(At.TryGetValue(n, out var pos) ? $"{pos:D10} 00000 n \n" : "0000000000 65535 f \n");
                Put($"trailer\n<< /Size {size} /Root 1 0 R >>\nstartxref\n{x}\n%%EOF\n");
            }
            var path = Path.Combine(Dir, name);
            File.WriteAllBytes(path, Ms.ToArray());
            return path;
        }
    }

    /// <summary>A file numbered 1, 2, 3, 7, 12, 15, 16, 20 whose page tree and font sit in an object stream
    /// and whose cross-reference data is a stream.</summary>
    private static string GapFile(out int content, out int image)
    {
        // Version 1.5 because object streams and cross-reference streams were introduced in PDF
        // 1.5.
        var f = new Raw("1.5");
        f.Obj(1, "<< /Type /Catalog /Pages 2 0 R >>");
        f.Obj(3, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 20 0 R >> /XObject << /Im1 12 0 R >> >> /Contents 7 0 R >>");
        var text = Encoding.ASCII.GetBytes("q 64 0 0 64 300 300 cm /Im1 Do Q\n" + string.Concat(Enumerable.Repeat("BT /F1 12 Tf 72 700 Td (Gaps in the numbering) Tj ET\n", 40)));
        f.Obj(7, "<< >>", text);
        var pixels = Enumerable.Range(0, 64 * 64).Select(i => (byte)(i * 7)).ToArray();
        f.Obj(12, "<< /Type /XObject /Subtype /Image /Width 64 /Height 64 /ColorSpace /DeviceGray /BitsPerComponent 8 >>", pixels);
        const string pages = "<< /Type /Pages /Kids [3 0 R] /Count 1 >>", font = "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>";
        // The header pairs each object number with its offset after /First: object 2 at 0, and
        // object 20 after the pages dictionary and its newline.
        var head = $"2 0 20 {pages.Length + 1} ";
        var body = Encoding.ASCII.GetBytes(head + pages + "\n" + font);
        f.Obj(15, $"<< /Type /ObjStm /N 2 /First {head.Length} >>", body);
        // Object 16's offset is set before the loop so that the stream lists itself as a type 1
        // entry; Obj sets the same value again.
        f.At[16] = f.Ms.Position;
        var xref = new List<byte>();
        // Entries 0 to 20 match /Size 21.
        for (var n = 0; n <= 20; n++)
        {
            // Type 1: at a file position; type 2: in object stream 15 at an index; type 0: free.
            var (type, field, index) = f.At.TryGetValue(n, out var pos) ? (1, pos, 0) : n is 2 or 20 ? (2, 15L, n == 2 ? 0 : 1) : (0, 0L, 0);
            // With /W [1 4 2], each entry is a 1-byte type, a 4-byte big-endian offset or stream
            // number, and a 2-byte index; object 20 becomes 02 00 00 00 0F 00 01.
            xref.AddRange(new[] { (byte)type, (byte)(field >> 24), (byte)(field >> 16), (byte)(field >> 8), (byte)field, (byte)(index >> 8), (byte)index });
        }
        f.Obj(16, "<< /Type /XRef /Size 21 /W [1 4 2] /Root 1 0 R >>", xref.ToArray());
        f.Put($"startxref\n{f.At[16]}\n%%EOF\n");
        (content, image) = (text.Length, pixels.Length);
        return f.Save("gaps.pdf", xrefTable: false);
    }

    /// <summary>
    /// Lazy builds the slow sample once and shares it across tests.
    /// </summary>
    private static readonly Lazy<string> SampleFile = new(Sample);

    /// <summary>Two pages: a large photo, the same logo twice, text in an embedded font, a form
    /// field, a comment and a link; then a black-and-white scan at 300 ppi.</summary>
    private static string Sample()
    {
        var f = new Raw("1.4");
        f.Obj(1, "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [20 0 R] >> >>");
        f.Obj(2, "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>");
        f.Obj(3, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 400 300] /Annots [20 0 R 21 0 R 22 0 R] /Contents 5 0 R "
            + "/Resources << /Font << /F1 10 0 R >> /XObject << /Ph 30 0 R /L1 31 0 R /L2 32 0 R >> >> >>");
        f.Obj(4, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 288 216] /Contents 6 0 R /Resources << /XObject << /Sc 33 0 R >> >> >>");
        f.Obj(5, "<< >>", Encoding.ASCII.GetBytes("q 320 0 0 240 40 40 cm /Ph Do Q q 40 0 0 40 10 250 cm /L1 Do Q q 40 0 0 40 350 250 cm /L2 Do Q BT /F1 14 Tf 60 20 Td (Embedded font) Tj ET"));
        f.Obj(6, "<< >>", Encoding.ASCII.GetBytes("q 288 0 0 216 0 0 cm /Sc Do Q"));
        f.Obj(10, "<< /Type /Font /Subtype /TrueType /BaseFont /DejaVuSansMono /Encoding /WinAnsiEncoding /FontDescriptor 11 0 R >>");
        f.Obj(11, "<< /Type /FontDescriptor /FontName /DejaVuSansMono /Flags 33 /FontFile2 12 0 R >>");
        var ttf = File.ReadAllBytes(Font);
        f.Obj(12, $"<< /Length1 {ttf.Length} >>", ttf);
        f.Obj(20, "<< /Type /Annot /Subtype /Widget /FT /Tx /T (name) /V (Filled) /Rect [60 60 200 80] /F 4 /P 3 0 R /AP << /N 23 0 R >> >>");
        f.Obj(21, "<< /Type /Annot /Subtype /Text /Rect [300 100 320 120] /Contents (A comment) /F 4 >>");
        f.Obj(22, "<< /Type /Annot /Subtype /Link /Rect [10 10 50 30] /Border [0 0 0] /Dest [4 0 R /Fit] >>");
        f.Obj(23, "<< /Type /XObject /Subtype /Form /BBox [0 0 140 20] /Resources << /Font << /Helv << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> >> >> >>",
            Encoding.ASCII.GetBytes("BT /Helv 12 Tf 2 5 Td (Filled) Tj ET"));
        // The photo: soft colours under a checker of black 12 px squares, which 160 dpi still shows; 1200 x 900 shown
        // 320 pt wide (270 ppi).
        using (var photo = new SKBitmap(1200, 900))
        {
            // (x/12 + y/12) % 2 alternates black squares 12 px wide; the other pixels vary
            // smoothly with x and y.
            for (var y = 0; y < 900; y++)
                for (var x = 0; x < 1200; x++)
                    photo.SetPixel(x, y, (x / 12 + y / 12) % 2 == 0 ? SKColors.Black
                        : new SKColor((byte)(x / 5), (byte)(128 + 100 * Math.Sin(y / 60.0)), (byte)((x + y) / 9)));
            // The JPEG bytes become the stream as they are, under /DCTDecode.
            using var jpg = photo.Encode(SKEncodedImageFormat.Jpeg, 95);
            f.Obj(30, "<< /Type /XObject /Subtype /Image /Width 1200 /Height 900 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode >>", jpg.ToArray());
        }
        // Each of the 64 rows is 192 bytes. Red is 200 everywhere, and green and blue are 4 × the
        // row, from 0 up to 252.
        var logo = Enumerable.Range(0, 64 * 64 * 3).Select(i => (byte)(i % 3 == 0 ? 200 : i / 192 * 4)).ToArray();
        // Objects 31 and 32 get identical bytes, which is the one duplicate the presets report.
        for (var n = 31; n <= 32; n++)
            f.Obj(n, "<< /Type /XObject /Subtype /Image /Width 64 /Height 64 /ColorSpace /DeviceRGB /BitsPerComponent 8 >>", logo);
        // The scan: lines of word-like marks and a few specks, 1 = white, rows of 150 bytes.
        var bits = Enumerable.Repeat((byte)0xFF, 150 * 900).ToArray();
        // A fixed seed gives the same scan on every run. A row of 1200 px packs into 150 bytes;
        // pixel i clears bit 0x80 >> (i & 7) of byte i/8, so i = 13 clears 0x04 in byte 1.
        var rnd = new Random(1);
        for (var line = 60; line < 860; line += 40)
            for (var x = 40; x < 1140; x += rnd.Next(40, 120))
                for (var y = line; y < line + 18; y++)
                    for (var i = x; i < Math.Min(1160, x + rnd.Next(20, 30)); i++)
                        if ((i * 7 + y * 3) % 11 < 4 || rnd.Next(1000) == 0)
                            bits[y * 150 + i / 8] &= (byte)~(0x80 >> (i & 7));
        f.Obj(33, "<< /Type /XObject /Subtype /Image /Width 1200 /Height 900 /ColorSpace /DeviceGray /BitsPerComponent 1 >>", bits);
        return f.Save("sample.pdf");
    }

    /// <summary>
    /// Renders a page width px wide and returns its pixels as ARGB ints, pixel (x, y) at y × width
    /// + x; afterwards it calls PdfRasterizer.Forget for the path.
    /// </summary>
    private static int[] Render(string path, int page, int width)
    {
        using var bmp = PdfRasterizer.RenderAsync(path, page, width).GetAwaiter().GetResult();
        var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var px = new int[bmp.Width * bmp.Height];
        for (var y = 0; y < bmp.Height; y++)
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, px, y * bmp.Width, bmp.Width);
        bmp.UnlockBits(data);
        PdfRasterizer.Forget(path);
        return px;
    }

    /// <summary>
    /// Lists every dictionary among the file's objects whose /Subtype matches, for counting images
    /// and annotations.
    /// </summary>
    private static List<PdfDictionary> Objects(string path, string subtype)
    {
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        return doc.Internals.GetAllObjects().OfType<PdfDictionary>().Where(d => d.Elements.GetName("/Subtype") == subtype).ToList();
    }

    [Fact]
    public void EachBuiltInPresetWritesASmallerFileThatLooksTheSameWithTheScanInGroup4()
    {
        var input = SampleFile.Value;
        // Rendering at 1200 px, the scan's own width, makes the later comparison pixel for pixel.
        var scan = Render(input, 1, 1200);
        foreach (var preset in new[] { OptimizeOptions.Standard, OptimizeOptions.Mobile })
        {
            var r = PdfOptimizer.RunAsync(input, PdfOptimizer.TargetFor(input), preset).GetAwaiter().GetResult();
            Assert.True(r.After < r.Before, $"{r.Before} -> {r.After}");
            // Four images go in (the photo, two logos, the scan), one of them a duplicate, so
            // three image objects must remain.
            Assert.Equal((4, 1), (r.Images, r.Duplicates));
            var images = Objects(r.Target, "/Image");
            Assert.Equal(3, images.Count);
            // The scan is the only 1-bit image, and it must be recompressed as CCITT.
            Assert.Equal("/CCITTFaxDecode", images.Single(i => i.Elements.GetInteger("/BitsPerComponent") == 1).Elements.GetName("/Filter"));
            // Identical pixels: the scan's recoding must lose nothing.
            Assert.Equal(scan, Render(r.Target, 1, 1200));
            // The comment, the field and the link stay.
            Assert.Equal(3, new[] { "/Link", "/Text", "/Widget" }.Sum(t => Objects(r.Target, t).Count));
        }
    }

    [Fact]
    public void DiscardingCommentsAndUnembeddingAFontRemoveThem()
    {
        var input = SampleFile.Value;
        // The single embedded font is reported with false.
        Assert.Equal(new[] { ("DejaVuSansMono", false) }, PdfOptimizer.EmbeddedFonts(input));
        // The font is named in lower case, so for FontsUnembedded to be 1 the match has to ignore
        // case.
        var o = OptimizeOptions.Standard with { User = new DiscardUserData(Comments: true), Unembed = ["dejavusansmono"] };
        var r = PdfOptimizer.RunAsync(input, PdfOptimizer.TargetFor(input), o).GetAwaiter().GetResult();
        Assert.Equal(1, r.FontsUnembedded);
        Assert.Empty(PdfOptimizer.EmbeddedFonts(r.Target));
        Assert.Empty(Objects(r.Target, "/Text"));
        Assert.Empty(Objects(r.Target, "/Widget"));
        // Discarding comments removes the Text note and the Widget field but keeps the Link.
        Assert.Single(Objects(r.Target, "/Link"));
    }

    [Fact]
    public void ARunThatIsCancelledOrLooksDifferentLeavesNoFile()
    {
        var input = SampleFile.Value;
        var target = PdfOptimizer.TargetFor(input);
        using var cts = new CancellationTokenSource();
        // Cancelled when the check of the saved pages begins.
        var cancel = new Reporter(p => { if (p.Total > 0) cts.Cancel(); });
        Assert.ThrowsAny<OperationCanceledException>(() => PdfOptimizer.RunAsync(input, target, OptimizeOptions.Standard, cancel, cts.Token).GetAwaiter().GetResult());
        var blurred = OptimizeOptions.Standard with { Color = new ImageRule("average", 30, 31, "jpeg", "medium") };
        // This image rule makes the photo look different, so the page check throws and the message
        // names the page.
        var e = Assert.Throws<InvalidOperationException>(() => PdfOptimizer.RunAsync(input, target, blurred).GetAwaiter().GetResult());
        Assert.Contains("Page 1", e.Message);
        // Neither the cancelled run nor the failed run leaves the target or its temporary files
        // behind.
        Assert.False(File.Exists(target));
        Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "signpdf_opt_*"));
    }

    [Fact]
    public void FlatteningDrawsEachPagesOwnFieldWhereItStands()
    {
        // Both pages share resources 5 and content 6, and their fields have the same rectangle;
        // only the appearances differ, 0 g (black) for a and 0.6 g for b.
        var f = new Raw("1.4");
        f.Obj(1, "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [20 0 R 21 0 R] >> >>");
        f.Obj(2, "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>");
        // The pages share one resources dictionary.
        f.Obj(3, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] /Resources 5 0 R /Contents 6 0 R /Annots [20 0 R] >>");
        f.Obj(4, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] /Resources 5 0 R /Contents 6 0 R /Annots [21 0 R] >>");
        f.Obj(5, "<< /ProcSet [/PDF] >>");
        f.Obj(6, "<< >>", Encoding.ASCII.GetBytes("0 g"));
        f.Obj(20, "<< /Type /Annot /Subtype /Widget /FT /Tx /T (a) /Rect [60 30 80 40] /F 4 /P 3 0 R /AP << /N 22 0 R >> >>");
        f.Obj(21, "<< /Type /Annot /Subtype /Widget /FT /Tx /T (b) /Rect [60 30 80 40] /F 4 /P 4 0 R /AP << /N 23 0 R >> >>");
        f.Obj(22, "<< /Type /XObject /Subtype /Form /BBox [0 0 20 10] >>", Encoding.ASCII.GetBytes("0 g 0 0 20 10 re f"));
        f.Obj(23, "<< /Type /XObject /Subtype /Form /BBox [0 0 20 10] >>", Encoding.ASCII.GetBytes("0.6 g 0 0 20 10 re f"));
        var input = f.Save("fields.pdf");
        var r = PdfOptimizer.RunAsync(input, PdfOptimizer.TargetFor(input), OptimizeOptions.Standard with { Objects = new DiscardObjects(FlattenForms: true) }).GetAwaiter().GetResult();
        // Row 165 of a 200-pt page rendered 200 px wide is PDF y 35 (200 − 35). & 0xFF takes the
        // blue byte, and grey 0.6 gives 0.6 × 255 = 153.
        Assert.Empty(Objects(r.Target, "/Widget"));
        // The middle of the field, (70, 35): black on the first page, grey on the second.
        Assert.Equal((0, 153), (Render(r.Target, 0, 200)[165 * 200 + 70] & 0xFF, Render(r.Target, 1, 200)[165 * 200 + 70] & 0xFF));
    }

    /// <summary>
    /// Implements IProgress itself, so each report calls on at once on the reporting thread, with
    /// nothing posted to a synchronization context.
    /// </summary>
    private sealed class Reporter(Action<(string Status, int Done, int Total)> on) : IProgress<(string Status, int Done, int Total)>
    {
        public void Report((string Status, int Done, int Total) value) => on(value);
    }

    [Fact]
    public void AuditCountsEachObjectWhereTheFilePutsIt()
    {
        // The content and image rows may exceed the raw stream lengths by up to 60 and 160 bytes,
        // to allow for object headers and dictionaries.
        var sums = Audit(GapFile(out var content, out var image), out _);
        Assert.InRange(sums["content"], content, content + 60);
        Assert.InRange(sums["images"], image, image + 160);
        Assert.InRange(sums["fonts"], 20, 150);
        var sample = Audit(SampleFile.Value, out var total);
        // The images row is at least the scan's 150 × 900 = 135000 bytes plus two logos of 64 × 64
        // × 3 = 12288 each; the JPEG's size is not part of the bound.
        Assert.InRange(sample["images"], 135000 + 2 * 12288, total);
        // The fonts row must hold at least the whole embedded TrueType file.
        Assert.InRange(sample["fonts"], File.ReadAllBytes(Font).Length, total);
        Assert.True(sample["content"] > 0 && sample["forms"] > 0 && sample["comments"] > 0 && sample["links"] > 0);
    }
}
