namespace Norsavio.Auth;

/// <summary>Antwort des Konto-Dienstes auf Anmeldung oder Erneuerung.</summary>
public sealed record MkAuthResult(
    string AccessToken,
    DateTimeOffset AccessTokenExpiresAt,
    string RefreshToken,
    string DisplayName,
    string? Email,
    bool Pro,
    DateTimeOffset? EntitlementExpiresAt);

/// <summary>Ein Anmeldeweg (Konto oder SSO). Fehlerantworten des Servers kommen als
/// <see cref="MkServiceResponseException"/>, andere Anmeldefehler als <see cref="MkAuthException"/>.</summary>
public interface IMkAuthProvider
{
    /// <summary>Kennung, unter der die Sitzung gespeichert wird („mk“, „sso“).</summary>
    string Id { get; }

    /// <summary>Interaktive Anmeldung.</summary>
    Task<MkAuthResult> SignInAsync(CancellationToken ct);

    /// <summary>Sitzung mit dem Erneuerungsschlüssel beim Dienst bestätigen und erneuern.</summary>
    Task<MkAuthResult> RefreshAsync(string refreshToken, CancellationToken ct);
}
