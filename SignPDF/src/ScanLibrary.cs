using System.Runtime.CompilerServices;
using SignPDF.Scan;

namespace SignPDF;

// The program's way to the scanner part (SignPDFScan), which ships beside it with the scanner SDK.
internal static class ScanLibrary
{
    static readonly Lazy<bool> Loaded = new(() =>
    {
        try { return Load(); }
        catch (Exception) { return false; }
    });

    // Kept apart (as EngineInstalled) so a missing assembly fails here, inside the try, when the method is compiled.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static bool Load()
    {
        RuntimeHelpers.RunClassConstructor(typeof(ScanService).TypeHandle);
        return typeof(NAPS2.Scan.ScanController).Assembly is not null;
    }

    // The scanner part and the SDK load.
    public static bool Available => Loaded.Value;

    public static bool OcrAvailable => Available && EngineInstalled();

    [MethodImpl(MethodImplOptions.NoInlining)]
    static bool EngineInstalled() => ScanService.OcrAvailable();

    public static Task<string> DevicesAsync(string driver, CancellationToken ct) => ScanService.DevicesAsync(driver, ct);

    public static Task<string> CapsAsync(string deviceJson, CancellationToken ct) => ScanService.CapsAsync(deviceJson, ct);

    public static Task<int> ScanAsync(string optionsJson, string folder, IntPtr parent, Action<int, double> progress,
        Action<string, int, int, float> pageDone, CancellationToken ct) =>
        ScanService.ScanAsync(optionsJson, folder, parent, progress, pageDone, ct);

    public static Task SavePdfAsync(string[] images, string target, string? ocrLanguage, string ocrMode, bool preprocess,
        string dataDir, Action<int, int> progress, CancellationToken ct) =>
        ScanService.SavePdfAsync(images, target, ocrLanguage, ocrMode, preprocess, dataDir, progress, ct);
}
