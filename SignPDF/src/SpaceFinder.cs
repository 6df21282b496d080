using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace SignPDF;

/// <summary>
/// Finds a free spot for the stamp on a rendered page. The lower part of the page (or the
/// upper part for top positions) is searched first, inside the detected page frame and then
/// the whole page, with the header and footer zones cut away. If the stamp does not fit at
/// normal size, the scale is stepped down.
/// </summary>
internal static class SpaceFinder
{
    private const float Edge = 14;      // pt from the page edge
    private const float Gap = 8;        // free space around the stamp
    private const float StepY = 2;      // vertical step through the candidates
    private const float StepX = 3;      // horizontal step through the candidates
    private const float ScaleStep = 0.04f;
    private const float BoxReach = 60;  // pt how far we look for a border around the stamp
    private const int BgTolerance = 8;  // tolerance on the page's background luminance
    private const double Tolerance = 0.0015; // up to 0.15% of ink between the artifacts is OK
                                             // (page numbers, outermost edge of a scan)
    private const int DarkLimit = 175;  // background darker than this marks the placement as dark
    private const float LowerPart = 0.55f;
    private const float FullSize = 0.85f;
    private const float TooSmall = 0.6f;
    private const float Smallest = 0.25f;

    /// <param name="avoid">zones the stamp must not end up in (e.g. where other signatures sit)</param>
    /// <param name="zones">header and footer zones of the page; they are cut off the search area.</param>
    public static Placement Find(Bitmap page, SizeF pts, SizeF stamp, HPosition pos,
        float minScale, IReadOnlyList<RectangleF>? avoid = null, PageZones? zones = null)
    {
        InkMap ink = new(page, pts);
        RectangleF area = new(Edge, Edge, pts.Width - Edge * 2, pts.Height - Edge * 2);
        RectangleF contentArea = WithoutZones(ink.FindFrame() ?? area, zones, pts);
        RectangleF fullArea = WithoutZones(area, zones, pts);

        // First the full size, then down in scale, but never below the floor - below it it
        // would be barely readable. Two thresholds: at full size we go to 0.85, and the other
        // phase sits no lower than 0.6.
        List<float> scales = [];
        // The scales are built with floats, so the 0.001 margin absorbs rounding. Example:
        // minScale 0.5 gives 1, 0.96 … 0.52 and then exactly 0.5.
        for (float s = 1f; s > minScale + 0.001f; s -= ScaleStep) scales.Add(s);
        scales.Add(minScale);
        // With ScaleStep 0.04, full holds 1, 0.96, 0.92 and 0.88. mid runs down to 0.6.
        List<float> full = scales.Where(s => s >= FullSize - 0.001f).ToList();
        List<float> mid = scales.Where(s => s >= TooSmall - 0.001f).ToList();

        bool top = IsTop(pos);

        // The part of a region on the side of the preferred corner
        RectangleF Lower(RectangleF a) => top
            ? RectangleF.FromLTRB(a.Left, a.Top, a.Right, a.Top + a.Height * LowerPart)
            : RectangleF.FromLTRB(a.Left, a.Top + a.Height * (1 - LowerPart), a.Right, a.Bottom);

        // The preferred part first, inside the content frame and then the whole page; we always
        // prefer higher scales before going down to the floor.
        (RectangleF region, List<float> size)[] passes =
        [
            (Lower(contentArea), full), (Lower(fullArea), full),
            (Lower(contentArea), mid), (Lower(fullArea), mid),
            (contentArea, full), (fullArea, full), (contentArea, scales), (fullArea, scales)
        ];
        foreach ((RectangleF region, List<float> size) in passes)
        {
            if (Search(ink, region, stamp, pos, size, avoid) is { } p)
            {
                // Below the middle phase the stamp no longer counts as a proper fit
                if (p.Scale < TooSmall - 0.001f && p.Fits) p.Fits = false;
                return p;
            }
        }

        // Nothing free at the floor: go below it, down to Smallest, in the same regions
        List<float> smaller = [];
        // This starts one step below the floor, so minScale is not tried twice. Smallest is always
        // the last entry.
        for (float s = minScale - ScaleStep; s > Smallest + 0.001f; s -= ScaleStep) smaller.Add(s);
        smaller.Add(Smallest);
        foreach (RectangleF region in new[] { Lower(contentArea), Lower(fullArea), contentArea, fullArea })
        {
            if (Search(ink, region, stamp, pos, smaller, avoid) is { } p)
            {
                p.Fits = false;
                return p;
            }
        }

        // The whole page is covered with ink: take the preferred place at the floor and level
        // it with the content
        float w = stamp.Width * minScale, h = stamp.Height * minScale;
        float x = PrefX(pos, contentArea, w, ink.ContentBounds(contentArea));
        float y = top ? contentArea.Top : Math.Max(0, contentArea.Bottom - h);
        // Pending marks a spot chosen without any free space found. It may overlap ink.
        return new Placement(new RectangleF(Math.Max(0, x), y, w, h), minScale, false) { Pending = true };
    }

    /// <summary>Nearest free spot for the whole stamp - a copy of a signature that can be dragged around</summary>
    public static (RectangleF area, float scale)? FindNear(Bitmap page, SizeF pts, RectangleF wanted,
        IReadOnlyList<RectangleF>? avoid = null)
    {
        InkMap ink = new(page, pts);
        PointF c = new(wanted.X + wanted.Width / 2, wanted.Y + wanted.Height / 2);
        // The search radius is 20% of the longer page side. Example: 842 pt gives 168.4 pt.
        float reach = Math.Max(pts.Width, pts.Height) * 0.2f;
        // Every radius is tried at one size before the stamp shrinks. A farther spot at full size
        // wins over a nearer one at a smaller size.
        foreach (float f in new[] { 1f, 0.92f, 0.84f, 0.76f, 0.68f, 0.6f })
        {
            float w = wanted.Width * f, h = wanted.Height * f;
            for (float r = 0; r <= reach; r += 4)
            {
                // Points are about 6 pt apart along each ring of radius r, with at least 8 per
                // ring. A ring of radius 0 is just the centre.
                int steps = r == 0 ? 1 : Math.Max(8, (int)(2 * Math.PI * r / 6));
                for (int k = 0; k < steps; k++)
                {
                    double a = 2 * Math.PI * k / steps;
                    float x = c.X + (float)(r * Math.Cos(a)) - w / 2, y = c.Y + (float)(r * Math.Sin(a)) - h / 2;
                    // The stamp stays 7 pt away from each page edge.
                    if (x < 7 || y < 7 || x + w > pts.Width - 7 || y + h > pts.Height - 7) continue;
                    RectangleF box = new(x, y, w, h), padded = RectangleF.Inflate(box, Gap, Gap);
                    if (Overlaps(padded, avoid) || !ink.IsFree(padded.X, padded.Y, padded.Width, padded.Height)) continue;
                    if (ink.MeanLum(box) < DarkLimit) continue;
                    return (box, f);
                }
            }
        }
        // Null means that no spot within reach was free at 0.6 or above.
        return null;
    }

    private static Placement? Search(InkMap map, RectangleF region, SizeF stamp, HPosition pos,
        List<float> scales, IReadOnlyList<RectangleF>? avoid)
    {
        RectangleF? content = map.ContentBounds(region);
        foreach (float scale in scales)
        {
            float w = stamp.Width * scale, h = stamp.Height * scale;
            // Skipping these scales also guarantees hi >= lo for the clamp below.
            if (w > region.Width || h > region.Height) continue;
            float lo = region.Left, hi = region.Right - w;
            float prefX = Math.Clamp(PrefX(pos, region, w, content), lo, hi);
            // Exact extremes plus a fine lattice, and the preferred anchor itself; the
            // candidates are tried nearest to the preferred anchor first.
            List<float> xs = [];
            for (float x = lo; x < hi; x += StepX) xs.Add(x);
            // The lattice in steps of StepX may stop short of hi. Adding hi and prefX makes sure
            // the exact edge and the anchor are tried. Duplicates only repeat a check.
            xs.Add(hi);
            xs.Add(prefX);
            float[] order = [.. xs.OrderBy(x => Math.Abs(x - prefX))];
            bool top = IsTop(pos);
            // Rows go from the preferred edge inwards
            for (int step = 0, count = (int)((region.Height - h) / 2) + 1; step < count; step++)
            {
                float y = top ? region.Top + step * StepY : region.Bottom - h - step * StepY;
                foreach (float x in order)
                {
                    // Ink must not even touch the gap around the stamp.
                    RectangleF padded = new(x - Gap, y - Gap, w + Gap * 2, h + Gap * 2);
                    if (Overlaps(padded, avoid)) continue;
                    if (!map.IsFree(padded.X, padded.Y, padded.Width, padded.Height)) continue;
                    RectangleF r = new(x, y, w, h);
                    if (map.IsBoxed(r)) continue; // framed on three sides - the stamp would sit inside a box
                    if (map.InTable(r)) continue; // in a table, the stamp would go between its lines
                    // The first free spot ends the search even if it is dark. It is then returned
                    // with Fits false.
                    if (map.MeanLum(r) < DarkLimit) return new Placement(r, scale, false) { Dark = true };
                    return new Placement(r, scale, true);
                }
            }
        }
        return null;
    }

    /// <summary>Header and footer zones cut off the search area - a stamp may
    /// not cross them.</summary>
    private static RectangleF WithoutZones(RectangleF a, PageZones? zones, SizeF pts)
    {
        // The footer is only applied when it lies in the lower half of the page, and the header
        // only when it lies in the upper half. A misplaced zone cannot cut the area away.
        if (zones?.FooterTop is { } top && top > pts.Height / 2 && top - Gap < a.Bottom)
            a = RectangleF.FromLTRB(a.Left, a.Top, a.Right, top - Gap);
        if (zones?.HeaderBottom is { } bottom && bottom < pts.Height / 2 && bottom + Gap > a.Top)
            a = RectangleF.FromLTRB(a.Left, bottom + Gap, a.Right, a.Bottom);
        return a;
    }

    private static bool Overlaps(RectangleF r, IReadOnlyList<RectangleF>? others)
    {
        if (others == null) return false;
        foreach (RectangleF o in others) if (r.IntersectsWith(o)) return true;
        return false;
    }

    private static float PrefX(HPosition pos, RectangleF area, float w, RectangleF? content)
    {
        // The preferred corner is level with the page content when the content is wide
        // enough; narrow content keeps the full width of the area.
        float l = area.Left, r = area.Right;
        // Only the side corners follow the content. Center is always centred in the full area.
        if (content is { } c && c.Width > area.Width * TooSmall) { l = Math.Max(l, c.Left); r = Math.Min(r, c.Right); }
        return pos switch
        {
            HPosition.Left or HPosition.TopLeft => l,
            HPosition.Center or HPosition.TopCenter => (area.Left + area.Right - w) / 2,
            _ => r - w
        };
    }

    private static bool IsTop(HPosition pos) => pos is HPosition.TopLeft or HPosition.TopCenter or HPosition.TopRight;

    /// <summary>Summed-area tables of the dark pixels and of the luminance of a rendered page.</summary>
    private sealed class InkMap
    {
        private readonly int[] _ii; // dark pixels
        private readonly long[] _lum; // luminance
        private readonly int _w, _h, _stride;
        private readonly float _sx, _sy;

        public InkMap(Bitmap bmp, SizeF pts)
        {
            _w = bmp.Width; _h = bmp.Height; _stride = _w + 1;
            _sx = _w / pts.Width; _sy = _h / pts.Height;
            // Summed-area tables with one extra zero row and column. Entry (y + 1) * _stride + x +
            // 1 holds the total over pixels [0..x] x [0..y], so a sum over any pixel rectangle
            // needs no bounds checks.
            _ii = new int[(_w + 1) * (_h + 1)];
            _lum = new long[(_w + 1) * (_h + 1)];
            // LockBits converts to 32bpp ARGB, so each pixel is four bytes in B, G, R, A order. A
            // row may be padded, which is why offsets use data.Stride and not _w * 4. The bytes
            // are copied out so the bitmap can be unlocked at once.
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, _w, _h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            int stride = data.Stride;
            byte[] px = new byte[stride * _h];
            Marshal.Copy(data.Scan0, px, 0, px.Length);
            bmp.UnlockBits(data);
            // The page background is not always pure white: ink is measured against the
            // most common luminance of the page.
            int[] hist = new int[256];
            // The histogram only samples every second row and column. That is enough to find the
            // most common luminance and costs a quarter of the work.
            for (int y = 0; y < _h; y += 2)
                for (int x = 0; x < _w; x += 2) hist[Lum(px, y * stride + x * 4)]++;
            int mode = Array.IndexOf(hist, hist.Max());
            // Ink is anything more than BgTolerance below the background. Example: mode 250 gives
            // a limit of 242. The floor of 100 keeps a dark page from treating almost nothing as
            // ink: a mode of 90 still gives 100.
            int inkLimit = Math.Max(100, mode - BgTolerance);

            for (int y = 0; y < _h; y++)
            {
                int rowInk = 0; long rowLum = 0;
                int self = (y + 1) * _stride, above = y * _stride, i = y * stride;
                for (int x = 0; x < _w; x++, i += 4)
                {
                    int lum = Lum(px, i);
                    if (lum < inkLimit) rowInk++;
                    rowLum += lum;
                    _ii[self + x + 1] = _ii[above + x + 1] + rowInk;
                    _lum[self + x + 1] = _lum[above + x + 1] + rowLum;
                }
            }
        }

        /// <summary>
        /// Weights 299/587/114 add up to 1000, so the result stays in 0..255. b[i + 2] is red and
        /// b[i] is blue because of the BGRA byte order.
        /// </summary>
        private static int Lum(byte[] b, int i) => (b[i + 2] * 299 + b[i + 1] * 587 + b[i] * 114) / 1000;
        /// <summary>
        /// Clamping to 0.._w keeps every index valid for the tables, even for rectangles that reach
        /// past the page.
        /// </summary>
        private int Px(float x) => Math.Clamp((int)MathF.Round(x * _sx), 0, _w);
        private int Py(float y) => Math.Clamp((int)MathF.Round(y * _sy), 0, _h);
        /// <summary>
        /// Sum over pixels x0 &lt;= x &lt; x1 and y0 &lt;= y &lt; y1. The upper bounds are
        /// exclusive, so x1 == _w is valid.
        /// </summary>
        private int Sum(int x0, int y0, int x1, int y1)
            => _ii[y1 * _stride + x1] - _ii[y0 * _stride + x1] - _ii[y1 * _stride + x0] + _ii[y0 * _stride + x0];

        /// <summary>Mean luminance of the page at that spot - below the limit, the stamp would end up on a dark background.</summary>
        public float MeanLum(RectangleF r)
        {
            int x0 = Px(r.X), y0 = Py(r.Y), x1 = Px(r.Right), y1 = Py(r.Bottom);
            long area = (long)(x1 - x0) * (y1 - y0);
            // A zero-sized rectangle reports 255, so it counts as light.
            return area <= 0 ? 255 : (float)(_lum[y1 * _stride + x1] - _lum[y0 * _stride + x1]
                - _lum[y1 * _stride + x0] + _lum[y0 * _stride + x0]) / area;
        }

        public bool IsFree(float x, float y, float w, float h)
        {
            int x0 = Px(x), y0 = Py(y), x1 = Px(x + w), y1 = Py(y + h);
            long area = (long)(x1 - x0) * (y1 - y0);
            // An empty or inverted rectangle is never free. Example: 100 x 50 px = 5000 px allows
            // up to 7.5 dark pixels.
            return area > 0 && Sum(x0, y0, x1, y1) <= area * Tolerance;
        }

        public bool IsBoxed(RectangleF r)
        {
            const float reach = BoxReach;
            int sides = 0;
            if (HLine(r.X, r.Right, r.Y - Gap - reach, r.Y - Gap)) sides++;
            if (HLine(r.X, r.Right, r.Bottom + Gap, r.Bottom + Gap + reach)) sides++;
            if (VLine(r.Y, r.Bottom, r.X - Gap - reach, r.X - Gap)) sides++;
            if (VLine(r.Y, r.Bottom, r.Right + Gap, r.Right + Gap + reach)) sides++;
            // Three of four sides are enough. A box with one side cut off by the stamp's own
            // position still rejects the spot.
            return sides >= 3;
        }

        /// <summary>Horizontal lines above and below plus vertical lines on the left and on the
        /// right - the stamp would go into a table.</summary>
        public bool InTable(RectangleF r)
        {
            const float reach = BoxReach;
            float page = _w / _sx;
            return HLine(r.X, r.Right, r.Y - Gap - reach, r.Y - Gap)
                && HLine(r.X, r.Right, r.Bottom + Gap, r.Bottom + Gap + reach)
                && VLine(r.Y, r.Bottom, 0, r.X - Gap)
                && VLine(r.Y, r.Bottom, r.Right + Gap, page);
        }

        private bool HLine(float x0, float x1, float y0, float y1)
        {
            int a = Px(x0), b = Px(x1), c = Py(y0), d = Py(y1), len = b - a;
            if (len <= 0) return false;
            // A row counts as a line when at least 90% of its pixels across x0..x1 are ink. The
            // band c..d is scanned row by row.
            for (int y = c; y < d; y++) if (Sum(a, y, b, y + 1) >= len * 0.9) return true;
            return false;
        }
        private bool VLine(float y0, float y1, float x0, float x1)
        {
            int a = Py(y0), b = Py(y1), c = Px(x0), d = Px(x1), len = b - a;
            if (len <= 0) return false;
            for (int x = c; x < d; x++) if (Sum(x, a, x + 1, b) >= len * 0.9) return true;
            return false;
        }

        /// <summary>Where the page's ink sits across the width of the zone.</summary>
        public RectangleF? ContentBounds(RectangleF zone)
        {
            int x0 = Px(zone.Left), x1 = Px(zone.Right), y0 = Py(zone.Top), y1 = Py(zone.Bottom);
            if (x1 <= x0 || y1 <= y0) return null;
            // The threshold for a column with ink: 0.25% of the height, but at least 2px, so
            // that a single stray pixel does not inflate the width.
            int need = Math.Max(2, (y1 - y0) / 400);
            int left = -1, right = -1;
            for (int x = x0; x < x1; x++) if (Sum(x, y0, x + 1, y1) >= need) { left = x; break; }
            for (int x = x1 - 1; x >= x0; x--) if (Sum(x, y0, x + 1, y1) >= need) { right = x + 1; break; }
            if (left < 0 || right <= left) return null;
            return RectangleF.FromLTRB(left / _sx, zone.Top, right / _sx, zone.Bottom);
        }

        /// <summary>A frame drawn around the page content, as the area inside its lines.</summary>
        public RectangleF? FindFrame()
        {
            int x0 = (int)(_w * 0.15), x1 = (int)(_w * 0.85);
            List<int> rows = [];
            // A frame line must cover 92% of the middle 70% of the width or height. This keeps
            // short rules and text lines from qualifying.
            for (int y = 0; y < _h; y++) if (Sum(x0, y, x1, y + 1) >= (x1 - x0) * 0.92) rows.Add(y);
            int y0 = (int)(_h * 0.15), y1 = (int)(_h * 0.85);
            List<int> cols = [];
            for (int x = 0; x < _w; x++) if (Sum(x, y0, x + 1, y1) >= (y1 - y0) * 0.92) cols.Add(x);
            if (rows.Count == 0 || cols.Count == 0) return null;
            int top = rows.First(), bottom = rows.Last(), left = cols.First(), right = cols.Last();
            // The frame's lines must lie on both sides of the middle of the page.
            if (top > _h * 0.45 || bottom < _h * 0.55 || left > _w * 0.45 || right < _w * 0.55) return null;
            // These loops step over the thickness of each frame line, so the returned area lies
            // inside the lines.
            int topInner = top; while (rows.Contains(topInner + 1)) topInner++;
            int bottomInner = bottom; while (rows.Contains(bottomInner - 1)) bottomInner--;
            int leftInner = left; while (cols.Contains(leftInner + 1)) leftInner++;
            int rightInner = right; while (cols.Contains(rightInner - 1)) rightInner--;
            // Only side lines that run along the full height of the frame count
            if (Sum(left, topInner, leftInner + 1, bottomInner) < (bottomInner - topInner) * 0.85 || Sum(rightInner, topInner, right + 1, bottomInner) < (bottomInner - topInner) * 0.85)
                return null;
            RectangleF f = RectangleF.FromLTRB((leftInner + 1) / _sx, (topInner + 1) / _sy, rightInner / _sx, bottomInner / _sy);
            // The frame should be at least 35% of the page by area - otherwise it is not the page's frame.
            return f.Width * f.Height < 0.35f * (_w / _sx) * (_h / _sy) ? null : f;
        }
    }
}
