// Stand-in for the scanner SDK's (NAPS2) PDF export: only the members ScanService calls. Each image becomes a
// page at its own resolution, written through PDFsharp; with OCR asked, the Tesseract engine set on the context
// gives each page an invisible text layer laid over the image.
using NAPS2.Images;
using NAPS2.Ocr;
using NAPS2.Scan;
using NAPS2.Util;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace NAPS2.Pdf;

public sealed class PdfExportParams;

public sealed class PdfExporter(ScanningContext context)
{
    // False when the job was cancelled.
    public Task<bool> Export(string path, IList<ProcessedImage> images, PdfExportParams exportParams,
        OcrParams? ocrParams = null, ProgressHandler progress = default) => Task.Run(() =>
    {
        var ocr = ocrParams?.LanguageCode is { Length: > 0 } ? context.OcrEngine : null;
        using var doc = new PdfDocument();
        for (var i = 0; i < images.Count; i++)
        {
            if (progress.IsCancellationRequested) return false;
            var bmp = images[i].Bitmap;
            var dpi = bmp.HorizontalResolution > 0 ? bmp.HorizontalResolution : 96f;
            var page = doc.AddPage();
            page.Width = XUnit.FromPoint(bmp.Width * 72.0 / dpi);
            page.Height = XUnit.FromPoint(bmp.Height * 72.0 / (bmp.VerticalResolution > 0 ? bmp.VerticalResolution : dpi));
            using var gfx = XGraphics.FromPdfPage(page);
            var area = new XRect(0, 0, page.Width.Point, page.Height.Point);
            using (var ms = new MemoryStream())
            {
                Pixels.Save(bmp, ms, ImageFileFormat.Jpeg, 90);
                ms.Position = 0;
                using var xi = XImage.FromStream(ms);
                gfx.DrawImage(xi, area);
            }
            if (ocr is not null) TextLayer(gfx, area, bmp, dpi, ocr, ocrParams!, progress.CancelToken);
            progress.Report(i + 1, images.Count);
        }
        doc.Save(path);
        return true;
    });

    static void TextLayer(XGraphics gfx, XRect area, Bitmap bmp, float dpi, TesseractOcrEngine ocr, OcrParams p, CancellationToken ct)
    {
        var png = Path.Combine(Path.GetTempPath(), "naps2_ocr_" + Guid.NewGuid().ToString("N") + ".png");
        string? layer = null;
        try
        {
            // Preprocessing hands the engine a grey copy of the page.
            var preprocess = p.Mode is OcrMode.FastestPreprocess or OcrMode.BestPreprocess;
            using (var f = File.Create(png))
            using (var src = preprocess ? Pixels.Tone(bmp, false) : null)
                Pixels.Save(src ?? bmp, f, ImageFileFormat.Png, -1);
            layer = ocr.TextLayer(png, dpi, p, ct);
            if (layer is null) return;
            using var form = XPdfForm.FromFile(layer);
            gfx.DrawImage(form, area);
        }
        finally
        {
            File.Delete(png);
            if (layer is not null) File.Delete(layer);
        }
    }
}
