using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Globalization;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace Norsavio.Core;

/// <summary>
/// Drawing helpers: watermarks, headers/footers, Bates numbering —
/// we keep the rendering as-is and add our own layer on top.
/// Also redaction, text search, OCR and PDF/A conversion.
/// </summary>
public static class PdfTools
{
    // Font encoding: full Unicode. Without it PDFsharp uses WinAnsi and keeps only Latin-1 —
    // "—", "✓", Asian or Cyrillic text would otherwise be dropped or replaced.
    static readonly XPdfFontOptions Uni =
        new(PdfFontEncoding.Unicode);

    public const string RxEmail = "[\\w.+-]+@[\\w-]+(\\.[\\w-]+)+";
    public const string RxIban = "\\b[A-Z]{2}\\d{2}(?:\\s?[A-Z0-9]{4}){3,7}(?:\\s?[A-Z0-9]{1,4})?\\b";
    public const string RxPhone = "(?<!\\w)(?:\\+\\d{1,3}[\\s/-]?|0)\\d{2,5}[\\s/-]?\\d{3,}(?:[\\s-]?\\d{2,})?";
    internal const string SrgbIcc = "AAAByGxjbXMCEAAAbW50clJHQiBYWVogB+IAAwAUAAkADgAdYWNzcE1TRlQAAAAAc2F3c2N0cmwAAAAAAAAAAAAAAAAAAPbWAAEAAAAA0y1oYW5knZEAPUCAsD1AdCyBnqUijgAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAJZGVzYwAAAPAAAABfY3BydAAAAQwAAAAMd3RwdAAAARgAAAAUclhZWgAAASwAAAAUZ1hZWgAAAUAAAAAUYlhZWgAAAVQAAAAUclRSQwAAAWgAAABgZ1RSQwAAAWgAAABgYlRSQwAAAWgAAABgZGVzYwAAAAAAAAAFdVJHQgAAAAAAAAAAAAAAAHRleHQAAAAAQ0MwAFhZWiAAAAAAAADzVAABAAAAARbJWFlaIAAAAAAAAG+gAAA48gAAA49YWVogAAAAAAAAYpYAALeJAAAY2lhZWiAAAAAAAAAkoAAAD4UAALbEY3VydgAAAAAAAAAqAAAAfAD4AZwCdQODBMkGTggSChgMYg70Ec8U9hhqHC4gQySsKWoufjPrObM/1kZXTTZUdlwXZB1shnVWfo2ILJI2nKunjLLbvpnKx9dl5Hfx+f//";

    static PdfTools() => SystemFontResolver.Install();

    static PdfDocument Open(byte[] b) =>
        PdfReader.Open(new MemoryStream(b), PdfDocumentOpenMode.Modify);

    static byte[] Save(PdfDocument d)
    {
        var ms = new MemoryStream();
        d.Save(ms, closeStream: false);
        return ms.ToArray();
    }

    /// <summary>
    /// Adds an INVISIBLE text layer over the characters OCR recognized on a
    /// raster page (text render mode 3) — copy & paste, search and screen readers
    /// work, and the picture stays unchanged. Must be drawn BEFORE
    /// <see cref="MakeLastContentInvisible"/>.
    /// </summary>
    public static void DrawInvisible(PdfDocument d, int pageIndex, IEnumerable<TextQuad> words)
    {
        var items = words.Where(w => !string.IsNullOrWhiteSpace(w.Text)).ToList();
        if (items.Count == 0) return;

        var page    = d.Pages[pageIndex];
        // Rotation is cleared while drawing so the quad coordinates (unrotated page points) line
        // up with the graphics. It is restored at the end.
        int savRot  = page.Rotate;
        page.Rotate = 0;
        var mb = page.MediaBox;
        double x0  = mb.X1, topY = mb.Y2;
        // XGraphics has its origin at the top left with y downward, while PDF points grow upward
        // from the MediaBox corner. For example, MediaBox Y2 = 842 and y = 800 give 42.
        double X(double x) => x - x0;
        double Y(double y) => topY - y;

        var baseFont = new XFont("sans", 10, XFontStyleEx.Regular, Uni);
        using (var gfx = XGraphics.FromPdfPage(page))
        {
            foreach (var w in items)
            {
                double ox = X(w.BL.X), oy = Y(w.BL.Y);
                double ax = X(w.BR.X) - ox, ay = Y(w.BR.Y) - oy;
                double ux = X(w.TL.X) - ox, uy = Y(w.TL.Y) - oy;              // "up" = TL - BL
                double len    = Math.Sqrt(ax * ax + ay * ay);                  // word width
                double height = Math.Sqrt(ux * ux + uy * uy);                  // character height
                // Quads under half a point wide or high would give a near-zero scale or a
                // degenerate rotation, so they are skipped.
                if (len < 0.5 || height < 0.5) continue;

                // The em size is slightly below the quad height so the glyph box stays inside the
                // recognized area. At least 1 pt keeps XFont valid.
                double emSize = Math.Max(1, height * 0.95);
                var    font   = new XFont("sans", emSize, XFontStyleEx.Regular, Uni);
                // A zero measured width would divide by zero in the horizontal scale below.
                if (gfx.MeasureString(w.Text, font).Width <= 0) continue;

                // How wide the font would be: scale horizontally so the text covers
                // exactly the word width. No background — the picture stays;
                // only the invisible text is selectable.
                var state = gfx.Save();
                gfx.TranslateTransform(ox, oy);
                // The rotation angle comes from the baseline vector BL→BR, so slanted or rotated
                // words get text along the same direction.
                gfx.RotateTransform(Math.Atan2(ay, ax) * 180.0 / Math.PI);
                // For example, the text measures 40 pt and the word is 50 pt wide: scale 1.25, so
                // a selection covers exactly the recognized word.
                gfx.ScaleTransform(len / gfx.MeasureString(w.Text, font).Width, 1.0);
                // The baseline is placed 0.2 × height above the bottom edge (y grows downward
                // here), which roughly leaves room for descenders inside the quad.
                gfx.DrawString(w.Text, font, XBrushes.Black, 0, -height * 0.2);
                gfx.Restore(state);
            }
        }

        // Runs after the using block has closed the graphics, so the drawn content stream is
        // complete before it is patched.
        MakeLastContentInvisible(page);
        page.Rotate = savRot;
    }

    /// <summary>
    /// Adds render mode 3 (invisible) after every "BT" operator in the page's
    /// last content stream. Must be called after drawing.
    /// </summary>
    static void MakeLastContentInvisible(PdfPage page)
    {
        // XGraphics.FromPdfPage appends its drawing as the last content stream. Only that stream
        // is rewritten, so earlier page content keeps its render modes.
        int last = page.Contents.Elements.Count - 1;
        if (last < 0) return;
        var item = page.Contents.Elements[last];
        // A content entry may be a reference or a direct dictionary. Both forms are accepted, and
        // anything else leaves the page unchanged.
        var content = (item as PdfReference)?.Value as PdfDictionary ?? item as PdfDictionary;
        if (content?.Stream == null) return;

        var   old = content.Stream.UnfilteredValue;
        // Latin-1 maps every byte 0–255 to exactly one char and back, so binary bytes in the
        // stream survive the string round trip unchanged.
        string s   = Encoding.Latin1.GetString(old);
        // Inserts "3 Tr" (text render mode invisible) right after each BT operator. The lookbehind
        // skips BT at the end of a longer name such as "/ABT". The captured whitespace is kept so
        // the operator stays separated from what follows.
        s = Regex.Replace(s, "(?<![A-Za-z])BT(\\s)", "BT${1}3 Tr\n");
        content.Stream.Value = Encoding.Latin1.GetBytes(s);
        // The stream is now stored unfiltered, so the old /Filter and /DecodeParms would make
        // readers decode plain bytes. Both must go together with the new /Length.
        content.Elements.Remove("/Filter");
        content.Elements.Remove("/DecodeParms");
        content.Elements["/Length"] = new PdfInteger(content.Stream.Value.Length);
    }

    /// <summary>
    /// Draws on every selected page (all pages if none are given) in the coordinate
    /// system of the displayed page.
    /// </summary>
    /// <param name="draw">(graphics, zero-based original page, width, height — in points,
    /// number of pages drawn). The graphics is already in the displayed page's coordinate system.</param>
    static byte[] DrawDisplayed(byte[] b, IEnumerable<int>? pages,
        Action<XGraphics, int, double, double, int> draw)
    {
        using var engine = new PdfEngine(b);
        using var doc    = Open(b);
        // A null page list means every page. Indexes are zero-based and must be within the
        // document.
        var idx = pages?.ToList() ?? Enumerable.Range(0, doc.PageCount).ToList();
        foreach (int i in idx)
        {
            var (w, h) = engine.PageSize(i);
            var page   = doc.Pages[i];
            int savRot = page.Rotate;
            // DrawDisplayed maps the displayed page onto unrotated page space itself, so a
            // rotation left on the page would be applied twice.
            page.Rotate = 0;                      // we draw in the unrotated page's coordinate system
            var mb   = page.MediaBox;
            // Three device corners (top left, top right, bottom left) mapped to page points,
            // relative to the MediaBox with y measured from its top, give the affine transform.
            (double cx, double cy) = engine.DeviceToPageF(i, w, h, 0, 0);
            (double cxw, double cyw) = engine.DeviceToPageF(i, w, h, w, 0);
            (double cxh, double cyh) = engine.DeviceToPageF(i, w, h, 0, h);
            (double cx2, double cy2) = Fin((cx, cy));
            (double cxw2, double cyw2) = Fin((cxw, cyw));
            (double cxh2, double cyh2) = Fin((cxh, cyh));
            using (var gfx = XGraphics.FromPdfPage(page))
            {
                // The affine matrix maps display units to page space. Columns come from the
                // top-right and bottom-left corners divided by w and h, and the offset from the
                // top-left corner. A rotation of 90° therefore turns into a rotated, non-scaled
                // matrix.
                gfx.MultiplyTransform(new XMatrix(
                    (cxw2 - cx2) / w, (cyw2 - cy2) / w, (cxh2 - cx2) / h, (cyh2 - cy2) / h, cx2, cy2));
                draw(gfx, i, w, h, idx.Count);
            }
            page.Rotate = savRot;
            (double, double) Fin((double, double) p) => (p.Item1 - mb.X1, mb.Y2 - p.Item2);
        }
        return Save(doc);
    }

    /// <summary>
    /// Color from a "#RRGGBB" string ("#" optional, case-insensitive).
    /// With "opacity", alpha is applied (1 = opaque) — PDFsharp supports transparency.
    /// A string of the wrong length gives a neutral gray.
    /// </summary>
    public static XColor ParseColor(string hex, double opacity = 1.0)
    {
        // Length is checked after trimming "#". Six characters that are not hex digits still reach
        // int.Parse, which then throws.
        hex = hex.TrimStart('#');
        if (hex.Length != 6) hex = "808080";
        int v = int.Parse(hex, NumberStyles.HexNumber);
        // Opacity is clamped to 0–1 and scaled to the alpha byte. For example, 0.25 × 255 = 63.75,
        // which rounds to 64.
        return XColor.FromArgb((int)Math.Round(Math.Clamp(opacity, 0, 1) * 255),
                               (v >> 16) & 255, (v >> 8) & 255, v & 255);
    }

    // Watermark ---

    public static byte[] Watermark(byte[] b, string text, double size = 60,
        string color = "#C0392B", double opacity = 0.25, double angle = -45,
        IEnumerable<int>? pages = null)
        => DrawDisplayed(b, pages, (g, i, w, h, n) =>
        {
            var lines = text.Split('\n');
            var font  = new XFont("sans", size, XFontStyleEx.Bold, Uni);
            var brush = new XSolidBrush(ParseColor(color, opacity));
            var s     = g.Save();
            g.TranslateTransform(w / 2, h / 2);
            g.RotateTransform(angle);
            double step = size * 1.15;
            // Centers the block of lines on the page middle. For example, with size 60 the step is
            // 69, and 3 lines start at −69, giving −69, 0 and 69.
            double start = -step * (lines.Length - 1) / 2;
            for (int k = 0; k < lines.Length; k++)
                g.DrawString(lines[k], font, brush,
                    new XPoint(0, start + k * step), XStringFormats.Center);
            g.Restore(s);
        });

    // Header/footer ---

    public static string Expand(string t, int page, int count, string file)
        => t.Replace("{seite}", page.ToString())
            .Replace("{seiten}", count.ToString())
            .Replace("{datum}", DateTime.Now.ToString("dd.MM.yyyy"))
            .Replace("{datei}", file);

    public static byte[] HeaderFooter(byte[] b, IDictionary<StampPos, string> texts,
        string fileName = "", double size = 9, double margin = 24, string color = "#333333")
    {
        int n;
        // The page count is read up front so every page shows the same "{seiten}" total.
        using (var e = new PdfEngine(b)) n = e.PageCount;
        return DrawDisplayed(b, null, (g, i, w, h, _) =>
        {
            var font  = new XFont("sans", size, XFontStyleEx.Regular, Uni);
            var brush = new XSolidBrush(ParseColor(color));
            foreach (var (pos, t) in texts)
            {
                if (string.IsNullOrWhiteSpace(t)) continue;
                DrawAt(g, Expand(t, i + 1, n, fileName), font, brush, pos, w, h, margin);
            }
        });
    }

    /// <summary>Draws text at one of the six positions.</summary>
    static void DrawAt(XGraphics g, string s, XFont f, XBrush br, StampPos pos,
        double W, double H, double margin)
    {
        // This relies on the enum order: every top position is declared up to TopRight, and every
        // bottom position after it.
        bool top = (int)pos <= (int)StampPos.TopRight;
        double y = top ? margin : H - margin;
        var (x, fmt) = pos switch
        {
            StampPos.TopLeft or StampPos.BottomLeft
                => (margin, top ? XStringFormats.TopLeft : XStringFormats.BottomLeft),
            StampPos.TopCenter or StampPos.BottomCenter
                => (W / 2, top ? XStringFormats.TopCenter : XStringFormats.BottomCenter),
            _ => (W - margin, top ? XStringFormats.TopRight : XStringFormats.BottomRight),
        };
        g.DrawString(s, f, br, new XPoint(x, y), fmt);
    }

    // Bates ---

    public static byte[] Bates(byte[] b, string prefix, int start, int digits = 6,
        string suffix = "", StampPos pos = StampPos.BottomRight, double size = 9)
        => DrawDisplayed(b, null, (g, i, w, h, _) =>
        {
            var font = new XFont("sans", size, XFontStyleEx.Bold, Uni);
            // The format string is made of zero digits. For example, digits 6 and start 1 give
            // "000001" on the first page. Math.Max keeps at least one digit, and longer numbers
            // simply grow wider.
            DrawAt(g, prefix + (start + i).ToString(new string('0', Math.Max(1, digits))) + suffix,
                font, XBrushes.Black, pos, w, h, 18);
        });

    /// <summary>Render page i in its original orientation — what the original drawing sees.</summary>
    static byte[] RenderUnrotated(byte[] b, int i, double dpi,
                                  out double wPt, out double hPt)
    {
        using var engine = new PdfEngine(b);
        // The rotation is cleared only in this engine's copy, so the picture matches the unrotated
        // MediaBox that ReplaceWithImage draws into.
        engine.SetRotation(i, 0);
        (wPt, hPt) = engine.PageSize(i);
        // Points convert to pixels at 72 pt per inch. For example, 595 pt at 200 dpi gives 1652
        // px, with at least 1 px per side.
        int w = (int)Math.Max(1, wPt * dpi / 72), h = (int)Math.Max(1, hPt * dpi / 72);
        return EncodeJpeg(engine.RenderEx(i, w, h, annots: true, printFlag: true), w, h, 88);
    }

    public static byte[] EncodeJpeg(byte[] bgra, int w, int h, int q)
    {
        using var bmp = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(
            w, h, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul));
        // Copies bgra.Length bytes into the bitmap. The buffer must hold exactly w × h × 4 bytes
        // in premultiplied BGRA.
        Marshal.Copy(bgra, 0, bmp.GetPixels(), bgra.Length);
        return bmp.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, q).ToArray();
    }

    public static byte[] EncodePng(byte[] bgra, int w, int h)
    {
        using var bmp = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(
            w, h, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul));
        Marshal.Copy(bgra, 0, bmp.GetPixels(), bgra.Length);
        return bmp.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray();
    }

    /// <summary>Replaces the page's content with the image and lays the given
    /// words over it as an invisible text layer.</summary>
    static void ReplaceWithImage(PdfDocument d, int i, byte[] jpeg,
                                  IEnumerable<TextQuad> text)
    {
        var page   = d.Pages[i];
        int rotate = page.Rotate;
        page.Rotate = 0;
        // Old content, resources and transparency group are dropped so nothing from the original
        // page survives under the image.
        page.Contents.Elements.Clear();
        page.Elements.Remove("/Resources");
        page.Elements.Remove("/Group");
        var mb = page.MediaBox;
        using (var g = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Replace))
        using (var img = PdfSharp.Drawing.XImage.FromStream(new MemoryStream(jpeg)))
            g.DrawImage(img, 0, 0, mb.Width, mb.Height);
        page.Rotate = rotate;
        // The text layer is drawn after Rotate is restored. DrawInvisible clears the rotation
        // again itself while drawing.
        DrawInvisible(d, i, text);
    }

    static IEnumerable<TextQuad> Quads(IEnumerable<PdfWord> words)
        => words.Select(w => new TextQuad(w.Text,
            (w.L, w.B), (w.R, w.B), (w.L, w.T)));

    public static byte[] Redact(byte[] b,
        IDictionary<int, List<Rect>> boxes, out int rasterPages, double dpi = 200)
    {
        rasterPages = 0;
        // Collect the remaining words before the text disappears: they become
        // the invisible text layer of pages that are rebuilt as an image.
        var remaining = new Dictionary<int, List<PdfWord>>();
        var rasterize = new List<int>();
        byte[] redacted;

        using (var engine = new PdfEngine(b))
        {
            foreach (var (i, rs) in boxes)
            {
                if (rs.Count == 0) continue;
                // A character is kept when its center lies outside every box. Characters that only
                // partly overlap a box are judged by their center.
                var chars = engine.Chars(i)
                    .Where(c => !rs.Any(r => r.ContainsPoint(
                        (c.L + c.R) / 2, (c.B + c.T) / 2))).ToList();
                remaining[i] = PdfEngine.GroupWords(chars);
                // A true result marks the page for rebuilding as an image. Its surviving words
                // were collected above.
                if (engine.RedactObjects(i, rs, true)) rasterize.Add(i);
            }

            // The engine writes its object-level redaction first. Both rasterizing and annotation
            // removal then work on those bytes.
            redacted = engine.SaveCopy();
        }

        using var doc = Open(redacted);
        foreach (int i in rasterize)
        {
            // Render must start from the file state seen by this analysis engine.
            byte[] jpeg = RenderUnrotated(redacted, i, dpi, out _, out _);
            ReplaceWithImage(doc, i, jpeg, Quads(remaining[i]));
        }
        rasterPages = rasterize.Count;

        // Annotations and entries on the covered areas: links and notes often
        // stick out of the redaction rectangle (text boxes), so they are removed in full.
        foreach (var (i, rs) in boxes)
        {
            var page = doc.Pages[i];
            var arr  = page.Elements.GetArray("/Annots");
            if (arr == null) continue;
            // The loop runs backwards so RemoveAt does not shift elements that are still to be
            // visited.
            for (int k = arr.Elements.Count - 1; k >= 0; k--)
            {
                // Only annotations stored as references are inspected, and direct dictionaries are
                // skipped.
                var d = (arr.Elements[k] as PdfReference)?.Value as PdfDictionary;
                var r = d?.Elements.GetArray("/Rect");
                if (r == null || r.Elements.Count < 4) continue;
                // FromPoints takes the two corners in any order, since /Rect corners are not
                // required to be normalized.
                var ar = Rect.FromPoints(r.Elements.GetReal(0), r.Elements.GetReal(1),
                    r.Elements.GetReal(2), r.Elements.GetReal(3));
                if (!rs.Any(x => x.Intersects(ar))) continue;
                arr.Elements.RemoveAt(k);
                // A removed widget also leaves its form field, so the value cannot stay reachable
                // through /AcroForm.
                if (d!.Elements.GetName("/Subtype") == "/Widget") RemoveField(doc, d);
            }
        }

        // Drop metadata: /Keywords, /Subject and the XMP stream could still hold text
        // that the redaction has just removed.
        doc.Info.Elements.Remove("/Keywords");
        doc.Info.Elements.Remove("/Subject");
        doc.Internals.Catalog.Elements.Remove("/Metadata");
        return Save(doc);
    }

    /// <summary>Removes the form field that belongs to a removed widget from /AcroForm/Fields.
    /// If the widget is the only kid of its parent field, the parent goes (its /V may hold
    /// the content) and the widget is taken out of its /Kids; otherwise the widget itself
    /// is taken out of /Fields.</summary>
    static void RemoveField(PdfDocument d, PdfDictionary widget)
    {
        var acro = d.Internals.Catalog.Elements.GetDictionary("/AcroForm")
            ?.Elements.GetArray("/Fields");
        if (acro == null) return;
        var parent = widget.Elements.GetDictionary("/Parent");
        // The parent field is dropped only when this widget is its single kid. Otherwise sibling
        // widgets would lose their field.
        var target = (parent?.Elements.GetArray("/Kids")?.Elements.Count == 1)
            ? parent : widget;
        // The /Fields entries are compared by referenced object identity, and the loop runs
        // backwards for safe removal.
        for (int k = acro.Elements.Count - 1; k >= 0; k--)
            if ((acro.Elements[k] as PdfReference)?.Value == target)
                acro.Elements.RemoveAt(k);
        if (target != widget)
        {
            var kids = target!.Elements.GetArray("/Kids");
            if (kids != null)
                for (int k = kids.Elements.Count - 1; k >= 0; k--)
                    if ((kids.Elements[k] as PdfReference)?.Value == widget)
                        kids.Elements.RemoveAt(k);
        }
    }

    // Find/OCR ---

    /// <summary>
    /// Finds regex matches (case-insensitive) in the page text. The matched characters
    /// are grouped into words, and each word rectangle is grown a little.
    /// Keys: zero-based pages, values: rectangles in PDF points.
    /// </summary>
    public static Dictionary<int, List<Rect>> FindPattern(byte[] b, string regex)
    {
        using var engine = new PdfEngine(b);
        var result = new Dictionary<int, List<Rect>>();

        var rx = new Regex(regex, RegexOptions.IgnoreCase);
        for (int i = 0; i < engine.PageCount; i++)
        {
            var chars = engine.Chars(i);
            // One string char per engine char, so match indexes map directly onto the character
            // list.
            var text  = new string(chars.Select(c => c.C).ToArray());
            foreach (Match m in rx.Matches(text))
            {
                // Zero-width characters are dropped so generated or invisible glyphs do not
                // produce empty rectangles.
                var span  = chars.Skip(m.Index).Take(m.Length).Where(c => c.R > c.L).ToList();
                if (span.Count == 0) continue;
                if (!result.TryGetValue(i, out var rs)) result[i] = rs = new List<Rect>();
                foreach (var w in PdfEngine.GroupWords(span))
                    rs.Add(new Rect(w.L - 0.5, w.B - 1.0, w.R + 0.5, w.T + 1.0));
            }
        }

        return result;
    }

    public static Dictionary<int, List<Rect>> FindAreas(byte[] b, string term, bool matchCase = false)
    {
        using var engine = new PdfEngine(b);
        var result = new Dictionary<int, List<Rect>>();
        foreach (var (page, areas) in engine.SearchRects(term, matchCase))
        {
            if (!result.TryGetValue(page, out var l)) result[page] = l = new List<Rect>();
            // Grow only a tad: the match must be fully covered, the box must not
            // swallow half the line.
            l.AddRange(areas.Select(r => new Rect(
                r.L - 0.5, r.B - 1.0, r.R + 0.5, r.T + 1.0)));
        }
        return result;
    }

    /// <summary>Windows OCR on Windows, Apple Vision on macOS, Tesseract elsewhere.
    /// The PDF write is common to all.</summary>
    public static bool LocalOcrAvailable()
    {
        if (OperatingSystem.IsWindows()) return true;
        if (OperatingSystem.IsMacOS()) return AppleVisionOcr.Available();
        return TesseractPath() != null;
    }

    /// <summary>Words with pixel coordinates on the rendered picture (top left).</summary>
    public record OcrWord(string Text, int L, int T, int W, int H, double Conf);

    /// <summary>Windows OCR needs its own install (language + basic OCR component) and
    /// does not support every system language — then, if installed, Tesseract steps in.
    /// On macOS Apple Vision is used; elsewhere Tesseract must be installed.</summary>
    public static List<OcrWord> Recognize(string png, string lang,
                                          CancellationToken ct = default)
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                var words = WindowsOcr.Recognize(png, lang, ct);
                // Windows OCR can return no words for an unsupported language. Tesseract then gets
                // a try if it is present.
                return words.Count > 0 || TesseractPath() == null
                    ? words
                    : RunTesseract(png, lang, ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                return TesseractPath() != null
                    ? RunTesseract(png, lang, ct)
                    : throw new InvalidOperationException(L.T(
                        "Die eingebaute Windows-Texterkennung ist nicht verfügbar. " +
                        "Bitte installiere die Windows-Sprachkomponente „Texterkennung“ oder Tesseract."), e);
            }
        }
        if (OperatingSystem.IsMacOS()) return AppleVisionOcr.Recognize(png, lang, ct);
        if (TesseractPath() != null) return RunTesseract(png, lang, ct);
        throw new InvalidOperationException(L.T("Die Texterkennung ist auf diesem System nicht verfügbar. " +
            "Unter Linux wird Tesseract benötigt; unter Windows und macOS ist sie eingebaut."));
    }

    public static List<OcrWord> Recognize(byte[] png, string lang,
                                          CancellationToken ct = default)
    {
        // A random file name lets several pages run OCR in parallel without overwriting each
        // other's input.
        string p = Path.Combine(Path.GetTempPath(),
            "norsavio-ocr-in-" + Guid.NewGuid().ToString("N")[..8] + ".png");
        try
        {
            File.WriteAllBytes(p, png);
            return Recognize(p, lang, ct);
        }
        finally { try { File.Delete(p); } catch { } }
    }

    /// <summary>The binary shipped with the application wins: whatever is on the
    /// machine may be older or missing. Otherwise the installed one is used.</summary>
    public static string? TesseractPath()
    {
        string exe = OperatingSystem.IsWindows() ? "tesseract.exe" : "tesseract";
        var local = Path.Combine(AppContext.BaseDirectory, "ocr", exe);
        if (File.Exists(local)) return local;
        if (OperatingSystem.IsWindows())
        {
            var p = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ProgramFiles), "Tesseract-OCR", "tesseract.exe");
            return File.Exists(p) ? p : null;
        }
        // The PATH separator here is ':', as on Unix systems. Windows was already handled above.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':'))
            if (File.Exists(Path.Combine(dir, "tesseract"))) return Path.Combine(dir, "tesseract");
        return null;
    }

    static string? TessData()
    {
        string p = Path.Combine(AppContext.BaseDirectory, "ocr", "tessdata");
        return Directory.Exists(p) ? p : null;
    }

    /// <summary>Blocking run for a PNG — the UI starts it in a thread.</summary>
    public static List<OcrWord> RunTesseract(string png, string lang,
                                             CancellationToken ct = default)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(TesseractPath()
                ?? throw new InvalidOperationException(L.T("Die Texterkennung wurde nicht gefunden. Unter Windows und macOS ist sie eingebaut; unter Linux wird Tesseract benötigt.")))
        { RedirectStandardOutput = true, RedirectStandardError = true,
          UseShellExecute = false, CreateNoWindow = true, StandardOutputEncoding = Encoding.UTF8 };
        psi.ArgumentList.Add(png);
        psi.ArgumentList.Add("stdout");
        string? td = TessData();
        // A bundled tessdata folder takes precedence, and otherwise Tesseract uses its own
        // default.
        if (td != null) { psi.ArgumentList.Add("--tessdata-dir"); psi.ArgumentList.Add(td); }
        psi.ArgumentList.Add("-l");      psi.ArgumentList.Add(lang);
        psi.ArgumentList.Add("--psm");   psi.ArgumentList.Add("3");   // full automatic layout
        psi.ArgumentList.Add("tsv");
        // OCR runs in parallel across many pages, and each Tesseract uses several
        // threads of its own — the two multiply. Two threads per process are plenty.
        psi.Environment["OMP_THREAD_LIMIT"] = "2";

        using var proc = System.Diagnostics.Process.Start(psi)!;
        // Stderr is read asynchronously while stdout is read to the end. If both pipes filled
        // while being read one after the other, the process could block.
        var errTask = proc.StandardError.ReadToEndAsync();
        string outp = proc.StandardOutput.ReadToEnd();
        // Waits in 200 ms steps so a cancellation request can kill the process.
        while (!proc.WaitForExit(200))
        {
            if (ct.IsCancellationRequested)
            {
                try { proc.Kill(); } catch { }
                ct.ThrowIfCancellationRequested();
            }
        }
        if (proc.ExitCode != 0)
            throw new InvalidOperationException("Texterkennung fehlgeschlagen: " + errTask.Result.Trim());

        var words = new List<OcrWord>();
        // The first TSV line is the header. Level 5 rows are single words, and column 11 holds
        // their text.
        foreach (var line in outp.Split('\n').Skip(1))
        {
            var f = line.TrimEnd('\r').Split('\t');
            // level page block par line word left top width height conf text
            if (f.Length < 12 || f[0] != "5" || string.IsNullOrWhiteSpace(f[11])) continue;
            words.Add(new OcrWord(f[11],
                int.Parse(f[6]), int.Parse(f[7]), int.Parse(f[8]), int.Parse(f[9]),
                double.Parse(f[10], System.Globalization.CultureInfo.InvariantCulture)));
        }
        return words;
    }

    public static OcrPageScan ScanOcrPage(byte[] b, int page, string lang,
        CancellationToken ct = default, int dpi = 300)
    {
        using var engine = new PdfEngine(b);
        if (page < 0 || page >= engine.PageCount) throw new ArgumentOutOfRangeException(nameof(page));
        var (wpt, hpt) = engine.PageSize(page);
        // For example, A4 (842 pt) at 300 dpi is 3508 px. The 6000 px cap on the longer side only
        // applies to pages larger than 1440 pt.
        double scale = Math.Min(dpi / 72.0, 6000.0 / Math.Max(wpt, hpt));
        int bw = Math.Max(1, (int)(wpt * scale)), bh = Math.Max(1, (int)(hpt * scale));
        byte[] png = EncodePng(engine.RenderEx(page, bw, bh, annots: false, printFlag: false), bw, bh);

        var existing = new List<OcrWord>();
        try
        {
            foreach (var w in engine.Words(page))
            {
                // Top-left and bottom-right corners are mapped separately. Min and Abs then
                // normalize the box when the page is rotated.
                var (x1, y1) = engine.PageToDevice(page, bw, bh, w.L, w.T);
                var (x2, y2) = engine.PageToDevice(page, bw, bh, w.R, w.B);
                int x = (int)Math.Round(Math.Min(x1, x2)), y = (int)Math.Round(Math.Min(y1, y2));
                int ww = (int)Math.Round(Math.Abs(x2 - x1)), hh = (int)Math.Round(Math.Abs(y2 - y1));
                if (ww > 0 && hh > 0 && !string.IsNullOrWhiteSpace(w.Text))
                    existing.Add(new OcrWord(w.Text, x, y, ww, hh, 100));
            }
        }
        catch { /* No text layer: the page is still OCRed from the raster. */ }

        var words = Recognize(png, lang, ct);
        return new OcrPageScan(page, bw, bh, png, words, existing);
    }

    public static byte[] ApplyOcr(byte[] b, IReadOnlyList<OcrPageText> pages)
    {
        using var engine = new PdfEngine(b);
        using var doc = Open(b);
        foreach (var pg in pages)
        {
            // Out-of-range pages and empty word lists are skipped silently.
            if (pg.Page < 0 || pg.Page >= engine.PageCount || pg.Words.Count == 0) continue;
            var quads = pg.Words
                .Where(w => !string.IsNullOrWhiteSpace(w.Text))
                .Select(w => new TextQuad(w.Text,
                    engine.DeviceToPageF(pg.Page, pg.Width, pg.Height, w.L, w.T + w.H),
                    engine.DeviceToPageF(pg.Page, pg.Width, pg.Height, w.L + w.W, w.T + w.H),
                    engine.DeviceToPageF(pg.Page, pg.Width, pg.Height, w.L, w.T)))
                .ToList();
            DrawInvisible(doc, pg.Page, quads);
        }
        return Save(doc);
    }

    public static byte[] Ocr(byte[] b, string lang, bool allPages,
                             out int pagesDone, out int wordsFound,
                             IProgress<(int page, int total)>? progress = null,
                             CancellationToken ct = default,
                             int dpi = 300)
    {
        pagesDone = 0; wordsFound = 0;
        using var engine = new PdfEngine(b);
        using var doc    = Open(b);

        string png = Path.Combine(Path.GetTempPath(),
            "norsavio-ocr-" + Guid.NewGuid().ToString("N")[..8] + ".png");
        try
        {
            for (int i = 0; i < engine.PageCount; i++)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report((i, engine.PageCount));

                // Unless all pages are wanted, pages with a text layer are left untouched;
                // they would otherwise get a second, invisible text layer on top.
                bool textless = allPages || engine.Chars(i).Count(c => !char.IsWhiteSpace(c.C)) <= 15;
                if (!textless) continue;

                var (wpt, hpt) = engine.PageSize(i);
                // DPI is the main accuracy lever.
                double scale = Math.Min(dpi / 72.0, 6000.0 / Math.Max(wpt, hpt));
                // Width and height are truncated, not rounded up.
                int bw = (int)(wpt * scale), bh = (int)(hpt * scale);
                File.WriteAllBytes(png, EncodePng(engine.RenderEx(i, bw, bh, false, false), bw, bh));

                // Words under confidence 20 are dropped so noise does not end up in the searchable
                // layer.
                var quads = Recognize(png, lang, ct).Where(x => x.Conf >= 20).ToList()
                    .Select(w => new TextQuad(w.Text,
                        engine.DeviceToPageF(i, bw, bh, w.L, w.T + w.H),
                        engine.DeviceToPageF(i, bw, bh, w.L + w.W, w.T + w.H),
                        engine.DeviceToPageF(i, bw, bh, w.L, w.T)))
                    .ToList();
                DrawInvisible(doc, i, quads);
                pagesDone++; wordsFound += quads.Count;
            }
            // The final report signals completion with page equal to total.
            progress?.Report((engine.PageCount, engine.PageCount));
        }
        finally { try { File.Delete(png); } catch { } }

        return Save(doc);
    }

    // PDF/A-2b ---

    /// <summary>
    /// PDF/A-2b: archive form. Annotations and form fields are flattened, JavaScript,
    /// embedded files and automatic actions are removed, and metadata (XMP) is written.
    /// Pages with unembedded fonts are rebuilt as an image with an invisible text layer.
    /// </summary>
    public static byte[] ToPdfA(byte[] b, string title, out List<string> notes)
    {
        notes = new List<string>();

        // 1. Inspect and flatten annotations.
        byte[] flat;
        var rerender = new List<int>();
        var words    = new Dictionary<int, List<PdfWord>>();
        using (var engine = new PdfEngine(b))
        {
            int flatNotes = 0;
            for (int i = 0; i < engine.PageCount; i++)
            {
                // Flattening burns annotations and form fields into the page content, which PDF/A
                // can then keep as plain graphics.
                if (engine.AnnotCount(i) > 0) { engine.Flatten(i); flatNotes++; }
                // Words are read before the bytes are saved, from the state that will be rendered.
                if (engine.HasUnembeddedFonts(i)) { rerender.Add(i); words[i] = engine.Words(i); }
            }
            if (flatNotes > 0) notes.Add($"Anmerkungen/Formularfelder auf {flatNotes} Seite(n) fest eingebrannt");
            flat = engine.SaveCopy();
        }

        using var doc = Open(flat);

        // 2. Pages with unembedded fonts: render and rebuild as text over image.
        foreach (int i in rerender)
        {
            // 250 dpi keeps rebuilt pages readable without making them very large.
            byte[] jpeg = RenderUnrotated(flat, i, dpi: 250, out _, out _);
            ReplaceWithImage(doc, i, jpeg, Quads(words[i]));
        }
        if (rerender.Count > 0)
            notes.Add($"{rerender.Count} Seite(n) mit nicht eingebetteten Schriften als Bild mit Textebene neu aufgebaut");

        // 3. Remove prohibited content.
        var catalog = doc.Internals.Catalog;
        catalog.Elements.Remove("/AA");
        var oa = catalog.Elements.GetDictionary("/OpenAction");
        // Only a JavaScript OpenAction is removed; other open actions such as GoTo stay.
        if (oa != null && oa.Elements.GetName("/S") == "/JavaScript")
            catalog.Elements.Remove("/OpenAction");
        var names = catalog.Elements.GetDictionary("/Names");
        if (names != null)
        {
            foreach (var key in new[] { "/JavaScript", "/EmbeddedFiles" })
                if (names.Elements.ContainsKey(key))
                {
                    names.Elements.Remove(key);
                    notes.Add(key == "/JavaScript" ? "JavaScript entfernt" : "Eingebettete Dateien entfernt");
                }
        }
        var acro = catalog.Elements.GetDictionary("/AcroForm");
        if (acro != null) { acro.Elements.Remove("/NeedAppearances"); acro.Elements.Remove("/XFA"); }
        foreach (var p in doc.Pages)
            p.Elements.Remove("/AA");

        // 4. Metadata and PDF version.
        var now = DateTime.Now;
        // A null title falls back to the document's own title. Blank titles then get "Dokument".
        if (title == null) title = doc.Info.Title;
        if (string.IsNullOrWhiteSpace(title)) title = "Dokument";
        doc.Info.Title         = title;
        doc.Info.Creator       = "Norsavio";
        // DateTime.MinValue means no creation date was stored, so the current time is used.
        doc.Info.CreationDate  = doc.Info.CreationDate == DateTime.MinValue ? now : doc.Info.CreationDate;
        doc.Info.ModificationDate = now;
        doc.Info.Elements.Remove("/Trapped");
        // Write at least PDF 1.7, with compressed content streams.
        if (doc.Version < 17) doc.Version = 17;
        doc.Options.CompressContentStreams = true;
        doc.Options.NoCompression          = false;

        // PDF/A forbids /Interpolate on images.
        foreach (var o in doc.Internals.GetAllObjects())
            if (o is PdfDictionary d && d.Elements.ContainsKey("/Interpolate"))
                d.Elements.Remove("/Interpolate");

        // 5. PDFsharp writes the XMP stream; part and conformance are then set
        //    to 2 and B in the saved bytes.
        doc.SetPdfA();
        var pdf  = Save(doc);
        // Latin-1 keeps every byte of the saved file unchanged through the string edit.
        var text = Encoding.Latin1.GetString(pdf);
        // Each replacement swaps one character for one, so the byte length and every xref offset
        // stay valid.
        text = text.Replace("<pdfaid:part>1</pdfaid:part>", "<pdfaid:part>2</pdfaid:part>")
                   .Replace("<pdfaid:conformance>A</pdfaid:conformance>", "<pdfaid:conformance>B</pdfaid:conformance>");
        if (!text.Contains("<pdfaid:part>2</pdfaid:part>"))
            notes.Add("Hinweis: PDF/A-Kennung konnte nicht gesetzt werden");
        return Encoding.Latin1.GetBytes(text);
    }

    static string XmpDate(DateTime t)
    {
        // The offset for this moment in local time is used, so summer and winter dates each get
        // their own offset.
        var off = TimeZoneInfo.Local.GetUtcOffset(t);
        return t.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)
             + (off < TimeSpan.Zero ? "-" : "+") + off.ToString("hh\\:mm");
    }

    /// <summary>
    /// Escapes &amp;, &lt;, &gt;, quotes and apostrophes so a title cannot break the XMP markup.
    /// </summary>
    static string Esc(string s) => System.Security.SecurityElement.Escape(s) ?? "";

    static string Xmp(string title, string creator, string producer, DateTime created, DateTime modified) =>
        $"""
        <?xpacket begin="{'\uFEFF'}" id="W5M0MpCehiHzreSzNTczkc9d"?>
        <x:xmpmeta xmlns:x="adobe:ns:meta/">
         <rdf:RDF xmlns:rdf="http://www.w3.org/1999/02/22-rdf-syntax-ns#">
          <rdf:Description rdf:about="" xmlns:pdfaid="http://www.aiim.org/pdfa/ns/id/" xmlns:dc="http://purl.org/dc/elements/1.1/" xmlns:xmp="http://ns.adobe.com/xap/1.0/" xmlns:pdf="http://ns.adobe.com/pdf/1.3/">
           <pdfaid:part>2</pdfaid:part>
           <pdfaid:conformance>B</pdfaid:conformance>
           <dc:format>application/pdf</dc:format>
           <dc:title><rdf:Alt><rdf:li xml:lang="x-default">{Esc(title)}</rdf:li></rdf:Alt></dc:title>
           <xmp:CreatorTool>{Esc(creator)}</xmp:CreatorTool>
           <xmp:CreateDate>{XmpDate(created)}</xmp:CreateDate>
           <xmp:ModifyDate>{XmpDate(modified)}</xmp:ModifyDate>
           <xmp:MetadataDate>{XmpDate(modified)}</xmp:MetadataDate>
           <pdf:Producer>{Esc(producer)}</pdf:Producer>
          </rdf:Description>
         </rdf:RDF>
        </x:xmpmeta>
        <?xpacket end="w"?>
        """;
}
