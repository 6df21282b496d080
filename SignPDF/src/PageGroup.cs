using System.Runtime.CompilerServices;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.Filters;
using PdfSharp.Pdf.IO;

namespace SignPDF;

/// <summary>
///     How a page classifies: its display <c>Title</c>, a <c>TypeKey</c> naming
///     its kind, and any counter (<c>Index</c> of <c>Of</c>) found on the page.
/// </summary>
public sealed record PageKind(string Title, string TypeKey, int? Index, int? Of);

/// <summary>
///     A group of pages with its title, whether it is a report, the counters of
///     its pages and their total.
/// </summary>
public sealed record PageGroup(string Title, List<int> Pages, bool Report, List<int?> Index, int? Of);
