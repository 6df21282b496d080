// Stand-in: the Microsoft.Web.WebView2.Core members MainWindow, Bridge and AppOrigin call. The Edge runtime doesn't
// exist here, so the page's side travels over this process's standard input and output: each stdin line is one web
// message as the page would post it (its JSON; an optional "files" array becomes the attached CoreWebView2Files),
// raised as WebMessageReceived from the page's address; each PostWebMessageAsJson is one stdout line. A line
// "GET <url>" loads that address as the page would load an image and prints its status, content type and the file
// the body was saved to. Events reach the code on the UI thread, as WebView2 raises them.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public enum CoreWebView2WebResourceContext { All }

    public sealed class CoreWebView2Environment
    {
        public string? UserDataFolder { get; private init; }

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
            => Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
            => new(content, statusCode, reasonPhrase, headers);
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsPinchZoomEnabled { get; set; } = true;
        public bool IsSwipeNavigationEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; } = true;
        public bool IsNonClientRegionSupportEnabled { get; set; }
    }

    public sealed class CoreWebView2File
    {
        public CoreWebView2File(string path) => Path = path;
        public string Path { get; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; init; } = "";
        public string WebMessageAsJson { get; init; } = "";
        public IReadOnlyList<object>? AdditionalObjects { get; init; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; init; } = "";
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; init; }
        public int HttpStatusCode { get; init; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; init; } = "";
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2WebResourceRequest
    {
        public string Uri { get; init; } = "";
        public string Method { get; init; } = "GET";
    }

    public sealed class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse(Stream? content, int status, string reason, string headers)
            => (Content, StatusCode, ReasonPhrase, Headers) = (content, status, reason, headers);
        public Stream? Content { get; }
        public int StatusCode { get; }
        public string ReasonPhrase { get; }
        public string Headers { get; }

        /// <summary>The value of one header, null when absent.</summary>
        internal string? Header(string name) => Headers.Split('\n')
            .Select(l => l.Split(new[] { ':' }, 2)).Where(p => p.Length == 2 && p[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
            .Select(p => p[1].Trim()).FirstOrDefault();
    }

    /// <summary>Holds the response back until the handler completes (or disposes) it.</summary>
    public sealed class CoreWebView2Deferral : IDisposable
    {
        private readonly TaskCompletionSource<bool> _done = new();
        internal Task Done => _done.Task;
        public void Complete() => _done.TrySetResult(true);
        public void Dispose() => Complete();
    }

    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2Deferral? Deferral;
        public CoreWebView2WebResourceRequest Request { get; init; } = new();
        public CoreWebView2WebResourceResponse? Response { get; set; }
        public CoreWebView2Deferral GetDeferral() => Deferral ??= new CoreWebView2Deferral();
    }

    public sealed class CoreWebView2
    {
        private readonly SynchronizationContext _ui;
        private readonly List<string> _filters = new();
        private static readonly object StdoutLock = new();
        private bool _reading;

        internal CoreWebView2(CoreWebView2Environment environment, SynchronizationContext ui)
            => (Environment, _ui) = (environment, ui);

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new();
        /// <summary>The address of the page shown; messages come from it.</summary>
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        // Nothing raises it here: the stand-in page opens no windows.
#pragma warning disable CS0067
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
#pragma warning restore CS0067

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) => _filters.Add(uri);

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            lock (StdoutLock) { Console.Out.WriteLine(webMessageAsJson); Console.Out.Flush(); }
        }

        /// <summary>
        /// Asks NavigationStarting, loads the page through the resource filters and raises NavigationCompleted,
        /// later on the UI thread as a browser does. Once a page has loaded, it posts what stdin brings.
        /// </summary>
        public void Navigate(string uri) => _ui.Post(async _ =>
        {
            var start = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, start);
            if (start.Cancel) { NavigationCompleted?.Invoke(this, new() { IsSuccess = false }); return; }
            var page = await LoadAsync(uri);
            var ok = page?.StatusCode == 200;
            if (ok) Source = uri;
            NavigationCompleted?.Invoke(this, new() { IsSuccess = ok, HttpStatusCode = page?.StatusCode ?? 0 });
            if (ok && !_reading) { _reading = true; new Thread(ReadInput) { IsBackground = true, Name = "WebView2 stdin" }.Start(); }
        }, null);

        /// <summary>Raises WebResourceRequested for an address a filter covers and waits for the handler's answer.</summary>
        private async Task<CoreWebView2WebResourceResponse?> LoadAsync(string uri)
        {
            if (!_filters.Any(f => uri.StartsWith(f.TrimEnd('*'), StringComparison.OrdinalIgnoreCase))) return null;
            var e = new CoreWebView2WebResourceRequestedEventArgs { Request = new() { Uri = uri } };
            WebResourceRequested?.Invoke(this, e);
            if (e.Deferral != null) await e.Deferral.Done;
            return e.Response;
        }

        // Reads the page's side, one line at a time, and hands each to the UI thread.
        private void ReadInput()
        {
            string? line;
            while ((line = Console.In.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                var l = line;
                _ui.Post(_ => { if (l.StartsWith("GET ", StringComparison.Ordinal)) Get(l.Substring(4).Trim()); else Message(l); }, null);
            }
        }

        private void Message(string line)
        {
            JsonNode? node;
            try { node = JsonNode.Parse(line); }
            catch (JsonException) { Console.Error.WriteLine("WebView2 stand-in: not a JSON message: " + line); return; }
            var files = new List<object>();
            if (node is JsonObject o && o["files"] is JsonArray a)
            {
                files.AddRange(a.Select(f => (object)new CoreWebView2File(Path.GetFullPath((string)f!))));
                o.Remove("files");
            }
            WebMessageReceived?.Invoke(this, new()
            {
                Source = Source, WebMessageAsJson = node?.ToJsonString() ?? "null", AdditionalObjects = files,
            });
        }

        // Loads an address as the page would load an image; the body goes to a temporary file.
        private async void Get(string uri)
        {
            var r = await LoadAsync(uri);
            string? file = null;
            if (r?.Content != null)
            {
                file = Path.Combine(Path.GetTempPath(), "webview2-" + Guid.NewGuid().ToString("N"));
                using (var f = File.Create(file)) r.Content.CopyTo(f);
                r.Content.Dispose();
            }
            PostWebMessageAsJson(JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["get"] = uri, ["status"] = r?.StatusCode ?? 404, ["type"] = r?.Header("Content-Type"), ["file"] = file,
            }));
        }
    }
}
