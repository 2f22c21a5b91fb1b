namespace Norsavio.Core.Ai;

/// <summary>Beschreibt einen AI-Anbieter mit seinen Standardwerten.</summary>
public sealed record AiProviderInfo(
    string Id,
    string DisplayName,
    AiProviderKind Kind,
    string DefaultBaseUrl,
    string DefaultModel,
    bool SupportsOcr,
    bool UrlIsPreset,
    string LogoId);
