namespace SignPDF;

internal static class CloudConfig
{
    public const string Region = "eu-central-1";
    public const string ClientId = "YOUR_COGNITO_CLIENT_ID";
    public const string CognitoEndpoint = "https://cognito-idp.eu-central-1.amazonaws.com/";
    public const string AuthDomain = "https://auth.vendor.example";
    public const string ApiBase = "https://api.vendor.example";
    public const string LiveUrl = "wss://live.vendor.example/prod";
    /// <summary>
    /// Both keys are base64 SubjectPublicKeyInfo blobs used to verify signatures.
    /// </summary>
    public const string LicensePublicKey = "MFkwEwAJUlDQgk0BAZCREvOUjq7UKLkNUwZTgfWwskN7TZ/OH2FcEtvTrq4XD29BjbLGXH86untdLM6fYkaPoKaIe1gkC4hRqXNkVCQIyuK0Gh+6c8aLBdocaY==";
    public const string UpdatePublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE/UgSYc1ldIRaEJyXjRUsJ3TaIzW7Im08seI7s5IuQ+G+5Voj1Yg9RUqetSY16M4nSmeW49tcL82DgOpOnpuFXA==";
    /// <summary>
    /// The URL scheme name this app registers for callbacks.
    /// </summary>
    public const string Protocol = "signpdf";
    public const string Website = "https://www.vendor.example";
    public const string DownloadBase = "https://download.vendor.example";
}
