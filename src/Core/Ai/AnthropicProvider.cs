using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Norsavio.Core.Ai;

/// <summary>Anthropic Messages-API: <c>POST {Basis}/v1/messages</c>, Systemnachrichten im Feld <c>system</c>.</summary>
public sealed class AnthropicProvider : IAiProvider
{
    const string ApiVersion = "2023-06-01";
    readonly AiProviderInfo _info;
    readonly string _key, _baseUrl, _model;

    public AnthropicProvider(AiProviderInfo info, string? apiKey, string? baseUrl, string? model)
    {
        _info = info;
        _key = (apiKey ?? "").Trim();
        _baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? info.DefaultBaseUrl : baseUrl.Trim();
        _model = string.IsNullOrWhiteSpace(model) ? info.DefaultModel : model.Trim();
    }

    public string Id => _info.Id;
    public string DisplayName => _info.DisplayName;
    public bool SupportsOcr => false;
    public bool IsConfigured => _key.Length > 0 && _baseUrl.Length > 0 && _model.Length > 0;

    public async Task<string> CompleteAsync(IReadOnlyList<AiChatMessage> messages, double temperature = 0.2,
        int maxTokens = 1200, CancellationToken ct = default)
    {
        if (!IsConfigured)
            throw new AiProviderException("Der API-Schlüssel für " + DisplayName + " fehlt. Bitte trage ihn in den Einstellungen unter „KI-Funktionen“ ein.", "invalid_request");
        var system = string.Join("\n\n", messages.Where(m => m.Role == "system").Select(m => m.Content));
        // The API wants alternating user/assistant turns, so consecutive turns of one role are joined.
        var turns = new List<(string Role, StringBuilder Text)>();
        foreach (var m in messages.Where(m => m.Role != "system"))
        {
            var role = m.Role == "assistant" ? "assistant" : "user";
            if (turns.Count > 0 && turns[^1].Role == role) turns[^1].Text.Append("\n\n").Append(m.Content);
            else turns.Add((role, new StringBuilder(m.Content)));
        }
        var arr = new JsonArray();
        foreach (var t in turns)
            arr.Add(new JsonObject { ["role"] = t.Role, ["content"] = t.Text.ToString() });
        var body = new JsonObject
        {
            ["model"] = _model,
            ["max_tokens"] = maxTokens,
            ["temperature"] = temperature,
        };
        if (system.Length > 0) body["system"] = system;
        body["messages"] = arr;
        var root = await AiHttp.PostJsonAsync(AiHttp.Join(_baseUrl, "v1/messages"), body,
            req => { req.Headers.Add("x-api-key", _key); req.Headers.Add("anthropic-version", ApiVersion); },
            DisplayName, AiHttp.ChatTimeout, DisplayName + " hat zu lange nicht geantwortet. Bitte versuche es erneut.", null, ct)
            .ConfigureAwait(false);
        if (root["content"] is not JsonArray parts)
            throw new AiProviderException("Die Antwort von " + DisplayName + " konnte nicht gelesen werden.", "invalid_response");
        var sb = new StringBuilder();
        foreach (var p in parts)
            if ((string?)p?["type"] == "text" && p?["text"] is JsonValue v && v.TryGetValue<string>(out var s)) sb.Append(s);
        return sb.ToString();
    }

    public Task<AiOcrPage> OcrAsync(byte[] redactedPng, CancellationToken ct = default) =>
        throw new AiProviderException(DisplayName + " unterstützt keine KI-Texterkennung. Die lokale Texterkennung bleibt verfügbar.", "unsupported");
}
