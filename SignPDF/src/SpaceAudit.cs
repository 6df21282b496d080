using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace SignPDF;
/// <summary>
/// Where the document's bytes actually go, answered in the archive's own terms instead of PDF chapter and verse.
/// Outside users keep the same kernel but not the same judgment: for some their images are the point, for others the
/// structure tags, for others the fonts. No default is quietly applied, so this is the examination the Optimize page's
/// buttons presuppose: measure first.
///
/// Each object's length is measured without cutting it apart. The file is split at the objects' own byte positions
/// (the positions the cross-reference data gives, kept only where the object's number is written there), and each span
/// is assigned to a category by what the object is: an image stream, page content, a font, the structure tree, a field,
/// a link, a comment. Whatever no category claims counts as document structure.
///
/// The categories are measured observations, not policy: nothing here decides that structure should be cheaper than
/// images. It reports, and leaves the choice to the person.
/// </summary>
internal static class SpaceAudit
{
    public sealed record Row(string Key, string Label, long Bytes);

    // Order is the display order; "overhead" catches everything the classifier doesn't name (structural dictionaries,
    // trailer, the other xref tables) so the displayed sizes add up to the displayed file size.
    private static readonly (string Key, string Label)[] Categories =
    {
        ("images",      L.T("Images")),
        ("content",     L.T("Page content")),
        ("fonts",       L.T("Fonts")),
        ("structure",   L.T("Structure information")),
        ("forms",       L.T("Forms")),
        ("links",       L.T("Links")),
        ("comments",    L.T("Comments")),
        ("bookmarks",   L.T("Bookmarks")),
        ("attachments", L.T("File attachments")),
        ("colors",      L.T("Color spaces")),
        ("xforms",      L.T("Reused graphics objects")),
        ("gstates",     L.T("Graphics states")),
        ("overhead",    L.T("Document structure")),
    };

    public static Task<(List<Row> Rows, long Total)> RunAsync(string path)
        => Task.Run(() => Run(path));

    private static (List<Row>, long) Run(string path)
    {
        // On-disk footprint of each classified object: from its own position in the file to its endobj, or else to the
        // next object's position (the positions sorted), so an object's bytes are measured by where the file actually puts them and no
        // classification can double count. Classification reads the object graph of the unedited file, so object N
        // is whichever dictionary that graph says it is, wherever its bytes sit.
        // Opened for import, which keeps the numbers the file writes: opened for editing, PDFsharp renumbers the
        // objects but keeps their file positions, and a number would no longer match what is written there.
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        Dictionary<object, string> kind = Classify(doc);
        var byNumber = doc.Internals.GetAllObjects().Where(o => o.Reference != null)
            .GroupBy(o => o.Reference!.ObjectNumber).ToDictionary(g => g.Key, g => (object)g.First());
        var spans = new List<(long Start, object? Obj)>();
        byte[] file = File.ReadAllBytes(path);
        long fileSize = file.Length;
        foreach (var obj in doc.Internals.GetAllObjects())
        {
            // Objects with no reference have no place of their own in the file, so they get no
            // span.
            var r = obj.Reference;
            if (r == null) continue;
            // Only objects that occupy their own place in the file: a position outside the file is not used, and
            // neither is one where the object's own number is not written, so those bytes read as overhead.
            if (r.Position > 0 && r.Position < fileSize && StartsObject(file, r.Position, r.ObjectNumber))
                spans.Add((r.Position, obj));
        }
        // Whatever follows the end of the last object is the cross-reference table and the trailer: structure the file
        // must carry, read as overhead.
        long lastXref = LastXref(file);
        // This sentinel closes the last object's span. When no startxref offset is found, the
        // file's end closes it instead, so the final object then also counts the trailer bytes.
        spans.Add((lastXref > 0 ? lastXref : fileSize, null));
        spans.Sort((a, b) => a.Start.CompareTo(b.Start));
        var sums = Categories.ToDictionary(c => c.Key, _ => 0L);
        for (int i = 0; i + 1 < spans.Count; i++)
        {
            var (start, obj) = spans[i];
            // The sentinel itself has no bytes of its own. Anything past it is left to the
            // overhead line below.
            if (obj == null) continue;
            long bytes = EndOf(file, start, spans[i + 1].Start) - start;
            // Objects kept inside an object stream have no position of their own: the stream's bytes are shared among
            // them by the length of each one's text in it, and each share goes to that object's category.
            if (obj is PdfObjectStream os && Members(os) is { Count: > 0 } members)
            {
                long text = members.Sum(m => (long)m.Length);
                foreach (var (number, length) in members)
                    if (byNumber.TryGetValue(number, out var member) && kind.TryGetValue(member, out var mk) && text > 0)
                        sums[mk] += bytes * length / text;
                continue;
            }
            // Each object's bytes run from its own position to its endobj, at most to the next span's
            // start. Example: objects at 100 and 400, the end marker at 900, give at most 300 bytes for
            // the first and 500 for the second. Objects the classifier did not claim go to "overhead" here, but that
            // sum is replaced further down.
            sums[kind.TryGetValue(obj, out var k) ? k : "overhead"] += bytes;
        }
        // Whatever isn't any classified object's bytes (structural dictionaries, the trailer, the other xref tables,
        // inter-object whitespace), so the displayed sizes add up to the displayed file size.
        long classified = sums.Values.Sum() - sums["overhead"];
        // Overhead is the file size minus every classified byte, so the shown rows add up to the
        // total. Clamped at zero so an odd layout cannot produce a negative row.
        sums["overhead"] = Math.Max(0, fileSize - classified);
        var rowsOut = Categories.Select(c => new Row(c.Key, c.Label, sums[c.Key])).Where(r =>
                     r.Bytes > 0 || r.Key is "images" or "content" or "fonts").ToList();
        return (rowsOut, fileSize);
    }

    /// <summary>Where the object at <paramref name="start"/> ends: after its first "endobj" before <paramref name="next"/>,
    /// else at <paramref name="next"/>. What lies between (an earlier revision's xref table and trailer, objects it
    /// superseded) is overhead.</summary>
    private static long EndOf(byte[] b, long start, long next)
    {
        int at = b.AsSpan((int)start, (int)(next - start)).IndexOf(System.Text.Encoding.ASCII.GetBytes("endobj"));
        return at < 0 ? next : start + at + 6;
    }

    /// <summary>True when the bytes at this file position begin with the object's own number followed by a space.</summary>
    private static bool StartsObject(byte[] b, long pos, int number)
    {
        byte[] want = System.Text.Encoding.ASCII.GetBytes(number + " ");
        // A number that would run past the end of the file can never match.
        if (pos + want.Length > b.Length) return false;
        for (int i = 0; i < want.Length; i++) if (b[pos + i] != want[i]) return false;
        return true;
    }

    /// <summary>The objects an object stream holds, by the number and offset pairs at its start (/N of them, the first
    /// object at /First): each object's number and the length of its text.</summary>
    private static List<(int Number, int Length)> Members(PdfObjectStream os)
    {
        var list = new List<(int, int)>();
        if (os.Stream?.UnfilteredValue is not { } text) return list;
        int n = os.Elements.GetInteger("/N"), first = os.Elements.GetInteger("/First");
        if (first <= 0 || first > text.Length) return list;
        var pairs = System.Text.Encoding.ASCII.GetString(text, 0, first)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(t => int.TryParse(t, out var v) ? v : -1).ToArray();
        for (int i = 0; i < n && 2 * i + 1 < pairs.Length; i++)
        {
            int start = pairs[2 * i + 1], end = 2 * i + 3 < pairs.Length ? pairs[2 * i + 3] : text.Length - first;
            if (pairs[2 * i] >= 0 && start >= 0 && end >= start) list.Add((pairs[2 * i], end - start));
        }
        return list;
    }

    /// <summary>Position named by the last "startxref" in the file's final kilobyte, the trailer area that follows the
    /// objects; 0 when there is none.</summary>
    private static long LastXref(byte[] b)
    {
        // Only the last 1024 bytes are searched. A shorter file is read whole, starting from 0.
        int from = Math.Max(0, b.Length - 1024);
        var tail = System.Text.Encoding.ASCII.GetString(b, from, b.Length - from);
        int at = tail.LastIndexOf("startxref", StringComparison.Ordinal);
        if (at < 0) return 0;
        // 9 is the length of "startxref". The offset is the first run of digits after any
        // whitespace. Anything that does not parse yields 0.
        string digits = new(tail[(at + 9)..].SkipWhile(char.IsWhiteSpace).TakeWhile(char.IsDigit).ToArray());
        return long.TryParse(digits, out var v) ? v : 0;
    }

    /// <summary>Follow an indirect reference down to the concrete object.</summary>
    private static PdfSharp.Pdf.PdfItem? Deref(PdfSharp.Pdf.PdfItem? i) => i is PdfReference r ? r.Value : i;

    private static Dictionary<object, string> Classify(PdfDocument doc)
    {
        // Object -> its category. Walk every object and sort it by what its dictionary says it is.
        var kind = new Dictionary<object, string>(ReferenceEqualityComparer.Instance);
        foreach (var item in doc.Internals.GetAllObjects())
        {
            if (item is not PdfDictionary d) continue;
            var es = d.Elements;
            string type = es.GetName("/Type");
            string subtype = es.GetName("/Subtype");
            // Images are forced: they take this category even if an earlier rule already claimed
            // the object.
            if (subtype == "/Image") { Claim(d, "images", ref kind, force: true); continue; }
            if (type is "/Font" or "/FontDescriptor") { ClaimTree(d, "fonts", 0, ref kind); continue; }
            if (type == "/ExtGState") { Claim(d, "gstates", ref kind); continue; }
            if (type is "/StructElem" or "/StructTreeRoot") { Claim(d, "structure", ref kind); continue; }
            if (type is "/EmbeddedFile" or "/Filespec") { ClaimTree(d, "attachments", 0, ref kind); continue; }
            // Outline items carry no Type of their own, so they are recognised by having both
            // /Title and /Parent.
            if (type == "/Outlines" || (es.ContainsKey("/Title") && es.ContainsKey("/Parent") && !es.ContainsKey("/Type")))
            { Claim(d, "bookmarks", ref kind); continue; }
            // An annotation without a Type is recognised by /Rect plus a subtype. Form XObjects
            // are excluded because they also have a subtype and can carry a bounding rectangle.
            if (type == "/Annot" || (es.ContainsKey("/Rect") && subtype.Length > 0 && subtype != "/Form"))
            {
                string cat = subtype switch { "/Link" => "links", "/Widget" => "forms", _ => "comments" };
                Claim(d, cat, ref kind);
                // An annotation's appearance stream belongs to the same category as the annotation; left unclaimed its
                // bytes would read as overhead.
                ClaimTree(es["/AP"], cat, 0, ref kind);
                continue;
            }
            if (subtype == "/Form") { Claim(d, "xforms", ref kind); continue; }
            // Color space streams are recognised by /N with /Alternate, or with a component count
            // of 1, 3 or 4. A /Length1 marks a font file instead, so that is excluded.
            if (es.ContainsKey("/N") && d.Stream != null && (es.ContainsKey("/Alternate") || es.GetInteger("/N") is 1 or 3 or 4) && !es.ContainsKey("/Length1")) { Claim(d, "colors", ref kind); continue; }
        }

        // Structure whose dictionaries carry no Type of their own, reachable only through the catalog.
        var catalog = doc.Internals.Catalog;
        // Claimed after the per-object loop, so these trees override categories given above,
        // except where an object already has this same category.
        ClaimTree(catalog.Elements["/StructTreeRoot"], "structure", 0, ref kind);
        ClaimTree(catalog.Elements["/AcroForm"], "forms", 0, ref kind);

        // Page contents (image XObjects reached via page resources are already claimed as images).
        foreach (PdfPage p in doc.Pages.Cast<PdfPage>())
            foreach (PdfSharp.Pdf.PdfItem c in ((PdfArray)p.Contents).Elements)
                Claim(c, "content", ref kind, force: true);

        return kind;
    }

    /// <summary>Claim the object(s) an item refers to for a category, following indirect references.</summary>
    private static void Claim(PdfSharp.Pdf.PdfItem item, string k, ref Dictionary<object, string> kind, bool force = false)
    {
        var t = Deref(item);
        // Without force, the first category to claim an object keeps it.
        if (t is PdfObject o && o.Reference != null && (force || !kind.ContainsKey(o))) kind[o] = k;
    }

    /// <summary>Claim an object and everything reachable below it (dictionary entries, array members) for a category,
    /// following indirect references up to six levels deep, overriding any other category. It never crosses into a
    /// page and does not follow back-pointers (/P, /A, /Parent, /Prev, /Next, /Dest, /Pg, /Popup).</summary>
    private static void ClaimTree(PdfSharp.Pdf.PdfItem? item, string k, int depth, ref Dictionary<object, string> kind)
    {
        // The depth limit bounds the walk together with the already-claimed check, so cycles
        // through indirect references always stop.
        if (depth > 6) return;
        var t = Deref(item);
        if (t == null) return;
        if (t is PdfObject o && o.Reference != null)
        {
            // Stopping at an object already in this category also stops the recursion below it. A
            // subtree is only reclaimed when its category differs.
            if (kind.TryGetValue(o, out var have) && have == k) return;
            // Page dictionaries are never claimed here, which keeps a tree from pulling a page and
            // its resources into its own category.
            if (t is PdfDictionary pd && pd.Elements.GetName("/Type") == "/Page") return; // never claim a page's internals wholesale here
            kind[o] = k;
            // Fall through and recurse into it.
        }
        if (t is PdfDictionary dd)
        {
            foreach (var key in dd.Elements.Keys)
                if (key is not ("/P" or "/A" or "/Parent" or "/Prev" or "/Next" or "/Dest" or "/Pg" or "/Popup"))
                    ClaimTree(dd.Elements[key], k, depth + 1, ref kind);
        }
        else if (t is PdfArray arr)
            foreach (PdfSharp.Pdf.PdfItem e in arr.Elements) ClaimTree(e, k, depth + 1, ref kind);
    }

}
