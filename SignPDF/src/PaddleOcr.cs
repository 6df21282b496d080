using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using RapidOcrNet;
using SkiaSharp;

namespace SignPDF;

/// <summary>
///     RapidOCR line recognition on ONNX models shipped with the app. The page is
///     handed over by copying its BGRA data into an SKBitmap.
/// </summary>
internal static class PaddleOcr
{
    /// <summary>
    /// One lock guards both the Latin engine and the per-script dictionary, so models are loaded
    /// once even when callers race.
    /// </summary>
    private static readonly object InitGate = new();

    // One transcription at a time.
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// A null value is cached for a script that failed, so a missing model is not probed again on
    /// every page.
    /// </summary>
    private static readonly Dictionary<OcrScript, RapidOcr> Scripts = new();
    private static RapidOcr _ocr;
    /// <summary>
    /// Set before loading, so a failed or missing Latin model is never retried for the life of the
    /// process.
    /// </summary>
    private static bool _tried;

    private static RapidOcr Engine()
    {
        lock (InitGate)
        {
            if (_tried)
                return _ocr;
            _tried = true;
            try
            {
                var srcDir = Path.Combine(AppContext.BaseDirectory, "models", "v5");
                // The Latin model file acts as a marker for an installed model set. Without it
                // there is no engine and ReadAsync returns null.
                if (!File.Exists(Path.Combine(srcDir, "latin_PP-OCRv5_rec_mobile_infer.onnx")))
                    return null;
                var o = new RapidOcr();
                o.InitModels();
                _ocr = o;
            }
            catch
            {
                _ocr = null;
            }

            return _ocr;
        }
    }

    // Each script gets its own small recogniser on the same v5 detector and
    // angle net. The dictionary is read back by index, so the model and its
    // charset have to be a matched pair: getting either wrong fails quietly,
    // a confident string of wrong letters.
    private static RapidOcr Engine(OcrScript script)
    {
        // Latin uses the library's default models and never enters the dictionary.
        if (script == OcrScript.Latin)
            return Engine();
        lock (InitGate)
        {
            if (Scripts.TryGetValue(script, out var e))
                return e;
            var (r,
                d) = script switch
                     {
                         OcrScript.Cyrillic => ("cyrillic_PP-OCRv5_rec_mobile.onnx", "ppocrv5_cyrillic_dict.txt"),
                         OcrScript.Greek => ("el_PP-OCRv5_rec_mobile.onnx", "ppocrv5_el_dict.txt"),
                         OcrScript.Korean => ("korean_PP-OCRv5_rec_mobile.onnx", "ppocrv5_korean_dict.txt"),
                         // Chinese and Japanese both read with the Chinese model.
                         _ => ("ch_PP-OCRv5_rec_mobile.onnx", "ppocrv5_dict.txt")
                     };
            var v5 = Path.Combine(AppContext.BaseDirectory, "models", "v5");
            var ocr = Path.Combine(AppContext.BaseDirectory, "models", "ocr");
            try
            {
                // A script whose model is not installed gets no engine.
                var ok = File.Exists(Path.Combine(ocr, r));
                // The detector and angle net always come from v5, while the recogniser and its
                // charset come from the ocr folder.
                e = ok ? new RapidOcr() : null;
                if (e != null)
                    e.InitModels(Path.Combine(v5, "ch_PP-OCRv5_mobile_det.onnx"),
                                 Path.Combine(v5, "ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx"),
                                 Path.Combine(ocr, r),
                                 Path.Combine(ocr, d));
            }
            catch
            {
                e = null;
            }

            Scripts[script] = e;
            return e;
        }
    }

    /// <summary>
    ///     Transcribe a bitmap; (text, per-source-char rects in PDF points). <paramref name="k" /> is the
    ///     page points per render pixel, used to map the model's pixel boxes back to page points.
    /// </summary>
    public static async Task<(string Text, RectangleF[] Boxes)?> ReadAsync(Bitmap bmp, float k, OcrScript script = OcrScript.Latin, int resize = 1600)
    {
        // Model loading can be slow and holds the lock, so it runs off the calling thread.
        var engine = await Task.Run(() => Engine(script));
        if (engine == null)
            return null;
        // The copy is made before waiting on the gate, so the caller's Bitmap is free again as
        // soon as ToSkia returns.
        var sk = ToSkia(bmp);
        try
        {
            await Gate.WaitAsync();
            RapidOcrNet.OcrResult res;
            try
            {
                // The page is scaled to the given size before detection; the angle
                // net turns rotated lines upright.
                var opt = RapidOcrOptions.Default with
                          {
                              ImgResize = resize, DoAngle = true, MostAngle = true
                          };
                // Release stays in finally so that a throwing Detect cannot leave later calls
                // waiting forever.
                res = await Task.Run(() => engine.Detect(sk, opt));
            }
            catch
            {
                // Any engine failure reads as no text, the same as a missing model.
                return null;
            }
            finally
            {
                Gate.Release();
            }

            var text = new System.Text.StringBuilder();
            var rects = new List<RectangleF>();
            foreach (var b in res.TextBlocks)
            {
                var t = b.Text ?? "";
                if (t.Length == 0 || b.BoxPoints == null || b.BoxPoints.Length < 4)
                    continue;
                // The model returns one box per line, so the line's width is shared
                // evenly by its characters.
                float x0 = b.BoxPoints.Min(p => p.X), x1 = b.BoxPoints.Max(p => p.X);
                float yTop = b.BoxPoints.Min(p => p.Y), yBot = b.BoxPoints.Max(p => p.Y);
                // The character cell width is taken from the box's bounding extent. For example, a
                // 300-pixel line holding 10 characters gives a 30-pixel cell, and at k = 0.5 that
                // is 15 points per character.
                var cw = (x1 - x0) / Math.Max(1, t.Length);
                for (var i = 0; i < t.Length; i++)
                {
                    text.Append(t[i]);
                    // Pixel coordinates are multiplied by k to give page points.
                    rects.Add(new RectangleF((x0 + i * cw) * k, yTop * k, cw * k, (yBot - yTop) * k));
                }

                // Each line ends with a newline paired with an empty rect, so text and rects keep
                // the same length and index i in one matches index i in the other.
                text.Append('\n');
                rects.Add(RectangleF.Empty);
            }

            // A page with no usable blocks returns null rather than an empty result.
            return text.Length == 0 ? null : (text.ToString(), rects.ToArray());
        }
        finally
        {
            sk?.Dispose();
        }
    }

    /// <summary>BGRA32 Bitmap to SKBitmap BGRA8888 (same channel order, a straight copy).</summary>
    private static SKBitmap ToSkia(Bitmap src)
    {
        // Locking as 32bppArgb makes GDI+ convert any other pixel format, so each row is BGRA in
        // memory.
        var d = src.LockBits(new Rectangle(0, 0, src.Width, src.Height),
                             ImageLockMode.ReadOnly,
                             PixelFormat.Format32bppArgb);
        try
        {
            var s = new SKBitmap(new SKImageInfo(src.Width, src.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
            // Only Width*4 bytes are copied per row, because the source Stride and the target
            // RowBytes can both include padding.
            var rowBytes = src.Width * 4;
            var pixels = s.GetPixels();
            var row = new byte[rowBytes];
            for (var y = 0; y < src.Height; y++)
            {
                // Rows go through a managed buffer, since Marshal.Copy cannot copy directly from
                // one pointer to another.
                Marshal.Copy(d.Scan0 + y * d.Stride, row, 0, rowBytes);
                Marshal.Copy(row, 0, pixels + y * s.RowBytes, rowBytes);
            }

            return s;
        }
        finally
        {
            src.UnlockBits(d);
        }
    }
}
