using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SkiaSharp;
using Windows.Storage;
using Windows.Storage.Streams;

namespace SignPDF;

/// <summary>
/// Renders PDF pages and reads their text, vector and image content with PDFium,
/// falling back to Windows.Data.Pdf for pages PDFium cannot render.
/// </summary>
internal static partial class PdfRasterizer
{
    internal const int TypeText = 1, TypePath = 2, TypeImage = 3, TypeForm = 5;

    private static readonly object PdfiumLock = new();
    private static bool _pdfiumInit, _pdfiumMissing;

    // PDFium is not thread-safe: one open document per path, guarded by one lock.
    private sealed class PdfiumDoc
    {
        public IntPtr Handle;
        public GCHandle Pin;
    }

    private static readonly Dictionary<string, PdfiumDoc> PdfiumDocs =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> PdfiumFailed =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The page's content read with PDFium: glyphs with their own font, size and
    /// colour, drawn rules, fills, vector drawings and images, in view pixels.
    /// Page size is in PDF points.
    /// </summary>
    public static PageContent ReadContent(string path, int pageIndex)
    {
        string full = Path.GetFullPath(path);
        lock (PdfiumLock)
        {
            var doc = PdfiumOpen(full);
            if (doc == null) return null;
            IntPtr page = Native.FPDF_LoadPage(doc.Handle, pageIndex);
            if (page == IntPtr.Zero) return null;
            IntPtr tp = IntPtr.Zero;
            try
            {
                float pw = Native.FPDF_GetPageWidthF(page), ph = Native.FPDF_GetPageHeightF(page);
                // Device space is 8 units per PDF point, so the integer results of
                // FPDF_PageToDevice keep 1/8-point precision. Dividing by 8 brings view units back
                // to points. A 612 x 792 page becomes 4896 x 6336 device units.
                int sw = (int)Math.Round(pw * 8), sh = (int)Math.Round(ph * 8);
                var c = new PageContent { Width = pw, Height = ph };
                float pageW = Math.Max(pw, ph), pageH = Math.Max(pw, ph);

                // Maps a PDF rect with a bottom-left origin into top-left view space. The y axis
                // flips, so the corners are re-ordered with Min/Max rather than trusted.
                RectangleF View(double left, double bottom, double right, double top)
                {
                    Native.FPDF_PageToDevice(page, 0, 0, sw, sh, 0, left, top, out int bx, out int by);
                    Native.FPDF_PageToDevice(page, 0, 0, sw, sh, 0, right, bottom, out int ex, out int ey);
                    return RectangleF.FromLTRB(
                        Math.Min(bx, ex) / 8.0f, Math.Min(by, ey) / 8.0f,
                        Math.Max(bx, ex) / 8.0f, Math.Max(by, ey) / 8.0f);
                }

                // Sorts one page object into Images, Drawings, HLines, VLines or Fills. Recurses
                // into Form XObjects, with outer holding the chained matrix of the enclosing
                // forms.
                void Walk(IntPtr obj, FsMatrix? outer, int depth)
                {
                    int type = Native.FPDFPageObj_GetType(obj);
                    if (type == TypeText) return;     // glyphs are read below with their own font

                    // A Form XObject's children carry matrices relative to the
                    // form; its own matrix is chained into the context they are
                    // projected through.
                    if (type == TypeForm)
                    {
                        // Depth stops at 5 nested forms, so self-referencing or deeply nested
                        // forms cannot recurse without bound.
                        if (depth > 4) return;            // form-within-form-within-...
                        NativeLayout.FPDFPageObj_GetMatrix(obj, out FsMatrix fm);
                        // Row-vector order: the form's own matrix applies first, then the
                        // enclosing context.
                        FsMatrix fo = outer.HasValue ? Mul(fm, outer.Value) : fm;
                        int count = NativeLayout.FPDFFormObj_CountObjects(obj);
                        // When every child's bounds already fit inside the form's
                        // own bounds, the children are walked without a matrix.
                        FsMatrix? fc = fo;
                        // When the form reports no bounds, containment is not tested and the
                        // children are always walked with the chained matrix.
                        if (Native.FPDFPageObj_GetBounds(obj, out float formL, out float formB, out float formR, out float formT) != 0)
                        {
                            if (outer.HasValue)
                            {
                                var o = outer.Value;
                                var pts = new[] { Tx(o, formL, formB), Tx(o, formR, formB), Tx(o, formL, formT), Tx(o, formR, formT) };
                                formL = pts.Min(p => p.X); formR = pts.Max(p => p.X);
                                formB = pts.Min(p => p.Y); formT = pts.Max(p => p.Y);
                            }
                            bool contained = true;
                            // A child counts as contained with up to 3 points of slack on each
                            // side. The scan stops at the first child that is not contained. Text
                            // children are ignored because glyphs are read separately.
                            for (int i = 0; i < count && i < 20000 && contained; i++)
                            {
                                IntPtr kidc = NativeLayout.FPDFFormObj_GetObject(obj, (uint)i);
                                if (kidc == IntPtr.Zero || Native.FPDFPageObj_GetType(kidc) == TypeText) continue;
                                if (Native.FPDFPageObj_GetBounds(kidc, out float kidL, out float kidB, out float kidR, out float kidT) != 0)
                                    contained = kidL >= formL - 3 && kidR <= formR + 3 && kidB >= formB - 3 && kidT <= formT + 3;
                            }
                            if (contained) fc = null;
                        }
                        // The child walk is capped at 20000, like the containment scan above.
                        for (int i = 0; i < count && i < 20000; i++)
                        {
                            IntPtr kid = NativeLayout.FPDFFormObj_GetObject(obj, (uint)i);
                            if (kid != IntPtr.Zero) Walk(kid, fc, depth + 1);
                        }
                        return;
                    }

                    if (Native.FPDFPageObj_GetBounds(obj, out float left, out float bottom, out float right, out float top) == 0) return;

                    // Bounds that overhang the page are narrowed to the extent of
                    // the object's clip path, when the two overlap.
                    IntPtr clip = left < -10 || bottom < -10 || right > pageW + 10 || top > pageH + 10
                        ? NativeLayout.FPDFPageObj_GetClipPath(obj) : IntPtr.Zero;
                    if (clip != IntPtr.Zero)
                    {
                        float cl = float.MaxValue, cb = float.MaxValue,
                              cr = float.MinValue, ct = float.MinValue;
                        int cps = NativeLayout.FPDFClipPath_CountPaths(clip);
                        // At most 8 clip paths and 400 segments per path are sampled. The extent
                        // is the box around their end points, not an exact curve bound.
                        for (int p = 0; p < cps && p < 8; p++)
                        {
                            int sg = NativeLayout.FPDFClipPath_CountPathSegments(clip, p);
                            for (int s = 0; s < sg && s < 400; s++)
                            {
                                IntPtr seg = NativeLayout.FPDFClipPath_GetPathSegment(clip, p, s);
                                if (seg == IntPtr.Zero) continue;
                                if (NativeLayout.FPDFPathSegment_GetPoint(seg, out float px, out float py) != 0)
                                {
                                    cl = Math.Min(cl, px); cr = Math.Max(cr, px);
                                    cb = Math.Min(cb, py); ct = Math.Max(ct, py);
                                }
                            }
                        }
                        // Narrowing only happens when the clip extent is non-empty and actually
                        // intersects the bounds. Otherwise the original bounds stand.
                        if (cr > cl && ct > cb &&
                            Math.Min(right, cr) > Math.Max(left, cl) && Math.Min(top, ct) > Math.Max(bottom, cb))
                        {
                            left = Math.Max(left, cl); right = Math.Min(right, cr);
                            bottom = Math.Max(bottom, cb); top = Math.Min(top, ct);
                        }
                    }

                    // Form children report matrix-local coordinates; the matrix is
                    // applied to the bound's four corners, which bounds the
                    // transformed rect exactly for the affine transforms forms use.
                    if (outer.HasValue)
                    {
                        var o = outer.Value;
                        var pts = new[] { Tx(o, left, bottom), Tx(o, right, bottom), Tx(o, left, top), Tx(o, right, top) };
                        left = pts.Min(p => p.X); right = pts.Max(p => p.X);
                        bottom = pts.Min(p => p.Y); top = pts.Max(p => p.Y);
                    }
                    // Coordinates far off the page would otherwise map to an
                    // enormous view.
                    left = Math.Max(left, -pageW);
                    right = Math.Min(right, 2 * pageW);
                    bottom = Math.Max(bottom, -pageH);
                    top = Math.Min(top, 2 * pageH);
                    RectangleF box = View(left, bottom, right, top);
                    // An object is dropped only when both dimensions are empty. A zero-height rule
                    // still has width and is kept.
                    if (box.Width <= 0 && box.Height <= 0) return;

                    // Raster images: logos and photographs, read here before any
                    // zero-area filter - a horizontal rule's bounds are genuinely
                    // zero-height, an image's never are.
                    if (type == TypeImage)
                    {
                        // Images smaller than 6 x 6 view units are dropped without falling through
                        // to path handling.
                        if (box.Width >= 6 && box.Height >= 6) c.Images.Add(box);
                        return;
                    }

                    if (type != TypePath) return;

                    // Fill/stroke mode decides what the object IS: a drawn fill is a
                    // field background, a stroke is a rule or an underline, and a
                    // boxed stroke is a table or border box worth synthesising its
                    // edges from.
                    NativeLayout.FPDFPath_GetDrawMode(obj, out int fillMode, out int stroke);

                    // A path with more than a handful of segments is vector
                    // artwork and is rendered as a picture; rules, underlines,
                    // borders and marks are <=8 segments.
                    if (NativeLayout.FPDFPath_CountSegments(obj) > 8 && box.Width >= 4 && box.Height >= 4)
                    {
                        c.Drawings.Add(box);
                        return;
                    }

                    // A rule is at most 2.5 units thick and at least 6 long. Anything thicker is a
                    // box, not a line.
                    bool horiz = box.Height <= 2.5f && box.Width >= 6;
                    bool vert = box.Width <= 2.5f && box.Height >= 6;
                    if (horiz) c.HLines.Add(box);
                    else if (vert) c.VLines.Add(box);
                    else if (stroke != 0 && box.Width >= 6 && box.Height >= 6)
                    {
                        // A stroked box contributes four 0.5-unit edges, so table borders join the
                        // same line lists as single rules.
                        c.HLines.Add(new RectangleF(box.Left, box.Top, box.Width, 0.5f));
                        c.HLines.Add(new RectangleF(box.Left, box.Bottom, box.Width, 0.5f));
                        c.VLines.Add(new RectangleF(box.Left, box.Top, 0.5f, box.Height));
                        c.VLines.Add(new RectangleF(box.Right, box.Top, 0.5f, box.Height));
                    }

                    // Fills need a fill mode, a non-line shape of at least 4 x 4, and non-zero
                    // alpha. Pure white fills are skipped because they match the rendered
                    // background.
                    if (fillMode != 0 && !horiz && !vert &&
                        box.Width >= 4 && box.Height >= 4 &&
                        NativeLayout.FPDFPageObj_GetFillColor(obj, out uint fr, out uint fg, out uint fb, out uint fa) != 0
                        && fa > 0)
                    {
                        // Packed as 0xRRGGBB: r=255, g=128, b=0 gives 0xFF8000. Alpha is not kept.
                        int col = (int)fr << 16 | (int)fg << 8 | (int)fb;
                        if (col != 0xFFFFFF) c.Fills.Add((box, col));
                    }
                }

                // Glyphs first: each carries its OWN font, weight and colour.
                tp = Native.FPDFText_LoadPage(page);
                if (tp != IntPtr.Zero)
                {
                    int total = Native.FPDFText_CountChars(tp);
                    var fontBuf = new byte[256];
                    // The cache compares only the raw name. Its starting value is what CleanFont
                    // returns for an empty name.
                    string lastName = ""; var lastCleaned = ("Calibri", false, false);
                    for (int i = 0; i < total; i++)
                    {
                        uint cu = Native.FPDFText_GetUnicode(tp, i);
                        // Undecodable, control and non-BMP code points become spaces.
                        char ch = cu <= 0xFFFF && cu != 0 && (cu >= 32 || cu == '\n' || cu == '\r')
                            ? (char)cu : ' ';
                        RectangleF box = RectangleF.Empty;
                        if (Native.FPDFText_GetCharBox(tp, i, out double bl, out double br, out double bb, out double bt) != 0)
                            box = View(bl, bb, br, bt);
                        float size = (float)NativeLayout.FPDFText_GetFontSize(tp, i);
                        if (NativeLayout.FPDFText_GetLooseCharBox(tp, i, out FsRectF loose) != 0)
                        {
                            // The height in the page's own space: on a page rotated 90/270 the view's
                            // height would be the glyph's width.
                            float h = Math.Abs(loose.Top - loose.Bottom);
                            // The glyph box is ground truth: when the reported size
                            // is implausible for it, derive the size from the box.
                            if (h > 0 && (size < 2 || size > h * 1.6f || size < h * 0.45f))
                                size = h * 0.87f;
                        }
                        uint nameLen = NativeLayout.FPDFText_GetFontInfo(tp, i, fontBuf, (uint)fontBuf.Length, out int flags);
                        // The returned length includes the terminating NUL, hence minus one. It is
                        // clamped to the buffer in case the name is longer than 256 bytes.
                        string raw = nameLen > 1
                            ? Encoding.UTF8.GetString(fontBuf, 0, (int)Math.Min(nameLen - 1, fontBuf.Length))
                            : "";
                        // Consecutive glyphs almost always share a name/flags pair:
                        // reuse the family cleaning (and its regexes) until it
                        // changes rather than re-running it per glyph.
                        if (raw != lastName) { lastName = raw; lastCleaned = CleanFont(raw, flags); }
                        (string family, bool bold0, bool italic) = lastCleaned;
                        int weight = NativeLayout.FPDFText_GetFontWeight(tp, i);
                        // A numeric weight of 600 (semibold) or more counts as bold, even when the
                        // name says nothing.
                        bool bold = bold0 || weight >= 600;
                        // When the fill colour cannot be read, the glyph is treated as black.
                        int color = 0;
                        if (NativeLayout.FPDFText_GetFillColor(tp, i, out uint fr, out uint fg, out uint fb, out uint fa) != 0)
                            color = (int)fr << 16 | (int)fg << 8 | (int)fb;
                        // Font size is rounded to the nearest half point.
                        c.Glyphs.Add(new PdfGlyph(ch, box, (float)(Math.Round(size * 2) / 2),
                            family, bold, italic, color));
                    }
                }

                // Vector content: page objects in content-stream order.
                {
                    int count = Native.FPDFPage_CountObjects(page);
                    // The object walk is capped at 50000 top-level objects per page.
                    for (int i = 0; i < count && i < 50000; i++)
                    {
                        IntPtr o = Native.FPDFPage_GetObject(page, i);
                        if (o != IntPtr.Zero) Walk(o, null, 0);
                    }
                }
                return c;
            }
            finally
            {
                // The text page is closed before the page it was loaded from.
                if (tp != IntPtr.Zero) Native.FPDFText_ClosePage(tp);
                Native.FPDF_ClosePage(page);
            }
        }
    }

    /// <summary>
    /// Product of two affine matrices in PDF row-vector convention: m is applied first, then o.
    /// </summary>
    private static FsMatrix Mul(FsMatrix m, FsMatrix o) => new()
    {
        A = m.A * o.A + m.B * o.C,
        B = m.A * o.B + m.B * o.D,
        C = m.C * o.A + m.D * o.C,
        D = m.C * o.B + m.D * o.D,
        E = m.E * o.A + m.F * o.C + o.E,
        F = m.E * o.B + m.F * o.D + o.F,
    };

    /// <summary>
    /// Applies m to a point: x' = a*x + c*y + e, y' = b*x + d*y + f.
    /// </summary>
    private static PointF Tx(FsMatrix m, float x, float y) =>
        new(m.A * x + m.C * y + m.E, m.B * x + m.D * y + m.F);

    /// <summary>Strips the subset prefix ("ABCDEF+") and turns font names into
    /// families: "Helvetica" -> Arial, "Times" -> Times New Roman, "Courier" ->
    /// Courier New; weight flags and style words fold into the Bold/Italic
    /// booleans the engine actually matches on.</summary>
    internal static (string Family, bool Bold, bool Italic) CleanFont(string raw, int flags)
    {
        string name = raw;
        int plus = name.IndexOf('+');
        // A prefix is stripped only when '+' sits at index 1 to 7, which covers six-letter subset
        // tags. A '+' later in a name is left alone.
        if (plus > 0 && plus <= 7) name = name.Substring(plus + 1);
        string lower = name.ToLowerInvariant();
        // Bold and italic come from style words in the name or from the
        // ForceBold / Italic font flags.
        bool bold = lower.Contains("bold") || lower.Contains("black") ||
                    lower.Contains("heavy") || lower.Contains("semibold") || lower.Contains("demi") ||
                    (flags & 0x40000) != 0; // ForceBold
        bool italic = lower.Contains("italic") || lower.Contains("oblique") ||
                      (flags & 0x40) != 0;

        // Only the part before the first '-' or ',' is kept, so "Arial-BoldMT" gives "Arial".
        string fam = name.Split('-', ',')[0];
        // Vendor/tag suffixes such as PSMT and MT are stripped.
        foreach (string sfx in new[] { "PSMT", "MT", "PS", "Std", "Pro", "LT" })
            if (fam.EndsWith(sfx, StringComparison.Ordinal) && fam.Length > sfx.Length + 2)
                fam = fam[..^sfx.Length];
        foreach (string kill in new[] { "Semibold", "SemiBold", "Bold", "Italic", "Oblique", "Regular" })
            fam = fam.Replace(kill, "");
        // CamelCase subset names: "LiberationSerif" -> "Liberation Serif".
        fam = Regex.Replace(fam, "(?<=[a-z])(?=[A-Z])", " ").Trim();
        string lc = fam.Replace(" ", "").ToLowerInvariant();
        // An empty family, from an unnamed font or a name made only of style words, falls back to
        // Calibri.
        return (lc switch
        {
            "" => "Calibri",
            "helvetica" or "arial" or "arialnarrow" => lc == "arialnarrow" ? "Arial Narrow" : "Arial",
            "times" or "timesroman" or "timesnewroman" => "Times New Roman",
            "couriernew" or "courier" => "Courier New",
            "symbol" => "Symbol",
            "zapfdingbats" => "Wingdings",
            _ => fam
        }, bold, italic);
    }

    /// <summary>
    /// Printed text with per-character bounding boxes, from PDFium. Boxes are in
    /// the same view space as ReadContent's.
    /// </summary>
    public static (string Text, RectangleF[] Boxes)? ExtractText(string path, int pageIndex)
    {
        string full = Path.GetFullPath(path);
        lock (PdfiumLock)
        {
            var doc = PdfiumOpen(full);
            if (doc == null) return null;
            IntPtr page = Native.FPDF_LoadPage(doc.Handle, pageIndex);
            if (page == IntPtr.Zero) return null;
            IntPtr tp = IntPtr.Zero;
            try
            {
                tp = Native.FPDFText_LoadPage(page);
                // A page with no text layer returns empty text. Null is kept to mean that the
                // document or page could not be opened.
                if (tp == IntPtr.Zero) return ("", Array.Empty<RectangleF>());
                float pw = Native.FPDF_GetPageWidthF(page), ph = Native.FPDF_GetPageHeightF(page);
                int sw = (int)Math.Round(pw * 8), sh = (int)Math.Round(ph * 8);
                PointF ToView(double x, double y)
                {
                    Native.FPDF_PageToDevice(page, 0, 0, sw, sh, 0, x, y, out int dx, out int dy);
                    return new PointF(dx / 8f, dy / 8f);
                }
                int count = Native.FPDFText_CountChars(tp);
                var sb = new StringBuilder(Math.Max(0, count));
                // A character with no box keeps RectangleF.Empty at its index, so boxes[i] always
                // lines up with text[i].
                var boxes = new RectangleF[Math.Max(0, count)];
                for (int i = 0; i < count; i++)
                {
                    uint cu = Native.FPDFText_GetUnicode(tp, i);
                    char ch = cu <= 0xFFFF && cu != 0 && (cu >= 32 || cu == '\n' || cu == '\r')
                        ? (char)cu : ' ';
                    sb.Append(ch);
                    if (Native.FPDFText_GetCharBox(tp, i, out double l, out double r, out double b, out double t) != 0)
                    {
                        // The corners are projected separately and re-ordered, because the y axis
                        // flips between page and view space.
                        PointF p1 = ToView(l, t), p2 = ToView(r, b);
                        boxes[i] = RectangleF.FromLTRB(
                            Math.Min(p1.X, p2.X), Math.Min(p1.Y, p2.Y),
                            Math.Max(p1.X, p2.X), Math.Max(p1.Y, p2.Y));
                    }
                }
                return (sb.ToString(), boxes);
            }
            finally
            {
                if (tp != IntPtr.Zero) Native.FPDFText_ClosePage(tp);
                Native.FPDF_ClosePage(page);
            }
        }
    }

    /// <summary>
    /// Callers must hold PdfiumLock. Documents stay cached until Forget is called.
    /// </summary>
    private static PdfiumDoc PdfiumOpen(string full)
    {
        // A file that failed to parse is not retried until Forget is called. A missing or
        // incompatible pdfium library disables PDFium for every file.
        if (_pdfiumMissing || PdfiumFailed.Contains(full)) return null;
        if (PdfiumDocs.TryGetValue(full, out var d)) return d;
        try
        {
            // The library is initialised once, lazily, under the caller's lock.
            if (!_pdfiumInit) { Native.FPDF_InitLibrary(); _pdfiumInit = true; }
            byte[] bytes = File.ReadAllBytes(full);
            // PDFium parses lazily from memory, so the buffer must stay pinned for
            // the life of the document.
            GCHandle pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            IntPtr handle = Native.FPDF_LoadMemDocument64(pin.AddrOfPinnedObject(), (nuint)bytes.Length, null);
            // On a failed parse the pin is released at once, so nothing stays pinned for a
            // document that was never opened.
            if (handle == IntPtr.Zero) { pin.Free(); PdfiumFailed.Add(full); return null; }
            d = new PdfiumDoc { Handle = handle, Pin = pin };
            PdfiumDocs[full] = d;
            return d;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            _pdfiumMissing = true;
            return null;
        }
    }

    private static Bitmap PdfiumRender(string full, int pageIndex, int widthPx)
    {
        lock (PdfiumLock)
        {
            var doc = PdfiumOpen(full);
            if (doc == null) return null;
            IntPtr page = Native.FPDF_LoadPage(doc.Handle, pageIndex);
            if (page == IntPtr.Zero) return null;
            try
            {
                float pw = Native.FPDF_GetPageWidthF(page), ph = Native.FPDF_GetPageHeightF(page);
                // A zero-sized page returns null so that RenderAsync falls back to WinRT.
                if (pw <= 0 || ph <= 0) return null;
                // Width is clamped to 16..4000 and height follows the aspect ratio: a 612 x 792
                // page at 1000 px is 1294 px tall.
                int w = Math.Clamp(widthPx, 16, 4000), h = Math.Max(1, (int)Math.Round(w * ph / pw));
                var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                var data = bmp.LockBits(new Rectangle(0, 0, w, h),
                    System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    // PDFium draws straight into the locked GDI+ pixels. Its BGRA layout matches
                    // Format32bppArgb in memory, so no copy is needed.
                    IntPtr b = Native.FPDFBitmap_CreateEx(w, h, FPDFBitmap_BGRA, data.Scan0, data.Stride);
                    // The page is painted onto opaque white, because PDFium leaves unpainted areas
                    // transparent.
                    Native.FPDFBitmap_FillRect(b, 0, 0, w, h, 0xFFFFFFFF);
                    // Annotations are drawn too, so form field appearances show in the bitmap.
                    Native.FPDF_RenderPageBitmap(b, page, 0, 0, w, h, 0, FPDF_ANNOT);
                    Native.FPDFBitmap_Destroy(b);
                }
                finally { bmp.UnlockBits(data); }
                return bmp;
            }
            finally { Native.FPDF_ClosePage(page); }
        }
    }

    /// <summary>Bounds of the page's last <paramref name="count"/> objects, in view
    /// pixels. An entry is null when the object is not an image or has no bounds,
    /// and the list is padded with leading nulls to <paramref name="count"/>
    /// entries, so the caller can match them back in draw order.</summary>
    public static List<RectangleF?> LastObjects(string path, int pageIndex, int count)
    {
        lock (PdfiumLock)
        {
            var doc = PdfiumOpen(Path.GetFullPath(path));
            if (doc == null) return null;
            IntPtr page = Native.FPDF_LoadPage(doc.Handle, pageIndex);
            if (page == IntPtr.Zero) return null;
            try
            {
                float pw = Native.FPDF_GetPageWidthF(page), ph = Native.FPDF_GetPageHeightF(page);
                // Uses 100 device units per point, for sub-pixel precision in the returned rects.
                int sw = (int)Math.Round(pw * 100), sh = (int)Math.Round(ph * 100);
                int n = Native.FPDFPage_CountObjects(page);
                var list = new List<RectangleF?>();
                // Only the last count objects are scanned. When the page has fewer, leading nulls
                // are added below.
                for (int i = Math.Max(0, n - count); i < n; i++)
                {
                    IntPtr o = Native.FPDFPage_GetObject(page, i);
                    if (o == IntPtr.Zero || Native.FPDFPageObj_GetType(o) != TypeImage
                        || Native.FPDFPageObj_GetBounds(o, out float l, out float bt, out float r, out float tp) == 0)
                    { list.Add(null); continue; }
                    float fl = float.MaxValue, ft = float.MaxValue, fr = float.MinValue, fb = float.MinValue;
                    foreach ((float x, float y) in new[] { (l, bt), (r, bt), (l, tp), (r, tp) })
                    {
                        Native.FPDF_PageToDevice(page, 0, 0, sw, sh, 0, x, y, out int dx, out int dy);
                        fl = Math.Min(fl, dx); ft = Math.Min(ft, dy); fr = Math.Max(fr, dx); fb = Math.Max(fb, dy);
                    }
                    list.Add(new RectangleF(fl / 100f, ft / 100f, (fr - fl) / 100f, (fb - ft) / 100f));
                }
                while (list.Count < count) list.Insert(0, null);
                return list;
            }
            finally { Native.FPDF_ClosePage(page); }
        }
    }

    /// <summary>Type and bounds of every non-text page object in view-pixel space,
    /// capped at 20 000 so a hostile object count cannot balloon the list.</summary>
    public static List<(int Type, RectangleF Bounds)> PageObjects(string path, int pageIndex)
    {
        lock (PdfiumLock)
        {
            var doc = PdfiumOpen(Path.GetFullPath(path));
            if (doc == null) return null;
            IntPtr page = Native.FPDF_LoadPage(doc.Handle, pageIndex);
            if (page == IntPtr.Zero) return null;
            try
            {
                float pw = Native.FPDF_GetPageWidthF(page), ph = Native.FPDF_GetPageHeightF(page);
                // Uses 10 device units per point, enough for object bounds.
                int sw = (int)Math.Round(pw * 10), sh = (int)Math.Round(ph * 10);
                int n = Native.FPDFPage_CountObjects(page);
                var list = new List<(int, RectangleF)>(Math.Min(n, 20000));
                for (int i = 0; i < n && list.Count < 20000; i++)
                {
                    IntPtr o = Native.FPDFPage_GetObject(page, i);
                    if (o == IntPtr.Zero) continue;
                    int type = Native.FPDFPageObj_GetType(o);
                    if (type == TypeText) continue;
                    if (Native.FPDFPageObj_GetBounds(o, out float l, out float b, out float r, out float t) == 0) continue;
                    float fl = float.MaxValue, ft = float.MaxValue, fr = float.MinValue, fb = float.MinValue;
                    foreach ((float x, float y) in new[] { (l, b), (r, b), (l, t), (r, t) })
                    {
                        Native.FPDF_PageToDevice(page, 0, 0, sw, sh, 0, x, y, out int dx, out int dy);
                        fl = Math.Min(fl, dx); ft = Math.Min(ft, dy); fr = Math.Max(fr, dx); fb = Math.Max(fb, dy);
                    }
                    list.Add((type, new RectangleF(fl / 10f, ft / 10f, (fr - fl) / 10f, (fb - ft) / 10f)));
                }
                return list;
            }
            finally { Native.FPDF_ClosePage(page); }
        }
    }

    /// <summary>Opens the document off the UI thread so the first render starts
    /// from a warm document; when PDFium cannot open it, the WinRT document is
    /// opened instead.</summary>
    public static void Preload(string path)
    {
        string full = Path.GetFullPath(path);
        Task.Run(() =>
        {
            // The lock is released before the WinRT open, so PDFium callers are not blocked behind
            // it.
            lock (PdfiumLock) { if (PdfiumOpen(full) != null) return; }
            GetWinRtDocument(full);
        });
    }

    /// <summary>Closes the document so the next open parses the file fresh.</summary>
    public static void Forget(string path)
    {
        string full = Path.GetFullPath(path);
        lock (PdfiumLock)
        {
            // The document must close before the pin is freed, because PDFium may still read the
            // buffer until then.
            if (PdfiumDocs.Remove(full, out var d))
            {
                Native.FPDF_CloseDocument(d.Handle);
                d.Pin.Free();
            }
            PdfiumFailed.Remove(full);
        }
        // Dropping the cached task makes the next WinRT render reload the file.
        lock (WinRtGate) WinRtDocs.Remove(full);
    }

    public static async Task<Bitmap> RenderAsync(string path, int pageIndex, int widthPx)
    {
        string full = Path.GetFullPath(path);
        Bitmap bmp = await Task.Run(() => PdfiumRender(full, pageIndex, widthPx));
        if (bmp != null) return bmp;
        // Pages PDFium cannot render fall back to WinRT.
        return await WinRtRenderAsync(full, pageIndex, widthPx);
    }

    // One PdfDocument per file, shared by every render.
    private static readonly Dictionary<string, Task<Windows.Data.Pdf.PdfDocument>> WinRtDocs = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object WinRtGate = new();

    private static Task<Windows.Data.Pdf.PdfDocument> GetWinRtDocument(string full)
    {
        lock (WinRtGate)
        {
            // A faulted open is replaced by a new attempt. Pending and completed tasks are shared.
            if (WinRtDocs.TryGetValue(full, out var t) && !t.IsFaulted) return t;
            t = OpenWinRtAsync(full);
            WinRtDocs[full] = t;
            return t;
        }
    }

    private static async Task<Windows.Data.Pdf.PdfDocument> OpenWinRtAsync(string full)
    {
        StorageFile file = await StorageFile.GetFileFromPathAsync(full);
        return await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
    }

    private static async Task<Bitmap> WinRtRenderAsync(string full, int pageIndex, int widthPx)
    {
        // A page index past the end reaches doc.GetPage, which throws.
        var doc = await GetWinRtDocument(full);
        using var page = doc.GetPage((uint)pageIndex);
        using var ras = new InMemoryRandomAccessStream();
        await page.RenderToStreamAsync(ras, new Windows.Data.Pdf.PdfPageRenderOptions
        {
            DestinationWidth = (uint)Math.Clamp(widthPx, 16, 4000),
            BackgroundColor = new Windows.UI.Color { A = 255, R = 255, G = 255, B = 255 },
            BitmapEncoderId = Windows.Graphics.Imaging.BitmapEncoder.BmpEncoderId,
        });
        // The encoder leaves the position at the end, so the stream is rewound before decoding.
        ras.Seek(0);
        return await Task.Run(() =>
        {
            using var s = ras.AsStream();
            using Bitmap b = new(s);
            // A GDI+ Bitmap built from a stream needs that stream alive, so the pixels are copied
            // before the stream is disposed.
            return new Bitmap(b);       // copy off the stream
        });
    }
}

internal static partial class PdfRasterizer
{
    private const int FPDF_ANNOT = 0x01;            // FPDF_ANNOT
    private const int FPDFBitmap_BGRA = 4;           // FPDFBitmap_BGRA
    private const int FPDF_PAGEOBJ_IMAGE = 3;         // FPDFPageObj_GetType FPDF_PAGEOBJ_IMAGE

    /// <summary>
    /// Field order matches PDFium's FS_RECTF: left, top, right, bottom.
    /// </summary>
    private struct FsRectF { public float Left, Top, Right, Bottom; }
    /// <summary>
    /// Field order is a..f, matching PDFium's FS_MATRIX.
    /// </summary>
    private struct FsMatrix { public float A, B, C, D, E, F; }
}
