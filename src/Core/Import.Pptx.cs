/*
 * Converts a PPTX presentation into PDF bytes by drawing each slide onto one page of a shared
 * Layout that takes the slide size. PptxToPdf walks each slide's shape tree and passes text
 * shapes, pictures and table frames to PptxText, PptxPicture and PptxTable, which draw through L.G
 * and L.Flow. PptxBox converts positions and sizes from EMU to points. A placeholder that lacks
 * its own box or anchor takes it from the matching layout placeholder, then from the master one.
 * The value free, passed by reference, holds the y where the next unpositioned text shape starts
 * on the current page.
 */
using DocumentFormat.OpenXml.Packaging;
using PdfSharp.Drawing;
using SkiaSharp;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace Norsavio.Core;

public static partial class Import
{
    // ---------- PPTX → PDF ----------

    /// <summary>Eine Seite je Folie im Folienformat: Textfelder an ihrer Stelle, Bilder und Tabellen.
    /// Platzhalter ohne eigene Lage übernehmen sie aus Folienlayout bzw. Master.</summary>
    private static byte[] PptxToPdf(string path)
    {
        // Opened read-only; the using keeps the package open until Finish has produced the bytes.
        using var doc = PresentationDocument.Open(path, false);
        var pres = doc.PresentationPart!;
        var L = new Layout { ML = 36, MR = 36, MT = 36, MB = 36 };
        var size = pres.Presentation?.SlideSize;
        // Slide sizes are in EMU, 12700 per point; without one the 16:9 default of 960 × 540 pt.
        L.PW = (size?.Cx?.Value ?? 12192000) / 12700d; L.PH = (size?.Cy?.Value ?? 6858000) / 12700d;
        // Slides follow the order of the presentation's slide ID list; without a list no slide
        // pages are added.
        foreach (var id in pres.Presentation?.SlideIdList?.Elements<P.SlideId>() ?? [])
        {
            // An ID without a relationship, or one that resolves to another part type, is skipped
            // before any page is added.
            if (id.RelationshipId?.Value is not { } rid || pres.GetPartById(rid) is not SlidePart slide) continue;
            L.NewPage();
            // Shapes without any position are stacked from the top margin down.
            double free = L.MT;
            // Descendants() also visits nested elements, so shapes inside group shapes are reached
            // as well.
            foreach (var el in slide.Slide?.CommonSlideData?.ShapeTree?.Descendants() ?? [])
            {
                switch (el)
                {
                    case P.Shape sh when sh.TextBody != null: PptxText(L, slide, sh, ref free); break;
                    case P.Picture pic: PptxPicture(L, slide, pic); break;
                    // Only graphic frames that contain a table are drawn; other frame content
                    // falls through the switch.
                    case P.GraphicFrame gf when gf.Descendants<A.Table>().FirstOrDefault() is { } tbl: PptxTable(L, gf, tbl); break;
                }
            }
        }
        return L.Finish();
    }

    /// <summary>
    /// Null unless the offset and extents carry all four values; otherwise EMU become points, e.g.
    /// an offset of 914400 EMU becomes 72 pt.
    /// </summary>
    private static (double x, double y, double w, double h)? PptxBox(A.Offset? off, A.Extents? ext) =>
        off?.X == null || off.Y == null || ext?.Cx == null || ext.Cy == null ? null
            : (off.X.Value / 12700d, off.Y.Value / 12700d, ext.Cx.Value / 12700d, ext.Cy.Value / 12700d);

    private static P.PlaceholderShape? PptxPh(P.Shape sh) =>
        sh.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties?.GetFirstChild<P.PlaceholderShape>();

    /// <summary>Platzhalterart wie im XML; ohne Angabe ist es ein Inhaltsplatzhalter („obj“).</summary>
    private static string PptxKind(P.PlaceholderShape? ph) => ph == null ? "" : ph.Type?.InnerText ?? "obj";

    /// <summary>Der Platzhalter aus Layout (nach Index, sonst Art), dann aus dem Master (nach Art), der die
    /// Lage vorgibt.</summary>
    private static IEnumerable<P.Shape> PptxInherited(SlidePart slide, P.PlaceholderShape ph)
    {
        string kind = PptxKind(ph);
        var layout = slide.SlideLayoutPart;
        var fromLayout = layout?.SlideLayout?.CommonSlideData?.ShapeTree?.Descendants<P.Shape>()
            .FirstOrDefault(s => PptxPh(s) is { } o && (ph.Index?.Value != null ? o.Index?.Value == ph.Index.Value : PptxKind(o) == kind));
        // The layout match is yielded before the master match, so callers that take the first
        // usable value prefer the layout.
        if (fromLayout != null) yield return fromLayout;
        // The master only has title and body placeholders for these kinds.
        string master = kind is "ctrTitle" or "title" ? "title" : kind is "subTitle" or "obj" or "body" ? "body" : kind;
        var fromMaster = layout?.SlideMasterPart?.SlideMaster?.CommonSlideData?.ShapeTree?.Descendants<P.Shape>()
            .FirstOrDefault(s => PptxKind(PptxPh(s)) == master);
        if (fromMaster != null) yield return fromMaster;
    }

    /// <summary>Wort-Token eines Absatzes mit Schrift aus den Lauf-Eigenschaften; Rückgabe: größter
    /// Schriftgrad.</summary>
    private static double PptxTokens(A.Paragraph p, List<Tok> toks, double defSize, bool defBold, double fontScale)
    {
        double max = 0;
        bool space = false;
        foreach (var el in p.ChildElements)
        {
            // Only runs, fields and breaks carry run properties; for any other child rpr is null
            // and it reaches the default case below.
            var rpr = el switch { A.Run r => r.RunProperties, A.Field f => f.RunProperties, A.Break b => b.RunProperties, _ => null };
            // Sizes are in hundredths of a point; autofit shrinks them by its font scale.
            double size = (rpr?.FontSize?.Value is int sz ? sz / 100d : defSize) * fontScale;
            var font = Font(rpr?.GetFirstChild<A.LatinFont>()?.Typeface?.Value, size, rpr?.Bold?.Value ?? defBold, rpr?.Italic?.Value ?? false);
            var brush = Brush(rpr?.GetFirstChild<A.SolidFill>()?.RgbColorModelHex?.Val?.Value);
            switch (el)
            {
                case A.Break:
                    toks.Add(new Tok("\n", font, brush, false));
                    break;
                case A.Run or A.Field:
                    string text = el.GetFirstChild<A.Text>()?.Text ?? "";
                    foreach (var tk in Split(text, font, brush, space)) toks.Add(tk);
                    // A trailing space joins the next run's first word with a space, as in DOCX.
                    space = text.EndsWith(' ');
                    break;
                // continue skips the size update, so paragraph and end-of-paragraph properties
                // never raise the maximum.
                default: continue;
            }
            max = Math.Max(max, size);
        }
        // A paragraph without runs or breaks reports the default size scaled by autofit, e.g. 18 ×
        // 0.9 = 16.2 pt for a body shape at 90 %.
        return max > 0 ? max : defSize * fontScale;
    }

    private static void PptxText(Layout L, SlidePart slide, P.Shape sh, ref double free)
    {
        var ph = PptxPh(sh);
        string kind = PptxKind(ph);
        // The shape itself comes first in the chain, so its own box and anchor win over inherited
        // ones.
        var chain = new List<P.Shape> { sh };
        if (ph != null) chain.AddRange(PptxInherited(slide, ph));
        var box = chain.Select(s => PptxBox(s.ShapeProperties?.Transform2D?.Offset, s.ShapeProperties?.Transform2D?.Extents))
            .FirstOrDefault(b => b != null);
        bool title = kind is "title" or "ctrTitle";
        double defSize = kind == "ctrTitle" ? 44 : title ? 36 : kind == "subTitle" ? 24 : 18;
        var bodyPr = sh.TextBody!.BodyProperties;
        // The autofit fontScale is in thousandths of a percent: 62500 gives 0.625, applied to
        // every run size and to the empty-line filler.
        double fontScale = bodyPr?.GetFirstChild<A.NormalAutoFit>()?.FontScale?.Value is int fsc ? fsc / 100000d : 1;
        string? anchor = chain.Select(s => s.TextBody?.BodyProperties?.Anchor?.InnerText).FirstOrDefault(a => a != null);
        // Default insets: 7.2 pt left and right, 3.6 pt top and bottom (91440 and 45720 EMU).
        double li = (bodyPr?.LeftInset?.Value ?? 91440) / 12700d, ri = (bodyPr?.RightInset?.Value ?? 91440) / 12700d;
        double ti = (bodyPr?.TopInset?.Value ?? 45720) / 12700d, bi = (bodyPr?.BottomInset?.Value ?? 45720) / 12700d;
        // Without a box anywhere in the chain, the text goes at the left margin and the running
        // free position, spans the layout width and has zero height, so anchoring is skipped.
        var (x, y, w, h) = box ?? (L.ML, free, L.Width, 0);
        bool bullets = kind is "obj" or "body";

        var paras = new List<(List<Tok> toks, int align, double indent)>();
        foreach (var p in sh.TextBody.Elements<A.Paragraph>())
        {
            var ppr = p.ParagraphProperties;
            var toks = new List<Tok>();
            double size = PptxTokens(p, toks, defSize, title, fontScale);
            int level = ppr?.Level?.Value ?? 0;
            double indent = 0;
            bool hasText = toks.Any(t => t.Text != "\n");
            // An explicit bullet character applies to any shape; the default "•" applies only to
            // content and body placeholders whose paragraph has no buNone.
            string? bullet = ppr?.GetFirstChild<A.CharacterBullet>()?.Char?.Value
                ?? (bullets && ppr?.GetFirstChild<A.NoBullet>() == null ? "•" : null);
            // Bullets and the level indent apply only to paragraphs with visible text; level 2,
            // for example, indents 36 pt.
            if (bullet != null && hasText)
            {
                // The bullet takes the paragraph's largest run size, in regular weight and black.
                toks.Insert(0, new Tok(bullet + " ", Font(null, size, false, false), XBrushes.Black, false));
                indent = 18 * level;
            }
            string? algn = ppr?.Alignment?.InnerText;
            // Without an explicit alignment a centred title is centred, and everything else is
            // left-aligned (0).
            int align = algn == "ctr" ? 1 : algn == "r" ? 2 : algn == null && kind == "ctrTitle" ? 1 : 0;
            // An empty paragraph still takes one line at the body size.
            if (toks.Count == 0) toks.Add(new Tok(" ", Font(null, defSize * fontScale, false, false), XBrushes.Black, false));
            paras.Add((toks, align, indent));
        }
        double inner = w - li - ri;
        double total = 0;
        foreach (var (toks, _, indent) in paras)
        {
            double m = 0;
            // First pass with the draw flag off: m receives each paragraph's height, and total
            // sums them for the vertical anchor.
            L.Flow(toks, 0, inner - indent, 0, false, ref m, 1.2, false);
            total += m;
        }
        // Vertical anchor of the text in its box: top, centre or bottom.
        double top = y + ti;
        // Example: in a 100 pt box with 40 pt of text and 3.6 pt insets, text starts at y + 30
        // when centred and at y + 56.4 when bottom-anchored; Math.Max stops overflowing text from
        // rising above the top inset.
        if (box != null && anchor == "ctr") top = y + Math.Max(ti, (h - total) / 2);
        else if (box != null && anchor == "b") top = Math.Max(y + ti, y + h - bi - total);
        double cy = top;
        foreach (var (toks, align, indent) in paras)
            L.Flow(toks, x + li + indent, inner - indent, align, true, ref cy, 1.2, false);
        // Only unpositioned shapes advance free, leaving 6 pt before the next one.
        if (box == null) free = cy + 6;
    }

    private static void PptxPicture(Layout L, SlidePart slide, P.Picture pic)
    {
        var xf = pic.ShapeProperties?.Transform2D;
        var box = PptxBox(xf?.Offset, xf?.Extents);
        string? rid = pic.BlipFill?.Blip?.Embed?.Value;
        // Pictures without a complete position or an embedded image reference are skipped.
        if (box is not var (x, y, w, h) || rid == null) return;
        try
        {
            if (slide.GetPartById(rid) is not ImagePart ip) return;
            using var s = ip.GetStream();
            using var bmp = SKBitmap.Decode(s);
            if (bmp == null) return;
            // Re-encoding to PNG gives PdfSharp one format whatever the slide embeds, as long as
            // SkiaSharp can decode it; any failure in this block skips the picture.
            var png = bmp.Encode(SKEncodedImageFormat.Png, 100);
            using var xi = XImage.FromStream(new MemoryStream(png.ToArray()));
            L.G.DrawImage(xi, x, y, w, h);
        }
        catch { /* Bild nicht darstellbar */ }
    }

    private static void PptxTable(Layout L, P.GraphicFrame gf, A.Table tbl)
    {
        var box = PptxBox(gf.Transform?.Offset, gf.Transform?.Extents);
        // Only the frame's offset is used; the grid widths and row heights set the table's size.
        if (box is not var (x0, y0, _, _)) return;
        var cols = tbl.TableGrid?.Elements<A.GridColumn>().Select(c => (c.Width?.Value ?? 0) / 12700d).ToList() ?? [];
        double y = y0;
        foreach (var row in tbl.Elements<A.TableRow>())
        {
            var cells = row.Elements<A.TableCell>().ToList();
            var content = new List<List<Tok>>();
            double rowH = (row.Height?.Value ?? 0) / 12700d;
            // Cells beyond the grid's column count are dropped, so content never has more entries
            // than cols.
            for (int c = 0; c < cells.Count && c < cols.Count; c++)
            {
                var toks = new List<Tok>();
                foreach (var p in cells[c].TextBody?.Elements<A.Paragraph>() ?? [])
                {
                    // Each paragraph after the first is preceded by a line-break token; run sizes
                    // default to 14 pt with no autofit scaling.
                    if (toks.Count > 0) toks.Add(new Tok("\n", Font(null, 14, false, false), XBrushes.Black, false));
                    PptxTokens(p, toks, 14, false, 1);
                }
                content.Add(toks);
                double m = 0;
                if (toks.Count > 0) L.Flow(toks, 0, cols[c] - 8, 0, false, ref m, 1.2, false);
                // A row keeps at least its XML height and otherwise grows to its tallest cell plus
                // 4 pt above and below, e.g. 30 pt of text gives 38 pt.
                rowH = Math.Max(rowH, m + 8);
            }
            double x = x0;
            for (int c = 0; c < content.Count; c++)
            {
                // Every cell of a row uses the shared row height for its outline, and its text
                // starts 4 pt in from the left and top.
                L.G.DrawRectangle(new XPen(XColors.Gray, 0.5), x, y, cols[c], rowH);
                double cy = y + 4;
                if (content[c].Count > 0) L.Flow(content[c], x + 4, cols[c] - 8, 0, true, ref cy, 1.2, false);
                x += cols[c];
            }
            y += rowH;
        }
    }
}
