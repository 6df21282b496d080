/*
 * Immutable cloud file record; callers may omit ProjectId, which then defaults to null.
 */
using System.Text.Json;

namespace SignPDF.Host;

internal sealed record CloudFileDto(
    string Id,
    string Name,
    long Size,
    long UpdatedAt,
    string OpenId,
    string? ProjectId = null);
