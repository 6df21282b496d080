/*
 * Immutable records with value equality that carry stamp styles, element definitions, an editor
 * draft and update status between the JavaScript side and C#.
 */
using System.Text.Json;
namespace SignPDF.Host;
// ---------- Dtos passed between JS and C# ----------
sealed record StyleDto(string Id, string Name, float W, float H,
    string Title, string Description, string? Blocked);
sealed record ElementDefDto(string Key, string Name, string Title,
    bool Text, bool Font, bool Size, bool Style, bool Underline, bool Color, bool Padding, bool Thickness);
/// <summary>
/// DateIso is nullable, so a draft can be built without any date.
/// </summary>
sealed record EditorDraft(StampDesign Design, string Inner, string? DateIso);
sealed record UpdateDto(
    string Current, string Latest, bool Required, string[] Notes,
    long Size, string? Date, bool Downloading, int Progress, string? Error);
