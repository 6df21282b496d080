/*
 * Analyzes a PDF item to propose stamp placements page by page, and can re-apply one hand-set
 * stamp position across the item's other pages. AnalyzeAsync reads the pages once and ensures the
 * text zones. It then rebuilds it.Places and it.Issues from fresh placements, merged with stamps
 * the user already added, dates kept from the previous run and positions the user moved by hand.
 * Both methods use a counter to cope with overlapping calls: it.Version for analysis and
 * _customApply for position saving. After an await, a call whose counter value is no longer
 * current stops without writing its results.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SignPDF;

internal sealed partial class Workspace : IDisposable
{
    public async Task AnalyzeAsync(PdfItem it)
    {
        // Every await below is followed by a comparison with this captured value, so when a newer
        // analysis starts, this one returns and leaves the item to it.
        int version = ++it.Version;
        it.Status = ItemStatus.Analyzing;
        Touch(it);
        try
        {
            // Pages are read only while the list is empty, so a re-analysis reuses the page
            // geometry and the set of pages already stamped in the file.
            if (it.Pages.Count == 0)
            {
                StartWork(it, L.T("Opening the document"), 0);
                (it.Pages, it.SavedPages) = await Task.Run(() => PdfStamper.ReadPages(it.Path));
                Touch(it);
                LoadTextIndex(it);
                if (it.SavedPages.Count > 0)
                    Say(it.SavedPages.Count == 1
                        ? L.T("{0}: one page already has a stamp.", it.Name)
                        : L.T("{0}: {1} pages already have stamps.", it.Name, it.SavedPages.Count), NoticeKind.Info);
            }

            if (it.Zones == null)
                StartWork(it, L.T("Reading the document's text"), 0);
            await EnsureZonesAsync(it);
            if (version != it.Version) return;

            // For example, a page holding an added stamp in slot 0 and a computed one in slot 1
            // keeps only slot 0; pages with no added stamp drop out entirely.
            var kept = it.Places.Where(kv => kv.Value.Any(p => p.Added))
                                .ToDictionary(kv => kv.Key, kv => kv.Value.Where(p => p.Added).ToList());
            // Issues survive the rebuild only when a kept stamp still occupies their page and
            // slot.
            var savedIssues = it.Issues.Where(i => kept.ContainsKey(i.Page) && kept[i.Page].Any(s => s.Slot == i.Slot)).ToList();
            var resolvedDates = new Dictionary<(int, int), string>();
            // Dates the user supplied when resolving an issue, other than a missing-space one, are
            // remembered by page and slot so the same question is not raised again.
            foreach (var i in it.Issues.Where(i => i.Resolved && i.Kind != IssueKind.NoSpace))
                if (it.Places.TryGetValue(i.Page, out var ps))
                {
                    var p = ps.FirstOrDefault(p => p.Slot == i.Slot && p.Copy == 0);
                    if (p.Date != null) resolvedDates[(i.Page, i.Slot)] = p.Date;
                }
            // Dates of earlier non-added first copies, used to fill fresh placements that came back
            // without a date. Only a date of its own is carried, never one a slot takes from the page.
            var dates = new Dictionary<(int, int), string>();
            foreach (var (page, l) in it.Places)
                foreach (var p in l.Where(p => !p.Added && p.Copy == 0 && p.Date != null && p.Slot < it.Slots.Count && !it.Slots[p.Slot].DateFromPage))
                    dates[(page, p.Slot)] = p.Date;
            // Hand-moved first copies are remembered so their rectangle, angle and scale can be
            // laid back over the freshly computed placement.
            var moved = new Dictionary<(int, int), Placement>();
            foreach (var (page, l) in it.Places)
                foreach (var p in l.Where(p => p.Moved && !p.Added && p.Copy == 0))
                    moved[(page, p.Slot)] = p;

            var placements = new Dictionary<int, List<Placement>>();
            var issues = new List<PageIssue>();
            // Pages already stamped in the file itself are not offered again.
            var pages = TargetPages(it.Pages.Count).Where(p => !kept.ContainsKey(p) && !it.SavedPages.Contains(p)).ToList();
            StartWork(it, L.T("Analyzing pages"), pages.Count);
            int donePages = 0;
            foreach (int p in pages)
            {
                // Progress is reported before each page, so the count shows pages finished,
                // starting at zero.
                StepWork(it, donePages++);
                // Slots already held by a kept stamp, or by a marked existing stamp, on this page are
                // not placed again.
                var targets = (await SlotsForPageAsync(it, p)).Where(s => (!kept.TryGetValue(p, out var l) || !l.Any(x => x.Slot == s)) && !HasExisting(it, p, s)).ToList();
                if (version != it.Version) return;
                // A page whose slots are all held gets no entry, which leaves room for its kept
                // stamps in the merge below.
                if (targets.Count == 0) continue;
                var r = await ComputePlacementsAsync(it, p, targets);
                await ApplyPageDatesAsync(it, p, r, issues);
                if (version != it.Version) return;
                if (r.Count > 0) placements[p] = r;
            }

            if (version != it.Version) return;
            // A fresh issue whose page and slot had a date resolved earlier takes that date on the
            // first copy and is marked resolved.
            foreach (var iss in issues)
                if (resolvedDates.TryGetValue((iss.Page, iss.Slot), out var filled) && placements.TryGetValue(iss.Page, out var conf))
                {
                    int i = conf.FindIndex(p => p.Slot == iss.Slot && p.Copy == 0);
                    if (i >= 0) { var cc = conf[i]; cc.Date = filled; conf[i] = cc; iss.Resolved = true; }
                }
            // Only first copies that still lack a date are filled, so a date found on the page by
            // the fresh run wins.
            foreach (var (page, l) in placements)
                for (int i = 0; i < l.Count; i++)
                    if (l[i].Date == null && l[i].Copy == 0 && dates.TryGetValue((page, l[i].Slot), out var filled))
                    { var f = l[i]; f.Date = filled; l[i] = f; }
            // Collects the pages where a hand-moved position was restored; they replace it.Manual
            // at the end.
            var manual = new HashSet<int>();
            foreach (var (page, l) in placements)
                if (page < it.Pages.Count)
                {
                    var geom = it.Pages[page];
                    for (int i = 0; i < l.Count; i++)
                        if (l[i].Copy == 0 && moved.TryGetValue((page, l[i].Slot), out var mv))
                        {
                            var sp = StampsOf(it).SizePts(l[i].Slot);
                            // The size is the stamp's own size times the moved scale, or the moved
                            // rectangle's size when the stamp size is not positive. It is then
                            // held between 8 points and the page's visible size.
                            float w = sp.Width > 0 ? sp.Width * mv.Scale : mv.Rect.Width;
                            float h = sp.Height > 0 ? sp.Height * mv.Scale : mv.Rect.Height;
                            w = Math.Clamp(w, 8, geom.VisualWidth);
                            h = Math.Clamp(h, 8, geom.VisualHeight);
                            float cx = mv.Rect.X + mv.Rect.Width / 2, cy = mv.Rect.Y + mv.Rect.Height / 2;
                            // The moved centre is kept and the box is shifted inside the page. For
                            // example, width 600, w 100 and cx 580 give an X of clamp(530, 0, 500)
                            // = 500.
                            var r = new RectangleF(Math.Clamp(cx - w / 2, 0, geom.VisualWidth - w), Math.Clamp(cy - h / 2, 0, geom.VisualHeight - h), w, h);
                            l[i] = l[i] with { Rect = r, Angle = mv.Angle, Scale = mv.Scale, Fits = true, Dark = false, Pending = false, Moved = true,
                                               Risk = PlacementCheck.Outside(new SizeF(geom.VisualWidth, geom.VisualHeight), r, mv.Angle) };
                            // The restored spot counts as fitting, so any missing-space issue for
                            // this slot is dropped.
                            issues.RemoveAll(x => x.Page == page && x.Slot == l[i].Slot && x.Kind == IssueKind.NoSpace);
                            manual.Add(page);
                        }
                }
            // Kept stamps fill pages with no fresh result. Elsewhere, extra copies are always
            // added, and a first copy is added only when no fresh first copy has its slot.
            foreach (var (page, sav) in kept)
                if (!placements.TryGetValue(page, out var cur)) placements[page] = sav;
                else foreach (var p in sav)
                        if (p.Copy > 0 || !cur.Any(c => c.Slot == p.Slot && c.Copy == 0)) cur.Add(p);
            // A carried-over issue is added only where the fresh run raised none for the same page,
            // slot and kind, so no issue appears twice.
            issues.AddRange(savedIssues.Where(i => !issues.Any(n => n.Page == i.Page && n.Slot == i.Slot && n.Kind == i.Kind)));

            // Results are written only here, after the last version check, so a superseded run
            // never leaves a half-built state.
            it.Places = placements;
            it.Issues = issues;
            it.Manual.Clear();
            it.Manual.UnionWith(manual);
            // The history is cleared because it refers to the placements just replaced.
            ClearHistory(it);
            it.Message = "";
            it.Status = OpenIssues(it).Any() ? ItemStatus.NeedsCheck : ItemStatus.Ready;
            // The search index is started only once per item.
            it.IndexTask ??= BuildSearchIndexAsync(it);
        }
        catch (Exception ex)
        {
            // A failure in a superseded run is ignored so it cannot overwrite the newer run's
            // status.
            if (version != it.Version) return;
            it.Status = ItemStatus.Error;
            it.Message = Friendly(ex);
        }
        finally { if (version == it.Version) it.Work = null; }
        Touch(it);
    }
    public async Task SaveCustomPositionAsync(PdfItem movedDoc, int movedPage, int slot)
    {
        // A newer call bumps the counter, and this loop then stops before touching further pages.
        int v = ++_customApply;
        int applied = 0;
        try
        {
            // Keep the same spot on every other page too: hand placements carry their own coordinates,
            // so lay them where the one kept spot lands on each of those pages.
            foreach (var it in new[] { movedDoc })
                foreach (var page in it.Places.Keys.ToList())
                {
                    if (v != _customApply) return;
                    // The page where the move happened already holds the new spot.
                    if (ReferenceEquals(it, movedDoc) && page == movedPage) continue;
                    if (page >= it.Pages.Count || !it.Places.TryGetValue(page, out var pgPs)) continue;
                    int idx = pgPs.FindIndex(p => p.Slot == slot);
                    if (idx < 0) continue;
                    var geom = it.Pages[page];
                    // The page's other first copies are passed as areas to avoid.
                    var others = pgPs.Where((p, i) => i != idx && p.Copy == 0).Select(p => p.Rect).ToList();
                    // The page is rendered at twice its visible width in pixels for fitting and
                    // risk inspection.
                    using var bmp = await PdfRasterizer.RenderAsync(it.Path, page, (int)(geom.VisualWidth * 2));
                    // The slot's custom spot, which the move has just stored, is the spot to aim
                    // for. The page's other primary stamps are passed as areas to avoid.
                    var fresh = await Task.Run(() => FitCustom(it, page, slot, bmp, others));
                    // Only a placement that fits and is neither pending nor dark is checked
                    // against the rendered page for risk.
                    if (!fresh.Pending && fresh.Fits && !fresh.Dark)
                        fresh = fresh with { Risk = PlacementCheck.Inspect(bmp, new SizeF(geom.VisualWidth, geom.VisualHeight), fresh.Rect) };
                    if (v != _customApply) return;
                    if (it.Places.TryGetValue(page, out var cur))
                    {
                        // Only a moved entry of the slot is replaced, and it keeps that entry's
                        // date and Added flag.
                        int i = cur.FindIndex(p => p.Slot == slot && p.Moved);
                        if (i >= 0) { cur[i] = fresh with { Date = cur[i].Date, Added = cur[i].Added }; applied++; }
                    }
                }
            RefreshStatus(movedDoc);
            Touch(movedDoc);
            // The message counts the other pages that actually received the position.
            Say(applied > 0 ? L.T("Position applied on {0} more: {1}.", L.Pages(applied), SlotName(movedDoc, slot)) : L.T("Position saved: {0}.", SlotName(movedDoc, slot)), NoticeKind.Success);
        }
        catch (Exception ex) { Say(L.T("The position couldn't be applied: ") + Friendly(ex), NoticeKind.Warning); }
    }
}
