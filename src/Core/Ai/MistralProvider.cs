using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Norsavio.Core.Ai;

/// <summary>Mistral AI: Chat unter <c>{Basis}/v1/chat/completions</c>, Texterkennung (Mistral OCR) unter <c>{Basis}/v1/ocr</c>.</summary>
public sealed class MistralProvider : IAiProvider
{
    const string OcrModel = "mistral-ocr-latest";
    const string Name = "Mistral AI";
    readonly AiProviderInfo _info;
    readonly string _key, _baseUrl, _model;

    public MistralProvider(AiProviderInfo info, string? apiKey, string? baseUrl, string? model)
    {
        _info = info;
        _key = (apiKey ?? "").Trim();
        _baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? info.DefaultBaseUrl : baseUrl.Trim();
        _model = string.IsNullOrWhiteSpace(model) ? info.DefaultModel : model.Trim();
    }

    public string Id => _info.Id;
    public string DisplayName => _info.DisplayName;
    public bool SupportsOcr => _info.SupportsOcr;
    public bool IsConfigured => _key.Length > 0;

    const string MissingKey = "Der Mistral-API-Schlüssel fehlt. Bitte trage ihn in den Einstellungen unter „KI-Funktionen“ ein.";

    public async Task<string> CompleteAsync(IReadOnlyList<AiChatMessage> messages, double temperature = 0.2,
        int maxTokens = 1200, CancellationToken ct = default)
    {
        if (!IsConfigured) throw new AiProviderException(MissingKey, "invalid_request");
        var root = await AiHttp.PostJsonAsync(AiHttp.Join(_baseUrl, "v1/chat/completions"),
            AiHttp.ChatBody(_model, messages, temperature, maxTokens),
            req => req.Headers.Authorization = new("Bearer", _key),
            Name, AiHttp.ChatTimeout, "Mistral AI hat zu lange nicht geantwortet. Bitte versuche es erneut.",
            "Mistral AI ist nicht erreichbar. Bitte prüfe die Internetverbindung.", ct).ConfigureAwait(false);
        return AiHttp.ChatContent(root, Name);
    }

    public async Task<AiOcrPage> OcrAsync(byte[] redactedPng, CancellationToken ct = default)
    {
        if (!IsConfigured) throw new AiProviderException(MissingKey, "invalid_request");
        if (redactedPng == null || redactedPng.Length == 0)
            throw new AiProviderException("Das geschwärzte Seitenbild ist leer.", "invalid_request");
        var body = new JsonObject
        {
            ["model"] = OcrModel,
            ["document"] = new JsonObject
            {
                ["type"] = "image_url",
                ["image_url"] = "data:image/png;base64," + Convert.ToBase64String(redactedPng),
            },
        };
        var root = await AiHttp.PostJsonAsync(AiHttp.Join(_baseUrl, "v1/ocr"), body,
            req => req.Headers.Authorization = new("Bearer", _key),
            Name, AiHttp.OcrTimeout, "Die KI-Texterkennung hat zu lange gedauert. Bitte versuche es erneut.",
            "Mistral AI ist nicht erreichbar. Bitte prüfe die Internetverbindung.", ct).ConfigureAwait(false);
        if (root["pages"] is not JsonArray pages)
            throw new AiProviderException("Die Antwort von Mistral AI konnte nicht gelesen werden.", "invalid_response");
        if (pages.Count == 0 || pages[0] is not JsonObject page)
            throw new AiProviderException("Mistral AI hat keine OCR-Seite geliefert.", "invalid_response");
        var markdown = page["markdown"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
        if (string.IsNullOrWhiteSpace(markdown))
            throw new AiProviderException("Mistral AI hat keine Texterkennung geliefert.", "invalid_response");
        // Mistral OCR gives the page as Markdown without text boxes; AiOcrWords lays the lines out.
        return new AiOcrPage(markdown, Array.Empty<AiOcrBlock>());
    }
}
