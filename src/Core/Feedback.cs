/*
 * Sends a user report (error, wish or question) over HTTP, along with version, platform and an
 * optional image or PDF attachment. SendenAsync checks the text and attachment locally first, then
 * fetches an access token. If fetching the token fails, the report goes out without one. The body
 * comes from the local function Inhalt and is posted through PostAsync; a 401 with a token
 * triggers one retry without it. Results reach the caller as null on success or a message string
 * built by Fehlertext from the status and the optional "error" detail in the response.
 */
using Norsavio.Auth;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Norsavio.Core;

/// <summary>
/// Sendet eine Fehlermeldung, einen Feature-Wunsch oder eine Frage aus Norsavio an den zentralen Feedback-Eingang.
/// Mitgeschickt werden die Version und die Plattform, auf Wunsch ein Anhang (Bild oder PDF).
/// Wer angemeldet ist, schickt seinen Anmeldeschlüssel mit, sonst geht die Meldung anonym durch.
/// </summary>
public static class Feedback
{
    /// <summary>
    /// The attachment's extension is lowercased before lookup, so ".PNG" passes; a path without an
    /// extension gives "" and is rejected.
    /// </summary>
    public static readonly string[] AnhangEndungen = [".png", ".jpg", ".jpeg", ".pdf"];

    /// <summary>
    /// These values go out unchanged as the "art" field; SendenAsync does not check them itself,
    /// and a server reply of 400 with detail "art" is mapped in Fehlertext.
    /// </summary>
    public const string ArtFehler = "fehler";
    public const string ArtWunsch = "wunsch";
    public const string ArtFrage = "frage";

    // Pfad des Feedback-Eingangs unter der Basisadresse der Anmeldung.
    private const string DefaultPath = "/auth/feedback.php?action=senden";

    /// <summary>
    /// Checked against the trimmed text in .NET chars (UTF-16 units), so surrounding whitespace
    /// does not count toward the limit.
    /// </summary>
    public const int MaxZeichen = 4000;

    /// <summary>
    /// 5 * 1024 * 1024 = 5,242,880 bytes, compared with the file length before the file is read.
    /// </summary>
    public const long MaxAnhangBytes = 5 * 1024 * 1024;

    /// <summary>
    /// One client shared by all sends; the 15-second timeout applies to each request, so a send
    /// with the 401 retry can take up to about 30 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public static string Url => MkConfig.Combine(MkConfig.AuthBaseUrl, DefaultPath);

    public static string Plattform
    {
        get
        {
            // Only Arm64 is told apart: every other architecture is reported as x64, and every OS
            // other than Windows or macOS as linux.
            var arch = RuntimeInformation.ProcessArchitecture;
            if (OperatingSystem.IsWindows()) return arch == Architecture.Arm64 ? "windows-arm64" : "windows-x64";
            if (OperatingSystem.IsMacOS()) return arch == Architecture.Arm64 ? "macos-arm64" : "macos-x64";
            return arch == Architecture.Arm64 ? "linux-arm64" : "linux-x64";
        }
    }

    public static string Version =>
        typeof(Feedback).Assembly.GetName().Version is { } v
            ? $"{v.Major}.{v.Minor}.{v.Build}"
            : "unbekannt";

    /// <summary>
    /// Schickt eine Meldung ab. Liefert <c>null</c>, wenn sie angekommen ist, sonst den Grund als deutschen Text.
    /// Eine vorhandene Anmeldung wird mitgeschickt; läuft der Anmeldeschlüssel ab, geht die Meldung
    /// einmal ohne durch, statt zu scheitern.
    /// </summary>
    public static async Task<string?> SendenAsync(string art, string text, string kontakt,
        string? anhangPfad = null, CancellationToken ct = default)
    {
        // A null text counts as empty, and the trimmed text is what gets sent.
        text = (text ?? "").Trim();
        if (text.Length == 0) return L.T("Bitte zuerst den Text der Meldung eintragen.");
        if (text.Length > MaxZeichen) return L.T("Die Meldung ist zu lang (höchstens 4000 Zeichen).");

        byte[]? anhang = null;
        string anhangName = "", anhangTyp = "";
        if (!string.IsNullOrWhiteSpace(anhangPfad))
        {
            var endung = Path.GetExtension(anhangPfad).ToLowerInvariant();
            if (Array.IndexOf(AnhangEndungen, endung) < 0)
                return L.T("Der Anhang muss ein Bild (PNG, JPG) oder ein PDF sein.");
            try
            {
                var fi = new FileInfo(anhangPfad);
                if (!fi.Exists) return L.T("Der Anhang ist nicht mehr da. Bitte neu auswählen.");
                if (fi.Length > MaxAnhangBytes) return L.T("Der Anhang ist zu groß (höchstens 5 MB).");
                // The whole file is held in memory because Inhalt may need the bytes twice, once
                // for each attempt.
                anhang = await File.ReadAllBytesAsync(anhangPfad, ct);
                anhangName = Path.GetFileName(anhangPfad);
                // Both .jpg and .jpeg map to image/jpeg.
                anhangTyp = endung == ".pdf" ? "application/pdf" : endung == ".png" ? "image/png" : "image/jpeg";
            }
            catch (Exception)
            {
                // Any exception while checking or reading the file, cancellation through ct
                // included, ends in this message.
                return L.T("Der Anhang konnte nicht gelesen werden. Bitte neu auswählen.");
            }
        }

        // Die Anmeldung ist freiwillig: ohne sie geht die Meldung anonym durch.
        var token = "";
        // Any failure while getting the token leaves it empty, so PostAsync sends no Authorization
        // header and the report goes out anonymously.
        try { token = await MkSession.GetAccessTokenAsync(ct); } catch (MkAuthException) { } catch (Exception) { }

        // The title joins product name, version and platform with middle dots.
        var titel = "Norsavio " + Version + " · " + Plattform;
        try
        {
            // Inhalt is called anew for each attempt because disposing the request in PostAsync
            // also disposes its content.
            var (status, body) = await PostAsync(Inhalt(), token, ct);

            // Abgelaufener Anmeldeschlüssel: einmal ohne Anmeldung wiederholen, statt mit 401 zu scheitern.
            if (status == 401 && !string.IsNullOrWhiteSpace(token))
                (status, body) = await PostAsync(Inhalt(), "", ct);

            // Any 2xx counts as delivered; every other status, including a 401 from the anonymous
            // retry, is turned into a message by Fehlertext.
            if (status is >= 200 and < 300) return null;
            return Fehlertext(status, body);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter matches only cancellations not requested through ct, which here means the
            // client's 15-second timeout.
            return L.T("Der Feedback-Eingang ist gerade nicht erreichbar. Bitte später erneut versuchen.");
        }
        catch (HttpRequestException)
        {
            return L.T("Keine Verbindung zu zalroren.me. Bitte später erneut versuchen.");
        }
        catch (Exception)
        {
            return L.T("Das Senden hat nicht geklappt. Bitte später erneut versuchen.");
        }

        // Builds the body from the captured locals: JSON without an attachment, multipart form
        // data with the same field names plus a file part when there is one.
        HttpContent Inhalt()
        {
            if (anhang == null)
            {
                var obj = new
                {
                    art,
                    text,
                    kontakt = (kontakt ?? "").Trim(),
                    tool = "Norsavio",
                    titel,
                    seite = "norsavio-desktop",
                    version = Version,
                    plattform = Plattform,
                };
                return new StringContent(JsonSerializer.Serialize(obj), Encoding.UTF8, "application/json");
            }

            var f = new MultipartFormDataContent
            {
                { new StringContent(art), "art" },
                { new StringContent(text, Encoding.UTF8), "text" },
            };
            f.Add(new StringContent((kontakt ?? "").Trim(), Encoding.UTF8), "kontakt");
            f.Add(new StringContent("Norsavio"), "tool");
            f.Add(new StringContent(titel, Encoding.UTF8), "titel");
            f.Add(new StringContent("norsavio-desktop"), "seite");
            f.Add(new StringContent(Version), "version");
            f.Add(new StringContent(Plattform), "plattform");
            var bild = new ByteArrayContent(anhang);
            bild.Headers.ContentType = new MediaTypeHeaderValue(anhangTyp);
            // The file part is named "anhang" plus the original extension, so the local file name
            // itself is not transmitted.
            f.Add(bild, "anhang", "anhang" + Path.GetExtension(anhangName));
            return f;
        }
    }

    /// <summary>
    /// Non-success statuses do not throw here; the numeric status and raw body are returned, while
    /// connection errors and timeouts propagate to SendenAsync.
    /// </summary>
    private static async Task<(int Status, string Body)> PostAsync(HttpContent content, string token, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, Url) { Content = content };
        // An empty or blank token means no bearer header, which is how the anonymous retry is
        // made.
        if (!string.IsNullOrWhiteSpace(token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Headers.TryAddWithoutValidation("X-ZalroRen-App", "norsavio");
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using var res = await Http.SendAsync(req, ct);
        var body = await res.Content.ReadAsStringAsync(ct);
        return ((int)res.StatusCode, body);
    }

    /// <summary>
    /// Reads an optional string property "error" as the detail. A blank body is parsed as "{}", and
    /// invalid JSON or a non-string value leaves the detail empty.
    /// </summary>
    private static string Fehlertext(int status, string body)
    {
        var detail = "";
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            if (doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                detail = e.GetString() ?? "";
        }
        catch { /* ungültige Antwort – Status-Text reicht */ }

        // Arms are tried top-down, so 413 with detail "anhang" wins before the plain 413. For
        // example, a 400 with detail "foo" matches no arm and falls through to the default text
        // carrying the status number.
        return status switch
        {
            401 => L.T("Die Anmeldung ist abgelaufen. Bitte unter Hilfe → Anmelden neu anmelden."),
            403 => L.T("Das Senden hat nicht geklappt. Bitte später erneut versuchen."),
            404 or 501 => L.T("Der Feedback-Eingang ist für Norsavio noch nicht freigeschaltet. Bitte schreibe an info@zalroren.me."),
            400 when detail == "art" => L.T("Bitte eine Art der Meldung auswählen."),
            400 when detail is "text_leer" or "text" => L.T("Bitte zuerst den Text der Meldung eintragen."),
            413 when detail is "anhang_gross" or "anhang" => L.T("Der Anhang ist zu groß (höchstens 5 MB)."),
            413 => L.T("Die Meldung ist zu lang (höchstens 4000 Zeichen)."),
            415 when detail == "anhang_typ" => L.T("Der Anhang wurde nicht erkannt. Bitte ein Bild (PNG, JPG) oder ein PDF wählen."),
            415 => L.T("Das Senden hat nicht geklappt. Bitte später erneut versuchen."),
            429 => L.T("Zu viele Meldungen in kurzer Zeit. Bitte später erneut versuchen."),
            503 => L.T("Der Feedback-Eingang ist gerade nicht erreichbar. Bitte später erneut versuchen."),
            _ => L.Tf("Der Feedback-Eingang hat mit Status {0} geantwortet. Bitte später erneut versuchen oder an info@zalroren.me schreiben.", status),
        };
    }
}
