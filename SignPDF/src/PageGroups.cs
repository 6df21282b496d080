using System.Text.RegularExpressions;

namespace SignPDF;

/// <summary>
/// Grouping a list of pages: into reports (consecutive pages carrying a printed
/// <c>Page N of M</c>) or into kinds of page (same title and orientation, whatever the order).
/// </summary>
internal static class PageGroups
{
    /// <summary>What a printed <c>Page N of M</c> reads as.</summary>
    static readonly Regex PageOf = new(
        @"\b(?:page|pagina|pag|pg|seite)\.?\s*(\d{1,4})\s*(?:of|din|de|/|von|from)\s*(\d{1,4})\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>How close the fingerprints must be to count two pages with the same readable
    /// title as the same kind.</summary>
    public static float SameTitleLook = 0.08f;

    /// <summary>How close the fingerprints must be to count two pages whose titles differ, or of
    /// which only one has a title, as the same kind.</summary>
    public static float SameLook = 0.025f;

    /// <summary>How close the fingerprints must be to count two pages that both have no readable
    /// title as the same kind.</summary>
    public static float NoTitleLook = 0.045f;

    /// <summary>The kind of every page (see <see cref="Kind"/> for what a kind holds).</summary>
    public static List<PageKind> Kinds(IReadOnlyList<(List<PageLayout.Line> Lines, PageGeom Geom)> pages)
    {
        var kinds = new List<PageKind>(pages.Count);
        foreach (var page in pages)
        {
            var (lines, g) = page;
            kinds.Add(Kind(lines, g));
        }
        return kinds;
    }

    /// <summary>
    /// What sort of page this is: the printed <c>Page N of M</c> it carries, its title, and a
    /// type key made of the title's first words and the page's orientation.
    /// </summary>
    public static PageKind Kind(List<PageLayout.Line> lines, PageGeom g)
    {
        // A page exactly as wide as it is tall counts as "portret"; only a strictly wider page is
        // "vedere".
        string visualOrientation = g.VisualWidth > g.VisualHeight ? "vedere" : "portret";
        int? of = null, pages = null;
        // Lines farthest from the middle of the page are tried first: a page number sits at
        // the top or the bottom.
        foreach (var line in lines.OrderByDescending(l =>
                     Math.Abs(l.Box.Top + l.Box.Height / 2 - g.VisualHeight / 2)))
        {
            var m = PageOf.Match(line.Raw);
            // The pattern allows at most four digits per number, so int.Parse cannot overflow. A
            // match counts only when 1 ≤ N ≤ M ≤ 2000, so a read such as "Page 7 of 3" is passed
            // over and the next line is tried.
            if (m.Success && int.Parse(m.Groups[1].Value) is var n
                && n >= 1 && int.Parse(m.Groups[2].Value) is var total
                && n <= total && total <= 2000)
            {
                of = n;
                pages = total;
                break;
            }
        }
        var title = Title(lines, g);
        // Every page without a title shares one key per orientation, so untitled pages of the same
        // orientation group together in Reports.
        var typeKey = title.Length == 0
            ? "#fără text|" + visualOrientation
            : TypeWords(title) + "|" + visualOrientation;
        return new PageKind(title, typeKey, of, pages);
    }

    /// <summary>
    /// Consecutive pages that carry a printed <c>Page N of M</c> with the same M and N rising by
    /// one form a report. Other consecutive pages with the same type key form a group.
    /// </summary>
    public static List<PageGroup> Reports(IReadOnlyList<PageKind> kinds)
    {
        var groups = new List<PageGroup>();
        PageGroup? last = null;
        for (int i = 0; i < kinds.Count; i++)
        {
            var kind = kinds[i];
            if (kind.Of is int of)
            {
                // A page continues the current report only if the total matches and its
                // number follows the last one.
                bool continues = last != null && last.Report && last.Of == of
                    && last.Index[^1] is int prev && kind.Index == prev + 1;
                if (!continues)
                {
                    last = new PageGroup(kind.Title, new List<int>(), true,
                        new List<int?>(), of);
                    groups.Add(last);
                }
                // last is non-null here: either the page continues it, or it was just created
                // above.
                last!.Pages.Add(i);
                last.Index.Add(kind.Index);
            }
            else
            {
                // A page with no printed number never joins a report. It opens a new group after a
                // report, or when its type key differs from that of the group's last page.
                if (last == null || last.Report || kinds[last.Pages[^1]].TypeKey != kind.TypeKey)
                    groups.Add(last = new PageGroup(kind.Title, new List<int>(), false,
                        new List<int?>(), null));
                last.Pages.Add(i);
                last.Index.Add(null);
            }
        }
        return groups;
    }

    /// <summary>
    /// The kinds of page: pages with the same orientation whose titles keep the same letters
    /// (and, when fingerprints are given, whose fingerprints are close enough) are set together.
    /// Groups of several pages come first, largest first; pages alone in their kind are gathered
    /// into one last group.
    /// </summary>
    public static List<PageGroup> Types(IReadOnlyList<PageKind> kinds, float[][]? fingers = null)
    {
        // The families: letters, orientation, the ink's fingerprint.
        var families = new List<(string Letters, string Orientation, float[]? Finger, PageGroup Group)>();
        for (int i = 0; i < kinds.Count; i++)
        {
            var kind = kinds[i];
            int cut = kind.TypeKey.LastIndexOf('|');
            // The orientation is whatever follows the last '|' in the type key. A key without '|'
            // gets "" and only matches other keys without one.
            string orientation = cut >= 0 ? kind.TypeKey[(cut + 1)..] : "";
            // Only letters are kept, so spacing, punctuation and digit marks do not split two
            // titles. An untitled page has none, whatever its placeholder key spells.
            string letters = kind.Title.Length == 0 ? "" : new(cut >= 0 ? kind.TypeKey[..cut].Where(char.IsLetter).ToArray() : kind.TypeKey.Where(char.IsLetter).ToArray());
            float[]? finger = fingers != null && i < fingers.Length ? fingers![i] : null;
            PageGroup? group = null;
            // Each page is compared with the first page of each family, not with every member. It
            // joins the earliest-created family that matches, so the result depends on page order.
            foreach (var family in families)
                if (family.Orientation == orientation && SameType(family.Letters, family.Finger, letters, finger))
                    { group = family.Group; break; }
            if (group == null)
            {
                group = new PageGroup(kind.Title, new List<int>(), false, new List<int?>(), null);
                families.Add((letters, orientation, finger, group));
            }
            group.Pages.Add(i);
            group.Index.Add(kind.Index);
        }
        // OrderByDescending is stable, so families of equal size keep the order of their first
        // page.
        var groups = families.Select(t => t.Group)
            .Where(g => g.Pages.Count > 1).OrderByDescending(g => g.Pages.Count).ToList();
        var singles = families.Select(t => t.Group).Where(g => g.Pages.Count == 1).ToList();
        if (singles.Count > 0)
        {
            var unique = new PageGroup(L.T("Unique pages (each of a different kind)"),
                new List<int>(), false, new List<int?>(), null);
            // Singles are listed in page order, whatever order their families were made in.
            foreach (var g in singles.OrderBy(g => g.Pages[0]))
            {
                unique.Pages.Add(g.Pages[0]);
                unique.Index.Add(g.Index[0]);
            }
            groups.Add(unique);
        }
        return groups;
    }

    /// <summary>
    /// Whether two pages are of the same kind. Without fingerprints, whether their title letters
    /// are similar. With them: two pages with the same readable title must be within
    /// <see cref="SameTitleLook"/>, two pages without a title within <see cref="NoTitleLook"/>,
    /// and any other pair within <see cref="SameLook"/>.
    /// </summary>
    private static bool SameType(string lettersA, float[]? fa, string lettersB, float[]? fb)
    {
        bool sameTitle = Similar(lettersA, lettersB);
        if (fa == null || fb == null) return sameTitle;
        float look = PageSight.Distance(fa, fb);
        // A shared, non-empty title allows the widest fingerprint gap, SameTitleLook (0.08).
        if (sameTitle && lettersA.Length > 0) return look < SameTitleLook;
        // Two untitled pages need a gap below NoTitleLook (0.045). Any other pair, even one where
        // the titles differ, needs a gap below SameLook (0.025), the strictest.
        return lettersA.Length == 0 && lettersB.Length == 0 ? look < NoTitleLook : look < SameLook;
    }

    private static bool Similar(string a, string b)
    {
        // An empty title matches only another empty one.
        if (a.Length == 0 || b.Length == 0) return a.Length == b.Length;
        if (a == b) return true;
        int longest = Math.Max(a.Length, b.Length);
        // If the lengths differ by more than 20% of the longer, the edit distance must exceed the
        // limit, so the loop is skipped. For example, 10 and 13 letters give a limit of 2.6, and a
        // gap of 3 already fails.
        if (Math.Abs(a.Length - b.Length) > longest * 0.2) return false;
        // Edit distance kept in two rows of length b.Length + 1, swapped after each row, so the
        // final row ends up in prev.
        int[] prev = new int[b.Length + 1], cur = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) prev[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            for (int j = 1; j <= b.Length; j++)
                cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1),
                                  prev[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            (prev, cur) = (cur, prev);
        }
        // Up to one edit per five letters of the longer title is allowed; 15 letters allow 3
        // edits.
        return prev[b.Length] <= longest * 0.2;
    }

    /// <summary>The first words of a title (up to six of at least four letters), or its signature
    /// when it has none.</summary>
    private static string TypeWords(string title)
    {
        // Only runs of four or more letters count, so numbers and short words such as "of" never
        // enter the key.
        var words = Regex.Matches(PageReader.ToPlain(title), @"\p{L}{4,}")
            .Select(m => m.Value).Take(6);
        string joined = string.Join(" ", words);
        return joined.Length > 0 ? joined : PageLayout.Signature(title);
    }

    /// <summary>
    /// What the page is about: its first big headline (the tallest text in the top 40% of the
    /// page, lines with fewer than four letters and page numbers excluded), read across from its
    /// left. "" when the page has none.
    /// </summary>
    private static string Title(List<PageLayout.Line> lines, PageGeom g)
    {
        // Page-number lines are left out, so a "Page 2 of 5" near the top never becomes the title.
        var cands = lines.Where(l => l.Box.Top < g.VisualHeight * 0.4
            && l.Raw.Count(char.IsLetter) >= 4 && !PageOf.IsMatch(l.Raw)).ToList();
        if (cands.Count == 0) return "";
        float big = cands.Max(l => l.Box.Height);
        // Lines at least 92% as tall as the tallest candidate are kept, so a headline read at
        // slightly different heights still counts as one.
        var head = cands.Where(l => l.Box.Height >= big * 0.92)
            .OrderBy(l => l.Box.Top).ThenBy(l => l.Box.Left).ToList();
        var f = head[0];
        var title = f.Raw;
        float bottom = f.Box.Bottom;
        foreach (var l in head.Skip(1))
        {
            // A vertical gap of more than 1.6 times the first line's height ends the title.
            if (l.Box.Top - bottom > f.Box.Height * 1.6) break;          // a new block
            // Lines lying more than 40 units to the side of the first line are skipped but do not
            // end the search.
            if (l.Box.Right < f.Box.Left - 40 || l.Box.Left > f.Box.Right + 40) continue; // a gutter away
            title += ' ' + l.Raw;
            bottom = l.Box.Bottom;
        }
        // For example, a 120-character title becomes its first 90 characters plus "…".
        return title.Length > 90 ? title[..90].TrimEnd() + "…" : title;
    }
}
