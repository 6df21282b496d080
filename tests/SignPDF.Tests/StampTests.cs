/*
 * Renders stamps through StampDesigner and checks the bitmaps pixel by pixel. Slot builds a slot
 * of one style at that style's default size. Ink lists every non-transparent pixel, and Diff
 * compares two renders on the positions either one inks. The theory gives each text element its
 * own colour and checks that the elements' average rows follow the style's stacking order. The
 * facts cover date formatting, border count, rotation, the realistic texture, witness and review
 * marks, imported signatures, the StampLibrary cache and the stamp file round trip.
 */
using System.Text.Json;
using SignPDF;

namespace SignPDF.Tests;

public class StampTests
{
    /// <summary>
    /// The slot starts at the style's default size with fixed inner text; callers change Design
    /// afterwards for each case.
    /// </summary>
    static StampSlot Slot(StampStyle st, string date = "13.12.2026")
    {
        var (w, h) = StampDesigner.DefaultSize(st);
        return new StampSlot { Design = new StampDesign { Style = st, WidthMm = w, HeightMm = h }, InnerText = "APPROVED", Date = date };
    }

    /// <summary>
    /// Walks every pixel with GetPixel, so the cost grows with bitmap area; it yields only pixels
    /// with alpha above zero, row by row.
    /// </summary>
    static IEnumerable<(int X, int Y, Color C)> Ink(Bitmap b)
    {
        for (var y = 0; y < b.Height; y++)
            for (var x = 0; x < b.Width; x++)
                if (b.GetPixel(x, y) is { A: > 0 } c) yield return (x, y, c);
    }

    /// <summary>
    /// Only positions inked in at least one image are compared, so areas blank in both are skipped;
    /// the result is each distinct position whose colour differs.
    /// </summary>
    static (int X, int Y)[] Diff(Bitmap a, Bitmap b) =>
        Ink(a).Concat(Ink(b)).Select(p => (p.X, p.Y)).Distinct().Where(p => a.GetPixel(p.X, p.Y) != b.GetPixel(p.X, p.Y)).ToArray();

    // Each text element gets a colour of its own; its solid pixels must sit in the order the style stacks them.
    [Theory]
    [InlineData(StampStyle.Round, "company,inner,date,bottom")]
    [InlineData(StampStyle.Square, "company,line2,line3,inner,date")]
    [InlineData(StampStyle.Rectangle, "company,line2,line3,inner,date")]
    [InlineData(StampStyle.Oval, "company,line2,line3,inner,date")]
    [InlineData(StampStyle.Registry, "company,line2,inner,date")]
    [InlineData(StampStyle.Dater, "company,date,inner")]
    [InlineData(StampStyle.CustomSignature, "name,company,date")]
    public void EachStyleDrawsItsTextsTopToBottomAt12PxPerMm(StampStyle st, string order)
    {
        var slot = Slot(st);
        var names = order.Split(',');
        for (var i = 0; i < names.Length; i++)
            StampDesigner.El(slot.Design, StampDesigner.KeyFor(st, names[i])).Color = Color.FromArgb(255, 40 * i, 250 - 40 * i, 17);
        using var bmp = StampDesigner.Render(slot, new AppSettings());
        var (w, h) = StampDesigner.DefaultSize(st);
        // Rendering runs at 12 pixels per millimetre; the Rectangle style is 50 mm wide, so it
        // comes out 600 pixels wide.
        Assert.Equal((int)(w * 12), bmp.Width);
        // Round and Square are drawn on a square canvas using the width for both sides; the other
        // styles use their own height.
        Assert.Equal((int)((st is StampStyle.Round or StampStyle.Square ? w : h) * 12), bmp.Height);
        var ink = Ink(bmp).ToList();
        // Only exact colour matches count, so anti-aliased edge pixels, which blend with other
        // colours, drop out of each element's set.
        var rows = names.Select((_, i) => ink.Where(p => p.C.ToArgb() == Color.FromArgb(255, 40 * i, 250 - 40 * i, 17).ToArgb()).ToList()).ToList();
        // Over 150 solid pixels per element shows that each text was actually drawn.
        Assert.All(rows, r => Assert.True(r.Count > 150));
        var ys = rows.Select(r => r.Average(p => p.Y)).ToList();
        // The average rows must rise in the listed order, top to bottom.
        Assert.Equal(ys.OrderBy(y => y), ys);
    }

    [Fact]
    public void DateIsDrawnInTheSlotsFormatFallingBackToTheAppsFormat()
    {
        var s = new AppSettings();
        var slot = Slot(StampStyle.Square);
        // The slot's own format overrides the app's format for this slot only.
        slot.DateFormat = "yyyy-MM-dd";
        using var formatted = StampDesigner.Render(slot, s);
        // A date that doesn't parse in the app's format is drawn as typed.
        using var typed = StampDesigner.Render(Slot(StampStyle.Square, "2026-12-13"), s);
        using var plain = StampDesigner.Render(Slot(StampStyle.Square), s);
        // The date formatted through the slot's format must match a date that was typed in that
        // form and drawn as it stands, pixel for pixel.
        Assert.Empty(Diff(formatted, typed));
        // Without the slot format, the same date drawn in the app's format must differ.
        Assert.NotEmpty(Diff(formatted, plain));
    }

    [Fact]
    public void BorderRotationTextureAndMarksDrawWhereTheyShould()
    {
        var s = new AppSettings();
        // Counts blank-to-inked steps along the middle row for x from 1 to 48, the first 4 mm at
        // 12 pixels per mm, which is how many border lines the left edge crosses.
        int Runs(Bitmap b) => Enumerable.Range(1, 48).Count(x => b.GetPixel(x, b.Height / 2).A > 0 && b.GetPixel(x - 1, b.Height / 2).A == 0);
        var single = Slot(StampStyle.Square);
        single.Design.DoubleBorder = false;
        using (var one = StampDesigner.Render(single, s)) Assert.Equal(1, Runs(one));
        // A default slot has a double border, so two lines are crossed.
        using (var two = StampDesigner.Render(Slot(StampStyle.Square), s)) Assert.Equal(2, Runs(two));

        var turned = Slot(StampStyle.Rectangle);
        turned.Design.Rotation = 90;
        // Turning a 50 x 30 mm rectangle (600 x 360 pixels) by 90 degrees swaps the canvas to 360
        // x 600.
        using (var b = StampDesigner.Render(turned, s)) Assert.Equal((360, 600), (b.Width, b.Height));
        using (var flat = StampDesigner.Render(Slot(StampStyle.Round), s))
        {
            var rough = Slot(StampStyle.Round);
            rough.Design.Realistic = true;
            using var inked = StampDesigner.Render(rough, s);
            // The realistic texture must remove more than a fifth of the fully opaque pixels of
            // the flat render.
            Assert.True(Ink(inked).Count(p => p.C.A == 255) < Ink(flat).Count(p => p.C.A == 255) * 0.8);
        }

        // The witness mark lands in the first box, the review mark in the second, on the row below the company.
        Bitmap Marks(bool witness, bool review)
        {
            var sl = Slot(StampStyle.CustomSignature);
            sl.Design.MarkWitness = witness;
            sl.Design.MarkReview = review;
            return StampDesigner.Render(sl, s);
        }
        using var none = Marks(false, false);
        using var w = Marks(true, false);
        using var r = Marks(false, true);
        var dw = Diff(none, w);
        var dr = Diff(none, r);
        Assert.NotEmpty(dw);
        // Every pixel the review mark changes lies to the right of every pixel the witness mark
        // changes.
        Assert.True(dr.Min(p => p.X) > dw.Max(p => p.X));
        // The witness mark's average row sits between 25% and 45% of the stamp height.
        Assert.InRange(dw.Average(p => p.Y), none.Height * 0.25, none.Height * 0.45);
    }

    [Fact]
    public void ImportedSignatureOnPaperComesOutAsInkOnly()
    {
        // A unique name, so runs on the same machine don't collide.
        var file = Path.Combine(Path.GetTempPath(), $"sig-{Guid.NewGuid():N}.png");
        using (var pic = new Bitmap(300, 120))
        {
            using (var g = Graphics.FromImage(pic))
            using (var pen = new Pen(Color.FromArgb(20, 30, 90), 8))
            {
                // A beige paper background under dark blue 8-pixel strokes, so the test can tell
                // whether the paper is kept.
                g.Clear(Color.FromArgb(226, 222, 208));
                g.DrawLines(pen, new Point[] { new(20, 90), new(90, 20), new(150, 100), new(280, 40) });
            }
            pic.Save(file);
        }
        var slot = Slot(StampStyle.CustomSignature);
        // The import returns an object that is cast to a path; the file it names is deleted in the
        // finally block along with the source picture.
        slot.Design.SignaturePath = (string)StampDesigner.ImportSignature(file)!;
        try
        {
            // The imported signature is a copy stored under the app's settings folder.
            Assert.StartsWith(AppSettings.Dir, slot.Design.SignaturePath);
            // Original keeps the stroke's own colour even though SigInk is red; Ink recolours the
            // strokes to SigInk.
            foreach (var (mode, ink) in new[] { (SignatureColorMode.Original, Color.FromArgb(20, 30, 90)), (SignatureColorMode.Ink, Color.Red) })
            {
                slot.Design.SigColorMode = mode;
                slot.Design.SigInk = Color.Red;
                using var bmp = StampDesigner.Render(slot, new AppSettings());
                // LastSignatureBounds is static and set by the most recent Render, so it has to be
                // read right after this render.
                var box = Rectangle.Round(StampDesigner.LastSignatureBounds);
                Assert.True(box.Width > 100);
                var inside = Ink(bmp).Where(p => box.Contains(p.X, p.Y)).ToList();
                Assert.Contains(inside, p => p.C.ToArgb() == ink.ToArgb());
                // No paper: every visible pixel is the stroke's colour, only its edges fade.
                Assert.All(inside.Where(p => p.C.A > 64), p => Assert.InRange(Math.Abs(p.C.R - ink.R) + Math.Abs(p.C.G - ink.G) + Math.Abs(p.C.B - ink.B), 0, 30));
                // Inked pixels cover under a third of the box; with the paper kept they would fill
                // all of it.
                Assert.True(inside.Count < box.Width * box.Height / 3);
            }
        }
        finally { File.Delete(slot.Design.SignaturePath); File.Delete(file); }
    }

    [Fact]
    public void LibraryRendersEverySlotAndDatedVariants()
    {
        var s = new AppSettings { Slots = [Slot(StampStyle.Round), Slot(StampStyle.Rectangle)] };
        // The library reads its slots through the delegate, and Rebuild renders every slot in the
        // list.
        using var lib = new StampLibrary(s, () => s.Slots);
        lib.Rebuild();
        // With two slots, indexes 0 and 1 exist and 2 does not.
        Assert.True(lib.Has(0) && lib.Has(1) && !lib.Has(2));
        var main = lib.Get(1);
        // Asking for the slot's own date returns the main bitmap instance itself.
        Assert.Same(main, lib.Get(1, s.Slots[1].Date));
        var dated = lib.Get(1, "01.02.2027");
        // A different date gives a variant that is cached: the second call returns the same
        // instance, and its pixels differ from the main render.
        Assert.Same(dated, lib.Get(1, "01.02.2027"));
        Assert.NotEmpty(Diff(main, dated));
        var size = lib.SizePts(1);
        // The Rectangle's 50 x 30 mm default gives a point-size ratio of 0.6.
        Assert.Equal(30f / 50f, size.Height / size.Width, 2);
    }

    [Fact]
    public void StampFileSaveThenLoadGivesTheSameStampBack()
    {
        var dir = Path.Combine(Path.GetTempPath(), $"spstamp-{Guid.NewGuid():N}");
        Directory.CreateDirectory(dir);
        var sig = Path.Combine(dir, "s.png");
        // A tiny blank PNG is enough, since only its bytes are compared after loading.
        using (var pic = new Bitmap(20, 10)) pic.Save(sig);
        var slot = Slot(StampStyle.Registry);
        slot.Design.SignaturePath = sig;
        slot.Design.Company = "ACME";
        StampDesigner.El(slot.Design, StampDesigner.KeyFor(StampStyle.Registry, "date")).SizePt = 12;
        slot.DateFormat = "yyyy-MM-dd";
        slot.Rule = new PlacementRule { Kind = RuleKind.Pages, Pages = "1-2" };
        var file = Path.Combine(dir, "a" + StampFile.Extension);
        // The inner text travels as its own argument rather than inside the design.
        StampFile.Save(file, "Mine", slot.Design, "No 5", StampFile.SettingsOf(slot));
        // Load gives back the name, the design, the inner text and the slot settings.
        var (name, design, inner, settings) = StampFile.Load(file);
        try
        {
            Assert.Equal(("Mine", "No 5"), (name, inner));
            // Loading writes the embedded signature out to a new file with the same bytes.
            Assert.Equal(File.ReadAllBytes(sig), File.ReadAllBytes(design.SignaturePath));
            File.Delete(design.SignaturePath);
            // Pointing the path back at the source file is what lets the serialized designs be
            // compared field for field.
            design.SignaturePath = sig;
            Assert.Equal(JsonSerializer.Serialize(slot.Design), JsonSerializer.Serialize(design));
            Assert.Equal(JsonSerializer.Serialize(StampFile.SettingsOf(slot)), JsonSerializer.Serialize(settings));
            // A file that isn't a stamp file, such as the PNG, is rejected with
            // InvalidDataException.
            Assert.Throws<InvalidDataException>(() => StampFile.Load(sig));
        }
        finally { Directory.Delete(dir, true); }
    }
}
