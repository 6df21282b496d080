// Stand-in for the scanner SDK's (NAPS2) Tesseract OCR: only the members ScanService calls. It runs the engine's
// executable with the language folder of the mode asked (`fast` or `best` under the data folder) and takes its
// text-only PDF, which PdfExporter lays over the page image.
using System.Diagnostics;

namespace NAPS2.Ocr;

public enum OcrMode { Fastest, FastestPreprocess, Best, BestPreprocess }

public sealed record OcrParams(string? LanguageCode, OcrMode Mode, double TimeoutInSeconds);

public sealed class TesseractOcrEngine
{
    readonly string _exe, _dataDir;
    TesseractOcrEngine(string exe, string dataDir) { _exe = exe; _dataDir = dataDir; }

    // The data folder holds `fast` and `best` subfolders of `<code>.traineddata`.
    public static TesseractOcrEngine CustomWithModes(string executablePath, string tessdataBasePath) =>
        new(executablePath, tessdataBasePath);

    // The text layer of one page image as a one-page PDF of invisible text, or null when the engine gave none
    // in time.
    internal string? TextLayer(string image, float dpi, OcrParams p, CancellationToken ct)
    {
        var mode = p.Mode is OcrMode.Best or OcrMode.BestPreprocess ? "best" : "fast";
        var outBase = Path.Combine(Path.GetTempPath(), "naps2_ocr_" + Guid.NewGuid().ToString("N"));
        var psi = new ProcessStartInfo(_exe,
            $"\"{image}\" \"{outBase}\" -l {p.LanguageCode} --tessdata-dir \"{Path.Combine(_dataDir, mode)}\" --dpi {(int)Math.Round(dpi)} -c tessedit_create_txt=0 -c tessedit_create_pdf=1 -c textonly_pdf=1")
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        using var proc = Process.Start(psi)!;
        var err = proc.StandardError.ReadToEndAsync();
        proc.StandardOutput.ReadToEndAsync();
        using (ct.Register(() => { try { proc.Kill(); } catch { } }))
        {
            if (!proc.WaitForExit((int)(p.TimeoutInSeconds * 1000))) { try { proc.Kill(); } catch { } return null; }
        }
        ct.ThrowIfCancellationRequested();
        if (proc.ExitCode != 0) throw new IOException("Text recognition failed: " + err.Result.Trim());
        return File.Exists(outBase + ".pdf") ? outBase + ".pdf" : null;
    }
}
