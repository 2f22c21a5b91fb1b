using System.Runtime.InteropServices;
using System.Text;
using PDFiumCore;
using SkiaSharp;
using static PDFiumCore.fpdf_edit;
using static PDFiumCore.fpdf_formfill;
using static PDFiumCore.fpdf_text;
using static PDFiumCore.fpdfview;

namespace Norsavio.Core;

/// <summary>
/// PDF-Engine über PDFium: Darstellen, Text lesen und suchen, Text ersetzen, schwärzen,
/// Bilder einsetzen und speichern. Eine Engine gehört zu genau einem Stand der Bytes; jede
/// Änderung liest der Aufrufer mit <see cref="SaveCopy"/> als neue Bytes zurück.
/// Seiten sind 0-basiert. Seitenkoordinaten sind PDF-Punkte der ungedrehten Seite (y nach oben),
/// Gerätekoordinaten ein w×h-Feld mit Ursprung oben links, /Rotate angewandt.
/// Pixelpuffer: BGRA, Zeilen von oben, Zeilenlänge genau w·4, deckend auf Weiß.
/// </summary>
public sealed unsafe class PdfEngine : IDisposable
{
    /// <summary>
    /// PDFium is not thread-safe, not even across documents: every native call of every engine runs
    /// under this one lock (Monitor is re-entrant, so members may call each other).
    /// </summary>
    static readonly object Gate = new();

    static PdfEngine()
    {
        lock (Gate) FPDF_InitLibrary();
    }

    /// <summary>Schriften für bearbeiteten Text; [0] ist die Vorgabe. SystemFontResolver löst sie
    /// auf Sans, Serif und Mono des Systems auf.</summary>
    public static readonly string[] EditFamilies = ["Arial", "Times New Roman", "Courier New"];

    const uint White = 0xFFFFFFFF;
    const int ForceBoldFlag = 1 << 18, ItalicFlag = 1 << 6;
    /// <summary>Slant for italic text when the font file has no italic face (about 12°).</summary>
    const double Slant = 0.2126;

    byte* _data;
    void* _formInfo;
    IntPtr _doc, _form;
    readonly Dictionary<int, IntPtr> _pages = new(), _textPages = new();

    public int PageCount { get; }

    /// <summary>
    /// Opens a copy of <paramref name="data"/>; the caller's array is never read again or written.
    /// Throws when the bytes are no PDF, are damaged, or the password is missing or wrong.
    /// </summary>
    public PdfEngine(byte[] data, string? password = null)
    {
        lock (Gate)
        {
            // PDFium reads the buffer lazily until the document is closed, so it lives in native
            // memory that the GC cannot move.
            _data = (byte*)NativeMemory.Alloc((nuint)Math.Max(1, data.Length));
            data.CopyTo(new Span<byte>(_data, data.Length));
            byte[]? pw = password == null ? null : Encoding.UTF8.GetBytes(password + "\0");
            fixed (byte* p = pw) _doc = FPDF_LoadMemDocument64(_data, (nuint)data.Length, p);
            if (_doc == IntPtr.Zero)
            {
                var err = (int)FPDF_GetLastError().Value;
                Release();
                GC.SuppressFinalize(this);
                throw new InvalidDataException(err switch
                {
                    FPDF_ERR_FORMAT => "Die Datei ist keine PDF oder ist beschädigt.",
                    FPDF_ERR_PASSWORD => password == null ? "Die PDF ist kennwortgeschützt." : "Das Kennwort stimmt nicht.",
                    FPDF_ERR_SECURITY => "Die Verschlüsselung dieser PDF wird nicht unterstützt.",
                    _ => "Die PDF konnte nicht geöffnet werden.",
                });
            }
            PageCount = FPDF_GetPageCount(_doc);
            // The form environment draws form-field appearances (FPDF_FFLDraw); a zeroed
            // FPDF_FORMFILLINFO with version 1 has no callbacks, which PDFium allows.
            _formInfo = NativeMemory.AllocZeroed(FormFillInfoSize);
            *(int*)_formInfo = 1;
            _form = FPDFDOC_InitFormFillEnvironment(_doc, _formInfo);
        }
    }

    ~PdfEngine()
    {
        lock (Gate) Release();
    }

    public void Dispose()
    {
        lock (Gate) Release();
        GC.SuppressFinalize(this);
    }

    void Release()
    {
        foreach (var tp in _textPages.Values) FPDFText_ClosePage(tp);
        _textPages.Clear();
        foreach (var pg in _pages.Values)
        {
            if (_form != IntPtr.Zero) FORM_OnBeforeClosePage(pg, _form);
            FPDF_ClosePage(pg);
        }
        _pages.Clear();
        if (_form != IntPtr.Zero) { FPDFDOC_ExitFormFillEnvironment(_form); _form = IntPtr.Zero; }
        if (_doc != IntPtr.Zero) { FPDF_CloseDocument(_doc); _doc = IntPtr.Zero; }
        if (_formInfo != null) { NativeMemory.Free(_formInfo); _formInfo = null; }
        if (_data != null) { NativeMemory.Free(_data); _data = null; }
    }

    // ---- pages (call under the lock) ----

    IntPtr Page(int page)
    {
        ObjectDisposedException.ThrowIf(_doc == IntPtr.Zero, this);
        if (page < 0 || page >= PageCount) throw new ArgumentOutOfRangeException(nameof(page));
        if (_pages.TryGetValue(page, out var pg)) return pg;
        pg = FPDF_LoadPage(_doc, page);
        if (pg == IntPtr.Zero) throw new InvalidDataException($"Seite {page + 1} konnte nicht geladen werden.");
        if (_form != IntPtr.Zero) FORM_OnAfterLoadPage(pg, _form);
        return _pages[page] = pg;
    }

    IntPtr TextPage(int page)
    {
        var pg = Page(page);
        if (_textPages.TryGetValue(page, out var tp)) return tp;
        tp = FPDFText_LoadPage(pg);
        if (tp == IntPtr.Zero) throw new InvalidDataException($"Der Text von Seite {page + 1} konnte nicht gelesen werden.");
        return _textPages[page] = tp;
    }

    /// <summary>After an edit the text page no longer matches the page objects.</summary>
    void Changed(int page)
    {
        if (_textPages.Remove(page, out var tp)) FPDFText_ClosePage(tp);
    }

    /// <summary>Closes the page itself, so the next use parses its dictionary again.</summary>
    void Unload(int page)
    {
        Changed(page);
        if (_pages.Remove(page, out var pg))
        {
            if (_form != IntPtr.Zero) FORM_OnBeforeClosePage(pg, _form);
            FPDF_ClosePage(pg);
        }
    }

    // ---- size and coordinates ----

    /// <summary>Angezeigte Seitengröße in pt (CropBox∩MediaBox, bei /Rotate 90/270 vertauscht).</summary>
    public (double W, double H) PageSize(int page)
    {
        lock (Gate)
        {
            var pg = Page(page);
            return (FPDF_GetPageWidthF(pg), FPDF_GetPageHeightF(pg));
        }
    }

    (double l, double b, double r, double t, int q, double pw, double ph) Geometry(int page)
    {
        var pg = Page(page);
        FS_RECTF box;
        FPDF_GetPageBoundingBox(pg, &box);
        return (box.Left, box.Bottom, box.Right, box.Top, ((FPDFPage_GetRotation(pg) % 4) + 4) % 4,
            FPDF_GetPageWidthF(pg), FPDF_GetPageHeightF(pg));
    }

    /// <summary>Seitenpunkt → Gerätepunkt im Feld (0, 0, w, h), genau wie FPDF_RenderPageBitmap zeichnet.</summary>
    public (double X, double Y) PageToDevice(int page, double w, double h, double x, double y)
    {
        lock (Gate)
        {
            var (l, b, r, t, q, pw, ph) = Geometry(page);
            return q switch
            {
                1 => ((y - b) * w / pw, (x - l) * h / ph),
                2 => ((r - x) * w / pw, (y - b) * h / ph),
                3 => ((t - y) * w / pw, (r - x) * h / ph),
                _ => ((x - l) * w / pw, (t - y) * h / ph),
            };
        }
    }

    /// <summary>Gerätepunkt im Feld (0, 0, w, h) → Seitenpunkt, mit Nachkommastellen.</summary>
    public (double X, double Y) DeviceToPageF(int page, double w, double h, double x, double y)
    {
        lock (Gate)
        {
            var (l, b, r, t, q, pw, ph) = Geometry(page);
            return q switch
            {
                1 => (l + y * ph / h, b + x * pw / w),
                2 => (r - x * pw / w, b + y * ph / h),
                3 => (r - y * ph / h, t - x * pw / w),
                _ => (l + x * pw / w, t - y * ph / h),
            };
        }
    }

    // ---- rendering ----

    /// <summary>Ganze Seite mit Anmerkungen und Formularfeldern in ein w×h-Bild.</summary>
    public byte[] Render(int page, int w, int h) => Draw(page, w, h, 0, FPDF_ANNOT);

    public byte[] RenderEx(int page, int w, int h, bool annots, bool printFlag) =>
        Draw(page, w, h, 0, (annots ? FPDF_ANNOT : 0) | (printFlag ? FPDF_PRINTING : 0));

    /// <summary>Für den Druck: <paramref name="rot"/> Vierteldrehungen im Uhrzeigersinn zusätzlich zu
    /// /Rotate; w, h sind schon die gedrehte Bildgröße.</summary>
    public byte[] RenderRotated(int page, int w, int h, int rot, bool gray) =>
        Draw(page, w, h, ((rot % 4) + 4) % 4, FPDF_ANNOT | FPDF_PRINTING | (gray ? FPDF_GRAYSCALE : 0));

    byte[] Draw(int page, int w, int h, int rotate, int flags)
    {
        if (w <= 0 || h <= 0) throw new ArgumentOutOfRangeException(w <= 0 ? nameof(w) : nameof(h));
        var buf = GC.AllocateUninitializedArray<byte>(checked(w * h * 4));
        lock (Gate)
        {
            var pg = Page(page);
            fixed (byte* p = buf)
            {
                var bmp = FPDFBitmap_CreateEx(w, h, FPDFBitmap_BGRA, p, w * 4);
                if (bmp == IntPtr.Zero) throw new InvalidOperationException("Die Seite konnte nicht dargestellt werden.");
                try
                {
                    // White and fully opaque first, so the buffer is the same premultiplied or not.
                    FPDFBitmap_FillRect(bmp, 0, 0, w, h, new CULong(White));
                    FPDF_RenderPageBitmap(bmp, pg, 0, 0, w, h, rotate, flags);
                    // RenderPageBitmap leaves out widgets; the form environment draws them.
                    if ((flags & FPDF_ANNOT) != 0 && _form != IntPtr.Zero)
                        FPDF_FFLDraw(_form, bmp, pg, 0, 0, w, h, rotate, flags);
                }
                finally { FPDFBitmap_Destroy(bmp); }
            }
        }
        return buf;
    }

    // ---- text ----

    /// <summary>
    /// Ein Eintrag je Zeichen der Textseite in PDFium-Reihenfolge, auch erzeugte Leerzeichen und
    /// Zeilenumbrüche (ohne Fläche) und unsichtbarer Text (OCR-Ebene).
    /// </summary>
    public List<PdfChar> Chars(int page)
    {
        lock (Gate)
        {
            var tp = TextPage(page);
            int n = FPDFText_CountChars(tp);
            var res = new List<PdfChar>(Math.Max(0, n));
            var boldOf = new Dictionary<IntPtr, bool>();
            byte* name = stackalloc byte[256];
            for (int i = 0; i < n; i++)
            {
                uint u = FPDFText_GetUnicode(tp, i);
                // One char per index, so string positions map onto list positions.
                char c = u <= 0xFFFF ? (char)u : '\uFFFD';
                FS_RECTF r = default;
                FPDFText_GetLooseCharBox(tp, i, &r);
                double size = FPDFText_GetFontSize(tp, i);
                FS_MATRIX m;
                // The font size is only the Tf operand; the text matrix scales it.
                if (FPDFText_GetMatrix(tp, i, &m) != 0)
                {
                    double s = Math.Sqrt(Math.Abs(m.A * m.D - m.B * m.C));
                    if (s > 0) size *= s;
                }
                var obj = FPDFText_GetTextObject(tp, i);
                if (!boldOf.TryGetValue(obj, out bool bold))
                {
                    int flags = 0;
                    var font = Utf8(name, (int)FPDFText_GetFontInfo(tp, i, name, new CULong(256), &flags).Value);
                    boldOf[obj] = bold = FPDFText_GetFontWeight(tp, i) >= 600 || (flags & ForceBoldFlag) != 0 || BoldName(font);
                }
                res.Add(new PdfChar(c, r.Left, r.Bottom, r.Right, r.Top, size, bold));
            }
            return res;
        }
    }

    static bool BoldName(string font) =>
        font.Contains("Bold", StringComparison.OrdinalIgnoreCase) || font.Contains("Black", StringComparison.OrdinalIgnoreCase)
        || font.Contains("Heavy", StringComparison.OrdinalIgnoreCase);

    static bool ItalicName(string font) =>
        font.Contains("Italic", StringComparison.OrdinalIgnoreCase) || font.Contains("Oblique", StringComparison.OrdinalIgnoreCase);

    public List<PdfWord> Words(int page) => GroupWords(Chars(page));

    /// <summary>Ganzer Seitentext mit den Zeilenumbrüchen von PDFium; nie null.</summary>
    public string PageText(int page)
    {
        lock (Gate)
        {
            var tp = TextPage(page);
            int n = FPDFText_CountChars(tp);
            if (n <= 0) return "";
            var buf = new char[n + 1];
            fixed (char* p = buf)
            {
                // The count returned includes the terminating NUL.
                int got = FPDFText_GetText(tp, 0, n, (ushort*)p);
                return new string(p, 0, Math.Clamp(got - 1, 0, n));
            }
        }
    }

    /// <summary>
    /// Zeichen → Wörter: Trennung an Leerraum, an einem Sprung der Zeilenmitte, wenn x zurückläuft
    /// oder bei einer Lücke über 0,3 × Schriftgröße. Zeichen ohne Fläche zählen nur zum Text.
    /// Reihenfolge der Eingabe bleibt.
    /// </summary>
    public static List<PdfWord> GroupWords(IEnumerable<PdfChar> chars)
    {
        var res = new List<PdfWord>();
        var cur = new List<PdfChar>();
        PdfChar? last = null;     // last char of cur that has an area
        void Flush()
        {
            if (cur.Count > 0) res.Add(Word(cur));
            cur = new List<PdfChar>();
            last = null;
        }
        foreach (var c in chars)
        {
            if (char.IsWhiteSpace(c.C) || c.C == '\0') { Flush(); continue; }
            bool area = c.R > c.L && c.T > c.B;
            if (area && last is { } p)
            {
                double s = Math.Max(1, Math.Max(c.Size, p.Size));
                bool jump = Math.Abs((c.B + c.T) / 2 - (p.B + p.T) / 2) > s * 0.5;
                bool back = c.L < p.L - s * 0.1;
                bool gap = c.L - p.R > s * 0.3;
                if (jump || back || gap) Flush();
            }
            cur.Add(c);
            if (area) last = c;
        }
        Flush();
        return res;
    }

    static PdfWord Word(List<PdfChar> cs)
    {
        var text = new string(cs.Select(c => c.C).ToArray());
        var geo = cs.Where(c => c.R > c.L && c.T > c.B).ToList();
        if (geo.Count == 0) geo = cs;
        return new PdfWord(text, geo.Min(c => c.L), geo.Min(c => c.B), geo.Max(c => c.R), geo.Max(c => c.T),
            cs.Max(c => c.Size), cs.Count(c => c.Bold) * 2 > cs.Count);
    }

    /// <summary>
    /// Wörter → Zeilen: Wörter, deren Mitten höchstens eine halbe Zeilenhöhe auseinander liegen;
    /// in der Zeile nach L, die Zeilen von oben nach unten.
    /// </summary>
    public static List<PdfLine> GroupLines(IEnumerable<PdfWord> words)
    {
        var lines = new List<(double Mid, double Height, List<PdfWord> Words)>();
        foreach (var w in words)
        {
            double mid = (w.B + w.T) / 2, hgt = Math.Max(w.T - w.B, 0.1);
            int best = -1;
            double bestD = double.MaxValue;
            for (int i = 0; i < lines.Count; i++)
            {
                double d = Math.Abs(lines[i].Mid - mid);
                if (d <= Math.Min(lines[i].Height, hgt) / 2 && d < bestD) { best = i; bestD = d; }
            }
            if (best < 0) lines.Add((mid, hgt, new List<PdfWord> { w }));
            else lines[best].Words.Add(w);
        }
        return lines
            .Select(l => new PdfLine(l.Words.OrderBy(w => w.L).ToList()))
            .OrderByDescending(l => l.T)
            .ToList();
    }

    /// <summary>
    /// Alle Treffer im Dokument, je Treffer ein Eintrag (Seite, Rechtecke; über Zeilen hinweg
    /// mehrere), nach Seite und Textfolge. Leerer Begriff: keine Treffer.
    /// </summary>
    public List<(int Page, List<Rect> Rects)> SearchRects(string term, bool matchCase = false)
    {
        var res = new List<(int, List<Rect>)>();
        if (string.IsNullOrWhiteSpace(term)) return res;
        lock (Gate)
        {
            ObjectDisposedException.ThrowIf(_doc == IntPtr.Zero, this);
            for (int page = 0; page < PageCount; page++)
            {
                var tp = TextPage(page);
                IntPtr sch;
                fixed (char* t = term)
                    sch = FPDFText_FindStart(tp, (ushort*)t, new CULong(matchCase ? (uint)FPDF_MATCHCASE : 0), 0);
                if (sch == IntPtr.Zero) continue;
                try
                {
                    while (FPDFText_FindNext(sch) != 0)
                    {
                        int idx = FPDFText_GetSchResultIndex(sch), cnt = FPDFText_GetSchCount(sch);
                        int nr = FPDFText_CountRects(tp, idx, cnt);
                        var rects = new List<Rect>();
                        for (int i = 0; i < nr; i++)
                        {
                            double l, t, r, b;
                            if (FPDFText_GetRect(tp, i, &l, &t, &r, &b) != 0) rects.Add(Rect.FromPoints(l, b, r, t));
                        }
                        if (rects.Count > 0) res.Add((page, rects));
                    }
                }
                finally { FPDFText_FindClose(sch); }
            }
        }
        return res;
    }

    // ---- editable text blocks ----

    record struct TextObj(int Index, string Text, Rect Box, double Base, bool Upright, string Font,
        double Size, bool Bold, bool Italic, uint Color);

    /// <summary>
    /// Bearbeitbare Absätze aus den Textobjekten der Seite (ohne unsichtbaren Text und ohne Text in
    /// Formular-XObjects). Objekte auf einer Grundlinie ergeben eine Zeile, untereinander stehende
    /// Zeilen gleicher Schrift mit gleichmäßigem Abstand einen Absatz. Gleiche Bytes, gleiche Blöcke.
    /// </summary>
    public List<PdfTextBlock> TextBlocks(int page)
    {
        List<TextObj> objs;
        lock (Gate) objs = TextObjects(page);

        // Lines: objects on one baseline (upright text only), split at wide horizontal gaps.
        var lines = new List<List<TextObj>>();
        foreach (var group in Cluster(objs.Where(o => o.Upright).OrderByDescending(o => o.Base).ThenBy(o => o.Box.L)))
        {
            List<TextObj>? ln = null;
            foreach (var o in group.OrderBy(o => o.Box.L).ThenBy(o => o.Index))
            {
                if (ln != null && o.Box.L - ln.Max(x => x.Box.R) <= 1.5 * o.Size && Same(ln[0], o)) ln.Add(o);
                else lines.Add(ln = new List<TextObj> { o });
            }
        }
        foreach (var o in objs.Where(o => !o.Upright)) lines.Add(new List<TextObj> { o });

        // Paragraphs: a line joins the paragraph above it when font, size and style agree, the
        // lines overlap horizontally and the baseline step is one line (and the same as before).
        var paras = new List<(List<List<TextObj>> Lines, double Step)>();
        foreach (var ln in lines.OrderByDescending(l => l[0].Base).ThenBy(l => l[0].Box.L))
        {
            var f = ln[0];
            double l = ln.Min(x => x.Box.L), r = ln.Max(x => x.Box.R);
            int hit = -1;
            for (int i = 0; i < paras.Count && hit < 0 && f.Upright; i++)
            {
                var last = paras[i].Lines[^1];
                var g = last[0];
                if (!g.Upright || !Same(g, f)) continue;
                double step = g.Base - f.Base;
                if (step < 0.8 * f.Size || step > 2.0 * f.Size) continue;
                if (paras[i].Step > 0 && Math.Abs(step - paras[i].Step) > 0.25 * f.Size) continue;
                if (Math.Max(l, last.Min(x => x.Box.L)) >= Math.Min(r, last.Max(x => x.Box.R))) continue;
                hit = i;
            }
            if (hit < 0) paras.Add((new List<List<TextObj>> { ln }, 0));
            else
            {
                var p = paras[hit];
                double step = p.Lines[^1][0].Base - f.Base;
                p.Lines.Add(ln);
                paras[hit] = (p.Lines, p.Step > 0 ? p.Step : step);
            }
        }

        var res = new List<PdfTextBlock>();
        foreach (var (pl, step) in paras)
        {
            var all = pl.SelectMany(x => x).ToList();
            var text = string.Join(" ", pl.Select(LineText).Where(s => s.Length > 0));
            if (text.Length == 0) continue;
            var box = new Rect(all.Min(o => o.Box.L), all.Min(o => o.Box.B), all.Max(o => o.Box.R), all.Max(o => o.Box.T));
            var f = all[0];
            res.Add(new PdfTextBlock(page, all.Select(o => o.Index).OrderBy(i => i).ToList(), text, box,
                f.Font, Math.Round(f.Size, 2), f.Bold, f.Italic, f.Color, step > 0 ? step : f.Size * 1.2));
        }
        return res;
    }

    static bool Same(TextObj a, TextObj b) =>
        a.Font == b.Font && Math.Abs(a.Size - b.Size) <= Math.Max(0.5, 0.05 * a.Size) && a.Bold == b.Bold && a.Italic == b.Italic;

    /// <summary>Groups objects sorted by descending baseline whose baselines lie within 0.3 × size.</summary>
    static IEnumerable<List<TextObj>> Cluster(IEnumerable<TextObj> sorted)
    {
        List<TextObj>? cur = null;
        foreach (var o in sorted)
        {
            if (cur != null && cur[0].Base - o.Base <= 0.3 * Math.Max(1, o.Size)) { cur.Add(o); continue; }
            if (cur != null) yield return cur;
            cur = new List<TextObj> { o };
        }
        if (cur != null) yield return cur;
    }

    /// <summary>Texts of a line's objects; a space where the gap between two objects is visible.</summary>
    static string LineText(List<TextObj> ln)
    {
        var sb = new StringBuilder();
        TextObj? prev = null;
        foreach (var o in ln)
        {
            if (prev is { } p && sb.Length > 0 && !char.IsWhiteSpace(sb[^1]) && !char.IsWhiteSpace(o.Text[0])
                && o.Box.L - p.Box.R > 0.15 * o.Size)
                sb.Append(' ');
            sb.Append(o.Text);
            prev = o;
        }
        return sb.ToString().Trim();
    }

    List<TextObj> TextObjects(int page)
    {
        var pg = Page(page);
        var tp = TextPage(page);
        var res = new List<TextObj>();
        byte* name = stackalloc byte[256];
        int n = FPDFPage_CountObjects(pg);
        for (int i = 0; i < n; i++)
        {
            var o = FPDFPage_GetObject(pg, i);
            if (o == IntPtr.Zero || FPDFPageObj_GetType(o) != FPDF_PAGEOBJ_TEXT) continue;
            if (FPDFTextObj_GetTextRenderMode(o) == FPDF_TEXTRENDERMODE_INVISIBLE) continue;
            var text = ObjText(o, tp);
            if (string.IsNullOrWhiteSpace(text)) continue;
            float l, b, r, t;
            if (FPDFPageObj_GetBounds(o, &l, &b, &r, &t) == 0) continue;
            FS_MATRIX m = new() { A = 1, D = 1 };
            FPDFPageObj_GetMatrix(o, &m);
            float fs = 0;
            FPDFTextObj_GetFontSize(o, &fs);
            double size = fs * Math.Sqrt(Math.Abs(m.A * m.D - m.B * m.C));
            if (size <= 0) size = Math.Max(1, t - b);
            var font = FPDFTextObj_GetFont(o);
            string family = "", baseName = "";
            bool bold = false, italic = false;
            if (font != IntPtr.Zero)
            {
                family = Utf8(name, (int)FPDFFont_GetFamilyName(font, name, 256));
                baseName = Utf8(name, (int)FPDFFont_GetBaseFontName(font, name, 256));
                int flags = FPDFFont_GetFlags(font), angle = 0;
                bold = FPDFFont_GetWeight(font) >= 600 || (flags != -1 && (flags & ForceBoldFlag) != 0) || BoldName(baseName);
                italic = (FPDFFont_GetItalicAngle(font, &angle) != 0 && angle != 0) || (flags != -1 && (flags & ItalicFlag) != 0)
                         || ItalicName(baseName);
            }
            uint cr = 0, cg = 0, cb = 0, ca = 255;
            FPDFPageObj_GetFillColor(o, &cr, &cg, &cb, &ca);
            // Upright: not turned or mirrored (a slant, as ReplaceBlock writes for italic, is allowed).
            bool upright = Math.Abs(m.B) < 1e-3 && m.A > 0 && m.D > 0;
            if (upright && m.C / m.D > 0.05) italic = true;
            res.Add(new TextObj(i, text, new Rect(l, b, r, t), m.F, upright, FamilyOf(family, baseName), size,
                bold, italic, (ca << 24) | (cr << 16) | (cg << 8) | cb));
        }
        return res;
    }

    static string ObjText(IntPtr obj, IntPtr tp)
    {
        // The length is in bytes of UTF-16 including the terminating NUL.
        ulong len = FPDFTextObj_GetText(obj, tp, null, new CULong(0)).Value;
        if (len <= 2) return "";
        var buf = new char[len / 2];
        fixed (char* p = buf)
        {
            FPDFTextObj_GetText(obj, tp, (ushort*)p, new CULong((nuint)len));
            return new string(p, 0, (int)(len / 2) - 1);
        }
    }

    /// <summary>A NUL-terminated name that PDFium wrote into a 256-byte buffer (len includes the NUL).</summary>
    static string Utf8(byte* buf, int len) => len > 1 && len <= 256 ? Encoding.UTF8.GetString(buf, len - 1) : "";

    /// <summary>
    /// Family name of a font: the family name of the font file, else the base font name without
    /// subset prefix ("ABCDEF+") and style suffix ("-Bold", ",Italic").
    /// </summary>
    static string FamilyOf(string family, string baseName)
    {
        if (family.Length > 0) return family;
        var s = baseName;
        if (s.Length > 7 && s[6] == '+') s = s[7..];
        int cut = s.IndexOfAny(['-', ',']);
        return cut > 0 ? s[..cut] : s;
    }

    /// <summary>
    /// Ersetzt die Objekte des Blocks durch <paramref name="text"/>, umbrochen auf
    /// <paramref name="width"/> pt, oben links am alten Block; "\n" beginnt einen Absatz. Die Schrift
    /// wird eingebettet (TrueType über SystemFontResolver; kursiv notfalls schräggestellt).
    /// </summary>
    public void ReplaceBlock(PdfTextBlock block, string text, TextStyle style, double width)
    {
        var resolver = new SystemFontResolver();
        var face = resolver.ResolveTypeface(style.Family, style.Bold, style.Italic);
        byte[]? file = face == null ? null : resolver.GetFont(face.FaceName);
        using var typeface = file != null ? SKTypeface.FromData(SKData.CreateCopy(file)) : null;
        // Unhinted advances: the PDF places glyphs at their exact widths, not at whole pixels.
        using var measure = new SKFont(typeface ?? SKTypeface.Default, (float)style.Size) { LinearMetrics = true, Subpixel = true };
        double Width(string s) => measure.MeasureText(s);
        double ascent = measure.Metrics.Ascent < 0 ? -measure.Metrics.Ascent : style.Size * 0.8;
        bool slant = style.Italic && (typeface == null || typeface.FontStyle.Slant == SKFontStyleSlant.Upright);

        // Greedy wrap per paragraph; Last marks a paragraph's last line (not justified).
        var lines = new List<(string[] Words, bool Last)>();
        foreach (var para in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var words = para.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var cur = new List<string>();
            foreach (var w in words)
            {
                if (cur.Count > 0 && Width(string.Join(" ", cur.Append(w))) > width)
                {
                    lines.Add((cur.ToArray(), false));
                    cur.Clear();
                }
                cur.Add(w);
            }
            lines.Add((cur.ToArray(), true));
        }

        lock (Gate)
        {
            var pg = Page(block.Page);
            // All handles first: removing an object shifts the indices after it.
            var old = block.Objects.Select(i => FPDFPage_GetObject(pg, i)).Where(o => o != IntPtr.Zero).ToList();
            foreach (var o in old)
                if (FPDFPage_RemoveObject(pg, o) != 0) FPDFPageObj_Destroy(o);

            var font = LoadFont(file, style);
            try
            {
                uint argb = style.Color;
                uint a = argb >> 24 == 0 ? 255 : argb >> 24;
                double y = block.Box.T - ascent, step = style.Size * style.LineSpacing;
                foreach (var (words, last) in lines)
                {
                    // One object per word: a space glyph written into the text would read back
                    // as U+00A0 (the embedded font maps both to one glyph).
                    double left = block.Box.L, gap = Width(" ");
                    if (style.Align == TextAlign.Justify && !last && words.Length > 1)
                        gap = (width - words.Sum(Width)) / (words.Length - 1);
                    else if (style.Align is TextAlign.Center or TextAlign.Right)
                        left += (width - Width(string.Join(" ", words))) / (style.Align == TextAlign.Center ? 2 : 1);
                    foreach (var w in words)
                    {
                        Place(pg, font, w, left, y, style.Size, slant, argb, a);
                        left += Width(w) + gap;
                    }
                    y -= step;
                }
                FPDFPage_GenerateContent(pg);
            }
            finally { FPDFFont_Close(font); }
            Changed(block.Page);
        }
    }

    IntPtr LoadFont(byte[]? file, TextStyle style)
    {
        IntPtr font = IntPtr.Zero;
        if (file != null)
            fixed (byte* p = file) font = FPDFText_LoadFont(_doc, p, (uint)file.Length, FPDF_FONT_TRUETYPE, 1);
        if (font != IntPtr.Zero) return font;
        // No usable font file (none found, or a collection): one of the standard 14 fonts.
        var n = style.Family.ToLowerInvariant();
        var std = n.Contains("cour") || n.Contains("mono") ? "Courier" : n.Contains("times") || (n.Contains("serif") && !n.Contains("sans")) ? "Times" : "Helvetica";
        std += (style.Bold, style.Italic, std) switch
        {
            (true, true, "Times") => "-BoldItalic",
            (true, true, _) => "-BoldOblique",
            (true, false, _) => "-Bold",
            (false, true, "Times") => "-Italic",
            (false, true, _) => "-Oblique",
            _ => std == "Times" ? "-Roman" : "",
        };
        fixed (byte* p = Encoding.ASCII.GetBytes(std + "\0")) font = FPDFText_LoadStandardFont(_doc, p);
        if (font == IntPtr.Zero) throw new InvalidOperationException("Die Schrift konnte nicht geladen werden.");
        return font;
    }

    void Place(IntPtr pg, IntPtr font, string s, double x, double y, double size, bool slant, uint argb, uint a)
    {
        var o = FPDFPageObj_CreateTextObj(_doc, font, (float)size);
        if (o == IntPtr.Zero) throw new InvalidOperationException("Der Text konnte nicht gesetzt werden.");
        fixed (char* p = s) FPDFText_SetText(o, (ushort*)p);
        FPDFPageObj_Transform(o, 1, 0, slant ? Slant : 0, 1, x, y);
        FPDFPageObj_SetFillColor(o, (argb >> 16) & 0xFF, (argb >> 8) & 0xFF, argb & 0xFF, a);
        FPDFPage_InsertObject(pg, o);
    }

    // ---- images, redaction and other edits ----

    /// <summary>
    /// Setzt ein Bild (PNG, Transparenz bleibt) als Parallelogramm mit den Ecken unten links, unten
    /// rechts und oben links (Seitenkoordinaten) ein.
    /// </summary>
    public void InsertImage(int page, byte[] image, (double X, double Y) bl, (double X, double Y) br, (double X, double Y) tl)
    {
        using var codec = SKCodec.Create(new MemoryStream(image)) ?? throw new InvalidDataException("Das Bild ist nicht lesbar.");
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        using var bmp = SKBitmap.Decode(codec, info) ?? throw new InvalidDataException("Das Bild ist nicht lesbar.");
        lock (Gate)
        {
            var pg = Page(page);
            var obj = FPDFPageObj_NewImageObj(_doc);
            var fb = FPDFBitmap_CreateEx(bmp.Width, bmp.Height, FPDFBitmap_BGRA, (void*)bmp.GetPixels(), bmp.RowBytes);
            try
            {
                if (obj == IntPtr.Zero || fb == IntPtr.Zero || FPDFImageObj_SetBitmap(&pg, 1, obj, fb) == 0)
                {
                    if (obj != IntPtr.Zero) FPDFPageObj_Destroy(obj);
                    throw new InvalidOperationException("Das Bild konnte nicht eingefügt werden.");
                }
            }
            finally { if (fb != IntPtr.Zero) FPDFBitmap_Destroy(fb); }
            // The matrix maps the unit square onto the three corners.
            FPDFImageObj_SetMatrix(obj, br.X - bl.X, br.Y - bl.Y, tl.X - bl.X, tl.Y - bl.Y, bl.X, bl.Y);
            FPDFPage_InsertObject(pg, obj);
            FPDFPage_GenerateContent(pg);
            Changed(page);
        }
    }

    /// <summary>
    /// Schwärzt auf Objektebene: Textobjekte, deren Zeichen alle (Mitte) in einem Kasten liegen, und
    /// andere Objekte ganz im Kasten werden entfernt; mit <paramref name="fill"/> deckt je Kasten ein
    /// schwarzes Rechteck. true, wenn sich etwas unter einem Kasten nicht genau entfernen ließ
    /// (Text teils außerhalb, Bild/Pfad/Formular nur teils bedeckt) – dann muss die Seite als Bild
    /// neu aufgebaut werden.
    /// </summary>
    public bool RedactObjects(int page, List<Rect> boxes, bool fill)
    {
        if (boxes.Count == 0) return false;
        lock (Gate)
        {
            var pg = Page(page);
            var tp = TextPage(page);
            bool InBox(double x, double y) => boxes.Any(r => r.ContainsPoint(x, y));

            // Characters per text object: how many lie in a box and how many outside.
            var hits = new Dictionary<IntPtr, (int In, int Out)>();
            int n = FPDFText_CountChars(tp);
            for (int i = 0; i < n; i++)
            {
                var o = FPDFText_GetTextObject(tp, i);
                if (o == IntPtr.Zero) continue;      // generated space or line break
                FS_RECTF r;
                if (FPDFText_GetLooseCharBox(tp, i, &r) == 0 || r.Right <= r.Left) continue;
                hits.TryGetValue(o, out var h);
                hits[o] = InBox((r.Left + r.Right) / 2, (r.Bottom + r.Top) / 2) ? (h.In + 1, h.Out) : (h.In, h.Out + 1);
            }

            bool raster = false;
            var top = new HashSet<IntPtr>();
            var remove = new List<IntPtr>();
            int count = FPDFPage_CountObjects(pg);
            for (int i = 0; i < count; i++)
            {
                var o = FPDFPage_GetObject(pg, i);
                if (o == IntPtr.Zero) continue;
                top.Add(o);
                float l, b, r, t;
                if (FPDFPageObj_GetBounds(o, &l, &b, &r, &t) == 0) continue;
                var bounds = new Rect(l, b, r, t);
                bool inside = boxes.Any(x => x.Contains(bounds)), touches = boxes.Any(x => x.Intersects(bounds));
                if (FPDFPageObj_GetType(o) == FPDF_PAGEOBJ_TEXT && hits.TryGetValue(o, out var h))
                {
                    if (h.In > 0 && h.Out == 0) remove.Add(o);
                    else if (h.In > 0) raster = true;
                }
                else if (inside) remove.Add(o);
                else if (touches) raster = true;
            }
            // Text inside form XObjects that a box covers cannot be taken out on its own.
            if (hits.Any(kv => kv.Value.In > 0 && !top.Contains(kv.Key))) raster = true;

            foreach (var o in remove)
                if (FPDFPage_RemoveObject(pg, o) != 0) FPDFPageObj_Destroy(o);
            if (fill)
                foreach (var x in boxes)
                {
                    var rect = FPDFPageObj_CreateNewRect((float)x.L, (float)x.B, (float)(x.R - x.L), (float)(x.T - x.B));
                    FPDFPageObj_SetFillColor(rect, 0, 0, 0, 255);
                    FPDFPath_SetDrawMode(rect, FPDF_FILLMODE_WINDING, 0);
                    FPDFPage_InsertObject(pg, rect);
                }
            FPDFPage_GenerateContent(pg);
            Changed(page);
            return raster;
        }
    }

    /// <summary>Entfernt allen Text der Seite (auch in Formular-XObjects), nur in dieser Engine.</summary>
    public void RemoveText(int page)
    {
        lock (Gate)
        {
            var pg = Page(page);
            var objs = new List<IntPtr>();
            for (int i = 0, n = FPDFPage_CountObjects(pg); i < n; i++) objs.Add(FPDFPage_GetObject(pg, i));
            foreach (var o in objs)
            {
                int type = FPDFPageObj_GetType(o);
                if (type == FPDF_PAGEOBJ_TEXT)
                {
                    if (FPDFPage_RemoveObject(pg, o) != 0) FPDFPageObj_Destroy(o);
                }
                else if (type == FPDF_PAGEOBJ_FORM) RemoveFormText(o);
            }
            FPDFPage_GenerateContent(pg);
            Changed(page);
        }
    }

    static void RemoveFormText(IntPtr form)
    {
        var objs = new List<IntPtr>();
        for (int i = 0, n = FPDFFormObj_CountObjects(form); i < n; i++) objs.Add(FPDFFormObj_GetObject(form, new CULong((uint)i)));
        foreach (var o in objs)
        {
            int type = FPDFPageObj_GetType(o);
            if (type == FPDF_PAGEOBJ_TEXT)
            {
                if (FPDFFormObj_RemoveObject(form, o) != 0) FPDFPageObj_Destroy(o);
            }
            else if (type == FPDF_PAGEOBJ_FORM) RemoveFormText(o);
        }
    }

    /// <summary>Setzt /Rotate (Grad, Vielfache von 90) nur in dieser Engine; PageSize folgt.</summary>
    public void SetRotation(int page, int rotation)
    {
        lock (Gate) FPDFPage_SetRotation(Page(page), ((rotation / 90) % 4 + 4) % 4);
    }

    public int AnnotCount(int page)
    {
        lock (Gate) return fpdf_annot.FPDFPage_GetAnnotCount(Page(page));
    }

    /// <summary>Brennt Anmerkungen und Formularfelder (wie angezeigt) in den Seiteninhalt ein.</summary>
    public void Flatten(int page)
    {
        lock (Gate)
        {
            var pg = Page(page);
            Changed(page);
            if (_form != IntPtr.Zero) FORM_OnBeforeClosePage(pg, _form);
            fpdf_flatten.FPDFPage_Flatten(pg, fpdf_flatten.FLAT_NORMALDISPLAY);
            // Flattening rewrites the page dictionary without re-parsing it; the page is loaded
            // again on next use (and never regenerated from the stale objects).
            _pages.Remove(page);
            FPDF_ClosePage(pg);
        }
    }

    /// <summary>true, wenn ein Textobjekt (auch in Formular-XObjects) eine nicht eingebettete Schrift nutzt.</summary>
    public bool HasUnembeddedFonts(int page)
    {
        lock (Gate)
        {
            var pg = Page(page);
            var objs = new List<IntPtr>();
            for (int i = 0, n = FPDFPage_CountObjects(pg); i < n; i++) objs.Add(FPDFPage_GetObject(pg, i));
            return objs.Any(Unembedded);
        }
    }

    static bool Unembedded(IntPtr o)
    {
        switch (FPDFPageObj_GetType(o))
        {
            case FPDF_PAGEOBJ_TEXT:
                var font = FPDFTextObj_GetFont(o);
                return font != IntPtr.Zero && FPDFFont_GetIsEmbedded(font) == 0;
            case FPDF_PAGEOBJ_FORM:
                for (int i = 0, n = FPDFFormObj_CountObjects(o); i < n; i++)
                    if (Unembedded(FPDFFormObj_GetObject(o, new CULong((uint)i)))) return true;
                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// Bilder der Seite ab <paramref name="minSize"/> Pixel je Richtung: Lage (Seitenkoordinaten),
    /// PNG in Originalauflösung und dessen Pixelgröße.
    /// </summary>
    public List<(Rect Box, byte[] Png, int W, int H)> Images(int page, int minSize)
    {
        var res = new List<(Rect, byte[], int, int)>();
        lock (Gate)
        {
            var pg = Page(page);
            for (int i = 0, n = FPDFPage_CountObjects(pg); i < n; i++)
            {
                var o = FPDFPage_GetObject(pg, i);
                if (FPDFPageObj_GetType(o) != FPDF_PAGEOBJ_IMAGE) continue;
                uint pw, ph;
                if (FPDFImageObj_GetImagePixelSize(o, &pw, &ph) == 0 || pw < minSize || ph < minSize) continue;
                float l, b, r, t;
                if (FPDFPageObj_GetBounds(o, &l, &b, &r, &t) == 0) continue;
                var png = ImagePng(pg, o, out int w, out int h);
                if (png != null) res.Add((new Rect(l, b, r, t), png, w, h));
            }
        }
        return res;
    }

    byte[]? ImagePng(IntPtr pg, IntPtr obj, out int w, out int h)
    {
        w = h = 0;
        // The image's own pixels; formats PDFium cannot hand out as such (e.g. 1 bit) come rendered.
        var bmp = FPDFImageObj_GetBitmap(obj);
        if (bmp != IntPtr.Zero && FPDFBitmap_GetFormat(bmp) == FPDFBitmap_Unknown) { FPDFBitmap_Destroy(bmp); bmp = IntPtr.Zero; }
        if (bmp == IntPtr.Zero) bmp = FPDFImageObj_GetRenderedBitmap(_doc, pg, obj);
        if (bmp == IntPtr.Zero) return null;
        try
        {
            w = FPDFBitmap_GetWidth(bmp); h = FPDFBitmap_GetHeight(bmp);
            int stride = FPDFBitmap_GetStride(bmp), format = FPDFBitmap_GetFormat(bmp);
            var src = (byte*)FPDFBitmap_GetBuffer(bmp);
            if (w <= 0 || h <= 0 || src == null) return null;
            using var sk = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888,
                format == FPDFBitmap_BGRA ? SKAlphaType.Unpremul : SKAlphaType.Opaque));
            var dst = (byte*)sk.GetPixels();
            for (int y = 0; y < h; y++)
            {
                byte* s = src + (long)y * stride, d = dst + (long)y * sk.RowBytes;
                for (int x = 0; x < w; x++, d += 4)
                {
                    switch (format)
                    {
                        case FPDFBitmap_Gray: d[0] = d[1] = d[2] = s[x]; d[3] = 255; break;
                        case FPDFBitmap_BGR: d[0] = s[3 * x]; d[1] = s[3 * x + 1]; d[2] = s[3 * x + 2]; d[3] = 255; break;
                        case FPDFBitmap_BGRx: d[0] = s[4 * x]; d[1] = s[4 * x + 1]; d[2] = s[4 * x + 2]; d[3] = 255; break;
                        default: d[0] = s[4 * x]; d[1] = s[4 * x + 1]; d[2] = s[4 * x + 2]; d[3] = s[4 * x + 3]; break;
                    }
                }
            }
            return sk.Encode(SKEncodedImageFormat.Png, 100).ToArray();
        }
        finally { FPDFBitmap_Destroy(bmp); }
    }

    // ---- saving ----

    /// <summary>Das Dokument dieser Engine als neue Datei (vollständig neu geschrieben).</summary>
    public byte[] SaveCopy() => Save(fpdf_save.FPDF_NO_INCREMENTAL);

    /// <summary>Wie SaveCopy, aber ohne Verschlüsselung und Kennwörter.</summary>
    public byte[] SaveWithoutSecurity() => Save(fpdf_save.FPDF_REMOVE_SECURITY);

    [StructLayout(LayoutKind.Sequential)]
    struct Writer
    {
        public FPDF_FILEWRITE File;
        public IntPtr Target;     // GCHandle of the MemoryStream
    }

    [UnmanagedCallersOnly]
    static int WriteBlock(FPDF_FILEWRITE* self, void* data, CULong size)
    {
        try
        {
            var ms = (MemoryStream)GCHandle.FromIntPtr(((Writer*)self)->Target).Target!;
            ms.Write(new ReadOnlySpan<byte>(data, checked((int)size.Value)));
            return 1;
        }
        catch { return 0; }
    }

    byte[] Save(int flags)
    {
        var ms = new MemoryStream();
        var handle = GCHandle.Alloc(ms);
        try
        {
            var w = new Writer { File = new FPDF_FILEWRITE { Version = 1, WriteBlock = &WriteBlock }, Target = GCHandle.ToIntPtr(handle) };
            lock (Gate)
            {
                ObjectDisposedException.ThrowIf(_doc == IntPtr.Zero, this);
                if (fpdf_save.FPDF_SaveAsCopy(_doc, &w.File, new CULong((uint)flags)) == 0)
                    throw new IOException("Die PDF konnte nicht gespeichert werden.");
            }
        }
        finally { handle.Free(); }
        return ms.ToArray();
    }
}
