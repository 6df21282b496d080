using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SignPDF.Host;

/// <summary>
/// The UI's files. They are served from the build embedded in the
/// executable; only when the executable carries none and a `ui/dist` build
/// is found on disk are they read from there.
/// </summary>
/// <remarks>
/// Names are preserved (`ui/index.html`, `ui/assets/chunk.ab12cd.js`)
/// because the bundle references exactly those paths and the hashes change
/// with the content.
/// </remarks>
internal static class UiAssets
{
    private static readonly Assembly Asm = typeof(UiAssets).Assembly;

    // Request path → manifest resource name, built once.
    private const string Prefix = "ui/";

    /// <summary>
    /// Names are grouped after turning backslashes into slashes, so two resources differing only in
    /// separator or case keep the first.
    /// </summary>
    private static readonly Dictionary<string, string> Embedded =
        (Asm.GetManifestResourceNames()
            .Where(n => n.StartsWith(Prefix, StringComparison.Ordinal))
            .GroupBy(n => n.Replace('\\', '/'), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase));

    // The build output when running from the repo.
    private static readonly string Folder = FindDistFolder();

    /// <summary>
    /// With this false and any embedded resource present, the disk folder is never consulted.
    /// </summary>
    private const bool IsDebug = false;

    /// <summary>Where the files come from, for the startup log.</summary>
    public static bool Available => Embedded.Count > 0 || Folder != null;

    /// <summary>
    /// The file for a request path, or null when it is not one we hold. The
    /// path is normalised so traversal cannot step outside the build output.
    /// </summary>
    public static Stream? Open(string path)
    {
        path = path.TrimStart('/');
        // An empty path serves the shell.
        if (path.Length == 0) path = "index.html";
        if (path.Contains("..")) return null;   // belt and braces for the disk branch
        // The embedded set wins whenever it is non-empty; the disk branch runs only when nothing
        // is embedded.
        if (!((IsDebug || Folder != null) && Embedded.Count == 0))
            if (!Embedded.TryGetValue(Prefix + path, out var res)) return null;
            else return Asm.GetManifestResourceStream(res);

        if (Folder == null) return null;        // no UI build present
        // A rooted path would make Path.Combine discard Folder.
        if (Path.IsPathRooted(path)) return null;
        var file = Path.Combine(Folder, path.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(file)) return null;
        // The file is read whole so no handle stays open while WebView2 consumes the stream.
        return new MemoryStream(File.ReadAllBytes(file));   // bytes out; disk stays untouched
    }

    /// <summary>
    /// An extensionless path maps to HTML, matching the shell fallback in Asset.
    /// </summary>
    public static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" or "" => "text/html; charset=utf-8",
        ".js" or ".mjs" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" => "application/json",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".jpeg" or ".jpg" => "image/jpeg",
        ".woff2" => "font/woff2",
        ".woff" => "font/woff",
        ".ico" => "image/x-icon",
        _ => "application/octet-stream",
    };

    // Walk up from the output folder until the repo-level ui/dist appears, so
    // the same lookup works from bin/Debug/net8.0-windows/ and from Tests/.
    private static string? FindDistFolder()
    {
        // Climbs to the drive root; null when no ancestor holds ui/dist/index.html.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            var candidate = Path.Combine(d.FullName, "ui", "dist");
            if (File.Exists(Path.Combine(candidate, "index.html"))) return candidate;
        }
        return null;
    }
}
