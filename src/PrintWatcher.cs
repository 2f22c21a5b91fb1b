using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Norsavio;

// Unsichtbarer Druckwächter: Er beobachtet den Spoolordner des Druckerports und öffnet jedes dort ankommende PDF
// mit Norsavio. Gestartet wird er nur, wenn dieser Ordner existiert.
public static class PrintWatcher
{
    private const string MutexName = @"Local\NorsavioDruckwaechter";

    /// <summary>Spoolordner des Druckerports.</summary>
    public static string SpoolDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Norsavio", "Drucker");

    /// <summary>Startet den Druckwächter einmalig (Mutex). Der Programmteil steckt in derselben EXE (--druckwaechter).</summary>
    public static void EnsureRunning()
    {
        try
        {
            if (!Directory.Exists(SpoolDir)) return; // ohne Spoolordner ist der Wächter sinnlos
            // The mutex is only probed here and released at once, so the watcher process itself
            // can take ownership in Run.
            using (var m = new Mutex(false, MutexName, out _))
            {
                // If another process holds the mutex, a watcher is already running and none is
                // started.
                if (!m.WaitOne(0)) return; // läuft schon
                m.ReleaseMutex();
            }
            var exe = Environment.ProcessPath;
            if (exe == null) return;
            // The same executable is started in watcher mode without a window.
            Process.Start(new ProcessStartInfo(exe, "--druckwaechter") { UseShellExecute = false, CreateNoWindow = true });
        }
        catch { }
    }

    /// <summary>Eindeutiger Zielpfad für einen gedruckten PDF-Dateinamen im Übergabeordner.</summary>
    public static string UniqueTarget(string outDir)
    {
        string baseName = "Druck " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");
        string target = Path.Combine(outDir, baseName + ".pdf");
        int n = 2;
        // Names stay unique within one second by adding " (2)", " (3)" and so on.
        while (File.Exists(target)) { target = Path.Combine(outDir, $"{baseName} ({n}).pdf"); n++; }
        return target;
    }

    /// <summary>Endlosschleife des Druckwächters. Fehlt der Spoolordner, wartet er, bis er wieder da ist.</summary>
    public static void Run()
    {
        // Only the process that creates the mutex runs the loop; a second watcher returns at once.
        using var mutex = new Mutex(true, MutexName, out var created);
        if (!created) return;
        string outDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norsavio", "Gedruckt");
        Directory.CreateDirectory(outDir);
        var size = new Dictionary<string, long>();
        while (true)
        {
            try
            {
                if (Directory.Exists(SpoolDir))
                {
                    foreach (var f in Directory.GetFiles(SpoolDir, "*.pdf"))
                    {
                        var fi = new FileInfo(f);
                        // A file is taken only when its non-zero size matches the previous round,
                        // so each file needs at least two rounds, about 800 ms.
                        if (fi.Length == 0 || !size.TryGetValue(f, out long last) || last != fi.Length)
                        {
                            size[f] = fi.Length; // erst stabile Größe zwischen zwei Rundgängen übernehmen
                            continue;
                        }
                        // An exclusive open fails while the port is still writing; the file is
                        // then retried next round with its size kept.
                        try { using (new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.None)) { } } // noch geschrieben?
                        catch { continue; }
                        size.Remove(f);
                        string target = UniqueTarget(outDir);
                        // Moving the file out first means the next round does not see it again and
                        // open it twice.
                        File.Move(f, target, false); // aus dem Port lösen, vor dem Weitergeben
                        Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { ArgumentList = { target }, UseShellExecute = false });
                    }
                }
            }
            catch { }
            Thread.Sleep(400);
        }
    }
}
