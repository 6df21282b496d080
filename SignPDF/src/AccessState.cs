namespace SignPDF;

/// <summary>Where the account check stands.</summary>
public enum AccessState
{
    /// <summary>Checking the account with the backend.</summary>
    Checking,
    /// <summary>Has access.</summary>
    Ready,
    /// <summary>Not logged in.</summary>
    SignIn,
    /// <summary>Logged in, but no commercial plan.</summary>
    NeedPlan,
    /// <summary>Offline and the grace period has run out.</summary>
    Offline,
    /// <summary>The check failed, but not necessarily because of being offline.</summary>
    CheckFailed,
    /// <summary>Team seat limit reached.</summary>
    TeamFull,
    /// <summary>This build is blocked by a forced-update policy.</summary>
    UpdateRequired,
}
