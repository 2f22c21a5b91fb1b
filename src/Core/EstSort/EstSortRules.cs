/*
 * Scores a document's raw text against fixed keyword lists for German income-tax categories and
 * proposes the best category folder, a confidence value, ranked alternatives, a reason text and a
 * sender line. Analyze normalises the text, counts matching keywords per category, and turns the
 * top counts into a saturating, margin-damped score. For rental or tradesman hits it also resolves
 * a configured object through EstFolders.MatchObject, using an extracted service address as the
 * fallback for tradesman documents. The sender and address helpers work on the raw text, and the
 * keyword helpers work on the lowercased, umlaut-expanded form.
 */
using System.Text.RegularExpressions;

namespace Norsavio.Core.EstSort;

/// <summary>
/// Analysiert den Rohtext eines Belegs über konfigurierbare Schlüsselwörter
/// und schlägt eine EST-Objekt-Ordnerhierarchie vor.
/// </summary>
internal sealed record KeywordHit(string Keyword, double Weight);

/// <summary>
/// Result of one analysis: BestFolderId is a category key from Categories or null, BestScore is in
/// 0..1, and BestObject is filled only when the winner is rental or tradesman.
/// </summary>
internal sealed record RuleAnalysis(
    string? BestFolderId,
    double BestScore,
    string? BestObject,
    IReadOnlyList<EstAlternative> Alternatives,
    string Reason,
    string? Sender);

internal static class EstSortRules
{
    // ── Kategorie-Definitionen ───────────────────────────────────────────

    private static readonly (string Category, string[] Keywords)[] Categories =
    {
        // Arbeitnehmer / Anlage N
        ("arbeitnehmer", new[] {
            "lohnsteuerbescheinigung", "gehaltsabrechnung", "lohnabrechnung",
            "entgeltabrechnung", "arbeitslohn", "werbungskosten", "pendlerpauschale",
            "fahrtenbuch", "arbeitsmittel", "fortbildung", "homeoffice",
            "doppelte haushaltsfuehrung", "reisekosten" }),

        // Außergewöhnliche Belastungen
        ("aussergewoehnliche-belastungen", new[] {
            "arzt", "krankenhaus", "apotheke", "rezept", "pflege", "behinderung",
            "kur", "zahnersatz", "brille", "krankheitskosten",
            "behinderten-pauschbetrag" }),

        // Gewerbe / §15 EStG
        ("gewerbe", new[] {
            "euer", "betriebseinnahmen", "betriebsausgaben", "gewerbeanmeldung",
            "anlage g", "anlage s", "umsatzsteuer-voranmeldung", "bwa",
            "gewinnermittlung" }),

        // Haushaltsnahe Leistungen / §35a
        ("handwerker", new[] {
            "handwerker", "haushaltsnahe", "§ 35a", "35a estg", "minijob haushalt",
            "schornsteinfeger", "heizungsreparatur", "maler", "elektriker",
            "klempner", "gartenpflege" }),

        // Kapitalvermögen / Anlage KAP
        ("kapitalanlagen", new[] {
            "kapitalertrag", "abgeltungsteuer", "dividende", "depot",
            "freistellungsauftrag", "anlage kap", "steuerbescheinigung" }),

        // Kinder
        ("kinder", new[] {
            "kindergeld", "kita", "kinderbetreuung",
            "anlage kind" }),

        // Renten / Anlage R
        ("renten", new[] {
            "rentenbescheid", "deutsche rentenversicherung", "pension",
            "versorgungsbezuege", "anlage r" }),

        // Sonderausgaben
        ("sonderausgaben", new[] {
            "spendenbescheinigung", "zuwendungsbestaetigung", "kirchensteuer",
            "riester", "ruerup", "steuerberatungskosten", "spende" }),

        // Vermietung / Anlage V
        ("vermietungen", new[] {
            "mietvertrag", "nebenkostenabrechnung", "hausgeld", "weg",
            "grundsteuer", "anlage v", "mieteinnahmen" }),

        // Versicherungen
        ("versicherungen", new[] {
            "versicherungspolice", "versicherungsbeitrag", "privathaftpflicht",
            "berufsunfaehigkeit", "lebensversicherung", "kfz-versicherung" }),

        // Weitere Einnahmen / Anlage SO
        ("weitere-einnahmen", new[] {
            "anlage so", "sonstige einkuenfte", "privates veraeusserungsgeschaeft" }),
    };

    // ── Öffentliche API ───────────────────────────────────────────────────

    public static RuleAnalysis Analyze(string text, EstSortOptions opts)
    {
        // Empty or whitespace-only input returns score 0 and no sender, because the sender search
        // is never reached.
        if (string.IsNullOrWhiteSpace(text))
        {
            return new RuleAnalysis(
                null, 0, null,
                Array.Empty<EstAlternative>(), "Kein Inhalt erfasst.", null);
        }

        // Keywords are stored already lowercased and spelled with ae/oe/ue/ss, so the text must go
        // through the same mapping before matching.
        string normText = NormalizeForKeywords(text);

        // Alle Treffer sammeln
        var hits = new Dictionary<string, double>(StringComparer.Ordinal);
        // Keeps the matched keywords per category, in list order, so the reason string can name
        // them later.
        var hitKeywords = new Dictionary<string, List<KeywordHit>>(StringComparer.Ordinal);

        // Each distinct keyword adds exactly 1.0 to its category, however often it appears, so a
        // category's score is the number of its different keywords found; "§ 35a EStG" alone
        // counts twice for tradesman, via "§ 35a" and "35a estg".
        foreach ((string cat, string[] keywords) in Categories)
        {
            foreach (string kw in keywords)
            {
                // Longer keywords match as plain substrings; short keywords such as "weg" or
                // "kur" only match as whole words.
                if (ContainsKeyword(normText, kw))
                {
                    if (!hits.ContainsKey(cat))
                        hits[cat] = 0;
                    if (!hitKeywords.ContainsKey(cat))
                        hitKeywords[cat] = new List<KeywordHit>();

                    hits[cat] += 1.0;
                    hitKeywords[cat].Add(new KeywordHit(kw, 1.0));
                }
            }
        }

        // Auftraggeber extrahieren
        string? sender = ExtractSenderInternal(text);

        // Norm-Objekt bestimmen (für Vermietung oder Handwerker)
        string? normalizedObject = null;
        // The object lookup uses the raw text. For tradesman documents it runs only when the
        // rental lookup did not run or found nothing.
        if (hits.ContainsKey("vermietungen"))
        {
            normalizedObject = EstFolders.MatchObject(text, opts.Objects);
        }
        if (hits.ContainsKey("handwerker") && normalizedObject is null)
        {
            // The tradesman lookup matches only the captured service-address line, not the whole
            // text.
            string? addr = ExtractServiceAddressInternal(text);
            if (addr is not null)
            {
                normalizedObject = EstFolders.MatchObject(addr, opts.Objects);
            }
        }

        // Ranking nach Score
        var ranked = hits.OrderByDescending(kv => kv.Value).ToList();
        // The sender is still returned when no category matched.
        if (ranked.Count == 0)
        {
            return new RuleAnalysis(
                null, 0, null,
                Array.Empty<EstAlternative>(), "Keine Regel-Treffer.", sender);
        }

        string winner = ranked[0].Key;
        double bestHits = ranked[0].Value;
        // A runner-up of 0 means only one category matched.
        double runnerUpHits = ranked.Count > 1 ? ranked[1].Value : 0.0;

        // Konfidenz mit Margen-Bonus
        // Basis: Hyperbolic-Saturation — pro Keyword zusätzliche Treffer wachsen weiter
        double score = bestHits / (bestHits + 0.75);

        // Margen-Dämpfung wenn knapper zweiter
        if (runnerUpHits > 0)
        {
            // The damping factor falls from 1.0 to 0.65 as the runner-up approaches the winner.
            // Example: 2 winner hits and 1 runner-up hit give 2/2.75 = 0.727, then times 0.825 =
            // 0.60.
            double dampFactor = 1.0 - 0.35 * Math.Min(1.0, runnerUpHits / bestHits);
            score *= dampFactor;
        }

        // Starkes Bonus-Signal: hohe Treffer-Count = hohe Sicherheit
        if (bestHits >= 3) score = Math.Min(0.98, score + 0.15); // 3+ Keywords = sehr sicher
        // This bonus also runs after the 3-hit bonus, so a lone category with 3 or more hits ends
        // at 0.95. For 3 hits: 0.8 + 0.15 = 0.95, then min(0.95, 1.0) = 0.95.
        if (bestHits >= 2) score = Math.Min(0.95, score + 0.05); // 2 Keywords = sicher

        // Wenn eine zweite Kategorie mindestens 40 % der Treffer hat, ist Konfidenz maximal mittel
        if (runnerUpHits >= 1 && runnerUpHits >= bestHits * 0.4)
        {
            // Continuing the 2-versus-1 example: 0.60 + 0.05 = 0.65, and 1 ≥ 0.8 caps it at 0.65.
            score = Math.Min(score, 0.65);
        }

        var alternatives = new List<EstAlternative>();
        // Every category after the winner becomes an alternative, in descending hit order.
        for (int i = 1; i < ranked.Count; i++)
        {
            string secondary = ranked[i].Key;
            double secondaryHits = ranked[i].Value;
            double sScore = secondaryHits / (secondaryHits + 0.75);

            if (runnerUpHits > 0)
            {
                // For the runner-up the ratio is 1, and for lower ranks runnerUpHits is at least
                // secondaryHits, so every alternative is multiplied by 0.65. A one-hit alternative
                // gets 1/1.75 × 0.65 ≈ 0.37.
                double dampFactor = 1.0 - 0.35 * Math.Min(1.0, runnerUpHits / secondaryHits);
                sScore *= dampFactor;
            }

            alternatives.Add(new EstAlternative(
                secondary,
                secondary == "vermietungen" ? normalizedObject : null,
                sScore));
        }

        // The reason lists only the winning category's keywords, for example "Mehrere
        // Schlüsselwort-Treffer. (mietvertrag, hausgeld)".
        string reason = bestHits >= 2
            ? $"Mehrere Schlüsselwort-Treffer. ({string.Join(", ", hitKeywords[winner].Select(h => h.Keyword))})"
            : $"Schlüsselwort-Treffer. ({string.Join(", ", hitKeywords[winner].Select(h => h.Keyword))})";

        // The object is passed on only for a rental or tradesman winner; for any other winner it
        // is dropped even if it was resolved.
        return new RuleAnalysis(
            winner,
            Math.Clamp(score, 0.0, 1.0),
            winner == "vermietungen" ? normalizedObject : winner == "handwerker" ? normalizedObject : null,
            alternatives,
            reason,
            sender);
    }

    // ── Hilfsfunktionen ───────────────────────────────────────────────────

    private static bool ContainsKeyword(string normText, string keyword)
    {
        string normKw = NormalizeForKeywords(keyword);
        if (normKw.Length == 0) return false;
        // Keywords of up to four normalised characters, such as "kita", "euer" or "bwa", need a
        // non-letter or the text edge on both sides, so "kur" does not match "kurz". Digits and
        // punctuation still count as boundaries.
        if (normKw.Length <= 4)
            return Regex.IsMatch(normText, @"(?<!\p{L})" + Regex.Escape(normKw) + @"(?!\p{L})", RegexOptions.CultureInvariant);
        // Longer keywords are an ordinal substring test, so "pension" also matches inside
        // "pensionskasse".
        return normText.Contains(normKw, StringComparison.Ordinal);
    }

    /// <summary>Normalisiert Text für Keyword-Suche: lower, trim, Umlaute gleichen.</summary>
    internal static string NormalizeForKeywords(string s)
    {
        if (string.IsNullOrEmpty(s))
            return string.Empty;
        // Lowercasing comes first, so uppercase Ä/Ö/Ü are mapped too. Example: "Außergewöhnliche"
        // becomes "aussergewoehnliche". Whitespace is left as it is.
        string t = s.ToLowerInvariant();
        // Umlaute normalisieren ohne System.Normalization (NET10)
        var sb = new System.Text.StringBuilder(t.Length + 8);
        foreach (char c in t)
        {
            switch (c)
            {
                case 'ä': sb.Append("ae"); break;
                case 'ö': sb.Append("oe"); break;
                case 'ü': sb.Append("ue"); break;
                case 'ß': sb.Append("ss"); break;
                default: sb.Append(c); break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Case-sensitive match for a company legal-form suffix. The trailing negative lookahead stops
    /// "AG" from matching inside "AGB", and \b stops it matching mid-word.
    /// </summary>
    private static readonly Regex _legalForm = new(
        @"\b(GmbH|AG|KG|OHG|UG|GbR|e\.\s?K\.|SE|Ltd|Inc|e\.\s?V\.|Co\.\s?KG|PartG)(?!\w)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Lines containing any of these strings are skipped as sender candidates; both sides are
    /// compared after EstFolders.NormalizeAddress.
    /// </summary>
    private static readonly string[] _ownFirmStrings =
    {
        "sander+wollny", "sander + wollny", "sander+woellny", "sander + woellny",
    };

    internal static string? ExtractSenderInternal(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        string[] lines = text.Split('\n');
        // Only the first 12 lines are searched, where a letterhead would appear. Trim also removes
        // a trailing '\r' from CRLF text.
        int limit = Math.Min(lines.Length, 12);
        for (int i = 0; i < limit; i++)
        {
            string trimmed = lines[i].Trim();
            if (trimmed.Length == 0)
                continue;
            if (IsOwnFirm(trimmed))
                continue;
            if (_legalForm.IsMatch(trimmed))
            {
                // The first non-own line with a legal form wins and is cut to at most 120
                // characters.
                string clean = trimmed.Length > 120 ? trimmed[..120] : trimmed;
                return clean.Trim();
            }
        }
        return null;
    }

    internal static bool IsOwnFirm(string line)
    {
        string normalized = EstFolders.NormalizeAddress(line);
        foreach (string own in _ownFirmStrings)
        {
            string normalizedOwn = EstFolders.NormalizeAddress(own);
            // A substring check, so the own-firm name anywhere in the line excludes the whole
            // line.
            if (normalized.Contains(normalizedOwn, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Case-insensitive label, either the umlaut or the "ue" spelling, then an optional ':' '-' or
    /// '–'. Group 1 captures the rest of that line.
    /// </summary>
    private static readonly Regex _serviceAddress = new(
        @"(?:leistungsort|leistungsadresse|ausf(?:ue|ü)hrungsort|ausgef(?:ue|ü)hrt\s+(?:in|an)|objekt|liegenschaft|adresse\s+der\s+baustelle)\s*[:\-–]?\s*([^\r\n]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    internal static string? ExtractServiceAddressInternal(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        // Only the first labelled occurrence in the text is used.
        var m = _serviceAddress.Match(text);
        if (m.Success && m.Groups.Count > 1)
        {
            string val = m.Groups[1].Value.Trim();
            if (val.Length > 0)
                return val;
        }
        return null;
    }
}
