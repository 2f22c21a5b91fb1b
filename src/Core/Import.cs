/*
 * Converts Office, OpenDocument, CSV and text files to PDF bytes, trying up to three engines in
 * turn as ToPdf allows. Microsoft Office is tried first on Windows, driven by a PowerShell script,
 * then headless LibreOffice. Both run as child processes through RunAndRead, which waits with a
 * timeout, then reads and deletes the PDF they wrote. Otherwise a builtin path draws the document
 * itself with PdfSharp. DOCX, XLSX and text go through the Layout helper, which owns the pages,
 * the current drawing surface and the vertical cursor Y shared by every drawing routine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Norsavio.Core;

/// <summary>
/// Office-Dokumente in PDF umwandeln.
/// Vorrang: Microsoft Office auf Windows (Qualität) → LibreOffice → eingebauter Konverter.
/// </summary>
public static partial class Import
{
    /// <summary>
    /// Accepted extensions. The builtin fallback in ToPdf handles only .docx, .xlsx, .pptx, .txt
    /// and .csv; the rest need an external Office suite.
    /// </summary>
    public static readonly string[] Extensions =
        [".docx", ".doc", ".rtf", ".odt", ".xlsx", ".xls", ".ods", ".csv", ".pptx", ".ppt", ".odp", ".txt"];

    // Office-Formate brauchen volle Unicode-Codierung, sonst erscheint für ö/ł/ₑ nur Kauderwelsch.
    private static readonly XPdfFontOptions Uni = new(PdfFontEncoding.Unicode);

    /// <summary>
    /// The static constructor runs once, before any member of this class is first used, so
    /// SystemFontResolver.Install has run before the first XFont is built.
    /// </summary>
    static Import() => SystemFontResolver.Install();

    // ---------- öffentliche API ----------

    public static string? LibreOfficePath()
    {
        // On Windows the candidates are the LibreOffice folder under both Program Files
        // directories, with empty folder paths dropped; elsewhere they are fixed Linux and macOS
        // paths.
        IEnumerable<string> cands = OperatingSystem.IsWindows()
            ? new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                      Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) }
                .Where(x => !string.IsNullOrEmpty(x))
                .Select(x => Path.Combine(x!, "LibreOffice", "program", "soffice.exe"))
            : new[] { "/usr/bin/soffice", "/usr/local/bin/soffice", "/Applications/LibreOffice.app/Contents/MacOS/soffice" };
        // Returns the first candidate that exists, or null; ToPdf then skips LibreOffice.
        return cands.FirstOrDefault(File.Exists);
    }

    /// <summary>Welches Office-Paket nach Dateityp bevorzugt wird.</summary>
    private static string Kind(string ext) => ext switch
    {
        ".xlsx" or ".xls" or ".ods" or ".csv" => "excel",
        ".pptx" or ".odp" or ".ppt" => "powerpoint",
        _ => "word",
    };

    /// <summary>Ist Microsoft Office am ProgID registriert? (schnell, ohne Start)</summary>
    public static bool HasMsOffice(string kind)
    {
        // Office is only looked up on Windows; everywhere else the answer is false.
        if (!OperatingSystem.IsWindows()) return false;
        // Unknown kinds fall back to Word, matching the default in Kind.
        string progId = kind switch { "excel" => "Excel.Application", "powerpoint" => "PowerPoint.Application", _ => "Word.Application" };
        try
        {
            // Only checks that the ProgID has a CLSID subkey; nothing is started, so a broken
            // install surfaces later as an exception that ToPdf catches.
            using var k = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(progId + @"\CLSID");
            return k != null;
        }
        catch { return false; }
    }

    public static byte[] ToPdf(string path, OfficeEngine engine, out string used)
    {
        // Lowercased so ".DOCX" takes the same path; the extension picks both the Office
        // application and the builtin converter.
        string ext = Path.GetExtension(path).ToLowerInvariant();
        var problems = new List<string>();

        // 1) Microsoft Office (Windows): gleiche Qualität wie das "Als PDF speichern" der Originals
        if ((engine == OfficeEngine.Auto || engine == OfficeEngine.MicrosoftOffice)
            && HasMsOffice(Kind(ext)))
        {
            // used must be assigned before returning; if the call throws, a later branch assigns
            // it again.
            try { used = "Microsoft Office"; return ViaMsOffice(path, Kind(ext)); }
            catch (Exception ex) { problems.Add("Office: " + ex.Message); }
        }
        // 2) LibreOffice: fidelste Nicht-Microsoft-Wahl (auch macOS/Linux)
        if (engine == OfficeEngine.Auto || engine == OfficeEngine.LibreOffice)
        {
            string? lo = LibreOfficePath();
            if (lo != null)
            {
                try { used = "LibreOffice"; return ViaLibreOffice(lo, path); }
                catch (Exception ex) { problems.Add("LibreOffice: " + ex.Message); }
            }
        }
        // 3) Eingebauter Konverter: OpenXML-Formate werden strukturiert umgesetzt, Rest als Text
        if (engine == OfficeEngine.Auto || engine == OfficeEngine.Builtin)
        {
            // Legacy binary and OpenDocument formats have no builtin path and throw, listing the
            // errors of earlier engines if any.
            used = "eingebaut (vereinfacht)";
            return ext switch
            {
                ".docx" => DocxToPdf(path),
                ".xlsx" => XlsxToPdf(path),
                ".pptx" => PptxToPdf(path),
                ".txt" or ".csv" => TextToPdf(path),
                _ => throw new InvalidOperationException(
                    $"Für {ext}-Dateien wird Microsoft Office oder LibreOffice benötigt."
                    + (problems.Count > 0 ? "\n" + string.Join("\n", problems) : "")),
            };
        }
        // Reached only when a named external engine was unavailable or failed.
        throw new InvalidOperationException("Umwandlung nicht möglich. " + string.Join("\n", problems));
    }

    /// <summary>Gemeinsamer Teil: Prozess mit Timeout, Fehlerausgabe einsammeln, PDF lesen.</summary>
    private static byte[] RunAndRead(ProcessStartInfo psi, string outFile, int timeoutMs = 180_000)
    {
        // Stream redirection requires shell execution to be off; CreateNoWindow keeps a console
        // from appearing.
        psi.UseShellExecute = false; psi.CreateNoWindow = true;
        psi.RedirectStandardError = true; psi.RedirectStandardOutput = true;
        using var p = Process.Start(psi)!;
        var serr = p.StandardError.ReadToEndAsync();   // nebenbei absaugen, sonst Puffer voll
        // Standard output is drained and discarded so neither pipe can block the child.
        _ = p.StandardOutput.ReadToEndAsync();
        // Default wait is 180 000 ms. On timeout the whole process tree is killed; a failed kill
        // is ignored so the TimeoutException still surfaces.
        if (!p.WaitForExit(timeoutMs))
        {
            try { p.Kill(entireProcessTree: true); } catch { }
            throw new TimeoutException("Zeitüberschreitung bei der Umwandlung.");
        }
        // Success is judged by the output file existing, not by the exit code; stderr is attached
        // to explain a missing PDF.
        if (!File.Exists(outFile)) throw new InvalidOperationException(("Keine PDF erzeugt. " + serr.Result).Trim());
        var bytes = File.ReadAllBytes(outFile);
        // A failed delete is ignored so it cannot discard a finished conversion.
        try { File.Delete(outFile); } catch { }
        return bytes;
    }

    private static byte[] ViaLibreOffice(string soffice, string path)
    {
        // Fresh directory per call, named with eight hex digits of a new GUID; it holds both the
        // output and a private profile.
        string work = Path.Combine(Path.GetTempPath(), "norsavio-lo-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(work);
        try
        {
            var psi = new ProcessStartInfo(soffice);
            // Gives LibreOffice a profile folder inside the work directory, passed as a file URI,
            // instead of the user's own profile.
            psi.ArgumentList.Add("-env:UserInstallation=" + new Uri(Path.Combine(work, "profil")).AbsoluteUri);
            // ArgumentList passes each item as one argument, so a path with spaces stays intact.
            foreach (var a in new[] { "--headless", "--norestore", "--convert-to", "pdf", "--outdir", work, path })
                psi.ArgumentList.Add(a);
            // --outdir makes LibreOffice write "<input name>.pdf" into work. Example:
            // C:\docs\Bericht.docx is expected as work\Bericht.pdf.
            return RunAndRead(psi, Path.Combine(work, Path.GetFileNameWithoutExtension(path) + ".pdf"));
        }
        finally { try { Directory.Delete(work, recursive: true); } catch { } }
    }

    /// <summary>
    /// Microsoft Office über PowerShell ansteuern. Das ist dieselbe Exportfunktion wie
    /// "Datei › Speichern unter › PDF" im jeweiligen Programm – Ergebnis ist dadurch deutlich
    /// näher am Original als jede LibreOffice-Umwandlung (Schriften, Umbrüche, SmartArt).
    /// Unsichtbar, ohne Dialoge; Dokument wird danach wieder geschlossen.
    /// </summary>
    private static byte[] ViaMsOffice(string path, string kind)
    {
        // Unique temp path; RunAndRead reads and then deletes it.
        string outFile = Path.Combine(Path.GetTempPath(), "norsavio-office-" + Guid.NewGuid().ToString("N")[..8] + ".pdf");
        // Each script opens the file, exports it to PF_OUT and closes it. Quit sits in a finally
        // block, so the application is told to exit even when opening or exporting fails inside
        // the script.
        string script = kind switch
        {
            "excel" => "$x=New-Object -ComObject Excel.Application;$x.DisplayAlerts=$false;" +
                       "try{$b=$x.Workbooks.Open($env:PF_IN,0,$true);$b.ExportAsFixedFormat(0,$env:PF_OUT);$b.Close($false)}finally{$x.Quit()}",
            "powerpoint" => "$p=New-Object -ComObject PowerPoint.Application;" +
                            "try{$s=$p.Presentations.Open($env:PF_IN,-1,0,0);$s.SaveAs($env:PF_OUT,32);$s.Close()}finally{$p.Quit()}",
            _ => "$w=New-Object -ComObject Word.Application;$w.Visible=$false;$w.DisplayAlerts=0;" +
                 "try{$d=$w.Documents.Open($env:PF_IN,$false,$true);$d.ExportAsFixedFormat($env:PF_OUT,17);$d.Close(0)}finally{$w.Quit()}",
        };
        // Paths travel through the environment variables PF_IN and PF_OUT rather than inside the
        // script text, so quotes or $ in a file name cannot alter the script.
        var psi = new ProcessStartInfo("powershell.exe");
        foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", script })
            psi.ArgumentList.Add(a);
        // Made absolute so the script does not depend on any process's working directory.
        psi.Environment["PF_IN"] = Path.GetFullPath(path);
        psi.Environment["PF_OUT"] = outFile;
        return RunAndRead(psi, outFile);
    }

    // ---------- DOCX → PDF ----------

    private static XFont Font(string? family, double size, bool b, bool i)
    {
        // Maps any font name to one of three families by substring. Example: "Courier New" becomes
        // mono, "Georgia" serif, "Calibri" or null sans.
        string f = (family ?? "").ToLowerInvariant();
        string sans = f.Contains("cour") || f.Contains("mono") || f.Contains("consol") ? "mono"
            : f.Contains("times") || f.Contains("georgia") || f.Contains("cambria") || f.Contains("garamond") ? "serif" : "sans";
        var st = b && i ? XFontStyleEx.BoldItalic : b ? XFontStyleEx.Bold : i ? XFontStyleEx.Italic : XFontStyleEx.Regular;
        // Sizes below 3 pt are raised to 3, which matters for heavily scaled spreadsheet text.
        return new XFont(sans, Math.Max(3, size), st, Uni);
    }

    /// <summary>
    /// Only a six-character value is parsed by PdfTools.ParseColor; null, empty, "auto" or any
    /// other length gives black.
    /// </summary>
    private static XBrush Brush(string? hex)
        => !string.IsNullOrEmpty(hex) && hex != "auto" && hex.Length == 6 ? new XSolidBrush(PdfTools.ParseColor(hex, 1)) : XBrushes.Black;

    /// <summary>Text an Leerzeichen in Wort-Token zerlegen.</summary>
    private static IEnumerable<Tok> Split(string text, XFont f, XBrush br, bool leadingSpace)
    {
        // Empty parts from leading, trailing or repeated spaces only mark that the next word gets
        // a gap, so runs of spaces collapse to one. Example: " ab  c" gives "ab" and "c", both
        // with Space set.
        string[] parts = text.Split(' ');
        for (int k = 0; k < parts.Length; k++)
        {
            if (parts[k].Length == 0) leadingSpace = true;
            else
            {
                // The first word has a gap only if the caller says the previous text ended in a
                // space; later words always have one.
                yield return new Tok(parts[k], f, br, k > 0 || leadingSpace);
                leadingSpace = false;
            }
        }
    }

    /// <summary>Ein darstellbares Wortstück mit seiner Schrift.</summary>
    private sealed record Tok(string Text, XFont Font, XBrush Brush, bool Space);

    /// <summary>Layout-Helfer: verwaltet die Seiten und zeichnet umbrechende Textzeilen.</summary>
    private sealed class Layout
    {
        public readonly PdfDocument Doc = new();
        /// <summary>
        /// Page and G stay null until the first NewPage. G is replaced at every page break, so
        /// callers must not keep an old G.
        /// </summary>
        public PdfPage Page = null!;
        public XGraphics G = null!;
        /// <summary>
        /// Size and margins in points, set by the converters before the first NewPage. Y is the top
        /// of the next thing to draw, measured down from the page top.
        /// </summary>
        public double PW = 595, PH = 842, ML = 70, MR = 70, MT = 70, MB = 70, Y;
        /// <summary>
        /// With the defaults, 595 − 70 − 70 = 455 pt.
        /// </summary>
        public double Width => PW - ML - MR;

        public void NewPage()
        {
            // The previous page's graphics are disposed first; the new page takes the current PW
            // and PH, so changing them affects only later pages.
            G?.Dispose();
            Page = Doc.AddPage();
            Page.Width = XUnit.FromPoint(PW);
            Page.Height = XUnit.FromPoint(PH);
            G = XGraphics.FromPdfPage(Page);
            Y = MT;
        }

        public void Ensure(double h)
        {
            // Opens a page when none exists, or when h would cross the bottom margin and the
            // cursor is not already at the top. Example: PH 842, MB 70, Y 760, h 20 → 780 > 772,
            // new page. A block taller than a page is drawn from the top instead of after an empty
            // page.
            if (G == null || Y + h > PH - MB && Y > MT + 1) NewPage();
        }

        public byte[] Finish()
        {
            // Ensures at least one page before disposing and saving.
            if (G == null) NewPage();
            G.Dispose();
            using var ms = new MemoryStream();
            // The false argument keeps the memory stream open for ToArray.
            Doc.Save(ms, false);
            return ms.ToArray();
        }

        /// <summary>Bricht Wort-Token in Zeilen um und zeichnet sie mit Fluss. Rückgabe: Gesamthöhe.</summary>
        public double Flow(List<Tok> toks, double x, double width, int align, bool draw, ref double y,
                           double lineFactor = 1.2, bool paginate = true)
        {
            // Without a page yet, a measuring context stands in, so heights can be measured;
            // drawing still uses G.
            var g = G ?? XGraphics.CreateMeasureContext(new XSize(1000, 1000), XGraphicsUnit.Point, XPageDirection.Downwards);
            // First pass is greedy line breaking. Each token joins the current line if it fits,
            // otherwise starts a new one; a "\n" token forces a break. Widths are kept with the
            // tokens for the second pass.
            var lines = new List<List<(Tok t, double w)>>();
            var cur = new List<(Tok, double)>();
            double cw = 0;
            foreach (var tk in toks)
            {
                if (tk.Text == "\n") { lines.Add(cur); cur = new(); cw = 0; continue; }
                double ww = g.MeasureString(tk.Text, tk.Font).Width;
                // A gap counts only when the word is not first on its line, so wrapped lines never
                // start indented.
                double sp = tk.Space && cur.Count > 0 ? g.MeasureString(" ", tk.Font).Width : 0;
                if (cw + sp + ww > width && cur.Count > 0) { lines.Add(cur); cur = new(); cw = 0; sp = 0; }
                // Space is reset to whether a gap was counted, so drawing matches the measurement.
                cur.Add((tk with { Space = sp > 0 }, ww));
                cw += sp + ww;
            }
            // An empty token list still yields one empty line, so the paragraph takes height.
            if (cur.Count > 0 || lines.Count == 0) lines.Add(cur);

            double startHeight = 0;
            foreach (var line in lines)
            {
                // Tallest font on the line times lineFactor. Example: 11 and 14 pt words at 1.2 →
                // 16.8 pt. An empty line uses the first token's size, or 11.
                double fs = line.Count > 0 ? line.Max(q => q.t.Font.Size) : (toks.FirstOrDefault()?.Font.Size ?? 11);
                double lineH = fs * lineFactor;
                // Breaks before a line that would cross the bottom margin unless the cursor is
                // near the top; y restarts at the new page's top.
                if (draw && paginate && y + lineH > PH - MB && y > MT + 1) { NewPage(); y = Y; }
                if (draw)
                {
                    double lw = line.Sum(q => q.w + (q.t.Space ? G.MeasureString(" ", q.t.Font).Width : 0));
                    double cx = align == 2 ? x + width - lw : align == 1 ? x + (width - lw) / 2 : x;
                    foreach (var (t, w) in line)
                    {
                        if (t.Space) cx += G.MeasureString(" ", t.Font).Width;
                        // Baseline at 0.95 × font size below the line top.
                        G.DrawString(t.Text, t.Font, t.Brush, cx, y + fs * 0.95);
                        cx += w;
                    }
                }
                // y advances even when only measuring, so a call with y = 0 leaves the total
                // height in y.
                y += lineH; startHeight += lineH;
            }
            // Flow moves only the y passed in; callers write it back to the layout's Y themselves.
            return startHeight;
        }
    }

    /// <summary>
    /// Lays out the document body in order: page geometry from the first section properties,
    /// default size and font from the document defaults, then each top-level paragraph and table.
    /// </summary>
    private static byte[] DocxToPdf(string path)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        var main = doc.MainDocumentPart!;
        var body = main.Document!.Body!;

        var L = new Layout();

        // Seitenformat & Ränder aus den Abschnittseigenschaften
        var sect = body.Elements<SectionProperties>().FirstOrDefault();
        var ps = sect?.GetFirstChild<W.PageSize>();
        // OOXML page measures are twentieths of a point, hence /20. Missing width or height fall
        // back to 11906 and 16838, that is 595.3 × 841.9 pt.
        if (ps != null) { L.PW = (ps.Width?.Value ?? 11906) / 20d; L.PH = (ps.Height?.Value ?? 16838) / 20d; }
        var pm = sect?.GetFirstChild<W.PageMargin>();
        if (pm != null)
        {
            // A missing margin attribute uses 1417 (70.85 pt), or 1134 (56.7 pt) at the bottom;
            // with no margin element, Layout's 70 pt defaults stay.
            L.ML = (pm.Left?.Value ?? 1417) / 20d; L.MR = (pm.Right?.Value ?? 1417) / 20d;
            L.MT = (pm.Top?.Value ?? 1417) / 20d; L.MB = (pm.Bottom?.Value ?? 1134) / 20d;
        }

        // Vorgabestil: Schriftgrad & Schrittart aus dem Dokumentvorgabestil lesen
        double defSize = 11;
        string? defFont = null;
        var defRpr = main.StyleDefinitionsPart?.Styles?.DocDefaults?.RunPropertiesDefault?.RunPropertiesBaseStyle;
        // Font sizes are half-points: "22" means 11 pt.
        if (defRpr?.FontSize?.Val?.Value is { } ds && double.TryParse(ds, out var dsv)) defSize = dsv / 2;
        defFont = defRpr?.RunFonts?.Ascii?.Value;

        // Styles keyed by id; duplicate ids make ToDictionary throw, and a missing styles part
        // gives an empty map.
        var styles = main.StyleDefinitionsPart?.Styles?.Elements<W.Style>().ToDictionary(s => s.StyleId?.Value ?? "", s => s)
                     ?? new Dictionary<string, W.Style>();

        L.NewPage();

        // Only direct body children are drawn; elements other than paragraphs and tables are
        // skipped.
        foreach (var child in body.ChildElements)
        {
            if (child is Paragraph p)
                DocxPara(L, main, p, styles, defSize, defFont, L.ML, L.Width, draw: true);
            else if (child is W.Table t)
                DocxTable(L, main, t, styles, defSize, defFont);
        }

        return L.Finish();
    }

    /// <summary>Stil (inkl. Vererbung bis Grundstil) in konkrete Zeichenattribute auflösen.</summary>
    private static (double size, bool bold, bool italic, string? color, double spaceAfter, double spaceBefore, int align, string font) StyleOf(
        string? id, Dictionary<string, W.Style> styles, double defSize, string defFont)
    {
        // Values for a paragraph with no style: default size, 6 pt after, nothing before,
        // left-aligned.
        double size = defSize; bool b = false, i = false; string? color = null; double after = 6, before = 0;
        int align = 0; string font = defFont;
        var chain = new List<W.Style>();
        // Follows BasedOn upward, inserting each parent at the front, so the list runs from root
        // to the requested style; at most eight are followed, which also ends cycles.
        for (var s = id != null && styles.TryGetValue(id, out var st) ? st : null; s != null && chain.Count < 8;)
        {
            chain.Insert(0, s);
            s = s.BasedOn?.Val?.Value is { } bo && styles.TryGetValue(bo, out var parent) ? parent : null;
        }
        // Root first, so each derived style overrides only what it sets. Example: Normal sets 22 →
        // 11 pt, a heading based on it sets 32 → 16 pt and bold.
        foreach (var s in chain)
        {
            var rpr = s.StyleRunProperties;
            if (rpr?.FontSize?.Val?.Value is { } fs && double.TryParse(fs, out var fsv)) size = fsv / 2;
            // A Bold or Italic element without a value means on.
            if (rpr?.Bold != null) b = rpr.Bold.Val?.Value ?? true;
            if (rpr?.Italic != null) i = rpr.Italic.Val?.Value ?? true;
            if (rpr?.Color?.Val?.Value is { } c) color = c;
            if (rpr?.RunFonts?.Ascii?.Value is { } f2) font = f2;
            var ppr = s.StyleParagraphProperties;
            if (ppr?.SpacingBetweenLines?.After?.Value is { } sa && double.TryParse(sa, out var sav)) after = sav / 20;
            if (ppr?.SpacingBetweenLines?.Before?.Value is { } sb && double.TryParse(sb, out var sbv)) before = sbv / 20;
            // Only center and right are recognised; every other justification becomes left.
            if (ppr?.Justification?.Val?.Value is { } jc) align = jc == W.JustificationValues.Center ? 1 : jc == W.JustificationValues.Right ? 2 : 0;
        }
        // Überschriftenstile ohne Stildefinition
        string low = (id ?? "").ToLowerInvariant();
        // Applies only when the id has no style definition. Example: "heading2" → level 2 → 13 pt
        // bold; "title" → level 0 → 26 pt.
        if (chain.Count == 0 && (low.StartsWith("heading") || low.StartsWith("berschrift") || low == "title" || low == "titel"))
        {
            // Only the last character counts as level; levels 3 and up all get 12 pt.
            int lvl = char.IsDigit(low.LastOrDefault()) ? low.LastOrDefault() - '0' : 0;
            size = lvl == 0 ? 26 : lvl == 1 ? 16 : lvl == 2 ? 13 : 12;
            b = true; before = 12; after = 6;
        }
        return (size, b, i, color, after, before, align, font);
    }

    /// <summary>Einen Absatz zeichnen (mit Listenmarker und Bildern). Rückgabe: Höhe.</summary>
    private static double DocxPara(Layout L, MainDocumentPart main, Paragraph p, Dictionary<string, W.Style> styles,
                                   double defSize, string defFont, double x, double width, bool draw, bool paginate = true)
    {
        // Style values come first; direct paragraph properties then override justification and
        // spacing.
        var ppr = p.ParagraphProperties;
        var st = StyleOf(ppr?.ParagraphStyleId?.Val?.Value, styles, defSize, defFont);
        int align = st.align;
        if (ppr?.Justification?.Val?.Value is { } jc)
            align = jc == W.JustificationValues.Center ? 1 : jc == W.JustificationValues.Right ? 2 : 0;
        double after = st.spaceAfter, before = st.spaceBefore;
        if (ppr?.SpacingBetweenLines?.After?.Value is { } sa && double.TryParse(sa, out var sav)) after = sav / 20;
        if (ppr?.SpacingBetweenLines?.Before?.Value is { } sb && double.TryParse(sb, out var sbv)) before = sbv / 20;
        // Only the left indent is read, in twentieths of a point.
        double indent = ppr?.Indentation?.Left?.Value is { } li && double.TryParse(li, out var liv) ? liv / 20 : 0;

        var toks = new List<Tok>();

        // Listenmarker (einfach): Aufzählung/Nummerierung an Nummerierung oder Stilnamen erkennen
        string lowStyle = (ppr?.ParagraphStyleId?.Val?.Value ?? "").ToLowerInvariant();
        // Any numbering, or a style id starting with listbullet or aufz, gets a plain bullet,
        // never a number, and at least 18 pt indent.
        if (ppr?.NumberingProperties != null || lowStyle.StartsWith("listbullet") || lowStyle.StartsWith("aufz"))
        {
            toks.Add(new Tok("•", Font(st.font, st.size, false, false), XBrushes.Black, false));
            indent = Math.Max(indent, 18);
        }

        // Runs + Grafiken
        bool first = false;
        // Start of this paragraph; the returned height is measured from here.
        double y0 = L.Y;
        // Bilder einsammeln; sie stehen unter ihrem Text
        var images = new List<(byte[] data, double cx, double cy)>();

        // Descendants also finds runs inside hyperlinks and other wrappers. Each run resolves
        // size, bold, italic, font and colour, falling back to the paragraph style.
        foreach (var run in p.Descendants<W.Run>())
        {
            var rpr = run.RunProperties;
            double size = rpr?.FontSize?.Val?.Value is { } fs && double.TryParse(fs, out var fsv) ? fsv / 2 : st.size;
            bool bold = rpr?.Bold != null ? (rpr.Bold.Val?.Value ?? true) : st.bold;
            bool italic = rpr?.Italic != null ? (rpr.Italic.Val?.Value ?? true) : st.italic;
            var font = Font(rpr?.RunFonts?.Ascii?.Value ?? st.font, size, bold, italic);
            var brush = Brush(rpr?.Color?.Val?.Value ?? st.color);

            foreach (var child in run.ChildElements)
            {
                switch (child)
                {
                    case W.Text t:
                        // first carries whether the previous text ended in a space into the next
                        // text element, so words split across runs are only separated where the
                        // source had a space.
                        foreach (var tk in Split(t.Text, font, brush, first)) toks.Add(tk);
                        first = t.Text.EndsWith(' ');
                        break;
                    case TabChar:
                        first = true; // vereinfacht: Tabulator ≙ Abstand
                        break;
                    case W.Break br:
                        // A page break flushes the text gathered so far and starts a new page, but
                        // only when drawing. Any other break becomes a "\n" token, a forced line
                        // break in Flow.
                        if (br.Type?.Value == W.BreakValues.Page)
                        {
                            if (draw)
                            {
                                if (toks.Count > 0) { L.Flow(toks, x + indent, width - indent, align, true, ref y0); toks.Clear(); }
                                L.NewPage(); y0 = L.Y;
                            }
                        }
                        else toks.Add(new Tok("\n", font, brush, false));
                        break;
                    case W.Drawing dr:
                        // Only the first picture reference and extent in each drawing are used.
                        var blip = dr.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().FirstOrDefault();
                        var ext = dr.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent>().FirstOrDefault();
                        string? rid = blip?.Embed?.Value;
                        if (rid != null && main.GetPartById(rid) is ImagePart ip)
                        {
                            using var s = ip.GetStream();
                            using var ms = new MemoryStream();
                            s.CopyTo(ms);
                            // Extents are EMU; 12700 EMU make one point, so the 914400 fallback is
                            // 72 pt.
                            images.Add((ms.ToArray(), (ext?.Cx?.Value ?? 914400) / 12700.0, (ext?.Cy?.Value ?? 914400) / 12700.0));
                        }
                        break;
                }
            }
        }
        double y = L.Y;
        // Measuring mode, used by DocxTable for row heights: nothing is drawn and the layout is
        // untouched. Example: 0 before, two 11 pt lines (26.4), 6 after → 32.4.
        if (!draw)
        {
            // nur Höhe messen
            double mh = 0;
            if (toks.Count > 0) L.Flow(toks, x + indent, width - indent, align, false, ref mh);
            else if (images.Count == 0) mh = st.size * 1.2;
            return before + mh + after + images.Sum(im => Math.Min(im.cy, im.cy * width / im.cx));
        }

        y += before;
        if (toks.Count > 0) L.Flow(toks, x + indent, width - indent, align, true, ref y, 1.2, paginate);
        else if (images.Count == 0) y += st.size * 1.2;

        foreach (var (data, w0, h0) in images)
        {
            // Images are scaled down to the column, never up. Example: 600 × 300 pt in 455 pt →
            // factor 0.758, drawn 455 × 227.5.
            double f = Math.Min(1, width / w0);
            double w = w0 * f, h = h0 * f;
            // An image moves whole to a new page if it would cross the bottom margin; with
            // paginate false it never does.
            if (paginate && y + h > L.PH - L.MB && y > L.MT + 1) { L.NewPage(); y = L.Y; }
            try
            {
                // Each image is decoded with SkiaSharp and re-encoded as PNG for PdfSharp;
                // undecodable data gives null and is skipped, and an exception drops only that
                // image.
                using var bmp = SKBitmap.Decode(data);
                if (bmp != null)
                {
                    var png = bmp.Encode(SKEncodedImageFormat.Png, 100);
                    using var xi = XImage.FromStream(new MemoryStream(png.ToArray()));
                    // Only centred paragraphs centre their images; right alignment draws at x.
                    L.G.DrawImage(xi, align == 1 ? x + (width - w) / 2 : x, y, w, h);
                }
            }
            catch { /* Bild nicht darstellbar */ }
            y += h;
        }
        y += after;
        // With paginate false the caller owns the cursor and adds the returned height itself.
        if (paginate) L.Y = y;
        return y - y0;
    }

    /// <summary>
    /// Each row's cells are measured first; the row is as tall as its tallest cell plus 8 pt, moved
    /// whole to a new page if needed, then drawn with shading, a grey border and its paragraphs.
    /// </summary>
    private static void DocxTable(Layout L, MainDocumentPart main, W.Table t, Dictionary<string, W.Style> styles,
                                  double defSize, string defFont)
    {
        // Spaltenbreiten aus dem Tabellenraster
        var grid = t.GetFirstChild<TableGrid>();
        // Grid widths in twentieths of a point; unparsable ones become 0.
        var cols = grid?.Elements<GridColumn>()
            .Select(g => double.TryParse(g.Width?.Value, out var w) ? w / 20 : 0).ToList() ?? new List<double>();
        var rows = t.Elements<TableRow>().ToList();
        // The larger of grid size and widest row, counting gridSpan; a table with no columns is
        // skipped.
        int maxCols = Math.Max(cols.Count, rows.Count == 0 ? 0 : rows.Max(r => r.Elements<TableCell>().Sum(c => c.TableCellProperties?.GridSpan?.Val?.Value ?? 1)));
        if (maxCols == 0) return;
        // A mismatched or zero-width grid is replaced by equal columns. Example: 3 columns over
        // 455 pt → 151.67 each.
        if (cols.Count != maxCols || cols.Sum() <= 0) cols = Enumerable.Repeat(L.Width / maxCols, maxCols).ToList();
        // Wider tables shrink proportionally, narrower ones keep their width. Example: grid 600,
        // width 455 → scale 0.758.
        double scale = Math.Min(1, L.Width / cols.Sum());
        cols = cols.Select(g => g * scale).ToList();

        foreach (var row in rows)
        {
            var cells = row.Elements<TableCell>().ToList();
            // Zeilenhöhe zuerst messen
            double rowH = 0;
            var placed = new List<(TableCell c, double cx, double cw)>();
            double x = L.ML; int ci = 0;
            foreach (var cell in cells)
            {
                int span = cell.TableCellProperties?.GridSpan?.Val?.Value ?? 1;
                // A cell spanning n columns takes the next n widths; cells past the grid get 0.
                double cw = cols.Skip(ci).Take(span).Sum(); ci += span;
                placed.Add((cell, x, cw));
                x += cw;
                // Measured at the cell width minus 4 pt padding each side.
                double h = cell.Elements<Paragraph>().Sum(p => DocxPara(L, main, p, styles, defSize, defFont, 0, cw - 8, false));
                rowH = Math.Max(rowH, h + 8);
            }
            // Ensure may open a page, so the row top is read afterwards.
            L.Ensure(rowH);
            double y0 = L.Y;
            foreach (var (cell, cx, cw) in placed)
            {
                string? shade = cell.TableCellProperties?.Shading?.Fill?.Value;
                // The fill is painted first when it is a six-character colour; the border goes
                // over it.
                if (shade != null && shade.Length == 6 && shade != "auto")
                    L.G.DrawRectangle(new XSolidBrush(PdfTools.ParseColor(shade, 1)), cx, y0, cw, rowH);
                L.G.DrawRectangle(new XPen(XColors.Gray, 0.5), cx, y0, cw, rowH);
                // The layout cursor is reused per cell: 4 pt below the row top, advanced by each
                // paragraph; paginate false keeps text from breaking pages inside a cell.
                L.Y = y0 + 4;
                foreach (var p in cell.Elements<Paragraph>())
                    L.Y += DocxPara(L, main, p, styles, defSize, defFont, cx + 4, cw - 8, true, paginate: false);
            }
            // The cursor jumps to the row bottom regardless of how far any cell got.
            L.Y = y0 + rowH;
        }
        L.Y += 6;
    }

    // ---------- XLSX → PDF ----------

    private static string CellText(Cell c, SharedStringTablePart? sst, WorkbookPart wb)
    {
        // Inline strings are used only when there is no CellValue.
        string raw = c.CellValue?.Text ?? c.InlineString?.InnerText ?? "";
        // Shared strings store an index. Example: "3" → the fourth table entry.
        if (c.DataType?.Value == CellValues.SharedString && int.TryParse(raw, out int idx))
            return sst?.SharedStringTable?.ElementAt(idx).InnerText ?? "";
        // "1" becomes WAHR, any other value FALSCH.
        if (c.DataType?.Value == CellValues.Boolean) return raw == "1" ? "WAHR" : "FALSCH";
        // Untyped cells count as numbers, parsed invariantly because the stored form uses "." as
        // decimal point.
        if (c.DataType == null || c.DataType.Value == CellValues.Number)
        {
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
            {
                // einfache Zahlenformate: Datum & Prozent & ganzzahlig
                uint nf = 0;
                // StyleIndex picks a cell format whose NumberFormatId decides the display; an
                // index outside the list leaves 0.
                if (c.StyleIndex?.Value is { } xi)
                {
                    var xfs = wb.WorkbookStylesPart?.Stylesheet?.CellFormats;
                    if (xfs?.ElementAtOrDefault((int)xi) is CellFormat cf) nf = cf.NumberFormatId?.Value ?? 0;
                }
                // Ids 14 to 22 are read as date serial numbers; 18 and above also show the time.
                if (nf >= 14 && nf <= 22) return DateTime.FromOADate(d).ToString(nf >= 18 ? "dd.MM.yyyy HH:mm" : "dd.MM.yyyy");
                // Example: 0.125 with id 10 → "12,50 %".
                if (nf is 9 or 10) return (d * 100).ToString(nf == 9 ? "0" : "0.00", CultureInfo.GetCultureInfo("de-DE")) + " %";
                // Example: 1234.5 with id 4 → "1.234,50".
                if (nf is 3 or 4) return d.ToString(nf == 3 ? "#,##0" : "#,##0.00", CultureInfo.GetCultureInfo("de-DE"));
                // Whole numbers print without decimals, others round to six places with a decimal
                // comma. Example: 0.1234567 → "0,123457".
                if (Math.Abs(d - Math.Round(d)) < 1e-9) return d.ToString("0", CultureInfo.InvariantCulture);
                return Math.Round(d, 6).ToString(CultureInfo.GetCultureInfo("de-DE"));
            }
        }
        // Strings, errors and anything unparsable are returned as stored.
        return raw;
    }

    private static (int col, int row) Ref(string r)
    {
        // Letters are base-26 digits with A = 1, then both parts become zero-based. Example:
        // "AB12" → 28 → column 27, row 11. Missing digits make int.Parse throw.
        int col = 0, i = 0;
        while (i < r.Length && char.IsLetter(r[i])) { col = col * 26 + (char.ToUpperInvariant(r[i]) - 'A' + 1); i++; }
        return (col - 1, int.Parse(r[i..]) - 1);
    }

    /// <summary>
    /// Each worksheet is drawn as a boxed grid on its own pages: texts collected by position,
    /// column widths fitted to text, then every cell of the used range filled row by row.
    /// </summary>
    private static byte[] XlsxToPdf(string path)
    {
        using var doc = SpreadsheetDocument.Open(path, false);
        var wb = doc.WorkbookPart!;
        var sst = wb.SharedStringTablePart;
        var L = new Layout { ML = 36, MR = 36, MT = 40, MB = 40 };
        // font serves only to measure column widths; drawing builds a scaled font per cell. bold
        // is the sheet title.
        var font = Font(null, 9, false, false); var bold = Font(null, 11, true, false);

        foreach (var sheet in wb.Workbook.Sheets!.Elements<Sheet>())
        {
            // Sheets whose relationship is not a worksheet part are skipped.
            if (wb.GetPartById(sheet.Id!) is not WorksheetPart wsp) continue;
            var cells = new Dictionary<(int col, int row), string>();
            foreach (var c in wsp.Worksheet.Descendants<Cell>())
                if (c.CellReference?.Value is { } r) { var t = CellText(c, sst, wb); if (t.Length > 0) cells[Ref(r)] = t; }
            if (cells.Count == 0) continue;
            // The grid starts at A1, so leading empty rows and columns are drawn as empty cells.
            int cols = cells.Keys.Max(k => k.col) + 1, rows = cells.Keys.Max(k => k.row) + 1;
            // Spaltenbreiten an Text anpassen
            var g0 = XGraphics.CreateMeasureContext(new XSize(1000, 1000), XGraphicsUnit.Point, XPageDirection.Downwards);
            // Widest text plus 8 pt, 20 for an empty cell, clamped to 24–260 pt.
            var colW = Enumerable.Range(0, cols).Select(c2 => Math.Clamp(
                Enumerable.Range(0, rows).Select(r2 => cells.TryGetValue((c2, r2), out var s) ? g0.MeasureString(s, font).Width + 8 : 20).Max(),
                24, 260)).ToList();
            double tw = colW.Sum();
            // 523 is the portrait text width with 36 pt margins (595 − 72); wider sheets get 842 ×
            // 595 pages. Set before NewPage so only this sheet's pages change.
            L.PW = tw > 523 ? 842 : 595; L.PH = tw > 523 ? 595 : 842;
            // Too wide even in landscape shrinks everything together. Example: columns 1000 over
            // 770 pt → scale 0.77, rows 10.78 pt, text 6.93 pt.
            double scale = Math.Min(1, L.Width / tw);
            L.NewPage();
            L.G.DrawString(sheet.Name?.Value ?? "", bold, XBrushes.Black, L.ML, L.Y + 11);
            L.Y += 20;
            L.G.Save();
            double rh = 14;
            for (int r = 0; r < rows; r++)
            {
                // New page when the next row would cross the bottom margin; the title is not
                // repeated.
                if (L.Y + rh * scale > L.PH - L.MB) L.NewPage();
                double cx = L.ML;
                for (int c = 0; c < cols; c++)
                {
                    double w = colW[c] * scale;
                    L.G.DrawRectangle(new XPen(XColors.LightGray, 0.4), cx, L.Y, w, rh * scale);
                    if (cells.TryGetValue((c, r), out var t))
                    {
                        var f = Font(null, 9 * scale, false, false);
                        // Zahlen rechtsbündig
                        bool num = Export.Cell(t) is double;
                        double sw = L.G.MeasureString(t, f).Width;
                        L.G.DrawString(t, f, XBrushes.Black, num ? cx + w - 3 - sw : cx + 3, L.Y + rh * scale * 0.72);
                    }
                    cx += w;
                }
                L.Y += rh * scale;
            }
        }
        return L.Finish();
    }

    // ---------- Text ----------

    private static byte[] TextToPdf(string path)
    {
        // Each source line becomes its own wrapped 10 pt paragraph; tabs become four spaces before
        // splitting, and CSV uses the mono family.
        var L = new Layout();
        L.NewPage();
        var font = Font(path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ? "mono" : null, 10, false, false);
        foreach (var line in File.ReadAllLines(path))
        {
            double y = L.Y;
            // Flow works on a copy of the cursor and may open pages; the end position is written
            // back. An empty line has no tokens, so it still advances 11 × 1.2 = 13.2 pt.
            L.Flow(Split(line.Replace("\t", "    "), font, XBrushes.Black, false).ToList(), L.ML, L.Width, 0, true, ref y);
            L.Y = y;
        }
        return L.Finish();
    }
}
