using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Microsoft.Win32;

namespace Norsavio;

/// <summary>Standard-App unter Windows: die Dateiverknüpfung anbieten und die Einstellungs-App öffnen.
/// Registriert Norsavio NUR für .pdf — andere Dateitypen bleiben unangetastet, und nichts läuft ohne Rückfrage.</summary>
public static class DefaultApp
{
    /// <summary>Windows-seitige Registrierung für .pdf (nur in HKCU — ohne Admin für den aktuellen Nutzer).</summary>
    public const string ProgId = "Norsavio.PDF";

    public static bool CheckOnStart
    {
        get => AppSettings.CheckDefaultApp;
        set => AppSettings.CheckDefaultApp = value;
    }

    /// <summary>null = unter Windows nichts zu prüfen; sonst: ist Norsavio Standard für .pdf?</summary>
    public static bool? IsDefault()
    {
        if (!OperatingSystem.IsWindows()) return null;
        // UserChoice-Schlüssel: dort steht die vom Nutzer gewählte App — die nehmen wir Windows wörtlich
        using RegistryKey key = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.pdf\UserChoice");
        // The UserChoice ProgId is the choice the user made in Windows. Norsavio only reads this
        // value here and never writes it.
        string vergeben = key?.GetValue("ProgId") as string;
        if (string.IsNullOrEmpty(vergeben))
        {
            // manchmal liegt der Wert nur im UserChoiceLatest\ProgId-Unterschlüssel
            using RegistryKey sub = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.pdf\UserChoiceLatest\ProgId");
            // If neither location holds a value, vergeben stays null or empty and the comparison
            // below returns false.
            vergeben = sub?.GetValue("ProgId") as string;
        }
        // The ProgId comparison ignores case.
        return string.Equals(vergeben, ProgId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Legt die Windows-Einträge schon beim Start an, falls sie fehlen oder auf einen umgezogenen
    /// Ordner zeigen (Update, verschobene Installation). Es wird NICHTS als Standard-App gesetzt — wie beim
    /// Browser bleibt die Entscheidung bis zum Klick auf den Aufruf ganz beim Nutzer. Die Einträge schaden
    /// nicht, solange der Nutzer die Standard-App selbst vergibt.</summary>
    public static void EnsureRegistered()
    {
        if (!OperatingSystem.IsWindows()) return;
        // nur als Norsavio registrieren — nicht aus der Entwicklung o.ä. heraus (Marker: der Deinstaller)
        string exe = Environment.ProcessPath;
        // Registration runs only next to the uninstaller executable, so development builds leave
        // the registry untouched.
        if (exe == null || !File.Exists(Path.Combine(Path.GetDirectoryName(exe), "Deinstallieren.exe"))) return;
        try
        {
            RegistryKey hkcu = Registry.CurrentUser;
            // Every start rewrites these values, so the paths follow the executable after an
            // update or a move.
            using (RegistryKey k = hkcu.CreateSubKey($@"Software\Classes\{ProgId}")) k.SetValue("", "PDF-Dokument");
            using (RegistryKey k = hkcu.CreateSubKey($@"Software\Classes\{ProgId}\DefaultIcon")) k.SetValue("", exe + ",0");
            using (RegistryKey k = hkcu.CreateSubKey($@"Software\Classes\{ProgId}\shell\open\command"))
                k.SetValue("", "\"" + exe + "\" \"%1\"");
            // Adding the ProgId under OpenWithProgids only lists Norsavio in "Open with"; it does
            // not change the default app.
            using (RegistryKey k = hkcu.CreateSubKey($@"Software\Classes\.pdf\OpenWithProgids")) k.SetValue(ProgId, "");
            using (RegistryKey k = hkcu.CreateSubKey(@"Software\Norsavio\Capabilities"))
            {
                k.SetValue("ApplicationName", "Norsavio");
                k.SetValue("ApplicationDescription", "PDF ansehen und bearbeiten");
                k.SetValue("ApplicationIcon", exe + ",0");
            }
            using (RegistryKey k = hkcu.CreateSubKey(@"Software\Norsavio\Capabilities\FileAssociations")) k.SetValue(".pdf", ProgId);
            // RegisteredApplications points at the Capabilities key. This makes Norsavio appear in
            // the Default Apps settings page that OpenSettings opens.
            using (RegistryKey k = hkcu.CreateSubKey(@"Software\RegisteredApplications")) k.SetValue("Norsavio", @"Software\Norsavio\Capabilities");
        }
        catch { }
    }

    /// <summary>Öffnet die Windows-Einstellungen direkt bei „Standard-Apps" (unter Norsavio). Ein direktes
    /// Kommando, das Windows ohne Hash-Schutz annimmt, gibt es nicht (seit Windows 10).</summary>
    public static void OpenSettings()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "ms-settings:defaultapps?registeredAppUser=Norsavio") { UseShellExecute = true });
        }
        catch
        {
            // If the URI with the registeredAppUser parameter fails, the general Default Apps page
            // is opened instead. Any further failure is ignored.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:defaultapps") { UseShellExecute = true }); }
            catch { }
        }
    }

    /// <summary>Beim Start prüfen und ggf. fragen — rein eine Info + direkter Aufruf der Einstellungen.
    /// Erscheint nicht, wenn schon Standard-App oder vom Nutzer abgeschaltet.
    /// force = true: ohne Vorabprüfung fragen (Diagnose) — auch wenn die Einstellung aus ist.</summary>
    public static async Task AskOnStart(Window owner, bool force = false)
    {
        if (!force)
        {
            if (!CheckOnStart) return;
            // Registration is refreshed before the check, so the entries exist by the time the
            // user reaches the settings page.
            EnsureRegistered();           // frische Registry-Einträge auf den aktuellen Pfad — aber niemals Default setzen
            bool? ist = IsDefault();
            // A null result (not Windows) and true (already the default) both end here without
            // showing a dialog.
            if (ist == false) { }      // weiter zur Rückfrage
            else return;
        }
        Window win = new Window
        {
            Title = "Standardprogramm für PDFs", Width = 460, SizeToContent = SizeToContent.Height,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
        };
        CheckBox cbImmer = new CheckBox { Content = "Beim Start immer prüfen", IsChecked = CheckOnStart, Margin = new Thickness(0, 14, 0, 0) };
        Button bSet = new Button { Content = "Als Standard festlegen", IsDefault = true };
        bSet.Classes.Add("accent");
        Button bNein = new Button { Content = "Nicht jetzt", IsCancel = true };
        bool doSet = false;
        // doSet is only read after ShowDialog returns, so the settings app opens once the dialog
        // has closed.
        bSet.Click += (_, _) => { doSet = true; win.Close(); };     // erst schließen, DANN die App öffnen — Fokus bleibt nicht hinter der Vorschau
        bNein.Click += (_, _) => win.Close();
        win.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Children =
            {
                new TextBlock { Text = "Norsavio ist nicht dein Standardprogramm für PDFs. Jetzt festlegen?", TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontWeight = Avalonia.Media.FontWeight.SemiBold },
                new TextBlock { Text = "Windows öffnet dafür die Einstellungen „Standard-Apps“. Dort bei „.pdf“ Norsavio auswählen.",
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Opacity = 0.75 },
                cbImmer,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 8, Margin = new Thickness(0, 18, 0, 0),
                    Children = { bSet, bNein } },
            },
        };
        // The force path does not save the checkbox and does not open the settings.
        if (force) { win.ShowDialog(owner); await Task.Delay(1500); return; }      // Diagnose: nur anzeigen, nicht auswerten
        await win.ShowDialog(owner);
        // The checkbox is saved on every exit, including "Nicht jetzt" and closing the window.
        CheckOnStart = cbImmer.IsChecked == true;
        if (doSet) OpenSettings();
    }
}
