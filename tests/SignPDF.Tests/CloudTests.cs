using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using SignPDF.Host;
using SignPDF;

namespace SignPDF.Tests;

// Cloud documents and the assistant against the stand-in server (stubs/Server), signed in through the
// browser as AccountTests does; behind the licence gate, so through the Workspace as the cloud.* commands
// call it, and through the Api as HostTests joins it.
[Collection("Account")]
public class CloudTests : IDisposable
{
    readonly List<Workspace> _desks = new();

    public void Dispose()
    {
        foreach (var ws in _desks) ws.Dispose();
    }

    // The workspace's timers hand back to the thread they were set on, the window's in the program: here
    // a loop on the test's thread stands for it while the steps run. What comes back after the steps (a page
    // still being read, holding the OCR gate) runs on the pool, as the window would still run it, not dropped.
    sealed class Loop : SynchronizationContext
    {
        readonly BlockingCollection<(SendOrPostCallback, object?)> _work = new();

        public override void Post(SendOrPostCallback d, object? state)
        {
            try { _work.Add((d, state)); } catch (InvalidOperationException) { ThreadPool.QueueUserWorkItem(_ => d(state)); }
        }

        public static void Run(Func<Task> steps)
        {
            var loop = new Loop();
            SetSynchronizationContext(loop);
            try
            {
                var run = steps();
                run.ContinueWith(_ => loop._work.CompleteAdding(), TaskScheduler.Default);
                foreach (var (d, state) in loop._work.GetConsumingEnumerable()) d(state);
                run.GetAwaiter().GetResult();
            }
            finally { SetSynchronizationContext(null); }
        }
    }

    static async Task SignIn()
    {
        var access = new AccessService();
        await access.SignOutAllAsync();
        await AccountTests.SignInAsync(access, "cloud@example.com");
    }

    // Another workspace, as on another computer of the same account.
    Workspace Desk()
    {
        var s = new AppSettings();
        s.EnsureSlots();
        var ws = new Workspace(s);
        _desks.Add(ws);
        return ws;
    }

    // Two Letter pages of text, each with a dark mark (the picture) at the top, left on the first and right on the
    // second; a number of its own keeps the cloud from taking it for one already there.
    static string Pdf()
    {
        static string Page(int x, string line) =>
            $"q 1 0 0 1 {x} 680 cm 0 g 0 0 100 70 re f 1 g 12 12 30 46 re f 0.5 g 58 30 30 28 re f Q\n" + EngineTests.Text(72, 600, 12, line);
        return EngineTests.Pdf(0, Page(60, "Inspection report " + Guid.NewGuid().ToString("N")), Page(450, "Inspection report, page 2"));
    }

    static async Task Until(Func<bool> done, int seconds = 30)
    {
        for (int i = 0; i < seconds * 20 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }

    static Task Settled(PdfItem it) => Until(() => it.Status != ItemStatus.Analyzing && it.Work == null, 60);

    static string Places(PdfItem it) => string.Join(";", it.Places.OrderBy(kv => kv.Key)
        .SelectMany(kv => kv.Value.Select(p => $"{kv.Key}/{p.Slot}/{Rectangle.Round(p.Rect)}")));

    // docs.add with the first slot on, then docs.saveToCloud.
    async Task<PdfItem> Uploaded(Workspace ws)
    {
        var it = ws.AddFiles(new[] { Pdf() }).Single();
        await Settled(it);
        Assert.Null(ws.SetAuto(it, 0, true));
        await Settled(it);
        Assert.True(await ws.SaveToCloudAsync(it));
        return it;
    }

    static void Nudge(Workspace ws, PdfItem it, int page)
    {
        var p = it.Places[page][0];
        ws.MoveStamp(it, page, p.Slot, new RectangleF(p.Rect.X + 10, p.Rect.Y, p.Rect.Width, p.Rect.Height), p.Angle);
    }

    [Fact]
    public void APdfSavedToTheCloudOpensElsewhereWithItsStampsAndASaveFromAnOlderBaseIsPulledAndRetried() => Loop.Run(async () =>
    {
        await SignIn();
        var (ws1, ws2) = (Desk(), Desk());
        var it = await Uploaded(ws1);
        var listed = (await ws1.CloudListAsync()).Files.Single(f => f.Id == it.CloudId);
        using var hash = SHA256.Create();
        var sha = string.Concat(hash.ComputeHash(File.ReadAllBytes(it.Path)).Select(b => b.ToString("x2")));
        Assert.Equal((new FileInfo(it.Path).Length, sha, 1), (listed.Size, listed.Sha256, listed.ProjectVersion));

        var it2 = await ws2.OpenFromCloudAsync(it.CloudId!);
        await Settled(it2!);
        Assert.Equal((Places(it), 1), (Places(it2!), it2!.CloudVersion));

        // Each side moves the stamp of another page and saves on its own; the second saves from version 1
        // after the first saved 2.
        ws1.CloudLive = ws2.CloudLive = true;
        Nudge(ws1, it, 0);
        await Until(() => it.CloudVersion == 2 && it.CloudState == "saved");
        Nudge(ws2, it2, 1);
        await Until(() => it2.CloudVersion == 3 && it2.CloudState == "saved");
        Assert.Equal(new[] { 1 }, await ws1.PullCloudAsync(it));
        Assert.Equal(Places(it), Places(it2));

        // A stamp new to the second desk comes in once, in step with its list.
        ws1.AddSlot();
        ws1.SetAuto(it, 0, false);
        Assert.Null(ws1.SetAuto(it, 1, true));
        await Settled(it);
        Assert.True(await ws1.SaveToCloudAsync(it));
        await ws2.PullCloudAsync(it2);
        Assert.Equal((ws2.Settings.Slots.Count, Places(it)), (it2.Slots.Count, Places(it2)));
    });

    [Fact]
    public void CommentsAddedOnBothSidesMeetOnBoth() => Loop.Run(async () =>
    {
        await SignIn();
        var (ws1, ws2) = (Desk(), Desk());
        var it = await Uploaded(ws1);
        var it2 = (await ws2.OpenFromCloudAsync(it.CloudId!))!;
        await Until(() => it2.CommentsBase != null);
        PdfComment Note(string text) => new("", 1, "note", 10, 10, 20, 20, null, null, "", text, "", default, null!, false);
        ws1.AddComment(it, Note("Check the date"));
        ws2.AddComment(it2, Note("Signed by hand"));
        // One of the two saves second, from the older base: it pulls, merges and saves again.
        await Until(() => Math.Max(it.CommentsVersion, it2.CommentsVersion) == 2 && !it.CommentsSaving && !it2.CommentsSaving);
        await ws1.PullCommentsAsync(it);
        await ws2.PullCommentsAsync(it2);
        string Texts(PdfItem d) => string.Join("|", d.Comments.Select(c => c.Text).OrderBy(t => t));
        Assert.Equal(("Check the date|Signed by hand", Texts(it)), (Texts(it), Texts(it2)));
    });

    [Fact]
    public void RenameAndDeleteShowInTheListAndTheCacheCountsAndClears() => Loop.Run(async () =>
    {
        await SignIn();
        var ws1 = Desk();
        var it = await Uploaded(ws1);
        var id = it.CloudId!;
        Assert.True(await ws1.CloudRenameAsync(id, "Renamed.pdf"));
        Assert.Equal(("Renamed.pdf", "Renamed"), ((await ws1.CloudListAsync()).Files.Single(f => f.Id == id).Name, it.CloudName));
        // Opened on another desk, it is downloaded into this computer's cache; a desk without it open frees it.
        await Desk().OpenFromCloudAsync(id);
        Assert.Contains(id, CloudStorage.CachedIds());
        Assert.True(CloudStorage.CacheSize().Bytes >= new FileInfo(it.Path).Length);
        Assert.True(await Desk().CloudCacheClearAsync() > 0);
        Assert.Equal((0L, 0), CloudStorage.CacheSize());
        // A download that ends early (the stand-in server's stored copy cut short) never reaches the cache.
        var stored = Directory.GetDirectories(Path.GetTempPath(), "signpdf-cloud-*")
            .SelectMany(d => Directory.GetFiles(d, id + ".pdf", SearchOption.AllDirectories)).Single();
        File.WriteAllBytes(stored, File.ReadAllBytes(stored).Take(100).ToArray());
        Assert.Null(await Desk().OpenFromCloudAsync(id));
        Assert.Null(CloudStorage.CachedPdf(id));
        Assert.True(await ws1.CloudDeleteAsync(id));
        Assert.DoesNotContain((await ws1.CloudListAsync()).Files, f => f.Id == id);
        Assert.Null(it.CloudId);
    });

    [Fact]
    public void BehindTheGateTheCloudAndAssistantCommandsRunThroughApi()
    {
        SignIn().GetAwaiter().GetResult();
        var pdf = Pdf();
        // As HostTests joins the window, the bridge and the Api, with an access check that passes.
        HostTests.BehindTheGate((page, output, ws, Ok) =>
        {
            var id = (string)Ok("docs.drop", null, pdf)[0]!;
            var doc = $"\"docId\":\"{id}\"";
            HostTests.Wait(output, "\"pageCount\":2");
            var it = ws.Find(id)!;
            Ok("stamp.placeManual", $"{{{doc},\"page\":0,\"slot\":0,\"x\":300,\"y\":400}}");
            Assert.True((bool)Ok("docs.saveToCloud", $"{{{doc}}}"));
            Assert.Contains(Ok("cloud.list")["files"]!.AsArray(), f => (string?)f!["id"] == it.CloudId && (long)f["size"]! == new FileInfo(pdf).Length);

            // With the live option the moved stamp is saved well before the usual 3 seconds.
            Ok("cloud.live", "{\"on\":true}");
            var r = it.Places[0][0].Rect;
            var moved = DateTime.UtcNow;
            Ok("stamp.move", $"{{{doc},\"page\":0,\"slot\":0,\"rect\":{{\"x\":{r.X + 20},\"y\":{r.Y},\"w\":{r.Width},\"h\":{r.Height}}},\"angle\":0}}");
            while (it.CloudVersion < 2 && DateTime.UtcNow - moved < TimeSpan.FromSeconds(10)) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.True(it.CloudVersion == 2 && DateTime.UtcNow - moved < TimeSpan.FromSeconds(2.5), $"{it.CloudVersion} {DateTime.UtcNow - moved}");

            var turn = Ok("assistant.turn", "{\"messages\":[{\"role\":\"user\",\"content\":\"Where is the stamp?\"}]}");
            Assert.Contains("Where is the stamp?", turn["content"]![0]!["text"]!.ToString());
            Assert.True((int)Ok("assistant.usage")["turns"]! >= 1);
            var words = Ok("assistant.findText", $"{{{doc},\"text\":\"inspection report\"}}");
            Assert.Equal(new[] { 1, 2 }, words.AsArray().Select(h => (int)h!["page"]!));
            // The mark cropped from the first page is found there and on the second, right of it.
            var marks = Ok("assistant.findImage", $"{{{doc},\"page\":0,\"left\":8,\"top\":4,\"width\":20,\"height\":12}}");
            Assert.Equal(new[] { (1, 18), (2, 82) }, marks.AsArray().Select(h => ((int)h!["page"]!, (int)Math.Round((double)h["left"]!))));
        });
    }
}
