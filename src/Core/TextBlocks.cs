/*
 * Records for PDF text blocks and styles, and TextSelection, which turns a rectangle on a page
 * into text lines. Characters that intersect the area are grouped into words, then into lines, by
 * PdfEngine.
 */
using System.Text.Json.Serialization;
namespace Norsavio.Core;
public record PdfTextBlock(int Page, List<int> Objects, string Text, Rect Box, string Font, double Size, bool Bold, bool Italic, uint Color, double LineHeight);
public record TextStyle(string Family, double Size, bool Bold, bool Italic, uint Color, TextAlign Align = TextAlign.Left, double LineSpacing = 1.2);
public readonly record struct SelLine(Rect R, string Text);
public static class TextSelection
{
    public static List<SelLine> Select(PdfEngine eng, int page, Rect area)
    {
        var res = new List<SelLine>();
        // An area 0.5 wide or high, or smaller, selects nothing.
        if (area.R - area.L <= 0.5 || area.T - area.B <= 0.5) return res;
        var chars = new List<PdfChar>();
        foreach (var ch in eng.Chars(page))
        {
            var r = new Rect(ch.L, ch.B, ch.R, ch.T);
            if (r.Intersects(area)) chars.Add(ch);
        }
        if (chars.Count == 0) return res;
        var lines = PdfEngine.GroupLines(PdfEngine.GroupWords(chars));
        // Lines with a larger top edge come first, and lines that are only whitespace are dropped.
        foreach (var ln in lines.OrderByDescending(l => l.T))
        {
            var txt = ln.Text.Trim();
            if (txt.Length == 0) continue;
            res.Add(new SelLine(new Rect(ln.L, ln.B, ln.R, ln.T), txt));
        }
        return res;
    }
    /// <summary>
    /// Joins the lines in the given order with "\n".
    /// </summary>
    public static string ToText(IEnumerable<SelLine> lines) => string.Join("\n", lines.Select(l => l.Text));
}
