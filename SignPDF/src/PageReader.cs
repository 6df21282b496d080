using System.Drawing;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.RegularExpressions;

namespace SignPDF;

/// <summary>
/// One page's readable content, resolved once for every later pass: the text layer when the
/// page has one, the OCR engine otherwise.
/// </summary>
internal static class PageReader
{
    const int MinTextChars = 20;

    static readonly Regex Common = new(
        @"\b(the|and|of|date|report|test|material|customer|number|no|part|order|quality|inspection|certificate|serial|heat|qty|page|supplier|data|si|de|pentru|nr|client|raport|certificat)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    static Windows.Media.Ocr.OcrEngine? _engine;
    static bool _engineTried;

    public static async Task<PageFacts> ReadAsync(string path, int pageIndex, PageGeom geom)
    {
        var layer = await Task.Run(() => PdfRasterizer.ExtractText(path, pageIndex));
        string text = layer?.Text ?? "";
        var boxes = layer?.Boxes ?? [];
        bool ocr = false;

        // Thin layer? Many PDFs carry a text layer that is really an encoding, so length
        // alone misses the damage. Check for it: an encoding shifted back by the cipher
        // reads as common words, while real text does not.
        bool empty = text.Count(char.IsLetterOrDigit) < MinTextChars;
        // The encoding check runs only on a layer that has enough letters, because a near-empty
        // layer already goes to OCR.
        bool encoded = !empty && LooksEncoded(text);
        if (empty || encoded)
        {
            var viaOcr = await OcrAsync(path, pageIndex, geom);
            // On an encoded layer any reading with enough letters beats the damaged one;
            // otherwise the reading with more letters wins.
            int score = viaOcr is { } o ? o.Text.Count(char.IsLetterOrDigit) : 0;
            // A null OCR result, or one that loses the comparison, leaves the layer's text and
            // boxes in place and FromOcr stays false.
            if (viaOcr is not null &&
                (encoded ? score >= MinTextChars : score > text.Count(char.IsLetterOrDigit)))
            {
                (text, boxes) = viaOcr.Value;
                ocr = true;
            }
        }

        string plain = ToPlain(text);
        return new PageFacts { Text = text, Plain = plain, Boxes = boxes, FromOcr = ocr, Dates = DateFinder.Find(text, plain, boxes) };
    }

    /// <summary>A layer that does not look like text: common glue words read for nearly
    /// nothing, while the same layer shifted the other way reads for a lot.</summary>
    public static bool LooksEncoded(string text)
    {
        var shifted = new StringBuilder(text.Length);
        foreach (char c in text)
            shifted.Append(c is >= '$' and <= ']' ? (char)(c + 29) : c);
        int real = Common.Matches(text).Count;
        int back = Common.Matches(shifted.ToString()).Count;
        // At least three hits after the shift, and more than twice the hits in the raw text; a
        // layer with real words in it needs a clearly stronger shifted reading before it counts as
        // encoded.
        return back >= 3 && back > real * 2;
    }

    /// <summary>A new engine on the owner's own languages, or English.</summary>
    static Windows.Media.Ocr.OcrEngine? NewEngine() =>
        Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages()
        ?? Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language("en-US"));

    static Windows.Media.Ocr.OcrEngine? Engine()
    {
        // The engine is created once, under the lock, so a page read at the same time waits for it.
        // A failed creation is remembered as null too, so it is never retried.
        lock (Engines)
        {
            if (_engineTried) return _engine;
            _engineTried = true;
            _engine = Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages()
                   ?? Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language("en-US"));
            return _engine;
        }
    }

    /// <summary>Engines for explicit OCR languages; a language without an installed
    /// recognizer is remembered as null and falls back to the owner's own engine.</summary>
    static readonly Dictionary<string, Windows.Media.Ocr.OcrEngine?> Engines =
        new(StringComparer.OrdinalIgnoreCase);

    static Windows.Media.Ocr.OcrEngine? EngineFor(string? lang)
    {
        if (string.IsNullOrEmpty(lang)) return Engine();          // none named: the owner's own
        lock (Engines)
        {
            if (!Engines.TryGetValue(lang, out var e))
            {
                try { e = Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language(lang)); }
                catch { e = null; }
                // A failed language is stored as null, so a later call does not try to build it
                // again.
                Engines[lang] = e;
            }
            return e ?? Engine();        // no recognizer for it: the owner's own
        }
    }

    /// <summary>OCR into plain text with one rectangle per character in the PDF's own
    /// space — the character map the search box, the manual mark and the AI resolve against.</summary>
    public static async Task<(string Text, RectangleF[] Boxes, bool Ok)> ReadTextAsync(string path, int pageIndex, PageGeom geom, string? lang)
    {
        var layer = await Task.Run(() => PdfRasterizer.ExtractText(path, pageIndex));
        string layerText = layer?.Text ?? "";
        var layerBoxes = layer?.Boxes ?? [];

        bool thin = layerText.Count(char.IsLetterOrDigit) < MinTextChars;
        bool encoded = !thin && LooksEncoded(layerText);
        if (!thin && !encoded)
            return (layerText, layerBoxes, false);        // readable text already; nothing to read

        // Paddle reads the language's whole script at once.
        (string Text, RectangleF[] Boxes)? paddle = null;
        var pl = OcrLanguages.Find(lang);
        if (pl is not null)
        {
            // The page at 300 px/inch, bounded; the boxes come back in the render's pixels,
            // the page's own points are a constant scale away.
            int render = (int)Math.Clamp(geom.VisualWidth * 300 / 72, 1200, 4000);
            using var page = await PdfRasterizer.RenderAsync(path, pageIndex, render);
            // The scale is page points per render pixel, so Paddle's boxes come back in the same
            // space as the layer's boxes.
            paddle = await PaddleOcr.ReadAsync(page, geom.VisualWidth / page.Width, pl.Script, 2600);
        }

        // Fall back to the language's own recognizer when Paddle read next to nothing.
        var win = (paddle?.Text ?? "").Count(char.IsLetterOrDigit) >= 3
            ? paddle
            : await OcrAsync(path, pageIndex, geom, EngineFor(lang), false);
        // Paddle's reading is used when it has three or more letters or digits; otherwise the
        // Windows recognizer reads the page and takes no Paddle pass on top.
        int best = win?.Text.Count(char.IsLetterOrDigit) ?? 0;
        // An encoded layer is kept only when OCR could not read the page at all;
        // otherwise the reading with more letters decides.
        return (win is { } && best > (encoded ? 0 : layerText.Count(char.IsLetterOrDigit))
                ? (win.Value.Text, win.Value.Boxes, true)
                : (layerText, layerBoxes, false));
    }

    /// <summary>
    /// A single permit: only one recognize call on a shared engine runs at a time.
    /// </summary>
    static readonly SemaphoreSlim OcrGate = new(1, 1);

    /// <summary>The machine's workers for reading two or more pages at once — half of them,
    /// at least one, never more than four (each carries its own model copies).</summary>
    public static readonly int OcrParallel = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);

    /// <summary>
    /// The number of permits bounds how many pooled engines read at once, and so how many spare
    /// engines can exist.
    /// </summary>
    static readonly SemaphoreSlim PoolGate = new(OcrParallel, OcrParallel);
    static readonly System.Collections.Concurrent.ConcurrentBag<Windows.Media.Ocr.OcrEngine> Spare = [];

    /// <summary>OCR the page: per-character boxes in the PDF's own unrotated space.</summary>
    static async Task<(string Text, RectangleF[] Boxes)?> OcrAsync(string path, int pageIndex,
        PageGeom geom, Windows.Media.Ocr.OcrEngine? chosen = null, bool hybrid = true)
    {
        // The named engine first, the owner's own otherwise.
        var eng = chosen ?? Engine();

        // No Windows recognizer at all: Paddle's Latin reading is the whole answer.
        if (eng == null)
        {
            using var pagePx = await PdfRasterizer.RenderAsync(path, pageIndex,
                (int)Math.Clamp(geom.VisualWidth * 300 / 72, 600, 4000));
            var viaPaddle = await PaddleOcr.ReadAsync(pagePx, geom.VisualWidth / pagePx.Width, OcrScript.Latin, 1600);
            if (viaPaddle != null) return (viaPaddle.Value.Text, viaPaddle.Value.Boxes);
            return null;
        }

        // Render dense enough for the OCR to read small print, within what the engine takes.
        int widthPx = (int)Math.Clamp(geom.VisualWidth * 300 / 72, 600,
            Math.Min(4000, (int)Windows.Media.Ocr.OcrEngine.MaxImageDimension));
        using var bmp = await PdfRasterizer.RenderAsync(path, pageIndex, widthPx);
        float k = geom.VisualWidth / bmp.Width;                    // render pixels → PDF points

        using var soft = await ToSoftwareBitmapAsync(bmp);

        // Each engine object serializes its own calls: the pooled path takes a spare engine
        // of its own, so pages read side by side. A named engine, or the shared one the pool
        // falls back on, goes through the single gate.
        Windows.Media.Ocr.OcrResult result;
        // A named engine is shared by every caller for that language, so its calls go through the
        // single gate.
        if (chosen is not null)
        {
            await OcrGate.WaitAsync();
            try { result = await chosen.RecognizeAsync(soft); }
            finally { OcrGate.Release(); }
        }
        else
        {
            await PoolGate.WaitAsync();
            Windows.Media.Ocr.OcrEngine own;
            // A spare engine is reused when one is free; otherwise a fresh one is built, falling
            // back on the shared engine if that fails.
            if (!Spare.TryTake(out var made))
                own = NewEngine() ?? eng;
            else
                own = made;
            try
            {
                // The shared engine may be reached both here and by named or unpooled callers, so
                // it still goes through the single gate.
                if (own == eng)
                {
                    await OcrGate.WaitAsync();
                    try { result = await own.RecognizeAsync(soft); }
                    finally { OcrGate.Release(); }
                }
                else
                    result = await own.RecognizeAsync(soft);
            }
            finally { if (own != eng) Spare.Add(own); PoolGate.Release(); }
        }
        var sb = new StringBuilder();
        var boxes = new List<RectangleF>();
        foreach (var line in result.Lines)
        {
            foreach (var w in line.Words)
            {
                var r = w.BoundingRect;
                string t = w.Text;
                // Each character of a word gets an equal share of its box width; a word 40 px wide
                // with 4 letters gives four 10 px cells. The Max keeps an empty word from dividing
                // by zero.
                float cw = (float)r.Width / Math.Max(1, t.Length);           // spread a word's box across its letters
                for (int i = 0; i < t.Length; i++)
                {
                    sb.Append(t[i]);
                    // Both the offset and the size are multiplied by k, so every box lands in PDF
                    // points rather than render pixels.
                    boxes.Add(new RectangleF((float)(r.X + i * cw) * k, (float)r.Y * k, cw * k, (float)r.Height * k));
                }
                sb.Append(' ');
                // Every appended character, including separators, gets exactly one box, so Text
                // and Boxes always stay index-aligned; separators carry an empty rectangle.
                boxes.Add(RectangleF.Empty);
            }
            sb.Append('\n');
            boxes.Add(RectangleF.Empty);
        }

        // When the reading is thin or shows no date, Paddle's Latin reading of the same
        // render joins it. Hybrid readings only: on an explicit owner pick the owner's
        // language is the whole reading.
        if (hybrid && (sb.ToString().Count(char.IsLetter) < 150
            || DateFinder.Find(sb.ToString(), ToPlain(sb.ToString()), boxes.ToArray()).Count == 0))
        {
            var viaPaddle = await PaddleOcr.ReadAsync(bmp, k, OcrScript.Latin, 1600);
            if (viaPaddle != null)
            {
                // The joining newline also needs its own empty box, added next, to keep the
                // one-box-per-character alignment across the two readings.
                sb.Append('\n').Append(viaPaddle.Value.Text);
                boxes.Add(RectangleF.Empty);
                boxes.AddRange(viaPaddle.Value.Boxes);
            }
        }
        return (sb.ToString(), boxes.ToArray());
    }

    static async Task<Windows.Graphics.Imaging.SoftwareBitmap> ToSoftwareBitmapAsync(Bitmap bmp)
    {
        using var ms = new MemoryStream();
        // Going through an encoded BMP lets the WinRT decoder produce the Bgra8 premultiplied
        // bitmap the OCR engine reads.
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
        ms.Position = 0;
        using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        await stream.WriteAsync(ms.ToArray().AsBuffer());
        // The stream is rewound after writing, or the decoder would start at its end.
        stream.Seek(0);
        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
        return await decoder.GetSoftwareBitmapAsync(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
    }

    /// <summary>
    /// Text flattened for matching: accents folded out, letters lower-cased.
    /// </summary>
    public static string ToPlain(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (char ch in s)
        {
            // FormD splits an accented letter into its base letter and combining marks; keeping
            // only the first char drops the accent, so 'é' becomes 'e'.
            // Half a surrogate pair (one of an emoji's two chars) cannot be normalised alone and is kept as is.
            string n = char.IsSurrogate(ch) ? ch.ToString() : ch.ToString().Normalize(NormalizationForm.FormD);
            char c = n.Length > 0 ? n[0] : ch;
            // These letters are folded by hand into plain s, t and i, and every dash variant
            // becomes '-'.
            c = c switch { 'Ş' or 'ş' => 's', 'Ţ' or 'ţ' => 't', 'ı' => 'i', '‐' or '‑' or '–' or '—' => '-', _ => c };
            // The output has exactly one char per input char, so indexes in Plain match those in
            // Text and its boxes.
            sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Collapse every whitespace run to one space.
    /// </summary>
    public static string Squash(string s) => Regex.Replace(s, @"\s+", " ");
}
