/*
 * Turns tax data into a JavaScript snippet for one of the local HTML pages, then has an external
 * print helper render that page to PDF and returns the bytes. JsTelvimex and JsEquatex each build
 * a self-calling function that fills the page's inputs or globals and then triggers the page's own
 * recalculation. Pdf writes that script next to the page, runs the helper with the page, script
 * and output paths, and deletes both generated files after reading the PDF. Helper finds the
 * executable through the NORSAVIO_PRINT_HELPER environment variable or the application directory.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using static Norsavio.Core.Equatex;

namespace Norsavio.Core;

/// <summary>
/// Druckt die Webseiten (Einkommensteuer, Equatex) als PDF über die
/// headless Chromium-Sidekick <c>norsavio-print</c>.
/// </summary>
public static class WebPrint
{
    /// <summary>Pfad zum Chromium-Sidekick; <c>NORSAVIO_PRINT_HELPER</c> überschreibt ihn (Test).</summary>
    public static string Helper
    {
        get
        {
            // An empty variable counts as unset, so only a non-empty value replaces the executable
            // beside the application.
            var env = System.Environment.GetEnvironmentVariable("NORSAVIO_PRINT_HELPER");
            return string.IsNullOrEmpty(env)
                ? System.IO.Path.Combine(System.AppContext.BaseDirectory, "norsavio-print")
                : env;
        }
    }

    /// <summary>Skript für eine selbstgebaute Telvimex-Seite.</summary>
    public static string JsTelvimex(IReadOnlyDictionary<string, string> werte,
                                 string name, string jahr)
    {
        var sb = new StringBuilder();
        sb.Append("(function(){\n  var v = {");
        var erste = true;
        // Each key is taken as an element id; keys and values both go through J, so quotes or
        // backslashes in them cannot break the script. Example: {"z1": "100"} yields var v =
        // {"z1":"100"}.
        foreach (var (k, w) in werte)
        {
            if (!erste) sb.Append(',');
            erste = false;
            sb.Append(J(k)).Append(':').Append(J(w ?? ""));
        }
        // Ids with no matching element are skipped, and compute() runs only after all fields, name
        // and year are set, so the page recalculates from the filled values.
        sb.Append("};\n  for (var k in v) { var e = document.getElementById(k); if (e) e.value = v[k]; }\n");
        sb.Append("  var n = document.getElementById('name'); if (n) n.value = ").Append(J(name ?? "")).Append(";\n");
        sb.Append("  var j = document.getElementById('jahr'); if (j) j.value = ").Append(J(jahr ?? "")).Append(";\n");
        sb.Append("  compute();\n  return 1;\n})()");
        return sb.ToString();
    }

    /// <summary>Skript für eine selbstgebaute Equatex-Seite.</summary>
    public static string JsEquatex(IReadOnlyList<Sale> sales,
                                   IReadOnlyList<Dividende> divs,
                                   IReadOnlyDictionary<int, double> kurseCHF,
                                   IReadOnlyDictionary<int, double> kurseUSD)
    {
        // Records become dictionaries first so that null fields can be left out of the JSON.
        var salesJson = JsonSerializer.Serialize(sales.Select(SaleJson).ToList());
        var divJson = JsonSerializer.Serialize(divs.Select(DivJson).ToList());

        var sb = new StringBuilder();
        sb.Append("(function(){\n");
        // The page globals are assigned before rerenderOutput() so it renders from this data.
        sb.Append("  rates = ").Append(Jahre(kurseCHF)).Append(";\n");
        sb.Append("  ratesUSD = ").Append(Jahre(kurseUSD)).Append(";\n");
        sb.Append("  parsedSales = ").Append(salesJson).Append(";\n");
        sb.Append("  parsedDivs = ").Append(divJson).Append(";\n");
        sb.Append("  rerenderOutput();\n  return 1;\n})()");
        return sb.ToString();
    }

    /// <summary>
    /// Builds a JS object literal keyed by year as a string, sorted by year, with invariant-culture
    /// numbers of up to six decimals, so no decimal comma can enter the script. Example: {2023:
    /// 0.9718234567} becomes {"2023":0.971823}.
    /// </summary>
    private static string Jahre(IReadOnlyDictionary<int, double> kurse)
    {
        var teile = kurse.OrderBy(k => k.Key)
            .Select(k => J(k.Key.ToString()) + ":" +
                         k.Value.ToString("0.######", CultureInfo.InvariantCulture));
        return "{" + string.Join(",", teile) + "}";
    }

    private static Dictionary<string, object> OhneNull(Dictionary<string, object> d)
    {
        // Keys are copied with ToList before removal, since changing the dictionary while
        // enumerating it would throw.
        foreach (var k in d.Where(x => x.Value == null).Select(x => x.Key).ToList())
            d.Remove(k);
        return d;
    }

    /// <summary>
    /// _typ tags the record kind for the page and _raw is always sent empty; tranches are nested as
    /// a list of their own dictionaries.
    /// </summary>
    private static Dictionary<string, object> SaleJson(Sale s) => OhneNull(new()
    {
        ["_typ"] = "verkauf", ["_file"] = s.Datei, ["_raw"] = "",
        ["waehrung"] = s.Waehrung, ["anbieter"] = s.Anbieter,
        ["verkaufsdatum"] = s.Verkaufsdatum, ["datumQuelle"] = s.DatumQuelle,
        ["verkaufsjahr"] = s.Verkaufsjahr, ["instrument"] = s.Instrument,
        ["stueckGesamt"] = s.StueckGesamt, ["transaktionsId"] = s.TransaktionsId,
        ["nettoerloes"] = s.Nettoerloes, ["pruefung"] = s.Pruefung,
        ["korrigierteZeilen"] = s.KorrigierteZeilen, ["zeilenPruefen"] = s.ZeilenPruefen,
        ["tranchen"] = s.Tranchen.Select(TrJson).ToList(),
    });

    private static Dictionary<string, object> TrJson(Tranche t) => OhneNull(new()
    {
        ["plan"] = t.Plan, ["zuteilungsdatum"] = t.Zuteilungsdatum,
        ["kaufjahr"] = t.Kaufjahr, ["stueck"] = t.Stueck,
        ["verkaufspreis"] = t.Verkaufspreis, ["verkaufsertraege"] = t.Verkaufsertraege,
        ["fmv"] = t.Fmv, ["kostengrundlage"] = t.Kostengrundlage,
        ["veraeusserungsgewinn"] = t.Veraeusserungsgewinn, ["spinoffN"] = t.SpinoffN,
        ["korrigiert"] = t.Korrigiert, ["gegenrechnungOffen"] = t.GegenrechnungOffen,
        ["akEurManual"] = t.AkEurManual,
    });

    private static Dictionary<string, object> DivJson(Dividende d) => OhneNull(new()
    {
        ["_typ"] = "dividende", ["_file"] = d.Datei, ["_raw"] = "",
        ["waehrung"] = d.Waehrung, ["anbieter"] = d.Anbieter,
        ["instrument"] = d.Instrument, ["land"] = d.Land, ["art"] = d.Art,
        ["zahlungsdatum"] = d.Zahlungsdatum, ["exdatum"] = d.Exdatum,
        ["zahlungsjahr"] = d.Zahlungsjahr, ["stueck"] = d.Stueck,
        ["proStueck"] = d.ProStueck, ["bruttoCHF"] = d.BruttoCHF,
        ["steuerCHF"] = d.SteuerCHF, ["nettoCHF"] = d.NettoCHF,
        ["gebuehrenCHF"] = d.GebuehrenCHF, ["kursManual"] = d.KursManual,
        ["pruefung"] = d.Pruefung,
    });

    /// <summary>Druckt <paramref name="seite"/> mit dem Skript als PDF.</summary>
    public static async System.Threading.Tasks.Task<byte[]> Pdf(string webDir, string seite,
        string js, System.Threading.CancellationToken ct = default)
    {
        // All paths sit under webDir/pages and derive from seite: the page seite.html, the script
        // seite-werte.js and the output seite-druck.pdf.
        var html = System.IO.Path.Combine(webDir, "pages", seite + ".html");
        if (!System.IO.File.Exists(html))
            throw new System.IO.FileNotFoundException("Druckseite fehlt: " + html);

        var helfer = Helper;
        if (!System.IO.File.Exists(helfer))
            throw new System.IO.FileNotFoundException("Druckhelfer fehlt: " + helfer);

        var jsDatei = System.IO.Path.Combine(webDir, "pages", seite + "-werte.js");
        // Written as UTF-8 without a byte order mark, so the file starts directly with the script.
        await System.IO.File.WriteAllTextAsync(jsDatei, js, new System.Text.UTF8Encoding(false), ct);
        var ziel = System.IO.Path.Combine(webDir, "pages", seite + "-druck.pdf");
        // An older PDF is removed so the existence check after the helper runs only sees output
        // from this run.
        if (System.IO.File.Exists(ziel))
            System.IO.File.Delete(ziel);

        var psi = new System.Diagnostics.ProcessStartInfo(helfer)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // ArgumentList passes each path as a single argument, so spaces in paths need no quoting.
        psi.ArgumentList.Add("--html"); psi.ArgumentList.Add(html);
        psi.ArgumentList.Add("--out");  psi.ArgumentList.Add(ziel);
        psi.ArgumentList.Add("--js");   psi.ArgumentList.Add(jsDatei);

        using var p = System.Diagnostics.Process.Start(psi)
            ?? throw new System.InvalidOperationException("Druckhelfer startet nicht: " + helfer);
        // Both streams are read while the process runs, before waiting for exit, so a helper that
        // fills its output pipe cannot stall.
        var stdout = p.StandardOutput.ReadToEndAsync(ct);
        var stderr = p.StandardError.ReadToEndAsync(ct);
        await p.WaitForExitAsync(ct);

        var aus = await stdout;
        var fehler = await stderr;
        // A non-zero exit code throws with the helper's error output, or with the exit code when
        // that output is blank.
        if (p.ExitCode != 0)
            throw new System.InvalidOperationException(
                string.IsNullOrWhiteSpace(fehler) ? "Druckansicht nicht erzeugt (Rückgabewert " + p.ExitCode + ")."
                                                  : fehler.Trim());

        // An exit code of 0 without an output file still fails, quoting the helper's standard
        // output.
        if (!System.IO.File.Exists(ziel))
            throw new System.InvalidOperationException("Druckhelfer hat kein PDF geschrieben: " + aus.Trim());
        var bytes = await System.IO.File.ReadAllBytesAsync(ziel, ct);
        // Both generated files are deleted only once the PDF bytes are in memory; a failed delete
        // is ignored and does not fail the print.
        foreach (var f in new[] { jsDatei, ziel })
            try { System.IO.File.Delete(f); } catch { }
        return bytes;
    }

    /// <summary>
    /// Produces a quoted, escaped JSON string; used to embed every key and text value in the
    /// generated scripts.
    /// </summary>
    private static string J(string s) => JsonSerializer.Serialize(s);
}
