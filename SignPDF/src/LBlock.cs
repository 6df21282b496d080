using System.Drawing;

namespace SignPDF;

/// <summary>A block of a laid-out page, with its bounds.</summary>
internal abstract record LBlock(RectangleF Box);
