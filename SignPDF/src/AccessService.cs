namespace SignPDF;

/// <summary>
/// Whether this computer may use the program, and the account actions of the window: it loads the
/// saved session, registers the computer, fetches its licence and turns every answer into an
/// <see cref="AccessState"/> with a message. Ready only when the licence is usable.
/// </summary>
internal sealed class AccessService : IDisposable
{
    /// <summary>A licence issued this recently lets the window open before the server answers.</summary>
    private static readonly TimeSpan Fresh = TimeSpan.FromHours(12);

    private SynchronizationContext? _ui;
    private CancellationTokenSource? _browser;

    public AccessState State { get; private set; } = AccessState.Checking;
    public string Message { get; private set; } = "";

    /// <summary>A check or a sign-in is under way.</summary>
    public bool Busy { get; private set; }

    /// <summary>The browser has given the sign-in back; the computer and its licence are being checked.</summary>
    public bool Finishing { get; private set; }

    /// <summary>Raised on the UI thread (the one that started the service) after any change.</summary>
    public event Action? Changed;

    /// <summary>Checks the saved account at start. Never throws: its caller is an async void handler.</summary>
    public async Task StartAsync()
    {
        _ui = SynchronizationContext.Current;
        try
        {
            Account.Load();
            Account.TouchClock();
            if (!Account.HasSession)
            {
                Set(AccessState.SignIn, "");
                return;
            }

            if (Account.LicenseFresh(Fresh))
                Set(AccessState.Ready, "");
            await BusyAsync(CheckAsync);
        }
        catch (Exception e)
        {
            Busy = false;
            Set(AccessState.CheckFailed, e is AccountException ? e.Message : L.T("The account couldn't be checked. Try again."));
        }
    }

    /// <summary>
    /// Signs in (or registers, or adds an account) in the browser, then checks the computer and its
    /// licence. A failed sign-in throws its AccountException; a cancelled one just returns.
    /// </summary>
    public async Task SignInWithBrowserAsync(bool signUp, bool add, string? hint)
    {
        _ui ??= SynchronizationContext.Current;
        CancelBrowser();
        var cts = _browser = new CancellationTokenSource();
        Busy = true;
        Raise();
        try
        {
            await Account.SignInWithBrowserAsync(signUp, cts.Token, add, hint);
            Finishing = true;
            Raise();
            await CheckAsync();
        }
        catch (OperationCanceledException)
        {
            // Cancelled in the window: the state stays as it was.
        }
        finally
        {
            if (_browser == cts) _browser = null;
            cts.Dispose();
            Busy = false;
            Finishing = false;
            Raise();
        }
    }

    public void CancelBrowser() => _browser?.Cancel();

    public Task RecheckAsync()
    {
        _ui ??= SynchronizationContext.Current;
        if (Account.HasSession) return BusyAsync(CheckAsync);
        Set(AccessState.SignIn, "");
        return Task.CompletedTask;
    }

    /// <summary>Signs out one account (null: the current one); another signed-in account takes over.</summary>
    public async Task SignOutAsync(string? uid)
    {
        _ui ??= SynchronizationContext.Current;
        var current = Account.Uid;
        if (uid is null || uid == current)
        {
            await Account.ReleaseDeviceAsync();
            Account.SignOut();
            await NextAccountAsync();
            return;
        }

        // Another account: its own session frees its seat, then the current one comes back.
        if (!Account.SwitchTo(uid)) return;
        await Account.ReleaseDeviceAsync();
        Account.SignOut();
        if (current is not null) Account.SwitchTo(current);
        Raise();
    }

    public async Task SignOutAllAsync()
    {
        _ui ??= SynchronizationContext.Current;
        while (Account.HasSession
               || (Account.Accounts.FirstOrDefault() is { } next && Account.SwitchTo(next.Uid) && Account.HasSession))
        {
            await Account.ReleaseDeviceAsync();
            Account.SignOut();
        }
        Set(AccessState.SignIn, "");
    }

    public async Task SwitchAccountAsync(string uid)
    {
        _ui ??= SynchronizationContext.Current;
        if (!Account.SwitchTo(uid))
            throw new AccountException(L.T("This account isn't signed in on this computer. Sign in again."), offline: false, signedOut: false);
        Set(Account.LicenseFresh(Fresh) ? AccessState.Ready : AccessState.Checking, "");
        await BusyAsync(CheckAsync);
    }

    public void NotifyChanged() => Raise();

    public void Dispose()
    {
        CancelBrowser();
        LiveLink.Stop();
    }

    private async Task NextAccountAsync()
    {
        if (Account.HasOtherAccounts && Account.Accounts.FirstOrDefault() is { } next && Account.SwitchTo(next.Uid))
            await BusyAsync(CheckAsync);
        else
            Set(AccessState.SignIn, "");
    }

    private async Task BusyAsync(Func<Task> check)
    {
        Busy = true;
        Raise();
        try { await check(); }
        finally
        {
            Busy = false;
            Raise();
        }
    }

    /// <summary>Registers the computer and fetches its licence; every answer ends in a state.</summary>
    private async Task CheckAsync()
    {
        var licence = false;
        try
        {
            Account.TouchClock();
            await Account.RegisterDeviceAsync();
            licence = true;
            await Account.RefreshLicenseAsync();
            Settle();
        }
        catch (AccountException e) when (e.SignedOut)
        {
            Set(AccessState.SignIn, e.Message);
        }
        catch (AccountException e) when (e.Update)
        {
            Set(AccessState.UpdateRequired, e.Message);
        }
        catch (AccountException e) when (e.TeamFull)
        {
            Set(AccessState.TeamFull, e.Message);
        }
        catch (AccountException e) when (e.Offline)
        {
            // Without the server, the licence in hand carries on for its offline window.
            if (Account.OfflineUsable && !Account.VersionTooOld(Account.License!)) Set(AccessState.Ready, "");
            else Set(AccessState.Offline, e.Message);
        }
        catch (AccountException e)
        {
            // The server refused this computer a licence: the account has no plan for it.
            Set(licence ? AccessState.NeedPlan : AccessState.CheckFailed, e.Message);
        }
    }

    /// <summary>The state the licence in hand gives.</summary>
    private void Settle()
    {
        if (Account.License is { } l && Account.VersionTooOld(l))
            Set(AccessState.UpdateRequired, L.T("This version of the program can no longer be used. Update the program to continue."));
        else if (Account.OfflineUsable)
            Set(AccessState.Ready, "");
        else if (Account.License is { DeviceStatus: not "active" } revoked)
        {
            // The account took this computer's seat away: the session here ends.
            var message = Account.RevokedMessage(revoked);
            Account.SignOut();
            Set(AccessState.SignIn, message);
        }
        else
            Set(AccessState.NeedPlan, "");
    }

    private void Set(AccessState state, string message)
    {
        State = state;
        Message = message;
        // The push channel runs only while the account has access.
        if (state == AccessState.Ready) LiveLink.Start();
        else LiveLink.Stop();
        Raise();
    }

    private void Raise()
    {
        if (_ui is null || SynchronizationContext.Current == _ui) Changed?.Invoke();
        else _ui.Post(_ => Changed?.Invoke(), null);
    }
}
