/*
 * Bridges a host app to NAPS2 scanning: it lists devices for one driver, reports a device's
 * capabilities, scans pages into image files in a folder, and merges image files into a PDF with
 * an optional OCR layer. Results go back as camel-case JSON strings, and scan-driver failures are
 * rethrown as InvalidOperationException with a message for the user. Every operation shares one
 * lazily created ScanningContext. PDF export is serialized with a semaphore because each job sets
 * the OCR engine on that shared context. Devices travel as JSON records and are rebuilt into
 * ScanDevice objects, with the driver parsed from its text name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using NAPS2.Images;
using NAPS2.Images.Gdi;
using NAPS2.ImportExport;
using NAPS2.Pdf;
using NAPS2.Ocr;
using NAPS2.Scan;
using NAPS2.Scan.Exceptions;
using NAPS2.Util;

namespace SignPDF.Scan;

// The scanner bridge. Returns JSON strings and throws readable errors for the host app.
public static class ScanService
{
    /// <summary>
    /// Serializing and deserializing both use these options, so the host must send camel-case
    /// property names, and null values such as an unknown model are left out of the output.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
    /// <summary>
    /// Guards only the lazy creation of the shared context.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// A single permit, so only one PDF export runs at a time.
    /// </summary>
    static readonly SemaphoreSlim PdfGate = new(1, 1);

    /// <summary>
    /// Set on the first read of Context and then reused for the life of the process.
    /// </summary>
    static ScanningContext? _context;

    static ScanningContext Context
    {
        get
        {
            // The lock ensures that two threads making the first call still end up with one shared
            // context.
            lock (Gate)
            {
                if (_context is not null) return _context;
                var context = new ScanningContext(new GdiImageContext());
                // If worker setup fails, the error is ignored and the context is still cached and
                // used without the worker.
                try { context.SetUpWin32Worker(); } catch { }
                return _context = context;
            }
        }
    }

    public sealed record Device(string Driver, string Id, string Name, string IconUri, string ConnectionUri);

    // Per-source caps are built here from PerSourceCaps directly.
    sealed record SourceCaps(int[] Dpi, bool Color, bool Gray, bool BlackWhite, double? WidthIn, double? HeightIn);
    /// <summary>
    /// When the device gives no paper-source caps, CapsAsync reports a flatbed only.
    /// </summary>
    sealed record Caps(bool Flatbed, bool Feeder, bool Duplex, bool CheckFeeder, string? Model,
        SourceCaps? FlatbedCaps, SourceCaps? FeederCaps, SourceCaps? DuplexCaps);
    /// <summary>
    /// Uses the common DPI values when present and otherwise the full list, or an empty array when
    /// there are none; unknown bit-depth support counts as supported, and an unknown scan area
    /// leaves the size null.
    /// </summary>
    static SourceCaps? ToSourceCaps(PerSourceCaps? c) => c is null ? null
        : new SourceCaps((c.DpiCaps?.CommonValues ?? c.DpiCaps?.Values)?.ToArray() ?? [],
            c.BitDepthCaps?.SupportsColor ?? true, c.BitDepthCaps?.SupportsGrayscale ?? true,
            c.BitDepthCaps?.SupportsBlackAndWhite ?? true,
            (double?)c.PageSizeCaps?.ScanArea?.WidthInInches, (double?)c.PageSizeCaps?.ScanArea?.HeightInInches);

    /// <summary>
    /// Matching ignores case, and any other text falls back to WIA: "ESCL" gives Escl, while "sane"
    /// gives Wia.
    /// </summary>
    static Driver ParseDriver(string d) => d.ToLowerInvariant() switch
    {
        "twain" => Driver.Twain, "escl" => Driver.Escl, _ => Driver.Wia,
    };
    static ScanDevice ToDevice(Device d) => new(ParseDriver(d.Driver), d.Id, d.Name, d.IconUri, d.ConnectionUri);
    /// <summary>
    /// The driver name is lowercased, so it parses back to the same driver in ParseDriver.
    /// </summary>
    static Device FromDevice(ScanDevice d) => new(
        d.Driver.ToString().ToLowerInvariant(), d.ID, d.Name, d.IconUri, d.ConnectionUri);

    // Devices for one driver.
    public static async Task<string> DevicesAsync(string driver, CancellationToken ct)
    {
        var controller = new ScanController(Context);
        var devices = new List<Device>();
        // Devices are gathered as they are found, and ct can stop the enumeration early.
        await foreach (var device in controller.GetDevices(new ScanOptions { Driver = ParseDriver(driver) }, ct))
            devices.Add(FromDevice(device));
        return JsonSerializer.Serialize(devices, Json);
    }

    public static async Task<string> CapsAsync(string deviceJson, CancellationToken ct)
    {
        // A JSON null literal becomes this error; malformed JSON throws from the deserializer
        // instead.
        var device = JsonSerializer.Deserialize<Device>(deviceJson, Json)
            ?? throw new ArgumentException("Unknown scanner.");
        var controller = new ScanController(Context);
        var caps = await controller.GetCaps(ToDevice(device), ct);
        var ps = caps.PaperSourceCaps;
        // Joins the non-blank manufacturer and model with a space; if both are blank, the model
        // becomes null and is left out of the JSON.
        var model = string.Join(" ", new[] { caps.MetadataCaps?.Manufacturer, caps.MetadataCaps?.Model }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        var result = new Caps(
            ps?.SupportsFlatbed ?? true, ps?.SupportsFeeder ?? false, ps?.SupportsDuplex ?? false,
            ps?.CanCheckIfFeederHasPaper ?? false, model.Length > 0 ? model : null,
            ToSourceCaps(caps.FlatbedCaps), ToSourceCaps(caps.FeederCaps), ToSourceCaps(caps.DuplexCaps));
        return JsonSerializer.Serialize(result, Json);
    }

    // OCR only works if the Tesseract engine is actually installed with the app.
    static string TesseractExe => Path.Combine(Path.GetDirectoryName(typeof(ScanService).Assembly.Location)!,
        Environment.Is64BitProcess ? "_win64" : "_win32", "tesseract.exe");
    /// <summary>
    /// Looks for the engine next to this assembly, in _win64 or _win32 depending on the process
    /// bitness.
    /// </summary>
    public static bool OcrAvailable() => File.Exists(TesseractExe);

    // Images → PDF, with an optional OCR layer from the Tesseract engine.
    public static async Task SavePdfAsync(string[] images, string target, string? ocrLanguage, string ocrMode,
        bool preprocess, string dataDir, Action<int, int> progress, CancellationToken ct)
    {
        // Waiting happens before the try, so a cancelled wait throws without releasing a permit it
        // never took.
        await PdfGate.WaitAsync(ct); // the shared engine services one job at a time
        var loaded = new List<ProcessedImage>();
        try
        {
            var ctx = Context;
            // Replaces the shared engine on every job; a null language turns OCR off.
            ctx.OcrEngine = ocrLanguage is not null ? TesseractOcrEngine.CustomWithModes(TesseractExe, dataDir) : null;
            var importer = new ImageImporter(ctx);
            foreach (var path in images)
            {
                // One path can yield several images, and all of them are kept in file order.
                await foreach (var image in importer.Import(path, new ImportParams(), new ProgressHandler(null, ct)))
                    loaded.Add(image);
            }
            // "best" picks the Best modes and any other text picks the Fastest ones; for example,
            // ("fast", true) gives FastestPreprocess.
            var ocrModeEnum = (ocrMode, preprocess) switch
            {
                ("best", true) => OcrMode.BestPreprocess, ("best", _) => OcrMode.Best,
                (_, true) => OcrMode.FastestPreprocess, _ => OcrMode.Fastest,
            };
            var ocr = ocrLanguage is not null ? new OcrParams(ocrLanguage, ocrModeEnum, 600) : null;
            var ok = await new PdfExporter(ctx).Export(target, loaded, new PdfExportParams(), ocr,
                new ProgressHandler((cur, max) => progress(cur, max), ct));
            // The exporter returning false is treated as a cancellation.
            if (!ok) throw new OperationCanceledException(ct);
        }
        finally
        {
            // Runs even on failure, so the imported images are disposed before the next job can
            // start.
            foreach (var image in loaded) image.Dispose();
            PdfGate.Release();
        }
    }

    // Scan settings; the page size is given in millimetres.
    public sealed record Options(Device Device, string PaperSource = "flatbed", double PageWidthMm = 210,
        double PageHeightMm = 297, int Dpi = 300, string BitDepth = "color", string Align = "right",
        int Scale = 1, int Brightness = 0, int Contrast = 0, bool NativeUi = false,
        bool ExcludeBlank = false, int BlankThreshold = 70, bool AutoDeskew = false, int JpegQuality = 85);

    // `progress` reports each page starting (fraction 0), then its scanning progress.
    // Returns the number of pages scanned.
    // `pageDone` reports each saved page's path and geometry as it lands.
    public static async Task<int> ScanAsync(string optionsJson, string folder, IntPtr parent,
        Action<int, double> progress, Action<string, int, int, float> pageDone, CancellationToken ct)
    {
        // Properties missing from the JSON take the record's defaults, for example A4 flatbed at
        // 300 dpi in colour.
        var o = JsonSerializer.Deserialize<Options>(optionsJson, Json)
            ?? throw new ArgumentException("Scan settings are missing.");
        // Creates the folder if it is missing, and does nothing if it exists.
        Directory.CreateDirectory(folder);
        var controller = new ScanController(Context) { PropagateErrors = true }; // otherwise swallowed
        // Page numbers come from the controller's events, and every page first reports a progress
        // of 0.
        controller.PageStart += (_, e) => progress(e.PageNumber, 0);
        controller.PageProgress += (_, e) => progress(e.PageNumber, e.Progress);

        // Text settings that aren't recognized fall back to flatbed, colour and right alignment;
        // scale is kept at 1 or more, and brightness and contrast are limited to -1000..1000.
        var options = new ScanOptions
        {
            Device = ToDevice(o.Device),
            Driver = ParseDriver(o.Device.Driver),
            PaperSource = o.PaperSource switch
            {
                "feeder" => PaperSource.Feeder, "duplex" => PaperSource.Duplex,
                "auto" => PaperSource.Auto, _ => PaperSource.Flatbed,
            },
            PageSize = new PageSize((decimal)o.PageWidthMm, (decimal)o.PageHeightMm, PageSizeUnit.Millimetre),
            Dpi = o.Dpi,
            BitDepth = o.BitDepth switch
            {
                "gray" => BitDepth.Grayscale, "bw" => BitDepth.BlackAndWhite, _ => BitDepth.Color,
            },
            PageAlign = o.Align switch
            {
                "left" => HorizontalAlign.Left, "center" => HorizontalAlign.Center, _ => HorizontalAlign.Right,
            },
            ScaleRatio = Math.Max(1, o.Scale),
            Brightness = Math.Clamp(o.Brightness, -1000, 1000),
            Contrast = Math.Clamp(o.Contrast, -1000, 1000),
            UseNativeUI = o.NativeUi,
            DialogParent = parent, // anchors the native dialog
            ExcludeBlankPages = o.ExcludeBlank,
            BlankPageWhiteThreshold = o.BlankThreshold,
        };

        // Counts the images received; the count also numbers the file names.
        var pages = 0;
        // Known device errors become the messages below, with ScanDriverException caught last as
        // the general case; cancellation and other exceptions pass through unchanged.
        try
        {
            await foreach (var image in controller.Scan(options, ct))
            {
                // Each scanned image is disposed once its file has been written.
                using (image)
                {
                    pages++;
                    using var bitmap = Context.ImageContext.Render(image);
                    // Black-and-white pages are saved as PNG and all others as JPEG, with quality
                    // clamped to 30..100 (only JPEG files use it).
                    var bw = o.BitDepth == "bw";
                    // The name is the local time to the millisecond plus a three-digit page
                    // number; for example, the seventh colour page ends in "_007.jpg".
                    var path = Path.Combine(folder,
                        $"{DateTime.Now:yyyyMMdd_HHmmss_fff}_{pages:000}.{(bw ? "png" : "jpg")}");
                    bitmap.Save(path, bw ? ImageFileFormat.Png : ImageFileFormat.Jpeg,
                        new ImageSaveOptions { Quality = Math.Clamp(o.JpegQuality, 30, 100) });
                    // If the bitmap reports no resolution, the requested DPI is used instead.
                    pageDone(path, bitmap.Width, bitmap.Height,
                        bitmap.HorizontalResolution > 0 ? bitmap.HorizontalResolution : o.Dpi);
                }
            }
        }
        catch (DeviceNotFoundException) { throw new InvalidOperationException("The scanner wasn't found. Make sure it's turned on and connected."); }
        catch (DeviceWarmingUpException) { throw new InvalidOperationException("The scanner is warming up. Try again in a few seconds."); }
        catch (DeviceCommunicationException) { throw new InvalidOperationException("The connection to the scanner was lost. Check the cable or the network."); }
        catch (NoFeederSupportException) { throw new InvalidOperationException("The scanner doesn't have a feeder. Choose \"Glass\" as the paper source."); }
        catch (NoDuplexSupportException) { throw new InvalidOperationException("The scanner can't scan both sides. Choose another paper source."); }
        catch (DeviceOfflineException) { throw new InvalidOperationException("The scanner isn't responding. Make sure it's turned on and connected."); }
        catch (DeviceBusyException) { throw new InvalidOperationException("The scanner is busy. Try again in a few seconds."); }
        catch (DeviceCoverOpenException) { throw new InvalidOperationException("The scanner cover is open."); }
        catch (DevicePaperJamException) { throw new InvalidOperationException("Paper is jammed in the scanner."); }
        catch (DeviceFeederEmptyException) { throw new InvalidOperationException("The feeder is empty. Load the pages and try again."); }
        catch (ScanDriverException ex) { throw new InvalidOperationException("The scanner reported an error: " + ex.Message); }
        // This is zero when the scan yields no pages, for example when every page was dropped as
        // blank.
        return pages;
    }
}
