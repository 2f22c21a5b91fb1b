/*
 * Edits a PDF held as bytes with PdfSharp. Each public method opens its own copy in modify mode,
 * changes the form dictionary or a page's /Annots array, and returns newly saved bytes, so callers
 * pass one result into the next call. Add makes sure the form dictionary exists with Helvetica and
 * ZapfDingbats resources, builds a widget annotation, and writes appearance streams for
 * signatures, checkboxes and radio buttons; radio buttons with the same name become kids of one
 * shared parent field. Widgets lists a page's widgets with their full names, AutoOrder sorts them
 * into rows or columns, and SetTabOrder rewrites /Annots in that order. FieldNames and Remove walk
 * the field tree through AllFields.
 */
using System.Globalization;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace Norsavio.Core;

/// <summary>
/// Erzeugt AcroForm-Felder (Adobe/PDFium-kompatibel, mit Erscheinungsblättern)
/// und stellt die Tabulatorreihenfolge nach Seitenstruktur um.
/// </summary>
public static class FormBuilder
{
    /// <summary>
    /// The static constructor runs once, before the first use of any member of this class.
    /// </summary>
    static FormBuilder() => SystemFontResolver.Install();

    /// <summary>
    /// Uses the invariant culture so the decimal separator is always a dot, as PDF content syntax
    /// requires, with at most three decimals; 12.34567 becomes "12.346" and 10.0 becomes "10".
    /// </summary>
    private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    private static PdfDocument Open(byte[] b) =>
        PdfReader.Open(new MemoryStream(b), PdfDocumentOpenMode.Modify);
    private static byte[] Save(PdfDocument d) { var s = new MemoryStream(); d.Save(s, false); return s.ToArray(); }

    /// <summary>
    /// Returns the form dictionary, creating it and any missing parts: /Fields, /DR with /Font, the
    /// /Helv and /ZaDb font entries, and a default /DA. Existing entries are kept. /NeedAppearances
    /// is set to true on every call, which asks viewers to regenerate appearances; text and choice
    /// fields get no /AP here.
    /// </summary>
    private static PdfDictionary AcroForm(PdfDocument d)
    {
        var cat = d.Internals.Catalog;
        var af  = cat.Elements.GetDictionary("/AcroForm");
        if (af is null)
        {
            af = new PdfDictionary(d);
            // Registering it as an indirect object gives it a reference, which the catalog stores
            // instead of the dictionary itself.
            d.Internals.AddObject(af);
            cat.Elements["/AcroForm"] = af.Reference;
        }
        if (af.Elements.GetArray("/Fields") is null)
            af.Elements["/Fields"] = new PdfArray(d);

        var dr = af.Elements.GetDictionary("/DR");
        if (dr is null)
        {
            dr = new PdfDictionary(d);
            af.Elements["/DR"] = dr;
        }
        var fonts = dr.Elements.GetDictionary("/Font");
        if (fonts is null)
        {
            fonts = new PdfDictionary(d);
            dr.Elements["/Font"] = fonts;
        }
        if (!fonts.Elements.ContainsKey("/Helv"))
        {
            var f = new PdfDictionary(d);
            d.Internals.AddObject(f);
            f.Elements["/Type"] = new PdfName("/Font");
            f.Elements["/Subtype"] = new PdfName("/Type1");
            f.Elements["/BaseFont"] = new PdfName("/Helvetica");
            f.Elements["/Encoding"] = new PdfName("/WinAnsiEncoding");
            fonts.Elements["/Helv"] = f.Reference;
        }
        if (!fonts.Elements.ContainsKey("/ZaDb"))
        {
            var z = new PdfDictionary(d);
            d.Internals.AddObject(z);
            z.Elements["/Type"] = new PdfName("/Font");
            z.Elements["/Subtype"] = new PdfName("/Type1");
            // No /Encoding here: ZapfDingbats is a symbolic font and uses its built-in encoding.
            z.Elements["/BaseFont"] = new PdfName("/ZapfDingbats");
            fonts.Elements["/ZaDb"] = z.Reference;
        }

        if (!af.Elements.ContainsKey("/DA"))
            af.Elements["/DA"] = new PdfString("/Helv 0 Tf 0 g");
        af.Elements["/NeedAppearances"] = new PdfBoolean(true);
        return af;
    }

    private static IEnumerable<(string Name, PdfDictionary Dict)> AllFields(PdfArray? fields, string prefix = "") =>
        AllFields(fields, prefix, new HashSet<PdfDictionary>());

    /// <summary>
    /// Walks the field tree depth first and yields each parent before its kids, with a dotted full
    /// name. A kid with its own /T gets prefix plus /T, for example "Adresse.Ort". A kid without
    /// /T, such as a radio widget, gets its parent's name, because the trailing dot is trimmed.
    /// Items that are not references to dictionaries are skipped. The shared seen set stops loops
    /// and repeat visits when a dictionary is reachable twice.
    /// </summary>
    private static IEnumerable<(string Name, PdfDictionary Dict)> AllFields(PdfArray? fields, string prefix, HashSet<PdfDictionary> seen)
    {
        if (fields is null) yield break;
        foreach (PdfItem it in fields.Elements)
        {
            if (it is not PdfReference r || r.Value is not PdfDictionary f) continue;
            if (!seen.Add(f)) continue;
            var t = f.Elements.GetString("/T");
            var name = string.IsNullOrEmpty(t) ? prefix.TrimEnd('.') : prefix + t;
            yield return (name, f);
            var kids = f.Elements.GetArray("/Kids");
            if (kids is not null)
                foreach (var x in AllFields(kids, name + ".", seen))
                    yield return x;
        }
    }

    /// <summary>
    /// Counts only dictionaries with their own /T, so nameless widget kids add no names. Returns an
    /// empty set when there is no form.
    /// </summary>
    public static HashSet<string> FieldNames(byte[] b)
    {
        using var doc = Open(b);
        var af = doc.Internals.Catalog.Elements.GetDictionary("/AcroForm")?.Elements.GetArray("/Fields");
        return af is null ? [] : AllFields(af).Where(x => x.Dict.Elements.ContainsKey("/T")).Select(x => x.Name).ToHashSet();
    }

    /// <summary>
    /// Builds a Form XObject whose BBox runs from the origin to the box's width and height, so
    /// content coordinates are relative to the widget's lower-left corner. For example, a box with
    /// L=100, B=200, R=160 and T=220 gives a BBox of [0 0 60 20]. The content is encoded as ASCII.
    /// </summary>
    private static PdfDictionary Stream(PdfDocument d, Rect bb, string content, PdfDictionary? res = null)
    {
        var xo = new PdfDictionary(d);
        xo.Elements["/Type"] = new PdfName("/XObject");
        xo.Elements["/Subtype"] = new PdfName("/Form");
        var box = new PdfArray(d);
        foreach (var v in new[] { 0, 0, bb.R - bb.L, bb.T - bb.B })
            box.Elements.Add(new PdfReal(v));
        xo.Elements["/BBox"] = box;
        if (res is not null) xo.Elements["/Resources"] = res;
        xo.CreateStream(Encoding.ASCII.GetBytes(content));
        d.Internals.AddObject(xo);
        return xo;
    }

    /// <summary>
    /// Points to the same ZaDb font reference as the form's /DR. This relies on AcroForm having run
    /// first, because the null-forgiving lookups assume those entries exist.
    /// </summary>
    private static PdfDictionary ZapfRes(PdfDocument d, PdfDictionary af)
    {
        var r = new PdfDictionary(d);
        var fonts = new PdfDictionary(d);
        fonts.Elements["/ZaDb"] = af.Elements.GetDictionary("/DR")!.Elements.GetDictionary("/Font")!.Elements["/ZaDb"]!;
        r.Elements["/Font"] = fonts;
        return r;
    }

    /// <summary>Fügt ein Formularfeld hinzu.</summary>
    public static byte[] Add(byte[] b, FieldSpec s)
    {
        // A missing, empty or whitespace-only name is rejected before the document is opened.
        if (string.IsNullOrWhiteSpace(s.Name)) throw new ArgumentException("Das Feld braucht einen Namen.");
        var box = Rect.FromPoints(s.Box.L, s.Box.B, s.Box.R, s.Box.T);
        // Sets a minimum size: 8 by 8 for checkboxes and radio buttons, 12 wide by 10 high for
        // other kinds. A smaller box grows to the right and upwards, keeping L and B; a text box 5
        // wide gets R = L + 12.
        var min = s.Kind is FieldKind.Radio or FieldKind.Check ? 8d : 12d;
        var mh  = s.Kind is FieldKind.Radio or FieldKind.Check ? 8d : 10d;
        if (box.R - box.L < min) box.R = box.L + min;
        if (box.T - box.B < mh) box.T = box.B + mh;
        // The record is replaced so every later read of s.Box sees the enlarged box.
        s = s with { Box = box };

        using var doc = Open(b);
        var af = AcroForm(doc);
        var fields = af.Elements.GetArray("/Fields")!;
        var page = doc.Pages[s.Page];
        double w = s.Box.R - s.Box.L, h = s.Box.T - s.Box.B;

        // Compares full names. For a radio group this finds the parent, because AllFields yields
        // it before its nameless kids. Any other kind with an existing name throws.
        var existing = AllFields(fields).FirstOrDefault(x => x.Name == s.Name).Dict;
        if (existing is not null && s.Kind is not FieldKind.Radio)
            throw new ArgumentException($"Ein Feld „{s.Name}“ gibt es schon.");

        // The widget annotation. For kinds other than radio it is also the field itself, a merged
        // field and widget.
        var w_ = new PdfDictionary(doc);
        doc.Internals.AddObject(w_);
        w_.Elements["/Type"] = new PdfName("/Annot");
        w_.Elements["/Subtype"] = new PdfName("/Widget");
        var rect = new PdfArray(doc);
        foreach (var v in new double[] { s.Box.L, s.Box.B, s.Box.R, s.Box.T })
            rect.Elements.Add(new PdfReal(v));
        w_.Elements["/Rect"] = rect;
        // Flag value 4 is the Print bit.
        w_.Elements["/F"] = new PdfInteger(4); // Drucken
        w_.Elements["/P"] = page.Reference;
        var mk = new PdfDictionary(doc);
        // The /MK border and background colours match those painted in the bg and radio content,
        // so appearances that viewers regenerate look the same.
        mk.Elements["/BC"] = Color(doc, 0.45, 0.45, 0.50);
        mk.Elements["/BG"] = Color(doc, 0.93, 0.95, 1.00);
        w_.Elements["/MK"] = mk;
        var bs = new PdfDictionary(doc);
        bs.Elements["/W"] = new PdfInteger(1); bs.Elements["/S"] = new PdfName("/S");
        w_.Elements["/BS"] = bs;

        // Tracks which dictionary carries the field's name, flags and tooltip: the widget, or the
        // radio parent.
        PdfDictionary target = w_; // das Feld (Parent für Optionsfelder)
        // Flag value 2 marks the field as required.
        int ff = s.Required ? 1 << 1 : 0;
        // Uses the explicit size when it is positive. Otherwise list fields get 10 and all other
        // kinds get 0, which means auto-size.
        double fs = s.FontSize > 0 ? s.FontSize : s.Kind == FieldKind.List ? 10 : 0;
        // Fills the whole box light blue, then strokes a 1-point grey frame inset by half a point
        // so the line stays inside the BBox. With w=60 and h=20 the frame is "0.5 0.5 59 19 re".
        // Only checkboxes use this.
        string bg = $"0.93 0.95 1 rg 0 0 {F(w)} {F(h)} re f 0.45 0.45 0.5 RG 1 w 0.5 0.5 {F(w - 1)} {F(h - 1)} re S ";

        switch (s.Kind)
        {
            case FieldKind.Text:
                w_.Elements["/FT"] = new PdfName("/Tx");
                // Flag value 4096 makes the text field multiline.
                if (s.Multiline) ff |= 1 << 12;
                if (s.Default.Length > 0) w_.Elements["/V"] = new PdfString(s.Default, PdfStringEncoding.Unicode);
                w_.Elements["/DA"] = new PdfString($"/Helv {F(fs)} Tf 0 g");
                break;
            case FieldKind.List:
            case FieldKind.Combo:
                w_.Elements["/FT"] = new PdfName("/Ch");
                // Flag value 131072 turns the choice field into a combo box; without it the field
                // is a plain list. Null options give an empty /Opt.
                if (s.Kind == FieldKind.Combo) ff |= 1 << 17;
                var opts = new PdfArray(doc);
                foreach (var o in s.Options ?? [])
                    opts.Elements.Add(new PdfString(o, PdfStringEncoding.Unicode));
                w_.Elements["/Opt"] = opts;
                if (s.Default.Length > 0) w_.Elements["/V"] = new PdfString(s.Default, PdfStringEncoding.Unicode);
                w_.Elements["/DA"] = new PdfString($"/Helv {F(fs)} Tf 0 g");
                break;
            case FieldKind.Signature:
                w_.Elements["/FT"] = new PdfName("/Sig");
                // No background colour: viewers that redraw the field would paint it over a
                // signature placed into it.
                mk.Elements.Remove("/BG");
                var sap = new PdfDictionary(doc);
                // Frame and line only, no fill: a signature placed into the field lies in the page
                // content under this appearance and must show through.
                var n = Stream(doc, s.Box, $"0.45 0.45 0.5 RG 1 w 0.5 0.5 {F(w - 1)} {F(h - 1)} re S 0.5 w 6 {F(h * 0.28)} m {F(w - 6)} {F(h * 0.28)} l S");
                sap.Elements["/N"] = n.Reference;
                w_.Elements["/AP"] = sap;
                break;
            case FieldKind.Check:
            case FieldKind.Radio:
                bool radio = s.Kind == FieldKind.Radio;
                // The export value, turned into a PDF name, becomes the name of the on state.
                string onName = Sanitize(s.Export);
                // The check mark is ZapfDingbats glyph "4" at 80% of the smaller side, centred by
                // estimating its width at 0.78 and its height at 0.7 of the size. With w=h=12,
                // sz=9.6 and the glyph starts at 2.256 and 2.64.
                var sz = Math.Min(w, h) * 0.8;
                string inner = radio
                    ? "0 g " + Circle(w / 2, h / 2, Math.Min(w, h) * 0.22) + " f"
                    : $"0 g BT /ZaDb {F(sz)} Tf {F((w - sz * 0.78) / 2)} {F((h - sz * 0.7) / 2)} Td (4) Tj ET";
                // The radio frame is a circle with a radius of half the smaller side minus 0.5,
                // filled and stroked at once with B.
                string field = radio
                    ? "0.93 0.95 1 rg 0.45 0.45 0.5 RG 1 w " + Circle(w / 2, h / 2, Math.Min(w, h) / 2 - 0.5) + " B "
                    : bg;
                var zres = ZapfRes(doc, af);
                var ap = new PdfDictionary(doc);
                var nd = new PdfDictionary(doc);
                // The on state, named after the export value, draws the frame plus the mark; /Off
                // draws only the frame.
                nd.Elements["/" + onName] = Stream(doc, s.Box, field + inner, zres).Reference;
                nd.Elements["/Off"] = Stream(doc, s.Box, field, zres).Reference;
                ap.Elements["/N"] = nd;
                w_.Elements["/AP"] = ap;
                // Sets the caption glyph used when a viewer regenerates the appearance: "l" (a
                // filled circle in ZapfDingbats) for radio buttons, "4" (the check) for
                // checkboxes.
                mk.Elements["/CA"] = new PdfString(radio ? "l" : "4");
                // The box is checked when the default is "1" or equals the export value. With
                // Export "Ja" and Default "Ja", /AS becomes /Ja.
                bool chosen = s.Default == "1" || (s.Default.Length > 0 && s.Default == s.Export);
                w_.Elements["/AS"] = new PdfName(chosen ? "/" + onName : "/Off");
                w_.Elements["/DA"] = new PdfString("/ZaDb 0 Tf 0 g");
                if (!radio)
                {
                    w_.Elements["/FT"] = new PdfName("/Btn");
                    w_.Elements["/V"] = new PdfName(chosen ? "/" + onName : "/Off");
                }
                else
                {
                    // The first radio button of a name creates the parent field with the Radio
                    // flag (32768), NoToggleToOff (16384) and the required bit. Its value starts
                    // as /Off, and its tooltip comes only from this first call.
                    if (existing is null)
                    {
                        existing = new PdfDictionary(doc);
                        doc.Internals.AddObject(existing);
                        existing.Elements["/FT"] = new PdfName("/Btn");
                        existing.Elements["/T"] = new PdfString(s.Name, PdfStringEncoding.Unicode);
                        existing.Elements["/Ff"] = new PdfInteger((1 << 15) | (1 << 14) | ff);
                        existing.Elements["/Kids"] = new PdfArray(doc);
                        existing.Elements["/V"] = new PdfName("/Off");
                        if (s.Tooltip.Length > 0) existing.Elements["/TU"] = new PdfString(s.Tooltip, PdfStringEncoding.Unicode);
                        fields.Elements.Add(existing.Reference);
                    }
                    else if (existing.Elements.GetName("/FT") != "/Btn" ||
                             (existing.Elements.GetInteger("/Ff") & (1 << 15)) == 0)
                        throw new ArgumentException($"Ein Feld „{s.Name}“ gibt es schon (kein Optionsfeld).");
                    // A later chosen button overrides the group value; a button that is not chosen
                    // leaves it as it is.
                    if (chosen) existing.Elements["/V"] = new PdfName("/" + onName);
                    var kids = existing.Elements.GetArray("/Kids")!;
                    // The widget becomes a nameless kid; only the parent is listed in /Fields.
                    kids.Elements.Add(w_.Reference);
                    w_.Elements["/Parent"] = existing.Reference;
                    target = existing;
                }
                break;
        }

        // For merged fields the name, any non-zero flags and the tooltip go on the widget, and the
        // widget is listed in /Fields.
        if (target == w_)
        {
            w_.Elements["/T"] = new PdfString(s.Name, PdfStringEncoding.Unicode);
            if (ff != 0) w_.Elements["/Ff"] = new PdfInteger(ff);
            if (s.Tooltip.Length > 0) w_.Elements["/TU"] = new PdfString(s.Tooltip, PdfStringEncoding.Unicode);
            fields.Elements.Add(w_.Reference);
        }

        // Every widget, radio kids included, is also appended to the page's /Annots, so it comes
        // last in the page's annotation order.
        var annots = page.Elements.GetArray("/Annots");
        if (annots is null) page.Elements["/Annots"] = annots = new PdfArray(doc);
        annots.Elements.Add(w_.Reference);
        return Save(doc);
    }

    /// <summary>
    /// Approximates a circle with four cubic Bézier curves, using control points 0.5523·r from each
    /// axis point. It starts at the rightmost point and runs counter-clockwise. It returns only the
    /// path; the caller adds the paint operator.
    /// </summary>
    private static string Circle(double cx, double cy, double r)
    {
        double k = r * 0.5523;
        return $"{F(cx + r)} {F(cy)} m {F(cx + r)} {F(cy + k)} {F(cx + k)} {F(cy + r)} {F(cx)} {F(cy + r)} c " +
               $"{F(cx - k)} {F(cy + r)} {F(cx - r)} {F(cy + k)} {F(cx - r)} {F(cy)} c " +
               $"{F(cx - r)} {F(cy - k)} {F(cx - k)} {F(cy - r)} {F(cx)} {F(cy - r)} c " +
               $"{F(cx + k)} {F(cy - r)} {F(cx + r)} {F(cy - k)} {F(cx + r)} {F(cy)} c";
    }

    private static PdfArray Color(PdfDocument d, params double[] c)
    {
        var a = new PdfArray(d);
        foreach (var v in c) a.Elements.Add(new PdfReal(v));
        return a;
    }

    /// <summary>
    /// Turns an export value into a PDF name. Empty or whitespace input becomes "Ja", and the rest
    /// is trimmed. Printable ASCII is kept except the delimiters in the list; a space becomes "_"
    /// and any other character becomes #XX from its code modulo 256. For example, "Option A"
    /// becomes "Option_A", "(x)" becomes "#28x#29" and "ä" becomes "#E4".
    /// </summary>
    private static string Sanitize(string s)
    {
        var sb = new StringBuilder();
        foreach (var ch in string.IsNullOrWhiteSpace(s) ? "Ja" : s.Trim())
            sb.Append(ch > 32 && ch < 127 && "()<>[]{}/%#".IndexOf(ch) < 0 ? ch.ToString()
                : ch == ' ' ? "_" : $"#{(int)ch % 256:X2}");
        return sb.ToString();
    }

    /// <summary>Alle Felder mit der Lage auf dieser Seite, in Zeichenreihenfolge.</summary>
    public static List<WidgetInfo> Widgets(byte[] b, int page)
    {
        using var doc = Open(b);
        return WidgetsOf(doc, page);
    }

    /// <summary>
    /// AnnotIndex is the widget's position in /Annots, with non-widget annotations counted, which
    /// is the index SetTabOrder expects. The name is built by climbing at most 20 /Parent levels
    /// and prepending each /T, so a nameless radio kid under "Wahl" reports "Wahl". The field type
    /// is taken from the nearest level that has /FT. /Rect entries are read as real or integer
    /// numbers, otherwise as 0; a missing /Rect leaves the default box.
    /// </summary>
    private static List<WidgetInfo> WidgetsOf(PdfDocument d, int page)
    {
        var list = new List<WidgetInfo>();
        var annots = d.Pages[page].Elements.GetArray("/Annots");
        if (annots is null) return list;
        for (int i = 0; i < annots.Elements.Count; i++)
        {
            var w = (annots.Elements[i] as PdfReference)?.Value as PdfDictionary;
            if (w is null || w.Elements.GetName("/Subtype") != "/Widget") continue;
            var stack = new List<string>();
            string ft = "";
            var f = w;
            for (int g = 0; f is not null && g < 20; g++)
            {
                var t = f.Elements.GetString("/T");
                if (!string.IsNullOrEmpty(t)) stack.Insert(0, t);
                if (ft == "" && f.Elements.ContainsKey("/FT")) ft = f.Elements.GetName("/FT");
                f = (f.Elements["/Parent"] as PdfReference)?.Value as PdfDictionary;
            }
            var arr = w.Elements.GetArray("/Rect");
            Rect box = default;
            if (arr is not null)
            {
                double V(int n) => arr.Elements[n] is PdfReal rr ? rr.Value : arr.Elements[n] is PdfInteger ii ? ii.Value : 0;
                box = Rect.FromPoints(V(0), V(1), V(2), V(3));
            }
            list.Add(new WidgetInfo(page, i, string.Join(".", stack), ft.TrimStart('/'), box));
        }
        return list;
    }

    /// <summary>Hängt die Felder dieser Seite in einer neuen Reihenfolge ein (Annot-Indizes).</summary>
    public static byte[] SetTabOrder(byte[] b, int page, IList<int> annotOrder)
    {
        // Puts the listed indexes first, in the given order, then all other annotations in their
        // old order; with four items and order [2,0] the result is 2, 0, 1, 3. With no /Annots the
        // input bytes come back unchanged.
        using var doc = Open(b);
        var p = doc.Pages[page];
        var annots = p.Elements.GetArray("/Annots");
        if (annots is null) return b;
        var items = annots.Elements.ToList();
        var sel = annotOrder.Select(i => items[i]).ToList();
        var rest = items.Where((_, i) => !annotOrder.Contains(i)).ToList();
        annots.Elements.Clear();
        foreach (var it in sel.Concat(rest)) annots.Elements.Add(it);
        // Removing /Tabs leaves no page-level tab rule in place of the array order.
        p.Elements.Remove("/Tabs");
        return Save(doc);
    }

    /// <summary>
    /// Row mode groups widgets by top edge in 6-point bands, taking the highest band first and left
    /// to right within it. Column mode bands by left edge and orders each band top to bottom. For
    /// example, T=702 and T=700 both round to band 117, so those two are ordered by L.
    /// </summary>
    public static List<int> AutoOrder(List<WidgetInfo> w, bool byColumns)
    {
        const double tol = 6;
        return (byColumns
            ? w.OrderBy(x => Math.Round(x.Box.L / tol)).ThenByDescending(x => x.Box.T)
            : w.OrderByDescending(x => Math.Round(x.Box.T / tol)).ThenBy(x => x.Box.L))
            .Select(x => x.AnnotIndex).ToList();
    }

    /// <summary>Entfernt ein Feld samt allen Widgets.</summary>
    public static byte[] Remove(byte[] b, string name)
    {
        // Returns the input unchanged when there is no form or no field with this full name.
        using var doc = Open(b);
        var af = doc.Internals.Catalog.Elements.GetDictionary("/AcroForm")?.Elements.GetArray("/Fields");
        if (af is null) return b;
        var hit = AllFields(af).FirstOrDefault(x => x.Name == name).Dict;
        if (hit is null) return b;
        var widgets = new HashSet<PdfDictionary>();
        var collected = new HashSet<PdfDictionary>();
        // Collects the leaves below the field, meaning dictionaries without /Kids, as its widgets;
        // a merged field is its own widget. The collected set stops cycles.
        void Collect(PdfDictionary f)
        {
            if (!collected.Add(f)) return;
            var kids = f.Elements.GetArray("/Kids");
            if (kids is null) { widgets.Add(f); return; }
            foreach (var k in kids.Elements)
                if ((k as PdfReference)?.Value is PdfDictionary kd) Collect(kd);
        }
        Collect(hit);
        // Removes those widgets from the /Annots array of every page, not only the page they were
        // added on.
        foreach (var page in doc.Pages)
        {
            var annots = ((PdfDictionary)page).Elements.GetArray("/Annots");
            if (annots is null) continue;
            foreach (var it in annots.Elements.ToList())
            {
                var r = it as PdfReference;
                if (r?.Value is PdfDictionary wd && widgets.Contains(wd))
                    annots.Elements.Remove(it);
            }
        }
        var pruned = new HashSet<PdfDictionary>();
        // Removes the reference to the field from /Fields or from whichever /Kids array holds it.
        // It matches the same dictionary object, and continue skips walking the removed field's
        // own kids. The pruned set stops repeat visits.
        void Prune(PdfArray arr)
        {
            foreach (var it in arr.Elements.ToList())
            {
                var r = it as PdfReference;
                if (r?.Value == hit) { arr.Elements.Remove(it); continue; }
                if (r?.Value is PdfDictionary fd && pruned.Add(fd) && fd.Elements.GetArray("/Kids") is { } kids)
                    Prune(kids);
            }
        }
        Prune(af);
        return Save(doc);
    }
}
