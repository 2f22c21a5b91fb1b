/*
 * Runs one PDF or Office operation over every matching file in a folder and returns one result
 * record per processed file. Run takes the sorted file list from Inputs, reports progress and
 * passes each file to One. One reads or converts the file, gets an output path from Target and
 * dispatches on the operation. Any exception other than cancellation becomes a failed BatchResult,
 * so the remaining files still run. Report turns the options and the result list into a plain-text
 * log.
 */
using System.IO.Compression;

namespace Norsavio.Core;

/// <summary>
/// An empty Suffix falls back to DefaultSuffix. An empty Password makes encrypted PDFs get skipped.
/// RedactTerms is split on semicolons and newlines.
/// </summary>
public record BatchOptions(BatchOp Op, string InputDir, string OutputDir, bool Recursive = false,
                           string Suffix = "", string OcrLang = "deu+eng", int CompressPx = 1800,
                           int CompressQuality = 70, string WatermarkText = "ENTWURF",
                           string RedactTerms = "", bool RedactEmail = false, bool RedactIban = false,
                           bool RedactPhone = false, string ImageFormat = "png", string Password = "",
                           bool Overwrite = false);
/// <summary>
/// Output is null on failure and also on some successes, such as OCR finding nothing to do.
/// </summary>
public record BatchResult(string Input, string? Output, bool Ok, string Message);

/// <summary>Eine Stapelverarbeitung über alle Dateien eines Ordners. Pure Mechanik – die Oberfläche zeigt
/// Fortschritt und ein Ergebnisprotokoll. Jede Einzeldatei bleibt unabhängig; ein Fehler in einer Datei
/// bricht den Lauf nicht ab, sondern wird im Protokoll festgehalten.</summary>
public static class Batch
{
    /// <summary>Die Beschriftung der Vorgehensweise, wie sie im Protokoll erscheint.</summary>
    public static string Title(BatchOp op) => op switch
    {
        BatchOp.Ocr => "Texterkennung (OCR)",
        BatchOp.Compress => "Komprimieren",
        BatchOp.PdfA => "In PDF/A umwandeln",
        BatchOp.ToWord => "In Word umwandeln",
        BatchOp.ToImages => "In Bilder umwandeln",
        BatchOp.OfficeToPdf => "Office-Dateien in PDF umwandeln",
        BatchOp.Watermark => "Wasserzeichen",
        BatchOp.Redact => "Schwärzen (Begriffe/Muster)",
        _ => op.ToString()
    };

    /// <summary>Alle zu verarbeitenden Dateien eines Ordners, innerhalb des Zielordners ausgeklammert.</summary>
    public static List<string> Inputs(BatchOptions o)
    {
        // Run does not catch this, so a missing input folder aborts the whole run before any file
        // is touched.
        if (!Directory.Exists(o.InputDir)) throw new DirectoryNotFoundException("Ordner nicht gefunden: " + o.InputDir);
        // Extensions are compared lowercased and with their dot, so only entries in that form can
        // match.
        var exts = o.Op == BatchOp.OfficeToPdf ? Import.Extensions : new[] { ".pdf" };
        // The trailing separator stops a prefix match on sibling folders. For example, "C:\a\out\"
        // does not swallow "C:\a\out2\x.pdf".
        var outFull = Path.GetFullPath(o.OutputDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Files under the output folder are dropped, unless the output and input folders are the
        // same. The case-insensitive sort gives a stable processing and log order.
        return Directory.EnumerateFiles(o.InputDir, "*", o.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
            .Where(f => exts.Contains(Path.GetExtension(f).ToLowerInvariant()))
            // nicht bereits Erzeugtes erneut bearbeiten, wenn Ausgabe im Quellordner liegt
            .Where(f => !Path.GetFullPath(f).StartsWith(outFull, StringComparison.OrdinalIgnoreCase) || Path.GetFullPath(o.InputDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar == outFull)
            .Where(f => !Path.GetFileName(f).StartsWith("~$"))   // Office-Sperrdateien überspringen
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// With no default suffix, ToWord, ToImages and OfficeToPdf outputs differ from the source only
    /// by extension or by the per-page naming.
    /// </summary>
    private static string DefaultSuffix(BatchOp op) => op switch
    {
        BatchOp.Ocr => "_ocr",
        BatchOp.Compress => "_klein",
        BatchOp.PdfA => "_pdfa",
        BatchOp.Watermark => "_wasserzeichen",
        BatchOp.Redact => "_geschwaerzt",
        _ => "",
    };

    private static string Ext(BatchOp op) => op switch
    {
        BatchOp.ToWord => ".docx",
        BatchOp.ToImages => "",   // Ziel ist ein Ordner
        _ => ".pdf",
    };

    /// <summary>Ausgabedatei für eine Eingabedatei – relativer Ordnerpfad bleibt erhalten. Bestehende Dateien
    /// werden mit (2), (3) … fortgeschrieben, sofern nicht ausdrücklich zu überschreiben ist; sonst würde
    /// ein Lauf stillschweigend die vorherigen Ergebnisse tilgen, ohne daß der Anwender es bemerkt.
    /// Die Quelldatei selbst wird dabei nie überschrieben.</summary>
    private static string Target(BatchOptions o, string input)
    {
        // A top-level file yields ".", which maps to OutputDir itself. With InputDir "C:\in",
        // "C:\in\a\b.pdf" gives rel "a" and the folder "<OutputDir>\a".
        var rel = Path.GetRelativePath(o.InputDir, Path.GetDirectoryName(input)!);
        var dir = Path.Combine(o.OutputDir, rel == "." ? "" : rel);
        Directory.CreateDirectory(dir);
        var name = Path.GetFileNameWithoutExtension(input) + (o.Suffix.Length > 0 ? o.Suffix : DefaultSuffix(o.Op));
        // For images this is a base name handed to Export.ToImages, without any collision check.
        if (o.Op == BatchOp.ToImages) return Path.Combine(dir, name);   // Endung je Seite angehängt
        var target = Path.Combine(dir, name + Ext(o.Op));
        // Overwrite skips numbering only when the target is not the source file itself, which
        // happens with the same folder, an empty suffix and the same extension.
        if (o.Overwrite && !string.Equals(Path.GetFullPath(target), Path.GetFullPath(input), StringComparison.OrdinalIgnoreCase)) return target;
        // If "report.pdf" exists, this tries "report (2).pdf", then "report (3).pdf", and so on,
        // until the name is free and is not the input.
        for (int i = 2; File.Exists(target) || string.Equals(Path.GetFullPath(target), Path.GetFullPath(input), StringComparison.OrdinalIgnoreCase); i++)
            target = Path.Combine(dir, $"{name} ({i}){Ext(o.Op)}");
        return target;
    }

    /// <param name="progress">Fortschritt (erledigte Dateien, Gesamt, Dateiname)</param>
    public static List<BatchResult> Run(BatchOptions o, IProgress<(int Done, int Total, string Current)>? progress = null, CancellationToken ct = default)
    {
        // Inputs runs before the output folder exists; the path checks in Inputs do not need the
        // folder to exist.
        var files = Inputs(o);
        Directory.CreateDirectory(o.OutputDir);
        var results = new List<BatchResult>();
        for (int i = 0; i < files.Count; i++)
        {
            // Cancellation is checked between files, and the token is also passed into One for
            // OCR.
            ct.ThrowIfCancellationRequested();
            var f = files[i];
            // Done is the count finished before this file. The final report sends Total/Total with
            // an empty name.
            progress?.Report((i, files.Count, Path.GetFileName(f)));
            // Rethrowing cancellation ends the run by exception, so the results gathered so far
            // are not returned.
            try { results.Add(One(o, f, ct)); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { results.Add(new(f, null, false, ex.Message)); }
        }
        progress?.Report((files.Count, files.Count, ""));
        return results;
    }

    private static BatchResult One(BatchOptions o, string f, CancellationToken ct)
    {
        if (o.Op == BatchOp.OfficeToPdf)
        {
            // Office conversion bypasses the encryption check, and Target runs only after
            // conversion succeeds.
            var pdf = Import.ToPdf(f, OfficeEngine.Auto, out var route);
            var outFile = Target(o, f); File.WriteAllBytes(outFile, pdf);
            return new(f, outFile, true, "umgewandelt (" + route + ")");
        }

        var bytes = File.ReadAllBytes(f);
        // Without a password an encrypted file becomes a failed result, not an exception. With a
        // password, every operation works on the decrypted bytes.
        if (PdfOps.IsEncrypted(bytes)) { if (o.Password.Length == 0) return new(f, null, false, "kennwortgeschützt – übersprungen"); bytes = PdfOps.Decrypt(bytes, o.Password); }
        // Computing the target here creates the output subfolder even if the operation below then
        // throws.
        var target = Target(o, f);

        switch (o.Op)
        {
            case BatchOp.Ocr:
                if (!PdfTools.LocalOcrAvailable()) throw new InvalidOperationException(L.T("Texterkennung nicht verfügbar"));
                var res = PdfTools.Ocr(bytes, o.OcrLang, false, out int ocrPages, out int ocrWords, ct: ct);
                // Zero OCR pages counts as success, with no file written and a null Output.
                if (ocrPages == 0) return new(f, null, true, "hat schon Text – nichts zu tun");
                File.WriteAllBytes(target, res);
                return new(f, target, true, $"{ocrPages} Seite(n), {ocrWords} Wörter erkannt");

            case BatchOp.Compress:
                var small = PdfOps.Compress(bytes, o.CompressPx, o.CompressQuality);
                // If a 500 KB file compresses to 520 KB, the original bytes are written and the
                // message reads "500 KB → 500 KB".
                if (small.Length >= bytes.Length) small = bytes;    // nie größer als das Original
                File.WriteAllBytes(target, small);
                return new(f, target, true, Kb(bytes.Length) + " → " + Kb(small.Length));

            case BatchOp.PdfA:
                File.WriteAllBytes(target, PdfTools.ToPdfA(bytes, Path.GetFileNameWithoutExtension(f), out var convNotes));
                // Converter notes replace the default label whenever there are any.
                return new(f, target, true, convNotes.Count > 0 ? string.Join("; ", convNotes) : "PDF/A-2b");

            case BatchOp.ToWord:
                Export.ToDocx(bytes, target);
                return new(f, target, true, "Word-Datei erstellt");

            case BatchOp.ToImages:
                // The target is split back into a folder and a base name, and the first produced
                // image stands as Output.
                var files = Export.ToImages(bytes, Path.GetDirectoryName(target)!, Path.GetFileName(target), o.ImageFormat);
                return new(f, files.FirstOrDefault(), true, $"{files.Count} Bild(er)");

            case BatchOp.Watermark:
                File.WriteAllBytes(target, PdfTools.Watermark(bytes, o.WatermarkText));
                return new(f, target, true, "Wasserzeichen gesetzt");

            case BatchOp.Redact:
                // Rectangles from all searches are merged per page number.
                var all = new Dictionary<int, List<Rect>>();
                // New rectangles are appended to an existing page list rather than replacing it.
                void Add(Dictionary<int, List<Rect>> d) { foreach (var (p, l) in d) { if (!all.TryGetValue(p, out var ex)) all[p] = ex = new(); ex.AddRange(l); } }
                // For example, "Meyer; ;Konto\n" yields the two terms "Meyer" and "Konto", because
                // entries are trimmed and empty ones dropped.
                foreach (var t in o.RedactTerms.Split(new[] { ';', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) Add(PdfTools.FindAreas(bytes, t));
                if (o.RedactEmail) Add(PdfTools.FindPattern(bytes, @"[\w.+-]+@[\w-]+(\.[\w-]+)+"));
                if (o.RedactIban) Add(PdfTools.FindPattern(bytes, @"\b[A-Z]{2}\d{2}(?:\s?[A-Z0-9]{4}){3,7}(?:\s?[A-Z0-9]{1,4})?\b"));
                if (o.RedactPhone) Add(PdfTools.FindPattern(bytes, @"(?<!\w)(?:\+\d{1,3}[\s/-]?|0)\d{2,5}[\s/-]?\d{3,}(?:[\s-]?\d{2,})?"));
                var hits = all.Values.Sum(v => v.Count);
                // Without hits the input is copied unchanged, so every file still gets an output.
                if (hits == 0) { File.WriteAllBytes(target, bytes); return new(f, target, true, "keine Fundstellen – unverändert kopiert"); }
                File.WriteAllBytes(target, PdfTools.Redact(bytes, all, out int rasteredOb));
                // The raster count is appended only when at least one page was rasterized.
                return new(f, target, true, $"{hits} Stelle(n) geschwärzt" + (rasteredOb > 0 ? $", {rasteredOb} Seite(n) gerastert" : ""));

            default: throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Sizes below 1 MiB show whole KB, so 2048 bytes gives "2 KB". Larger sizes show MB with one
    /// decimal, so 1 572 864 bytes gives 1.5 MB, with the decimal mark taken from the current
    /// culture.
    /// </summary>
    private static string Kb(long n) => n < 1 << 20 ? $"{n / 1024.0:0} KB" : $"{n / 1_048_576.0:0.0} MB";

    /// <summary>
    /// The header lists the title, local time, both folders and the success count. Each result
    /// follows on its own line with a path relative to InputDir. "OK" is padded to the width of
    /// "FEHLER" so the messages line up.
    /// </summary>
    public static string Report(BatchOptions o, List<BatchResult> r) =>
        $"Norsavio-Stapelverarbeitung: {Title(o.Op)}\n{DateTime.Now:dd.MM.yyyy HH:mm}\nQuelle: {o.InputDir}\nZiel: {o.OutputDir}\n" +
        $"{r.Count(x => x.Ok)} von {r.Count} erfolgreich\n\n" +
        string.Join("\n", r.Select(x => $"{(x.Ok ? "OK    " : "FEHLER")} {Path.GetRelativePath(o.InputDir, x.Input)}: {x.Message}"));
}
