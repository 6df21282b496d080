using System.Drawing;

namespace SignPDF;

/// <summary>One glyph of a page's text layer, in page points with a top-left origin.</summary>
/// <param name="Color">The fill colour packed as 0xRRGGBB.</param>
internal sealed record PdfGlyph(char C, RectangleF Box, float Size, string Font, bool Bold, bool Italic, int Color);

/// <summary>A word of a page's text with its box in page points.</summary>
internal sealed record PdfWord(string Text, int Page, RectangleF Box);

/// <summary>What a page holds, as PdfRasterizer.ReadContent reads it: text, rules, pictures, drawings and fills.</summary>
internal sealed class PageContent
{
    public float Width { get; set; }
    public float Height { get; set; }
    public List<PdfGlyph> Glyphs { get; } = new();
    public List<RectangleF> HLines { get; } = new();
    public List<RectangleF> VLines { get; } = new();
    public List<RectangleF> Images { get; } = new();
    public List<RectangleF> Drawings { get; } = new();
    public List<(RectangleF Rect, int Color)> Fills { get; } = new();
}

/// <summary>One difference between two PDFs; a page of -1 means the change has no side there.</summary>
internal sealed class PdfChange
{
    public ChangeKind Kind { get; init; }
    public int OldPage { get; init; } = -1;
    public int NewPage { get; init; } = -1;
    public string OldText { get; init; } = "";
    public string NewText { get; init; } = "";
    public List<RectangleF> OldBoxes { get; } = new();
    public List<RectangleF> NewBoxes { get; } = new();
}
