using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

namespace SignPDF;

/// <summary>
/// Sign-in in the system's browser: the hosted sign-in page on <see cref="CloudConfig.AuthDomain"/>
/// (authorization code with PKCE) sends the browser back to <c>signpdf://auth?code=…&amp;state=…</c>.
/// The system hands that link to the program as a launch argument, which reaches <see cref="Deliver"/>;
/// the code is then exchanged for the tokens at the token endpoint.
/// </summary>
internal static class BrowserSignIn
{
    public sealed record Tokens(string IdToken, string? RefreshToken, int ExpiresIn);

    private const string RedirectUri = CloudConfig.Protocol + "://auth";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly object Gate = new();
    private static TaskCompletionSource<Uri>? _pending;
    private static string? _state;

    public static async Task<Tokens> SignInAsync(bool signUp, CancellationToken ct, bool add = false, string? hint = null)
    {
        var verifier = Base64Url.Encode(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var state = Base64Url.Encode(RandomNumberGenerator.GetBytes(16));
        var back = new TaskCompletionSource<Uri>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (Gate)
        {
            // A newer sign-in replaces one still waiting for its browser.
            _pending?.TrySetCanceled();
            _pending = back;
            _state = state;
        }

        var url = CloudConfig.AuthDomain + (signUp ? "/signup" : "/oauth2/authorize")
            + "?response_type=code&client_id=" + Uri.EscapeDataString(CloudConfig.ClientId)
            + "&redirect_uri=" + Uri.EscapeDataString(RedirectUri)
            + "&scope=openid+email+profile&state=" + state
            + "&code_challenge=" + challenge + "&code_challenge_method=S256"
            // Adding an account asks for a fresh sign-in instead of the browser's remembered one.
            + (add ? "&prompt=login" : "")
            + (string.IsNullOrEmpty(hint) ? "" : "&login_hint=" + Uri.EscapeDataString(hint));
        try
        {
            try
            {
                try
                {
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // Mono's shell execute of a URL fails even where xdg-open, the desktop's opener, is
                    // present: the opener is run here as the shell would run it.
                    Process.Start(new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false })?.Dispose();
                }
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                throw new AccountException(L.T("The browser couldn't be opened. Try again."), offline: false, signedOut: false);
            }

            Uri callback;
            using (ct.Register(() => back.TrySetCanceled(ct)))
                callback = await back.Task;

            var q = HttpUtility.ParseQueryString(callback.Query);
            if (q["code"] is not { Length: > 0 } code)
                throw new AccountException(L.T("Sign-in failed. Try again."), offline: false, signedOut: false);
            return await ExchangeAsync(code, verifier, ct);
        }
        finally
        {
            lock (Gate)
                if (_pending == back) { _pending = null; _state = null; }
        }
    }

    private static async Task<Tokens> ExchangeAsync(string code, string verifier, CancellationToken ct)
    {
        HttpResponseMessage resp;
        try
        {
            resp = await Http.PostAsync(CloudConfig.AuthDomain + "/oauth2/token", new FormUrlEncodedContent(
                new Dictionary<string, string>
                {
                    ["grant_type"] = "authorization_code", ["client_id"] = CloudConfig.ClientId, ["code"] = code,
                    ["redirect_uri"] = RedirectUri, ["code_verifier"] = verifier
                }), ct);
        }
        catch (Exception e) when (e is HttpRequestException || (e is TaskCanceledException && !ct.IsCancellationRequested))
        {
            throw new AccountException(L.T("There's no internet connection. Check your connection and try again."),
                offline: true, signedOut: false);
        }

        using (resp)
        {
            JsonNode? node = null;
            try { node = JsonNode.Parse(await resp.Content.ReadAsStringAsync()); } catch { }
            if (!resp.IsSuccessStatusCode || node?["id_token"]?.GetValue<string>() is not { Length: > 0 } id)
                throw new AccountException(L.T("Sign-in failed. Try again."), offline: false, signedOut: false);
            return new Tokens(id, node["refresh_token"]?.GetValue<string>(), node["expires_in"]?.GetValue<int>() ?? 3600);
        }
    }

    /// <summary>
    /// Takes the sign-in callback out of a launch argument: true for any <c>signpdf:</c> link, which is
    /// never a file; it completes the waiting sign-in only when its state is the one sent.
    /// </summary>
    public static bool Deliver(string fileOrUri)
    {
        if (!fileOrUri.StartsWith(CloudConfig.Protocol + ":", StringComparison.OrdinalIgnoreCase))
            return false;
        if (Uri.TryCreate(fileOrUri, UriKind.Absolute, out var u))
            lock (Gate)
                if (_state is not null && HttpUtility.ParseQueryString(u.Query)["state"] == _state)
                    _pending?.TrySetResult(u);
        return true;
    }
}
