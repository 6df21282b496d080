namespace SignPDF;

/// <summary>A date read off a page, with the text and box it came from.</summary>
public sealed record FoundDate(DateTime Date, string Raw, RectangleF Box, int Index = -1);
