/*
 * Immutable records for PDF text extraction: characters and words carry box bounds, size and
 * boldness, a line derives its box, size and text from its words, and a rectangle type answers
 * overlap and containment.
 */
namespace Norsavio.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public record struct PdfChar(char C, double L, double B, double R, double T, double Size, bool Bold);

    public record PdfWord(string Text, double L, double B, double R, double T, double Size, bool Bold);

    /// <summary>
    /// Each derived value rescans Words on every read, and an empty list makes Min, Max and Average
    /// throw.
    /// </summary>
    public record PdfLine(List<PdfWord> Words)
    {
        public double L => Words.Min(w => w.L);
        public double R => Words.Max(w => w.R);
        public double B => Words.Min(w => w.B);
        public double T => Words.Max(w => w.T);
        public double Size => Words.Average(w => w.Size);
        public string Text => string.Join(" ", Words.Select(w => w.Text));
    }

    public record struct Rect(double L, double B, double R, double T)
    {
        /// <summary>
        /// Strict comparisons, so rectangles that share only an edge don't intersect.
        /// </summary>
        public bool Intersects(Rect o) => L < o.R && o.L < R && B < o.T && o.B < T;
        /// <summary>
        /// 0.01 of slack per side lets near-edge boxes count as contained.
        /// </summary>
        public bool Contains(Rect o) => o.L >= L - 0.01 && o.R <= R + 0.01 && o.B >= B - 0.01 && o.T <= T + 0.01;
        public bool ContainsPoint(double x, double y) => x >= L && x <= R && y >= B && y <= T;
        public static Rect FromPoints(double x1, double y1, double x2, double y2) =>
            new(Math.Min(x1, x2), Math.Min(y1, y2), Math.Max(x1, x2), Math.Max(y1, y2));
    }

    public record TextQuad(string Text, (double X, double Y) BL, (double X, double Y) BR, (double X, double Y) TL);
}
