/*
 * Asks an AI provider, boundary by boundary, whether a scanned page starts a new invoice, and
 * returns the boundaries answered with JA as cut positions. SuggestCutsAsync picks candidate
 * boundaries and builds a prompt from both adjoining pages using Zeilen. It pseudonymizes the
 * prompt and skips a boundary when AiPrivacy.OutgoingHidesOriginals rejects the text or the
 * provider call throws.
 */
using System.Text;
using KiFilter;
using Norsavio.Core.Ai;
using static KiFilter.PrivacyNormalizer;

namespace Norsavio.Core;

/// <summary>
/// Premium-Baustein KI-Rechnungsaufteilung: fragt die KI an Seitengrenzen, ob die folgende
/// Seite eine neue Rechnung beginnt.
/// </summary>
public static class InvoiceAi
{
    /// <summary>
    /// Befragt die KI zu jeder ausgewählten Grenze (alle oder nur die unsicheren). Antwortet
    /// sie mit JA, wird dort ein Schnitt vorgeschlagen.
    /// </summary>
    public static async Task<List<int>> SuggestCutsAsync(
        InvoiceSplitResult r, Norsavio.Core.Ai.IAiProvider? ai, bool alleGrenzen,
        CancellationToken ct = default)
    {
        var schnitte = new List<int>();
        if (ai == null || r.Pages.Count < 2) return schnitte;

        var kandidaten = new List<int>();
        // A boundary is numbered by the 1-based page after it, so 3 pages give boundaries 2 and 3;
        // without alleGrenzen, boundary 3 is kept only if Unsure contains 2.
        for (int grenze = 2; grenze <= r.Pages.Count; grenze++)
            if (alleGrenzen || r.Unsure.Contains(grenze - 1))
                kandidaten.Add(grenze);
        if (kandidaten.Count == 0) return schnitte;

        foreach (int grenze in kandidaten)
        {
            ct.ThrowIfCancellationRequested();
            // Boundary 2 compares page index 0 with page index 1.
            string vor = Zeilen(r.Pages[grenze - 2]);
            string nach = Zeilen(r.Pages[grenze - 1]);
            // A boundary with an empty side is never sent and never cut.
            if (vor.Length == 0 || nach.Length == 0) continue;
            var frage = new StringBuilder();
            frage.AppendLine("Zwei aufeinanderfolgende Seiten eines gescannten Rechnungsstapels.");
            frage.AppendLine("Prüfe, ob die zweite Seite den Anfang einer NEUEN Rechnung bildet.");
            frage.AppendLine("Antworte ausschließlich mit JA oder NEIN.");
            frage.AppendLine();
            frage.AppendLine($"Seite {grenze - 1} (Ende des bisherigen Belegs):");
            frage.AppendLine(vor);
            frage.AppendLine();
            frage.AppendLine($"Seite {grenze} (möglicher neuer Beleg):");
            frage.AppendLine(nach);
            var kontext = Pseudonymizer.Pseudonymize(SanitizeUtf16(frage.ToString()));
            if (!AiPrivacy.OutgoingHidesOriginals(kontext.Text, kontext)) continue;
            string antwort;
            try
            {
                antwort = await ai.CompleteAsync(new[]
                {
                    new AiChatMessage("system",
                        "Du ordnest Rechnungen in einem Scanstapel. Antworte nur mit JA oder NEIN."),
                    new AiChatMessage("user", kontext.Text)
                }, 0.0, 8, ct).ConfigureAwait(false);
            }
            catch { continue; }
            // Trimming turns "ja." into "JA"; the cut stored is the 0-based index of the earlier
            // page, so boundary 2 yields cut 0.
            if (!string.IsNullOrWhiteSpace(antwort) &&
                antwort.Trim().Trim('.', '!').ToUpperInvariant().StartsWith("JA", StringComparison.Ordinal))
                schnitte.Add(grenze - 2);
        }
        return schnitte;
    }

    private static string Zeilen(InvoicePage p)
    {
        // Lines are ordered by Y, falling back to the raw page text when none has content; only
        // the first eight trimmed non-empty lines go into the prompt.
        var lines = string.Join("\n", p.Features.Lines
            .OrderBy(l => l.Y).Select(l => l.Text).Where(x => !string.IsNullOrWhiteSpace(x)));
        if (lines.Length == 0) lines = p.Features.Text ?? "";
        return string.Join("\n", lines.Split('\n').Select(x => x.Trim())
            .Where(x => x.Length > 0).Take(8));
    }
}
