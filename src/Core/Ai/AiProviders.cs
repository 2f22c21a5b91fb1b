namespace Norsavio.Core.Ai;

/// <summary>Erzeugt den Anbieter zu einer Kennung mit Schlüssel, Basis-URL und Modell aus den Einstellungen.</summary>
public static class AiProviders
{
    /// <summary>Der in den Einstellungen gewählte Anbieter, bei jedem Zugriff neu gelesen.</summary>
    public static IAiProvider Current => Create(AppSettings.AiProviderId);

    /// <summary>Anbieter mit den gespeicherten Werten; der Kanzlei-Weg braucht keine.</summary>
    public static IAiProvider Create(string id) =>
        AiCatalog.IsKanzlei(id)
            ? new KanzleiGatewayProvider()
            : Create(id, AppSettings.GetAiApiKey(id), AppSettings.GetAiBaseUrl(id), AppSettings.GetAiModel(id));

    /// <summary>Anbieter mit den übergebenen (auch ungespeicherten) Werten; leere Felder nehmen die Vorgaben des Katalogs.</summary>
    public static IAiProvider Create(string id, string? apiKey, string? baseUrl, string? model)
    {
        if (AiCatalog.IsKanzlei(id)) return new KanzleiGatewayProvider();
        var info = AiCatalog.Get(id);
        var url = string.IsNullOrWhiteSpace(baseUrl) ? info.DefaultBaseUrl : baseUrl.Trim();
        var mod = string.IsNullOrWhiteSpace(model) ? info.DefaultModel : model.Trim();
        return info.Kind switch
        {
            AiProviderKind.Mistral => new MistralProvider(info, apiKey, url, mod),
            AiProviderKind.Anthropic => new AnthropicProvider(info, apiKey, url, mod),
            _ => new OpenAiCompatProvider(info, apiKey, url, mod),
        };
    }
}
