using System.IO;
using System.Text.Json;

namespace Norsavio.Auth;

/// <summary>
/// Die Konto-Sitzung. Gespeichert wird sie im Einstellungsordner (sitzung.json, nur für den Benutzer lesbar):
/// Anmeldeweg, Erneuerungsschlüssel, Name und E-Mail. Die Freischaltung (Pro und ihr Ende) kommt allein
/// aus der Antwort des Konto-Dienstes in diesem Lauf; eine gespeicherte Sitzung wird beim Start im
/// Hintergrund beim Dienst bestätigt. Pro gilt nur für eine gespeicherte Sitzung mit bezahlter,
/// nicht abgelaufener Freischaltung.
/// </summary>
public static class MkSession
{
    const string FileName = "sitzung.json";
    static readonly object Gate = new();

    sealed record Stored(string Provider, string RefreshToken, string DisplayName, string? Email);

    static Stored? _stored;
    static MkAuthResult? _live;
    static Timer? _expiryTimer;

    /// <summary>Nach Anmeldung, Abmeldung, Erneuerung und Ablauf; kann außerhalb des UI-Threads kommen.</summary>
    public static event Action? Changed;

    static string FilePath => Path.Combine(MkAiAutoEnable.SettingsDir(), FileName);

    public static bool IsSignedIn => _stored != null;

    public static bool IsPro =>
        _stored != null && _live is { Pro: true, EntitlementExpiresAt: { } end } && end > DateTimeOffset.UtcNow;

    public static string DisplayName => _stored?.DisplayName ?? "";

    public static string? AccountEmail => _stored?.Email;

    public static DateTimeOffset? EntitlementExpiresAt => _stored != null ? _live?.EntitlementExpiresAt : null;

    /// <summary>Gespeicherte Sitzung laden und im Hintergrund bestätigen. Wirft nie, blockiert nicht.</summary>
    public static void Initialize()
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            var s = JsonSerializer.Deserialize<Stored>(File.ReadAllText(FilePath));
            if (s == null || string.IsNullOrEmpty(s.RefreshToken)) return;
            lock (Gate) { _stored = s; _live = null; }
            _ = Task.Run(async () =>
            {
                try { await RefreshAsync(CancellationToken.None); }
                catch (Exception ex) { KiFehlerLog.Write(ex); }
            });
        }
        catch { }
    }

    /// <summary>Gültiger Zugangsschlüssel, bei Bedarf erneuert. Ohne Sitzung: <see cref="MkAuthException"/>.</summary>
    public static async Task<string> GetAccessTokenAsync(CancellationToken ct = default)
    {
        if (_stored == null)
            throw new MkAuthException("Nicht angemeldet. Die Anmeldung findest du unter Hilfe → Anmelden.", "nicht_angemeldet");
        if (_live is { } live && live.AccessTokenExpiresAt > DateTimeOffset.UtcNow.AddSeconds(30))
            return live.AccessToken;
        return (await RefreshAsync(ct)).AccessToken;
    }

    /// <summary>Anmelden über <paramref name="provider"/> (null = Vorgabe aus <see cref="AppConfig"/>),
    /// Sitzung speichern, <see cref="Changed"/> melden.</summary>
    public static async Task SignInAsync(IMkAuthProvider? provider = null, CancellationToken ct = default)
    {
        provider ??= AppConfig.Load().SsoEnabled ? new SsoMkAuthProvider(allowInteractive: true) : new MkAuthService();
        var r = await provider.SignInAsync(ct);
        ct.ThrowIfCancellationRequested();
        Set(provider.Id, r);
    }

    public static Task SignOutAsync()
    {
        Clear();
        return Task.CompletedTask;
    }

    static async Task<MkAuthResult> RefreshAsync(CancellationToken ct)
    {
        var s = _stored ?? throw new MkAuthException("Nicht angemeldet.", "nicht_angemeldet");
        MkAuthResult r;
        try { r = await ProviderFor(s.Provider).RefreshAsync(s.RefreshToken, ct); }
        catch (MkAuthException ex) when (ex.Code is "invalid_grant" or "invalid_token" or "token_ungueltig"
                                         or "sitzung_abgelaufen" or "unauthorized" or "access_denied")
        {
            // Der Dienst kennt die Sitzung nicht (mehr): abmelden.
            Clear();
            throw new MkAuthException("Die Anmeldung ist abgelaufen. Bitte unter Hilfe → Anmelden neu anmelden.",
                "sitzung_abgelaufen", ex.Status, ex);
        }
        // Eine Abmeldung während der Erneuerung bleibt bestehen.
        if (!ReferenceEquals(_stored, s)) throw new MkAuthException("Nicht angemeldet.", "nicht_angemeldet");
        Set(s.Provider, r);
        return r;
    }

    static IMkAuthProvider ProviderFor(string id) =>
        id == "sso" ? new SsoMkAuthProvider(allowInteractive: false) : new MkAuthService();

    static void Set(string provider, MkAuthResult r)
    {
        var s = new Stored(provider, r.RefreshToken, r.DisplayName ?? "", r.Email);
        lock (Gate)
        {
            _stored = s;
            _live = r;
            try
            {
                Directory.CreateDirectory(MkAiAutoEnable.SettingsDir());
                File.WriteAllText(FilePath, JsonSerializer.Serialize(s));
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(FilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            catch { }
            // Ende der Freischaltung melden (der Zeitgeber trägt höchstens gut 49 Tage; danach erneut).
            _expiryTimer?.Dispose();
            _expiryTimer = null;
            if (r.EntitlementExpiresAt is { } end && end > DateTimeOffset.UtcNow)
            {
                var due = end - DateTimeOffset.UtcNow + TimeSpan.FromSeconds(1);
                if (due > TimeSpan.FromDays(49)) due = TimeSpan.FromDays(49);
                _expiryTimer = new Timer(_ => Raise(), null, due, Timeout.InfiniteTimeSpan);
            }
        }
        Raise();
    }

    static void Clear()
    {
        lock (Gate)
        {
            _stored = null;
            _live = null;
            _expiryTimer?.Dispose();
            _expiryTimer = null;
            try { File.Delete(FilePath); } catch { }
        }
        Raise();
    }

    static void Raise()
    {
        try { MkAiSettings.Apply(); } catch { }
        Changed?.Invoke();
    }
}
