/*
 * Turns the app's comment records into PDF annotation dictionaries and appends them to each page's
 * /Annots array, mapping display-space geometry into page user space through PdfStamper's
 * rotation-aware transform. Add walks the comments: Base builds the dictionary fields every
 * annotation shares and registers it, kind-specific keys follow, and Attach links it to its page.
 * Replies become hidden /Text annotations that point at their root through /IRT. Text boxes may
 * also get a drawn appearance form, which needs PdfFonts installed as PdfSharp's global font
 * resolver so it can read faces from the Windows fonts folder.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System.Drawing;
using System.Globalization;

namespace SignPDF;

/// <summary>
/// PDF annotations built by hand through PdfSharp's internals (page /Annots
/// arrays).
///
/// Coordinates come from PDF.js as CSS pixels, top-left origin. Mapping to
/// the page's user space goes through the page's rotation-aware transform.
///
/// Each annotation carries /NM with the app's id. Resolved threads write
/// /State Completed /StateModel Review.
/// </summary>
internal static class PdfAnnotations
{
    /// <summary>
    /// Hex colour parsing goes through the invariant culture so the result does not depend on the
    /// machine's locale.
    /// </summary>
    private static readonly IFormatProvider Inv = CultureInfo.InvariantCulture;

    /// <summary>Clickable rect that covers all the drawn content.</summary>
    public static RectangleF Bounds(PdfComment c)
    {
        // A note is a fixed 20x20 icon anchored at X,Y and padded by 2 on every side, so X=100,
        // Y=50 gives (98, 48, 24, 24).
        if (c.Kind == "note")
        {
            return new RectangleF(c.X - 2, c.Y - 2, 20 + 4, 20 + 4);
        }
        var pts = new List<PointF>();
        // Each quad is read as x, y, width, height; only its top-left and bottom-right corners are
        // collected, and arrays shorter than four values are skipped.
        foreach (float[] q in c.Quads ?? [])
        {
            if (q.Length >= 4)
            {
                pts.Add(new PointF(q[0], q[1]));
                pts.Add(new PointF(q[0] + q[2], q[1] + q[3]));
            }
        }
        foreach (float[] path in c.Ink ?? [])
        {
            // Ink paths are flat x,y pairs; the i + 1 bound drops a trailing odd value.
            for (int i = 0; i + 1 < path.Length; i += 2)
            {
                pts.Add(new PointF(path[i], path[i + 1]));
            }
        }
        // With no quads or ink points, the stored X, Y, W, H box is used, with width and height
        // forced to at least 1.
        if (pts.Count == 0)
        {
            return new RectangleF(c.X, c.Y, Math.Max(1, c.W), Math.Max(1, c.H));
        }
        float minX = pts.Min(p => p.X), minY = pts.Min(p => p.Y);
        float maxX = pts.Max(p => p.X), maxY = pts.Max(p => p.Y);
        // Pads the point hull by 3 on each side, so points (10,20) and (30,25) give (7, 17, 26,
        // 11).
        return new RectangleF(minX - 3, minY - 3, maxX - minX + 6, maxY - minY + 6);
    }

    /// <summary>
    /// Adds annotations to already-open pages. The caller saves.
    /// </summary>
    public static void Add(PdfDocument doc, IEnumerable<PdfComment> comments)
    {
        foreach (PdfComment c in comments)
        {
            // Comments whose page index is outside the document are skipped without error.
            if (c.Page < 0 || c.Page >= doc.PageCount)
            {
                continue;
            }
            PdfPage page = doc.Pages[c.Page];
            (PdfRectangle box, _, int rot) = PdfStamper.Boxes(page);
            // Any kind not listed, including an unknown one, becomes /StrikeOut and takes the
            // quad-point branch below.
            PdfDictionary a = Base(doc, c, c.Kind switch
            {
                "note" => "/Text",
                "text" => "/FreeText",
                "rect" => "/Square",
                "ink" => "/Ink",
                "highlight" => "/Highlight",
                "underline" => "/Underline",
                _ => "/StrikeOut",
            });
            // /Rect comes from Bounds for every kind, so it always covers the same display-space
            // points that the kind's own geometry uses.
            a.Elements["/Rect"] = R(Bounds(c), box, rot);
            switch (c.Kind)
            {
                case "note":
                    a.Elements["/Name"] = new PdfName("/Comment");
                    a.Elements["/Open"] = new PdfBoolean(false);
                    break;
                case "text":
                    a.Elements.Remove("/C"); // on a text box /C would fill it
                    a.Elements["/DA"] = new PdfString("/Helv 11 Tf 0 0 0 rg");
                    a.Elements["/BS"] = Border(doc, 1);
                    // A stored appearance for viewers that draw /AP rather
                    // than regenerating from /DA. Rotated pages skip it.
                    if (rot == 0 && TextAppearance(doc, c) is { } ap)
                    {
                        // The appearance is attached only when TextAppearance returns a reference;
                        // on null, viewers fall back to /DA.
                        a.Elements["/AP"] = new PdfDictionary(doc) { Elements = { ["/N"] = ap } };
                    }
                    break;
                case "rect":
                    a.Elements["/BS"] = Border(doc, 2);
                    break;
                case "ink":
                    var ink = new PdfArray(doc);
                    foreach (float[] path in c.Ink ?? [])
                    {
                        var p = new PdfArray(doc);
                        for (int i = 0; i + 1 < path.Length; i += 2)
                        {
                            (double px, double py) = ToPdf(box, rot, path[i], path[i + 1]);
                            p.Elements.Add(new PdfReal(Math.Round(px, 2)));
                            p.Elements.Add(new PdfReal(Math.Round(py, 2)));
                        }
                        ink.Elements.Add(p);
                    }
                    a.Elements["/InkList"] = ink;
                    a.Elements["/BS"] = Border(doc, 2);
                    break;
                default:
                    // One quadrilateral per selection rect, in the PDF
                    // spec's corner order: TL, TR, BL, BR in the
                    // unrotated space, mapped through the transform.
                    var quads = new PdfArray(doc);
                    foreach (float[] q in c.Quads ?? [])
                    {
                        if (q.Length < 4)
                        {
                            continue;
                        }
                        (float x, float y)[] corners =
                        [
                            (q[0], q[1]), (q[0] + q[2], q[1]),
                            (q[0], q[1] + q[3]), (q[0] + q[2], q[1] + q[3]),
                        ];
                        foreach ((float x, float y) in corners)
                        {
                            (double px, double py) = ToPdf(box, rot, x, y);
                            quads.Elements.Add(new PdfReal(Math.Round(px, 2)));
                            quads.Elements.Add(new PdfReal(Math.Round(py, 2)));
                        }
                    }
                    a.Elements["/QuadPoints"] = quads;
                    break;
            }
            // Attach runs after Base has registered the object, so the /Annots entry and the
            // replies' /IRT can use its reference.
            Attach(doc, page, a);
            // Thread replies as further annotations, each its own note
            // carrying its own /NM, /IRT pointing at the root and /RT /R so
            // viewers group it under the thread.
            foreach (CommentReply reply in c.Replies)
            {
                // The reply is built from a copy of the root comment with only id, text, author
                // and date replaced, so colour and resolved state come from the root.
                PdfDictionary r = Base(doc, c with
                {
                    Id = reply.Id,
                    Text = reply.Text,
                    Author = reply.Author,
                    Created = reply.Created,
                }, "/Text");
                // Replies reuse the root's /Rect item, so they sit at the same spot on the page.
                r.Elements["/Rect"] = a.Elements["/Rect"];
                r.Elements["/IRT"] = a.Reference;
                r.Elements["/RT"] = new PdfName("/R");
                r.Elements["/F"] = new PdfInteger(6); // print, hidden
                Attach(doc, page, r);
            }
        }
    }

    /// <summary>
    /// Registers the dictionary as an indirect object before returning, which gives it the
    /// Reference that Attach and /IRT rely on; callers add /Rect and kind-specific keys afterwards.
    /// </summary>
    private static PdfDictionary Base(PdfDocument doc, PdfComment c, string subtype)
    {
        var a = new PdfDictionary(doc);
        a.Elements["/Type"] = new PdfName("/Annot");
        a.Elements["/Subtype"] = new PdfName(subtype);
        // Every kind gets /C here; the text-box branch removes it again.
        a.Elements["/C"] = Color(doc, c.Color);
        a.Elements["/Contents"] = new PdfString(c.Text ?? "", PdfStringEncoding.Unicode);
        a.Elements["/T"] = new PdfString(c.Author ?? "", PdfStringEncoding.Unicode);
        a.Elements["/NM"] = new PdfString(c.Id);
        a.Elements["/M"] = new PdfString(Date(c.Created));
        a.Elements["/CreationDate"] = new PdfString(Date(c.Created));
        a.Elements["/F"] = new PdfInteger(4); // print
        // The /State and /StateModel pair is written only for resolved threads; unresolved ones
        // carry neither key.
        if (c.Resolved)
        {
            a.Elements["/State"] = new PdfString("Completed");
            a.Elements["/StateModel"] = new PdfString("Review");
        }
        if (subtype == "/Highlight")
        {
            // Only highlights get the 0.6 opacity.
            a.Elements["/CA"] = new PdfReal(0.6);
        }
        doc.Internals.AddObject(a);
        return a;
    }

    private static void Attach(PdfDocument doc, PdfPage page, PdfDictionary annot)
    {
        // /P points back at the page; an existing /Annots array is appended to, and a missing one
        // is created.
        annot.Elements["/P"] = page.Reference;
        var annots = page.Elements.GetArray("/Annots");
        if (annots == null)
        {
            annots = new PdfArray(doc);
            page.Elements["/Annots"] = annots;
        }
        annots.Elements.Add(annot.Reference);
    }

    /// <summary>
    /// A form that draws a text box's glyphs into its own box, returned as
    /// the normal-state reference for /N.
    /// </summary>
    private static PdfSharp.Pdf.PdfItem? TextAppearance(PdfDocument doc, PdfComment c)
    {
        // Any failure in font setup, drawing or the reflection lookup returns null, so the
        // annotation is saved without /AP.
        try
        {
            PdfFonts.Install();
            // The form is at least 10 by 10 units even when the stored box is smaller or zero.
            double w = Math.Max(10, c.W), h = Math.Max(10, c.H);
            var form = new XForm(doc, new XRect(0, 0, w, h));
            using (var g = XGraphics.FromForm(form))
            {
                PdfArray col = Color(doc, c.Color);
                // Reuses the /C components (0 to 1) scaled to 0 to 255 and truncated, so 0.83
                // becomes 211.
                XColor stroke = XColor.FromArgb(
                    (int)(((PdfReal)col.Elements[0]).Value * 255),
                    (int)(((PdfReal)col.Elements[1]).Value * 255),
                    (int)(((PdfReal)col.Elements[2]).Value * 255));
                // The half-unit inset keeps the 1-unit stroke inside the form's bounds.
                g.DrawRectangle(new XPen(stroke, 1), 0.5, 0.5, w - 1, h - 1);
                var fmt = new PdfSharp.Drawing.Layout.XTextFormatter(g);
                // Text is laid out 4 units in from the sides and 3 from the top and bottom,
                // wrapping inside that box.
                fmt.DrawString(c.Text ?? "", new XFont("Segoe UI", 11),
                    XBrushes.Black, new XRect(4, 3, w - 8, h - 6));
            }
            // PdfForm is reached by reflection, public or not.
            PdfObject? o = typeof(XForm)
                .GetProperty("PdfForm",
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic)
                ?.GetValue(form) as PdfObject;
            // The result is null when the property is not found or is not a PdfObject.
            return o?.Reference;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// /S /S gives a solid border of the given width.
    /// </summary>
    private static PdfDictionary Border(PdfDocument doc, double width) =>
        new(doc) { Elements = { ["/W"] = new PdfReal(width), ["/S"] = new PdfName("/S") } };

    private static PdfArray Color(PdfDocument doc, string? hex)
    {
        // Default is yellow (1, 0.83, 0), kept whenever the value is not exactly six hex digits
        // after '#' is trimmed; "#FF8000" gives 1, 0.502, 0.
        double r = 1.0, g = 0.83, b = 0.0;
        string s = (hex ?? "").TrimStart('#');
        if (s.Length == 6 && int.TryParse(s, NumberStyles.HexNumber, Inv, out int v))
        {
            r = ((v >> 16) & 255) / 255.0;
            g = ((v >> 8) & 255) / 255.0;
            b = (v & 255) / 255.0;
        }
        return new PdfArray(doc)
        {
            Elements =
            {
                new PdfReal(Math.Round(r, 3)),
                new PdfReal(Math.Round(g, 3)),
                new PdfReal(Math.Round(b, 3)),
            },
        };
    }

    /// <summary>
    /// Formats a PDF date string such as D:20240102030405+05'30', using the local time zone's
    /// offset for t; a negative offset writes '-' and the absolute hours and minutes.
    /// </summary>
    private static string Date(DateTime t)
    {
        TimeSpan off = TimeZoneInfo.Local.GetUtcOffset(t);
        return $"D:{t:yyyyMMddHHmmss}{(off < TimeSpan.Zero ? '-' : '+')}" +
               $"{Math.Abs(off.Hours):00}'{Math.Abs(off.Minutes):00}'";
    }

    /// <summary>
    /// Display space to PDF user space, through PdfStamper's transform.
    /// </summary>
    private static (double X, double Y) ToPdf(PdfRectangle box, int rot, double x, double y) =>
        PdfStamper.ToPdf(box, rot, x, y);

    /// <summary>
    /// Two opposite corners are mapped and then sorted by min and max, because rotation can swap
    /// which corner ends up lower-left.
    /// </summary>
    private static PdfRectangle R(RectangleF r, PdfRectangle box, int rot)
    {
        (double x1, double y1) = ToPdf(box, rot, r.Left, r.Top);
        (double x2, double y2) = ToPdf(box, rot, r.Right, r.Bottom);
        return new PdfRectangle(
            new XPoint(Math.Min(x1, x2), Math.Min(y1, y2)),
            new XPoint(Math.Max(x1, x2), Math.Max(y1, y2)));
    }
}

/// <summary>
/// Serves Windows' own fonts to PdfSharp so a text box's appearance can be
/// drawn.
/// </summary>
internal sealed class PdfFonts : PdfSharp.Fonts.IFontResolver
{
    /// <summary>
    /// Gate keeps the null check and the assignment together, so concurrent callers install at most
    /// one resolver.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly string Dir =
        Environment.GetFolderPath(Environment.SpecialFolder.Fonts);

    public static void Install()
    {
        lock (Gate)
        {
            // A resolver that is already installed is left in place.
            if (PdfSharp.Fonts.GlobalFontSettings.FontResolver == null)
            {
                PdfSharp.Fonts.GlobalFontSettings.FontResolver = new PdfFonts();
            }
        }
    }

    public PdfSharp.Fonts.FontResolverInfo ResolveTypeface(
        string family, bool bold, bool italic)
    {
        // Segoe UI for the Segoe family, Consolas otherwise; Arial when the
        // font file is missing.
        string name = family.Contains("Segoe", StringComparison.OrdinalIgnoreCase)
            ? (bold, italic) switch
            {
                (true, true) => "segoeuiz.ttf", (true, false) => "segoeuib.ttf",
                (false, true) => "segoeuii.ttf", _ => "segoeui.ttf",
            }
            : (bold, italic) switch
            {
                (true, true) => "consolaz.ttf", (true, false) => "consolab.ttf",
                (false, true) => "consolai.ttf", _ => "consola.ttf",
            };
        // The fallback file is Arial or Arial Bold, chosen by the bold flag alone.
        if (!File.Exists(Path.Combine(Dir, name)))
        {
            name = bold ? "arialbd.ttf" : "arial.ttf";
        }
        // The face name is the bare file name, which PdfSharp later passes back to GetFont.
        return new PdfSharp.Fonts.FontResolverInfo(name);
    }

    /// <summary>
    /// Reads the whole font file from the system fonts folder on each request.
    /// </summary>
    public byte[] GetFont(string face) => File.ReadAllBytes(Path.Combine(Dir, face));
}
