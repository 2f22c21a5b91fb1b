/*
 * Reads and edits the annotations on one page of a PDF that is held as a byte array. The methods
 * that take bytes open them themselves and find the page's /Annots array. They address an
 * annotation by its position in that array. The editing methods return the whole document saved to
 * new bytes, so the next call must be given those returned bytes. List reports the array position
 * that Delete, Move, GetText and SetText expect. After a Delete, the positions of the later
 * entries shift down. Da and ReadDa write and parse the default-appearance string stored in /DA.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using System.Globalization;

namespace Norsavio.Core
{
    public static class Annots
    {
        /// <summary>
        /// Modify mode lets the edits be saved back; the read-only methods open in import mode
        /// instead.
        /// </summary>
        static PdfDocument Open(byte[] b) => PdfReader.Open(new MemoryStream(b), PdfDocumentOpenMode.Modify);
        /// <summary>
        /// The false argument keeps the stream open so ToArray can still read the written bytes.
        /// </summary>
        static byte[] Save(PdfDocument d) { var ms = new MemoryStream(); d.Save(ms, false); return ms.ToArray(); }
        /// <summary>
        /// Array entries may be indirect references or inline dictionaries; this resolves either
        /// form and yields null for anything else.
        /// </summary>
        static PdfDictionary At(PdfArray a, int k) =>
            a.Elements[k] is PdfReference r && r.Value is PdfDictionary rd ? rd : a.Elements[k] as PdfDictionary;

        /// <summary>
        /// Page is an index into Pages. The stored index is the raw array position i, not the count
        /// of kept items, so skipped entries leave gaps: a widget at 0 and a note at 1 yield one
        /// item with index 1.
        /// </summary>
        public static List<AnnotInfo> List(byte[] b, int page)
        {
            var res = new List<AnnotInfo>();
            using var d = PdfReader.Open(new MemoryStream(b), PdfDocumentOpenMode.Import);
            var annots = ((PdfDictionary)d.Pages[page]).Elements.GetArray("/Annots");
            if (annots == null) return res;
            for (int i = 0; i < annots.Elements.Count; i++)
            {
                var an = At(annots, i); if (an == null) continue;
                string st = an.Elements.GetName("/Subtype");
                if (Skip.Contains(st)) continue;
                var rect = an.Elements.GetArray("/Rect");
                // Entries without a /Rect of at least four numbers are left out.
                if (rect == null || rect.Elements.Count < 4) continue;
                res.Add(new AnnotInfo(i, st.TrimStart('/'),
                    Rect.FromPoints(rect.Elements.GetReal(0), rect.Elements.GetReal(1),
                        rect.Elements.GetReal(2), rect.Elements.GetReal(3)),
                    an.Elements.GetString("/Contents") ?? ""));
            }
            return res;
        }

        public static byte[] Delete(byte[] b, int page, int index)
        {
            using var d = Open(b);
            var annots = ((PdfDictionary)d.Pages[page]).Elements.GetArray("/Annots");
            // The popup reference is read before the removal, because afterwards index points at a
            // different entry.
            PdfReference? popup = At(annots, index)?.Elements.GetReference("/Popup");
            annots.Elements.RemoveAt(index);
            // Runs backwards so that RemoveAt does not shift entries still to be visited; every
            // entry referencing the same popup object is removed.
            if (popup != null) for (int i = annots.Elements.Count - 1; i >= 0; i--)
                    if (annots.Elements[i] is PdfReference r && r.ObjectID == popup.ObjectID) annots.Elements.RemoveAt(i);
            return Save(d);
        }

        /// <summary>
        /// Adds dx to even positions and dy to odd positions, matching x,y pairs, and ignores
        /// absent keys. With nested set, the key holds an array of point arrays, one per stroke as
        /// in /InkList.
        /// </summary>
        static void Shift(PdfDictionary an, string key, double dx, double dy, bool nested = false)
        {
            var arr = an.Elements.GetArray(key); if (arr == null) return;
            if (nested) { foreach (var inner in arr.Elements.OfType<PdfArray>()) ShiftArr(inner, dx, dy); return; }
            ShiftArr(arr, dx, dy);
        }
        static void ShiftArr(PdfArray arr, double dx, double dy)
        {
            // Every entry is replaced by a new real, so [10 20 30 40] moved by (5,-2) becomes [15
            // 18 35 38].
            for (int i = 0; i < arr.Elements.Count; i++)
                arr.Elements[i] = new PdfReal(arr.Elements.GetReal(i) + (i % 2 == 0 ? dx : dy));
        }

        public static byte[] Move(byte[] b, int page, int index, double dx, double dy)
        {
            using var d = Open(b);
            var an = At(((PdfDictionary)d.Pages[page]).Elements.GetArray("/Annots"), index);
            // Each coordinate-bearing key is shifted if present, so the same call serves squares,
            // markups, polygons, lines and ink.
            Shift(an, "/Rect", dx, dy); Shift(an, "/QuadPoints", dx, dy); Shift(an, "/Vertices", dx, dy);
            Shift(an, "/L", dx, dy); Shift(an, "/CL", dx, dy); Shift(an, "/InkList", dx, dy, true);
            // /M records the change as a PDF date string in local time to the second, with no
            // time-zone part.
            an.Elements["/M"] = new PdfString("D:" + DateTime.Now.ToString("yyyyMMddHHmmss"));
            // The popup has its own /Rect, so it is shifted separately to move along with its
            // parent.
            var popup = an.Elements.GetDictionary("/Popup");
            if (popup != null) Shift(popup, "/Rect", dx, dy);
            return Save(d);
        }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator; up to three decimals remain, so
        /// 1/3 becomes 0.333 and 0.0 becomes 0.
        /// </summary>
        static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        /// <summary>
        /// With size 12 and (0.75,0,0) this gives "/Helv 12 Tf 0.75 0 0 rg", which ReadDa parses
        /// back to the same values.
        /// </summary>
        public static string Da(double size, (double, double, double) c) => $"/Helv {F(size)} Tf {F(c.Item1)} {F(c.Item2)} {F(c.Item3)} rg";
        /// <summary>
        /// Width comes from the longest line and is at least 40; "Hallo" at size 12 gives
        /// 5*12*0.55+8 = 41 wide and 1*12*1.25+6 = 21 high.
        /// </summary>
        public static (double W, double H) FreeTextSize(string text, double size)
        {
            var lines = text.Split('\n');
            return (Math.Max(40, lines.Max(l => l.Length) * size * 0.55 + 8),
                    lines.Length * size * 1.25 + 6);
        }

        /// <summary>Liest Schriftgroesse und Farbe aus der Standard-Appearance ("/DA"). Lesegleiches Gegenstueck
        /// zu <see cref="Da"/>; Standard-Werte wenn nichts Lesbares vorliegt.</summary>
        public static (double Size, (double R, double G, double B) Color) ReadDa(string? da)
        {
            double size = 12;
            var color = (R: 0.75, G: 0.0, B: 0.0); // Standardfarbe, wenn "/DA" keine Farbe nennt.
            if (string.IsNullOrEmpty(da)) return (size, color);
            var tok = da.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var inv = CultureInfo.InvariantCulture;
            for (int i = 0; i < tok.Length; i++)
            {
                // Tokens are scanned left to right, so the last Tf and the last colour operator
                // win; a size of zero or below is ignored.
                if (tok[i] == "Tf" && i >= 1 && double.TryParse(tok[i - 1], NumberStyles.Float, inv, out var s) && s > 0) size = s;
                if (tok[i] == "rg" && i >= 3
                    && double.TryParse(tok[i - 3], NumberStyles.Float, inv, out var r)
                    && double.TryParse(tok[i - 2], NumberStyles.Float, inv, out var g)
                    && double.TryParse(tok[i - 1], NumberStyles.Float, inv, out var bl))
                    color = (r, g, bl);
                // A gray operator sets all three channels equal, so "0.5 g" gives (0.5,0.5,0.5).
                if (tok[i] == "g" && i >= 1 && double.TryParse(tok[i - 1], NumberStyles.Float, inv, out var gray))
                    color = (gray, gray, gray);
            }
            return (size, color);
        }

        /// <summary>Textinhalt, Schriftgroesse und Farbe einer Freitext-/Notiz-Annotation zum Bearbeiten.</summary>
        public static (string Contents, double Size, (double R, double G, double B) Color) GetText(byte[] b, int page, int index)
        {
            // Import mode suffices because nothing is written back.
            using var d = PdfReader.Open(new MemoryStream(b), PdfDocumentOpenMode.Import);
            var an = At(((PdfDictionary)d.Pages[page]).Elements.GetArray("/Annots"), index);
            var (size, color) = ReadDa(an.Elements.GetString("/DA"));
            return (an.Elements.GetString("/Contents") ?? "", size, color);
        }

        /// <summary>
        /// Other subtypes get only /Contents and /M. A FreeText annotation also gets a resized
        /// /Rect and a new /DA.
        /// </summary>
        public static byte[] SetText(byte[] b, int page, int index, string text, double size, (double R, double G, double B) color)
        {
            using var d = Open(b);
            var an = At(((PdfDictionary)d.Pages[page]).Elements.GetArray("/Annots"), index);
            // "/Contents" ist der anzuzeigende Text. Unicode-Codierung, sonst zeigen Umlaute nur Mojibake.
            an.Elements["/Contents"] = new PdfString(text, PdfStringEncoding.Unicode);
            an.Elements["/M"] = new PdfString("D:" + DateTime.Now.ToString("yyyyMMddHHmmss"));
            if (an.Elements.GetName("/Subtype") == "/FreeText")
            {
                var rect = an.Elements.GetArray("/Rect");
                // The top-left corner stays fixed and the box grows right and down from it. Rect
                // [100 200 150 220] with "Hallo" at size 12 becomes [100 199 141 220].
                double x0 = Math.Min(rect.Elements.GetReal(0), rect.Elements.GetReal(2));
                double y1 = Math.Max(rect.Elements.GetReal(1), rect.Elements.GetReal(3));
                var (w, h) = FreeTextSize(text, size);
                an.Elements["/Rect"] = new PdfArray(d, new PdfReal(x0), new PdfReal(y1 - h), new PdfReal(x0 + w), new PdfReal(y1));
                an.Elements["/DA"] = new PdfString(Da(size, color));
                // Alte Appearance und Rich-Text-Angaben entfernen, damit sie den neuen Inhalt nicht ueberdecken.
                an.Elements.Remove("/AP"); an.Elements.Remove("/RC"); an.Elements.Remove("/DS");
            }
            return Save(d);
        }

        /// <summary>
        /// Subtypes that List leaves out.
        /// </summary>
        static readonly HashSet<string> Skip = new() { "/Widget", "/Popup", "/Link" };
    }
}
