/*
 * Declares immutable records for Host mode's wire messages. DocDetailDto nests the rest into one
 * document snapshot: page sizes, per-page stamp placements, existing stamps, comments and
 * undo/redo lists.
 */
using System.Collections.Generic;

namespace SignPDF.Host
{
    /// <summary>Wire DTOs for Host mode.</summary>
    internal sealed record PageDto(float W, float H);
    internal sealed record PlacementDto(int Slot, RectDto Rect, float Angle, float Scale,
        bool Fits, bool Dark, bool Pending, string Date, bool Manual, int Copy);
    internal sealed record PagePlacesDto(int Page, List<PlacementDto> Stamps);
    internal sealed record ExistingDto(int Page, int Slot, RectDto Box, float X, float Y);
    /// <summary>
    /// Record equality compares these List members by reference, so two snapshots with equal
    /// contents in separate lists do not compare equal.
    /// </summary>
    internal sealed record DocDetailDto(string Id, int Version, List<PageDto> Pages,
        List<PagePlacesDto> Places, List<int> RestPages, string RestText,
        List<string> Undo, List<string> Redo, List<ExistingDto> Existing,
        List<PdfComment> Comments);
}
