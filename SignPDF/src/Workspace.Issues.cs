using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

namespace SignPDF;

internal sealed partial class Workspace : IDisposable
{
    // ---------- interactive stamp recognition ----------------------------

    // A click on a page. It removes the mark of an existing stamp under the click. Otherwise it
    // marks a new one: the frame of the stamp detected around the click, or only the click point
    // when none is detected. Returns "removed", "found", "star", or "" when nothing happened.
    public async Task<string> ToggleExistingAsync(PdfItem it, int page, int slot, PointF at)
    {
        if (page < 0 || page >= it.Pages.Count) return "";
        if (it.Existing.TryGetValue(page, out var marks))
        {
            // A detected frame is hit with 4pt of slack on each side; a mark without a frame is
            // hit within a 28pt square around its point.
            int i = marks.FindIndex(m => m.Found
                ? RectangleF.Inflate(m.Box, 4f, 4f).Contains(at)
                : Math.Abs(m.At.X - at.X) <= 14f && Math.Abs(m.At.Y - at.Y) <= 14f);
            if (i >= 0)
            {
                Record(it, L.T("Remove Existing Stamp"));
                marks.RemoveAt(i);
                // An empty list is dropped so a page key means the page has at least one mark.
                if (marks.Count == 0) it.Existing.Remove(page);
                RefreshStatus(it);
                Touch(it);
                return "removed";
            }
        }
        // A valid slot that doesn't allow marking existing stamps stops here; a slot out of range
        // (for example -1) still marks.
        if (slot >= 0 && slot < it.Slots.Count && !it.Slots[slot].MarkExisting) return "";
        var g = it.Pages[page];
        using var bmp = await PdfRasterizer.RenderAsync(it.Path, page, (int)(g.VisualWidth * 2f));
        // Points to pixels: the page is rendered at twice its visual width, so k is normally about
        // 2 and turns click points into bitmap pixels.
        float k = bmp.Width / g.VisualWidth;
        var box = await Task.Run(() => StampDetector.Find(bmp, k, at));
        if (box is { } b) StampEye.Learn(it.Path, page, b, InspectionStamps.Describe(bmp, k, b));
        Record(it, L.T("Mark Existing Stamp"));
        if (!it.Existing.TryGetValue(page, out marks)) it.Existing[page] = marks = new List<ExistingMark>();
        // A mark without a detected stamp keeps an empty frame, which is what makes it count as
        // not found.
        marks.Add(new ExistingMark(slot, box ?? RectangleF.Empty, at));
        RefreshStatus(it);
        Touch(it);
        Say(box is { } ?
            L.T("Page {0}: the existing stamp was marked.", page + 1) :
            L.T("Page {0}: the stamp couldn't be detected. The page was marked as stamped.", page + 1),
            NoticeKind.Success);
        return box is { } ? "found" : "star";
    }

    // Moves or resizes a mark's frame. A detected stamp's frame is kept at least 6pt and within
    // the page; a mark without a frame only moves its point, kept on the page.
    public void MoveExisting(PdfItem it, int page, int index, RectangleF r)
    {
        // The page bound is checked after the marks lookup but before indexing Pages, so a stale
        // page entry never throws.
        if (!it.Existing.TryGetValue(page, out var marks) || index < 0 || index >= marks.Count || page >= it.Pages.Count) return;
        var g = it.Pages[page];
        var m = marks[index];
        Record(it, m.Found ? L.T("Move Existing Stamp Frame") : L.T("Move Mark"));
        if (m.Found)
        {
            // The width and height are clamped before the position, so the position bounds page
            // size minus w and h are never negative.
            float w = Math.Clamp(r.Width, 6f, g.VisualWidth), h = Math.Clamp(r.Height, 6f, g.VisualHeight);
            r = new RectangleF(Math.Clamp(r.X, 0, g.VisualWidth - w), Math.Clamp(r.Y, 0, g.VisualHeight - h), w, h);
            marks[index] = m with { Box = r, At = new PointF(r.X + r.Width / 2f, r.Y + r.Height / 2f) };
        }
        else marks[index] = m with { At = new PointF(Math.Clamp(r.X, 0, g.VisualWidth), Math.Clamp(r.Y, 0, g.VisualHeight)) };
        Touch(it);
    }

    // Deletes a mark of an existing stamp.
    public void RemoveExisting(PdfItem it, int page, int index)
    {
        if (!it.Existing.TryGetValue(page, out var marks) || index < 0 || index >= marks.Count) return;
        Record(it, L.T("Remove Existing Stamp"));
        marks.RemoveAt(index);
        if (marks.Count == 0) it.Existing.Remove(page);
        RefreshStatus(it);
        Touch(it);
    }

    // Changes the size of the frame the mark is around, without touching its center.
    public void FrameExisting(PdfItem it, int page, int index, SizeF size)
    {
        if (!it.Existing.TryGetValue(page, out var marks) || index < 0 || index >= marks.Count) return;
        var m = marks[index];
        Record(it, L.T("Existing Stamp Frame"));
        // The center stays at At; the size isn't clamped here, so the frame may reach past the
        // page.
        marks[index] = m with { Box = new RectangleF(m.At.X - size.Width / 2f, m.At.Y - size.Height / 2f, size.Width, size.Height) };
        Touch(it);
    }

    // The date set for a slot, or "" for a slot out of range.
    private static string SlotDate(PdfItem it, int k) => k >= 0 && k < it.Slots.Count ? it.Slots[k].Date : "";

    // The pages whose first copy of a slot at a custom spot follows when it's moved on 'page'.
    private static void MoveImpact(PdfItem it, int page, int slot, Action<PdfItem, int> add)
    {
        // Nothing follows when the slot isn't at a custom spot, or when its stamp on this page
        // was added by hand.
        if (it.Slots[slot].Position != HPosition.Custom) return;
        // A hand-added first copy on this page means the move is local to it.
        if (it.Places.TryGetValue(page, out var dest)
            && dest.Any(x => x.Slot == slot && x.Copy == 0 && x.Added)) return;
        // Every other page that has its first copy.
        foreach (var (pg, list) in it.Places)
            if (pg != page && list.Any(x => x.Slot == slot && x.Copy == 0 && !x.Added)) add(it, pg);
    }

    // Which documents and pages a change would touch, asked before it's made. "move": the pages
    // that follow the slot's stamp moved on 'page'; "date": the pages of 'it' where a stamp of the
    // slot would take 'date'; "remove": every page the slot is on; any other kind changes the
    // slot itself, so analysis places again the own pages of every document that places it
    // automatically (listed even with no pages yet). Without a document, every open one is asked.
    public List<ImpactDoc> Impact(string kind, int slot, PdfItem? it, int page, int copy, string? date)
    {
        var result = new Dictionary<PdfItem, SortedSet<int>>();
        // SortedSet keeps each document's pages ascending and ignores duplicates.
        void Add(PdfItem doc, int p)
        {
            if (!result.TryGetValue(doc, out var a)) result[doc] = a = new SortedSet<int>();
            a.Add(p);
        }
        var docs = it != null ? new List<PdfItem> { it } : _items;
        switch (kind)
        {
            case "move":
                // Only the first copy carries the spot, as in MoveStamp.
                if (it != null && copy <= 0 && slot >= 0 && slot < it.Slots.Count) MoveImpact(it, page, slot, Add);
                break;
            case "date":
                // A placement with no date of its own falls back to the slot's date before comparing.
                if (it != null && date != null)
                    foreach (var (p, list) in it.Places)
                        if (list.Any(x => x.Slot == slot && (x.Date ?? SlotDate(it, slot)) != date)) Add(it, p);
                break;
            case "remove":
                foreach (var d in docs)
                    foreach (var (p, list) in d.Places)
                        if (list.Any(x => x.Slot == slot)) Add(d, p);
                break;
            default:
                // Analysis keeps only the stamps added by hand, so every page with another one changes.
                foreach (var d in docs.Where(d => d.AutoSlots.Contains(slot)))
                {
                    if (!result.ContainsKey(d)) result[d] = new SortedSet<int>();
                    foreach (var (p, list) in d.Places)
                        if (list.Any(x => !x.Added)) Add(d, p);
                }
                break;
        }
        return result.Select(kv => new ImpactDoc(kv.Key.Id, kv.Key.Name, kv.Value.ToList())).ToList();
    }

    // The open issues of a file: the unresolved ones, and every stamp that doesn't fit or is at
    // risk (on accepted pages only the stamps off the page), by page and slot.
    public static List<PageIssue> OpenIssues(PdfItem it)
    {
        // Issues on pages without placements are left out.
        var issues = it.Issues.Where(i => !i.Resolved && it.Places.ContainsKey(i.Page)).ToList();
        foreach (var (pg, list) in it.Places)
        {
            bool manual = it.Manual.Contains(pg);
            // On accepted pages only the off-page risk counts; elsewhere a downscaled stamp or any
            // risk is an issue.
            foreach (var p in list.Where(p => manual ? p.Risk == PlaceRisk.Outside : !p.Fits || p.Risk != PlaceRisk.None))
                issues.Add(new PageIssue { Page = pg, Slot = p.Slot, Kind = IssueKind.NoSpace });
        }
        // Sorting by page then slot keeps the issue list stable however the issues were gathered.
        return issues.OrderBy(i => i.Page).ThenBy(i => i.Slot).ToList();
    }

    public List<IssueRef> AllOpenIssues()
        => _items.SelectMany(it => OpenIssues(it).Select(i => new IssueRef(it, i))).ToList();

    // The issues of the current file, or of all files when none is current.
    private List<IssueRef> CurrentIssues() => Current is { } cur
        ? OpenIssues(cur).Select(i => new IssueRef(cur, i)).ToList()
        : AllOpenIssues();

    private static void RefreshStatus(PdfItem it)
    {
        // Files being processed or failed keep their status; only Ready and NeedsCheck are
        // switched here.
        if (it.Status == ItemStatus.Analyzing || it.Status == ItemStatus.Error) return;
        it.Status = OpenIssues(it).Any() ? ItemStatus.NeedsCheck : ItemStatus.Ready;
    }

    public static Placement PlacementOf(IssueRef r)
        => r.Item.Places.TryGetValue(r.Issue.Page, out var list)
            ? list.FirstOrDefault(p => p.Slot == r.Issue.Slot) : default;

    // A stamp that was only downscaled: it isn't pending and not on a dark background.
    public static bool IsSmallOnly(IssueRef r)
    {
        var p = PlacementOf(r);
        return !p.Fits && !p.Pending && !p.Dark;
    }

    public static FoundDate? Recommended(IssueRef r)
        => r.Item.Facts.TryGetValue(r.Issue.Page, out var f)
            ? DateFinder.Recommend(f.Plain, r.Issue.Dates) : r.Issue.Dates.FirstOrDefault();

    // Changes the date of a slot's stamp on one page or on all pages.
    public void SetStampDate(PdfItem it, int page, int slot, string date, bool allPages = false, int copy = 0)
    {
        Record(it, L.T("Change Date"));
        if (slot >= 0 && slot < it.Slots.Count)
        {
            var hist = it.Slots[slot].LastDates;
            // The date moves to the front of the slot's history, which keeps at most three
            // distinct entries.
            hist.Remove(date);
            hist.Insert(0, date);
            if (hist.Count > MaxLastDates) hist.RemoveRange(MaxLastDates, hist.Count - MaxLastDates);
            QueueSave();
        }
        // On one page the change hits only the given copy; on all pages every copy changes.
        foreach (int q in allPages ? it.Places.Keys.ToList() : new List<int> { page })
            if (it.Places.TryGetValue(q, out var list))
            {
                for (int n = 0; n < list.Count; n++)
                {
                    var p = list[n];
                    if (p.Slot != slot || (!allPages && p.Copy != copy)) continue;
                    list[n] = p with { Date = date };
                }
                // Date issues are resolved only for pages that have placements.
                foreach (var issue in it.Issues.Where(i => i.Page == q && i.Slot == slot && i.Kind is IssueKind.NoDate or IssueKind.ChooseDate))
                    issue.Resolved = true;
            }
        RefreshStatus(it);
        Touch(it);
        Say(allPages ? L.T("Date {0} applied to all pages: {1}.", date, SlotName(it, slot))
                     : L.T("{0}, page {1}: {2}.", SlotName(it, slot), page + 1, date), NoticeKind.Success);
    }

    // Accepts the stamps of a page where they are.
    public void KeepAsIs(PdfItem it, int page)
    {
        Record(it, L.T("Accept Position"));
        // Accepting a page also silences later size and risk issues there, since OpenIssues then
        // only checks off-page stamps.
        it.Manual.Add(page);
        if (it.Places.TryGetValue(page, out var list))
        {
            for (int k = 0; k < list.Count; k++)
            {
                var p = list[k];
                if (p.Risk != PlaceRisk.None) list[k] = p with { Risk = PlaceRisk.None };
            }
        }
        RefreshStatus(it);
        Touch(it);
    }

    // Accepts downscaling wherever the size is the only problem.
    public int AcceptAllSmall()
    {
        int n = 0;
        var small = CurrentIssues().Where(i => i.Issue.Kind == IssueKind.NoSpace && IsSmallOnly(i)).ToList();
        // One undo step is recorded per file before any change, so undo restores every affected
        // file at once.
        foreach (var it in small.Select(r => r.Item).Distinct())
            Record(it, L.T("Accept Downscaling"));
        foreach (var r in small)
        {
            // A page with several small stamps is counted once per issue, so n counts issues, not
            // distinct pages.
            r.Item.Manual.Add(r.Issue.Page);
            n++;
        }
        foreach (var it in _items) { RefreshStatus(it); Touch(it); }
        Say(L.T("Downscaling accepted on {0}.", L.Pages(n)), NoticeKind.Success);
        return n;
    }

    // Gives every open date issue of one kind its date: the recommended one where the page has
    // several dates, the slot's own date where it has none.
    public int ResolveAllDates(IssueKind kind)
    {
        int n = 0;
        var rs = CurrentIssues().Where(i => i.Issue.Kind == kind).ToList();
        foreach (var it in rs.Select(r => r.Item).Distinct())
            Record(it, kind == IssueKind.ChooseDate ? L.T("Recommended Date") : L.T("Stamp Date"));
        foreach (var r in rs)
        {
            // Null means no date is available; such issues stay open and aren't counted.
            string? date = kind == IssueKind.ChooseDate
                ? (Recommended(r) is { } d ? FormatDate(d.Date) : null)
                : (r.Issue.Slot < r.Item.Slots.Count ? r.Item.Slots[r.Issue.Slot].Date : null);
            if (date == null) continue;
            if (r.Item.Places.TryGetValue(r.Issue.Page, out var list))
            {
                // Only the first copy of the slot gets the date.
                int i = list.FindIndex(p => p.Slot == r.Issue.Slot && p.Copy == 0);
                if (i >= 0) list[i] = list[i] with { Date = date };
            }
            r.Issue.Resolved = true;
            n++;
        }
        foreach (var it in _items) { RefreshStatus(it); Touch(it); }
        Say(L.T("Date applied on {0}.", L.Pages(n)), NoticeKind.Success);
        return n;
    }

    // The text for an issue: full, or short for a list column.
    public string IssueText(IssueRef r, bool shortText)
    {
        string name = SlotName(r.Item, r.Issue.Slot);
        var p = PlacementOf(r);
        return r.Issue.Kind switch
        {
            IssueKind.ChooseDate => shortText ? L.T("{0} dates found", r.Issue.Dates.Count)
                : L.T("The page contains {0} dates. Select the date for \"{1}\".", r.Issue.Dates.Count, name),
            IssueKind.NoDate => shortText ? L.T("No date found")
                : L.T("The page doesn't contain a date. Select the date for \"{0}\".", name),
            // A pending stamp has no place yet, so it isn't called downscaled.
            _ => p.Pending ? (shortText ? L.T("Not enough space") : L.T("There's no empty space for \"{0}\". Click the page to place it.", name))
                : p.Dark ? (shortText ? L.T("Dark background") : L.T("\"{0}\" is on a dark background and may be hard to read.", name))
                : p.Risk == PlaceRisk.Outside ? (shortText ? L.T("Off the page") : L.T("\"{0}\" is partly off the page and won't be fully visible. Drag the stamp onto the page.", name))
                : p.Risk == PlaceRisk.OnImage ? (shortText ? L.T("Over an image") : L.T("\"{0}\" is over an image or a busy background and may be hard to read.", name))
                : p.Risk == PlaceRisk.Covers ? (shortText ? L.T("Covers content") : L.T("\"{0}\" covers text or lines on the page. Drag the stamp to an empty area.", name))
                : (shortText ? L.T("Downscaled to {0}%", Math.Round(p.Scale * 100)) : L.T("\"{0}\" was downscaled so it doesn't cover the page content.", name)),
        };
    }

    // Checks whether each placed stamp sits over content; pending, unfitting and dark ones
    // are left as they are.
    private static List<Placement> Checked(List<Placement> list, Bitmap bmp, SizeF page)
    {
        for (int i = 0; i < list.Count; i++)
        {
            var p = list[i];
            // Unfitting and dark stamps keep the risk they already have.
            if (!p.Pending && p.Fits && !p.Dark)
                list[i] = p with { Risk = PlacementCheck.Inspect(bmp, page, list[i].Rect) };
        }
        return list;
    }

    // The stamp of a slot at the spot the user configured: full size, shrunk only to fit the
    // page, and kept within it.
    private Placement CustomPlacement(PdfItem it, PageGeom g, int k)
    {
        var s = StampsOf(it).SizePts(k);
        var slot = it.Slots[k];
        // The height follows the width's ratio, then is capped on its own; a 300 by 100 stamp on a
        // 200pt wide page becomes 200 by about 66.7.
        float w = Math.Min(s.Width, g.VisualWidth), h = Math.Min(s.Height * (w / s.Width), g.VisualHeight);
        // The clamp upper bound is never negative because w was already limited to the page width.
        float x = Math.Clamp(slot.CustomPosX * g.VisualWidth - w / 2f, 0, g.VisualWidth - w);
        float y = Math.Clamp(slot.CustomPosY * g.VisualHeight - h / 2f, 0, g.VisualHeight - h);
        return new Placement(new RectangleF(x, y, w, h), 1f, true, k, 0f);
    }

    // The stamp at the spot the user chose, moved to the nearest free space; failing that,
    // placed by the finder as usual.
    private Placement FitCustom(PdfItem it, int pi, int k, Bitmap bmp, IReadOnlyList<RectangleF> avoid)
    {
        var g = it.Pages[pi];
        var page = new SizeF(g.VisualWidth, g.VisualHeight);
        var want = CustomPlacement(it, g, k);
        if (SpaceFinder.FindNear(bmp, page, want.Rect, avoid) is { } r)
            return want with { Rect = r.Item1, Scale = r.Item2 };
        // The minimum scale setting is held to 25 to 100 percent before use as a fraction.
        float floor = Math.Clamp(it.Slots[k].MinScalePercent, 25, 100) / 100f;
        var p = SpaceFinder.Find(bmp, page, StampsOf(it).SizePts(k), HPosition.Right, floor, avoid, it.Zones?.GetValueOrDefault(pi));
        // The finder's placement has no slot, so it's set here.
        p.Slot = k;
        return p;
    }

    // Move, resize or rotate a stamp on the page.
    public void MoveStamp(PdfItem it, int page, int slot, RectangleF r, float angle, int copy = 0, bool spread = true)
    {
        if (!it.Places.TryGetValue(page, out var list)) return;
        int index = list.FindIndex(p => p.Slot == slot && p.Copy == copy);
        // The page bound is checked only after the lookup, before indexing Pages.
        if (index < 0 || page >= it.Pages.Count) return;
        var g = it.Pages[page];
        var prev = list[index];
        // A rotation above 0.1 degrees wins over a resize above 0.5pt, which wins over a plain
        // move, for the undo label.
        Record(it, Math.Abs(prev.Angle - angle) > .1f ? L.T("Rotate Stamp")
            : Math.Abs(prev.Rect.Width - r.Width) > .5f ? L.T("Resize Stamp") : L.T("Move Stamp"));
        // A stamp is kept at least 8pt on each side and no bigger than the page.
        float w = Math.Clamp(r.Width, 8, g.VisualWidth), h = Math.Clamp(r.Height, 8, g.VisualHeight);
        r = new RectangleF(Math.Clamp(r.X, 0, g.VisualWidth - w), Math.Clamp(r.Y, 0, g.VisualHeight - h), w, h);
        var orig = StampsOf(it).SizePts(slot);
        list[index] = prev with
        {
            Rect = r,
            Angle = angle,
            Fits = true,
            Dark = false,
            Pending = false,
            Moved = true,
            Scale = orig.Width > 0 ? r.Width / orig.Width : 1f
        };
        // A stamp moved by hand is only checked against the page edges.
        list[index] = list[index] with { Risk = PlacementCheck.Outside(new(g.VisualWidth, g.VisualHeight), r, angle) };
        // A moved page counts as accepted, so only off-page risk is reported for it afterwards.
        it.Manual.Add(page);
        RefreshStatus(it);
        // Moving the first copy of a stamp at a custom spot moves the spot itself: it's saved
        // with the settings and the other pages follow.
        if (copy <= 0 && spread && !prev.Added && slot < it.Slots.Count && it.Slots[slot].Position == HPosition.Custom)
        {
            // The spot is stored as the stamp's center in page fractions; a 100pt wide stamp at x
            // 200 on a 600pt page gives (200 + 50) / 600, about 0.417, so it lands at the same
            // relative place on pages of other sizes.
            it.Slots[slot].CustomPosX = (r.X + r.Width / 2f) / g.VisualWidth;
            it.Slots[slot].CustomPosY = (r.Y + r.Height / 2f) / g.VisualHeight;
            QueueSave();
            SaveCustomPositionAsync(it, page, slot);
        }
        Touch(it);
    }
}
