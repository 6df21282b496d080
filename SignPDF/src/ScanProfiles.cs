/*
 * Plain settings objects for a stamp slot's page rule, a scanner setup (device, page size,
 * resolution, colour, brightness, blank-page and JPEG options) and the scanner device itself. They
 * hold no logic; every behaviour comes from the property defaults.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using WinDrawing = System.Drawing;
using WinForms = System.Windows.Forms;

namespace SignPDF;

/// <summary>How one stamp slot must be placed (its page rule).</summary>
public sealed class PlacementRule
{
    public RuleKind Kind { get; set; }
    public string Text { get; set; } = "";
    public string LogoPath { get; set; } = "";
    public string Pages { get; set; } = "";
}

/// <summary>One scanning setup with everything the scanner remembers.</summary>
public sealed class ScanProfile
{
    public string Name { get; set; } = "New profile";
    /// <summary>
    /// No initializer, so Device stays null until a device is assigned.
    /// </summary>
    public ScanDeviceInfo Device { get; set; }
    public string PaperSource { get; set; } = "flatbed";
    public string PageSize { get; set; } = "A4";
    /// <summary>
    /// The defaults of 210 by 297 mm match the default PageSize "A4"; changing one default without
    /// the others leaves a new profile inconsistent.
    /// </summary>
    public double PageWidthMm { get; set; } = 210;
    public double PageHeightMm { get; set; } = 297;
    public int Dpi { get; set; } = 300;
    public string BitDepth { get; set; } = "color";
    public string Align { get; set; } = "right";
    public int Scale { get; set; } = 1;
    public int Brightness { get; set; }
    public int Contrast { get; set; }
    public int BlankThreshold { get; set; } = 70;
    public int JpegQuality { get; set; } = 85;
    public bool NativeUi { get; set; }
    public bool ExcludeBlank { get; set; }
}

/// <summary>A scanner device.</summary>
public sealed class ScanDeviceInfo
{
    public string Driver { get; set; } = "wia";
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Unlike IconUri, this is declared without ? yet has no initializer, so it is null until set.
    /// </summary>
    public string ConnectionUri { get; set; }
    public string? IconUri { get; set; }
}
