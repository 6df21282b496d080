/*
 * Drives Workspace the way the app's command handler does, on small PDFs that this class writes
 * byte by byte. Pdf assembles a catalog, a page tree, one Helvetica font and one content stream
 * per page with an exact xref table; Page and Wide fill those streams with text lines. Analysis
 * and placement run in the background, so Settled polls until an item leaves Analyzing and has no
 * Work. Open adds a file, waits, switches on the first slot's automatic placement and waits again.
 * Each test gets its own temp folder and Workspace, disposed afterwards, and notices from
 * background threads are collected under a lock.
 */
using System.Reflection;
using System.Text;
using SignPDF;

namespace SignPDF.Tests;

// The document workspace as the Api joins it: one Workspace over the settings, each call made the
// way the bridge handler in Host/Program.cs makes it, on PDFs written here.
public class WorkspaceTests : IDisposable
{
    /// <summary>
    /// A new name per instance; xUnit creates a new instance for each test, so tests never share
    /// files.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "ws_" + Guid.NewGuid().ToString("N"));
    readonly Workspace _ws;
    readonly List<string> _notices = new();

    public WorkspaceTests()
    {
        Directory.CreateDirectory(_dir);
        var s = new AppSettings();
        // Makes sure slot 0 exists, since Open and most tests act on it.
        s.EnsureSlots();
        _ws = new Workspace(s);
        // Only the notice text is kept; the second argument is ignored.
        _ws.Notice += (t, _) => { lock (_notices) _notices.Add(t); };
    }

    // Notices come from the workspace's own threads, so they are read under the same lock.
    string[] Notices() { lock (_notices) return _notices.ToArray(); }

    public void Dispose()
    {
        _ws.Dispose();
        // Errors while deleting the folder are ignored.
        try { Directory.Delete(_dir, true); } catch { }
    }

    // Text lines down from the top of an A4 page (visual y 62 to about 62 + 20 per line); 20
    // letters at least, or the page is read by OCR.
    static (int W, int H, string Ops) Page(params string[] lines) => (595, 842, Text(780, lines));
    static (int W, int H, string Ops) Wide(params string[] lines) => (842, 595, Text(533, lines));
    /// <summary>
    /// PDF y grows upwards, so each line is 20 units lower; on a portrait page line i = 3 sits at
    /// PDF y 720, which is visual y 842 - 720 = 122.
    /// </summary>
    static string Text(int top, string[] lines) =>
        string.Concat(lines.Select((l, i) => $"BT /F1 12 Tf 72 {top - 20 * i} Td ({l}) Tj ET\n"));
    // A blue framed stamp at the bottom right: PDF box 400,80 140x70, visual centre (470, 727).
    const string Frame = "0 0 0.8 RG 0 0 0.8 rg 5 w 400 80 140 70 re S BT /F1 16 Tf 420 108 Td (APPROVED) Tj ET\n";

    string Pdf(string name, params (int W, int H, string Ops)[] pages)
    {
        // Objects 1 to 3 are fixed: the catalog, a slot for the page tree that is filled in once
        // the kids are known, and the font.
        var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
        var kids = new List<string>();
        foreach (var (w, h, ops) in pages)
        {
            // The content is ASCII, so the character count is also the stream's byte length.
            objs.Add($"<< /Length {ops.Length} >>\nstream\n{ops}\nendstream");
            // After the stream is added, objs.Count is the stream's 1-based object number: for the
            // first page the stream is object 4 and the page is object 5.
            objs.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {w} {h}] /Resources << /Font << /F1 3 0 R >> >> /Contents {objs.Count} 0 R >>");
            kids.Add($"{objs.Count} 0 R");
        }
        // The page tree goes into slot 2 only now, because its Kids list needs every page's
        // number.
        objs[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids)}] /Count {pages.Length} >>";
        var sb = new StringBuilder("%PDF-1.4\n");
        var at = new List<int>();
        // Offsets are taken before each object is appended; with ASCII text, a character offset
        // equals a byte offset.
        for (int i = 0; i < objs.Count; i++) { at.Add(sb.Length); sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n"); }
        int xref = sb.Length;
        // The xref starts with the free entry for object 0; each entry is exactly 20 bytes, as the
        // format requires.
        sb.Append($"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in at) sb.Append($"{o:D10} 00000 n \n");
        // Size counts object 0 too, hence Count + 1.
        sb.Append($"trailer\n<< /Size {objs.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, sb.ToString(), Encoding.ASCII);
        return path;
    }

    /// <summary>
    /// Four lines of over 20 letters, so the page text is read directly instead of going through
    /// OCR.
    /// </summary>
    static readonly string[] Report = { "Inspection report", "Client: Example Ltd", "Item: pressure valve", "Result: passed" };

    static async Task Settled(PdfItem it)
    {
        // Polls every 50 ms up to 1200 times, about 60 seconds. Only the status is asserted
        // afterwards, so an item still holding Work when the time runs out does not fail here.
        for (int i = 0; i < 1200 && (it.Status == ItemStatus.Analyzing || it.Work != null); i++) await Task.Delay(50);
        Assert.NotEqual(ItemStatus.Analyzing, it.Status);
    }

    // docs.add, then slots.setEnabled for the first slot.
    async Task<PdfItem> Open(string path, bool auto = true)
    {
        var it = _ws.AddFiles(new[] { path }).Single();
        await Settled(it);
        // SetAuto returns null when it succeeds; switching it on starts a fresh analysis, so the
        // item is waited on again.
        if (auto) { Assert.Null(_ws.SetAuto(it, 0, true)); await Settled(it); }
        return it;
    }

    /// <summary>
    /// The page indexes that hold placements, sorted.
    /// </summary>
    static int[] Pages(PdfItem it) => it.Places.Keys.OrderBy(p => p).ToArray();

    [Fact]
    public async Task AddingPdfsAnalysesThemAndPlacesTheSlotOnThePagesOfThePageModeAwayFromText()
    {
        // In first-page mode only page 0 gets a stamp, even in the two-page file.
        _ws.Settings.Pages = PageMode.FirstPage;
        var docs = _ws.AddFiles(new[] { Pdf("a.pdf", Page(Report), Page(Report)), Pdf("b.pdf", Page(Report)) });
        Assert.Equal(2, docs.Count);
        foreach (var it in docs) { await Settled(it); Assert.Null(_ws.SetAuto(it, 0, true)); await Settled(it); }
        Assert.Equal(new[] { 0 }, Pages(docs[0]));
        Assert.Equal(new[] { 0 }, Pages(docs[1]));
        _ws.Settings.Pages = PageMode.AllPages;
        // Switching the mode takes effect only after a reanalysis, which then places page 1 as
        // well.
        await _ws.ReanalyzeAllAsync();
        Assert.Equal(new[] { 0, 1 }, Pages(docs[0]));
        var p = docs[0].Places[1].Single();
        // The text ends at visual y 142; the stamp sits below it, whole.
        Assert.True(p.Fits && p.Rect.Top > 142 && p.Rect.Bottom <= 842, p.Rect.ToString());
        Assert.Equal(ItemStatus.Ready, docs[0].Status);
    }

    [Fact]
    public async Task SlotListChangesCarryThePlacementsWithTheirSlot()
    {
        var it = await Open(Pdf("s.pdf", Page(Report)));
        // The new slot is added at index 1.
        Assert.Equal(1, _ws.AddSlot());
        // Surrounding spaces are trimmed from the name.
        _ws.Rename(1, " Second ");
        Assert.Equal("Second", _ws.SlotName(it, 1));
        // A mark with no slot (-1) on the page, as a removed slot leaves it.
        Assert.Equal("star", await _ws.ToggleExistingAsync(it, 0, -1, new PointF(40, 700)));
        _ws.Duplicate(0);
        // The duplicate makes three slots, and the placement stays on slot 0.
        Assert.Equal(3, it.Slots.Count);
        Assert.Equal(0, it.Places[0].Single().Slot);
        // Moving slot 0 to index 2 carries its placement and its auto flag to index 2, while the
        // mark with no slot stays at -1.
        _ws.MoveSlotTo(0, 2);
        Assert.Equal(2, it.Places[0].Single().Slot);
        Assert.Equal(new[] { 2 }, it.AutoSlots);
        Assert.Equal(-1, it.Existing[0].Single().Slot);
        // Removing the slot drops its placements and its auto entry.
        _ws.RemoveSlot(2);
        Assert.Empty(it.Places);
        Assert.Empty(it.AutoSlots);
        // A mark of a removed slot comes back from the undo history detached, not on the slot after it.
        Assert.Equal("star", await _ws.ToggleExistingAsync(it, 0, 0, new PointF(300, 400)));
        _ws.MoveExisting(it, 0, 1, new RectangleF(310, 400, 0, 0));
        // Undo restores the marks of the removed slot 0 with slot -1 rather than tying them to
        // whatever slot now sits at index 0.
        _ws.RemoveSlot(0);
        _ws.Undo(it);
        Assert.All(it.Existing[0], m => Assert.Equal(-1, m.Slot));
    }

    [Fact]
    public async Task SlotSettingsChangeThePlacements()
    {
        var it = await Open(Pdf("r.pdf", Page(Report), Page(Report)));
        var before = it.Places[0].Single().Rect;
        // Scale 150 must make the stamp more than 1.4 times as wide.
        _ws.SetScale(it, 0, 150);
        await Settled(it);
        Assert.True(it.Places[0].Single().Rect.Width > before.Width * 1.4f);
        _ws.SetPlacement(it, 0, HPosition.Left, 45, false, "", false);
        await Settled(it);
        // Left placement keeps the stamp's right edge left of the page's middle at 297.5.
        Assert.True(it.Places[0].Single().Rect.Right < 595 / 2f);
        // Page numbers in a rule are 1-based, so "2" places only on page index 1.
        _ws.SetRule(it, 0, new PlacementRule { Kind = RuleKind.Pages, Pages = "2" }, false);
        await Settled(it);
        Assert.Equal(new[] { 1 }, Pages(it));
        // A new slot date doesn't change the date a placed stamp already shows.
        var shown = it.Slots[0].Date;
        _ws.SetSlotDate(it, 0, "01.02.2020");
        Assert.Equal("01.02.2020", it.Slots[0].Date);
        // Placed stamps keep the date they were given when placed.
        Assert.Equal(shown, it.Places[1].Single().Date);
    }

    [Fact]
    public async Task StampsMovePlaceByHandTakeNormalSizeUndoAndGo()
    {
        var it = await Open(Pdf("m.pdf", Page(Report)));
        var auto = it.Places[0].Single();
        var to = new RectangleF(300, 400, auto.Rect.Width / 2, auto.Rect.Height / 2);
        // A hand move to a half-size rectangle sets Moved and adds page 0 to Manual.
        _ws.MoveStamp(it, 0, 0, to, 0);
        Assert.True(it.Places[0].Single() is { Moved: true } m && m.Rect == to);
        Assert.Contains(0, it.Manual);
        _ws.Undo(it);
        Assert.Equal(auto.Rect, it.Places[0].Single().Rect);
        _ws.Redo(it);
        Assert.Equal(to, it.Places[0].Single().Rect);
        _ws.NormalSize(it, 0, 0);
        // Normal size restores the width the stamp library gives slot 0, in points.
        Assert.Equal(_ws.StampsOf(it).SizePts(0).Width, it.Places[0].Single().Rect.Width, 2);
        // The automatic stamp is copy 0, so the one placed by hand is copy 1.
        Assert.Equal(((string?)null, 1), await _ws.PlaceSlotAtAsync(it, 0, 0, new PointF(150, 700)));
        // Passing copy 1 removes only the stamp placed by hand; leaving the copy out removes every
        // stamp of the slot on the page, and the page's entry goes with them.
        _ws.RemoveFromPage(it, 0, 0, 1);
        Assert.Equal(0, it.Places[0].Single().Copy);
        _ws.RemoveFromPage(it, 0, 0);
        Assert.Empty(it.Places);
    }

    [Fact]
    public async Task PageDatesAreFoundAndOneIsSet()
    {
        var it = await Open(Pdf("d.pdf", Page("Report date: 03.04.2021", "Calibration due 01.06.2025")));
        var (found, best) = await _ws.PageDatesAsync(it, 0);
        // Both dates on the page are found, and the one from the first line is chosen as best.
        Assert.Equal(2, found.Count);
        Assert.Equal(new DateTime(2021, 4, 3), best.Date);
        _ws.SetRule(it, 0, new PlacementRule(), dateFromPage: true);
        await Settled(it);
        // Taking the date from the page uses the best date but leaves a ChooseDate issue open, so
        // the item needs a check.
        Assert.Equal("03.04.2021", it.Places[0].Single().Date);
        Assert.Equal(IssueKind.ChooseDate, Assert.Single(Workspace.OpenIssues(it)).Kind);
        Assert.Equal(ItemStatus.NeedsCheck, it.Status);
        // Choosing a date for the stamp closes the issue and makes the item Ready.
        _ws.SetStampDate(it, 0, 0, "01.06.2025");
        Assert.Equal("01.06.2025", it.Places[0].Single().Date);
        Assert.Empty(Workspace.OpenIssues(it));
        Assert.Equal(ItemStatus.Ready, it.Status);
    }

    [Fact]
    public async Task RestPagesFollowEachFilter()
    {
        // Page 0 is portrait with "Invoice" and a date, page 1 is landscape with "Invoice", and
        // page 2 is portrait with neither. Auto placement is off, so each filter starts from no
        // stamps.
        var it = await Open(Pdf("rest.pdf", Page([.. Report, "Invoice", "Date: 03.04.2021"]), Wide([.. Report, "Invoice"]), Page(Report)), auto: false);
        async Task<int[]> Rest(RestFilter f, string text = "", string pages = "")
        {
            var n = await _ws.ApplyRestAsync(it, new RestOptions { Slot = 0, Filter = f, Text = text, Pages = pages, DateMode = RestDate.Fixed, FixedDate = "01.01.2024" }, null);
            var got = Pages(it);
            // The count returned must equal the pages stamped, and every stamp must carry the
            // fixed date.
            Assert.Equal(n, got.Length);
            Assert.All(it.Places.Values.SelectMany(l => l), p => Assert.Equal("01.01.2024", p.Date));
            // Undo clears this run before the next filter is tried.
            _ws.Undo(it);
            return got;
        }
        Assert.Equal(new[] { 0, 1, 2 }, await Rest(RestFilter.All));
        Assert.Equal(new[] { 0, 2 }, await Rest(RestFilter.Portrait));
        Assert.Equal(new[] { 1 }, await Rest(RestFilter.Landscape));
        // "invoice" matches "Invoice", so the text filter ignores case.
        Assert.Equal(new[] { 0, 1 }, await Rest(RestFilter.Text, "invoice"));
        Assert.Equal(new[] { 0 }, await Rest(RestFilter.HasDate));
        Assert.Equal(new[] { 1, 2 }, await Rest(RestFilter.NoDate));
        // "3" is 1-based and selects page index 2.
        Assert.Equal(new[] { 2 }, await Rest(RestFilter.Pages, pages: "3"));
    }

    [Fact]
    public async Task StampingAllPagesCountsThePagesItStamps()
    {
        _ws.Settings.Pages = PageMode.FirstPage;
        var it = await Open(Pdf("all.pdf", Page(Report), Page(Report), Page(Report)));
        // Page 0 already has its stamp, so the notice counts only the 2 pages stamped now.
        await _ws.ApplyEverywhereAsync(it);
        Assert.Equal(new[] { 0, 1, 2 }, Pages(it));
        Assert.Contains("Stamps applied on 2 pages.", Notices());
        _ws.Undo(it);
        // The same call returns the count and a null error.
        Assert.Equal((2, (string?)null), await _ws.ApplyAllPagesAsync(it, 0));
        Assert.Equal(new[] { 0, 1, 2 }, Pages(it));
        // A page that can't be read stops the run with its error, and no success is told.
        _ws.Undo(it);
        File.Delete(it.Path);
        // Dropping the rasterizer's cached copy makes the deleted file really fail to read.
        PdfRasterizer.Forget(it.Path);
        lock (_notices) _notices.Clear();
        // The read error comes back in Error, and no success notice is raised.
        Assert.NotNull((await _ws.ApplyAllPagesAsync(it, 0)).Error);
        Assert.DoesNotContain(Notices(), n => n.Contains("applied on"));
    }

    [Fact]
    public async Task ExistingStampIsMarkedRedetectedAndKeptFromAnalysis()
    {
        var it = await Open(Pdf("e.pdf", (595, 842, Text(780, Report) + Frame), Page(Report)), auto: false);
        var at = new PointF(470, 727);
        // Clicking the frame's centre finds the stamp there and marks it.
        Assert.Equal("found", await _ws.ToggleExistingAsync(it, 0, -1, at));
        var mark = it.Existing[0].Single();
        // The mark's width lies near the frame's 140 plus its 5-unit line width, between 130 and
        // 170.
        Assert.True(mark.Box.Contains(at) && mark.Box.Width is > 130 and < 170, mark.Box.ToString());
        // The frame is set by hand to a 40 x 20 size; detecting again finds the stamp and restores
        // the detected box.
        _ws.FrameExisting(it, 0, 0, new SizeF(40, 20));
        Assert.Equal("found", await _ws.DetectExistingAsync(it, 0, 0));
        Assert.Equal(mark.Box, it.Existing[0][0].Box);
        Assert.Null(_ws.SetAuto(it, 0, true));
        await Settled(it);
        // Page 0 already carries a stamp, so automatic placement puts one only on page 1.
        Assert.Equal(new[] { 1 }, Pages(it));
        Assert.Equal("removed", await _ws.ToggleExistingAsync(it, 0, -1, at));
        // Toggling at the same point again removes the mark, and the page's entry goes with it.
        Assert.Empty(it.Existing);
    }

    [Fact]
    public async Task CommentsAreAddedRepliedResolvedAndRemoved()
    {
        var it = await Open(Pdf("c.pdf", Page(Report)), auto: false);
        // The id is left empty and comes back on the added comment.
        var c = _ws.AddComment(it, new PdfComment("", 0, "note", 10, 10, 20, 20, null, null, "", "Check", "", default, null!, false));
        // Reply text is trimmed.
        _ws.ReplyComment(it, c.Id, " Done ");
        _ws.UpdateComment(it, c.Id, null, null, true, null);
        Assert.True(it.Comments.Single() is { Resolved: true, Text: "Check" } got && got.Replies.Single().Text == "Done");
        _ws.RemoveComment(it, c.Id);
        Assert.Empty(it.Comments);
        // A page beyond the document or an unknown kind is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => _ws.AddComment(it, c with { Page = 3 }));
        Assert.Throws<ArgumentException>(() => _ws.AddComment(it, c with { Kind = "blob" }));
    }

    /// <summary>
    /// Sums up the placements by page, the existing marks, the issues and the comment texts in one
    /// string, so a project reloaded from disk can be compared with a single assertion.
    /// </summary>
    static string State(PdfItem it) => string.Join(";", it.Places.OrderBy(kv => kv.Key).SelectMany(kv => kv.Value.Select(p => $"{kv.Key}/{p.Slot}/{p.Copy}/{p.Rect}")))
        + "|" + string.Join(";", it.Existing.SelectMany(kv => kv.Value.Select(m => $"{kv.Key}/{m.Slot}/{m.At}")))
        + "|" + string.Join(";", it.Issues.Select(i => $"{i.Page}/{i.Kind}/{i.Resolved}")) + "|" + string.Join(";", it.Comments.Select(c => c.Text));

    [Fact]
    public async Task AProjectSavedAndOpenedAgainGivesTheSameState()
    {
        var it = await Open(Pdf("p.pdf", Page("Date: 03.04.2021", "Due 01.06.2025"), Page(Report)));
        var png = Path.Combine(_dir, "logo.png");
        using (var b = new Bitmap(8, 8)) b.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        // The logo is imported first and the rule gets the imported path.
        _ws.SetRule(it, 0, new PlacementRule { LogoPath = Workspace.ImportLogo(png) }, dateFromPage: true);
        await Settled(it);
        await _ws.PlaceSlotAtAsync(it, 0, 1, new PointF(100, 700));
        await _ws.ToggleExistingAsync(it, 1, -1, new PointF(40, 40));
        _ws.AddComment(it, new PdfComment("", 1, "note", 1, 1, 5, 5, null, null, "", "Look", "", default, null!, false));
        var before = State(it);
        var proj = Path.Combine(_dir, "p.signpdf");
        Assert.True(await _ws.SaveProjectAsync(it, proj));
        _ws.Remove(it);
        var back = _ws.AddFiles(new[] { proj }).Single();
        await Settled(back);
        Assert.Equal(before, State(back));
        // Two dates on page 0 leave a ChooseDate issue open, so the reloaded item still needs a
        // check.
        Assert.Equal(ItemStatus.NeedsCheck, back.Status);
        // The logo the project brings is there for the slot's rule.
        Assert.True(File.Exists(back.Slots[0].Rule.LogoPath));
    }

    [Fact]
    public async Task SigningStopsAtTheLicenceAndTheStepsAfterItWriteTheStamps()
    {
        var it = await Open(Pdf("sign.pdf", Page(Report), Page(Report)));
        // stamp.move turns the first page's stamp, which is then re-drawn upright when written.
        _ws.MoveStamp(it, 0, 0, it.Places[0][0].Rect, 20, spread: false);
        // Without a verified licence nothing is signed and Save As fails; each attempt raises the
        // licence notice once, so two are counted.
        Assert.Equal(0, await _ws.SignAsync(new[] { it }));
        Assert.False(await _ws.SaveAsAsync(it, Path.Combine(_dir, "as.pdf")));
        Assert.Equal(2, Notices().Count(n => n == "The license couldn't be verified. Connect to the internet and try again."));
        var target = Path.Combine(_dir, "signed.pdf");
        using (var copies = new StampCopies(_ws.StampsOf(it).Get))
        {
            // PlacesToSave is private, so it is called through reflection with stamp copies drawn
            // from the library; both pages yield one entry each.
            var places = (List<(int, RectangleF, Bitmap, float)>)typeof(Workspace)
                .GetMethod("PlacesToSave", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(_ws, new object[] { copies, it })!;
            Assert.Equal(2, places.Count);
            PdfStamper.Stamp(it.Path, target, places, it.Existing.Keys.ToList(), null, it.Comments.ToList());
        }
        // The upright stamp lands where it was placed; Stamp itself checked the turned one's bounding box.
        var placed = it.Places.Where(kv => kv.Key > 0).ToDictionary(kv => kv.Key, kv => (it.Pages[kv.Key].VisualWidth, kv.Value.Select(p => p.Rect).ToList()));
        Assert.Empty(StampVerifier.Check(it.Path, target, placed));
        // The signed copy's pages are known as stamped: analysis leaves them, and so does its project.
        var signed = await Open(target);
        // The signed file's pages are recognised as already stamped, so analysis places nothing on
        // them.
        Assert.Equal(new[] { 0, 1 }, signed.SavedPages.OrderBy(p => p));
        Assert.Empty(signed.Places);
        var proj = Path.Combine(_dir, "signed.signpdf");
        Assert.True(await _ws.SaveProjectAsync(signed, proj));
        _ws.Remove(signed);
        var back = _ws.AddFiles(new[] { proj }).Single();
        await Settled(back);
        // The project keeps both saved pages.
        Assert.Equal(2, back.SavedPages.Count);
    }

    [Fact]
    public async Task ImpactListsThePagesAChangeWouldTouchAndACustomSpotMoves()
    {
        var it = await Open(Pdf("i.pdf", Page(Report), Page(Report), Page(Report)));
        // Custom placement is what makes a move on one page apply to the others.
        _ws.SetPlacement(it, 0, HPosition.Custom, 45, false, "", false);
        await Settled(it);
        // Moving page 0's stamp would affect pages 1 and 2; with the last numeric argument 1
        // instead of 0, nothing is listed.
        Assert.Equal(new[] { 1, 2 }, _ws.Impact("move", 0, it, 0, 0, null).Single().Pages);
        Assert.Empty(_ws.Impact("move", 0, it, 0, 1, null));
        _ws.SetStampDate(it, 1, 0, "02.02.2022");
        // Page 1 already shows the new date, so only pages 0 and 2 would change.
        Assert.Equal(new[] { 0, 2 }, _ws.Impact("date", 0, it, 0, 0, "02.02.2022").Single().Pages);
        // With no item given, every open document is listed: here this one with its 3 pages.
        var all = _ws.Impact("remove", 0, null, 0, 0, null).Single();
        Assert.Equal((it.Id, 3), (all.Id, all.Pages.Count));
        Assert.Equal(new[] { 0, 1, 2 }, _ws.Impact("rule", 0, it, 0, 0, null).Single().Pages);
        // A stamp moved by hand on page 2 follows the custom spot moved on page 0.
        var r = it.Places[2][0].Rect;
        // The hand move stays on page 2; the move on page 0 that follows is spread, and the test
        // waits up to 20 seconds for its notice.
        _ws.MoveStamp(it, 2, 0, r with { X = 50 }, 0, spread: false);
        _ws.MoveStamp(it, 0, 0, r with { X = 200, Y = 500 }, 0);
        for (int i = 0; i < 400 && !Notices().Any(n => n.StartsWith("Position applied")); i++) await Task.Delay(50);
        Assert.Equal(200, it.Places[2][0].Rect.X, 0);
        Assert.Equal(500, it.Places[2][0].Rect.Y, 0);
    }

    [Fact]
    public async Task APdfOpenForStampsOpensForConversionInConvertMode()
    {
        var it = await Open(Pdf("c.pdf", Page(Report)), auto: false);
        // The already-open item is reused and switched to the convert tool.
        Assert.Same(it, _ws.OpenForConvert(it.Path));
        Assert.Equal("convert", it.Tool);
    }

    [Fact]
    public void UntitledPagesGroupByTheirOwnLook()
    {
        // Three untitled pages: the second 0.06 from the first, within the gap for one title (0.08) but past
        // the one for no title (0.045); the third 0.01 from the first.
        var kinds = Enumerable.Repeat(new PageKind("", "#fără text|portrait", null, null), 3).ToList();
        // Page 1 lies 0.06 from page 0 and 0.05 from page 2, both past the 0.045 gap, while page 2
        // lies 0.01 from page 0, so only pages 0 and 2 join.
        var groups = PageGroups.Types(kinds, new[] { new[] { 0f }, new[] { 0.06f }, new[] { 0.01f } });
        Assert.Equal(new[] { new[] { 0, 2 }, new[] { 1 } }, groups.Select(g => g.Pages.ToArray()));
    }

    [Fact]
    public async Task ErrorPaths()
    {
        var it = await Open(Pdf("x.pdf", Page(Report)), auto: false);
        // Page 4 doesn't exist in a one-page file: no error text, and copy -1.
        Assert.Equal(((string?)null, -1), await _ws.PlaceSlotAtAsync(it, 0, 4, new PointF(1, 1)));
        Assert.Equal("", await _ws.ToggleExistingAsync(it, 4, -1, PointF.Empty));
        // A day that doesn't exist in its month fails in both directions.
        Assert.Null(_ws.FromIso("2021-02-30"));
        Assert.Null(_ws.ToIso("31.02.2021"));
        _ws.Remove(it);
        // After removal the item can't be found, and saving it to the cloud reports failure.
        Assert.Null(_ws.Find(it.Id));
        Assert.False(await _ws.SaveToCloudAsync(it));
    }
}
