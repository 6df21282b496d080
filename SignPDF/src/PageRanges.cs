/*
 * Converts typed page lists into sorted, distinct zero-based page indices and turns index lists
 * back into compact one-based text such as "1–3, 7".
 */
namespace SignPDF;

/// <summary>Page ranges, written the way people read them: "4", "2-8", "last", joined by commas.</summary>
static class PageRanges
{
    public static int[] Parse(string text, int n)
    {
        var set = new SortedSet<int>();
        // Spaces beside hyphens are dropped first so "2 - 5" stays one token and is not split at
        // the spaces.
        foreach (var tok in (text ?? "").Replace(" -", "-").Replace("- ", "-").Split(new[] { ',', ';', '/', ' ', '+' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var s = tok.Trim().ToLowerInvariant();
            if (s is "l" or "last" or "u" or "ultima") { if (n > 0) set.Add(n - 1); continue; }
            var sides = s.Split('-', StringSplitOptions.RemoveEmptyEntries);
            if (sides.Length == 2 && int.TryParse(sides[0], out var a) && int.TryParse(sides[1], out var b))
            {
                if (a > b) (a, b) = (b, a);
                // Reversed ranges are swapped and then clamped to 1..n, so "5-0" with n = 3 gives
                // indices 0, 1, 2.
                for (var p = Math.Max(1, a); p <= Math.Min(n, b); p++) set.Add(p - 1);
            }
            else if (sides.Length == 1 && int.TryParse(sides[0], out var x) && x >= 1 && x <= n) set.Add(x - 1);
        }
        return set.ToArray();
    }

    public static string Format(IReadOnlyList<int> pages, int max = 12)
    {
        var parts = new List<string>(); var i = 0;
        while (i < pages.Count)
        {
            // A run grows only while each next index is exactly one more than the last.
            var j = i; while (j + 1 < pages.Count && pages[j + 1] == pages[j] + 1) j++;
            parts.Add(j == i ? $"{pages[i] + 1}" : $"{pages[i] + 1}–{pages[j] + 1}");
            i = j + 1;
        }
        // With more than max runs, 15 runs shows the first 12 and then "… (+3)".
        return parts.Count <= max ? string.Join(", ", parts) : string.Join(", ", parts.Take(max)) + $" … (+{parts.Count - max})";
    }
}
