using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SignPDF;

public sealed class AccountException(string message, bool offline, bool signedOut) : Exception(message)
{
    public bool Offline { get; } = offline;
    public bool SignedOut { get; } = signedOut;

    /// <summary>The program has to be updated before the account can be used again.</summary>
    public bool Update { get; init; }

    /// <summary>Cognito's type name, null outside it.</summary>
    public string? Code { get; init; }

    public bool TeamFull { get; init; }
}

/// <summary>
/// Cognito identity and device licensing for the desktop program.
/// </summary>
internal static class Account
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private static string FilePath => Path.Combine(AppSettings.Dir, "cont2.dat");
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SignPDF.Account.v2");
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromHours(1);
    private static long _lastTick;
    private static TimeSpan _serverOffset;
    private static bool _legacyMigrated;

    public static string? Uid { get; private set; }
    public static string? Email { get; private set; }

    /// <summary>Display name from Cognito (Google's name, typed name, or an earlier sign-in).</summary>
    public static string? Name { get; private set; }

    public static bool EmailVerified { get; private set; }

    public static LicenseToken? License { get; private set; }

    /// <summary>
    /// License is non-null here because SubscriptionActive only holds when it matches a licence.
    /// </summary>
    public static string Plan => SubscriptionActive ? License!.Plan : "";
    public static DateTime ExpiresUtc => License?.PeriodEnd ?? default;

    /// <summary>
    /// Both ends of the licence period are measured against TrustedNowUtc, so winding the clock
    /// back cannot bring an expired licence back to life.
    /// </summary>
    public static bool SubscriptionActive =>
        License is { } l && l.Active && l.Plan.Length > 0 && l.Expires > TrustedNowUtc && l.Starts <= TrustedNowUtc;

    /// <summary>
    /// The latest time the program has seen. One hour of slack covers differences between clocks.
    /// </summary>
    public static DateTime LastSeenUtc { get; private set; }

    /// <summary>
    /// Whether the clock looked set back at the last check.
    /// </summary>
    public static bool ClockTampered { get; private set; }

    /// <summary>
    /// The latest time seen, not this computer's: a signature's frozen date may never run
    /// behind when the licence last showed up.
    /// </summary>
    public static DateTime TrustedNowUtc
    {
        get
        {
            // Between saves, the floor grows by the monotonic tick count, not the wall clock, so
            // setting the clock back after TouchClock still yields a time at least as late as the
            // last one seen. For example, LastSeenUtc at 10:00 and 90,000 ms of ticks since gives
            // a floor of 10:01:30, whatever DateTime.UtcNow says.
            var floor = _lastTick == 0 ? LastSeenUtc : LastSeenUtc.AddMilliseconds(Environment.TickCount64 - _lastTick);
            // Takes the later of the wall clock and the floor, so the result never moves backward
            // within a run and only moves forward across runs by what was saved.
            return DateTime.UtcNow > floor ? DateTime.UtcNow : floor;
        }
    }

    public static void TouchClock()
    {
        // The wall clock is read before LastSeenUtc moves forward, so the comparison below sees
        // the clock as it stands, not the floor it is being checked against.
        var wall = DateTime.UtcNow;
        // LastSeenUtc only ever grows here, because TrustedNowUtc is never earlier than the floor
        // built from it.
        LastSeenUtc = TrustedNowUtc;
        _lastTick = Environment.TickCount64;

        // A clock behind the latest time seen, or behind the licence's issue time, counts as set back.
        ClockTampered = wall + ClockTolerance < LastSeenUtc
                     || (License is { } l && wall + ClockTolerance < l.Iat)
                     || FileClockDiffers(wall)
                     || SystemLogIsAhead(wall);

        // Saving after every touch carries the newest time seen into the next run, where it
        // becomes the floor before any tick count exists.
        Save();
    }

    /// <summary>
    /// Writes a probe file and compares the time the file system gives it with the clock.
    /// </summary>
    private static bool FileClockDiffers(DateTime wall)
    {
        try
        {
            var probe = Path.Combine(AppSettings.Dir, "ceas.tmp");
            // An empty write is enough: only the time stamp the file system gives it matters.
            File.WriteAllBytes(probe, []);
            var disk = File.GetLastWriteTimeUtc(probe);
            File.Delete(probe);
            // Two minutes is allowed between the file system's time and the clock; Duration makes
            // the check hold in either direction.
            return (disk - wall).Duration() > TimeSpan.FromMinutes(2);
        }
        catch
        {
            return false; // A probe that can't be written proves nothing.
        }
    }

    /// <summary>
    /// Entries carry the clock as it stood when they were written, so the newest one being ahead
    /// of this computer means the clock was set back.
    /// </summary>
    private static bool SystemLogIsAhead(DateTime wall)
    {
        try
        {
            return NewestLogEntryAhead(wall);
        }
        catch
        {
            // Where the event log types are missing (Mono), the TypeLoadException comes when
            // NewestLogEntryAhead is compiled, at this call: no log counts as not ahead.
            return false;
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool NewestLogEntryAhead(DateTime wall)
    {
        try
        {
            var query = new System.Diagnostics.Eventing.Reader.EventLogQuery(
                "System", System.Diagnostics.Eventing.Reader.PathType.LogName)
            {
                ReverseDirection = true
            };
            using var log = new System.Diagnostics.Eventing.Reader.EventLogReader(query);
            using var newest = log.ReadEvent();
            // Only the newest entry is read, because ReverseDirection puts it first. An empty log
            // gives null and counts as not ahead.
            return newest?.TimeCreated is { } created && created.ToUniversalTime() > wall + ClockTolerance;
        }
        catch
        {
            return false; // The log is optional; the rest of the check stands on its own.
        }
    }

    /// <summary>
    /// The device must still be active and within its offline window; SubscriptionActive guarantees
    /// License is non-null for the dereference.
    /// </summary>
    public static bool LicenseUsable =>
        SubscriptionActive && License!.DeviceStatus == "active" && License.OfflineUntil > TrustedNowUtc;

    /// <summary>Whether the licence, as this computer may use it, is in hand as things stand.</summary>
    public static bool OfflineUsable => LicenseUsable && !ClockTampered;

    /// <summary>
    /// Usable offline, issued within the given age, and not asking for a newer version.
    /// </summary>
    public static bool LicenseFresh(TimeSpan age) =>
        OfflineUsable && TrustedNowUtc - License!.Iat < age && !VersionTooOld(License);

    /// <summary>
    /// An empty MinVersion means the licence asks for no particular version.
    /// </summary>
    public static bool VersionTooOld(LicenseToken license) =>
        license.MinVersion.Length > 0 && UpdateService.Compare(UpdateService.Current, license.MinVersion) < 0;

    /// <summary>The account's photo as a data URL, or null when it has none.</summary>
    public static string? Photo { get; private set; }

    public static event Action? PhotoChanged;
    private static string? _googlePicture;
    private static string? _photoFor;   // whose photo is in hand, so nothing loads twice
    private static int _photoLoading;

    /// <summary>The photo the website set, falling back to the one Google shares on sign-in.</summary>
    public static async Task LoadPhotoAsync()
    {
        var uid = Uid;
        // The exchange lets only one load run at a time; a second call while one is in flight
        // returns at once instead of waiting. _photoFor stops a repeat load for an account whose
        // photo is already in hand.
        if (uid is null || !HasSession || _photoFor == uid || Interlocked.Exchange(ref _photoLoading, 1) == 1)
            return;

        try
        {
            string? photo = null;
            try
            {
                var (resp, body) = await ApiAsync(HttpMethod.Get, "/v1/account", null);
                using (resp)
                    if (resp.IsSuccessStatusCode && body["photo"]?.GetValue<string>() is { } p
                        && p.StartsWith("data:image/", StringComparison.Ordinal) && p.Length < 2_000_000)
                        photo = p;
            }
            catch (AccountException)
            {
                return; // Nothing comes down with this sign-in; the next will try again.
            }

            // Google's picture is tried only when the server gave no usable photo.
            photo ??= await GooglePictureAsync(_googlePicture);

            // Uid is read again after the awaits, because a switch or sign-out during the fetch
            // must not stamp this photo onto another account.
            if (Uid != uid) return; // Signed out or switched while we were fetching.
            _photoFor = uid;
            Photo = photo;
            // The remembered entry is refreshed too, so the photo is offered again after this
            // account signs out.
            Remember(Uid!, Email!, Name, Photo);
            Save();
            PhotoChanged?.Invoke();
        }
        finally
        {
            // Released in finally, so a failure anywhere above still lets a later call load again.
            Interlocked.Exchange(ref _photoLoading, 0);
        }
    }

    /// <summary>Google's copy, only from Google and only as an image: it's remote content the program renders, nothing more.</summary>
    private static async Task<string?> GooglePictureAsync(string? url)
    {
        // Only https URLs on a googleusercontent.com host are fetched; every other URL gives null
        // without any request.
        if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !uri.Host.EndsWith(".googleusercontent.com", StringComparison.OrdinalIgnoreCase))
            return null;

        try
        {
            // Reading headers first lets the type and a declared length be refused before the body
            // is downloaded.
            using var resp = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
            var type = resp.Content.Headers.ContentType?.MediaType;
            if (!resp.IsSuccessStatusCode
                || type is not ("image/jpeg" or "image/png" or "image/webp" or "image/gif")
                || resp.Content.Headers.ContentLength is > 512 * 1024)
                return null;

            var bytes = await resp.Content.ReadAsByteArrayAsync();
            // The length is checked again after reading, because a response may declare no length
            // or the wrong one.
            return bytes.Length > 512 * 1024 ? null : $"data:{type};base64,{Convert.ToBase64String(bytes)}";
        }
        catch
        {
            return null;
        }
    }

    public static bool HasSession => !string.IsNullOrEmpty(_refreshToken);

    /// <summary>One signed-in account as saved on this machine.</summary>
    private sealed class Stored
    {
        public string? Uid { get; set; }
        public string? Email { get; set; }
        public string? Name { get; set; }
        public bool EmailVerified { get; set; }
        public string? RefreshToken { get; set; }
        public string? License { get; set; }
        public DateTime LastSeenUtc { get; set; }
        public bool LegacyMigrated { get; set; }
        public string? Photo { get; set; }
    }

    private sealed class StoredFile
    {
        public Stored? Current { get; set; }
        public List<Stored> Others { get; set; } = [];
        public List<Remembered> Known { get; set; } = [];
    }

    /// <summary>An account that signed in here before, offered again at the next sign-in.</summary>
    public sealed class Remembered
    {
        public string Uid { get; set; } = "";
        public string Email { get; set; } = "";
        public string? Name { get; set; }
        public string? Photo { get; set; }
    }

    /// <summary>
    /// Accounts that signed in here before and aren't signed in now, most recent first.
    /// </summary>
    public static IReadOnlyList<Remembered> RememberedAccounts
    {
        get
        {
            var signedIn = Accounts.Select(a => a.Uid).ToHashSet();
            // The order of _known is kept, so the most recently remembered account comes first.
            return _known.Where(k => !signedIn.Contains(k.Uid)).ToList();
        }
    }

    private static List<Remembered> _known = [];

    private static void Remember(string uid, string email, string? name, string? photo)
    {
        if (string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(email))
            return;

        // An account already on the list is removed before it is put at the front, so each uid
        // appears only once.
        _known.RemoveAll(k => k.Uid == uid);
        _known.Insert(0, new Remembered { Uid = uid, Email = email, Name = name, Photo = photo });
        // The list keeps at most 20 entries; the oldest are dropped.
        if (_known.Count > 20)
            _known.RemoveRange(20, _known.Count - 20);
    }

    /// <summary>Takes an account off the list of those that signed in here before.</summary>
    public static void Forget(string uid)
    {
        if (_known.RemoveAll(k => k.Uid == uid) > 0)
            Save();
    }

    public sealed record SignedInAccount(string Uid, string Email, string? Name, string? Photo, bool Current);

    /// <summary>Every account signed in on this machine, the current one first.</summary>
    public static IReadOnlyList<SignedInAccount> Accounts
    {
        get
        {
            List<SignedInAccount> list = [];
            if (HasSession && Uid is not null)
                list.Add(new SignedInAccount(Uid, Email ?? "", Name, Photo, true));
            // The current uid is skipped, so an entry left over for it in _others is never listed
            // twice.
            foreach (var o in _others)
                if (o.Uid is not null && o.Uid != Uid)
                    list.Add(new SignedInAccount(o.Uid, o.Email ?? "", o.Name, o.Photo, false));
            return list;
        }
    }

    public static bool HasOtherAccounts => _others.Count > 0;

    public static void Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            // Unprotect only succeeds for the same Windows user with the same entropy; any failure
            // falls through to the catch and leaves the program signed out.
            var json = JsonNode.Parse(ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy,
                DataProtectionScope.CurrentUser))!;

            // Files from before several accounts could be kept here held only the current one.
            var file = json["Current"] is null && json["Others"] is null
                ? new StoredFile { Current = json.Deserialize<Stored>() }
                : json.Deserialize<StoredFile>() ?? new StoredFile();

            // Entries without a refresh token or a uid are dropped, because they cannot be
            // switched to.
            _others = file.Others.Where(o => !string.IsNullOrEmpty(o.RefreshToken) && o.Uid is not null).ToList();
            _known = file.Known.Where(k => !string.IsNullOrEmpty(k.Uid) && !string.IsNullOrEmpty(k.Email)).ToList();

            if (file.Current is { } s)
                Take(s);
        }
        catch
        {
            // Unreadable means signed out, not a crash.
        }
    }

    private static Stored Snapshot() => new()
    {
        Uid = Uid, Email = Email, Name = Name, EmailVerified = EmailVerified,
        RefreshToken = _refreshToken, License = License?.Raw,
        LastSeenUtc = LastSeenUtc, LegacyMigrated = _legacyMigrated, Photo = Photo
    };

    private static void Take(Stored s)
    {
        Uid = s.Uid;
        Email = s.Email;
        Name = s.Name;
        EmailVerified = s.EmailVerified;
        _refreshToken = s.RefreshToken;
        LastSeenUtc = s.LastSeenUtc;
        _legacyMigrated = s.LegacyMigrated;
        // The licence is read against this uid and this device, so a licence token belonging to
        // another account or computer does not load.
        License = LicenseToken.Read(s.License, Uid, DeviceKey.Id);

        // The ID token is fetched again on the next request.
        _idToken = null;
        _idTokenExpiresUtc = default;
        _googlePicture = null;
        Photo = s.Photo;
        _photoFor = null;
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(AppSettings.Dir);
            // With nothing left to keep, the file is deleted rather than written empty.
            if (!HasSession && _others.Count == 0 && _known.Count == 0)
            {
                File.Delete(FilePath);
                return;
            }

            var json = JsonSerializer.SerializeToUtf8Bytes(new StoredFile
            {
                Current = HasSession ? Snapshot() : null, Others = _others, Known = _known
            });
            File.WriteAllBytes(FilePath, ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser));
        }
        catch
        {
            // Not being able to remember the session isn't an error.
        }
    }

    /// <summary>Takes one of the accounts already signed in here, keeping the current account signed in too.</summary>
    public static bool SwitchTo(string uid)
    {
        if (uid == Uid)
            return true;

        var target = _others.FindIndex(o => o.Uid == uid);
        if (target < 0)
            return false;

        var switching = _others[target];
        _others.RemoveAt(target);

        // The account being left is kept first among the others, ready to switch back to, but only
        // if it still has a session.
        if (HasSession)
            _others.Insert(0, Snapshot());

        // Take replaces every field of the current account, so the snapshot above has to be taken
        // before it.
        Take(switching);
        Save();
        PhotoChanged?.Invoke();
        return true;
    }

    /// <summary>Signs out of the current account only; the others stay signed in on this machine.</summary>
    public static void SignOut()
    {
        var token = _refreshToken;
        if (token is not null)
            CognitoAsync("RevokeToken", new { ClientId = CloudConfig.ClientId, Token = token }).ContinueWith(_ => { }); // Fire-and-forget.

        // Remembered so it can be offered at the next sign-in.
        Remember(Uid!, Email!, Name, Photo);

        _refreshToken = null;
        _idToken = null;
        Email = null;
        Uid = null;
        EmailVerified = false;
        Name = null;
        _photoFor = null;
        Photo = null;
        _googlePicture = null;
        License = null;
        Save();
        PhotoChanged?.Invoke();

        // The session file of earlier versions goes too.
        try { File.Delete(Path.Combine(AppSettings.Dir, "cont.dat")); } catch { }
    }

    public static async Task SignInWithBrowserAsync(bool signUp, CancellationToken ct, bool add = false,
        string? hint = null)
    {
        var t = await BrowserSignIn.SignInAsync(signUp, ct, add, hint);

        TakeTokens(t.IdToken, t.RefreshToken, t.ExpiresIn);
    }

    private static void TakeTokens(string idToken, string? refreshToken, int expiresIn)
    {
        // The null check is needed because IdTokenAsync passes a possibly missing IdToken through
        // with the null-forgiving operator.
        if (idToken is null)
            throw new AccountException(L.T("Sign-in failed. Try again."), offline: false, signedOut: false);

        var claims = Claims(idToken);
        var uid = claims?["sub"]?.GetValue<string>();

        // A different account: the current one moves to the others, and nothing of its licence carries over.
        if (uid != Uid)
        {
            // The account being left is kept among the others with its own licence, replacing any
            // older entry for it.
            if (HasSession && Uid is not null)
            {
                _others.RemoveAll(o => o.Uid == Uid);
                _others.Insert(0, Snapshot());
            }

            // The incoming account is taken out of the others so that it is never both current and
            // other.
            _others.RemoveAll(o => o.Uid == uid);
            License = null;
            var known = _known.Find(k => k.Uid == uid);
            Photo = known?.Photo;
            _photoFor = null;
            Name = known?.Name;
            _googlePicture = null;

            // Per account: the first ever sign-in on this machine brings an older install's binding along.
            _legacyMigrated = false;
        }

        Uid = uid;
        Email = claims?["email"]?.GetValue<string>() ?? Email;
        // The name from the token replaces any earlier one; a name that is missing, not a string
        // or blank clears it.
        Name = claims?["name"] is { } nameNode && nameNode.GetValueKind() == JsonValueKind.String
            && nameNode.GetValue<string>().Trim() is { Length: > 0 } n ? n : null;
        if (claims?["picture"] is { } pNode && pNode.GetValueKind() == JsonValueKind.String)
            _googlePicture = pNode.GetValue<string>();
        EmailVerified = claims?["email_verified"] is { } v && (v.GetValueKind() == JsonValueKind.True
                        || v.ToString() == "true");
        _idToken = idToken;
        // A refresh answer may carry no new refresh token; the one in hand is kept then.
        _refreshToken = refreshToken ?? _refreshToken;
        // Sixty seconds are taken off the lifetime so the token is renewed before it runs out; for
        // example, 3600 seconds gives 59 minutes.
        _idTokenExpiresUtc = DateTime.UtcNow.AddSeconds(expiresIn - 60);

        Save();
    }

    private static JsonNode? Claims(string token)
    {
        try
        {
            // The payload is base64url, so '-' and '_' become '+' and '/' before decoding.
            var seg = token.Split('.')[1].Replace('-', '+').Replace('_', '/');
            // Padding brings the length up to a multiple of four; for example, a length of 10 gets
            // two '='. A token with fewer than two parts throws and gives null.
            seg = seg.PadRight(seg.Length + (4 - seg.Length % 4) % 4, '=');
            return JsonNode.Parse(Convert.FromBase64String(seg));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The current ID token, refreshed when it's close to expiry.</summary>
    public static Task<string> TokenAsync() => IdTokenAsync();

    private static async Task<string> IdTokenAsync(bool force = false)
    {
        // force skips the cached token, so a token the API refused is never sent again.
        if (!force && _idToken is not null && DateTime.UtcNow < _idTokenExpiresUtc)
            return _idToken;

        if (_refreshToken is null)
            throw new AccountException(L.T("Your session has expired. Sign in again."), offline: false, signedOut: false);

        JsonNode result;
        try
        {
            result = await CognitoAsync("InitiateAuth", new
            {
                AuthFlow = "REFRESH_TOKEN_AUTH",
                ClientId = CloudConfig.ClientId,
                AuthParameters = new Dictionary<string, string> { ["REFRESH_TOKEN"] = _refreshToken }
            });
        }
        catch (AccountException e) when (e.Code is "NotAuthorizedException" or "UserNotFoundException")
        {
            // The refresh token is what Cognito no longer honours (revoked, or for an account that's gone).
            SignOut();
            throw new AccountException(L.T("Your session has expired. Sign in again."), offline: false, signedOut: true);
        }
        catch (AccountException e) when (!e.Offline)
        {
            // Cognito errors other than the ones above surface as no connection, so the caller can
            // fall back to the offline licence.
            throw Offline(); // Any other refusal is handled as no connection.
        }

        var auth = result["AuthenticationResult"];
        TakeTokens(auth?["IdToken"]?.GetValue<string>()!,
            auth?["RefreshToken"]?.GetValue<string>(),
            auth?["ExpiresIn"]?.GetValue<int>() ?? 3600);

        // TakeTokens has just set _idToken, or thrown if there was no ID token.
        return _idToken!;
    }

    /// <summary>
    /// Fetches a fresh licence for this computer, signed with its device key.
    /// Retried once after the server reports clock skew.
    /// </summary>
    public static async Task RefreshLicenseAsync(bool retried = false)
    {
        var device = DeviceKey.Id;
        var nonce = Base64Url.Encode(RandomNumberGenerator.GetBytes(16));
        // The time is the server's estimated time, not this computer's clock, so a skewed clock
        // does not fail the proof.
        var time = ServerTimeMs;

        // The device's own key proves the request comes from this computer.
        var proof = await DeviceKey.SignAsync($"signpdf-licence|{Uid}|{device}|{nonce}|{time}");

        var (resp, body) = await ApiAsync(HttpMethod.Post, "/v1/license",
            new { device, nonce, time, proof, version = UpdateService.Current });
        using (resp)
        {
            var error = body["error"]?.GetValue<string>() ?? "";
            // After a skew error only one retry happens, with the offset taken from the server; a
            // second skew error falls through and fails.
            if (error == "clock_skew" && !retried)
            {
                FollowServerClock(body);
                await RefreshLicenseAsync(retried: true);
                return;
            }

            if (error == "update_required") throw TooOld();

            if (!resp.IsSuccessStatusCode)
                throw new AccountException(L.T("The license couldn't be verified. Try again."), offline: false, signedOut: false);

            var license = LicenseToken.Read(body["token"]?.GetValue<string>(), Uid, device);
            // The nonce has to match the one just sent, so an older licence replayed to the
            // computer is refused.
            if (license is null || license.Nonce != nonce)
                throw new AccountException(L.T("The server's response couldn't be verified."), offline: true, signedOut: false);

            License = license;

            // The server's time becomes the reference for later requests and for the clock check.
            _serverOffset = license.Iat - DateTime.UtcNow;
            // LastSeenUtc is set from the server's time, which may move it backward; setting
            // _lastTick here restarts the tick floor from that point.
            LastSeenUtc = license.Iat;
            _lastTick = Environment.TickCount64;
            // A licence freshly issued by the server clears the set-back flag until the next
            // TouchClock.
            ClockTampered = false;

            Save();
        }
    }

    /// <summary>
    /// The server's time now, as estimated from the last answer, for signed requests.
    /// </summary>
    private static long ServerTimeMs => new DateTimeOffset(DateTime.UtcNow + _serverOffset).ToUnixTimeMilliseconds();

    /// <summary>
    /// A skew error carries the server's current time; renewal then runs against it.
    /// </summary>
    private static void FollowServerClock(JsonNode node)
    {
        if (node["serverTime"]?.GetValue<long>() is { } time)
            _serverOffset = DateTimeOffset.FromUnixTimeMilliseconds(time).UtcDateTime - DateTime.UtcNow;
    }

    private static AccountException TooOld() => new(
        L.T("This version of the program can no longer be used. Update the program to continue."),
        offline: false, signedOut: false) { Update = true };

    public static string RevokedMessage(LicenseToken license)
    {
        return license.DeviceStatus == "blocked" ? DeviceBlocked
            : license.Replaced ? DeviceReplaced
            : DeviceRemoved;
    }

    private static string DeviceBlocked =>
        L.T("This computer was blocked from the Sign PDF account. To unblock it, contact the account administrator.");

    private static string DeviceReplaced =>
        L.T("The account was signed in on another computer, and the session on this computer has ended. To continue here, sign in again.");

    private static string DeviceRemoved =>
        L.T("This computer was signed out of the Sign PDF account. Sign in again.");

    /// <summary>
    /// Registers this computer with the account, signed with its device key, taking over the id
    /// earlier versions gave it.
    /// </summary>
    public static async Task RegisterDeviceAsync(bool retried = false)
    {
        var device = DeviceKey.Id;
        var time = ServerTimeMs;
        var proof = await DeviceKey.SignAsync($"signpdf-device|{Uid}|{device}|{time}");

        var (resp, body) = await ApiAsync(HttpMethod.Post, "/v1/devices/register",
            new
            {
                device, name = Environment.MachineName, publicKey = DeviceKey.PublicKey,
                proof, time, superseded = _legacyMigrated ? null : LegacyDeviceId
            });
        using (resp)
        {
            if (resp.IsSuccessStatusCode)
            {
                // Saved straight away, so the legacy id is not superseded a second time after a
                // restart.
                _legacyMigrated = true;
                Save();
                return;
            }

            var error = body["error"]?.GetValue<string>() ?? "";
            if (error == "clock_skew" && !retried)
            {
                FollowServerClock(body);
                await RegisterDeviceAsync(retried: true);
                return;
            }

            if (error == "update_required") throw TooOld();

            if (error == "team_full")
                throw new AccountException(L.T("All {0} of the team's computers are in use. To free up a seat, contact the team administrator.", body["limit"]?.GetValue<int>() ?? 10),
                    offline: false, signedOut: false) { TeamFull = true };

            if (error is "device_signed_out" or "device_blocked")
            {
                var message = error == "device_blocked" ? DeviceBlocked
                    : body["reason"]?.GetValue<string>() == "replaced" ? DeviceReplaced : DeviceRemoved;
                // Sign-out comes before the throw, so the caller always sees the account already
                // signed out.
                SignOut();
                throw new AccountException(message, offline: false, signedOut: true);
            }

            throw new AccountException(L.T("The device couldn't be registered. Try again."), offline: false, signedOut: false);
        }
    }

    /// <summary>
    /// Frees this computer's seat on the account when signing out.
    /// Short and best-effort: an unreachable server can't make signing out wait.
    /// </summary>
    public static async Task ReleaseDeviceAsync()
    {
        if (!HasSession)
            return;

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            (await ApiAsync(HttpMethod.Post, "/v1/devices/change",
                new { device = DeviceKey.Id, action = "remove" }).WaitAsync(cts.Token)).Response.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>The id the program gave this computer before it had a key, superseded once at first sign-in.</summary>
    private static string LegacyDeviceId
    {
        get
        {
            var machine = Environment.MachineName;
            try
            {
                using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                // Falls back to the machine name when the registry key or value can't be read.
                machine = key?.GetValue("MachineGuid") as string ?? machine;
            }
            catch
            {
            }

            // Takes the first 32 hex characters, the first 16 bytes, of the hash.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("SignPDF|" + machine)))
                .ToLowerInvariant()[..32];
        }
    }

    internal static Task<(HttpResponseMessage Response, JsonNode Body)> CallAsync(HttpMethod method, string path,
        object? body = null) => ApiAsync(method, path, body);

    /// <summary>
    /// <see cref="CallAsync"/> with a multipart form: the fields, then each file under "files".
    /// The file streams are disposed here.
    /// </summary>
    internal static async Task<(HttpResponseMessage Response, JsonNode Body)> CallMultipartAsync(string method,
        string path, IEnumerable<(string Path, FileStream Stream)> files, IEnumerable<(string Name, string? Value)> fields,
        TimeSpan? timeout)
    {
        var parts = files.ToList();
        var values = fields.ToList();
        var first = true;
        HttpContent Form()
        {
            var form = new MultipartFormDataContent();
            foreach (var (name, value) in values)
                if (value is not null) form.Add(new StringContent(value), name);
            // A second attempt (after a refused token) reads each file again: the first request
            // disposed its streams.
            foreach (var (file, stream) in parts)
                form.Add(new StreamContent(first ? stream : File.OpenRead(file)), "files", Path.GetFileName(file));
            first = false;
            return form;
        }

        try
        {
            return await ApiAsync(new HttpMethod(method), path, null, form: Form, timeout: timeout);
        }
        finally
        {
            foreach (var (_, stream) in parts) stream.Dispose();
        }
    }

    // Multipart calls carry their own time limit, longer than Http's.
    private static readonly HttpClient LongHttp = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

    private static async Task<(HttpResponseMessage Response, JsonNode Body)> ApiAsync(
        HttpMethod method, string path, object? body, bool retried = false, Func<HttpContent>? form = null,
        TimeSpan? timeout = null)
    {
        // On the retry, retried forces a new ID token, because the server has just refused the one
        // in hand.
        var token = await IdTokenAsync(retried);
        using var req = new HttpRequestMessage(method, CloudConfig.ApiBase + path);
        if (body is not null)
            req.Content = JsonContent.Create(body);
        else if (form is not null)
            req.Content = form();
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        HttpResponseMessage resp;
        try
        {
            using var limit = new CancellationTokenSource(timeout ?? Http.Timeout);
            resp = timeout is null ? await Http.SendAsync(req) : await LongHttp.SendAsync(req, limit.Token);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw Offline();
        }

        // A timeout, throttling or any 5xx counts as no connection, so the caller can carry on
        // with the offline licence.
        if (resp.StatusCode is System.Net.HttpStatusCode.RequestTimeout or (System.Net.HttpStatusCode)429
            || (int)resp.StatusCode >= 500)
        {
            resp.Dispose();
            throw Offline();
        }

        // An empty object stands in for a missing or unreadable body, so the error lookups below
        // never meet null.
        JsonNode node = new JsonObject();
        try
        {
            node = JsonNode.Parse(await resp.Content.ReadAsStringAsync()) ?? node;
        }
        catch
        {
            // A response that isn't JSON is handled like any other error below.
        }

        var error = node["error"]?.GetValue<string>() ?? "";
        // Only one retry happens with a new token; a second refusal goes back to the caller.
        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized && error == "unauthenticated" && !retried)
        {
            resp.Dispose();
            return await ApiAsync(method, path, body, retried: true, form, timeout);
        }

        if (error == "account_disabled")
        {
            resp.Dispose();
            SignOut();
            throw new AccountException(L.T("This account has been disabled. Contact support."), offline: false, signedOut: true);
        }

        // Every path that throws or retries has already disposed the response; only a returned one
        // is left open.
        return (resp, node); // The caller disposes it.
    }

    // Identity tokens; only the refresh token is kept between runs.
    private static string? _idToken;
    private static string? _refreshToken;
    private static DateTime _idTokenExpiresUtc;
    private static List<Stored> _others = [];

    // Calls the Cognito identity provider.
    private static async Task<JsonNode> CognitoAsync(string action, object body)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, CloudConfig.CognitoEndpoint)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8)
        };
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-amz-json-1.1");
        req.Headers.Add("X-Amz-Target", "AWSCognitoIdentityProviderService." + action);

        HttpResponseMessage resp;
        try
        {
            resp = await Http.SendAsync(req);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw Offline();
        }

        using (resp)
        {
            JsonNode node = new JsonObject();
            try
            {
                node = JsonNode.Parse(await resp.Content.ReadAsStringAsync()) ?? node;
            }
            catch
            {
                // Not JSON at all: show it as a plain Cognito error below.
            }

            if (resp.IsSuccessStatusCode)
                return node;

            // A 5xx from Cognito counts as no connection; 4xx errors are passed on with their
            // type.
            if ((int)resp.StatusCode >= 500)
                throw Offline();

            // __type may carry a prefix ending in '#'; only the part after the last '#' is kept,
            // and it becomes Code.
            var type = (node["__type"]?.GetValue<string>() ?? "").Split('#').Last();
            var message = node["message"]?.GetValue<string>() ?? "";
            throw new AccountException(Translate(type, message), offline: false, signedOut: false) { Code = type };
        }
    }

    private static AccountException Offline() =>
        new(L.T("There's no internet connection. Check your connection and try again."),
            offline: true, signedOut: false);

    /// <summary>Turns a Cognito error into something a person can do something about.</summary>
    private static string Translate(string type, string message) => type switch
    {
        "NotAuthorizedException" when message.Contains("attempts exceeded", StringComparison.OrdinalIgnoreCase)
            => L.T("Too many attempts. Wait a few minutes and try again."),
        "NotAuthorizedException" when message.Contains("disabled", StringComparison.OrdinalIgnoreCase)
            => L.T("This account has been disabled. Contact support."),

        // A wrong password and a missing account get the same answer.
        "NotAuthorizedException" or "UserNotFoundException"
            => L.T("The email address or password is incorrect."),
        "UserNotConfirmedException"
            => L.T("First confirm your email address with the code you received when you created your account on paperseal.example."),
        "PasswordResetRequiredException"
            => L.T("You need to choose a new password: use \"Forgot your password?\" on paperseal.example."),
        "InvalidParameterException"
            => L.T("The email address isn't valid."),
        "LimitExceededException" or "TooManyRequestsException"
            => L.T("Too many attempts. Wait a few minutes and try again."),

        _ => L.T("Something went wrong. Try again.") + (type.Length > 0 ? $" ({type})" : "")
    };
}
