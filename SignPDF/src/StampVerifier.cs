using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace SignPDF;

// Check after saving: the written PDF is compared with the original, each stamp must land where it was placed in
// the program, and no other pixel may change. Any exception while checking a page is reported as a problem for
// that page.
sealed class StampCheckException : System.Exception
{
    public StampCheckException(string message) : base(message) { }
}

static class StampVerifier
{
    // RGB difference (sum of the three channels) above which we consider a pixel to have changed (the threshold
    // also ignores slight rendering noise).
    const int PixelThreshold = 90;

    // Margin in pixels added to each stamp when comparing, to absorb pixel rounding.
    const int EdgePx = 3;

    // How close (in points) the written box must be to the one placed in the program.
    const float TolerancePt = 0.5f;

    // `annotations` lists, per page, the boxes drawn with a pen in the program: changes sitting inside one are left
    // out of the verification of whether the stamp coincides with where it was placed.
    public static List<(int Page, string Why)> Check(string original, string written,
                                                     IReadOnlyDictionary<int, (float Width, List<RectangleF> Stamps)> pages,
                                                     System.Action<double>? progress = null,
                                                     IReadOnlyDictionary<int, List<RectangleF>>? annotations = null)
    {
        List<(int Page, string Why)> problems = new List<(int Page, string Why)>();
        int done = 0;

        try
        {
            // Pages are checked in ascending key order, so problems and progress come out in page
            // order whatever order the dictionary holds.
            foreach ((int page, (float visualWidth, List<RectangleF> stamps)) in pages.OrderBy(p => p.Key))
            {
                string? why;

                try
                {
                    why = CheckPage(original, written, page, visualWidth, stamps,
                                    annotations?.GetValueOrDefault(page));
                }
                catch (System.Exception ex)
                {
                    why = L.T("the page couldn't be checked (") + ex.Message + ")";
                }

                // Keys are zero-based; the reported page number is one-based.
                if (why != null) problems.Add((page + 1, why));
                // Max(1, …) guards against dividing by zero; progress reaches 1.0 after the last
                // page, e.g. 3 pages give 0.33, 0.67, 1.0.
                progress?.Invoke(++done / (double)System.Math.Max(1, pages.Count));
            }
        }
        finally
        {
            // The check is done: the rasterized versions of the written file can go.
            PdfRasterizer.Forget(written);
        }

        return problems;
    }

    static string? CheckPage(string original, string written, int page, float visualWidth, List<RectangleF> stamps,
                             List<RectangleF>? annots)
    {
        // Where the last objects in the written file really ended up: if they coincide with the stamps, we don't need
        // to render anything. A missing one means the stamp isn't there at all.
        List<RectangleF?>? landed = PdfRasterizer.LastObjects(written, page, stamps.Count);

        // A null list means the objects couldn't be located, and only then does the slower pixel
        // comparison run.
        if (landed != null)
        {
            if (landed.Any(p => !p.HasValue))
                return L.T("the stamp is missing from the place set in the program");

            List<RectangleF> remaining = landed.Select(p => p!.Value).ToList();

            // Each landed box can match only one stamp: it is removed once matched, so two
            // identical stamps need two landed boxes.
            foreach (RectangleF want in stamps)
            {
                int match = remaining.FindIndex(got =>
                    System.Math.Abs(got.X - want.X) <= TolerancePt && System.Math.Abs(got.Y - want.Y) <= TolerancePt &&
                    System.Math.Abs(got.Right - want.Right) <= TolerancePt && System.Math.Abs(got.Bottom - want.Bottom) <= TolerancePt);

                if (match < 0) return L.T("the stamp appears in a different place than in the program");
                remaining.RemoveAt(match);
            }

            return null;
        }

        return CheckPixels(original, written, page, visualWidth, stamps, annots);
    }

    static string? CheckPixels(string original, string written, int page, float visualWidth, List<RectangleF> stamps,
                               List<RectangleF>? annots = null)
    {
        // A width proportional to the page's, kept between 500 and 1600 px.
        int width = (int)System.Math.Clamp(visualWidth * 0.8f, 500f, 1600f);

        using (Bitmap before = PdfRasterizer.RenderAsync(original, page, width).GetAwaiter().GetResult())
        using (Bitmap after = PdfRasterizer.RenderAsync(written, page, width).GetAwaiter().GetResult())
        {
            if (before.Size != after.Size) return L.T("the page changed size");

            // Pixels per point, used to map stamp boxes from page units into bitmap coordinates.
            float scale = before.Width / System.Math.Max(1f, visualWidth);

            RectangleF[] regions = stamps
                .Select(r => new RectangleF(r.X * scale - EdgePx, r.Y * scale - EdgePx,
                                            r.Width * scale + 2 * EdgePx, r.Height * scale + 2 * EdgePx))
                .ToArray();

            // Boxes drawn with a pen: changes sitting inside one (with a wider margin for antialiasing) are the
            // annotation itself.
            RectangleF[] ink = (annots ?? new()).Select(r => new RectangleF(r.X * scale - 8f, r.Y * scale - 8f,
                                                                            r.Width * scale + 16f, r.Height * scale + 16f)).ToArray();

            // Both bitmaps have the same size here, so one index y * w + x addresses the same
            // pixel in each.
            int[] a = Pixels(before), b = Pixels(after);
            int w = before.Width, h = before.Height;
            int stray = 0;
            int[] changedPerStamp = new int[regions.Length];

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int p = a[y * w + x], q = b[y * w + x];
                    if (p == q) continue;
                    // Sum of absolute differences over red, green and blue; alpha is ignored.
                    // Ranges from 0 to 765.
                    int diff = System.Math.Abs((p >> 16 & 255) - (q >> 16 & 255)) +
                               System.Math.Abs((p >> 8 & 255) - (q >> 8 & 255)) +
                               System.Math.Abs((p & 255) - (q & 255));
                    if (diff < PixelThreshold) continue;
                    // Pen boxes are tested before the stamps, so a changed pixel inside one counts
                    // neither as stray nor toward any stamp.
                    if (ink.Any(r => x >= r.X && x <= r.Right && y >= r.Y && y <= r.Bottom)) continue;

                    bool inside = false;
                    for (int i = 0; i < regions.Length; i++)
                    {
                        RectangleF r = regions[i];
                        // Overlapping regions each count the pixel; it is stray only if no region
                        // contains it.
                        if (x >= r.X && x <= r.Right && y >= r.Y && y <= r.Bottom)
                        {
                            changedPerStamp[i]++; inside = true;
                        }
                    }
                    if (!inside) stray++;
                }
            }

            // The stray allowance grows with image size: at 1600×2000 px it is 640 pixels, at
            // small sizes at least 15.
            if (stray > System.Math.Max(15, (w * h) / 5000)) return L.T("the stamp appears in a different place than in the program");

            // The stamp may extend off the visible page (part cropped): what matters is that enough pixels changed
            // inside the part of the region that lies on the page.
            for (int i = 0; i < regions.Length; i++)
            {
                RectangleF onPage = RectangleF.Intersect(regions[i], new RectangleF(0f, 0f, w, h));

                // Regions almost entirely off the page are skipped, since too few pixels remain to
                // judge them.
                if (onPage.Width <= 6f || onPage.Height <= 6f) continue;

                // At least 0.5% of the on-page area must change, never fewer than 8 pixels; e.g. a
                // 100×50 px region needs 25.
                float expected = System.Math.Max(8f, onPage.Width * onPage.Height * 0.005f);
                if (changedPerStamp[i] < expected) return L.T("the stamp is missing from the place set in the program");
            }
            return null;
        }
    }

    static int[] Pixels(Bitmap bmp)
    {
        // Forcing 32bpp ARGB gives one int per pixel whatever the bitmap's own format, which the
        // channel shifts above rely on.
        System.Drawing.Imaging.BitmapData data = bmp.LockBits(new System.Drawing.Rectangle(System.Drawing.Point.Empty, bmp.Size),
                                                              System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            int[] result = new int[bmp.Width * bmp.Height];
            // Copied row by row because Stride may include padding beyond Width * 4 bytes.
            for (int y = 0; y < bmp.Height; y++)
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, result, y * bmp.Width, bmp.Width);
            return result;
        }
        finally { bmp.UnlockBits(data); }
    }

    public static string Describe(List<(int Page, string Why)> problems)
    {
        // Only the first 10 problems are listed; the rest are summarized as a count.
        IEnumerable<string> shown = problems.Take(10).Select(p => L.T("page {0}: {1}", p.Page, p.Why));
        string more = problems.Count > 10 ? L.T(" and {0} more", problems.Count - 10) : "";
        return L.T("The check after saving found {0} with the stamp in a different place than in the program, ", L.Pages(problems.Count)) +
               L.T("so the PDF wasn't saved. {0}{1}.", System.String.Join("; ", shown), more);
    }
}
