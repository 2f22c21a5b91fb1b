// Stand-in for the AI model services the providers in src/Core/Ai call: OpenAI-compatible and Mistral
// chat (POST /v1/chat/completions, also under /ki/v1/… as the Kanzlei gateway, which wants a bearer
// token), Anthropic messages (POST /v1/messages) and Mistral OCR (POST /v1/ocr). There is no model:
// a chat answers with the last user message it received, in the reply shape of that API; OCR reads
// the sent page image with the local Tesseract. Every request is recorded (GET /ai/received lists
// them, DELETE /ai/received forgets them) so a test can see what left the program.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Norsavio.Server;

public static class AiEndpoints
{
    public sealed record Received(string Path, string? Authorization, string? ApiKey, string Body);

    static readonly ConcurrentQueue<Received> Log = new();

    public static void MapAi(this IEndpointRouteBuilder app)
    {
        // Unlike the OpenAI API, which answers 401 when no key is sent, this route accepts a
        // request with any Authorization header or none.
        app.MapPost("/v1/chat/completions", (HttpRequest req) => Chat(req, needsToken: false));
        app.MapPost("/ki/v1/chat/completions", (HttpRequest req) => Chat(req, needsToken: true));
        app.MapPost("/v1/messages", Messages);
        app.MapPost("/v1/ocr", Ocr);
        app.MapGet("/ai/received", () => Results.Json(Log.ToArray()));
        app.MapDelete("/ai/received", () => { Log.Clear(); return Results.NoContent(); });
    }

    static async Task<(JsonNode? Body, IResult? Error)> ReadAsync(HttpRequest req)
    {
        using var reader = new StreamReader(req.Body);
        var text = await reader.ReadToEndAsync();
        Log.Enqueue(new Received(req.Path, req.Headers.Authorization.FirstOrDefault(), req.Headers["x-api-key"].FirstOrDefault(), text));
        try { return (JsonNode.Parse(text), null); }
        catch (JsonException) { return (null, Results.Json(new { error = new { message = "invalid JSON" } }, statusCode: 400)); }
    }

    /// <summary>Text of the last user turn; content may be a string or a list of text parts.</summary>
    static string? LastUserText(JsonNode? body)
    {
        if (body?["messages"] is not JsonArray messages) return null;
        foreach (var m in messages.Reverse())
        {
            if ((string?)m?["role"] != "user") continue;
            var content = m?["content"];
            if (content is JsonValue v && v.TryGetValue<string>(out var s)) return s;
            if (content is JsonArray parts) return string.Concat(parts.Select(p => (string?)p?["text"] ?? ""));
        }
        return null;
    }

    static async Task<IResult> Chat(HttpRequest req, bool needsToken)
    {
        var (body, error) = await ReadAsync(req);
        if (error != null) return error;
        if (needsToken && !(req.Headers.Authorization.FirstOrDefault() ?? "").StartsWith("Bearer ", StringComparison.Ordinal))
            return Results.Json(new { error = new { message = "missing token", code = "unauthorized" } }, statusCode: 401);
        var answer = LastUserText(body);
        if (answer == null) return Results.Json(new { error = new { message = "no user message" } }, statusCode: 400);
        // The reply has no usage field, although real OpenAI and Mistral chat replies carry one.
        return Results.Json(new
        {
            id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
            @object = "chat.completion",
            model = (string?)body?["model"] ?? "stand-in",
            choices = new[] { new { index = 0, message = new { role = "assistant", content = answer }, finish_reason = "stop" } },
        });
    }

    static async Task<IResult> Messages(HttpRequest req)
    {
        var (body, error) = await ReadAsync(req);
        if (error != null) return error;
        // Only x-api-key is checked here, while the Anthropic API also rejects a request that
        // lacks the anthropic-version header.
        if (string.IsNullOrEmpty(req.Headers["x-api-key"].FirstOrDefault()))
            return Results.Json(new { type = "error", error = new { type = "authentication_error", message = "x-api-key missing" } }, statusCode: 401);
        var answer = LastUserText(body);
        if (answer == null) return Results.Json(new { type = "error", error = new { type = "invalid_request_error", message = "no user message" } }, statusCode: 400);
        return Results.Json(new
        {
            id = "msg_" + Guid.NewGuid().ToString("N"),
            type = "message",
            role = "assistant",
            model = (string?)body?["model"] ?? "stand-in",
            content = new[] { new { type = "text", text = answer } },
            stop_reason = "end_turn",
        });
    }

    static async Task<IResult> Ocr(HttpRequest req)
    {
        var (body, error) = await ReadAsync(req);
        if (error != null) return error;
        var url = (string?)body?["document"]?["image_url"] ?? "";
        var comma = url.IndexOf(',');
        // Only an image data URL is read, whereas Mistral OCR also takes plain image links and
        // documents given by document_url.
        if (!url.StartsWith("data:image/", StringComparison.Ordinal) || comma < 0)
            return Results.Json(new { detail = "document.image_url must be a data URL" }, statusCode: 422);
        var file = Path.Combine(Path.GetTempPath(), "norsavio-ocr-" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            await File.WriteAllBytesAsync(file, Convert.FromBase64String(url[(comma + 1)..]));
            var psi = new ProcessStartInfo("tesseract", [file, "stdout", "-l", "deu+eng"])
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            using var p = Process.Start(psi)!;
            var text = await p.StandardOutput.ReadToEndAsync();
            await p.WaitForExitAsync();
            if (p.ExitCode != 0) return Results.Json(new { detail = "tesseract failed" }, statusCode: 500);
            return Results.Json(new
            {
                pages = new[] { new { index = 0, markdown = text.Trim(), images = Array.Empty<object>() } },
                model = (string?)body?["model"] ?? "stand-in",
            });
        }
        catch (FormatException) { return Results.Json(new { detail = "bad base64" }, statusCode: 422); }
        catch (System.ComponentModel.Win32Exception) { return Results.Json(new { detail = "tesseract not installed" }, statusCode: 503); }
        finally { try { File.Delete(file); } catch { } }
    }
}
