// Mono's libgdiplus writes no resolution into the JPEG and PNG files it saves, where GDI+ does, so a page read
// back would lose its size: this writes it in afterwards (JFIF density, PNG pHYs). Compiled into both the scanner
// part and the program, which save scanned pages.
internal static class GdiDpi
{
    public static byte[] Stamp(byte[] file, float dpi)
    {
        var d = (int)Math.Round(dpi);
        if (d <= 0) return file;
        // JFIF APP0: units 1 (dots per inch), then the horizontal and vertical density.
        if (file.Length > 18 && file[0] == 0xFF && file[1] == 0xD8 && file[2] == 0xFF && file[3] == 0xE0
            && System.Text.Encoding.ASCII.GetString(file, 6, 4) == "JFIF")
        {
            file[13] = 1;
            file[14] = file[16] = (byte)(d >> 8);
            file[15] = file[17] = (byte)d;
            return file;
        }
        // PNG: a pHYs chunk (pixels per metre) right after IHDR, unless there is one.
        if (file.Length < 33 || file[1] != 'P' || file[2] != 'N' || file[3] != 'G'
            || System.Text.Encoding.ASCII.GetString(file).Contains("pHYs")) return file;
        var ppm = (uint)Math.Round(dpi / 0.0254);
        byte[] chunk = [0, 0, 0, 9, (byte)'p', (byte)'H', (byte)'Y', (byte)'s',
            (byte)(ppm >> 24), (byte)(ppm >> 16), (byte)(ppm >> 8), (byte)ppm,
            (byte)(ppm >> 24), (byte)(ppm >> 16), (byte)(ppm >> 8), (byte)ppm, 1, 0, 0, 0, 0];
        var crc = ~0u;
        for (var i = 4; i < 17; i++)
        {
            crc ^= chunk[i];
            for (var k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
        }
        crc = ~crc;
        (chunk[17], chunk[18], chunk[19], chunk[20]) = ((byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc);
        return [.. file.Take(33), .. chunk, .. file.Skip(33)];
    }
}
