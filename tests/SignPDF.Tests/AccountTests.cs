using System.IO.Pipes;
using System.Net.Http;
using System.Text;
using SignPDF;

namespace SignPDF.Tests;

/// <summary>
/// The account jobs against the stand-in server (stubs/Server), as .ci/run starts it: SIGNPDF_SERVER
/// points CloudConfig at it, and the URL-opener stand-in (stubs/Opener) is first on PATH.
/// </summary>
[Collection("Account")]
public class AccountTests
{
    private const string Refused = "The license couldn't be verified. Try again.";

    /// <summary>
    /// Signs in through the browser as the window does: the opener hands the callback link over the
    /// single-instance pipe, where the test, as the running program, delivers it.
    /// </summary>
    internal static async Task SignInAsync(AccessService access, string email, bool add = false)
    {
        using var pipe = new NamedPipeServerStream("SignPDF_SingleInstance_Pipe", PipeDirection.In);
        var signIn = access.SignInWithBrowserAsync(false, add, email);
        var link = Task.Run(() =>
        {
            pipe.WaitForConnection();
            return new StreamReader(pipe, Encoding.UTF8).ReadToEnd();
        });
        // A sign-in that ends before the browser comes back shows its own failure here; one still waiting for
        // the browser is cancelled, so the test fails instead of waiting for ever.
        if (await Task.WhenAny(link, signIn, Task.Delay(30_000)) != link)
        {
            access.CancelBrowser();
            await signIn;
            Assert.Fail("The browser never handed the sign-in back.");
        }
        Assert.True(BrowserSignIn.Deliver(link.Result));
        await signIn;
    }

    [Fact]
    public async Task BrowserSignInEndsSignedInWithTheLicenceRefused()
    {
        var access = new AccessService();
        await access.SignOutAllAsync();
        await SignInAsync(access, "ana@example.com");

        Assert.Equal("ana@example.com", Account.Email);
        Assert.Equal((AccessState.NeedPlan, Refused), (access.State, access.Message));
        Assert.False(Account.LicenseUsable);
        // The server took the device's signed proof: this computer is on the account.
        var (resp, body) = await Account.CallAsync(HttpMethod.Get, "/v1/account");
        using (resp) Assert.Contains(DeviceKey.Id, body["devices"]!.ToJsonString());

        // The next start reads the saved session back and checks it again.
        var restarted = new AccessService();
        await restarted.StartAsync();
        Assert.Equal((AccessState.NeedPlan, "ana@example.com"), (restarted.State, Account.Email));
    }

    [Fact]
    public async Task AccountsSwitchSignOutOneOrAllAndAreForgotten()
    {
        var access = new AccessService();
        await access.SignOutAllAsync();
        await SignInAsync(access, "ben@example.com");
        await SignInAsync(access, "cat@example.com", add: true);
        var ben = Account.Accounts.Single(a => a.Email == "ben@example.com").Uid;
        var cat = Account.Uid!;

        await access.SwitchAccountAsync(ben);
        Assert.Equal((ben, AccessState.NeedPlan), (Account.Uid, access.State));

        // Signing out the other account keeps this one.
        await access.SignOutAsync(cat);
        Assert.Equal(new[] { ben }, Account.Accounts.Select(a => a.Uid));

        // Signing out the current one hands over to the other still signed in.
        await SignInAsync(access, "cat@example.com", add: true);
        await access.SignOutAsync(null);
        Assert.Equal(new[] { ben }, Account.Accounts.Select(a => a.Uid));
        Assert.Equal(AccessState.NeedPlan, access.State);

        await access.SignOutAllAsync();
        Assert.Equal((false, AccessState.SignIn), (Account.HasSession, access.State));
        Assert.Subset(Account.RememberedAccounts.Select(a => a.Uid).ToHashSet(), new HashSet<string> { ben, cat });
        Account.Forget(ben);
        Assert.DoesNotContain(Account.RememberedAccounts, a => a.Uid == ben);
    }

    [Fact]
    public async Task AnEndedSessionAsksToSignInAgain()
    {
        var access = new AccessService();
        await access.SignOutAllAsync();
        await SignInAsync(access, "dan@example.com");

        // An administrator ends every session of the account (Cognito AdminUserGlobalSignOut).
        using (var http = new HttpClient())
        using (var req = new HttpRequestMessage(HttpMethod.Post, CloudConfig.CognitoEndpoint)
               { Content = new StringContent("{\"Username\":\"dan@example.com\"}", Encoding.UTF8, "application/x-amz-json-1.1") })
        {
            req.Headers.Add("X-Amz-Target", "AWSCognitoIdentityProviderService.AdminUserGlobalSignOut");
            (await http.SendAsync(req)).EnsureSuccessStatusCode();
        }
        await Task.Delay(1100);

        await access.RecheckAsync();
        Assert.Equal((AccessState.SignIn, "Your session has expired. Sign in again."), (access.State, access.Message));
        Assert.False(Account.HasSession);
    }

    [Fact]
    public void AnUnsignedLicenceIsRefused()
    {
        static string Part(string json) => Base64Url.Encode(Encoding.UTF8.GetBytes(json));
        var claims = Part("{\"sub\":\"u1\",\"device\":\"d1\",\"plan\":\"team\",\"active\":true,\"deviceStatus\":\"active\"}");
        var forged = Part("{\"alg\":\"ES256\"}") + "." + claims + "." + Base64Url.Encode(new byte[64]);
        Assert.Null(LicenseToken.Read(forged, "u1", "d1"));
    }

    [Fact]
    public async Task TheUpdateFeedOffersNothingUnsigned()
    {
        using var update = new UpdateService();
        await update.CheckAsync();
        Assert.Null(update.Latest);
        Assert.False(update.Required);
    }

    [Fact]
    public void BuildsCompareByDayAndTime()
    {
        Assert.True(UpdateService.Compare("2.0.0-20260514.0700", "2.0.0-20260513.0754") > 0);
        Assert.True(UpdateService.Compare("2.0.0-20260513.0754", "2.0.0-20260513.0755") < 0);
        Assert.True(UpdateService.Compare("2.0.1-20260101.0000", "2.0.0-20261231.2359") > 0);
        Assert.Equal(0, UpdateService.Compare("2.0.0-20260513.0754", "2.0.0-20260513.0754"));
    }
}
