/*
 * Finds an update for the running program, downloads and checks the package, then hands
 * installation to a separate process, because the running files cannot replace themselves.
 * CheckAsync reads the manifest and picks a package for this architecture and version. The
 * returned Info carries the manifest, the package and the base address into DownloadAsync, which
 * checks the bytes and stores them in a temp folder. StartHelper then launches either a copy of
 * the executable with --apply-update (Windows) or a detached shell script (macOS). On Windows,
 * RunHelper runs inside that copy: it waits for the caller to exit, checks the package again,
 * applies it, records the version and restarts the program.
 */
using Norsavio.Core;
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Norsavio;

/// <summary>
/// Updates: Manifest holen, Paket laden und prüfen. Unter Windows beendet ein
/// Helferprozess das Programm, tauscht die Dateien, trägt die neue Version ein
/// und erneuert die Shell-Symbole; unter macOS tauscht ein Shellskript das App-Bundle.
/// </summary>
public static class Updater
{
    /// <summary>
    /// Bundles the parsed manifest, the chosen package and the base address that package file names
    /// are resolved against. The derived properties are computed from manifest and package on every
    /// access.
    /// </summary>
    public record Info(Norsavio.Core.UpdatePackage.Manifest Manifest, Norsavio.Core.UpdatePackage.Package Package, string BaseUrl)
    {
        public string Version => Norsavio.Core.UpdatePackage.VersionFor(Manifest, Package);
        public string? Notes => Manifest.Notes;
        public bool Urgent => Norsavio.Core.UpdatePackage.IsUrgent(Manifest, Package);
        public bool Notify => Norsavio.Core.UpdatePackage.IsNotify(Manifest, Package);
    }
    public const string BaseUrl = "https://updates.example/u/app/";
    /// <summary>
    /// Uninstall entry path: InstallDir reads it under both hives, and RunHelper writes the new
    /// version under the hive chosen by userWide.
    /// </summary>
    private const string UninstKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Norsavio";
    public static string FeedUrl => "https://updates.example/u/app/norsavio.json";
    /// <summary>
    /// One client shared by all requests. The ten-minute timeout covers large package downloads,
    /// while the push and manifest calls add their own shorter cancellation.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>Push-Kennung vom Server; null, wenn keine vorliegt oder die
    /// Abfrage scheitert. Kurze Wartezeit.</summary>
    public static async Task<string?> PushIdAsync()
    {
        try
        {
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
            // Appending the current tick count makes every request address distinct, so an earlier
            // cached response is not reused.
            var json = await Http.GetStringAsync("https://updates.example/u/app/push.json?t=" + DateTime.UtcNow.Ticks, cts.Token);
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            // A missing id property gives null. A non-string id makes GetString throw, which the
            // catch also turns into null.
            return doc.RootElement.TryGetProperty("id", out var v) ? v.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>Schreibprüfung: eine Datei anlegen und wieder löschen ist die
    /// verlässliche Antwort.</summary>
    public static bool UserWritable(string dir)
    {
        try
        {
            // The process id in the name keeps two processes testing the same folder from deleting
            // each other's file.
            var test = System.IO.Path.Combine(dir, ".pf-schreibtest-" + Environment.ProcessId);
            System.IO.File.WriteAllText(test, "");
            System.IO.File.Delete(test);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Ersetzt, wenn gesetzt, die Version der Assembly.</summary>
    public static Version? CurrentOverride;

    /// <summary>
    /// CurrentOverride wins when set; otherwise the assembly version is used, or 0.0 if none
    /// exists. This value steers package selection and the package checks.
    /// </summary>
    public static Version Current => CurrentOverride is { } o ? o
        : (typeof(Updater).Assembly.GetName().Version ?? new Version(0, 0));

    /// <summary>Installationsordner, wenn das Programm aus einer eigenen Installation
    /// läuft, sonst null: unter macOS ein App-Bundle mit beschreibbarem Elternordner,
    /// unter Windows der Ordner mit Deinstallationsprogramm und passendem Eintrag.</summary>
    public static string? InstallDir()
    {
        var exePath = Environment.ProcessPath;
        if (exePath == null) return null;
        var dir = Path.GetDirectoryName(exePath);
        // True when the uninstall key exists and either has no InstallLocation or its full path
        // equals the exe folder, ignoring case and trailing backslashes; e.g. C:\App\ matches
        // C:\app.
        bool Passt(Microsoft.Win32.RegistryKey root)
        {
            using var key = root.OpenSubKey(UninstKey);
            if (key == null) return false;
            var loc = key.GetValue("InstallLocation") as string;
            return loc == null || string.Equals(
                Path.GetFullPath(loc).TrimEnd('\\'), dir!.TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase);
        }
        if (OperatingSystem.IsMacOS())
        {
            // The executable sits in Name.app/Contents/MacOS, so two levels up is the bundle
            // folder itself.
            var p = Path.GetFullPath(Path.Combine(dir!, "..", ".."));
            if (!p.EndsWith(".app", StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(Path.Combine(p, "Contents", "Info.plist"))) return null;
            // Das Update tauscht den Ordner mit mv, und der braucht
            // Schreibrecht auf dem Elternordner.
            if (!UserWritable(Path.GetDirectoryName(p)!)) return null;
            return p;
        }
        // Every non-macOS system needs the uninstaller beside the executable. Registry matching
        // runs only on Windows, where a match under either the user or the machine hive is enough.
        if (!File.Exists(Path.Combine(dir!, "Deinstallieren.exe"))) return null;
        if (OperatingSystem.IsWindows() && !Passt(Microsoft.Win32.Registry.CurrentUser)
            && !Passt(Microsoft.Win32.Registry.LocalMachine)) return null;
        return dir;
    }

    /// <summary>Manifest holen: Pfad ist Datei, sonst Adresse.</summary>
    public static async Task<Info?> CheckAsync(string? feed = null)
    {
        // An existing local path is read as a file; anything else is fetched over HTTP with a
        // 20-second limit.
        feed ??= FeedUrl;
        using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
        var json = File.Exists(feed) ? await File.ReadAllTextAsync(feed)
            : await Http.GetStringAsync(feed, cts.Token);
        var m = Norsavio.Core.UpdatePackage.ParseManifest(json);
        var p = Norsavio.Core.UpdatePackage.Select(m, Norsavio.Core.UpdatePackage.Arch, Current);
        // Null when Select finds no package for this architecture and current version.
        if (p == null) return null;
        // Base for package names: for a file, the manifest's folder plus a separator; for a URL,
        // everything up to and including the last slash, e.g. .../app/feed.json gives .../app/.
        var baseUrl = File.Exists(feed)
            ? Path.GetDirectoryName(Path.GetFullPath(feed))! + Path.DirectorySeparatorChar
            : feed[..(feed.LastIndexOf('/') + 1)];
        return new Info(m, p, baseUrl);
    }

    /// <summary>Vollständiges Paket laden und prüfen; Pfad der Datei.</summary>
    public static async Task<string> DownloadAsync(Info i)
    {
        // Kein Wandern aus dem Paketordner über den Dateinamen aus dem Manifest.
        if (i.Package.File.Contains('/') || i.Package.File.Contains('\\'))
            throw new InvalidDataException("Ungültiger Paketname");
        // Same file-or-URL rule as CheckAsync: a local base yields a path that is read directly.
        var url = i.BaseUrl + i.Package.File;
        var data = File.Exists(url) ? await File.ReadAllBytesAsync(url)
            : await Http.GetByteArrayAsync(url);
        // The bytes are checked against the manifest and package before anything is written to
        // disk.
        Norsavio.Core.UpdatePackage.Check(i.Manifest, i.Package, data, Current);
        // A fixed temp subfolder, so a package file of the same name from an earlier run is
        // overwritten.
        var dir = Path.Combine(Path.GetTempPath(), "norsavio-update");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, i.Package.File);
        await File.WriteAllBytesAsync(path, data);
        return path;
    }

    /// <summary>Windows: eine Kopie des Programms als Helfer starten, erhöht, wenn
    /// der Installationsordner nicht beschreibbar ist. macOS: Shellskript.</summary>
    public static void StartHelper(Info i, string zip, string installDir)
    {
        if (OperatingSystem.IsMacOS()) { StartMacHelper(i, zip, installDir); return; }
        // Eigene Kopie als Helfer, damit die Dateien im Installationsordner frei sind.
        var helper = Path.Combine(Path.GetDirectoryName(zip)!, "NorsavioUpdater.exe");
        // Overwriting is allowed, so a helper left from an earlier run is replaced. The copy lives
        // beside the zip in the temp folder, outside the install folder it must replace.
        File.Copy(Environment.ProcessPath!, helper, true);
        var psi = new System.Diagnostics.ProcessStartInfo(helper) { UseShellExecute = true };
        // The runas verb asks Windows to start the copy elevated, and it only works with
        // UseShellExecute set to true above.
        if (!UserWritable(installDir))
            psi.Verb = "runas";
        // RunHelper reads these by index: a[1] zip, a[2] install folder, a[3] caller pid, then
        // version, architecture, hash and signature at a[4] through a[7].
        foreach (var a in new[] { "--apply-update", zip, installDir,
                                  Environment.ProcessId.ToString(),
                                  i.Version, i.Package.Arch, i.Package.Sha256, i.Package.Signature })
            psi.ArgumentList.Add(a);
        System.Diagnostics.Process.Start(psi);
    }

    /// <summary>Shellzeichen des Pfads entschärfen (einfache Anführungszeichen).</summary>
    private static string Q(string s) => "'" + s.Replace("'", "'\\''") + "'";

    /// <summary>
    /// Checks the package again, writes a script beside the zip and starts it detached. The script
    /// waits for this process to exit, unpacks into a work folder beside the bundle, and requires
    /// codesign and Gatekeeper approval plus the expected version string. Only then does it swap
    /// bundles with mv. Each failure logs, removes the work folder and reopens the old app.
    /// </summary>
    private static void StartMacHelper(Info i, string zip, string app)
    {
        var data = File.ReadAllBytes(zip);
        Norsavio.Core.UpdatePackage.Check(i.Manifest, i.Package, data, Current);
        var log = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.UserProfile), "Library", "Logs", "Norsavio", "update.log");
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        var work = Path.Combine(Path.GetDirectoryName(app)!,
            ".norsavio-update-" + Environment.ProcessId);
        var script = Path.Combine(Path.GetDirectoryName(zip)!, "norsavio-update.sh");
        // Paths pass through Q, so spaces or quotes stay inside one shell word. The old bundle is
        // moved into the work folder first, so a failed second mv can move it back before the work
        // folder is deleted.
        File.WriteAllText(script,
$@"#!/bin/sh
L={Q(log)}; APP={Q(app)}; W={Q(work)}; Z={Q(zip)}
log(){{ echo ""$(date '+%F %T') $*"" >> ""$L""; }}
while kill -0 {Environment.ProcessId} 2>/dev/null; do sleep 0.3; done
log ""Update auf {i.Version} beginnt""
rm -rf ""$W""; mkdir -p ""$W""
if ! ditto -x -k ""$Z"" ""$W""; then log ""Fehler: Entpacken""; rm -rf ""$W""; open ""$APP""; exit 1; fi
N=""$W/Norsavio.app""
if ! codesign --verify --deep --strict ""$N"" 2>>""$L""; then log ""Fehler: Signatur ungültig""; rm -rf ""$W""; open ""$APP""; exit 1; fi
if ! spctl -a -t exec ""$N"" 2>>""$L""; then log ""Fehler: Gatekeeper lehnt ab""; rm -rf ""$W""; open ""$APP""; exit 1; fi
V=$(/usr/libexec/PlistBuddy -c ""Print CFBundleShortVersionString"" ""$N/Contents/Info.plist"")
if [ ""$V"" != ""{i.Version}"" ]; then log ""Fehler: Version $V statt {i.Version}""; rm -rf ""$W""; open ""$APP""; exit 1; fi
B=""$W/alt.app""
if ! mv ""$APP"" ""$B""; then log ""Fehler: alte App nicht verschiebbar""; rm -rf ""$W""; open ""$APP""; exit 1; fi
if ! mv ""$N"" ""$APP""; then log ""Fehler: Tausch, alter Stand zurück""; mv ""$B"" ""$APP""; rm -rf ""$W""; open ""$APP""; exit 1; fi
rm -rf ""$W"" ""$Z""
log ""Update erfolgreich ($V)""
open ""$APP""");
        // nohup and the trailing & let the script outlive this process, which it waits for before
        // touching the bundle.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/bin/sh")
        {
            ArgumentList = { "-c", "nohup /bin/sh " + Q(script) + " >/dev/null 2>&1 &" },
            UseShellExecute = false
        });
    }

    /// <summary>Windows-Symbole neu aufbauen: die Verknüpfungen (Startmenü, Desktop,
    /// angeheftete Taskleiste) berühren und der Shell melden, das Programmsymbol
    /// melden, die Zuordnungen neu laden lassen und ie4uinit ausführen.</summary>
    private static void RefreshShellIcons(string dir, Action<string> log)
    {
        try
        {
            var exe = Path.Combine(dir, "Norsavio.exe");
            var qlaunch = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar");
            foreach (var lnk in new[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Norsavio.lnk"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Norsavio.lnk"),
                Path.Combine(qlaunch, "Norsavio.lnk") })
            {
                // Each shortcut has its own try, so a missing or locked shortcut does not stop the
                // others.
                try { if (File.Exists(lnk)) { File.SetLastWriteTime(lnk, DateTime.Now); SHChangeNotify(0x2000, 0x5, lnk, 0); } }
                catch { }
            }
            SHChangeNotify(0x2000, 0x5, exe, 0);    // Programmsymbol
            SHChangeNotify(0x8000000, 0x1000, null, 0); // Zuordnungen geändert
            var ie = Path.Combine(Environment.SystemDirectory, "ie4uinit.exe");
            if (File.Exists(ie))
            {
                // At most ten seconds are waited, and the method returns even if ie4uinit is still
                // running.
                var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ie, "-show")
                { UseShellExecute = false, CreateNoWindow = true });
                p?.WaitForExit(10_000);
            }
        }
        catch (Exception e) { log("Symbol-Aktualisierung: " + e.Message); }
    }

    /// <summary>Helferbetrieb: Programm beenden, Dateien tauschen, neu starten.</summary>
    public static int RunHelper(string[] a)
    {
        var zip = a[1];
        var installDir = a[2];
        var version = a[4];
        var arch = a[5];
        var sha = a[6];
        var sig = a[7];
        // userWide means writable without elevation and located under the user's local application
        // data. It selects both the log folder and the registry hive; a folder elsewhere logs to
        // the common data folder and writes to the machine hive.
        var userWide = UserWritable(installDir) &&
            installDir.StartsWith(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), StringComparison.OrdinalIgnoreCase);
        var logf = Path.Combine(Environment.GetFolderPath(
            userWide ? Environment.SpecialFolder.LocalApplicationData
                     : Environment.SpecialFolder.CommonApplicationData), "Norsavio", "update.log");
        // Logging swallows its own errors, so a failed write cannot abort the update or the error
        // path.
        void Log(string s)
        {
            try { Directory.CreateDirectory(Path.GetDirectoryName(logf)!); File.AppendAllText(logf, $"{DateTime.Now:s} {s}\n"); }
            catch { }
        }
        try
        {
            if (!File.Exists(Path.Combine(installDir, "Deinstallieren.exe")))
                throw new InvalidOperationException("Keine Norsavio-Installation gefunden.");
            // Waits up to 30 seconds for the calling process. A bad or already exited pid throws,
            // and that is ignored.
            try { System.Diagnostics.Process.GetProcessById(int.Parse(a[3])).WaitForExit(30_000); } catch { }
            // Sicherheitsnetz: jede Norsavio.exe aus dem Installationsordner beenden.
            foreach (var p in System.Diagnostics.Process.GetProcessesByName("Norsavio"))
            {
                try
                {
                    // Compared by full path, so same-named processes elsewhere keep running.
                    // Reading MainModule can throw for inaccessible processes, which is caught per
                    // process.
                    if (string.Equals(p.MainModule?.FileName, Path.Combine(installDir, "Norsavio.exe"),
                        StringComparison.OrdinalIgnoreCase)) { p.Kill(); p.WaitForExit(5000); }
                }
                catch { }
            }
            // Paket prüfen, dann tauschen.
            var data = File.ReadAllBytes(zip);
            // The hash of the bytes read now must equal the one passed in, and Verify must accept
            // version, architecture, hash and signature together. A zip changed after download
            // therefore stops the update here, before Apply.
            if (!Norsavio.Core.UpdatePackage.Sha256(data).Equals(sha, StringComparison.OrdinalIgnoreCase)
                || !Norsavio.Core.UpdatePackage.Verify(version, arch, sha, sig))
                throw new InvalidDataException("Paket wurde verändert – Update abgebrochen.");
            Log("Update auf " + version + " beginnt");
            // Apply receives Log, so its steps land in the same file as the helper's.
            Norsavio.Core.UpdatePackage.Apply(data, installDir, Log);
            // Neuen Stand eintragen, Sicherung entfernen, Symbole erneuern.
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    using var key = (userWide ? Microsoft.Win32.Registry.CurrentUser
                        : Microsoft.Win32.Registry.LocalMachine).OpenSubKey(UninstKey, true);
                    // If the key is missing under the chosen hive, nothing is written and no error
                    // is logged.
                    key?.SetValue("DisplayVersion", version);
                }
                catch (Exception e) { Log("Versionseintrag: " + e.Message); }
            }
            // Reached only after Apply returned without throwing.
            Norsavio.Core.UpdatePackage.CleanupBackup(installDir);
            if (OperatingSystem.IsWindows()) RefreshShellIcons(installDir, Log);
            Log("Update erfolgreich");
            try { File.Delete(zip); } catch { }
            // Programm über den Explorer neu starten.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe")
            { ArgumentList = { Path.Combine(installDir, "Norsavio.exe") }, UseShellExecute = false });
            // Exit code 0 for success; the catch below returns 1.
            return 0;
        }
        catch (Exception e)
        {
            // On any failure the message is logged, shown on Windows, and the program is started
            // again from the install folder.
            Log("Fehler: " + e.Message);
            if (OperatingSystem.IsWindows())
                MessageBoxW(IntPtr.Zero, "Das Update konnte nicht installiert werden. Der bisherige Stand bleibt erhalten.\n\n" + e.Message, "Norsavio-Update", 0x10);
            try
            {
                // Den bisherigen Stand wieder starten.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe")
                { ArgumentList = { Path.Combine(installDir, "Norsavio.exe") }, UseShellExecute = false });
            }
            catch { }
            return 1;
        }
    }

    /// <summary>
    /// Native calls: MessageBoxW shows the failure dialog, and SHChangeNotify is used by
    /// RefreshShellIcons.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr h, string text, string caption, uint type);
    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern void SHChangeNotify(int eventId, uint flags, string? item1, IntPtr item2);
}
