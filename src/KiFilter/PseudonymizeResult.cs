/*
 * Bundles pseudonymized text with its hits and derives a lookup from each placeholder back to its
 * original value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace KiFilter;

public sealed class PseudonymizeResult
{
    public PseudonymizeResult(string text, IReadOnlyList<Hit> hits)
    {
        Text = text;
        Hits = hits;
        // Grouping makes repeated placeholders one key, keeping the first hit's original, so
        // ToDictionary does not throw on duplicates.
        PlaceholderToOriginal = hits
            .GroupBy(h => h.Placeholder, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Original, StringComparer.Ordinal);
    }

    public string Text { get; }
    public IReadOnlyList<Hit> Hits { get; }
    public IReadOnlyDictionary<string, string> PlaceholderToOriginal { get; }

    /// Kompat-Alias für PlaceholderToOriginal
    public IReadOnlyDictionary<string, string> Mapping => PlaceholderToOriginal;
}
