/*
 * Turns a contribution statement PDF into amounts by field key and computes the over-mandatory
 * figure from them. Lies picks the text source. It uses either the PDF text layer, rebuilt into
 * lines by Textebene and Linien, or image recognition from Ocr, and when the text layer looks
 * garbled it compares how many fields Parse finds in each. Parse splits the text into a
 * pension-fund part, a supplementary part and a mandatory part, then reads the amounts after label
 * patterns through Nach and Chf into a dictionary keyed as in Felder. Berechne derives employer
 * amounts and the result from that dictionary, and AlsText lays the same values out as fixed-width
 * rows.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Norsavio.Core;

/// <summary>Telvimex Beitragsnachweis → Überobligatorium (wie "Überobligatorium ab 2019.htm").</summary>
public static class TelvimexBeleg
{
    /// <summary>
    /// The character class accepts l, f, t, i or 1 at both positions of the letter l, so
    /// recognition slips in either place still match.
    /// </summary>
    private const string RxKsp = @"Kapita[lfti1]sparp[lfti1]an";

    /// <summary>
    /// Alternatives are tried in order: apostrophe groups, dot groups with comma decimals, comma
    /// groups with dot decimals, plain two-decimal numbers, then bare integers of four or more
    /// digits. Short integers without decimals such as "12" never count as amounts.
    /// </summary>
    private static readonly Regex Num = new(@"-?\d{1,3}(?:['’]\d{3})+(?:[.,]\d{2})?" +
        @"|-?\d{1,3}(?:\.\d{3})+(?:,\d{2})?" +
        @"|-?\d{1,3}(?:,\d{3})+(?:\.\d{2})?" +
        @"|-?\d+[.,]\d{2}" +
        @"|-?\d{4,}", RegexOptions.Compiled);

    /// <summary>
    /// Returns 0 for blank input, input without digits, and input that still fails to parse, so a 0
    /// cannot be told apart from a missing amount.
    /// </summary>
    public static decimal Chf(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return 0m;
        // Schweizer Apostroph (U+2019) und Backtick sind Tausendertrenner
        s = s.Replace(" ", "").Replace("'", "").Replace("’", "").Replace("´", "").Replace("`", "");
        s = Regex.Replace(s, @"CHF", "", RegexOptions.IgnoreCase);
        if (s.Length == 0 || !s.Any(char.IsDigit)) return 0m;
        // The sign is read before non-numeric characters are stripped, so only a leading minus
        // survives.
        bool neg = s.StartsWith('-');
        s = Regex.Replace(s, @"[^\d.,]", "");
        int lc = s.LastIndexOf(',');
        int ld = s.LastIndexOf('.');
        // When both separators occur, the later one is the decimal point: "1.234,50" and
        // "1,234.50" both become "1234.50". With only a comma, "4,120" becomes 4120 and "12,50"
        // becomes 12.50.
        if (lc > -1 && ld > -1)
            s = lc > ld ? s.Replace(".", "").Replace(',', '.') : s.Replace(",", "");
        else if (lc > -1)
            // bei Telvimex-Zahlen nie ein 3-stelliger Teil ("4,120")
            s = (s.Length - lc - 1 == 3 && Regex.IsMatch(s, @"^\d{1,3}(,\d{3})+$")) ? s.Replace(",", "") : s.Replace(',', '.');
        // Parsing uses the invariant culture, so any dot left at this point is read as the decimal
        // point.
        if (!decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var v)) return 0m;
        return neg ? -v : v;
    }

    /// <summary>
    /// Rounds to four places first and then to two, both away from zero. For example, 2.344951
    /// becomes 2.3450 and then 2.35, where a single rounding to two places would give 2.34.
    /// </summary>
    public static decimal Runde2(decimal v) => Math.Round(Math.Round(v, 4, MidpointRounding.AwayFromZero), 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Formats with the CH culture, so 1234.5 becomes "1.234,50".
    /// </summary>
    public static string Fmt(decimal v) => Runde2(v).ToString("N2", CH);

    // Telvimex-Standardzahlen
    public const decimal SatzPkAn = 4.7m, SatzPkAg = 9.2m, SatzZvAn = 6.0m, SatzZvAg = 11.7m;

    /// <summary>
    /// Holds the derived employer amounts, the mandatory sums, the result and any notes for the
    /// user.
    /// </summary>
    public sealed record Ergebnis(decimal PkRenteAg, decimal ZvRenteAg, decimal BonusAg,
                                  decimal OblAn, decimal OblAg, decimal Ueberobligatorium,
                                  IReadOnlyList<string> Hinweise);

    /// <summary>
    /// Missing keys count as 0. The employer pension amounts are scaled from the employee amounts
    /// by the rate ratio: pk_rente_an 470 gives 470 / 4.7 × 9.2 = 920, and zv_rente_an 600 gives
    /// 600 / 6.0 × 11.7 = 1170. The employer bonus is taken over from the employee bonus.
    /// </summary>
    public static Ergebnis Berechne(IReadOnlyDictionary<string, decimal> v)
    {
        decimal W(string k) => v.TryGetValue(k, out var x) ? x : 0m;

        decimal pkRenteAg = (W("pk_rente_an") / SatzPkAn) * SatzPkAg;
        decimal zvRenteAg = (W("zv_rente_an") / SatzZvAn) * SatzZvAg;
        decimal bonusAg = W("pk_bonus_an");

        // Both the employee and the employer shares of PLUS saving and PLUS risk enter the total.
        decimal zvKsp = W("zv_plus_sparen_an") + W("zv_plus_sparen_ag")
            + W("zv_plus_risiko_an") + W("zv_plus_risiko_ag");
        // The pension-fund savings plan enters with the employer share only.
        decimal ueberAg = pkRenteAg + W("pk_ksp_ag") + bonusAg + zvRenteAg + zvKsp;

        decimal oblAn = W("obl_alter_an") + W("obl_risiko_an");
        decimal oblAg = W("obl_alter_ag") + W("obl_risiko_ag");

        // The mandatory employer sum is subtracted from the employer total, so the result can be
        // negative.
        decimal ueber = ueberAg - oblAg;

        var hinweise = new List<string>();
        // A note is raised only when an employer bonus was read and it differs from the employee
        // bonus by more than the rounding tolerance.
        if (Math.Abs(W("pk_bonus_ag") - W("pk_bonus_an")) > 0.0004m && W("pk_bonus_ag") != 0)
            hinweise.Add($"Kapitalsparplan Bonus: Der Arbeitgeberanteil ({Fmt(W("pk_bonus_ag"))}) weicht vom " +
                         $"Arbeitnehmeranteil ({Fmt(W("pk_bonus_an"))}) ab. Das AVR-Formular spiegelt den " +
                         "Arbeitnehmeranteil – bitte prüfen.");
        // Voluntary saving across all four keys is only reported in a note and never enters the
        // result.
        decimal frei = W("pk_frei_an") + W("pk_frei_ag") + W("zv_frei_an") + W("zv_frei_ag");
        if (Math.Abs(frei) > 0.0004m)
            hinweise.Add($"Freiwilliges Sparen ({Fmt(frei)} CHF) hat im AVR-Formular keine Zeile und ist nicht berücksichtigt.");

        return new Ergebnis(pkRenteAg, zvRenteAg, bonusAg, oblAn, oblAg, ueber, hinweise);
    }

    /// <summary>
    /// Lists every key that Parse can set.
    /// </summary>
    public static readonly string[] Felder =
    {
        "pk_rente_an", "pk_ksp_an", "pk_ksp_ag", "pk_bonus_an", "pk_bonus_ag", "pk_frei_an", "pk_frei_ag",
        "zv_rente_an", "zv_plus_sparen_an", "zv_plus_sparen_ag", "zv_plus_risiko_an", "zv_plus_risiko_ag",
        "zv_frei_an", "zv_frei_ag",
        "obl_alter_an", "obl_alter_ag", "obl_risiko_an", "obl_risiko_ag",
    };

    /// <summary>Ein Buchstabe direkt vor einem dreistelligen Betrag deutet auf eine zerrissene Textebene hin.</summary>
    public static bool Verdaechtig(string t)
        => !string.IsNullOrEmpty(t) && Regex.IsMatch(t, @"(?:^|\s)[A-Za-zÄÖÜäöüß]\d{3}[.,]\d{2}(?=\s|$)",
            RegexOptions.Multiline | RegexOptions.CultureInvariant);

    // ---------- Parser ----------

    /// <summary>Zahlen nach einem Label (optionales <c>*</c>): Zwei (PK: AN/AG) oder eine (ZV: Rente).</summary>
    private static List<decimal>? Nach(string txt, string label, int count)
    {
        // Takes up to n matches of Num in text order and converts each one with Chf.
        List<decimal> Sammle(string bereich, int n)
        {
            var list = new List<decimal>();
            foreach (Match m in Num.Matches(bereich))
            {
                if (list.Count >= n) break;
                list.Add(Chf(m.Value));
            }
            return list;
        }

        // Only the first match of the label counts. The trailing [^\d*]* in the callers' patterns
        // swallows label text up to the first digit or asterisk.
        Match anker = Regex.Match(txt, label, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!anker.Success) return null;
        int start = anker.Index + anker.Length;
        // eine Feldzeile liegt rechts auf derselben Zeile
        int eol = txt.IndexOf('\n', start);
        // If the label sits on the last line, the search looks at up to 90 characters instead of
        // the rest of the line.
        List<decimal> r = Sammle(eol == -1 ? txt.Substring(start, Math.Min(90, txt.Length - start)) : txt.Substring(start, eol - start), count);
        // If nothing is found on the line, the search looks at the next 90 characters across line
        // breaks.
        if (r.Count == 0) r = Sammle(txt.Substring(start, Math.Min(90, txt.Length - start)), count); // OCR-Spalten: ein Wort/Zeile
        // Returns null when no number was found, so Setze leaves those keys unset.
        return r.Count > 0 ? r : null;
    }

    public static (Dictionary<string, decimal> werte, string? name, string? jahr) Parse(string txt)
    {
        // Turns carriage returns into spaces and collapses runs of spaces and tabs. Newlines are
        // kept because Nach depends on them.
        string t = Regex.Replace(txt.Replace("\r", " "), @"[ \t]+", " ");
        var d = new Dictionary<string, decimal>();
        void Setze(string key, List<decimal>? arr, int idx)
        {
            // If only one number was found, only the index-0 key is set.
            if (arr != null && idx < arr.Count) d[key] = arr[idx];
        }

        // The pension-fund part runs up to the first "Zusatzvorsorge". The supplementary part runs
        // from there to the mandatory anchor, or to the end if that anchor is missing or earlier.
        // The mandatory part runs from the anchor, or covers the whole text if there is no anchor.
        // Without "Zusatzvorsorge" the supplementary part is empty and no zv key gets set.
        int zv = t.IndexOf("Zusatzvorsorge", StringComparison.OrdinalIgnoreCase);
        Match oblAnker = Regex.Match(t, "Davon obligatorische|obligatorische Beitr", RegexOptions.IgnoreCase);
        int obl = oblAnker.Success ? oblAnker.Index : -1;
        string pkTeil = zv > -1 ? t.Substring(0, zv) : t;
        string zvTeil = zv < 0 ? "" : obl > zv ? t.Substring(zv, obl - zv) : t.Substring(zv);
        string oblTeil = obl > -1 ? t.Substring(obl) : t;

        var bonus = Nach(pkTeil, RxKsp + @"\s*Bonus[^\d*]*", 2);
        Setze("pk_bonus_an", bonus, 0);
        Setze("pk_bonus_ag", bonus, 1);
        // The bonus line and up to 60 characters after it are blanked first, so the plain
        // savings-plan label cannot land on the bonus row.
        var ksp = Nach(Regex.Replace(pkTeil, RxKsp + @"\s*Bonus[\s\S]{0,60}", " ", RegexOptions.IgnoreCase), RxKsp + @"[^\d*]*", 2);
        Setze("pk_ksp_an", ksp, 0);
        Setze("pk_ksp_ag", ksp, 1);
        // Only one number is read here, because Berechne derives the employer side.
        var pkRente = Nach(pkTeil, @"Rentenversicherung[^\d*]*", 1);
        Setze("pk_rente_an", pkRente, 0);
        var pkFrei = Nach(pkTeil, @"Freiwilliges\s*Sparen[^\d*]*", 2);
        Setze("pk_frei_an", pkFrei, 0);
        Setze("pk_frei_ag", pkFrei, 1);

        // The same label is looked up again inside the supplementary part only.
        var zvRente = Nach(zvTeil, @"Rentenversicherung[^\d*]*", 1);
        Setze("zv_rente_an", zvRente, 0);
        var plusSparen = Nach(zvTeil, @"PLUS\s*Sparen[^\d*]*", 2);
        Setze("zv_plus_sparen_an", plusSparen, 0);
        Setze("zv_plus_sparen_ag", plusSparen, 1);
        var plusRisiko = Nach(zvTeil, @"PLUS\s*Risiko[^\d*]*", 2);
        Setze("zv_plus_risiko_an", plusRisiko, 0);
        Setze("zv_plus_risiko_ag", plusRisiko, 1);
        var zvFrei = Nach(zvTeil, @"Freiwilliges\s*Sparen[^\d*]*", 2);
        Setze("zv_frei_an", zvFrei, 0);
        Setze("zv_frei_ag", zvFrei, 1);

        var alter = Nach(oblTeil, @"Alterskapita[lit1][^\d*]*", 2);
        Setze("obl_alter_an", alter, 0);
        Setze("obl_alter_ag", alter, 1);
        // Unlike the other mandatory fields, this label is searched in the whole text.
        var risiko = Nach(t, @"Risikobeitrag[^\d*]*", 2);
        Setze("obl_risiko_an", risiko, 0);
        Setze("obl_risiko_ag", risiko, 1);

        string? name = null, jahr = null;
        // A word that starts with one of these terms ends the name.
        var stopp = new Regex("^(Personalnummer|Plan|Geburtsdatum|Sozialvers|Arbeitgeber|Beschäftigungsgrad|Eintritt|Rücktrittsdatum|Alle)", RegexOptions.IgnoreCase);
        // Captures up to four capitalized tokens after "Versicherte Person".
        Match person = Regex.Match(t, @"Versicherte\s*Person\s*([A-ZÄÖÜ][\wÄÖÜäöüß\-.,]*(?:\s+[A-ZÄÖÜ][\wÄÖÜäöüß\-.,]*){0,3})");
        if (person.Success)
        {
            var teile = new List<string>();
            foreach (string wort in Regex.Split(person.Groups[1].Value.Trim(), @"\s+"))
            {
                // The name is cut at the first stop word or after three words.
                if (stopp.IsMatch(wort) || teile.Count >= 3) break;
                teile.Add(wort);
            }
            if (teile.Count > 0) name = string.Join(" ", teile);
        }

        // Takes the year from a "Januar – Dezember YYYY" range, or else the first four-digit run
        // within 80 characters after "Beitragsnachweis".
        Match jahrTreffer = Regex.Match(t, @"(?:Januar|January)\s*[–\-]\s*(?:Dezember|December)\s*(\d{4})", RegexOptions.IgnoreCase);
        if (!jahrTreffer.Success)
            jahrTreffer = Regex.Match(t, @"Beitragsnachweis[\s\S]{0,80}?(\d{4})", RegexOptions.IgnoreCase);
        if (jahrTreffer.Success) jahr = jahrTreffer.Groups[1].Value;

        return (d, name, jahr);
    }

    /// <summary>Textebene des PDFs, zeilenweise aus den Wortpositionen zusammengesetzt.</summary>
    public static string Textebene(byte[] pdf)
    {
        // Each page's characters are grouped into words, and each word's centre is mapped to
        // device coordinates. The minimum size of 1 keeps the line threshold in Linien positive.
        using var doc = new PdfEngine(pdf);
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < doc.PageCount; i++)
        {
            var (w, h) = doc.PageSize(i);
            var worte = new List<(double x, double y, double size, string text)>();
            foreach (PdfWord wort in PdfEngine.GroupWords(doc.Chars(i)))
            {
                var (x, y) = doc.PageToDevice(i, w, h, (wort.L + wort.R) / 2.0, (wort.B + wort.T) / 2.0);
                worte.Add((x, y, Math.Max(1.0, wort.Size), wort.Text));
            }
            sb.Append(Linien(worte));
        }
        return sb.ToString();
    }

    public static string Ocr(byte[] pdf, string lang, CancellationToken ct = default,
        Action<int, int>? fortschritt = null)
    {
        using var doc = new PdfEngine(pdf);
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < doc.PageCount; i++)
        {
            // Cancellation is checked before each page, then progress is reported as the page
            // number out of the page count.
            ct.ThrowIfCancellationRequested();
            fortschritt?.Invoke(i + 1, doc.PageCount);
            var (w, h) = doc.PageSize(i);
            // Page size is in points of 1/72 inch. An A4 page of 595 × 842 points renders to 1653
            // × 2339 pixels.
            int px = Math.Max(1, (int)Math.Round(w * 200 / 72.0));          // 200 dpi
            int py = Math.Max(1, (int)Math.Round(h * 200 / 72.0));
            // Recognized words are positioned by their top edge and sized by their height, not by
            // their centre as in Textebene.
            var words = PdfTools.Recognize(PdfTools.EncodePng(doc.RenderEx(i, px, py, false, true), px, py), lang, ct)
                .Select(o => (x: (double)o.L, y: (double)o.T, size: Math.Max(1.0, (double)o.H), o.Text)).ToList();
            sb.Append(Linien(words));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Words are sorted by y and then by x. A new line starts when a word's y differs from the
    /// first word of the current line by more than max(2, half that word's size). At size 10 the
    /// limit is 5, so a word at y 104 joins a line started at y 100, while a word at y 106 starts a
    /// new one.
    /// </summary>
    static string Linien(IEnumerable<(double x, double y, double size, string text)> teile)
    {
        // zeilenweise sortieren, damit die Label-Regexe zwischen den Feldern greifen
        var list = teile.OrderBy(t => t.y).ThenBy(t => t.x).ToList();
        var sb = new System.Text.StringBuilder();
        var zeile = new List<(double x, double y, double size, string text)>();
        void Flush()
        {
            if (zeile.Count == 0) return;
            // Inside a line the words are reordered by x before joining.
            string s = Regex.Replace(string.Join(" ", zeile.OrderBy(z => z.x).Select(z => z.text)), @"\s+", " ").Trim();
            if (s.Length > 0) sb.Append(s).Append('\n');
            zeile.Clear();
        }
        double? y0 = null, zh = 10;
        foreach (var t in list)
        {
            if (y0 != null && Math.Abs(y0.Value - t.y) > Math.Max(2, zh.Value * 0.5)) Flush();
            if (zeile.Count == 0) { y0 = t.y; zh = t.size; }
            zeile.Add(t);
        }
        Flush();
        return sb.ToString();
    }

    /// <summary>
    /// Quelle des Textes: die Textebene, solange sie ausreicht und unverdächtig ist.
    /// Fehlt sie, übernimmt die Bilderkennung; wirkt sie verstümmelt, wird die
    /// Bilderkennung nur verwendet, wenn sie mindestens gleich viele Felder liefert.
    /// </summary>
    public static (string text, string hinweis) Lies(byte[] pdf, string lang,
        CancellationToken ct = default, Action<int, int>? fortschritt = null)
    {
        // Counts how many keys Parse fills, as the measure for comparing the two sources.
        int FeldZahl(string s) => Parse(s).werte.Count;

        string basis = Textebene(pdf);
        // Fewer than 100 characters other than spaces and newlines counts as no text layer, so
        // recognition runs directly after a (0, 0) progress call.
        if (basis.Replace(" ", "").Replace("\n", "").Length < 100)
        {
            fortschritt?.Invoke(0, 0);
            return (Ocr(pdf, lang, ct, fortschritt), "");
        }

        // A text layer that does not look garbled is returned without running recognition.
        if (!Verdaechtig(basis))
            return (basis, "");
        string ocr = "";
        // Cancellation propagates, but any other recognition failure leaves ocr empty, which leads
        // to the text layer being returned with the warning.
        try
        {
            ocr = Ocr(pdf, lang, ct, fortschritt);
        }
        catch (OperationCanceledException) { throw; }
        catch { }
        if (ocr.Replace(" ", "").Replace("\n", "").Length >= 100)
        {
            // Recognition wins when it finds at least as many fields and does not look garbled
            // itself, so ties favour recognition.
            bool ocrBesser = FeldZahl(ocr) >= FeldZahl(basis) && !Verdaechtig(ocr);
            return ocrBesser ? (ocr, "Die Textebene des Scans war fehlerhaft; verwendet wurde die Bilderkennung.")
                             : (basis, "Die Textebene des Scans wirkt fehlerhaft – Beträge bitte besonders genau prüfen.");
        }
        return (basis, "Die Textebene des Scans wirkt fehlerhaft – Beträge bitte besonders genau prüfen.");
    }


    /// <summary>Anzeige für die Mapping-Ansicht – nutzt dieselbe Parse/Berechne-Logik wie der Druck.</summary>
    public static string AlsText(IReadOnlyDictionary<string, decimal> v, Ergebnis e, string name, string jahr)
    {
        decimal W(string k) => v.TryGetValue(k, out var x) ? x : 0m;
        // The label is padded or cut to 30 characters. The employee amount is right-aligned in 13
        // characters and the employer amount in 15, keeping only the last characters of longer
        // values.
        string Pad(string label, decimal an, decimal ag)
            => (label + new string(' ', 30)).Substring(0, 30)
               + (new string(' ', 13) + Fmt(an)).Substring((new string(' ', 13) + Fmt(an)).Length - 13)
               + (new string(' ', 15) + Fmt(ag)).Substring((new string(' ', 15) + Fmt(ag)).Length - 15);
        // The employer columns for pension and bonus come from Ergebnis and the rest come straight
        // from the dictionary. Voluntary saving has no row here.
        var l = new List<string> { "Berechnung Überobligatorium ab 2019" + (string.IsNullOrEmpty(name) ? "" : " – " + name) + (string.IsNullOrEmpty(jahr) ? "" : " (" + jahr + ")"), "",
            Pad("PK Rentenversicherung", W("pk_rente_an"), e.PkRenteAg),
            Pad("Kapitalsparplan", W("pk_ksp_an"), W("pk_ksp_ag")),
            Pad("Kapitalsparplan Bonus", W("pk_bonus_an"), e.BonusAg),
            Pad("ZV Rentenversicherung", W("zv_rente_an"), e.ZvRenteAg),
            Pad("ZV Vorsorgeplan PLUS Sparen", W("zv_plus_sparen_an"), W("zv_plus_sparen_ag")),
            Pad("ZV Vorsorgeplan PLUS Risiko", W("zv_plus_risiko_an"), W("zv_plus_risiko_ag")),
            Pad("Beiträge Alterskapital", W("obl_alter_an"), W("obl_alter_ag")),
            Pad("Risikobeitrag", W("obl_risiko_an"), W("obl_risiko_ag")),
            Pad("Summe Obligatorium", e.OblAn, e.OblAg),
            "", "Überobligatorium (CHF): " + Fmt(e.Ueberobligatorium)
        };
        return string.Join("\n", l);
    }

    static readonly System.Globalization.CultureInfo CH = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
}
