using System.Drawing;
using OnnxStack = Microsoft.ML.OnnxRuntime;

namespace SignPDF;

/// <summary>Geometry of one page.</summary>
public readonly record struct PageGeom(float VisualWidth, float VisualHeight, int Rotation);

/// <summary>Where a stamp goes on a page (analysis result).</summary>
public record struct Placement(RectangleF Rect, float Scale, bool Fits, int Slot = 0, float Angle = 0f)
{
    public string Date { get; set; }
    public bool Dark { get; set; }
    public PlaceRisk Risk { get; set; } = PlaceRisk.None;
    public bool Pending { get; set; }
    public bool Added { get; set; }
    public bool Moved { get; set; }
    /// <summary>
    /// Zero means the placement is not a copy; it is also the value left when no copy index is set.
    /// </summary>
    public int Copy { get; set; }
}

/// <summary>Mark already present on a page (found by the page analysis).</summary>
public record struct ExistingMark(int Slot, RectangleF Box, PointF At)
{
    /// <summary>
    /// An empty box means the analysis found no mark for this slot, so At carries no position.
    /// </summary>
    public bool Found => !Box.IsEmpty;
}
