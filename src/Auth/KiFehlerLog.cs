/*
 * Appends a short, redacted record of an exception to a log file in the settings directory, and
 * keeps one backup copy once the file reaches the size limit. Write serializes its work under a
 * lock: it rotates first, then writes a timestamp, the type name, an allowlisted code and a
 * status, the redacted stack trace and the inner exception's type name. The exception message is
 * not written. Any failure is swallowed, so callers never see an exception from logging.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Norsavio.Auth;

/// <summary>Kurzes Fehler-Log im Einstellungsverzeichnis unter ki-fehler.log (Rotation 32 KB).</summary>
public static class KiFehlerLog
{
    public const string FileName = "ki-fehler.log";
    public const string RotatedFileName = "ki-fehler.1.log";
    /// <summary>
    /// The size is checked before each append, so the file can grow past 32 KB by one entry.
    /// </summary>
    private const long MaxBytes = 32 * 1024;
    /// <summary>
    /// Serializes rotation and append only among threads of this process.
    /// </summary>
    private static readonly object Gate = new();

    public static string LogPath => Path.Combine(MkAiAutoEnable.SettingsDir(), FileName);
    private static string RotatedPath => Path.Combine(MkAiAutoEnable.SettingsDir(), RotatedFileName);

    public static void Write(Exception? ex)
    {
        if (ex == null) return;
        try
        {
            Directory.CreateDirectory(MkAiAutoEnable.SettingsDir());
            lock (Gate)
            {
                // Rotating before the append means a new entry always lands in the current file.
                RotateIfNeeded();
                var sb = new StringBuilder();
                sb.Append('[').Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append("] ");
                sb.AppendLine(ex.GetType().FullName ?? ex.GetType().Name);
                AppendCodeStatus(sb, ex);
                sb.AppendLine("Stack:");
                // The stack trace goes through Redact, so it is also cut to 2000 characters.
                sb.AppendLine(Redact(ex.StackTrace ?? ""));
                if (ex.InnerException != null)
                    sb.Append("Innen: ").AppendLine(ex.InnerException.GetType().FullName ?? ex.InnerException.GetType().Name);
                sb.AppendLine("---");
                File.AppendAllText(LogPath, sb.ToString(), Encoding.UTF8);
                // Permissions are reapplied after each write because AppendAllText may have just
                // created the file with default permissions.
                TrySetUserOnly(LogPath);
                TrySetUserOnly(RotatedPath);
            }
        }
        catch { /* Logging darf nie crashen */ }
    }

    private static void AppendCodeStatus(StringBuilder sb, Exception ex)
    {
        string? code = null;
        int status = 0;
        // Only these two exception types supply a code and status; other types get neither line.
        if (ex is Norsavio.Core.Ai.AiProviderException ai)
        {
            code = ai.Code;
            status = ai.Status;
        }
        else if (ex is MkAuthException mk)
        {
            code = mk.Code;
            status = mk.Status;
        }
        // Codes outside the allowlist are dropped rather than written.
        if (!string.IsNullOrEmpty(code) && IsLoggableCode(code))
            sb.Append("Code: ").AppendLine(code);
        // A status of 0 means none, so the line is skipped.
        if (status > 0)
            sb.Append("Status: ").Append(status).AppendLine();
    }

    internal static bool IsLoggableCode(string code)
    {
        // For example, "Invalid_Token" fails at 'I' before the allowlist is checked.
        if (string.IsNullOrEmpty(code) || code.Length > 40) return false;
        foreach (char c in code)
            if (!(c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '_'))
                return false;
        return code is "token_ungueltig" or "invalid_request" or "sitzung_abgelaufen"
            or "nicht_angemeldet" or "invalid_response" or "invalid_token" or "invalid_grant"
            or "access_denied" or "not_signed_in" or "invalid_state" or "unauthorized"
            or "rate_limited" or "forbidden" or "too_large" or "profil_nicht_erlaubt"
            or "csrf" or "too_many_attempts" or "payload_too_large" or "unsupported"
            or "upstream" or "network" or "error" or "listen" or "unsupported_grant_type";
    }

    private static void RotateIfNeeded()
    {
        try
        {
            if (!File.Exists(LogPath)) return;
            // A file of 32768 bytes is rotated; one of 32767 bytes is kept.
            if (new FileInfo(LogPath).Length < MaxBytes) return;
            // Only one backup exists, so its previous contents are lost.
            if (File.Exists(RotatedPath)) File.Delete(RotatedPath);
            File.Move(LogPath, RotatedPath);
            TrySetUserOnly(RotatedPath);
        }
        catch { }
    }

    private static void TrySetUserOnly(string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            // This leaves read and write for the owner only. On Windows the call throws
            // PlatformNotSupportedException, which is caught.
            File.SetUnixFileMode(path,
                UnixFileMode.UserWrite | UnixFileMode.UserRead);
        }
        catch { /* Windows: best effort */ }
    }

    /// <summary>Bearer, JWT, Authorization-Header, apiKey/api_key, sk-…, OAuth-Query-Secrets.</summary>
    public static string Redact(string s)
    {
        // Null or empty input is returned unchanged.
        if (string.IsNullOrEmpty(s)) return s;
        s = Regex.Replace(s, @"(?i)Bearer[\s\u00A0\u1680\u180E\u2000-\u200F\u2028\u2029\u202F\u205F\u2060\uFEFF]+\S+", "Bearer ***");
        s = Regex.Replace(s, @"eyJ[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+", "***JWT***");
        s = Regex.Replace(s, @"(?i)(Authorization\s*[:=]\s*)\S+", "$1***");
        s = Regex.Replace(s, @"(?i)(X-PF-Token\s*[:=]\s*)\S+", "$1***");
        s = Regex.Replace(s, @"(?i)(api[_-]?key\s*[:=]\s*)\S+", "$1***");
        // At least eight characters must follow "sk-": "sk-abcd1234" is masked, "sk-abc" is kept.
        s = Regex.Replace(s, @"(?i)sk-[A-Za-z0-9][A-Za-z0-9_\-]{7,}", "sk-***");
        // Keeps the parameter name and its ?/& prefix and masks only the value.
        s = Regex.Replace(s, @"(?i)([?&](?:code|verifier|access_token|refresh)=)[^&\s]+", "$1***");
        // Also catches refresh= where it is not preceded by ? or &.
        s = Regex.Replace(s, @"(?i)\brefresh=[^\s&]+", "refresh=***");
        // Truncation runs after masking, so no partial secret is left at the cut.
        if (s.Length > 2000) s = s[..2000] + "…";
        return s;
    }
}
