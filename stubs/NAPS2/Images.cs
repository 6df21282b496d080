// Stand-in for the scanner SDK's (NAPS2) image types over System.Drawing: only the members ScanService calls,
// plus the plain pixel work the stand-in scanner and importer share.
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace NAPS2.Images
{
    public enum ImageFileFormat { Png, Jpeg }

    public sealed class ImageSaveOptions
    {
        // -1: the encoder's default.
        public int Quality { get; set; } = -1;
    }

    public interface IMemoryImage : IDisposable
    {
        int Width { get; }
        int Height { get; }
        float HorizontalResolution { get; }
        void Save(string path, ImageFileFormat format, ImageSaveOptions? options = null);
    }

    public abstract class ImageContext
    {
        // A copy the caller owns, apart from the processed image.
        public abstract IMemoryImage Render(ProcessedImage image);
    }

    // One page image as the SDK hands it over (scanned or imported).
    public sealed class ProcessedImage(Bitmap bitmap) : IDisposable
    {
        /// <summary>
        /// Here a page is only its bitmap, freed outright by Dispose, whereas the SDK's
        /// ProcessedImage also carries metadata and transforms and is shared by reference count.
        /// </summary>
        internal Bitmap Bitmap { get; } = bitmap;
        public void Dispose() => Bitmap.Dispose();
    }

    internal static class Pixels
    {
        // Grey, or black and white at a middle threshold, written back into a 24-bit copy.
        public static Bitmap Tone(Bitmap src, bool blackWhite)
        {
            var bmp = new Bitmap(src.Width, src.Height, PixelFormat.Format24bppRgb);
            bmp.SetResolution(src.HorizontalResolution, src.VerticalResolution);
            using (var g = Graphics.FromImage(bmp)) g.DrawImage(src, 0, 0, src.Width, src.Height);
            var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, bmp.PixelFormat);
            var row = new byte[data.Stride];
            for (var y = 0; y < bmp.Height; y++)
            {
                var at = data.Scan0 + y * data.Stride;
                Marshal.Copy(at, row, 0, row.Length);
                for (var x = 0; x < bmp.Width * 3; x += 3)
                {
                    var lum = (row[x] * 114 + row[x + 1] * 587 + row[x + 2] * 299) / 1000;
                    if (blackWhite) lum = lum < 128 ? 0 : 255;
                    row[x] = row[x + 1] = row[x + 2] = (byte)lum;
                }
                Marshal.Copy(row, 0, at, row.Length);
            }
            bmp.UnlockBits(data);
            return bmp;
        }

        public static void Save(Bitmap bmp, Stream to, ImageFileFormat format, int quality)
        {
            using var ms = new MemoryStream();
            if (format == ImageFileFormat.Png) bmp.Save(ms, ImageFormat.Png);
            else
            {
                var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                using var ps = new EncoderParameters(1);
                ps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)(quality < 0 ? 85 : quality));
                bmp.Save(ms, jpeg, ps);
            }
            var bytes = GdiDpi.Stamp(ms.ToArray(), bmp.HorizontalResolution);
            to.Write(bytes, 0, bytes.Length);
        }
    }
}

namespace NAPS2.Images.Gdi
{
    public sealed class GdiImageContext : ImageContext
    {
        public override IMemoryImage Render(ProcessedImage image) => new GdiImage(Copy(image.Bitmap));

        internal static Bitmap Copy(Bitmap src)
        {
            var copy = new Bitmap(src);
            if (src.HorizontalResolution > 0 && src.VerticalResolution > 0) copy.SetResolution(src.HorizontalResolution, src.VerticalResolution);
            return copy;
        }
    }

    internal sealed class GdiImage(Bitmap bitmap) : IMemoryImage
    {
        public int Width => bitmap.Width;
        public int Height => bitmap.Height;
        public float HorizontalResolution => bitmap.HorizontalResolution;

        public void Save(string path, ImageFileFormat format, ImageSaveOptions? options = null)
        {
            using var f = File.Create(path);
            Pixels.Save(bitmap, f, format, options?.Quality ?? -1);
        }

        public void Dispose() => bitmap.Dispose();
    }
}
