using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using KiFilter;

namespace Norsavio.Core.Ai;

/// <summary>Letzte Prüfung vor dem Versand: steht noch ein Original im ausgehenden Text?</summary>
public static class AiPrivacy
{
    /// <summary>True, wenn kein Original eines Fundes mehr im ausgehenden Text zu lesen ist.</summary>
    public static bool OutgoingHidesOriginals(string outgoing, PseudonymizeResult result)
    {
        if (result == null) return true;
        // Every hit counts, since PlaceholderToOriginal keeps only the first original per placeholder.
        var placeholders = result.Hits.Select(h => h.Placeholder).Concat(result.PlaceholderToOriginal.Keys);
        return Hides(outgoing, placeholders, result.Hits.Select(h => h.Original));
    }

    /// <summary>True, wenn keines der Originale der Zuordnung mehr im ausgehenden Text zu lesen ist; eine leere Zuordnung gilt als erfüllt.</summary>
    public static bool OutgoingHidesOriginals(string outgoing, IReadOnlyDictionary<string, string> placeholderToOriginal)
    {
        if (placeholderToOriginal == null || placeholderToOriginal.Count == 0) return true;
        return Hides(outgoing, placeholderToOriginal.Keys, placeholderToOriginal.Values);
    }

    static readonly Regex Bracketed = new(@"\[[^\[\]\r\n]{1,60}\]", RegexOptions.CultureInvariant);

    static bool Hides(string outgoing, IEnumerable<string> placeholders, IEnumerable<string> originals)
    {
        // Text inside the placeholders themselves is not read as an original.
        var known = new HashSet<string>(placeholders, StringComparer.OrdinalIgnoreCase);
        var text = Bracketed.Replace(outgoing ?? "", m => known.Contains(m.Value) ? " " : m.Value);
        var words = " " + Skeleton(text, keepSpaces: true) + " ";
        var compact = Skeleton(text, keepSpaces: false);
        foreach (var original in originals)
        {
            if (string.IsNullOrWhiteSpace(original)) continue;
            var w = Skeleton(original, keepSpaces: true);
            if (w.Length == 0) continue;
            // Numbers (IBAN, phone, IDs) are compared without any separators, so a changed grouping
            // still counts; words are compared as whole words, so "Max" does not hit "maximal".
            if (original.Count(char.IsDigit) >= 5)
            {
                var c = Skeleton(original, keepSpaces: false);
                if (c.Length > 0 && compact.Contains(c, StringComparison.Ordinal)) return false;
            }
            else if (words.Contains(" " + w + " ", StringComparison.Ordinal)) return false;
        }
        return true;
    }

    /// <summary>
    /// Comparison form: folded by the privacy normalizer, lower case, TR39 skeleton per character
    /// (so "1" reads as "l" and "rn" as "m"), and every run of other characters as one space
    /// (or none).
    /// </summary>
    static string Skeleton(string s, bool keepSpaces)
    {
        var folded = PrivacyNormalizer.Fold(s).ToLowerInvariant();
        var sb = new StringBuilder(folded.Length);
        foreach (var rune in folded.EnumerateRunes())
        {
            var piece = Tr39Confusables.TryMap(rune.Value, out var mapped) ? mapped.ToLowerInvariant() : rune.ToString();
            foreach (var c in piece)
            {
                if (char.IsLetterOrDigit(c)) sb.Append(c);
                else if (keepSpaces && sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
            }
        }
        return sb.ToString().Trim();
    }
}
