/*
 * Prints on Linux by calling the CUPS command-line tools as child processes, with
 * PrintingLinuxBackend as the IPrintBackend adapter around the static helpers. Tool resolves each
 * executable, Run executes it and collects its output, and the query methods parse that text. For
 * printing, the backend turns the requested page indices into a CUPS page-range string and hands
 * the whole PDF to lpr together with copies, duplex and fit-to-page options; the page count it
 * returns is computed locally from that range, not reported by CUPS.
 */
using System.Diagnostics;
using System.Runtime.Versioning;

namespace Norsavio;

/// <summary>Druck unter Linux über CUPS (lpr, lpstat, lpoptions).</summary>
[SupportedOSPlatform("linux")]
public static class PrintingLinux
{
    /// <summary>Sucht CUPS-Werkzeuge in den üblichen Verzeichnissen; sonst gilt der Name über PATH.</summary>
    private static string Tool(string name)
    {
        foreach (var dir in new[] { "/usr/bin", "/usr/sbin", "/bin" })
        {
            var candidate = Path.Combine(dir, name);
            if (File.Exists(candidate)) return candidate;
        }
        return name;
    }

    /// <summary>
    /// Arguments go through ArgumentList, so spaces in printer or document names need no quoting. A
    /// nonzero exit only throws for lpr; for the query tools, stdout is returned as is, and the
    /// callers treat failures as empty results.
    /// </summary>
    private static string Run(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        string stdout = p.StandardOutput.ReadToEnd();
        string stderr = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0 && exe.EndsWith("lpr"))
            throw new InvalidOperationException("Druckauftrag fehlgeschlagen: " + stderr.Trim());
        return stdout;
    }

    public static List<string> Printers()
    {
        try
        {
            // Each non-empty trimmed output line is taken as one printer name; any failure, such
            // as a missing tool, yields an empty list.
            return Run(Tool("lpstat"), "-e").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }
        catch
        {
            return [];
        }
    }

    public static string? DefaultPrinter()
    {
        try
        {
            var s = Run(Tool("lpstat"), "-d");
            int i = s.IndexOf(':');
            // Takes the text after the first colon, so output like "destination: Office" yields
            // "Office"; output without a colon gives null.
            return i > 0 ? s[(i + 1)..].Trim() : null;
        }
        catch
        {
            return null;
        }
    }

    public static bool SupportsDuplex(string printer)
    {
        // Im Zweifel gilt der Drucker als doppelseitig: das Feld ist dann aktiv, und CUPS lehnt
        // den Auftrag ab, falls wirklich keine Doppelseite möglich ist.
        try
        {
            using var p = Process.Start(new ProcessStartInfo(Tool("lpoptions")) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, ArgumentList = { "-p", printer, "-l" } });
            if (p == null) return true;
            string s = p.StandardOutput.ReadToEnd();
            // Stderr is read and discarded so that the redirected stream is drained before waiting
            // for exit.
            p.StandardError.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) return true;
            // Eine Zeile zur Option „sides“ (IPP) oder „Duplex“ (PPD-Treiber) zeigt Doppelseitendruck an.
            foreach (string line in s.Split('\n'))
            {
                string t = line.TrimStart();
                // Matches option lines whether the name is followed by a label, a colon, an equals
                // sign, a space or nothing; an output line such as "Duplex/Double-sided: *None"
                // therefore counts as supported.
                if (t.StartsWith("Duplex/", StringComparison.OrdinalIgnoreCase)
                    || t.StartsWith("Duplex:", StringComparison.OrdinalIgnoreCase)
                    || t.StartsWith("sides/", StringComparison.OrdinalIgnoreCase)
                    || t.StartsWith("sides:", StringComparison.OrdinalIgnoreCase)
                    || t.StartsWith("sides=", StringComparison.OrdinalIgnoreCase)
                    || t.StartsWith("sides ", StringComparison.OrdinalIgnoreCase)
                    || t.Equals("sides", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            // Ohne jede Ausgabe ist nichts bekannt; dann gilt der Drucker als doppelseitig.
            return s.Trim().Length == 0;
        }
        catch { return true; }
    }

    /// <summary>Druckt den gesamten PDF-Datenstrom und liefert die Anzahl der gedruckten Seiten je Exemplar.
    /// <paramref name="pageCount"/> begrenzt offene Seitenbereiche bei dieser Zählung.</summary>
    public static int Print(Job job, byte[] pdf, string docName, int pageCount)
    {
        // A GUID in "N" form makes the temporary file name unique per call; the file is deleted in
        // the finally even when lpr fails, and delete errors are ignored.
        string tmp = Path.Combine(Path.GetTempPath(), "norsavio-print-" + Guid.NewGuid().ToString("N") + ".pdf");
        File.WriteAllBytes(tmp, pdf);
        try
        {
            // Copies travel as a single lpr job via -#, so CUPS makes the repeats and the returned
            // count stays per copy.
            var args = new List<string> { "-P", job.Printer, "-T", docName, "-#" };
            args.Add(job.Copies.ToString());
            args.AddRange(["-o", "page-ranges=" + job.Range]);
            args.AddRange(["-o", "fit-to-page"]);
            args.AddRange(["-o", job.Duplex ? "sides=two-sided-long-edge" : "sides=one-sided"]);
            args.Add(tmp);
            Run(Tool("lpr"), args.ToArray());
        }
        finally
        {
            try { File.Delete(tmp); } catch { }
        }
        int printed = 0;
        // Counts pages in 1-based CUPS ranges, clamped to 1..pageCount; an open end such as "4-"
        // runs to pageCount. Example: "1-3,6" with pageCount 6 gives 3 + 1 = 4.
        foreach (var part in job.Range.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var bd = part.Split('-');
            int lo = int.TryParse(bd[0], out var a) ? a : 1;
            int hi = bd.Length > 1 && int.TryParse(bd[1], out var b) ? b : bd.Length > 1 ? pageCount : lo;
            printed += Math.Max(0, Math.Min(hi, pageCount) - Math.Max(1, lo) + 1);
        }
        return printed;
    }

    /// <param name="Copies">Anzahl der Exemplare in einem einzigen Auftrag.</param>
    public sealed record Job(string Printer, string Range, int Copies, bool Duplex);
}

[SupportedOSPlatform("linux")]
public sealed class PrintingLinuxBackend : IPrintBackend
{
    public List<string> Printers() => PrintingLinux.Printers();
    public string? DefaultPrinter() => PrintingLinux.DefaultPrinter();
    /// <summary>
    /// No paper size is queried from CUPS; A4 in the requested orientation is always reported.
    /// </summary>
    public PaperInfo Paper(string printer, PrintOrientation orientation)
        => PaperInfo.A4(orientation == PrintOrientation.Landscape);
    public bool SupportsDuplex(string printer) => PrintingLinux.SupportsDuplex(printer);
    public bool HasSettingsDialog => false;
    public bool ShowSettings(nint ownerHandle, string printer) => false;
    public string NoPrinterText => "Es ist kein Drucker eingerichtet. Bitte in den Druckereinstellungen des Systems einen Drucker hinzufügen.";
    public bool HasSystemDialog => false;
    public int Print(PrintRequest request, byte[] pdf, string docName)
    {
        // Negative indices are dropped and duplicates removed; an empty selection prints nothing
        // and returns 0.
        var pages = request.Pages.Where(p => p >= 0).Distinct().OrderBy(p => p).ToList();
        if (pages.Count == 0) return 0;
        // The highest requested index plus one bounds the count; since ToCupsRange only emits
        // closed ranges, the result equals the number of distinct pages.
        int pageCount = pages[^1] + 1;
        return PrintingLinux.Print(new PrintingLinux.Job(
            request.Printer, ToCupsRange(pages), Math.Max(1, request.Copies), request.Duplex),
            pdf, docName, pageCount);
    }
    /// <summary>
    /// Expects sorted, distinct, non-empty zero-based indices and merges consecutive runs into
    /// 1-based ranges. Example: [0, 1, 2, 5] becomes "1-3,6".
    /// </summary>
    private static string ToCupsRange(IReadOnlyList<int> pages)
    {
        string Format(int from, int to) => from == to ? (from + 1).ToString() : $"{from + 1}-{to + 1}";
        var ranges = new List<string>();
        int start = pages[0], end = pages[0];
        for (int i = 1; i < pages.Count; i++)
        {
            if (pages[i] == end + 1) { end = pages[i]; continue; }
            ranges.Add(Format(start, end));
            start = end = pages[i];
        }
        ranges.Add(Format(start, end));
        return string.Join(",", ranges);
    }
    public Task ShowSystemDialog(byte[] pdf, string docName) => Task.CompletedTask;
}
