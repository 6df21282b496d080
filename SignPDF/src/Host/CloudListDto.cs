using System.Text.Json.Nodes;

namespace SignPDF.Host;

/// <summary>Result of cloud.list: the page to show plus the storage status.</summary>
internal sealed record CloudListDto(
    List<CloudFileDto> Files,
    long Used,
    long Limit,
    string Error,
    JsonNode? Team               = null,
    JsonNode? Shared             = null,
    Dictionary<string, string>? Open = null,
    List<string>? Cached         = null);
