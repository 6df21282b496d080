using System.Collections.Generic;
using System.Drawing;

namespace SignPDF;

/// <summary>A text block: its visual lines and their shared alignment.</summary>
internal sealed record LParagraph(List<LLine> Lines, LAlign Align, RectangleF Box) : LBlock(Box);
