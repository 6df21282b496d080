/*
 * Shrinks a PDF by editing it in memory, then accepts the result only if every page still renders
 * close to the original. Run opens the input and applies the chosen steps in a fixed order:
 * discard objects, discard user data, unembed fonts, recode images, clean up, merge duplicates,
 * set the version and the stream compression mode. It then saves to a temporary file. Verify
 * renders each page of both files and compares their pixels. Only after that passes is the
 * temporary file copied to the target, and it is deleted on every path. The steps share the Deref,
 * Dict and AllDictionaries helpers, and the image step runs its recoding in parallel but applies
 * the results on one thread.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace SignPDF;

/// <summary>
/// Compresses a PDF in sections.
/// Objects: discard whole sections — form actions, JavaScript, alternates,
/// thumbnails, tags, print settings, search index, bookmarks — plus the
/// user-data ones — annotations, document info, attachments, external
/// references, object and private data.
/// Images: downsample to PPI thresholds per type (mono/gray/color), recode
/// through a policy table — keep, JPEG, JPEG 2000 or Flate for tone images,
/// CCITT, run-length or Flate for mono — to a file the verifier says looks the
/// same. Cleanup: recompress unencoded and LZW streams, repair invalid links and
/// bookmarks, remove unreferenced destinations.
/// Content: merge identical images and font programs into one object.
/// A signed file loses its signature's validity; the result notes it.
/// </summary>
internal static class PdfOptimizer
{
    /// <summary>
    /// Set once JPEG 2000 registration has been tried, by either Decode or EncodeTone, so later
    /// calls skip it; it becomes true even when registration threw.
    /// </summary>
    private static bool _j2kReady;

    /// <summary>Embedded fonts, for the unembed-fonts list. The flag says
    /// whether it's a subset (ABCDEF+ in the font name).</summary>
    public static List<(string Name, bool Subset)> EmbeddedFonts(string path)
    {
        // Opens the file with the same opener Run uses, so these names are the ones UnembedFonts
        // compares against; ToList runs before the document is disposed.
        using var doc = PdfStamper.OpenForStamping(path, null);
        return Fonts(doc).Select(f => (f.Name, f.Subset)).ToList();
    }

    /// <summary>
    /// Scans every indirect dictionary and yields only font descriptors holding an embedded program
    /// under /FontFile, /FontFile2 or /FontFile3; a descriptor without one has nothing to unembed.
    /// </summary>
    private static IEnumerable<(string Name, bool Subset, PdfDictionary Descriptor)> Fonts(PdfDocument doc)
    {
        foreach (var obj in doc.Internals.GetAllObjects().OfType<PdfDictionary>())
        {
            if (obj.Elements.GetName("/Type") != "/FontDescriptor"
                || !(obj.Elements.ContainsKey("/FontFile") || obj.Elements.ContainsKey("/FontFile2") || obj.Elements.ContainsKey("/FontFile3")))
                continue;
            var full = obj.Elements.GetName("/FontName").TrimStart('/');
            // A subset needs six uppercase letters, then '+', then more text: "ABCDEF+Arial" gives
            // ("Arial", true), while "AB+Font" or "abcdef+X" keep their whole name and give false.
            var subset = full.Length > 7 && full[6] == '+' && full[..6].All(char.IsUpper);
            yield return (subset ? full[7..] : full, subset, obj);
        }
    }

    /// <summary>
    /// Matches case-insensitively on the name with any subset prefix stripped, so choosing "Arial"
    /// unembeds every copy, subset or not; the count returned is of descriptors changed and can
    /// exceed names.Count.
    /// </summary>
    private static int UnembedFonts(PdfDocument doc, List<string> names)
    {
        if (names.Count == 0)
            return 0;
        var set = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        var done = 0;
        // Fonts is lazy over the object table, so the scan is finished before any descriptor is
        // edited.
        foreach (var (name, _, d) in Fonts(doc).ToList())
        {
            if (!set.Contains(name))
                continue;
            // Only the program keys are removed; the descriptor and its metrics stay for the
            // viewer to substitute a font.
            d.Elements.Remove("/FontFile");
            d.Elements.Remove("/FontFile2");
            d.Elements.Remove("/FontFile3");
            done++;
        }
        return done;
    }

    /// <summary>
    /// Each option flag acts independently; flattening runs first, while widget annotations and
    /// their appearance streams are still in place.
    /// </summary>
    private static void DiscardObjectsStep(PdfDocument doc, DiscardObjects o, List<string> notes)
    {
        var catalog = doc.Internals.Catalog;
        if (o.FlattenForms)
            FlattenForms(doc);
        if (o.FormActions || o.JavaScript)
        {
            // The walk is materialized because entries are removed during it; actions are
            // recognized by their /S type under any key, so /A, /OpenAction and the triggers
            // inside /AA are all caught.
            foreach (var d in AllDictionaries(doc).ToList())
            {
                foreach (var key in d.Elements.Keys.ToList())
                {
                    // The whole entry holding a matching action is removed from its owner, not
                    // just the action's contents.
                    if (Dict(d.Elements[key]) is not { } action)
                        continue;
                    if (action.Elements.GetName("/S") is not { Length: > 0 } type)
                        continue;
                    if ((o.FormActions && (type is "/SubmitForm" or "/ResetForm" or "/ImportData"))
                        || (o.JavaScript && type == "/JavaScript"))
                        d.Elements.Remove(key);
                }
                // An /AA dictionary that is already empty when its owner is visited is removed
                // from the owner.
                if (Dict(d.Elements["/AA"]) is { } aa && aa.Elements.Count == 0)
                    d.Elements.Remove("/AA");
            }
            // Document-level scripts sit in a name tree whose entries are array elements, which
            // the key scan above never inspects, so the whole /JavaScript tree is dropped.
            if (o.JavaScript && Dict(catalog.Elements["/Names"]) is { } names)
                names.Elements.Remove("/JavaScript");
        }
        // Only image XObjects lose their /Alternates list; other dictionaries with that key are
        // untouched.
        if (o.AlternateImages)
            foreach (var d in AllDictionaries(doc))
                if (d.Elements.GetName("/Subtype") == "/Image")
                    d.Elements.Remove("/Alternates");
        if (o.Thumbnails)
            foreach (var page in doc.Pages.Cast<PdfPage>())
                page.Elements.Remove("/Thumb");
        // Removes the structure tree and the marked flag at the catalog, then the page and
        // annotation back-pointers into the tree's parent tree; marked-content operators in the
        // page streams stay.
        if (o.Tags)
        {
            catalog.Elements.Remove("/StructTreeRoot");
            catalog.Elements.Remove("/MarkInfo");
            foreach (var page in doc.Pages.Cast<PdfPage>())
            {
                page.Elements.Remove("/StructParents");
                foreach (var annot in Annotations(page))
                    annot.Elements.Remove("/StructParent");
            }
        }
        // Only these print-related viewer preferences go; display and window preferences in the
        // same dictionary are kept.
        if (o.PrintSettings && Dict(catalog.Elements["/ViewerPreferences"]) is { } prefs)
            foreach (var k in new[] { "/PrintScaling", "/Duplex", "/PickTrayByPDFSize", "/PrintPageRange", "/NumCopies", "/PrintArea", "/PrintClip" })
                prefs.Elements.Remove(k);
        if (o.SearchIndex)
        {
            if (Dict(catalog.Elements["/PieceInfo"]) is { } pi)
                pi.Elements.Remove("/Catalog");
            catalog.Elements.Remove("/Search");
        }
        // With the outline gone, /PageMode /UseOutlines would open an empty bookmarks panel, so it
        // is reset to /UseNone.
        if (o.Bookmarks)
        {
            catalog.Elements.Remove("/Outlines");
            if (catalog.Elements.GetName("/PageMode") == "/UseOutlines")
                catalog.Elements.SetName("/PageMode", "/UseNone");
        }
        // These two options have no implementation here; choosing them only adds a note to the
        // result.
        if (o.SmoothLines || o.MergeFragments)
            notes.Add(L.T("Smoothing lines and merging image fragments aren't available yet."));
    }

    /// <summary>
    /// A page without /Annots gives an empty sequence, and entries that don't resolve to a
    /// dictionary are skipped.
    /// </summary>
    private static IEnumerable<PdfDictionary> Annotations(PdfPage page)
        => (page.Elements.GetArray("/Annots")?.Elements.Select(Dict)
            .OfType<PdfDictionary>()) ?? [];

    /// <summary>Replay form widgets into the page contents as form XObjects,
    /// then drop the annotations and the AcroForm. Hidden widgets and widgets
    /// without a usable appearance stream go with the form.</summary>
    private static void FlattenForms(PdfDocument doc)
    {
        // The names are numbered across the document: pages often share one resources dictionary.
        var n = 0;
        // Each placed widget becomes one "q matrix cm /SpFlatN Do Q" command in a per-page buffer,
        // and its form is registered under that name in the page's /XObject resources.
        foreach (var page in doc.Pages.Cast<PdfPage>())
        {
            if (page.Elements.GetArray("/Annots") is not { } annots)
                continue;
            var content = new StringBuilder();
            // Non-widget annotations are collected in their original order; widgets are never
            // kept, whether they get drawn or not.
            var kept = new List<PdfSharp.Pdf.PdfItem>();
            foreach (var item in annots.Elements.ToList())
            {
                if (Dict(item) is not { } annot || annot.Elements.GetName("/Subtype") != "/Widget")
                {
                    kept.Add(item);
                    continue;
                }
                var flag = annot.Elements.GetInteger("/F");
                if ((flag & 2) != 0 || (flag & 32) != 0)
                    continue; // hidden or noview: gone with the field
                var form = AppearanceOf(annot);
                // A widget with no usable appearance, or a /Rect of fewer than four entries, is
                // removed without being drawn, the same as a hidden one.
                if (form is null || annot.Elements.GetArray("/Rect") is not { Elements.Count: >= 4 } rect)
                    continue;
                // Rect values pass through ItemNumber, so indirect numbers work and any
                // non-numeric entry reads as 0.
                var m = PlaceForm(form, Enumerable.Range(0, 4).Select(i => ItemNumber(rect.Elements[i])).ToArray());
                if (m is null)
                    continue;
                // n advances only for widgets actually placed, so names stay unique across every
                // page sharing a resources dictionary.
                var name = $"/SpFlat{n++}";
                // When the page has no /Resources entry of its own, a new empty dictionary is
                // attached to it.
                var resources = page.Elements.GetDictionary("/Resources") ?? new PdfDictionary(doc);
                if (!page.Elements.ContainsKey("/Resources"))
                    page.Elements["/Resources"] = resources;
                if (resources.Elements.GetDictionary("/XObject") is not { } xobjects)
                {
                    xobjects = new PdfDictionary(doc);
                    resources.Elements["/XObject"] = xobjects;
                }
                // An XObject resource must be an indirect object, so an appearance stored directly
                // inside the annotation is registered first.
                if (form.Reference is null)
                    doc.Internals.AddObject(form);
                xobjects.Elements[name] = form.Reference;
                var ci = System.Globalization.CultureInfo.InvariantCulture;
                // Invariant culture and "0.#####" keep a point as the decimal separator and at
                // most five decimals, for example "q 2 0 0 2 50 700 cm /SpFlat0 Do Q".
                content.Append("q ").Append(string.Join(" ", m.Select(x => x.ToString("0.#####", ci)))).Append(" cm ").Append(name).Append(" Do Q\n");
            }
            if (content.Length > 0)
            {
                // A new stream is appended to the page contents, so flattened widgets paint above
                // the existing page; the existing contents go inside q/Q, so a matrix they leave
                // set doesn't move the widgets.
                page.Contents.PrependContent().CreateStream(Encoding.ASCII.GetBytes("q\n"));
                // This Q closes the q prepended to the original contents, so the widget commands
                // start from the page's default matrix.
                content.Insert(0, "Q\n");
                // The new content's bytes are set directly, whether or not the appended item
                // already carries a stream object.
                var stream = page.Contents.AppendContent();
                var bytes = Encoding.ASCII.GetBytes(content.ToString());
                if (stream.Stream is not null)
                    stream.Stream.Value = bytes;
                else
                    stream.CreateStream(bytes);
            }
            // The same /Annots array is refilled in place with the non-widgets; when none remain,
            // the key is removed from the page.
            annots.Elements.Clear();
            foreach (var item in kept)
                annots.Elements.Add(item);
            if (annots.Elements.Count == 0)
                page.Elements.Remove("/Annots");
        }
        // The form dictionary is removed even when no page had widgets, so undrawn fields are
        // discarded along with it.
        doc.Internals.Catalog.Elements.Remove("/AcroForm");
    }

    /// <summary>The appearance stream to replay: /N, resolving the
    /// appearance-state dictionary used for checkboxes and radios.</summary>
    private static PdfDictionary? AppearanceOf(PdfDictionary annot)
    {
        // Only the normal appearance /N is used. If it is a stream, that is the form; otherwise it
        // is a dictionary of states and /AS picks one, so a box with /AS /Yes replays /N /Yes. A
        // missing /AS or missing state gives null.
        var n = Deref(Dict(annot.Elements["/AP"])?.Elements["/N"]);
        if (n is PdfDictionary { Stream: not null } form)
            return form;
        if (n is PdfDictionary states
            && annot.Elements.GetName("/AS") is { Length: > 0 } state)
            return Dict(states.Elements[state]);
        return null;
    }

    /// <summary>Placement matrix for a form into its /Rect: transformed
    /// bbox corners mapped onto the rect, axis-aligned, no rotation or skew.
    /// Null when the form can't be placed.</summary>
    private static double[]? PlaceForm(PdfDictionary form, double[] rect)
    {
        // Example: /BBox [0 0 100 20], no /Matrix, /Rect [50 700 250 740]. The bounds span 100 by
        // 20, so sx = 200/100 = 2 and sy = 40/20 = 2, giving [2 0 0 2 50 700]; corner (0,0) lands
        // at (50,700) and (100,20) at (250,740).
        if (form.Elements.GetArray("/BBox") is not { Elements.Count: >= 4 } bb)
            return null;
        var box = Enumerable.Range(0, 4).Select(i => ItemNumber(bb.Elements[i])).ToArray();
        var m = form.Elements.GetArray("/Matrix") is { Elements.Count: 6 } am
            ? Enumerable.Range(0, 6).Select(i => ItemNumber(am.Elements[i])).ToArray()
            : new[] { 1d, 0d, 0d, 1d, 0d, 0d };
        // All four corners go through /Matrix because a rotating matrix can move the lowest corner
        // anywhere; the axis-aligned bounds of the transformed corners are what get fitted.
        var pts = new[] { (box[0], box[1]), (box[2], box[1]), (box[0], box[3]), (box[2], box[3]) }
            .Select(p => (X: m[0] * p.Item1 + m[2] * p.Item2 + m[4], Y: m[1] * p.Item1 + m[3] * p.Item2 + m[5])).ToList();
        var minX = pts.Min(p => p.X);
        var maxX = pts.Max(p => p.X);
        var minY = pts.Min(p => p.Y);
        var maxY = pts.Max(p => p.Y);
        // A box with no width or height would divide by zero below, so such a form is left
        // undrawn.
        if (maxX - minX < 1e-6 || maxY - minY < 1e-6)
            return null;
        // /Rect corners may be given in either order; taking min and max normalizes them.
        var x0 = Math.Min(rect[0], rect[2]);
        var y0 = Math.Min(rect[1], rect[3]);
        var sx = (Math.Max(rect[0], rect[2]) - x0) / (maxX - minX);
        var sy = (Math.Max(rect[1], rect[3]) - y0) / (maxY - minY);
        // Do applies the form's own /Matrix before this placement, so this matrix only scales and
        // shifts the transformed bounds onto the rectangle.
        return [sx, 0, 0, sy, x0 - minX * sx, y0 - minY * sy];
    }

    private static void DiscardUserDataStep(PdfDocument doc, DiscardUserData o, List<string> notes)
    {
        var catalog = doc.Internals.Catalog;
        if (o.Comments)
        {
            // Annotations carry the comments; interactive forms can't work
            // without their widgets, so the AcroForm goes with them. Links stay.
            foreach (var page in doc.Pages.Cast<PdfPage>())
            {
                if (page.Elements.GetArray("/Annots") is not { } annots)
                    continue;
                // Only /Link annotations survive; widgets, markup, popups and file attachments all
                // go, so the attachment scan below finds none of its annotations left when both
                // options are set.
                var links = annots.Elements.Where(i => Dict(i)?.Elements.GetName("/Subtype") == "/Link").ToList();
                annots.Elements.Clear();
                foreach (var link in links)
                    annots.Elements.Add(link);
                if (links.Count == 0)
                    page.Elements.Remove("/Annots");
            }
            catalog.Elements.Remove("/AcroForm");
        }
        if (o.DocInfo)
        {
            // Every key of the Info dictionary is removed, and so are the /Metadata streams at
            // catalog and page level.
            foreach (var key in doc.Info.Elements.Keys.ToList())
                doc.Info.Elements.Remove(key);
            catalog.Elements.Remove("/Metadata");
            foreach (var page in doc.Pages.Cast<PdfPage>())
                page.Elements.Remove("/Metadata");
        }
        if (o.Attachments)
        {
            // Attachments are reached three ways: the /EmbeddedFiles name tree, the catalog's /AF
            // array, and /FileAttachment annotations on pages; each is removed.
            if (Dict(catalog.Elements["/Names"]) is { } names)
                names.Elements.Remove("/EmbeddedFiles");
            catalog.Elements.Remove("/AF");
            foreach (var page in doc.Pages.Cast<PdfPage>())
            {
                if (page.Elements.GetArray("/Annots") is not { } annots)
                    continue;
                // Matches are collected first so the array isn't changed while it is being
                // enumerated.
                foreach (var item in annots.Elements.Where(i => Dict(i)?.Elements.GetName("/Subtype") == "/FileAttachment").ToList())
                    annots.Elements.Remove(item);
            }
        }
        if (o.ExternalRefs)
        {
            foreach (var page in doc.Pages.Cast<PdfPage>())
            {
                if (page.Elements.GetArray("/Annots") is not { } annots)
                    continue;
                foreach (var item in annots.Elements.ToList())
                {
                    // Only an annotation's /A action is examined; /GoToR, /Launch and /GoToE reach
                    // outside the file, and the whole annotation carrying one is removed.
                    var type = Dict(Dict(item)?.Elements["/A"])?.Elements.GetName("/S");
                    if (type is "/GoToR" or "/Launch" or "/GoToE")
                        annots.Elements.Remove(item);
                }
            }
        }
        if (o.ObjectData || o.PrivateData)
        {
            foreach (var d in AllDictionaries(doc))
            {
                // Image and form XObjects count as object data and every other dictionary counts
                // as private data, so each option clears /PieceInfo from its own half.
                var isXObject = d.Elements.GetName("/Type") == "/XObject"
                    || d.Elements.GetName("/Subtype") is "/Form" or "/Image";
                if ((o.PrivateData && !isXObject) || (o.ObjectData && isXObject))
                    d.Elements.Remove("/PieceInfo");
            }
        }
        if (o.HiddenLayers)
            notes.Add(L.T("Discarding hidden layers isn't available yet."));
    }

    /// <summary>Recompress with Flate, then repair broken links and bookmarks.</summary>
    private static void CleanupStep(PdfDocument doc, CleanUp o, List<string> notes)
    {
        // The page count and the set of page objects are captured before any change, for the local
        // ValidDest used by both the link and the bookmark checks.
        var pages = doc.PageCount;
        var pageSet = new HashSet<PdfObject>(doc.Pages.Cast<PdfPage>(), ReferenceEqualityComparer.Instance);
        if (o.FlateUnencoded || o.LzwToFlate)
        {
            foreach (var d in doc.Internals.GetAllObjects().OfType<PdfDictionary>())
            {
                // Images are skipped here because the image step owns their encoding.
                if (d.Stream is null || d.Elements.GetName("/Subtype") == "/Image")
                    continue;
                var filter = FilterOf(d.Elements, out var chain);
                if (chain)
                    continue;
                // "none" requires the /Filter key to be absent; an empty filter array also yields
                // "" from FilterOf, but since the key exists that stream is left as it is.
                var none = filter == "" && !d.Elements.ContainsKey("/Filter");
                if (!((o.FlateUnencoded && none) || (o.LzwToFlate && filter == "/LZWDecode")))
                    continue;
                // If no decoded bytes can be obtained, the stream is left untouched rather than
                // rewritten.
                if (d.Stream.UnfilteredValue is not { } raw)
                    continue;
                d.Stream.Value = Zlib(raw);
                d.Elements.SetName("/Filter", "/FlateDecode");
                // Old /DecodeParms describe the replaced encoding, and zlib output needs none, so
                // they are removed.
                d.Elements.Remove("/DecodeParms");
                d.Elements.SetInteger("/Length", d.Stream.Value.Length);
            }
        }
        if (o.InvalidLinks)
        {
            // A link whose target page is gone: drop the annotation.
            foreach (var page in doc.Pages.Cast<PdfPage>())
            {
                if (page.Elements.GetArray("/Annots") is not { } annots)
                    continue;
                foreach (var item in annots.Elements.ToList())
                {
                    if (Dict(item) is not { } a || a.Elements.GetName("/Subtype") != "/Link")
                        continue;
                    // The target comes from /Dest, or from a /GoTo action's /D; links with other
                    // action types are never judged.
                    var dest = a.Elements["/Dest"]
                        ?? (Dict(a.Elements["/A"]) is { } act && act.Elements.GetName("/S") == "/GoTo" ? act.Elements["/D"] : null);
                    if (dest is not null && !ValidDest(dest))
                        annots.Elements.Remove(item);
                }
            }
        }
        if (o.InvalidBookmarks && Dict(doc.Internals.Catalog.Elements["/Outlines"]) is { } outlines)
            PruneOutlines(outlines, ValidDest);
        if (o.UnreferencedDests)
            RemoveUnreferencedDests(doc);
        if (o.FastWebView)
            notes.Add(L.T("Fast web view (linearized file) isn't available yet."));
        // An array destination names its page either by object, which must still be a page of this
        // document, or by index, which must be below the page count (with 5 pages, 4 passes and 5
        // fails). A first element of any other kind fails. Named and string destinations pass.
        bool ValidDest(PdfSharp.Pdf.PdfItem dest)
        {
            dest = Deref(dest);
            if (dest is PdfArray arr && arr.Elements.Count > 0)
            {
                if (Deref(arr.Elements[0]) is PdfDictionary pg)
                    return pageSet.Contains(pg);
                return Deref(arr.Elements[0]) is PdfInteger i ? i.Value < pages : false; // page index
            }
            return dest is not null; // named destination: keep
        }
    }

    /// <summary>Splice out outline entries, bottom-up.</summary>
    private static void PruneOutlines(PdfDictionary parent, Func<PdfSharp.Pdf.PdfItem, bool> valid, HashSet<PdfDictionary>? seen = null)
    {
        // Cap the walks: /First and /Next are attacker-controlled, and a
        // crafted cycle would spin here forever.
        var kids = new List<PdfDictionary>();
        // The walk stops after 100000 siblings, and at an entry already walked (a /First or /Next
        // back to an ancestor or a sibling), so a cycle never recurses.
        seen ??= [parent];
        // The same seen set is passed down the recursion, so an entry reachable from two parents
        // is walked under the first one only.
        for (var k = Dict(parent.Elements["/First"]); k is not null && kids.Count < 100000 && seen.Add(k); k = Dict(k.Elements["/Next"]))
            kids.Add(k);
        // keep collects survivors in order and drives both the /Count rewrite and the relinking.
        // Example: an open parent keeping two children, one open with /Count 3 and one closed with
        // /Count -2, gets 2 + 3 + 0 = 5, or -5 if the parent was closed.
        var keep = new List<PdfDictionary>();
        foreach (var k in kids)
        {
            // Children are pruned first, so the /First test below reflects survivors; an entry
            // with a dead target but live children stays as a heading.
            PruneOutlines(k, valid, seen);
            var dest = k.Elements["/Dest"]
                ?? (Dict(k.Elements["/A"]) is { } act && act.Elements.GetName("/S") == "/GoTo" ? act.Elements["/D"] : null);
            // Entries with no destination at all, such as ones using other action types, are kept.
            if (dest is not null && !valid(dest) && k.Elements["/First"] is null)
                continue; // point of the entry is gone and it has no children
            keep.Add(k);
        }
        // An open entry (/Count above 0) counts its kept children and their open descendants; a
        // closed one (below 0) the same, negated.
        if (parent.Elements.GetInteger("/Count") is var count and not 0)
            parent.Elements.SetInteger("/Count", Math.Sign(count) * (keep.Count + keep.Sum(k => Math.Max(0, k.Elements.GetInteger("/Count")))));
        // Nothing removed: the existing links stay untouched.
        if (keep.Count == kids.Count)
            return;
        // Survivors are relinked as a fresh chain: the first loses /Prev, the last loses /Next,
        // and the rest point at their neighbours.
        for (var i = 0; i < keep.Count; i++)
        {
            if (i == 0) keep[i].Elements.Remove("/Prev"); else keep[i].Elements["/Prev"] = keep[i - 1].Reference;
            if (i == keep.Count - 1) keep[i].Elements.Remove("/Next"); else keep[i].Elements["/Next"] = keep[i + 1].Reference;
        }
        // With no survivors, the parent becomes a leaf and loses its /Count as well.
        if (keep.Count == 0)
        {
            parent.Elements.Remove("/First");
            parent.Elements.Remove("/Last");
            parent.Elements.Remove("/Count");
        }
        else
        {
            parent.Elements["/First"] = keep[0].Reference;
            parent.Elements["/Last"] = keep[^1].Reference;
        }
    }

    /// <summary>Drop name-tree and old-style dest entries no annotation,
    /// outline or action refers to.</summary>
    private static void RemoveUnreferencedDests(PdfDocument doc)
    {
        // Collects every name or string found under /Dest or /D in any dictionary, with names
        // stored without their slash; array destinations add nothing, since they don't go through
        // the named tables.
        var used = new HashSet<string>();
        foreach (var d in AllDictionaries(doc))
        {
            foreach (var key in new[] { "/Dest", "/D" })
                if (Deref(d.Elements[key]) is { } dest)
                {
                    if (dest is PdfName n) used.Add(n.Value.TrimStart('/'));
                    else if (dest is PdfString s) used.Add(s.Value);
                }
        }
        // Keys of the old-style /Dests dictionary are compared without their slash, so /Chapter1
        // is kept if /Chapter1 or the string "Chapter1" is used anywhere.
        if (Dict(doc.Internals.Catalog.Elements["/Dests"]) is { } dests)
            foreach (var key in dests.Elements.Keys.ToList())
                if (!used.Contains(key.TrimStart('/')))
                    dests.Elements.Remove(key);
        // The /Names /Dests tree is pruned recursively, starting at depth 0.
        if (Dict(Dict(doc.Internals.Catalog.Elements["/Names"])?.Elements["/Dests"]) is { } tree)
            PruneNameTree(tree, used, 0);
    }

    private static void PruneNameTree(PdfDictionary node, HashSet<string> used, int depth)
    {
        // Returning here leaves any deeper nodes unpruned.
        if (depth > 30)
            return; // cycle or pathological depth
        if (node.Elements.GetArray("/Names") is { } names)
        {
            var keep = new List<PdfSharp.Pdf.PdfItem>();
            // /Names holds key/value pairs; a pair is kept only if its key resolves to a used
            // string, and an unpaired last element is not kept.
            for (var i = 0; i + 1 < names.Elements.Count; i += 2)
                if (Deref(names.Elements[i]) is PdfString s && used.Contains(s.Value))
                {
                    keep.Add(names.Elements[i]);
                    keep.Add(names.Elements[i + 1]);
                }
            // The array is refilled in place, so the node keeps its identity and any references to
            // it stay valid.
            names.Elements.Clear();
            foreach (var k in keep)
                names.Elements.Add(k);
        }
        if (node.Elements.GetArray("/Kids") is { } kids)
            foreach (var kid in kids.Elements.Select(Dict).OfType<PdfDictionary>())
                PruneNameTree(kid, used, depth + 1);
    }

    /// <summary>Share one object between identical ones elsewhere in the
    /// file: images and font programs embedded more than once. Returns how
    /// many objects were folded away.</summary>
    private static int MergeDuplicates(PdfDocument doc)
    {
        // seen maps a content key to the first object with that key; alias maps each later
        // duplicate's reference to that first reference.
        var seen = new Dictionary<string, PdfReference>();
        var alias = new Dictionary<PdfReference, PdfReference>(ReferenceEqualityComparer.Instance);
        foreach (var obj in doc.Internals.GetAllObjects().OfType<PdfDictionary>())
        {
            if (obj.Stream is null || obj.Reference is null)
                continue;
            var subtype = obj.Elements.GetName("/Subtype");
            // Font programs are recognized by /Length1, which TrueType and Type 1 programs carry,
            // or by the compact and OpenType subtypes used for /FontFile3.
            var font = obj.Elements.ContainsKey("/Length1") || subtype is "/Type1C" or "/CIDFontType0C" or "/OpenType";
            if (subtype != "/Image" && !font)
                continue; // content and small objects aren't worth comparing
            // The key joins the stream's SHA-256 with every dictionary entry except /Length,
            // sorted ordinally, so two images with the same bytes but different /Width or
            // /ColorSpace do not merge.
            var dict = string.Join(";", obj.Elements.Keys
                .Where(k => k != "/Length").OrderBy(k => k, StringComparer.Ordinal)
                .Select(k => k + "=" + obj.Elements[k]));
            var key = Convert.ToHexString(SHA256.HashData(obj.Stream.Value)) + "|" + dict;
            // The first object seen wins; every later match is redirected to it.
            if (seen.TryGetValue(key, out var keep))
                alias[obj.Reference] = keep;
            else
                seen[key] = obj.Reference;
        }
        if (alias.Count == 0)
            return 0;
        // Only direct references held in dictionaries and arrays are rewritten; the duplicates are
        // left in place with nothing pointing at them.
        foreach (var d in AllDictionaries(doc).ToList())
            foreach (var key in d.Elements.Keys.ToList())
                if (d.Elements[key] is PdfReference r && alias.TryGetValue(r, out var to))
                    d.Elements[key] = to;
        foreach (var arr in AllArrays(doc))
            for (var i = 0; i < arr.Elements.Count; i++)
                if (arr.Elements[i] is PdfReference r && alias.TryGetValue(r, out var to))
                    arr.Elements[i] = to;
        // The count is of objects redirected, not of references rewritten.
        return alias.Count;
    }

    /// <summary>Every array reachable from the document's objects and the
    /// catalog, nested ones included.</summary>
    private static IEnumerable<PdfArray> AllArrays(PdfDocument doc)
    {
        // Same walk as AllDictionaries, yielding arrays instead; references aren't followed, since
        // every indirect object already starts on the stack, and the identity set stops shared
        // direct structures from being visited twice.
        var seen = new HashSet<PdfObject>(ReferenceEqualityComparer.Instance);
        var stack = new Stack<PdfSharp.Pdf.PdfItem>(doc.Internals.GetAllObjects());
        stack.Push(doc.Internals.Catalog);
        while (stack.Count > 0)
        {
            var item = stack.Pop();
            if (item is PdfReference)
                continue;
            if (item is PdfObject obj && !seen.Add(obj))
                continue;
            if (item is PdfArray arr)
            {
                yield return arr;
                foreach (var e in arr.Elements)
                    if (e is PdfDictionary or PdfArray)
                        stack.Push(e);
            }
            else if (item is PdfDictionary d)
                foreach (var e in d.Elements.Values)
                    if (e is PdfDictionary or PdfArray)
                        stack.Push(e);
        }
    }

    /// <summary>Recompress streams, keeping the smaller output.</summary>
    private static void RecompressStreams(PdfDocument doc)
    {
        // Streams are deflated again at the smallest setting, and the new bytes replace the old
        // only when strictly shorter: a 10000-byte stream coming back at 9400 is replaced, one
        // coming back at 10000 is not.
        foreach (var obj in doc.Internals.GetAllObjects().OfType<PdfDictionary>())
        {
            if (obj.Stream is null || obj.Elements.GetName("/Subtype") == "/Image" // images are handled separately
                || FilterOf(obj.Elements, out var chain) != "/FlateDecode" || chain
                || obj.Elements.ContainsKey("/DecodeParms"))
                continue; // predictor streams need their parms
            // Any failure while decoding or packing leaves that stream as it was, and the loop
            // moves on.
            try
            {
                if (obj.Stream.UnfilteredValue is not { } raw)
                    continue;
                var packed = Zlib(raw);
                if (packed.Length < obj.Stream.Value.Length)
                {
                    obj.Stream.Value = packed;
                    obj.Elements.SetInteger("/Length", packed.Length);
                }
            }
            catch { }
        }
    }

    // --- Images -------------------------------------------------------------

    /// <summary>One recoded image, ready to swap into its dictionary.</summary>
    private sealed record Recoded(byte[] Data, string Filter, int Width, int Height,
        int Bpc, string? ColorSpace, PdfDictionary? Parms);

    /// <summary>Run the whole optimization off the calling thread.</summary>
    public static Task<OptimizeResult> RunAsync(string input, string target, OptimizeOptions o,
        IProgress<(string Status, int Done, int Total)>? progress = null, CancellationToken ct = default)
        => Task.Run(() => Run(input, target, o, progress, ct), ct);

    /// <summary>
    /// Steps run in a fixed order. Discards and font unembedding come before images, and cleanup
    /// comes after them, so stream recompression sees the final image data skipped and the
    /// duplicate check hashes the recoded images.
    /// </summary>
    private static OptimizeResult Run(string input, string target, OptimizeOptions o,
        IProgress<(string Status, int Done, int Total)>? progress, CancellationToken ct)
    {
        var before = new FileInfo(input).Length;
        var notes = new List<string>();
        progress?.Report((L.T("Reading the document"), 0, 0));
        int pages, images = 0, recoded = 0, fonts = 0, merged = 0;
        // A fresh GUID gives each run its own temporary file, and the target is written only once
        // Verify has passed.
        var tmp = Path.Combine(Path.GetTempPath(), $"signpdf_opt_{Guid.NewGuid():N}.pdf");
        try
        {
            // The using block ends before Verify, so the document is disposed once it has been
            // saved.
            using (var doc = PdfStamper.OpenForStamping(input, null))
            {
                pages = doc.PageCount;
                // The signature check runs before any step edits the document.
                if (PdfStamper.HasDigitalSignature(doc))
                    notes.Add(L.T("The document was digitally signed: the signature is no longer valid in the compressed file."));
                if (o.Discard)
                    DiscardObjectsStep(doc, o.Objects, notes);
                if (o.UserData)
                    DiscardUserDataStep(doc, o.User, notes);
                if (o.Fonts)
                    fonts = UnembedFonts(doc, o.Unembed);
                // Cancellation is checked between steps; inside the image step it is passed on to
                // the parallel loop.
                ct.ThrowIfCancellationRequested();
                if (o.Images)
                    (images, recoded) = ImagesStep(doc, o, progress, ct);
                ct.ThrowIfCancellationRequested();
                if (o.Cleanup)
                    CleanupStep(doc, o.Clean, notes);
                if (o.Cleanup && o.Clean.OptimizeContent)
                    merged = MergeDuplicates(doc);
                // Only the strings TryVersion knows change the version; any other value leaves it
                // as read.
                if (o.Version != "keep" && TryVersion(o.Version, out var version))
                    doc.Version = version;
                // "none" turns compression off; any other mode compresses content streams, and
                // "full" also repacks existing Flate streams. Without Cleanup the mode is "keep".
                var objectMode = o.Cleanup ? o.Clean.ObjectCompression : "keep";
                doc.Options.NoCompression = objectMode == "none";
                doc.Options.CompressContentStreams = objectMode != "none";
                doc.Options.FlateEncodeMode = PdfFlateEncodeMode.BestCompression;
                if (objectMode == "full")
                    RecompressStreams(doc);
                progress?.Report((L.T("Saving"), 0, 0));
                doc.Save(tmp);
            }
            ct.ThrowIfCancellationRequested();
            // Verify throws on a missing page or a visible difference, which skips the copy, so an
            // existing target is left untouched; the finally still removes the temporary file.
            Verify(input, tmp, pages, progress, ct);
            var after = new FileInfo(tmp).Length;
            File.Copy(tmp, target, overwrite: true);
            return new OptimizeResult(target, before, after, images, recoded, fonts, merged, notes);
        }
        finally
        {
            // Runs on every path, before the temporary file is deleted; a failed delete is
            // ignored.
            PdfRasterizer.Forget(tmp);
            try { File.Delete(tmp); } catch { }
        }
    }

    /// <summary>
    /// Example: "1.6" gives 16 and true; "keep" or "1.3" gives 0 and false.
    /// </summary>
    private static bool TryVersion(string s, out int v)
    {
        v = s switch { "1.4" => 14, "1.5" => 15, "1.6" => 16, "1.7" => 17, "2.0" => 20, _ => 0 };
        return v > 0;
    }

    private static void Verify(string original, string result, int pages,
        IProgress<(string Status, int Done, int Total)>? progress, CancellationToken ct)
    {
        // Page geometry is read from the result, and both files are rendered at the same pixel
        // width per page.
        var geoms = PdfStamper.ReadPages(result).Pages;
        if (geoms.Count != pages)
            throw new InvalidOperationException(L.T("The compressed file doesn't have all the pages. It wasn't saved."));
        try
        {
            for (var p = 0; p < pages; p++)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report((L.T("Checking pages"), p, pages));
                // The renderer takes a pixel width: 160 dpi is the shown page width in points
                // (1/72 inch) times 160 / 72.
                var width = (int)Math.Round(geoms[p].VisualWidth * 160 / 72);
                using var a = PdfRasterizer.RenderAsync(original, p, width).GetAwaiter().GetResult();
                using var b = PdfRasterizer.RenderAsync(result, p, width).GetAwaiter().GetResult();
                // The threshold is on the average per-channel difference, on a 0 to 255 scale.
                if (MeanDifference(a, b) > 18)
                    throw new InvalidOperationException(L.T("Page {0} looks different after compression. The file wasn't saved; try a higher image quality.", p + 1));
            }
        }
        finally
        {
            // Runs whether the loop finished or threw.
            PdfRasterizer.Forget(result);
        }
    }

    /// <summary>
    /// Widths must match exactly, but heights may differ by one row from rounding; any larger
    /// mismatch returns 255, which always fails the check. Example: one channel off by 90 on every
    /// pixel, with the other two equal, averages 90 / 3 = 30, above 18.
    /// </summary>
    private static double MeanDifference(System.Drawing.Bitmap a, System.Drawing.Bitmap b)
    {
        if (a.Width != b.Width || Math.Abs(a.Height - b.Height) > 1)
            return 255;
        var w = a.Width;
        var h = Math.Min(a.Height, b.Height);
        var pa = Pixels(a, w, h);
        var pb = Pixels(b, w, h);
        long sum = 0;
        for (var i = 0; i < pa.Length; i++)
            if ((i & 3) != 3) // skip alpha
                sum += Math.Abs(pa[i] - pb[i]);
        return (double)sum / (w * h * 3);
    }

    /// <summary>
    /// Requesting Format32bppArgb gives four bytes per pixel with alpha in every fourth byte, which
    /// is why MeanDifference skips index 3 of each group.
    /// </summary>
    private static byte[] Pixels(System.Drawing.Bitmap bmp, int w, int h)
    {
        var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h),
            System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            var buf = new byte[w * 4 * h];
            for (var y = 0; y < h; y++)
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, buf, y * w * 4, w * 4);
            return buf;
        }
        finally
        {
            bmp.UnlockBits(data);
        }
    }

    /// <summary>A non-clashing sibling of the input for the result.</summary>
    public static string TargetFor(string input)
    {
        // Example: "report.pdf" becomes "report (comprimat).pdf", then "report (comprimat 2).pdf",
        // "report (comprimat 3).pdf" and so on, until the name is unused in that folder.
        var dir = Path.GetDirectoryName(input) ?? ".";
        var name = Path.GetFileNameWithoutExtension(input);
        var target = Path.Combine(dir, name + " (comprimat).pdf");
        for (var i = 2; File.Exists(target); i++)
            target = Path.Combine(dir, $"{name} (comprimat {i}).pdf");
        return target;
    }

    // --- dictionary helpers shared by the steps -----------------------------

    private static PdfSharp.Pdf.PdfItem? Deref(PdfSharp.Pdf.PdfItem? item) => item is PdfReference r ? r.Value : item;
    /// <summary>
    /// Resolves one level of reference; a value that isn't a dictionary gives null.
    /// </summary>
    private static PdfDictionary? Dict(PdfSharp.Pdf.PdfItem? item) => Deref(item) as PdfDictionary;

    /// <summary>
    /// Depth-first walk from every indirect object plus the catalog, descending into direct nested
    /// dictionaries and arrays. References are skipped because their targets are already on the
    /// stack, and the identity set visits each object once. Dictionaries are yielded before their
    /// children are pushed.
    /// </summary>
    private static IEnumerable<PdfDictionary> AllDictionaries(PdfDocument doc)
    {
        var seen = new HashSet<PdfObject>(ReferenceEqualityComparer.Instance);
        var stack = new Stack<PdfSharp.Pdf.PdfItem>(doc.Internals.GetAllObjects());
        stack.Push(doc.Internals.Catalog);
        while (stack.Count > 0)
        {
            var item = stack.Pop();
            if (item is PdfReference)
                continue;
            if (item is PdfObject obj && !seen.Add(obj))
                continue;
            if (item is PdfDictionary d)
            {
                yield return d;
                foreach (var e in d.Elements.Values)
                    if (e is PdfDictionary or PdfArray)
                        stack.Push(e);
            }
            else if (item is PdfArray arr)
                foreach (var e in arr.Elements)
                    if (e is PdfDictionary or PdfArray)
                        stack.Push(e);
        }
    }

    // --- Images -------------------------------------------------------------

    private static (int Total, int Changed) ImagesStep(PdfDocument doc, OptimizeOptions o,
        IProgress<(string Status, int Done, int Total)>? progress, CancellationToken ct)
    {
        // Resolutions are measured before any image changes, since the walk reads each image's
        // /Width and /Height.
        progress?.Report((L.T("Analyzing images"), 0, 0));
        // Shown resolution per image, from the page contents and the forms
        // they draw.
        var ppi = ImageResolutions(doc);
        // Only indirect image streams are recoded; inline images inside content streams are left
        // alone.
        var imgs = doc.Internals.GetAllObjects().OfType<PdfDictionary>()
            .Where(d => d.Elements.GetName("/Subtype") == "/Image" && d.Stream is not null)
            .ToList();
        var results = new System.Collections.Concurrent.ConcurrentDictionary<PdfDictionary, Recoded>(ReferenceEqualityComparer.Instance);
        var done = 0;
        // Leaves one core free, with a minimum of one worker.
        var po = new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) };
        // Workers only read the document and write into results; Apply runs after the loop on one
        // thread, so the document is only modified there.
        Parallel.ForEach(imgs, po, img =>
        {
            try
            {
                // Absent means no draw seen: a mask (multiplied by a fill),
                // not a resolution that fails the thresholds.
                var r = Recode(img, ppi.TryGetValue(img, out var p) ? p : 0, o);
                if (r is not null)
                    results[img] = r;
            }
            catch { }
            var n = Interlocked.Increment(ref done);
            // Progress is reported once every 20 finished images.
            if (n % 20 == 0)
                progress?.Report((L.T("Compressing images"), n, imgs.Count));
        });
        foreach (var (img, r) in results)
            Apply(img, r);
        // Total counts every image stream, and Changed counts the ones replaced.
        return (imgs.Count, results.Count);
    }

    /// <summary>
    /// /DecodeParms is always removed and set again only when the encoder supplied some; an image
    /// mask doesn't get /BitsPerComponent or /ColorSpace set. A null color space leaves the
    /// existing entry as it was.
    /// </summary>
    private static void Apply(PdfDictionary img, Recoded r)
    {
        var el = img.Elements;
        img.Stream!.Value = r.Data;
        el.SetInteger("/Length", r.Data.Length);
        el.SetName("/Filter", r.Filter);
        el.Remove("/DecodeParms");
        if (r.Parms is not null)
            el["/DecodeParms"] = r.Parms;
        el.SetInteger("/Width", r.Width);
        el.SetInteger("/Height", r.Height);
        if (!el.GetBoolean("/ImageMask"))
        {
            el.SetInteger("/BitsPerComponent", r.Bpc);
            if (r.ColorSpace is not null)
                el.SetName("/ColorSpace", r.ColorSpace);
        }
    }

    /// <summary>The resolution each image is shown at: the geometry of every
    /// draw, through the graphics state and nested forms. An image drawn with
    /// several matrices is judged at its lowest resolution.</summary>
    private static Dictionary<PdfDictionary, double> ImageResolutions(PdfDocument doc)
    {
        // A page whose contents fail to parse is skipped, and its images stay unmeasured unless
        // drawn elsewhere.
        var res = new Dictionary<PdfDictionary, double>(ReferenceEqualityComparer.Instance);
        foreach (var page in doc.Pages.Cast<PdfPage>())
        {
            try
            {
                // Join the whole stream, not each fragment: an operator
                // spanning the fragment that holds it would be lost per piece.
                using var ms = new MemoryStream();
                foreach (var frag in ((PdfArray)page.Contents).Elements.Select(Dict).OfType<PdfDictionary>())
                {
                    if (frag.Stream?.UnfilteredValue is { } c)
                        ms.Write(c);
                    ms.WriteByte((byte)'\n');
                }
                // The walk starts from the identity matrix, so sizes come out in default
                // user-space points.
                Walk(page.Elements.GetDictionary("/Resources"), ms.ToArray(), [1, 0, 0, 1, 0, 0], res, 0);
            }
            catch { }
        }
        return res;
    }

    private static void Walk(PdfDictionary? resources, byte[] content, double[] start,
        Dictionary<PdfDictionary, double> res, int depth)
    {
        // Nesting deeper than 8 forms is ignored, which also bounds forms that draw themselves.
        if (depth > 8)
            return;
        var seq = ContentReader.ReadContent(content);
        var ctm = start;
        var stack = new Stack<double[]>();
        foreach (var obj in seq)
        {
            if (obj is not COperator op)
                continue;
            switch (op.OpCode.Name)
            {
                // q saves the current matrix and Q restores it; an unmatched Q is ignored.
                case "q":
                    stack.Push(ctm);
                    break;
                case "Q":
                    if (stack.Count > 0)
                        ctm = stack.Pop();
                    break;
                // The operand matrix is multiplied before the current one, so the new transform
                // applies first, as cm specifies.
                case "cm":
                    if (op.Operands.Count == 6)
                        ctm = Multiply([.. Enumerable.Range(0, 6).Select(i => Number(op.Operands[i]))], ctm);
                    break;
                case "Do":
                    if (op.Operands.Count != 1 || op.Operands[0] is not CName cn)
                        break;
                    // Only named XObjects in the current resources are resolved; a name missing
                    // from them is skipped.
                    if (resources?.Elements.GetDictionary("/XObject")?.Elements.GetDictionary(cn.Name) is not { } x)
                        break;
                    if (x.Elements.GetName("/Subtype") == "/Image")
                    {
                        // Unit square through the CTM: side lengths in points.
                        var wp = Math.Sqrt(ctm[0] * ctm[0] + ctm[1] * ctm[1]);
                        var hp = Math.Sqrt(ctm[2] * ctm[2] + ctm[3] * ctm[3]);
                        var pw = x.Elements.GetInteger("/Width");
                        var ph = x.Elements.GetInteger("/Height");
                        if (wp >= 0.01 && hp >= 0.01 && pw > 0 && ph > 0)
                        {
                            // Example: 2400 × 1200 pixels drawn 288 points (4 inches) wide and 216
                            // points (3 inches) tall gives 600 and 400; the lower, 400, is
                            // recorded.
                            var p = Math.Min(pw / (wp / 72), ph / (hp / 72));
                            // An image drawn several times keeps its lowest resolution, so
                            // downsampling never hurts its largest appearance.
                            res[x] = res.TryGetValue(x, out var old) ? Math.Min(old, p) : p;
                        }
                    }
                    else if (x.Elements.GetName("/Subtype") == "/Form" && x.Stream?.UnfilteredValue is { } fc)
                    {
                        var m = x.Elements.GetArray("/Matrix") is { Elements.Count: 6 } am
                            ? Enumerable.Range(0, 6).Select(i => ItemNumber(am.Elements[i])).ToArray()
                            : new[] { 1d, 0d, 0d, 1d, 0d, 0d };
                        // A form without /Resources uses its parent's, and its /Matrix is applied
                        // before the current transform.
                        Walk(x.Elements.GetDictionary("/Resources") ?? resources, fc, Multiply(m, ctm), res, depth + 1);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Operands that aren't numbers read as 0.
    /// </summary>
    private static double Number(CObject o) => o switch
    {
        CInteger i => i.Value,
        CReal re => re.Value,
        _ => 0,
    };

    /// <summary>
    /// Follows a reference first; anything non-numeric reads as 0.
    /// </summary>
    private static double ItemNumber(PdfSharp.Pdf.PdfItem? i) => Deref(i) switch
    {
        PdfInteger n => n.Value,
        PdfReal r => r.Value,
        PdfLongInteger l => l.Value,
        _ => 0,
    };

    /// <summary>Affine product a × b (both: six numbers, row-vector form).</summary>
    private static double[] Multiply(double[] a, double[] b) =>
        [a[0] * b[0] + a[1] * b[2],
         a[0] * b[1] + a[1] * b[3],
         a[2] * b[0] + a[3] * b[2],
         a[2] * b[1] + a[3] * b[3],
         a[4] * b[0] + a[5] * b[2] + b[4],
         a[4] * b[1] + a[5] * b[3] + b[5]];

    /// <summary>
    /// Returns null to leave the image untouched. It chooses a policy by class (mono, gray or
    /// color), decides on downsampling and encoding, decodes, resizes and encodes, and finally may
    /// reject a result that isn't smaller.
    /// </summary>
    private static Recoded? Recode(PdfDictionary img, double ppi, OptimizeOptions o)
    {
        var el = img.Elements;
        var filter = FilterOf(el, out var chain);
        if (chain)
            return null;
        // An image mask carries no /BitsPerComponent and is always one bit deep.
        var mask = el.GetBoolean("/ImageMask");
        var bpc = mask ? 1 : el.GetInteger("/BitsPerComponent");
        var comps = Components(el, out var cs, out var supported);
        if (!mask && !supported)
            return null;
        // Images whose samples are read through /Decode, /SMaskInData or a color-key /Mask array
        // are left as they are.
        if (el.ContainsKey("/Decode") || el.ContainsKey("/SMaskInData") || el.GetArray("/Mask") is not null)
            return null;
        if (filter == "/JPXDecode")
            bpc = 8; // JPX data doesn't carry it
        // Mono covers masks and any 1-bit image; tone images must be 8 bits per component to be
        // handled.
        bool mono = mask || bpc == 1, tone = !mono;
        if (tone && bpc != 8)
            return null;
        // A missing color space is accepted only for JPEG and JPEG 2000 data, whose streams carry
        // their own.
        if (tone && comps == 0 && filter != "/JPXDecode")
            return null; // an unknown color space in a raw stream
        // One component selects the gray policy; three, or none as with a JPEG without
        // /ColorSpace, selects color.
        var (down, keepPpi, above, enc, quality) = mono ? (o.Mono.Downsample, o.Mono.Ppi, o.Mono.Above, o.Mono.Compression, o.Mono.Quality)
            : comps == 1 ? (o.Gray.Downsample, o.Gray.Ppi, o.Gray.Above, o.Gray.Compression, o.Gray.Quality)
                         : (o.Color.Downsample, o.Color.Ppi, o.Color.Above, o.Color.Compression, o.Color.Quality);
        // Downsampling needs a measured resolution above the "Above" limit. With a limit of 225
        // and a target of 150, an image shown at 300 ppi is halved, while one at 200 ppi keeps its
        // size.
        var downsample = down != "off" && ppi > 0 && ppi > above && keepPpi > 0;
        // With no resize and "keep" as the encoding, there is nothing to do.
        if (!downsample && enc == "keep")
            return null;
        if (enc is "jbig2" or "ccitt3")
            enc = "ccitt4"; // no JBIG2 or Group 3 encoder
        var width = el.GetInteger("/Width");
        var height = el.GetInteger("/Height");
        var data = img.Stream!.Value;
        // The decoded bitmap is disposed when the method returns.
        using var decoded = Decode(filter, data, img, width, height, comps, bpc, mono);
        if (decoded is null)
            return null;
        var src = decoded;
        SKBitmap? scaled = null;
        if (downsample)
        {
            // Example: shown at 300 ppi with a target of 150, the scale is 0.5, so 2400 × 1200
            // pixels become 1200 × 600; no side goes below 1.
            var scale = keepPpi / ppi;
            var w = Math.Max(1, (int)Math.Round(src.Width * scale));
            var h = Math.Max(1, (int)Math.Round(src.Height * scale));
            // "subsample" picks nearest pixels, "average" uses linear filtering with mipmaps, and
            // any other mode uses Mitchell bicubic.
            var sampling = down switch
            {
                "subsample" => new SKSamplingOptions(SKFilterMode.Nearest),
                "average" => new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear),
                _ => new SKSamplingOptions(SKCubicResampler.Mitchell),
            };
            scaled = src.Resize(new SKImageInfo(w, h, src.ColorType, src.AlphaType), sampling);
            if (scaled is null)
                return null;
            src = scaled;
        }
        try
        {
            // "keep" combined with a resize re-encodes in the source's family: JPEG stays JPEG,
            // JPEG 2000 stays JPEG 2000, and everything else becomes Flate.
            if (enc == "keep")
                enc = filter switch { "/DCTDecode" => "jpeg", "/JPXDecode" => "jpeg2000", "/CCITTFaxDecode" => "ccitt4", _ => "zip" };
            // A mono image can't be stored as JPEG, so it falls back to Flate.
            if (mono && enc is "jpeg" or "jpeg2000")
                enc = "zip";
            // The image is encoded as gray when it has one component, or when it has no declared
            // space and the decoded bitmap came out as Gray8, as a grayscale JPEG does.
            var result = mono ? EncodeMono(src, enc, mask)
                : EncodeTone(src, enc, quality, comps == 1 || (comps == 0 && src.ColorType == SKColorType.Gray8), cs);
            if (result is null)
                return null;
            // The comparison is with the stored, still-encoded bytes of the original stream.
            if (o.OnlyIfSmaller && result.Data.Length >= data.Length)
                return null;
            return result;
        }
        finally
        {
            scaled?.Dispose();
        }
    }

    /// <summary>The single filter name, "" for none; chained filters set the flag.</summary>
    private static string FilterOf(PdfDictionary.DictionaryElements el, out bool chain)
    {
        // Example: /FlateDecode or [/FlateDecode] gives "/FlateDecode"; [/ASCII85Decode
        // /FlateDecode] gives "" with chain set; an absent or empty filter gives "" with chain
        // clear.
        chain = false;
        var f = Deref(el["/Filter"]);
        if (f is PdfName n)
            return n.Value;
        if (f is PdfArray arr)
        {
            if (arr.Elements.Count == 1 && Deref(arr.Elements[0]) is PdfName one)
                return one.Value;
            chain = arr.Elements.Count > 1;
            return "";
        }
        return "";
    }

    /// <summary>Components per pixel of the image's color space: 0 when it is
    /// implicit or unsupported, the flag telling which. The name is set for a
    /// calibrated or ICC space, which a recoded image keeps.</summary>
    private static int Components(PdfDictionary.DictionaryElements el, out string? cs, out bool supported)
    {
        // A non-null cs tells the encoders to leave the image's existing /ColorSpace entry in
        // place. For example, [/ICCBased obj] whose stream has /N 3 returns 3 with cs "/ICCBased".
        cs = null;
        supported = true;
        // An absent color space counts as supported with 0 components, which Recode accepts only
        // for JPEG and JPEG 2000 data.
        if (Deref(el["/ColorSpace"]) is not { } item)
            return 0; // implicit (DCT, JPX)
        switch (item)
        {
            case PdfName n:
                switch (n.Value)
                {
                    case "/DeviceGray" or "/CalGray": return 1;
                    case "/DeviceRGB" or "/CalRGB": return 3;
                    default:
                        supported = false; // CMYK and the rest
                        return 0;
                }
            // cs is set from any array's family name, but only CalGray, CalRGB and 1- or 3-channel
            // ICC return a count; anything else falls through to unsupported.
            case PdfArray { Elements.Count: >= 2 } arr:
                cs = (Deref(arr.Elements[0]) as PdfName)?.Value;
                switch (Deref(arr.Elements[0]) as PdfName)
                {
                    case { Value: "/CalGray" }:
                        return 1;
                    case { Value: "/CalRGB" }:
                        return 3;
                    case { Value: "/ICCBased" } when Dict(arr.Elements[1]) is { } p
                        && p.Elements.GetInteger("/N") is var n and (1 or 3):
                        return n;
                }
                break;
        }
        supported = false; // Indexed, DeviceN, Separation, unknown
        return 0;
    }

    /// <summary>The source raster: 8-bit gray or RGBA for tone images,
    /// 8-bit black and white for mono ones, null for filters it can't
    /// read.</summary>
    private static SKBitmap? Decode(string filter, byte[] data, PdfDictionary img,
        int w, int h, int comps, int bpc, bool mono)
    {
        // JPEG and JPEG 2000 are decoded from the stored bytes; Flate, LZW and unfiltered data
        // come through UnfilteredValue and are unpacked by hand below.
        switch (filter)
        {
            case "/DCTDecode":
                if (SKBitmap.Decode(data) is not { } jpg)
                    return null;
                // A one-component image whose JPEG decoded in color is converted to Gray8, and the
                // color copy is disposed.
                if (comps == 1 && jpg.ColorType != SKColorType.Gray8)
                {
                    var g = jpg.Copy(SKColorType.Gray8);
                    jpg.Dispose();
                    return g;
                }
                return jpg;
            case "/JPXDecode":
                // The image factory is registered before the first JPEG 2000 decode; a failed
                // registration is ignored and not retried.
                if (!_j2kReady)
                {
                    try
                    {
                        CoreJ2K.Util.ImageFactory.Register(new CoreJ2K.Util.SKBitmapImageCreator());
                    }
                    catch { }
                    _j2kReady = true;
                }
                return CoreJ2K.J2kImage.FromBytes(data).As<SKBitmap>();
            case "/FlateDecode" or "/LZWDecode" or "": break;
            default: return null; // CCITT (repacking it to run coding needs a fax decoder)
        }
        // A missing decode or a non-positive size gives null, which leaves the image as it was.
        if (img.Stream!.UnfilteredValue is not { } raw || w <= 0 || h <= 0)
            return null;
        if (mono)
        {
            // Rows are byte-aligned; bit 1 means white, bit 0 black.
            var stride = (w + 7) / 8;
            // Example: a width of 10 gives a stride of 2 bytes; pixel x = 9 reads byte 1 with mask
            // 0x80 >> 1 = 0x40.
            if (raw.Length < stride * h)
                return null;
            var bmp = new SKBitmap(w, h, SKColorType.Gray8, SKAlphaType.Opaque);
            var pix = new byte[w * h];
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                    pix[y * w + x] = (raw[y * stride + x / 8] & (0x80 >> (x & 7))) != 0 ? (byte)255 : (byte)0;
            System.Runtime.InteropServices.Marshal.Copy(pix, 0, bmp.GetPixels(), pix.Length);
            return bmp;
        }
        if (comps == 1)
        {
            // Data longer than w × h is accepted, and only the first w × h bytes are copied.
            if (raw.Length < w * h)
                return null;
            var bmp = new SKBitmap(w, h, SKColorType.Gray8, SKAlphaType.Opaque);
            System.Runtime.InteropServices.Marshal.Copy(raw, 0, bmp.GetPixels(), w * h);
            return bmp;
        }
        if (comps == 3)
        {
            if (raw.Length < w * h * 3)
                return null;
            var bmp = new SKBitmap(w, h, SKColorType.Rgba8888, SKAlphaType.Opaque);
            var pix = new byte[w * h * 4];
            // Packed RGB is expanded to RGBA with alpha fixed at 255, to match the Rgba8888
            // bitmap.
            for (int i = 0, p = 0; i < w * h; i++, p += 3)
            {
                pix[i * 4] = raw[p];
                pix[i * 4 + 1] = raw[p + 1];
                pix[i * 4 + 2] = raw[p + 2];
                pix[i * 4 + 3] = 255;
            }
            System.Runtime.InteropServices.Marshal.Copy(pix, 0, bmp.GetPixels(), pix.Length);
            return bmp;
        }
        return null;
    }

    /// <summary>
    /// Any value not listed, including a medium setting, maps to 65.
    /// </summary>
    private static int JpegQuality(string q) => q switch
    {
        "minimum" => 25,
        "low" => 45,
        "high" => 82,
        "maximum" => 92,
        _ => 65,
    };

    private static Recoded? EncodeTone(SKBitmap src, string comp, string quality,
        bool gray, string? cs)
    {
        // The bitmap is converted first so the layouts below hold: 1 byte per pixel for gray, 4
        // for RGBA.
        using var conv = gray && src.ColorType != SKColorType.Gray8 ? src.Copy(SKColorType.Gray8)
            : !gray && src.ColorType != SKColorType.Rgba8888 ? src.Copy(SKColorType.Rgba8888) : null;
        var bmp = conv ?? src;
        var (w, h) = (bmp.Width, bmp.Height);
        var space = cs ?? (gray ? "/DeviceGray" : "/DeviceRGB");
        switch (comp)
        {
            case "jpeg":
                // If Skia's JPEG encoder returns nothing, the result is null and the image stays
                // as it was.
                using (var enc = bmp.Encode(SKEncodedImageFormat.Jpeg, JpegQuality(quality)))
                    return enc is null ? null : new Recoded(enc.ToArray(), "/DCTDecode", w, h, 8, cs is null ? space : null, null);
            case "jpeg2000":
            {
                if (!_j2kReady)
                {
                    try
                    {
                        CoreJ2K.Util.ImageFactory.Register(new CoreJ2K.Util.SKBitmapImageCreator());
                    }
                    catch { }
                    _j2kReady = true;
                }
                // The JPEG 2000 encoder runs with its default parameters plus lossless mode.
                var parms = new CoreJ2K.j2k.util.ParameterList(CoreJ2K.J2kImage.GetDefaultEncoderParameterList()) { ["lossless"] = "on" };
                return new Recoded(CoreJ2K.J2kImage.ToBytes(bmp, parms), "/JPXDecode", w, h, 8, cs is null ? space : null, null);
            }
            default:
            {
                // For Flate, gray bytes are used as they are, while RGBA drops every fourth byte
                // to give packed RGB.
                var bytes = bmp.Bytes;
                byte[] raw;
                if (gray)
                    raw = bytes;
                else // RGBX to RGB
                {
                    raw = new byte[w * h * 3];
                    for (int i = 0, p = 0; i < w * h; i++, p += 3)
                    {
                        raw[p] = bytes[i * 4];
                        raw[p + 1] = bytes[i * 4 + 1];
                        raw[p + 2] = bytes[i * 4 + 2];
                    }
                }
                return new Recoded(Zlib(raw), "/FlateDecode", w, h, 8, cs is null ? space : null, null);
            }
        }
    }

    /// <summary>
    /// Gray values of 128 and up become a set bit (white) and lower values a clear bit (black), so
    /// 200 gives 1 and 90 gives 0, the same convention Decode reads.
    /// </summary>
    private static Recoded? EncodeMono(SKBitmap src, string comp, bool mask)
    {
        using var conv = src.ColorType != SKColorType.Gray8 ? src.Copy(SKColorType.Gray8) : null;
        var bmp = conv ?? src;
        var (w, h) = (bmp.Width, bmp.Height);
        var stride = (w + 7) / 8;
        var bytes = bmp.Bytes;
        var bits = new byte[stride * h];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
                if (bytes[y * w + x] >= 128)
                    bits[y * stride + x / 8] |= (byte)(0x80 >> (x & 7));
        // An image mask must carry no color space; other mono images are written as DeviceGray.
        var cs = mask ? null : "/DeviceGray";
        switch (comp)
        {
            case "ccitt4":
                var parms = new PdfDictionary();
                // /K -1 selects CCITT Group 4 coding, and /Columns and /Rows give the bitmap size.
                parms.Elements.SetInteger("/K", -1);
                parms.Elements.SetInteger("/Columns", w);
                parms.Elements.SetInteger("/Rows", h);
                return new Recoded(Ccitt4.Encode(bits, w, h), "/CCITTFaxDecode", w, h, 1, cs, parms);
            case "rle":
                return new Recoded(Ccitt4.RunLength(bits), "/RunLengthDecode", w, h, 1, cs, null);
            default:
                return new Recoded(Zlib(bits), "/FlateDecode", w, h, 1, cs, null);
        }
    }

    /// <summary>
    /// ZLibStream writes the zlib header and checksum that FlateDecode expects; leaveOpen keeps the
    /// memory stream readable after the compressor is disposed and flushed.
    /// </summary>
    private static byte[] Zlib(byte[] raw)
    {
        using var ms = new MemoryStream();
        using (var z = new ZLibStream(ms, CompressionLevel.SmallestSize, leaveOpen: true))
            z.Write(raw);
        return ms.ToArray();
    }
}
