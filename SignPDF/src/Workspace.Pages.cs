/*
 * Handles page-level work on a loaded PDF: moving, resizing and removing stamp placements,
 * deciding which stamp slots apply to a page, and running background analysis of its pages. Edits
 * look up a placement by page, slot and copy in it.Places, call Record with a named action, change
 * the entry, then call RefreshStatus and Touch. Analysis runs in stages: ReadZonesAsync extracts
 * text to build zones and page kinds and flags weak pages for OCR, then ReadScannedKindsAsync
 * fingerprints pages, looks for inspection stamps and OCRs the flagged pages. Results are kept on
 * the PdfItem (Zones, Kinds, KindsOcr, Sight, Facts, LogoHits), so later calls reuse them instead
 * of reading the file again.
 */
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace SignPDF;

sealed partial class Workspace : IDisposable
{
    /// <summary>
    /// Only the first copy (Copy 0) is moved. Its size is capped to the page, and it is centred on
    /// pt. For example, a 200×100 stamp on a page 150 wide becomes 150×100, with its left edge at
    /// pt.X − 75.
    /// </summary>
    public void PlaceAt(PdfItem it, int page, int slot, PointF pt)
    {
        if (!it.Places.TryGetValue(page, out var list)) return;
        int k = list.FindIndex(p => p.Slot == slot && p.Copy == 0);
        if (k < 0) return;
        var g = it.Pages[page];
        var sz = list[k].Rect;
        float w = Math.Min(sz.Width, g.VisualWidth), h = Math.Min(sz.Height, g.VisualHeight);
        MoveStamp(it, page, slot, new RectangleF(pt.X - w / 2f, pt.Y - h / 2f, w, h), list[k].Angle);
    }

    /// <summary>
    /// Resets the stamp to its slot's size in points while keeping the same centre, then clamps it
    /// inside the page. The scale goes back to 1.
    /// </summary>
    public void NormalSize(PdfItem it, int page, int slot, int copy = 0)
    {
        if (!it.Places.TryGetValue(page, out var list)) return;
        int k = list.FindIndex(p => p.Slot == slot && p.Copy == copy);
        if (k < 0) return;
        Record(it, L.T("Original Size"));
        var g = it.Pages[page]; var S = StampsOf(it).SizePts(slot);
        var r = list[k].Rect;
        float w = Math.Min(S.Width, g.VisualWidth), h = Math.Min(S.Height, g.VisualHeight);
        // With a page 600 wide, w = 100 and a centre at 580, x would be 530, so it is clamped to
        // 500 to keep the stamp on the page.
        float x = Math.Clamp(r.X + r.Width / 2f - w / 2f, 0, g.VisualWidth - w);
        float y = Math.Clamp(r.Y + r.Height / 2f - h / 2f, 0, g.VisualHeight - h);
        var R = new RectangleF(x, y, w, h);
        // The risk flag is recomputed from the new rectangle and the existing angle, because
        // resizing can bring a rotated stamp back within the page or push it out.
        list[k] = list[k] with { Rect = R, Scale = 1f, Risk = PlacementCheck.Outside(new(g.VisualWidth, g.VisualHeight), R, list[k].Angle) };
        // Adding the page to Manual marks it as edited by hand.
        it.Manual.Add(page); RefreshStatus(it); Touch(it);
    }

    /// <summary>
    /// RemoveAll drops every entry that matches both slot and copy, including duplicates. If the
    /// page is left with no placements, it also leaves Places and Manual.
    /// </summary>
    public void RemoveFromPage(PdfItem it, int page, int slot, int copy = 0)
    {
        if (!it.Places.TryGetValue(page, out var list)) return;
        Record(it, L.T("Remove Stamp"));
        list.RemoveAll(p => p.Slot == slot && p.Copy == copy);
        if (list.Count == 0) { it.Places.Remove(page); it.Manual.Remove(page); }
        // Issues are keyed by page and slot only, so they are cleared only when the main copy
        // goes.
        if (copy == 0) it.Issues.RemoveAll(i => i.Page == page && i.Slot == slot);
        // Page numbers are zero-based inside the code, so one is added for the message.
        RefreshStatus(it); Touch(it); Say(L.T("{0} removed from page {1}.", SlotName(it, slot), page + 1));
    }

    /// <summary>
    /// Lists the pages still free: not saved, with no existing stamp marks, and with no placements
    /// or only an empty list.
    /// </summary>
    public static List<int> RestPages(PdfItem it) => Enumerable.Range(0, it.Pages.Count).Where(p => !it.SavedPages.Contains(p) && !HasExisting(it, p) && (!it.Places.TryGetValue(p, out var l) || l.Count == 0)).ToList();

    /// Nulls when the stamp may be turned on; otherwise why not, full sentence.
    public string? WhyCannotUse(PdfItem it, int slot) => slot < 0 || slot >= it.Slots.Count
        ? L.T("The stamp doesn't exist.") : Shared(it, slot) ? null : PlanLimits.WhyCannotEnable(it.Slots[slot], OwnSlotsOn(it));

    /// <summary>
    /// Collects the slots that are in use, either through placements or through AutoSlots.
    /// Out-of-range indexes and shared slots are dropped, and Distinct counts each slot once for
    /// PlanLimits.
    /// </summary>
    IEnumerable<StampSlot> OwnSlotsOn(PdfItem it) =>
        it.Places.Values.SelectMany(l => l).Select(p => p.Slot).Concat(it.AutoSlots)
            .Where(k => k >= 0 && k < it.Slots.Count && !Shared(it, k)).Distinct().Select(k => it.Slots[k]);

    /// <summary>
    /// The ??= makes concurrent callers await the same ReadZonesAsync run instead of starting a
    /// second one. Once both Zones and Kinds exist, the method returns at once.
    /// </summary>
    Task EnsureZonesAsync(PdfItem it) => it.Zones != null && it.Kinds != null ? Task.CompletedTask : it.ZonesTask ??= ReadZonesAsync(it);

    async Task ReadZonesAsync(PdfItem it)
    {
        // The page list is copied before the background thread starts, so that thread does not
        // read it.Pages.
        var pages = it.Pages.ToList();
        var (zones, read) = await Task.Run(() =>
        {
            var rows = new List<(List<PageLayout.Line> Lines, PageGeom Page)>();
            for (int pi = 0; pi < pages.Count; pi++)
            {
                // ExtractText may yield nothing for a page. That page then gets an empty line list
                // and is later flagged for OCR.
                var t = PdfRasterizer.ExtractText(it.Path, pi);
                rows.Add((t is { } e ? PageLayout.Lines(e.Text, e.Boxes) : new List<PageLayout.Line>(), pages[pi]));
            }
            // The edge lines are computed over all pages first, and the same result is passed to
            // every page's Zones call.
            var edges = PageLayout.RepeatingEdgeLines(rows);
            var z = new Dictionary<int, PageZones>();
            for (int i = 0; i < rows.Count; i++) z[i] = PageLayout.Zones(rows[i].Lines, rows[i].Page, edges);
            var kinds = PageGroups.Kinds(rows);
            var ocr = new HashSet<int>();
            for (int i = 0; i < rows.Count; i++)
            {
                string txt = string.Concat(rows[i].Lines.Select(l => l.Raw + " "));
                // A page counts as readable with at least 20 letters in text that does not look
                // encoded.
                bool readable = txt.Count(char.IsLetter) >= 20 && !PageReader.LooksEncoded(txt);
                if (readable && (kinds[i].Title.Length > 0 || kinds[i].Of.HasValue)) continue;   // real text, guessed well: no OCR
                ocr.Add(i);
            }
            return (z, (kinds, ocr));
        });
        // Zones that are already set are kept, while Kinds and KindsOcr are always replaced.
        // Clearing ZonesTask lets a later EnsureZonesAsync start a fresh read if Kinds is ever
        // missing again.
        it.Zones ??= zones;
        it.Kinds = read.kinds;
        it.KindsOcr = read.ocr;
        it.ZonesTask = null;
    }


    /// Every page's group, for the report and for Stamp by Type, and how many pages are still being read.
    public async Task<(List<PageGroup> Grouped, List<PageGroup> ByType, int Pending)> GroupsAsync(PdfItem it)
    {
        // An empty document returns empty groups without starting any reading.
        if (it.Pages.Count == 0) return (new(), new(), 0);
        if (it.Kinds == null) await EnsureZonesAsync(it);
        StartSight(it);
        var kinds = it.Kinds!;
        // Pending adds the OCR pages still queued and the pages without fingerprints. Pages
        // lacking an inspection scan count only when the inspection model loaded, since otherwise
        // they would never be done.
        int pending = (it.KindsOcr?.Count ?? 0) + it.Sight.Missing + (StampEye.Model != null ? it.Sight.InspectMissing : 0);
        return (PageGroups.Reports(kinds), PageGroups.Types(kinds, it.Sight.Fingers), pending);
    }

    /// Starts reading any page that does not yet have its pixels' fingerprints, and returns at once.
    void StartSight(PdfItem it)
    {
        // While KindsTask is set, a second call does not start another run.
        if (it.Pages.Count == 0 || it.KindsTask != null) return;
        it.Sight ??= new(it.Pages.Count);
        it.KindsTask = ReadScannedKindsAsync(it);
    }

    /// Fingerprints every page not yet seen, looks for inspection stamps, then reads the pages
    /// marked for OCR in batches of four.
    async Task ReadScannedKindsAsync(PdfItem it)
    {
        if (it.Kinds == null) await EnsureZonesAsync(it);
        var todo = it.KindsOcr ?? new HashSet<int>();
        var kinds = it.Kinds!;
        var sight = it.Sight!;
        var order = todo.Order().ToList();
        // The first progress total covers both phases, and it is restarted for the OCR phase
        // further down.
        StartWork(it, L.T("Analyzing pages"), sight.Missing + order.Count);
        try
        {
            // The cheap first: every page's fingerprint, with no OCR.
            int done = 0;
            for (int pi = 0; pi < it.Pages.Count; pi++)
            {
                if (sight.Fingers[pi] != null) continue;
                // The check is repeated on each page so a closed document stops the loop partway.
                if (!_items.Contains(it)) return;   // the document was closed
                int page = pi;
                try
                {
                    sight.Structures[page] = await Task.Run(() => PageSight.Structure(it.Path, page));
                    sight.Fingers[page] = await PageSight.FingerprintAsync(it.Path, page);
                }
                catch { sight.Fingers[page] = new float[48]; }   // unreadable: an empty fingerprint
                // Progress is reported every 20 fingerprinted pages.
                if (++done % 20 == 0) StepWork(it, done);
            }
            await FindInspectionStampsAsync(it);
            StartWork(it, L.T("Reading scanned pages"), order.Count);
            done = 0;
            foreach (var batch in order.Chunk(4))
            {
                if (!_items.Contains(it)) return;
                var results = await Task.WhenAll(batch.Select(async p =>
                {
                    try
                    {
                        // Facts already read, for example through FactsAsync, are reused instead
                        // of reading the page again.
                        var cached = it.Facts.TryGetValue(p, out var known) ? known : await PageReader.ReadAsync(it.Path, p, it.Pages[p]);
                        return (page: p, facts: cached);
                    }
                    catch { return (page: p, facts: (PageFacts?)null); }
                }));
                foreach (var (p, facts) in results)
                {
                    // A failed read still leaves the queue, so pending can reach zero. The earlier
                    // text-based kind stays in place.
                    if (facts == null) { todo.Remove(p); continue; }
                    it.Facts[p] = facts;
                    var k = PageGroups.Kind(PageLayout.Lines(facts.Text, facts.Boxes), it.Pages[p]);
                    if (k.Title.Length > 0 || k.Of is not null) kinds[p] = k;   // only a reading that found something replaces the guess
                    todo.Remove(p);
                }
                done += batch.Length;
                StepWork(it, done);
            }
        }
        catch (Exception ex) { todo.Clear(); Say(L.T("The pages couldn't be analyzed: ") + Friendly(ex), NoticeKind.Warning); File.WriteAllText(Path.Combine(Path.GetTempPath(), "signpdf-grupare.txt"), ex.ToString()); }
        finally { it.Work = null; Touch(it); }
    }

    /// Runs the layout model over every page that has no blocks yet, for AI Eye.
    /// When the model is absent, nothing is done.
    async Task ReadLayoutAsync(PdfItem it)
    {
        // The model is fetched on the thread pool. If it is null, the method returns before any
        // progress is started.
        var model = await Task.Run(() => LayoutModel.Shared);
        var sight = it.Sight;
        if (model == null || sight == null || sight.LayoutMissing == 0) return;
        StartWork(it, L.T("AI Eye is analyzing the pages"), sight.LayoutMissing);
        try
        {
            int done = 0;
            for (int pi = 0; pi < it.Pages.Count; pi++)
            {
                if (sight.Blocks[pi] != null) continue;
                if (!_items.Contains(it)) return;
                var g = it.Pages[pi];
                try
                {
                    using var bmp = await PdfRasterizer.RenderAsync(it.Path, pi, model.RenderWidth);
                    // The model gets the page size in page units alongside the bitmap, which is
                    // rendered at the model's own width.
                    sight.Blocks[pi] = await Task.Run(() => model.Run(bmp, new SizeF(g.VisualWidth, g.VisualHeight)));
                }
                catch { sight.Blocks[pi] = new(); }   // unreadable: no mark, not an error
                StepWork(it, ++done);
                // The display is refreshed every 25 pages, while progress steps after each page.
                if (done % 25 == 0) Touch(it);
            }
        }
        finally { it.Work = null; Touch(it); }
    }

    /// Renders each page not yet looked at and finds the inspection stamps on it.
    async Task FindInspectionStampsAsync(PdfItem it)
    {
        var sight = it.Sight;
        var model = await Task.Run(() => StampEye.Model);
        if (model is null || sight is null || sight.InspectMissing == 0) return;
        // What the owner marked is taught first, so the scan below can use it.
        await LearnMarksAsync(it);
        var lib = StampEye.Library;
        StartWork(it, L.T("Looking for inspection stamps"), sight.InspectMissing);
        int done = 0;
        for (int pi = 0; pi < it.Pages.Count; pi++)
        {
            if (sight.Inspect[pi] != null) continue;
            if (!_items.Contains(it)) return;   // the document was closed
            var g = it.Pages[pi]; int page = pi;
            try
            {
                // Pages are rendered at twice their visual width in pixels.
                using var bmp = await PdfRasterizer.RenderAsync(it.Path, page, (int)(g.VisualWidth * 2));
                sight.Inspect[page] = await Task.Run(() => InspectionStamps.Find(bmp, lib, model));
            }
            catch { sight.Inspect[page] = new(); }   // unreadable page: no mark, not an error
            if (++done % 10 == 0) { StepWork(it, done); Touch(it); }
        }
    }

    /// Teaches the eye every stamp the owner marked as found that it does not know yet.
    async Task LearnMarksAsync(PdfItem it)
    {
        foreach (var (pi, marks) in it.Existing.ToList())
        foreach (var m in marks.Where(m => m.Found))
        {
            // Marks on pages beyond the document, and stamps the eye already knows for this file
            // and page, are skipped.
            if (pi >= it.Pages.Count || StampEye.Knows(it.Path, pi, m.Box)) continue;
            var g = it.Pages[pi];
            try
            {
                using var bmp = await PdfRasterizer.RenderAsync(it.Path, pi, (int)(g.VisualWidth * 2));
                // bmp.Width / VisualWidth is the number of pixels per page unit. At a render width
                // of twice the visual width it is 2, which maps the mark's box onto the bitmap.
                StampEye.Learn(it.Path, pi, m.Box, InspectionStamps.Describe(bmp, bmp.Width / g.VisualWidth, m.Box));
            }
            catch { }   // unreadable page: no teaching, not an error
        }
    }

    /// What the eye found on pages the user has not marked: the best find per page, when it is sure enough.
    public static List<(int Page, RectangleF Box)> SuggestedStamps(PdfItem it)
    {
        var found = new List<(int Page, RectangleF Box)>();
        var marks = it.Sight?.Inspect;
        if (marks == null) return found;
        for (int pi = 0; pi < marks.Length; pi++)
        {
            var p = marks[pi];
            if (p == null || p.Count == 0 || it.Existing.ContainsKey(pi)) continue;
            // Only the highest-scoring find counts, and only when its score is at least 0.85.
            // Pages the user already marked are never suggested.
            var best = p.MaxBy(x => x.Score);
            if (best.Score >= 0.85f) found.Add((pi, best.Box));
        }
        return found;
    }

    /// Marks every suggested stamp as existing. Returns how many were marked.
    public int AcceptSuggestedSeals(PdfItem it)
    {
        var suggested = SuggestedStamps(it);
        if (suggested.Count == 0) return 0;
        Record(it, L.T("Mark Found Stamps"));
        foreach (var (pi, box) in suggested)
        {
            if (!it.Existing.TryGetValue(pi, out var marks)) it.Existing[pi] = marks = new List<ExistingMark>();
            // Each mark is added with -1 as its first value and the box centre as its point, for
            // example (10,20,40,30) gives (30,35).
            marks.Add(new ExistingMark(-1, box, new PointF(box.X + box.Width / 2f, box.Y + box.Height / 2f)));
        }
        RefreshStatus(it); Touch(it);
        Say(suggested.Count == 1 ? L.T("One found stamp was marked as existing.") : L.T("{0} found stamps were marked as existing.", suggested.Count), NoticeKind.Success);
        return suggested.Count;
    }

    public async Task<PageFacts> FactsAsync(PdfItem it, int pi)
    {
        // Facts are read once per page and then cached in it.Facts, which slot rules and date
        // lookups share.
        if (it.Facts.TryGetValue(pi, out var v)) return v;
        v = await PageReader.ReadAsync(it.Path, pi, it.Pages[pi]);
        it.Facts[pi] = v;
        return v;
    }

    async Task<bool> SlotWantsPageAsync(PdfItem it, int pi, int k)
    {
        var r = it.Slots[k].Rule;
        var g = it.Pages[pi];
        // Square pages count as portrait, because the portrait test is ≥ and the landscape test is
        // strict. A Text rule with a blank text never matches.
        return r.Kind switch {
            RuleKind.Portrait => g.VisualHeight >= g.VisualWidth,
            RuleKind.Landscape => g.VisualWidth > g.VisualHeight,
            RuleKind.Pages => PageRanges.Parse(r.Pages, it.Pages.Count).Contains(pi),
            RuleKind.Text => !string.IsNullOrWhiteSpace(r.Text) && (await FactsAsync(it, pi)).Contains(r.Text),
            RuleKind.HasDate => (await FactsAsync(it, pi)).Dates.Count > 0,
            RuleKind.Logo => !string.IsNullOrEmpty(r.LogoPath) && await LogoOnPageAsync(it, pi, r.LogoPath) is not null,
            _ => true,
        };
    }

    async Task<RectangleF?> LogoOnPageAsync(PdfItem it, int pi, string logoPath)
    {
        // Results are cached even when no logo is found, so misses are not searched for again.
        if (it.LogoHits.TryGetValue((pi, logoPath), out var hit)) return hit;
        var tpl = await TemplateAsync(logoPath);
        if (tpl is null) return null;
        var g = it.Pages[pi];
        var prep = await PreparedAsync(it.Path, IndexDir(it.Path), pi);
        // When no prepared grayscale image is available the result is null, which is also cached.
        var result = prep is (var gray, var w, var h)
            ? await Task.Run(() => LogoFinder.Find(gray, w, h, new(g.VisualWidth, g.VisualHeight), tpl))
            : null;
        it.LogoHits[(pi, logoPath)] = result;
        return result;
    }

    async Task<List<int>> SlotsForPageAsync(PdfItem it, int pi)
    {
        var result = new List<int>();
        foreach (int k in EnabledSlots(it))
            if (await SlotWantsPageAsync(it, pi, k) && (!it.Slots[k].Alone || result.Count == 0)) result.Add(k);
        return result;
    }

    public async Task<(List<FoundDate>, FoundDate)> PageDatesAsync(PdfItem it, int page)
    {
        var facts = await FactsAsync(it, page);
        var dates = facts.Dates.ToList();
        // Returns every date on the page together with the one DateFinder recommends from the
        // plain text.
        return (dates, DateFinder.Recommend(facts.Plain, dates));
    }

    static string IndexDir(string path)
    {
        var f = new FileInfo(path);
        // The key joins the lower-cased full path, the file length and the write time, using zeros
        // for a missing file. Changing the file therefore changes its folder, which is named from
        // the first 24 hex digits of the SHA-256 hash.
        string key = $"{f.FullName.ToLowerInvariant()}|{(f.Exists ? f.Length : 0L)}|{(f.Exists ? f.LastWriteTimeUtc.Ticks : 0L)}";
        return Path.Combine(IndexRoot, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 24));
    }

    public static List<int> SearchPages(PdfItem it, string pages)
    {
        int n = it.Pages.Count;
        if (string.IsNullOrWhiteSpace(pages) || pages.Trim().Equals("all", StringComparison.OrdinalIgnoreCase))
            return Enumerable.Range(0, n).ToList();
        // A blank value or "all" selects every page. Otherwise, indexes outside the document are
        // dropped, and the rest are deduplicated and sorted.
        return PageRanges.Parse(pages, n).Where(p => p >= 0 && p < n).Distinct().OrderBy(p => p).ToList();
    }
}
