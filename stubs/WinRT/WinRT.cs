// Stand-in for the Windows Runtime members PageReader and PdfRasterizer call (Windows.Media.Ocr, Windows.Graphics.Imaging,
// Windows.Storage, Windows.Data.Pdf). There is no Windows Runtime here: OCR hands on to Debian's `tesseract` (Tesseract.cs),
// images decode through System.Drawing, and the Windows.Data.Pdf renderer, which has no counterpart, refuses by throwing
// (pdfium renders the pages).
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new global::Windows.Storage.Streams.Buffer(source);
    }
}

namespace Windows.Foundation
{
    public struct Rect
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Rect(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
    }
}

namespace Windows.UI
{
    public struct Color { public byte A, R, G, B; }
}

namespace Windows.Globalization
{
    public sealed class Language(string languageTag)
    {
        public string LanguageTag { get; } = languageTag;
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer { }

    internal sealed class Buffer(byte[] data) : IBuffer
    {
        public byte[] Data { get; } = data;
    }

    /// <summary>A random-access stream in memory, over a MemoryStream.</summary>
    public sealed class InMemoryRandomAccessStream : IDisposable
    {
        readonly MemoryStream _s = new();

        public Task<uint> WriteAsync(IBuffer buffer)
        {
            var data = ((Buffer)buffer).Data;
            _s.Write(data, 0, data.Length);
            return Task.FromResult((uint)data.Length);
        }

        public void Seek(ulong position) => _s.Position = (long)position;

        public Stream AsStream() => _s;

        public void Dispose() => _s.Dispose();
    }
}

namespace Windows.Storage
{
    public sealed class StorageFile
    {
        public string Path { get; private init; } = "";

        public static Task<StorageFile> GetFileFromPathAsync(string path) =>
            File.Exists(path) ? Task.FromResult(new StorageFile { Path = path }) : throw new FileNotFoundException(null, path);
    }
}

namespace Windows.Data.Pdf
{
    /// <summary>The Windows PDF renderer has no counterpart here: opening refuses (pdfium renders the pages).</summary>
    public sealed class PdfDocument
    {
        public static Task<PdfDocument> LoadFromFileAsync(StorageFile file) =>
            throw new NotSupportedException("Windows.Data.Pdf is not available on this platform.");

        public PdfPage GetPage(uint index) => throw new NotSupportedException("Windows.Data.Pdf is not available on this platform.");
    }

    public sealed class PdfPage : IDisposable
    {
        public Task RenderToStreamAsync(InMemoryRandomAccessStream stream, PdfPageRenderOptions options) =>
            throw new NotSupportedException("Windows.Data.Pdf is not available on this platform.");

        public void Dispose() { }
    }

    public sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
        public Windows.UI.Color BackgroundColor { get; set; }
        public Guid BitmapEncoderId { get; set; }
    }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Bgra8 = 87 }

    public enum BitmapAlphaMode { Premultiplied = 0 }

    public static class BitmapEncoder
    {
        public static Guid BmpEncoderId { get; } = new("69be8bb4-d66d-47c8-865a-ed1589433782");
    }

    /// <summary>Decodes an image stream (BMP, PNG, JPEG …) through System.Drawing.</summary>
    public sealed class BitmapDecoder
    {
        readonly byte[] _data;
        BitmapDecoder(byte[] data) => _data = data;

        public static Task<BitmapDecoder> CreateAsync(InMemoryRandomAccessStream stream)
        {
            var s = stream.AsStream();
            var ms = new MemoryStream();
            s.CopyTo(ms);
            return Task.FromResult(new BitmapDecoder(ms.ToArray()));
        }

        public Task<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat format, BitmapAlphaMode alpha)
        {
            using var ms = new MemoryStream(_data);
            using var b = new Bitmap(ms);
            return Task.FromResult(new SoftwareBitmap(new Bitmap(b)));
        }
    }

    /// <summary>Decoded pixels, held as a GDI+ bitmap.</summary>
    public sealed class SoftwareBitmap : IDisposable
    {
        internal Bitmap Pixels { get; }
        internal SoftwareBitmap(Bitmap pixels) => Pixels = pixels;
        public void Dispose() => Pixels.Dispose();
    }
}

namespace Windows.Media.Ocr
{
    /// <summary>A recogniser for one language, reading through tesseract's traineddata for it.</summary>
    public sealed class OcrEngine
    {
        readonly string _lang;
        OcrEngine(string lang) => _lang = lang;

        public static uint MaxImageDimension => 10000;

        /// <summary>The engine for the user's own language (the UI culture), or null when tesseract has none for it.</summary>
        public static OcrEngine? TryCreateFromUserProfileLanguages()
        {
            var name = CultureInfo.CurrentUICulture.Name;
            return name.Length == 0 ? null : TryCreateFromLanguage(new Globalization.Language(name));
        }

        /// <summary>The engine for a BCP-47 tag, or null when tesseract has no data for that language.</summary>
        public static OcrEngine? TryCreateFromLanguage(Globalization.Language language)
        {
            string tag = language.LanguageTag;
            // Tesseract names its data by ISO 639-2 codes, with a few script variants of its own.
            string code = tag.ToLowerInvariant() switch
            {
                "zh-hans" or "zh-cn" => "chi_sim",
                "zh-hant" or "zh-tw" => "chi_tra",
                "sr-latn" => "srp_latn",
                _ => ThreeLetter(tag),
            };
            return Tesseract.Has(code) ? new OcrEngine(code) : null;
        }

        static string ThreeLetter(string tag)
        {
            try { return new CultureInfo(tag).ThreeLetterISOLanguageName; }
            catch (CultureNotFoundException) { return ""; }
        }

        public Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            string png = Path.Combine(Path.GetTempPath(), "ocr-" + Guid.NewGuid().ToString("N") + ".png");
            bitmap.Pixels.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            return Task.Run(() =>
            {
                try
                {
                    var lines = Tesseract.Read(png, _lang)
                        .GroupBy(w => (w.Block, w.Par, w.Line))
                        .Select(g => new OcrLine(g.Select(w => new OcrWord(w.Text,
                            new Foundation.Rect(w.Box.X, w.Box.Y, w.Box.Width, w.Box.Height))).ToList()))
                        .ToList();
                    return new OcrResult(lines);
                }
                finally { File.Delete(png); }
            });
        }
    }

    public sealed class OcrResult(IReadOnlyList<OcrLine> lines)
    {
        public IReadOnlyList<OcrLine> Lines { get; } = lines;
    }

    public sealed class OcrLine(IReadOnlyList<OcrWord> words)
    {
        public IReadOnlyList<OcrWord> Words { get; } = words;
    }

    public sealed class OcrWord(string text, Foundation.Rect boundingRect)
    {
        public string Text { get; } = text;
        public Foundation.Rect BoundingRect { get; } = boundingRect;
    }
}
