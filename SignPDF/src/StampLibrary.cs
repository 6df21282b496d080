using System.Runtime.InteropServices;
using System.Text.Json;

namespace SignPDF;

// The rendered stamp bitmaps per slot, plus the date variants rendered on demand.
// They are disposed on rebuild and on exit.
internal sealed class StampLibrary(AppSettings s, Func<List<StampSlot>> slots) : IDisposable
{
    // Monotonic across instances, so a version number never repeats
    static int _versions;

    readonly AppSettings _s = s;
    readonly Func<List<StampSlot>> _slots = slots;
    public int Version { get; private set; }

    readonly List<Bitmap> _stamps = [];
    readonly Dictionary<(int, string), Bitmap> _dated = [];

    // Re-creates everything; the old bitmaps are discarded.
    public void Rebuild()
    {
        // The old bitmaps are collected first and disposed only after the new ones are rendered.
        var old = _stamps.Concat(_dated.Values).ToList();
        _stamps.Clear(); _dated.Clear();
        foreach (var sl in _slots.Invoke()) _stamps.Add(StampDesigner.Render(sl, _s));
        foreach (var o in old) o?.Dispose();
        // Taking the next value from the shared counter gives every rebuild, in any instance, a
        // distinct version that callers can compare.
        Version = ++_versions;
    }

    /// <summary>
    /// A slot index past the rendered list counts as missing rather than throwing.
    /// </summary>
    public bool Has(int k) => k >= 0 && k < _stamps.Count && _stamps[k] is not null;

    // What to stamp: the (pre)rendered stamp; if a date is requested that differs from the standard one,
    // it's generated separately — the basis for the date differing from page to page.
    public Bitmap Get(int slot, string date = null)
    {
        if (!Has(slot)) return null;
        var basic = _stamps[slot];
        var src = _slots.Invoke()[slot];
        // An empty date, or the slot's own date, reuses the main bitmap, so only dates that really
        // differ are rendered.
        if (string.IsNullOrEmpty(date) || date == src.Date) return basic;
        if (_dated.TryGetValue((slot, date), out var b)) return b;
        // The temporary slot copies only what the render needs plus the requested date; position
        // and rules don't change the picture.
        b = StampDesigner.Render(new StampSlot
        {
            Design = src.Design, InnerText = src.InnerText, Date = date,
            WidthMm = src.WidthMm, DateFormat = src.DateFormat, BackgroundArgb = src.BackgroundArgb
        }, _s);
        _dated[(slot, date)] = b;
        return b;
    }

    // Size in points on the page: the slide value (scale %) relative to the slot's natural size, proportional
    public SizeF SizePts(int k)
    {
        var sl = _slots.Invoke()[k];
        // Millimetres to points at 72/25.4; for example 50 mm at 100 % gives about 141.7 pt, and
        // at 200 % about 283.5 pt.
        var wpt = sl.WidthMm * Math.Clamp(sl.ScalePercent, 25, 200) / 100f * 72f / 25.4f;
        var bmp = Has(k) ? _stamps[k] : null;
        // Without a bitmap the size falls back to square, so the height equals the width.
        var ratio = bmp is null ? 1f : (float)bmp.Height / bmp.Width;
        return new SizeF(wpt, wpt * ratio);
    }

    public void Dispose()
    {
        foreach (var b in _stamps.Concat(_dated.Values)) b?.Dispose();
        _stamps.Clear(); _dated.Clear();
    }
}

// Stamp copies created for the placements, disposed on exit — never null references in the lists
internal sealed class StampCopies(Func<int, string, Bitmap> source) : IDisposable
{
    readonly Func<int, string, Bitmap> _source = source;
    readonly Dictionary<(int, string), Bitmap> _copies = [];

    Bitmap Copy(int slot, string date)
    {
        // A null date and an empty date share one cache entry.
        var key = (slot, date ?? "");
        if (_copies.TryGetValue(key, out var b)) return b;
        var src = _source(slot, date);
        if (src is null) return null;
        // Copies are drawn with separately, so disposing them on exit leaves the library's bitmaps
        // intact.
        _copies[key] = b = new Bitmap(src); // the main stamp keeps its own; the copy it's drawn with is disposed
        return b;
    }

    // Per-page placements with their own bitmap — the ones not pending whose slot is allowed
    public List<(int P, RectangleF Rect, Bitmap BMP, float Angle)> PlacesFor(PdfItem it, Func<int, bool> allowed)
    {
        var list = new List<(int, RectangleF, Bitmap, float)>();
        foreach (var (pg, places) in it.Places)
            foreach (var pl in places)
            {
                // Pending placements and disallowed slots are skipped, and slots with no bitmap
                // are dropped rather than added as null.
                if (pl.Pending || !allowed(pl.Slot)) continue;
                var bmp = Copy(pl.Slot, pl.Date);
                if (bmp is not null) list.Add((pg, pl.Rect, bmp, pl.Angle));
            }
        return list;
    }

    public void Dispose()
    {
        foreach (var b in _copies.Values) b.Dispose();
    }
}

internal static class MapiMail
{
    // Simple MAPI: hands the PDF to the default mail program as an attachment.
    [DllImport("MAPI32.DLL", EntryPoint = "MAPISendMailW", CharSet = CharSet.Unicode)]
    static extern int MAPISendMailW(nint session, nint uiParam, MapiMessageW message, int flags, int reserved);

    const int MapiLogonUi = 0x00000001, MapiDialog = 0x00000008;
    const int SuccessSuccess = 0, UserAbort = 1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    sealed class MapiMessageW
    {
        public int Reserved;
        public string Subject, NoteText, MessageType, DateReceived, ConversationId;
        public int Flags;
        public nint Originator;
        public int RecipCount;
        public nint Recips;
        public int FileCount;
        public nint Files;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct MapiFileDescW
    {
        public int Reserved, Flags, Position;
        public string PathName, FileName;
        public nint FileType;
    }

    public static bool Send(nint owner, string subject, string file)
    {
        // Position -1 asks MAPI to attach the file without placing it in the body text.
        var desc = new MapiFileDescW { Position = -1, PathName = file, FileName = Path.GetFileName(file) };
        var pd = Marshal.AllocHGlobal(Marshal.SizeOf<MapiFileDescW>());
        try
        {
            Marshal.StructureToPtr(desc, pd, false);
            var msg = new MapiMessageW { Subject = subject, NoteText = "", FileCount = 1, Files = pd };
            // LogonUi with Dialog lets the mail program log in and show the compose window so the
            // user can edit and send.
            var rc = MAPISendMailW(0, owner, msg, MapiLogonUi | MapiDialog, 0);
            if (rc == SuccessSuccess) return true;
            // Cancelling the dialog is not an error; the caller gets false.
            if (rc == UserAbort) return false; // user; the PDF stays for manual sending
            throw new InvalidOperationException(L.T("There's no email program set up on this computer (for example, Outlook). Save the PDF and attach it manually."));
        }
        catch (DllNotFoundException) { throw new InvalidOperationException(L.T("There's no email program set up on this computer (for example, Outlook). Save the PDF and attach it manually.")); }
        finally
        {
            // DestroyStructure frees the strings marshalled into the native block before the block
            // itself is freed.
            Marshal.DestroyStructure<MapiFileDescW>(pd);
            Marshal.FreeHGlobal(pd);
        }
    }
}
