using System.Drawing;

namespace SignPDF;

internal sealed partial class Workspace : IDisposable
{
    #region detect recheck

    private sealed partial class ns
    {
        /// <summary>
        /// Runs the trained model over candidate regions on the page bitmap and keeps those scoring
        /// at least 0.5 as existing stamps.
        /// </summary>
        internal List<(RectangleF box, float conf)> DetectStamps()
        {
            // Pixels per page unit; a 1224-pixel-wide render of a 612-unit page gives 2, which
            // maps page coordinates onto the bitmap.
            float s = bmp.Width / g.VisualWidth;
            var cands = InspectionStamps.Candidates(bmp, s, new SizeF(g.VisualWidth, g.VisualHeight), PdfRasterizer.PageObjects(dkg.it.Path, page));
            var prob = InspectionStamps.Predict(dkg.model, cands.Select(c => InspectionStamps.Features(c, InspectionStamps.Similarity(c.Desc, dkg.lib))).ToList());
            // Zip pairs each candidate with its probability by position, so Predict must return
            // one value per candidate in the same order.
            return cands.Zip(prob, (c, x) => (c.Box, x)).Where(x => x.x >= 0.5f).ToList();
        }
    }

    #endregion

    private sealed class SlotMapScope
    {
        public int n;
        public int[] map = Array.Empty<int>();

        /// <summary>
        /// Slots outside 0..n-1 pass through unchanged, so negative or out-of-range values never
        /// index the map.
        /// </summary>
        internal int Map(int s) => s < 0 || s >= n ? s : map[s];

        internal int? MapNullable(int i) => Map(i);
    }

    private sealed class SlotRemoveScope
    {
        public int k;

        /// <summary>
        /// The removed slot maps to null and later slots move down by one; with k = 2, slot 3
        /// becomes 2 and slot 1 stays 1.
        /// </summary>
        internal int? Shift(int i) => i != k ? (i > k ? i - 1 : i) : null;

        internal bool InSlot(Placement p) => p.Slot == k;

        internal bool IssueInSlot(PageIssue i) => i.Slot == k;

        /// <summary>
        /// Same shift as Shift, but the removed slot itself stays at k, for callers that have
        /// already dropped its entries.
        /// </summary>
        internal int ShiftDown(int i) => i > k ? i - 1 : i;
    }

    private sealed class LoadScope
    {
        public PdfItem it = null!;

        internal (List<PageGeom>, HashSet<int>) ReadPages() => PdfStamper.ReadPages(it.Path);

        /// <summary>
        /// Only the first copy keeps its date, and only when the slot exists and does not take its
        /// date from the page.
        /// </summary>
        internal bool KeepsDate(Placement p) =>
            p.Copy == 0 && p.Date != null && p.Slot < it.Slots.Count && !it.Slots[p.Slot].DateFromPage;

        internal bool NotSaved(int p) => !it.SavedPages.Contains(p);
    }

    private sealed class KeptScope
    {
        public Dictionary<int, List<Placement>> kept = null!;
        public List<PageIssue> issues = null!;
        public LoadScope load = null!;

        /// <summary>
        /// An issue counts as kept when its page still has a placement in the same slot.
        /// </summary>
        internal bool IsKept(PageIssue i) =>
            kept.TryGetValue(i.Page, out var b) && b.Any(p => p.Slot == i.Slot);

        /// <summary>
        /// An issue is new unless one with the same page, slot and kind is already listed.
        /// </summary>
        internal bool IsNew(PageIssue i) =>
            !issues.Any(n => n.Page == i.Page && n.Slot == i.Slot && n.Kind == i.Kind);
    }

    private sealed class IssueSlotScope
    {
        public PageIssue i = null!;

        internal bool SameSlot(Placement p) => p.Slot == i.Slot;
    }

    private sealed class PageScope
    {
        public int pi;
        public KeptScope kept = null!;

        internal bool NoExisting(int k) => !HasExisting(kept.load.it, pi, k);
    }

    private sealed class IssueCopyScope
    {
        public PageIssue i = null!;

        internal bool FirstCopyInSlot(Placement p) => p.Slot == i.Slot && p.Copy == 0;
    }

    private sealed class NoSpaceScope
    {
        public int page;
        public List<Placement> l = null!;
        public int i;

        internal bool IsNoSpace(PageIssue x) =>
            x.Page == page && x.Slot == l[i].Slot && x.Kind == IssueKind.NoSpace;
    }

    private sealed class PlacementScope
    {
        public Placement a = null!;

        internal bool FirstCopyInSlot(Placement p) => p.Slot == a.Slot && p.Copy == 0;
    }

    private sealed class PageIssueScope
    {
        public int p;

        internal bool OnPage(PageIssue i) => i.Page == p;
    }

    private sealed class RemapScope
    {
        public Dictionary<int, int> map = null!;

        /// <summary>
        /// Slots missing from the map come back as -1, which KeepsPlace and KeepsIssue use to drop
        /// their entries.
        /// </summary>
        internal int Remap(int old) => map.TryGetValue(old, out var a) ? a : -1;

        internal bool KeepsPlace(ProjectPlace p) => Remap(p.Slot) >= 0;

        internal bool KeepsIssue(ProjectIssue i) => Remap(i.Slot) >= 0;

        /// <summary>
        /// The stored date box is rebuilt from its X, Y, W and H, and the slot is remapped through
        /// the same table.
        /// </summary>
        internal PageIssue ToIssue(ProjectIssue i) => new PageIssue
        {
            Page = i.Page,
            Slot = Remap(i.Slot),
            Kind = i.Kind,
            Resolved = i.Resolved,
            Dates = i.Dates.Select(x => new FoundDate(x.Date, x.Raw, new RectangleF(x.X, x.Y, x.W, x.H), x.Index)).ToList()
        };
    }

    private sealed class FitScope
    {
        public Workspace owner = null!;
        public PdfItem it = null!;
        public int k;
        public SizeF size;
        public StampSlot st = null!;
        public float min;
    }

    private sealed class FitPageScope
    {
        public int pi;
        public FitScope fit = null!;

        internal bool IsThisIssue(PageIssue i) => i.Page == pi && i.Slot == fit.k;
    }

    private sealed class FitBitmapScope
    {
        public Bitmap bmp = null!;
        public List<RectangleF> avoid = null!;
        public SizeF pageSize;
        public PageZones zones = null!;
        public FitPageScope at = null!;

        internal Placement Custom() =>
            at.fit.owner.FitCustom(at.fit.it, at.pi, at.fit.k, bmp, avoid);

        internal Placement Find() =>
            SpaceFinder.Find(bmp, pageSize, at.fit.size, at.fit.st.Position, at.fit.min, avoid, zones);
    }

    private sealed class MarkScope
    {
        public Bitmap bmp = null!;
        public PageGeom g = null!;
        public ExistingMark m = null!;

        internal RectangleF? Locate() => StampDetector.Find(bmp, bmp.Width / g.VisualWidth, m.At);
    }

    private sealed class SlotPagesScope
    {
        public Dictionary<PdfItem, SortedSet<int>> result = null!;
        public int slot;
        public PdfItem it = null!;
        public string date = null!;

        internal void Add(PdfItem doc, int p)
        {
            // Creates the page set on first use; SortedSet keeps each document's pages ascending
            // and ignores duplicates.
            if (!result.TryGetValue(doc, out var a))
                result[doc] = a = new SortedSet<int>();
            a.Add(p);
        }

        internal void AddSlotPages(IEnumerable<PdfItem> docs)
        {
            foreach (var d in docs)
                foreach (var (p, list) in d.Places)
                    if (list.Any(InSlot)) Add(d, p);
        }

        internal bool InSlot(Placement x) => x.Slot == slot;

        internal void AddOwnPages(IEnumerable<PdfItem> docs)
        {
            foreach (var d in docs)
                foreach (var (p, list) in d.Places)
                    if (list.Any(x => !x.Added)) Add(d, p);
        }

        internal bool AutoSlot(PdfItem i) => i.AutoSlots.Contains(slot);

        /// <summary>
        /// A placement with no date of its own falls back to the slot's date before comparing.
        /// </summary>
        internal bool DateDiffers(Placement x) =>
            x.Slot == slot && (x.Date ?? SlotDate(it, slot)) != date;
    }
}
