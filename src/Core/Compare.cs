/*
 * Builds a PDF report comparing two PDFs page by page. For each page index, Run diffs the word
 * lists with Diff, renders the pages at 1.5 pixels per point and finds changed pixel areas with
 * VisualDiff. It then collects summary entries and defers drawing of a side-by-side page. The
 * summary pages are written first and the deferred actions run afterwards, and the counts go into
 * a CompareResult.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Norsavio.Core;

public static class Compare
{
    /// <summary>
    /// Installs the system font resolver before any XFont in this class is created.
    /// </summary>
    static Compare() => SystemFontResolver.Install();

    enum Op { Same, Del, Ins }

    /// Listen-Diff. Bei sehr großen Seiten (n·m über 12 Mio.) nur Mengen-Differenz, sonst LCS (bessere Ausrichtung).
    static List<(Op, int, int)> Diff(List<string> a, List<string> b)
    {
        int n = a.Count, m = b.Count;
        var ops = new List<(Op, int, int)>();
        // Above 12 million cells the quadratic table is skipped. With 4000 and 3001 words, for
        // example, each word missing from the other set becomes Del or Ins, no Same ops are
        // emitted, and repeated words count as present.
        if ((long)n * m > 12_000_000)
        {
            var inB = new HashSet<string>(b); var inA = new HashSet<string>(a);
            for (int i = 0; i < n; i++) if (!inB.Contains(a[i])) ops.Add((Op.Del, i, -1));
            for (int j = 0; j < m; j++) if (!inA.Contains(b[j])) ops.Add((Op.Ins, -1, j));
            return ops;
        }
        // dp[i*W+j] holds the longest common subsequence length of a[i..] and b[j..], filled
        // backwards so each cell reads only cells already computed.
        var dp = new int[(n + 1) * (m + 1)];
        int W = m + 1;
        for (int i = n - 1; i >= 0; i--)
            for (int j = m - 1; j >= 0; j--)
                dp[i * W + j] = a[i] == b[j] ? dp[(i + 1) * W + j + 1] + 1 : Math.Max(dp[(i + 1) * W + j], dp[i * W + j + 1]);
        int x = 0, y = 0;
        while (x < n && y < m)
        {
            // Equal words are kept; otherwise the step whose rest keeps the longer match is taken,
            // with deletions preferred on ties.
            if (a[x] == b[y]) { ops.Add((Op.Same, x, y)); x++; y++; }
            else if (dp[(x + 1) * W + y] >= dp[x * W + y + 1]) { ops.Add((Op.Del, x, -1)); x++; }
            else { ops.Add((Op.Ins, -1, y)); y++; }
        }
        while (x < n) ops.Add((Op.Del, x++, -1));
        while (y < m) ops.Add((Op.Ins, -1, y++));
        return ops;
    }

    /// Unterschiedsbereiche im Bild: Zellen mit Farbabweichung, benachbarte Zellen zu Bereichen zusammengefasst.
    static List<Rect> VisualDiff(byte[] pa, byte[] pb, int w, int h, int cell = 6)
    {
        // Pixels are 4 bytes each and only the first three are compared; a difference above 48 in
        // any of them marks the whole 6-pixel cell as changed. Cells within 2 cells of each other
        // merge, so one unchanged cell between two areas still joins them.
        const int CLOSE = 2;
        // Ceiling division covers partial cells at the edges: a width of 892 gives 149 columns.
        int cols = (w + cell - 1) / cell, rows = (h + cell - 1) / cell;
        var cd = new bool[cols * rows];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = (y * w + x) * 4;
                if (Math.Abs(pa[i] - pb[i]) > 48 || Math.Abs(pa[i + 1] - pb[i + 1]) > 48 || Math.Abs(pa[i + 2] - pb[i + 2]) > 48)
                    cd[(y / cell) * cols + x / cell] = true;
            }
        var vis = new bool[cd.Length];
        var reg = new List<Rect>();
        for (int k = 0; k < cd.Length; k++)
        {
            if (!cd[k] || vis[k]) continue;
            int x0 = k % cols, x1 = x0, y0 = k / cols, y1 = y0;
            var q = new Queue<int>(); q.Enqueue(k); vis[k] = true;
            while (q.Count > 0)
            {
                int c = q.Dequeue(), cx = c % cols, cy = c / cols;
                x0 = Math.Min(x0, cx); x1 = Math.Max(x1, cx); y0 = Math.Min(y0, cy); y1 = Math.Max(y1, cy);
                for (int dy = -CLOSE; dy <= CLOSE; dy++)
                    for (int dx = -CLOSE; dx <= CLOSE; dx++)
                    {
                        int nx = cx + dx, ny = cy + dy;
                        if (nx < 0 || ny < 0 || nx >= cols || ny >= rows) continue;
                        int idx = ny * cols + nx;
                        if (cd[idx] && !vis[idx]) { vis[idx] = true; q.Enqueue(idx); }
                    }
            }
            // The bounding box in cells becomes pixels up to the far edge of the last cell; cells
            // 2 to 4 give pixels 12 to 30.
            reg.Add(new Rect(x0 * cell, y0 * cell, (x1 + 1) * cell, (y1 + 1) * cell));
        }
        return reg;
    }

    public static CompareResult Run(byte[] a, byte[] b, string nameA, string nameB)
    {
        using var ea = new PdfEngine(a);
        using var eb = new PdfEngine(b);
        // Pages are paired by index up to the longer document; a page absent on one side is diffed
        // against an empty list, so all its words count as removed or added.
        int total = Math.Max(ea.PageCount, eb.PageCount);
        var doc = new PdfDocument();
        doc.Info.Title = $"Vergleich {nameA} – {nameB}";
        var f = new XFont("sans", 9, XFontStyleEx.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode));
        var fB = new XFont("sans", 9, XFontStyleEx.Bold, new XPdfFontOptions(PdfFontEncoding.Unicode));
        var fH = new XFont("sans", 16, XFontStyleEx.Bold, new XPdfFontOptions(PdfFontEncoding.Unicode));
        var red = new XSolidBrush(XColor.FromArgb(255, 0xC0, 0x28, 0x28));
        var green = new XSolidBrush(XColor.FromArgb(255, 0x1E, 0x82, 0x3C));
        var redFill = new XSolidBrush(XColor.FromArgb(70, 230, 40, 40));
        var greenFill = new XSolidBrush(XColor.FromArgb(70, 40, 190, 80));
        var redPen = new XPen(XColor.FromArgb(220, 210, 30, 30), 1.2);
        int changed = 0, added = 0, removed = 0, visual = 0;
        var summary = new List<(int page, string op, string text)>();
        // Seiten erst zeichnen, wenn die Zusammenfassung steht, damit diese vorne im Bericht liegt.
        var deferred = new List<Action>();
        for (int p = 0; p < total; p++)
        {
            var wa = p < ea.PageCount ? ea.Words(p) : new List<PdfWord>();
            var wb = p < eb.PageCount ? eb.Words(p) : new List<PdfWord>();
            var ops = Diff(wa.Select(w => w.Text).ToList(), wb.Select(w => w.Text).ToList());
            var del = ops.Where(o => o.Item1 == Op.Del).Select(o => wa[o.Item2]).ToList();
            var ins = ops.Where(o => o.Item1 == Op.Ins).Select(o => wb[o.Item3]).ToList();
            // Zusammenfassung: zusammenhängende Folgen
            var cur = Op.Same; var buf = new List<string>();
            void Flush()
            {
                if (buf.Count > 0 && cur != Op.Same) summary.Add((p + 1, cur == Op.Del ? "−" : "+", string.Join(" ", buf)));
                buf.Clear();
            }
            foreach (var o in ops)
            {
                if (o.Item1 != cur) { Flush(); cur = o.Item1; }
                if (o.Item1 == Op.Del) buf.Add(wa[o.Item2].Text);
                else if (o.Item1 == Op.Ins) buf.Add(wb[o.Item3].Text);
            }
            Flush();
            removed += del.Count; added += ins.Count;
            var visualRegions = new List<Rect>();
            int ia = 0, ib = 0;
            double cW = 595, cH = 842;
            byte[]? pa = null, pb = null;
            if (p < ea.PageCount && p < eb.PageCount)
            {
                var (wA, hA) = ea.PageSize(p);
                var (wB, hB) = eb.PageSize(p);
                cW = wA; cH = hA;
                // Both pages render at the first document's page size times 1.5, so A4 595×842
                // gives 892×1263 pixels.
                ia = (int)(wA * 1.5); ib = (int)(hA * 1.5);
                pa = ea.Render(p, ia, ib); pb = eb.Render(p, ia, ib);
                // If the sizes differ by more than a point, no pixel comparison is made and the
                // whole page counts as one changed area.
                if (Math.Abs(wB - wA) > 1 || Math.Abs(hB - hA) > 1)
                    visualRegions.Add(new Rect(0, 0, ia, ib));
                else
                    visualRegions = VisualDiff(pa, pb, ia, ib);
            }
            else if (p < ea.PageCount)
            {
                var (wA, hA) = ea.PageSize(p);
                cW = wA; cH = hA;
                ia = (int)(wA * 1.5); ib = (int)(hA * 1.5);
                pa = ea.Render(p, ia, ib);
            }
            else
            {
                var (wB, hB) = eb.PageSize(p);
                cW = wB; cH = hB;
                ia = (int)(wB * 1.5); ib = (int)(hB * 1.5);
                pb = eb.Render(p, ia, ib);
            }
            visual += visualRegions.Count;
            // Only pages present in both documents can be skipped; a page missing on one side
            // always appears in the report.
            if (del.Count + ins.Count + visualRegions.Count == 0 && pa != null && pb != null) continue;
            changed++;
            int pi = p;
            int cw = ia, chh = ib;
            byte[]? ca = pa, cb = pb;
            var cvr = visualRegions;
            var cdel = del;
            var cins = ins;
            deferred.Add(() =>
            {
                // Two cW×cH images sit side by side with 20-point margins below a 60-point header;
                // for A4 the report page is 1250×912 points.
                var pg = doc.AddPage(); pg.Width = XUnit.FromPoint(cW * 2 + 60); pg.Height = XUnit.FromPoint(cH + 70);
                using var g = XGraphics.FromPdfPage(pg);
                g.DrawString($"Seite {pi + 1}", fH, XBrushes.Black, 20, 30);
                g.DrawString(nameA ?? "", fB, XBrushes.Black, 20, 52);
                g.DrawString(nameB ?? "", fB, XBrushes.Black, cW + 40, 52);
                // Bilder auf skalierter Seite (cW×cH):
                void DrawImg(byte[]? px, double x0)
                {
                    if (px == null) { g.DrawRectangle(XPens.LightGray, x0, 60, cW, cH); g.DrawString("(Seite fehlt)", fB, red, x0 + cW / 2 - 30, 60 + cH / 2); return; }
                    using var ms = new MemoryStream(PdfTools.EncodePng(px, cw, chh));
                    using var img = XImage.FromStream(ms);
                    g.DrawImage(img, x0, 60, cW, cH);
                    g.DrawRectangle(XPens.LightGray, x0, 60, cW, cH);
                }
                DrawImg(ca, 20);
                DrawImg(cb, cW + 40);
                // Visual areas are in render pixels, are scaled back to points by dividing by 1.5,
                // are widened by one point per side, and are drawn over the right image only.
                foreach (var r in cvr)
                    // Pixel→skaliert /1.5.
                    g.DrawRectangle(redPen, cW + 40 + r.L / 1.5 - 1, 60 + r.B / 1.5 - 1, (r.R - r.L) / 1.5 + 2, (r.T - r.B) / 1.5 + 2);
                // Removed words are shaded red on the left and added words green on the right,
                // each only when that side's page exists.
                if (ca != null) foreach (var w in cdel) DrawWord(ea, pi, w, 20, redFill, g);
                if (cb != null) foreach (var w in cins) DrawWord(eb, pi, w, cW + 40, greenFill, g);
            });
        }
        var head = doc.AddPage();
        var hg = XGraphics.FromPdfPage(head);
        double y = 50;
        hg.DrawString("Vergleich", fH, XBrushes.Black, 40, y); y += 24;
        hg.DrawString($"Alt: {nameA}   Neu: {nameB}", f, XBrushes.Black, 40, y); y += 16;
        hg.DrawString(changed == 0 ? "Keine Unterschiede gefunden."
                     : $"{changed} Seite(n) mit Unterschieden – {removed} Wort/Wörter entfernt, {added} hinzugefügt, {visual} optisch geänderte Bereiche.", fB, XBrushes.Black, 40, y);
        y += 22;
        foreach (var (page, op, text) in summary)
        {
            // When y passes 50 points above the bottom, the current graphics is disposed and a new
            // summary page is started.
            if (y > head.Height.Point - 50)
            {
                hg.Dispose();
                head = doc.AddPage(); hg = XGraphics.FromPdfPage(head); y = 50;
            }
            // Entries longer than 110 characters are cut and end with an ellipsis.
            var t = text.Length > 110 ? text.Substring(0, 110) + " …" : text;
            hg.DrawString($"S. {page}", f, XBrushes.Gray, 40, y);
            hg.DrawString($"{op} {t}", f, op == "−" ? red : green, 80, y);
            y += 13;
        }
        hg.Dispose();
        // Running the actions now appends the changed pages, in page order, behind the last
        // summary page.
        foreach (var fill in deferred) fill();
        var ms2 = new MemoryStream(); doc.Save(ms2, false);
        return new CompareResult(ms2.ToArray(), changed, added, removed, visual);
    }

    static void DrawWord(PdfEngine e, int page, PdfWord wd, double x0, XBrush br, XGraphics g)
    {
        var (pw, ph) = e.PageSize(page);
        // Corners are mapped with the page's point size as device size, matching the cW×cH scale
        // of the drawn images, then shifted into the chosen half below the 60-point header.
        var (x1, y1) = e.PageToDevice(page, pw, ph, wd.L, wd.T);
        var (x2, y2) = e.PageToDevice(page, pw, ph, wd.R, wd.B);
        g.DrawRectangle(br, x0 + Math.Min(x1, x2), 60 + Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1));
    }
}
