using System.Text.RegularExpressions;

namespace SignPDF;

/// <summary>
/// Where a page's header ends and its footer begins, as found from its printed lines.
/// Line detection and grouping live in <see cref="PageLayout"/>.
/// </summary>
public sealed record PageZones(float? HeaderBottom, float? FooterTop);

internal static class PageLayout
{
    public readonly record struct Line(string Sig, RectangleF Box, string Raw = "");

    private const float FooterBand = 0.15f, HeaderBand = 0.12f;

    /// <summary>
    /// A page's printed lines with where each one sits; <paramref name="text"/> and
    /// <paramref name="boxes"/> are the parallel per-character reads (the page's native text or OCR).
    /// Lines break on line breaks and on vertical jumps.
    /// </summary>
    public static List<Line> Lines(string text, RectangleF[] boxes)
    {
        var lines = new List<Line>();
        var sb = new System.Text.StringBuilder();
        RectangleF box = RectangleF.Empty;
        void Flush()
        {
            string col = sb.ToString(), sig = Signature(col);
            // Lines whose signature has fewer than two characters, or that never got a usable box,
            // are dropped.
            if (sig.Length >= 2 && !box.IsEmpty)
                lines.Add(new Line(sig, box, PageReader.Squash(col).Trim()));
            sb.Clear(); box = RectangleF.Empty;
        }
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // When boxes is shorter than text, the extra characters still join the text but do not
            // widen the box.
            var b = i < boxes.Length ? boxes[i] : RectangleF.Empty;
            if (c is '\n' or '\r') { Flush(); continue; }
            if (b.Width > 0 && b.Height > 0)
            {
                // A new line starts when a character's vertical centre lies more than 30% of its
                // own height above or below the current box. Characters with no size never trigger
                // this.
                if (!box.IsEmpty && (b.Y + b.Height / 2 < box.Top - b.Height * 0.3f
                                  || b.Y + b.Height / 2 > box.Bottom + b.Height * 0.3f))
                    Flush();
                box = box.IsEmpty ? b : RectangleF.Union(box, b);
            }
            sb.Append(c);
        }
        Flush();
        return lines;
    }

    /// <summary>The comparable form of a line: plain text, digits as a mark, whitespace collapsed.</summary>
    public static string Signature(string line) =>
        PageReader.Squash(Regex.Replace(PageReader.ToPlain(line), @"\d+", "#")).Trim();

    /// <summary>Lines (by signature) that appear in the header or footer band of at least two pages.</summary>
    public static HashSet<string> RepeatingEdgeLines(
        IReadOnlyList<(List<Line> Lines, PageGeom Geom)> pages)
    {
        var seen = new Dictionary<string, int>();
        foreach (var (lines, g) in pages)
        {
            // A set, so a line repeated on the same page still counts once for that page.
            var onThisPage = new HashSet<string>();
            foreach (var l in lines)
                if (InFooterBand(l, g) || InHeaderBand(l, g)) onThisPage.Add(l.Sig);
            foreach (var s in onThisPage) seen[s] = seen.GetValueOrDefault(s) + 1;
        }
        return seen.Where(kv => kv.Value >= 2).Select(kv => kv.Key).ToHashSet();
    }

    private static readonly Regex EdgeWords = new(
        @"\b(private|confidential|internal|proprietary|restricted|copyright|page|pagina|rev|revision|revizia|form|formular|document|doc|dms|www|http|tel|fax|e-?mail|phone|telefon|address|adresa|str|street|strada)\b|©",
        RegexOptions.Compiled);
    private static readonly Regex PageNumber = new(
        @"^(?:(?:page|pagina|pag|pg|seite|p)\.?\s*)?#\s*(?:(?:of|din|de|/|von|from)\s*#)?$|^-\s*#\s*-$",
        RegexOptions.Compiled);

    /// <summary>The page's header and footer zones: page numbers always count, repeated edge lines
    /// count when they are smaller than usual or carry typical edge words.</summary>
    public static PageZones Zones(List<Line> lines, PageGeom g, HashSet<string> repeating)
    {
        float? footer = null, header = null;
        var heights = lines.Select(l => l.Box.Height).Where(h => h > 0).OrderBy(h => h).ToList();
        // With an even count this picks the upper of the two middle heights; with no heights it is
        // 0, and nothing counts as smaller.
        float median = heights.Count > 0 ? heights[heights.Count / 2] : 0;
        foreach (var l in lines)
        {
            // 92% of the median, the same factor Title uses for "as tall as the headline".
            bool smaller = median > 0 && l.Box.Height <= median * 0.92f;
            if (!PageNumber.IsMatch(l.Sig)
                && !(repeating.Contains(l.Sig) && (smaller || EdgeWords.IsMatch(l.Sig)))) continue;
            // The footer starts at the highest edge line in the bottom band, and the header ends
            // at the lowest edge line in the top band. Either stays null when no such line exists.
            if (InFooterBand(l, g)) footer = Math.Min(footer ?? float.MaxValue, l.Box.Top);
            else if (InHeaderBand(l, g)) header = Math.Max(header ?? 0, l.Box.Bottom);
        }
        return new PageZones(header, footer);
    }

    /// <summary>
    /// The bottom 15% of the page height is the footer band and the top 12% is the header band. A
    /// line must lie wholly inside its band.
    /// </summary>
    private static bool InFooterBand(Line l, PageGeom g) =>
        l.Box.Top >= g.VisualHeight * (1 - FooterBand);
    private static bool InHeaderBand(Line l, PageGeom g) =>
        l.Box.Bottom <= g.VisualHeight * HeaderBand;
}
