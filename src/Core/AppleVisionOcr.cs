using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Norsavio.Core;

/// <summary>
/// Texterkennung unter macOS mit Apple Vision über das Hilfsprogramm <c>norsavio-vision</c> neben
/// den Programmdateien. Aufruf: <c>norsavio-vision --languages de-DE,en-US BILD.png</c>; Ausgabe
/// je Wort eine Zeile „links, oben, Breite, Höhe, Sicherheit (0–1), Text“, Tabulator-getrennt,
/// in Pixeln des Bildes mit Ursprung oben links.
/// </summary>
public static class AppleVisionOcr
{
    const int TimeoutMs = 120_000;

    static string Helper => Path.Combine(AppContext.BaseDirectory, "norsavio-vision");

    /// <summary>Hilfsprogramm vorhanden und ausführbar.</summary>
    public static bool Available()
    {
        try
        {
            return OperatingSystem.IsMacOS() && File.Exists(Helper)
                && (File.GetUnixFileMode(Helper) & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) != 0;
        }
        catch { return false; }
    }

    static string Tags(string lang) => string.Join(",", (lang ?? "").Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(l => l switch { "deu" => "de-DE", "eng" => "en-US", "fra" => "fr-FR", "ita" => "it-IT", _ => l }));

    public static List<PdfTools.OcrWord> Recognize(string pngPath, string lang, CancellationToken ct)
    {
        if (!Available())
            throw new InvalidOperationException(L.T("Die Apple-Vision-Texterkennung ist nicht verfügbar (Hilfsprogramm norsavio-vision fehlt)."));
        var psi = new ProcessStartInfo(Helper)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        foreach (var a in new[] { "--languages", Tags(lang), Path.GetFullPath(pngPath) }) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)
            ?? throw new InvalidOperationException(L.T("Die Apple-Vision-Texterkennung ist nicht verfügbar (Hilfsprogramm norsavio-vision fehlt)."));
        var (stdout, stderr) = WindowsOcr.WaitForHelper(p, TimeoutMs, L.T("Die Apple-Vision-Texterkennung hat zu lange gedauert."), ct);
        if (p.ExitCode != 0)
            throw new InvalidOperationException("Texterkennung fehlgeschlagen: " + stderr.Trim());
        var words = new List<PdfTools.OcrWord>();
        foreach (var line in stdout.Split('\n'))
        {
            var f = line.TrimEnd('\r').Split('\t', 6);
            if (f.Length < 6 || string.IsNullOrWhiteSpace(f[5])) continue;
            if (!int.TryParse(f[0], out int x) || !int.TryParse(f[1], out int y)
                || !int.TryParse(f[2], out int w) || !int.TryParse(f[3], out int h)
                || !double.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out double conf)) continue;
            // Vision meldet die Sicherheit 0–1, die Aufrufer rechnen wie Tesseract mit 0–100.
            words.Add(new PdfTools.OcrWord(f[5], x, y, w, h, conf * 100));
        }
        return words;
    }
}
