/*
 * Checks DateFinder and PageRanges on plain strings. Find gives the finder the text, its
 * lower-cased copy and one empty box per character, so no page or layout is needed.
 */
using SignPDF;

namespace SignPDF.Tests;

public class DatesAndRangesTests
{
    private static List<FoundDate> Find(string text) => DateFinder.Find(text, text.ToLowerInvariant(), new RectangleF[text.Length]);

    [Fact]
    public void FindsEachWrittenFormAndRecommendsTheLabelledDate()
    {
        const string text = "Calibration due 01.06.2025. Report date: 2021-04-03, reviewed 5 march 2021 and on May 7, 2021.";
        var found = Find(text);
        Assert.Equal(new[] { new DateTime(2025, 6, 1), new DateTime(2021, 4, 3), new DateTime(2021, 3, 5), new DateTime(2021, 5, 7) },
            found.Select(d => d.Date));
        Assert.Equal(new DateTime(2021, 4, 3), DateFinder.Recommend(text.ToLowerInvariant(), found)!.Date);
    }

    [Fact]
    public void RefusesVersionTailsAndLooseTwoDigitYears()
    {
        Assert.Empty(Find("version 1.2.03.04.2021 and 3 - 4 - 21"));
    }

    [Fact]
    public void PageRangesParseAndFormat()
    {
        // Traced: the reversed range 3 - 1 gives pages 1 to 3, then 5 and last (page 10) follow,
        // while 0, 99 (past 10 pages) and x drop out; the result comes back zero-based and sorted.
        Assert.Equal(new[] { 0, 1, 2, 4, 9 }, PageRanges.Parse("3 - 1, 5; last, 0, 99, x", 10));
        Assert.Equal("1–3, 5, 10", PageRanges.Format(new[] { 0, 1, 2, 4, 9 }));
    }
}
