namespace SignPDF;

sealed partial class Workspace : IDisposable
{
    /// <summary>Re-detect an existing stamp's rectangle from the page raster.</summary>
    public async Task<string> DetectExistingAsync(PdfItem it, int page, int index)
    {
        if (!it.Existing.TryGetValue(page, out var marks) || index < 0 || index >= marks.Count) return "";
        var em = marks[index]; var p = it.Pages[page];
        using var bmp = await PdfRasterizer.RenderAsync(it.Path, page, (int)(p.VisualWidth * 2));
        // Detection runs off the UI thread on a raster rendered at twice the page's visual width.
        var box = await Task.Run(() => StampDetector.Find(bmp, bmp.Width / p.VisualWidth, em.At));
        if (box is null) { Say(L.T("Page {0}: the stamp couldn't be detected. Move the mark onto the stamp or use Manual frame.", page + 1), NoticeKind.Warning); return "star"; }
        // The await above can let the marks list change, so the mark is looked up again by value
        // before writing; a mark gone or changed returns "" and records nothing.
        if (!it.Existing.TryGetValue(page, out marks) || (index = marks.IndexOf(em)) < 0) return "";
        Record(it, L.T("Frame Existing Stamp"));
        // The mark is copied out by value, so the new box only sticks once it is written back into
        // the list. Its point moves to the centre of the new box.
        em.Box = box.Value; em.At = new PointF(em.Box.X + em.Box.Width / 2f, em.Box.Y + em.Box.Height / 2f); marks[index] = em;
        Touch(it); return "found";
    }

    /// <summary>Replicates the first stamp of a page onto all the others (the filled spots or the free text-only pages).</summary>
    public async Task ApplyEverywhereAsync(PdfItem it)
    {
        Record(it, L.T("Apply to All Pages"));
        StartWork(it, L.T("Applying to all pages"), it.Pages.Count);
        int stamped = 0;
        try
        {
            for (var p = 0; p < it.Pages.Count; p++) {
                StepWork(it, p);
                // Pages already saved, holding an existing stamp, or already carrying placements
                // are skipped, so running this twice adds nothing.
                if (it.SavedPages.Contains(p) || HasExisting(it, p) || (it.Places.TryGetValue(p, out var cur) && cur.Count > 0)) continue;
                var r = await ComputePlacementsAsync(it, p);
                if (r.Count == 0) continue;
                // Date issues for this page are cleared before dates are applied again, so none
                // stay stale.
                it.Issues.RemoveAll(x => x.Kind == IssueKind.NoDate && x.Page == p);
                await ApplyPageDatesAsync(it, p, r, it.Issues);
                // Elements are copied by value, so each is changed and stored back.
                for (var i = 0; i < r.Count; i++) { var x = r[i]; x.Added = true; r[i] = x; }
                it.Places[p] = r;
                stamped++;
            }
            RefreshStatus(it); Touch(it);
            Say(L.T("Stamps applied on {0}.", L.Pages(stamped)), NoticeKind.Success);
        }
        catch (Exception ex) { Say(L.T("Error: ") + Friendly(ex), NoticeKind.Error); }
        finally { EndWork(it); }
    }

    /// <summary>Replicates the first stamp on the pages the filter chooses, the same location on each.</summary>
    public async Task<int> ApplyRestAsync(PdfItem it, RestOptions opt, IProgress<(int Done, int Total)>? progress = null)
    {
        var pages = RestPages(it);
        if (pages.Count == 0 || opt.Slot < 0 || opt.Slot >= it.Slots.Count) return 0;
        Record(it, L.T("Apply to Remaining Pages")); SetBusy(true);
        // Only the Pages filter parses the range text; with the other filters, wanted stays null
        // and is never read.
        var wanted = opt.Filter == RestFilter.Pages ? PageRanges.Parse(opt.Pages, it.Pages.Count).ToHashSet() : null;
        var targets = pages.Where(p => opt.Filter != RestFilter.Pages || wanted!.Contains(p)).ToList();
        StartWork(it, L.T("Applying to remaining pages"), targets.Count);
        var done = 0;
        var progressed = 0;
        var failed = false;
        try
        {
            foreach (var p in targets)
            {
                // Progress advances for every target, including the ones the filter then drops, so
                // the bar reaches the total.
                StepWork(it, progressed++);
                progress?.Report((progressed, targets.Count));
                var keep = opt.Filter switch
                {
                    RestFilter.Portrait => it.Pages[p].VisualHeight >= it.Pages[p].VisualWidth,
                    RestFilter.Landscape => it.Pages[p].VisualWidth > it.Pages[p].VisualHeight,
                    RestFilter.Text => (await FactsAsync(it, p)).Contains(opt.Text),
                    RestFilter.HasDate => (await FactsAsync(it, p)).Dates.Count > 0,
                    RestFilter.NoDate => (await FactsAsync(it, p)).Dates.Count == 0,
                    _ => true,
                };
                if (!keep) continue;
                var r = await ComputePlacementsAsync(it, p, new[] { opt.Slot });
                if (r.Count == 0) continue;
                it.Issues.RemoveAll(x => x.Kind == IssueKind.NoDate && x.Page == p);
                switch (opt.DateMode)
                {
                    case RestDate.FromPage:
                        await ApplyPageDatesAsync(it, p, r, it.Issues, fromPage: true);
                        break;
                    case RestDate.Fixed:
                        for (var i = 0; i < r.Count; i++) { var x = r[i]; x.Date = opt.FixedDate; r[i] = x; }
                        break;
                }
                for (var i = 0; i < r.Count; i++) { var x = r[i]; x.Added = true; r[i] = x; }
                it.Places[p] = r;
                // Changes are marked every fifth applied page, so a long run shows partial
                // results.
                if (++done % 5 == 0) Touch(it);
            }
        }
        catch (Exception ex) { failed = true; Say(L.T("Error: ") + Friendly(ex), NoticeKind.Error); }
        finally { SetBusy(false); EndWork(it); }
        // This runs after the finally as well, so status is refreshed even when the loop stopped
        // on an error; the error notice is then the last word.
        RefreshStatus(it); Touch(it);
        if (failed) return done;
        var open = OpenIssues(it).Count;
        if (done == 0) Say(L.T("No page matches the filter."), NoticeKind.Warning);
        else Say(L.T("{0} applied on {1}.", SlotName(it, opt.Slot), L.Pages(done)) + (open > 0 ? L.T(" {0} to review.", open) : ""), NoticeKind.Success);
        return done;
    }
}
