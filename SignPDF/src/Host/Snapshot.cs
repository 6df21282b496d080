/*
 * Turns the workspace's documents, slots, issues and settings into the flat records the UI
 * renders, computing counts, labels and estimates along the way. State gathers the global picture
 * plus the slots of the document held in Current. Detail expands one document into its pages,
 * placements, undo and redo labels and existing marks. Current is set from outside, may be null,
 * and is passed on as is to decide whose slots and stamp sizes appear.
 */
namespace SignPDF.Host;

/// <summary>Builds the DTOs the UI renders — from live code values.</summary>
internal sealed class Snapshot
{
    private readonly Workspace ws;
    public Snapshot(Workspace ws) => this.ws = ws;
    /// <summary>
    /// Slot rereads this on every call, so it must not change while State builds the slot count and
    /// then each slot entry.
    /// </summary>
    public PdfItem? Current { get; set; }

    /// <summary>
    /// Slots are built by index from 0 up to the count of ws.SlotsOf(Current), and each index is
    /// resolved again inside Slot.
    /// </summary>
    public AppStateDto State() => new(
        ws.Busy,
        ws.Items.Select(Summary).ToList(),
        Enumerable.Range(0, ws.SlotsOf(Current).Count).Select(Slot).ToList(),
        ws.AllOpenIssues().Select(Issue).ToList(),
        Options(), Account(), ws.StampsOf(Current).Version, ws.Today());

    /// <summary>
    /// Any status not listed here is reported as "ready".
    /// </summary>
    public static string Status(ItemStatus s) => s switch
    {
        ItemStatus.Analyzing => "analyzing",
        ItemStatus.NeedsCheck => "check",
        ItemStatus.Signed => "signed",
        ItemStatus.Error => "error",
        _ => "ready"
    };

    public DocSummaryDto Summary(PdfItem it)
    {
        // A page counts as stamped if it has at least one placement or already carries existing
        // marks, and Union keeps each page once. For example, placements on pages 1 and 2, an
        // empty list on page 3 and existing marks on pages 2 and 5 give {1, 2, 5}, so the count is
        // 3.
        int stamped = it.Places.Where(kv => kv.Value.Count > 0)
                               .Select(kv => kv.Key).Union(it.Existing.Keys).Count();
        // A saved page counts as off when it has no placement entry at all or only an empty list.
        int off = it.SavedPages.Count(p => !it.Places.TryGetValue(p, out var k) || k.Count == 0);
        int issues = Workspace.OpenIssues(it).Count;
        // Remaining pages are reported as 0 while the document is analyzing or has no pages yet.
        int rest = it.Pages.Count == 0 || it.Status == ItemStatus.Analyzing ? 0
                   : Workspace.RestPages(it).Count;
        var w = Work(it.Work);
        return new DocSummaryDto(it.Id, it.Name, it.Path, it.Pages.Count, Status(it.Status),
            it.Message, stamped, off, issues, rest, it.OutputPath, it.Version, w,
            it.CloudState, it.CloudSavedAt?.ToString("HH:mm"), it.CloudId,
            it.CloudId != null ? it.CloudRole : null, it.Tool);
    }

    /// <summary>An estimate of what is left — only once a few pages are done and a
    /// couple of seconds have passed, so an early guess never jumps around.</summary>
    private static WorkDto? Work(WorkProgress? w)
    {
        if (w == null) return null;
        // For example, 20 seconds elapsed with 5 of 25 pages done gives 20 / 5 * 20 = 80 seconds
        // left; with fewer than 3 done, or under 2 seconds, the estimate stays null.
        double elapsed = (DateTime.UtcNow - w.Started).TotalSeconds;
        int? left = w.Total > 0 && w.Done >= 3 && elapsed >= 2
            ? (int)Math.Ceiling(elapsed / w.Done * (w.Total - w.Done))
            : null;
        return new WorkDto(w.Label, w.Done, w.Total, left);
    }

    public DocDetailDto Detail(PdfItem it)
    {
        // Same rule as Summary: no remaining pages while analyzing.
        var rest = it.Status == ItemStatus.Analyzing ? new List<int>() : Workspace.RestPages(it);
        return new DocDetailDto(it.Id, it.Version,
            it.Pages.Select(g => new PageDto(g.VisualWidth, g.VisualHeight)).ToList(),
            it.Places.OrderBy(kv => kv.Key).Select(kv => new PagePlacesDto(kv.Key,
                kv.Value.Select(p => Placement(it, kv.Key, p)).ToList())).ToList(),
            rest, rest.Count == 0 ? "" : PageRanges.Format(rest, 12),
            it.UndoSteps.Select(s => s.Label).Reverse().ToList(),
            it.RedoSteps.Select(s => s.Label).Reverse().ToList(),
            it.Existing.OrderBy(kv => kv.Key).SelectMany(kv => kv.Value.Select(m =>
                new ExistingDto(kv.Key, m.Slot, m.Found ? RectDto.Of(m.Box) : null,
                    m.At.X, m.At.Y))).ToList(),
            it.Comments.ToList());
    }

    /// <summary>
    /// A placement's own date wins; otherwise the slot's date is used when the slot index is in
    /// range, else an empty string. The manual flag applies to the whole page.
    /// </summary>
    private PlacementDto Placement(PdfItem it, int page, Placement p) =>
        new(p.Slot, RectDto.Of(p.Rect), p.Angle, p.Scale, p.Fits, p.Dark, p.Pending,
            p.Date ?? (p.Slot < it.Slots.Count ? it.Slots[p.Slot].Date : ""),
            it.Manual.Contains(page), p.Copy);

    public FoundDateDto Date(FoundDate d) => new(
        ws.FormatDate(d.Date), d.Date.ToString("yyyy-MM-dd"), d.Raw,
        d.Box.IsEmpty ? null : RectDto.Of(d.Box));

    public IssueDto Issue(IssueRef r)
    {
        var a = Workspace.PlacementOf(r);
        // Only chooseDate issues get a recommendation, and the UI receives its position within the
        // issue's date list.
        var rec = r.Issue.Kind == IssueKind.ChooseDate ? Workspace.Recommended(r) : null;
        // Any kind other than ChooseDate and NoDate is reported as noSpace, and any risk not
        // listed maps to null.
        return new IssueDto(r.Item.Id, r.Item.Name, r.Issue.Page, r.Issue.Slot,
            ws.SlotName(r.Item, r.Issue.Slot),
            r.Issue.Kind switch { IssueKind.ChooseDate => "chooseDate",
                                  IssueKind.NoDate => "noDate", _ => "noSpace" },
            ws.IssueText(r, false), ws.IssueText(r, true),
            r.Issue.Dates.Select(Date).ToList(), rec == null ? null : r.Issue.Dates.IndexOf(rec),
            Workspace.IsSmallOnly(r), a.Pending, a.Dark, a.Scale,
            a.Risk switch { PlaceRisk.Covers => "covers", PlaceRisk.OnImage => "image",
                            PlaceRisk.Outside => "outside", _ => null });
    }

    public SlotDto Slot(int k)
    {
        var s = ws.SlotsOf(Current)[k];
        var size = ws.StampsOf(Current).SizePts(k);
        // Counts pages holding at least one placement of this slot, and only while the document is
        // not analyzing.
        int on = Current is { Status: not ItemStatus.Analyzing }
            ? Current.Places.Count(kv => kv.Value.Any(p => p.Slot == k)) : 0;
        // The width is WidthMm scaled by ScalePercent clamped to 25–200; for example 40 mm at 300
        // % becomes 80 mm. The aspect ratio falls back to 1 when the stamp has no width.
        return new SlotDto(
            k, ws.SlotName(Current, k),
            Current?.AutoSlots.Contains(k) ?? false,
            s.Design.Style.ToString(), StampDesigner.StyleName(s.Design.Style),
            // Both the typed text and its ISO value travel with the slot — the UI picks
            // the characters, the value keeps the date actionable.
            s.Date, ws.ToIso(s.Date), s.DateFromPage,
            // The rule's own fields travel too, so the pages editor reads its text and
            // page list from here.
            new RuleDto(s.Rule.Kind.ToString(), s.Rule.Text, s.Rule.Pages, s.Rule.LogoPath),
            s.WidthMm * Math.Clamp(s.ScalePercent, 25, 200) / 100f,
            size.Width > 0 ? size.Height / size.Width : 1f, RuleSummary(s), on,
            // Everything the stamp window shows for a slot travels with the slot itself.
            s.Position.ToString(), s.MinScalePercent, s.Alone,
            // The slot's own format, falling back to the global one.
            string.IsNullOrWhiteSpace(s.DateFormat) ? ws.DateFormat : s.DateFormat, s.ShowPageDates,
            s.BackgroundArgb, s.ScalePercent,
            // The slot's own extras — the window shows and edits them, so they travel
            // with the slot:
            s.ShowPageDatesAuto, s.MarkExisting, s.MarkColorArgb, s.ShowLastDates,
            s.LastDates.ToList());
    }

    private static string RuleSummary(StampSlot s)
    {
        string rule = s.Rule.Kind switch
        {
            RuleKind.Text => L.T("pages with \"{0}\"", s.Rule.Text),
            RuleKind.Portrait => L.T("portrait pages"),
            RuleKind.Landscape => L.T("landscape pages"),
            RuleKind.Logo => L.T("pages with the logo"),
            RuleKind.HasDate => L.T("pages with a date"),
            RuleKind.Pages => L.T("pages {0}", s.Rule.Pages),
            _ => L.T("all pages")
        };
        // The date-from-page note is appended to whichever rule text was chosen.
        return s.DateFromPage ? rule + L.T(" · date from page") : rule;
    }

    public OptionsDto Options()
    {
        // Date format comes from the workspace, not from the settings object.
        var o = ws.Settings;
        return new OptionsDto(o.Position.ToString(), o.MinScalePercent, o.Pages.ToString(),
            o.CustomPages, o.OneStampPerPage, ws.DateFormat, o.SameFolder,
            o.OutputFolder, o.Suffix, o.RecentFiles.ToList());
    }

    /// <summary>The account the header shows.</summary>
    public static AccountDto Account()
    {
        // Always reported as configured; only the session, email, plan and expiry vary.
        const bool configured = true;
        // An unset expiry, the default DateTime, is sent as null rather than a date string.
        return new(configured, SignPDF.Account.HasSession, SignPDF.Account.Email, SignPDF.Account.Plan,
            Plans.Find(SignPDF.Account.Plan)?.Name,
            SignPDF.Account.ExpiresUtc == default ? null : SignPDF.Account.ExpiresUtc.ToString("yyyy-MM-dd"));
    }
}
