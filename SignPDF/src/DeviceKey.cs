using System.Security.Cryptography;
using System.Text;

namespace SignPDF;

/// <summary>
/// This computer's own key pair, made once and kept (protected for this user) in the settings
/// folder. The server knows the computer by the public key; signed proofs show a request comes
/// from it. RSA-2048 with SHA-256, since ECDSA isn't there under Mono.
/// </summary>
internal static class DeviceKey
{
    private static readonly object Gate = new();
    private static RSA? _key;
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SignPDF.DeviceKey.v1");

    private static string FilePath => Path.Combine(AppSettings.Dir, "device.key");

    /// <summary>The computer's id: the first 16 bytes of the public key's SHA-256, in hex.</summary>
    public static string Id =>
        Convert.ToHexString(SHA256.HashData(Spki())).ToLowerInvariant()[..32];

    /// <summary>The public key as a base64 SubjectPublicKeyInfo.</summary>
    public static string PublicKey => Convert.ToBase64String(Spki());

    /// <summary>The message's signature (RSASSA-PKCS1-v1_5, SHA-256), base64url.</summary>
    public static Task<string> SignAsync(string message) =>
        Task.FromResult(Base64Url.Encode(Key().SignData(Encoding.UTF8.GetBytes(message), HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1)));

    private static RSA Key()
    {
        lock (Gate)
        {
            if (_key is not null) return _key;
            var rsa = RSA.Create();
            try
            {
                rsa.FromXmlString(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy,
                    DataProtectionScope.CurrentUser)));
            }
            catch
            {
                // No key yet, or one this user can't read: a new pair, kept for the next runs.
                rsa.Dispose();
                rsa = new RSACryptoServiceProvider(2048);
                Directory.CreateDirectory(AppSettings.Dir);
                File.WriteAllBytes(FilePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(rsa.ToXmlString(true)), Entropy,
                    DataProtectionScope.CurrentUser));
            }
            return _key = rsa;
        }
    }

    // SEQUENCE { SEQUENCE { rsaEncryption, NULL }, BIT STRING { SEQUENCE { INTEGER n, INTEGER e } } }
    private static byte[] Spki()
    {
        var p = Key().ExportParameters(false);
        var rsaKey = Der(0x30, [.. Der(0x02, Unsigned(p.Modulus!)), .. Der(0x02, Unsigned(p.Exponent!))]);
        byte[] algorithm = [0x30, 0x0D, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01, 0x05, 0x00];
        return Der(0x30, [.. algorithm, .. Der(0x03, [0x00, .. rsaKey])]);
    }

    // An INTEGER is signed: a leading 0 keeps a high first bit from reading as negative.
    private static byte[] Unsigned(byte[] b) => b[0] >= 0x80 ? [0x00, .. b] : b;

    private static byte[] Der(byte tag, byte[] content)
    {
        var n = content.Length;
        byte[] length = n < 0x80 ? [(byte)n] : n < 0x100 ? [0x81, (byte)n] : [0x82, (byte)(n >> 8), (byte)n];
        return [tag, .. length, .. content];
    }
}
