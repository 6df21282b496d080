namespace SignPDF;

/// <summary>Frames the stamp the owner clicked on: the coloured ink cluster around the click.</summary>
internal static class StampDetector
{
    /// <summary>The stamp's frame in page points, or null when no stamp-sized coloured cluster lies at the click.</summary>
    /// <param name="pxPerPt">Render pixels per page point.</param>
    /// <param name="at">The click, in page points.</param>
    public static RectangleF? Find(Bitmap bmp, float pxPerPt, PointF at)
    {
        var page = new SizeF(bmp.Width / pxPerPt, bmp.Height / pxPerPt);
        // The clusters come already filtered to stamp sizes.
        var boxes = InspectionStamps.Candidates(bmp, pxPerPt, page, null).Select(c => c.Box).ToList();
        // A click on the stamp or within 14 pt of its edge (the slack a mark is hit with); the nearest wins.
        var near = boxes.Where(b => RectangleF.Inflate(b, 14f, 14f).Contains(at))
                        .OrderBy(b => Distance(b, at)).ThenBy(b => b.Width * b.Height).ToList();
        return near.Count > 0 ? near[0] : null;
    }

    static float Distance(RectangleF b, PointF p)
    {
        float dx = Math.Max(0, Math.Max(b.Left - p.X, p.X - b.Right));
        float dy = Math.Max(0, Math.Max(b.Top - p.Y, p.Y - b.Bottom));
        return dx * dx + dy * dy;
    }
}
