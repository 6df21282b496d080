/*
 * Keeps an ordered list of page records for image files in a temp folder, plus a JPEG thumbnail
 * cache keyed by page id, version and clamped width. Every edit (add, rotate, delete, move,
 * reorder) changes the list under one lock and raises Changed once the lock is released. Import
 * turns PDF pages and image frames into new files through AddCopy, which saves each file and then
 * adds its page. Rotation rewrites the file and bumps the page's version, so older thumbnails no
 * longer match. Saving, printing and thumbnails all pick pages in session order and load each file
 * fully into memory.
 */
using System.Drawing.Imaging;
using System.Drawing.Printing;
using PdfSharp.Pdf.IO;

namespace SignPDF;

// The pages scanned or imported in this session: image files in Folder, in the order the user arranges them.
// The interface thread and the pool both call in, so the list is only touched under the lock.
internal sealed class ScanSession
{
    public static ScanSession Shared { get; } = new();
    public static string Folder { get; } = Path.Combine(Path.GetTempPath(), "Sign PDF", "Scan");

    // Version goes up each time the file changes, so thumbnails of the old image are not reused.
    public sealed record Page(string Id, string Path, int Width, int Height, float Dpi, int Version);

    readonly object _gate = new();
    readonly List<Page> _pages = new();
    /// <summary>
    /// Width in the key is already clamped by ThumbWidth, so 20 and 32 share one entry; Forget
    /// drops every version and width for an id.
    /// </summary>
    readonly Dictionary<(string Id, int Version, int Width), byte[]> _thumbs = new();

    public event Action? Changed;

    /// <summary>
    /// A copy, so callers can enumerate it while other threads edit the list.
    /// </summary>
    public IReadOnlyList<Page> Pages { get { lock (_gate) return _pages.ToArray(); } }

    // The pages asked for (all when ids is null), in the session's order.
    List<Page> Pick(string[]? ids)
    {
        // Ids not in the session are ignored, and the result follows the session's order, not the
        // order of ids.
        lock (_gate) return _pages.Where(p => ids is null || ids.Contains(p.Id)).ToList();
    }

    public void Add(string path, int width, int height, float dpi, int? at)
    {
        // A null position appends, and others are clamped: with 4 pages, -3 inserts at 0 and 10
        // inserts at 4. Each page starts at version 1 with a fresh id.
        lock (_gate)
            _pages.Insert(Math.Clamp(at ?? _pages.Count, 0, _pages.Count),
                new Page(Guid.NewGuid().ToString("N"), path, width, height, dpi, 1));
        Changed?.Invoke();
    }

    public async Task RotateAsync(string[] ids, int degrees)
    {
        // Normalises any angle into 0..359: -90 gives 270 and 450 gives 90. Anything that is not a
        // quarter turn, including 0, returns with nothing changed and no event.
        var turn = (degrees % 360 + 360) % 360;
        RotateFlipType? how = turn switch
        {
            90 => RotateFlipType.Rotate90FlipNone, 180 => RotateFlipType.Rotate180FlipNone,
            270 => RotateFlipType.Rotate270FlipNone, _ => null,
        };
        if (how is null) return;
        foreach (var p in Pick(ids))
        {
            await Task.Run(() =>
            {
                using var bmp = Load(p.Path);
                bmp.RotateFlip(how.Value);
                SaveAs(bmp, p.Path);
            });
            lock (_gate)
            {
                // The page may have been deleted while its file was being turned; then i is -1 and
                // the list is left alone.
                var i = _pages.FindIndex(x => x.Id == p.Id);
                if (i >= 0)
                    _pages[i] = turn == 180 ? p with { Version = p.Version + 1 }
                        : p with { Width = p.Height, Height = p.Width, Version = p.Version + 1 };
                Forget(p.Id);
            }
        }
        Changed?.Invoke();
    }

    // Without ids, every page goes. The files are the session's own, so they go too.
    public void Delete(string[]? ids)
    {
        var gone = Pick(ids);
        lock (_gate)
        {
            // Pages are records, so Contains compares them by value with the snapshot taken by
            // Pick.
            _pages.RemoveAll(gone.Contains);
            foreach (var p in gone) Forget(p.Id);
        }
        foreach (var p in gone)
        {
            // A file that cannot be deleted is left on disk, but its page is still gone from the
            // list; other exceptions propagate after the list has changed.
            try { File.Delete(p.Path); }
            catch (IOException) { }
        }
        Changed?.Invoke();
    }

    // Each chosen page steps past its neighbour, dir steps up (negative) or down; chosen pages keep their order.
    public void Move(string[] ids, int dir)
    {
        lock (_gate)
        {
            bool Chosen(int i) => ids.Contains(_pages[i].Id);
            for (var step = 0; step < Math.Abs(dir); step++)
            {
                if (dir < 0)
                {
                    // Going up, the scan runs forward, so a block moves as a whole. For A B C D
                    // with B and C chosen, B swaps with A and then C swaps with A, giving B C A D.
                    // A chosen page already at the top stays put.
                    for (var i = 1; i < _pages.Count; i++)
                        if (Chosen(i) && !Chosen(i - 1)) (_pages[i - 1], _pages[i]) = (_pages[i], _pages[i - 1]);
                }
                else
                {
                    // Going down, the scan runs backward for the same reason, so the last chosen
                    // page moves first.
                    for (var i = _pages.Count - 2; i >= 0; i--)
                        if (Chosen(i) && !Chosen(i + 1)) (_pages[i + 1], _pages[i]) = (_pages[i], _pages[i + 1]);
                }
            }
        }
        Changed?.Invoke();
    }

    // The chosen pages go together before the page now at index (past the end: at the end).
    public void MoveTo(string[] ids, int index)
    {
        lock (_gate)
        {
            var block = _pages.Where(p => ids.Contains(p.Id)).ToList();
            // Chosen pages before index shift it left once they are removed. For A B C D E, moving
            // B to 4 counts 1, removal leaves A C D E, and B goes in at 3, giving A C D B E.
            var before = _pages.Take(Math.Max(0, index)).Count(block.Contains);
            _pages.RemoveAll(block.Contains);
            _pages.InsertRange(Math.Clamp(index - before, 0, _pages.Count), block);
        }
        Changed?.Invoke();
    }

    // Reorders the chosen pages (all when ids is null) among the places they hold. Interleaving joins fronts
    // scanned first with backs scanned after them; the "alt" kinds take the backs last page first.
    public void Reorder(string kind, string[]? ids)
    {
        lock (_gate)
        {
            // Only the positions of the chosen pages are rewritten, so unchosen pages keep their
            // places.
            var at = Enumerable.Range(0, _pages.Count).Where(i => ids is null || ids.Contains(_pages[i].Id)).ToList();
            var l = at.Select(i => _pages[i]).ToList();
            // Fronts get the extra page when the count is odd. For F1 F2 F3 B1 B2, interleaving
            // gives F1 B1 F2 B2 F3. With alt, backs scanned as B3 B2 B1 are reversed first.
            var half = (l.Count + 1) / 2;
            var fronts = l.Take(half).ToList();
            var backs = l.Skip(half).ToList();
            if (kind is "altInterleave" or "altDeinterleave") backs.Reverse();
            // An unknown kind throws before anything is written back, so the order is unchanged.
            List<Page> order = kind switch
            {
                "reverse" => Enumerable.Reverse(l).ToList(),
                "interleave" or "altInterleave" => fronts.SelectMany((p, i) => i < backs.Count ? [p, backs[i]] : new[] { p }).ToList(),
                "deinterleave" => l.Where((_, i) => i % 2 == 0).Concat(l.Where((_, i) => i % 2 == 1)).ToList(),
                "altDeinterleave" => l.Where((_, i) => i % 2 == 0).Concat(l.Where((_, i) => i % 2 == 1).Reverse()).ToList(),
                _ => throw new ArgumentException(L.T("Unknown page order: ") + kind),
            };
            for (var i = 0; i < at.Count; i++) _pages[at[i]] = order[i];
        }
        Changed?.Invoke();
    }

    // Images (every frame of a TIFF or GIF) and the pages of PDFs become pages of their own, copied into Folder.
    public async Task<int> ImportAsync(string[] files, CancellationToken ct)
    {
        Directory.CreateDirectory(Folder);
        var added = 0;
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            // PDFs are recognised by extension only; every other file goes to Image.FromFile.
            if (Path.GetExtension(file).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                var sizes = await Task.Run(() =>
                {
                    using var doc = PdfReader.Open(file, PdfDocumentOpenMode.Import);
                    // The page's displayed width in points: a page turned 90 or 270 degrees shows
                    // its height across.
                    return doc.Pages.Cast<PdfSharp.Pdf.PdfPage>()
                        .Select(p => p.Rotate % 180 == 0 ? p.Width.Point : p.Height.Point).ToList();
                }, ct);
                for (var i = 0; i < sizes.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    // Pages come in at 200 dpi, enough for reading and printing.
                    using var bmp = await PdfRasterizer.RenderAsync(file, i, (int)Math.Round(sizes[i] / 72 * 200));
                    bmp.SetResolution(200, 200);
                    AddCopy(bmp, ".png");
                    added++;
                }
            }
            else
            {
                added += await Task.Run(() =>
                {
                    using var img = Image.FromFile(file);
                    // An image without frame dimensions is treated as a single frame.
                    var dim = img.FrameDimensionsList.Length > 0 ? new FrameDimension(img.FrameDimensionsList[0]) : FrameDimension.Page;
                    var frames = img.FrameDimensionsList.Length > 0 ? img.GetFrameCount(dim) : 1;
                    for (var i = 0; i < frames; i++)
                    {
                        if (frames > 1) img.SelectActiveFrame(dim, i);
                        using var bmp = Copy(img);
                        // JPEG sources stay JPEG, and every other format is stored as PNG.
                        AddCopy(bmp, img.RawFormat.Equals(ImageFormat.Jpeg) ? ".jpg" : ".png");
                    }
                    // Each frame counts as an added page.
                    return frames;
                }, ct);
            }
        }
        return added;
    }

    void AddCopy(Bitmap bmp, string ext)
    {
        // Local time to the millisecond plus six GUID hex digits keeps names apart when several
        // pages arrive in the same millisecond.
        var path = Path.Combine(Folder, $"{DateTime.Now:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid().ToString("N").Substring(0, 6)}{ext}");
        SaveAs(bmp, path);
        // Appends and raises Changed for every page, from the pool for image imports.
        Add(path, bmp.Width, bmp.Height, bmp.HorizontalResolution, null);
    }

    // One file per page, numbered when there are several.
    public Task<IEnumerable<string>> SaveImagesAsync(string[]? ids, string? dir, string baseName, string ext) => Task.Run(() =>
    {
        var pages = Pick(ids);
        var files = new List<string>();
        for (var i = 0; i < pages.Count; i++)
        {
            // A single page gets no number; several get base_001, base_002 and so on. A null dir
            // puts the files in the current directory, and the extension chooses the format in
            // SaveAs.
            var path = Path.Combine(dir ?? "", pages.Count == 1 ? $"{baseName}.{ext}" : $"{baseName}_{i + 1:000}.{ext}");
            using var bmp = Load(pages[i].Path);
            SaveAs(bmp, path);
            files.Add(path);
        }
        return (IEnumerable<string>)files;
    });

    public Task SavePdfAsync(string[]? ids, string target, ScanOcrSettings ocr, Action<int, int> progress, CancellationToken ct)
    {
        var pages = Pick(ids);
        if (pages.Count == 0) throw new InvalidOperationException(L.T("There are no scanned pages to save."));
        // OCR gets a language only when it is enabled and one is set; otherwise it gets null.
        return ScanLibrary.SavePdfAsync(pages.Select(p => p.Path).ToArray(), target,
            ocr.Enabled && ocr.Language.Length > 0 ? ocr.Language : null, ocr.Mode, ocr.Preprocess, OcrData.Folder, progress, ct);
    }

    // One page per sheet, fitted inside the margins.
    public void Print(string[]? ids, IWin32Window owner)
    {
        var pages = Pick(ids);
        if (pages.Count == 0) throw new InvalidOperationException(L.T("There are no scanned pages to print."));
        if (PrinterSettings.InstalledPrinters.Count == 0) throw new InvalidOperationException(L.T("No printer is installed."));
        using var doc = new PrintDocument { DocumentName = L.T("Scan") };
        using var dialog = new PrintDialog { Document = doc, UseEXDialog = true };
        if (dialog.ShowDialog(owner) != DialogResult.OK) return;
        // Shared by the PrintPage calls, one per sheet, over the pages picked before the dialog
        // opened.
        var next = 0;
        doc.PrintPage += (_, e) =>
        {
            using var img = Load(pages[next].Path);
            var m = e.MarginBounds;
            // Fits the image in the margins and keeps its shape. Margins of 650 by 900 and an
            // image of 1700 by 2200 give k = min(0.382, 0.409), a size of 650 by 841, centred 29
            // units down.
            var k = Math.Min(m.Width / (double)img.Width, m.Height / (double)img.Height);
            var w = (int)(img.Width * k);
            var h = (int)(img.Height * k);
            e.Graphics!.DrawImage(img, m.Left + (m.Width - w) / 2, m.Top + (m.Height - h) / 2, w, h);
            e.HasMorePages = ++next < pages.Count;
        };
        doc.Print();
    }

    static int ThumbWidth(int width) => Math.Clamp(width, 32, 1024);

    public byte[]? CachedThumb(string id, int width)
    {
        lock (_gate)
        {
            var p = _pages.Find(x => x.Id == id);
            // Only entries for the page's current version are returned.
            return p is not null && _thumbs.TryGetValue((id, p.Version, ThumbWidth(width)), out var jpeg) ? jpeg : null;
        }
    }

    // A JPEG of the page at the width asked (clamped), kept for the next call; null for an unknown page.
    public byte[]? Thumb(string id, int width)
    {
        Page? p;
        // The lock is held only for the lookup, so rendering does not block other callers. Two
        // concurrent calls may both render, and the later write wins. If the page is rotated
        // meanwhile, the result is stored under the old version and never returned.
        lock (_gate) p = _pages.Find(x => x.Id == id);
        if (p is null) return null;
        var w = ThumbWidth(width);
        var cached = CachedThumb(id, w);
        if (cached is not null) return cached;
        using var src = Load(p.Path);
        // Keeps the aspect ratio: 2000 by 3000 at width 200 gives 300, and never less than 1.
        var h = Math.Max(1, (int)Math.Round(src.Height * (double)w / src.Width));
        using var bmp = new Bitmap(w, h);
        using (var g = Graphics.FromImage(bmp))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(src, 0, 0, w, h);
        }
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Jpeg);
        var bytes = ms.ToArray();
        lock (_gate) _thumbs[(id, p.Version, w)] = bytes;
        return bytes;
    }

    // Called under the lock.
    void Forget(string id)
    {
        // The keys are copied first because the dictionary cannot change while its keys are
        // enumerated.
        foreach (var key in _thumbs.Keys.Where(k => k.Id == id).ToList()) _thumbs.Remove(key);
    }

    // Read whole into memory, so the file stays free to be rewritten or deleted.
    static Bitmap Load(string path)
    {
        using var ms = new MemoryStream(File.ReadAllBytes(path));
        using var img = Image.FromStream(ms);
        return Copy(img);
    }

    static Bitmap Copy(Image img)
    {
        var bmp = new Bitmap(img);
        // Copies the source resolution when it has one, so saved files and new pages keep their
        // dpi.
        if (img.HorizontalResolution > 0 && img.VerticalResolution > 0) bmp.SetResolution(img.HorizontalResolution, img.VerticalResolution);
        return bmp;
    }

    static void SaveAs(Bitmap bmp, string path)
    {
        // Any other extension, including .jpg and .jpeg, is saved as JPEG at quality 90.
        var format = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => ImageFormat.Png, ".bmp" => ImageFormat.Bmp, ".gif" => ImageFormat.Gif,
            ".tif" or ".tiff" => ImageFormat.Tiff, _ => ImageFormat.Jpeg,
        };
        using var ms = new MemoryStream();
        if (!format.Equals(ImageFormat.Jpeg)) bmp.Save(ms, format);
        else
        {
            var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using var ps = new EncoderParameters(1);
            ps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
            bmp.Save(ms, jpeg, ps);
        }
        // The file is written in one call only after encoding has finished, so a failing encode
        // leaves an existing file, such as the one being rotated, untouched.
        File.WriteAllBytes(path, GdiDpi.Stamp(ms.ToArray(), bmp.HorizontalResolution));
    }
}
