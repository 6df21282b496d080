/*
 * PageDatesDto holds found dates, an optional Recommended value, optional current strings, and a
 * list of LastDateDto entries.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace SignPDF.Host;

internal sealed record PageDatesDto(
    List<FoundDateDto> Dates,
    int? Recommended,
    string? Current,
    string? CurrentIso,
    List<LastDateDto> LastUsed);

/// <summary>
/// Pairs a required Date string with an optional Iso string.
/// </summary>
internal sealed record LastDateDto(string Date, string? Iso);
