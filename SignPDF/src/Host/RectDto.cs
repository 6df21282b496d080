using System.Drawing;

namespace SignPDF.Host;

/// <summary>Obdĺžnik X, Y, šírka, výška; prevod z a na RectangleF.</summary>
internal sealed record RectDto(float X, float Y, float W, float H)
{
	/// <summary>
	/// Copies the four fields one to one with no normalization, so a negative width or height stays
	/// as it is and ToRect gives the same RectangleF back.
	/// </summary>
	public static RectDto Of(RectangleF r) => new(r.X, r.Y, r.Width, r.Height);

	/// <summary>
	/// The inverse of Of, so a rectangle survives a round trip through the record unchanged.
	/// </summary>
	public RectangleF ToRect() => new(X, Y, W, H);
}

/// <summary>Snímka stavu aplikácie pre UI.</summary>
internal sealed record AppStateDto(
	bool Busy,
	List<DocSummaryDto> Documents,
	List<SlotDto> Slots,
	List<IssueDto> Issues,
	OptionsDto Options,
	AccountDto Account,
	int StampVersion,
	string Today);

/// <summary>Prebiehajúca práca: názov + priebeh (hotové z celkového počtu, ETA).</summary>
internal sealed record WorkDto(string Label, int Done, int Total, int? Eta);

/// <summary>Jeden dokument v zozname.</summary>
internal sealed record DocSummaryDto(
	string Id,
	string Name,
	string Path,
	int PageCount,
	string Status,
	string Message,
	int StampedPages,
	int SavedPages,
	int IssueCount,
	int RestCount,
	string OutputPath,
	int Version,
	WorkDto? Work,
	// Cloud: stav dokumentu, predvolene prázdny
	string Cloud = "",
	string? CloudSavedAt = null,
	string? CloudId = null,
	string? CloudRole = null,
	// Nástroj, predvolene stamp
	string Tool = "stamp");
