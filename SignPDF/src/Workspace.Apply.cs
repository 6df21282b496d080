/*
 * Places slots on a document's pages and attaches dates read from those pages. A bulk run puts one
 * slot on each page that lacks it, a click adds one more copy where the user points, and a third
 * method works out fresh placements for a page. Pages are rendered at twice their visual width in
 * pixels. Custom-position slots go through FitCustom and the rest through SpaceFinder, each
 * avoiding rectangles already taken, and results pass through Checked. ApplyPageDatesAsync fills
 * in dates and reports missing or ambiguous ones as page issues.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;

namespace SignPDF;

internal sealed partial class Workspace
{
    // Put the current slot on every page that lacks it.
    public async Task<(int Pages, string? Error)> ApplyAllPagesAsync(PdfItem it, int k)
    {
        if (WhyCannotUse(it, k) is { } why) return (0, why);
        // A busy workspace or document gets a warning notice but no error text, so the caller sees
        // (0, null).
        if (Busy || it.Work is not null) { Say(L.T("Wait until the current work on the document finishes."), NoticeKind.Warning); return (0, null); }

        var todo = PagesWithout(it, k);
        if (todo.Count == 0)
        {
            Say(L.T("{0} is already on every page.", SlotName(it, k)), NoticeKind.Info);
            return (0, null);
        }

        // One entry is recorded for the whole run, before any page changes.
        Record(it, L.T("Apply to All Pages"));
        SetBusy(true);
        StartWork(it, L.T("Applying to all pages"), todo.Count);
        var applied = 0;
        var step = 0;
        string? error = null;

        var st = it.Slots[k];
        var size = StampsOf(it).SizePts(k);
        // MinScalePercent is clamped to 25..100 and turned into a fraction: 10 gives 0.25, and 150
        // gives 1.0.
        var min = Math.Clamp(st.MinScalePercent, 25, 100) / 100f;

        try
        {
            foreach (var pi in todo)
            {
                StepWork(it, step++);
                var page = it.Pages[pi];
                var pageSize = new SizeF(page.VisualWidth, page.VisualHeight);
                var existing = it.Places.TryGetValue(pi, out var list) ? list : [];
                // Pending placements are not obstacles; only settled rectangles on the page are
                // avoided.
                var avoid = existing.Where(p => !p.Pending).Select(p => p.Rect).ToList();

                // A page 612 wide is rendered as a bitmap 1224 pixels wide.
                using var bmp = await PdfRasterizer.RenderAsync(it.Path, pi, (int)(page.VisualWidth * 2f));

                var zones = it.Zones?.GetValueOrDefault(pi);
                var made = new List<Placement>();
                // Fitting runs on the thread pool, and each page is awaited before the next page
                // starts.
                var placed = st.Position == HPosition.Custom
                    ? await Task.Run(() => FitCustom(it, pi, k, bmp, avoid))
                    : await Task.Run(() => SpaceFinder.Find(bmp, pageSize, size, st.Position, min, avoid, zones));
                placed.Slot = k;
                made.Add(placed);

                var ev = Checked(made, bmp, pageSize);
                // Old issues for this page and slot are cleared before the dates are read again, so
                // a repeat run does not stack duplicates.
                it.Issues.RemoveAll(i => i.Page == pi && i.Slot == k);

                await ApplyPageDatesAsync(it, pi, ev, it.Issues);

                // The page's list is replaced by a new one holding the old placements followed by
                // the new ones, and each new one is marked Added.
                it.Places[pi] = [.. existing, .. ev.Select(p => p with { Added = true })];
                // Touch runs after every fifth applied page (5, 10, 15…), and the Touch after the
                // loop covers the rest.
                if (++applied % 5 == 0) Touch(it);
            }
        }
        catch (Exception ex)
        {
            error = Friendly(ex);
            Say(L.T("Error: ") + error, NoticeKind.Error);
        }
        finally
        {
            // Busy state and progress are released even when a page throws, so later calls are not
            // blocked.
            SetBusy(false);
            EndWork(it);
        }

        RefreshStatus(it);
        Touch(it);
        // A run stopped by an error reports it, with the pages stamped before it.
        if (error is not null) return (applied, error);
        var open = OpenIssues(it).Count;
        Say(L.T("{0} applied on {1}.", SlotName(it, k), L.Pages(applied)) + (open > 0 ? L.T(" {0} to review.", open) : ""), NoticeKind.Success);
        return (applied, null);
    }

    // Place one copy of the current slot where it was clicked.
    public async Task<(string? Error, int Copy)> PlaceSlotAtAsync(PdfItem it, int slot, int page, PointF pt)
    {
        // An out-of-range page or slot returns neither an error nor a copy (-1), so the caller has
        // nothing to report.
        if (page < 0 || page >= it.Pages.Count || slot < 0 || slot >= it.Slots.Count) return (null, -1);
        if (WhyCannotUse(it, slot) is { } why) return (why, -1);

        var pg = it.Pages[page];
        var size = StampsOf(it).SizePts(slot);
        var w = Math.Min(size.Width, pg.VisualWidth);
        // The width is capped to the page, and the height follows the same ratio and is then
        // capped: a 200×100 slot on a page 150 wide becomes 150×75. Math.Max guards against a zero
        // width.
        var h = Math.Min(size.Height * (w / Math.Max(1f, size.Width)), pg.VisualHeight);

        // The rectangle is centred on the click and then pushed back inside the page edges.
        var placed = new Placement(new RectangleF(
            Math.Clamp(pt.X - w / 2f, 0, pg.VisualWidth - w),
            Math.Clamp(pt.Y - h / 2f, 0, pg.VisualHeight - h), w, h), w / Math.Max(1f, size.Width), true, slot, 0f)
        { Added = true };

        var list = new List<Placement> { placed };
        var found = new List<PageIssue>();
        // Passing false makes ApplyPageDatesAsync skip every placement, so found stays empty and
        // the slot's own date is used unless the placement already has one.
        await ApplyPageDatesAsync(it, page, list, found, false);

        // Recording happens before Places, Issues or Manual change.
        Record(it, L.T("Apply {0}", SlotName(it, slot)));

        if (!it.Places.TryGetValue(page, out var all)) it.Places[page] = all = [];
        var mine = all.Where(p => p.Slot == slot).ToList();
        // The first copy of the slot on the page is 0, placed automatically or by hand; later ones
        // take the highest copy plus one, so gaps left by removed copies are not reused.
        var n = mine.Count == 0 ? 0 : mine.Max(p => p.Copy) + 1;
        all.Add(list[0] with { Copy = n, Date = list[0].Date ?? it.Slots[slot].Date });
        // Only the first copy replaces the page's date issues for the slot; later copies leave the
        // issues alone.
        if (n == 0)
        {
            it.Issues.RemoveAll(i => i.Page == page && i.Slot == slot && i.Kind is IssueKind.NoDate or IssueKind.ChooseDate);
            it.Issues.AddRange(found);
        }
        it.Manual.Add(page);
        RefreshStatus(it);
        Touch(it);
        return (null, n);
    }

    // The placements for one page: custom slots first, then the others around them.
    public async Task<List<Placement>> ComputePlacementsAsync(PdfItem it, int pi, IReadOnlyList<int>? only = null)
    {
        var page = it.Pages[pi];
        var made = new List<Placement>();
        // Null means every enabled slot; the list is copied so it can be filtered below.
        var set = (only ?? [.. EnabledSlots(it)]).ToList();

        // With no slots the page is never rendered.
        if (set.Count == 0) return made;

        using var bmp = await PdfRasterizer.RenderAsync(it.Path, pi, (int)(page.VisualWidth * 2f));
        var pageSize = new SizeF(page.VisualWidth, page.VisualHeight);

        foreach (var k in set.Where(k => it.Slots[k].Position == HPosition.Custom))
        {
            // Each custom slot avoids the settled rectangles of the slots placed before it, so
            // their order matters.
            var avoid = made.Where(p => !p.Pending).Select(p => p.Rect).ToList();
            made.Add(await Task.Run(() => FitCustom(it, pi, k, bmp, avoid)));
        }

        set = [.. set.Where(k => it.Slots[k].Position != HPosition.Custom)];
        // With only custom slots, their placements are checked and returned right away.
        if (set.Count == 0) return Checked(made, bmp, pageSize);

        foreach (var k in set)
        {
            var avoid = made.Where(p => !p.Pending).Select(p => p.Rect).ToList();
            var size = StampsOf(it).SizePts(k);
            var zones = it.Zones?.GetValueOrDefault(pi);
            var st = it.Slots[k];
            var pos = st.Position;
            var min = Math.Clamp(st.MinScalePercent, 25, 100) / 100f;
            var placed = await Task.Run(() => SpaceFinder.Find(bmp, pageSize, size, pos, min, avoid, zones));
            placed.Slot = k;
            made.Add(placed);
        }

        return Checked(made, bmp, pageSize);
    }

    // Give each placement the date read off its page: one date is taken as it is,
    // several are offered to choose from, none is flagged.
    private async Task ApplyPageDatesAsync(PdfItem it, int pi, List<Placement> list, List<PageIssue> issues, bool? fromPage = null)
    {
        for (var n = 0; n < list.Count; n++)
        {
            var k = list[n].Slot;
            if (k < 0 || k >= it.Slots.Count) continue;
            // A given fromPage overrides each slot's DateFromPage setting, and null defers to it.
            if (!(fromPage ?? it.Slots[k].DateFromPage)) continue;

            // Facts are fetched once for each placement that reads dates.
            var facts = await FactsAsync(it, pi);
            var dates = facts.DistinctDates();
            if (dates.Count == 1)
            {
                list[n] = list[n] with { Date = FormatDate(dates[0].Date) };
            }
            else if (dates.Count == 0)
            {
                issues.Add(new PageIssue { Page = pi, Slot = k, Kind = IssueKind.NoDate });
            }
            else
            {
                // If Recommend gives nothing, the first date is used, and the issue still lists
                // every date so the user can choose.
                var pick = DateFinder.Recommend(facts.Plain, dates) ?? dates[0];
                list[n] = list[n] with { Date = FormatDate(pick.Date) };
                issues.Add(new PageIssue { Page = pi, Slot = k, Kind = IssueKind.ChooseDate, Dates = dates });
            }
        }
    }
}
