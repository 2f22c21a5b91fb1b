// Stand-in for the ZalroRen account service (sign-in and session renewal), which is not rebuilt here.
// MkAuthService and SsoMkAuthProvider use it: every sign-in is refused with a German message, so
// Norsavio stays signed out and without Pro. Only a test's own call of GrantForTest makes it answer
// with a paid account.
namespace Norsavio.Auth;

internal static class MkStandIn
{
    static MkAuthResult? _granted;

    /// <summary>Nur für Tests: der Dienst kennt danach ein bezahltes Konto, freigeschaltet bis <paramref name="until"/>.</summary>
    internal static void GrantForTest(DateTimeOffset until) =>
        _granted = new MkAuthResult("at-" + Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow.AddHours(1),
            "rt-" + Guid.NewGuid().ToString("N"), "Testkonto", "test@example.org", true, until);

    /// <summary>Nur für Tests: der Dienst vergisst das Konto wieder.</summary>
    internal static void RevokeForTest() => _granted = null;

    internal static Task<MkAuthResult> SignInAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return _granted is { } g
            ? Task.FromResult(g)
            : Task.FromException<MkAuthResult>(new MkServiceResponseException(
                "Die Anmeldung bei ZalroRen steht in dieser Ausgabe nicht zur Verfügung. Norsavio bleibt ohne Konto und ohne Pro.",
                "access_denied", 403));
    }

    internal static Task<MkAuthResult> RefreshAsync(string refreshToken, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return _granted is { } g && g.RefreshToken == refreshToken
            ? Task.FromResult(g)
            : Task.FromException<MkAuthResult>(new MkServiceResponseException(
                "Die Sitzung ist dem Anmeldedienst nicht bekannt.", "invalid_grant", 400));
    }
}
