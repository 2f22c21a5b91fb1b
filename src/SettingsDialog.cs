/*
 * Builds and runs the modal settings window. It reads the current values from AppSettings into
 * check boxes, radio groups, toggles and per-provider text boxes, and writes them back only when
 * Speichern is clicked. The provider combo box drives local functions that show the matching field
 * panel and choose the data-transfer warning. The same selection feeds the connection test and the
 * saved provider id. With proUnlocked the dialog adds the Kanzlei hint and the ESt fields; without
 * it, the AI section is stripped from the finished layout and a sign-in hint takes its place. Show
 * returns once the window closes, true only if the save handler ran.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Norsavio.Auth;
using Norsavio.Core.Ai;

namespace Norsavio;

/// <summary>
/// Einstellungsdialog: Standardprogramm-Prüfung, Nutzungsstatistik, Sprache, Design und KI-Anbieter.
/// </summary>
public static class SettingsDialog
{
    /// <summary>Hinweistext zur Datenübermittlung bei Mistral und allen Wegen, die dorthin gehen.</summary>
    private const string WarnMistral =
        "Wenn KI-Funktionen eingeschaltet sind, werden Chat-Anfragen an Mistral AI übermittelt."
        + " Der Dokumenttext wird nur bei Fragen zum Inhalt und für Zusammenfassungen übermittelt."
        + " Bei reinen Bearbeitungsbefehlen gehen nur Dateiname, Seitenzahl und aktuelle Seite an Mistral."
        + " Bei eingeschaltetem Datenschutzfilter werden erkannte persönliche Angaben vor dem Senden durch Platzhalter ersetzt."
        + " Bei schwierigen Seiten kann optional eine lokal geschwärzte Seitenabbildung an Mistral OCR gehen"
        + " – nur nach ausdrücklicher Bestätigung im Vorschau-Dialog.";

    /// <summary>Hinweistext zur Datenübermittlung bei den übrigen Anbietern.</summary>
    private const string WarnGeneric =
        "Wenn KI-Funktionen eingeschaltet sind, werden Chat-Anfragen an den gewählten Anbieter übermittelt."
        + " Der Dokumenttext wird nur bei Fragen zum Inhalt und für Zusammenfassungen übermittelt."
        + " Bei reinen Bearbeitungsbefehlen gehen nur Dateiname, Seitenzahl und aktuelle Seite an den Anbieter."
        + " Bei eingeschaltetem Datenschutzfilter werden erkannte persönliche Angaben vor dem Senden durch Platzhalter ersetzt."
        + " Dieser Anbieter unterstützt keine KI-Texterkennung von Seitenbildern; die lokale Texterkennung bleibt verfügbar.";

    /// <summary>Hinweistext zur Datenübermittlung bei OpenAI-kompatiblen Endpunkten.</summary>
    private const string WarnSonstige =
        "Wenn KI-Funktionen eingeschaltet sind, werden Chat-Anfragen an den eingetragenen OpenAI-kompatiblen Endpunkt übermittelt."
        + " Der Dokumenttext wird nur bei Fragen zum Inhalt und für Zusammenfassungen übermittelt."
        + " Bei reinen Bearbeitungsbefehlen gehen nur Dateiname, Seitenzahl und aktuelle Seite an den Anbieter."
        + " Bei eingeschaltetem Datenschutzfilter werden erkannte persönliche Angaben vor dem Senden durch Platzhalter ersetzt."
        + " Dieser Anbieter unterstützt keine KI-Texterkennung von Seitenbildern; die lokale Texterkennung bleibt verfügbar.";

    /// <summary>Hinweistext zur Datenübermittlung bei G-Tools (Kanzlei).</summary>
    private const string WarnKanzlei =
        "Wenn KI-Funktionen eingeschaltet sind, werden Chat-Anfragen an das Gateway der Kanzlei („G-Tools (Kanzlei)“) übermittelt."
        + " Der Dokumenttext wird nur bei Fragen zum Inhalt und für Zusammenfassungen übermittelt."
        + " Bei reinen Bearbeitungsbefehlen gehen nur Dateiname, Seitenzahl und aktuelle Seite an das Gateway."
        + " Bei eingeschaltetem Datenschutzfilter werden erkannte persönliche Angaben vor dem Senden durch Platzhalter ersetzt."
        + " Dieser Weg unterstützt keine KI-Texterkennung von Seitenbildern; die lokale Texterkennung bleibt verfügbar."
        + " Anbieter und Modell legt allein die Kanzlei fest.";

    /// <summary>Ergebnis des Dialogs: true, wenn mit „Speichern“ verlassen wurde.</summary>
    public static async Task<bool> Show(Window owner, bool screenshotDefaults = false, bool proUnlocked = false)
    {
        // SizeToContent.Height lets the window grow with its content up to MaxHeight 720; beyond
        // that, the inner ScrollViewer, capped at 680, scrolls instead.
        var win = new Window
        {
            Title = "Einstellungen",
            Width = 540,
            MaxHeight = 720,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false
        };

        // Hidden on Linux; the save handler also skips writing CheckDefaultApp there, so the
        // stored value stays untouched on that platform.
        var def = new CheckBox
        {
            Content = "Beim Start prüfen, ob Norsavio Standardprogramm für PDFs ist",
            IsChecked = AppSettings.CheckDefaultApp,
            IsVisible = !OperatingSystem.IsLinux()   // Linux weist kein Standardprogramm programmatisch zu
        };
        var statistik = new CheckBox
        {
            Content = "Anonyme Nutzungsstatistik senden",
            IsChecked = AppSettings.NutzungStatistik
        };
        // IsDefault and IsCancel bind Enter to Speichern and Escape to Abbrechen, so both keys go
        // through the same handlers as the clicks.
        var ok = new Button { Content = "Speichern", IsDefault = true };
        ok.Classes.Add("accent");
        var cancel = new Button { Content = "Abbrechen", IsCancel = true };
        // Sprache: drei Optionen; die Auswahl greift nach Neustart
        var cur = AppSettings.Language;
        // Radio is a local function declared after the return statement and reads cur, so cur must
        // be assigned before these calls; each button keeps its setting value in Tag, which the
        // save handler casts back to string.
        var langs = new[]
        {
            Radio("Systemsprache (System)", "system"),
            Radio("Deutsch", "de"),
            Radio("English", "en")
        };
        // Only language needs this restart note; the theme is applied at once when saving.
        var sprNote = new TextBlock
        {
            Text = "ⓘ Wirkt nach Neustart / Takes effect after restart",
            Opacity = 0.7, FontSize = 12, Margin = new Thickness(0, 4, 0, 0)
        };
        // Design: Systemvorgabe / Hell / Dunkel
        var themeCur = AppSettings.Theme;
        // Same pattern as the language group, but compared against themeCur and placed in its own
        // radio group, so the two selections don't clear each other.
        var designs = new[]
        {
            ThemeRadio("Wie das System (System)", "system"),
            ThemeRadio("Hell", "hell"),
            ThemeRadio("Dunkel", "dunkel")
        };
        // KI-Funktionen: Schalter, Datenschutzfilter und pro Anbieter
        // Felder für Schlüssel, Modell und Basis-URL.
        var aiToggle = new ToggleSwitch
        {
            IsChecked = AppSettings.AiEnabled,
            OnContent = "KI-Funktionen aktivieren",
            OffContent = "KI-Funktionen aktivieren",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 2)
        };
        // Im Screenshot-Modus ist der Filter zur Demonstration sichtbar eingeschaltet;
        // die gespeicherte Einstellung bleibt davon unberührt.
        var privacyToggle = new ToggleSwitch
        {
            IsChecked = screenshotDefaults || AppSettings.AiFilterEnabled,
            OnContent = "Persönliche Daten vor dem Senden herausfiltern",
            OffContent = "Persönliche Daten vor dem Senden herausfiltern",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 2)
        };
        // The left margin of 28 lines the note up under the toggle's text rather than its switch,
        // matching Hint below.
        var privacyNote = new TextBlock
        {
            Text = "Erkannte persönliche Angaben werden bei eingeschaltetem Filter lokal durch Platzhalter ersetzt, bevor Dokumenttext an den gewählten KI-Anbieter geht. Seitenbilder werden vor einem KI-Versand immer lokal geschwärzt und nur nach Bestätigung gesendet.",
            TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.7,
            Margin = new Thickness(28, 0, 0, 4)
        };
        // Items carry the provider id in Tag; SelectedProviderId reads it back, so the Tag must
        // stay a string.
        var providerBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 2, 0, 2)
        };
        // Mit Freischaltung und ohne Mistral-Schlüssel wird der Kanzlei-Weg vorgewählt.
        var gespeichert = AppSettings.AiProviderId;
        // Example: with proUnlocked true, a stored id of "mistral" and a blank stored key for it,
        // the dialog opens on "gtools-kanzlei" instead. Only the preselection changes; AppSettings
        // is written only on save.
        if (proUnlocked && gespeichert == "mistral"
            && string.IsNullOrWhiteSpace(AppSettings.GetAiApiKey("mistral")))
            gespeichert = "gtools-kanzlei";
        // Stays null when the stored id isn't among the offered items; the first item is then
        // used.
        ComboBoxItem? gewaehlt = null;
        // ForUi(proUnlocked) decides which providers are offered; each item's Tag is compared with
        // the (possibly rewritten) stored id.
        foreach (var ap in AiCatalog.ForUi(proUnlocked))
        {
            var item = new ComboBoxItem
            {
                // Logo vor der Beschriftung.
                Content = AiProviderLogo.CreateLabeled(ap, 18),
                Tag = ap.Id,
                HorizontalContentAlignment = HorizontalAlignment.Left
            };
            providerBox.Items.Add(item);
            if (ap.Id == gespeichert) gewaehlt = item;
        }
        // With an empty list nothing is selected, and SelectedProviderId falls back to its default
        // id.
        if (providerBox.Items.Count > 0)
            providerBox.SelectedItem = gewaehlt ?? providerBox.Items[0];
        var fields = new Dictionary<string, ProviderFields>(StringComparer.Ordinal);
        var fieldsPanel = new StackPanel();
        // Panels are built for every catalogue entry, not only those in the combo box, so the save
        // loop writes back values for all providers, including ones not offered.
        foreach (var p in AiCatalog.All)
        {
            var key = new TextBox
            {
                Text = AppSettings.GetAiApiKey(p.Id),
                PlaceholderText = "Schlüssel einfügen",
                Margin = new Thickness(0, 2, 0, 4)
            };
            // A blank stored model puts the provider default into the text itself, so saving then
            // stores that default explicitly; without a default, the box stays empty and the
            // placeholder asks for a name.
            var stored = AppSettings.GetAiModel(p.Id);
            var model = new TextBox
            {
                Text = string.IsNullOrWhiteSpace(stored) ? (p.DefaultModel ?? "") : stored,
                PlaceholderText = string.IsNullOrWhiteSpace(p.DefaultModel) ? "Modellname eintragen" : p.DefaultModel,
                Margin = new Thickness(0, 2, 0, 4)
            };
            // The raw stored URL is kept separate from the default because the expander below
            // opens only when a custom URL was saved.
            var storedUrl = AppSettings.GetAiBaseUrlStored(p.Id);
            var urlBox = new TextBox
            {
                Text = string.IsNullOrWhiteSpace(storedUrl) ? (p.DefaultBaseUrl ?? "") : storedUrl,
                PlaceholderText = p.DefaultBaseUrl ?? "https://…",
                Margin = new Thickness(0, 2, 0, 4)
            };
            var panel = new StackPanel();
            panel.Children.Add(Caption("API-Schlüssel"));
            panel.Children.Add(key);
            panel.Children.Add(Caption("Modell"));
            panel.Children.Add(model);
            // Providers without a preset URL show the Basis-URL field openly; preset ones tuck it
            // into a collapsed Erweitert expander.
            if (!p.UrlIsPreset)
            {
                panel.Children.Add(Caption("Basis-URL"));
                panel.Children.Add(urlBox);
                panel.Children.Add(new TextBlock
                {
                    Text = "Beliebiger OpenAI-kompatibler Endpunkt, zum Beispiel ein lokaler Server.",
                    TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.7,
                    Margin = new Thickness(0, 0, 0, 4)
                });
            }
            else
            {
                var adv = new Expander
                {
                    Header = "Erweitert",
                    IsExpanded = !string.IsNullOrWhiteSpace(storedUrl),
                    Margin = new Thickness(0, 4, 0, 2)
                };
                var advBody = new StackPanel();
                advBody.Children.Add(Caption("Basis-URL", new Thickness(0, 4, 0, 3)));
                advBody.Children.Add(urlBox);
                advBody.Children.Add(new TextBlock
                {
                    Text = "Voreinstellung: " + (p.DefaultBaseUrl ?? "–") + ". Nur ändern, wenn du einen eigenen Endpunkt nutzt (zum Beispiel in einer Testumgebung).",
                    TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.7,
                    Margin = new Thickness(0, 0, 0, 4)
                });
                adv.Content = advBody;
                panel.Children.Add(adv);
            }
            // Every panel starts hidden; UpdateAiProviderVisibility then shows exactly the one
            // whose id matches the selection.
            panel.IsVisible = false;
            fieldsPanel.Children.Add(panel);
            // Keyed by provider id (ordinal), so the test button and the visibility update can
            // reach the selected provider's boxes directly.
            fields[p.Id] = new ProviderFields
            {
                Id = p.Id, Key = key, Model = model, Url = urlBox, Panel = panel
            };
        }
        // Nur mit Freischaltung: Hinweis zum Gateway der Kanzlei.
        Control? kanzleiPanel = null;
        // Without the unlock this stays null, which UpdateAiProviderVisibility checks before
        // touching it.
        if (proUnlocked)
        {
            kanzleiPanel = new TextBlock
            {
                Text = "Nutzt das G-Tools-Gateway der Kanzlei. Anbieter und Modell legt die Kanzlei fest. Eigene Schlüssel sind dafür nicht nötig.",
                TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.8,
                Margin = new Thickness(0, 4, 0, 4), IsVisible = false
            };
            fieldsPanel.Children.Add(kanzleiPanel);
        }
        // Its text is filled in by UpdateAiProviderVisibility, so it must exist before the first
        // call of that function.
        var warnText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, FontSize = 12, LineHeight = 17,
            Foreground = new SolidColorBrush(Color.Parse("#9A3412"))
        };
        var warnBox = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#FFF4E5")),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8),
            Margin = new Thickness(0, 6, 0, 0),
            Child = warnText
        };
        // Subscribing only after fields, kanzleiPanel and warnText exist matters, because the
        // handler reads all three.
        providerBox.SelectionChanged += (_, _) => UpdateAiProviderVisibility();
        // One direct call brings panels and warning in line with the preselected item, since
        // setting SelectedItem earlier happened before the handler was attached.
        UpdateAiProviderVisibility();
        // Im KI-Test öffnet die Auswahlliste beim Seitenaufbau selbsttätig, damit
        // die Aufnahme nicht auf einen Mausklick warten muss.
        if (Environment.GetCommandLineArgs().Any(a => a == "--opendropdown=1" || a == "--opendropdown"))
            win.Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(
                () => providerBox.IsDropDownOpen = true,
                Avalonia.Threading.DispatcherPriority.Loaded);
        var testStatus = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.8,
            Margin = new Thickness(0, 4, 0, 0)
        };
        // Its click handler is async; the result appears in testStatus, and the button is disabled
        // while a test runs.
        var testBtn = new Button
        {
            Content = "Verbindung testen",
            Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // The button is disabled during the awaited call and re-enabled in finally on every path,
        // including the early return and exceptions.
        testBtn.Click += async (_, _) =>
        {
            var id = SelectedProviderId();
            testBtn.IsEnabled = false;
            testStatus.Foreground = new SolidColorBrush(Color.Parse("#374151"));
            testStatus.Text = "Verbindung wird geprüft …";
            try
            {
                // When MkAiAutoEnable refuses the test for this id, a red message is shown; the
                // return still passes through finally.
                if (!MkAiAutoEnable.AllowsConnectionTest(id))
                {
                    testStatus.Foreground = new SolidColorBrush(Color.Parse("#B91C1C"));
                    testStatus.Text = "Für G-Tools (Kanzlei) ist der Verbindungstest erst nach der Zustimmung zu den KI-Funktionen möglich.";
                    return;
                }
                // The Kanzlei provider is created from its id alone; all others use the current,
                // unsaved text of the dialog's boxes, so the test checks what is typed rather than
                // what is stored.
                var provider = AiCatalog.IsKanzlei(id)
                    ? AiProviders.Create(id)
                    : AiProviders.Create(id, fields[id].Key.Text, fields[id].Url.Text, fields[id].Model.Text);
                // A single user message with temperature 0 and a 32-token limit keeps the reply
                // short and predictable; CancellationToken.None means the test runs until the
                // provider answers or fails.
                var antwort = await provider.CompleteAsync(
                    new[] { new AiChatMessage("user", "Antworte nur mit dem Wort ok.") },
                    temperature: 0, maxTokens: 32, CancellationToken.None);
                // Example: a reply of "ok\n" becomes "ok" and shows as "Verbindung erfolgreich.
                // Antwort: ok"; a null reply gives an empty string and just the success sentence.
                var kurz = (antwort ?? "").Trim().Replace("\r", " ").Replace("\n", " ");
                // Long replies are cut to 120 characters plus an ellipsis, so a 300-character
                // answer shows its first 120.
                if (kurz.Length > 120) kurz = kurz[..120] + "…";
                testStatus.Foreground = new SolidColorBrush(Color.Parse("#047857"));
                testStatus.Text = "Verbindung erfolgreich."
                    + (kurz.Length == 0 ? "" : " Antwort: " + kurz);
            }
            catch (Exception ex)
            {
                // Every failure is logged before the message is chosen.
                KiFehlerLog.Write(ex);
                testStatus.Foreground = new SolidColorBrush(Color.Parse("#B91C1C"));
                // An AiProviderException's own message is shown as is; any other exception gets
                // the generic text with its type name appended, for example
                // "(HttpRequestException)".
                testStatus.Text = ex is AiProviderException ape
                    ? ape.Message
                    : "Die Verbindung ist fehlgeschlagen. Bitte prüfe Schlüssel, Modell und Internetverbindung. (" + ex.GetType().Name + ")";
            }
            finally { testBtn.IsEnabled = true; }
        };
        // ESt-Belege (pro): Objektbezeichnungen und Schwelle der Erkennung
        TextBox? estObjectsBox = null, estThresholdBox = null;
        // The ESt boxes exist only with the unlock; the save handler and the layout step below
        // both check for null.
        if (proUnlocked)
        {
            estObjectsBox = new TextBox
            {
                Text = string.Join("\n", AppSettings.EstObjects),
                AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 80
            };
            // Invariant culture with "0.00" shows, for example, 0.8 as "0.80" regardless of system
            // locale, matching the invariant parse in the save handler.
            estThresholdBox = new TextBox
            {
                Text = AppSettings.EstThreshold.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
            };
        }
        // Captured by the save handler and read after ShowDialog returns; it is the dialog's only
        // result.
        var saved = false;
        ok.Click += (_, _) =>
        {
            // Skipped on Linux, where the check box is hidden, so a stored value there is not
            // overwritten.
            if (!OperatingSystem.IsLinux())
                AppSettings.CheckDefaultApp = def.IsChecked == true;
            AppSettings.NutzungStatistik = statistik.IsChecked == true;
            // Takes the Tag of the checked radio button in each group and casts it back to the
            // stored string.
            AppSettings.Language = (string)(langs.First(r => r.IsChecked == true).Tag!);
            AppSettings.Theme = (string)(designs.First(r => r.IsChecked == true).Tag!);
            // The theme is applied immediately; any value other than "hell" or "dunkel" falls back
            // to ThemeVariant.Default, which follows the operating system.
            if (Application.Current is { } app)
                app.RequestedThemeVariant = AppSettings.Theme switch
                {
                    "hell" => ThemeVariant.Light,
                    "dunkel" => ThemeVariant.Dark,
                    _ => ThemeVariant.Default   // "system": dem Betriebssystem folgen
                };
            AppSettings.AiEnabled = aiToggle.IsChecked == true;
            // Called with the value just stored, so MkAiAutoEnable sees the user's final toggle
            // state.
            MkAiAutoEnable.RememberUserChoice(AppSettings.AiEnabled);
            AppSettings.AiFilterEnabled = privacyToggle.IsChecked == true;
            // All providers are written, not only the selected one; a null Text is stored as an
            // empty string.
            foreach (var f in fields.Values)
            {
                AppSettings.SetAiApiKey(f.Id, f.Key.Text ?? "");
                AppSettings.SetAiModel(f.Id, f.Model.Text ?? "");
                AppSettings.SetAiBaseUrl(f.Id, f.Url.Text ?? "");
            }
            // Goes through SelectedProviderId, so an unknown or missing selection saves the
            // fallback id rather than nothing.
            AppSettings.AiProviderId = SelectedProviderId();
            if (proUnlocked && estObjectsBox is not null && estThresholdBox is not null)
            {
                // Line endings are normalised before splitting, for example "a\r\nb\rc" becomes
                // ["a", "b", "c"].
                AppSettings.EstObjects = (estObjectsBox.Text ?? "")
                    .Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                // A comma is turned into a dot before the invariant parse, so "0,75" and "0.75"
                // both store 0.75; text that doesn't parse leaves the stored threshold unchanged.
                if (double.TryParse((estThresholdBox.Text ?? "").Trim().Replace(',', '.'),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var estThr))
                    AppSettings.EstThreshold = estThr;
            }
            // Set before Close so that the awaited ShowDialog sees true once it returns.
            saved = true;
            win.Close();
        };
        cancel.Click += (_, _) => win.Close();

        // Its visibility follows the check box, so both disappear together on Linux.
        var defHint = Hint("Bietet beim Start an, Norsavio als Standardprogramm für PDF-Dateien festzulegen.");
        defHint.IsVisible = def.IsVisible;
        var statHint = Hint("Sendet höchstens einmal am Tag „gestartet“ und „Dokument geöffnet“ mit Version und Betriebssystem. Die Kennung ist eine Zufallszahl dieses Rechners, übertragen wird nur ein monatlich neu berechneter Hash – keine Dateinamen, keine Inhalte, kein Konto. Aus: es wird nichts gesendet.");
        // The Speichern/Abbrechen row is deliberately the last child; both later rewrites of this
        // list rely on that position.
        var inner = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 2,
            Children =
            {
                def,
                defHint,
                new TextBlock { Text = "Reichweitenmessung", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 16, 0, 6) },
                statistik,
                statHint,
                new TextBlock { Text = "Sprache / Language", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 8, 0, 4) },
                langs[0], langs[1], langs[2],
                sprNote,
                new TextBlock { Text = "Design", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 16, 0, 4) },
                designs[0], designs[1], designs[2],
                new TextBlock { Text = "KI-Funktionen", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 16, 0, 6) },
                aiToggle,
                privacyToggle,
                privacyNote,
                new TextBlock { Text = "Anbieter", FontSize = 12, Margin = new Thickness(0, 8, 0, 3) },
                providerBox,
                new TextBlock
                {
                    Text = "Nach der Auswahl erscheinen die Felder, die für diesen Anbieter nötig sind. Das Modell ist immer änderbar; der Vorschlag steht als Platzhalter.",
                    TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.7,
                    Margin = new Thickness(0, 0, 0, 4)
                },
                fieldsPanel,
                testBtn,
                testStatus,
                warnBox,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8, Margin = new Thickness(0, 14, 0, 0),
                    Children = { ok, cancel }
                }
            }
        };
        // Horizontal scrolling is disabled so wrapped text blocks take the window width instead of
        // growing sideways.
        win.Content = new ScrollViewer
        {
            Content = inner,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            MaxHeight = 680
        };

        // Inserted only in the branch without the unlock, replacing the AI section.
        var anmeldeHinweis = new TextBlock
        {
            Text = "KI-Funktionen, eigene API-Schlüssel und die Steuer-Werkzeuge der Kanzlei stehen nach der Anmeldung mit dem CALNELIA-Account zur Verfügung. Die Anmeldung findest du unter Hilfe → Anmelden.",
            TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.8,
            Margin = new Thickness(0, 8, 0, 8)
        };

        // ESt-Belege (pro): vor die Zeile mit Speichern/Abbrechen einfügen
        if (proUnlocked && estObjectsBox is not null && estThresholdBox is not null)
        {
            // Takes the button row off the end, appends the ESt section, then adds the row back so
            // it stays at the bottom; this branch and the one below never both run.
            var buttonZeile = inner.Children[^1];
            inner.Children.RemoveAt(inner.Children.Count - 1);
            inner.Children.Add(new TextBlock { Text = L.T("ESt-Belege"), FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 16, 0, 6) });
            inner.Children.Add(new TextBlock { Text = L.T("Objekte (eine Adresse pro Zeile)"), Opacity = 0.7, FontSize = 12, Margin = new Thickness(0, 0, 0, 4), TextWrapping = TextWrapping.Wrap });
            inner.Children.Add(estObjectsBox);
            inner.Children.Add(new TextBlock { Text = L.T("Schwelle (0.50 – 0.95)"), Opacity = 0.7, FontSize = 12, Margin = new Thickness(0, 8, 0, 4), TextWrapping = TextWrapping.Wrap });
            inner.Children.Add(estThresholdBox);
            inner.Children.Add(buttonZeile);
        }

        // Ohne Freischaltung: der KI-Bereich wird durch den Anmelde-Hinweis ersetzt.
        if (!proUnlocked)
        {
            // The section is found by the heading's exact text, so this match depends on the
            // literal staying identical to the heading built in the layout above.
            if (inner.Children.OfType<TextBlock>()
                    .FirstOrDefault(c => c.Text == "KI-Funktionen") is { } anchor)
            {
                // Example with 26 children: the heading sits at index 14; the loop walks 25 down
                // to 14 and removes all but the StackPanel holding ok, which ends up at 14; the
                // heading is reinserted at 14 and the hint at 15, pushing the row to 16.
                var buttonsIdx = inner.Children.IndexOf(anchor);
                // Alles ab der Überschrift entfernen, nur die Zeile mit Speichern/Abbrechen bleibt.
                for (int i = inner.Children.Count - 1; i >= buttonsIdx; i--)
                    if (inner.Children[i] is not StackPanel b
                        || !b.Children.Contains(ok))
                        inner.Children.RemoveAt(i);
                // The heading was removed along with the rest of the section, so it is put back in
                // front of the hint.
                inner.Children.Insert(buttonsIdx, anchor);                   // Überschrift
                inner.Children.Insert(buttonsIdx + 1, anmeldeHinweis);       // Hinweis sichtbar
            }
        }

        // Awaits until the window closes by save, cancel or the title bar; only the save path has
        // set saved.
        await win.ShowDialog(owner);
        return saved;

        // The shared GroupName makes the three language buttons mutually exclusive; cur is read at
        // call time.
        RadioButton Radio(string text, string val) => new()
        {
            Content = text,
            GroupName = "pf-lang",
            IsChecked = cur == val,
            Tag = val,
            Margin = new Thickness(0, 1, 0, 1)
        };

        // Uses its own group, "pf-theme", so choosing a theme does not uncheck a language.
        RadioButton ThemeRadio(string text, string val) => new()
        {
            Content = text,
            GroupName = "pf-theme",
            IsChecked = themeCur == val,
            Tag = val,
            Margin = new Thickness(0, 1, 0, 1)
        };

        // Reads the selected item's Tag; a Kanzlei id counts only with the unlock, and any other
        // id must be known to the catalogue.
        string SelectedProviderId()
        {
            if (providerBox.SelectedItem is ComboBoxItem { Tag: string id })
            {
                if (AiCatalog.IsKanzlei(id) && proUnlocked) return id;
                if (AiCatalog.IsKnown(id)) return id;
            }
            // Fallback when nothing valid is selected: "gtools-kanzlei" with the unlock, otherwise
            // "mistral".
            return proUnlocked ? "gtools-kanzlei" : "mistral";
        }

        // Drives all provider-dependent UI from the same resolved id used for testing and saving,
        // so what is shown always matches what would be stored.
        void UpdateAiProviderVisibility()
        {
            var id = SelectedProviderId();
            foreach (var f in fields.Values)
                f.Panel.IsVisible = f.Id == id;
            if (kanzleiPanel is not null)
                kanzleiPanel.IsVisible = AiCatalog.IsKanzlei(id);
            var info = AiCatalog.Get(id);
            // Checked in order: Kanzlei first, then providers of kind Mistral, then the
            // "openai-compat" entry, and every other provider gets the generic text.
            warnText.Text = AiCatalog.IsKanzlei(id) ? WarnKanzlei
                : info.Kind == AiProviderKind.Mistral ? WarnMistral
                : info.Id == "openai-compat" ? WarnSonstige
                : WarnGeneric;
        }
    }

    /// <summary>Kleine Feldbeschriftung mit vertikalem Abstand.</summary>
    internal static TextBlock Caption(string t, Thickness? margin = null) => new()
    {
        Text = t,
        FontSize = 12,
        Margin = margin ?? new Thickness(0, 8, 0, 3)
    };

    /// <summary>Untertitel unterhalb eines Schalters.</summary>
    internal static Control Hint(string t) => new TextBlock
    {
        Text = t,
        TextWrapping = TextWrapping.Wrap,
        FontSize = 12,
        Opacity = 0.7,
        Margin = new Thickness(28, 0, 0, 12)
    };

    /// <summary>Felder eines Anbieters im Dialog: Schlüssel, Modell und Basis-URL mit ihrer Sichtbarkeit.</summary>
    private sealed class ProviderFields
    {
        /// <summary>
        /// The required members force all five to be set in the initializer; Panel is the container
        /// whose visibility the selection toggles, and the three boxes are read by the test and the
        /// save handler.
        /// </summary>
        public required string Id;
        public required TextBox Key;
        public required TextBox Model;
        public required TextBox Url;
        public required Control Panel;
    }
}
