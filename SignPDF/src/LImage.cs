using System.Drawing;

namespace SignPDF;

/// <summary>An image block; this record only says where, at what size.</summary>
internal sealed record LImage(RectangleF Box) : LBlock(Box);
