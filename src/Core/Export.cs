using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using Bd = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using P = DocumentFormat.OpenXml.Wordprocessing;

namespace Norsavio.Core;

public static class Export
{
    // Text der Seite als Absätze: Zeilen zu Blöcken zusammenfassen,
    // Zeilenumbrüche rekonstruieren (Silbentrennung vs. Leerzeichen).
    private record Para(string Text, double Size, bool Bold, double Indent,
                        bool Center, double Top = 0);

    /// <summary>
    /// Walks the lines in the order GroupLines returns them and collects their text in buf,
    /// together with word and bold counts for the paragraph. Flush turns the buffer into a Para
    /// whenever a line starts a new paragraph, and once more after the last line.
    /// </summary>
    private static List<Para> Paragraphs(PdfEngine e, int p, double bodySize)
    {
        var res = new List<Para>();
        var lines = PdfEngine.GroupLines(e.Words(p));
        double pw = e.PageSize(p).W;
        PdfLine? prev = null;
        var buf = new StringBuilder();
        double size = 0; int bold = 0, cnt = 0; double indent = 0;
        bool center = false;
        double top = 0;
        // Bold is a strict majority of words: 3 of 5 bold gives 6 > 5, so the paragraph is bold,
        // while 2 of 4 gives 4 > 4, so it is not. An empty buffer adds nothing. Only the counters
        // are reset here, because size, indent, center and top are overwritten by the next
        // paragraph start.
        void Flush()
        {
            if (buf.Length == 0) return;
            res.Add(new Para(buf.ToString(), size, bold * 2 > cnt, indent, center, top));
            buf.Clear(); bold = 0; cnt = 0;
        }
        foreach (var ln in lines)
        {
            // Top is above bottom, so T - B is the line height, and prev.B - ln.T below is the gap
            // to the previous line. The floor of 1 keeps the gap threshold positive for flat
            // lines.
            double lh = Math.Max(1, ln.T - ln.B);
            bool isCenter = Math.Abs((ln.L + ln.R) / 2 - pw / 2) < 12
                            && ln.R - ln.L < pw * 0.6;
            // A new paragraph starts on a vertical gap above 0.9 line heights, a font size change
            // above 0.8 pt, a change in centering, or a left shift above 12 pt. A line that moves
            // left from a previous line at the paragraph's first-line indent (within 3 pt) stays in
            // the paragraph, so an indented first line does not split it.
            bool newPara = prev == null
                           || prev.B - ln.T > lh * 0.9          // Abstand
                           || Math.Abs(ln.Size - prev.Size) > 0.8
                           || Math.Abs(ln.L - prev.L) > 12 && !(
                                ln.L < prev.L && buf.Length > 0 && Math.Abs(prev.L - indent) < 3)
                           || isCenter != center;
            // The paragraph takes its size, left indent, centering and top edge from its first
            // line.
            if (newPara)
            {
                Flush();
                size = ln.Size;
                indent = ln.L;
                center = isCenter;
                top = ln.T;
            }

            string t = ln.Text;
            // A trailing hyphen is kept, and a space is appended, when the next line starts with
            // anything other than a lowercase letter.
            if (buf.Length > 0)
            {
                // Silbentrennung: "Mess-" + "stelle" -> "Messstelle"
                if (buf[^1] == '-' && t.Length > 0 && char.IsLower(t[0]))
                    buf.Length--;
                else
                    buf.Append(' ');
            }
            buf.Append(t);
            // These totals feed the bold-majority test in Flush.
            cnt += ln.Words.Count;
            bold += ln.Words.Count(w => w.Bold);
            prev = ln;
        }
        Flush();
        return res;
    }

    public static void ToDocx(byte[] pdf, string outPath, bool images = true)
    {
        using var e = new PdfEngine(pdf);
        // firstW is only used to cap image widths. 595 is the fallback when the PDF has no pages.
        double firstW = e.PageCount > 0 ? e.PageSize(0).W : 595;
        // Kennzahl: häufigste Schriftgröße des Dokuments = Fließtext
        var sizes = Enumerable.Range(0, e.PageCount)
            .SelectMany(p => e.Words(p).Select(w => Math.Round(w.Size)))
            .ToList();
        // The body size is the most frequent rounded word size, for example 11 for sizes 11, 11,
        // 11, 14. On a tie the size seen first wins, because GroupBy keeps first-occurrence order
        // and OrderByDescending is stable. With no words it falls back to 11.
        double bodySize = sizes.Count > 0
            ? sizes.GroupBy(x => x).OrderByDescending(g => g.Count()).First().Key : 11;

        using var doc = WordprocessingDocument.Create(outPath,
            DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var main = doc.AddMainDocumentPart();
        var body = new P.Body();
        uint imgId = 0;
        // leftMargin is the smallest paragraph indent seen so far, pages included, so indents on
        // early pages are measured against a margin that later pages may still lower.
        double leftMargin = double.MaxValue;
        for (int p = 0; p < e.PageCount; p++)
        {
            var paras = Paragraphs(e, p, bodySize);
            if (paras.Count > 0) leftMargin = Math.Min(leftMargin, paras.Min(x => x.Indent));
            double pgW = e.PageSize(p).W, pgH = e.PageSize(p).H;

            // Bilder der Seite (Logos etc.), in den Textfluss einsortiert
            var imgs = images
                ? e.Images(p, 16).Where(im => paras.Count <= 0
                                          || (im.Box.R - im.Box.L) * (im.Box.T - im.Box.B) <= pgW * pgH * 0.8).ToList()
                : new List<(Rect Box, byte[] Png, int W, int H)>();

            // Alle Blöcke (Absätze + Bilder) nach ihrer Oberkante einsortieren.
            var flow = paras.Select(x => (top: x.Top, para: (Para?)x, imgIdx: -1))
                .Concat(imgs.Select((im, i) => (top: im.Box.T, para: (Para?)null, imgIdx: i)))
                .OrderByDescending(x => x.top).ToList();
            foreach (var (top, pr, imgIdx) in flow)
            {
                if (pr == null)
                {
                    var im = imgs[imgIdx];
                    // Images are capped at the first page's width minus 112 pt, and the height is
                    // scaled to keep the aspect ratio. Example: firstW 595 and a 600×300 box give
                    // w 483 and h 241.5, then 12700 EMU per point for the drawing extent.
                    double maxW = firstW - 112;
                    double w = Math.Min(im.Box.R - im.Box.L, maxW);
                    double h = w * (im.Box.T - im.Box.B) / (im.Box.R - im.Box.L);
                    // Every image gets its own PNG part, and imgId starts at 1 and increases for
                    // each drawing in the document.
                    var ip = main.AddImagePart(ImagePartType.Png);
                    using (var s = new MemoryStream(im.Png)) ip.FeedData(s);
                    body.Append(new P.Paragraph(new P.Run(
                        ImageDrawing(main.GetIdOfPart(ip), ++imgId,
                            (long)(w * 12700), (long)(h * 12700)))));
                    continue;
                }
                var para = pr;
                // With body size 11, text of 14.3 pt or more is a title and is bold. FontSize is
                // in half-points, so 11 pt becomes "22", and spacing is in twentieths of a point,
                // so 120 is 6 pt.
                bool isTitle = para.Size >= bodySize * 1.3;
                var rprops = new P.RunProperties();
                if (para.Bold || isTitle) rprops.Append(new P.Bold());
                rprops.Append(new P.FontSize
                              { Val = ((int)Math.Round(para.Size * 2)).ToString() });
                var ppr = new P.ParagraphProperties(
                    new P.SpacingBetweenLines
                    { After = isTitle ? "120" : "80", Before = isTitle ? "200" : "0" });
                if (para.Center)
                    ppr.Append(new P.Justification
                               { Val = P.JustificationValues.Center });
                else if (leftMargin < double.MaxValue && para.Indent - leftMargin > 8)
                    ppr.Append(new P.Indentation
                               { Left = ((int)((para.Indent - leftMargin) * 20))
                                   .ToString() });
                body.Append(new P.Paragraph(ppr, new P.Run(
                    rprops,
                    new P.Text(para.Text) { Space = SpaceProcessingModeValues.Preserve })));
            }
            // The page break goes between pages, so none follows the last page.
            if (p < e.PageCount - 1)
                body.Append(new P.Paragraph(new P.Run(
                    new P.Break { Type = P.BreakValues.Page })));
        }

        // Seitenformat/Ränder der ersten Seite übernehmen
        double w0 = e.PageCount > 0 ? e.PageSize(0).W : 595;
        double h0 = e.PageCount > 0 ? e.PageSize(0).H : 842;
        double mar = leftMargin != double.MaxValue ? leftMargin : 56;
        // Margins are twips clamped to 400..2000, that is 20 to 100 pt: a left margin of 56 pt
        // gives 1120, and with no paragraphs the fallback of 56 is used. Top and bottom are fixed
        // at 1000 (50 pt).
        int pgMargin = (int)Math.Clamp(mar * 20, 400, 2000);
        body.Append(new P.SectionProperties(
            new P.PageSize()
            {
                Width = (uint)(w0 * 20), Height = (uint)(h0 * 20),
                Orient = w0 > h0 ? P.PageOrientationValues.Landscape
                                 : P.PageOrientationValues.Portrait
            },
            new P.PageMargin()
            {
                Left = (uint)pgMargin, Right = (uint)pgMargin,
                Top = 1000, Bottom = 1000
            }));
        // The document is attached only after the body and section properties are complete.
        // Disposing doc at the end of the method closes the package.
        main.Document = new P.Document(body);
        main.Document.Save();
    }

    /// <summary>Eingebettetes Bild als Inline-Zeichnung.</summary>
    private static P.Drawing ImageDrawing(string relId, uint id, long cx, long cy) =>
        new(new Bd.Inline(
            new Bd.Extent { Cx = cx, Cy = cy },
            new Bd.EffectExtent { LeftEdge = 0, TopEdge = 0, RightEdge = 0, BottomEdge = 0 },
            new Bd.DocProperties { Id = id, Name = "Bild " + id },
            new Bd.NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks
                { NoChangeAspect = true }),
            new A.Graphic(new A.GraphicData(
                new A.Pictures.Picture(
                    new A.Pictures.NonVisualPictureProperties(
                        new A.Pictures.NonVisualDrawingProperties
                            { Id = id, Name = "Bild" + id + ".png" },
                        new A.Pictures.NonVisualPictureDrawingProperties()),
                    new A.Pictures.BlipFill(
                        new A.Blip { Embed = relId },
                        new A.Stretch(new A.FillRectangle())),
                    new A.Pictures.ShapeProperties(
                        new A.Transform2D(
                            new A.Offset { X = 0, Y = 0 },
                            new A.Extents { Cx = cx, Cy = cy }),
                        new A.PresetGeometry(new A.AdjustValueList())
                            { Preset = A.ShapeTypeValues.Rectangle }))
            ) { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" })
        )
        {
            // The zero distances leave no gap between the inline picture and the text around it.
            DistanceFromTop = 0U, DistanceFromBottom = 0U,
            DistanceFromLeft = 0U, DistanceFromRight = 0U
        });

    // Zahlen/Währung als echte Zahl, Text bleibt Text
    public static object Cell(string s)
    {
        // Example: "1.234,56 €" becomes "1.234,56". That passes the character test, matches the
        // German pattern with dot thousands and comma decimals, and returns 1234.56.
        string t = s.Trim().Replace("€", "").Replace("EUR", "").Trim();
        // Only digits, comma, dot and signs pass here, with at least one digit, no space and under
        // 20 characters. A string like "12-34" passes but fails both patterns and comes back as
        // text.
        bool numeric = t.Length > 0 && t.Length < 20
                       && t.Any(char.IsDigit)
                       && !t.Contains(' ')
                       && t.All(c => char.IsDigit(c) || c is ',' or '.' or '-' or '+');
        if (numeric)
        {
            // Dot-grouped input is tried as German first, so "1.234" returns 1234. A dot with
            // other than three digits after it, like "3.14", falls through to the invariant parse
            // and returns 3.14.
            if (Regex.IsMatch(t, @"^[-+]?\d{1,3}(\.\d{3})*(,\d+)?$|^[-+]?\d+(,\d+)?$")
                && double.TryParse(t, NumberStyles.Number,
                       CultureInfo.GetCultureInfo("de-DE"), out var v1)) return v1;
            if (Regex.IsMatch(t, @"^[-+]?\d+\.\d+$")
                && double.TryParse(t, NumberStyles.Float,
                       CultureInfo.InvariantCulture, out var v2)) return v2;
        }
        // The original string is returned untrimmed, with any currency marks still in it.
        return s;
    }

    /// <summary>Jede Seite als PNG/JPEG in dir, Dateiname = "Name_S{n}".
    /// format: "png" oder "jpg"; dpi bestimmt die Auflösung.</summary>
    public static List<string> ToImages(byte[] pdf, string dir, string baseName,
        string format = "png", int dpi = 150)
    {
        using var e = new PdfEngine(pdf);
        var paths = new List<string>();
        for (int p = 0; p < e.PageCount; p++)
        {
            var (pw, ph) = e.PageSize(p);
            // Pixels are points × dpi / 72, truncated: 595 pt at 150 dpi gives 1239 px.
            int w = (int)(pw * dpi / 72.0), h = (int)(ph * dpi / 72.0);
            var img = e.RenderEx(p, w, h, annots: true, printFlag: false);
            // Any format other than "jpg" is written as PNG. Page numbers in file names start at
            // 1, and the returned paths follow page order.
            string path = Path.Combine(dir, $"{baseName}_S{p + 1}.{(format == "jpg" ? "jpg" : "png")}");
            File.WriteAllBytes(path, format == "jpg"
                ? PdfTools.EncodeJpeg(img, w, h, 90)
                : PdfTools.EncodePng(img, w, h));
            paths.Add(path);
        }
        return paths;
    }
    public static void ToHtml(byte[] pdf, string outPath, string title)
    {
        using var e = new PdfEngine(pdf);
        // Bilder ohne Text
        using var bgDoc = new PdfEngine(pdf);
        for (int p = 0; p < bgDoc.PageCount; p++) bgDoc.RemoveText(p);

        string H(string z) => WebUtility.HtmlEncode(z);
        var h = new StringBuilder();
        h.Append($"<!DOCTYPE html>\n<html lang=\"de\"><head><meta charset=\"utf-8\"><title>{H(title)}</title><style>" +
                 "body{background:#e9e9ec;margin:0;padding:20px;font-family:Arial,Helvetica,sans-serif}" +
                 ".pg{position:relative;margin:0 auto 20px;background:#fff;box-shadow:0 1px 6px #0003;overflow:hidden}" +
                 ".pg img{position:absolute;left:0;top:0;width:100%;height:100%}" +
                 ".pg span{position:absolute;white-space:pre;line-height:1;transform-origin:0 0;color:#000}" +
                 "</style></head><body>\n");
        for (int p = 0; p < e.PageCount; p++)
        {
            var (pw, ph) = e.PageSize(p);
            // Backgrounds are rendered at 2 px per point and stretched by CSS to the page box,
            // which is sized in points.
            int w = (int)(pw * 2.0), hgt = (int)(ph * 2.0);
            var bg = bgDoc.RenderEx(p, w, hgt, annots: true, printFlag: false);
            string b64 = Convert.ToBase64String(PdfTools.EncodePng(bg, w, hgt));
            h.Append($@"<div class=""pg"" id=""seite{p + 1}"" style=""width:{F(pw)}pt;height:{F(ph)}pt"">");
            h.Append($"<img alt=\"\" src=\"data:image/png;base64,{b64}\">\n");
            foreach (var line in PdfEngine.GroupLines(e.Words(p)))
            {
                // With the page size passed as the device size, the mapped corners stay in point
                // units. Taking min and abs gives the box's top-left corner and size whichever way
                // the corners are mapped.
                var (tx, ty) = e.PageToDevice(p, pw, ph, line.L, line.T);
                var (x2, y2) = e.PageToDevice(p, pw, ph, line.R, line.B);
                double left = Math.Min(tx, x2), top = Math.Min(ty, y2);
                double wpt = Math.Abs(x2 - tx), hpt = Math.Abs(y2 - ty);
                // Same strict bold-majority rule as in Paragraphs.
                bool bold = line.Words.Count(x => x.Bold) * 2 > line.Words.Count;
                // transform scaleX angleichen, damit Breite stimmt
                h.Append($"<span style=\"left:{F(left)}pt;top:{F(top)}pt;font-size:{F(hpt * 1.05)}pt;{(bold ? "font-weight:bold;" : "")}\" data-w=\"{F(wpt)}\">{H(line.Text)}</span>\n");
            }
            h.Append("</div>\n");
        }
        // data-w is in pt and is converted to CSS px by 96/72. Example: 72 pt gives 96 px, and a
        // span rendered 80 px wide gets scaleX(1.2). Spans with zero width are left alone.
        h.Append("<script>document.querySelectorAll('.pg span').forEach(s=>{const w=parseFloat(s.dataset.w)*96/72,r=s.getBoundingClientRect().width;if(r>0)s.style.transform='scaleX('+(w/r)+')';});</script>\n</body></html>");
        // Written as UTF-8 without a byte order mark.
        File.WriteAllText(outPath, h.ToString(), new UTF8Encoding(false));
    }
    /// <summary>
    /// Up to two decimals with a dot separator and no trailing zeros, so 12.5 gives "12.5" and 3
    /// gives "3".
    /// </summary>
    private static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
}
