namespace SignPDF.Host;

/// <summary>How much disk the local cache uses — shown in the cloud settings.</summary>
internal sealed record CloudCacheDto(long Bytes, int Count, int Days);
