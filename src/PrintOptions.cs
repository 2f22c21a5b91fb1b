using System;
using System.Collections.Generic;
using System.Linq;

namespace Norsavio
{
    public static class PrintOptions
    {
        /// <summary>Liest `lpoptions -l` bzw. `lpstat -l -p <Drucker>`: „option/Beschriftung: aktuell ein aus …“.
        /// Das Sternchen kennzeichnet die Vorgabe — wir nehmen es aber nicht als aktuellen Wert.</summary>
        public static Dictionary<string, List<string>> Parse(string ausgabe)
        {
            // Keys match case-insensitively, so "duplex" from one driver is found by a lookup for
            // "Duplex".
            Dictionary<string, List<string>> karte = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (string roh in (ausgabe ?? "").Split('\n'))
            {
                string zeile = roh.Trim();
                if (zeile.Length == 0) continue;
                int doppelpunkt = zeile.IndexOf(':');
                // A colon at position 0 or no colon at all means there is no key, and the line is
                // skipped.
                if (doppelpunkt <= 0) continue;
                string schluessel = zeile.Substring(0, doppelpunkt);
                int schraeg = schluessel.IndexOf('/');
                // Only the part before the slash is the key, so "ColorModel/Color Mode: *Gray RGB"
                // is stored under "ColorModel" with values [Gray, RGB].
                if (schraeg > 0) schluessel = schluessel.Substring(0, schraeg);   // lpstat trennt „Option/Beschriftung"
                schluessel = schluessel.Trim();
                if (schluessel.Length == 0) continue;
                List<string> werte = zeile.Substring(doppelpunkt + 1)
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(w => w.TrimStart('*')).ToList();
                // A repeated key overwrites the earlier line, so the last occurrence wins.
                karte[schluessel] = werte;
            }
            // An empty or unparseable output yields null rather than an empty map, and null means
            // "unknown" to Has and GrayArgument.
            return karte.Count > 0 ? karte : null;
        }

        public static bool Has(Dictionary<string, List<string>> karte, params string[] namen)
        {
            // With no option map every feature is reported as supported, so the control is still
            // offered when the printer could not be queried.
            if (karte == null) return true;                      // unbekannt → Hebel anbieten
            foreach (string name in namen) if (karte.ContainsKey(name)) return true;
            return false;
        }

        // Schlüsselnamen, die macOS / Druckertreiber für die jeweilige Funktion benutzen
        public static bool SupportsDuplex(Dictionary<string, List<string>> karte) =>
            Has(karte, "sides", "Duplex", "2-Sided Printing", "2-Sided", "DuplexMode");

        public static bool SupportsGrayscale(Dictionary<string, List<string>> karte) =>
            Has(karte, "ColorModel", "print-color-mode", "ColorMode");

        /// <summary>Das passende Graustufen-Argument `Schlüssel=wert` für den Drucker, aus der Optionenkarte.</summary>
        public static string GrayArgument(Dictionary<string, List<string>> karte)
        {
            // With an unknown map the CUPS ColorModel form is sent. With a known map that has none
            // of these keys, null is returned and LprArgumente adds no colour option.
            if (karte == null) return "ColorModel=Gray";                 // unbekannt → CUPS-Standard
            // print-color-mode is checked first, so a printer listing both keys gets the IPP form.
            if (karte.ContainsKey("print-color-mode")) return "print-color-mode=monochrome";
            if (karte.ContainsKey("ColorModel")) return "ColorModel=Gray";
            if (karte.ContainsKey("ColorMode")) return "ColorMode=Gray";
            return null;
        }

        /// <summary>Die gewünschten Seiten wirklich drucken: 0 = alle, Ungerade = 1., Andere = 2. Reihenfolge bleibt.</summary>
        public static List<int> SeitenFiltern(List<int> seiten, int modus)
        {
            if (modus == 0) return seiten;
            List<int> neu = new List<int>(seiten.Count);
            foreach (int i in seiten)
            {
                // Indices are 0-based, so an even index is an odd page: index 0 is page 1 and is
                // kept for mode 1, index 1 is page 2 and is kept for mode 2.
                bool ungerade = i % 2 == 0;                      // i ist 0-basiert
                if ((modus == 1 && ungerade) || (modus == 2 && !ungerade)) neu.Add(i);
            }
            return neu;
        }

        /// <summary>Wie viele Spalten/Zeilen ein Raster mit dieser Seitenzahl braucht:
        /// 2 Seiten nebeneinander bzw. übereinander, 4 Seiten 2×2, sonst eine Zelle.</summary>
        public static (int spalten, int zeilen) RasterZellen(int seiten, bool papierQuer)
        {
            switch (seiten)
            {
                // Two pages go side by side on landscape paper and are stacked on portrait paper.
                case 2: return papierQuer ? (2, 1) : (1, 2);
                case 4: return (2, 2);
                default: return (1, 1);
            }
        }

        /// <summary>Die lp-Argumente für einen Druck — als reine Funktion, damit sie ohne Drucker prüfbar sind.
        /// `job` bündelt die Druckereinstellungen; `grau` ist das Ergebnis von `GrayArgument`.</summary>
        public static List<string> LprArgumente(MacPrintJob job, string docName, string datei, string grau)
        {
            List<string> arg = new List<string> { "-P", job.Printer, "-T", docName, "-#", job.Copies.ToString(),
                "-o", "page-ranges=" + job.Range };
            arg.AddRange(new[] { "-o", job.Duplex ? "sides=two-sided-long-edge" : "sides=one-sided" });
            if (job.Color == PrintColor.Gray && grau != null) arg.AddRange(new[] { "-o", grau });
            if (job.PagesPerSheet > 1)
            {
                // n Seiten auf ein Blatt
                arg.AddRange(new[] { "-o", "number-up=" + Math.Clamp(job.PagesPerSheet, 2, 16), "-o", "number-up-layout=lrtb" });
                // With several pages per sheet, fit versus actual size is never sent; only an
                // explicit percentage is passed on.
                if (job.Scale == PrintScale.Percent)
                    arg.AddRange(new[] { "-o", "scaling=" + Math.Clamp(job.ScalePercent, 25, 200) });
            }
            else
            {
                arg.AddRange(new[] { "-o", job.Scale == PrintScale.Actual ? "no-fit-to-page"
                    : job.Scale == PrintScale.Percent ? "scaling=" + Math.Clamp(job.ScalePercent, 25, 200)
                    : "fit-to-page" });
            }
            // 3 is portrait and 4 is landscape in the IPP orientation enum. Auto sends no
            // orientation, so the printer decides.
            if (job.Orientation == PrintOrientation.Portrait) arg.AddRange(new[] { "-o", "orientation-requested=3" });
            else if (job.Orientation == PrintOrientation.Landscape) arg.AddRange(new[] { "-o", "orientation-requested=4" });
            // The file must be the last argument, after all -o options.
            arg.Add(datei);
            return arg;
        }

        /// <summary>Die Drucker-Einstellungen für einen Druck unter macOS.</summary>
        public sealed record MacPrintJob(string Printer, string Range, int Copies, bool Duplex,
            PrintColor Color = PrintColor.Auto, int PagesPerSheet = 1,
            PrintScale Scale = PrintScale.Fit, int ScalePercent = 100,
            PrintOrientation Orientation = PrintOrientation.Auto);
    }
}
