/*
 * Holds one set of optimizer settings as an immutable record, with the property initializers
 * forming the default profile. Standard returns exactly those defaults. Mobile overrides only the
 * image rules, the object and user-data discards and the cleanup, and keeps every other value.
 */
namespace SignPDF;

internal sealed record OptimizeOptions
{
    public string Version { get; init; } = "keep";
    public bool Images { get; init; } = true;
    public ImageRule Color { get; init; } = new("bicubic", 150, 225, "jpeg", "medium");
    public ImageRule Gray { get; init; } = new("bicubic", 150, 225, "jpeg", "medium");
    public MonoRule Mono { get; init; } = new("bicubic", 300, 450, "ccitt4", "lossless");
    public bool OnlyIfSmaller { get; init; } = true;
    public bool Fonts { get; init; } = true;
    /// <summary>
    /// Each instance gets its own empty list; init only blocks reassigning the property, so the
    /// list contents can still change.
    /// </summary>
    public List<string> Unembed { get; init; } = new();
    public bool SubsetAll { get; init; } = true;
    public bool Transparency { get; init; }
    public string TransparencyPreset { get; init; } = "high";
    public bool Discard { get; init; } = true;
    /// <summary>
    /// Only the fourth of these eleven flags is on by default; Mobile also turns on the third,
    /// fifth, ninth and tenth.
    /// </summary>
    public DiscardObjects Objects { get; init; } = new(
        false, false, false, true, false, false, false, false, false, false, false);
    public bool UserData { get; init; } = true;
    public DiscardUserData User { get; init; } = new(false, false, false, false, false, false, false);
    public bool Cleanup { get; init; } = true;
    public CleanUp Clean { get; init; } = new("full", true, true, true, true, false, true, false);
    /// <summary>
    /// A new instance is built on every access, so changes to one caller's Unembed list never reach
    /// another.
    /// </summary>
    public static OptimizeOptions Standard => new();
    public static OptimizeOptions Mobile => new()
    {
        Color = new ImageRule("bicubic", 100, 150, "jpeg", "low"),
        Gray = new ImageRule("bicubic", 100, 150, "jpeg", "low"),
        Mono = new MonoRule("bicubic", 200, 300, "ccitt4", "lossless"),
        Objects = new DiscardObjects(false, false, true, true, true, false, false, false, true, true, false),
        User = new DiscardUserData(false, false, false, false, false, true, false),
        Clean = new CleanUp("full", true, true, true, true, true, true, false)
    };
}
