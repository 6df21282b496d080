using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;

namespace SignPDF;

/// <summary>
/// Update checks in the background. At start and every few hours we fetch <c>latest.json</c>. It is kept
/// only if its signature checks out and its URL points to our host. The installer is then downloaded, checked
/// against its hash and installed silently once no operation is running.
/// </summary>
internal sealed class UpdateService : IDisposable
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private static readonly TimeSpan Every = TimeSpan.FromHours(3);

    /// <summary>
    /// Timer ticks arrive on the UI thread, so _checking needs no locking.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = (int)Every.TotalMilliseconds };
    private bool _checking;

    public event Action? Changed;

    /// <summary>Version of the running app (the build date, e.g. 2.0.0 - 20260513.0754).</summary>
    public static string Current => System.Windows.Forms.Application.ProductVersion.Split('+')[0];

    // State of the check: what the latest version is and whether we need it to go through.
    public UpdateInfo? Latest { get; private set; }
    public bool Required { get; private set; }

    // State of the background download.
    public bool Downloading { get; private set; }
    public int Progress { get; private set; }
    public string? Error { get; private set; }

    /// What the window says about how safe it is to close now, so an update never interrupts an operation.
    public Func<bool> CanClose { get; set; } = () => true;

    public UpdateService()
    {
        _timer.Tick += async (_, _) => await CheckAsync();
    }

    public async Task StartAsync()
    {
        // Runs before the first check, so leftover installers from earlier sessions never pile up
        // in the temp folder.
        CleanOldDownloads();
        _timer.Start();
        await CheckAsync();
    }

    public async Task CheckAsync()
    {
        // Overlapping ticks are dropped and never queued. During a download no check runs, so
        // Latest can't be swapped while it is in use.
        if (_checking || Downloading) return;
        _checking = true;
        try
        {
            var info = await Http.GetFromJsonAsync<UpdateInfo>(
                CloudConfig.DownloadBase + "/latest.json?t=" + DateTime.UtcNow.Ticks);

            // Trust just from the official channel: the same host, a hash that looks like one, a signature.
            if (info == null || !IsOurs(info.Url) || info.Sha256.Length != 64 || !Signed(info)) return;

            var newer = Compare(info.Version, Current) > 0;
            Latest = newer ? info : null;
            // Required holds only when an update exists and the running version is below
            // MinVersion. An empty MinVersion never forces an update.
            Required = newer && !string.IsNullOrEmpty(info.MinVersion) && Compare(Current, info.MinVersion) < 0;

            Changed?.Invoke();
        }
        catch
        {
            // No internet or the server is unreachable: we just check again later, without notifying.
        }
        finally
        {
            _checking = false;
        }
    }

    /// <summary>Downloads, verifies and installs the new version silently, then closes the app.</summary>
    public async Task InstallAsync()
    {
        // Taking the local copy keeps the whole install on one UpdateInfo even if a later check
        // replaces Latest.
        if (Latest is not { } info || Downloading) return;
        Downloading = true;
        Progress = 0;
        Error = null;
        Changed?.Invoke();
        try
        {
            var dir = Path.Combine(Path.GetTempPath(), "SignPDF-Update");
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, $"SignPDF-Setup-{info.Version}.exe");

            // Download to a temp file, then verify the hash before running it (deleted if it doesn't match).
            using (var res = await Http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead))
            {
                res.EnsureSuccessStatusCode();
                // Falls back to the feed's Size when the server sends no Content-Length. If both
                // are 0, progress stays at 0.
                var total = res.Content.Headers.ContentLength ?? info.Size;
                using var src = await res.Content.ReadAsStreamAsync();
                using var dst = File.Create(file);

                var buf = new byte[81920];
                long done = 0;
                int read;
                while ((read = await src.ReadAsync(buf)) > 0)
                {
                    await dst.WriteAsync(buf.AsMemory(0, read));
                    done += read;
                    var pct = total > 0 ? (int)(done * 100 / total) : 0;
                    // Changed fires only when the whole percentage moves, at most about 100 times
                    // rather than once per buffer.
                    if (pct != Progress) { Progress = pct; Changed?.Invoke(); }
                }
            }

            // The hash is read back from disk after the writer is closed, so it covers exactly
            // what will run.
            using (var f = File.OpenRead(file))
            {
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(f));
                if (!hash.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(file);
                    throw new InvalidDataException(L.T("The downloaded file is damaged. Try again."));
                }
            }

            // Wait until no operation is running, then run the setup silently (/SILENT keeps its progress window).
            while (!CanClose()) await Task.Delay(250);
            var psi = new ProcessStartInfo(file, "/SILENT /SP- /SUPPRESSMSGBOXES /NOCANCEL /NORESTART /CLOSEAPPLICATIONS /LANG=english")
            {
                UseShellExecute = true
            };
            using var setup = Process.Start(psi)!;
            await setup.WaitForExitAsync();
            // A nonzero setup exit is mapped to the administrator message below.
            if (setup.ExitCode != 0) throw new InvalidOperationException();

            // The setup replaced the app; close this instance.
            System.Windows.Forms.Application.Exit();
        }
        catch (Exception ex)
        {
            Downloading = false;
            // The exception type picks the message. Win32Exception comes from Process.Start when
            // the user declines the elevation prompt.
            Error = ex is InvalidOperationException
                ? L.T("The update wasn't installed. An administrator's approval may be required.")
                : ex is InvalidDataException ? ex.Message
                : ex is Win32Exception ? L.T("The update was canceled.")
                : L.T("The update couldn't be downloaded. Check your internet connection.");
            Changed?.Invoke();
        }
    }

    private static void CleanOldDownloads()
    {
        try
        {
            var dir = Path.Combine(Path.GetTempPath(), "SignPDF-Update");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        catch { /* clean-up in the background; not doing it doesn't matter */ }
    }

    private static bool Signed(UpdateInfo i)
    {
        // A file with no signature is dropped: there must be one, so a falsified hash can't slip through.
        if (string.IsNullOrEmpty(i.Sig)) return false;
        // The signed message joins every field the update relies on, in a fixed order, so changing
        // any one of them breaks the signature.
        return Base64Url.Verify(
            CloudConfig.UpdatePublicKey,
            Encoding.UTF8.GetBytes($"signpdf-update|{i.Version}|{i.Url}|{i.Sha256}|{i.Size}|{i.MinVersion}"),
            i.Sig);
    }

    private static bool IsOurs(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u)
        && u.Scheme == Uri.UriSchemeHttps
        && u.Host.Equals(new Uri(CloudConfig.DownloadBase).Host, StringComparison.OrdinalIgnoreCase);

    /// <summary>For example 2.0.0 vs 2.0.0-20260513.0754: the build's day and time decide which is newer.</summary>
    public static int Compare(string a, string b)
    {
        var (va, da) = Parse(a);
        var (vb, db) = Parse(b);
        for (var i = 0; i < 3; i++)
            if (va[i] != vb[i]) return va[i].CompareTo(vb[i]);
        // Equal x.y.z: two dated builds compare by the whole suffix, day and time, e.g.
        // "20260514.0700" is newer than "20260513.0754". A build without a date counts as newer
        // than a dated one, and two undated builds are equal.
        return da.HasValue && db.HasValue ? da.Value.CompareTo(db.Value) : (da == null ? 1 : 0) - (db == null ? 1 : 0);
    }

    private static (int[] v, decimal? d) Parse(string v)
    {
        var halves = v.Trim().Split('-', 2);
        // Missing or non-numeric parts become 0, so "2" reads as 2.0.0 and "2.a" as 2.0.0.
        var parts = halves[0].Split('.').Select(x => int.TryParse(x, out var n) ? n : 0)
            .Concat(new[] { 0, 0, 0 }).Take(3).ToArray();
        // No "-" gives a null date, while an unparsable suffix gives 0, so "2.0.0-x" counts as
        // older than any real dated build.
        decimal? date = halves.Length > 1
            ? (decimal.TryParse(halves[1], System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0)
            : null;
        return (parts, date);
    }

    public void Dispose() => _timer.Dispose();
}
