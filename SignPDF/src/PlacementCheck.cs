using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
namespace SignPDF;
/// <summary>Whether a spot is somewhere it can be left.</summary>
internal static class PlacementCheck {
    // share of marked pixels in the spot above which it covers something, and above which it sits on an image
    private const float CoversFrac = 0.02f, ImageFrac = 0.3f;
    /// <summary>
    /// Luminance below this counts as ink, and an average below it means the spot sits on a
    /// picture.
    /// </summary>
    private const int   ImageLum = 200;

    /// <summary>Whether the rotated spot runs past the page's edge.</summary>
    public static PlaceRisk Outside(SizeF page, RectangleF r, float angle) {
        // cos and sin are the absolute cosine and sine, used to get the rotated rectangle's bounding
        // box, e.g. 100x40 at 90 degrees spans 40x100.
        double t = angle * Math.PI / 180, cos = Math.Abs(Math.Cos(t)), sin = Math.Abs(Math.Sin(t));
        double bw = r.Width * cos + r.Height * sin, bh = r.Width * sin + r.Height * cos;
        double cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
        // One point of slack on each side absorbs rounding.
        bool fits = cx - bw / 2 >= -1 && cy - bh / 2 >= -1 && cx + bw / 2 <= page.Width + 1 && cy + bh / 2 <= page.Height + 1;
        return fits ? PlaceRisk.None : PlaceRisk.Outside;
    }

    /// <summary>Whether a spot is left on empty, legible paper.</summary>
    public static PlaceRisk Inspect(Bitmap bmp, SizeF page, RectangleF r) {
        if (r.X < -0.5f || r.Y < -0.5f || r.Right > page.Width + 0.5f || r.Bottom > page.Height + 0.5f) return PlaceRisk.Outside;
        float k = bmp.Width / page.Width;            // pixels per point
        // A bitmap whose aspect ratio differs from the page by more than 3 points or 1% of the
        // height is not this page, so nothing is measured.
        if (Math.Abs(bmp.Height / k - page.Height) > Math.Max(3f, page.Height * 0.01f)) return PlaceRisk.Outside;
        // The spot is shrunk by one point on each side, so its own border lines are not counted.
        var area = Rectangle.FromLTRB(Math.Clamp((int)((r.X + 1) * k), 0, bmp.Width), Math.Clamp((int)((r.Y + 1) * k), 0, bmp.Height),
                                      Math.Clamp((int)((r.Right - 1) * k), 0, bmp.Width), Math.Clamp((int)((r.Bottom - 1) * k), 0, bmp.Height));
        // Spots too small to sample pass unchecked; this also keeps n above zero below.
        if (area.Width < 4 || area.Height < 4) return PlaceRisk.None;
        var data = bmp.LockBits(area, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        long dark = 0, n = 0, sum = 0;
        try {
            byte[] row = new byte[area.Width * 4];
            for (int y = 0; y < area.Height; y++) {
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                for (int x = 0; x < area.Width; x++) {
                    int b = row[x * 4], g = row[x * 4 + 1], rr = row[x * 4 + 2];
                    int l = (rr * 299 + g * 587 + b * 114) / 1000;
                    // dark, or coloured and not quite paper
                    int sat = Math.Max(rr, Math.Max(g, b)) - Math.Min(rr, Math.Min(g, b));
                    sum += l; n++;
                    // Pale but strongly coloured pixels, such as a light stamp, also count as
                    // marked.
                    if (l < ImageLum || (sat > 50 && l < 235)) dark++;
                }
            }
        } finally { bmp.UnlockBits(data); }
        float dens = (float)dark / n;
        // Heavy coverage or a dim average means an image, which is checked before light coverage.
        if (dens > ImageFrac || sum / n < ImageLum) return PlaceRisk.OnImage;
        if (dens > CoversFrac) return PlaceRisk.Covers;
        return PlaceRisk.None;
    }
}
