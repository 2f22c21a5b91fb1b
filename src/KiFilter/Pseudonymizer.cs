using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace KiFilter;

/// <summary>
/// Lokale Erkennung personenbezogener Angaben vor dem Versand an ein Cloud-Modell. Jeder Fund wird
/// durch einen Platzhalter "[Kategorie n]" ersetzt; derselbe Originalwert bekommt denselben
/// Platzhalter. Gesucht wird auf den gefalteten Ansichten des <see cref="PrivacyNormalizer"/>, damit
/// Schreibweisen mit Lookalikes, Vollbreite oder fremden Ziffern ebenso gefunden werden; die
/// Fundstellen zeigen immer in den Eingabetext. Beträge und das Geschlecht (Herr/Frau) bleiben stehen.
/// </summary>
public static class Pseudonymizer
{
    const RegexOptions Opt = RegexOptions.CultureInvariant;
    const RegexOptions OptI = RegexOptions.CultureInvariant | RegexOptions.IgnoreCase;

    // Letters after folding: diacritics are gone, but ß and non-Latin letters can remain.
    const string Up = @"[A-Z]";
    const string Low = @"[a-zß]";
    const string NameWord = Up + Low + @"+(?:-" + Up + Low + "+)?";

    /// <summary>
    /// One detector: category label, pattern, and the group holding the value (0 = whole match).
    /// Order is priority: where finds overlap, the earlier detector wins.
    /// </summary>
    sealed record Detector(string Category, Regex Pattern, int Group = 0, Func<string, bool>? Accept = null);

    static readonly Detector[] Detectors =
    {
        new("E-Mail", new Regex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,}", Opt)),
        new("IBAN", new Regex(@"\b[A-Z]{2}\d{2}(?:[ ]?[A-Z0-9]{4}){2,7}(?:[ ]?[A-Z0-9]{1,3})?\b", Opt), 0, IsIban),
        new("USt-ID", new Regex(@"\b(?:DE[ ]?\d{3}[ ]?\d{3}[ ]?\d{3}|ATU[ ]?\d{8}|CHE[-. ]?\d{3}[. ]?\d{3}[. ]?\d{3}(?:[ ]?(?:MWST|TVA|IVA))?)\b", Opt)),
        new("AHV", new Regex(@"\b756[. ]?\d{4}[. ]?\d{4}[. ]?\d{2}\b", Opt)),
        new("Steuer-ID", new Regex(@"(?:Steuer-?\s?(?:ID|IdNr\.?|Identifikationsnummer|nummer|Nr\.?)|Identifikationsnummer|St\.?-?Nr\.?|IdNr\.?|TIN)\s*[:.]?\s*((?:\d[ /]?){10}\d|\d{2,3}/\d{3,4}/\d{4,5})\b", OptI), 1),
        new("Versicherungsnr.", new Regex(@"(?:(?:Sozial|Renten|Kranken)?versicherungs-?\s?(?:nummer|nr\.?|schein-?nr\.?)|Versichertennummer|Vers\.?-?\s?Nr\.?|SV-?Nr\.?|RV-?Nr\.?|KV-?Nr\.?)\s*[:.]?\s*([A-Z0-9](?:[A-Z0-9./ -]{4,20})[A-Z0-9])", OptI), 1, HasDigits),
        new("Versicherungsnr.", new Regex(@"\b\d{2}[ ]?\d{6}[ ]?[A-Z][ ]?\d{3}\b", Opt)),
        new("Kontonummer", new Regex(@"(?:Konto(?:-?\s?(?:nummer|nr\.?))?|Kto\.?(?:-?\s?Nr\.?)?)\s*[:.]?\s*(\d[\d ]{3,14}\d)\b", OptI), 1),
        new("Personalnr.", new Regex(@"(?:Personal-?\s?(?:nummer|nr\.?)|Pers\.?-?\s?Nr\.?|Mitarbeiter-?\s?(?:nummer|nr\.?))\s*[:.]?\s*([A-Z0-9][A-Z0-9/-]{2,15})", OptI), 1, HasDigits),
        new("Kundennummer", new Regex(@"(?:Kunden-?\s?(?:nummer|nr\.?)|Kd\.?-?\s?Nr\.?|Mandanten-?\s?(?:nummer|nr\.?))\s*[:.]?\s*([A-Z0-9][A-Z0-9/-]{2,15})", OptI), 1, HasDigits),
        new("Ausweis", new Regex(@"(?:(?:Personal)?ausweis-?\s?(?:nummer|nr\.?)?|Reisepass-?\s?(?:nummer|nr\.?)?|Pass-?\s?Nr\.?)\s*[:.]?\s*([A-Z0-9]{8,10})\b", OptI), 1, HasDigits),
        new("Kennzeichen", new Regex(@"(?:Kennzeichen|Kfz-?\s?Kennzeichen|amtl\.\s?Kennzeichen)\s*[:.]?\s*([A-Z]{1,3}[ -][A-Z]{1,2}[ ]?\d{1,4}[EH]?)\b", OptI), 1),
        new("Geburtsdatum", new Regex(@"(?:geb\.?(?:\s?am)?|geboren(?:\s?am)?|Geburtsdatum|Geb\.?-?\s?Datum|Geburtstag)\s*[:.]?\s*(\d{1,2}\.\s?\d{1,2}\.\s?(?:19|20)?\d{2})\b", OptI), 1),
        new("Telefon", new Regex(@"(?<![\w+])(?:\+\d{2,3}[ /-]?(?:\(0\)[ ]?)?\d{2,5}|\(?0\d{2,5}\)?)(?:[ /-]?\d{2,}){1,4}(?![\w])", Opt), 0, s => s.Count(char.IsDigit) >= 7),
        new("Adresse", new Regex(@"\b(?:" + Up + Low + @"+(?:[- ]" + Up + Low + @"+)*(?:stra(?:ß|ss)e|str\.|weg|gasse|allee|platz|ring|damm|ufer|chaussee|steig|pfad|markt|graben|kamp|zeile)|(?:Am|An der|Auf der|Im|In der|Zum|Zur)[ ]" + Up + Low + @"+)[ ]\d{1,4}\s?[a-z]?(?:\s?[-/]\s?\d{1,4}[a-z]?)?(?:,?\s*\n?\s*\d{4,5}\s" + Up + Low + @"+(?:[ -](?:an der |am |im )?" + Up + Low + "+)?)?", Opt)),
        new("Adresse", new Regex(@"\b" + Up + Low + @"+(?:[- ]" + Up + Low + @"+)*[ ](?:Str\.|Straße|Strasse|Weg|Gasse|Allee|Platz)[ ]\d{1,4}\s?[a-z]?(?:,?\s*\d{4,5}\s" + Up + Low + "+)?", Opt)),
        new("Firma", new Regex(@"\b(?!(?:Die|Der|Das|Den|Dem|Des|Bei|Von|Mit|An|Und|Firma|Fa\.|Sehr)[ ])(?:(?:" + Up + @"[\w&.'-]*|&|und)[ ]){1,4}(?:GmbH(?:\s?&\s?Co\.?\s?KG)?|gGmbH|AG|KGaA|KG|OHG|UG(?:\s?\(haftungsbeschrankt\))?|GbR|PartG(?:\s?mbB)?|e\.\s?V\.|eG|SE|mbH|Ltd\.?|Inc\.?|LLC|S\.A\.|SARL|Sarl|S\.a\.r\.l\.)(?![\w])", Opt)),
        new("Person", new Regex(@"\b(?:Herrn?|Frau|Hr\.|Fr\.|Mr\.|Mrs\.|Ms\.)[ ]+(?:(?:Dr\.|Prof\.|Dipl\.-?\w+\.?)[ ]+)*(" + NameWord + @"(?:[ ]" + NameWord + @"){0,2})", Opt), 1, NotStopword),
        new("Person", new Regex(@"\b(?:Dr\.|Prof\.)[ ]+(?:(?:Dr\.|med\.|jur\.|rer\.[ ]?nat\.)[ ]+)*(" + NameWord + @"(?:[ ]" + NameWord + @"){0,2})", Opt), 1, NotStopword),
        new("Person", new Regex(@"\b(?:Inhaber(?:in)?|Kontoinhaber(?:in)?|Name|Vorname|Nachname|Ansprechpartner(?:in)?|Geschaftsfuhrer(?:in)?|Mandant(?:in)?|Patient(?:in)?|Empfanger(?:in)?|Absender(?:in)?|Unterzeichner(?:in)?|Sachbearbeiter(?:in)?|Schuldner(?:in)?|Glaubiger(?:in)?|Mieter(?:in)?|Vermieter(?:in)?|Arbeitnehmer(?:in)?|vertreten durch|z\.[ ]?Hd\.?)[ ]*[:.]?[ ]*(" + NameWord + @"(?:[ ]" + NameWord + @"){0,2})", Opt), 1, NotStopword),
        new("Person", new Regex(@"\b(?:" + string.Join("|", FirstNames()) + @")(?:[ ]" + NameWord + @"){1,2}\b", Opt), 0, NotStopword),
    };

    /// <summary>Common first names; with a capitalised word after them they count as a person even without a title.</summary>
    static IEnumerable<string> FirstNames() =>
        ("Alexander Alexandra Andrea Andreas Angelika Anja Anna Anne Annika Anton Barbara Bastian Ben Benjamin Bernd Birgit Carla Carsten "
        + "Christian Christiane Christina Christine Christoph Claudia Daniel Daniela David Dennis Dieter Dirk Doris Elena Elias Elisabeth "
        + "Emil Emilia Emma Erik Eva Fabian Felix Finn Florian Frank Franziska Friedrich Gabriele Georg Gerhard Gisela Hannah Hans Heike "
        + "Heinz Helene Helga Helmut Hendrik Ingrid Jan Jana Jannik Jasmin Jens Johann Johanna Johannes Jonas Jorg Josef Julia Julian Jurgen "
        + "Karin Karl Katharina Kathrin Klaus Kerstin Lara Laura Lea Lena Leon Lisa Luca Lukas Manfred Manuela Marc Marco Maria Marie Marion "
        + "Mark Markus Martin Martina Mathias Matthias Max Maximilian Melanie Mia Michael Michaela Monika Nadine Nicole Niklas Nils Noah "
        + "Oliver Pascal Patrick Paul Peter Petra Philipp Rainer Ralf Renate Robert Roland Rolf Sabine Sandra Sara Sarah Sebastian Silke "
        + "Simon Sofia Sophie Stefan Stefanie Stephan Susanne Sven Swen Tanja Thomas Tim Tobias Torsten Ulrich Ursula Ute Uwe Vanessa "
        + "Werner Wolfgang Yvonne").Split(' ');

    /// <summary>Words that follow "Herr"/"Frau"/"Name:" without being a name.</summary>
    static readonly HashSet<string> Stopwords = new(StringComparer.OrdinalIgnoreCase)
    {
        "Der", "Die", "Das", "Den", "Dem", "Des", "Ein", "Eine", "Und", "Oder", "Mit", "Von", "Vom", "Zu", "Zur", "Zum", "Im", "In", "Am",
        "An", "Auf", "Aus", "Bei", "Fur", "Nach", "Ist", "Sind", "Hat", "Haben", "Wird", "Bitte", "Sehr", "Geehrte", "Geehrter",
        "Liebe", "Lieber", "Datum", "Seite", "Nummer", "Betrag", "Summe", "Gesamt", "Rechnung", "Kunde", "Kundin", "Firma",
    };

    static bool NotStopword(string value) => !Stopwords.Contains(value.Split(' ', '-')[0]);
    static bool HasDigits(string value) => value.Any(char.IsDigit);

    /// <summary>An IBAN counts with a valid check sum (ISO 13616, mod 97).</summary>
    static bool IsIban(string value)
    {
        var s = value.Replace(" ", "");
        if (s.Length < 15 || s.Length > 34) return false;
        var r = s[4..] + s[..4];
        int mod = 0;
        foreach (var c in r)
        {
            if (char.IsDigit(c)) mod = (mod * 10 + (c - '0')) % 97;
            else if (c is >= 'A' and <= 'Z') mod = (mod * 100 + (c - 'A' + 10)) % 97;
            else return false;
        }
        return mod == 1;
    }

    /// <summary>Finds personal details in <paramref name="text"/> and replaces them by placeholders.</summary>
    public static PseudonymizeResult Pseudonymize(string text)
    {
        text ??= "";
        if (text.Length == 0) return new PseudonymizeResult("", Array.Empty<Hit>());
        text = PrivacyNormalizer.SanitizeUtf16(text);

        // Candidate spans in the input text, from both folded views (the collapsed one joins words
        // split by soft hyphens or markers).
        var found = new List<(int Start, int Length, string Category, int Priority)>();
        foreach (var view in new[] { PrivacyNormalizer.Prepare(text), PrivacyNormalizer.PrepareCollapsed(text) })
        {
            for (int d = 0; d < Detectors.Length; d++)
            {
                var det = Detectors[d];
                foreach (Match m in det.Pattern.Matches(view.Normalized))
                {
                    var g = m.Groups[det.Group];
                    if (!g.Success || g.Length == 0) continue;
                    var value = g.Value.TrimEnd(' ', '.', ',', '-', '/');
                    if (value.Length == 0 || (det.Accept != null && !det.Accept(value))) continue;
                    var (s, l) = view.MapSpan(g.Index, value.Length);
                    if (l > 0) found.Add((s, l, det.Category, d));
                }
            }
        }

        // Overlaps: higher priority first, then the longer span.
        var kept = new List<(int Start, int Length, string Category)>();
        foreach (var f in found.OrderBy(f => f.Priority).ThenByDescending(f => f.Length).ThenBy(f => f.Start))
            if (!kept.Any(k => f.Start < k.Start + k.Length && k.Start < f.Start + f.Length))
                kept.Add((f.Start, f.Length, f.Category));

        // Further occurrences of a found value (e.g. a name repeated without its title) are found too.
        foreach (var k in kept.ToList())
        {
            var original = text.Substring(k.Start, k.Length);
            if (original.Length < 3) continue;
            int pos = 0;
            while ((pos = text.IndexOf(original, pos, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                int end = pos + original.Length;
                bool boundary = (pos == 0 || !char.IsLetterOrDigit(text[pos - 1])) && (end >= text.Length || !char.IsLetterOrDigit(text[end]));
                if (boundary && !kept.Any(x => pos < x.Start + x.Length && x.Start < end))
                    kept.Add((pos, original.Length, k.Category));
                pos = end;
            }
        }

        // Placeholders are numbered per category in order of appearance; equal originals (ignoring
        // case, lookalikes and spacing) share one.
        var numbers = new Dictionary<string, int>(StringComparer.Ordinal);
        var byValue = new Dictionary<string, string>(StringComparer.Ordinal);
        var hits = new List<Hit>();
        foreach (var k in kept.OrderBy(k => k.Start))
        {
            var original = text.Substring(k.Start, k.Length);
            var key = k.Category + "\u0001" + SameValueKey(original);
            if (!byValue.TryGetValue(key, out var placeholder))
            {
                numbers[k.Category] = numbers.GetValueOrDefault(k.Category) + 1;
                placeholder = "[" + k.Category + " " + numbers[k.Category] + "]";
                byValue[key] = placeholder;
            }
            hits.Add(new Hit(original, placeholder, k.Category, k.Start, k.Length));
        }

        var sb = new StringBuilder(text.Length);
        int at = 0;
        foreach (var h in hits)
        {
            sb.Append(text, at, h.Start - at).Append(h.Placeholder);
            at = h.End;
        }
        sb.Append(text, at, text.Length - at);
        return new PseudonymizeResult(sb.ToString(), hits);
    }

    /// <summary>Comparison key of a value: folded, lower case, letters and digits only.</summary>
    internal static string SameValueKey(string value)
    {
        var folded = PrivacyNormalizer.Fold(value ?? "").ToLowerInvariant();
        var sb = new StringBuilder(folded.Length);
        foreach (var c in folded)
            if (char.IsLetterOrDigit(c)) sb.Append(c);
        return sb.ToString();
    }

    static readonly Regex PlaceholderToken = new(@"\[[^\[\]\r\n]{1,60}\]", Opt);

    /// <summary>
    /// Puts the originals back for the placeholders in a model answer; with
    /// <paramref name="onlyPlaceholders"/> only for those.
    /// </summary>
    public static string Deanonymize(string text, IReadOnlyDictionary<string, string> map,
        IReadOnlyCollection<string>? onlyPlaceholders = null)
    {
        if (string.IsNullOrEmpty(text) || map == null || map.Count == 0) return text ?? "";
        var only = onlyPlaceholders == null ? null : new HashSet<string>(onlyPlaceholders, StringComparer.OrdinalIgnoreCase);
        return PlaceholderToken.Replace(text, m =>
        {
            if (only != null && !only.Contains(m.Value)) return m.Value;
            return TryGet(map, m.Value, out var original) ? original : m.Value;
        });
    }

    /// <summary>The placeholders of <paramref name="map"/> that occur in <paramref name="text"/>.</summary>
    public static IReadOnlyCollection<string> PlaceholdersOccurringIn(string text, IReadOnlyDictionary<string, string> map)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(text) || map == null) return result;
        foreach (var key in map.Keys)
            if (key.Length > 0 && text.Contains(key, StringComparison.OrdinalIgnoreCase))
                result.Add(key);
        return result;
    }

    /// <summary>
    /// Adds the placeholders of one filter run to the conversation's map. Each run numbers from 1,
    /// so a placeholder already standing for another original is renumbered, and a known original
    /// keeps its earlier placeholder; <paramref name="filteredText"/> is returned with the same
    /// renaming.
    /// </summary>
    public static string MergeIntoSession(Dictionary<string, string> session, IReadOnlyDictionary<string, string> map,
        string filteredText)
    {
        filteredText ??= "";
        if (session == null || map == null || map.Count == 0) return filteredText;
        var rename = new Dictionary<string, string>(StringComparer.Ordinal);
        // First the originals the conversation already knows: they keep their earlier placeholder.
        var open = new List<(string Placeholder, string Original)>();
        foreach (var (placeholder, original) in map)
        {
            var known = session.FirstOrDefault(kv => string.Equals(kv.Value, original, StringComparison.Ordinal)
                                                     && SameLabel(kv.Key, placeholder));
            if (known.Key != null) rename[placeholder] = known.Key;
            else open.Add((placeholder, original));
        }
        // Then the new ones: a placeholder still free keeps its name, a taken one gets the next free number.
        var taken = new HashSet<string>(session.Keys, StringComparer.OrdinalIgnoreCase);
        foreach (var (placeholder, original) in open)
            if (!TryGet(session, placeholder, out _)) taken.Add(placeholder);
        foreach (var (placeholder, original) in open)
        {
            if (!TryGet(session, placeholder, out var other) || string.Equals(other, original, StringComparison.Ordinal))
            {
                session[placeholder] = original;
                continue;
            }
            var target = NextFree(placeholder, taken);
            taken.Add(target);
            session[target] = original;
            rename[placeholder] = target;
        }
        foreach (var key in rename.Where(kv => string.Equals(kv.Key, kv.Value, StringComparison.Ordinal)).Select(kv => kv.Key).ToList())
            rename.Remove(key);
        if (rename.Count == 0) return filteredText;
        // One pass over the tokens, so "[Person 1]"→"[Person 2]" and "[Person 2]"→"[Person 3]" cannot chain.
        return PlaceholderToken.Replace(filteredText, m => rename.TryGetValue(m.Value, out var t) ? t : m.Value);
    }

    static readonly Regex Numbered = new(@"^\[(.+?)\s+(\d+)\]$", Opt);

    static bool SameLabel(string a, string b)
    {
        var ma = Numbered.Match(a);
        var mb = Numbered.Match(b);
        return ma.Success && mb.Success ? ma.Groups[1].Value == mb.Groups[1].Value : string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    static string NextFree(string placeholder, HashSet<string> taken)
    {
        var m = Numbered.Match(placeholder);
        var label = m.Success ? m.Groups[1].Value : placeholder.Trim('[', ']');
        for (int n = m.Success ? int.Parse(m.Groups[2].Value) + 1 : 2; ; n++)
        {
            var candidate = "[" + label + " " + n + "]";
            if (!taken.Contains(candidate)) return candidate;
        }
    }

    static bool TryGet(IReadOnlyDictionary<string, string> map, string key, out string value)
    {
        if (map.TryGetValue(key, out value!)) return true;
        foreach (var kv in map)
            if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)) { value = kv.Value; return true; }
        value = "";
        return false;
    }
}
