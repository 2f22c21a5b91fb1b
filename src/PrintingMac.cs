/*
 * Prints PDFs on macOS through the CUPS command-line tools and Preview. Printers, the default
 * printer and printer options are read from lpstat and lpoptions on every call, with nothing
 * cached. ShowDialog turns a small form into a MacPrintJob, and Print writes the PDF to a
 * temporary file, hands it to lpr and counts the pages in the job's range. PrintingMacBackend maps
 * the IPrintBackend interface onto these static methods, turning zero-based page indices into a
 * CUPS range. It also offers Preview's own print dialog through osascript.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using static Norsavio.PrintOptions;

namespace Norsavio;

// Druckpfad auf macOS: PDFs gehen direkt an CUPS (lpr). Alles über die CUPS-Befehle, die auf dem Mac vorhanden sind.
[System.Runtime.Versioning.SupportedOSPlatform("macos")]
public static class PrintingMac
{
    /// <summary>
    /// Reads all of stdout, then stderr, then waits for exit. Only a failing lpr raises an error,
    /// so lpstat callers get whatever output there was and must catch start failures themselves.
    /// </summary>
    private static string Run(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        string outp = p.StandardOutput.ReadToEnd();
        string err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0 && exe.EndsWith("lpr"))
            throw new InvalidOperationException("Druckauftrag fehlgeschlagen: " + err.Trim());
        return outp;
    }

    public static List<string> Printers()
    {
        try
        {
            // Each non-empty, trimmed line is one destination name. Any failure yields an empty
            // list, which ShowDialog treats as no printer being set up.
            return Run("/usr/bin/lpstat", "-e").Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries).ToList();
        }
        catch { return new List<string>(); }
    }

    public static string? DefaultPrinter()
    {
        try
        {
            var s = Run("/usr/bin/lpstat", "-d"); // "system default destination: Name"
            int i = s.IndexOf(':');
            // Takes the text after the first colon, so "system default destination: Office" gives
            // "Office". Output without a colon, or with a colon at position 0, gives null.
            return i > 0 ? s[(i + 1)..].Trim() : null;
        }
        catch { return null; }
    }

    // Eingerichtete Drucker-Optionen, null wenn lpoptions nicht gelesen werden konnte.
    public static Dictionary<string, List<string>>? Options(string printer)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("/usr/bin/lpoptions")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                ArgumentList = { "-p", printer, "-l" }
            });
            // A process that fails to start or exits non-zero yields null, so callers can tell
            // unreadable options apart from an empty option set.
            if (p == null) return null;
            var output = p.StandardOutput.ReadToEnd();
            // Stderr is drained and thrown away; only stdout is parsed.
            p.StandardError.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) return null;
            return PrintOptions.Parse(output);
        }
        catch { return null; }
    }

    /// <summary>
    /// Calls lpoptions again each time and checks the given option names through PrintOptions.Has.
    /// </summary>
    private static bool HasOption(string printer, params string[] namen) => PrintOptions.Has(Options(printer), namen);

    // Drucker mit Duplex-Option druckt beidseitig.
    public static bool SupportsDuplex(string printer) => PrintOptions.SupportsDuplex(Options(printer));

    public static bool SupportsGrayscale(string printer) => PrintOptions.SupportsGrayscale(Options(printer));

    public static string? GrayArgument(string printer) => PrintOptions.GrayArgument(Options(printer));

    // Einfacher Druckdialog: Drucker, Seiten, Kopien und beidseitiger Druck.
    public static async Task<MacPrintJob?> ShowDialog(Window owner, int pageCount)
    {
        var printers = Printers();
        if (printers.Count == 0)
        {
            await Dialogs.Message(owner, "Drucken", "Es ist kein Drucker eingerichtet. Bitte in den Systemeinstellungen unter „Drucker & Scanner“ einen Drucker hinzufügen.");
            return null;
        }
        var defaultPrinter = DefaultPrinter();
        // Falls back to the first listed printer when no default exists or it is not among the
        // listed ones.
        if (defaultPrinter == null || !printers.Contains(defaultPrinter)) defaultPrinter = printers[0];
        var v = await Dialogs.Form(owner, "Drucken", null, new[]
        {
            new Dialogs.Field("printer", "Drucker", defaultPrinter, Dialogs.FieldKind.Choice, printers.ToArray()),
            new Dialogs.Field("pages", "Seiten", pageCount > 1 ? $"1-{pageCount}" : "1", Dialogs.FieldKind.Text),
            new Dialogs.Field("copies", "Kopien", "1", Dialogs.FieldKind.Text),
            new Dialogs.Field("duplex", "Beidseitig drucken", "0", Dialogs.FieldKind.Check)
        });
        if (v == null) return null;
        // Spaces are removed, so "1, 3-5" becomes "1,3-5". Any character other than a digit,
        // hyphen or comma, as in "2+4", resets the range to every page.
        var pages = (v["pages"] ?? "").Replace(" ", "");
        if (pages.Length == 0 || pages.Any(c => !char.IsDigit(c) && c != '-' && c != ','))
            pages = $"1-{pageCount}";
        // Copies are clamped to 1–99, so "250" becomes 99. A non-number gives 1.
        int copies = int.TryParse(v["copies"], out var c) ? System.Math.Clamp(c, 1, 99) : 1;
        // The dialog sets only printer, range, copies and duplex; colour, pages per sheet, scale
        // and orientation get fixed defaults.
        return new MacPrintJob(v["printer"], pages, copies, v["duplex"] == "1", PrintColor.Auto, 1, PrintScale.Fit, 100, PrintOrientation.Auto);
    }

    public static int Print(MacPrintJob job, byte[] pdf, string docName, int pageCount)
    {
        // A GUID makes the temporary name unique, and the finally block removes the file even when
        // lpr throws.
        string tmp = Path.Combine(Path.GetTempPath(), "norsavio-print-" + System.Guid.NewGuid().ToString("N") + ".pdf");
        File.WriteAllBytes(tmp, pdf);
        try
        {
            // GrayArgument queries lpoptions once more for the chosen printer.
            Run("/usr/bin/lpr", PrintOptions.LprArgumente(job, docName, tmp, GrayArgument(job.Printer)).ToArray());
        }
        finally
        {
            try { File.Delete(tmp); } catch { }
        }
        int count = 0;
        // Each comma-separated part is read as from-to. A missing start counts as 1, an open end
        // as pageCount, and a single number as one page. The result is clipped to 1..pageCount,
        // e.g. "1-3,5,8-" with 10 pages gives 3 + 1 + 3 = 7.
        foreach (var part in job.Range.Split(',', System.StringSplitOptions.RemoveEmptyEntries))
        {
            var x = part.Split('-');
            int from = int.TryParse(x[0], out var fVal) ? fVal : 1;
            int to = x.Length > 1 && int.TryParse(x[1], out var tVal) ? tVal : x.Length > 1 ? pageCount : from;
            // Math.Max(0, …) lets a part lying wholly outside the document add nothing.
            count += System.Math.Max(0, System.Math.Min(to, pageCount) - System.Math.Max(1, from) + 1);
        }
        return count;
    }
}

[System.Runtime.Versioning.SupportedOSPlatform("macos")]
public sealed class PrintingMacBackend : IPrintBackend
{
    public List<string> Printers() => PrintingMac.Printers();

    public string? DefaultPrinter() => PrintingMac.DefaultPrinter();

    /// <summary>
    /// Paper is always A4, and it is turned only for the Landscape orientation.
    /// </summary>
    public PaperInfo Paper(string printer, PrintOrientation orientation) => PaperInfo.A4(orientation == PrintOrientation.Landscape);

    public bool SupportsDuplex(string printer) => PrintingMac.SupportsDuplex(printer);

    public bool SupportsGrayscale(string printer) => PrintingMac.SupportsGrayscale(printer);

    public bool SupportsPagesPerSheet(string printer) => true;

    public bool SupportsScale(string printer) => true;

    public bool HasSettingsDialog => false;

    public bool ShowSettings(nint ownerHandle, string printer) => false;

    public string NoPrinterText => "Es ist kein Drucker eingerichtet. Bitte in den Systemeinstellungen unter „Drucker & Scanner“ einen Drucker hinzufügen.";

    public bool HasSystemDialog => true;

    public int Print(PrintRequest request, byte[] pdf, string docName)
    {
        // Drops negative indices and duplicates and sorts ascending; an empty selection prints
        // nothing and returns 0.
        var pages = System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(request.Pages, p => p >= 0)).OrderBy(p => p).ToList();
        if (pages.Count == 0) return 0;
        // Die Seitenzahl reicht bis zur letzten gewählten Seite und begrenzt die Zählung der gedruckten Seiten.
        int pageCount = pages[^1] + 1;
        // At least one copy is sent even if the request asks for zero or fewer.
        return PrintingMac.Print(new PrintOptions.MacPrintJob(request.Printer, ToCupsRange(pages), System.Math.Max(1, request.Copies), request.Duplex, request.Color, request.PagesPerSheet, request.Scale, request.ScalePercent, request.Orientation), pdf, docName, pageCount);
    }

    /// <summary>
    /// Expects a non-empty, sorted, duplicate-free list. Consecutive indices collapse into
    /// one-based runs, e.g. [0,1,2,4,6,7] gives "1-3,5,7-8".
    /// </summary>
    private static string ToCupsRange(System.Collections.Generic.IReadOnlyList<int> pages)
    {
        string Format(int from, int to) => from == to ? (from + 1).ToString() : $"{from + 1}-{to + 1}";
        var parts = new System.Collections.Generic.List<string>();
        int start = pages[0], prev = pages[0];
        for (int i = 1; i < pages.Count; i++)
        {
            // Extends the current run while the next index follows directly; otherwise it closes
            // the run and starts a new one.
            if (pages[i] == prev + 1) { prev = pages[i]; continue; }
            parts.Add(Format(start, prev)); start = prev = pages[i];
        }
        // The last open run is closed after the loop.
        parts.Add(Format(start, prev));
        return string.Join(",", parts);
    }

    // Der Systemdialog von Preview: die Datei muss dafür auf der Platte stehen.
    public async System.Threading.Tasks.Task ShowSystemDialog(byte[] pdf, string docName)
    {
        // Der Name steht im Temp-Pfad und wird dafür bereinigt.
        string safeDocName = new string((docName ?? "").Where(c => !char.IsControl(c) && !Path.GetInvalidFileNameChars().Contains(c) && c != '"' && c != '\\').ToArray()).Trim();
        // The name is cut to 60 characters, and if nothing is left after filtering, "Norsavio" is
        // used.
        if (safeDocName.Length > 60) safeDocName = safeDocName[..60];
        if (safeDocName.Length == 0) safeDocName = "Norsavio";
        string tmp = Path.Combine(Path.GetTempPath(), "norsavio-" + safeDocName + "-" + System.Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            // A write failure is rewrapped with a user-facing message, keeping the cause as inner
            // exception.
            try { await File.WriteAllBytesAsync(tmp, pdf); }
            catch (System.Exception ex) { throw new System.InvalidOperationException($"Die temporäre PDF-Datei für den Systemdialog konnte nicht geschrieben werden: {ex.Message}", ex); }
            // The path goes inside an AppleScript string literal, so backslashes and quotes are
            // escaped first.
            string script =
                "set f to POSIX file \"" + AppleScriptString(tmp) + "\"\n" +
                "tell application \"Preview\"\n" +
                "  activate\n" +
                "  open f\n" +
                "  delay 0.5\n" +
                // Der Druckbefehl wartet, bis der Druckdialog geschlossen ist; danach schließt das Skript das Dokument
                // ohne zu speichern.
                "  print document 1 with print dialog\n" +
                "  close document 1 saving no\n" +
                "end tell";
            var psi = new ProcessStartInfo("/usr/bin/osascript") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            psi.ArgumentList.Add("-e");
            psi.ArgumentList.Add(script);
            using var p = Process.Start(psi) ?? throw new System.InvalidOperationException("Der macOS-Druckdialog konnte nicht geöffnet werden.");
            // Stdout is drained without awaiting so the process cannot stall on a full pipe;
            // stderr is kept for the error message.
            _ = p.StandardOutput.ReadToEndAsync();
            var errTask = p.StandardError.ReadToEndAsync();
            await p.WaitForExitAsync();
            var err = (await errTask).Trim();
            // A non-zero exit, including a cancelled or failed script, becomes an exception with
            // stderr's text if there was any.
            if (p.ExitCode != 0) throw new System.InvalidOperationException(string.IsNullOrEmpty(err) ? "Der macOS-Druckdialog konnte nicht geöffnet werden." : "Der macOS-Druckdialog konnte nicht geöffnet werden: " + err);
        }
        finally
        {
            // Deletion runs only after osascript has returned, and is skipped if the file was
            // never written.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }

    // AppleScript-Zeichenketten: erst der Backslash, sonst zerstört das Maskieren der Anführungszeichen das frisch maskierte Zeichen.
    private static string AppleScriptString(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");
}
