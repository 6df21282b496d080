using System.IO;
using System.Text;
using SignPDF;

namespace SignPDF.Tests;

public class OptimizeTests
{
    private static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "signpdf_optimize_tests")).FullName;

    private static Dictionary<string, long> Audit(string path, out long total)
    {
        var (rows, t) = SpaceAudit.RunAsync(path).GetAwaiter().GetResult();
        total = t;
        Assert.Equal(new FileInfo(path).Length, t);
        Assert.Equal(t, rows.Sum(r => r.Bytes));
        return rows.ToDictionary(r => r.Key, r => r.Bytes);
    }

    /// <summary>A file numbered 1, 2, 3, 7, 12, 15, 16, 20 whose page tree and font sit in an object stream
    /// and whose cross-reference data is a stream.</summary>
    private static string GapFile(out int content, out int image)
    {
        var ms = new MemoryStream();
        var at = new Dictionary<int, long>();
        void Put(string s) => ms.Write(Encoding.ASCII.GetBytes(s), 0, s.Length);
        void Obj(int n, string dict, byte[]? data = null)
        {
            at[n] = ms.Position;
            Put($"{n} 0 obj\n{dict}");
            if (data is not null) { Put("\nstream\n"); ms.Write(data, 0, data.Length); Put("\nendstream"); }
            Put("\nendobj\n");
        }
        Put("%PDF-1.5\n");
        Obj(1, "<< /Type /Catalog /Pages 2 0 R >>");
        Obj(3, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 20 0 R >> /XObject << /Im1 12 0 R >> >> /Contents 7 0 R >>");
        var text = Encoding.ASCII.GetBytes("q 64 0 0 64 300 300 cm /Im1 Do Q\n" + string.Concat(Enumerable.Repeat("BT /F1 12 Tf 72 700 Td (Gaps in the numbering) Tj ET\n", 40)));
        Obj(7, $"<< /Length {text.Length} >>", text);
        var pixels = Enumerable.Range(0, 64 * 64).Select(i => (byte)(i * 7)).ToArray();
        Obj(12, "<< /Type /XObject /Subtype /Image /Width 64 /Height 64 /ColorSpace /DeviceGray /BitsPerComponent 8 /Length 4096 >>", pixels);
        const string pages = "<< /Type /Pages /Kids [3 0 R] /Count 1 >>", font = "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>";
        var head = $"2 0 20 {pages.Length + 1} ";
        var body = Encoding.ASCII.GetBytes(head + pages + "\n" + font);
        Obj(15, $"<< /Type /ObjStm /N 2 /First {head.Length} /Length {body.Length} >>", body);
        at[16] = ms.Position;
        var xref = new List<byte>();
        for (var n = 0; n <= 20; n++)
        {
            // Type 1: at a file position; type 2: in object stream 15 at an index; type 0: free.
            var (type, field, index) = at.TryGetValue(n, out var pos) ? (1, pos, 0) : n is 2 or 20 ? (2, 15L, n == 2 ? 0 : 1) : (0, 0L, 0);
            xref.AddRange(new[] { (byte)type, (byte)(field >> 24), (byte)(field >> 16), (byte)(field >> 8), (byte)field, (byte)(index >> 8), (byte)index });
        }
        Obj(16, $"<< /Type /XRef /Size 21 /W [1 4 2] /Root 1 0 R /Length {xref.Count} >>", xref.ToArray());
        Put($"startxref\n{at[16]}\n%%EOF\n");
        var path = Path.Combine(Dir, "gaps.pdf");
        File.WriteAllBytes(path, ms.ToArray());
        (content, image) = (text.Length, pixels.Length);
        return path;
    }

    [Fact]
    public void AuditCountsEachObjectWhereTheFilePutsIt()
    {
        var sums = Audit(GapFile(out var content, out var image), out _);
        Assert.InRange(sums["content"], content, content + 60);
        Assert.InRange(sums["images"], image, image + 160);
        Assert.InRange(sums["fonts"], 20, 150);
    }
}
