namespace Norsavio.Auth;

/// <summary>Anmelde-Konfiguration dieser Installation. Ohne Vorgabe: Anmeldung über das Konto, kein SSO.</summary>
public sealed class AppConfig
{
    public bool SsoEnabled { get; init; }

    public static AppConfig Load() => new();
}
