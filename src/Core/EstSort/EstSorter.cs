/*
 * Sorts a receipt's text into a folder, plus an optional rental object, through a cascade. A
 * learned sender rule wins first. Then comes rule analysis, where a matching service address moves
 * a handwerker receipt to vermietungen. An optional AI provider is asked only when the rule score
 * stays below the threshold. Text for the AI is pseudonymised and checked twice before it is sent,
 * and object addresses go out only as obj-N tokens, which are mapped back from the reply. Every
 * failed AI step falls back to the rule result marked for review. Accept and Skip turn a user's
 * decision into a final classification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using Norsavio.Core.Ai;
using KiFilter;

namespace Norsavio.Core.EstSort;

public sealed record EstAlternative(string FolderId, string? ObjectName, double Confidence);

public sealed record EstClassification(
    string FolderId,
    string? ObjectName,
    double Confidence,
    string Reason,
    bool NeedsReview,
    IReadOnlyList<EstAlternative> Alternatives,
    string? Sender,
    string Source)
{
    /// <summary>How the folder was found ("rule", "learned", "address", "ai", "filter", "skip", "error").</summary>
    public string Kind => Source;
}

public sealed class EstSortOptions
{
    /// <summary>
    /// Scores at or above this value are accepted without review; lower scores go to the AI step or
    /// to review.
    /// </summary>
    public double Threshold { get; init; } = 0.7;
    public IReadOnlyList<string> Objects { get; init; } = EstFolders.DefaultObjects;
    public bool AiEnabled { get; init; }
    public IAiProvider? Ai { get; init; }
    public EstLearnedStore? Learned { get; init; }
    public CancellationToken CancellationToken { get; init; }
}

public static class EstSorter
{
    private const string Unsortiert = "unsortiert";
    private const string Vermietungen = "vermietungen";

    public static EstClassification Classify(string text, EstSortOptions? options = null)
    {
        options ??= new EstSortOptions();
        // Empty or whitespace-only text returns unsortiert with review before any sender, rule or
        // AI step runs.
        if (string.IsNullOrWhiteSpace(text))
        {
            return new EstClassification(Unsortiert, null, 0, "Kein Text erfasst.", true,
                Array.Empty<EstAlternative>(), null, "rule");
        }

        var sender = EstSortRules.ExtractSenderInternal(text);
        // A learned sender rule skips rule analysis and returns a fixed 0.92 with no review. A
        // record whose FolderId is not a known folder is ignored, and classification goes on.
        if (sender is not null && options.Learned is not null)
        {
            var record = options.Learned.FindSender(sender);
            if (record is not null && EstFolders.TryById(record.FolderId, out var folder))
            {
                // A stored object is dropped when the learned folder does not allow objects.
                var obj = folder.AllowsObjects ? record.ObjectName : null;
                return new EstClassification(folder.Id, obj, 0.92,
                    "Gelernte Absender-Regel.", false, Array.Empty<EstAlternative>(), sender, "learned");
            }
        }

        var analysis = EstSortRules.Analyze(text, options);

        // Handwerker: Leistungsadresse im Beleg gegen Objekte prüfen.
        if (analysis.BestFolderId == "handwerker" && analysis.BestObject is null)
        {
            var address = EstSortRules.ExtractServiceAddressInternal(text);
            if (address is not null)
            {
                var matched = EstFolders.MatchObject(address, options.Objects);
                if (matched is not null)
                    analysis = analysis with { BestObject = matched };
            }
        }

        // With no folder found, the AI is not asked. The result is unsortiert with review, keeping
        // the rules' reason and the sender.
        if (analysis.BestFolderId is null)
        {
            return new EstClassification(Unsortiert, null, 0, analysis.Reason, true,
                Array.Empty<EstAlternative>(), sender, "rule");
        }

        var source = "rule";
        // Example: rules give handwerker at 0.8 and an object matched. The folder becomes
        // vermietungen with that object and keeps 0.8, handwerker is listed first as an
        // alternative at 0.8, and older vermietungen and handwerker alternatives are dropped so
        // none repeats.
        if (analysis.BestFolderId == "handwerker" && analysis.BestObject is not null)
        {
            var alts = new List<EstAlternative> { new("handwerker", null, analysis.BestScore) };
            foreach (var a in analysis.Alternatives)
                if (a.FolderId != Vermietungen && a.FolderId != "handwerker")
                    alts.Add(a);

            analysis = analysis with
            {
                BestFolderId = Vermietungen,
                Reason = "Leistungsadresse entspricht einem Vermietungsobjekt.",
                Alternatives = alts
            };
            source = "address";
        }

        var confidence = analysis.BestScore;
        // The comparison is inclusive: with the default 0.7, a score of exactly 0.7 passes without
        // review.
        if (confidence >= options.Threshold)
        {
            return new EstClassification(analysis.BestFolderId!, analysis.BestObject, confidence,
                analysis.Reason, false, analysis.Alternatives, sender, source);
        }

        // The AI is tried only when it is enabled and a provider is set. Whatever
        // TryClassifyWithAi returns, including its fallbacks, is returned as it is.
        if (options.AiEnabled && options.Ai is not null)
        {
            var ai = TryClassifyWithAi(text, options, sender, analysis);
            if (ai is not null) return ai;
        }

        // Without the AI, the rule result is returned with review, its alternatives padded so the
        // user has choices.
        var alternatives = NormalizeAlternatives(analysis);
        return new EstClassification(analysis.BestFolderId!, analysis.BestObject, confidence,
            analysis.Reason, true, alternatives, sender, "rule");
    }

    public static EstClassification Accept(
        EstClassification current,
        string folderId,
        string? objectName,
        EstSortOptions? options = null)
    {
        options ??= new EstSortOptions();
        var folder = EstFolders.ById(folderId);
        // The object is trimmed, blank becomes null, and it is discarded for folders that do not
        // allow objects.
        var obj = folder.AllowsObjects ? (string.IsNullOrWhiteSpace(objectName) ? null : objectName.Trim()) : null;

        // A sender rule is stored only when a learned store is present and the classification
        // carries a non-empty sender.
        if (options.Learned is not null && current.Sender is { Length: > 0 } sender)
            options.Learned.AddSenderRule(sender, folder.Id, obj);

        // Confidence is raised to at least the learned-rule value: 0.4 becomes 0.92, while 0.97
        // stays.
        var confidence = Math.Max(current.Confidence, 0.92);
        return new EstClassification(folder.Id, obj, confidence, "Vom Nutzer bestätigt.", false,
            Array.Empty<EstAlternative>(), current.Sender, "learned");
    }

    /// <summary>The id when it names one of the fixed folders, else null (a new object).</summary>
    public static string? FixedFolderId(string id) => EstFolders.TryById(id, out var f) ? f.Id : null;

    public static EstClassification Skip(EstClassification current) =>
        new(Unsortiert, null, 0, "Übersprungen.", false, Array.Empty<EstAlternative>(), current.Sender, "skip");

    public static string? ExtractSender(string? text) => EstSortRules.ExtractSenderInternal(text);

    public static string? ExtractServiceAddress(string? text) => EstSortRules.ExtractServiceAddressInternal(text);

    /// <summary>
    /// The text is UTF-16 sanitised and then pseudonymised. The result goes into outgoing only if
    /// AiPrivacy confirms that no originals remain; otherwise outgoing is empty and the method
    /// returns false.
    /// </summary>
    public static bool TryBuildAiPrompt(string? text, out string outgoing, out PseudonymizeResult filter)
    {
        filter = Pseudonymizer.Pseudonymize(PrivacyNormalizer.SanitizeUtf16(text ?? string.Empty));
        outgoing = filter.Text ?? string.Empty;
        if (!AiPrivacy.OutgoingHidesOriginals(outgoing, filter.PlaceholderToOriginal))
        {
            outgoing = string.Empty;
            return false;
        }
        return true;
    }

    private static EstClassification? TryClassifyWithAi(
        string text,
        EstSortOptions options,
        string? sender,
        RuleAnalysis ruleAnalysis)
    {
        var ct = options.CancellationToken;
        bool prepared;
        string outgoing;
        PseudonymizeResult filter;
        // An exception in the privacy filter counts as failure, so nothing is sent.
        try
        {
            prepared = TryBuildAiPrompt(text, out outgoing, out filter);
        }
        catch
        {
            prepared = false;
            outgoing = string.Empty;
            // filter is not read on this path, because the method returns just below.
            filter = null!;
        }
        if (!prepared)
        {
            // The filter fallback keeps the rule's folder, object and score, marks review and uses
            // source "filter".
            return new EstClassification(
                ruleAnalysis.BestFolderId ?? Unsortiert,
                ruleAnalysis.BestObject,
                ruleAnalysis.BestScore,
                "Der Datenschutzfilter konnte Originale nicht vollständig entfernen. Es wurde nichts gesendet.",
                true,
                NormalizeAlternatives(ruleAnalysis),
                sender,
                "filter");
        }

        // Tokens are built first so the prompt lists obj-N ids instead of the addresses
        // themselves.
        var objectTokens = BuildObjectTokens(options.Objects);

        // unsortiert is left out of the allowed ids, matching the parser, which rejects it.
        var folders = EstFolders.All.Where(f => f.Id != Unsortiert).ToList();
        var sb = new StringBuilder();
        sb.AppendLine("Du klassifizierst einen deutschen Steuerbeleg. Antworte ausschließlich mit JSON.");
        sb.AppendLine("Format:");
        sb.AppendLine("{\"folderId\":\"...\",\"object\":null,\"confidence\":0.0,\"reason\":\"...\",\"alternatives\":[{\"folderId\":\"...\",\"confidence\":0.0}]}");
        sb.AppendLine("Erlaubte folderId-Werte:");
        foreach (var f in folders)
            sb.AppendLine($"- {f.Id}");
        sb.AppendLine("Erlaubte Objekt-Kennungen (nur für 'vermietungen'):");
        foreach (var (token, _) in objectTokens)
            sb.AppendLine($"- {token}");
        sb.AppendLine("Setze 'object' auf eine dieser Kennungen oder auf null. Gib keine Adressen, Namen oder Kennungen anderer Art aus.");
        sb.AppendLine("Belegtext:");
        sb.AppendLine(outgoing);

        var promptSafe = sb.ToString();
        // The whole prompt is checked again, since folder ids, tokens and instructions were added
        // after the first check on the receipt text alone.
        if (!AiPrivacy.OutgoingHidesOriginals(promptSafe, filter.PlaceholderToOriginal))
        {
            return new EstClassification(
                ruleAnalysis.BestFolderId ?? Unsortiert,
                ruleAnalysis.BestObject,
                ruleAnalysis.BestScore,
                "Der Datenschutzfilter konnte Originale nicht vollständig entfernen. Es wurde nichts gesendet.",
                true,
                NormalizeAlternatives(ruleAnalysis),
                sender,
                "filter");
        }

        var messages = new[]
        {
            new AiChatMessage("system", "Du bist ein Klassifikator. Antworte nur mit gültigem JSON, ohne Erklärtext."),
            new AiChatMessage("user", promptSafe),
        };

        string response;
        try
        {
            // Blocks on the async call. Any exception, cancellation included, falls back to the
            // rule result with review and source "rule".
            response = options.Ai!.CompleteAsync(messages, 0.0, 400, ct).GetAwaiter().GetResult();
        }
        catch { return new EstClassification(ruleAnalysis.BestFolderId ?? Unsortiert, ruleAnalysis.BestObject, ruleAnalysis.BestScore, "KI nicht erreichbar.", true, NormalizeAlternatives(ruleAnalysis), sender, "rule"); }

        return ParseAiResponse(response, sender, ruleAnalysis, options, objectTokens);
    }

    /// <summary>
    /// Numbering counts only non-blank entries: ["A", "", "B"] gives obj-1 for A and obj-2 for B.
    /// </summary>
    private static IReadOnlyList<(string token, string address)> BuildObjectTokens(IReadOnlyList<string> objects)
    {
        var list = new List<(string token, string address)>(objects.Count);
        for (var i = 0; i < objects.Count; i++)
        {
            var address = objects[i];
            if (string.IsNullOrWhiteSpace(address)) continue;
            var token = "obj-" + (list.Count + 1);
            list.Add((token, address));
        }
        return list;
    }

    /// <summary>
    /// Tries, in order, a token match ignoring case, an address match ignoring case, then equal
    /// NormalizeAddress forms. Anything unmatched gives null, leaving the object empty.
    /// </summary>
    private static string? ResolveObject(
        string candidate,
        IReadOnlyList<(string token, string address)> tokens,
        IReadOnlyList<string> objects)
    {
        var trimmed = candidate.Trim();
        if (trimmed.Length == 0) return null;

        foreach (var (token, address) in tokens)
        {
            if (string.Equals(token, trimmed, StringComparison.OrdinalIgnoreCase))
                return address;
        }

        foreach (var address in objects)
        {
            if (string.Equals(address, trimmed, StringComparison.OrdinalIgnoreCase))
                return address;
            if (EstFolders.NormalizeAddress(address) == EstFolders.NormalizeAddress(trimmed))
                return address;
        }

        return null;
    }

    private static EstClassification ParseAiResponse(
        string response,
        string? sender,
        RuleAnalysis fallback,
        EstSortOptions options,
        IReadOnlyList<(string token, string address)> objectTokens)
    {
        // Every fallback for a bad response keeps the rule result, marks review and uses source
        // "rule".
        if (string.IsNullOrWhiteSpace(response))
            return new EstClassification(fallback.BestFolderId ?? Unsortiert, fallback.BestObject, fallback.BestScore, "KI-Antwort leer.", true, NormalizeAlternatives(fallback), sender, "rule");

        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(response);
        }
        catch
        {
            return new EstClassification(fallback.BestFolderId ?? Unsortiert, fallback.BestObject, fallback.BestScore, "KI-Antwort nicht parsebar.", true, NormalizeAlternatives(fallback), sender, "rule");
        }

        using (doc)
        {
            var root = doc.RootElement;
            if (!root.TryGetProperty("folderId", out var folderEl) || folderEl.ValueKind != JsonValueKind.String)
                return new EstClassification(fallback.BestFolderId ?? Unsortiert, fallback.BestObject, fallback.BestScore, "KI-Antwort ohne folderId.", true, NormalizeAlternatives(fallback), sender, "rule");
            var folderId = folderEl.GetString() ?? string.Empty;
            // An unknown id, or unsortiert itself, is refused as the AI's answer.
            if (!EstFolders.TryById(folderId, out var folder) || folder.Id == Unsortiert)
                return new EstClassification(fallback.BestFolderId ?? Unsortiert, fallback.BestObject, fallback.BestScore, "KI-Antwort mit unbekannter folderId.", true, NormalizeAlternatives(fallback), sender, "rule");

            string? obj = null;
            // The object is read only for folders that allow objects and only when it is a string;
            // a null or other value leaves it empty.
            if (folder.AllowsObjects && root.TryGetProperty("object", out var objEl) && objEl.ValueKind == JsonValueKind.String)
            {
                var raw = objEl.GetString();
                if (!string.IsNullOrWhiteSpace(raw))
                    obj = ResolveObject(raw!, objectTokens, options.Objects);
            }

            var confidence = 0.0;
            if (root.TryGetProperty("confidence", out var confEl) && confEl.ValueKind == JsonValueKind.Number)
                confidence = confEl.GetDouble();
            // A missing or non-numeric confidence counts as 0 and so needs review under any
            // positive threshold. Values are clamped, so 1.4 becomes 1.
            confidence = Math.Clamp(confidence, 0d, 1d);

            // A fixed reason text is used; the response's reason property is not read.
            var reason = "KI-Klassifikation.";
            var alternatives = new List<EstAlternative>();
            // Bad alternatives are skipped without error. Those kept always have a null object.
            if (root.TryGetProperty("alternatives", out var alts) && alts.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in alts.EnumerateArray())
                {
                    if (el.ValueKind != JsonValueKind.Object) continue;
                    if (!el.TryGetProperty("folderId", out var afEl) || afEl.ValueKind != JsonValueKind.String) continue;
                    var af = afEl.GetString();
                    if (string.IsNullOrEmpty(af)) continue;
                    if (!EstFolders.TryById(af, out var afFolder) || afFolder.Id == Unsortiert) continue;
                    var ac = 0.0;
                    if (el.TryGetProperty("confidence", out var acEl) && acEl.ValueKind == JsonValueKind.Number)
                        ac = acEl.GetDouble();
                    ac = Math.Clamp(ac, 0d, 1d);
                    alternatives.Add(new EstAlternative(afFolder.Id, null, ac));
                }
            }

            var needs = confidence < options.Threshold;
            return new EstClassification(folder.Id, obj, confidence, reason, needs, alternatives, sender, "ai");
        }
    }

    private static IReadOnlyList<EstAlternative> NormalizeAlternatives(RuleAnalysis analysis)
    {
        // Two or more alternatives are returned unchanged. Fewer are padded with other folders at
        // confidence 0, skipping unsortiert, the best folder and ones already listed, until three
        // entries exist or the folders run out. For example, one alternative gains two more.
        if (analysis.Alternatives.Count >= 2) return analysis.Alternatives;

        var result = new List<EstAlternative>(analysis.Alternatives);
        foreach (var f in EstFolders.All)
        {
            if (f.Id == Unsortiert || f.Id == analysis.BestFolderId) continue;
            var has = false;
            foreach (var a in result)
                if (a.FolderId == f.Id) { has = true; break; }
            if (!has)
            {
                result.Add(new EstAlternative(f.Id, null, 0));
                if (result.Count >= 3) break;
            }
        }
        return result;
    }
}
