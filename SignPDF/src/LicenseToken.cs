using System.Text;
using System.Text.Json.Nodes;

namespace SignPDF;

/// <summary>
/// The licence the server issues to one account on one computer: a compact JWS
/// (header.payload.signature, base64url) signed with the vendor's key, <see cref="CloudConfig.LicensePublicKey"/>.
/// Times are Unix seconds.
/// </summary>
internal sealed class LicenseToken
{
    public string Raw { get; private init; } = "";
    public string Plan { get; private init; } = "";
    public bool Active { get; private init; }
    public DateTime Starts { get; private init; }
    public DateTime Expires { get; private init; }
    public DateTime PeriodEnd { get; private init; }
    public DateTime Iat { get; private init; }
    public DateTime OfflineUntil { get; private init; }
    public string DeviceStatus { get; private init; } = "";
    public bool Replaced { get; private init; }
    public string MinVersion { get; private init; } = "";
    public string Nonce { get; private init; } = "";

    /// <summary>
    /// The licence in <paramref name="raw"/>, or null when it is missing, isn't signed by the
    /// vendor's key, or was issued to another account or another computer.
    /// </summary>
    public static LicenseToken? Read(string? raw, string? uid, string? deviceId)
    {
        if (string.IsNullOrEmpty(raw) || string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(deviceId))
            return null;
        try
        {
            var parts = raw!.Split('.');
            if (parts.Length != 3
                || !Base64Url.Verify(CloudConfig.LicensePublicKey, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), parts[2]))
                return null;

            var c = JsonNode.Parse(Base64Url.Decode(parts[1]))!;
            if (c["sub"]?.GetValue<string>() != uid || c["device"]?.GetValue<string>() != deviceId)
                return null;

            DateTime Time(string name) =>
                c[name] is { } n ? DateTimeOffset.FromUnixTimeSeconds(n.GetValue<long>()).UtcDateTime : default;

            return new LicenseToken
            {
                Raw = raw,
                Plan = c["plan"]?.GetValue<string>() ?? "",
                Active = c["active"]?.GetValue<bool>() ?? false,
                Starts = Time("starts"),
                Expires = Time("expires"),
                PeriodEnd = Time("periodEnd"),
                Iat = Time("iat"),
                OfflineUntil = Time("offlineUntil"),
                DeviceStatus = c["deviceStatus"]?.GetValue<string>() ?? "",
                Replaced = c["replaced"]?.GetValue<bool>() ?? false,
                MinVersion = c["minVersion"]?.GetValue<string>() ?? "",
                Nonce = c["nonce"]?.GetValue<string>() ?? "",
            };
        }
        catch
        {
            return null;
        }
    }
}
