using System;
using System.Collections.Generic;
using System.Linq;

namespace Norsavio.Core.Ai;

/// <summary>Die wählbaren KI-Anbieter mit ihren Standardwerten und die Umsetzung gespeicherter Anbieter-Kennungen.</summary>
public static class AiCatalog
{
    public const string DefaultId = "mistral";
    public const string KanzleiId = "gtools-kanzlei";

    /// <summary>Anbieter mit eigenem Schlüssel (Felder für Schlüssel, Modell und Basis-URL).</summary>
    public static IReadOnlyList<AiProviderInfo> All { get; } = new[]
    {
        new AiProviderInfo("mistral", "Mistral AI", AiProviderKind.Mistral,
            "https://api.mistral.ai", "mistral-small-latest", SupportsOcr: true, UrlIsPreset: true, LogoId: "mistral"),
        new AiProviderInfo("anthropic", "Anthropic Claude", AiProviderKind.Anthropic,
            "https://api.anthropic.com", "claude-sonnet-4-5", SupportsOcr: false, UrlIsPreset: true, LogoId: "anthropic"),
        new AiProviderInfo("openai", "OpenAI", AiProviderKind.OpenAiCompat,
            "https://api.openai.com/v1", "gpt-4o-mini", SupportsOcr: false, UrlIsPreset: true, LogoId: "openai"),
        new AiProviderInfo("openai-compat", "OpenAI-kompatibel", AiProviderKind.OpenAiCompat,
            "", "", SupportsOcr: false, UrlIsPreset: false, LogoId: "openai-compat"),
    };

    /// <summary>Das Gateway der Kanzlei: Anbieter und Modell legt die Kanzlei fest, daher kein eigener Eintrag in <see cref="All"/>.</summary>
    static readonly AiProviderInfo Kanzlei = new(KanzleiId, "G-Tools (Kanzlei)", AiProviderKind.OpenAiCompat,
        "", "", SupportsOcr: false, UrlIsPreset: true, LogoId: "gtools");

    /// <summary>Einträge der Auswahlliste; der Kanzlei-Weg steht nur mit Freischaltung (zuerst) darin.</summary>
    public static IEnumerable<AiProviderInfo> ForUi(bool proUnlocked) =>
        proUnlocked ? All.Prepend(Kanzlei) : All;

    public static bool IsKanzlei(string? id) => string.Equals(id, KanzleiId, StringComparison.Ordinal);

    /// <summary>Nur genaue Kennungen aus <see cref="All"/>; aus ihnen werden Dateinamen gebildet.</summary>
    public static bool IsKnown(string? id) => id != null && All.Any(p => p.Id == id);

    /// <summary>Eintrag zu einer Kennung; unbekannte Kennungen liefern den Standardanbieter.</summary>
    public static AiProviderInfo Get(string? id) =>
        IsKanzlei(id) ? Kanzlei : All.FirstOrDefault(p => p.Id == id) ?? All.First(p => p.Id == DefaultId);

    /// <summary>
    /// Wirksame Kennung zu einer gespeicherten: bekannte Kennungen und der Kanzlei-Weg bleiben;
    /// "openai-compat" mit der Basis-URL eines vorbelegten Anbieters wird zu diesem Anbieter;
    /// leer oder unbekannt wird zum Standardanbieter.
    /// </summary>
    public static string Migrate(string? storedId, string? legacyCompatBaseUrl)
    {
        var id = (storedId ?? "").Trim();
        if (IsKanzlei(id)) return id;
        if (id == "openai-compat" && !string.IsNullOrWhiteSpace(legacyCompatBaseUrl))
        {
            var preset = All.FirstOrDefault(p => p.Id != "openai-compat" && p.DefaultBaseUrl.Length > 0
                                                 && SameEndpoint(legacyCompatBaseUrl!, p.DefaultBaseUrl));
            if (preset != null) return preset.Id;
        }
        return IsKnown(id) ? id : DefaultId;
    }

    /// <summary>Kennung zum Speichern.</summary>
    public static string Normalize(string? id)
    {
        var s = (id ?? "").Trim();
        return IsKanzlei(s) || IsKnown(s) ? s : DefaultId;
    }

    /// <summary>Gleicher Endpunkt: Schema und Host ohne Groß-/Kleinschreibung, Pfad ohne abschließenden Schrägstrich.</summary>
    public static bool SameEndpoint(string a, string b)
    {
        a = (a ?? "").Trim().TrimEnd('/');
        b = (b ?? "").Trim().TrimEnd('/');
        if (Uri.TryCreate(a, UriKind.Absolute, out var ua) && Uri.TryCreate(b, UriKind.Absolute, out var ub))
            return string.Equals(ua.Scheme, ub.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(ua.Host, ub.Host, StringComparison.OrdinalIgnoreCase)
                && ua.Port == ub.Port
                && string.Equals(ua.AbsolutePath.TrimEnd('/'), ub.AbsolutePath.TrimEnd('/'), StringComparison.Ordinal)
                && ua.Query == ub.Query;
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
