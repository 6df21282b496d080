using System.Text.Json;

namespace SignPDF;

/// <summary>Persistent application settings (JSON file in AppData).</summary>
public sealed class AppSettings
{
    public const int MaxRecent = 10;

    /// <summary>Stamp slots, each with its position, size, and fonts.</summary>
    public List<StampSlot> Slots { get; set; } = [];

    /// <summary>Legacy shared design (migrated to the first slot).</summary>
    public StampDesign Design { get; set; } = new();
    public TextLayer Inner { get; set; } = new() { Y = 0.42f, SizeRel = 0.075f };
    public TextLayer Date { get; set; } = new() { Y = 0.6f, SizeRel = 0.09f };
    public string DateFormat { get; set; } = "dd.MM.yyyy";

    /// <summary>Legacy shared position and size (migrated to the first slot).</summary>
    public HPosition Position { get; set; } = HPosition.Right;
    public float StampWidthMm { get; set; } = 40;
    public int MinScalePercent { get; set; } = 45;
    public bool OneStampPerPage { get; set; }
    public float CustomPosX { get; set; } = 0.78f;
    public float CustomPosY { get; set; } = 0.88f;

    /// <summary>True once the slot migration has run, so it doesn't override later changes.</summary>
    public bool SlotOptionsMigrated { get; set; }

    // Signing options
    public PageMode Pages { get; set; } = PageMode.AllPages;
    public string CustomPages { get; set; } = "1";
    public int CloudCacheDays { get; set; } = 30;
    public bool SameFolder { get; set; } = true;
    public string OutputFolder { get; set; } = "";
    public string Suffix { get; set; } = "_signed";

    // Interface
    public string Language { get; set; } = "en";

    /// <summary>Window Position and size (left, top, width, height); maximized if Maximized.</summary>
    public int[]? WindowBounds { get; set; }
    public bool WindowMaximized { get; set; } = true;
    public List<string> RecentFiles { get; set; } = [];

    /// <summary>Optimize: compression preset chosen for each output folder (Output folder → name).</summary>
    public Dictionary<string, string> OptimizePresets { get; set; } = new();

    /// <summary>Last one used in Optimize, remembered between sessions.</summary>
    public string? OptimizeLast { get; set; }

    /// <summary>Scanning: remembered scanner profiles (custom ones).</summary>
    public List<ScanProfile> ScanProfiles { get; set; } = [];

    /// <summary>Scanning: the profile selected the last time.</summary>
    public string? ScanProfileDefault { get; set; }

    /// <summary>Scanning: OCR settings.</summary>
    public ScanOcrSettings ScanOcr { get; set; } = new();

    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Sign PDF");

    private static string FilePath => Path.Combine(Dir, "setari.json");

    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };

    /// <summary>Adds a file to the top of the recent files list.</summary>
    public void AddRecent(string path)
    {
        // The purge runs before the check, so old cache entries disappear even when the new path
        // is itself a cache file.
        RecentFiles.RemoveAll(p => p.StartsWith(CloudStorage.CacheDir, StringComparison.OrdinalIgnoreCase));
        if (path.StartsWith(CloudStorage.CacheDir, StringComparison.OrdinalIgnoreCase)) return; // temp, not a real file

        // Case-insensitive dedup moves a path already in the list to the top instead of adding it
        // twice.
        RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        RecentFiles.Insert(0, path);
        // Keeps at most MaxRecent entries, dropping the oldest from the end.
        if (RecentFiles.Count > MaxRecent) RecentFiles.RemoveRange(MaxRecent, RecentFiles.Count - MaxRecent);
    }

    /// <summary>
    /// Deep copy through JSON: changes to the copy, slots included, never touch the original settings.
    /// </summary>
    public AppSettings Clone() => JsonSerializer.Deserialize<AppSettings>(
        JsonSerializer.Serialize(this, Opts), Opts)!;

    public static AppSettings Load()
    {
        // A missing file, unreadable JSON or a literal null all end up as defaults, with no error
        // shown.
        AppSettings s = new();
        try
        {
            if (File.Exists(FilePath))
                s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Opts) ?? new();
        }
        catch
        {
            // corrupted settings: defaults
        }
        // Must run after loading, because legacy files have no slots and need the shared options
        // copied in.
        s.EnsureSlots();

        // Temp files don't survive a restart
        s.RecentFiles.RemoveAll(p => p.StartsWith(CloudStorage.CacheDir, StringComparison.OrdinalIgnoreCase));
        return s;
    }

    /// <summary>Ensures there's at least one slot, and migrates the shared options to them the first time.</summary>
    public void EnsureSlots()
    {
        // The new slot takes the same Design instance, not a copy.
        if (Slots.Count == 0)
            Slots.Add(new StampSlot
            {
                Design = Design, InnerText = Inner.Text, WidthMm = StampWidthMm,
                CustomPosX = CustomPosX, CustomPosY = CustomPosY
            });

        // The migration also runs when slots were already loaded; the flag makes it run only once.
        if (!SlotOptionsMigrated)
        {
            foreach (var s in Slots)
            {
                // Every slot gets the shared values. This overwrites per-slot values loaded from
                // the file the first time only.
                s.Position = Position;
                s.MinScalePercent = MinScalePercent;
                s.Alone = OneStampPerPage;
                s.DateFormat = DateFormat;
            }
            // Cleared once copied into the slots, so the shared flag no longer affects anything by
            // itself.
            OneStampPerPage = false;
            SlotOptionsMigrated = true;
        }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // A failed write is silently ignored, so settings changed since the last save are
            // lost.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Opts));
        }
        catch { /* don't break the application if we can't save */ }
    }
}
