using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace SignPDF;

/// <summary>
/// Local model: opened PDFs, the applied stamps, its own history (per file), annotations and
/// the, also its own, drafts. UI calls are synchronous on the UI thread.
/// </summary>
internal sealed partial class Workspace : IDisposable
{
    const int MaxHistory = 100;
    const int MaxLastDates = 3;
    int _customApply; // number of SaveCustomPositionAsync runs started; a newer run stops an older one
    static int _indexCleaned;
    readonly AppSettings _s;

    public Task<(List<CloudFileInfo> Files, CloudUsage Usage, JsonNode? Team, JsonNode? Shared)> CloudListAsync() => CloudStorage.ListAsync();

    /// <summary>Uploads the document — if the analysis isn't done yet, adoption (and saving the
    /// configuration) waits until it's done, so the upload only has to contain the chosen stamps.</summary>
    public async Task<bool> SaveToCloudAsync(PdfItem it, string? projectId = null)
    {
        // If analysis is still running, wait for it within this same operation
        // (the notification bar doesn't stay for the wait; the upload uploads once everything is adopted).
        while (it.Pages.Count == 0 && it.Status == ItemStatus.Analyzing && _items.Contains(it)) await Task.Delay(250);
        // Also covers a document removed from the desk while waiting, and a failed analysis that
        // left no pages.
        if (it.Pages.Count == 0 || !_items.Contains(it))
        {
            Say(L.T("The document couldn't be opened, so it can't be saved to the cloud."), NoticeKind.Warning);
            return false;
        }
        // Already in the cloud: stamps/annotations are saved separately, not the PDF again
        if (it.CloudId != null) { await WaitForAnalysisAsync(it); await SaveCloudProjectAsync(it); return true; }
        // Captured once: if analysis finishes during the upload, the progress bar still stays with
        // the analysis.
        bool analyzing = it.Status == ItemStatus.Analyzing;
        // If it's still analyzing, the progress bar is busy showing the analysis — the upload happens
        // quietly in the background and the change of state is seen in the card.
        if (!analyzing) StartWork(it, L.T("Uploading to the cloud"), 100);
        it.CloudState = "saving"; Touch(it);
        try
        {
            var progress = new Progress<double>(p =>
            {
                // Progress p runs 0..1 and is scaled to the 100 steps given to StartWork; 0.42
                // shows as 42.
                if (!analyzing) StepWork(it, (int)(p * 100));
            });
            var f = await CloudStorage.UploadPdfAsync(it.Path, BaseName(it) + ".pdf", progress, projectId);
            it.CloudId = f.Id; it.CloudRole = "owner"; it.CloudVersion = f.ProjectVersion;
            if (!analyzing) it.Work = null;
            Touch(it);
            // Save the configuration once adoption is actually done (so the payload is complete)
            // — or once saving is given up on if the analysis fails there's nothing to upload.
            await WaitForAnalysisAsync(it);
            await SaveCloudProjectAsync(it);
            if (it.CloudState == "saved")
                Say(L.T("\"{0}\" was saved to the cloud.", BaseName(it)), NoticeKind.Success);
            // False when the project save failed or hit the conflict limit even though the PDF
            // upload succeeded.
            return it.CloudState == "saved";
        }
        catch (Exception ex)
        {
            it.CloudState = "error";
            Say(ex is CloudException or AccountException ? ex.Message
                : L.T("The document couldn't be uploaded to the cloud: ") + Friendly(ex), NoticeKind.Error);
            return false;
        }
        finally
        {
            if (!analyzing) it.Work = null;
            Touch(it);
        }
    }

    async Task WaitForAnalysisAsync(PdfItem it)
    {
        while (it.Status == ItemStatus.Analyzing && _items.Contains(it)) await Task.Delay(500);
    }

    // ---------------------------------------------------------------------------- Cloud

    void ScheduleCloudSave(PdfItem it)
    {
        if (it.CloudId == null) return;
        // "view" and "comment" roles never upload stamps; the warning is shown only on the first
        // transition to "readonly", not on every edit.
        if (it.CloudRole is "view" or "comment")
        {
            if (it.CloudState != "readonly")
                Say(it.CloudRole == "comment"
                        ? L.T("For \"{0}\" you can only add comments. Stamps aren't saved to the cloud.",
                            BaseName(it))
                        : L.T("You only have permission to view \"{0}\". Changes aren't saved to the cloud.",
                            BaseName(it)), NoticeKind.Warning);
            it.CloudState = "readonly"; Touch(it);
            return;
        }
        // Cancelling the previous delay debounces rapid edits into a single save after the last
        // one.
        it.CloudTimer?.Cancel();
        var cts = new CancellationTokenSource();
        it.CloudTimer = cts;
        it.CloudState = "pending"; Touch(it);
        // The continuation runs on the UI context when there is one, because SaveCloudProjectAsync
        // touches item state and the notices.
        Task.Delay(CloudLive ? CloudDelayLive : CloudDelay, cts.Token)
            .ContinueWith(async t =>
            {
                if (!t.IsCanceled) await SaveCloudProjectAsync(it);
            }, SynchronizationContext.Current != null
               ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Default);
    }

    static Placement Norm(PdfItem it, Placement p)
    {
        // Placements saved by old versions only knew the slot: resolve the date from it
        // on import, so they don't die when the Date field becomes mandatory.
        return p.Date == null && p.Slot >= 0 && p.Slot < it.Slots.Count
            ? p with { Date = it.Slots[p.Slot].Date } : p;
    }

    async Task SaveCloudProjectAsync(PdfItem it)
    {
        if (it.CloudId == null || it.CloudRole is "view" or "comment" || !_items.Contains(it)) return;
        // A new save while one is in flight continues afterwards with the now-current state
        if (it.CloudSaving) { it.CloudAgain = true; return; }
        it.CloudSaving = true; it.CloudState = "saving"; Touch(it);
        var tmp = Path.Combine(Path.GetTempPath(), "signpdf_cloud_" + Guid.NewGuid().ToString("N") + ProjectFile.Extension);
        try
        {
            var (data, slots) = ProjectSnapshot(it);
            // The snapshot is taken before the upload awaits, so CloudBase becomes exactly what
            // was sent, not edits made while it was uploading.
            var sent = Capture(it);
            await Task.Run(() => ProjectFile.Save(tmp, null, data, slots));
            byte[] bytes = await File.ReadAllBytesAsync(tmp);
            it.CloudVersion = await CloudStorage.SaveProjectAsync(it.CloudId, it.CloudVersion, bytes);
            it.CloudState = "saved";
            it.CloudSavedAt = DateTime.Now;
            it.CloudConflicts = 0;
            // Which pages of the server version differ from the one saved at this point — to tell
            // the notifications whether what the other computer did conflicts with what's here.
            var changed = it.CloudBase == null ? new List<int>() : ChangedPages(it, it.CloudBase, sent);
            it.CloudBase = sent;
            CloudSaved?.Invoke(it, it.CloudVersion, changed);
        }
        catch (CloudException cx) when (cx.Conflict)
        {
            // Conflict: another computer saved in the meantime. Pull its version and, if the
            // document doesn't conflict, retry (merging). After a few attempts, stop, don't loop.
            it.CloudState = "pending";
            // Pulled silently so the retry merges with the server version instead of overwriting
            // it.
            await PullCloudAsync(it);
            // Up to 3 conflicts trigger a retry through CloudAgain; the 4th stops with state
            // "conflict". The counter resets to 0 after any successful save.
            if (++it.CloudConflicts <= 3) it.CloudAgain = true;
            else
            {
                it.CloudState = "conflict";
                Say(L.T("\"{0}\" couldn't be saved to the cloud: it's being changed often from other computers. Try again in a few seconds.", BaseName(it)), NoticeKind.Warning);
            }
        }
        catch (Exception ex)
        {
            it.CloudState = "error";
            // Offline: don't scream every time a stamp is moved — the indicator already says so
            if (ex is not AccountException { Offline: true })
                Say(L.T("The stamps couldn't be saved to the cloud: ")
                    + (ex is CloudException ? ex.Message : Friendly(ex)), NoticeKind.Warning);
        }
        finally
        {
            // The temp project file is removed on every path; a failed delete is ignored so it
            // can't hide the real outcome.
            try { File.Delete(tmp); } catch { }
            it.CloudSaving = false; Touch(it);
        }
        // Runs after the finally, so CloudSaving is already false and the recursive call isn't
        // swallowed as a concurrent save.
        if (it.CloudAgain) { it.CloudAgain = false; await SaveCloudProjectAsync(it); }
    }

    // ------------------------------------------------- Opening from the cloud

    public async Task<PdfItem?> OpenFromCloudAsync(string fileId)
    {
        var open = _items.FirstOrDefault(i => i.CloudId == fileId);
        if (open != null) return open;   // already on the desk: the file isn't downloaded twice
        // Concurrent opens of the same cloud file share one task, so it is downloaded and added to
        // the desk once.
        if (_cloudOpening.TryGetValue(fileId, out var pending))
            return await pending;        // someone else (live editing / comments) is bringing it in
        var task = OpenFromCloudCoreAsync(fileId);
        _cloudOpening[fileId] = task;
        try { return await task; }
        finally { _cloudOpening.Remove(fileId); }
    }

    async Task<PdfItem?> OpenFromCloudCoreAsync(string fileId)
    {
        SetBusy(true);
        try
        {
            bool told = false;
            var progress = new Progress<double>(p =>
            {
                // When it arrives from the cache, the byte-by-byte events don't come and it saturates to 1:
                // if we only talk about "downloading" on half progress, no message is shown at all for fast cases.
                if (told || p >= 1) return;
                told = true; Say(L.T("Downloading the document from the cloud…"), NoticeKind.Info);
            });
            var (pdf, raw, file, role) = await CloudStorage.DownloadAsync(fileId, progress);
            PdfItem? it;
            if (raw != null)
            {
                // It was saved with stamps: opened as a project (they're already adopted there).
                // It goes to the cache folder named after the cloud file, so any stamp
                // image it declares exists side by side — and loops start in the right place.
                string dir = Path.Combine(CloudStorage.CacheDir, fileId), proj = Path.Combine(dir, "proiect.signpdf");
                // The project is written into the per-file cache folder, so stamp images it
                // references resolve relative to it.
                await File.WriteAllBytesAsync(proj, raw);
                it = OpenProject(proj, pdf);
            }
            else it = AddFiles(new[] { pdf }).FirstOrDefault();
            if (it == null) return null;   // cancelled (e.g. encrypted file whose password they don't know)
            CloudStorage.Touch(fileId);
            it.CloudId = file.Id; it.CloudVersion = file.ProjectVersion; it.CloudRole = role;
            it.CloudState = role is "view" or "comment" ? "readonly" : "saved";
            // The base is the state as opened; later saves compare against it to find pages
            // changed elsewhere.
            it.CloudBase = Capture(it);
            it.CloudName = Path.GetFileNameWithoutExtension(file.Name);
            Touch(it);
            // Not awaited: comments arrive and merge after the document is already shown.
            PullCommentsAsync(it);
            return it;
        }
        catch (Exception ex)
        {
            Say(ex is CloudException or AccountException ? ex.Message
                : L.T("The document couldn't be opened from the cloud: ") + Friendly(ex), NoticeKind.Error);
            return null;
        }
        finally { SetBusy(false); }
    }

    // ---------- Local cache and cloud files

    HashSet<string> OpenCloudIds() => _items.Where(i => i.CloudId != null).Select(i => i.CloudId!).ToHashSet();

    public async Task<long> CloudCacheClearAsync()
    {
        var keep = OpenCloudIds();
        // Open cloud documents are kept; 0 days clears everything else.
        long freed = await Task.Run(() => CloudStorage.ClearCache(keep, 0));
        Say(freed > 0 ? L.T("{0} freed on this computer.", Size(freed))
            : L.T("There was nothing to free up."), NoticeKind.Success);
        return freed;
    }

    public void PruneCloudCache()
    {
        int days = _s.CloudCacheDays;
        // Zero or less turns automatic pruning off.
        if (days <= 0) return;
        var keep = OpenCloudIds();
        _ = Task.Run(() => CloudStorage.ClearCache(keep, days));
    }

    public void SetCloudCacheDays(int days)
    {
        // Kept within 0..3650 days; 0 disables pruning.
        _s.CloudCacheDays = Math.Clamp(days, 0, 3650);
        _s.Save();
    }

    public async Task<bool> CloudFreeUpAsync(string fileId)
    {
        // Freeing a document that is open would remove files it still uses.
        if (_items.Any(i => i.CloudId == fileId))
        {
            Say(L.T("Close the document first, then free up the space."), NoticeKind.Warning);
            return false;
        }
        long freed = await Task.Run(() => CloudStorage.FreeUp(fileId));
        Say(freed > 0 ? L.T("{0} freed. The document stays in the cloud.", Size(freed))
            : L.T("The document doesn't take up space on this computer."), NoticeKind.Success);
        return freed > 0;
    }

    static string Size(long b)
        => b < (1L << 30) ? $"{Math.Max(1L, b >> 20)} MB" : $"{b / 1073741824.0:0.#} GB";

    public async Task<bool> CloudRenameAsync(string fileId, string name)
    {
        try
        {
            await CloudStorage.RenameAsync(fileId, name);
            foreach (var e in _items.Where(i => i.CloudId == fileId))
            {
                e.CloudName = Path.GetFileNameWithoutExtension(name);
                Touch(e);
            }
            return true;
        }
        catch (Exception ex)
        {
            Say(ex is CloudException or AccountException ? ex.Message : Friendly(ex), NoticeKind.Error);
            return false;
        }
    }

    public async Task<bool> CloudDeleteAsync(string fileId)
    {
        try
        {
            await CloudStorage.DeleteAsync(fileId);
            foreach (var e in _items.Where(i => i.CloudId == fileId))
            {
                // The document stays open locally but is no longer linked, so later edits don't
                // try to save to a deleted file.
                e.CloudId = null;
                e.CloudState = "";
                Touch(e);
            }
            Say(L.T("The document was moved to the Recycle Bin. You can restore it for 30 days."), NoticeKind.Success);
            return true;
        }
        catch (Exception ex)
        {
            Say(ex is CloudException or AccountException ? ex.Message : Friendly(ex), NoticeKind.Error);
            return false;
        }
    }

    // ---------- Comments

    /// <summary>Whoever may only view a shared document can't change its comments.</summary>
    static void CheckCanComment(PdfItem it)
    {
        // Only "view" is blocked; "comment" may edit comments, and local documents are never
        // restricted.
        if (it.CloudId != null && it.CloudRole == "view")
            throw new InvalidOperationException(L.T("You only have permission to view this document. Comments can't be added."));
    }

    static string CommentAuthor
        => string.IsNullOrEmpty(Account.Email) ? "Eu" : Account.Email!;

    public PdfComment AddComment(PdfItem it, PdfComment c)
    {
        CheckCanComment(it);
        if (!PdfComment.Kinds.Contains(c.Kind))
            throw new ArgumentException(L.T("Unknown comment type."));
        if (c.Page < 0 || c.Page >= it.Pages.Count)
            throw new ArgumentException(L.T("The page doesn't exist."));
        var cm = c with
        {
            Id = Guid.NewGuid().ToString("N")[..12],
            Author = CommentAuthor, Created = DateTime.Now, Replies = new(), Resolved = false,
            Text = c.Text ?? "", Color = string.IsNullOrWhiteSpace(c.Color) ? "#ffd400" : c.Color,
        };
        it.Comments.Add(cm);
        CommentsChanged(it);
        return cm;
    }

    public void UpdateComment(PdfItem it, string id, string? text, string? color, bool? resolved, float[]? box)
    {
        CheckCanComment(it);
        int i = it.Comments.FindIndex(c => c.Id == id);
        if (i < 0) return;
        var cm = it.Comments[i];
        if (text != null) cm = cm with { Text = text };
        if (color != null) cm = cm with { Color = color };
        if (resolved is bool r) cm = cm with { Resolved = r };
        // A box is applied only with exactly 4 values: X, Y, W, H.
        if (box is { Length: 4 }) cm = cm with { X = box[0], Y = box[1], W = box[2], H = box[3] };
        it.Comments[i] = cm;
        CommentsChanged(it);
    }

    public void ReplyComment(PdfItem it, string id, string text)
    {
        CheckCanComment(it);
        int i = it.Comments.FindIndex(c => c.Id == id);
        // Empty replies and unknown Ids are ignored without error.
        if (i < 0 || string.IsNullOrWhiteSpace(text)) return;
        var c = it.Comments[i];
        var replies = (c.Replies ?? new()).ToList();
        replies.Add(new CommentReply(Guid.NewGuid().ToString("N")[..12], CommentAuthor, text.Trim(), DateTime.Now));
        it.Comments[i] = c with { Replies = replies };
        CommentsChanged(it);
    }

    public void RemoveComment(PdfItem it, string id)
    {
        CheckCanComment(it);
        if (it.Comments.RemoveAll(c => c.Id == id) > 0) CommentsChanged(it);
    }

    void CommentsChanged(PdfItem it)
    {
        Touch(it);
        // With a Cloud-ID the comments save on their own row (command API), not the document
        if (it.CloudId != null) ScheduleCommentsSave(it);
        else ScheduleCloudSave(it);
    }

    /// <summary>Combines two histories: for the same comment the copy from the other side wins,
    /// unless it has fewer replies than the one already here.</summary>
    static List<PdfComment> MergeComments(List<PdfComment> mine, List<PdfComment> theirs)
    {
        var map = mine.ToDictionary(c => c.Id);
        foreach (var t in theirs)
        {
            // Never accept a weaker copy than we already have: it would revert an
            // edit we already persisted to the server only because our GET was stale.
            if (map.TryGetValue(t.Id, out var cur) && (t.Replies?.Count ?? 0) < (cur.Replies?.Count ?? 0))
                continue;
            map[t.Id] = t;
        }
        // Output order is page, then creation time, independent of the order of either input list.
        return map.Values.OrderBy(c => c.Page).ThenBy(c => c.Created).ToList();
    }

    static string Key(PdfComment c) => JsonSerializer.Serialize(c, CommentJson);

    /// <summary>3-way merge of comments: what I didn't touch comes from the server, what I changed
    /// keeps my version with the replies of both sides united, what I added is kept and what
    /// I deleted is removed.</summary>
    static List<PdfComment> Merge3(List<PdfComment> local, List<PdfComment> bas, List<PdfComment> remote)
    {
        var b = bas.ToDictionary(c => c.Id);
        var r = remote.ToDictionary(c => c.Id);
        foreach (var m in local)
        {
            // Serialized equality with the base means the local copy is unchanged, so the remote
            // copy already in r stays, including remote edits and remote deletions.
            if (b.TryGetValue(m.Id, out var bm) && Key(bm) == Key(m)) continue; // I didn't touch it
            if (r.TryGetValue(m.Id, out var rr))
            {
                // Replies are united by Id, the remote copy first so it wins a duplicate Id, then
                // ordered by creation time; the other fields come from the local copy.
                var merged = (rr.Replies ?? new()).Concat(m.Replies ?? new())
                    .GroupBy(x => x.Id).Select(g => g.First()).OrderBy(x => x.Created).ToList();
                r[m.Id] = m with { Replies = merged };
            }
            else if (bm == null) r[m.Id] = m;
        }
        // One that was in the base but that I deleted is removed
        foreach (var bc in bas) if (!local.Any(c => c.Id == bc.Id)) r.Remove(bc.Id);
        return r.Values.OrderBy(c => c.Page).ThenBy(c => c.Created).ToList();
    }

    /// <summary>Pulls the cloud comments and merges them, so that edits by other people in this
    /// same document appear on the screen without losing local changes.</summary>
    public async Task PullCommentsAsync(PdfItem it)
    {
        if (it.CloudId == null) return;
        try
        {
            var node = await CloudStorage.RawAsync(HttpMethod.Get, "/v1/cloud/files/" + it.CloudId + "/comments", null);
            int remoteVer = node["version"]?.GetValue<int>() ?? 0;
            // A comments-only PATCH (my own save) bumps cloudFiles.version without a
            // local version bump: pull it once anyway so we adopt that counter,
            // otherwise the next stamps upload would always hit a Conflict.
            if (remoteVer <= it.CommentsVersion && it.CommentsBase != null) return;
            var remote = (node["comments"] is { } list
                ? JsonSerializer.Deserialize<List<PdfComment>>(list, CommentJson) : null) ?? new();
            // Whatever came from the server is already persisted: don't echo it
            // back as a duplicate when a local save coincides with the pull.
            foreach (var c in remote)
            {
                it.CommentsNotified.Add(c.Id);
                foreach (var r in c.Replies ?? new()) it.CommentsNotified.Add(r.Id);
            }
            // Local changes since the last base (or, with no base yet, any local comment)
            // have to be sent back after the merge.
            bool changedLocally = it.CommentsBase != null
                ? !it.Comments.Select(Key).OrderBy(k => k).SequenceEqual(it.CommentsBase.Select(Key).OrderBy(k => k))
                : it.Comments.Count > 0;

            // ---- 3-way merge of comments ----
            {
                // Merge before replacing the base: Merge3 needs the old base to tell which local
                // comments were untouched, edited, added or deleted since the last pull.
                it.Comments = Merge3(it.Comments, it.CommentsBase ?? new List<PdfComment>(), remote);
                // The base is the server list itself, not the merge result, so local-only comments
                // still differ from it and are sent by the next save.
                it.CommentsBase = remote;  // The common base will always be the last version I see from the server
                it.CommentsVersion = remoteVer;
                Touch(it);
                // I send the merge back immediately: if I don't, and just open without touching anything, the
                // comments created here offline would remain visible only on this side.
                if (changedLocally) ScheduleCommentsSave(it);
            }
        }
        catch (Exception ex) when (ex is CloudException or AccountException or HttpRequestException or JsonException) { }
    }

    void ScheduleCommentsSave(PdfItem it)
    {
        if (it.CloudId == null || it.CloudRole == "view") return;
        it.CommentsTimer?.Cancel();
        var cts = new CancellationTokenSource();
        it.CommentsTimer = cts;
        // The continuation is skipped when cancelled, so only the last of several quick edits
        // saves.
        Task.Delay(CloudLive ? CloudDelayLive : TimeSpan.FromMilliseconds(800), cts.Token)
            .ContinueWith(_ => SaveCommentsAsync(it), cts.Token, TaskContinuationOptions.OnlyOnRanToCompletion,
                TaskScheduler.FromCurrentSynchronizationContext());
    }

    async Task SaveCommentsAsync(PdfItem it)
    {
        if (it.CloudId == null || !_items.Contains(it)) return;
        // A new save while one is in flight waits for that one before reading
        // its base version, otherwise it gets "outdated version" and burns conflict rounds.
        if (it.CommentsSaving) { it.CommentsAgain = true; return; }
        it.CommentsSaving = true;
        try
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // The added ones are optimistic: I show the annotation as if it were already hosted
                // — but it's only recorded in the notifications when it reaches the cloud (Ok below)
                var added = new List<(string, int, string)>();
                foreach (var c in it.Comments)
                {
                    // A new empty comment is held back from the notifications for 30 seconds as a
                    // probable draft; replies are reported whenever not yet notified.
                    if (!it.CommentsNotified.Contains(c.Id) && (c.Text.Length > 0 || DateTime.Now - c.Created > TimeSpan.FromSeconds(30)))   // Don't allocate empties or drafts
                        added.Add((c.Id, c.Page, c.Text));
                    foreach (var r in c.Replies ?? new())
                        if (!it.CommentsNotified.Contains(r.Id))
                            added.Add((r.Id, c.Page, r.Text));
                }
                var body = new JsonObject
                {
                    ["baseVersion"] = it.CommentsVersion,
                    ["comments"] = JsonSerializer.SerializeToNode(it.Comments, CommentJson),
                    ["added"] = new JsonArray(added.Take(200).Select(a => (JsonNode)new JsonObject
                    {
                        ["page"] = a.Item2, ["text"] = a.Item3.Length > 2000 ? a.Item3[..2000] : a.Item3,
                    }).ToArray()),
                };
                try
                {
                    var node = await CloudStorage.RawAsync(HttpMethod.Put, "/v1/cloud/files/" + it.CloudId + "/comments", body);
                    // Without a version in the reply the local counter is advanced by one.
                    it.CommentsVersion = node["version"]?.GetValue<int>() ?? it.CommentsVersion + 1;
                    // What's on the server now is a good base; deep copy (I don't share references)
                    it.CommentsBase = JsonSerializer.Deserialize<List<PdfComment>>(
                        JsonSerializer.Serialize(it.Comments, CommentJson), CommentJson);
                    // Marked only after the server accepted them, so a failed save reports them
                    // again next time.
                    foreach (var a in added) it.CommentsNotified.Add(a.Item1);
                    CloudSaved?.Invoke(it, it.CloudVersion, new List<int>());
                    return;
                }
                catch (CloudException cx) when (cx.Conflict)
                {
                    // After 3 conflicts in a row the loop ends silently with the comments unsaved.
                    await PullCommentsAsync(it);   // merge with the remote one and retry
                }
            }
        }
        catch (Exception ex) when (ex is CloudException or AccountException or HttpRequestException)
        {
            Say(L.T("The comments couldn't be saved to the cloud: ") + ex.Message, NoticeKind.Warning);
        }
        finally
        {
            it.CommentsSaving = false;
            if (it.CommentsAgain) { it.CommentsAgain = false; ScheduleCommentsSave(it); }
        }
    }

    public static event Action<PdfItem, int, List<int>>? CloudSaved;

    /// <summary>When on, a stamp's final position is saved to the cloud with no need for a Save
    /// — it's the same document everyone sees.</summary>
    public bool CloudLive { get; set; }
}
