// Stand-in for the RapidOcrNet members PaddleOcr calls. The package ships only net8+ libraries, so it cannot load under
// Mono; this reads the image with Debian's `tesseract` instead (stubs/WinRT/Tesseract.cs) and gives one text block per
// line, with the line's corner points in the image's pixels, as RapidOcr does. The ONNX model files are not read.
using SkiaSharp;
using Windows.Media.Ocr;

namespace RapidOcrNet;

public sealed record RapidOcrOptions
{
    public static RapidOcrOptions Default => new();
    /// <summary>RapidOcr's detection size; tesseract reads the image at its own size.</summary>
    public int ImgResize { get; init; } = 1024;
    public bool DoAngle { get; init; }
    public bool MostAngle { get; init; }
}

public sealed class TextBlock
{
    public string Text { get; init; } = "";
    public SKPointI[] BoxPoints { get; init; } = [];
}

public sealed class OcrResult
{
    public TextBlock[] TextBlocks { get; init; } = [];
}

public sealed class RapidOcr
{
    string? _lang;

    /// <summary>The default (Latin) models: tesseract's English.</summary>
    public void InitModels() => Use("eng");

    /// <summary>A script's recogniser, named by its model file: the tesseract language that reads that script.</summary>
    public void InitModels(string detPath, string clsPath, string recPath, string keysPath)
    {
        string rec = Path.GetFileName(recPath);
        Use(rec.StartsWith("cyrillic") ? "rus" : rec.StartsWith("el_") ? "ell" : rec.StartsWith("korean") ? "kor" : "chi_sim");
    }

    void Use(string lang)
    {
        if (!Tesseract.Has(lang)) throw new InvalidOperationException($"tesseract has no '{lang}' data");
        _lang = lang;
    }

    public OcrResult Detect(SKBitmap image, RapidOcrOptions options)
    {
        if (_lang == null) throw new InvalidOperationException("InitModels was not called");
        string png = Path.Combine(Path.GetTempPath(), "rapid-" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            using (var f = File.Create(png))
                image.Encode(f, SKEncodedImageFormat.Png, 100);
            var blocks = Tesseract.Read(png, _lang)
                .GroupBy(w => (w.Block, w.Par, w.Line))
                .Select(g =>
                {
                    int l = g.Min(w => w.Box.Left), t = g.Min(w => w.Box.Top);
                    int r = g.Max(w => w.Box.Right), b = g.Max(w => w.Box.Bottom);
                    return new TextBlock
                    {
                        Text = string.Join(" ", g.Select(w => w.Text)),
                        BoxPoints = [new(l, t), new(r, t), new(r, b), new(l, b)],
                    };
                })
                .ToArray();
            return new OcrResult { TextBlocks = blocks };
        }
        finally { File.Delete(png); }
    }
}
