/*
 * Resolves font family names requested by PDFsharp to font files found in the system font folders.
 * A case-insensitive index from base file name to path is built once on first use. ResolveTypeface
 * reduces any family to mono, serif or sans and returns a base name from the preference lists.
 * GetFont then uses that same name as the key to load the bytes. Install registers an instance
 * globally only when no resolver is set yet.
 */
using PdfSharp.Fonts;

namespace Norsavio.Core;

/// <summary>
/// Löst Schriftnamen für PDFsharp auf Schriftdateien des Systems auf
/// (Windows-Schriftordner bzw. die üblichen Ordner unter Linux und macOS).
/// </summary>
public sealed class SystemFontResolver : IFontResolver
{
    /// <summary>
    /// On Windows only the system Fonts folder is scanned; elsewhere, folders that do not exist are
    /// skipped.
    /// </summary>
    private static readonly string[] Dirs = OperatingSystem.IsWindows()
        ? [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts")]
        : ["/usr/share/fonts", "/System/Library/Fonts", "/Library/Fonts"];

    // Dateinamen ohne Endung je Schriftart und Schnitt, in der Reihenfolge des Vorzugs.
    private static readonly Dictionary<string, string[]> Map = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sans"] = ["segoeui", "arial", "LiberationSans-Regular", "DejaVuSans"],
        ["sans|b"] = ["segoeuib", "arialbd", "LiberationSans-Bold", "DejaVuSans-Bold"],
        ["serif"] = ["times", "LiberationSerif-Regular", "DejaVuSerif"],
        ["serif|b"] = ["timesbd", "LiberationSerif-Bold", "DejaVuSerif-Bold"],
        ["mono"] = ["cour", "consola", "LiberationMono-Regular", "DejaVuSansMono"],
        ["mono|b"] = ["courbd", "consolab", "LiberationMono-Bold", "DejaVuSansMono-Bold"],
    };

    private static Dictionary<string, string>? _files;

    /// <summary>Dateiname ohne Endung → Pfad aller gefundenen Schriftdateien.</summary>
    public static Dictionary<string, string> AllFiles() => Files();

    private static Dictionary<string, string> Files()
    {
        if (_files != null) return _files;
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var dir in Dirs.Where(Directory.Exists))
            foreach (var f in Directory.EnumerateFiles(dir, "*.tt?", SearchOption.AllDirectories))
                map.TryAdd(Path.GetFileNameWithoutExtension(f), f);
        return _files = map;
    }

    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
    {
        var n = familyName.ToLowerInvariant();
        // Mono is tested first, so "Noto Sans Mono" gives mono. "Liberation Serif" gives serif,
        // while "DejaVu Sans" gives sans because the name contains "sans".
        var generic = n.Contains("cour") || n.Contains("mono") || n.Contains("consol") ? "mono" :
                      n.Contains("times") || (n.Contains("serif") && !n.Contains("sans")) ? "serif" : "sans";
        // Search order is the bold list (when bold), then the regular list of the same class, then
        // regular sans. Bold is never simulated since bold faces are separate files; italic is
        // passed on for simulation.
        foreach (var face in Map[generic + (bold ? "|b" : "")].Concat(Map[generic]).Concat(Map["sans"]))
            if (Files().ContainsKey(face))
                return new FontResolverInfo(face, false, italic);
        // Notnagel: irgendeine gefundene System-Schrift.
        var nagel = Files().Keys.FirstOrDefault();
        // When no font files were found at all, the result is null.
        return nagel != null ? new FontResolverInfo(nagel) : null!;
    }

    public byte[]? GetFont(string faceName) =>
        Files().TryGetValue(faceName, out var p) ? File.ReadAllBytes(p) : null;

    /// <summary>Setzt den Resolver global, sofern noch keiner gesetzt ist.</summary>
    public static void Install()
    {
        // A resolver set elsewhere is kept, so repeated calls change nothing.
        if (GlobalFontSettings.FontResolver == null)
            GlobalFontSettings.FontResolver = new SystemFontResolver();
    }
}
