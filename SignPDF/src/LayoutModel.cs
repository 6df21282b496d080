/*
 * Runs an ONNX document layout detector on a rendered page and returns labelled blocks in page
 * points. Its settings come from inference.yml, stored beside inference.onnx. The page is resized
 * to the model's target size and fed together with optional shape and scale inputs. Each output
 * row is then filtered by score and scaled from pixels back to points. One instance is shared per
 * process through Shared, and calls to Run on it are serialized on the session.
 */
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using Ort = Microsoft.ML.OnnxRuntime;
using OrtTensors = Microsoft.ML.OnnxRuntime.Tensors;

namespace SignPDF;

/// <summary>一个版面块：标签 + 置信度 + PDF 用户空间里的矩形。</summary>
public sealed record LayoutBlock(string Label, float Score, RectangleF Box);

/// <summary>ONNX 版面模型。把渲染好的页面位图变成带标签的块。</summary>
internal sealed class LayoutModel : IDisposable
{
    readonly Ort.InferenceSession _session;
    readonly int _w, _h;
    readonly string[] _labels;
    readonly string _image, _scale, _shape;   // 兼容不同导出的输入名称

    public string Name { get; }

    static readonly object Gate = new();
    static LayoutModel? _shared;
    /// <summary>
    /// This flag is set on the first read of Shared, so a missing or failing model is not loaded
    /// again.
    /// </summary>
    static bool _tried;
    /// <summary>进程内只载一次；模型文件不存在或加载失败时返回 null。</summary>
    public static LayoutModel? Shared
    {
        get { lock (Gate) {
            if (_tried) return _shared;
            _tried = true;
            try
            {
                string dir = Path.Combine(AppContext.BaseDirectory, "models", "layout");
                if (File.Exists(Path.Combine(dir, "inference.onnx"))) _shared = new LayoutModel(dir);
            }
            catch { _shared = null; }
            return _shared;
        } }
    }

    LayoutModel(string dir)
    {
        // inference.yml 里有 target_size（宽高顺序得留意）和 label_list
        string cfg = File.ReadAllText(Path.Combine(dir, "inference.yml"));
        // The first target_size value is taken as the height and the second as the width; without
        // a match both default to 800.
        var m = Regex.Match(cfg, @"target_size:\s*\n\s*-\s*(\d+)\s*\n\s*-\s*(\d+)");
        _h = m.Success ? int.Parse(m.Groups[1].Value) : 800;
        _w = m.Success ? int.Parse(m.Groups[2].Value) : 800;
        m = Regex.Match(cfg, @"label_list:\s*\n((?:\s*-\s*\S+\s*\n)+)");
        // The labels keep the list order, so a class index from the model indexes into this array.
        _labels = m.Success ? Regex.Matches(m.Groups[1].Value, @"-\s*(\S+)").Select(x => x.Groups[1].Value).ToArray() : Array.Empty<string>();
        m = Regex.Match(cfg, @"model_name:\s*(\S+)");
        Name = m.Success ? m.Groups[1].Value : "PP-DocLayout";

        var opt = new Ort.SessionOptions { GraphOptimizationLevel = Ort.GraphOptimizationLevel.ORT_ENABLE_ALL };
        // The session uses half the logical processors, and at least one.
        opt.IntraOpNumThreads = Math.Max(1, Environment.ProcessorCount / 2);
        _session = new Ort.InferenceSession(Path.Combine(dir, "inference.onnx"), opt);
        var inputs = _session.InputMetadata.Keys.ToList();
        // Input names are matched by substring without regard to case, and the usual names serve
        // as a fallback when nothing matches.
        _image = inputs.FirstOrDefault(n => n.Contains("image", StringComparison.OrdinalIgnoreCase)) ?? "image";
        _scale = inputs.FirstOrDefault(n => n.Contains("scale", StringComparison.OrdinalIgnoreCase)) ?? "scale_factor";
        _shape = inputs.FirstOrDefault(n => n.Contains("shape", StringComparison.OrdinalIgnoreCase)) ?? "im_shape";
    }

    /// <summary>渲染页面位图时用的宽度，至少 600 px。</summary>
    public int RenderWidth => Math.Max(_w, 600);

    /// <param name="page">用 <c>RenderWidth</c> 渲染出来的页位图。</param>
    /// <param name="pts">整页在 PDF 用户空间的大小（MediaBox，pt），用来把框换算回 pt。</param>
    /// <param name="threshold">置信度下限，低于它的框丢掉。</param>
    public List<LayoutBlock> Run(Bitmap page, SizeF pts, float threshold = 0.45f)
    {
        var input = Tensor(page, _w, _h);
        var feeds = new List<Ort.NamedOnnxValue> { Ort.NamedOnnxValue.CreateFromTensor(_image, input) };
        var names = _session.InputMetadata.Keys;
        // Only inputs that the model declares are fed.
        if (names.Contains(_shape))
            feeds.Add(Ort.NamedOnnxValue.CreateFromTensor(_shape, new OrtTensors.DenseTensor<float>(new[] { (float)_h, _w }, new[] { 1, 2 })));
        if (names.Contains(_scale))
            feeds.Add(Ort.NamedOnnxValue.CreateFromTensor(_scale, new OrtTensors.DenseTensor<float>(
                new[] { (float)_h / page.Height, (float)_w / page.Width }, new[] { 1, 2 })));

        var blocks = new List<LayoutBlock>();
        // The lock on the session serializes runs on the shared instance.
        lock (_session) using (var result = _session.Run(feeds))
        {
            // Each output row is read as class, score, x1, y1, x2, y2.
            var t = result.First().AsTensor<float>();
            // Pixels convert to points by ratio: a render 1200 px wide of a page 600 pt wide gives
            // sx = 0.5.
            float sx = pts.Width / page.Width, sy = pts.Height / page.Height;
            for (int i = 0; i < t.Dimensions[0]; i++)
            {
                float s = t[i, 1];
                if (s < threshold) continue;
                int cls = (int)t[i, 0];
                // A class with no label falls back to its number as text.
                string label = cls >= 0 && cls < _labels.Length ? _labels[cls] : cls.ToString();
                var box = RectangleF.FromLTRB(t[i, 2] * sx, t[i, 3] * sy, t[i, 4] * sx, t[i, 5] * sy);
                // Boxes no more than 1 pt wide or high are dropped.
                if (box.Width > 1 && box.Height > 1) blocks.Add(new LayoutBlock(label, s, box));
            }
        }
        return blocks;
    }

    static OrtTensors.DenseTensor<float> Tensor(Bitmap src, int w, int h)
    {
        // The page is stretched to exactly w × h, and its aspect ratio is not kept.
        using var small = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        using (var g = System.Drawing.Graphics.FromImage(small))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(src, 0, 0, w, h);
        }

        var tensor = new OrtTensors.DenseTensor<float>(new[] { 1, 3, h, w });
        var bd = small.LockBits(new Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.ReadOnly,
                                System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        var px = new byte[bd.Stride * h];
        System.Runtime.InteropServices.Marshal.Copy(bd.Scan0, px, 0, px.Length);
        int stride = bd.Stride;
        small.UnlockBits(bd);

        var buf = tensor.Buffer.Span;
        int plane = w * h;
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // Channels are split into planes in R, G, B order from the stored B, G, R bytes
                // and scaled to the range 0 to 1, with no further normalization.
                int o = y * stride + x * 3, i = y * w + x;
                buf[i] = px[o + 2] / 255f;
                buf[plane + i] = px[o + 1] / 255f;
                buf[2 * plane + i] = px[o] / 255f;
            }
        }
        return tensor;
    }

    public void Dispose() => _session.Dispose();
}
