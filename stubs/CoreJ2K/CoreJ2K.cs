// Stand-in for the CoreJ2K JPEG 2000 codec, which no served package offers for net48: the members
// PdfOptimizer calls, and every coding call refuses. PdfOptimizer's ImagesStep catches that per image,
// so JPEG 2000 images, and images whose chosen coding is JPEG 2000, stay as they were.
using SkiaSharp;

namespace CoreJ2K
{
    public static class J2kImage
    {
        public static DecodedImage FromBytes(byte[] data) =>
            throw new NotSupportedException("JPEG 2000 decoding isn't available in this build.");

        public static byte[] ToBytes(SKBitmap bitmap, j2k.util.ParameterList parameters) =>
            throw new NotSupportedException("JPEG 2000 encoding isn't available in this build.");

        public static j2k.util.ParameterList GetDefaultEncoderParameterList() => new();
    }

    /// <summary>What FromBytes would hand back; FromBytes never returns one here.</summary>
    public sealed class DecodedImage
    {
        private DecodedImage() { }

        public T As<T>() => throw new NotSupportedException("JPEG 2000 decoding isn't available in this build.");
    }
}

namespace CoreJ2K.Util
{
    public sealed class SKBitmapImageCreator { }

    public static class ImageFactory
    {
        // Nothing decodes here, so a registered creator is never asked for an image.
        public static void Register(SKBitmapImageCreator creator) { }
    }
}

namespace CoreJ2K.j2k.util
{
    /// <summary>Encoder settings by name, starting from a copy of the defaults.</summary>
    public sealed class ParameterList : Dictionary<string, string>
    {
        public ParameterList() { }

        public ParameterList(ParameterList defaults) : base(defaults) { }
    }
}
