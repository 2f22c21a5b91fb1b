using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Norsavio.Core.Ai;

/// <summary>Verfügbare KI-Anbieter (HLD §1.2 AI, ai.providers). OpenAI-kompatibel
/// umfasst OpenAI/Mistral/lokale Server (LM Studio/Ollama) per Base-URL.</summary>
public enum AiProviderKind { Mistral, Anthropic, OpenAiCompat }

/// <summary>Gemeinsame Schnittstelle der KI-Anbieter (Chat-Completion und OCR).</summary>
public interface IAiProvider
{
    string Id { get; }
    string DisplayName { get; }
    /// <summary>
    /// When false, callers should route OCR elsewhere rather than call OcrAsync.
    /// </summary>
    bool SupportsOcr { get; }
    bool IsConfigured { get; }

    /// <summary>
    /// Defaults ask for low-variance output (temperature 0.2) capped at 1200 tokens; callers
    /// needing longer or more varied answers must pass both explicitly.
    /// </summary>
    Task<string> CompleteAsync(IReadOnlyList<AiChatMessage> messages, double temperature = 0.2,
        int maxTokens = 1200, CancellationToken ct = default);

    /// <summary>OCR auf einer bereits geschwärzten Seite (PNG).</summary>
    Task<AiOcrPage> OcrAsync(byte[] redactedPng, CancellationToken ct = default);
}
