using Avalonia;
using Avalonia.Themes.Fluent;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Norsavio.Core;

namespace Norsavio;

internal class Program
{
    internal static Norsavio.Core.SingleInstance.Primary? Single;

    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        // Obergrenze fuer Regex-Auswertungen ohne eigenes Timeout: nach 2 s
        // wird eine RegexMatchTimeoutException geworfen.
        AppContext.SetData(
            "REGEX_DEFAULT_MATCH_TIMEOUT",
            TimeSpan.FromSeconds(2));

        if (args.Length >= 8 && args[0] == "--apply-update")
        {
            Environment.Exit(Updater.RunHelper(args));
            return;
        }
        if (Array.IndexOf(args, "--druckwaechter") >= 0)
        {
            PrintWatcher.Run();
            return;
        }
        if (Array.Exists(args, a => a.StartsWith("--screenshot")) && args.FirstOrDefault(a => a.StartsWith("--fakeversion=")) is { } fv)
            Updater.CurrentOverride = new Version(fv[14..]);
        if (UseSingleInstance(args))
        {
            // Paths are made absolute here because the receiving instance would otherwise resolve
            // them against its own working directory. An argument that GetFullPath rejects is
            // passed on unchanged.
            var files = args.Select(a => { try { return Path.GetFullPath(a); } catch { return a; } }).ToArray();
            // An empty NORSAVIO_SINGLE_NAME counts as unset and falls back to the default name.
            string chan = Environment.GetEnvironmentVariable("NORSAVIO_SINGLE_NAME") is { Length: > 0 } e
                ? e : SingleInstance.DefaultName();
            if (SingleInstance.Start(chan, files, out Single, 6000) == SingleInstance.Outcome.Forwarded)
                return;
        }
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
        // Reached only after the desktop lifetime ends. Single stays null when the single-instance
        // path was skipped.
        Single?.Dispose();
    }

    private static bool UseSingleInstance(string[] args)
    {
        if (Environment.GetEnvironmentVariable("NORSAVIO_NO_SINGLE") == "1")
            return false;
        // Ausserhalb von Windows nur, wenn NORSAVIO_SINGLE=1 gesetzt ist.
        if (!OperatingSystem.IsWindows() && Environment.GetEnvironmentVariable("NORSAVIO_SINGLE") != "1")
            return false;
        // Aufrufe mit Optionen (z. B. --screenshot, --fakeversion=…) starten
        // wie bisher alleine.
        return !args.Any(a => a.StartsWith("--"));
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
