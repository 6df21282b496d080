using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SignPDF.Host;

internal sealed class MainWindow : Form
{
    private static class Native
    {
        [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(nint hWnd, nint after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] public static extern bool ReleaseCapture();
        [DllImport("user32.dll")] public static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);
        [DllImport("user32.dll", EntryPoint = "IsZoomed")] private static extern bool IsZoomedWin(nint hWnd);
        // Mono's user32 lacks it: there the frame is never treated as zoomed.
        public static bool IsZoomed(nint hWnd)
        {
            try { return IsZoomedWin(hWnd); } catch { return false; }
        }

        // Makes Windows recalculate the frame without moving or resizing the window; Mono's user32 lacks it
        public static void RefreshFrame(nint h)
        {
            try { SetWindowPos(h, 0, 0, 0, 0, 0, 0x0004 | 0x0002 | 0x0020 | 0x0001); } catch { }
        }

        public static void UseDarkMode(nint hwnd, bool dark)
        {
            int v = dark ? 1 : 0;
            try { DwmSetWindowAttribute(hwnd, 20, ref v, 4); } catch { }
        }
        public struct RECT { public int Left, Top, Right, Bottom; }
    }

    private const int WM_NCCALCSIZE = 0x0083, HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14;
    private const float LoginPanelShare = 0.4f;
    private const float LoginMinPanelAspect = 0.63f;

    private static readonly Color Canvas = Color.FromArgb(243, 243, 243);     // the page's own background
    private static readonly Color TitleBarColor = Color.FromArgb(230, 230, 230);

    private readonly WebView2 _web = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = Canvas };
    private readonly AccessService _access = new();
    private readonly UpdateService _update = new();
    private readonly Workspace _ws;
    private readonly string[] _args;

    private StatePublisher? _pub;
    private Bridge? _bridge;
    private bool _loginLayout;
    private bool _wasMaximized = true;

    // Mono has no Control.DeviceDpi: the window's DPI as its graphics report it.
    private new int DeviceDpi { get { using var g = CreateGraphics(); return (int)g.DpiX; } }

    public MainWindow(Workspace ws, string[] args)
    {
        _ws = ws;
        _args = args;
        Text = "Sign PDF";
        BackColor = TitleBarColor;
        MinimumSize = new Size(960, 600);
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1360, 860);
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Controls.Add(_web);
    }

    /// <summary>
    /// Starts resizing the window from its top edge or a top corner,
    /// as if the window's own border had been grabbed.
    /// </summary>
    public void BeginResizeTop(string edge)
    {
        if (Native.IsZoomed(Handle)) return;   // maximized: every edge is closed
        int hit = edge == "left" ? HTTOPLEFT : edge == "right" ? HTTOPRIGHT : HTTOP;
        // Mono's user32 lacks it: the drag isn't handed over there.
        try { Native.ReleaseCapture(); } catch { return; }
        var p = Cursor.Position;
        // Packs the screen point into lParam with y in the high word and x in the low word, the
        // form WM_NCLBUTTONDOWN expects.
        Native.SendMessage(Handle, 0x00A1 /* WM_NCLBUTTONDOWN */, hit, (p.Y << 16) | (p.X & 0xffff));
    }

    // The narrowest window whose sign-in panel, at its share of the width,
    // keeps its minimum aspect over the height below the 48px header.
    private int LoginMinWidth(int height)
    {
        // The 48px header scaled to the window's DPI; at 144 DPI this is 72.
        var header = (int)Math.Round(48 * DeviceDpi / 96f);
        // For a height of 860 at 96 DPI: 0.63 * (860 - 48) / 0.4 = 1278.9, rounded up to 1279.
        return (int)Math.Ceiling(LoginMinPanelAspect
            * Math.Max(0, height - header) / LoginPanelShare);
    }

    /// <summary>
    /// Turns the sign-in layout on or off. When on and the window is too narrow for the
    /// sign-in panel's aspect, widens it within the screen, and lowers it when the screen
    /// isn't wide enough.
    /// </summary>
    public void SetLoginLayout(bool on)
    {
        _loginLayout = on;
        // A maximized or minimized window keeps its size; only a normal window is widened.
        if (!on || WindowState != FormWindowState.Normal) return;

        int min = LoginMinWidth(Height);
        if (Width >= min) return;

        var wa = Screen.FromControl(this).WorkingArea;

        int w = Math.Min(min, wa.Width);
        // When the screen is narrower than the minimum, the height is worked back from the width.
        // For a 1200px work area at 96 DPI: 1200 * 0.4 / 0.63 = 761, plus 48 = 809.
        int h = w < min
            ? (int)(w * LoginPanelShare / LoginMinPanelAspect)
                + (int)Math.Round(48 * DeviceDpi / 96f)
            : Height;

        // Keeps the left edge inside the work area and never makes the window taller than it was.
        Bounds = new Rectangle(Math.Max(wa.Left, Math.Min(Left, wa.Right - w)), Top, w, Math.Min(h, Height));
    }

    // Tells the interface whether the window is maximized and active, so its title bar can follow.
    public object ChromeState() => new { maximized = WindowState == FormWindowState.Maximized, active = ActiveForm == this };
    private void EmitChrome() => _bridge?.Emit("window", ChromeState());
    protected override void OnActivated(EventArgs e) { base.OnActivated(e); EmitChrome(); }
    protected override void OnDeactivate(EventArgs e) { base.OnDeactivate(e); EmitChrome(); }
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // A minimized window keeps the last known state, so restoring it returns to maximized or
        // normal as before.
        if (WindowState != FormWindowState.Minimized) _wasMaximized = WindowState == FormWindowState.Maximized;
        EmitChrome();
    }

    protected override void WndProc(ref Message m)
    {
        // While the sign-in layout is on, dragging a border can't make the window
        // narrower than the sign-in panel needs.
        if (m.Msg == 0x0214 /* WM_SIZING */ && _loginLayout)
        {
            // lParam points at the proposed window rectangle; writing it back changes the size
            // Windows applies.
            var r = Marshal.PtrToStructure<Native.RECT>(m.LParam);
            int w = r.Right - r.Left, h = r.Bottom - r.Top, edge = (int)m.WParam;
            // The minimum is measured against the proposed height, so it shifts as the drag
            // changes the height.
            if (w < LoginMinWidth(h))
            {
                // Dragging the top or bottom edge: the height gives way to the width.
                if (edge == 3 /*WMSZ_TOP*/ || edge == 6 /*WMSZ_BOTTOM*/)
                {
                    var header = (int)Math.Round(48 * DeviceDpi / 96f);
                    int height = (int)(w * LoginPanelShare / LoginMinPanelAspect) + header;
                    // The edge being dragged moves and the opposite edge stays where it is.
                    if (edge == 3) r.Top = r.Bottom - height; else r.Bottom = r.Top + height;
                }
                else if (edge == 1 /*WMSZ_LEFT*/ || edge == 4 /*WMSZ_TOPLEFT*/ || edge == 7 /*WMSZ_BOTTOMLEFT*/)
                    r.Left = r.Right - LoginMinWidth(h);
                else
                    r.Right = r.Left + LoginMinWidth(h);
                Marshal.StructureToPtr(r, m.LParam, false);
            }
            // Returning TRUE tells Windows this handler has processed WM_SIZING.
            m.Result = (IntPtr)1;
            return;
        }

        // The client area reaches up to the window's top so the page draws its own title bar.
        // A maximized window is lowered by the frame width that Windows pushes past the screen edge.
        if (m.Msg == WM_NCCALCSIZE && m.WParam != IntPtr.Zero)
        {
            // The top is read before the default handling, which would move it down below the
            // caption.
            var before = Marshal.PtrToStructure<Native.RECT>(m.LParam);
            base.WndProc(ref m);
            var rc = Marshal.PtrToStructure<Native.RECT>(m.LParam);
            // When zoomed, the left inset equals the frame that Windows pushes past the screen
            // edge, so the top is lowered by the same amount.
            rc.Top = before.Top + (Native.IsZoomed(Handle) ? (rc.Left - before.Left) : 0);
            Marshal.StructureToPtr(rc, m.LParam, false);
            // Zero, with the rectangle changed in place, keeps the client area laid out from its
            // top-left corner.
            m.Result = IntPtr.Zero;
            return;
        }
        base.WndProc(ref m);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Attribute 20 is passed as 0 so the frame uses the light theme; any failure is ignored.
        Native.UseDarkMode(Handle, false);
        // Sends a frame change so WM_NCCALCSIZE runs again for the handle that now exists.
        Native.RefreshFrame(Handle);   // re-read the frame now that it carries the bar
    }

    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        RestoreWindow();
        try { await StartWebViewAsync(); }
        catch (WebView2RuntimeNotFoundException)
        {
            MessageBox.Show(this, L.T("Sign PDF requires Microsoft Edge WebView2.") + "\n\n" +
                L.T("Install the component from the Microsoft website and restart the app."), "Sign PDF",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }

    private async Task StartWebViewAsync()
    {
        // User data is kept in the app's own settings folder, next to the other settings.
        var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(AppSettings.Dir, "WebView2"));
        await _web.EnsureCoreWebView2Async(env);

        var web = _web.CoreWebView2!;
        var s = web.Settings;
        s.AreDevToolsEnabled = false;
        s.AreDefaultContextMenusEnabled = false;
        s.AreBrowserAcceleratorKeysEnabled = false;
        s.IsZoomControlEnabled = false;
        s.IsStatusBarEnabled = false;
        s.IsPinchZoomEnabled = false;
        s.IsSwipeNavigationEnabled = false;
        s.IsGeneralAutofillEnabled = false;
        s.IsPasswordAutosaveEnabled = false;
        // Lets the page mark areas of its own title bar as window caption.
        s.IsNonClientRegionSupportEnabled = true;

        // The interface never opens other sites: any link goes to the default browser instead.
        web.NewWindowRequested += (_, a) => { a.Handled = true; OpenExternal(a.Uri); };
        // Every navigation that leaves the app's origin is cancelled and passed to the browser, so
        // the view never shows an outside page.
        web.NavigationStarting += (_, a) =>
        {
            if (IsAppUrl(a.Uri)) return;
            a.Cancel = true;
            OpenExternal(a.Uri);
        };

        new AppOrigin(web, _ws);

        // The bridge lets most commands through only while the account is Ready.
        _bridge = new Bridge(web, () => _access.State == AccessState.Ready);
        var snap = new Snapshot(_ws);
        _pub = new StatePublisher(_bridge, _ws, snap);
        new Api(_bridge, _ws, snap, _pub, this, _access, _update);

        _access.Changed += () =>
        {
            _bridge.Emit("access", Api.Access(_access));
            if (_access.State == AccessState.Ready) Account.LoadPhotoAsync();
        };
        Account.PhotoChanged += () =>
            // Raised from a worker thread: hand it to the UI thread.
            { if (IsHandleCreated) BeginInvoke(() => _bridge.Emit("access", Api.Access(_access))); };
        _update.Changed += () => _bridge.Emit("update", Api.Update(_update));
        LiveLink.Cloud += type => _bridge.Emit("cloud", type);
        // Tells the interface that a new version of an open cloud document was saved.
        Workspace.CloudSaved += (it, version, pages) =>
            _bridge.Emit("cloudSaved", new { id = it.Id, cloudId = it.CloudId, version, pages });
        // An update may close the app only when the workspace isn't saving.
        _update.CanClose = () => !_ws.Busy;          // no update restart while saving

        var url = L.Language == "en" ? AppOrigin.Root
                  : AppOrigin.Root + "?lang=" + L.Language;
        // When the UI assets are missing, a message is shown and the view stays blank.
        if (url.StartsWith(AppOrigin.Root, System.StringComparison.Ordinal) && !UiAssets.Available)
        {
            MessageBox.Show(this,
                L.T("The interface isn't built. Run \"npm run build\" in the ui folder."), "Sign PDF");
            return;
        }
        web.Navigate(url);
        // Attached after Navigate is called, but still in place before the first navigation
        // completes.
        web.NavigationCompleted += OnFirstLoad;
    }

    private async void OnFirstLoad(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Detached straight away, so later navigations don't start updates or verification again.
        _web.CoreWebView2!.NavigationCompleted -= OnFirstLoad;   // only the first load
        _update.StartAsync();                       // looks for a new version in the background
        await _access.StartAsync();                 // verifies the account before files are opened
        // Files given at start-up are opened only once verification is done.
        if (_args.Length > 0) OpenFromOutside(_args);   // files the app was started with
    }

    // ---------- Links out and files from outside ----------

    private static bool IsAppUrl(string uri) =>
        uri.StartsWith(AppOrigin.Root, StringComparison.OrdinalIgnoreCase) || uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase);

    internal static void OpenExternal(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u)
            || (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeMailto)) return;
        Api.Shell(u.ToString());
    }

    /// <summary>Files dropped on the window's icon or opened with the app.</summary>
    public void OpenFromOutside(string[] files)
    {
        if (WindowState == FormWindowState.Minimized)
            WindowState = _wasMaximized ? FormWindowState.Maximized : FormWindowState.Normal;
        Activate();                 // claim the foreground
        // Files that BrowserSignIn.Deliver accepts are taken out of the list and not added to the
        // workspace.
        files = files.Where(f => !BrowserSignIn.Deliver(f)).ToArray();
        if (files.Length == 0) return;
        var added = _ws.AddFiles(files);
        _pub?.Flush();      // show the new files right away
        // Only the first of the added files is brought to the front.
        if (added.Count > 0) _bridge?.Emit("open", new { id = added[0].Id });
    }

    private void RestoreWindow()
    {
        var c = _ws.Settings;
        var b = c.WindowBounds;
        if (b != null && b.Length == 4)
        {
            // Saved sizes smaller than the minimum are enlarged to it.
            var r = new Rectangle(b[0], b[1], Math.Max(b[2], MinimumSize.Width), Math.Max(b[3], MinimumSize.Height));
            bool visible = Screen.AllScreens.Any(sc =>
            {
                var i = Rectangle.Intersect(sc.WorkingArea, r);
                // The saved bounds are used only if some screen shows at least 200x100 of them, so
                // a window isn't restored onto a screen that is no longer there.
                return i.Width >= 200 && i.Height >= 100;
            });
            if (visible) { StartPosition = FormStartPosition.Manual; Bounds = r; }
        }
        // Bounds first, so leaving the maximized state returns to the saved size.
        _wasMaximized = c.WindowMaximized;
        WindowState = c.WindowMaximized ? FormWindowState.Maximized : FormWindowState.Normal;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Ask before closing while the workspace is still saving
        if (_ws.Busy && e.CloseReason == CloseReason.UserClosing &&
            MessageBox.Show(this, L.T("Saving is in progress. Close the app?"), "Sign PDF",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        { e.Cancel = true; return; }

        var c = _ws.Settings;
        // When maximized or minimized, RestoreBounds holds the normal size to save.
        var b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        if (b.Width > 0 && b.Height > 0) c.WindowBounds = new[] { b.X, b.Y, b.Width, b.Height };
        // A window closed while minimized keeps the state it had before minimizing.
        c.WindowMaximized = WindowState == FormWindowState.Minimized ? _wasMaximized : WindowState == FormWindowState.Maximized;
        _ws.SaveNow();
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _pub?.Dispose(); _access.Dispose(); _update.Dispose(); }
        base.Dispose(disposing);
    }
}
