using System.Drawing;
using System.IO.Compression;
using System.Text.Json;

namespace SignPDF;

/// <summary>
/// Document workspace: the queue of PDFs in view, their stamping plan and the work of
/// saving them.
/// </summary>
internal sealed partial class Workspace : IDisposable
{
    /// <summary>
    /// Copies a document's plan into a project: the details that don't depend on the
    /// user's stamps (pages, sizes, angles, dates...), the stamps it uses, and its work
    /// so far (comments, issues, marks...). That way a project sent
    /// by another user shows their comments and their pending stamps, too.
    /// </summary>
    (ProjectData, List<(ProjectSlot, StampSlot)>) ProjectSnapshot(PdfItem it)
    {
        // Only the stamps the document uses, by their number in its own list.
        var kept = it.Places.Values.SelectMany(l => l).Select(p => p.Slot)
            .Concat(it.AutoSlots).Concat(it.Existing.Values.SelectMany(l => l).Select(m => m.Slot))
            .Where(k => k >= 0 && k < it.Slots.Count).Distinct().OrderBy(k => k).ToList();
        var slots = kept.Select(k => (new ProjectSlot(k, SlotName(it, k), it.Slots[k].Date, $"stampile/{k}{StampFile.Extension}"),
                                      it.Slots[k])).ToList();
        var places = it.Places.SelectMany(kv => kv.Value.Select(p => new ProjectPlace(kv.Key,
            p.Slot, p.Copy, p.Rect.X, p.Rect.Y, p.Rect.Width, p.Rect.Height, p.Scale, p.Angle,
            p.Fits, p.Dark, p.Pending, p.Added, p.Date ?? (p.Slot < it.Slots.Count ? it.Slots[p.Slot].Date : null),
            p.Risk, p.Moved))).ToList();
        var issues = it.Issues.Select(i => new ProjectIssue(i.Page, i.Slot, i.Kind,
            i.Dates.Select(d => new ProjectDate(d.Date, d.Raw, d.Box.X, d.Box.Y, d.Box.Width, d.Box.Height, d.Index)).ToList(), i.Resolved)).ToList();
        var data = new ProjectData(ProjectFile.Version, Path.GetFileName(it.Path),
            // A file that comes from the cache is another project copy of the PDF: the
            // real origin is where the original document is.
            InCache(it.Path) ? it.OriginalPath ?? "" : it.Path, it.OutputPath,
            slots.Select(s => s.Item1).ToList(), it.AutoSlots.Order().ToList(), places, it.Manual.Order().ToList(),
            issues, DateTime.Now, it.Existing.SelectMany(kv => kv.Value.Select(m =>
                new ProjectMark(kv.Key, m.Slot, m.Box.X, m.Box.Y, m.Box.Width, m.Box.Height, m.At.X, m.At.Y))).ToList(),
            // A cloud document's comments belong to the account, not to the project.
            it.CloudId != null ? null : it.Comments.ToList());
        return (data, slots);
    }

    /// <summary>
    /// Opens a project: copies its stamps into this device and recovers its plan.
    /// </summary>
    PdfItem OpenProject(string path, string pdf = null)
    {
        path = Path.GetFullPath(path);
        if (_items.Any(i => string.Equals(i.ProjectPath, path, StringComparison.OrdinalIgnoreCase)))
        {
            Say(L.T("The project is already open."), NoticeKind.Info);
            return null;
        }
        try
        {
            using var zip = ZipFile.OpenRead(path);
            var project = ProjectFile.Read(zip);
            if (pdf == null)
            {
                // If the original document is where the project was saved, open it
                // there (so the new copies go next to it). If it's not there, or it's
                // already open, the one that came with the project is used.
                if (project.OriginalPath.Length > 0 && ProjectFile.SamePdf(zip, project.OriginalPath)
                    && !_items.Any(i => string.Equals(i.Path, project.OriginalPath, StringComparison.OrdinalIgnoreCase)))
                    pdf = project.OriginalPath;
                else
                {
                    pdf = Path.Combine(ProjectsCache, Guid.NewGuid().ToString("N")[..8], Path.GetFileName(project.FileName));
                    ProjectFile.ExtractPdf(zip, pdf);
                }
            }
            var it = new PdfItem { Path = pdf, Status = ItemStatus.Analyzing, ProjectPath = path,
                                   OriginalPath = project.OriginalPath, OutputPath = project.OutputPath };
            GiveSlots(it);
            var (state, added, slotsChanged) = ProjectState(zip, project, it);
            it.Places = state.Places;
            foreach (var k in added) it.AutoSlots.Add(k);
            foreach (var p in state.Manual) it.Manual.Add(p);
            it.Existing = state.Existing;
            it.Issues = state.Issues;
            if (slotsChanged) AfterSlotsChanged(null, false);
            PdfRasterizer.Preload(pdf);
            _items.Add(it);
            _s.AddRecent(path);
            QueueSave();
            _ = LoadProjectPagesAsync(it);
            return it;
        }
        catch (Exception ex)
        {
            Say(L.T("The project couldn't be opened: ") + Friendly(ex), NoticeKind.Error);
            return null;
        }
    }

    /// <summary>
    /// Copies a project's stamps into this device: the settings and date of every stamp
    /// already known are updated; unknown ones are created. Returns the document's plan,
    /// its automatic stamps and whether the library changed.
    /// </summary>
    (DocSnapshot state, List<int> added, bool slotsChanged) ProjectState(ZipArchive zip,
        ProjectData project, PdfItem it)
    {
        // project slot number → this device's.
        var map = new Dictionary<int, int>();
        var slotsChanged = false;
        foreach (var ps in project.Slots)
        {
            var (_, des, inner, settings) = ProjectFile.LoadStamp(zip, ps.File);
            var match = FindSlot(it.Slots, ps.Name, des, inner);
            if (match >= 0)
            {
                // Its settings (size, margin, placement, style, automation) are copied onto
                // the matching stamp. The image the project brings replaces the
                // device's copy of the same stamp.
                var cur = it.Slots[match];
                var olds = new[] { cur.Design.SignaturePath, cur.Design.SignatureSourcePath, cur.Rule.LogoPath };
                StampFile.Apply(cur, settings);
                cur.Design.SignaturePath = des.SignaturePath;
                cur.Design.SignatureSourcePath = des.SignatureSourcePath;
                foreach (var old in olds)
                    if (!string.IsNullOrEmpty(old) && InAppDir(old) && !SlotUsesFile(old))
                        try { File.Delete(old); } catch { }
                it.Slots[match].Date = ps.Date;                    // the document's date is its own, not the library's
                it.Slots[match].DateTouched = true;
            }
            else
            {
                var sl = new StampSlot { Name = UniqueSlotName(ps.Name), Design = des, InnerText = inner,
                                         Date = ps.Date, DateTouched = true, Enabled = false };
                StampFile.Apply(sl, settings);
                AddToAll(sl);
                // AddToAll reaches the document's own list once it is on the desk (a pull); a
                // project still opening gets its copy here.
                if (!_items.Contains(it)) it.Slots.Add(sl.Copy());
                match = it.Slots.Count - 1;
                slotsChanged = true;
            }
            map[ps.Index] = match;
            it.ProjectSlots.Add(match);     // which of your own are brought in: left on while opening
        }
        it.Stamps.Rebuild();
        // Its marks belong to the document; they're dropped if the stamp is gone.
        var places = new Dictionary<int, List<Placement>>();
        var existing = new Dictionary<int, List<ExistingMark>>();
        foreach (var p in project.Places.Where(p => map.ContainsKey(p.Slot)))
        {
            if (!places.TryGetValue(p.Page, out var list)) places[p.Page] = list = new();
            list.Add(new Placement(new RectangleF(p.X, p.Y, p.W, p.H), p.Scale, p.Fits,
                                   map[p.Slot], p.Angle) { Copy = p.Copy, Date = p.Date, Dark = p.Dark, Pending = p.Pending, Added = p.Added, Risk = p.Risk, Moved = p.Moved });
        }
        var added = project.AutoSlots.Select(k => map.GetValueOrDefault(k, -1)).Where(k => k >= 0).ToList();
        // The stamps already drawn on the document come back with it, so they
        // aren't included again.
        foreach (var m in project.Marks ?? new())
        {
            var slot = m.Slot < 0 ? -1 : map.GetValueOrDefault(m.Slot, -1);
            if (!existing.TryGetValue(m.Page, out var mark)) existing[m.Page] = mark = new();
            mark.Add(new ExistingMark(slot, m.W > 0 ? new RectangleF(m.X, m.Y, m.W, m.H) : RectangleF.Empty,
                                       new PointF(m.AtX, m.AtY)));
        }
        // The project's issues are kept for the stamps that were brought in.
        var issues = project.Issues.Where(i => map.ContainsKey(i.Slot))
                            .Select(i => new PageIssue { Page = i.Page, Slot = map[i.Slot], Kind = i.Kind,
                                Dates = i.Dates.Select(d => new FoundDate(d.Date, d.Raw, new RectangleF(d.X, d.Y, d.W, d.H), d.Index)).ToList(),
                                Resolved = i.Resolved }).ToList();
        // Comments: the project's are merged with the document's.
        if (project.Comments != null)
            it.Comments = MergeComments(it.Comments, project.Comments);
        return (new DocSnapshot(places, project.Manual.Distinct().Order().ToArray(), issues, existing), added, slotsChanged);
    }

    /// <summary>Reads the pages of a document opened from a project.</summary>
    async Task LoadProjectPagesAsync(PdfItem it, string label = null)
    {
        StartWork(it, label ?? L.T("Opening the project"), 0);
        try
        {
            (it.Pages, it.SavedPages) = await Task.Run(() => PdfStamper.ReadPages(it.Path));
            it.Status = ItemStatus.Ready;
            RefreshStatus(it);
            if (it.Places.Count > 0)
                Say(L.T("Project opened: {0}.", BaseName(it)), NoticeKind.Success);
        }
        catch (Exception ex)
        {
            it.Status = ItemStatus.Error;
            it.Message = Friendly(ex);
        }
        it.Work = null;
        Touch(it);
    }

    /// <summary>The slot with the same name, design and text, or -1.</summary>
    static int FindSlot(List<StampSlot> slots, string name, StampDesign design, string inner)
    {
        var key = DesignKey(design);
        for (int i = 0; i < slots.Count; i++)
        {
            var s = slots[i];
            if (string.Equals(string.IsNullOrWhiteSpace(s.Name) ? L.T("Stamp {0}", i + 1) : s.Name.Trim(), name, StringComparison.Ordinal)
                && s.InnerText == inner && DesignKey(s.Design) == key)
                return i;
        }
        return -1;
    }

    /// <summary>The design without its images (which the project brings and may differ).</summary>
    static string DesignKey(StampDesign d)
    {
        var c = JsonSerializer.Deserialize<StampDesign>(JsonSerializer.Serialize(d));
        c.SignaturePath = "";
        c.SignatureSourcePath = "";
        return JsonSerializer.Serialize(c);
    }

    /// <summary>Whether the file, once resolved, lies inside the app's folder.</summary>
    static bool InAppDir(string f)
    {
        try
        {
            var dir = Path.GetFullPath(AppSettings.Dir);
            if (!Path.EndsInDirectorySeparator(dir)) dir += Path.DirectorySeparatorChar;
            return Path.GetFullPath(f).StartsWith(dir, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Whether some remaining slot uses that file.</summary>
    bool SlotUsesFile(string f) => _s.Slots.Concat(_items.SelectMany(i => i.Slots)).Any(s =>
        string.Equals(s.Design.SignaturePath, f, StringComparison.OrdinalIgnoreCase)
        || string.Equals(s.Design.SignatureSourcePath, f, StringComparison.OrdinalIgnoreCase)
        || string.Equals(s.Rule.LogoPath, f, StringComparison.OrdinalIgnoreCase));

    string UniqueSlotName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) name = L.T("Stamp");
        var taken = Enumerable.Range(0, _s.Slots.Count).Select(k => SlotName(null, k)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(name)) return name;
        var n = name + " (proiect)";
        var c = n;
        for (int i = 2; taken.Contains(c); i++) c = $"{n} {i}";
        return c;
    }

    /// <summary>Deletes the copy a project made of its PDF in the cache.</summary>
    static void ForgetProjectCopy(PdfItem it)
    {
        if (!InCache(it.Path)) return;
        try { Directory.Delete(Path.GetDirectoryName(it.Path)!, true); } catch { }
    }

    /// <summary>Whether a document does have something to save: stamps or comments.</summary>
    public static bool CanSign(PdfItem it) => it.Status is not (ItemStatus.Analyzing or ItemStatus.Error)
        && (it.Places.Count > 0 || it.Comments.Count > 0);

    /// <summary>
    /// Where a document is saved: in its home folder, unless "next to the original" is
    /// turned off and there's an output folder.
    /// </summary>
    public string OutputPathFor(PdfItem it)
    {
        var folder = _s.SameFolder || string.IsNullOrWhiteSpace(_s.OutputFolder)
            ? HomeDir(it) : _s.OutputFolder;
        Directory.CreateDirectory(folder);
        var bare = Path.GetFileNameWithoutExtension(it.Path) + _s.Suffix;
        var p = Path.Combine(folder, bare + ".pdf");
        if (string.Equals(p, it.OutputPath, StringComparison.OrdinalIgnoreCase)) return p;
        for (int i = 2; File.Exists(p); i++) p = Path.Combine(folder, $"{bare} ({i}).pdf");
        return p;
    }

    /// <summary>
    /// The placements as they go into the document: only those the license allows.
    /// </summary>
    List<(int page, RectangleF rect, Bitmap image, float angle)> PlacesToSave(StampCopies copies, PdfItem it)
    {
        if (it.Places.Values.SelectMany(l => l).Any(p => !SlotAllowed(it, p.Slot)))
            Say(L.T("The \"Custom Signature\" stamp isn't included in your plan and wasn't added to the document."), NoticeKind.Warning);
        return copies.PlacesFor(it, k => SlotAllowed(it, k));
    }

    /// <summary>Warns that the original document had a signature and the stamping breaks it.</summary>
    void SaySignatureBroken(PdfItem it) => Say(L.T("{0}: the original document had a digital signature. After stamping, it's no longer valid.", BaseName(it)), NoticeKind.Warning);

    /// <summary>
    /// Whether the license allows saving a document, showing the reason otherwise.
    /// </summary>
    bool LicenseAllowsSaving()
    {
        if (Account.LicenseUsable) return true;
        Say(L.T("The license couldn't be verified. Connect to the internet and try again."), NoticeKind.Error);
        return false;
    }

    /// <summary>
    /// Stamps a document and saves it wherever the user chooses, warning if that breaks
    /// a digital signature it had.
    /// </summary>
    public async Task<bool> SaveAsAsync(PdfItem it, string target)
    {
        if (Busy || !CanSign(it) || !LicenseAllowsSaving()) return false;
        target = Path.GetFullPath(target);
        if (string.Equals(target, it.Path, StringComparison.OrdinalIgnoreCase))
        {
            Say(L.T("The original file can't be overwritten. Choose another name."), NoticeKind.Warning);
            return false;
        }
        SetBusy(true);
        using var copies = new StampCopies(StampsOf(it).Get);
        try
        {
            var arr = PlacesToSave(copies, it);
            StartWork(it, L.T("Saving the document"), 100);
            var prog = new Progress<int>(p => StepWork(it, p));
            var marked = it.Existing.Keys.ToList();
            if (await Task.Run(() => PdfStamper.Stamp(it.Path, target, arr, marked, prog, it.Comments.ToList())))
                SaySignatureBroken(it);
            it.OutputPath = target;
            it.Status = ItemStatus.Signed;
            it.Message = "";
            Say(L.T("Saved and verified ({0} in place): {1}", L.N(arr.Count, "{0} stamp", "{0} stamps"), target), NoticeKind.Success);
            return true;
        }
        catch (Exception ex) { Say(L.T("Saving failed: ") + Friendly(ex), NoticeKind.Error); return false; }
        finally { SetBusy(false); it.Work = null; Touch(it); }
    }

    /// <summary>
    /// Stamps every given document that has something to save.
    /// </summary>
    public async Task<int> SignAsync(IEnumerable<PdfItem> source)
    {
        if (Busy || !LicenseAllowsSaving()) return 0;
        // A document can be saved if it has stamps or comments.
        var work = source.Where(CanSign).ToList();
        if (work.Count == 0) { Say(L.T("No documents with stamps."), NoticeKind.Warning); return 0; }
        SetBusy(true);
        int ok = 0, fail = 0;
        foreach (var it in work)
        {
            using var copies = new StampCopies(StampsOf(it).Get);
            try
            {
                var target = OutputPathFor(it);
                var arr = PlacesToSave(copies, it);
                StartWork(it, L.T("Saving the document"), 100);
                var prog = new Progress<int>(p => StepWork(it, p));
                var marked = it.Existing.Keys.ToList();
                if (await Task.Run(() => PdfStamper.Stamp(it.Path, target, arr, marked, prog, it.Comments.ToList())))
                    SaySignatureBroken(it);
                it.OutputPath = target;
                it.Status = ItemStatus.Signed;
                it.Message = "";
                ok++;
            }
            catch (Exception ex) { it.Status = ItemStatus.Error; it.Message = Friendly(ex); fail++; }
            it.Work = null;
            Touch(it);
        }
        SetBusy(false);
        Say(fail == 0 ? ok == 1 ? L.T("Document signed and verified: the stamps are in place.")
                                : L.T("{0} documents signed and verified: the stamps are in place.", ok)
                      : L.T("{0} documents signed, {1} with errors.", ok, fail),
            fail == 0 ? NoticeKind.Success : NoticeKind.Warning);
        return ok;
    }

    /// <summary>Pages that don't have the slot, among those not yet saved.</summary>
    static List<int> PagesWithout(PdfItem it, int k) => Enumerable.Range(0, it.Pages.Count)
        .Where(p => !it.SavedPages.Contains(p) && !HasExisting(it, p, k) && (!it.Places.TryGetValue(p, out var l) || !l.Any(x => x.Slot == k))).ToList();

    /// <summary>Removes a slot from every page it's on, and its issues too.</summary>
    /// <returns>How many pages the stamp was removed from.</returns>
    public int RemoveSlotFromAllPages(PdfItem it, int k)
    {
        if (Busy || it.Work != null) { Say(L.T("Wait until the current work on the document finishes."), NoticeKind.Warning); return 0; }
        var pages = it.Places.Where(kv => kv.Value.Any(p => p.Slot == k)).Select(kv => kv.Key).ToList();
        if (pages.Count == 0) return 0;
        Record(it, L.T("Remove Stamps"));
        foreach (var p in pages)
        {
            var l = it.Places[p].Where(pl => pl.Slot != k).ToList();
            if (l.Count == 0) { it.Places.Remove(p); it.Manual.Remove(p); }
            else it.Places[p] = l;
        }
        it.Issues.RemoveAll(i => i.Slot == k);
        it.AutoSlots.Remove(k);
        RefreshStatus(it);
        Touch(it);
        Say(L.T("{0} removed from {1}.", SlotName(it, k), L.Pages(pages.Count)), NoticeKind.Success);
        return pages.Count;
    }

    /// <summary>Whether the document has a stamp of that slot drawn on that page.</summary>
    static bool HasExisting(PdfItem it, int page, int slot = -1) =>
        it.Existing.TryGetValue(page, out var l) && l.Any(m => slot < 0 || m.Slot < 0 || m.Slot == slot);
}
