/*
 * Brings a set of PDF receipts under three size limits: per page, per file and for all files
 * together, keeping each document as its own file. Process measures each file with Analyze, whose
 * page sizes come from EstimatePageSizes. It then tries three steps in order: optional text
 * recognition for textless pages, image compression through the Stufen levels, and rasterizing
 * with RasterPages through the RasterStufen levels, re-measuring after each change. A second loop
 * recompresses the largest files that still have untried levels until the total fits. Alongside
 * sit text helpers for a duplicate key, a year and a descriptive file name, a step that turns
 * upside-down scans, and Save, which never overwrites existing files.
 */
using System.Linq;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace Norsavio.Core;

/// <summary>Belege für die Abgabe unter die Größengrenzen bringen: je Seite, je Datei und für alle Dateien zusammen.
/// Jedes Dokument bleibt eine eigene Datei; gerastert wird nur, wenn Komprimieren nicht reicht.</summary>
public static class EstBelege
{
    /// <summary>Grenze für alle Dateien zusammen.</summary>
    public const long GESAMT = 20 * 1000 * 1000;

    /// <summary>Grenze für eine einzelne Datei.</summary>
    public const long DATEI = 10 * 1000 * 1000;

    /// <summary>Grenze je Seite.</summary>
    public const long SEITE = 500 * 1000;

    /// <summary>Stufen für die Bildkompression: größte Kantenlänge in Pixeln, JPEG-Qualität, Anzeige.</summary>
    public static readonly (int Px, int Q, string Label)[] Stufen =
    [
        (2340, 70, "200 dpi"),
        (1750, 55, "150 dpi"),
        (1170, 40, "100 dpi"),
    ];

    /// <summary>Stufen für das Rastern: Auflösung und JPEG-Qualität.</summary>
    public static readonly (int Dpi, int Quality)[] RasterStufen =
        [(200, 75), (200, 60), (200, 45), (150, 75), (150, 60), (150, 45), (120, 75), (120, 60), (120, 45),
         (100, 75), (100, 60), (100, 45)];

    // ------------------------------------------------------------------ Messen

    /// <summary>Eingebettete Streambytes je Seite: Inhaltsstreams und Bilder bzw. Formulare aus den Ressourcen, jeder Stream einmal.</summary>
    public static long[] EstimatePageSizes(byte[] bytes, CancellationToken ct = default)
    {
        // The array has one slot per page, so a document without pages yields an empty array; the
        // document is only read, never saved.
        using var doc = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Import);
        var erg = new long[doc.PageCount];
        for (var i = 0; i < doc.PageCount; i++)
        {
            ct.ThrowIfCancellationRequested();
            long sum = 0;
            // The set compares by reference, so a stream object reached twice on one page, e.g. an
            // image used by two forms, adds its bytes once. The set is new for each page, so a
            // stream shared by several pages counts on every one of them.
            var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
            try
            {
                var seite = doc.Pages[i];
                // Contents is treated as an array; an element that is itself an array is flattened
                // one level, and anything else is resolved and counted as a stream.
                foreach (var item in ((PdfArray)seite.Contents).Elements)
                {
                    if (item is PdfArray arr)
                    {
                        foreach (var inner in arr.Elements) AddStream(Resolve(inner) as PdfDictionary, ref sum, seen);
                        continue;
                    }
                    AddStream(Resolve(item) as PdfDictionary, ref sum, seen);
                }
                // Images and forms from the page resources are added after the content streams,
                // recursing into the resources of nested forms.
                WalkResources(((PdfDictionary)seite).Elements.GetDictionary("/Resources"), 0, ref sum, seen);
            }
            catch { /* beschädigte Seite: mit dem bisher Gezählten weitermachen */ }
            // If the page throws anywhere above, its entry keeps whatever was summed before the
            // failure, possibly 0.
            erg[i] = sum;
        }
        return erg;
    }

    /// <summary>
    /// Follows one indirect reference to its object; direct items pass through unchanged.
    /// </summary>
    private static PdfItem? Resolve(PdfItem? item) => item is PdfReference r ? r.Value : item;

    private static PdfDictionary? ResolveDict(PdfItem? item) => Resolve(item) as PdfDictionary;

    /// <summary>
    /// Adds the length of the stream's Value bytes once per dictionary; a null dictionary, one
    /// already in the set, a missing or empty stream, or a stream that throws on reading adds
    /// nothing.
    /// </summary>
    private static void AddStream(PdfDictionary? dict, ref long sum, HashSet<PdfDictionary> seen)
    {
        if (dict is null || !seen.Add(dict)) return;
        try
        {
            var data = dict.Stream?.Value;
            if (data is { Length: > 0 }) sum += data.Length;
        }
        catch { /* unlesbarer Stream zählt nicht */ }
    }

    /// <summary>
    /// The depth cap of 16 is what ends the recursion for forms that refer to themselves, since the
    /// seen set only stops double counting in AddStream, not the descent into nested resources.
    /// </summary>
    private static void WalkResources(PdfDictionary? resources, int depth, ref long sum, HashSet<PdfDictionary> seen)
    {
        if (resources is null || depth > 16) return;
        var xobjects = resources.Elements.GetDictionary("/XObject");
        if (xobjects is null) return;
        foreach (var key in xobjects.Elements.Keys.ToList())
        {
            var x = ResolveDict(xobjects.Elements[key]);
            if (x is null) continue;
            AddStream(x, ref sum, seen);
            // A failure inside one nested form skips only that form's resources; its own stream
            // was already counted.
            try { WalkResources(x.Elements.GetDictionary("/Resources"), depth + 1, ref sum, seen); }
            catch { /* verschachtelte Ressourcen unlesbar: überspringen */ }
        }
    }

    /// <summary>Seitenzahl, Größe, Seitengrößen und die Seiten, die zu groß sind oder keinen Text tragen.</summary>
    public static Analysis Analyze(byte[] bytes, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var sizes = EstimatePageSizes(bytes, ct);
        // Max throws on an empty sequence, hence the explicit 0 for a document without pages.
        var max = sizes.Length == 0 ? 0 : sizes.Max();
        // Indices are zero-based; e.g. sizes {120 000, 640 000, 90 000} give MaxPage 640 000 and
        // PagesTooLarge {1}.
        var tooLarge = sizes.Select((s, i) => (s, i)).Where(x => x.s > SEITE).Select(x => x.i).ToArray();
        var withoutText = new List<int>();
        if (sizes.Length != 0)
        {
            using var engine = new PdfEngine(bytes);
            for (var i = 0; i < engine.PageCount; i++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // A page counts as textless when none of the characters returned by Chars is
                    // non-whitespace; a page that throws is listed as textless too, which makes it
                    // a candidate for text recognition in Process.
                    if (!engine.Chars(i).Any(c => !char.IsWhiteSpace(c.C))) withoutText.Add(i);
                }
                catch { withoutText.Add(i); }
            }
        }
        // Size is the whole file length, not the sum of page estimates, which leave out objects
        // without streams and count shared streams once per page.
        return new Analysis(sizes.Length, bytes.Length, sizes, max, tooLarge, withoutText.ToArray());
    }

    /// <summary>Geschätzte Größe nach der Bearbeitung: unverändert, wenn Datei und Seiten schon passen, sonst höchstens die Grenzen.</summary>
    public static long Estimate(long current, int pages, long maxPage) => current <= DATEI && maxPage <= SEITE
        ? current
        : Math.Min(current, Math.Min(DATEI, Math.Max(0, pages) * SEITE));

    /// <summary>
    /// Worked example: 12 000 000 bytes, 3 pages and a largest page of 600 000 do not fit, so the
    /// estimate is min(12 000 000, min(10 000 000, 3 × 500 000)) = 1 500 000; a file that already
    /// fits is returned unchanged.
    /// </summary>
    public static long Estimate(byte[] bytes, Analysis a) => Estimate(bytes.Length, a.Pages, a.MaxPage);

    /// <summary>Größe in MB, glatte Werte ohne Nachkommastellen, unter 1 MB mit zwei, sonst mit einer.</summary>
    public static string FormatSize(long bytes)
    {
        // Uses the invariant culture when L.En is set, otherwise German formatting with a decimal
        // comma.
        var c = L.En ? System.Globalization.CultureInfo.InvariantCulture : System.Globalization.CultureInfo.GetCultureInfo("de-DE");
        var mb = bytes / 1e6;
        // Megabytes are decimal (10^6 bytes), matching the limits; in the invariant culture 2 000
        // 000 gives "2 MB", 450 000 gives "0.45 MB" and 2 340 000 gives "2.3 MB".
        var fmt = bytes % 1_000_000 == 0 ? "0" : mb < 1 ? "0.00" : "0.0";
        return mb.ToString(fmt, c) + " MB";
    }

    // ------------------------------------------------------------------ Dokument

    /// <summary>Eine Eingabedatei.</summary>
    public sealed record Document(string Name, byte[] Bytes);

    /// <summary>Messergebnis einer Datei.</summary>
    public sealed record Analysis(int Pages, long Size, long[] PageSizes, long MaxPage, int[] PagesTooLarge, int[] PagesWithoutText)
    {
        /// <summary>Datei über der Grenze für eine einzelne Datei.</summary>
        public bool FileTooLarge => Size > DATEI;

        /// <summary>Keine Seite über der Seitengrenze.</summary>
        public bool PagesOk => PagesTooLarge.Length == 0;

        /// <summary>Datei und alle Seiten innerhalb der Grenzen.</summary>
        public bool SizeOk => !FileTooLarge && PagesOk;
    }

    /// <summary>Ergebnis je Eingabedatei mit der Analyse vor und nach der Bearbeitung.</summary>
    public sealed record Result(string Name, byte[] OriginalBytes, byte[] Bytes, Analysis Before, Analysis After,
        bool Changed, bool Ok, int Stage, bool Rasterized, string Action, IReadOnlyList<string> Notes)
    {
        /// <summary>
        /// Size of the processed bytes; the total-limit loop in Process sums and sorts by it.
        /// </summary>
        public long Size => Bytes.Length;
    }

    /// <summary>Fortschritt je Datei.</summary>
    public sealed record Progress(int FileIndex, int FileCount, string Message);

    /// <summary>Bearbeitet jede Datei für sich (Texterkennung, Komprimieren, Rastern) und drückt danach, falls nötig,
    /// die größten Dateien weiter, bis alle zusammen unter der Gesamtgrenze liegen.</summary>
    public static List<Result> Process(IReadOnlyList<Document> documents, bool ocr,
                                       CancellationToken ct = default, IProgress<Progress>? progress = null)
    {
        // One result is added per document in input order, so an index into results matches an
        // index into documents.
        var results = new List<Result>();
        for (var fi = 0; fi < documents.Count; fi++)
        {
            ct.ThrowIfCancellationRequested();
            var doc = documents[fi];
            progress?.Report(new(fi, documents.Count, L.T("Analysiere {0} …").Replace("{0}", doc.Name)));

            // Before stays the measurement of the input; current is replaced after each step that
            // changes the bytes, and later steps decide from it.
            var before = Analyze(doc.Bytes, ct);
            var bytes = doc.Bytes;
            var current = before;
            var notes = new List<string>();
            List<string> warnings = [];
            var changed = false;
            var rasterized = false;
            // Stage -1 means no compression level was used; Stufen.Length marks a file whose
            // levels are exhausted or that was rasterized, so the total-limit loop passes it over.
            var stage = -1;

            // --- 1) Seiten ohne Textebene: Texterkennung ergänzen.
            if (ocr && current.PagesWithoutText.Length != 0)
            {
                // Without local text recognition the textless pages are only reported in the
                // warnings, and the file still goes on to the size steps.
                if (!PdfTools.LocalOcrAvailable())
                    warnings.Add(L.T("Texterkennung nicht verfügbar – Seiten ohne Textebene bleiben unverändert."));
                else
                {
                    try
                    {
                        progress?.Report(new(fi, documents.Count, L.T("Texterkennung läuft …")));
                        var ocrBytes = PdfTools.Ocr(bytes, "deu", false, out var pagesDone, out var words,
                            new System.Progress<(int, int)>(x => progress?.Report(new(fi, documents.Count,
                                string.Format(L.T("Texterkennung: Seite {0} von {1} …"), Math.Min(x.Item1 + 1, x.Item2), x.Item2)))),
                            ct, 300);
                        // The recognized output is taken only when at least one page was processed
                        // and words were found; otherwise the bytes stay as they were and no note
                        // is added.
                        if (pagesDone > 0 && words > 0)
                        {
                            bytes = ocrBytes;
                            changed = true;
                            notes.Add(L.T("OCR-Textebene ergänzt"));
                            current = Analyze(bytes, ct);
                        }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { warnings.Add(string.Format(L.T("OCR fehlgeschlagen: {0}"), ex.Message)); }
                }
            }

            // --- 2) Bilder stufenweise verkleinern, bis Datei und Seiten passen.
            if (current.FileTooLarge || current.PagesTooLarge.Length != 0)
            {
                // Every level compresses this same source, the bytes after text recognition, not
                // the previous level's output, so levels are alternatives and do not stack.
                var source = bytes;
                byte[]? best = null;
                Analysis? bestAnalysis = null;
                var bestStage = -1;
                for (var st = 0; st < Stufen.Length; st++)
                {
                    ct.ThrowIfCancellationRequested();
                    var (px, q, label) = Stufen[st];
                    progress?.Report(new(fi, documents.Count, string.Format(L.T("Komprimiere {0} (Stufe {1}: {2}) …"), doc.Name, st + 1, label)));
                    // A failing level is recorded as a warning and stops further levels; the best
                    // candidate from earlier levels remains.
                    try
                    {
                        var cand = PdfOps.Compress(source, px, q);
                        var candAnalysis = Analyze(cand, ct);
                        // The smallest candidate so far is kept as a fallback; the first candidate
                        // within all limits replaces it and ends the search even if it is not the
                        // smallest.
                        if (best is null || cand.Length < best.Length) { best = cand; bestAnalysis = candAnalysis; bestStage = st; }
                        if (candAnalysis.SizeOk) { best = cand; bestAnalysis = candAnalysis; bestStage = st; break; }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { warnings.Add(string.Format(L.T("Komprimierung fehlgeschlagen: {0}"), ex.Message)); break; }
                }
                // The best candidate is adopted when it is smaller than the current bytes, or
                // whenever the file still breaks a limit, whatever its size.
                if (best is not null && bestAnalysis is not null && (best.Length < bytes.Length || !current.SizeOk))
                {
                    bytes = best;
                    current = bestAnalysis;
                    changed = true;
                    stage = bestStage;
                    notes.Add(string.Format(L.T("Bilder auf {0}"), Stufen[Math.Max(0, bestStage)].Label));
                }
            }

            // --- 3) Reicht das nicht, die betroffenen Seiten (oder alle) rastern.
            if (!current.SizeOk)
            {
                // Only the oversized pages are rasterized; when the file is too large but no
                // single page is, every page is rasterized.
                var pages = current.PagesTooLarge.Length != 0 ? current.PagesTooLarge : Enumerable.Range(0, current.Pages).ToArray();
                byte[]? best = null;
                Analysis? bestAnalysis = null;
                foreach (var (dpi, quality) in RasterStufen)
                {
                    ct.ThrowIfCancellationRequested();
                    progress?.Report(new(fi, documents.Count, string.Format(L.T("Rastere {0} ({1} dpi) …"), doc.Name, dpi)));
                    try
                    {
                        // Each level rasterizes the bytes from before this step, so the levels are
                        // alternatives, with the same keep-smallest and stop-at-first-fit choice
                        // as compression.
                        var raster = RasterPages(bytes, pages, dpi, quality, ct);
                        var rasterAnalysis = Analyze(raster, ct);
                        if (best is null || raster.Length < best.Length) { best = raster; bestAnalysis = rasterAnalysis; }
                        if (rasterAnalysis.SizeOk) { best = raster; bestAnalysis = rasterAnalysis; break; }
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { warnings.Add(string.Format(L.T("Rastern fehlgeschlagen: {0}"), ex.Message)); break; }
                }
                if (best is not null && bestAnalysis is not null && (best.Length < bytes.Length || !current.SizeOk))
                {
                    bytes = best;
                    current = bestAnalysis;
                    changed = true;
                    rasterized = true;
                    // Setting Stage to Stufen.Length keeps the total-limit loop from compressing a
                    // rasterized file further.
                    stage = Stufen.Length;
                    notes.Add(L.T("gerastert"));
                }
            }

            // Measured once more so that After and Ok always describe the bytes stored in the
            // result.
            current = Analyze(bytes, ct);
            results.Add(new(doc.Name, doc.Bytes, bytes, before, current, changed, current.SizeOk, stage, rasterized,
                notes.Count > 0 ? string.Join(" + ", notes) : L.T("unverändert"), warnings));
        }

        // --- Gesamtgrenze: die größte noch nicht ausgereizte Datei eine Stufe weiter komprimieren
        for (var pass = 0; results.Sum(r => r.Size) > GESAMT && pass++ < 100; )
        {
            // The loop runs while the total exceeds GESAMT, for at most 100 passes, and each pass
            // works on one file.
            ct.ThrowIfCancellationRequested();
            // Candidates are files that were not rasterized and still have a level left, taken
            // largest first. When none is left, the total limit stays exceeded and the loop stops.
            var worst = results.Select((r, i) => (r, i))
                               .Where(x => x.r.Stage < Stufen.Length && !x.r.Rasterized)
                               .OrderByDescending(x => x.r.Size)
                               .FirstOrDefault();
            // FirstOrDefault on a tuple yields default, whose r is null, when no file qualifies.
            if (worst.r is null) break;

            var res = worst.r;
            var idx = worst.i;
            progress?.Report(new(idx, results.Count, string.Format(L.T("Gesamtgrenze: {0} wird weiter komprimiert …"), res.Name)));
            byte[]? bytesAfter = null;
            Analysis? analyzeAfter = null;
            var stage = res.Stage;
            // Starts at the level after the one used, so a never-compressed file (Stage -1) starts
            // at level 0; here the already processed bytes are compressed, so this step does build
            // on the earlier result.
            for (var st = Math.Max(0, res.Stage + 1); st < Stufen.Length; st++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    var (px, q, _) = Stufen[st];
                    var cand = PdfOps.Compress(res.Bytes, px, q);
                    var candAnalysis = Analyze(cand, ct);
                    if (bytesAfter is null || cand.Length < bytesAfter.Length) { bytesAfter = cand; analyzeAfter = candAnalysis; stage = st; }
                    if (candAnalysis.SizeOk) { bytesAfter = cand; analyzeAfter = candAnalysis; stage = st; break; }
                }
                catch (OperationCanceledException) { throw; }
                catch { break; }
            }
            // If no level gave a smaller file, the entry keeps its bytes and is marked exhausted,
            // so the next pass picks the next largest file.
            if (bytesAfter is null || analyzeAfter is null || bytesAfter.Length >= res.Size) { results[idx] = res with { Stage = Stufen.Length }; continue; }
            // The new level is appended to the earlier actions with " + ", or replaces the text
            // that stands for an unchanged file.
            var action = res.Action == L.T("unverändert") ? string.Format(L.T("Bilder auf {0}"), Stufen[stage].Label) : res.Action + " + " + string.Format(L.T("Bilder auf {0}"), Stufen[stage].Label);
            // The record is replaced by a copy; Before, Notes and Rasterized are kept.
            results[idx] = res with { Bytes = bytesAfter, After = analyzeAfter, Changed = true, Ok = analyzeAfter.SizeOk, Stage = stage, Action = action };
        }
        return results;
    }

    /// <summary>Dublettenkriterium: Rechnungsnummer, Belegdatum und Betrag. Ohne Rechnungsnummer keine Aussage.</summary>
    public static string? DuplikatSchluessel(string? text)
    {
        // The number comes from group 1 of Nr1, or of Nr2 when Nr1 finds nothing; a number shorter
        // than 2 characters gives no key.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var m1 = InvoiceSplitResult.Nr1.Match(text);
        string nr;
        if (!m1.Success)
        {
            var m2 = InvoiceSplitResult.Nr2.Match(text);
            nr = m2.Success ? m2.Groups[1].Value : "";
        }
        else nr = m1.Groups[1].Value;
        if (nr.Length < 2) return null;
        var betrag = InvoiceSplitResult.AmountRx.Match(text);
        // Date and amount may be empty segments; e.g. number "re-17", a date group "5.3.24" and no
        // amount give "RE-17|2024-03-05|", and upper-casing lets numbers match regardless of case.
        return $"{nr}|{DatumIso(text)}|{(betrag.Success ? betrag.Value : "")}".ToUpperInvariant();
    }

    /// <summary>Jahr des Belegdatums aus dem Text, zweistellige Jahre als 20xx.</summary>
    public static string? JahrAusText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Date1 is tried before Date2; the first match whose last dot-separated part is a year
        // from 1990 to 2100 wins, and a match with another year falls through to the next pattern.
        foreach (var rx in new Regex[] { InvoiceSplitResult.Date1, InvoiceSplitResult.Date2 })
        {
            var dm = rx.Match(text);
            if (!dm.Success || dm.Groups.Count <= 1) continue;
            // Spaces are removed before splitting, so "12. 03. 24" gives the last part "24", which
            // becomes "2024".
            var p = dm.Groups[1].Value.Replace(" ", "").Split('.');
            var jahr = p.Length != 0 ? p[^1] : "";
            if (jahr.Length == 2) jahr = "20" + jahr;
            if (jahr.Length == 4 && int.TryParse(jahr, out var j) && j >= 1990 && j <= 2100) return jahr;
        }
        return null;
    }

    /// <summary>Das Jahr (20xx) aus einem Dateinamen.</summary>
    public static string? JahrAusName(string? name)
    {
        // Takes the first "20" plus two digits anywhere in the name, e.g. "Beleg_2023-05.pdf"
        // gives "2023"; it can also match inside a longer run of digits.
        var m = Regex.Match(name ?? "", "(20\\d{2})");
        return m.Success ? m.Value : null;
    }

    /// <summary>Sprechender Dateiname aus dem Text: Datum, Firma, Rechnungsnummer, Betrag. Zu kurze Ergebnisse gelten nicht.</summary>
    public static string? SprechenderName(string? text, string? original)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var a = DatumIso(text);
        var firma = InvoiceSplitResult.CompanyRx.Match(text);
        // The company part is the text before the company match on the same line, not the match
        // itself.
        var b = firma.Success ? TextVorFirma(text, firma.Index) : "";
        var rechn = InvoiceSplitResult.Nr1.Match(text);
        string c;
        if (!rechn.Success)
        {
            var rechn2 = InvoiceSplitResult.Nr2.Match(text);
            c = rechn2.Success ? rechn2.Groups[1].Value : "";
        }
        else c = rechn.Groups[1].Value;
        var betrag = InvoiceSplitResult.AmountRx.Match(text);
        var d = betrag.Success ? betrag.Value : "";
        // Empty parts are dropped and the number gets the prefix "Nr ", so a text with only a date
        // and number 4711 gives "2024-03-05 Nr 4711".
        var teile = new[] { a, b, c.Length > 0 ? "Nr " + c : "", d }.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
        var name = string.Join(" ", teile);
        // Characters invalid in file names on the current platform, plus the listed reserved
        // characters, are each replaced by an underscore.
        foreach (var ch in Path.GetInvalidFileNameChars().Concat(['/', '\\', ':', '*', '?', '"', '<', '>', '|'])) name = name.Replace(ch, '_');
        name = name.Trim().TrimEnd('.');
        // Trailing dots are removed and the name is cut to 120 characters; results under 8
        // characters give null.
        if (name.Length > 120) name = name[..120].Trim();
        return name.Length >= 8 ? name : null;
    }

    /// <summary>Belegdatum als JJJJ-MM-TT, leer wenn es nicht im Text steht.</summary>
    private static string DatumIso(string text)
    {
        // Same patterns and order as JahrAusText, but the group must hold day, month and year;
        // e.g. "5.3.24" gives "2024-03-05".
        foreach (var rx in new Regex[] { InvoiceSplitResult.Date1, InvoiceSplitResult.Date2 })
        {
            var dm = rx.Match(text);
            if (!dm.Success || dm.Groups.Count < 2) continue;
            var p = dm.Groups[1].Value.Replace(" ", "").Split('.');
            if (p.Length < 3) continue;
            // Two-digit years become 20xx; month and day are zero-padded but not range-checked.
            var j = p[2].Length == 2 ? "20" + p[2] : p[2];
            if (!int.TryParse(j, out var jj) || jj < 1990 || jj > 2100) continue;
            return $"{j}-{p[1].PadLeft(2, '0')}-{p[0].PadLeft(2, '0')}";
        }
        return "";
    }

    /// <summary>Text vor der Firmenangabe in derselben Zeile, höchstens 60 Zeichen zurück und auf 42 Zeichen gekürzt.</summary>
    private static string TextVorFirma(string text, int pos)
    {
        // Looks back at most 60 characters, or only to just after the previous line break when
        // that is closer; e.g. pos 100 with a line break at 70 gives text[71..100].
        var start = Math.Max(0, pos - 60);
        // The backward search starts at pos - 1, and Math.Max keeps the start index valid at pos
        // 0.
        var zeilenende = text.LastIndexOf('\n', Math.Max(0, pos - 1));
        if (zeilenende >= 0 && zeilenende > start) start = zeilenende + 1;
        var kopf = text[start..pos].Trim();
        // Longer heads keep their last 42 characters, the part nearest the company.
        return kopf.Length <= 42 ? kopf : kopf[^42..].Trim();
    }

    // ------------------------------------------------------------------ Auf dem Kopf stehende Seiten

    /// <summary>Seiten ohne Textebene, auf denen die Texterkennung kaum etwas liest, um 180° drehen, wenn gedreht deutlich mehr Wörter erkannt werden.</summary>
    public static (byte[] Bytes, List<int> Gedreht) GeradeDrehen(byte[] bytes, bool ocrErlaubt, IProgress<(int Done, int Total)>? progress = null, CancellationToken ct = default)
    {
        var gedreht = new List<int>();
        // Ohne lokale Texterkennung keine Prüfung möglich: Datei unverändert.
        if (!ocrErlaubt || !PdfTools.LocalOcrAvailable()) return (bytes, gedreht);
        int n;
        // A file whose page count cannot be read is returned unchanged.
        try { n = PdfOps.PageCount(bytes); } catch { return (bytes, gedreht); }
        if (n == 0) return (bytes, gedreht);
        // Turns accumulate in akt, so later pages are checked against the already turned document;
        // rotation leaves the page count and order unchanged.
        var akt = bytes;
        for (var s = 0; s < n; s++)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report((s, n));
            bool hatText;
            // Pages with more than 40 characters of extracted text are skipped, and so is a page
            // whose text cannot be read.
            try { using var doc = new PdfEngine(akt); hatText = doc.PageText(s).Trim().Length > 40; } catch { continue; }
            if (hatText) continue;   // Seite hat schon eine Textebene
            // Worked example: 1 word upright and 9 words turned exceeds 1 + 3, so the turn is
            // kept; 1 and 4 would not be.
            var normal = Woerter(akt, s, ct);
            if (normal > 3) continue;   // Seite ist lesbar
            var gedr = PdfOps.Rotate(akt, [s], 180);
            if (Woerter(gedr, s, ct) > normal + 3) { akt = gedr; gedreht.Add(s); }   // nur drehen, wenn die Drehung deutlich mehr Wörter bringt
        }
        // The final report signals completion with Done equal to Total.
        progress?.Report((n, n));
        return (akt, gedreht);
    }

    /// <summary>Anzahl der Wörter, die die Texterkennung auf einer Seite liest; 0 bei Fehlern.</summary>
    private static int Woerter(byte[] bytes, int seite, CancellationToken ct)
    {
        // Any failure counts as 0 words, so a failed check never causes a turn.
        try
        {
            // Nur die betroffene Seite erkennen.
            PdfTools.Ocr(PdfOps.ExtractPages(bytes, [seite]), "deu", true, out _, out var words, null, ct, 200);
            return words;
        }
        catch { return 0; }
    }

    /// <summary>Rendert die gegebenen Seiten ohne Seitendrehung und ersetzt ihren Inhalt durch ein JPEG; die ursprüngliche Drehung bleibt erhalten.</summary>
    public static byte[] RasterPages(byte[] bytes, IReadOnlyList<int> pages, int dpi, int quality, CancellationToken ct = default)
    {
        // Pages are rendered with the engine first and written with PdfSharp afterwards, both from
        // the same input bytes.
        using var doc = new PdfEngine(bytes);
        var n = doc.PageCount;
        // Indices outside the document are dropped and duplicates removed, so each page is
        // rendered at most once, in ascending order.
        var pick = pages.Where(p => p >= 0 && p < n).Distinct().OrderBy(p => p).ToList();
        var images = new List<(int Page, byte[] Jpeg)>();
        foreach (var i in pick)
        {
            ct.ThrowIfCancellationRequested();
            // Rotation is cleared on the engine's copy so the image matches the unrotated MediaBox
            // it is drawn into.
            doc.SetRotation(i, 0);
            var (wpt, hpt) = doc.PageSize(i);
            // Pixel size is derived from points at 72 per inch, at least 1; e.g. an A4 page of 595
            // × 842 pt at 150 dpi gives 1239 × 1754 pixels.
            var w = (int)Math.Max(1, wpt * dpi / 72.0); var h = (int)Math.Max(1, hpt * dpi / 72.0);
            var png = doc.RenderEx(i, w, h, annots: true, printFlag: true);
            images.Add((i, PdfTools.EncodeJpeg(png, w, h, quality)));
        }

        // Opened again from the original bytes, so the rotation change made on the engine does not
        // reach this document.
        using var f = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Modify);
        foreach (var (page, jpeg) in images)
        {
            ct.ThrowIfCancellationRequested();
            var p = f.Pages[page];
            var rot = p.Rotate;
            // Rotate is 0 while drawing so the image is placed in unrotated page space; the
            // original value is restored afterwards so viewers still turn the page as before.
            p.Rotate = 0;
            ((PdfArray)p.Contents).Elements.Clear();
            ((PdfDictionary)p).Elements.Remove("/Resources");
            ((PdfDictionary)p).Elements.Remove("/Group");
            // Old content streams, resources and the transparency group were removed, so the page
            // holds only the JPEG, drawn at 0,0 with the MediaBox width and height.
            var mb = p.MediaBox;
            using (var gfx = XGraphics.FromPdfPage(p, XGraphicsPdfPageOptions.Replace))
            using (var img = XImage.FromStream(new MemoryStream(jpeg)))
            {
                gfx.DrawImage(img, 0, 0, mb.Width, mb.Height);
            }
            p.Rotate = rot;
        }
        // Content streams are compressed with the strongest Flate setting when saving.
        f.Options.CompressContentStreams = true;
        f.Options.FlateEncodeMode = PdfFlateEncodeMode.BestCompression;
        using var ms = new MemoryStream(); f.Save(ms, false);
        return ms.ToArray();
    }

    /// <summary>Ausgabename: Original, bei Änderung mit Zusatz „-komprimiert“.</summary>
    public static string OutputName(string original, bool changed)
    {
        // E.g. a changed "Rechnung.pdf" gives "Rechnung-komprimiert.pdf"; a name without extension
        // gets ".pdf", and an empty stem becomes "Beleg".
        var stem = Path.GetFileNameWithoutExtension(original);
        if (string.IsNullOrWhiteSpace(stem)) stem = "Beleg";
        var ext = Path.GetExtension(original);
        if (string.IsNullOrWhiteSpace(ext)) ext = ".pdf";
        return stem + (changed ? "-komprimiert" : "") + ext;
    }

    /// <summary>Speichert alle Dateien, ohne vorhandene zu überschreiben.</summary>
    public static List<string> Save(IReadOnlyList<Result> results, string folder)
    {
        Directory.CreateDirectory(folder);
        // The set is case-insensitive and shared by all results, so two results with the same
        // output name get distinct files within one call.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var outs = new List<string>();
        foreach (var r in results)
        {
            var name = OutputName(r.Name, r.Changed);
            name = Unique(name, used, folder);
            var path = Path.Combine(folder, name);
            File.WriteAllBytes(path, r.Bytes);
            outs.Add(path);
        }
        return outs;
    }

    /// <summary>
    /// Tries the name, then "stem (2)ext", "stem (3)ext" and so on, taking a candidate only if it
    /// was not used in this call and no file of that name is in the folder. Names skipped because a
    /// file exists also stay in the set; e.g. an existing "a.pdf" gives "a (2).pdf".
    /// </summary>
    public static string Unique(string name, HashSet<string> used, string folder)
    {
        var stem = Path.GetFileNameWithoutExtension(name); var ext = Path.GetExtension(name);
        var cand = name; var k = 2;
        while (!used.Add(cand) || File.Exists(Path.Combine(folder, cand))) cand = stem + " (" + k++ + ")" + ext;
        return cand;
    }
}
