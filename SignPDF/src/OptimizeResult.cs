/*
 * Carries one run's outcome as an immutable record: target, before and after totals, four counts
 * and notes.
 */
namespace SignPDF;

internal sealed record OptimizeResult(
    string Target,
    long Before,
    long After,
    int Images,
    int ImagesChanged,
    int FontsUnembedded,
    int Duplicates,
    List<string> Notes);
