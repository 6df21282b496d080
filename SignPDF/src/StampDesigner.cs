using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace SignPDF;

/// <summary>Draws a stamp design in each of its styles, at a given number of pixels per millimetre.</summary>
public static class StampDesigner
{
    // Slot stamps are drawn at 12 px/mm: the editor, the export (304.8 dpi) and the width read back
    // from the image (Workspace.DesignChanged) all count on it.
    public const float PxPerMm = 12f;

    /// <summary>Where the last Render drew the signature picture, in bitmap pixels; empty when none.</summary>
    public static RectangleF LastSignatureBounds { get; private set; }

    /// <summary>The slot's stamp, in its style, with its text and date, at 12 px/mm.</summary>
    public static Bitmap Render(StampSlot slot, AppSettings s) =>
        Draw(slot.Design, slot.Design.Style, slot.InnerText, DateOf(slot.Date, slot.DateFormat, s), s, PxPerMm, slot.BackgroundArgb);

    /// <summary>The settings' design in another style, with the Inner and Date layers' texts, at scale px/mm.</summary>
    public static Bitmap Render(AppSettings s, StampStyle style, float scale) =>
        Draw(s.Design, style, s.Inner.Text, DateOf(s.Date.Text, "", s), s, scale, 0);

    public static IEnumerable<ElementDef> ElementsFor(StampStyle style) => Defs(style).Select(x => x.Def);

    // The key is stored in settings, projects and stamp files, so it must never change: the style's
    // camelCase name (as the editor names styles), a dot, and the element's name.
    public static string KeyFor(StampStyle style, string elementName) =>
        JsonNamingPolicy.CamelCase.ConvertName(style.ToString()) + "." + elementName;

    /// <summary>The element's style, created with the style's defaults when the design has none yet.</summary>
    public static ElementStyle El(StampDesign design, string key)
    {
        if (!design.Elements.TryGetValue(key, out var e)) design.Elements[key] = e = Default(design, key);
        return e;
    }

    public static IReadOnlyList<string> MarkNames => [L.T("Check"), L.T("Cross"), L.T("Dot"), L.T("Square"), L.T("Circle")];

    /// <summary>The font an element is drawn in: its own, else the date font for a date, else the design's.</summary>
    public static string FontOf(StampDesign design, string key)
    {
        if (design.Elements.TryGetValue(key, out var e) && !string.IsNullOrWhiteSpace(e.Font)) return e.Font;
        if ((key == "date" || key.EndsWith(".date")) && !string.IsNullOrWhiteSpace(design.DateFontName)) return design.DateFontName;
        return string.IsNullOrWhiteSpace(design.FontName) ? "Arial" : design.FontName;
    }

    public static void DrawMark(Graphics g, int index, PointF centre, float size, Color color, float lineWidth)
    {
        var n = MarkNames.Count;
        var (x, y, u) = (centre.X, centre.Y, size / 2f);
        using var pen = new Pen(color, lineWidth) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using var brush = new SolidBrush(color);
        switch ((index % n + n) % n)
        {
            case 0:
                g.DrawLines(pen, new PointF[] { new(x - 0.75f * u, y), new(x - 0.25f * u, y + 0.6f * u), new(x + 0.8f * u, y - 0.7f * u) });
                break;
            case 1:
                g.DrawLine(pen, x - 0.65f * u, y - 0.65f * u, x + 0.65f * u, y + 0.65f * u);
                g.DrawLine(pen, x - 0.65f * u, y + 0.65f * u, x + 0.65f * u, y - 0.65f * u);
                break;
            case 2:
                g.FillEllipse(brush, x - 0.45f * u, y - 0.45f * u, 0.9f * u, 0.9f * u);
                break;
            case 3:
                g.FillRectangle(brush, x - 0.6f * u, y - 0.6f * u, 1.2f * u, 1.2f * u);
                break;
            default:
                g.DrawEllipse(pen, x - 0.7f * u, y - 0.7f * u, 1.4f * u, 1.4f * u);
                break;
        }
    }

    /// <summary>
    /// Copies the picture into the settings folder and returns the copy's path, which the editor
    /// puts into the draft's SignaturePath; how it is drawn comes from the Sig* settings.
    /// </summary>
    public static object? ImportSignature(string imagePath)
    {
        // Opening it first refuses a file that isn't a picture before anything is copied.
        using (Image.FromFile(imagePath)) { }
        var ext = Path.GetExtension(imagePath);
        if (ext.Length == 0 || ext.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) ext = ".png";
        Directory.CreateDirectory(AppSettings.Dir);
        var dest = Path.Combine(AppSettings.Dir, $"semnatura_{Guid.NewGuid():N}{ext}");
        File.Copy(imagePath, dest);
        return dest;
    }

    /// <summary>The style's natural size in millimetres.</summary>
    public static (float W, float H) DefaultSize(StampStyle style) => style switch
    {
        StampStyle.Round or StampStyle.Square => (40f, 40f),
        StampStyle.Rectangle => (50f, 30f),
        StampStyle.Oval => (50f, 32f),
        StampStyle.Registry => (55f, 30f),
        StampStyle.Dater => (45f, 28f),
        _ => (70f, 40f),
    };

    public static string StyleName(StampStyle style) => style switch
    {
        StampStyle.Round => L.T("Round"),
        StampStyle.Square => L.T("Square"),
        StampStyle.Rectangle => L.T("Rectangular"),
        StampStyle.Oval => L.T("Oval"),
        StampStyle.Registry => L.T("Registry"),
        StampStyle.CustomSignature => L.T("Custom Signature"),
        _ => L.T("Date Stamp"),
    };

    // Each style's elements with their default size in points (the line thickness for shapes).
    static (ElementDef Def, float Pt)[] Defs(StampStyle style)
    {
        var border = (new ElementDef("border", L.T("Border"), ElCaps.Shape), style == StampStyle.CustomSignature ? 0.8f : 1.4f);
        var date = (new ElementDef("date", L.T("Date"), ElCaps.Text, true), style == StampStyle.Dater ? 16f : 10f);
        return style switch
        {
            StampStyle.Round =>
            [
                (new("company", L.T("Circular text"), ElCaps.Arc, true), 9f),
                (new("bottom", L.T("Lower circular text"), ElCaps.Arc, true), 7f),
                (new("inner", L.T("Center text"), ElCaps.Text, true), 8f), date, border,
            ],
            StampStyle.Registry =>
            [
                (new("company", L.T("Company"), ElCaps.Text, true), 10f), (new("line2", L.T("Line 2"), ElCaps.Text), 8f),
                (new("inner", L.T("Registration number"), ElCaps.Text, true), 10f), date, border,
            ],
            StampStyle.Dater =>
            [
                (new("company", L.T("Company"), ElCaps.Text, true), 9f), date,
                (new("inner", L.T("Notes"), ElCaps.Text), 8f), border,
            ],
            StampStyle.CustomSignature =>
            [
                (new("name", L.T("Name"), ElCaps.Text, true), 11f), (new("company", L.T("Company"), ElCaps.Text), 9f),
                (new("labels", L.T("Labels"), ElCaps.Caption), 8f), (new("mark", L.T("Mark boxes"), ElCaps.Shape), 1f),
                (date.Item1, 9f), border,
            ],
            _ =>
            [
                (new("company", L.T("Company"), ElCaps.Text, true), 10f), (new("line2", L.T("Line 2"), ElCaps.Text), 8f),
                (new("line3", L.T("Line 3"), ElCaps.Text), 8f), (new("inner", L.T("Center text"), ElCaps.Text, true), 9f),
                date, border,
            ],
        };
    }

    static ElementStyle Default(StampDesign d, string key)
    {
        var dot = key.IndexOf('.');
        var name = dot < 0 ? key : key[(dot + 1)..];
        // A key of another form is read as a Round element of that name.
        var style = Enum.GetValues<StampStyle>().FirstOrDefault(st => KeyFor(st, name) == key);
        var def = Defs(style).FirstOrDefault(x => x.Def.Name == name);
        var shape = def.Def is { IsText: false };
        return new ElementStyle
        {
            ColorArgb = d.InkArgb, Bold = def.Def?.Bold ?? false,
            SizePt = shape ? 0 : def.Pt, Thickness = shape ? def.Pt : 0,
        };
    }

    // The slot's date is kept in the app's format; it is drawn in the slot's format. A date that
    // doesn't parse is drawn as typed.
    static string DateOf(string date, string format, AppSettings s)
    {
        var app = string.IsNullOrWhiteSpace(s.DateFormat) ? "dd.MM.yyyy" : s.DateFormat;
        var want = string.IsNullOrWhiteSpace(format) ? app : format;
        if (!DateTime.TryParseExact((date ?? "").Trim(), app, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return date ?? "";
        try { return d.ToString(want, CultureInfo.InvariantCulture); }
        catch (FormatException) { return date; }
    }

    static Bitmap Draw(StampDesign d, StampStyle style, string inner, string date, AppSettings s, float k, int background)
    {
        LastSignatureBounds = RectangleF.Empty;
        // A thumbnail in another style has that style's natural size; round and square stamps are square.
        var (wMm, hMm) = style == d.Style ? (d.WidthMm, d.HeightMm) : DefaultSize(style);
        if (style is StampStyle.Round or StampStyle.Square) hMm = wMm;
        var w = Math.Max(8, (int)Math.Round(wMm * k));
        var h = Math.Max(8, (int)Math.Round(hMm * k));
        if (!d.ShowDate) date = "";

        var layer = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        RectangleF sigArea;
        Canvas c;
        using (var g = Graphics.FromImage(layer))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            c = new Canvas(g, d, style, k, w, h);
            sigArea = style switch
            {
                StampStyle.Round => c.Round(inner ?? "", date, s.Inner, s.Date),
                StampStyle.Registry => c.Registry(inner ?? "", date),
                StampStyle.Dater => c.Dater(inner ?? "", date),
                StampStyle.CustomSignature => c.Signature(date),
                _ => c.Framed(inner ?? "", date),
            };
        }
        // The ink texture is the stamp's; a handwritten signature is not stamped, so it comes after.
        if (d.Realistic) Texture(layer, k);
        if (c.Hand.Count > 0)
            using (var g = Graphics.FromImage(layer))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                foreach (var draw in c.Hand) draw(g);
            }
        var sig = sigArea.IsEmpty ? RectangleF.Empty : DrawSignature(layer, d, sigArea, k);

        var rot = ((d.Rotation % 360f) + 360f) % 360f;
        if (rot == 0f && background == 0)
        {
            LastSignatureBounds = sig;
            return layer;
        }
        var rad = rot * Math.PI / 180.0;
        var (cos, sin) = (Math.Abs(Math.Cos(rad)), Math.Abs(Math.Sin(rad)));
        var ow = Math.Max(1, (int)Math.Ceiling(w * cos + h * sin - 0.01));
        var oh = Math.Max(1, (int)Math.Ceiling(w * sin + h * cos - 0.01));
        var result = new Bitmap(ow, oh, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(result))
        using (var m = new Matrix())
        {
            g.Clear(Color.FromArgb(background));
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            m.Translate(ow / 2f, oh / 2f);
            m.Rotate(rot);
            m.Translate(-w / 2f, -h / 2f);
            g.Transform = m;
            g.DrawImage(layer, new Rectangle(0, 0, w, h));
            if (!sig.IsEmpty) LastSignatureBounds = Bounds(m, sig);
        }
        layer.Dispose();
        return result;
    }

    static RectangleF Bounds(Matrix m, RectangleF r)
    {
        PointF[] p = [new(r.Left, r.Top), new(r.Right, r.Top), new(r.Right, r.Bottom), new(r.Left, r.Bottom)];
        m.TransformPoints(p);
        float x0 = p.Min(q => q.X), y0 = p.Min(q => q.Y);
        return new RectangleF(x0, y0, p.Max(q => q.X) - x0, p.Max(q => q.Y) - y0);
    }

    // Ink pressed unevenly: blotches about 1.5 mm across and a fine grain. The seed is fixed, so the
    // same design always comes out the same.
    static void Texture(Bitmap b, float k)
    {
        var (w, h) = (b.Width, b.Height);
        var px = Pixels(b);
        var rnd = new Random(1729);
        var cell = Math.Max(2, (int)(1.5f * k));
        int gw = w / cell + 2, gh = h / cell + 2;
        var grid = new float[gw * gh];
        for (var i = 0; i < grid.Length; i++) grid[i] = (float)rnd.NextDouble();
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var a = (int)((uint)px[y * w + x] >> 24);
                if (a == 0) continue;
                float fx = (float)x / cell, fy = (float)y / cell;
                int ix = (int)fx, iy = (int)fy;
                float tx = fx - ix, ty = fy - iy;
                var n = grid[iy * gw + ix] * (1 - tx) * (1 - ty) + grid[iy * gw + ix + 1] * tx * (1 - ty)
                      + grid[(iy + 1) * gw + ix] * (1 - tx) * ty + grid[(iy + 1) * gw + ix + 1] * tx * ty;
                var f = 0.5f + 0.5f * n;
                if (rnd.NextDouble() < 0.05) f *= 0.35f;
                px[y * w + x] = ((int)(a * f) << 24) | (px[y * w + x] & 0xFFFFFF);
            }
        SetPixels(b, px);
    }

    // The signature picture fitted into its area, then scaled, moved (mm) and turned as the design says.
    static RectangleF DrawSignature(Bitmap layer, StampDesign d, RectangleF area, float k)
    {
        if (string.IsNullOrEmpty(d.SignaturePath) || !File.Exists(d.SignaturePath)) return RectangleF.Empty;
        Bitmap src;
        try
        {
            using var fs = File.OpenRead(d.SignaturePath);
            using var img = Image.FromStream(fs);
            src = new Bitmap(img);
        }
        catch { return RectangleF.Empty; }
        using var pic = Signature(src, d);
        src.Dispose();
        if (pic is null) return RectangleF.Empty;
        var fit = Math.Min(area.Width / pic.Width, area.Height / pic.Height) * Math.Max(0.05f, d.SigScale);
        float sw = pic.Width * fit, sh = pic.Height * fit;
        var cx = area.Left + area.Width / 2f + d.SigOffsetX * k;
        var cy = area.Top + area.Height / 2f + d.SigOffsetY * k;
        var rect = new RectangleF(-sw / 2f, -sh / 2f, sw, sh);
        using var g = Graphics.FromImage(layer);
        using var m = new Matrix();
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        m.Translate(cx, cy);
        m.Rotate(d.SigRotation);
        g.Transform = m;
        g.DrawImage(pic, rect);
        return Bounds(m, rect);
    }

    // Extraction keeps the ink and drops the paper: the paper's brightness is read from the picture
    // itself, and the sensitivity (0..100) sets how faint a stroke still counts as ink. The colour
    // mode then keeps the ink's colour, makes it black, or paints it in the signature ink.
    static Bitmap? Signature(Bitmap src, StampDesign d)
    {
        var (w, h) = (src.Width, src.Height);
        using var argb = src.Clone(new Rectangle(0, 0, w, h), PixelFormat.Format32bppArgb);
        var px = Pixels(argb);
        // Brightness as on white paper, so a transparent background counts as paper.
        var lum = new float[px.Length];
        var hist = new int[256];
        for (var i = 0; i < px.Length; i++)
        {
            var p = px[i];
            var l = 0.299f * ((p >> 16) & 255) + 0.587f * ((p >> 8) & 255) + 0.114f * (p & 255);
            lum[i] = 255f - ((uint)p >> 24) / 255f * (255f - l);
            hist[(int)lum[i]]++;
        }
        // The paper is the brightness that 90% of the picture reaches.
        var paper = 0;
        for (var seen = 0; paper < 255 && (seen += hist[paper]) < px.Length * 0.9; paper++) { }
        paper = Math.Max(1, paper);
        var edge = paper * (0.6f + 0.35f * Math.Clamp(d.SigSensitivity, 0, 100) / 100f);
        var ink = d.SigInk;
        int x0 = w, y0 = h, x1 = -1, y1 = -1;
        for (var i = 0; i < px.Length; i++)
        {
            var p = px[i];
            var a = (uint)p >> 24;
            var dark = Math.Clamp((edge - lum[i]) / (0.3f * edge), 0f, 1f);
            int r = (p >> 16) & 255, gr = (p >> 8) & 255, b = p & 255;
            if (d.SigExtract)
            {
                a = (uint)(a * dark);
                if (d.SigColorMode == SignatureColorMode.BlackWhite) r = gr = b = 0;
                else if (d.SigColorMode == SignatureColorMode.Ink) (r, gr, b) = (ink.R, ink.G, ink.B);
            }
            else if (d.SigColorMode == SignatureColorMode.BlackWhite)
                r = gr = b = lum[i] < edge ? 0 : 255;
            else if (d.SigColorMode == SignatureColorMode.Ink)
                (r, gr, b) = ((int)(255 + (ink.R - 255) * dark), (int)(255 + (ink.G - 255) * dark), (int)(255 + (ink.B - 255) * dark));
            px[i] = (int)(a << 24) | (r << 16) | (gr << 8) | b;
            if (a > 0)
            {
                int x = i % w, y = i / w;
                x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
            }
        }
        if (x1 < 0) return null;
        SetPixels(argb, px);
        // Cut to the ink, so the signature fills its area.
        return argb.Clone(new Rectangle(x0, y0, x1 - x0 + 1, y1 - y0 + 1), PixelFormat.Format32bppArgb);
    }

    static int[] Pixels(Bitmap b)
    {
        var data = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var px = new int[b.Width * b.Height];
        for (var y = 0; y < b.Height; y++) Marshal.Copy(data.Scan0 + y * data.Stride, px, y * b.Width, b.Width);
        b.UnlockBits(data);
        return px;
    }

    static void SetPixels(Bitmap b, int[] px)
    {
        var data = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        for (var y = 0; y < b.Height; y++) Marshal.Copy(px, y * b.Width, data.Scan0 + y * data.Stride, b.Width);
        b.UnlockBits(data);
    }

    static Font MakeFont(string family, float px, FontStyle style)
    {
        px = Math.Max(1f, px);
        // A family without the asked style falls back to its regular face, then to Arial.
        try { return new Font(family, px, style, GraphicsUnit.Pixel); }
        catch (ArgumentException)
        {
            try { return new Font(family, px, FontStyle.Regular, GraphicsUnit.Pixel); }
            catch (ArgumentException) { return new Font("Arial", px, style, GraphicsUnit.Pixel); }
        }
    }

    // One drawing of one stamp: the graphics, the design, the style and the scale.
    sealed class Canvas(Graphics g, StampDesign d, StampStyle style, float k, int w, int h)
    {
        readonly StringFormat Typo = StringFormat.GenericTypographic;

        /// <summary>What is drawn by hand, not stamped: it goes on after the ink texture.</summary>
        public readonly List<Action<Graphics>> Hand = [];

        ElementStyle Of(string name) =>
            d.Elements.TryGetValue(KeyFor(style, name), out var e) ? e : Default(d, KeyFor(style, name));

        // Points to pixels at this scale.
        float Px(float pt) => pt * 25.4f / 72f * k;

        float SizePx(string name) => Px(Of(name) is { SizePt: > 0 } e ? e.SizePt : 8f);

        Font FontFor(string name, float scale) => MakeFont(FontOf(d, KeyFor(style, name)), SizePx(name) * scale, Of(name).Style);

        float Line(string name) => Math.Max(1f, Px(Of(name).Thickness));

        Pen PenFor(string name, float scale = 1f) => new(Of(name).Color, Line(name) * scale);

        float Width(string text, Font f) => g.MeasureString(text, f, PointF.Empty, Typo).Width;

        // The outer frame, with a second thinner line inside when the border is double; returns the
        // inset of the inside edge.
        float Frame(Action<Pen, float> shape)
        {
            var t = Line("border");
            using (var pen = PenFor("border")) shape(pen, t / 2f + 0.5f);
            if (!d.DoubleBorder) return t + 0.5f;
            var inset = t + 0.8f * k;
            using (var pen = PenFor("border", 0.6f)) shape(pen, inset + t * 0.3f);
            return inset + t * 0.6f;
        }

        float FrameRect(RectangleF r) => Frame((pen, i) => g.DrawRectangle(pen, r.X + i, r.Y + i, r.Width - 2 * i, r.Height - 2 * i));

        static string[] Lines(string text) => (text ?? "").Replace("\r", "").Split('\n').Where(l => l.Trim().Length > 0).ToArray();

        // Stacks the rows in the box: all shrink together until they fit its height, then each line
        // alone until it fits the width (the width at its height, for an oval).
        public void Rows(RectangleF box, IEnumerable<(string Name, string Text)> rows, StringAlignment align = StringAlignment.Center,
                         Func<float, float, float>? widthAt = null)
        {
            var list = rows.Select(r => (r.Name, Lines: Lines(r.Text))).Where(r => r.Lines.Length > 0).ToList();
            if (list.Count == 0) return;
            float Total(float sc) => list.Sum(r => r.Lines.Length * Band(r.Name, sc));
            var scale = Math.Min(1f, box.Height / Math.Max(1f, Total(1f)));
            var y = box.Top + (box.Height - Total(scale)) / 2f;
            foreach (var (name, lines) in list)
                foreach (var line in lines)
                {
                    var lh = Band(name, scale);
                    var avail = Math.Min(box.Width, widthAt?.Invoke(y, y + lh) ?? box.Width);
                    Text(name, line, box.Left + (box.Width - avail) / 2f, y, avail, lh, scale, align);
                    y += lh;
                }
        }

        // The height of one line of an element with its padding above and below.
        float Band(string name, float scale) => SizePx(name) * 1.2f * scale + (Of(name).PadTop + Of(name).PadBottom) * k;

        // One line of an element in a band (left, top, room, height), inside the element's padding and
        // shrunk to the room; returns the width it took, padding included.
        public float Text(string name, string text, float left, float top, float room, float lh, float scale, StringAlignment align)
        {
            var e = Of(name);
            left += e.PadLeft * k;
            room -= (e.PadLeft + e.PadRight) * k;
            top += e.PadTop * k;
            lh -= (e.PadTop + e.PadBottom) * k;
            var f = FontFor(name, scale);
            var tw = Width(text, f);
            if (tw > room && room > 0)
            {
                f.Dispose();
                f = FontFor(name, scale * room / tw);
                tw = Width(text, f);
            }
            using (f)
            using (var brush = new SolidBrush(Of(name).Color))
            using (var fmt = new StringFormat(Typo) { Alignment = align })
            {
                var x = align == StringAlignment.Center ? left + room / 2f : align == StringAlignment.Far ? left + room : left;
                var fh = f.GetHeight(g);
                g.DrawString(text, f, brush, new PointF(x, top + (lh - fh) / 2f), fmt);
            }
            return tw + (e.PadLeft + e.PadRight) * k;
        }

        // Square, Rectangle and Oval: the texts centred in the frame.
        public RectangleF Framed(string inner, string date)
        {
            var r = new RectangleF(0, 0, w, h);
            (string, string)[] rows = [("company", d.Company), ("line2", d.Line2), ("line3", d.Line3), ("inner", inner), ("date", date)];
            if (style != StampStyle.Oval)
            {
                var i = FrameRect(r) + 0.8f * k;
                Rows(RectangleF.Inflate(r, -i, -i), rows);
                return RectangleF.Empty;
            }
            var inset = Frame((pen, i) => g.DrawEllipse(pen, i, i, w - 2 * i, h - 2 * i));
            float a = w / 2f - inset - 0.8f * k, b = h / 2f - inset - 0.8f * k;
            var box = new RectangleF(w / 2f - a, h / 2f - b * 0.8f, 2 * a, 1.6f * b);
            // The width of the oval at the row's edge nearer its top or bottom.
            Rows(box, rows, StringAlignment.Center, (y0, y1) =>
            {
                var dy = Math.Max(Math.Abs(y0 - h / 2f), Math.Abs(y1 - h / 2f));
                return 2f * a * (float)Math.Sqrt(Math.Max(0, 1 - dy * dy / (b * b))) * 0.95f;
            });
            return RectangleF.Empty;
        }

        // Round: the company around the top, Line 2 and Line 3 around the bottom, the inner text and
        // date inside at the positions of the Inner and Date layers.
        public RectangleF Round(string inner, string date, TextLayer innerLayer, TextLayer dateLayer)
        {
            float cx = w / 2f, cy = h / 2f;
            var t = Line("border");
            var rOut = w / 2f - Frame((pen, i) => g.DrawEllipse(pen, i, i, w - 2 * i, h - 2 * i)) - 0.5f * k;
            var bottom = string.Join(" · ", new[] { d.Line2, d.Line3 }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()));
            var top = (d.Company ?? "").Trim();
            var rIn = rOut;
            if (top.Length > 0 || bottom.Length > 0)
            {
                var band = Math.Max(top.Length > 0 ? SizePx("company") : 0, bottom.Length > 0 ? SizePx("bottom") : 0);
                var topSpan = bottom.Length > 0 ? 200f : 300f;
                if (top.Length > 0) Arc("company", top, cx, cy, rOut, topSpan, true);
                if (bottom.Length > 0) Arc("bottom", bottom, cx, cy, rOut, top.Length > 0 ? 110f : 300f, false);
                rIn = rOut - band * 1.15f - 0.6f * k;
                using var pen = PenFor("border", 0.7f);
                g.DrawEllipse(pen, cx - rIn, cy - rIn, 2 * rIn, 2 * rIn);
                rIn -= t;
            }
            foreach (var (name, text, layer) in new[] { ("inner", inner, innerLayer), ("date", date, dateLayer) })
            {
                var lines = Lines(text);
                var lh = Band(name, 1f);
                var y = layer.Y * h - lines.Length * lh / 2f;
                foreach (var line in lines)
                {
                    var dy = Math.Max(Math.Abs(y - cy), Math.Abs(y + lh - cy));
                    var room = 2f * (float)Math.Sqrt(Math.Max(0, rIn * rIn - dy * dy)) * 0.9f;
                    Text(name, line, layer.X * w - room / 2f, y, room, lh, 1f, StringAlignment.Center);
                    y += lh;
                }
            }
            return RectangleF.Empty;
        }

        // Text along the circle, its glyph tops at the radius: over the top read clockwise, along the
        // bottom read left to right, each within its span of degrees.
        void Arc(string name, string text, float cx, float cy, float radius, float spanDeg, bool top)
        {
            var f = FontFor(name, 1f);
            var size = SizePx(name);
            var mid = radius - size * 0.55f;
            var spacing = size * 0.12f;
            var widths = text.Select(ch => Width(ch.ToString(), f) + spacing).ToArray();
            var span = widths.Sum() / mid;
            var max = spanDeg * (float)Math.PI / 180f;
            if (span > max)
            {
                f.Dispose();
                f = FontFor(name, max / span);
                size *= max / span;
                mid = radius - size * 0.55f;
                spacing = size * 0.12f;
                widths = text.Select(ch => Width(ch.ToString(), f) + spacing).ToArray();
                span = widths.Sum() / mid;
            }
            using (f)
            using (var brush = new SolidBrush(Of(name).Color))
            using (var fmt = new StringFormat(Typo) { Alignment = StringAlignment.Center })
            {
                var state = g.Save();
                var fh = f.GetHeight(g);
                var acc = 0f;
                for (var i = 0; i < text.Length; i++)
                {
                    var at = (acc + widths[i] / 2f) / mid;
                    acc += widths[i];
                    // Screen angles grow clockwise; -90° is the top and 90° the bottom.
                    var deg = top ? (-90f + (at - span / 2f) * 180f / (float)Math.PI) + 90f
                                  : (90f - (at - span / 2f) * 180f / (float)Math.PI) - 90f;
                    g.ResetTransform();
                    g.TranslateTransform(cx, cy);
                    g.RotateTransform(deg);
                    var y = top ? -radius : radius - fh;
                    g.DrawString(text[i].ToString(), f, brush, new PointF(0, y), fmt);
                }
                g.Restore(state);
            }
        }

        // Registry: company (and Line 2) above, then the registration number, then the date, with a
        // rule between the parts.
        public RectangleF Registry(string inner, string date)
        {
            var r = new RectangleF(0, 0, w, h);
            var i = FrameRect(r);
            var box = RectangleF.Inflate(r, -i, -i);
            float y1 = box.Top + box.Height * 0.42f, y2 = box.Top + box.Height * 0.71f;
            using (var pen = PenFor("border", 0.6f))
            {
                g.DrawLine(pen, box.Left, y1, box.Right, y1);
                g.DrawLine(pen, box.Left, y2, box.Right, y2);
            }
            var m = 0.8f * k;
            Rows(new RectangleF(box.Left + m, box.Top + m * 0.5f, box.Width - 2 * m, y1 - box.Top - m), [("company", d.Company), ("line2", d.Line2)]);
            Rows(new RectangleF(box.Left + m, y1, box.Width - 2 * m, y2 - y1), [("inner", L.T("No.") + " " + inner.Trim())], StringAlignment.Near);
            Rows(new RectangleF(box.Left + m, y2, box.Width - 2 * m, box.Bottom - y2),
                 [("date", date.Length > 0 ? (d.DateLabel + " " + date).Trim() : d.DateLabel)], StringAlignment.Near);
            return RectangleF.Empty;
        }

        // Dater: the company above, the date large in its own frame, the notes below.
        public RectangleF Dater(string inner, string date)
        {
            var r = new RectangleF(0, 0, w, h);
            var i = FrameRect(r) + 0.6f * k;
            var box = RectangleF.Inflate(r, -i, -i);
            var hasNotes = Lines(inner).Length > 0;
            float top = box.Top + box.Height * 0.26f, bottom = box.Bottom - (hasNotes ? box.Height * 0.26f : 0.4f * k);
            Rows(new RectangleF(box.Left, box.Top, box.Width, top - box.Top), [("company", d.Company)]);
            var df = new RectangleF(box.Left + 0.6f * k, top + 0.4f * k, box.Width - 1.2f * k, bottom - top - 0.8f * k);
            using (var pen = PenFor("border", 0.8f)) g.DrawRectangle(pen, df.X, df.Y, df.Width, df.Height);
            Rows(RectangleF.Inflate(df, -0.8f * k, -0.4f * k), [("date", date)]);
            if (hasNotes) Rows(new RectangleF(box.Left, bottom, box.Width, box.Bottom - bottom), [("inner", inner)]);
            return RectangleF.Empty;
        }

        // CustomSignature: name, company, the witness and review boxes with their marks, the date,
        // and the signature label with the area the picture goes into.
        public RectangleF Signature(string date)
        {
            var r = new RectangleF(0, 0, w, h);
            var i = (Of("border").Thickness > 0 ? FrameRect(r) : 0f) + 1.5f * k;
            var box = RectangleF.Inflate(r, -i, -i);
            var y = box.Top;
            float Row(string name) => Band(name, 1f) * 1.05f;
            // The text rows take at most 55% of the height; past that they shrink together.
            var want = Row("name") + Row("company") + Row("labels") + (date.Length > 0 ? Row("date") : 0) + Row("labels");
            var sc = Math.Min(1f, box.Height * 0.55f / want);
            foreach (var (name, text) in new[] { ("name", d.SigName), ("company", d.SigCompany) })
                if (!string.IsNullOrWhiteSpace(text))
                {
                    Text(name, text.Trim(), box.Left, y, box.Width, Row(name) * sc, sc, StringAlignment.Near);
                    y += Row(name) * sc;
                }
            var lh = Row("labels") * sc;
            var boxSide = SizePx("labels") * sc * 0.8f;
            var x = box.Left;
            foreach (var (label, on, mark) in new[] { (d.WitnessLabel, d.MarkWitness, d.MarkStyle), (d.ReviewLabel, d.MarkReview, d.MarkStyleReview) })
            {
                var sq = new RectangleF(x, y + (lh - boxSide) / 2f, boxSide, boxSide);
                using (var pen = PenFor("mark")) g.DrawRectangle(pen, sq.X, sq.Y, sq.Width, sq.Height);
                // The mark is made by hand, in the pen's ink, after the stamp is pressed.
                if (on) Hand.Add(hg => DrawMark(hg, mark, new PointF(sq.X + sq.Width / 2f, sq.Y + sq.Height / 2f), boxSide * 1.1f,
                                                Color.FromArgb(d.HandInkArgb), Line("mark") * 1.3f));
                x += boxSide + 0.8f * k;
                x += Text("labels", label ?? "", x, y, box.Right - x, lh, sc, StringAlignment.Near) + 3f * k;
            }
            y += lh;
            if (date.Length > 0)
            {
                var dh = Row("date") * sc;
                var lw = Text("labels", d.DateLabel ?? "", box.Left, y, box.Width, dh, sc, StringAlignment.Near);
                Text("date", date, box.Left + lw + 1f * k, y, box.Right - box.Left - lw - 1f * k, dh, sc, StringAlignment.Near);
                y += dh;
            }
            var sw = Text("labels", d.SignatureLabel ?? "", box.Left, y, box.Width, lh, sc, StringAlignment.Near);
            var left = box.Left + sw + 1.5f * k;
            return new RectangleF(left, y, Math.Max(1f, box.Right - left), Math.Max(1f, box.Bottom - y));
        }
    }
}
