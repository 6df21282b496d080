/*
 * Holds the per-document state for loaded PDFs: comment records, undo and redo snapshots, progress
 * counters, per-page analysis arrays and page issues. PdfItem gathers everything for one document,
 * including cloud and comment save flags and timers, background tasks and history lists.
 * HistoryStep pairs a label with a DocSnapshot carrying the same kinds of placements, manual
 * pages, issues and existing marks that PdfItem holds. PageSightData keeps one slot per page in
 * each array and reports how many slots are still unset.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SignPDF;

public sealed record PdfComment(
    string Id,
    int Page,
    string Kind,
    float X, float Y, float W, float H,
    List<float[]>? Quads,
    List<float[]>? Ink,
    string Color,
    string Text,
    string Author,
    DateTime Created,
    List<CommentReply> Replies,
    bool Resolved)
{
    /// <summary>
    /// Lists the seven Kind values; the record does not check Kind against this list, so callers
    /// must keep to it.
    /// </summary>
    public static readonly string[] Kinds = { "note", "text", "rect", "ink", "highlight", "underline", "strike" };
}

/// <summary>
/// PdfItem keeps Manual as a HashSet&lt;int&gt;, while the snapshot stores it as an int array.
/// </summary>
public sealed record DocSnapshot(
    Dictionary<int, List<Placement>> Places,
    int[] Manual,
    List<PageIssue> Issues,
    Dictionary<int, List<ExistingMark>> Existing);

public sealed record HistoryStep(string Label, DocSnapshot State);

public sealed class WorkProgress
{
    public int Done { get; set; }
    public int Total { get; init; }
    public DateTime Shown { get; set; }
    public string Label { get; init; } = "";
    /// <summary>
    /// Set once, in UTC, when the object is constructed, so elapsed time runs from creation and not
    /// from the first update of Done.
    /// </summary>
    public DateTime Started { get; } = DateTime.UtcNow;
}

public sealed class PdfItem
{
    /// <summary>
    /// Recomputed from Path on every read; with the default empty Path it yields an empty string.
    /// </summary>
    public string Name => System.IO.Path.GetFileName(Path);
    internal StampLibrary? Stamps { get; set; }
    public int CommentsVersion { get; set; }
    public List<PdfComment>? CommentsBase { get; set; }
    public CancellationTokenSource? CommentsTimer { get; set; }
    public bool CommentsSaving { get; set; }
    public bool CommentsAgain { get; set; }
    public Task? IndexTask { get; set; }
    public Dictionary<int, PageZones>? Zones { get; set; }
    public List<PageKind>? Kinds { get; set; }
    public HashSet<int>? KindsOcr { get; set; }
    public Task? KindsTask { get; set; }
    public Task? ZonesTask { get; set; }
    public PageSightData? Sight { get; set; }
    public ItemStatus Status { get; set; }
    public string? OutputPath { get; set; }
    public WorkProgress? Work { get; set; }
    public string? ProjectPath { get; set; }
    public string? OriginalPath { get; set; }
    public string? CloudId { get; set; }
    public int CloudVersion { get; set; }
    public DateTime? CloudSavedAt { get; set; }
    public string? CloudName { get; set; }
    internal CancellationTokenSource? CloudTimer { get; set; }
    internal bool CloudSaving { get; set; }
    internal bool CloudAgain { get; set; }
    internal DocSnapshot? CloudBase { get; set; }
    internal bool CloudPulling { get; set; }
    internal bool CloudPullAgain { get; set; }
    internal int CloudConflicts { get; set; }
    public int Version { get; set; }

    /// <summary>
    /// Anything that formats the item as text shows only the file name.
    /// </summary>
    public override string ToString() => Name;

    public List<HistoryStep> UndoSteps { get; } = new();
    public List<HistoryStep> RedoSteps { get; } = new();
    /// <summary>
    /// The GUID's N format gives 32 hex digits with no hyphens, and this keeps the first 10, so a
    /// GUID starting 3f2a9c0d1e7b gives the id 3f2a9c0d1e.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString("N").Substring(0, 10);
    public string Path { get; init; } = "";
    public List<PageGeom> Pages { get; set; } = new();
    public Dictionary<int, List<Placement>> Places { get; set; } = new();
    public HashSet<int> SavedPages { get; set; } = new();
    public HashSet<int> AutoSlots { get; } = new();
    public List<StampSlot> Slots { get; set; } = new();
    public HashSet<int> Manual { get; } = new();
    public Dictionary<int, List<ExistingMark>> Existing { get; set; } = new();
    public List<PdfComment> Comments { get; set; } = new();
    public HashSet<string> CommentsNotified { get; } = new();
    public Dictionary<int, PageFacts> Facts { get; } = new();
    /// <summary>
    /// A key mapped to null is distinct from an absent key, so a lookup can tell a pair that was
    /// never recorded from one recorded with no rectangle.
    /// </summary>
    public Dictionary<(int, string), RectangleF?> LogoHits { get; } = new();
    public List<PageIssue> Issues { get; set; } = new();
    public string Message { get; set; } = "";
    public string CloudState { get; set; } = "";
    public string CloudRole { get; set; } = "owner";
    public string Tool { get; set; } = "stamp";
    internal HashSet<int> ProjectSlots { get; } = new();
}

public sealed class PageSightData
{
    /// <summary>
    /// Each array gets one slot per page; the float-array and list slots start as null, so Missing,
    /// LayoutMissing and InspectMissing all begin equal to the page count.
    /// </summary>
    public PageSightData(int pages)
    {
        Structures = new PageStructure[pages];
        Fingers = new float[pages][];
        Blocks = new List<LayoutBlock>[pages];
        Inspect = new List<(RectangleF Box, float Score)>[pages];
    }

    public PageStructure[] Structures { get; }
    public float[]?[] Fingers { get; }
    public List<LayoutBlock>?[] Blocks { get; }
    /// <summary>
    /// Recounted on each read by scanning every page; with 5 pages and 2 Fingers entries set,
    /// Missing is 3.
    /// </summary>
    public int Missing => Fingers.Count(f => f == null);
    public int LayoutMissing => Blocks.Count(b => b == null);
    public List<(RectangleF Box, float Score)>?[] Inspect { get; }
    public int InspectMissing => Inspect.Count(b => b == null);
}

public sealed class PageIssue
{
    public int Page { get; init; }
    public int Slot { get; init; }
    public IssueKind Kind { get; init; }
    /// <summary>
    /// The only property settable after creation; Page, Slot, Kind and the Dates reference are
    /// fixed once initialized.
    /// </summary>
    public bool Resolved { get; set; }
    public List<FoundDate> Dates { get; init; } = new();
}
