/*
 * Turns each PDF page into plain text lines, either from the embedded characters or from text
 * recognition on a rendered image. Both paths produce word pieces with a device position and a
 * size and pass them to Linien, which sorts them and joins pieces at similar heights into one line
 * each. Verdaechtig then checks the resulting text for amounts glued to a letter.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Norsavio.Core;

/// Textgewinnung für die Beleg-Erfassung: Wörter je Seite zu Textzeilen zusammengefasst.
public static class BelegText
{
    public static List<string> Seiten(byte[] pdf)
    {
        var seiten = new List<string>();
        using var eng = new PdfEngine(pdf);
        for (int i = 0; i < eng.PageCount; i++)
        {
            var (pw, ph) = eng.PageSize(i);
            var teile = new List<(double xd, double yd, double breite, string text)>();
            foreach (var w in PdfEngine.GroupWords(eng.Chars(i)))
            {
                // Each word is placed by its centre, mapped to device coordinates so Linien can
                // sort top to bottom; its font size, at least 1, becomes the row tolerance.
                var (xd, yd) = eng.PageToDevice(i, pw, ph, (w.L + w.R) / 2.0, (w.B + w.T) / 2.0);
                teile.Add((xd, yd, Math.Max(1, w.Size), w.Text));
            }
            seiten.Add(Linien(teile));
        }
        return seiten;
    }

    /// Wie Seiten(), aber per Texterkennung statt eingebetteter Zeichen (gescannte Belege).
    public static List<string> OcrSeiten(byte[] pdf, string lang, CancellationToken ct = default,
        Action<int, int>? fortschritt = null)
    {
        var seiten = new List<string>();
        using var eng = new PdfEngine(pdf);
        for (int i = 0; i < eng.PageCount; i++)
        {
            ct.ThrowIfCancellationRequested();
            fortschritt?.Invoke(i + 1, eng.PageCount);
            var (pw, ph) = eng.PageSize(i);
            // Renders at 200 dpi: an A4 width of 595 points gives round(595·200/72) = 1653 pixels,
            // and the minimum of 1 keeps the size from reaching zero.
            int dw = Math.Max(1, (int)Math.Round(pw * 200.0 / 72)), dh = Math.Max(1, (int)Math.Round(ph * 200.0 / 72));
            var words = PdfTools.Recognize(PdfTools.EncodePng(eng.RenderEx(i, dw, dh, false, true), dw, dh), lang, ct);
            // Recognised words are positioned by their top-left corner, and their height serves as
            // the tolerance size.
            seiten.Add(Linien(words.Select(o => ((double)o.L, (double)o.T, Math.Max(1, (double)o.H), o.Text))));
        }
        return seiten;
    }

    public static string Linien(IEnumerable<(double xd, double yd, double breite, string text)> teile)
    {
        var sorted = teile.OrderBy(t => t.yd).ThenBy(t => t.xd).ToList();
        var sb = new StringBuilder();
        var zeile = new List<(double xd, double yd, double breite, string text)>();
        void Flush()
        {
            if (zeile.Count > 0)
            {
                // Pieces are re-sorted by x, runs of whitespace collapse to single spaces, and
                // lines that end up empty are dropped.
                var line = Regex.Replace(string.Join(" ", zeile.OrderBy(z => z.xd).Select(z => z.text)), @"\s+", " ").Trim();
                if (line.Length > 0) sb.Append(line).Append('\n');
            }
            zeile.Clear();
        }
        double lastY = double.NaN, rowTol = 10;
        foreach (var t in sorted)
        {
            // A piece starts a new line when its y differs from the first piece of the current
            // line by more than half that first piece's size, but at least 2; with size 12, y 100
            // and 105 share a line, while 107 does not.
            if (!double.IsNaN(lastY) && Math.Abs(lastY - t.yd) > Math.Max(2, rowTol * 0.5)) Flush();
            if (zeile.Count == 0) { lastY = t.yd; rowTol = t.breite; }
            zeile.Add(t);
        }
        Flush();
        return sb.ToString();
    }

    /// Verdächtige Beträge mit einem Buchstaben direkt davor (z. B. „S123,45“).
    public static bool Verdaechtig(string t) => !string.IsNullOrEmpty(t)
        && Regex.IsMatch(t, @"(?:^|\s)[A-Za-zÄÖÜäöüß]\d{3}[.,]\d{2}(?=\s|$)", RegexOptions.Multiline | RegexOptions.CultureInvariant);
}

/// Ergebnis eines Dokumentenvergleichs.
public record CompareResult(byte[] Report, int ChangedPages, int AddedWords, int RemovedWords, int VisualAreas);
