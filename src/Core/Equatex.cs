using System.Globalization;
using System.Text.RegularExpressions;

namespace Norsavio.Core;

/// <summary>
/// Equatex-/Computershare-Belege (Verkaufs- und Dividendenbestätigungen) → Anlage KAP.
/// Liest die Belege aus dem PDF-Text (BelegText), prüft die Detailtabelle gegen die Belegsummen
/// und rechnet CHF/USD mit Jahreskursen in EUR um: Erlös zum Kurs des Verkaufsjahres,
/// Anschaffungskosten zum Kurs des Kaufjahres.
/// </summary>
public static class Equatex
{
    public sealed class Tranche
    {
        public string? Plan { get; set; }
        public string? Zuteilungsdatum { get; set; }
        public int? Kaufjahr { get; set; }
        public double? Stueck { get; set; }
        public double? Verkaufspreis { get; set; }
        public double? Verkaufsertraege { get; set; }
        public double? Fmv { get; set; }
        public double? Kostengrundlage { get; set; }
        public double? Veraeusserungsgewinn { get; set; }
        /// <summary>Spin-off-Faktor der Kostengrundlage (Kostengrundlage = Stück × FMV × Faktor).</summary>
        public double? SpinoffN { get; set; }
        public bool Korrigiert { get; set; }
        /// <summary>Nach einem Spin-off ist die Aufteilung der Anschaffungskosten noch zu prüfen.</summary>
        public bool? GegenrechnungOffen { get; set; }
        /// <summary>Von Hand eingetragene Anschaffungskosten in EUR (ersetzen die Umrechnung).</summary>
        public double? AkEurManual { get; set; }
    }

    public sealed class Sale
    {
        public string Datei { get; set; } = "";
        public string? Waehrung { get; set; }
        public string? Anbieter { get; set; }
        public string? Verkaufsdatum { get; set; }
        /// <summary>Beschriftung, unter der das Verkaufsdatum stand („Verkaufsdatum“, „Valuta“, „Belegdatum“).</summary>
        public string? DatumQuelle { get; set; }
        public int? Verkaufsjahr { get; set; }
        public string? Instrument { get; set; }
        public double? StueckGesamt { get; set; }
        public string? TransaktionsId { get; set; }
        public double? Nettoerloes { get; set; }
        public List<string> Pruefung { get; set; } = new();
        public int KorrigierteZeilen { get; set; }
        /// <summary>Widersprüchliche Zeilen der Detailtabelle (1-basiert).</summary>
        public List<int> ZeilenPruefen { get; set; } = new();
        public List<Tranche> Tranchen { get; set; } = new();
    }

    public sealed class Dividende
    {
        public string Datei { get; set; } = "";
        public string? Waehrung { get; set; }
        public string? Anbieter { get; set; }
        public string? Instrument { get; set; }
        public string? Land { get; set; }
        /// <summary>„Dividende“ oder „Neuanlage“ (reinvestierte Dividende).</summary>
        public string? Art { get; set; }
        public string? Zahlungsdatum { get; set; }
        public string? Exdatum { get; set; }
        public int? Zahlungsjahr { get; set; }
        public double? Stueck { get; set; }
        public double? ProStueck { get; set; }
        // Beträge in der Belegwährung (bei Equatex CHF).
        public double? BruttoCHF { get; set; }
        public double? SteuerCHF { get; set; }
        public double? NettoCHF { get; set; }
        public double? GebuehrenCHF { get; set; }
        /// <summary>Von Hand eingetragener Kurs: EUR je Einheit der Belegwährung.</summary>
        public double? KursManual { get; set; }
        public List<string> Pruefung { get; set; } = new();
    }

    /// <summary>Die Belege einer Datei.</summary>
    public sealed record Beleg(List<Sale> Verkaeufe, List<Dividende> Dividenden);

    /// <summary>Eine Zeile der Anlage KAP.</summary>
    public sealed record KapZeile(int Zeile, string Text, string Herkunft, double Betrag);

    /// <summary>Veräußerungen in EUR: Erlös, Kosten, Anschaffungskosten; Gewinne und Verluste je Tranche.</summary>
    public sealed record Zerlegung(double Erloes, double Kosten, double Anschaffungskosten,
                                   double Gewinne, double Verluste, bool Vollstaendig)
    {
        public double Gewinn => Gewinne - Verluste;
    }

    /// <summary>Anrechenbar ist die ausländische Quellensteuer bis 15 % des Bruttobetrags (DBA-Satz).</summary>
    public const double AnrechenbarSatz = 0.15;

    /// <summary>CHF: EUR je CHF, Jahreskurse wie für die Anlage N-Gre (2025: 100 CHF = 106,50 EUR).</summary>
    public static Dictionary<int, double> StandardKurseCHF() => new()
    {
        [2010] = 0.7245, [2011] = 0.8113, [2012] = 0.8297, [2013] = 0.8123, [2014] = 0.8233,
        [2015] = 0.9364, [2016] = 0.9173, [2017] = 0.8995, [2018] = 0.8658, [2019] = 0.8990,
        [2020] = 0.9341, [2021] = 0.9250, [2022] = 0.9953, [2023] = 1.0290, [2024] = 1.0498,
        [2025] = 1.0650,
    };

    /// <summary>USD: USD je EUR, EZB-Jahresdurchschnitt.</summary>
    public static Dictionary<int, double> StandardKurseUSD() => new()
    {
        [2010] = 1.3257, [2011] = 1.3920, [2012] = 1.2848, [2013] = 1.3281, [2014] = 1.3285,
        [2015] = 1.1095, [2016] = 1.1069, [2017] = 1.1297, [2018] = 1.1810, [2019] = 1.1195,
        [2020] = 1.1422, [2021] = 1.1827, [2022] = 1.0530, [2023] = 1.0813, [2024] = 1.0824,
        [2025] = 1.1300,
    };

    static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    public static string Fmt(double v) => Math.Round(v, 2, MidpointRounding.AwayFromZero).ToString("N2", De);

    // ---------- Umrechnung ----------

    /// <summary>Betrag in EUR; null, wenn für das Jahr kein Kurs vorliegt.</summary>
    public static double? InEur(double betrag, string? waehrung, int? jahr,
        IReadOnlyDictionary<int, double> kursCHF, IReadOnlyDictionary<int, double> kursUSD)
    {
        var w = (waehrung ?? "CHF").ToUpperInvariant();
        if (w == "EUR") return betrag;
        if (jahr is not int j) return null;
        if (w == "USD") return kursUSD.TryGetValue(j, out var u) && u > 0 ? betrag / u : null;
        return kursCHF.TryGetValue(j, out var c) ? betrag * c : null;
    }

    /// <summary>Erlös EUR, AK EUR und Gewinn EUR einer Tranche (Verkaufskosten anteilig nach Erlös).</summary>
    public static (double? Erloes, double? Ak, double? Gewinn) TrancheEur(Sale s, Tranche t,
        IReadOnlyDictionary<int, double> kursCHF, IReadOnlyDictionary<int, double> kursUSD)
    {
        var erloes = t.Verkaufsertraege is double v ? InEur(v, s.Waehrung, s.Verkaufsjahr, kursCHF, kursUSD) : null;
        var ak = t.AkEurManual ?? (t.Kostengrundlage is double k ? InEur(k, s.Waehrung, t.Kaufjahr, kursCHF, kursUSD) : null);
        if (erloes is null || ak is null) return (erloes, ak, null);
        double summe = s.Tranchen.Sum(x => x.Verkaufsertraege ?? 0);
        double kosten = 0;
        // Fees are the gap between the proceeds of the tranches and the net proceeds; they lower
        // the gain of each tranche in proportion to its proceeds.
        if (s.Nettoerloes is double netto && summe > netto && summe > 0)
            kosten = (InEur(summe - netto, s.Waehrung, s.Verkaufsjahr, kursCHF, kursUSD) ?? 0) * (t.Verkaufsertraege ?? 0) / summe;
        return (erloes, ak, erloes - ak - kosten);
    }

    public static Zerlegung GewinnZerlegung(IEnumerable<Sale> sales,
        IReadOnlyDictionary<int, double> kursCHF, IReadOnlyDictionary<int, double> kursUSD)
    {
        double erloes = 0, kosten = 0, ak = 0, gewinne = 0, verluste = 0;
        bool voll = true;
        foreach (var s in sales)
            foreach (var t in s.Tranchen)
            {
                var (e, a, g) = TrancheEur(s, t, kursCHF, kursUSD);
                if (e is null || a is null || g is null) { voll = false; continue; }
                erloes += e.Value; ak += a.Value; kosten += e.Value - a.Value - g.Value;
                if (g.Value >= 0) gewinne += g.Value; else verluste -= g.Value;
            }
        return new Zerlegung(erloes, kosten, ak, gewinne, verluste, voll);
    }

    /// <summary>Dividende in EUR: brutto und die anrechenbare Quellensteuer.</summary>
    public static (double? Brutto, double? Anrechenbar) DividendeEur(Dividende d,
        IReadOnlyDictionary<int, double> kursCHF, IReadOnlyDictionary<int, double> kursUSD)
    {
        double? Eur(double? x) => x is not double b ? null
            : d.KursManual is double k ? b * k : InEur(b, d.Waehrung, d.Zahlungsjahr, kursCHF, kursUSD);
        var brutto = Eur(d.BruttoCHF);
        var steuer = Eur(d.SteuerCHF ?? 0);
        if (brutto is null || steuer is null) return (brutto, null);
        return (brutto, Math.Min(steuer.Value, brutto.Value * AnrechenbarSatz));
    }

    /// <summary>Die Zeilen der Anlage KAP; vollständig, wenn für jeden Betrag ein Jahreskurs vorliegt.</summary>
    public static (List<KapZeile> zeilen, bool vollstaendig) AnlageKap(IEnumerable<Sale> sales, IEnumerable<Dividende> divs,
        IReadOnlyDictionary<int, double> kursCHF, IReadOnlyDictionary<int, double> kursUSD)
    {
        var s = sales.ToList();
        var d = divs.ToList();
        var z = GewinnZerlegung(s, kursCHF, kursUSD);
        bool voll = z.Vollstaendig;
        double brutto = 0, anrechenbar = 0;
        foreach (var div in d)
        {
            var (b, a) = DividendeEur(div, kursCHF, kursUSD);
            if (b is null || a is null) { voll = false; continue; }
            brutto += b.Value; anrechenbar += a.Value;
        }
        var zeilen = new List<KapZeile>
        {
            new(19, "Ausländische Kapitalerträge",
                string.Format(L.T("Dividenden brutto {0} + Veräußerungsgewinne {1} − Veräußerungsverluste {2}"), Fmt(brutto), Fmt(z.Gewinne), Fmt(z.Verluste)),
                brutto + z.Gewinn),
        };
        if (s.Count > 0)
            zeilen.Add(new(20, "In den Zeilen 18 und 19 enthaltene Gewinne aus Aktienveräußerungen",
                string.Format(L.T("{0} Verkauf/Verkäufe, {1} Tranche(n)"), s.Count, s.Sum(x => x.Tranchen.Count)), z.Gewinne));
        if (z.Verluste > 0)
            zeilen.Add(new(23, "In den Zeilen 18 und 19 enthaltene Verluste aus der Veräußerung von Aktien",
                L.T("Tranchen mit Verlust"), z.Verluste));
        if (d.Count > 0)
            zeilen.Add(new(41, "Anrechenbare noch nicht angerechnete ausländische Steuern",
                string.Format(L.T("Quellensteuer bis 15 % der Bruttodividende aus {0} Beleg(en)"), d.Count), anrechenbar));
        return (zeilen, voll);
    }

    // ---------- Lesen ----------

    static readonly Regex KopfVerkauf = new(@"Verkaufsbest[äa]tigung|Verkaufsabrechnung|Sale confirmation|Confirmation of sale|Sell confirmation",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly Regex KopfDividende = new(@"Dividendenbest[äa]tigung|Dividendenabrechnung|Dividendengutschrift|Dividend confirmation|Dividend statement|Dividend advice",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    const string ZahlMuster = @"-?\(?\d{1,3}(?:['’`]\d{3})+(?:[.,]\d+)?\)?|-?\(?\d{1,3}(?:,\d{3})+(?:\.\d+)?\)?|-?\(?\d{1,3}(?:\.\d{3})+(?:,\d+)?\)?|-?\(?\d+(?:[.,]\d+)?\)?";
    static readonly Regex Zahl = new(@"(?<![\w.,'’])(?:" + ZahlMuster + @")(?![\w%])", RegexOptions.CultureInvariant);
    const string DatumMuster = @"\d{1,2}\.\s?\d{1,2}\.\s?\d{4}|\d{4}-\d{2}-\d{2}|\d{1,2}/\d{1,2}/\d{4}|\d{1,2}[ .\-](?:Jan|Feb|Mär|Mar|Apr|Mai|May|Jun|Jul|Aug|Sep|Okt|Oct|Nov|Dez|Dec)[a-zä]*\.?[ .\-]\d{4}";
    static readonly Regex Datum = new(DatumMuster, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly Regex Zeile = new(@"^(?<plan>\S.*?)\s+(?<datum>" + DatumMuster + @")\s+(?<zahlen>(?:\S+\s*){6,7})$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly Regex Summe = new(@"^(?:Summe|Total|Gesamt)\b[^\d\-]*(?<zahlen>.*)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Zahl im Schweizer, deutschen oder englischen Format; Klammern = negativ.</summary>
    public static double ZahlWert(string s)
    {
        bool klammer = s.Contains('(');
        double v = (double)TelvimexBeleg.Chf(s.Replace("(", "").Replace(")", ""));
        return klammer ? -Math.Abs(v) : v;
    }

    static List<double> Zahlen(string s) => Zahl.Matches(s).Select(m => ZahlWert(m.Value)).ToList();

    /// <summary>Text hinter der ersten passenden Beschriftung auf derselben Zeile.</summary>
    static (string? rest, string? label) NachLabel(string text, string labels)
    {
        var m = Regex.Match(text, @"(?im)^.*?\b(" + labels + @")\b\s*[:.]?\s*(.*)$");
        return m.Success ? (m.Groups[2].Value.Trim(), m.Groups[1].Value) : (null, null);
    }

    static double? BetragNach(string text, string labels)
    {
        var (rest, _) = NachLabel(text, labels);
        if (rest is null) return null;
        var z = Zahlen(rest);
        return z.Count > 0 ? z[^1] : null;
    }

    static string? DatumNach(string text, string labels, out string? label)
    {
        var (rest, l) = NachLabel(text, labels);
        label = l;
        if (rest is null) return null;
        var m = Datum.Match(rest);
        return m.Success ? Regex.Replace(m.Value, @"\.\s", ".") : null;
    }

    public static int? Jahr(string? datum)
    {
        if (datum is null) return null;
        var m = Regex.Match(datum, @"(19|20)\d{2}");
        return m.Success ? int.Parse(m.Value, CultureInfo.InvariantCulture) : null;
    }

    static string? Anbieter(string t) =>
        Regex.IsMatch(t, "computershare", RegexOptions.IgnoreCase) ? "Computershare"
        : Regex.IsMatch(t, "equatex", RegexOptions.IgnoreCase) ? "Equatex" : null;

    static string Waehrung(string t)
    {
        var m = Regex.Match(t, @"(?im)\b(?:Währung|Waehrung|Currency)\b\s*:?\s*(CHF|USD|EUR)\b");
        if (m.Success) return m.Groups[1].Value.ToUpperInvariant();
        int chf = Regex.Matches(t, @"\bCHF\b").Count, usd = Regex.Matches(t, @"\bUSD\b|\$").Count, eur = Regex.Matches(t, @"\bEUR\b|€").Count;
        return usd > chf && usd >= eur ? "USD" : eur > chf ? "EUR" : "CHF";
    }

    static bool Nah(double a, double b) => Math.Abs(a - b) <= Math.Max(0.02, Math.Abs(b) * 0.0005);

    /// <summary>Liest eine Verkaufsbestätigung aus ihrem Text.</summary>
    public static Sale LiesVerkauf(string text, string datei)
    {
        var s = new Sale { Datei = datei, Anbieter = Anbieter(text), Waehrung = Waehrung(text) };
        s.TransaktionsId = Regex.Match(text, @"(?im)\b(?:Transaktions-?(?:ID|nummer)|Transaction\s+(?:ID|number)|Auftragsnummer|Order\s+(?:ID|number))\b\s*[:.]?\s*([A-Z0-9][A-Z0-9\-/]*)")
            is { Success: true } tm ? tm.Groups[1].Value : null;
        s.Instrument = NachLabel(text, @"Instrument|Wertpapier|Security").rest is { Length: > 0 } ins ? ins : null;
        string? label;
        s.Verkaufsdatum = DatumNach(text, @"Verkaufsdatum|Handelsdatum|Ausführungsdatum|Trade\s+date|Sale\s+date|Execution\s+date", out label);
        if (s.Verkaufsdatum is null)
            s.Verkaufsdatum = DatumNach(text, @"Valuta|Valutadatum|Value\s+date|Settlement\s+date", out label);
        if (s.Verkaufsdatum is null && Datum.Match(text) is { Success: true } bd)
        { s.Verkaufsdatum = bd.Value; label = "Belegdatum"; }
        s.DatumQuelle = s.Verkaufsdatum is null ? null : label;
        s.Verkaufsjahr = Jahr(s.Verkaufsdatum);
        s.StueckGesamt = BetragNach(text, @"Verkaufte\s+Stück|Verkaufte\s+Aktien|Anzahl\s+verkaufter\s+Aktien|Shares\s+sold|Quantity\s+sold");
        s.Nettoerloes = BetragNach(text, @"Nettoerlös|Netto-Erlös|Nettoerloes|Net\s+proceeds");

        // Detailtabelle: Plan, Zuteilungsdatum, Stück, Verkaufspreis, Verkaufserträge, FMV,
        // Kostengrundlage, Veräußerungsgewinn[, Spin-off-Faktor]; danach die Summenzeile.
        List<double>? summen = null;
        bool inTabelle = false;
        foreach (var roh in text.Split('\n'))
        {
            var zeile = roh.Trim();
            if (Regex.IsMatch(zeile, @"Zuteilungsdatum|Grant\s+date", RegexOptions.IgnoreCase)) { inTabelle = true; continue; }
            if (!inTabelle) continue;
            if (Summe.Match(zeile) is { Success: true } sm) { summen = Zahlen(sm.Groups["zahlen"].Value); inTabelle = false; continue; }
            var m = Zeile.Match(zeile);
            if (!m.Success) continue;
            var z = Zahlen(m.Groups["zahlen"].Value);
            if (z.Count < 6) continue;
            var t = new Tranche
            {
                Plan = m.Groups["plan"].Value.Trim(), Zuteilungsdatum = Regex.Replace(m.Groups["datum"].Value, @"\.\s", "."),
                Stueck = z[0], Verkaufspreis = z[1], Verkaufsertraege = z[2], Fmv = z[3], Kostengrundlage = z[4],
                Veraeusserungsgewinn = z[5], SpinoffN = z.Count > 6 ? z[6] : null,
            };
            t.Kaufjahr = Jahr(t.Zuteilungsdatum);
            if (t.SpinoffN is double f && f != 1) t.GegenrechnungOffen = true;
            s.Tranchen.Add(t);
        }
        Pruefen(s, summen);
        return s;
    }

    /// <summary>
    /// Prüft jede Zeile (Erträge = Stück × Preis, Kostengrundlage = Stück × FMV × Faktor, Gewinn =
    /// Erträge − Kostengrundlage). Ein einzelner falscher Wert wird berichtigt, wenn die Spalte
    /// danach die Belegsumme trifft; sonst wird die Zeile zur Prüfung gemeldet.
    /// </summary>
    static void Pruefen(Sale s, List<double>? summen)
    {
        if (s.Tranchen.Count == 0) { s.Pruefung.Add(L.T("Keine Tranchen in der Detailtabelle gefunden.")); return; }
        // Summenzeile: Stück, Verkaufserträge, Kostengrundlage, Veräußerungsgewinn.
        double? SummeSoll(int spalte) => summen != null && summen.Count >= 4 ? summen[spalte] : null;
        bool SpalteStimmt(Func<Tranche, double?> wert, int spalte) =>
            SummeSoll(spalte) is double soll && Nah(s.Tranchen.Sum(x => wert(x) ?? 0), soll);

        for (int i = 0; i < s.Tranchen.Count; i++)
        {
            var t = s.Tranchen[i];
            double n = t.Stueck ?? 0, p = t.Verkaufspreis ?? 0, v = t.Verkaufsertraege ?? 0, fmv = t.Fmv ?? 0,
                   k = t.Kostengrundlage ?? 0, g = t.Veraeusserungsgewinn ?? 0, f = t.SpinoffN ?? 1;
            double e = n * p, kk = n * fmv * f;
            bool okE = Nah(v, e), okK = Nah(k, kk), okG = Nah(g, v - k);
            if (okE && okK && okG) continue;

            // The one value that explains every failed relation, with its column in the totals row.
            (Action setzen, Action zurueck, Func<Tranche, double?> wert, int spalte)? fix =
                !okE && okK && !okG && Nah(g, e - k) ? (() => t.Verkaufsertraege = e, () => t.Verkaufsertraege = v, x => x.Verkaufsertraege, 1)
                : okE && !okK && !okG && Nah(g, v - kk) ? (() => t.Kostengrundlage = kk, () => t.Kostengrundlage = k, x => x.Kostengrundlage, 2)
                : okE && okK && !okG ? (() => t.Veraeusserungsgewinn = v - k, () => t.Veraeusserungsgewinn = g, x => x.Veraeusserungsgewinn, 3)
                : null;
            if (fix is { } fx && !SpalteStimmt(fx.wert, fx.spalte))
            {
                fx.setzen();
                if (SpalteStimmt(fx.wert, fx.spalte)) { t.Korrigiert = true; s.KorrigierteZeilen++; continue; }
                fx.zurueck();
            }
            s.ZeilenPruefen.Add(i + 1);
        }

        double stueck = s.Tranchen.Sum(x => x.Stueck ?? 0);
        if (s.StueckGesamt is double sg && !Nah(stueck, sg))
            s.Pruefung.Add(string.Format(L.T("Die Tranchen ergeben {0} Stück, der Beleg nennt {1}."), Fmt(stueck), Fmt(sg)));
        if (SummeSoll(3) is double gs && !SpalteStimmt(x => x.Veraeusserungsgewinn, 3))
            s.Pruefung.Add(string.Format(L.T("Die Veräußerungsgewinne der Tranchen ergeben {0}, die Belegsumme ist {1}."), Fmt(s.Tranchen.Sum(x => x.Veraeusserungsgewinn ?? 0)), Fmt(gs)));
    }

    /// <summary>Liest eine Dividendenbestätigung aus ihrem Text.</summary>
    public static Dividende LiesDividende(string text, string datei)
    {
        var d = new Dividende { Datei = datei, Anbieter = Anbieter(text), Waehrung = Waehrung(text) };
        d.Instrument = NachLabel(text, @"Instrument|Wertpapier|Security").rest is { Length: > 0 } ins ? ins : null;
        d.Land = NachLabel(text, @"Land|Quellenstaat|Country").rest is { Length: > 0 } land ? land
            : Regex.Match(text, @"\bISIN\b\s*:?\s*([A-Z]{2})\d") is { Success: true } isin ? isin.Groups[1].Value : null;
        d.Art = Regex.IsMatch(text, @"Neuanlage|Reinvest|DRIP", RegexOptions.IgnoreCase) ? "Neuanlage" : "Dividende";
        d.Zahlungsdatum = DatumNach(text, @"Zahlungsdatum|Zahltag|Valuta|Payment\s+date|Pay\s+date", out _);
        d.Exdatum = DatumNach(text, @"Ex-Datum|Ex-Tag|Ex\s+date|Ex-dividend\s+date", out _);
        d.Zahlungsjahr = Jahr(d.Zahlungsdatum);
        d.Stueck = BetragNach(text, @"Anzahl|Stück|Bestand|Shares|Quantity");
        d.ProStueck = BetragNach(text, @"Dividende\s+(?:pro|je)\s+(?:Aktie|Stück)|Betrag\s+(?:pro|je)\s+Stück|Dividend\s+per\s+share");
        d.BruttoCHF = BetragNach(text, @"Bruttobetrag|Bruttodividende|Brutto|Gross\s+amount|Gross\s+dividend");
        d.SteuerCHF = BetragNach(text, @"Verrechnungssteuer|Quellensteuer|Withholding\s+tax");
        d.GebuehrenCHF = BetragNach(text, @"Gebühren|Spesen|Fees");
        d.NettoCHF = BetragNach(text, @"Nettobetrag|Nettodividende|Netto|Gutschrift|Net\s+amount|Net\s+dividend");

        if (d.Zahlungsdatum is null) d.Pruefung.Add(L.T("Kein Zahlungsdatum lesbar."));
        if (d.BruttoCHF is null) d.Pruefung.Add(L.T("Kein Bruttobetrag lesbar."));
        if (d.Stueck is double n && d.ProStueck is double ps && d.BruttoCHF is double b && !Nah(b, n * ps))
            d.Pruefung.Add(string.Format(L.T("Stück × Dividende je Stück ergibt {0}, der Beleg nennt brutto {1}."), Fmt(n * ps), Fmt(b)));
        if (d.BruttoCHF is double br && d.NettoCHF is double ne && !Nah(ne, br - (d.SteuerCHF ?? 0) - (d.GebuehrenCHF ?? 0)))
            d.Pruefung.Add(string.Format(L.T("Brutto − Steuer − Gebühren ergibt {0}, der Beleg nennt netto {1}."), Fmt(br - (d.SteuerCHF ?? 0) - (d.GebuehrenCHF ?? 0)), Fmt(ne)));
        return d;
    }

    /// <summary>
    /// Die Belege in den Seitentexten einer Datei: eine Seite mit dem Kopf einer Verkaufs- oder
    /// Dividendenbestätigung beginnt einen neuen Beleg, Seiten ohne Kopf gehören zum vorigen (Sammel-PDF).
    /// </summary>
    public static Beleg LiesSeiten(IReadOnlyList<string> seiten, string datei)
    {
        var teile = new List<(bool verkauf, int seite, System.Text.StringBuilder text)>();
        for (int i = 0; i < seiten.Count; i++)
        {
            var s = seiten[i];
            var mv = KopfVerkauf.Match(s);
            var md = KopfDividende.Match(s);
            if (mv.Success || md.Success)
                teile.Add((mv.Success && (!md.Success || mv.Index < md.Index), i + 1, new System.Text.StringBuilder(s)));
            else if (teile.Count > 0)
                teile[^1].text.Append('\n').Append(s);
        }
        var beleg = new Beleg(new(), new());
        foreach (var (verkauf, seite, text) in teile)
        {
            var name = teile.Count > 1 ? $"{datei} (S. {seite})" : datei;
            if (verkauf) beleg.Verkaeufe.Add(LiesVerkauf(text.ToString(), name));
            else beleg.Dividenden.Add(LiesDividende(text.ToString(), name));
        }
        return beleg;
    }

    /// <summary>
    /// Liest die Belege eines PDFs: Textebene, bei gescannten Belegen ohne Text die Texterkennung.
    /// </summary>
    public static Beleg LiesPdf(byte[] pdf, string datei, string lang = "deu", CancellationToken ct = default)
    {
        var seiten = BelegText.Seiten(pdf);
        if (string.Concat(seiten).Count(c => !char.IsWhiteSpace(c)) < 40)
        {
            try { seiten = BelegText.OcrSeiten(pdf, lang, ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { throw new InvalidOperationException(string.Format(L.T("Texterkennung nicht möglich ({0})."), ex.Message), ex); }
        }
        return LiesSeiten(seiten, datei);
    }

    /// <summary>
    /// Nimmt die Belege einer Datei auf. Derselbe Verkauf (gleiche Transaktion) oder dieselbe
    /// Dividende aus einem anderen Beleg zählt nur einmal; übersprungene stehen in den Meldungen.
    /// </summary>
    public static void Aufnehmen(Beleg beleg, List<Sale> sales, List<Dividende> divs, List<string> meldungen)
    {
        static string VKey(Sale s) => s.TransaktionsId is { Length: > 0 } id ? "id:" + id
            : $"{s.Instrument}|{s.Verkaufsdatum}|{s.StueckGesamt}|{s.Nettoerloes}|{string.Join(";", s.Tranchen.Select(t => $"{t.Zuteilungsdatum}:{t.Stueck}:{t.Verkaufsertraege}"))}";
        static string DKey(Dividende d) => $"{d.Instrument}|{d.Zahlungsdatum}|{d.Stueck}|{d.BruttoCHF}";
        foreach (var s in beleg.Verkaeufe)
        {
            if (sales.Any(x => VKey(x) == VKey(s)))
                meldungen.Add($"{s.Datei}: " + string.Format(L.T("derselbe Verkauf wie in einem anderen Beleg (Transaktion {0}) – übersprungen."), s.TransaktionsId ?? s.Verkaufsdatum ?? "?"));
            else sales.Add(s);
        }
        foreach (var d in beleg.Dividenden)
        {
            if (divs.FirstOrDefault(x => DKey(x) == DKey(d)) is { } frueher)
                meldungen.Add($"{d.Datei}: " + string.Format(L.T("dieselbe Dividende wie in {0} – übersprungen."), frueher.Datei));
            else divs.Add(d);
        }
    }
}
