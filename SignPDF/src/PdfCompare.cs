/*
 * Compares two PDFs and writes a landscape report PDF. Words are pulled from every page of both
 * files and diffed as one word sequence: common prefix and suffix are trimmed, the middle goes
 * through Myers or an all-delete/all-insert fallback, and each inserted or deleted run is slid
 * toward a line start. Change groups are then split per page and given one box per text line. For
 * each page pair, both pages are rendered and compared by luminance on a grid outside known text
 * boxes, which adds visual changes. Marked JPEG copies are placed side by side, then the change
 * list pages follow, and the first page is filled with the summary last; the temporary JPEGs are
 * deleted in finally.
 */
using System.Drawing;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;

namespace SignPDF;

/// <summary>
/// Diferente text + diferente vizuale intre douã PDF-uri:
/// poze paralele cu ce s-a șters (roșu) / adăugat (verde) / înlocuit (portocaliu),
/// plus diferențe vizuale în zonele fără text (imagini, ștampile, desene).
/// </summary>
internal static class PdfCompare
{
    /// <summary>
    /// Fill colours are translucent (alpha 70–80) so marked text stays readable through them;
    /// Marked outlines each box with the same colour at alpha 255. Purple is already opaque because
    /// it is only used for the dashed outline of visual changes.
    /// </summary>
    private static readonly Color Green = Color.FromArgb(70, 16, 124, 16);
    private static readonly Color Red = Color.FromArgb(70, 209, 52, 56);
    private static readonly Color Orange = Color.FromArgb(80, 247, 99, 12);
    private static readonly Color Purple = Color.FromArgb(255, 162, 54, 178);

    // Coala de rezultat e A4 landscape: 842 × 595 puncte
    private const double LW = 841.89, LH = 595.28;
    /// <summary>
    /// Report holds the report path exactly as passed to RunAsync. The four counts are per change
    /// kind, and the page counts come from the two source files.
    /// </summary>
    public sealed record Result(string Report, int Inserted, int Deleted, int Replaced, int Visual,
        int OldPages, int NewPages)
    {
        /// <summary>
        /// For example, 2 inserted, 1 deleted, 3 replaced and 0 visual give 6. Summary prints this
        /// number and picks the singular label only when it is 1.
        /// </summary>
        public int Total => Inserted + Deleted + Replaced + Visual;
    }

    /// <param name="textOnly">Doar diferențele de text, fără diff-ul vizual al paginilor.</param>
    public static async Task<Result> RunAsync(string oldPath, string newPath, bool textOnly,
        string reportPath, IProgress<(int Done, int Total)>? progress = null,
        CancellationToken ct = default)
    {
        // From these lists only the page count and each page's VisualWidth are used here.
        // VisualWidth is the unit base that maps word boxes onto rendered pixels and between the
        // two files.
        var oldPages = PdfStamper.ReadPages(oldPath).Pages;
        var newPages = PdfStamper.ReadPages(newPath).Pages;
        // One tick per page read for words, one per rendered page pair, and one more per pair for
        // the visual diff unless textOnly. For example, 3 old and 5 new pages without textOnly
        // give 3 + 5 + 5·2 = 18.
        int steps = oldPages.Count + newPages.Count
            + Math.Max(oldPages.Count, newPages.Count) * (textOnly ? 1 : 2);
        int done = 0;
        // done is pre-incremented, so the first report is (1, steps).
        void Tick() => progress?.Report((++done, steps));

        // Words of all pages are concatenated in page order. Each PdfWord keeps its page, and diff
        // indices point into these two lists.
        var oldWords = new List<PdfWord>();
        var newWords = new List<PdfWord>();
        // Extraction runs on a pool thread and checks for cancellation before each page. The lists
        // are only read after the await completes.
        await Task.Run(() =>
        {
            for (int i = 0; i < oldPages.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                oldWords.AddRange(Words(oldPath, i));
                Tick();
            }
            for (int i = 0; i < newPages.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                newWords.AddRange(Words(newPath, i));
                Tick();
            }
        }, ct);

        // The returned list stays mutable: visual changes are appended to it inside the page loop,
        // so markings and per-page counts include them.
        var changes = await Task.Run(() => TextChanges(oldWords, newWords), ct);
        // Called before any XFont below is created.
        PdfFonts.Install();

        // The longer file decides the pair count; on the shorter side the bitmap stays null and
        // SideBySide draws a placeholder column.
        int pairs = Math.Max(oldPages.Count, newPages.Count);
        int visual = 0;

        // The summary page is added first so it opens the report, but it is only drawn after every
        // change has been counted.
        using var doc = new PdfDocument();
        doc.Info.Title = L.T("Comparison Result");
        doc.Info.Creator = "Sign PDF";
        var summary = doc.AddPage();
        // Paths of the marked JPEGs; they are removed in finally, after Save has run or an
        // exception has left the try.
        var temps = new List<string>();
        try
        {
            for (int i = 0; i < pairs; i++)
            {
                ct.ThrowIfCancellationRequested();
                using Bitmap? a = i < oldPages.Count
                    ? await PdfRasterizer.RenderAsync(oldPath, i, 1100) : null;
                using Bitmap? b = i < newPages.Count
                    ? await PdfRasterizer.RenderAsync(newPath, i, 1100) : null;
                Tick();

                // The visual diff needs both pages; a page present on only one side contributes
                // text changes only.
                if (!textOnly && a is not null && b is not null)
                {
                    // zonele cu text sunt deja tratate ca text — le sarim în diff-ul vizual
                    float sOld = newPages[i].VisualWidth / Math.Max(1, oldPages[i].VisualWidth);
                    // Word boxes from both sides are included, so areas where text was removed or
                    // added are not reported again as visual changes.
                    var known = newWords
                        .Where(w => w.Page == i)
                        .Select(w => w.Box)
                        .Concat(oldWords.Where(w => w.Page == i)
                            .Select(w => new RectangleF(w.Box.X * sOld, w.Box.Y * sOld,
                                w.Box.Width * sOld, w.Box.Height * sOld)))
                        .ToList();

                    // Each region becomes a Visual change on page i of both files, with one box
                    // per side.
                    foreach (var (oldBox, newBox) in VisualDiff(a, b,
                        oldPages[i].VisualWidth, newPages[i].VisualWidth, known))
                    {
                        changes.Add(new PdfChange
                        {
                            Kind = ChangeKind.Visual, OldPage = i, NewPage = i,
                            OldBoxes = { oldBox }, NewBoxes = { newBox }
                        });
                        visual++;
                    }
                    Tick();
                }

                // Marked gets the full change list each time and picks the changes for this page
                // on the requested side.
                string? leftImg = a is null ? null : Marked(a, oldPages[i].VisualWidth, changes, i, true, temps);
                string? rightImg = b is null ? null : Marked(b, newPages[i].VisualWidth, changes, i, false, temps);
                // Deletions count on the old page and insertions on the new one. A Replaced or
                // Visual change with both pages equal to i is one element, so it is counted once.
                int onPage = changes.Count(c => (c.OldPage == i && c.Kind != ChangeKind.Inserted)
                                             || (c.NewPage == i && c.Kind != ChangeKind.Deleted));
                SideBySide(doc, i, leftImg, rightImg, onPage);
            }

            // The change list pages are appended after all side-by-side pages.
            ChangeList(doc, changes);
            int inserted = changes.Count(c => c.Kind == ChangeKind.Inserted);
            int deleted = changes.Count(c => c.Kind == ChangeKind.Deleted);
            int replaced = changes.Count(c => c.Kind == ChangeKind.Replaced);
            var result = new Result(reportPath, inserted, deleted, replaced, visual,
                oldPages.Count, newPages.Count);
            Summary(summary, result, oldPath, newPath, changes);

            // For a bare file name GetDirectoryName gives an empty string, so no directory is
            // created and the path is saved as given.
            var reportDir = Path.GetDirectoryName(reportPath);
            if (!string.IsNullOrEmpty(reportDir))
                Directory.CreateDirectory(reportDir);
            doc.Save(reportPath);
            return result;
        }
        finally
        {
            // Delete errors are swallowed so that cleanup cannot replace the returned result or
            // the exception already in flight.
            foreach (var t in temps)
            {
                try { File.Delete(t); } catch { }
            }
        }
    }

    /// <summary>
    /// Cuvintele dintr-o pagină în ordinea glifelor; căsuța = reuniunea glifelor.
    /// </summary>
    public static List<PdfWord> Words(string path, int page)
    {
        // When the page has no readable content, the result is an empty list.
        var res = new List<PdfWord>();
        var content = PdfRasterizer.ReadContent(path, page);
        if (content is null)
            return res;

        var sb = new StringBuilder();
        RectangleF box = RectangleF.Empty;
        PdfGlyph? last = null;
        // multe procesatoare de text traduc spațiile în adaosuri de poziție —
        // atunci spațiul se recompune din goluri, nu din căsuțe
        bool positioned = content.Glyphs.Count(g => g.C == ' ') > content.Glyphs.Count / 40;

        // Emits only non-empty words and resets the box for the next one.
        void Flush()
        {
            if (sb.Length > 0)
                res.Add(new PdfWord(sb.ToString(), page, box));
            sb.Clear();
            box = RectangleF.Empty;
        }

        foreach (var g in content.Glyphs)
        {
            // Whitespace and control characters end the word and clear last, so no gap test is
            // made across them.
            if (char.IsWhiteSpace(g.C) || char.IsControl(g.C))
            {
                Flush();
                last = null;
                continue;
            }
            if (last is PdfGlyph prev)
            {
                // The taller of the two glyphs sets the scale, with a floor of 1 for zero-height
                // boxes.
                float h = Math.Max(1, Math.Max(prev.Box.Height, g.Box.Height));
                // For example, h = 10 with vertical centres at 100 and 107: 7 > 6, so a new line
                // starts.
                bool newLine = Math.Abs((prev.Box.Top + prev.Box.Bottom) / 2
                                        - (g.Box.Top + g.Box.Bottom) / 2) > h * 0.6f;
                bool gap = positioned
                    ? g.Box.Left - prev.Box.Right > h * 1.2f
                    : g.Box.Left - prev.Box.Right > h * 0.25f;
                // A jump back left by more than half a height also splits, as when text returns to
                // the start of a line or moves to another column.
                gap |= g.Box.Right < prev.Box.Left - h * 0.5f;
                if (newLine || gap)
                    Flush();
            }
            sb.Append(g.C);
            // A glyph without a box adds nothing to its word's box.
            if (!g.Box.IsEmpty) box = box.IsEmpty ? g.Box : RectangleF.Union(box, g.Box);
            last = g;
        }
        // Emits the word still being built when the glyphs end.
        Flush();
        return res;
    }

    /// <summary>
    /// Diff între listele de cuvinte; echivalarea se face "cuvânt cu cuvânt" pe textul
    /// cuvântului. Apoi elementele care se inserează/șterg se „alunecă” între granițele
    /// echivalente, ca textul să se arate grupat acolo unde s-a schimbat (nu împrăștiat).
    /// </summary>
    private static List<PdfChange> TextChanges(List<PdfWord> a, List<PdfWord> b)
    {
        // Only the texts are diffed. ' ' and '-' carry an index into a, and '+' carries an index
        // into b.
        var ops = Diff(a.Select(w => w.Text).ToArray(), b.Select(w => w.Text).ToArray());
        Slide(ops, a, b);

        var changes = new List<PdfChange>();
        // Each maximal run of non-equal ops becomes one group of deleted and inserted words.
        for (int i = 0; i < ops.Count;)
        {
            if (ops[i].Op == ' ')
            {
                i++;
                continue;
            }
            var del = new List<PdfWord>();
            var ins = new List<PdfWord>();
            while (i < ops.Count && ops[i].Op != ' ')
            {
                if (ops[i].Op == '-') del.Add(a[ops[i].Idx]);
                else ins.Add(b[ops[i].Idx]);
                i++;
            }
            // Splitting per page keeps every change on a single page of each file.
            foreach (var (d, n) in SplitByPage(del, ins))
            {
                // For example, two deleted words and one inserted word on the same page give one
                // Replaced change.
                var kind = d.Count > 0 && n.Count > 0 ? ChangeKind.Replaced
                         : d.Count > 0 ? ChangeKind.Deleted : ChangeKind.Inserted;
                // A page of -1 marks the side that has no words; the report code then uses NewPage
                // when it is 0 or more and OldPage otherwise.
                var c = new PdfChange
                {
                    Kind = kind,
                    OldPage = d.Count > 0 ? d[0].Page : -1,
                    NewPage = n.Count > 0 ? n[0].Page : -1,
                    OldText = string.Join(" ", d.Select(w => w.Text)),
                    NewText = string.Join(" ", n.Select(w => w.Text))
                };
                // One box per text line, so a change that wraps gets several boxes instead of one
                // large one.
                c.OldBoxes.AddRange(Lines(d));
                c.NewBoxes.AddRange(Lines(n));
                changes.Add(c);
            }
        }
        return changes;
    }

    /// <summary>
    /// Mută blocurile de inserare/ștergere între token-uri echivalente vecine (cel mult 60
    /// de poziții) până la un început de rând — întâi spre stânga, apoi spre dreapta —,
    /// astfel textul modificat rămâne la marginea lui firească.
    /// </summary>
    private static void Slide(List<(char Op, int Idx)> ops, List<PdfWord> a, List<PdfWord> b)
    {
        // un paragraf sau un rând are un început natural — acolo e cea mai bună „acasă”.
        bool LineStart(List<PdfWord> list, int idx) =>
            idx <= 0 || list[idx - 1].Page != list[idx].Page ||
            !SameLine(list[idx - 1].Box, list[idx].Box);

        // Walks runs of a single op. A '-' run and an adjacent '+' run are handled as separate
        // runs.
        for (int i = 0; i < ops.Count;)
        {
            char op = ops[i].Op;
            if (op == ' ')
            {
                i++;
                continue;
            }
            int j = i;
            while (j < ops.Count && ops[j].Op == op)
                j++;
            var list = op == '-' ? a : b;
            // Only a pure deletion or insertion run with equal ops on both sides (or the end after
            // it) is moved, and only when it does not already start a line.
            if (i > 0 && ops[i - 1].Op == ' ' && (j == ops.Count || ops[j].Op == ' ')
                && !LineStart(list, ops[i].Idx))
            {
                int len = j - i;
                int start = ops[i].Idx;
                // spre stânga
                int leftGap = 0;
                // A run can move left one step when the word before it equals its last word. For
                // example, start = 5, len = 2 and list[4] == list[6] allow leftGap = 1, giving the
                // run 4..5. The move stops at 60 steps or at the first line start.
                while (leftGap < 60 && i - leftGap - 1 >= 0 && ops[i - leftGap - 1].Op == ' '
                    && start - leftGap - 1 >= 0
                    && list[start - leftGap - 1].Text == list[start + len - 1 - leftGap].Text)
                {
                    leftGap++;
                    if (LineStart(list, start - leftGap)) break;
                }
                // The left move is kept only if it ends on a line start; otherwise the right move
                // is tried from the original position.
                if (leftGap > 0 && LineStart(list, start - leftGap))
                {
                    var cand = new List<(char, int)>();
                    for (int k = 0; k < len; k++) cand.Add((op, start - leftGap + k));
                    // Equal entries hold indices into a. When a deleted run moves left, the equal
                    // words it passes now come after it, so their a-indices grow by len. For an
                    // insertion, a is unchanged, so they stay as they are.
                    var eqs = ops.GetRange(i - leftGap, leftGap)
                        .Select(e => (' ', op == '-' ? e.Idx + len : e.Idx)).ToList();
                    ops.RemoveRange(i - leftGap, leftGap + len);
                    ops.InsertRange(i - leftGap, cand.Concat(eqs));
                }
                else
                {
                    // spre dreapta
                    int rightGap = 0;
                    // Mirror of the left move: a step is allowed when the word after the run
                    // equals its first word.
                    while (rightGap < 60 && j + rightGap < ops.Count && ops[j + rightGap].Op == ' '
                        && start + len + rightGap < list.Count
                        && list[start + rightGap].Text == list[start + len + rightGap].Text)
                    {
                        rightGap++;
                        if (LineStart(list, start + rightGap)) break;
                    }
                    if (rightGap > 0 && LineStart(list, start + rightGap))
                    {
                        var cand = new List<(char, int)>();
                        for (int k = 0; k < len; k++) cand.Add((op, start + rightGap + k));
                        // The equal words move in front of the deleted run, so their a-indices
                        // shrink by len.
                        var eqs = ops.GetRange(j, rightGap)
                            .Select(e => (' ', op == '-' ? e.Idx - len : e.Idx)).ToList();
                        ops.RemoveRange(i, len + rightGap);
                        ops.InsertRange(i, eqs.Concat(cand));
                        // The outer loop resumes after the moved run and the equal words now in
                        // front of it.
                        j = i + rightGap + len;
                    }
                }
            }
            i = j;
        }
    }

    /// <summary>Împarte o grupare diff în subgrupuri per pagină.</summary>
    private static IEnumerable<(List<PdfWord> Del, List<PdfWord> Ins)> SplitByPage(
        List<PdfWord> del, List<PdfWord> ins)
    {
        var dp = del.GroupBy(w => w.Page).ToList();
        var ip = ins.GroupBy(w => w.Page).ToList();
        int n = Math.Max(dp.Count, ip.Count);
        for (int k = 0; k < n; k++)
            yield return (k < dp.Count ? dp[k].ToList() : new(), k < ip.Count ? ip[k].ToList() : new());
    }

    /// <summary>
    /// Centres within 0.7 of the taller height. For example, heights 10 and 12 with centres 8
    /// apart: 8 &lt; 8.4, so the boxes are on the same line.
    /// </summary>
    private static bool SameLine(RectangleF a, RectangleF b) =>
        Math.Abs((a.Top + a.Bottom) / 2 - (b.Top + b.Bottom) / 2) < Math.Max(a.Height, b.Height) * 0.7f;

    /// <summary>Cuvintele grupate pe rânduri (căsuța fiecărui rând).</summary>
    private static IEnumerable<RectangleF> Lines(List<PdfWord> words)
    {
        // Consecutive words on the same line merge while no word starts more than 2 units left of
        // the line so far. Word order therefore matters, and a word with an empty box that would
        // start a line yields no box.
        RectangleF cur = RectangleF.Empty;
        foreach (var w in words)
        {
            if (!cur.IsEmpty && SameLine(cur, w.Box) && w.Box.Left >= cur.Left - 2)
                cur = RectangleF.Union(cur, w.Box);
            else
            {
                if (!cur.IsEmpty)
                    yield return cur;
                cur = w.Box;
            }
        }
        if (!cur.IsEmpty)
            yield return cur;
    }

    /// <summary>Diff pe cuvinte; ' ' = egal, '-' = doar în primul, '+' = doar în al doilea.</summary>
    private static List<(char Op, int Idx)> Diff(string[] a, string[] b)
    {
        int pre = 0;
        while (pre < a.Length && pre < b.Length && a[pre] == b[pre])
            pre++;
        int suf = 0;
        // The suffix is limited to what remains after the prefix, so the two never overlap. For
        // example, [x, y, z] against [x, z] gives pre = 1, suf = 1, then n = 1, m = 0 and the ops
        // " 0, -1, ' 2".
        while (suf < a.Length - pre && suf < b.Length - pre && a[a.Length - 1 - suf] == b[b.Length - 1 - suf])
            suf++;

        var ops = new List<(char, int)>();
        for (int i = 0; i < pre; i++)
            ops.Add((' ', i));
        int n = a.Length - pre - suf, m = b.Length - pre - suf;
        List<(char, int)> core;
        // When one side is empty, deleting or inserting everything is already the exact answer.
        if (n == 0 || m == 0)
            core = DiffLinear(n, m);
        else
            core = Myers(a, b, pre, n, m)
                ?? DiffLinear(n, m); // prea diferit pentru calea exactă: fără similaritate
        // Core indices are relative to the trimmed middle. Adding pre works for both a and b
        // because the prefix has the same length in each.
        foreach (var (op, idx) in core)
            ops.Add((op, idx + pre));
        // Suffix equal entries carry their index in a.
        for (int i = 0; i < suf; i++)
            ops.Add((' ', a.Length - suf + i));
        return ops;
    }

    /// <summary>
    /// Diff exact cu Myers O(N·D): pentru diferențe mici pe documente mari e de mii
    /// de ori mai rapid decât diff-ul dinamic O(N·M).
    /// </summary>
    private static List<(char Op, int Idx)>? Myers(string[] a, string[] b, int off, int n, int m)
    {
        // v is indexed by diagonal k + max, covering -max..max plus the k + 1 read at the edge.
        int max = n + m;
        var v = new int[2 * max + 2];
        var trace = new List<int[]>();
        int found = -1;
        // At most 4000 edits are explored; if the end is not reached by then, null is returned and
        // Diff falls back to DiffLinear.
        for (int d = 0; d <= Math.Min(max, 4000); d++)
        {
            // Each round keeps its diagonals -d..d so the path can be traced back without storing
            // the whole grid.
            var snapshot = new int[2 * d + 1];
            for (int k = -d; k <= d; k += 2)
            {
                // Same rule as the standard forward pass: step down (insert from b) from diagonal
                // k + 1, or right (delete from a) from k - 1, whichever reaches the farther x.
                int x = (k == -d || (k != d && v[max + k - 1] < v[max + k + 1]))
                    ? v[max + k + 1] : v[max + k - 1] + 1;
                int y = x - k;
                // The snake follows equal words along the diagonal.
                while (x < n && y < m && a[off + x] == b[off + y])
                {
                    x++;
                    y++;
                }
                v[max + k] = x;
                // Both sequences are used up, so d is the minimal edit count.
                if (x >= n && y >= m)
                {
                    found = d;
                    break;
                }
            }
            for (int k = -d; k <= d; k++)
                snapshot[k + d] = v[max + k];
            trace.Add(snapshot);
            if (found >= 0)
                break;
        }
        if (found < 0)
            return null;

        var ops = new List<(char, int)>();
        // Backtracking starts from the end point (n, m) of the last round.
        int x0 = n, y0 = m;
        for (int d = found; d > 0; d--)
        {
            var prev = trace[d - 1];
            int pd = d - 1;
            // Outside the stored range it returns -1, so the comparison matches the forward pass
            // at the edges.
            int Pv(int kk) => (kk >= -pd && kk <= pd) ? prev[kk + pd] : -1;
            int k = x0 - y0;
            // Recomputes the choice made in round d to find which diagonal the step came from.
            bool down = k == -d || (k != d && Pv(k - 1) < Pv(k + 1));
            int pk = down ? k + 1 : k - 1;
            int px = Pv(pk);
            int py = px - pk;
            int mx = down ? px : px + 1;
            int my = down ? py + 1 : py;
            // Emits the equal words of this round's snake back to the point just after its single
            // edit.
            while (x0 > mx && y0 > my)
            {
                x0--;
                y0--;
                ops.Add((' ', x0));
            }
            // A step down inserts b[y0 - 1]; a step right deletes a[x0 - 1].
            if (down)
            {
                y0--;
                ops.Add(('+', y0));
            }
            else
            {
                x0--;
                ops.Add(('-', x0));
            }
        }
        // Remaining equal words at the start come from the round-0 snake.
        while (x0 > 0 && y0 > 0) { x0--; y0--; ops.Add((' ', x0)); }
        // Ops are collected from the end backwards, so they are reversed into forward order.
        ops.Reverse();
        return ops;
    }
    /// <summary>Diff degenerat: tot primul șters, tot al doilea inserat.</summary>
    private static List<(char Op, int Idx)> DiffLinear(int n, int m)
    {
        // All deletions come before all insertions; indices are relative to the trimmed middle
        // that Diff offsets.
        var ops = new List<(char, int)>();
        for (int i = 0; i < n; i++)
            ops.Add(('-', i));
        for (int i = 0; i < m; i++)
            ops.Add(('+', i));
        return ops;
    }

    #region Diferențe vizuale (zonele fără text)

    /// <summary>
    /// Compară imaginile paginilor pe o grilă de 8 px; celulele diferite care nu cad
    /// peste text cunoscut se grupează în zone (coordonate în puncte pentru ambele pagini).
    /// </summary>
    private static IEnumerable<(RectangleF Old, RectangleF New)> VisualDiff(
        Bitmap a, Bitmap b, float wa, float wb, List<RectangleF> known)
    {
        // Height-to-width ratios must match within 0.02. For example, 1.414 against 1.294 yields
        // no visual regions for that pair.
        float aspectA = (float)a.Height / a.Width, aspectB = (float)b.Height / b.Width;
        if (Math.Abs(aspectA - aspectB) > 0.02f)
            yield break; // format diferit: grila nu se poate compara

        // Only the overlapping pixel area is compared.
        int w = Math.Min(a.Width, b.Width), h = Math.Min(a.Height, b.Height);
        const int grid = 8;
        // Ceiling division: a width of 850 px gives (850 + 7) / 8 = 107 columns, and the last one
        // is partial.
        int gw = (w + grid - 1) / grid, gh = (h + grid - 1) / grid;
        var hot = new bool[gw, gh];

        var la = Lum(a, w, h);
        var lb = Lum(b, w, h);
        for (int gy = 0; gy < gh; gy++)
            for (int gx = 0; gx < gw; gx++)
            {
                int diff = 0;
                for (int y = gy * grid; y < Math.Min(h, gy * grid + grid); y++)
                    for (int x = gx * grid; x < Math.Min(w, gx * grid + grid); x++)
                        if (Math.Abs(la[y * w + x] - lb[y * w + x]) > 48) diff++;
                // cel puțin 4 pixeli diferiți, nu doar antialiasing
                hot[gx, gy] = diff >= 4;
            }

        // zonele cu text au fost deja tratate ca modificări de text
        float ptPerPx = wb / w;
        foreach (var t in known)
        {
            // Each text box gets a 2-unit margin before its cells are cleared.
            int x0 = Math.Max(0, (int)((t.Left - 2) / ptPerPx) / grid);
            int x1 = Math.Min(gw - 1, (int)((t.Right + 2) / ptPerPx) / grid);
            int y0 = Math.Max(0, (int)((t.Top - 2) / ptPerPx) / grid);
            int y1 = Math.Min(gh - 1, (int)((t.Bottom + 2) / ptPerPx) / grid);
            for (int gy = y0; gy <= y1; gy++)
                for (int gx = x0; gx <= x1; gx++)
                    hot[gx, gy] = false;
        }

        // componente conexe
        var seen = new bool[gw, gh];
        // Flood fill over a 5×5 neighbourhood. A cell is marked seen when it is pushed, so each
        // cell enters the stack at most once, and the fill keeps the bounding box of the group in
        // cells.
        for (int sy = 0; sy < gh; sy++)
            for (int sx = 0; sx < gw; sx++)
            {
                if (!hot[sx, sy] || seen[sx, sy])
                    continue;
                int minX = sx, maxX = sx, minY = sy, maxY = sy;
                var stack = new Stack<(int X, int Y)>();
                stack.Push((sx, sy));
                seen[sx, sy] = true;
                while (stack.Count > 0)
                {
                    var (cx, cy) = stack.Pop();
                    minX = Math.Min(minX, cx); maxX = Math.Max(maxX, cx);
                    minY = Math.Min(minY, cy); maxY = Math.Max(maxY, cy);
                    for (int dy = -2; dy <= 2; dy++)
                        for (int dx = -2; dx <= 2; dx++)
                        {
                            int nx = cx + dx, ny = cy + dy;
                            if (nx >= 0 && ny >= 0 && nx < gw && ny < gh && !seen[nx, ny] && hot[nx, ny])
                            {
                                seen[nx, ny] = true;
                                stack.Push((nx, ny));
                            }
                        }
                }
                // celulele aflate la cel mult 2 celule distanță se leagă:
                // o linie întreruptă e aceeași modificare, nu comentarii multiple
                var boxN = new RectangleF(minX * grid * ptPerPx, minY * grid * ptPerPx,
                    (maxX - minX + 1) * grid * ptPerPx, (maxY - minY + 1) * grid * ptPerPx);
                // Dropped only when both sides are under 8 pt. At 0.7 pt/px one cell is 5.6 pt
                // square and is dropped; two adjacent cells give 11.2 pt and are kept.
                if (boxN.Width < 8 && boxN.Height < 8)
                    continue; // artefact al scanării
                // Converts the region from new-page to old-page units by the width ratio; this
                // holds because the aspect ratios were checked above.
                float s = wa / wb;
                yield return (new RectangleF(boxN.X * s, boxN.Y * s, boxN.Width * s, boxN.Height * s), boxN);
            }
    }

    /// <summary>
    /// Computes the per-pixel luminance of the top-left w × h area.
    /// </summary>
    private static byte[] Lum(Bitmap bmp, int w, int h)
    {
        var lum = new byte[w * h];
        var data = bmp.LockBits(new Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.ReadOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            // The buffer holds one stride, so row padding is copied and then ignored.
            var row = new byte[data.Stride];
            for (int y = 0; y < h; y++)
            {
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, data.Stride);
                for (int x = 0; x < w; x++)
                    lum[y * w + x] = (byte)((row[x * 4 + 2] * 299 + row[x * 4 + 1] * 587 + row[x * 4] * 114) / 1000);
            }
        }
        finally
        {
            // Unlocked in finally so the bitmap is released even if copying throws.
            bmp.UnlockBits(data);
        }
        return lum;
    }

    #endregion

    #region Rendare

    /// <summary>Marchează modificările pe imaginea paginii: roșu = șters, verde = adăugat,
    /// portocaliu = înlocuit, chenar violet întrerupt = vizual; rezultatul e un JPEG temporar.</summary>
    private static string? Marked(Bitmap src, float pageW, List<PdfChange> changes, int page,
        bool old, List<string> temps)
    {
        // A 24bpp canvas cleared to white: transparent areas of the source become white before
        // JPEG encoding.
        using var bmp = new Bitmap(src.Width, src.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        {
            using var g = Graphics.FromImage(bmp);
            g.Clear(Color.White);
            g.DrawImage(src, 0, 0, src.Width, src.Height);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // s converts page units into pixels of this rendering.
            float s = src.Width / pageW;
            foreach (var c in changes)
            {
                // An Inserted change has OldPage -1 and a Deleted change has NewPage -1, so
                // neither is ever drawn on its missing side.
                bool onPage = old ? c.OldPage == page : c.NewPage == page;
                if (!onPage) continue;
                var boxes = old ? c.OldBoxes : c.NewBoxes;

                // Visual regions get a dashed outline set 3 px outside the box, without a fill.
                if (c.Kind == ChangeKind.Visual)
                    using (var pen = new Pen(Purple, 2.5f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                        foreach (var r in boxes)
                            g.DrawRectangle(pen, r.X * s - 3, r.Y * s - 3, r.Width * s + 6, r.Height * s + 6);
                else
                {
                    // A replacement is orange on both sides; otherwise a change is red on the old
                    // side and green on the new one.
                    var colour = c.Kind == ChangeKind.Replaced ? Orange
                               : old ? Red : Green;
                    using var brush = new SolidBrush(colour);
                    using var pen = new Pen(Color.FromArgb(255, colour), 1.2f);
                    foreach (var r in boxes)
                    {
                        // The box is grown by 1.5 px on each side so the fill does not clip glyph
                        // edges.
                        var box = new RectangleF(r.X * s - 1.5f, r.Y * s - 1.5f, r.Width * s + 3, r.Height * s + 3);
                        g.FillRectangle(brush, box);
                        g.DrawRectangle(pen, box.X, box.Y, box.Width, box.Height);
                    }
                }
            }
        }
        // A GUID in the name keeps the files of concurrent runs and pages apart.
        var path = Path.Combine(Path.GetTempPath(), $"signpdf_cmp_{Guid.NewGuid():N}.jpg");
        // First throws if no JPEG encoder is registered.
        var jpeg = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
            .First(e => e.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
        using var p = new System.Drawing.Imaging.EncoderParameters(1);
        p.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 88L);
        bmp.Save(path, jpeg, p);
        // The caller deletes every listed file after saving.
        temps.Add(path);
        return path;
    }

    /// <summary>Pagina de rezultat: numărul paginii, câte modificări are și cele două
    /// variante marcate, una lângă alta.</summary>
    private static void SideBySide(PdfDocument doc, int index, string? oldImg, string? newImg, int changes)
    {
        var page = doc.AddPage();
        page.Width = XUnit.FromPoint(LW);
        page.Height = XUnit.FromPoint(LH);
        using var g = XGraphics.FromPdfPage(page);
        var head = new XFont("Segoe UI", 9, XFontStyleEx.Bold);
        var small = new XFont("Segoe UI", 8);
        // Two columns with 24 pt outer margins and a 16 pt gap: (841.89 - 64) / 2 ≈ 388.9 pt wide
        // and 531.28 pt high.
        double colW = (LW - 64) / 2, colH = LH - 64;

        g.DrawString(L.T("Page {0}", index + 1), head, XBrushes.Black, new XPoint(24, 24));
        g.DrawString(changes switch { 0 => L.T("No changes"), 1 => L.T("1 change"), _ => L.T("{0} changes", changes) }, small,
            changes == 0 ? XBrushes.Gray : new XSolidBrush(XColor.FromArgb(162, 54, 178)),
            new XPoint(94, 24));

        void Column(string? img, double x, string label)
        {
            g.DrawString(label, small, XBrushes.Gray, new XPoint(x, 36));
            var area = new XRect(x, 40, colW, colH);
            // A page missing from one file gets a dashed placeholder box with a centred note.
            if (img is null)
            {
                g.DrawRectangle(new XPen(XColors.LightGray, 0.8) { DashStyle = XDashStyle.Dash }, area);
                g.DrawString(L.T("The page doesn't exist in this file"), small, XBrushes.Gray, area, XStringFormats.Center);
                return;
            }
            using var xi = XImage.FromFile(img);
            // Fits the image into the column while keeping its aspect ratio. For example, 850 ×
            // 1100 px gives min(0.4576, 0.483) = 0.4576, so it is drawn at about 389 × 503 pt,
            // centred horizontally and aligned to the top.
            double scale = Math.Min(colW / xi.PixelWidth, colH / xi.PixelHeight);
            double w = xi.PixelWidth * scale, hgt = xi.PixelHeight * scale;
            var rect = new XRect(x + (colW - w) / 2, 40, w, hgt);
            g.DrawImage(xi, rect);
            g.DrawRectangle(new XPen(XColor.FromArgb(220, 220, 220), 0.6), rect);
        }

        Column(oldImg, 24, L.T("Old file"));
        Column(newImg, 24 + colW + 16, L.T("New file"));
    }

    /// <summary>Prima pagină — A4 landscape: titlu, cele două fișiere, totalul modificărilor,
    /// numărul lor pe tipuri, paginile afectate și legenda culorilor.</summary>
    private static void Summary(PdfPage p, Result r, string oldPath, string newPath, List<PdfChange> changes)
    {
        // This page was created first in RunAsync; its size is set only now, when it is drawn.
        p.Width = XUnit.FromPoint(LW);
        p.Height = XUnit.FromPoint(LH);
        using var g = XGraphics.FromPdfPage(p);
        var norm = new XFont("Segoe UI", 10);
        var bold = new XFont("Segoe UI", 10, XFontStyleEx.Bold);
        var small = new XFont("Segoe UI", 8.5);
        var title = new XFont("Segoe UI", 20, XFontStyleEx.Bold);
        var big = new XFont("Segoe UI", 40, XFontStyleEx.Bold);

        g.DrawString(L.T("Comparison Result"), title, XBrushes.Black, new XPoint(40, 60));
        g.DrawString(DateTime.Now.ToString("dd.MM.yyyy HH:mm"), small, XBrushes.Gray, new XPoint(40, 78));

        void FileBox(double x, string label, string path, int pages)
        {
            var box = new XRect(x, 100, 360, 70);
            g.DrawRectangle(new XSolidBrush(XColor.FromArgb(245, 245, 245)), box);
            g.DrawString(label, small, XBrushes.Gray, new XPoint(x + 14, 120));
            var name = Path.GetFileName(path);
            // Names longer than 60 characters become 57 characters plus an ellipsis.
            if (name.Length > 60)
                name = name[..57] + "…";
            g.DrawString(name, bold, XBrushes.Black, new XPoint(x + 14, 140));
            g.DrawString(pages == 1 ? L.T("1 page") : L.T("{0} pages", pages), small, XBrushes.Gray, new XPoint(x + 14, 158));
        }
        FileBox(40, L.T("Old file"), oldPath, r.OldPages);
        FileBox(442, L.T("New file"), newPath, r.NewPages);

        // totalul modificărilor
        g.DrawString(r.Total.ToString(), big, new XSolidBrush(XColor.FromArgb(162, 54, 178)),
            new XPoint(40, 240));
        g.DrawString(r.Total == 1 ? L.T("change in total") : L.T("changes in total"), norm, XBrushes.Black,
            new XPoint(40, 260));

        double y = 300;
        // y is captured, so each Row advances the shared position by 22 pt.
        void Row(XColor color, string label, int n)
        {
            g.DrawRectangle(new XSolidBrush(color), new XRect(40, y - 9, 12, 12));
            g.DrawString(label, norm, XBrushes.Black, new XPoint(60, y + 1));
            g.DrawString(n.ToString(), bold, XBrushes.Black, new XPoint(260, y + 1));
            y += 22;
        }
        // The swatch colours match the overlay colours without their alpha.
        Row(XColor.FromArgb(16, 124, 16), L.T("Text added"), r.Inserted);
        Row(XColor.FromArgb(209, 52, 56), L.T("Text deleted"), r.Deleted);
        Row(XColor.FromArgb(247, 99, 12), L.T("Text replaced"), r.Replaced);
        Row(XColor.FromArgb(162, 54, 178), L.T("Visual changes"), r.Visual);

        // Each change is placed on its new page, or on its old page when it has none. Pages of -1
        // are filtered out, and the rest are de-duplicated and sorted.
        var onPages = changes.SelectMany(c => new[] { c.NewPage >= 0 ? c.NewPage : c.OldPage })
            .Where(i => i >= 0).Distinct().OrderBy(i => i).ToList();
        y += 14;
        g.DrawString(L.T("Pages with changes:"), bold, XBrushes.Black, new XPoint(40, y));
        // Shows at most 60 page numbers, 1-based, with an ellipsis when there are more.
        var list = onPages.Count == 0 ? "niciuna"
            : string.Join(", ", onPages.Take(60).Select(i => (i + 1).ToString()))
              + (onPages.Count > 60 ? "…" : "");
        g.DrawString(list, norm, XBrushes.Black, new XPoint(170, y));

        if (r.Total == 0)
            g.DrawString(L.T("No changes found."), title, XBrushes.Gray, new XPoint(440, 280));

        g.DrawString(L.T("Green = added · Red = deleted · Orange = replaced · Dotted purple = visual change (images, stamps, drawings)"), small, XBrushes.Gray,
            new XPoint(40, LH - 30));
    }

    /// <summary>Paginile cu lista numerotată a modificărilor, în ordinea paginilor.</summary>
    private static void ChangeList(PdfDocument doc, List<PdfChange> changes)
    {
        // Without changes no list pages are added.
        if (changes.Count == 0)
            return;
        var head = new XFont("Segoe UI", 12, XFontStyleEx.Bold);
        var bld = new XFont("Segoe UI", 8.5, XFontStyleEx.Bold);
        var norm = new XFont("Segoe UI", 8.5);

        // g is replaced for each output page; NewPage disposes the previous one before creating
        // the next.
        XGraphics? g = null;
        double y = 0;
        void NewPage()
        {
            g?.Dispose();
            var p = doc.AddPage();
            p.Width = XUnit.FromPoint(LW);
            p.Height = XUnit.FromPoint(LH);
            g = XGraphics.FromPdfPage(p);
            g.DrawString(L.T("List of Changes"), head, XBrushes.Black, new XPoint(40, 40));
            y = 66;
        }

        int n = 0;
        NewPage();
        // OrderBy is stable, so changes on the same page keep their order from the list: text
        // changes in diff order, then visual changes.
        foreach (var c in changes.OrderBy(c => c.NewPage >= 0 ? c.NewPage : c.OldPage))
        {
            // Rows are 16 pt apart from y = 66, which fits 31 rows before a new page is started.
            if (y > LH - 40)
                NewPage();
            n++;
            int page = (c.NewPage >= 0 ? c.NewPage : c.OldPage) + 1;
            var (kind, kindColour) = c.Kind switch
            {
                ChangeKind.Inserted => (L.T("Added"), XColor.FromArgb(16, 124, 16)),
                ChangeKind.Deleted => (L.T("Deleted"), XColor.FromArgb(209, 52, 56)),
                ChangeKind.Replaced => (L.T("Replaced"), XColor.FromArgb(247, 99, 12)),
                _ => (L.T("Visual"), XColor.FromArgb(162, 54, 178))
            };
            g!.DrawString(n + ".", norm, XBrushes.Gray, new XPoint(40, y));
            g.DrawString(L.T("Page {0}", page), norm, XBrushes.Black, new XPoint(70, y));
            g.DrawString(kind, bld, new XSolidBrush(kindColour), new XPoint(140, y));
            // Each quoted text is cut to 110 characters first, and the whole line is then capped
            // at 150.
            string what = c.Kind switch
            {
                ChangeKind.Inserted => "„" + Cut(c.NewText) + "”",
                ChangeKind.Deleted => "„" + Cut(c.OldText) + "”",
                ChangeKind.Replaced => $"„{Cut(c.OldText)}” → „{Cut(c.NewText)}”",
                _ => L.T("different image, stamp or drawing in the marked area")
            };
            if (what.Length > 150)
                what = what[..147] + "…";
            g.DrawString(what, norm, XBrushes.Black, new XPoint(200, y));
            y += 16;
        }
        // Disposes the graphics of the last list page.
        g?.Dispose();

        // Texts longer than 110 characters become 107 characters plus an ellipsis.
        static string Cut(string t) => t.Length <= 110 ? t : t[..107] + "…";
    }

    #endregion
}
