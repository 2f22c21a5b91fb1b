using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Norsavio.Core.Ai;

/// <summary>OpenAI-kompatible Chat-Completions (OpenAI, lokale Server wie LM Studio/Ollama): <c>POST {Basis}/chat/completions</c>.</summary>
public sealed class OpenAiCompatProvider : IAiProvider
{
    readonly AiProviderInfo _info;
    readonly string _key, _baseUrl, _model;

    public OpenAiCompatProvider(AiProviderInfo info, string? apiKey, string? baseUrl, string? model)
    {
        _info = info;
        _key = (apiKey ?? "").Trim();
        _baseUrl = (baseUrl ?? "").Trim();
        _model = (model ?? "").Trim();
    }

    public string Id => _info.Id;
    public string DisplayName => _info.DisplayName;
    public bool SupportsOcr => false;

    /// <summary>Ein frei eingetragener Endpunkt braucht Basis-URL und Modell, der Schlüssel ist optional (lokale Server); vorbelegte Anbieter brauchen den Schlüssel.</summary>
    public bool IsConfigured => _baseUrl.Length > 0 && _model.Length > 0 && (!_info.UrlIsPreset || _key.Length > 0);

    public async Task<string> CompleteAsync(IReadOnlyList<AiChatMessage> messages, double temperature = 0.2,
        int maxTokens = 1200, CancellationToken ct = default)
    {
        if (!IsConfigured)
            throw new AiProviderException(_info.UrlIsPreset
                ? "Der API-Schlüssel für " + DisplayName + " fehlt. Bitte trage ihn in den Einstellungen unter „KI-Funktionen“ ein."
                : "Für den OpenAI-kompatiblen Endpunkt fehlen Basis-URL oder Modell. Bitte trage sie in den Einstellungen unter „KI-Funktionen“ ein.", "invalid_request");
        var root = await AiHttp.PostJsonAsync(AiHttp.Join(_baseUrl, "chat/completions"),
            AiHttp.ChatBody(_model, messages, temperature, maxTokens),
            req => { if (_key.Length > 0) req.Headers.Authorization = new("Bearer", _key); },
            DisplayName, AiHttp.ChatTimeout, DisplayName + " hat zu lange nicht geantwortet. Bitte versuche es erneut.", null, ct)
            .ConfigureAwait(false);
        return AiHttp.ChatContent(root, DisplayName);
    }

    public Task<AiOcrPage> OcrAsync(byte[] redactedPng, CancellationToken ct = default) =>
        throw new AiProviderException(DisplayName + " unterstützt keine KI-Texterkennung. Die lokale Texterkennung bleibt verfügbar.", "unsupported");
}
