namespace SignPDF;

// Options for text recognition on scanned pages; off by default.
public sealed class ScanOcrSettings
{
    public bool Enabled { get; set; }
    /// <summary>
    /// Language codes joined with '+' select several recognition languages at once.
    /// </summary>
    public string Language { get; set; } = "ron+eng";
    public string Mode { get; set; } = "fast";
    public bool Preprocess { get; set; } = true;
}
