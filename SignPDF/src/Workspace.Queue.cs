using System.IO.Compression;

namespace SignPDF;

/// <summary>Coada de fișiere + ce se vede acum. Un singur loc care decide starea.</summary>
sealed partial class Workspace : IDisposable
{
    /// <summary>Suprapunerile unei singure pagini — exact ce îi mută pe ceilalţi, fără restul
    /// documentului: o modificare locală pe fişier rămâne locală.</summary>
    static bool SamePage(PdfItem it, DocSnapshot a, DocSnapshot b, int page)
    {
        a.Places.TryGetValue(page, out var pa);
        b.Places.TryGetValue(page, out var pb);
        // Placements are compared in order after Norm, so the same placements in a different order
        // count as a changed page.
        if (!(pa ?? []).Select(p => Norm(it, p)).SequenceEqual((pb ?? []).Select(p => Norm(it, p))))
            return false;
        a.Existing.TryGetValue(page, out var ea);
        b.Existing.TryGetValue(page, out var eb);
        if (!(ea ?? []).SequenceEqual(eb ?? [])) return false;
        if (a.Manual.Contains(page) != b.Manual.Contains(page)) return false;
        // Issues are compared through a sorted text key, so their list order does not matter but a
        // change to Resolved does.
        return IssuesKey(a, page) == IssuesKey(b, page);
    }

    /// <summary>Avertismentele unei pagini, ca text: ce rezolvat-acceptat azi de altul să nu
    /// iasă la iveală, iar o rezolvare nouă să se vadă imediat.</summary>
    static string IssuesKey(DocSnapshot s, int page) =>
        string.Join(';', s.Issues.Where(i => i.Page == page).OrderBy(i => i.Slot).ThenBy(i => i.Kind)
                          .Select(i => $"{i.Slot}|{i.Kind}|{i.Resolved}"));

    /// <summary>
    /// Union of every page that has placements, existing marks, a manual flag or an issue in any
    /// snapshot; a page with none of these is never compared.
    /// </summary>
    static IEnumerable<int> Pages(params DocSnapshot[] all) =>
        all.SelectMany(s => s.Places.Keys.Concat(s.Existing.Keys).Concat(s.Manual)
                                         .Concat(s.Issues.Select(i => i.Page))).Distinct();

    static List<int> ChangedPages(PdfItem it, DocSnapshot a, DocSnapshot b) =>
        Pages(a, b).Where(p => !SamePage(it, a, b, p)).Order().ToList();

    /// <summary>Documentul aşa trage un singur collaborator: pe lista lui locală, cu
    /// modificările lui neîmpinse, rămân doar suprapunile şi paginile de altcineva —
    /// restul, inclusiv ce a apăsat altul din toolbar, stă la locul lui.</summary>
    static DocSnapshot WithPages(DocSnapshot dst, DocSnapshot src, ICollection<int> pages)
    {
        var places = dst.Places.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
        var existing = dst.Existing.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
        var manual = dst.Manual.ToHashSet();
        // Issues on the pages being replaced are dropped first and then taken only from src, so
        // issues from dst and src are never both kept for the same page.
        var issues = dst.Issues.Where(i => !pages.Contains(i.Page)).Select(Clone).ToList();
        foreach (var p in pages)
        {
            places.Remove(p);
            // Empty lists are not copied, so a page with nothing on it has no key, the same as a
            // page that was never filled.
            if (src.Places.TryGetValue(p, out var pl) && pl.Count > 0) places[p] = pl.ToList();
            existing.Remove(p);
            if (src.Existing.TryGetValue(p, out var ex) && ex.Count > 0) existing[p] = ex.ToList();
            manual.Remove(p);
            if (src.Manual.Contains(p)) manual.Add(p);
            issues.AddRange(src.Issues.Where(i => i.Page == p).Select(Clone));
        }
        // Manual pages are stored sorted so two snapshots with the same pages build the same
        // array.
        return new DocSnapshot(places, manual.Order().ToArray(), issues, existing);
    }

    /// <summary>Aduce în documentul aflat pe ecran ce au împins ceilalţi, fără să-i atingă pe
    /// ale tale: altfel pânza se golea în timp ce scriai.</summary>
    void ApplyState(PdfItem it, DocSnapshot s)
    {
        it.Places = s.Places.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
        it.Manual.Clear();
        foreach (var p in s.Manual) it.Manual.Add(p);
        it.Issues = s.Issues.Select(Clone).ToList();
        it.Existing = s.Existing.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
        RefreshStatus(it);
    }

    /// <summary>Ce a făcut altul, tradus în ale mele: OT-ul îl citeşte şi mută doar paginile
    /// unde versiunea lui coincide cu punctul de plecare al acestei copii.</summary>
    public async Task<List<int>?> PullCloudAsync(PdfItem it, bool force = false)
    {
        if (it.CloudId is null || !_items.Contains(it)) return null;
        // A pull already in flight only flags a rerun; the finally block starts one more pull
        // after it ends, so bursts of notifications collapse into at most one extra pull.
        if (it.CloudPulling) { it.CloudPullAgain = true; return []; }
        it.CloudPulling = true;
        var tmp = Path.Combine(Path.GetTempPath(),
            $"signpdf_live_{Guid.NewGuid():N}.signpdf");
        try
        {
            await PullCommentsAsync(it);       // comentariile — pe cont, nu per versiune
            var (version, bytes) = await CloudStorage.ProjectAsync(it.CloudId!);
            // Without force, a version not newer than the one already seen is skipped and reported
            // as no changes.
            if (bytes is null || (version <= it.CloudVersion && !force)) return [];

            await File.WriteAllBytesAsync(tmp, bytes);
            DocSnapshot remote;
            List<int> fresh;
            bool refused;
            using (var z = ZipFile.OpenRead(tmp))
            {
                (remote, fresh, refused) = ProjectState(z, ProjectFile.Read(z), it);
            }
            if (refused) AfterSlotsChanged(null, false);

            var local = Capture(it);
            // With no recorded base, the local state is used as the base, so no page counts as
            // local and every page that differs from the remote is taken from the remote.
            var baseS = it.CloudBase ?? local;     // ce s-a trimis ultima dată
            var all = Pages(local, baseS, remote).ToList();
            // A page that differs from what was last sent counts as local, unpushed work and is
            // never overwritten by the remote copy, even if the remote also changed it.
            var mine = all.Where(p => !SamePage(it, local, baseS, p)).ToHashSet();  // incerte → ale mele
            // Only pages untouched locally and different from the remote are taken from the
            // remote; the result is sorted so callers get page numbers in ascending order.
            var theirs = all
                .Where(p => !mine.Contains(p) && !SamePage(it, local, remote, p))
                .Order().ToList();
            if (theirs.Count > 0)
            {
                ApplyState(it, WithPages(local, remote, theirs));
                // undo nu aduce inapoi ce a facut altul, si nici suprascrie
                for (var k = 0; k < it.UndoSteps.Count; k++)
                    it.UndoSteps[k] = it.UndoSteps[k] with
                        { State = WithPages(it.UndoSteps[k].State, remote, theirs) };
                for (var k = 0; k < it.RedoSteps.Count; k++)
                    it.RedoSteps[k] = it.RedoSteps[k] with
                        { State = WithPages(it.RedoSteps[k].State, remote, theirs) };
            }
            foreach (var p in fresh) it.AutoSlots.Add(p);
            // The remote snapshot becomes the new base even when nothing was applied, so the next
            // pull compares local edits against what the cloud now holds.
            it.CloudBase = remote;
            // Math.Max keeps the version from going backwards when a forced pull returns an older
            // version.
            it.CloudVersion = Math.Max(it.CloudVersion, version);
            // Local pages that differ from the base are pushed right away, unless a save is
            // already running.
            if (mine.Count > 0 && !it.CloudSaving) ScheduleCloudSave(it);   // a mea mută singură
            Touch(it);
            return theirs;
        }
        catch (Exception ex) when (ex is CloudException or AccountException
                                       or IOException or InvalidDataException)
        {
            // Only cloud, account, IO and archive errors are swallowed; any other exception still
            // reaches the caller.
            return [];  // un singur pull care pică nu strică sesiunea
        }
        finally
        {
            // The temporary copy is deleted on every path; a failed delete is ignored so the
            // pulling flag is still cleared below.
            try { File.Delete(tmp); } catch { }
            it.CloudPulling = false;
            if (it.CloudPullAgain)
            {
                it.CloudPullAgain = false;
                _ = PullCloudAsync(it);
            }
        }
    }

    public List<PdfItem> AddFiles(IEnumerable<string> paths)
    {
        var pdfs = new List<string>();
        var projects = new List<PdfItem>();
        foreach (var raw in paths)
        {
            if (File.Exists(raw) && raw.EndsWith(ProjectFile.Extension, StringComparison.OrdinalIgnoreCase))
            {
                var proj = OpenProject(raw, null);
                if (proj is not null) projects.Add(proj);
            }
            else if (Directory.Exists(raw))
                pdfs.AddRange(Directory.GetFiles(raw, "*.pdf", SearchOption.TopDirectoryOnly));
            else if (File.Exists(raw) && raw.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                pdfs.Add(raw);
        }

        var added = new List<PdfItem>();
        // Paths are made absolute and compared case-insensitively, so the same PDF reached through
        // a folder and through a direct path is only added once.
        foreach (var path in pdfs.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var existing = _items.FirstOrDefault(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                // A PDF already open in convert mode is switched to stamp mode and returned with
                // the projects instead of being added twice.
                if (existing.Tool == "convert")
                {
                    SwitchToStamp(existing);
                    projects.Add(existing);
                }
                continue;
            }
            var item = new PdfItem { Path = path, Status = ItemStatus.Analyzing };
            GiveSlots(item, null);
            PdfRasterizer.Preload(path);   // randarea paginilor pleacă din clipa adăugării
            _items.Add(item);
            added.Add(item);
            _s.AddRecent(path);
        }
        // Proiectele mai întâi: datele bune se văd numaidecât.
        var all = projects.Concat(added).ToList();
        if (all.Count == 0) return all;   // imagini, foldere fără PDF…
        QueueSave();
        Touch();
        // New files are analysed one after another, not in parallel; the call is not awaited, so
        // AddFiles returns while analysis is still running.
        if (added.Count > 0) _ = AnalyzeInOrderAsync(added);
        return all;
    }

    /// <summary>Ca <see cref="AddFiles"/>, dar pentru F7: dacă fișierul e deja încărcat
    /// ca stampilă, devine Convert și-și păstrează metoda de randare ca să existe şi
    /// imaginile paginilor care trebuie încărcate în API — o stampilă există doar după o conversie.</summary>
    public PdfItem? OpenForConvert(string path)
    {
        if (!File.Exists(path) || !path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) return null;
        path = Path.GetFullPath(path);
        var item = _items.FirstOrDefault(i => string.Equals(i.Path, path, StringComparison.OrdinalIgnoreCase));
        // An already loaded document switches to convert mode and keeps the pages it has read.
        if (item is not null) { item.Tool = "convert"; QueueSave(); Touch(item); return item; }

        item = new PdfItem { Path = path, Status = ItemStatus.Analyzing, Tool = "convert" };
        GiveSlots(item, null);
        PdfRasterizer.Preload(path);
        _items.Add(item);
        _s.AddRecent(path);
        QueueSave();
        Touch();
        // Fără analiză manuală — la final tot trecem prin API ca să scoatem lista exactă de pagini.
        LoadProjectPagesAsync(item, L.T("Opening the document"));
        return item;
    }

    /// <summary>PDF-ul trece în modul Stamp şi e analizat din nou.</summary>
    public void SwitchToStamp(PdfItem it)
    {
        if (it.Tool == "stamp") return;
        it.Tool = "stamp";
        it.Status = ItemStatus.Analyzing;
        Touch(it);
        AnalyzeInOrderAsync([it]);
    }

    async Task AnalyzeInOrderAsync(IEnumerable<PdfItem> items)
    {
        foreach (var it in items) await AnalyzeAsync(it);
    }

    public void Remove(PdfItem it)
    {
        // Bumping Version first lets a render still in progress see that its document is gone.
        it.Version++;                        // redarea aflată în curs ştie că documentul a dispărut
        PdfRasterizer.Forget(it.Path);
        _items.Remove(it);
        it.Stamps?.Dispose();
        it.Stamps = null;
        if (Current == it) Current = null;
        // proiectul importat de pe ecran e un fişier temporar
        ForgetProjectCopy(it);
        Touch();
    }

    /// <summary>Paginile pe care se aplică F1–F4 pentru un document cu n pagini.
    /// Acelaşi criteriu ca la suprapuneri: o mişcare trece de toate paginile — documentul
    /// deschis — doar dacă e totală, pe toate. O continuare de sus ori de jos după
    /// <see cref="CoverageKnown"/> e incompletă, iar o incompletă deschidea ascunsul.</summary>
    IEnumerable<int> TargetPages(int n) => n == 0 ? [] : _s.Pages switch
    {
        PageMode.AllPages => Enumerable.Range(0, n),
        PageMode.FirstPage => [0],
        PageMode.Custom => PageRanges.Parse(_s.CustomPages, n),
        _ => [n - 1],
    };

    // ─────────────────────────── ANALIZĂ ───────────────────────────

    /// <summary>Reanalizează toate PDF-urile deja încărcate (după schimbarea opțiunilor).</summary>
    public async Task ReanalyzeAllAsync()
    {
        if (_items.Count == 0) return;
        foreach (var it in _items.ToList())
            await AnalyzeAsync(it);
    }

    /// <summary>Şterge ştampilele şi avertismentele documentului; pasul se poate anula.</summary>
    public void ClearStamps(PdfItem it)
    {
        // The state is recorded before clearing, so undo brings back the removed stamps.
        Record(it, L.T("Remove Stamps"));
        it.Places.Clear();
        it.Manual.Clear();
        it.Existing.Clear();
        it.Issues.Clear();
        // Analyzing and Error are left as they are, so clearing does not hide a running analysis
        // or a failure.
        if (it.Status is not (ItemStatus.Analyzing or ItemStatus.Error))
            it.Status = ItemStatus.Ready;
        Touch(it);
        Say(L.T("Stamps removed from {0}.", it.Name), NoticeKind.Info);
    }

    // ─────────────────────────── UNDO ───────────────────────────

    static PageIssue Clone(PageIssue i) => new() { Page = i.Page, Slot = i.Slot, Kind = i.Kind, Dates = i.Dates.ToList(), Resolved = i.Resolved };

    static DocSnapshot Capture(PdfItem it) => new(
        it.Places.ToDictionary(kv => kv.Key, kv => kv.Value.ToList()),
        it.Manual.ToArray(), it.Issues.Select(Clone).ToList(),
        it.Existing.ToDictionary(kv => kv.Key, kv => kv.Value.ToList()));

    void Restore(PdfItem it, DocSnapshot s)
    {
        it.Places = s.Places.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
        it.Manual.Clear();
        foreach (var p in s.Manual) it.Manual.Add(p);
        it.Issues = s.Issues.Select(Clone).ToList();
        it.Existing = s.Existing.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
        RefreshStatus(it);
        ScheduleCloudSave(it);
        Touch(it);
    }

    /// <summary>Tot ce schimbă documentul ca date — pagini, limbă, poziție comună,
    /// opțiuni, manual. Zoom-ul și opțiunile de randare nu: acelea nu mută nimic pentru
    /// alţii şi ar face AIurea o revenire în dreptul codului.</summary>

    void Record(PdfItem it, string label)
    {
        it.UndoSteps.Add(new HistoryStep(label, Capture(it)));
        // The oldest step is dropped once the count passes MaxHistory, so the history never
        // exceeds that limit.
        if (it.UndoSteps.Count > MaxHistory) it.UndoSteps.RemoveAt(0);
        // Any new recorded change removes the redo steps.
        it.RedoSteps.Clear();
        ScheduleCloudSave(it);
    }

    /// <summary>Documentul trimis a zis da — fixăm ce s-a aprobat. Acest pas nu se anulează:
    /// selectarea declaraţiei de operaţie era tot o undo.</summary>
    static void ClearHistory(PdfItem it)
    { it.UndoSteps.Clear(); it.RedoSteps.Clear(); }

    public void Undo(PdfItem it, int count = 1)
    {
        for (int i = 0; i < count && it.UndoSteps.Count > 0; i++)
        {
            var step = it.UndoSteps[^1]; it.UndoSteps.RemoveAt(it.UndoSteps.Count - 1);
            // The current state is saved onto the redo stack before the step is restored, so Redo
            // can return to it; Redo below does the same in reverse.
            it.RedoSteps.Add(new HistoryStep(step.Label, Capture(it)));
            Restore(it, step.State);
        }
    }

    public void Redo(PdfItem it, int count = 1)
    {
        for (int i = 0; i < count && it.RedoSteps.Count > 0; i++)
        {
            var step = it.RedoSteps[^1]; it.RedoSteps.RemoveAt(it.RedoSteps.Count - 1);
            it.UndoSteps.Add(new HistoryStep(step.Label, Capture(it)));
            Restore(it, step.State);
        }
    }

    // ── Project (.signpdf) ──────────────────────────────────────────────
    static string ProjectsCache => Path.Combine(AppSettings.Dir, "proiecte");
    static bool InCache(string path)
    {
        var full = Path.GetFullPath(path);
        // The trailing separator stops a sibling folder whose name only starts with the cache name
        // from counting as inside the cache.
        var dir = Path.GetFullPath(ProjectsCache) + Path.DirectorySeparatorChar;
        return full.StartsWith(dir, StringComparison.OrdinalIgnoreCase);
    }
    // Acasă = unde ai ajuns prin tine: folderul PDF-ului deschis direct, sau folderul
    // proiectului — care și el e o alegere a ta.
    // Fișierele OT-ului se scriu lângă PDF, dar proiectul deschis din Trimise stă în
    // rădăcina temp-ului şi OT-ul îl respinge orice cale i-ai da — deci numai proiectele
    // cu adevărat ale tale.
    public static string HomeDir(PdfItem it) =>
        Path.GetDirectoryName(InCache(it.Path) && it.ProjectPath is not null ? it.ProjectPath : it.Path)!;
    public static string BaseName(PdfItem it) => Path.GetFileNameWithoutExtension(it.Path);

    public async Task<bool> SaveProjectAsync(PdfItem it, string target)
    {
        // Saving is refused while analysis is running or the document has no pages.
        if (it.Status == ItemStatus.Analyzing || it.Pages.Count == 0)
        { Say(L.T("Wait until the document analysis finishes."), NoticeKind.Warning); return false; }
        target = Path.GetFullPath(target);
        var (data, slots) = ProjectSnapshot(it);
        try
        {
            await Task.Run(() => ProjectFile.Save(target, it.Path, data, slots));
            it.ProjectPath = target;
            _s.AddRecent(target);
            QueueSave();
            Say(L.T("Project saved: ") + target, NoticeKind.Success);
            return true;
        }
        catch (Exception ex) { Say(L.T("The project couldn't be saved: ") + Friendly(ex), NoticeKind.Error); return false; }
        finally { Touch(it); }
    }
}
