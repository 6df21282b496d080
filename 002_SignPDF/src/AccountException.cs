namespace SignPDF;

/// <summary>
/// Thrown by the account client.
/// </summary>
sealed class AccountException : Exception
{
    /// <summary>
    /// Code defaults to empty rather than null, so callers can compare it without a null check.
    /// </summary>
    public string Code { get; init; } = "";
    public bool Offline { get; }
    public bool Revoked { get; }
    public bool TeamFull { get; init; }
    public bool Update { get; init; }
    public AccountException(string message, bool offline = false, bool revoked = false) : base(message) { Offline = offline; Revoked = revoked; }
}
