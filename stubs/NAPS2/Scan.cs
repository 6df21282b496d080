// Stand-in for the scanner SDK (NAPS2): only the members ScanService calls. The scanner is a device, so every
// driver offers one stand-in scanner whose paper is the image files in the folder SIGNPDF_SCANNER_PAPER names:
// the glass takes the first file (a blank sheet when there is none), the feeder takes them all, in name order.
using System.Runtime.CompilerServices;
using NAPS2.Images;
using NAPS2.Ocr;
using NAPS2.Scan.Exceptions;

namespace NAPS2.Scan
{
    public enum Driver { Wia, Twain, Escl }
    public enum PaperSource { Flatbed, Feeder, Duplex, Auto }
    public enum BitDepth { Color, Grayscale, BlackAndWhite }
    public enum HorizontalAlign { Left, Center, Right }
    public enum PageSizeUnit { Inch, Centimetre, Millimetre }

    public sealed class PageSize(decimal width, decimal height, PageSizeUnit unit)
    {
        decimal PerInch => unit switch { PageSizeUnit.Millimetre => 25.4m, PageSizeUnit.Centimetre => 2.54m, _ => 1m };
        public decimal WidthInInches => width / PerInch;
        public decimal HeightInInches => height / PerInch;
    }

    public sealed record ScanDevice(Driver Driver, string ID, string Name, string? IconUri = null, string? ConnectionUri = null);

    public sealed class ScanOptions
    {
        public Driver Driver { get; set; }
        public ScanDevice? Device { get; set; }
        public PaperSource PaperSource { get; set; }
        public PageSize? PageSize { get; set; }
        public int Dpi { get; set; }
        public BitDepth BitDepth { get; set; }
        public HorizontalAlign PageAlign { get; set; }
        public int ScaleRatio { get; set; } = 1;
        public int Brightness { get; set; }
        public int Contrast { get; set; }
        public bool UseNativeUI { get; set; }
        public IntPtr DialogParent { get; set; }
        public bool ExcludeBlankPages { get; set; }
        public int BlankPageWhiteThreshold { get; set; }
    }

    public sealed record MetadataCaps(string? Manufacturer, string? Model);
    public sealed record PaperSourceCaps(bool SupportsFlatbed, bool SupportsFeeder, bool SupportsDuplex, bool CanCheckIfFeederHasPaper);
    public sealed record DpiCaps(IReadOnlyList<int>? Values, IReadOnlyList<int>? CommonValues);
    public sealed record BitDepthCaps(bool SupportsColor, bool SupportsGrayscale, bool SupportsBlackAndWhite);
    public sealed record PageSizeCaps(PageSize? ScanArea);
    public sealed record PerSourceCaps(DpiCaps? DpiCaps, BitDepthCaps? BitDepthCaps, PageSizeCaps? PageSizeCaps);
    public sealed record ScanCaps(MetadataCaps? MetadataCaps, PaperSourceCaps? PaperSourceCaps,
        PerSourceCaps? FlatbedCaps, PerSourceCaps? FeederCaps, PerSourceCaps? DuplexCaps);

    public sealed class ScanningContext(ImageContext imageContext)
    {
        public ImageContext ImageContext { get; } = imageContext;
        public TesseractOcrEngine? OcrEngine { get; set; }
        // The stand-in scanner needs no 32-bit worker process.
        public void SetUpWin32Worker() { }
    }

    public sealed class PageStartEventArgs(int pageNumber) : EventArgs { public int PageNumber => pageNumber; }
    public sealed class PageProgressEventArgs(int pageNumber, double progress) : EventArgs
    {
        public int PageNumber => pageNumber;
        public double Progress => progress;
    }

    public sealed class ScanController(ScanningContext context)
    {
        public const string PaperVariable = "SIGNPDF_SCANNER_PAPER";
        static readonly string[] ImageTypes = [".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff"];

        // When false, a scan that fails just ends early, as the SDK does.
        public bool PropagateErrors { get; set; }
        public event EventHandler<PageStartEventArgs>? PageStart;
        public event EventHandler<PageProgressEventArgs>? PageProgress;

        static string? PaperFolder => Environment.GetEnvironmentVariable(PaperVariable) is { Length: > 0 } d
            && Directory.Exists(d) ? d : null;
        static string IdOf(Driver d) => "stand-in-" + d.ToString().ToLowerInvariant();

        /// <summary>
        /// Each call yields at most this one device, named after the driver asked, whereas the SDK
        /// lists every device the driver finds.
        /// </summary>
        public async IAsyncEnumerable<ScanDevice> GetDevices(ScanOptions options, [EnumeratorCancellation] CancellationToken ct = default)
        {
            await Task.Yield();
            ct.ThrowIfCancellationRequested();
            // Without its paper folder the stand-in scanner is not connected.
            if (PaperFolder is not null)
                yield return new ScanDevice(options.Driver, IdOf(options.Driver), $"Stand-in scanner ({options.Driver.ToString().ToUpperInvariant()})");
        }

        static string Connected(ScanDevice? device) =>
            device is not null && PaperFolder is { } dir && device.ID == IdOf(device.Driver) ? dir : throw new DeviceNotFoundException();

        public Task<ScanCaps> GetCaps(ScanDevice device, CancellationToken ct = default)
        {
            Connected(device);
            // These capabilities are fixed and the same for every driver, whereas the SDK asks the
            // device for them; flatbed and feeder share one set, and duplex has none.
            var source = new PerSourceCaps(new DpiCaps([75, 100, 150, 200, 300, 400, 600, 1200], [100, 150, 200, 300, 600]),
                new BitDepthCaps(true, true, true), new PageSizeCaps(new PageSize(8.5m, 14m, PageSizeUnit.Inch)));
            return Task.FromResult(new ScanCaps(new MetadataCaps("Sign PDF", "Stand-in scanner"),
                new PaperSourceCaps(true, true, false, true), source, source, null));
        }

        public async IAsyncEnumerable<ProcessedImage> Scan(ScanOptions options, [EnumeratorCancellation] CancellationToken ct = default)
        {
            List<string?> sheets;
            try { sheets = Sheets(options); }
            catch (ScanDriverException) when (!PropagateErrors) { yield break; }
            for (var i = 0; i < sheets.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                // Progress comes once per page, already at 1.0 when the page is done, whereas the
                // SDK reports it while the page transfers.
                PageStart?.Invoke(this, new PageStartEventArgs(i + 1));
                var image = await Task.Run(() => Page(sheets[i], options), ct);
                PageProgress?.Invoke(this, new PageProgressEventArgs(i + 1, 1.0));
                yield return image;
            }
        }

        // The sheets the paper source takes: null is the empty glass.
        static List<string?> Sheets(ScanOptions o)
        {
            var files = Directory.GetFiles(Connected(o.Device))
                .Where(f => ImageTypes.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).ToList<string?>();
            return o.PaperSource switch
            {
                PaperSource.Duplex => throw new NoDuplexSupportException(),
                PaperSource.Feeder when files.Count == 0 => throw new DeviceFeederEmptyException(),
                PaperSource.Feeder => files,
                PaperSource.Auto when files.Count > 0 => files,
                _ => [files.FirstOrDefault()],
            };
        }

        // The sheet fitted into the scan area at the asked resolution, aligned as asked, in the asked bit depth.
        static ProcessedImage Page(string? sheet, ScanOptions o)
        {
            var size = o.PageSize ?? new PageSize(210, 297, PageSizeUnit.Millimetre);
            var dpi = (o.Dpi > 0 ? o.Dpi : 300) / (float)Math.Max(1, o.ScaleRatio);
            var w = (int)Math.Round((double)size.WidthInInches * dpi);
            var h = (int)Math.Round((double)size.HeightInInches * dpi);
            var page = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            page.SetResolution(dpi, dpi);
            using (var g = Graphics.FromImage(page))
            {
                g.Clear(Color.White);
                if (sheet is not null)
                {
                    using var paper = Image.FromFile(sheet);
                    var k = Math.Min((double)w / paper.Width, (double)h / paper.Height);
                    var pw = (int)Math.Round(paper.Width * k);
                    var x = o.PageAlign switch { HorizontalAlign.Left => 0, HorizontalAlign.Center => (w - pw) / 2, _ => w - pw };
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(paper, x, 0, pw, (int)Math.Round(paper.Height * k));
                }
            }
            if (o.BitDepth == BitDepth.Color) return new ProcessedImage(page);
            using (page) return new ProcessedImage(Pixels.Tone(page, o.BitDepth == BitDepth.BlackAndWhite));
        }
    }
}

namespace NAPS2.Scan.Exceptions
{
    public class ScanDriverException(string message) : Exception(message);
    public sealed class DeviceNotFoundException() : ScanDriverException("The device was not found.");
    public sealed class DeviceWarmingUpException() : ScanDriverException("The device is warming up.");
    public sealed class DeviceCommunicationException() : ScanDriverException("The connection to the device was lost.");
    public sealed class NoFeederSupportException() : ScanDriverException("The device has no feeder.");
    public sealed class NoDuplexSupportException() : ScanDriverException("The device does not scan both sides.");
    public sealed class DeviceOfflineException() : ScanDriverException("The device is offline.");
    public sealed class DeviceBusyException() : ScanDriverException("The device is busy.");
    public sealed class DeviceCoverOpenException() : ScanDriverException("The device cover is open.");
    public sealed class DevicePaperJamException() : ScanDriverException("Paper is jammed in the device.");
    public sealed class DeviceFeederEmptyException() : ScanDriverException("The feeder is empty.");
}
