namespace SignPDF.Host;

/// <summary>How an action fails on purpose — the message is the user-facing text.</summary>
internal sealed class BridgeException : Exception
{
    /// <summary>
    /// Thrown on purpose so the message reaches the user as is.
    /// </summary>
    public BridgeException(string message) : base(message) { }
}
