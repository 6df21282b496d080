// Stand-in for the scanner SDK's (NAPS2) image import: only the members ScanService calls. Every frame of an
// image file (the pages of a TIFF, the frames of a GIF) becomes one image.
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using NAPS2.Images;
using NAPS2.Images.Gdi;
using NAPS2.Scan;
using NAPS2.Util;

namespace NAPS2.ImportExport;

public sealed class ImportParams;

public sealed class ImageImporter(ScanningContext context)
{
    public async IAsyncEnumerable<ProcessedImage> Import(string path, ImportParams importParams, ProgressHandler progress,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        var frames = await Task.Run(() => Frames(path));
        for (var i = 0; i < frames.Count; i++)
        {
            progress.Report(i + 1, frames.Count);
            yield return new ProcessedImage(frames[i]);
        }
    }

    static List<Bitmap> Frames(string path)
    {
        using var img = Image.FromFile(path);
        var dim = img.FrameDimensionsList.Length > 0 ? new FrameDimension(img.FrameDimensionsList[0]) : FrameDimension.Page;
        var n = img.FrameDimensionsList.Length > 0 ? img.GetFrameCount(dim) : 1;
        var frames = new List<Bitmap>();
        for (var i = 0; i < n; i++)
        {
            if (n > 1) img.SelectActiveFrame(dim, i);
            frames.Add(GdiImageContext.Copy((Bitmap)img));
        }
        return frames;
    }
}
