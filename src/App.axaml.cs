/*
 * Sets up the Avalonia application and its main window. Initialize loads localization and XAML,
 * builds a native app menu on macOS, and applies a theme forced by a command-line flag.
 * OnFrameworkInitializationCompleted starts the session and creates the main window. It then sends
 * files from two sources to that window on the UI thread: file lists handed over through
 * Program.Single, and macOS file activations.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Norsavio.Auth;

namespace Norsavio;

public partial class App : Avalonia.Application
{
    /// <summary>
    /// Assigned by other code; until then a click on the matching macOS menu item does nothing,
    /// because the handlers call them with ?.Invoke.
    /// </summary>
    public static Action? AboutAction;
    public static Action? PrefsAction;

    public override void Initialize()
    {
        L.Init();
        AvaloniaXamlLoader.Load(this);
        // macOS: Über/Einstellungen ins Programmmenü (Darwin-Konvention).
        if (OperatingSystem.IsMacOS())
        {
            var menu = new Avalonia.Controls.NativeMenu();
            var ueber = new Avalonia.Controls.NativeMenuItem("Über Norsavio");
            ueber.Click += (_, _) => AboutAction?.Invoke();
            menu.Items.Add(ueber);
            menu.Items.Add(new Avalonia.Controls.NativeMenuItemSeparator());
            // Meta is the Command key on macOS, so the shortcut is Command+comma.
            var prefs = new Avalonia.Controls.NativeMenuItem("Einstellungen…") { Gesture = new Avalonia.Input.KeyGesture(Avalonia.Input.Key.OemComma, Avalonia.Input.KeyModifiers.Meta) };
            prefs.Click += (_, _) => PrefsAction?.Invoke();
            menu.Items.Add(prefs);
            // The menu is attached to the Application object, not to a window, so it is the
            // app-level menu.
            Avalonia.Controls.NativeMenu.SetMenu(this, menu);
        }
        // Start-Oberflaeche: --dark / --light erzwingt das Farbschema;
        // Standard folgt der OS-Einstellung (Avalonia-Default).
        var args = Environment.GetCommandLineArgs();
        // If both flags are passed, --light wins because it is checked second; with neither,
        // RequestedThemeVariant is left at its default.
        if (Array.IndexOf(args, "--dark") >= 0) RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
        if (Array.IndexOf(args, "--light") >= 0) RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Light;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Runs before the main window is constructed.
        MkSession.Initialize();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d)
        {
            var mw = new MainWindow();
            d.MainWindow = mw;
            // If Program.Single is null, no handler is registered. Posting to the dispatcher makes
            // ExternalOpen run on the UI thread, whatever thread delivers the files.
            Program.Single?.SetHandler(files => Dispatcher.UIThread.Post(async () => await mw.ExternalOpen(files)));
            if (OperatingSystem.IsMacOS())
                if (this.TryGetFeature<IActivatableLifetime>() is { } activatable)
                    activatable.Activated += (_, e) =>
                    {
                        if (e is FileActivatedEventArgs fa)
                            foreach (var item in fa.Files)
                            {
                                // Activated items without a local file path are skipped.
                                var local = item.TryGetLocalPath();
                                if (local is not null)
                                    Dispatcher.UIThread.Post(async () =>
                                    {
                                        // A fixed 800 ms wait, not a check that the window has
                                        // been shown, so the file can still open before the window
                                        // is ready.
                                        if (!mw.IsVisible) await Task.Delay(800); // Fenster montieren
                                        await mw.OpenFile(local);
                                    });
                            }
                    };
        }
        // Called after MainWindow is set on the lifetime.
        base.OnFrameworkInitializationCompleted();
    }
}
