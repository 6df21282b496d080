using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace SignPDF;

/// <summary>One styled run within a <see cref="LLine"/>, carrying its
/// typeface, size, weight, slant and colour.</summary>
internal sealed record LRun(string Text, float Size, string Font, bool Bold, bool Italic, int Color);

/// <summary>A visual line: runs across one row, grouped into segments
/// with each segment's x-origin and bounds. <c>Box</c> is the row's bounds.</summary>
internal sealed record LLine(List<(float X, List<LRun> Runs, RectangleF Box)> Segments, RectangleF Box)
{
    /// <summary>The line's font size (its tallest run), or 10 when it has no runs.</summary>
    public float Size => Segments.SelectMany(s => s.Runs).Select(r => r.Size)
        .DefaultIfEmpty(10f).Max();
}
