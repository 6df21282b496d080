/*
 * Finds dates in a page's text and picks the one most likely to be the document's own date. Find
 * runs four patterns over the plain text: day-month-year digits, year-first digits, day then month
 * name, and month name then day. Each reading goes through Make, so only real calendar dates from
 * 1990 to 2100 survive. Matches covered by a longer one are dropped, and the rest get a box joined
 * from the per-character boxes. Recommend then grades each date by the label just before it.
 * Character positions in text, plain and boxes must line up, because one index is used for all
 * three.
 */
using System.Drawing;
using System.Text.RegularExpressions;
namespace SignPDF;
/// <summary>Dates written in a page's text in four patterns, each kept with its place, and which of them reads as the document's own date.</summary>
internal static class DateFinder {
    private static readonly (string, int)[] Months = [("ianuarie", 1), ("ian", 1), ("january", 1), ("jan", 1), ("februarie", 2), ("feb", 2), ("february", 2), ("martie", 3), ("mar", 3), ("march", 3), ("aprilie", 4), ("apr", 4), ("april", 4), ("mai", 5), ("may", 5), ("iunie", 6), ("iun", 6), ("june", 6), ("jun", 6), ("iulie", 7), ("iul", 7), ("july", 7), ("jul", 7), ("august", 8), ("aug", 8), ("septembrie", 9), ("sept", 9), ("sep", 9), ("september", 9), ("octombrie", 10), ("oct", 10), ("october", 10), ("noiembrie", 11), ("noi", 11), ("nov", 11), ("november", 11), ("decembrie", 12), ("dec", 12), ("december", 12)];
    /// <summary>
    /// Longest names come first, so a name is not cut short by a shorter one that starts the same
    /// way.
    /// </summary>
    private static readonly string MonthAlt = string.Join("|", Months.Select(m => m.Item1).Distinct().OrderByDescending(p => p.Length));
    /// <summary>
    /// The second separator must repeat the first through \2, so "12.03-2024" is not read. The
    /// lookbehind keeps a match from starting inside a longer run of digits and separators.
    /// </summary>
    private static readonly Regex Numeric = new(@"(?<![\d.\/\-])(\d{1,2})\s?([.\/\-])\s?(\d{1,2})\s?\2\s?(\d{4}|\d{2})(?![\d])", RegexOptions.Compiled);
    private static readonly Regex Iso = new(@"(?<![\d])(\d{4})\s?([.\/\-])\s?(\d{1,2})\s?\2\s?(\d{1,2})(?![\d])", RegexOptions.Compiled);
    /// <summary>
    /// The month patterns only match lowercase letters.
    /// </summary>
    private static readonly Regex DayMonth = new($@"(?<![\d])(\d{{1,2}})\s*[.\-\/]?\s*((?:{MonthAlt})[a-z]*)\.?\s*[.\-\/,]?\s*(\d{{4}})(?![\d])", RegexOptions.Compiled);
    private static readonly Regex MonthDay = new($@"(?<![a-z])((?:{MonthAlt})[a-z]*)\.?\s+(\d{{1,2}})(?:st|nd|rd|th)?\s*,?\s*(\d{{4}})(?![\d])", RegexOptions.Compiled);
    private static readonly Regex DateLabel = new(@"(date|data|dated|issued|issue|emis|emisa|emiterii|eliberat|eliberarii|intocmit|report|raport|inspection|inspectie|signed|semnat)\W{0,3}[a-z ]{0,12}[:.]?\s*$", RegexOptions.Compiled);
    private static readonly Regex StrongLabel = new(@"(date ?of ?(report|issue|inspection|test|certificat\w*)|(report|issue|inspection|test|certificate) ?date|data (emiterii|raportului|inspectiei|eliberarii|intocmirii)|issued( on)?|emis(a)?( la)?)\W{0,3}[a-z ]{0,6}[:.]?\s*$", RegexOptions.Compiled);
    private static readonly Regex NotDocDate = new(@"calibra|expir|valid|valabil|due|next|until|pana la|termen|deadline|receipt|receptie|birth|nastere|rev\W{0,2}\d+\W{0,3}date|校准|到期|有效期|校验", RegexOptions.Compiled);

    public static List<FoundDate> Find(string text, string plain, RectangleF[] boxes) {
        List<(int S, int L, DateTime D)> hits = [];
        foreach (Match m in Numeric.Matches(plain)) {
            // A two-digit year is read only as dd.mm.yy with no spaces, so "03.04.24" is kept and
            // "3.4.24" is skipped.
            if (m.Groups[4].Value.Length == 2 && (m.Groups[1].Value.Length != 2 || m.Groups[3].Value.Length != 2 || m.Value.Any(char.IsWhiteSpace))) continue;
            int a = int.Parse(m.Groups[1].Value), b = int.Parse(m.Groups[3].Value), y = Year(m.Groups[4].Value);
            // Day-first is tried first, so "03/04/2024" is 3 April. "12/25/2024" fails as month 25
            // and becomes 25 December.
            if (Make(y, b, a) is { } d1) hits.Add((m.Index, m.Length, d1));
            else if (Make(y, a, b) is { } d2) hits.Add((m.Index, m.Length, d2));
        }
        foreach (Match m in Iso.Matches(plain)) {
            if (Make(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[3].Value), int.Parse(m.Groups[4].Value)) is { } d) hits.Add((m.Index, m.Length, d));
        }
        foreach (Match m in DayMonth.Matches(plain)) {
            if (Month(m.Groups[2].Value) is { } mo && Make(int.Parse(m.Groups[3].Value), mo, int.Parse(m.Groups[1].Value)) is { } d) hits.Add((m.Index, m.Length, d));
        }
        foreach (Match m in MonthDay.Matches(plain)) {
            if (Month(m.Groups[1].Value) is { } mo && Make(int.Parse(m.Groups[3].Value), mo, int.Parse(m.Groups[2].Value)) is { } d) hits.Add((m.Index, m.Length, d));
        }
        List<FoundDate> found = [];
        foreach (var h in hits.OrderBy(f => f.S).ThenByDescending(f => f.L)) {
            // The longer span must be strictly longer, so two equal-length readings of the same
            // span both get here and are merged at the check below only when their dates match.
            if (hits.Any(o => o.S <= h.S && o.S + o.L >= h.S + h.L && o.L > h.L)) continue; // a longer read of the same place
            // The span is cut from text at plain's index.
            string raw = text.Substring(h.S, h.L).Trim(); RectangleF box = Union(boxes, h.S, h.L);
            // A date counts as a repeat only if its raw text and date match and the boxes count as
            // the same place.
            if (!found.Any(r => r.Raw == raw && r.Date == h.D && SamePlace(r.Box, box))) found.Add(new(h.D, raw, box, h.S));
        }
        return found;
    }

    public static FoundDate? Recommend(string plain, IReadOnlyList<FoundDate> dates) {
        if (dates.Count == 0) return null;
        // a label right before the date grades it: a strong one 3, a plain one 1, a future or past deadline -2
        var ctx = dates.Select(d => {
            if (d.Index < 0) return (d, 0);
            int lo = Math.Max(0, d.Index - 40);
            // The context starts after any earlier date, so that date's own label does not grade this one.
            foreach (var o in dates) if (o.Index >= 0 && o.Index + o.Raw.Length <= d.Index) lo = Math.Max(lo, o.Index + o.Raw.Length);
            // The strong label is sought in the whole window, but the deadline and plain labels
            // only in its last 24 characters. A strong label outranks a deadline word, and a
            // deadline word outranks a plain label.
            string before = plain[lo..d.Index].Replace('\n', ' '), near = before.Length > 24 ? before[^24..] : before;
            return (d, StrongLabel.IsMatch(before) ? 3 : NotDocDate.IsMatch(near) ? -2 : DateLabel.IsMatch(near) ? 1 : 0);
        }).ToList();
        int best = ctx.Max(s => s.Item2);
        // Ties keep the order the dates came in.
        var named = ctx.Where(s => s.Item2 == best).Select(s => s.d).ToList();
        // With no label, only ungraded dates compete. If every date reads as a deadline, the first
        // date is used.
        if (best <= 0) named = ctx.Where(s => s.Item2 == 0).Select(s => s.d).DefaultIfEmpty(dates[0]).ToList();
        if (best > 0) return named[0];                      // a label beats being today
        var fresh = named.Where(d => d.Date <= DateTime.Today).ToList();
        // The latest date not after today wins. If all lie in the future, the latest one wins.
        return (fresh.Count > 0 ? fresh : named).OrderByDescending(d => d.Date).First();
    }

    /// <summary>
    /// Two-digit years from 90 are read in 1990 to 1999, where Make's range starts, and the rest in
    /// 2000 to 2089, so "95" becomes 1995.
    /// </summary>
    private static int Year(string s) { int y = int.Parse(s); return s.Length == 2 ? (y >= 90 ? 1900 : 2000) + y : y; }
    /// <summary>
    /// The whole word must be a month name or the start of one ("sept", "febr"), so "marketing" is no month.
    /// </summary>
    private static int? Month(string word) { foreach (var (p, n) in Months) if (p.StartsWith(word, StringComparison.Ordinal)) return n; return null; }
    /// <summary>
    /// The month is checked before DaysInMonth is called, so it never gets a bad month, and
    /// "31.02.2024" gives null.
    /// </summary>
    private static DateTime? Make(int y, int m, int d) => y is < 1990 or > 2100 || m is < 1 or > 12 || d is < 1 || d > DateTime.DaysInMonth(y, m) ? null : new DateTime(y, m, d);
    /// <summary>
    /// Two empty boxes count as the same place, and one empty box never matches. Two 10x10 boxes
    /// offset by 3 overlap by 70, which is at least 60, so they match.
    /// </summary>
    private static bool SamePlace(RectangleF a, RectangleF b) { if (a.IsEmpty || b.IsEmpty) return a.IsEmpty && b.IsEmpty; var i = RectangleF.Intersect(a, b); return !i.IsEmpty && i.Width * i.Height >= 0.6f * Math.Min(a.Width * a.Height, b.Width * b.Height); }
    private static RectangleF Union(RectangleF[] boxes, int start, int length) {
        RectangleF u = RectangleF.Empty;
        // Zero-size boxes are skipped, and indexes past the end of the array are ignored. A span
        // with no usable box gives Empty.
        for (int k = start; k < start + length && k < boxes.Length; k++) { var b = boxes[k]; if (b.Width > 0 && b.Height > 0) u = u.IsEmpty ? b : RectangleF.Union(u, b); }
        return u;
    }
}
