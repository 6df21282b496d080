using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
namespace SignPDF;
/// <summary>What a page is made of, read from its content stream rather than from its pixels.</summary>
public sealed record PageStructure(List<RectangleF> HLines, List<RectangleF> VLines, List<RectangleF> Boxes, List<RectangleF> Images) {
    /// <summary>
    /// Shared instance; its lists are mutable, so callers must not add to them.
    /// </summary>
    public static readonly PageStructure Empty = new([], [], [], []);
    /// <summary>A page mostly covered by a single image is a scan.</summary>
    public bool Scanned(SizeF page) => Images.Any(i => i.Width * i.Height > page.Width * page.Height * 0.6f);
}

/// <summary>What a page looks like, for telling apart pages that are worded and laid out the same: its drawn structure, and a coarse grid of ink density from the rendered picture.</summary>
internal static class PageSight {
    /// <summary>
    /// 6 by 8 cells give 48 values, and Distance only compares prints of equal length.
    /// </summary>
    public const int GridX = 6, GridY = 8;

    /// <summary>The rules, frames and images drawn by the page's content.</summary>
    public static PageStructure Structure(string path, int pageIndex) {
        var objects = PdfRasterizer.PageObjects(path, pageIndex);
        // A page whose objects cannot be read yields empty structure rather than failing.
        if (objects == null) return PageStructure.Empty;
        List<RectangleF> h = [], v = [], box = [], img = [];
        foreach (var (type, r) in objects) {
            // Kind 3 is treated as an image and kind 2 as a drawn path; other kinds are ignored.
            if (type == PdfRasterizer.TypeImage) img.Add(r);
            else if (type == PdfRasterizer.TypePath) { if (r.Height <= 2.5f && r.Width >= 12) h.Add(r); else if (r.Width <= 2.5f && r.Height >= 10) v.Add(r); else if (r.Width >= 12 && r.Height >= 8) box.Add(r); }
        }
        return new(h, v, box, img);
    }

    public static async Task<float[]> FingerprintAsync(string path, int pageIndex) {
        // Rendering at 72 dpi makes one pixel one point and keeps the scan cheap.
        using var bmp = await PdfRasterizer.RenderAsync(path, pageIndex, 72);
        int w = bmp.Width, h = bmp.Height;
        var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        byte[] px = new byte[data.Stride * h];
        Marshal.Copy(data.Scan0, px, 0, px.Length);
        int stride = data.Stride;
        bmp.UnlockBits(data);
        float[] print = new float[GridX * GridY];
        int[] count = new int[GridX * GridY];
        for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++) {
            int o = y * stride + x * 4;
            int g = (px[o + 2] * 299 + px[o + 1] * 587 + px[o] * 114) / 1000;
            // The Min clamps keep the last row and column in range, e.g. y = h-1 gives (h-1)*8/h,
            // which stays at 7.
            int cell = Math.Min(GridY - 1, y * GridY / h) * GridX + Math.Min(GridX - 1, x * GridX / w);
            count[cell]++;
            // Each cell holds the share of pixels below luminance 190, from 0 to 1.
            if (g < 190) print[cell]++;
        }
        for (int i = 0; i < print.Length; i++) print[i] = count[i] == 0 ? 0 : print[i] / count[i];
        return print;
    }

    public static float Distance(float[] a, float[] b) {
        // Missing or mismatched prints count as fully different.
        if (a == null || b == null || a.Length != b.Length) return 1;
        float sum = 0;
        for (int i = 0; i < a.Length; i++) sum += Math.Abs(a[i] - b[i]);
        // The mean absolute difference per cell, from 0 for identical prints to 1.
        return sum / a.Length;
    }
}
