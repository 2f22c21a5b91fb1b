// Stand-in for the feedback intake of the ZalroRen server, POST /auth/feedback.php?action=senden, as
// src/Core/Feedback.cs sends to it (JSON, or multipart with the file part "anhang"). Each message is
// stored in its own folder under the store folder (meldung.json, anhang.<ext>); the answer is 201, or
// {"error": code} with 400 (art, text_leer), 413 (text, anhang_gross) or 415 (anhang_typ).
using System.Text.Json;

namespace Norsavio.Server;

public static class FeedbackIntake
{
    const int MaxZeichen = 4000;
    const long MaxAnhangBytes = 5 * 1024 * 1024;
    static readonly string[] Arten = ["fehler", "wunsch", "frage"];
    static readonly Dictionary<string, string> Endungen = new()
    {
        ["image/png"] = ".png", ["image/jpeg"] = ".jpg", ["application/pdf"] = ".pdf",
    };

    public static void MapFeedback(this IEndpointRouteBuilder app, string store)
    {
        app.MapPost("/auth/feedback.php", async (HttpRequest req) =>
        {
            if (req.Query["action"] != "senden") return Fehler(404, "action");
            Dictionary<string, string> felder;
            IFormFile? anhang = null;
            try
            {
                if (req.HasFormContentType)
                {
                    var form = await req.ReadFormAsync();
                    felder = form.ToDictionary(k => k.Key, k => k.Value.ToString());
                    anhang = form.Files.GetFile("anhang");
                }
                else felder = await req.ReadFromJsonAsync<Dictionary<string, string>>() ?? new();
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException or InvalidDataException)
            {
                return Fehler(400, "invalid_request");
            }

            var text = felder.GetValueOrDefault("text")?.Trim() ?? "";
            if (!Arten.Contains(felder.GetValueOrDefault("art"))) return Fehler(400, "art");
            if (text.Length == 0) return Fehler(400, "text_leer");
            if (text.Length > MaxZeichen) return Fehler(413, "text");
            string? endung = null;
            if (anhang != null)
            {
                if (anhang.Length > MaxAnhangBytes) return Fehler(413, "anhang_gross");
                if (!Endungen.TryGetValue(anhang.ContentType, out endung)) return Fehler(415, "anhang_typ");
            }

            var id = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8];
            var dir = Path.Combine(store, id);
            Directory.CreateDirectory(dir);
            var meldung = new
            {
                felder,
                app = req.Headers["X-ZalroRen-App"].ToString(),
                mitAnmeldung = req.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal),
                anhang = anhang == null ? null : "anhang" + endung,
            };
            await File.WriteAllTextAsync(Path.Combine(dir, "meldung.json"),
                JsonSerializer.Serialize(meldung, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            if (anhang != null)
            {
                await using var ziel = File.Create(Path.Combine(dir, "anhang" + endung));
                await anhang.CopyToAsync(ziel);
            }
            return Results.Json(new { ok = true, id }, statusCode: 201);
        });
    }

    static IResult Fehler(int status, string code) => Results.Json(new { error = code }, statusCode: status);
}
