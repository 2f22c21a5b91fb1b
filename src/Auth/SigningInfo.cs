using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Norsavio;

/// <summary>Kanal und Fingerabdruck der Signatur der gestarteten Datei (Über-Dialog offizieller Builds).</summary>
public static class SigningInfo
{
    static string? _line;

    public static string DisplayLine => _line ??= Build();

    static string Build()
    {
        // Kanal: Vorabkennung der Version („1.4.0-beta“ → beta), ohne sie „stabil“.
        var v = (typeof(SigningInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "").Split('+')[0];
        int dash = v.IndexOf('-');
        var kanal = dash >= 0 ? v[(dash + 1)..] : "stabil";
        string signatur;
        try
        {
            // Authenticode-Zertifikat der laufenden Datei; anderswo oder unsigniert: keine Signatur.
#pragma warning disable SYSLIB0057 // X509CertificateLoader liest keine Signatur aus einer signierten Datei
            using var cert = X509Certificate.CreateFromSignedFile(Environment.ProcessPath ?? "");
#pragma warning restore SYSLIB0057
            var fp = Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()));
            signatur = "Signatur SHA-256 " + string.Join(":", Enumerable.Range(0, 8).Select(i => fp.Substring(i * 2, 2))) + " …";
        }
        catch { signatur = "ohne Signatur"; }
        return $"Kanal {kanal} · {signatur}";
    }
}
