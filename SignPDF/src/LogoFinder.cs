using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace SignPDF;

/// <summary>
/// Finds a logo picture on a page by normalised cross-correlation of grey pixels. The logo's size on the page is
/// not known, so every search tries a range of widths.
/// </summary>
internal static class LogoFinder
{
    // Correlation a match must reach; unrelated print on a page stays well below it.
    const float MinScore = 0.8f;
    // The page is searched at this width in pixels; the best spot is then refined at that level.
    const int SearchWidth = 256;

    /// <summary>A logo's grey pixels with their white margin trimmed. Read-only after Load, so one template
    /// serves parallel searches; its resized copies are cached per size.</summary>
    internal sealed class Template
    {
        internal byte[] Gray { get; }
        internal int W { get; }
        internal int H { get; }
        internal readonly ConcurrentDictionary<(int W, int H), float[]> Sized = new();

        internal Template(byte[] gray, int w, int h) { Gray = gray; W = w; H = h; }
    }

    /// <summary>A page render as one grey byte per pixel, exactly W×H bytes (no row padding).</summary>
    public static (byte[] Gray, int W, int H) Prepare(Bitmap bmp)
    {
        int w = bmp.Width, h = bmp.Height;
        var bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var px = new byte[bd.Stride * h];
        Marshal.Copy(bd.Scan0, px, 0, px.Length);
        bmp.UnlockBits(bd);
        var gray = new byte[w * h];
        for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            int o = y * bd.Stride + x * 4;
            // Transparent pixels count as the white paper under them.
            int a = px[o + 3], lum = (px[o + 2] * 299 + px[o + 1] * 587 + px[o] * 114) / 1000;
            gray[y * w + x] = (byte)((lum * a + 255 * (255 - a)) / 255);
        }
        return (gray, w, h);
    }

    /// <summary>The logo in an image file, or null when the file does not read or holds nothing but white.</summary>
    public static Template? Load(string file)
    {
        try
        {
            using var img = new Bitmap(file);
            var (g, w, h) = Prepare(img);
            // Trim near-white margins, so the template is the logo itself and not its canvas.
            int l = w, t = h, r = -1, b = -1;
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                if (g[y * w + x] < 240) { l = Math.Min(l, x); r = Math.Max(r, x); t = Math.Min(t, y); b = Math.Max(b, y); }
            if (r < 0) return null;
            int tw = r - l + 1, th = b - t + 1;
            var cut = new byte[tw * th];
            for (int y = 0; y < th; y++) Array.Copy(g, (t + y) * w + l, cut, y * tw, tw);
            return new Template(cut, tw, th);
        }
        catch (Exception) { return null; }
    }

    /// <summary>Where the logo stands on the page, in page points, or null when it is not there.</summary>
    /// <param name="page">The page's visual size in points; the grey raster covers it whole.</param>
    public static RectangleF? Find(byte[] gray, int w, int h, SizeF page, Template tpl)
    {
        // The page is brought down to the search width by averaging boxes of f×f pixels.
        int f = Math.Max(1, w / SearchWidth);
        int sw = w / f, sh = h / f;
        var pg = Shrink(gray, w, h, f, f, sw, sh);
        float aspect = (float)tpl.H / tpl.W;

        (float Score, int X, int Y, int W, int H) best = (0, 0, 0, 0, 0);
        // Logo widths from a sixteenth of the page to three quarters of it, 12% apart.
        for (float tw = sw / 16f; tw <= sw * 0.75f; tw *= 1.12f)
        {
            int cw = (int)tw, ch = (int)Math.Round(tw * aspect);
            if (ch < 4 || ch > sh || cw > sw) continue;
            var t = Sized(tpl, cw, ch);
            // Large sizes are tried on a coarse grid of spots and template samples first.
            int st = Math.Max(1, cw / 24);
            var (score, x, y) = Scan(pg, sw, sh, t, cw, ch, 0, 0, sw - cw, sh - ch, st);
            if (st > 1)
                (score, x, y) = Scan(pg, sw, sh, t, cw, ch, x - st, y - st, x + st, y + st, 1);
            if (score > best.Score) best = (score, x, y, cw, ch);
        }
        if (best.Score < MinScore) return null;
        // Search pixels to page points: f raster pixels each, and w raster pixels across the page's width.
        float k = f * page.Width / w;
        return new RectangleF(best.X * k, best.Y * k, best.W * k, best.H * k);
    }

    /// <summary>The template resized to cw×ch and mean-removed, cached on the template.</summary>
    static float[] Sized(Template tpl, int cw, int ch) => tpl.Sized.GetOrAdd((cw, ch), _ =>
    {
        var t = new float[cw * ch];
        for (int y = 0; y < ch; y++)
        for (int x = 0; x < cw; x++)
        {
            // Each target pixel averages the source box it covers.
            int x0 = x * tpl.W / cw, x1 = Math.Max(x0 + 1, (x + 1) * tpl.W / cw);
            int y0 = y * tpl.H / ch, y1 = Math.Max(y0 + 1, (y + 1) * tpl.H / ch);
            float s = 0;
            for (int yy = y0; yy < y1; yy++) for (int xx = x0; xx < x1; xx++) s += tpl.Gray[yy * tpl.W + xx];
            t[y * cw + x] = s / ((x1 - x0) * (y1 - y0));
        }
        float m = t.Average();
        for (int i = 0; i < t.Length; i++) t[i] -= m;
        return t;
    });

    static float[] Shrink(byte[] g, int w, int h, int fx, int fy, int sw, int sh)
    {
        var r = new float[sw * sh];
        for (int y = 0; y < sh * fy; y++)
        for (int x = 0; x < sw * fx; x++)
            r[y / fy * sw + x / fx] += g[y * w + x];
        float n = fx * fy;
        for (int i = 0; i < r.Length; i++) r[i] /= n;
        return r;
    }

    /// <summary>The best correlation of the template over spots (x0..x1, y0..y1) stepping st, reading every st-th template pixel.</summary>
    static (float Score, int X, int Y) Scan(float[] pg, int sw, int sh, float[] t, int cw, int ch, int x0, int y0, int x1, int y1, int st)
    {
        x0 = Math.Max(0, x0); y0 = Math.Max(0, y0); x1 = Math.Min(sw - cw, x1); y1 = Math.Min(sh - ch, y1);
        double tt = 0; int n = 0;
        for (int v = 0; v < ch; v += st) for (int u = 0; u < cw; u += st) { tt += t[v * cw + u] * t[v * cw + u]; n++; }
        (float Score, int X, int Y) best = (0, x0, y0);
        // A flat template (a blank picture) matches nothing.
        if (tt < 1e-3) return best;
        for (int y = y0; y <= y1; y += st)
        for (int x = x0; x <= x1; x += st)
        {
            double sp = 0, spp = 0, stp = 0;
            for (int v = 0; v < ch; v += st)
            {
                int row = (y + v) * sw + x, trow = v * cw;
                for (int u = 0; u < cw; u += st)
                {
                    float p = pg[row + u];
                    sp += p; spp += p * p; stp += t[trow + u] * p;
                }
            }
            double var = spp - sp * sp / n;
            // A blank stretch of paper has no contrast to correlate with.
            if (var < 1e-3) continue;
            float score = (float)(stp / Math.Sqrt(tt * var));
            if (score > best.Score) best = (score, x, y);
        }
        return best;
    }
}
