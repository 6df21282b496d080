namespace SignPDF;

using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

/// <summary>Cloud-stored documents: list, upload, open and working projects of the logged-in
/// account. The PDF file itself goes between the user's computer and the storage
/// DIRECTLY, through upload links handed out by the API — the server never streams file bytes, only
/// hands the addresses out. Every upload/download is checked against the SHA-256 of the file, so
/// a transfer that was cut short can never be mistaken for the real document.</summary>
internal static class CloudStorage {
  /// <summary>Upload/download use their own client with no whole-request timeout, so they
  /// don't contend with the control plane's HttpClient.</summary>
  private static readonly HttpClient Transfer = new() { Timeout = Timeout.InfiniteTimeSpan };

  /// <summary>Cloud documents cached on THIS computer for offline use ("available offline"):
  /// under %LocalAppData% (machine-local — each computer caches its own copies), one folder
  /// per document id holding its pdf.</summary>
  public static string CacheDir =>
    System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sign PDF", "cloud");

  /// <summary>The signed-in account's cloud library (files present here on the server)
  /// with the plan's usage. Also returns places shared by team managers and
  /// the team the user belongs to (may be null when they don't) so order, rename and the
  /// management screens can work without another round trip.</summary>
  public static async Task<(List<CloudFileInfo> Files, CloudUsage Usage, JsonNode? Team, JsonNode? Shared)> ListAsync() {
    var n = await CallAsync(HttpMethod.Get, "/v1/cloud", null);
    // A missing "files" or "usage" gives an empty list and zero usage, not an error.
    var files = n["files"]?.AsArray().Select(File).ToList() ?? [];
    var u = n["usage"];
    return (files, new CloudUsage(u?["used"]?.GetValue<long>() ?? 0, u?["limit"]?.GetValue<long>() ?? 0),
      n["team"]?.DeepClone(), n["shared"]?.DeepClone());
  }

  /// <summary>One management action for the signed-in account and its full JSON answer, so
  /// commands work without the GUI. Failures are thrown as <see cref="CloudException"/>.</summary>
  public static Task<JsonNode?> RawAsync(HttpMethod method, string path, object? body = null) => CallAsync(method, path, body);

  private static CloudFileInfo File(JsonNode f) => new(
    f["id"]!.GetValue<string>(), f["name"]?.GetValue<string>() ?? "", f["size"]?.GetValue<long>() ?? 0,
    f["sha256"]?.GetValue<string>() ?? "", f["createdAt"]?.GetValue<long>() ?? 0,
    f["updatedAt"]?.GetValue<long>() ?? 0, f["projectVersion"]?.GetValue<int>() ?? 0,
    f["projectId"]?.GetValue<string>());

  /// <summary>Upload <paramref name="pdf"/>, registering it under <paramref
  /// name="name"/>. The pdf goes straight from the user's computer to the cloud storage
  /// (the server hands the address out and never touches the bytes); afterwards the upload
  /// is marked complete. When the server already has the same file, nothing is sent.</summary>
  public static async Task<CloudFileInfo> UploadPdfAsync(string pdf, string name, IProgress<double>? progress,
    string? projectId = null, CancellationToken ct = default) {
    var size = new FileInfo(pdf).Length;
    var sha = await Task.Run(() => Sha256(pdf), ct);
    var n = await CallAsync(HttpMethod.Post, "/v1/cloud/files",
      new { name, size, sha256 = sha, projectId });
    var file = File(n["file"]!);
    var uploadUrl = n["uploadUrl"]?.GetValue<string>();
    // A missing upload link means the server already holds these bytes, so nothing is sent and
    // progress jumps to done.
    if (uploadUrl == null) {                       // it was already there (same id and bytes)
      progress?.Report(1);
      return file;
    }
    // The stream is opened with FileShare.Read so other readers of the pdf are not blocked while
    // it uploads; the 1 MiB buffer matches the StreamContent buffer.
    using (var fs = new FileStream(pdf, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, useAsync: true))
    using (var counted = new ProgressStream(fs, p => progress?.Report(size == 0 ? 1 : (double)p / size)))
    using (var req = new HttpRequestMessage(HttpMethod.Put, uploadUrl) { Content = new StreamContent(counted, 1 << 20) }) {
      req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
      // Setting the length from the FileInfo taken before hashing sends a fixed-length body
      // instead of chunked encoding; if the file changes size between hashing and upload, the send
      // fails rather than uploading other bytes.
      req.Content.Headers.ContentLength = size;                                        // exact length
      HttpResponseMessage resp;
      try { resp = await Transfer.SendAsync(req, ct); }
      catch (HttpRequestException) { throw new CloudException(L.T("The upload to the cloud was interrupted. Check your internet connection and try again."), false); }
      using (resp)
        if (!resp.IsSuccessStatusCode) throw new CloudException(L.T("The upload to the cloud failed. Try again."), false);
    }
    // The complete call comes only after the storage accepted the PUT; a failed or interrupted PUT
    // throws before this, so the server never marks a partial upload as complete.
    var c = await CallAsync(HttpMethod.Post, "/v1/cloud/files/" + file.Id + "/complete", null);
    progress?.Report(1);
    // The file from the complete answer is returned instead of the one from the first answer,
    // which was read before the upload finished.
    return File(c["file"]!);                        // versions may have moved since the first answer
  }

  /// <summary>Save <paramref name="project"/> (the working files as ZIP bytes) for the cloud
  /// document, guarding it with the <paramref name="baseVersion"/> this machine knows. Returns
  /// the new version. Throws CloudException when another machine saved in between.</summary>
  public static async Task<int> SaveProjectAsync(string fileId, int baseVersion, byte[] project) {
    var n = await CallAsync(HttpMethod.Put, "/v1/cloud/files/" + fileId + "/project",
      new { baseVersion, project = new { format = "signpdf-zip", data = Convert.ToBase64String(project) } });
    return n["version"]!.GetValue<int>();
  }

  /// <summary>Get the document's pdf (from the user's cache when it's there and still matches the
  /// cloud's checksum, otherwise downloaded) and its latest saved
  /// project, if any (null when it has never had one — a file that was never edited inside
  /// a machine is nothing but a PDF), together with the caller's role on it.</summary>
  public static async Task<(string Pdf, byte[]? Project, CloudFileInfo File, string Role)> DownloadAsync(
    string fileId, IProgress<double>? progress, CancellationToken ct = default) {
    var n = await CallAsync(HttpMethod.Get, "/v1/cloud/files/" + fileId + "/download", null);
    var file = File(n["file"]!);
    var dir = System.IO.Path.Combine(CacheDir, fileId); Directory.CreateDirectory(dir);
    // Characters that are not allowed in file names are replaced with '_' so that any cloud name
    // can be used as the cache file name; a name without a .pdf ending gets one, so CachedPdf's
    // "*.pdf" search finds it.
    var safe = string.Concat(file.Name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch)).Trim();
    if (!safe.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) safe += ".pdf";
    var pdf = System.IO.Path.Combine(dir, safe);
    // The length is compared before hashing, so a copy of the wrong size skips reading the whole
    // file.
    async Task<bool> Matches(string path) =>
      new FileInfo(path).Length == file.Size && await Task.Run(() => Sha256(path), ct) == file.Sha256;
    // Only a cached copy whose size and SHA-256 both match the cloud is reused; anything else is
    // downloaded again.
    var have = System.IO.File.Exists(pdf) && await Matches(pdf);
    if (!have) {
      // The download goes to a uniquely named .part file next to the target, so a cut-short
      // transfer never sits at the real name and two downloads of the same document never write
      // the same temp file.
      var tmp = pdf + "." + Guid.NewGuid().ToString("N") + ".part";
      try {
        // ResponseHeadersRead lets the body be streamed in 1 MiB chunks with progress, instead of
        // being buffered in memory first.
        using (var resp = await Transfer.GetAsync(n["pdfUrl"]!.GetValue<string>(),
                 HttpCompletionOption.ResponseHeadersRead, ct)) {
          if (!resp.IsSuccessStatusCode) throw new CloudException(L.T("The document couldn't be downloaded from the cloud. Try again."), false);
          using var src = await resp.Content.ReadAsStreamAsync(ct);
          using var dst = System.IO.File.Create(tmp);
          var buf = new byte[1 << 20]; long got = 0; int k;
          while ((k = await src.ReadAsync(buf, ct)) > 0) { await dst.WriteAsync(buf.AsMemory(0, k), ct); got += k; progress?.Report(file.Size == 0 ? 1 : (double)got / file.Size); }
        }
        // Bytes that don't match the cloud's recorded size and SHA-256 (a transfer cut short, or
        // another file) never reach the cache.
        if (!await Matches(tmp))
          throw new CloudException(L.T("The document couldn't be downloaded from the cloud. Try again."), false);
        // The move overwrites the old cached copy only after the download has finished. Once
        // moved, the temp path no longer exists, so the cleanup in finally only catches leftovers
        // from a failed download.
        System.IO.File.Move(tmp, pdf, overwrite: true);
        // A copy cached under the document's earlier name goes, so CachedPdf finds only this one.
        foreach (var stale in Directory.EnumerateFiles(dir, "*.pdf").Where(f => f != pdf).ToList()) try { System.IO.File.Delete(stale); } catch { }
      } finally { try { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); } catch { } }
    }
    progress?.Report(1);
    byte[]? project = null;
    if (n["projectUrl"]?.GetValue<string>() is { } purl) {
      var pj = JsonNode.Parse(await Transfer.GetStringAsync(purl, ct));
      if (pj?["data"]?.GetValue<string>() is { } b64) project = Convert.FromBase64String(b64);
    }
    // An answer without a role is treated as the caller owning the document.
    return (pdf, project, file, n["role"]?.GetValue<string>() ?? "owner");
  }

  /// <summary>The working project of a cloud document (null when it has never been saved with
  /// one) and its version, for resetting the open project or checking whether
  /// another machine has newer changes for a document this one has open. The version
  /// travels with the file itself (file.projectVersion); only when a project exists is it
  /// downloaded from the project link.</summary>
  public static async Task<(int Version, byte[]? Project)> ProjectAsync(string fileId) {
    var n = await CallAsync(HttpMethod.Get, "/v1/cloud/files/" + fileId + "/download", null);
    // The version is read from the file entry even when no project exists, so a document never
    // saved with a project gives version 0 and null.
    int version = n["file"]?["projectVersion"]?.GetValue<int>() ?? 0;
    if (n["projectUrl"]?.GetValue<string>() is not { } purl) return (version, null);
    var pj = JsonNode.Parse(await Transfer.GetStringAsync(purl));
    var b64 = pj?["data"]?.GetValue<string>();
    return (version, b64 != null ? Convert.FromBase64String(b64) : null);
  }

  /// <summary>Rename a cloud document.</summary>
  public static async Task RenameAsync(string fileId, string name) {
    await CallAsync(HttpMethod.Patch, "/v1/cloud/files/" + fileId, new { name });
  }

  /// <summary>Delete a cloud document and its copy cached on this computer.</summary>
  public static async Task DeleteAsync(string fileId) {
    // The server delete comes first; if it throws, the local cache is left in place. Failing to
    // remove the cache folder afterwards is ignored.
    _ = await CallAsync(HttpMethod.Delete, "/v1/cloud/files/" + fileId);
    try { Directory.Delete(System.IO.Path.Combine(CacheDir, fileId), recursive: true); } catch { }
  }

  // ---------------------------------------------------------------- offline cache for cloud documents

  /// <summary>The document's pdf cached on this computer, or null when it isn't there — the
  /// app then opens its pdf directly instead of downloading it again.</summary>
  public static string? CachedPdf(string fileId) {
    var dir = System.IO.Path.Combine(CacheDir, fileId);
    // Only the first pdf in the document's folder is returned; DownloadAsync writes one pdf per
    // folder under the name derived from the document name.
    return !Directory.Exists(dir) ? null : Directory.EnumerateFiles(dir, "*.pdf").FirstOrDefault();
  }

  /// <summary>Total size of the offline cache and how many documents it holds.</summary>
  public static (long Bytes, int Files) CacheSize() {
    if (!Directory.Exists(CacheDir)) return (0, 0);
    long bytes = 0; int files = 0;
    foreach (var dir in Directory.EnumerateDirectories(CacheDir)) {
      // Every subfolder counts as one document, even when its size can't be read; such a folder's
      // bytes are simply left out of the total.
      files++;
      try { bytes += new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); }
      catch { }
    }
    return (bytes, files);
  }

  /// <summary>The ids of the documents cached on this computer.</summary>
  public static List<string> CachedIds() =>
    !Directory.Exists(CacheDir) ? new() : Directory.EnumerateDirectories(CacheDir).Select(System.IO.Path.GetFileName).ToList()!;

  /// <summary>Mark a document as recently used — the automatic clean-up by age never removes
  /// what was opened lately, even without downloading it again.</summary>
  public static void Touch(string fileId) { try { Directory.SetLastWriteTimeUtc(System.IO.Path.Combine(CacheDir, fileId), DateTime.UtcNow); } catch { } }

  /// <summary>Evict the cache: every document NOT in <paramref name="keep"/> — with
  /// <paramref name="olderThanDays"/> &gt; 0 only those untouched for that long. Returns the
  /// bytes freed. (A document already open is the caller's to keep by passing its id.)</summary>
  public static long ClearCache(ISet<string> keep, int olderThanDays = 0) {
    if (!Directory.Exists(CacheDir)) return 0;
    // When olderThanDays is 0 the cutoff is now and the age check below is skipped, so every
    // document not kept is removed.
    long freed = 0; var cutoff = DateTime.UtcNow.AddDays(-olderThanDays);
    foreach (var dir in Directory.EnumerateDirectories(CacheDir)) {
      if (keep.Contains(System.IO.Path.GetFileName(dir))) continue;
      // Age is the folder's last-write time, which Touch moves forward, so recently opened
      // documents survive even without a new download.
      if (olderThanDays > 0 && Directory.GetLastWriteTimeUtc(dir) > cutoff) continue;
      freed += FreeDir(dir);
    }
    return freed;
  }

  /// <summary>Free one document's cached copy (after it's closed). Returns the bytes freed.</summary>
  public static long FreeUp(string fileId) {
    var dir = System.IO.Path.Combine(CacheDir, fileId);
    return !Directory.Exists(dir) ? 0 : FreeDir(dir);
  }

  private static long FreeDir(string dir) {
    long bytes = 0;
    // The size is measured before deleting. If the delete fails, 0 is reported, so the freed total
    // never counts files that are still on disk.
    try { bytes = new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); } catch { }
    try { Directory.Delete(dir, recursive: true); return bytes; } catch { return 0; }
  }

  private static string Sha256(string path) {
    using var s = System.IO.File.OpenRead(path);
    // The hash is computed over the whole file from the stream, so large pdfs are never loaded
    // into memory at once.
    return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();   // the API speaks lower-case hex
  }

  /// <summary>One control-plane call through <see cref="Account"/>; a failed answer is mapped
  /// to a <see cref="CloudException"/> with a readable message.</summary>
  private static async Task<JsonNode?> CallAsync(HttpMethod method, string path, object? body = null) {
    var (resp, node) = await Account.CallAsync(method, path, body);
    using var _ = resp;
    if (resp.IsSuccessStatusCode) return node;
    // An unknown or missing error code falls back to the HTTP status: 401 asks the user to sign
    // in, and anything else is a generic failure.
    var code = node["error"]?.GetValue<string>() ?? "";
    throw code switch {
      "quota" => new CloudException(L.T("Your plan's cloud storage is full. Delete documents from the cloud or choose a plan with more storage."), false),
      "no_plan" => new CloudException(L.T("Cloud documents are available with an active subscription."), false),
      "file_too_big" => new CloudException(L.T("The document is too large for the cloud (2 GB maximum)."), false),
      "version_conflict" => new CloudException(L.T("The document was saved from another computer in the meantime."), true),
      "not_found" => new CloudException(L.T("The document no longer exists in the cloud."), false),
      "upload_incomplete" => new CloudException(L.T("The upload to the cloud didn't finish. Try again."), false),
      "forbidden" => new CloudException(L.T("You don't have permission for this action. Ask the owner for access."), false),
      "bad_email" => new CloudException(L.T("The email address isn't valid."), false),
      "self" => new CloudException(L.T("You already have access: this is your address."), false),
      "project_not_empty" => new CloudException(L.T("The folder isn't empty. Move or delete its documents first."), false),
      "no_member" => new CloudException(L.T("This person is no longer on the team."), false),
      "bad_request" => new CloudException(L.T("The request isn't valid."), false),
      _ => resp.StatusCode == HttpStatusCode.Unauthorized
        ? new CloudException(L.T("Sign in to your account to use cloud documents."), false)
        : new CloudException(L.T("The cloud didn't respond. Try again."), false),
    };
  }
}

internal sealed record UpdateInfo(
  [property: JsonPropertyName("version")] string Version,
  [property: JsonPropertyName("url")] string Url,
  [property: JsonPropertyName("sha256")] string Sha256,
  [property: JsonPropertyName("size")] long Size,
  [property: JsonPropertyName("notes")] string[]? Notes,
  [property: JsonPropertyName("minVersion")] string? MinVersion,
  [property: JsonPropertyName("date")] string? Date,
  [property: JsonPropertyName("sig")] string? Sig);
