namespace SignPDF;

/// <summary>
/// The two mono codings PdfOptimizer writes. Rows come packed MSB-first, (width + 7) / 8 bytes each,
/// bit 1 = white, which is what /CCITTFaxDecode reads with its default BlackIs1 false.
/// </summary>
internal static class Ccitt4
{
    // ITU-T T.4 code tables as bit strings: terminating codes for runs 0-63, then make-up codes for
    // 64, 128, … 1728; the extended make-up codes 1792-2560 are shared by both colours.
    private static readonly string[] WhiteTerm = ("00110101 000111 0111 1000 1011 1100 1110 1111 10011 10100 00111 01000 001000 000011 110100 110101 "
        + "101010 101011 0100111 0001100 0001000 0010111 0000011 0000100 0101000 0101011 0010011 0100100 0011000 00000010 00000011 00011010 "
        + "00011011 00010010 00010011 00010100 00010101 00010110 00010111 00101000 00101001 00101010 00101011 00101100 00101101 00000100 00000101 00001010 "
        + "00001011 01010010 01010011 01010100 01010101 00100100 00100101 01011000 01011001 01011010 01011011 01001010 01001011 00110010 00110011 00110100").Split(' ');
    private static readonly string[] WhiteMakeup = ("11011 10010 010111 0110111 00110110 00110111 01100100 01100101 01101000 01100111 011001100 011001101 011010010 "
        + "011010011 011010100 011010101 011010110 011010111 011011000 011011001 011011010 011011011 010011000 010011001 010011010 011000 010011011").Split(' ');
    private static readonly string[] BlackTerm = ("0000110111 010 11 10 011 0011 0010 00011 000101 000100 0000100 0000101 0000111 00000100 00000111 000011000 "
        + "0000010111 0000011000 0000001000 00001100111 00001101000 00001101100 00000110111 00000101000 00000010111 00000011000 000011001010 000011001011 000011001100 000011001101 000001101000 000001101001 "
        + "000001101010 000001101011 000011010010 000011010011 000011010100 000011010101 000011010110 000011010111 000001101100 000001101101 000011011010 000011011011 000001010100 000001010101 000001010110 000001010111 "
        + "000001100100 000001100101 000001010010 000001010011 000000100100 000000110111 000000111000 000000100111 000000101000 000001011000 000001011001 000000101011 000000101100 000001011010 000001100110 000001100111").Split(' ');
    private static readonly string[] BlackMakeup = ("0000001111 000011001000 000011001001 000001011011 000000110011 000000110100 000000110101 0000001101100 0000001101101 "
        + "0000001001010 0000001001011 0000001001100 0000001001101 0000001110010 0000001110011 0000001110100 0000001110101 0000001110110 0000001110111 "
        + "0000001010010 0000001010011 0000001010100 0000001010101 0000001011010 0000001011011 0000001100100 0000001100101").Split(' ');
    private static readonly string[] ExtMakeup = "00000001000 00000001100 00000001101 000000010010 000000010011 000000010100 000000010101 000000010110 000000010111 000000011100 000000011101 000000011110 000000011111".Split(' ');
    // Vertical mode codes for a1 - b1 = -3 … 3.
    private static readonly string[] Vertical = ["0000010", "000010", "010", "1", "011", "000011", "0000011"];
    private const string Pass = "0001", Horizontal = "001", Eol = "000000000001";

    /// <summary>CCITT Group 4 (T.6, /K -1): every row coded against the row above, the first against an
    /// all-white row, ending with the EOFB mark.</summary>
    public static byte[] Encode(byte[] packedBits, int width, int height)
    {
        var stride = (width + 7) / 8;
        var w = new BitWriter();
        var reference = new List<int> { width, width };
        for (var y = 0; y < height; y++)
        {
            var line = Changes(packedBits, y * stride, width);
            // a0 starts on an imaginary white element before the row; changes at even indexes turn
            // white to black, at odd ones black to white.
            int a0 = -1, white = 1;
            while (a0 < width)
            {
                var i1 = Next(line, a0, -1);
                var a1 = line[i1];
                var ib1 = Next(reference, a0, white == 1 ? 0 : 1);
                var b1 = reference[ib1];
                var b2 = reference[Math.Min(ib1 + 1, reference.Count - 1)];
                if (b2 < a1)
                {
                    w.Put(Pass);
                    a0 = b2;
                }
                else if (Math.Abs(a1 - b1) <= 3)
                {
                    w.Put(Vertical[a1 - b1 + 3]);
                    a0 = a1;
                    white ^= 1;
                }
                else
                {
                    var a2 = line[Math.Min(i1 + 1, line.Count - 1)];
                    w.Put(Horizontal);
                    Run(w, a1 - Math.Max(a0, 0), white == 1);
                    Run(w, a2 - a1, white == 0);
                    a0 = a2;
                }
            }
            reference = line;
        }
        w.Put(Eol);
        w.Put(Eol);
        return w.ToArray();
    }

    /// <summary>Where a row changes colour, from an imaginary white element before it, then the row
    /// width twice so every search finds an end.</summary>
    private static List<int> Changes(byte[] bits, int start, int width)
    {
        var list = new List<int>();
        var white = true;
        for (var x = 0; x < width; x++)
        {
            var isWhite = (bits[start + x / 8] & (0x80 >> (x & 7))) != 0;
            if (isWhite != white)
            {
                list.Add(x);
                white = isWhite;
            }
        }
        list.Add(width);
        list.Add(width);
        return list;
    }

    /// <summary>Index of the first change right of a0, of the parity asked (-1 for either); the
    /// sentinels at the end stand for both colours.</summary>
    private static int Next(List<int> changes, int a0, int parity)
    {
        for (var i = 0; i < changes.Count - 2; i++)
            if (changes[i] > a0 && (parity < 0 || (i & 1) == parity))
                return i;
        return changes.Count - 2;
    }

    private static void Run(BitWriter w, int run, bool white)
    {
        // Runs past 2560 take the longest make-up code as often as needed, then one make-up code
        // for the multiple of 64 and a terminating code for the rest.
        for (; run > 2560; run -= 2560)
            w.Put(ExtMakeup[^1]);
        if (run >= 64)
        {
            var m = run / 64;
            w.Put(m > 27 ? ExtMakeup[m - 28] : white ? WhiteMakeup[m - 1] : BlackMakeup[m - 1]);
            run %= 64;
        }
        w.Put(white ? WhiteTerm[run] : BlackTerm[run]);
    }

    /// <summary>PDF /RunLengthDecode data: runs of 2-128 equal bytes as 257 - n and the byte, other
    /// bytes as literal blocks of up to 128 behind n - 1, then the end mark 128.</summary>
    public static byte[] RunLength(byte[] packedBits)
    {
        var o = new List<byte>(packedBits.Length / 2 + 16);
        var i = 0;
        while (i < packedBits.Length)
        {
            var run = 1;
            while (i + run < packedBits.Length && run < 128 && packedBits[i + run] == packedBits[i])
                run++;
            if (run > 1)
            {
                o.Add((byte)(257 - run));
                o.Add(packedBits[i]);
                i += run;
                continue;
            }
            // A literal block ends where two equal bytes begin a run.
            var start = i;
            while (i < packedBits.Length && i - start < 128
                && !(i + 1 < packedBits.Length && packedBits[i + 1] == packedBits[i]))
                i++;
            o.Add((byte)(i - start - 1));
            for (var k = start; k < i; k++)
                o.Add(packedBits[k]);
        }
        o.Add(128);
        return o.ToArray();
    }

    private sealed class BitWriter
    {
        private readonly List<byte> _bytes = new();
        private int _acc, _n;

        public void Put(string code)
        {
            foreach (var c in code)
            {
                _acc = (_acc << 1) | (c - '0');
                if (++_n == 8)
                {
                    _bytes.Add((byte)_acc);
                    _acc = _n = 0;
                }
            }
        }

        // The last byte is padded with zero bits.
        public byte[] ToArray()
        {
            if (_n > 0)
                _bytes.Add((byte)(_acc << (8 - _n)));
            _acc = _n = 0;
            return _bytes.ToArray();
        }
    }
}
