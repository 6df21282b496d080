using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Web.WebView2.Core;

namespace SignPDF.Host
{
    // Serves the UI from the app's own origin.
    //
    // Intercepted rather than mapped: the UI's `page/`, `scan/`, `thumb` and
    // `stamp/` paths are not files on disk and stay private to this process.
    internal sealed class AppOrigin
    {
        /// <summary>
        /// Host is the bare name and Root the same origin as a URL with its trailing slash; the
        /// request filter below is Root plus a wildcard.
        /// </summary>
        public const string Host = "app.signpdf", Root = "https://app.signpdf/";

        /// <summary>
        /// Looked up once per process; First throws at type initialisation when no JPEG encoder is
        /// installed.
        /// </summary>
        private static readonly ImageCodecInfo Jpeg =
            ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);

        private readonly CoreWebView2 _web;
        private readonly Workspace _ws;

        public AppOrigin(CoreWebView2 web, Workspace ws)
        {
            _web = web;
            _ws = ws;
            // The filter only notifies; it grants access to nothing the
            // intercept cannot serve.
            _web.AddWebResourceRequestedFilter(Root + "*", CoreWebView2WebResourceContext.All);
            _web.WebResourceRequested += OnRequest;
        }

        /// <summary>
        /// async void because it is an event handler; every exception is caught inside, so none
        /// escapes to the WebView2 event source.
        /// </summary>
        private async void OnRequest(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            var uri = new Uri(e.Request.Uri);
            // A path of "/" trims to empty and splits to a single empty segment, which matches no
            // route and falls through to Asset.
            var parts = uri.AbsolutePath.Trim('/').Split('/');
            var q = HttpUtility.ParseQueryString(uri.Query);

            // Hold the response while the work runs: handing WebView2 a
            // stream it is still reading can end the response before the
            // first byte of the image arrives.
            using var deferral = e.GetDeferral();
            try
            {
                // Width defaults differ per route: 1200 for pages, 240 for scans, 320 for home
                // thumbnails; an unparsable w takes the default.
                if (parts is ["page", var doc, var page] && int.TryParse(page, out var p))
                    e.Response = await PageAsync(doc, p,
                        int.TryParse(q["w"], out var w) ? w : 1200,
                        q["p"] == "1").ConfigureAwait(true);
                else if (parts is ["scan", var scanId])
                    e.Response = await ScanThumbAsync(scanId,
                        int.TryParse(q["w"], out var sw) ? sw : 240)
                        .ConfigureAwait(true);
                else if (parts is ["thumb"])
                    e.Response = await ThumbAsync(q["path"] ?? "",
                        int.TryParse(q["w"], out var tw) ? tw : 320)
                        .ConfigureAwait(true);
                else if (parts is ["stamp", var slotText] && int.TryParse(slotText, out var slot))
                    e.Response = Stamp(q["doc"], slot, q["date"]);
                else
                    e.Response = Asset(uri.AbsolutePath);
            }
            catch (Exception)
            {
                // Any failure in a handler becomes an empty 500 so the deferral still completes
                // with a response.
                e.Response = Respond(null, 500, "text/plain");
            }
        }

        // A cached thumbnail needs no render slot and cannot queue behind
        // one; the render is the fallback and goes through the queue, which
        // keeps the UI's rendering bounded.
        private async Task<CoreWebView2WebResourceResponse> ScanThumbAsync(
            string id, int width)
        {
            var cached = ScanSession.Shared.CachedThumb(id, width);
            if (cached != null) return Respond(new MemoryStream(cached), 200, "image/jpeg", true);
            // The slot is held through the render, so at most three scan or page renders run at
            // once.
            using (await _queue.EnterAsync())
            {
                var jpeg = await Task.Run(
                    () => ScanSession.Shared.Thumb(id, width));
                return jpeg == null ? Respond(null, 404, "text/plain")
                    : Respond(new MemoryStream(jpeg), 200, "image/jpeg", true);
            }
        }

        // UI assets come from `UiAssets`, which decides between the embedded
        // resources and the build output on disk.
        private CoreWebView2WebResourceResponse Asset(string path)
        {
            var stream = UiAssets.Open(path);
            // Client-side routes fall back to the shell, as any SPA does.
            if (stream == null && !Path.HasExtension(path))
            {
                stream = UiAssets.Open("index.html");
                path = "index.html";
            }
            return stream != null ? Respond(stream, 200, UiAssets.ContentType(path))
                : Respond(null, 404, "text/plain");
        }

        // ── page rendering ────────────────────────────────────────────────

        // Two artifacts. A request with p=1, or one no wider than the
        // preview width, gets a JPEG that costs little to keep in the cache.
        // Anything wider stays lossless PNG so it feeds OCR and annotation
        // overlays intact.
        private const int PreviewMaxWidth = 400;

        private async Task<CoreWebView2WebResourceResponse> PageAsync(
            string docId, int page, int width, bool previewWanted = false)
        {
            var pdf = _ws.Find(docId);
            // Page is zero-based; an unknown document or out-of-range page answers 404 before any
            // render slot is taken.
            if (pdf == null || page < 0 || page >= pdf.Pages.Count)
                return Respond(null, 404, "text/plain");
            // Width is clamped to 64–3200, so a huge w cannot allocate an unbounded bitmap.
            width = Math.Clamp(width, 64, 3200);
            var file = pdf.Path;
            // For example w=400 gives a JPEG and w=401 a PNG unless p=1 is sent.
            var preview = previewWanted || width <= PreviewMaxWidth;
            var type = preview ? "image/jpeg" : "image/png";
            // The key includes the file's write time, so an edited file misses the cache instead
            // of returning old pixels; for example "a.pdf|638…|2|1200|f".
            var key = file + '|' + File.GetLastWriteTimeUtc(file).Ticks
                + '|' + page + '|' + width + (preview ? "|p" : "|f");

            if (_cache.TryGet(key, out var hit))
                return Respond(new MemoryStream(hit), 200, type, cacheable: true);

            using (await _queue.EnterAsync())
            {
                // A neighbouring page may have finished while this one waited.
                if (_cache.TryGet(key, out hit))
                    return Respond(new MemoryStream(hit), 200, type, cacheable: true);

                using var bmp = await PdfRasterizer.RenderAsync(file, page, width);
                // The encode runs on the thread pool, never on the interop
                // thread `OnRequest` is called from.
                var ms = new MemoryStream();
                // The stream is filled on the pool thread and read only after the await, so there
                // is no concurrent access.
                await Task.Run(() =>
                {
                    if (preview)
                    {
                        using var qp = new EncoderParameters(1);
                        qp.Param[0] = new EncoderParameter(Encoder.Quality, 85L);
                        bmp.Save(ms, Jpeg, qp);
                    }
                    else
                    {
                        bmp.Save(ms, ImageFormat.Png);
                    }
                });
                var bytes = ms.ToArray();
                // Add ignores a key already present, so two racing renders of one page keep the
                // first result.
                _cache.Add(key, bytes);
                return Respond(new MemoryStream(bytes), 200, type, cacheable: true);
            }
        }

        // Home cards show a miniature of the document's first page. Cheap on
        // purpose: page 0 only, and the shared render cache absorbs the
        // re-opening of the same file.
        private async Task<CoreWebView2WebResourceResponse> ThumbAsync(string path, int width)
        {
            // Only paths in the recent-files list are rendered, so the query cannot name an
            // arbitrary file; the comparison ignores case like Windows paths.
            if (!_ws.Settings.RecentFiles.Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase))
                || !path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
                return Respond(null, 404, "text/plain");
            // Thumbnails clamp to 64–800, narrower than full pages.
            width = Math.Clamp(width, 64, 800);
            // The "thumb|" prefix keeps these keys apart from page keys that share the same cache.
            var key = "thumb|" + path + '|' + File.GetLastWriteTimeUtc(path).Ticks + '|' + width;
            if (_cache.TryGet(key, out var cached))
                return Respond(new MemoryStream(cached), 200, "image/jpeg", cacheable: true);
            using (await _queue.EnterAsync())
            {
                using var bmp = await PdfRasterizer.RenderAsync(path, 0, width);
                var ms = new MemoryStream();
                await Task.Run(() =>
                {
                    using var qp = new EncoderParameters(1);
                    qp.Param[0] = new EncoderParameter(Encoder.Quality, 85L);
                    bmp.Save(ms, Jpeg, qp);
                });
                var bytes = ms.ToArray();
                _cache.Add(key, bytes);
                return Respond(new MemoryStream(bytes), 200, "image/jpeg", cacheable: true);
            }
        }

        private CoreWebView2WebResourceResponse Stamp(string docId, int slot, string date)
        {
            // An empty date is passed as null, so "?date=" and no date parameter behave the same.
            var bmp = _ws.StampsOf(_ws.Find(docId)).Get(slot, string.IsNullOrEmpty(date) ? null : date);
            if (bmp == null) return Respond(null, 404, "text/plain");
            var ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Png);
            // Rewound because Save leaves the position at the end and WebView2 reads from the
            // current position.
            ms.Position = 0;
            return Respond(ms, 200, "image/png", cacheable: true);
        }

        private CoreWebView2WebResourceResponse Respond(
            Stream body, int status, string type, bool cacheable = false)
        {
            // URL changes key this cache, so it can never serve stale bytes.
            // Everything else is uncacheable.
            var headers = "Content-Type: " + type + "\r\n"
                + "Access-Control-Allow-Origin: *\r\n"
                + (cacheable ? "Cache-Control: max-age=31536000, immutable" : "Cache-Control: no-store");
            // Any status other than 200 is given the reason phrase "Error", including 404.
            return _web.Environment.CreateWebResourceResponse(
                body, status, status == 200 ? "OK" : "Error", headers);
        }
        // ── render queue ─────────────────────────────────────────────────

        // Renders run at most three at a time on the UI's behalf; each one
        // materialises a full-resolution bitmap. Scan thumbnails that need a
        // render queue behind the same slots rather than contending.
        private readonly RenderQueue _queue = new(3);

        // Dependency-free async semaphore. LIFO: the page on screen beats
        // queued prefetch.
        private sealed class RenderQueue
        {
            private readonly object _lock = new();
            private readonly Stack<TaskCompletionSource> _waiting = new();
            private readonly int _max;
            private int _running;
            /// <summary>
            /// Slot's Dispose releases at most once; a double dispose would otherwise hand out a
            /// second slot.
            /// </summary>
            private sealed class Slot : IDisposable
            {
                private readonly RenderQueue _owner; private int _done;
                public Slot(RenderQueue q) => _owner = q;
                public void Dispose() { if (Interlocked.Exchange(ref _done, 1) == 0) _owner.Exit(); }
            }
            public RenderQueue(int max) => _max = max;

            public async Task<IDisposable> EnterAsync()
            {
                TaskCompletionSource wait;
                lock (_lock)
                {
                    // Below the limit the caller proceeds at once without allocating a waiter.
                    if (_running < _max) { _running++; return new Slot(this); }
                    // Asynchronous continuations stop the waiter's code from running inside Exit
                    // on the releasing thread.
                    wait = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    _waiting.Push(wait);
                }
                await wait.Task;
                // The releaser handed us its slot.
                return new Slot(this);
            }

            private void Exit()
            {
                lock (_lock)
                {
                    // Handing the slot straight to the newest waiter leaves _running unchanged, so
                    // the count never exceeds _max.
                    if (_waiting.Count > 0) { _waiting.Pop().SetResult(); return; }
                    _running--;
                }
            }
        }

        // ── byte-bounded LRU ─────────────────────────────────────────────

        // Bounded by bytes rather than by entries: a wide page costs far
        // more than a narrow one, so the bound adapts to document shape.
        private readonly ImageCache _cache = new(160L * 1024 * 1024);

        private sealed class ImageCache
        {
            private readonly object _lock = new();
            private readonly Dictionary<string, LinkedListNode<(string key, byte[] data)>> _map = new();
            private readonly LinkedList<(string key, byte[] data)> _order = new();
            private readonly long _limit; private long _size;
            public ImageCache(long limit) => _limit = limit;
            public bool TryGet(string key, out byte[] data)
            {
                lock (_lock)
                {
                    // A hit moves the node to the front, so the last node is always the least
                    // recently used.
                    if (_map.TryGetValue(key, out var n)) { _order.Remove(n); _order.AddFirst(n); data = n.Value.data; return true; }
                }
                // A miss returns an empty array, never null.
                data = Array.Empty<byte>(); return false;
            }
            public void Add(string key, byte[] data)
            {
                lock (_lock)
                {
                    if (_map.ContainsKey(key)) return;
                    _map[key] = _order.AddFirst((key, data));
                    _size += data.Length;
                    // Evicts from the tail until the total fits; an entry larger than the limit
                    // evicts everything, itself included.
                    while (_size > _limit && _order.Last is { } n)
                    {
                        _order.RemoveLast(); _map.Remove(n.Value.key); _size -= n.Value.data.Length;
                    }
                }
            }
        }
    }
}
