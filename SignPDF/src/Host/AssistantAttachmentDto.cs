namespace SignPDF.Host;

/// <summary>One attachment (image or file) on a user turn.</summary>
sealed record AssistantAttachmentDto(string Kind, string Name, string MediaType, string Data, int Size);
