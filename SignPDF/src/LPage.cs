using System.Collections.Generic;
using System.Drawing;

namespace SignPDF;

/// <summary>A laid-out page: its size, its blocks and its content area.</summary>
internal sealed record LPage(float Width, float Height, List<LBlock> Blocks, RectangleF Content);
