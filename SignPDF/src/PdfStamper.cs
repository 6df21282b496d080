using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace SignPDF;

/// <summary>Draws signature images onto PDF pages as image XObjects.</summary>
static class PdfStamper
{
    const string LegacyKey = "/SignPDF_Stamps";
    /// <summary>
    /// 300 px per inch over 72 points per inch: a re-drawn stamp gets about 4.17 pixels per point
    /// of page space.
    /// </summary>
    const float PxPerPt = 300f / 72f;

    /// <summary>Per-page stamp counter kept in the page object at /PieceInfo /SignPDF /Private /Stamps.
    /// The older /SignPDF_Stamps key is still read; it is dropped when the page is marked again.</summary>
    static int StampCount(PdfPage page)
    {
        var n = page.Elements.GetInteger(LegacyKey);
        var priv = page.Elements.GetDictionary("/PieceInfo")?.Elements.GetDictionary("/SignPDF")?.Elements.GetDictionary("/Private");
        if (priv != null) n = Math.Max(n, priv.Elements.GetInteger("/Stamps"));
        return n;
    }

    static void MarkStamped(PdfDocument doc, PdfPage page)
    {
        var n = StampCount(page) + 1;
        // The legacy key is dropped after its count has been read into n, so the count carries
        // over.
        page.Elements.Remove(LegacyKey);
        var now = PdfDate(DateTime.Now);
        var pieceInfo = page.Elements.GetDictionary("/PieceInfo");
        if (pieceInfo == null) page.Elements["/PieceInfo"] = pieceInfo = new PdfDictionary(doc);
        // /SignPDF is replaced whole each time, so the page keeps only the latest /LastModified
        // and count.
        var priv = new PdfDictionary(doc);
        priv.Elements["/LastModified"] = new PdfString(now);
        var stamps = new PdfDictionary(doc);
        stamps.Elements.SetInteger("/Stamps", n);
        priv.Elements["/Private"] = stamps;
        pieceInfo.Elements["/SignPDF"] = priv;
        page.Elements["/LastModified"] = new PdfString(now);
    }

    /// <summary>PDF date string (D:YYYYMMDDHHmmSSOHH'mm'), for the page marker.</summary>
    static string PdfDate(DateTime t)
    {
        var off = TimeZoneInfo.Local.GetUtcOffset(t);
        // The offset is written as a signed absolute value, for example -05'30'. Hours and minutes
        // both take the absolute value, so a half-hour offset west of UTC keeps its minutes.
        return $"D:{t:yyyyMMddHHmmss}{(off < TimeSpan.Zero ? '-' : '+')}{Math.Abs(off.Hours):00}'{Math.Abs(off.Minutes):00}'";
    }

    /// <summary>
    /// Page geometry for placing stamps, in displayed-page coordinates, plus the indexes of pages already
    /// stamped. PdfSharp parses the whole PDF to read this.
    /// </summary>
    public static (List<PageGeom> Pages, HashSet<int> Stamped) ReadPages(string path)
    {
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        var geoms = new List<PageGeom>(doc.PageCount);
        var alreadyStamped = new HashSet<int>();
        for (var i = 0; i < doc.PageCount; i++)
        {
            if (StampCount(doc.Pages[i]) > 0) alreadyStamped.Add(i);
            var (box, _, rot) = Boxes(doc.Pages[i]);
            // A page turned 90 or 270 shows its box sideways, so width and height are swapped.
            var swap = rot is 90 or 270;
            geoms.Add(new PageGeom((float)(swap ? box.Height : box.Width), (float)(swap ? box.Width : box.Height), rot));
        }
        return (geoms, alreadyStamped);
    }

    public static bool Stamp(string input, string output, IReadOnlyList<(int page, RectangleF rect, Bitmap image, float angle)> places,
        IEnumerable<int>? markOnly = null, IProgress<int>? progress = null, IReadOnlyList<PdfComment>? comments = null)
    {
        // Progress only rises. Values are clamped to 0–100, and repeats or lower values aren't
        // reported.
        int pct(int v) => Math.Clamp(v, 0, 100);
        var reported = -1;
        void report(int v) { if (pct(v) > reported) { reported = pct(v); progress?.Report(reported); } }
        // Stamping and saving fill the first 75 % of the bar, the check of the written file the rest.
        void setProgress(double percent) => report((int)(percent * 0.75));
        setProgress(0);

        var tmp = Path.Combine(Path.GetDirectoryName(output)!, $".signpdf_{Guid.NewGuid():N}.tmp");
        var imgPaths = new Dictionary<Bitmap, string>();
        var ximages = new Dictionary<Bitmap, XImage>();
        var made = new Dictionary<(Bitmap, int, int, int), (Bitmap art, SizeF Size)>();
        var geomForPage = new Dictionary<int, (float, List<RectangleF>)>();
        bool inputWasSigned;

        try
        {
            // A rotated or dense stamp is re-drawn into an upright bitmap (see Redrawn); stamps of the same
            // image, size and angle share one re-drawn bitmap.
            places = places
                .Select(p =>
                {
                    var rotated = Math.Abs(p.angle % 360f) >= 0.01f;
                    var density = p.image.Width / Math.Max(1f, p.rect.Width);
                    // Unrotated and not too dense: drawn as it is.
                    if (!rotated && density <= 5.208333f) return p;
                    // Rect size is rounded to 0.1 pt and the angle to 0.01° for the cache key.
                    // Stamps that differ by less than that share one re-drawn bitmap.
                    var key = (p.image, (int)Math.Round(p.rect.Width * 10), (int)Math.Round(p.rect.Height * 10), (int)Math.Round(p.angle * 100));
                    if (!made.TryGetValue(key, out var mem))
                    {
                        // A rotated stamp is rendered at 6.25 px/pt, which is 450 dpi. An upright
                        // but dense one is resampled down to 300 dpi. Redrawn further caps both
                        // values.
                        var (art, nominal) = Redrawn(p.image, p.rect, p.angle, rotated ? 6.25f : PxPerPt);
                        made[key] = mem = (art, nominal.Size);
                    }
                    var center = new PointF(p.rect.X + p.rect.Width / 2, p.rect.Y + p.rect.Height / 2);
                    // The re-drawn bitmap is centred on the original stamp centre. Its angle
                    // becomes 0 because the turn is now baked into the pixels.
                    return (p.page, new RectangleF(center.X - mem.Size.Width / 2, center.Y - mem.Size.Height / 2, mem.Size.Width, mem.Size.Height), mem.art, 0f);
                })
                .ToList();
            foreach (var (_, _, image, _) in places)
                if (!imgPaths.ContainsKey(image))
                {
                    var p = Path.Combine(Path.GetTempPath(), $"signpdf_{Guid.NewGuid():N}.png");
                    image.Save(p, ImageFormat.Png);
                    imgPaths[image] = p;
                }

            // The minimum of 1 avoids dividing by zero for an empty input file.
            var inputLength = Math.Max(1L, new FileInfo(input).Length);
            HashSet<PdfObject> originalObjects;
            using (var doc = OpenForStamping(input, read => setProgress(15.0 * read / inputLength)))
            {
                setProgress(15);
                inputWasSigned = HasDigitalSignature(doc);
                // This snapshot tells FixCompression which streams existed in the source and which
                // were added in this run. It must be taken before any image or content is added.
                originalObjects = doc.Internals.GetAllObjects().ToHashSet();

                // Each distinct bitmap becomes one PdfImage, referenced by every page that shows it.
                foreach (var (b, path) in imgPaths) ximages[b] = XImage.FromFile(path);
                var pdfImages = new Dictionary<Bitmap, PdfImage>();
                foreach (var (b, x) in ximages)
                {
                    var pi = new PdfImage(doc, x);
                    // An image that isn't yet registered in the document is added explicitly, so
                    // that every page can refer to it by reference.
                    if (pi.Reference == null) doc.Internals.AddObject(pi);
                    pdfImages[b] = pi;
                }

                var drawn = 0;
                foreach (var g in places
                             .Where(p => p.page >= 0 && p.page < doc.PageCount)
                             .GroupBy(p => p.page))
                {
                    var page = doc.Pages[g.Key];
                    var (box, _, rot) = Boxes(page);
                    geomForPage[g.Key] = ((float)(rot is 90 or 270 ? box.Height : box.Width), g.Select(p => p.rect).ToList());
                    DrawPage(page, g.Select(p => (p.rect, pdfImages[p.image], p.angle)));
                    // The marker is bumped once per stamp on the page, so a page with three stamps
                    // gains three.
                    foreach (var _ in g) MarkStamped(doc, page);
                    drawn += g.Count();
                    setProgress(15.0 + 5.0 * drawn / Math.Max(1, places.Count));
                }
                // Pages to be marked without a stamp drawn on them.
                foreach (var p in (markOnly ?? Enumerable.Empty<int>()).Except(places.Select(x => x.page)))
                    if (p >= 0 && p < doc.PageCount) MarkStamped(doc, doc.Pages[p]);

                // Comment annotations go on after the stamps.
                if (comments is { Count: > 0 })
                    PdfAnnotations.Add(doc, comments);

                // PdfSharp's own content compression stays off; FixCompression deflates the streams instead.
                doc.Options.CompressContentStreams = false;
                FixCompression(doc, originalObjects, f => setProgress(20 + 65 * f));

                // Progress runs from 85 to at most 99 while saving, judged against the input size.
                // The step to 100 comes only after the save.
                using (var ps = new ProgressStream(new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536),
                           written => setProgress(85 + Math.Min(14, 15.0 * written / inputLength))))
                {
                    doc.Save(ps, closeStream: false);
                }
                setProgress(100);
                // The PNG temp files can only be deleted in the finally block once the XImages
                // that read them are disposed.
                foreach (var xi in ximages.Values) xi.Dispose();
            }

            // Comment bounds per page, checked against the stamps in the written file.
            var commentRects = (comments ?? Array.Empty<PdfComment>())
                .GroupBy(c => c.Page)
                .ToDictionary(g => g.Key, g => g.Select(c => PdfAnnotations.Bounds(c)).ToList());
            // The check reads the original and the temp file. The output is replaced only when no
            // stamp breaks confinement, so a failed check leaves the existing output untouched.
            var confinement = StampVerifier.Check(input, tmp, geomForPage, f => report((int)(75 + 25 * f)), commentRects);
            if (confinement.Count > 0)
                throw new StampCheckException(StampVerifier.Describe(confinement));
            // The temp file sits in the output's directory, so this move stays on one volume.
            File.Move(tmp, output, overwrite: true);
            report(100);
            return inputWasSigned;
        }
        finally
        {
            // Disposed here too when a step before the save threw, so the PNG files aren't held.
            foreach (var xi in ximages.Values) xi.Dispose();
            foreach (var p in imgPaths.Values) TryDelete(p);
            foreach (var (b, _) in made.Values) b.Dispose();
            // After a successful move the temp path no longer exists, so this only cleans up after
            // a failure.
            TryDelete(tmp);
        }
    }

    /// <summary>
    /// Re-draws a stamp, turned by <paramref name="angle"/>, into an upright bitmap that covers its rotated
    /// bounding box; the returned rectangle is that box, where the bitmap is placed unrotated.
    /// </summary>
    static (Bitmap art, RectangleF rect) Redrawn(Bitmap src, RectangleF r, float angle, float density)
    {
        var rad = angle * Math.PI / 180;
        // For example, a 100×40 rect at 90° gives cw=40 and ch=100. At 45° both come to about
        // 98.99.
        var cw = (float)(r.Width * Math.Abs(Math.Cos(rad)) + r.Height * Math.Abs(Math.Sin(rad)));   // bounding box of rect + angle
        var ch = (float)(r.Width * Math.Abs(Math.Sin(rad)) + r.Height * Math.Abs(Math.Cos(rad)));
        var nominal = new RectangleF(r.X + r.Width / 2 - cw / 2, r.Y + r.Height / 2 - ch / 2, cw, ch);
        // Never re-draw past the source's real detail (the output density is capped at 2× it).
        density = Math.Min(density, src.Width / Math.Max(1f, r.Width) * 2f);
        // For example, a 300 pt bounding box allows at most 13.33 px/pt here.
        density = Math.Min(density, 4000f / Math.Max(cw, ch));   // at most 4000 px on the longer side
        var pw = Math.Max(1, (int)Math.Ceiling(cw * density));
        var ph = Math.Max(1, (int)Math.Ceiling(ch * density));
        var canvas = new Bitmap(pw, ph, PixelFormat.Format32bppArgb);
        // A new Bitmap under Mono reads 0 dpi, which SetResolution refuses: the canvas keeps its own then.
        if (src.HorizontalResolution > 0 && src.VerticalResolution > 0) canvas.SetResolution(src.HorizontalResolution, src.VerticalResolution);
        using (var g = Graphics.FromImage(canvas))
        {
            g.Clear(Color.Transparent);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            g.TranslateTransform(pw / 2f, ph / 2f);
            g.RotateTransform(angle);
            var w = r.Width * density;   // the stamp's own size, turned about the canvas centre
            var h = r.Height * density;
            using var wrap = new ImageAttributes();
            wrap.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);  // linear resampling at the edge mirrors instead of black fringe
            // The three points are the destination's upper-left, upper-right and lower-left
            // corners. They are centred on the origin, so the rotation turns the image about the
            // canvas centre.
            g.DrawImage(src, new[] { new PointF(-w / 2, -h / 2), new PointF(w / 2, -h / 2), new PointF(-w / 2, h / 2) },
                        new RectangleF(0, 0, src.Width, src.Height), GraphicsUnit.Pixel, wrap);
        }
        return (canvas, nominal);
    }

    /// <summary>
    /// Deflates uncompressed streams added in this run (not XMP metadata, not under 32 bytes) and
    /// re-encodes FlateDecode streams whose zlib data doesn't check out. Streams with other filters,
    /// and FlateDecode streams of the source over 64 MB, are left alone.
    /// </summary>
    static void FixCompression(PdfDocument doc, HashSet<PdfObject> before, Action<double>? done = null)
    {
        var objects = doc.Internals.GetAllObjects();
        var processed = 0;
        foreach (var obj in objects)
        {
            // Progress is reported every 200 objects.
            if (++processed % 200 == 0) done?.Invoke((double)processed / objects.Length);
            if (obj is not PdfDictionary dict) continue;
            var stream = dict.Stream;
            if (stream == null) continue;
            var wasOurs = !before.Contains(obj);
            var filter = dict.Elements["/Filter"];
            try
            {
                if (filter == null)
                {
                    if (!wasOurs || dict.Elements.GetName("/Type") == "/Metadata" || stream.Value.Length < 32) continue;  // raw XML, not PDF data — and nothing to gain below 32 B
                    stream.Value = Deflate(stream.Value);
                    dict.Elements["/Filter"] = new PdfName("/FlateDecode");
                }
                else if (filter is PdfName f && f.Value == "/FlateDecode")
                {
                    var raw = stream.Value;
                    // Only source streams are exempt from the size limit. A stream added in this
                    // run is always checked.
                    if (!wasOurs && raw.Length > 64 * 1024 * 1024) continue;   // source streams over 64 MB: skipped
                    // Re-encode when the data doesn't check out as zlib but inflates to something.
                    if (ValidZlib(raw, out var plain)) continue;
                    // A plain value of null means nothing could be inflated. In that case the
                    // stream is kept as it is.
                    if (plain != null) stream.Value = Deflate(plain);
                }
                // Other filters: leave alone.
            }
            catch { }
        }
    }

    static byte[] Deflate(byte[] data)
    {
        using var ms = new MemoryStream();
        using (var z = new System.IO.Compression.ZLibStream(ms, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
            z.Write(data);
        return ms.ToArray();
    }

    /// <summary>False when zlib data inflates to something but its deflate data is broken or its
    /// Adler-32 checksum doesn't match; true otherwise.</summary>
    /// <param name="plain">The inflated bytes, when there are any and the data is not valid.</param>
    static bool ValidZlib(byte[] raw, out byte[]? plain)
    {
        plain = null;
        // A zlib header has compression method 8 in the low nibble of the first byte, and its
        // first two bytes read as a big-endian number are a multiple of 31. Data failing either
        // test is treated as not zlib and is left untouched.
        if (raw.Length < 6 || (raw[0] & 0x0F) != 8 || ((raw[0] << 8) | raw[1]) % 31 != 0) return true;  // no zlib header: left as it is
        bool inflated;
        using (var ms = new MemoryStream())
        {
            // The two-byte zlib header is skipped here because DeflateStream reads raw deflate
            // data only. The trailing Adler-32 checksum is compared by hand further down.
            var z = new System.IO.Compression.DeflateStream(new MemoryStream(raw, 2, raw.Length - 2), System.IO.Compression.CompressionMode.Decompress);
            try { z.CopyTo(ms); inflated = true; } catch (InvalidDataException) { inflated = false; }   // data-level corruption
            plain = ms.ToArray();
        }
        // Data that inflates to nothing is counted as valid so that it is never rewritten.
        if (plain.Length == 0) { plain = null; return true; }                     // nothing to recover; leave it
        if (!inflated) return false;                                              // real data, broken stream: re-encode it
        uint a = 1, b = 0; foreach (var c in plain) { a = (a + c) % 65521; b = (b + a) % 65521; }   // Adler-32
        var adler = (b << 16) | a;
        // The scan ends on end-3 (with at least 6 bytes), so a checksum followed by 0 to 3 stray
        // bytes still matches. Each i marks where a candidate checksum ends.
        var end = raw.Length; for (var i = end; i >= Math.Max(6, end - 3); i--)   // the checksum may be followed by up to 3 trailing bytes
            if ((raw[i - 4] << 24 | raw[i - 3] << 16 | raw[i - 2] << 8 | raw[i - 1]) == (int)adler) return true;
        return false;
    }

    internal static bool HasDigitalSignature(PdfDocument doc)
    {
        try
        {
            var fields = doc.Internals.Catalog.Elements.GetDictionary("/AcroForm")?.Elements.GetArray("/Fields");
            return fields != null && fields.Elements.Any(f => ContainsSignatureField(f));
        }
        catch { return false; }
    }

    /// <summary>Whether the field tree below <paramref name="item"/> holds a signature field
    /// (/FT /Sig) that carries a value.</summary>
    internal static bool ContainsSignatureField(PdfSharp.Pdf.PdfItem? item, int depth = 0)
    {
        // The depth cap also bounds legitimately deep trees: fields more than 20 levels down are
        // not seen.
        if (depth > 20) return false;   // a crafted form tree could otherwise chase cycles forever
        if (item is PdfReference r) item = r.Value;
        if (item is not PdfDictionary d) return false;
        // An unsigned signature field (no /V) does not count.
        if (d.Elements.GetName("/FT") == "/Sig" && d.Elements.ContainsKey("/V")) return true;
        var kids = d.Elements.GetArray("/Kids");
        return kids != null && kids.Elements.Any(k => ContainsSignatureField(k, depth + 1));
    }

    /// <summary>
    /// The source opened for modification. Should PdfSharp refuse that with an InvalidOperationException,
    /// the file is opened for import instead and its pages are copied into a new document.
    /// </summary>
    internal static PdfDocument OpenForStamping(string input, Action<long>? read = null)
    {
        Stream src() => new ProgressStream(File.OpenRead(input), read ?? (_ => { }));
        try
        {
            using var source = src();
            // The stream is disposed on return, which assumes PdfSharp has read the whole file
            // during Open.
            return PdfReader.Open(source, PdfDocumentOpenMode.Modify);
        }
        catch (InvalidOperationException)
        {
            using var source = src();
            using var imported = PdfReader.Open(source, PdfDocumentOpenMode.Import);
            var doc = new PdfDocument();
            // Only pages are copied in the fallback. Catalog-level entries such as /AcroForm stay
            // behind, so HasDigitalSignature reports false on this path.
            foreach (var page in imported.Pages.Cast<PdfPage>()) doc.AddPage(page);
            return doc;
        }
    }

    /// <summary>Map a top-left-origin point/size on the displayed (possibly rotated)
    /// page into the PDF's unrotated user space. /Rotate is clockwise.</summary>
    internal static (double x, double y) ToPdf(PdfRectangle box, int rot, double x, double y) => rot switch
    {
        90 => (box.X1 + y, box.Y1 + x),
        180 => (box.X2 - x, box.Y1 + y),
        270 => (box.X2 - y, box.Y2 - x),
        _ => (box.X1 + x, box.Y2 - y),
    };

    /// <summary>
    /// CTM (cm) that paints a unit image over a top-left-origin rectangle, rotated about its centre by
    /// the same clockwise angle as the saved image (screen space is y-down, so a clockwise image turn
    /// is a counter-clockwise turn in PDF space, and the matrix's x-columns/y-rows are that turn itself).
    /// </summary>
    static double[] PlacementMatrix(PdfRectangle box, int rot, RectangleF r, float angle)
    {
        var a = angle * Math.PI / 180;
        var (cos, sin) = (Math.Cos(a), Math.Sin(a));
        double cx = r.X + r.Width / 2.0, cy = r.Y + r.Height / 2.0;   // rotate about the box's centre
        (double, double) map(double u, double v)
        {
            // Image row v=0 is the top of the picture, so it maps to the upper half of the rect
            // (uy positive, which is up in the rect-local frame before ToPdf).
            double ux = (u - 0.5) * r.Width, uy = (0.5 - v) * r.Height;   // unit square, y up
            return ToPdf(box, rot, cx + ux * cos - uy * sin, cy + ux * sin + uy * cos);
        }
        var (ax, ay) = map(0, 0);
        var (bx, by) = map(1, 0);
        var (dx, dy) = map(0, 1);
        // This gives [a b c d e f]: the images of the unit x and y axes, then the origin (the unit
        // square's bottom-left).
        return [bx - ax, by - ay, dx - ax, dy - ay, ax, ay];
    }

    static void DrawPage(PdfPage page, IEnumerable<(RectangleF rect, PdfImage image, float angle)> stamps)
    {
        void Fill(PdfContent content, string ops)
        {
            var bytes = System.Text.Encoding.ASCII.GetBytes(ops);
            if (content.Stream != null) content.Stream.Value = bytes; else content.CreateStream(bytes);
        }
        var (box, _, rot) = Boxes(page);
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // The leading Q closes the q prepended before the page's own content.
        var append = new System.Text.StringBuilder("Q\n");
        foreach (var (r, image, angle) in stamps)
        {
            var name = page.Resources.AddImage(image);
            var m = PlacementMatrix(box, rot, r, angle);
            // The invariant culture keeps decimal points as '.', whatever the user's locale.
            append.Append("q ").Append(string.Join(" ", m.Select(v => v.ToString("0.#####", inv))))
                  .Append(" cm ").Append(name).Append(" Do Q\n");
        }
        // The page's own content is wrapped in q/Q, so a graphics state it leaves open (e.g. a clip)
        // can't displace or clip the stamps drawn after it.
        Fill(page.Contents.PrependContent(), "q\n");
        Fill(page.Contents.AppendContent(), append.ToString());
    }

    /// <summary>CropBox (falling back to MediaBox) and clockwise /Rotate (0/90/180/270).</summary>
    internal static (PdfRectangle cropBox, PdfRectangle mediaBox, int rotation) Boxes(PdfPage page)
    {
        var mediaBox = page.MediaBox;
        var cropBox = page.Elements.ContainsKey("/CropBox") ? page.Elements.GetRectangle("/CropBox") : mediaBox;
        // A degenerate CropBox of 1 pt or less falls back to MediaBox.
        if (cropBox.Width <= 1 || cropBox.Height <= 1) cropBox = mediaBox;
        // Negative /Rotate values are normalised, for example -90 becomes 270. The division by 90 then
        // floors non-multiples of 90, for example 100 becomes 90.
        var rot = ((page.Elements.GetInteger("/Rotate") % 360) + 360) % 360;
        rot = (rot / 90) * 90;
        return (cropBox, mediaBox, rot);
    }

    static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }
}
