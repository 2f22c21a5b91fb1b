using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Norsavio.Auth;

namespace Norsavio.Core.Ai;

/// <summary>
/// Gateway der Kanzlei („G-Tools (Kanzlei)“): OpenAI-kompatibler Chat unter dem Kontoserver
/// (<see cref="MkConfig.AuthBaseUrl"/>), angemeldet mit dem Zugangstoken der Sitzung. Anbieter und
/// Modell legt allein die Kanzlei fest, daher wird kein Modell gesendet.
/// </summary>
public sealed class KanzleiGatewayProvider : IAiProvider
{
    const string ChatPath = "/ki/v1/chat/completions";
    readonly AiProviderInfo _info = AiCatalog.Get(AiCatalog.KanzleiId);

    public string Id => _info.Id;
    public string DisplayName => _info.DisplayName;
    public bool SupportsOcr => false;
    public bool IsConfigured => MkSession.IsSignedIn;

    public async Task<string> CompleteAsync(IReadOnlyList<AiChatMessage> messages, double temperature = 0.2,
        int maxTokens = 1200, CancellationToken ct = default)
    {
        string token;
        try { token = await MkSession.GetAccessTokenAsync(ct).ConfigureAwait(false); }
        catch (MkAuthException ex)
        {
            throw new AiProviderException("Bitte zuerst bei ZalroRen anmelden. Die Anmeldung findest du unter Hilfe → Anmelden.", "not_signed_in", ex.Status, ex);
        }
        var root = await AiHttp.PostJsonAsync(MkConfig.Combine(MkConfig.AuthBaseUrl, ChatPath),
            AiHttp.ChatBody(null, messages, temperature, maxTokens),
            req => req.Headers.Authorization = new("Bearer", token),
            DisplayName, AiHttp.ChatTimeout, "Das Gateway der Kanzlei hat zu lange nicht geantwortet. Bitte versuche es erneut.",
            "Das Gateway der Kanzlei ist nicht erreichbar. Bitte prüfe die Internetverbindung.", ct).ConfigureAwait(false);
        return AiHttp.ChatContent(root, DisplayName);
    }

    public Task<AiOcrPage> OcrAsync(byte[] redactedPng, CancellationToken ct = default) =>
        throw new AiProviderException("G-Tools (Kanzlei) unterstützt keine KI-Texterkennung. Die lokale Texterkennung bleibt verfügbar.", "unsupported");
}
