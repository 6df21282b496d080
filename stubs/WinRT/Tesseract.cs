// Stand-in helper: the OCR engine behind the Windows.Media.Ocr and RapidOcrNet stand-ins. Neither engine exists here;
// both hand the image to Debian's `tesseract` (package tesseract-ocr) and read its TSV output: words with pixel boxes.
using System.Diagnostics;
using System.Drawing;
using System.Globalization;

namespace Windows.Media.Ocr;

internal static class Tesseract
{
    /// <summary>One recognised word; Block/Par/Line number the line it sits on.</summary>
    internal sealed record Word(string Text, Rectangle Box, int Block, int Par, int Line);

    static HashSet<string>? _langs;

    /// <summary>The traineddata languages tesseract has; empty when tesseract is not installed.</summary>
    internal static bool Has(string lang)
    {
        if (_langs == null)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                // The first line is a heading, the rest one language each.
                foreach (var l in Run("--list-langs").Split('\n').Skip(1))
                    if (l.Trim().Length > 0) set.Add(l.Trim());
            }
            catch (Exception) { }
            _langs = set;
        }
        return _langs.Contains(lang);
    }

    /// <summary>The words of an image file, in reading order.</summary>
    internal static List<Word> Read(string imagePath, string lang)
    {
        var words = new List<Word>();
        foreach (var row in Run($"\"{imagePath}\" stdout -l {lang} tsv").Split('\n'))
        {
            // level page block par line word left top width height conf text; level 5 is a word
            var f = row.TrimEnd('\r').Split('\t');
            if (f.Length < 12 || f[0] != "5" || f[11].Trim().Length == 0) continue;
            int I(int i) => int.Parse(f[i], CultureInfo.InvariantCulture);
            words.Add(new Word(f[11].Trim(), new Rectangle(I(6), I(7), I(8), I(9)), I(2), I(3), I(4)));
        }
        return words;
    }

    static string Run(string args)
    {
        var psi = new ProcessStartInfo("tesseract", args)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
        };
        // One thread per run: tesseract's OpenMP threads spin on a busy machine and make a page take minutes.
        psi.EnvironmentVariables["OMP_THREAD_LIMIT"] = "1";
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException("tesseract: " + err.Result.Trim());
        return output;
    }
}
