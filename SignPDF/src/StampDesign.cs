/*
 * Data for stamp designs and stamp slots, with colours stored as ARGB integers and [JsonIgnore]
 * Color wrappers that convert on each get and set, so only the integers go through
 * System.Text.Json. Several review settings are nullable "Saved" values that fall back to another
 * setting until first assigned. StampSlot duplicates itself with a JSON round trip, so only
 * properties that serialize carry over to the copy.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SignPDF;

/// <summary>A free text layer placed on the stamp (relative position and size).</summary>
public sealed class TextLayer
{
    public string Text { get; set; } = "";
    /// <summary>
    /// X and Y are relative positions; at the 0.5 defaults the layer sits halfway along each axis,
    /// and SizeRel is likewise a fraction rather than points.
    /// </summary>
    public float X { get; set; } = 0.5f;
    public float Y { get; set; } = 0.5f;
    public float SizeRel { get; set; } = 0.08f;
    public string FontName { get; set; } = "Arial";
    public bool Bold { get; set; } = true;
    /// <summary>
    /// Kept as an int so the JSON holds a plain number; the Color property below is only a view
    /// over it.
    /// </summary>
    public int ColorArgb { get; set; } = Color.FromArgb(255, 35, 65, 165).ToArgb();

    [JsonIgnore]
    public Color Color
    {
        get => Color.FromArgb(ColorArgb);
        set => ColorArgb = value.ToArgb();
    }
}

/// <summary>Definition of one stamp element and what can be edited on it.</summary>
public sealed record ElementDef(string Name, string Title, ElCaps Caps, bool Bold = false)
{
    /// <summary>
    /// HasFlag is true only when every bit of ElCaps.Font is set in Caps.
    /// </summary>
    public bool IsText => Caps.HasFlag(ElCaps.Font);
}

/// <summary>Text style of one stamp element.</summary>
public sealed class ElementStyle
{
    public string Font { get; set; } = "";
    public int ColorArgb { get; set; } = Color.Black.ToArgb();
    public bool Bold { get; set; } = true;
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    public float SizePt { get; set; }
    public float PadLeft { get; set; }
    public float PadTop { get; set; }
    public float PadRight { get; set; }
    public float PadBottom { get; set; }
    public float Thickness { get; set; }

    [JsonIgnore]
    public Color Color
    {
        get => Color.FromArgb(ColorArgb);
        set => ColorArgb = value.ToArgb();
    }

    /// <summary>
    /// FontStyle.Regular is zero, so each false flag adds nothing; with the default Bold=true and
    /// nothing else set this yields FontStyle.Bold, and Bold plus Underline gives Bold|Underline.
    /// </summary>
    [JsonIgnore]
    public FontStyle Style =>
        (Bold ? FontStyle.Bold : FontStyle.Regular)
        | (Italic ? FontStyle.Italic : FontStyle.Regular)
        | (Underline ? FontStyle.Underline : FontStyle.Regular);
}

/// <summary>Stamp design: texts, font, ink, size, labels and signature settings.</summary>
public sealed class StampDesign
{
    public StampStyle Style { get; set; }
    public string Company { get; set; } = L.T("MY COMPANY LTD");
    public string Line2 { get; set; } = L.T("VAT ID: RO12345678");
    public string Line3 { get; set; } = L.T("BUCHAREST");
    /// <summary>
    /// Keyed by string and empty by default; entries appear only when something adds them.
    /// </summary>
    public Dictionary<string, StyleTexts> StyleTexts { get; set; } = new();
    public string FontName { get; set; } = "Arial";
    public int InkArgb { get; set; } = Color.FromArgb(255, 30, 60, 170).ToArgb();
    public float WidthMm { get; set; } = 40f;
    public float HeightMm { get; set; } = 40f;
    public bool DoubleBorder { get; set; } = true;
    public bool ShowDate { get; set; } = true;
    public bool Realistic { get; set; }
    public float Rotation { get; set; }
    public string SigName { get; set; } = L.T("First Last");
    public string SigCompany { get; set; } = L.T("Title, Company");
    public string WitnessLabel { get; set; } = "Witness";
    public string ReviewLabel { get; set; } = "Review";
    public string DateLabel { get; set; } = "Date:";
    public string SignatureLabel { get; set; } = "Signature:";
    public bool MarkWitness { get; set; } = true;
    /// <summary>
    /// Stays null until MarkReview is assigned, which lets MarkReview follow MarkWitness until
    /// then.
    /// </summary>
    public bool? MarkReviewSaved { get; set; }
    public int MarkStyle { get; set; }
    public int? MarkStyleReviewSaved { get; set; }
    public Dictionary<string, ElementStyle> Elements { get; set; } = new();
    public string DateFontName { get; set; } = "";
    public string SignaturePath { get; set; } = "";
    public string SignatureSourcePath { get; set; } = "";
    public bool SigExtract { get; set; } = true;
    public int SigSensitivity { get; set; } = 55;
    public SignatureColorMode SigColorMode { get; set; }
    public int SigInkArgb { get; set; } = Color.FromArgb(255, 25, 45, 160).ToArgb();
    public float SigScale { get; set; } = 1f;
    public float SigOffsetX { get; set; }
    public float SigOffsetY { get; set; }
    public float SigRotation { get; set; }
    public int HandInkArgb { get; set; } = Color.FromArgb(255, 25, 45, 160).ToArgb();

    [JsonIgnore]
    public int MarkStyleReview
    {
        // Returns the saved review style when one was set, otherwise MarkStyle, so the review
        // style tracks MarkStyle until the first assignment; after that, later MarkStyle changes
        // no longer affect it.
        get => MarkStyleReviewSaved ?? MarkStyle;
        set => MarkStyleReviewSaved = value;
    }

    [JsonIgnore]
    public bool MarkReview
    {
        // With the defaults MarkWitness=true and nothing saved this gives false; once assigned,
        // even to the value it already showed, the result is fixed and no longer follows
        // MarkWitness.
        get => MarkReviewSaved ?? !MarkWitness;
        set => MarkReviewSaved = value;
    }

    [JsonIgnore]
    public Color SigInk
    {
        get => Color.FromArgb(SigInkArgb);
        set => SigInkArgb = value.ToArgb();
    }

    [JsonIgnore]
    public Color Ink
    {
        get => Color.FromArgb(InkArgb);
        set => InkArgb = value.ToArgb();
    }
}

/// <summary>Stamp texts remembered per stamp style.</summary>
public sealed class StyleTexts
{
    public string Company { get; set; } = L.T("MY COMPANY LTD");
    public string Line2 { get; set; } = L.T("VAT ID: RO12345678");
    public string Line3 { get; set; } = L.T("BUCHAREST");
    public string Inner { get; set; } = "";
}

/// <summary>One stamp slot: its design, date, position and placement settings.</summary>
public sealed class StampSlot
{
    /// <summary>
    /// Deep copy by serializing and deserializing, so Design, Rule and LastDates become new
    /// objects. The Id initializer runs but is overwritten by the serialized Id, so the copy keeps
    /// the same Id. The ! is needed because Deserialize returns a nullable result.
    /// </summary>
    public StampSlot Copy() => JsonSerializer.Deserialize<StampSlot>(JsonSerializer.Serialize(this))!;

    /// <summary>
    /// "N" format gives 32 hex digits with no hyphens; each new slot gets its own value.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public bool Enabled { get; set; } = true;
    public string Name { get; set; } = "";
    public StampDesign Design { get; set; } = new();
    public string InnerText { get; set; } = "";
    public string Date { get; set; } = "";
    public bool DateTouched { get; set; }
    public bool DateFromPage { get; set; }
    public List<string> LastDates { get; set; } = new();
    public float WidthMm { get; set; } = 40f;
    public HPosition Position { get; set; }
    public float CustomPosX { get; set; } = 0.78f;
    public float CustomPosY { get; set; } = 0.88f;
    public PlacementRule Rule { get; set; } = new();
    public bool Alone { get; set; }
    public int MinScalePercent { get; set; } = 45;
    public string DateFormat { get; set; } = "";
    public bool ShowPageDates { get; set; }
    public bool ShowPageDatesAuto { get; set; }
    public bool MarkExisting { get; set; } = true;
    public int MarkColorArgb { get; set; } = -3066824;
    public bool ShowLastDates { get; set; } = true;
    public int ScalePercent { get; set; } = 100;
    public int BackgroundArgb { get; set; }
}
