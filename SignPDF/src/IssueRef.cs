namespace SignPDF;

/// <summary>
/// Enlace explícito entre una issue y el PdfItem al que pertenece, de forma
/// que las issues se pueden filtrar por el item al que corresponden.
/// </summary>
internal sealed record IssueRef(PdfItem Item, PageIssue Issue);
