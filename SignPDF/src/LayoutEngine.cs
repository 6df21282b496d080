using System.Drawing;

namespace SignPDF;

// Reconstructs text LINES, paragraphs and TABLE GRIDS from the exact vector geometry of a page.

internal static class LayoutEngine
{
    public static LPage Build(PageContent pc)
    {
        List<LLine> lines = BuildLines(pc.Glyphs);
        var drawings = Drawings(pc, lines);
        if (drawings.Count > 0)
        {
            // Drawn diagrams (boxes, 3-D-looking graphics made of loose strokes) are reproduced
            // as images instead of as leaking frames or as half-filled tables, and their labels
            // are dropped because the graphic carries them.
            pc.HLines.RemoveAll(b => drawings.Any(d => Inside(Center(b), d, 1f)));
            pc.VLines.RemoveAll(b => drawings.Any(d => Inside(Center(b), d, 1f)));
            lines.RemoveAll(l => drawings.Any(d => Inside(Center(l.Box), d, 1f)));
            pc.Images.RemoveAll(b => drawings.Any(d => Inside(Center(b), d, 1f)));
            pc.Images.AddRange(drawings);
        }
        var tables = FindTables(pc);
        bool changed = false;
        foreach (var t in tables.Where(t => drawings.Any(d => Inside(Center(d), t.Box, 1f))).ToList())
        {
            var box = RectangleF.Inflate(t.Box, 2, 2);
            changed |= pc.HLines.RemoveAll(l => box.Contains(Center(l)) && l.Width >= t.Box.Width * .9f) > 0;
            changed |= pc.VLines.RemoveAll(l => box.Contains(Center(l)) && l.Height >= t.Box.Height * .9f) > 0;
        }
        if (changed) tables = FindTables(pc);

        // ---- text and images into cells -----------------------------------
        List<RectangleF> images = pc.Images.Where(b => b.Width * b.Height <= pc.Width * pc.Height * .55f || lines.Count <= 3)
            .Where(b => b.Width >= 8 && b.Height >= 8)
            .Select(b => RectangleF.Intersect(b, new(0, 0, pc.Width, pc.Height))).Where(b => b.Width >= 8 && b.Height >= 8).ToList();
        var blocks = new List<LBlock>();
        var leftovers = new List<LLine>();
        foreach (var line in MergeBands(lines))
        {
            var outside = new List<(float X, List<LRun> Runs, RectangleF Box)>();
            foreach (var seg in line.Segments)
            {
                var cell = tables.SelectMany(t => t.Cells).FirstOrDefault(c => Inside(Center(seg.Box), c.Box, 1f));
                if (cell != null)
                    cell.Content.Add(new LParagraph(new() { new LLine(new() { seg }, seg.Box) }, LAlign.Left, seg.Box));
                else if (!tables.Any(t => Inside(Center(seg.Box), t.Box, 1f)))
                    outside.Add(seg);
            }
            if (outside.Count > 0) leftovers.Add(new LLine(outside, outside.Select(r => r.Box).Aggregate(RectangleF.Union)));
        }
        foreach (var img in images)
        {
            var table = tables.FirstOrDefault(t => Inside(Center(img), t.Box, 1f));
            var cell = table?.Cells.FirstOrDefault(c => Inside(Center(img), c.Box, 1f));
            if (cell != null) cell.Content.Add(new LImage(img)); else blocks.Add(new LImage(img));
        }
        foreach (var t in tables)
            foreach (var c in t.Cells)
            {
                var paras = c.Content.OfType<LParagraph>().OrderBy(p => p.Box.Top).ThenBy(p => p.Box.Left).ToList();
                var imgs = c.Content.OfType<LImage>().ToList();
                c.Content.Clear();
                c.Content.AddRange(Paragraphs(MergeBands(paras.SelectMany(p => p.Lines).ToList()), c.Box, true));
                c.Content.AddRange(imgs);
                c.Fill = pc.Fills.Where(f => Overlap(f.Rect, c.Box) > 0.6f * Area(c.Box)).Select(f => (int?)f.Color).FirstOrDefault();
            }

        // A large grid whose cells are mostly empty is a mesh of strokes rather than a table:
        // it is dropped as a table and shown as a single image instead.
        foreach (var t in tables.ToList())
        {
            int filled = t.Cells.Count(c => c.Content.Count > 0);
            if (t.Cells.Count >= 8 && filled < t.Cells.Count * .25f)
            {
                tables.Remove(t);
                leftovers.RemoveAll(l => Inside(Center(l.Box), t.Box, 1f));
                blocks.RemoveAll(b => b is LImage img && Inside(Center(img.Box), t.Box, 1f));
                blocks.Add(new LImage(t.Box));  // keep it visually, it's just one big mess of strokes
            }
        }

        blocks.AddRange(tables);
        RectangleF area = Bounds(lines.Select(l => l.Box).Concat(tables.Select(t => t.Box)).Concat(images), pc);
        blocks.AddRange(Paragraphs(leftovers, area, false));
        blocks.Sort((a, b) => a.Box.Top.CompareTo(b.Box.Top));
        return new LPage(pc.Width, pc.Height, blocks, area);
    }

    // ---- drawings and pictures ----------------------------------------------
    static List<RectangleF> Drawings(PageContent pc, List<LLine> lines)
    {
        var boxes = new List<RectangleF>();
        foreach (var d in pc.Drawings.OrderBy(d => d.Top))
        {
            var grown = RectangleF.Inflate(d, 6, 6);
            int i = boxes.FindIndex(o => o.IntersectsWith(grown));
            if (i >= 0) boxes[i] = RectangleF.Union(boxes[i], d); else boxes.Add(d);
        }
        for (bool again = true; again;)
        {
            again = false;
            for (int i = 0; i < boxes.Count && !again; i++)
                for (int j = i + 1; j < boxes.Count; j++)
                    if (RectangleF.Inflate(boxes[i], 6, 6).IntersectsWith(boxes[j]))
                    {
                        boxes[i] = RectangleF.Union(boxes[i], boxes[j]); boxes.RemoveAt(j); again = true; break;
                    }
        }
        var result = new List<RectangleF>();
        foreach (var d in boxes.Where(b => b.Width >= 24 && b.Height >= 24))
        {
            // a diagram's box and its label arrive as separate pieces; follow the box's own
            // rules (shared edge, or very close) across its surroundings to take them in
            RectangleF outer = d;
            foreach (var l in pc.HLines.Concat(pc.VLines).Where(l => l.IntersectsWith(outer)
                          && l.Width < outer.Width * 1.3f + 10 && l.Height < outer.Height * 1.3f + 10))
                outer = RectangleF.Union(outer, l);
            RectangleF near = RectangleF.FromLTRB(outer.Left - 36, outer.Top - 36, outer.Right + 8, outer.Bottom + 40);
            foreach (var l in lines.Where(l => near.IntersectsWith(l.Box) && l.Box.Width < 160 && Inside(Center(l.Box), near, 0)))
                outer = RectangleF.Union(outer, l.Box);
            outer = RectangleF.Intersect(outer, new RectangleF(0, 0, pc.Width, pc.Height));
            if (outer.Width * outer.Height < pc.Width * pc.Height * .85f) result.Add(outer);
        }
        return result;
    }

    // ---- lines and columns ---------------------------------------------------
    static List<LLine> BuildLines(List<PdfGlyph> glyphs)
    {
        var raw = new List<List<PdfGlyph>>();
        var cur = new List<PdfGlyph>(); RectangleF lb = RectangleF.Empty;
        void Flush() { if (cur.Any(c => !char.IsWhiteSpace(c.C))) raw.Add(cur); cur = new(); lb = RectangleF.Empty; }
        foreach (var c in glyphs)
        {
            if (c.C == '\n' || c.C == '\r') { Flush(); continue; }
            if (c.Box.Width > 0 && c.Box.Height > 0)
            {
                if (!lb.IsEmpty)
                {
                    float mid = c.Box.Y + c.Box.Height / 2;
                    // Two rules: ordinary next-line detection by vertical offset, plus a
                    // left-edge check for the stacked lines a paginated extractor emits in one
                    // run (a new line starts far left while the cursor is still mid-line).
                    if (mid < lb.Top - c.Box.Height * .35f || mid > lb.Bottom + c.Box.Height * .35f ||
                        (c.Box.Left < lb.Left - 2 && mid > lb.Top + lb.Height * .5f)) Flush();
                }
                lb = lb.IsEmpty ? c.Box : RectangleF.Union(lb, c.Box);
            }
            cur.Add(c);
        }
        Flush();

        var result = new List<LLine>();
        foreach (var row in raw)
        {
            var ink = row.Where(c => c.Box.Width > 0 && !char.IsWhiteSpace(c.C)).ToList();
            if (ink.Count == 0) continue;
            float avgW = ink.Select(c => c.Box.Width).OrderBy(w => w).ElementAt(ink.Count / 2);
            float size = ink.Select(c => c.Size).OrderBy(s => s).ElementAt(ink.Count / 2);
            // two adjacent table cells share a y-band; a normal gap is ~0.3 of a glyph, a
            // column break is several glyph-widths wide
            float colGap = Math.Max(avgW * 2.4f, size * 1.1f);

            var segs = new List<(float X, List<LRun> Runs, RectangleF Box)>();
            var seg = new List<PdfGlyph>();
            void Emit()
            {
                var c = seg.Where(g => g.Box.Width > 0 && !char.IsWhiteSpace(g.C)).ToList();
                if (c.Count == 0) { seg = new(); return; }
                segs.Add((c.Min(g => g.Box.Left), Runs(seg), c.Select(g => g.Box).Aggregate(RectangleF.Union)));
                seg = new();
            }
            float prev = float.NaN;
            foreach (var c in row)
            {
                bool isInk = c.Box.Width > 0 && !char.IsWhiteSpace(c.C);
                if (isInk && !float.IsNaN(prev) && c.Box.Left - prev > colGap && seg.Any(x => !char.IsWhiteSpace(x.C))) Emit();
                seg.Add(c);
                if (isInk) prev = c.Box.Right;
            }
            Emit();
            if (segs.Count == 0) continue;

            var bx = segs.Select(s => s.Box).Aggregate(RectangleF.Union);
            result.Add(new LLine(segs.OrderBy(s => s.X).ToList(), bx));
        }
        return result.OrderBy(l => Math.Round(l.Box.Top / 2)).ThenBy(l => l.Box.Left).ToList();
    }

    // Two columns printed on the same baseline arrive as separate lines; the same baseline
    // must stay one thing, otherwise "left1 right1" and "left2 right2" are two lines and a
    // field between them measures the wrong clear interval.
    static List<LLine> MergeBands(List<LLine> lines)
    {
        var merged = new List<LLine>();
        foreach (var l in lines.OrderBy(l => l.Box.Top))
        {
            int hit = merged.FindIndex(m =>
                Math.Min(m.Box.Bottom, l.Box.Bottom) - Math.Max(m.Box.Top, l.Box.Top) > Math.Min(m.Box.Height, l.Box.Height) * .6f &&
                !m.Segments.Any(s => l.Segments.Any(t => s.Box.Left < t.Box.Right && t.Box.Left < s.Box.Right)));
            if (hit < 0)
            {
                merged.Add(l);
                continue;
            }
            var segs = merged[hit].Segments.Concat(l.Segments).OrderBy(s => s.X).ToList();
            merged[hit] = new LLine(segs, RectangleF.Union(merged[hit].Box, l.Box));
        }
        return merged.OrderBy(l => Math.Round(l.Box.Top / 2)).ThenBy(l => l.Box.Left).ToList();
    }

    static List<LRun> Runs(List<PdfGlyph> chars)
    {
        var runs = new List<LRun>();
        var sb = new System.Text.StringBuilder();
        PdfGlyph? style = null;
        void Push() { if (sb.Length > 0 && style is { } g) runs.Add(new(sb.ToString(), g.Size, g.Font, g.Bold, g.Italic, g.Color)); sb.Clear(); }
        int first = chars.FindIndex(c => !char.IsWhiteSpace(c.C)), last = chars.FindLastIndex(c => !char.IsWhiteSpace(c.C));
        for (int i = first; i <= last && i >= 0; i++)
        {
            var c = chars[i];
            if (char.IsWhiteSpace(c.C)) { if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' '); continue; }
            if (style is { } s && (s.Font != c.Font || Math.Abs(s.Size - c.Size) > .6f || s.Bold != c.Bold || s.Italic != c.Italic || s.Color != c.Color)) Push();
            style = c; sb.Append(c.C);
        }
        Push();
        return runs;
    }

    static List<LBlock> Paragraphs(List<LLine> lines, RectangleF area, bool cell)
    {
        var result = new List<LBlock>();
        if (lines.Count == 0) return result;
        float mid = area.Left + area.Width / 2;
        var group = new List<LLine>();
        LAlign align = LAlign.Left;

        LAlign Classify(LLine l)
        {
            if (cell)
            {
                if (Math.Abs(l.Box.Left + l.Box.Width / 2 - mid) < 2.5f && l.Box.Left > area.Left + 6) return LAlign.Center;
                if (Math.Abs(l.Box.Right - area.Right) < 6 && l.Box.Left > area.Left + 20) return LAlign.Right;
                return LAlign.Left;
            }
            if (l.Segments.Count > 1) return LAlign.Left;   // columns side by side
            if (Math.Abs(l.Box.Left + l.Box.Width / 2 - mid) < 6 && l.Box.Left > area.Left + 24) return LAlign.Center;
            if (Math.Abs(l.Box.Right - area.Right) < 4 && l.Box.Left > area.Left + 48) return LAlign.Right;
            return LAlign.Left;
        }

        void Emit()
        {
            if (group.Count == 0) return;
            var box = group.Select(l => l.Box).Aggregate(RectangleF.Union);
            // a left-aligned block whose lines, bar the last, all reach the right edge is justified
            var a = align == LAlign.Left && group.Count > 2 && group.Take(group.Count - 1)
                     .All(l => l.Box.Right > area.Right - 8) ? LAlign.Justify : align;
            result.Add(new LParagraph(group.ToList(), a, box));
            group.Clear();
        }

        LLine last = null!;
        foreach (var l in lines)
        {
            var a = Classify(l);
            // Only SMALL same-size steps merge: a full blank line ~1.3 lines apart is a
            // paragraph space and must stay one, so it doesn't create a fake run on the page.
            bool same = last != null && l.Segments.Count == 1 && last.Segments.Count == 1
                         && l.Box.Top - last.Box.Bottom < Math.Min(last.Box.Height, l.Box.Height) * .75f   // close enough to be the next line
                         && l.Box.Top >= last.Box.Top + last.Box.Height * .5f   // the SECOND line of a wrapped paragraph starts mid-line; a repeated heading/label (and its underline above) does not, so it stays its own block
                         && Math.Abs(l.Size - last.Size) < .8f && a == align
                         && (a != LAlign.Left || (Math.Abs(l.Box.Left - group[0].Box.Left) < 14 && last.Box.Right > area.Left + (area.Right - area.Left) * .6f));
            if (!same) { Emit(); align = a; }
            group.Add(l);
            last = l;
        }
        Emit();
        return result;
    }

    // ---- table grid -----------------------------------------------------------
    // Horizontal and vertical rulings that cross are joined into connected groups; each group
    // with at least two of each is clustered into row and column lines, and a cell spans over
    // every interior boundary that no ruling segment covers.
    static List<LTable> FindTables(PageContent pc)
    {
        List<(float y, float x0, float x1)> hs = MergeLines(pc.HLines.Select(b => (y: b.Top + b.Height / 2, x0: b.Left, x1: b.Right)).ToList());
        List<(float x, float y0, float y1)> vs = MergeLines(pc.VLines.Select(b => (x: b.Left + b.Width / 2, y0: b.Top, y1: b.Bottom)).ToList());
        if (hs.Count < 2 || vs.Count < 2) return new();

        var parent = Enumerable.Range(0, hs.Count + vs.Count).ToArray();

        // union-find with path compression
        int Find(int x) => parent[x] != x ? parent[x] = Find(parent[x]) : x;
        for (int i = 0; i < hs.Count; i++)
            for (int j = 0; j < vs.Count; j++)
            {
                var h = hs[i]; var v = vs[j];
                if (v.x >= h.x0 - 2.5f && v.x <= h.x1 + 2.5f && h.y >= v.y0 - 2.5f && h.y <= v.y1 + 2.5f)
                    parent[Find(i)] = Find(hs.Count + j);
            }

        var tables = new List<LTable>();
        foreach (var r in Enumerable.Range(0, hs.Count + vs.Count).GroupBy(Find))
        {
            var h = r.Where(i => i < hs.Count).Select(i => hs[i]).ToList();
            var v = r.Where(i => i >= hs.Count).Select(i => vs[i - hs.Count]).ToList();
            if (h.Count < 2 || v.Count < 2) continue;
            var (ys, xs) = (Cluster(h.Select(h => h.y)), Cluster(v.Select(v => v.x)));
            if (ys.Length < 2 || xs.Length < 2) continue;
            var box = RectangleF.FromLTRB(xs[0], ys[0], xs[^1], ys[^1]);
            if (box.Width < 20 || box.Height < 8) continue;
            if (xs.Length == 2 && ys.Length == 2 && box.Width * box.Height > pc.Width * pc.Height * .5f) continue;
            int nr = ys.Length - 1, nc = xs.Length - 1;
            if (nr * nc > 4000) continue;          // <- an uncapped r*c allocation freezes the UI.
            // Cells grow right and down while the boundary between them is missing.
            {
                var owner = new int[nr, nc]; for (int i = 0; i < nr; i++) for (int j = 0; j < nc; j++) owner[i, j] = -1;
                var cells = new List<LCell>();
                for (int r0 = 0; r0 < nr; r0++)
                    for (int c0 = 0; c0 < nc; c0++)
                    {
                        if (owner[r0, c0] >= 0) continue;
                        // grow right while every interior boundary between them is missing
                        int cs = 1;
                        while (c0 + cs < nc && owner[r0, c0 + cs] < 0
                               && !v.Any(v => Math.Abs(v.x - xs[c0 + cs]) <= 4 && v.y0 <= ys[r0] + 2.5f + (ys[r0 + 1] - ys[r0]) * .25f
                                              && v.y1 >= ys[r0 + 1] - 2.5f - (ys[r0 + 1] - ys[r0]) * .25f)) cs++;
                        int rs = 1;
                        while (r0 + rs < nr && Enumerable.Range(c0, cs).All(k => owner[r0 + rs, k] < 0
                               && !h.Any(h => Math.Abs(h.y - ys[r0 + rs]) <= 4 && h.x0 <= xs[k] + 2.5f + (xs[k + 1] - xs[k]) * .25f
                                              && h.x1 >= xs[k + 1] - 2.5f - (xs[k + 1] - xs[k]) * .25f))) rs++;
                        var cell = new LCell { Row = r0, Col = c0, RowSpan = rs, ColSpan = cs,
                            Box = RectangleF.FromLTRB(xs[c0], ys[r0], xs[c0 + cs], ys[r0 + rs]) };
                        for (int i = r0; i < r0 + rs; i++) for (int j = c0; j < c0 + cs; j++) owner[i, j] = cells.Count;
                        cells.Add(cell);
                    }
                tables.Add(new LTable(xs, ys, cells, box));
            }
        }
        return tables;
    }

    static List<(float Y, float X0, float X1)> MergeLines(List<(float Y, float X0, float X1)> lines)
    {
        var merged = new List<(float Y, float X0, float X1)>();
        foreach (var l in lines.OrderBy(l => l.Y).ThenBy(l => l.X0))
        {
            int i = merged.FindIndex(m => Math.Abs(m.Y - l.Y) <= 1.5f && l.X0 <= m.X1 + 2.5f && l.X1 >= m.X0 - 2.5f);
            if (i >= 0) merged[i] = ((merged[i].Y + l.Y) / 2, Math.Min(merged[i].X0, l.X0), Math.Max(merged[i].X1, l.X1));
            else merged.Add(l);
        }
        return merged;
    }

    static float[] Cluster(IEnumerable<float> values)
    {
        var groups = new List<float>();
        foreach (var v in values.OrderBy(v => v))
            if (groups.Count == 0 || v - groups[^1] > 2.5f) groups.Add(v);
        return groups.ToArray();
    }

    // ---- shared geometry ------------------------------------------------------
    static PointF Center(RectangleF r) => new(r.Left + r.Width / 2, r.Top + r.Height / 2);
    static bool Inside(PointF p, RectangleF r, float tol) => p.X >= r.Left - tol && p.X <= r.Right + tol && p.Y >= r.Top - tol && p.Y <= r.Bottom + tol;
    static float Area(RectangleF r) => Math.Max(0, r.Width) * Math.Max(0, r.Height);
    static float Overlap(RectangleF a, RectangleF b) => RectangleF.Intersect(a, b) is { IsEmpty: false } r ? Area(r) : 0;

    static RectangleF Bounds(IEnumerable<RectangleF> boxes, PageContent pc)
    {
        var b = boxes.Where(b => b.Width > 0 && b.Height > 0).ToList();
        if (b.Count == 0) return RectangleF.FromLTRB(56, 56, pc.Width - 56, pc.Height - 56);
        var r = b.Aggregate(RectangleF.Union);
        return RectangleF.FromLTRB(Math.Max(0, r.Left), Math.Max(0, r.Top), Math.Min(pc.Width, r.Right), Math.Min(pc.Height, r.Bottom));
    }
}
