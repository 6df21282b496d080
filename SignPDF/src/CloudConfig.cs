/*
 * Holds the cloud endpoints, client identifiers and public keys the app uses. Region, client id,
 * keys and protocol are fixed constants. Each service address either keeps its built-in default
 * or, when the server variable is set, derives from that single base.
 */
namespace SignPDF;

internal static class CloudConfig
{
    // SIGNPDF_SERVER (say http://127.0.0.1:8765) points every service address at one server, the
    // stand-in of stubs/Server; unset, the vendor's addresses stay.
    private static readonly string? Server =
        Environment.GetEnvironmentVariable("SIGNPDF_SERVER")?.TrimEnd('/') is { Length: > 0 } s ? s : null;

    public const string Region = "eu-central-1";
    public const string ClientId = "YOUR_COGNITO_CLIENT_ID";
    /// <summary>
    /// Server has its trailing slashes trimmed, so exactly one slash is appended here.
    /// </summary>
    public static readonly string CognitoEndpoint = Server is null ? "https://cognito-idp.eu-central-1.amazonaws.com/" : Server + "/";
    public static readonly string AuthDomain = Server ?? "https://auth.vendor.example";
    public static readonly string ApiBase = Server ?? "https://api.vendor.example";
    public static readonly string LiveUrl = Server is null ? "wss://live.vendor.example/prod" : "ws" + Server.Substring(4) + "/live";
    public const string LicensePublicKey = "MFkwEwSXSaJXyh7YTIBMMqCMby0GLOzTFxBApbVdkcJ6UO/YL0MaWhpKuj7MM08SscTFBK13xnhuBG6eBdlWyXxTl3rjU8gDsEBpYYFOxwH9Li+7n5sCSrqvnB==";
    public const string UpdatePublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE/UgSYc1ldIRaEJyXjRUsJ3TaIzW7Im08seI7s5IuQ+G+5Voj1Yg9RUqetSY16M4nSmeW49tcL82DgOpOnpuFXA==";
    public const string Protocol = "signpdf";
    public static readonly string Website = Server ?? "https://www.vendor.example";
    public static readonly string DownloadBase = Server ?? "https://download.vendor.example";
}
