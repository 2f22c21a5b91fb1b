using System;
using System.IO;
using System.Reflection;

namespace Norsavio;

/// <summary>
/// Bettet die Druckseiten (pages/telvimex.html, pages/valdanex.html, _libs/…) als
/// Ressourcen ein und legt sie beim ersten Zugriff in ein Temp-Verzeichnis, damit sie als echte Dateien vorliegen.
/// </summary>
public static class WebAssets
{
    private static string? _dir;

    /// <summary>Temp-Verzeichnis mit den <c>pages/</c> und <c>_libs/</c>-Dateien (lazy angelegt).
    /// NORSAVIO_WEB_DIR überschreibt das Verzeichnis.</summary>
    public static string Verzeichnis()
    {
        // Only a non-empty cached path counts as done, so an empty override falls through and the
        // resources are unpacked again.
        if (_dir != null && _dir.Length > 0) return _dir;
        string? ueber = Environment.GetEnvironmentVariable("NORSAVIO_WEB_DIR");
        // The override is returned as-is: nothing is copied into it, so the folder must already
        // hold pages/ and _libs/.
        if (!string.IsNullOrEmpty(ueber)) return _dir = ueber;
        string dir = Path.Combine(Path.GetTempPath(), "norsavio-druck");
        Assembly asm = typeof(WebAssets).Assembly;
        foreach ((string resourceName, string relGespiegelt) in Dateien)
        {
            // The mirrored paths always use '/', so the separator is swapped to build a valid path
            // on every platform.
            string ziel = Path.Combine(dir, relGespiegelt.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
            using Stream quelle = asm.GetManifestResourceStream(resourceName)
                ?? throw new InvalidOperationException("Druckseite fehlt im Programm: " + resourceName);
            using FileStream ziele = File.Create(ziel);
            // File.Create truncates existing files, so each first call in a process overwrites
            // what earlier runs left behind.
            quelle.CopyTo(ziele);
        }
        // The path is cached only after every copy succeeds, so a missing resource makes the next
        // call try again.
        return _dir = dir;
    }

    // (eingebettete Ressource, Zielpfad unter Verzeichnis())
    private static readonly (string resource, string relGespiegelt)[] Dateien =
        [
            ("web.pages.telvimex.html",   "pages/telvimex.html"),
            ("web.pages.valdanex.html", "pages/valdanex.html"),
            ("web.libs.mk-design.css", "_libs/mk-design.css"),
            ("web.libs.gi18n.js",      "_libs/gi18n.js"),
        ];
}
