/*
 * Checks PdfEngine against PDFs drawn by TestPdf: rendering to BGRA pixel buffers, text at char,
 * word, line and block level, search, redaction, text replacement, rotation, image insertion,
 * flattening and password handling. Page space is in points with y pointing up. Several tests map
 * page rectangles to device pixels with PageToDevice and then count dark pixels or compare exact
 * ones there, which checks coordinate mapping and rendering against each other. Edits are read
 * back from SaveCopy bytes in a second engine, which shows that they reach the saved file.
 */
using Norsavio.Core;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;
using Xunit;

namespace Norsavio.Tests;

public class PdfEngineTests
{
    // ---- helpers over the BGRA buffers the engine renders ----

    static (byte B, byte G, byte R, byte A) Px(byte[] bgra, int w, int x, int y)
    {
        // Buffers are row-major with 4 bytes per pixel in B, G, R, A order. For example, w = 1190,
        // x = 10 and y = 2 give (2·1190 + 10)·4 = 9560.
        int i = (y * w + x) * 4;
        return (bgra[i], bgra[i + 1], bgra[i + 2], bgra[i + 3]);
    }

    static bool Dark(byte[] bgra, int w, int x, int y)
    {
        var p = Px(bgra, w, x, y);
        // A pixel counts as dark when its three colour channels average below 128; alpha is
        // ignored.
        return p.B + p.G + p.R < 3 * 128;
    }

    /// <summary>Device box of a page-space rect, normalised, in whole pixels.</summary>
    static (int X0, int Y0, int X1, int Y1) DeviceBox(PdfEngine e, int page, double w, double h, double l, double b, double r, double t)
    {
        // The top-left and bottom-right corners are mapped. Rotation can swap or flip them, so min
        // and max rebuild the box, and Floor/Ceiling widen it to cover partly hit pixels.
        var (x1, y1) = e.PageToDevice(page, w, h, l, t);
        var (x2, y2) = e.PageToDevice(page, w, h, r, b);
        return ((int)Math.Floor(Math.Min(x1, x2)), (int)Math.Floor(Math.Min(y1, y2)),
            (int)Math.Ceiling(Math.Max(x1, x2)), (int)Math.Ceiling(Math.Max(y1, y2)));
    }

    static int DarkIn(byte[] bgra, int w, (int X0, int Y0, int X1, int Y1) box)
    {
        int n = 0;
        // X1 and Y1 are exclusive bounds.
        for (int y = box.Y0; y < box.Y1; y++)
            for (int x = box.X0; x < box.X1; x++)
                if (Dark(bgra, w, x, y)) n++;
        return n;
    }

    [Fact]
    public void Render_IsOpaqueBgraDarkWhereTextIsAndWhiteElsewhere()
    {
        using var e = new PdfEngine(TestPdf.Text("Hallo Welt"));
        // Renders at twice the page size in points; the buffer must be exactly w·h·4 bytes.
        int w = (int)(TestPdf.W * 2), h = (int)(TestPdf.H * 2);
        var px = e.Render(0, w, h);

        Assert.Equal(w * h * 4, px.Length);
        var words = e.Words(0);
        var boxes = words.Select(x => DeviceBox(e, 0, w, h, x.L, x.B, x.R, x.T)).ToList();
        Assert.All(boxes, b => Assert.True(DarkIn(px, w, b) > 50));
        // Every pixel away from the words is opaque white.
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // A 2-pixel margin around each word box keeps antialiased edges out of the white
                // check.
                if (boxes.Any(b => x >= b.X0 - 2 && x < b.X1 + 2 && y >= b.Y0 - 2 && y < b.Y1 + 2)) continue;
                Assert.Equal((255, 255, 255, 255), Px(px, w, x, y));
            }
    }

    [Fact]
    public void Text_CharsWordsLinesAndPageTextSitWhereTheTextWasDrawn()
    {
        using var e = new PdfEngine(TestPdf.Text("Hallo Welt\nZweite Zeile"));

        var chars = e.Chars(0);
        var h = chars.First(c => c.C == 'H');
        // H sits within 1 point of the drawn x, with its bottom below the baseline and its top at
        // least 0.6 font sizes above it. Size matches the drawn size to one decimal.
        Assert.InRange(h.L, TestPdf.X - 1, TestPdf.X + 1);
        Assert.True(h.B < TestPdf.Baseline && h.T > TestPdf.Baseline + TestPdf.Size * 0.6);
        Assert.Equal(TestPdf.Size, h.Size, 1);
        // Line breaks are chars too (no area), so regex positions map onto list positions.
        Assert.Contains(chars, c => c.C == '\n' && c.R <= c.L);

        var words = e.Words(0);
        Assert.Equal(["Hallo", "Welt", "Zweite", "Zeile"], words.Select(x => x.Text));
        var welt = words[1];
        // Welt starts right of Hallo, on the same bottom within 0.5 points.
        Assert.True(welt.L > words[0].R && Math.Abs(welt.B - words[0].B) < 0.5);
        Assert.True(words[2].T < words[0].B + 1, "the second line lies below the first");

        // Lines come top to bottom with their words ordered by x, whatever order they arrive in.
        var lines = PdfEngine.GroupLines(Enumerable.Reverse(words).ToList());
        // GroupLines gets the words in reverse so the test shows it sorts them itself.
        Assert.Equal(["Hallo Welt", "Zweite Zeile"], lines.Select(l => l.Text));

        Assert.Equal(["Hallo Welt", "Zweite Zeile"], e.PageText(0).Split('\n').Select(s => s.Trim()));
        // An empty page gives no words and an empty page text.
        using var empty = new PdfEngine(TestPdf.Text(""));
        Assert.Empty(empty.Words(0));
        Assert.Equal("", empty.PageText(0));
    }

    [Fact]
    public void SearchRects_FindsEachMatchOnItsPageAndCoversIt()
    {
        using var e = new PdfEngine(TestPdf.Text("Hallo Welt", "Seite zwei, noch einmal zwei"));

        // Search ignores case by default: ZWEI matches both occurrences of zwei on page index 1,
        // and with matchCase set it matches none.
        var hits = e.SearchRects("ZWEI");
        Assert.Equal(2, hits.Count);
        Assert.All(hits, x => Assert.Equal(1, x.Page));
        var zwei = e.Words(1).First(x => x.Text.StartsWith("zwei"));
        var r = Assert.Single(hits[0].Rects);
        // The first word starting with zwei carries the comma, so its right edge gets 0.3 font
        // sizes of slack. The rect must also reach below the baseline and at least 10 points above
        // it.
        Assert.True(r.L <= zwei.L + 1 && r.R >= zwei.R - 1 - zwei.Size * 0.3 && r.B <= TestPdf.Baseline && r.T >= TestPdf.Baseline + 10);
        Assert.True(hits[1].Rects[0].L > r.R);

        Assert.Empty(e.SearchRects("ZWEI", matchCase: true));
        // A query of only whitespace finds nothing.
        Assert.Empty(e.SearchRects("  "));
    }

    [Fact]
    public void Redact_TakesTheCoveredTextOutOfTheSavedCopyAndBlacksTheBox()
    {
        var b = TestPdf.Text("Hallo Welt\nZweite Zeile");
        // A whole text object under the box goes at object level; the page stays as it is.
        var line = PdfTools.FindAreas(b, "Zweite Zeile");
        // FindAreas gives the rectangles of each match, so line[0][0] is the first rectangle of
        // the only match. raster counts the pages the redaction had to turn into pictures.
        var saved = PdfTools.Redact(b, line, out int raster);
        Assert.Equal(0, raster);
        using (var r = new PdfEngine(saved))
        {
            var text = r.PageText(0);
            Assert.Contains("Hallo Welt", text);
            Assert.DoesNotContain("Zweite", text);
            Assert.DoesNotContain("Zeile", text);
            var box = line[0][0];
            var px = r.Render(0, (int)TestPdf.W, (int)TestPdf.H);
            // The centre of the redacted box renders opaque black in BGRA.
            var (x, y) = r.PageToDevice(0, TestPdf.W, TestPdf.H, (box.L + box.R) / 2, (box.B + box.T) / 2);
            Assert.Equal((0, 0, 0, 255), Px(px, (int)TestPdf.W, (int)x, (int)y));
        }
        // One word of a text object cannot be taken out alone: the page becomes a picture with
        // the surviving words as its text layer.
        saved = PdfTools.Redact(b, PdfTools.FindAreas(b, "Welt"), out raster);
        // Exactly one page was rasterised, and Images with a floor of 100 finds that page picture.
        Assert.Equal(1, raster);
        using (var r = new PdfEngine(saved))
        {
            Assert.Equal(["Hallo", "Zweite", "Zeile"], r.Words(0).Select(w => w.Text));
            Assert.NotEmpty(r.Images(0, 100));
        }
    }

    [Fact]
    public void ReplaceBlock_WritesWrappedTextInTheChosenStyleIntoTheSavedCopy()
    {
        byte[] saved;
        const double width = 150;
        const string text = "eins zwei drei vier fünf sechs sieben acht neun zehn";
        var style = new TextStyle(PdfEngine.EditFamilies[0], 12, true, false, 0xFF1F4E9A);
        PdfTextBlock old;
        using (var e = new PdfEngine(TestPdf.Text("Hallo Welt\nZweite Zeile")))
        {
            // The two drawn lines read back as one block, joined by a space, with a line height
            // equal to TestPdf.LineGap.
            old = Assert.Single(e.TextBlocks(0));
            Assert.Equal("Hallo Welt Zweite Zeile", old.Text);
            Assert.Equal(TestPdf.LineGap, old.LineHeight, 1);
            // The replacement wraps at 150 points from the block's left edge; SaveCopy is taken
            // while the engine is still open.
            e.ReplaceBlock(old, text, style, width);
            saved = e.SaveCopy();
        }
        using var r = new PdfEngine(saved);
        Assert.DoesNotContain("Hallo", r.PageText(0));
        var words = r.Words(0);
        Assert.Equal(text.Split(' '), words.Select(x => x.Text));
        Assert.True(PdfEngine.GroupLines(words).Count > 1, "the text wraps");
        // Each word's right edge stays within the 150-point width plus 1 point, and no word rises
        // more than 3 points above the old block's top.
        Assert.All(words, x => Assert.InRange(x.R, old.Box.L, old.Box.L + width + 1));
        Assert.All(words, x => Assert.True(x.T <= old.Box.T + 3));
        // The chosen family is embedded in the saved page.
        Assert.False(r.HasUnembeddedFonts(0));
        // Read back as one block in that style, so it can be edited again.
        var blk = Assert.Single(r.TextBlocks(0));
        Assert.Equal(text, blk.Text);
        Assert.Equal(text, string.Join(" ", r.PageText(0).Split((char[])[' ', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)));
        Assert.Single(r.SearchRects("eins zwei"));
        // Size, bold flag and colour read back as chosen, so a second edit starts from this style.
        Assert.Equal(12, blk.Size, 1);
        Assert.True(blk.Bold);
        Assert.Equal(style.Color, blk.Color);
        // The line height is 1.2 times the 12-point size, 14.4 points, not the old block's gap.
        Assert.Equal(12 * 1.2, blk.LineHeight, 1);
    }

    [Fact]
    public void RemoveText_LeavesThePageWithoutTextAndOtherPagesAlone()
    {
        using var e = new PdfEngine(TestPdf.Text("Hallo Welt", "Seite zwei"));
        // RemoveText clears page index 0 only. Its render, with annotations on, has no dark pixel,
        // and page index 1 keeps its text.
        e.RemoveText(0);
        Assert.Equal("", e.PageText(0));
        var px = e.RenderEx(0, (int)TestPdf.W, (int)TestPdf.H, annots: true, printFlag: false);
        Assert.Equal(0, DarkIn(px, (int)TestPdf.W, (0, 0, (int)TestPdf.W, (int)TestPdf.H)));
        Assert.Contains("Seite zwei", e.PageText(1));
    }

    [Theory]
    [InlineData(0, false)]
    [InlineData(90, false)]
    [InlineData(180, true)]
    [InlineData(270, true)]
    public void PageToDevice_MatchesTheRenderForEachRotation(int rotate, bool crop)
    {
        // The crop box (40,300)–(500,800) is 460 × 500, and 90 or 270 swaps width and height. For
        // example, 270 with the crop gives 500 × 460, and 90 without it gives H × W.
        var b = TestPdf.Build(1, (g, _) => TestPdf.DrawLines(g, "Gedreht"), d =>
        {
            d.Pages[0].Rotate = rotate;
            if (crop) d.Pages[0].CropBox = new PdfRectangle(new XPoint(40, 300), new XPoint(500, 800));
        });
        using var e = new PdfEngine(b);
        var (w, h) = e.PageSize(0);
        double cw = crop ? 460 : TestPdf.W, ch = crop ? 500 : TestPdf.H;
        Assert.Equal(rotate % 180 == 0 ? (cw, ch) : (ch, cw), (w, h));

        int pw = (int)Math.Round(w), ph = (int)Math.Round(h);
        // Rendering at the page size in whole points gives one device pixel per point.
        var px = e.Render(0, pw, ph);
        var word = Assert.Single(e.Words(0));
        var box = DeviceBox(e, 0, pw, ph, word.L, word.B, word.R, word.T);
        int inside = DarkIn(px, pw, box);
        Assert.True(inside > 100);
        // Every dark pixel on the page must lie inside the mapped word box; if PageToDevice
        // disagreed with the render for this rotation, some would fall outside it.
        Assert.Equal(inside, DarkIn(px, pw, (0, 0, pw, ph)));

        var (dx, dy) = e.PageToDevice(0, pw, ph, 123.4, 567.8);
        // Mapping to device and back must return the page point to three decimals.
        var (x, y) = e.DeviceToPageF(0, pw, ph, dx, dy);
        Assert.Equal(123.4, x, 3);
        Assert.Equal(567.8, y, 3);
    }

    [Fact]
    public void SetRotation_ChangesPageSizeAndRenderInThisEngineOnly()
    {
        var b = TestPdf.Rotated("Gedreht", 90);
        using var e = new PdfEngine(b);
        // A page stored with Rotate 90 reports H × W; SetRotation(0, 0) turns it back to W × H for
        // this engine.
        Assert.Equal((TestPdf.H, TestPdf.W), e.PageSize(0));
        e.SetRotation(0, 0);
        Assert.Equal((TestPdf.W, TestPdf.H), e.PageSize(0));
        var px = e.RenderEx(0, (int)TestPdf.W, (int)TestPdf.H, annots: true, printFlag: true);
        var word = e.Words(0)[0];
        var box = DeviceBox(e, 0, TestPdf.W, TestPdf.H, word.L, word.B, word.R, word.T);
        // On the unrotated page the word box is wider than it is tall, and the render has ink
        // there.
        Assert.True(box.X1 - box.X0 > box.Y1 - box.Y0, "the word runs across the unrotated page");
        Assert.True(DarkIn(px, (int)TestPdf.W, box) > 50);
        // A new engine over the same bytes still reports the stored rotation, so SetRotation
        // changed only the engine that was already open.
        using var again = new PdfEngine(b);
        Assert.Equal((TestPdf.H, TestPdf.W), again.PageSize(0));
    }

    [Fact]
    public void RenderRotated_TurnsClockwiseAndPrintsGray()
    {
        using var e = new PdfEngine(TestPdf.Image());
        var box = TestPdf.ImageBox;
        double cx = (box.L + box.R) / 2, cy = (box.B + box.T) / 2;
        // The target is H × W pixels, swapped for the quarter turn.
        int w = (int)TestPdf.H, h = (int)TestPdf.W;
        var px = e.RenderRotated(0, w, h, 1, gray: true);
        // A quarter turn clockwise puts page point (x, y) at (y, x) on the turned sheet.
        var (b, g, r, a) = Px(px, w, (int)cy, (int)cx);
        // Grey means B, G and R are equal; r below 200 shows ink and not white paper.
        Assert.True(b == g && g == r && r < 200 && a == 255, $"gray expected, got {b},{g},{r}");
        Assert.Equal((255, 255, 255, 255), Px(px, w, (int)cx, (int)(TestPdf.W - cy)));
        var color = e.Render(0, (int)TestPdf.W, (int)TestPdf.H);
        // In the unturned colour render, the picture's centre has red above 150.
        Assert.True(Px(color, (int)TestPdf.W, (int)cx, (int)(TestPdf.H - cy)).R > 150);
    }

    [Fact]
    public void InsertImage_PlacesThePictureOnTheCornersAndImagesReadsItBack()
    {
        byte[] saved;
        using (var e = new PdfEngine(TestPdf.Text("Unterschrift")))
        {
            // The three corners are the lower-left, lower-right and upper-left points, so the
            // picture spans 300–450 by 300–350 and the 30 × 10 PNG is stretched to that 150 × 50
            // box.
            e.InsertImage(0, TestPdf.Png(30, 10, 0xFF0000FF), (300, 300), (450, 300), (300, 350));
            saved = e.SaveCopy();
        }
        using var r = new PdfEngine(saved);
        var px = r.Render(0, (int)TestPdf.W, (int)TestPdf.H);
        // Point (375, 325) is the box centre, and (375, 360) lies 10 points above its top, so it
        // must stay white.
        var (x, y) = r.PageToDevice(0, TestPdf.W, TestPdf.H, 375, 325);
        var (bb, gg, rr, aa) = Px(px, (int)TestPdf.W, (int)x, (int)y);
        Assert.True(bb > 200 && gg < 50 && rr < 50 && aa == 255, $"blue expected, got {bb},{gg},{rr}");
        (x, y) = r.PageToDevice(0, TestPdf.W, TestPdf.H, 375, 360);
        Assert.Equal((255, 255, 255, 255), Px(px, (int)TestPdf.W, (int)x, (int)y));

        // Images returns the placed box, the native pixel size and a PNG, and pixel (15, 5) is the
        // picture's centre. With a floor of 11 the 10-pixel-high picture is left out.
        var img = Assert.Single(r.Images(0, 8));
        Assert.Equal(new Rect(300, 300, 450, 350), img.Box);
        Assert.Equal((30, 10), (img.W, img.H));
        using var decoded = SKBitmap.Decode(img.Png);
        Assert.Equal(new SKColor(0, 0, 255), decoded.GetPixel(15, 5));
        Assert.Empty(r.Images(0, 11));
    }

    [Fact]
    public void Flatten_BurnsTheAnnotationIntoThePage()
    {
        // The highlight covers (300,500)–(400,540) in yellow, which reads as (0,255,255,255) in
        // BGRA.
        var b = PdfOps.AddHighlight(TestPdf.Text("Hallo Welt"), 0, 300, 500, 400, 540, (1, 1, 0));
        byte[] saved;
        using (var e = new PdfEngine(b))
        {
            Assert.Equal(1, e.AnnotCount(0));
            var (x, y) = e.PageToDevice(0, TestPdf.W, TestPdf.H, 350, 520);
            // Annotations show in the page view but not in renders without them (OCR).
            Assert.Equal((0, 255, 255, 255), Px(e.Render(0, (int)TestPdf.W, (int)TestPdf.H), (int)TestPdf.W, (int)x, (int)y));
            Assert.Equal((255, 255, 255, 255),
                Px(e.RenderEx(0, (int)TestPdf.W, (int)TestPdf.H, annots: false, printFlag: false), (int)TestPdf.W, (int)x, (int)y));
            // Flatten draws the annotation into the page content. The annotation count drops to 0,
            // yet a render without annotations now shows yellow, also after saving and reopening,
            // and the text stays.
            e.Flatten(0);
            Assert.Equal(0, e.AnnotCount(0));
            saved = e.SaveCopy();
        }
        using var r = new PdfEngine(saved);
        Assert.Equal(0, r.AnnotCount(0));
        var (fx, fy) = r.PageToDevice(0, TestPdf.W, TestPdf.H, 350, 520);
        Assert.Equal((0, 255, 255, 255),
            Px(r.RenderEx(0, (int)TestPdf.W, (int)TestPdf.H, annots: false, printFlag: false), (int)TestPdf.W, (int)fx, (int)fy));
        Assert.Contains("Hallo Welt", r.PageText(0));
    }

    [Fact]
    public void SaveWithoutSecurity_GivesAnOpenCopyOfAProtectedPdf()
    {
        var p = TestPdf.Protected("Geheim", "pw", "chef");
        // The engine is opened with the third argument given to Protected. SaveWithoutSecurity
        // returns unencrypted bytes that open with no password.
        using var e = new PdfEngine(p, "chef");
        var open = e.SaveWithoutSecurity();
        Assert.False(PdfOps.IsEncrypted(open));
        using var r = new PdfEngine(open);
        Assert.Contains("Geheim", r.PageText(0));
    }

    [Fact]
    public void Open_ThrowsOnMissingOrWrongPasswordAndBrokenBytes()
    {
        var p = TestPdf.Protected("Geheim", "pw");
        // A missing or wrong password, three arbitrary bytes and a file cut to its first 200 bytes
        // all surface as InvalidDataException.
        Assert.Throws<InvalidDataException>(() => new PdfEngine(p));
        Assert.Throws<InvalidDataException>(() => new PdfEngine(p, "falsch"));
        Assert.Throws<InvalidDataException>(() => new PdfEngine([1, 2, 3]));
        var cut = TestPdf.Text("Hallo")[..200];
        Assert.Throws<InvalidDataException>(() => new PdfEngine(cut));
        using var ok = new PdfEngine(p, "pw");
        // The right password opens the one-page file.
        Assert.Equal(1, ok.PageCount);
    }
}
