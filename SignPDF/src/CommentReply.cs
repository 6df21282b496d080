namespace SignPDF;

/// <summary>
/// One reply in a comment thread.
/// </summary>
public sealed record CommentReply(
    string Id,
    string Author,
    string Text,
    DateTime Created);
