/*
 * Runs the scan path end to end. ScanLibrary lists devices and their capabilities and runs a scan
 * from a JSON profile, and a callback adds each finished page to the shared ScanSession. The tests
 * then rotate, reorder, import, print, save and OCR the session's pages. The static constructor
 * draws two text sheets into a temp folder and points SIGNPDF_SCANNER_PAPER at it before any test
 * runs, so the feeder has two sheets to give. Every test works on the same ScanSession.Shared, so
 * most start by deleting all its pages.
 */
using System.Text.Json;
using SignPDF;

namespace SignPDF.Tests;

/// <summary>
/// The scan jobs through ScanLibrary and ScanSession as the scan.* commands call them, with the stand-in scanner
/// (stubs/NAPS2) fed two sheets; the OCR languages come from the stand-in server (SIGNPDF_SERVER).
/// </summary>
[Collection("Scan")]
public class ScanTests
{
    /// <summary>
    /// One session for the whole process; Delete(null) at the start of a test clears whatever
    /// earlier tests left in it.
    /// </summary>
    static readonly ScanSession Scans = ScanSession.Shared;
    /// <summary>
    /// A fixed folder name, so each run overwrites the same two sheet files.
    /// </summary>
    static readonly string Paper = Path.Combine(Path.GetTempPath(), "signpdf-scan-paper");

    static ScanTests()
    {
        Directory.CreateDirectory(Paper);
        Sheet("a.png", "HELLO WORLD");
        Sheet("b.png", "SECOND PAGE");
        // Set only after both sheets are saved, so the folder is complete by the time a scan reads
        // it.
        Environment.SetEnvironmentVariable("SIGNPDF_SCANNER_PAPER", Paper);
    }

    static void Sheet(string name, string text)
    {
        // At the 100 dpi set below, 850 x 1100 pixels is an 8.5 x 11 inch sheet.
        using var bmp = new Bitmap(850, 1100);
        bmp.SetResolution(100, 100);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            // Large 40-point text, so the OCR test can read HELLO off the first sheet.
            using var font = new Font("DejaVu Sans", 40);
            g.DrawString(text, font, Brushes.Black, 60, 120);
        }
        bmp.Save(Path.Combine(Paper, name));
    }

    /// <summary>
    /// The first TWAIN device's JSON is embedded unchanged as the profile's "device" member, so
    /// ScanAsync and CapsAsync get exactly what DevicesAsync reported; an empty device list makes
    /// the [0] index throw.
    /// </summary>
    static async Task<string> DeviceAsync() =>
        JsonDocument.Parse(await ScanLibrary.DevicesAsync("twain", default)).RootElement[0].GetRawText();

    // scan.run: the profile's settings as JSON; each page lands in the session.
    static async Task<int> ScanAsync(string source, string bitDepth = "color") =>
        await ScanLibrary.ScanAsync($$"""{"device":{{await DeviceAsync()}},"paperSource":"{{source}}","pageWidthMm":210,"pageHeightMm":297,"dpi":100,"bitDepth":"{{bitDepth}}"}""",
            ScanSession.Folder, IntPtr.Zero, (_, _) => { }, (path, w, h, dpi) => Scans.Add(path, w, h, dpi, null), default);

    /// <summary>
    /// The default feeder source takes both sheets, so this normally returns two ids in session
    /// order.
    /// </summary>
    static async Task<string[]> FreshAsync(string source = "feeder")
    {
        Scans.Delete(null);
        await ScanAsync(source);
        return Scans.Pages.Select(p => p.Id).ToArray();
    }

    [Fact]
    public async Task DevicesAndCaps()
    {
        Assert.True(ScanLibrary.Available);
        Assert.True(ScanLibrary.OcrAvailable);
        var device = await DeviceAsync();
        Assert.Contains("\"driver\":\"twain\"", device);
        // Caps are asked for with the device JSON itself: flatbed and feeder are present, duplex
        // is not, and the flatbed offers 300 dpi among its resolutions.
        var caps = JsonDocument.Parse(await ScanLibrary.CapsAsync(device, default)).RootElement;
        Assert.True(caps.GetProperty("flatbed").GetBoolean() && caps.GetProperty("feeder").GetBoolean());
        Assert.False(caps.GetProperty("duplex").GetBoolean());
        Assert.Contains(300, caps.GetProperty("flatbedCaps").GetProperty("dpi").EnumerateArray().Select(e => e.GetInt32()));
    }

    [Fact]
    public async Task FlatbedTakesOneSheetFeederTakesAll()
    {
        Scans.Delete(null);
        // The flatbed takes one sheet even though the paper folder holds two.
        Assert.Equal(1, await ScanAsync("flatbed"));
        var page = Assert.Single(Scans.Pages);
        // A colour page is saved as JPEG and numbered from _001. The profile's A4 at 100 dpi gives
        // 210 / 25.4 * 100 = 826.8, rounded to 827 wide, and 297 / 25.4 * 100 = 1169.3, rounded to
        // 1169 high.
        Assert.Matches(@"_001\.jpg$", page.Path);
        // A4 at 100 dpi.
        Assert.Equal((827, 1169, 100f), (page.Width, page.Height, page.Dpi));
        // Black-and-white feeder pages are saved as PNG, and numbering restarts with each scan, so
        // the second feeder page (session index 2) ends in _002 while the session grows from 1 to
        // 3 pages.
        Assert.Equal(2, await ScanAsync("feeder", "bw"));
        Assert.Equal(3, Scans.Pages.Count);
        Assert.EndsWith("_002.png", Scans.Pages[2].Path);
    }

    [Fact]
    public async Task ScannerErrorsAreReadable()
    {
        // The device reports no duplex, so asking for duplex fails with a readable message rather
        // than a driver error.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => ScanAsync("duplex"));
        Assert.StartsWith("The scanner can't scan both sides", ex.Message);
        // A WIA id that matches no device fails with its own message.
        ex = await Assert.ThrowsAsync<InvalidOperationException>(() => ScanLibrary.ScanAsync(
            """{"device":{"driver":"wia","id":"gone","name":"Gone"}}""", ScanSession.Folder, IntPtr.Zero, (_, _) => { }, (_, _, _, _) => { }, default));
        Assert.StartsWith("The scanner wasn't found", ex.Message);
        Scans.Delete(null);
        // Saving an empty session as PDF throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Scans.SavePdfAsync(null, "x.pdf", new ScanOcrSettings(), (_, _) => { }, default));
        await FreshAsync();
        // With pages present again, printing with null arguments still throws
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => Scans.Print(null, null!));
    }

    [Fact]
    public async Task PagesRotateMoveReorderAndDelete()
    {
        var ids = await FreshAsync();
        // Adds a third page, c, after the two feeder pages a and b.
        await ScanAsync("flatbed");
        var c = Scans.Pages[2].Id;
        // A 90-degree turn swaps 827 x 1169 to 1169 x 827 and moves Version to 2; the next line
        // checks that the file on disk was rewritten as well.
        await Scans.RotateAsync([ids[0]], 90);
        var p = Scans.Pages[0];
        Assert.Equal((1169, 827, 2), (p.Width, p.Height, p.Version));
        using (var img = Image.FromFile(p.Path)) Assert.Equal(1169, img.Width);
        string[] Order() => Scans.Pages.Select(x => x.Id).ToArray();
        // Moving a by +1 swaps it with b: [a, b, c] becomes [b, a, c].
        Scans.Move([ids[0]], 1);
        Assert.Equal([ids[1], ids[0], c], Order());
        Scans.MoveTo([c], 0);
        Assert.Equal([c, ids[1], ids[0]], Order());
        // Reverse turns [c, b, a] back into [a, b, c].
        Scans.Reorder("reverse", null);
        Assert.Equal([ids[0], ids[1], c], Order());
        // Interleave turns [a, b, c] into [a, c, b], the order given by taking pages alternately
        // from the first two and the last one.
        Scans.Reorder("interleave", null);
        Assert.Equal([ids[0], c, ids[1]], Order());
        Scans.Delete([c]);
        Assert.Equal([ids[0], ids[1]], Order());
    }

    [Fact]
    public async Task ImportSaveAndThumbs()
    {
        await FreshAsync();
        var pdf = Path.Combine(Path.GetTempPath(), "signpdf-scan-two.pdf");
        await Scans.SavePdfAsync(null, pdf, new ScanOcrSettings(), (_, _) => { }, default);
        Scans.Delete(null);
        // The image gives one page and the two-page PDF gives two, so three pages come in.
        Assert.Equal(3, await Scans.ImportAsync([Path.Combine(Paper, "a.png"), pdf], default));
        Assert.Equal(3, Scans.Pages.Count);
        // The page read back from the PDF comes out between 1600 and 1700 pixels wide, against 827
        // for the scan it was made from.
        Assert.InRange(Scans.Pages[2].Width, 1600, 1700);

        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "signpdf-scan-out")).FullName;
        // Null selects every page, so one non-empty PNG is written per page.
        var files = (await Scans.SaveImagesAsync(null, dir, "Scan", "png")).ToList();
        Assert.Equal(3, files.Count);
        Assert.All(files, f => Assert.True(new FileInfo(f).Length > 0));

        var id = Scans.Pages[0].Id;
        // The cache is empty until Thumb builds a thumbnail. Thumb returns JPEG bytes (0xFF opens
        // the JPEG start marker) and caches that same array instance; an unknown id gives null.
        Assert.Null(Scans.CachedThumb(id, 120));
        var jpeg = Scans.Thumb(id, 120)!;
        Assert.Equal((byte)0xFF, jpeg[0]);
        Assert.Same(jpeg, Scans.CachedThumb(id, 120));
        Assert.Null(Scans.Thumb("unknown", 120));
    }

    [Fact]
    public async Task OcrLanguagesDownloadAndSaveAsSearchablePdf()
    {
        var eng = Assert.Single((await OcrData.ListAsync(default)).Where(l => l.Code == "eng"));
        Assert.Equal("English", eng.Name);
        Assert.True(eng.FastSize > 0);
        // Both the fast and best models are deleted so IsInstalled is false and the download has
        // to fetch the file again.
        foreach (var mode in new[] { "fast", "best" }) File.Delete(Path.Combine(OcrData.Folder, mode, "eng.traineddata"));
        Assert.False(OcrData.IsInstalled("eng"));
        await OcrData.DownloadAsync(["eng"], 0, (_, _) => { }, default);
        Assert.True(OcrData.IsInstalled("eng"));

        // A flatbed scan, so the session holds only the HELLO WORLD sheet.
        await FreshAsync("flatbed");
        var pdf = Path.Combine(Path.GetTempPath(), "signpdf-scan-ocr.pdf");
        await Scans.SavePdfAsync(null, pdf, new ScanOcrSettings { Enabled = true, Language = "eng" }, (_, _) => { }, default);
        // Text extracted from page 0 shows that OCR wrote a searchable text layer.
        Assert.Contains("HELLO", PdfRasterizer.ExtractText(pdf, 0)!.Value.Text);
    }
}
