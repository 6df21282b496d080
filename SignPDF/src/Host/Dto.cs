/*
 * Immutable records carry rule settings, per-page issues and found dates; each issue holds its
 * dates as a list, and each date carries a box.
 */
using System.Collections.Generic;

namespace SignPDF.Host;

internal sealed record RuleDto(string Kind, string Text, string Pages, string LogoPath);

internal sealed record IssueDto(
    string DocId, string DocName, int Page, int Slot, string SlotName,
    string Kind, string Text, string ShortText,
    List<FoundDateDto> Dates, int? Recommended,
    bool SmallOnly, bool Pending, bool Dark, float Scale, string Risk);

internal sealed record FoundDateDto(string Date, string Iso, string Raw, RectDto Box);
