using System.Collections.Generic;
using System.Drawing;

namespace SignPDF;

/// <summary>A single table cell: a grid position (possibly spanning),
/// an optional fill, and its own laid-out content.</summary>
internal sealed class LCell
{
    /// <summary>
    /// RowSpan and ColSpan default to 1, so a cell covers only its own grid slot unless a span is
    /// set explicitly.
    /// </summary>
    public int Row, Col, RowSpan = 1, ColSpan = 1;
    public int? Fill;
    /// <summary>
    /// Cell content reuses LBlock, so a cell can hold paragraphs, images or nested tables.
    /// </summary>
    public List<LBlock> Content { get; } = new();
    public RectangleF Box;   // the merged region
}

/// <summary>A table block: the column and row track positions and the
/// cells laid out on that grid.</summary>
internal sealed record LTable(float[] Xs, float[] Ys, List<LCell> Cells, RectangleF Box) : LBlock(Box);
