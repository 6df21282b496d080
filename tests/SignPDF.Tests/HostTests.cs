using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using SignPDF.Host;

namespace SignPDF.Tests;

/// <summary>
/// The window and the bridge as the program joins them, the page's side over the WebView2 stand-in's
/// standard input and output (here a queue and a writer the test holds).
/// </summary>
[Collection("Account")]
public class HostTests
{
    /// <summary>Lines the page posts, handed over as the test writes them.</summary>
    internal sealed class Page : TextReader
    {
        public readonly BlockingCollection<string> Lines = new();
        public override string? ReadLine() => Lines.Take();
    }

    /// <summary>
    /// One UI thread for every test here: under Mono, WindowsFormsSynchronizationContext posts to the
    /// thread that first made one, so the window must live there, as under Application.Run.
    /// </summary>
    private static readonly BlockingCollection<Action> Ui = StartUi();
    private static SynchronizationContext? _uiContext;

    private static BlockingCollection<Action> StartUi()
    {
        var work = new BlockingCollection<Action>();
        var t = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(_uiContext = new WindowsFormsSynchronizationContext());
            // Between tests the thread goes on pumping, as the window's thread does under Application.Run: work a
            // test left running (a page still being read, holding the OCR gate) ends instead of waiting for ever.
            while (true)
            {
                if (work.TryTake(out var a, 10)) a();
                else Application.DoEvents();
            }
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return work;
    }

    internal static void OnUiThread(Action<Page, StringWriter> body)
    {
        var (page, output, stdin, stdout) = (new Page(), new StringWriter(), Console.In, Console.Out);
        Console.SetIn(page);
        Console.SetOut(output);
        var done = new TaskCompletionSource<bool>();
        Ui.Add(() =>
        {
            try { body(page, output); done.SetResult(true); }
            catch (Exception e) { done.SetException(e); }
        });
        try
        {
            if (Task.WaitAny([done.Task], TimeSpan.FromMinutes(5)) < 0)
            {
                // A dialog nobody answers holds the thread in its modal loop, never back in Wait's own limit:
                // it is closed from outside, and the body left to end, so the thread is free for the next test.
                _uiContext!.Post(_ => { foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) f.Close(); }, null);
                Task.WaitAny([done.Task], TimeSpan.FromMinutes(2));
                throw new TimeoutException("The window's thread was held past the test's limit in:\n" + output);
            }
            done.Task.GetAwaiter().GetResult();
        }
        finally { Console.SetIn(stdin); Console.SetOut(stdout); }
    }

    /// <summary>Pumps the window until a line it wrote holds <paramref name="text"/>.</summary>
    internal static JsonNode Wait(StringWriter output, string text)
    {
        var end = DateTime.UtcNow.AddSeconds(90);
        while (DateTime.UtcNow < end)
        {
            Application.DoEvents();
            var line = output.ToString().Split('\n').FirstOrDefault(l => l.Contains(text));
            if (line != null) return JsonNode.Parse(line)!;
            Thread.Sleep(10);
        }
        throw new TimeoutException(text + " in:\n" + output);
    }

    /// <summary>Posts one message, as the page would, and waits for its answer.</summary>
    internal delegate JsonNode OkCall(string method, string? paramsJson = null, params string[] files);

    /// <summary>
    /// The window, the bridge and the Api joined as MainWindow joins them, with an access check that passes;
    /// <c>Ok</c> calls a command and asserts it answered.
    /// </summary>
    internal static void BehindTheGate(Action<Page, StringWriter, Workspace, OkCall> body) => OnUiThread((page, output) =>
    {
        var ws = new Workspace(AppSettings.Load());
        using var form = new MainWindow(ws, Array.Empty<string>());
        using var view = new WebView2();
        view.EnsureCoreWebView2Async().GetAwaiter().GetResult();
        var web = view.CoreWebView2!;
        new AppOrigin(web, ws);
        var bridge = new Bridge(web, () => true);
        var snap = new Snapshot(ws);
        new Api(bridge, ws, snap, new StatePublisher(bridge, ws, snap), form, new AccessService(), new UpdateService());
        web.Navigate(AppOrigin.Root);

        JsonNode Ok(string method, string? p = null, params string[] files)
        {
            var r = Call(page, output, method, p, files);
            Assert.True((bool)r["ok"]!, method + ": " + r["error"]);
            return r["result"]!;
        }
        body(page, output, ws, Ok);
    });

    internal static JsonNode Call(Page page, StringWriter output, string method, string? paramsJson = null, params string[] files)
    {
        var id = Guid.NewGuid().ToString("N");
        var msg = new JsonObject { ["id"] = id, ["method"] = method, ["params"] = paramsJson == null ? null : JsonNode.Parse(paramsJson) };
        if (files.Length > 0) msg["files"] = new JsonArray(files.Select(f => (JsonNode)f).ToArray());
        page.Lines.Add(msg.ToJsonString());
        return Wait(output, "\"id\":\"" + id + "\"");
    }

    /// <summary>A folder of this run with nothing in it, where the file dialogs open.</summary>
    private static readonly string EmptyFolder =
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "signpdf-dialog-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Answers the next file dialog as a user would: types the path and presses Open or Save (Mono's dialog
    /// is a form of its own, run modally inside the command). A dialog already open, such as the one answered
    /// before that may not have gone yet, is not the one the next command opens.
    /// </summary>
    private static void AnswerDialog(string path)
    {
        static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
        // Mono's dialog makes thumbnails of the pictures in the folder it shows on a thread that calls the
        // window's thread while holding a lock, and closing the dialog waits for that lock: a click then hangs
        // for ever. The dialog opens in its last folder, Mono's own setting, here an empty one.
        typeof(Form).Assembly.GetType("System.Windows.Forms.MWFConfig")!.GetMethod("SetValue")!.Invoke(null, ["FileDialog", "LastFolder", EmptyFolder]);
        var before = Application.OpenForms.Cast<Form>().ToList();
        var t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && !before.Contains(f)) is not { } d) return;
            t.Dispose();
            All(d).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            All(d).OfType<Button>().First(b => b.Text is "Open" or "Save").PerformClick();
        };
        t.Start();
    }

    [Fact]
    public void FilesSentWhileTheWindowStartsOpenOnceItHasItsHandle()
    {
        var pipe = "SignPDF_Test_" + Guid.NewGuid().ToString("N");
        string[]? got = null;
        var made = new TaskCompletionSource<Form>();
        Ui.Add(() => { var f = new Form(); SingleInstance.Listen(pipe, f, files => got = files); made.SetResult(f); });
        var form = made.Task.Result;
        Assert.True(SingleInstance.SendToRunning(pipe, ["a.pdf"]));
        // The batch arrives before the window has its handle, as when a second launch comes while the first starts.
        Thread.Sleep(500);
        Ui.Add(() => { _ = form.Handle; });
        for (var i = 0; i < 100 && got == null; i++) Thread.Sleep(50);
        Ui.Add(form.Dispose);
        Assert.Equal(new[] { Path.GetFullPath("a.pdf") }, got);
    }

    [Fact]
    public async Task TheWindowAnswersAccessAndKeepsTheGateClosed()
    {
        // The accounts an earlier test or run left are read first, as the program's start reads them, so
        // every one of them is signed out.
        Account.Load();
        await new AccessService().SignOutAllAsync();
        OnUiThread((page, output) =>
        {
            using var form = new MainWindow(new Workspace(AppSettings.Load()), Array.Empty<string>());
            form.Show();
            // The check at start ends in an access event; then the command answers the same.
            Wait(output, "\"state\":\"signIn\"");
            Assert.Equal("signIn", (string?)Call(page, output, "access.get")["result"]!["state"]);
            var gated = Call(page, output, "docs.pick");
            Assert.Equal((false, "The account hasn't been verified."), ((bool)gated["ok"]!, (string?)gated["error"]));
        });
    }

    [Fact]
    public void BehindTheGateEachJobRunsThroughApi()
    {
        var pdf = EngineTests.Pdf(0, EngineTests.Text(72, 700, 14, "Invoice 12.03.2025"), EngineTests.Text(72, 700, 14, "Terms"));
        var other = EngineTests.Pdf(0, EngineTests.Text(72, 700, 14, "Invoice 14.03.2025"));
        BehindTheGate((page, output, ws, Ok) =>
        {
            var id = (string)Ok("docs.drop", null, pdf)[0]!;
            var doc = $"\"docId\":\"{id}\"";
            // Its pages are read in the background; the state event tells when.
            Wait(output, "\"pageCount\":2");
            Ok("slots.rename", "{\"slot\":0,\"name\":\"Received\"}");
            Ok("stamp.placeAt", $"{{{doc},\"page\":0,\"slot\":0,\"x\":300,\"y\":400}}");
            Assert.Equal("Check", (string?)Ok("comments.add", $"{{{doc},\"comment\":{{\"page\":0,\"kind\":\"note\",\"x\":10,\"y\":10,\"w\":0,\"h\":0,\"text\":\"Check\"}}}}")["text"]);
            Assert.True((int)Ok("compare.run", $"{{\"oldPath\":\"{other}\",\"newPath\":\"{pdf}\"}}")["total"]! > 0);
            var text = Path.ChangeExtension(EngineTests.Save(new byte[0]), ".txt");
            AnswerDialog(text);
            Ok("export.run", $"{{\"path\":\"{pdf}\",\"format\":\"text\"}}");
            Assert.Contains("Invoice", File.ReadAllText(text));
            var png = EngineTests.Save(new byte[0], ".png");
            using (var bmp = new Bitmap(200, 100)) bmp.Save(png);
            AnswerDialog(png);
            Assert.Single(Ok("topdf.create")["created"]!.AsArray());
            Assert.True(File.Exists((string?)Ok("optimize.run", $"{{\"path\":\"{pdf}\",\"options\":{{}}}}")["target"]));
            // The stand-in scanner is connected while its paper folder is set (ScanTests may have set one).
            if (Environment.GetEnvironmentVariable("SIGNPDF_SCANNER_PAPER") == null)
                Environment.SetEnvironmentVariable("SIGNPDF_SCANNER_PAPER", Path.GetTempPath());
            Assert.Contains("stand-in", Ok("scan.devices", "{\"driver\":\"sane\"}").ToJsonString(), StringComparison.OrdinalIgnoreCase);
            Ok("options.update", "{\"options\":{\"position\":\"Right\",\"minScalePercent\":50,\"pages\":\"LastPage\",\"customPages\":\"\",\"oneStampPerPage\":true,\"dateFormat\":\"dd.MM.yyyy\",\"sameFolder\":true,\"outputFolder\":\"\",\"suffix\":\"_signed\",\"recentFiles\":[]}}");
            Assert.StartsWith("data:image/png", (string?)Ok("editor.render", "{\"draft\":{\"design\":{},\"inner\":\"\"}}")["image"]);
            // The page comes from the app's origin as the view would load it.
            page.Lines.Add($"GET https://app.signpdf/page/{id}/0?w=400");
            var got = Wait(output, "\"get\"");
            Assert.Equal((200, "image/jpeg"), ((int)got["status"]!, (string?)got["type"]));
        });
    }
}
