using SignPDF.Host;
using Microsoft.Web.WebView2.Core;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace SignPDF;

static class Program
{
    // Instance lock + argv forwarding. A PDF handed to an already-running
    // Sign PDF must open as a tab in that window, never spawn a second
    // process.
    const string Instance = "";
    static readonly string MutexName = "SignPDF_SingleInstance_Mutex" + Instance;
    static readonly string PipeName = "SignPDF_SingleInstance_Pipe" + Instance;

    [STAThread]
    static void Main(string[] args)
    {
        // WebView2 environment overrides inherited from a parent process would
        // affect every WebView2 environment this process creates.
        foreach (var v in new[] { "WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", "WEBVIEW2_BROWSER_EXECUTABLE_FOLDER",
                                  "WEBVIEW2_USER_DATA_FOLDER", "WEBVIEW2_RELEASE_CHANNEL_PREFERENCE" })
            Environment.SetEnvironmentVariable(v, null);

        // The mutex is held for the whole of Main, so a second launch sees firstInstance false
        // until this process exits.
        using var mutex = new Mutex(true, MutexName, out bool firstInstance);
        // A second launch forwards every argument, URLs included, and exits without touching
        // settings or the registry.
        if (!firstInstance) { SingleInstance.SendToRunning(PipeName, args); return; }
        // Mono doesn't share a named mutex between processes: there a pipe that takes the arguments
        // tells of a running first instance.
        if (Type.GetType("Mono.Runtime") != null && SingleInstance.SendToRunning(PipeName, args, 300)) return;

        // Code pages are registered once here, before any workspace or document code runs.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        ApplicationConfiguration.Initialize();

        // URLs aren't files — they never seed the workspace.
        var files = args.Where(a => !a.StartsWith("--", StringComparison.Ordinal)
                                    && !a.Contains("://", StringComparison.Ordinal)).ToArray();

        // Settings load before L.Init so the registry strings and the main window use the chosen
        // language.
        var settings = AppSettings.Load();
        L.Init(settings.Language);
        // Rewritten on every start so the registered command follows the current executable path
        // if the app moves.
        FileAssociation.Register();
        var ws = new Workspace(settings);
        // The workspace is disposed when the main window closes.
        var form = new MainWindow(ws, files);
        // The listener starts before Application.Run; forwarded opens are marshalled onto the UI
        // thread via BeginInvoke.
        SingleInstance.Listen(PipeName, form, form.OpenFromOutside);
        form.FormClosed += (_, _) => ws.Dispose();
        Application.Run(form);
    }
}

static class FileAssociation
{
    // HKCU-only (per-user install), so no elevation needed. Modern Windows
    // treats the per-user ProgId + OpenWithProgids registration as the
    // "available" choice; the classic Applications\<exe> open command is kept
    // for older Windows so "Open with" still finds us there. Windows protects
    // an existing .pdf default; the user can change it from Settings → Default
    // apps.
    public const string ProgId = "SignPDF.Document";
    public const string ProjectProgId = "SignPDF.Project";
    [System.Runtime.InteropServices.DllImport("shell32.dll")]
    static extern void SHChangeNotify(int eventId, int flags, nint item1, nint item2);

    public static void Register()
    {
        try
        {
            // Under Mono Environment.ProcessPath names mono itself; ExecutablePath is the exe.
            var exe = Application.ExecutablePath;
            // The path is quoted so executable locations containing spaces still parse; %1 is the
            // opened file or link.
            var command = $"\"{exe}\" \"%1\"";
            var exeName = Path.GetFileName(exe);
            using var classes = Registry.CurrentUser.CreateSubKey(@"Software\Classes");

            // Own protocol — signpdf:// links open in the installed client.
            using (var protocol = classes.CreateSubKey(CloudConfig.Protocol))
            {
                protocol.SetValue("", "URL:Sign PDF");
                // The empty "URL Protocol" value is what marks this key as a link scheme rather
                // than a file type.
                protocol.SetValue("URL Protocol", "");
                using (var icon = protocol.CreateSubKey(@"DefaultIcon")) icon.SetValue("", $"\"{exe}\",0");
                using (var cmd = protocol.CreateSubKey(@"shell\open\command")) cmd.SetValue("", command);
            }

            using (var progId = classes.CreateSubKey(ProgId))
            {
                progId.SetValue("", L.T("PDF Document"));
                progId.SetValue("FriendlyTypeName", L.T("PDF Document (Sign PDF)"));
                using (var icon = progId.CreateSubKey(@"DefaultIcon")) icon.SetValue("", $"\"{exe}\",0");
                using (var cmd = progId.CreateSubKey(@"shell\open\command")) cmd.SetValue("", command);
            }
            using (var project = classes.CreateSubKey(ProjectProgId))
            {
                project.SetValue("", L.T("Sign PDF Project"));
                project.SetValue("FriendlyTypeName", L.T("Sign PDF Project"));
                using (var icon = project.CreateSubKey(@"DefaultIcon")) icon.SetValue("", $"\"{exe}\",0");
                using (var cmd = project.CreateSubKey(@"shell\open\command")) cmd.SetValue("", command);
            }
            using (var ext = classes.CreateSubKey(ProjectFile.Extension))
            {
                ext.SetValue("", FileAssociation.ProjectProgId);
                using var owp = ext.CreateSubKey("OpenWithProgids");
                // A zero-length value of kind None is enough to list the ProgId; only the value
                // name matters.
                owp.SetValue(FileAssociation.ProjectProgId, Array.Empty<byte>(), RegistryValueKind.None);
            }
            // Only OpenWithProgids is touched for .pdf; its default value is left alone so an
            // existing default handler stays.
            using (var owp = classes.CreateSubKey(@".pdf\OpenWithProgids"))
                owp.SetValue(FileAssociation.ProgId, Array.Empty<byte>(), RegistryValueKind.None);

            using (var app = classes.CreateSubKey(@"Applications\" + exeName))
            {
                app.SetValue("FriendlyAppName", "Sign PDF");
                using (var supported = app.CreateSubKey("SupportedTypes"))
                {
                    supported.SetValue(".pdf", "");
                    supported.SetValue(ProjectFile.Extension, "");
                }
                using (var icon = app.CreateSubKey(@"DefaultIcon")) icon.SetValue("", $"\"{exe}\",0");
                using (var cmd = app.CreateSubKey(@"shell\open\command")) cmd.SetValue("", command);
            }

            // Register Sign PDF in the Settings default-apps UI as a
            // candidate for PDF. The actual default association remains under
            // the user's control.
            using (var caps = Registry.CurrentUser.CreateSubKey(@"Software\Sign PDF\Capabilities"))
            {
                caps.SetValue("ApplicationName", "Sign PDF");
                caps.SetValue("ApplicationDescription", L.T("Sign and stamp PDF documents"));
                caps.SetValue("ApplicationIcon", $"\"{exe}\",0");
                using var fa = caps.CreateSubKey("FileAssociations");
                fa.SetValue(".pdf", FileAssociation.ProgId);
                fa.SetValue(ProjectFile.Extension, FileAssociation.ProjectProgId);
            }
            using (var ra = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications"))
                ra.SetValue("Sign PDF", @"Software\Sign PDF\Capabilities");

            // Tells the shell that associations changed so icons and Open-with lists refresh
            // without a sign-out.
            SHChangeNotify(0x08000000, 0, 0, 0); // SHCNE_ASSOCCHANGED
        }
        catch { /* best-effort; viewer still works without the association */ }
    }

    public static void OpenDefaultAppsSettings()
    {
        try
        {
            // The registeredAppUser value must match the "Sign PDF" name written under
            // RegisteredApplications.
            Process.Start(new ProcessStartInfo("ms-settings:defaultapps?registeredAppUser=Sign%20PDF") { UseShellExecute = true });
        }
        catch { /* older Windows or policy-blocked Settings */ }
    }
}

/// <summary>Named-pipe argv forwarding so a launch while running becomes a tab, never a second process.</summary>
static class SingleInstance
{
    /// <summary>
    /// Any failure, including no server within 3 seconds, silently drops the arguments.
    /// </summary>
    public static bool SendToRunning(string pipeName, string[] args, int timeout = 3000)
    {
        try
        {
            using var c = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
            c.Connect(timeout);
            using var w = new StreamWriter(c, Encoding.UTF8);
            // Normalise paths but keep URIs and options as they are.
            w.Write(string.Join("\n", args.Select(a =>
                a.Contains("://", StringComparison.Ordinal) || a.StartsWith("--", StringComparison.Ordinal) ? a : Path.GetFullPath(a))));
            return true;
        }
        catch { return false; }
    }

    public static void Listen(string pipeName, Form form, Action<string[]> open)
    {
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    // A fresh server instance per connection; the loop accepts one sender at a
                    // time.
                    using var s = new NamedPipeServerStream(pipeName, PipeDirection.In);
                    s.WaitForConnection();
                    using var r = new StreamReader(s, Encoding.UTF8);
                    // ReadToEnd returns only once the sender disposes its end, so each connection
                    // carries one complete batch.
                    var files = r.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
                    // A window still starting has no handle to post to yet, so the batch waits for it.
                    while (!form.IsHandleCreated && !form.IsDisposed) Thread.Sleep(50);
                    // After the window closes the thread stops; it is a background thread, so it
                    // never keeps the process alive.
                    if (form.IsDisposed) break;
                    form.BeginInvoke(() => open(files));
                }
                catch { Thread.Sleep(300); }
            }
        }) { IsBackground = true, Name = "SignPDF pipe" }.Start();
    }
}
