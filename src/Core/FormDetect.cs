/*
 * Finds places on each PDF page that invite form fields and returns them as DetectedField entries.
 * Detect opens the PDF twice: PdfSharp reads the raw content streams, and PdfEngine supplies page
 * sizes and positioned words. For each page, Shapes turns drawing operators into rectangles and
 * line segments. Candidates then come from the words, then the rectangles, then the segments, and
 * pass through Add, which drops overlaps. Label and Above name each field from nearby words, and
 * any field still unnamed gets a numbered name at the end.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace Norsavio.Core;

/// <summary>
/// Erkennt auf PDF-Seiten die Stellen, an denen sich Formularfelder anbieten: gezeichnete Kästchen
/// und Kästen, Linien zum Ausfüllen, Tabellenzellen mit Beschriftung, Kästchen-Zeichen und
/// Unterstrich-Lücken im Text. Der Name kommt aus der Beschriftung davor oder darüber.
/// </summary>
public static class FormDetect
{
    sealed record Seg(double X1, double Y1, double X2, double Y2);

    public static List<DetectedField> Detect(byte[] pdf, IProgress<string>? progress)
    {
        var res = new List<DetectedField>();
        using var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
        using var eng = new PdfEngine(pdf);
        for (int p = 0; p < doc.PageCount; p++)
        {
            progress?.Report($"Seite {p + 1} von {doc.PageCount} …");
            var (pw, ph) = eng.PageSize(p);
            var words = eng.Words(p);
            var (rects, segs) = Shapes(doc.Pages[p]);
            var found = new List<DetectedField>();
            // Because candidates arrive as glyphs, then rectangles, then lines, an earlier source
            // wins when two overlap. Only a Text field whose label mentions Unterschrift becomes a
            // Signature; check boxes stay check boxes.
            void Add(Rect box, FieldKind kind, string source, string? label)
            {
                // A candidate that mostly covers one found before adds nothing new.
                if (found.Any(f => Overlap(f.Box, box) > 0.5)) return;
                if (label != null && label.Contains("Unterschrift", StringComparison.OrdinalIgnoreCase) && kind == FieldKind.Text) kind = FieldKind.Signature;
                found.Add(new DetectedField { Page = p, Box = box, Kind = kind, Source = source, Name = label ?? "" });
            }

            foreach (var w in words)
            {
                var t = w.Text.Trim();
                // A word made only of box glyphs is a check box, named by the text to its right.
                if (t.Length > 0 && t.All(ch => ch is '☐' or '□' or '❏' or '❑' or '▢'))
                    Add(new Rect(w.L, w.B, w.R, w.T), FieldKind.Check, "Kästchen-Zeichen", Label(words, w.R, w.B, w.T, right: true));
                else if (t.Count(ch => ch == '_') >= 4)
                {
                    // The gap starts at the first underscore; text before it on the same word is the label.
                    int i = t.IndexOf('_');
                    // The gap's left edge is estimated by character share: with L=100, R=160 and
                    // t="Name:______" (length 11, i=5), l = 100 + 60*5/11 ≈ 127.3.
                    double l = w.L + (w.R - w.L) * i / t.Length;
                    // The box is at least 12 pt tall even when the word is flatter.
                    Add(new Rect(l, w.B, w.R, w.B + Math.Max(12, w.T - w.B)), FieldKind.Text, "Lücke nach Beschriftung",
                        i > 0 ? Clean(t[..i]) : Label(words, l, w.B, w.T));
                }
            }
            // Going top to bottom, then left to right, means the upper-left candidate survives
            // when two rectangles overlap.
            foreach (var r in rects.OrderBy(r => -r.T).ThenBy(r => r.L))
            {
                double w = r.R - r.L, h = r.T - r.B;
                // The page frame and large panels are layout, not fields.
                if (w > pw * 0.85 && h > ph * 0.3) continue;
                // Roughly square boxes 5 to 20 pt wide are check boxes: 10×12 passes, since 2 ≤
                // 0.3*12 = 3.6. The label to the right is tried before the one to the left.
                if (w >= 5 && h >= 5 && w <= 20 && h <= 20 && Math.Abs(w - h) <= 0.3 * Math.Max(w, h))
                {
                    Add(r, FieldKind.Check, "Kästchen", Label(words, r.R, r.B, r.T, right: true) ?? Label(words, r.L, r.B, r.T));
                    continue;
                }
                // Slivers and very tall boxes are neither check boxes nor text fields.
                if (w < 30 || h < 10 || h > 200) continue;
                var inside = words.Where(x => r.Contains(new Rect(x.L, x.B, x.R, x.T))).ToList();
                if (inside.Count == 0)
                {
                    // An empty box is a field as a whole, named from the left or, failing that,
                    // from the line above.
                    Add(Shrink(r), FieldKind.Text, h > 40 ? "Kasten (mehrzeilig)" : "Kasten", Label(words, r.L, r.B, r.T) ?? Above(words, r));
                    continue;
                }
                string label = Clean(string.Join(" ", inside.OrderBy(x => -x.T).ThenBy(x => x.L).Select(x => x.Text)));
                double textR = inside.Max(x => x.R), textB = inside.Min(x => x.B);
                // A cell with its label on the left and at least 40 pt free to the right gets a
                // field in that free space. Otherwise, one with at least 12 pt free below the text
                // gets a field under it. A cell with neither is skipped.
                if (r.R - textR >= 40 && h <= 40)
                    Add(Shrink(new Rect(textR + 2, r.B, r.R, r.T)), FieldKind.Text, "Zelle mit Beschriftung", label);
                else if (textB - r.B >= 12)
                    Add(Shrink(new Rect(r.L, r.B, r.R, textB - 1)), FieldKind.Text, "Zelle mit Beschriftung oben", label);
            }
            foreach (var s in segs)
            {
                double l = Math.Min(s.X1, s.X2), rr = Math.Max(s.X1, s.X2), y = (s.Y1 + s.Y2) / 2;
                // Only near-horizontal segments (ends within 1 pt in height) at least 40 pt long
                // count.
                if (Math.Abs(s.Y1 - s.Y2) > 1 || rr - l < 40) continue;
                // Edges of boxes are not lines to write on.
                if (rects.Any(r => l >= r.L - 2 && rr <= r.R + 2 && (Math.Abs(y - r.B) < 2 || Math.Abs(y - r.T) < 2))) continue;
                // The writing area spans from 1 to 17 pt above the line.
                var box = new Rect(l, y + 1, rr, y + 17);
                // Text standing on the line means it is underlined, not blank.
                if (words.Any(x => box.Intersects(new Rect(x.L, x.B, x.R, x.T)))) continue;
                var label = Label(words, l, y, y + 14);
                Add(box, FieldKind.Text, label != null && label.Contains("Datum", StringComparison.OrdinalIgnoreCase) ? "Datum" : "Linie", label ?? Above(words, box));
            }
            res.AddRange(found.OrderBy(f => -f.Box.T).ThenBy(f => f.Box.L));
        }
        // n counts every field in document order, not just unnamed ones, so an unnamed third field
        // becomes "Feld 3".
        int n = 0;
        foreach (var f in res)
        {
            n++;
            if (f.Name.Length == 0) f.Name = (f.Kind == FieldKind.Check ? "Kästchen " : "Feld ") + n;
        }
        return res;
    }

    static Rect Shrink(Rect r) => new(r.L + 1, r.B + 1, r.R - 1, r.T - 1);

    /// <summary>
    /// Returns the intersection area as a share of the smaller rectangle, so a 10×10 box inside a
    /// 100×20 box scores 1.0. Disjoint or zero-area boxes score 0.
    /// </summary>
    static double Overlap(Rect a, Rect b)
    {
        double w = Math.Min(a.R, b.R) - Math.Max(a.L, b.L), h = Math.Min(a.T, b.T) - Math.Max(a.B, b.B);
        if (w <= 0 || h <= 0) return 0;
        double small = Math.Min((a.R - a.L) * (a.T - a.B), (b.R - b.L) * (b.T - b.B));
        return small <= 0 ? 0 : w * h / small;
    }

    /// <summary>
    /// Strips trailing colons, underscores, dots and spaces, so "Name: __" becomes "Name".
    /// </summary>
    static string Clean(string s) => s.Trim().TrimEnd(':', '_', '.', ' ').Trim();

    // Words on the same line just before x (or, with right, just after it), up to 200 pt away.
    static string? Label(List<PdfWord> words, double x, double b, double t, bool right = false)
    {
        double mid = (b + t) / 2;
        // A word counts as on the line when its height, widened by 3 pt, contains the midpoint.
        // Words holding underscore runs are gaps, not labels. Sorting nearest first lets the gap
        // check walk outward from x.
        var line = words.Where(w => w.B - 3 <= mid && mid <= w.T + 3 && !w.Text.Contains("___")
                                    && (right ? w.L >= x - 1 && w.L - x < 200 : w.R <= x + 1 && x - w.R < 200))
                        .OrderBy(w => right ? w.L : -w.R).ToList();
        if (line.Count == 0) return null;
        // Contiguous words only: a gap wider than 12 pt ends the label.
        var take = new List<PdfWord> { line[0] };
        for (int i = 1; i < line.Count; i++)
        {
            var prev = take[^1];
            if ((right ? line[i].L - prev.R : prev.L - line[i].R) > 12) break;
            take.Add(line[i]);
        }
        // Words on the left were collected from right to left, so they are reversed back into
        // reading order.
        var s = Clean(string.Join(" ", (right ? take : Enumerable.Reverse(take)).Select(w => w.Text)));
        return s.Length == 0 ? null : s;
    }

    // The line of words right above a box, within 20 pt.
    static string? Above(List<PdfWord> words, Rect r)
    {
        // Takes words whose baseline sits from 1 pt below the box top to 20 pt above it,
        // overlapping the box horizontally.
        var over = words.Where(w => w.B >= r.T - 1 && w.B - r.T < 20 && w.R > r.L && w.L < r.R).ToList();
        if (over.Count == 0) return null;
        double top = over.Min(w => w.B);
        // Only the lowest of those lines (within 3 pt) is kept, the one nearest the box.
        var s = Clean(string.Join(" ", over.Where(w => w.B - top < 3).OrderBy(w => w.L).Select(w => w.Text)));
        return s.Length == 0 ? null : s;
    }

    // Drawn rectangles and straight line segments of a page's content, in page space.
    static (List<Rect> Rects, List<Seg> Segs) Shapes(PdfPage page)
    {
        var rects = new List<Rect>();
        var segs = new List<Seg>();
        var stack = new Stack<double[]>();
        // m is the current transformation matrix [a b c d e f]. Tr maps user-space points through
        // it into page space.
        double[] m = { 1, 0, 0, 1, 0, 0 };
        var pathRects = new List<Rect>();
        var pathSegs = new List<Seg>();
        var pts = new List<(double X, double Y)>();
        (double X, double Y) start = default, cur = default;
        (double X, double Y) Tr(double x, double y) => (m[0] * x + m[2] * y + m[4], m[1] * x + m[3] * y + m[5]);
        // Runs before each new subpath and at painting. A matching path moves into pathRects, and
        // its edge segments are taken back out of pathSegs.
        void EndSub()
        {
            // A closed four-corner axis-aligned path counts as a rectangle.
            var ps = pts.Count == 5 && Math.Abs(pts[4].X - pts[0].X) < 0.5 && Math.Abs(pts[4].Y - pts[0].Y) < 0.5 ? pts.Take(4).ToList() : pts;
            // Four corners count as axis-aligned when they round to exactly two distinct x and two
            // distinct y values.
            if (ps.Count == 4 && ps.Select(q => Math.Round(q.X)).Distinct().Count() == 2 && ps.Select(q => Math.Round(q.Y)).Distinct().Count() == 2)
            {
                pathRects.Add(Rect.FromPoints(ps.Min(q => q.X), ps.Min(q => q.Y), ps.Max(q => q.X), ps.Max(q => q.Y)));
                // A subpath of k points added k−1 segments. For m, three l and h, that is 5 points
                // and 4 segments, all removed.
                pathSegs.RemoveRange(Math.Max(0, pathSegs.Count - (pts.Count - 1)), Math.Min(pathSegs.Count, pts.Count - 1));
            }
            pts.Clear();
        }
        CSequence content;
        // Unreadable content yields no shapes rather than an exception.
        try { content = ContentReader.ReadContent(page); } catch { return (rects, segs); }
        foreach (var op in content.OfType<COperator>())
        {
            // Non-numeric operands read as 0, and the when-guards on operand counts filter
            // malformed operators.
            var a = op.Operands.Select(o => o is CReal r ? r.Value : o is CInteger i ? i.Value : 0.0).ToArray();
            switch (op.OpCode.Name)
            {
                case "q": stack.Push((double[])m.Clone()); break;
                case "Q": if (stack.Count > 0) m = stack.Pop(); break;
                case "cm" when a.Length == 6:
                    // Pre-multiplies the new matrix onto the current one, so cm composes inside
                    // the existing transform.
                    m = new[]
                    {
                        a[0] * m[0] + a[1] * m[2], a[0] * m[1] + a[1] * m[3],
                        a[2] * m[0] + a[3] * m[2], a[2] * m[1] + a[3] * m[3],
                        a[4] * m[0] + a[5] * m[2] + m[4], a[4] * m[1] + a[5] * m[3] + m[5],
                    };
                    break;
                case "re" when a.Length == 4:
                    EndSub();
                    var p1 = Tr(a[0], a[1]); var p2 = Tr(a[0] + a[2], a[1] + a[3]);
                    var rr = Rect.FromPoints(p1.X, p1.Y, p2.X, p2.Y);
                    // A filled bar under 2 pt high is a line.
                    if (rr.T - rr.B < 2) pathSegs.Add(new Seg(rr.L, (rr.B + rr.T) / 2, rr.R, (rr.B + rr.T) / 2));
                    else pathRects.Add(rr);
                    break;
                case "m" when a.Length == 2: EndSub(); start = cur = Tr(a[0], a[1]); pts.Add(cur); break;
                case "l" when a.Length == 2:
                    var nxt = Tr(a[0], a[1]);
                    pathSegs.Add(new Seg(cur.X, cur.Y, nxt.X, nxt.Y));
                    cur = nxt; pts.Add(cur);
                    break;
                // Closing appends the start point, which gives a four-corner path the fifth point
                // EndSub expects.
                case "h": if (pts.Count > 0) { pathSegs.Add(new Seg(cur.X, cur.Y, start.X, start.Y)); pts.Add(start); cur = start; } break;
                case "S" or "s" or "f" or "F" or "f*" or "B" or "B*" or "b" or "b*":
                    EndSub();
                    // Shapes enter the results only once painted. With n the path is dropped, so
                    // invisible construction paths add nothing.
                    rects.AddRange(pathRects); segs.AddRange(pathSegs);
                    pathRects.Clear(); pathSegs.Clear();
                    break;
                case "n": pts.Clear(); pathRects.Clear(); pathSegs.Clear(); break;
            }
        }
        return (rects, segs);
    }
}
