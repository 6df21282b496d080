/*
 * Holds the results of reading one page and answers queries against them, such as which calendar
 * days its dates fall on and whether some text appears.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace SignPDF
{
    /// <summary>
    /// Everything derived from reading a page.
    /// </summary>
    public sealed class PageFacts
    {
        public string Text { get; init; } = "";
        public string Plain { get; init; } = "";
        public bool FromOcr { get; init; }
        public RectangleF[] Boxes { get; init; } = Array.Empty<RectangleF>();
        /// <summary>
        /// DistinctDates groups on the calendar day, so two times on one day count once and the
        /// earlier list entry wins.
        /// </summary>
        public List<FoundDate> Dates { get; init; } = new();

        /// <summary>Dates with the same day keep only one occurrence.</summary>
        public List<FoundDate> DistinctDates() =>
            Dates.GroupBy(d => d.Date.Date).Select(g => g.First()).ToList();

        public bool Contains(string needle)
        {
            // A blank needle returns false instead of matching every page. Both sides pass through
            // Squash before the ordinal substring test.
            string n = PageReader.ToPlain(needle).Trim();
            return n.Length > 0 && PageReader.Squash(Plain).Contains(PageReader.Squash(n), StringComparison.Ordinal);
        }
    }
}
