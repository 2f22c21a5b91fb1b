namespace Norsavio.Auth;

/// <summary>Adresse des Konto-Servers (Anmeldung, Feedback, Web-Werkzeuge).</summary>
public static class MkConfig
{
    public const string DefaultAuthBaseUrl = "https://zalroren.me";

    /// <summary>Umgebungsvariable NORSAVIO_AUTH_URL, sonst https://zalroren.me.</summary>
    public static string AuthBaseUrl =>
        Environment.GetEnvironmentVariable("NORSAVIO_AUTH_URL") is { } u && !string.IsNullOrWhiteSpace(u)
            ? u.Trim()
            : DefaultAuthBaseUrl;

    /// <summary>Basis und Pfad mit genau einem „/“ dazwischen; eine Query im Pfad bleibt erhalten.</summary>
    public static string Combine(string baseUrl, string path) =>
        (baseUrl ?? "").TrimEnd('/') + "/" + (path ?? "").TrimStart('/');
}
