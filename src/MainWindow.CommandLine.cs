/*
 * Drives the window from command-line arguments for snapshot runs. HandleArg can preview a hovered
 * text block and then opens the dialog or action named by the feature. HandleUiArg resizes the
 * window, opens tabs, adds highlights, and switches, closes or drops files. Delays between steps
 * give the UI time to render before the next step or the final frame. The update check, guarded
 * against overlapping runs, and the text-input dialog for placing comments with size, colour,
 * capitals and rank options live here too.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Norsavio.Auth;
using Norsavio.Core;

namespace Norsavio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns false for an unknown feature, skipping the closing 1500 ms wait. The hoverblock
    /// preview runs first, whatever the feature.
    /// </summary>
    async Task<bool> HandleArg(Func<string, string?> Arg, string feature)
    {
        // The spec is "page:index", e.g. "2:3" picks block 3 of page 2. Both parts must be
        // integers and the index must be within BlocksOf for that page.
        if (Arg("hoverblock") is { } hbSpec && _eng != null)
        {
            var hp = hbSpec.Split(':');
            int hpage = int.Parse(hp[0]);
            var hblocks = BlocksOf(hpage);
            _hoverBlock = (hpage, hblocks[int.Parse(hp[1])]);
            DrawOverlay(_pages[hpage]);
            Info("Text bearbeiten: auf einen Absatz klicken – Text, Schrift, Größe, Farbe und Ausrichtung ändern.");
        }
        // This wait happens whenever the argument is present, even if no engine was loaded and no
        // preview was drawn.
        if (Arg("hoverblock") != null) await Task.Delay(1000);  // -debugsnap: kurz in der Vorschau halten
        switch (feature)
        {
            case "edittext":
                var tblocks = BlocksOf(0);
                // Without a block argument this edits block 1 of the first page.
                TextEditDialog.Show(this, tblocks[int.Parse(Arg("block") ?? "1")]);
                break;
            case "field":
                // Creates a field in a fixed rectangle on the first page.
                FieldCreate(_pages[0], new Norsavio.Core.Rect(100, 600, 260, 620), false);
                break;
            case "taborder":
                TabOrder_Click(null, new RoutedEventArgs());
                break;
            case "batch":
                BatchWindow.Show(this, Arg("batchdir"), Arg("batchrun") == "1");
                // Waits six seconds only when batchrun is "1", so the batch can finish before the
                // snapshot.
                await Task.Delay(Arg("batchrun") == "1" ? 6000 : 0);      // -debugsnap: Stapellauf abwarten
                break;
            case "updatecheck":
                await Task.Delay(1500);
                CheckUpdates_Click(null, new RoutedEventArgs());
                await Task.Delay(1500);
                break;
            case "detectform":
                // Passes -1 for either selection argument that is absent.
                await DetectForm(true, int.Parse(Arg("detectsel") ?? "-1"),
                    int.Parse(Arg("detectremove") ?? "-1"));
                break;
            case "settings":
                SettingsDialog.Show(this, true, MkSession.IsPro);
                break;
            case "defaultapp":
                await DefaultApp.AskOnStart(this, true);
                break;
            case "helpmenu":
                if (HelpMenu != null) HelpMenu.IsSubMenuOpen = true;
                break;
            case "about":
                About_Click(null, new RoutedEventArgs());
                break;
            default:
                return false;
        }
        await Task.Delay(1500);   // letztes Bild im Schnappschuss als eigenen Frame halten
        return true;
    }

    /// <summary>
    /// Steps run in a fixed order: width, tabs, edits, active tab, tab close, close-all, tab menu,
    /// dropped files. Each step is skipped when its argument is absent.
    /// </summary>
    static async Task HandleUiArg(Func<string, string?> Arg, MainWindow window)
    {
        // Invariant culture makes "1200.5" parse the same on any locale.
        if (Arg("winwidth") is { } ww && double.TryParse(ww, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var wwv))
        {
            window.Width = wwv;
            await Task.Delay(600);                                    // Layout vor den Snapshots stabilisieren
        }
        if (Arg("tabs") is { } tl)
            foreach (var p in tl.Split('|')) await window.OpenFile(p);
        if (Arg("tabedit") is { } te)
        {
            // Takes a comma-separated list of tab indices. Entries that are not integers or are
            // past the last tab are skipped.
            foreach (var ix in (te).Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!int.TryParse(ix, out var i) || i >= window._docs.Count) continue;
                window.SwitchTo(window._docs[i]);
                await Task.Delay(300);                                // UI rendern lassen (Playback ignoriert Invalidate)
                // The search term defaults to "Kaution" and relies on SwitchTo having loaded an
                // engine.
                var hits = window._eng!.SearchRects(Arg("tabeditterm") ?? "Kaution", false);
                if (hits.Count > 0)
                {
                    // Only the first hit is used: one highlight per rectangle on its page, each
                    // committed as a separate undoable change.
                    foreach (var rr in hits[0].Item2)
                        window.Commit(PdfOps.AddHighlight(window._bytes, hits[0].Item1,
                            rr.L, rr.B, rr.R, rr.T, (1, 0.86, 0)), "Markierung hinzugefügt", hits[0].Item1);
                }
                else
                {
                    // With no match, a fixed rectangle on page 0 is highlighted instead.
                    window.Commit(PdfOps.AddHighlight(window._bytes, 0, 70, 640, 300, 660, (1, 0.86, 0)),
                        "Markierung hinzugefügt", 0);
                }
            }
        }
        if (Arg("tabactive") is { } ta && int.TryParse(ta, out var ai) && ai < window._docs.Count)
        {
            window.SwitchTo(window._docs[ai]);
            await Task.Delay(400);
        }
        if (Arg("tabclose") == "1" && window._cur != null)
        {
            await Task.Delay(1500);
            window.CloseTab(window._cur);
            await Task.Delay(800);
        }
        if (Arg("closeall") == "1")
        {
            await Task.Delay(1500);
            window.ConfirmDiscardAll();
            await Task.Delay(800);   // letztes Bild im Schnappschuss als eigenen Frame halten
        }
        // Runs only when the overflow button's flyout is a MenuFlyout. The menu is filled just
        // before it is shown.
        if (Arg("tabmenu") == "1" && window._tabMore?.Flyout is MenuFlyout menu)
        {
            await Task.Delay(1800);
            window.FillTabMenu(menu);
            menu.ShowAt(window._tabMore);
        }
        if (Arg("dropask") is { } dr)
        {
            await Task.Delay(1500);
            window.OpenDropped([.. (dr).Split('|')]);
            await Task.Delay(800);   // letztes Bild im Schnappschuss als eigenen Frame halten
        }
    }

    /// <summary>
    /// True while a check is running. A second caller gets null instead of starting another
    /// request.
    /// </summary>
    bool _checking;
    async Task<Updater.Info?> CheckForUpdates()
    {
        if (_checking) return null;             // start-up check + toolbar button can overlap
        _checking = true;
        try
        {
            // Any exception yields null, leaving the button and _checkedAt untouched. The finally
            // block still clears the flag.
            try { _update = await Updater.CheckAsync(FeedArg); }
            catch { return null; }
            _checkedAt = DateTime.Now;
            // A null result means no update, so the button is hidden. Otherwise it shows the
            // version but is only visible when the update asks to notify.
            if (_update == null) { UpdateBtn.IsVisible = false; return null; }
            UpdateBtn.Content = $"Neue Version {_update.Version} verfügbar";
            UpdateBtn.IsVisible = _update.Notify;

            return _update;
        }
        finally { _checking = false; }
    }

    /// <summary>
    /// Returns null when the dialog is cancelled, otherwise the text, the font size and a colour
    /// string.
    /// </summary>
    async Task<(string text, double size, string color)?> TextInput(
        string title, string text, double size = 12, string color = "000000", bool withStyle = false)
    {
        // einzige Kommentaren-Eingabe: Großschreibung bzw. eigene Schriftgröße/-farbe steuerbar
        var style = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
        style.Children.Add(new Label { Content = "Schriftgröße:", VerticalAlignment = VerticalAlignment.Center });
        // The size is clamped to 6–48 by the control.
        var big = new NumericUpDown { Width = 70, Minimum = 6, Maximum = 48, Value = (decimal)size };
        style.Children.Add(big);
        style.Children.Add(new Label { Content = "Farbe:", VerticalAlignment = VerticalAlignment.Center });
        var col = new ComboBox
        {
            Width = 110,
            ItemsSource = new[] { "Schwarz", "Rot", "Blau", "Grün", "Gelb", "Orange", "Violett", "Andere …" },
            SelectedIndex = color switch { "D00000" => 1, "0000D0" => 2, "008000" => 3, "E0C000" => 4, "E07000" => 5, "800080" => 6, "000000" => 0, _ => 7 }
        };
        style.Children.Add(col);
        var grow = new StackPanel { Spacing = 8 };
        grow.Children.Add(style);
        var caps = new CheckBox { Content = "Text in GROSSBUCHSTABEN setzen" };
        var rank = new CheckBox { Content = "Rang hinzufügen: eindeutige Bewertungs-Nummer (z.B. 0042) bestimmen und voranstellen" };
        if (withStyle)
        {
            grow.Children.Add(caps);
            grow.Children.Add(rank);
        }
        var res = await DialogWin.Ask(this, title, text, multiline: true,
            okText: "Platzieren", extra: grow);
        if (res == null) return null;
        var c = col.SelectedIndex switch
        {
            1 => "D00000", 2 => "0000D0", 3 => "008000", 4 => "E0C000", 5 => "E07000", 6 => "800080", _ => "000000"
        };
        // For "Andere …" the user types a hex value or name, which is returned as typed.
        // Cancelling falls back to black.
        if (c == "000000" && col.SelectedIndex == 7) c = await DialogWin.Ask(this, "Farbe",
            "Farbe als RRGGBB-Hex oder Farbname (Englisch), z.B. 6A0DAD, violet, darkgreen, cyan:", "", "Übernehmen") ?? "000000";
        string s = res;
        if (withStyle)
        {
            // Capitals are applied before the rank, so the prefix is never changed by them.
            if (caps.IsChecked == true) s = s.ToUpperInvariant();
            if (rank.IsChecked == true)
            {
                // nächste freie Bewertungsnummer: Zähler aus den bestehenden Kommentaren + 1
                int max = 0;
                // Every run of one to four digits anywhere in a FreeText annotation counts, not
                // only prefixes. E.g. "0041 Gut" and "Raum 12" give max 41, so the prefix becomes
                // "0042 ".
                foreach (var a in AnnotationStore.Read(_eng!, _bytes))
                    if (a.Kind == "FreeText")
                        foreach (System.Text.RegularExpressions.Match m in
                            System.Text.RegularExpressions.Regex.Matches(a.Text, @"\d{1,4}"))
                            if (int.TryParse(m.Value, out var n)) max = Math.Max(max, n);
                s = $"{max + 1:D4} {s}";
            }
        }
        // Falls back to size 12 if the control is left empty.
        return (s, (double)(big.Value ?? 12), c);
    }
}
