using System.Globalization;
using Microsoft.ML;

namespace SignPDF;

/// <summary>
/// The learnt eye for inspection stamps. Each stamp the owner marks joins its library (the descriptors Similarity
/// compares with) and becomes a lesson: the stamp, seen shifted by a cell or so, against the page's other coloured
/// clusters and same-sized spots elsewhere on the page, as rows for the FastTree model. All of it is kept under the
/// settings folder; new lessons are trained in when the model is next asked for.
/// </summary>
internal static class StampEye
{
    static string Dir => Path.Combine(AppSettings.Dir, "stampeye");
    static string ModelFile => Path.Combine(Dir, "model.zip");
    static string LibraryFile => Path.Combine(Dir, "library.bin");
    static string RowsFile => Path.Combine(Dir, "rows.bin");
    // Every lesson's key, for Knows.
    static string KnownFile => Path.Combine(Dir, "known.txt");
    // Lessons not trained in yet: key, then how many descriptors the library held before it.
    static string PendingFile => Path.Combine(Dir, "pending.txt");

    static readonly object Gate = new();
    static List<float[]>? _library;
    static HashSet<string>? _known;
    static ITransformer? _model;
    static bool _loaded;

    /// <summary>The trained model, null while none exists. Trains pending lessons first, so callers ask for it off the UI thread.</summary>
    public static ITransformer? Model
    {
        get
        {
            lock (Gate)
            {
                if (!_loaded)
                {
                    _loaded = true;
                    // An unreadable model counts as none; the next lesson trains a new one.
                    try { if (File.Exists(ModelFile)) _model = InspectionStamps.Load(ModelFile); }
                    catch (Exception) { _model = null; }
                }
                // A failed training keeps the model there was; its lessons stay learnt in the library.
                try { if (File.Exists(PendingFile)) Train(); }
                catch (Exception) { }
                return _model;
            }
        }
    }

    /// <summary>A copy of the descriptors of every stamp learnt, so a scan can read it while a new one is learnt.</summary>
    public static List<float[]> Library
    {
        get { lock (Gate) return [.. Lib()]; }
    }

    public static bool Knows(string path, int page, RectangleF box)
    {
        lock (Gate) return Known().Contains(Key(path, page, box));
    }

    /// <summary>Learns a stamp the owner marked; the model takes it in when next asked for.</summary>
    public static void Learn(string path, int page, RectangleF box, float[] descriptor)
    {
        lock (Gate)
        {
            string key = Key(path, page, box);
            if (!Known().Add(key)) return;
            Directory.CreateDirectory(Dir);
            int before = Lib().Count;
            Lib().Add(descriptor);
            InspectionStamps.SaveLibrary(Lib(), LibraryFile);
            File.AppendAllLines(KnownFile, [key]);
            File.AppendAllLines(PendingFile, [key + "\t" + before.ToString(CultureInfo.InvariantCulture)]);
        }
    }

    static List<float[]> Lib() => _library ??= InspectionStamps.LoadLibrary(LibraryFile);

    static HashSet<string> Known() =>
        _known ??= File.Exists(KnownFile) ? new HashSet<string>(File.ReadAllLines(KnownFile)) : [];

    // Whole points: a mark read back from a project file is the same mark.
    static string Key(string path, int page, RectangleF b) => string.Join("\t", Path.GetFullPath(path), page,
        ((int)Math.Round(b.X)).ToString(CultureInfo.InvariantCulture), ((int)Math.Round(b.Y)).ToString(CultureInfo.InvariantCulture),
        ((int)Math.Round(b.Width)).ToString(CultureInfo.InvariantCulture), ((int)Math.Round(b.Height)).ToString(CultureInfo.InvariantCulture));

    /// <summary>Turns the pending lessons into rows and trains the model on every row kept.</summary>
    static void Train()
    {
        var rows = new List<InspectionStamps.Row>();
        foreach (var line in File.ReadAllLines(PendingFile))
        {
            var f = line.Split('\t');
            if (f.Length < 7) continue;
            int I(int i) => int.Parse(f[i], CultureInfo.InvariantCulture);
            // A lesson whose file is gone or no longer reads is dropped.
            try { rows.AddRange(Lesson(f[0], I(1), new RectangleF(I(2), I(3), I(4), I(5)), Lib().Take(I(6)).ToList())); }
            catch (Exception) { }
        }
        using (var w = new BinaryWriter(new FileStream(RowsFile, FileMode.Append)))
            foreach (var r in rows)
            {
                w.Write(r.Label);
                foreach (var v in r.Features) w.Write(v);
            }
        File.Delete(PendingFile);

        var all = new List<InspectionStamps.Row>();
        using (var rd = new BinaryReader(File.OpenRead(RowsFile)))
            while (rd.BaseStream.Position < rd.BaseStream.Length)
            {
                var row = new InspectionStamps.Row { Label = rd.ReadBoolean(), Features = new float[InspectionStamps.FeatureCount] };
                for (int i = 0; i < row.Features.Length; i++) row.Features[i] = rd.ReadSingle();
                all.Add(row);
            }
        // A model needs stamps and non-stamps both.
        if (!all.Any(r => r.Label) || all.All(r => r.Label)) return;
        _model = InspectionStamps.Train(all);
        InspectionStamps.Save(_model, ModelFile);
    }

    /// <summary>The rows one marked stamp teaches, against the stamps learnt before it.</summary>
    static List<InspectionStamps.Row> Lesson(string path, int page, RectangleF box, List<float[]> before)
    {
        var g = PdfStamper.ReadPages(path).Pages[page];
        // The page at twice its width, as the scan renders it; off any UI context, which this thread may hold.
        using var bmp = Task.Run(() => PdfRasterizer.RenderAsync(path, page, (int)(g.VisualWidth * 2))).GetAwaiter().GetResult();
        float k = bmp.Width / g.VisualWidth;
        var size = new SizeF(g.VisualWidth, g.VisualHeight);
        var rows = new List<InspectionStamps.Row>();
        void Add(bool label, RectangleF b, bool fromImage)
        {
            var desc = InspectionStamps.Describe(bmp, k, b);
            rows.Add(new InspectionStamps.Row { Label = label, Features = InspectionStamps.Features(new StampCandidate(b, desc, fromImage), InspectionStamps.Similarity(desc, before)) });
        }
        var cands = InspectionStamps.Candidates(bmp, k, size, PdfRasterizer.PageObjects(path, page));
        bool image = cands.Any(c => c.FromImage && c.Box.IntersectsWith(box));
        // The stamp as a scan may frame it: off by up to a 2 pt cell either way.
        for (int dy = -2; dy <= 2; dy += 2)
        for (int dx = -2; dx <= 2; dx += 2)
            Add(true, new RectangleF(box.X + dx, box.Y + dy, box.Width, box.Height), image);
        var clear = RectangleF.Inflate(box, 4, 4);
        foreach (var c in cands.Where(c => !c.Box.IntersectsWith(clear))) Add(false, c.Box, c.FromImage);
        // Spots of the stamp's size on a 4×4 grid over the page: text, rules and paper are no stamp.
        for (int j = 0; j < 4; j++)
        for (int i = 0; i < 4; i++)
        {
            var spot = new RectangleF((size.Width - box.Width) * i / 3f, (size.Height - box.Height) * j / 3f, box.Width, box.Height);
            if (!spot.IntersectsWith(clear)) Add(false, spot, false);
        }
        return rows;
    }
}
