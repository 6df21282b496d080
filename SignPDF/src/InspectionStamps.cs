/*
 * Finds likely inspection stamps on a rendered page and scores them with a trained classifier.
 * Candidates come from clusters of coloured ink found on a coarse point grid, plus placed pictures
 * of stamp size. Each candidate becomes a 32×16 colour descriptor, is compared by cosine against a
 * library of known stamp descriptors, and is extended with size values into a row for an ML.NET
 * FastTree model. Training (Describe, Features, Train, Save, SaveLibrary) and detection (Find,
 * Load, LoadLibrary) share the same descriptor and feature code, so both sides must keep
 * FeatureCount and the library file layout in step.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Microsoft.ML;
using Microsoft.ML.Data;

namespace SignPDF;

/// <summary>
/// Box is in page points, and Desc is the mean-removed descriptor built by Descriptor.
/// </summary>
public sealed record StampCandidate(RectangleF Box, float[] Desc, bool FromImage);

internal static class InspectionStamps
{
    /// <summary>
    /// The descriptor grid is DW × DH cells with three colour values per cell, which gives 1536
    /// descriptor floats.
    /// </summary>
    public const int DW = 32;
    public const int DH = 16;
    /// <summary>
    /// The 1536 descriptor floats plus the six values Features appends (similarity, width, height,
    /// aspect, picture flag, contrast) give 1542, and the VectorType on Row depends on this count.
    /// </summary>
    public const int FeatureCount = 1542;

    /// <summary>
    /// The fixed seed makes Train produce the same model from the same rows.
    /// </summary>
    static readonly MLContext Ml = new(seed: 3);

    public sealed class Row
    {
        public bool Label { get; set; }

        [VectorType(FeatureCount)]
        public float[] Features { get; set; } = Array.Empty<float>();
    }
    /// <summary>
    /// This is filled from the Probability column that the binary FastTree trainer adds, and
    /// Predict reads it for each row.
    /// </summary>
    public sealed class Prediction { public float Probability { get; set; } }

    /// <summary>
    /// A stamp must be 30 to 260 pt wide and 15 to 200 pt high, bounds included.
    /// </summary>
    static bool StampSize(RectangleF r) => r.Width >= 30f && r.Height >= 15f && r.Width <= 260f && r.Height <= 200f;

    /// <summary>页面上的待检图章候选。彩色像素按 2 pt 一格计数，计数 ≥2 的格子膨胀后取连通块；
    /// 另外对象类型为 3 的矩形直接算作候选（<c>FromImage</c> 置位）。两类都按大小过滤。</summary>
    /// <param name="objs">页上带对象类型的矩形列表；<c>null</c> 也接受（按没有对象处理）。</param>
    public static List<StampCandidate> Candidates(Bitmap bmp, float k, SizeF page, IEnumerable<(int Type, RectangleF Box)>? objs)
    {
        const int dl = 2; // 每 2 pt 一格
        var stamps = new List<(RectangleF Box, bool FromImage)>();
        foreach (var (t, r) in objs ?? Enumerable.Empty<(int, RectangleF)>())
            if (t == PdfRasterizer.TypeImage && StampSize(r)) stamps.Add((r, true));

        int w = bmp.Width, h = bmp.Height;
        // The pixels are copied out once, so the bitmap is unlocked before the grid pass and
        // Descriptor can work on a plain array; with Format32bppArgb each pixel is stored as B, G,
        // R, A.
        var bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        byte[] px = new byte[bd.Stride * h];
        Marshal.Copy(bd.Scan0, px, 0, px.Length);
        int stride = bd.Stride;
        bmp.UnlockBits(bd);

        // Grid cells are 2 pt square, so a page 595 pt wide gives 298 columns.
        int gw = (int)Math.Ceiling(page.Width / dl), gh = (int)Math.Ceiling(page.Height / dl);
        var hits = new int[gw * gh];
        for (int y = 0; y < h; y++)
        {
            // A pixel maps to a cell through points: with k = 2, pixel row 10 is at 5 pt, which is
            // cell 2; Math.Min keeps rounding at the bottom edge inside the grid.
            int gy = Math.Min(gh - 1, (int)(y / k / dl));
            for (int x = 0; x < w; x++)
            {
                int o = y * stride + x * 4;
                int b = px[o], g = px[o + 1], r = px[o + 2];
                int mx = Math.Max(r, Math.Max(g, b)), mn = Math.Min(r, Math.Min(g, b));
                // A pixel counts as coloured when its channels spread by more than 60 and its
                // darkest channel is under 200: red (200, 40, 40) counts, while any grey and a
                // pale tint like (230, 210, 210) do not.
                if (mx - mn > 60 && mn < 200) hits[gy * gw + Math.Min(gw - 1, (int)(x / k / dl))]++;
            }
        }

        var cand = new bool[gw * gh];
        // A cell needs two coloured pixels, so a single stray pixel cannot seed a blob.
        for (int i = 0; i < cand.Length; i++) cand[i] = hits[i] >= 2;

        // 膨胀，把相邻的条纹连成一块
        var dil = new bool[gw * gh];
        // Each seed cell marks a 7 × 7 block, 3 cells (6 pt) on each side, so strokes up to that
        // distance apart join into one blob.
        for (int y = 0; y < gh; y++) for (int x = 0; x < gw; x++) if (cand[y * gw + x])
            for (int dy = -3; dy <= 3; dy++) for (int dx = -3; dx <= 3; dx++)
            {
                int nx = x + dx, ny = y + dy;
                if (nx >= 0 && nx < gw && ny >= 0 && ny < gh) dil[ny * gw + nx] = true;
            }

        // 连通块（四连通 DFS）
        var seen = new bool[gw * gh];
        var stack = new Stack<int>();
        void PushIfNew(int n)
        {
            if (seen[n] || !dil[n]) return;
            seen[n] = true;
            stack.Push(n);
        }
        for (int s = 0; s < dil.Length; s++)
        {
            if (!dil[s] || seen[s]) continue;
            // The box grows only over the original seed cells, so dilation links nearby cells
            // without widening the result.
            int mnX = int.MaxValue, mnY = int.MaxValue, mxX = 0, mxY = 0;
            stack.Push(s); seen[s] = true;
            while (stack.Count > 0)
            {
                int cur = stack.Pop(), x = cur % gw, y = cur / gw;
                if (cand[cur]) { mnX = Math.Min(mnX, x); mnY = Math.Min(mnY, y); mxX = Math.Max(mxX, x); mxY = Math.Max(mxY, y); }
                if (x > 0) PushIfNew(cur - 1); if (x < gw - 1) PushIfNew(cur + 1);
                if (y > 0) PushIfNew(cur - gw); if (y < gh - 1) PushIfNew(cur + gw);
            }
            if (mnX == int.MaxValue) continue;
            // Cells convert back to points: cells 10 to 30 across give a box from 20 to 62 pt, 42
            // pt wide.
            var box = RectangleF.FromLTRB(mnX * dl, mnY * dl, (mxX + 1) * dl, (mxY + 1) * dl);
            if (!StampSize(box)) continue;

            stamps.Add((box, false));
        }

        // Descriptors are read from the same pixel copy, and k converts each box from points back
        // to pixels.
        return stamps.Select(s => new StampCandidate(s.Box,
                   Descriptor(px, stride, w, h, s.Box, k), s.FromImage)).ToList();
    }

    /// <summary>The inspection stamps on a page render: the candidates the model scores at 0.5 or more, with their scores.</summary>
    /// <param name="k">Render pixels per page point; the callers render pages at twice their width in points.</param>
    /// <param name="objs">The page's objects (PdfRasterizer.PageObjects), so placed stamp pictures are candidates too.</param>
    public static List<(RectangleF Box, float Score)> Find(Bitmap bmp, IReadOnlyList<float[]> library, ITransformer model,
        float k = 2f, IEnumerable<(int Type, RectangleF Box)>? objs = null)
    {
        // The page size in points is derived from the bitmap and k, so k must match the scale the
        // page was rendered at.
        var cands = Candidates(bmp, k, new SizeF(bmp.Width / k, bmp.Height / k), objs);
        var prob = Predict(model, cands.Select(c => Features(c, Similarity(c.Desc, library))).ToList());
        // Predict returns one probability per row in input order, and Zip relies on this to pair
        // each score with its box.
        return cands.Zip(prob, (c, x) => (c.Box, x)).Where(x => x.x >= 0.5f).ToList();
    }

    public static float[] Describe(Bitmap bmp, float k, RectangleF box)
    {
        var bd = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var px = new byte[bd.Stride * bmp.Height];
        Marshal.Copy(bd.Scan0, px, 0, px.Length);
        int stride = bd.Stride;
        bmp.UnlockBits(bd);
        return Descriptor(px, stride, bmp.Width, bmp.Height, box, k);
    }

    static float[] Descriptor(byte[] px, int stride, int w, int h, RectangleF box, float k)
    {
        // The box is converted to a pixel range, and the clamps keep at least one pixel column and
        // row even when the box lies outside the bitmap.
        int x0 = Math.Clamp((int)(box.X * k), 0, w - 1), y0 = Math.Clamp((int)(box.Y * k), 0, h - 1);
        int x1 = Math.Clamp((int)Math.Ceiling(box.Right * k), x0 + 1, w), y1 = Math.Clamp((int)Math.Ceiling(box.Bottom * k), y0 + 1, h);
        var cell = new float[DW * DH * 3];
        var n = new int[DW * DH];
        for (int y = y0; y < y1; y++)
        {
            // Rows map to grid rows by proportion: in a box 40 pixels high, row 25 maps to
            // 25*16/40 = 10.
            int gy = Math.Min(DH - 1, (y - y0) * DH / (y1 - y0));
            for (int x = x0; x < x1; x++)
            {
                int gx = Math.Min(DW - 1, (x - x0) * DW / (x1 - x0));
                int o = y * stride + x * 4, c = gy * DW + gx;
                // Each channel adds its darkness in R, G, B order, from 0 for white to 1 for
                // black, while memory holds the bytes as B, G, R.
                cell[c * 3] += 1f - px[o + 2] / 255f;
                cell[c * 3 + 1] += 1f - px[o + 1] / 255f;
                cell[c * 3 + 2] += 1f - px[o] / 255f;
                n[c]++;
            }
        }
        // Cells that receive no pixels, as when a box is narrower than 32 pixels, stay at 0 until
        // the mean is removed.
        for (int c = 0; c < n.Length; c++) if (n[c] > 0) { cell[c * 3] /= n[c]; cell[c * 3 + 1] /= n[c]; cell[c * 3 + 2] /= n[c]; }
        float m = cell.Average(); for (int i = 0; i < cell.Length; i++) cell[i] -= m;   // 去均值，光对比不进特征
        return cell;
    }

    public static float Cos(float[] a, float[] b)
    {
        double dot = 0, na = 0, nb = 0;
        for (int i = 0; i < a.Length; i++) { dot += a[i] * b[i]; na += a[i] * a[i]; nb += b[i] * b[i]; }
        // The result is 0 when either vector is all zero, so a descriptor without ink never
        // matches.
        return na == 0 || nb == 0 ? 0 : (float)(dot / Math.Sqrt(na * nb));
    }

    public static float Similarity(float[] desc, IReadOnlyList<float[]> library)
    {
        float best = 0;
        // The result is the best cosine over the library, never below 0, and an empty library
        // gives 0.
        foreach (var t in library) best = Math.Max(best, Cos(t, desc));
        return best;
    }

    public static float[] Features(StampCandidate c, float similarity)
    {
        var f = new float[FeatureCount];
        Array.Copy(c.Desc, f, c.Desc.Length);
        int i = c.Desc.Length;
        // These values follow the descriptor in a fixed order, so training rows and detection rows
        // must both be built by this method.
        f[i++] = similarity;
        f[i++] = c.Box.Width / 100f;
        f[i++] = c.Box.Height / 100f;
        // Width is divided by height, with the height floored at 1 so the division never uses
        // zero.
        f[i++] = c.Box.Width / Math.Max(1f, c.Box.Height);
        f[i++] = c.FromImage ? 1 : 0;
        f[i++] = c.Desc.Select(Math.Abs).Average();                 // 整体对比度
        return f;
    }

    public static ITransformer Train(IEnumerable<Row> rows)
    {
        // Every row must have exactly FeatureCount floats in Features to match the VectorType.
        var data = Ml.Data.LoadFromEnumerable(rows);
        var pipeline = Ml.BinaryClassification.Trainers
            .FastTree("Label", "Features", numberOfLeaves: 16, numberOfTrees: 150, minimumExampleCountPerLeaf: 5, learningRate: 0.2);
        return pipeline.Fit(data);
    }

    public static void Save(ITransformer model, string path)
    {
        // An empty Row sequence supplies the input schema stored with the model, so Load can
        // rebuild the model without any data.
        var schema = Ml.Data.LoadFromEnumerable(Array.Empty<Row>()).Schema;
        Ml.Model.Save(model, schema, path);
    }

    public static ITransformer Load(string path) => Ml.Model.Load(path, out _);

    public static float[] Predict(ITransformer model, IReadOnlyList<float[]> features)
    {
        // With no candidates, the model is not called.
        if (features.Count == 0) return Array.Empty<float>();
        // Label stays false here because scoring ignores it.
        var input = Ml.Data.LoadFromEnumerable(features.Select(f => new Row { Features = f }));
        var output = model.Transform(input);
        return Ml.Data.CreateEnumerable<Prediction>(output, reuseRowObject: false)
                  .Select(p => p.Probability).ToArray();
    }

    public static void SaveLibrary(IReadOnlyList<float[]> lib, string path)
    {
        // The file holds an int32 count, then each descriptor's floats back to back, little-endian
        // as BinaryWriter writes them.
        using var bw = new BinaryWriter(File.Create(path));
        bw.Write(lib.Count);
        foreach (var d in lib) foreach (var v in d) bw.Write(v);
    }

    public static List<float[]> LoadLibrary(string path)
    {
        var lib = new List<float[]>();
        if (!File.Exists(path)) return lib;
        using var br = new BinaryReader(File.OpenRead(path));
        // Each entry is read as DW × DH × 3 floats, so the library must hold descriptors of
        // exactly that size.
        int n = br.ReadInt32();
        for (int i = 0; i < n; i++)
        {
            var d = new float[DW * DH * 3];
            for (int j = 0; j < d.Length; j++) d[j] = br.ReadSingle();
            lib.Add(d);
        }
        return lib;
    }
}
