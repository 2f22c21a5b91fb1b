/*
 * Builds the window chrome and the menu bar, and parses rotation requests and JSON replies for the
 * AI chat. BuildMenus pulls the existing items out of the hidden MainMenu with Take, renames some,
 * and regroups them into new Datei, Bearbeiten and Ansicht menus, so every Take has to run before
 * MainMenu.Items is cleared. InitChrome adds the styles, builds the menus, inserts the chrome in
 * place of the hidden ToolBar and hooks each tool toggle to SyncTools. ToolBtn records each new
 * toggle in _toolLinks, which SyncTools reads to mirror the old toggles' state and to keep _mode
 * in step through SetMode.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Norsavio;

public partial class MainWindow
{
    // ============================================================
    //  KI (BETA): CHAT, MINI-MENÜ, AKTIONEN, PRIVATSPHÄRE
    // ============================================================
    private static bool AiIsAllText(string s)
    {
        // Null, empty or whitespace-only input never means all pages.
        if (string.IsNullOrWhiteSpace(s)) return false;
        var l = s.Trim().ToLowerInvariant();
        // After trimming and lowercasing, these exact words mean all pages.
        if (l
            is "all"
            or "alle"
            or "alles"
            or "whole"
            or "*"
            or "komplett"
            or "complete")
            return true;
        // Otherwise a substring match is enough, so "das ganze PDF" is true through "ganze", and
        // any text containing "dokument" also counts.
        return l.Contains("alle seiten")
               || l.Contains("ganze")
               || l.Contains("gesamte")
               || l.Contains("dokument")
               || l.Contains("pdf");
    }
    /// <summary>
    /// Returns false only when a rotation value is present but unusable; with no degree key at all
    /// it succeeds with the defaults set below.
    /// </summary>
    private static bool TryReadAiRotation(JsonElement action, out int degrees, out string? direction)
    {
        // These defaults survive when the action names no degree key, so an action with only a
        // direction means 90 degrees.
        degrees = 90;
        direction = null;
        // The first key whose string gives a recognised direction wins; an unrecognised
        // "direction" still lets "dir" be tried.
        foreach (var k in new[] { "direction", "dir" })
        {
            if (action.TryGetProperty(k, out var dp) && dp.ValueKind == JsonValueKind.String)
            {
                var dv = AiDirectionFromText(dp.GetString());
                if (dv != null) { direction = dv; break; }
            }
        }
        var hasRaw = false;
        string? raw = null;
        // The first present, non-null key decides. A number outside int range, or any kind other
        // than number or string, rejects the whole action.
        foreach (var k in new[] { "degrees", "angle", "rotation", "deg" })
        {
            if (!action.TryGetProperty(k, out var v) || v.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
                continue;
            hasRaw = true;
            if (v.ValueKind == JsonValueKind.Number)
            {
                if (!v.TryGetInt32(out var n)) return false;
                raw = n.ToString(System.Globalization.CultureInfo.InvariantCulture);
                break;
            }
            if (v.ValueKind == JsonValueKind.String) { raw = v.GetString(); break; }
            return false;
        }
        // No degree key: 90 degrees, and the direction may still be null.
        if (!hasRaw) return true; // degrees-Standard 90
        var s = (raw ?? "").Trim().ToLowerInvariant();
        // The degree text can carry the direction itself, such as "90 links", but only when no
        // direction key already set it.
        direction ??= AiDirectionFromText(s);
        // erste ganze Zahl im Text ziehen
        var m = System.Text.RegularExpressions.Regex.Match(s, @"-?\d+");
        if (m.Success)
        {
            if (!int.TryParse(m.Value,
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var n)) return false;
            // A negative angle means left: -90 becomes left with 90.
            if (n < 0) { direction = "left"; n = -n; }
            // "zweimal 90°" sind 180
            if (n == 90)
            {
                if (s.Contains("dreimal") || s.Contains("three times") || s.Contains("3x") || s.Contains("3 mal"))
                    n = 270;
                else if (s.Contains("zweimal") || s.Contains("two times") || s.Contains("2x") || s.Contains("2 mal"))
                    n = 180;
            }
            // n is non-negative here, so 450 becomes 90, while 360 becomes 0 and is rejected
            // below.
            n %= 360;
            if (n is 90 or 180 or 270) { degrees = n; return true; }
            return false; // 145° o. ä. ist ungültig
        }
        // Kehrtwende / Halbdrehung = 180, sonst spricht die Richtung für 90
        if (s.Contains("kopf") || s.Contains("halbe drehung") || s.Contains("180")) { degrees = 180; return true; }
        if (s.Contains("dreimal") || s.Contains("270")) { degrees = 270; return true; }
        // A bare direction such as "links" means a quarter turn.
        if (direction != null) { degrees = 90; return true; }
        return false;
    }
    private static string? AiDirectionFromText(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var l = s.ToLowerInvariant();
        // Left is tested first, so "counterclockwise" and "ccw" resolve to left even though they
        // also contain "clock" or "cw".
        if (l.Contains("left") || l.Contains("links") || l.Contains("gegen")
            || l.Contains("counter") || l.Contains("ccw")) return "left";
        if (l.Contains("right") || l.Contains("rechts") || l.Contains("clock") || l.Contains("cw")) return "right";
        return null;
    }
    // Gültige Aktion mit vorzeichenbehaftetem Grad (links = negativ)
    private static int AiSignedDegrees(int degrees, string? direction)
    {
        // Brings any angle into 0..359, so -90 becomes 270, then maps 0 to 360 so a full turn is
        // never zero.
        var n = ((degrees % 360) + 360) % 360;
        if (n == 0) n = 360;
        // A half turn is the same either way, so 180 is never negated.
        if (n == 180) return 180;
        // Only "left" in any letter case negates: (90, "left") gives -90, (270, "Left") gives
        // -270, and a null direction stays positive.
        return string.Equals(direction, "left", StringComparison.OrdinalIgnoreCase) ? -n : n;
    }

    // Erstes JSON-Objekt aus einer Antwort ziehen, egal ob mit ```-Block oder Fließtext drumherum
    private static string? ExtractJsonObject(string s)
    {
        // Takes the span from the first '{' to the last '}', so nested objects stay whole. A reply
        // holding two separate objects yields both plus the text between them, and null comes back
        // when no closing brace follows an opening one.
        var i = s.IndexOf('{');
        var j = s.LastIndexOf('}');
        return i < 0 || j <= i ? null : s[i..(j + 1)];
    }

    private void OpenKiMenuDemo()
    {
        // The chat button is shown even when no chat panel exists.
        if (_aiChatBtn != null) _aiChatBtn.IsVisible = true;

        if (_aiChatPanel == null) return;

        _aiChatPanel.IsVisible = true;
        ApplyAiChatWidth();
        UpdateAiUi();

    }

    // Demo: zeigt KI-Pen mit einem fertigen Chat-Dialog (ohne Netz)
    private void OpenAiChatDemo()
    {
        // The demo starts from an empty chat, so the messages, the history and the privacy map are
        // all cleared first.
        if (_aiChatPanel == null) return;
        _aiChatMessages?.Children.Clear();
        _aiHistory.Clear();
        _aiPrivacyMap.Clear();
        _aiChatPanel.IsVisible = true;
        ApplyAiChatWidth();
        UpdateAiUi();

        // Demo-Dialog: Drehen
        AddAiMessage(true, "bitte dreh die PDF um 180 Grad", null);
        AddAiMessage(false, "Die 4 Seiten werden um 180° gedreht, sobald du bestätigst. Es wurde noch nichts geändert.",
            new AiAction("rotate", [1, 2, 3, 4], "Alle Seiten um 180° drehen", 180, "right", true, null));
    }

/// <summary>
/// The NORSAVIO_LAYOUT variable forces the layout with "mac" or "win"; any other value, or none,
/// falls back to the operating system check.
/// </summary>
public static bool MacLayout
        {
            get
            {
                return (Environment.GetEnvironmentVariable("NORSAVIO_LAYOUT") switch
                {
                    "mac" => true,
                    "win" => false,
                    _ => OperatingSystem.IsMacOS(),
                });
            }
        }

        // Lucide-Symbol als Vektor.
        public static Control LIcon(string name, double size = 16, double stroke = 1.5, string? color = null)
        {
            // The path is drawn at its native 24×24 with Stretch.None, and the Viewbox scales it
            // to the requested size, so size 16 shrinks it by two thirds.
            var path = new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse(LucideData.P[name]),
                StrokeThickness = stroke,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                Width = 24,
                Height = 24,
                Stretch = Stretch.None,
            };
            // With no explicit color, the stroke is bound to the inherited text foreground, so the
            // icon follows the theme and the state of its button.
            if (color != null) path.Stroke = new SolidColorBrush(Color.Parse(color));
            else path[!Avalonia.Controls.Shapes.Path.StrokeProperty] = path[!Avalonia.Controls.Documents.TextElement.ForegroundProperty];
            return new Viewbox { Width = size, Height = size, Child = path };
        }

        // Symbol mit Text: senkrecht darunter, sonst daneben.
        private Control IconContent(string icon, string? text, bool vertical, double size)
        {
            // Vertical content is the large ribbon style, with the icon above the label and a
            // tighter spacing.
            var p = new StackPanel
            {
                Orientation = vertical ? Orientation.Vertical : Orientation.Horizontal,
                Spacing = vertical ? 3 : 6,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            p.Children.Add(LIcon(icon, size, vertical ? 1.6 : 1.5));
            // A null text gives an icon-only button.
            if (text != null) p.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = vertical ? 11.5 : 12.5,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            return p;
        }

        // --- Bausteine, mit denen die Herkunft entkoppelt wird -------------
        // Alles was der Nutzer sieht, kommt nicht mehr aus den alten Menüs,
        // sondern direkt hier. Die alten Menüs bleiben unsichtbar und sind
        // nur noch die Verdrahtung zur Logik.
        private Button Btn(string icon, string? text, string tip, Action click, bool vertical = false, double size = 16)
        {
            // The "nt" class marks every new-style button, and "big" is added for the vertical
            // ribbon form.
            var b = new Button { Classes = { "nt" }, Content = IconContent(icon, text, vertical, size) };
            if (vertical) b.Classes.Add("big");
            ToolTip.SetTip(b, tip);
            b.Click += (_, _) => click();
            return b;
        }

        private ToggleButton ToolBtn(string icon, string? text, ToggleButton old, bool vertical = false, double size = 16)
        {
            // The new toggle never drives a tool on its own. A click checks the linked old toggle
            // and runs Tool_Click with that old toggle as sender, and SyncTools later overwrites
            // the new toggle's own check state from the old one.
            var b = new ToggleButton { Classes = { "nt" }, Content = IconContent(icon, text, vertical, size) };
            if (vertical) b.Classes.Add("big");
            // The old toggle's tooltip is reused, and the label text is used when it has none.
            ToolTip.SetTip(b, ToolTip.GetTip(old) ?? text);
            b.Click += (_, e) => { old.IsChecked = true; Tool_Click(old, e); };
            // Registration here is what lets SyncTools keep this toggle in step.
            _toolLinks.Add((b, old));
            return b;
        }

        // Großer Knopf im Menüband.
        private Button IconBtn(string icon, string text, double size, string tip, EventHandler<RoutedEventArgs> click)
            => Btn(icon, text, tip, () => Fire(click), vertical: true, size);

        // Großer Werkzeug-Umschalter im Menüband, an den alten Werkzeugknopf gekoppelt.
        private ToggleButton RBtn(string key, string icon, string text, string? tip, double size, ToggleButton tool)
            => ToolBtn(icon, text, tool, vertical: true, size);

        // Ruft einen Klick-Handler direkt auf.
        private void Fire(EventHandler<RoutedEventArgs> h) => h(null, new RoutedEventArgs());

        // Nimmt einen Punkt aus dem alten Hauptmenü, in dem alles noch sitzt.
        private MenuItem Take(string headerStart)
        {
            // A missing entry throws, so a renamed header in the old menu stops the menu build.
            var m = FindMenuByHeader(MainMenu.Items, headerStart)
                ?? throw new InvalidOperationException($"Menüpunkt fehlt: {headerStart}");
            (m.Parent as ItemsControl)?.Items.Remove(m);
            // The item is detached from its old parent so it can be added to a new menu. A later
            // Take with a similar header cannot return it again.
            return m;
        }

        /// <summary>
        /// Because items is a params object[], passing an existing array such as Detach(export) or
        /// the MenuItem[] modes fills it directly, so its elements become the submenu entries.
        /// </summary>
        private static MenuItem Sub(string header, params object[] items)
        {
            var m = new MenuItem { Header = header };
            foreach (var i in items) m.Items.Add(i);
            return m;
        }

        private static Separator Sep() => new();

        private static MenuItem Rename(MenuItem m, string h, string? gesture = null)
        {
            m.Header = h;
            // The gesture string is parsed here, so a malformed gesture throws during the menu
            // build.
            if (gesture != null) m.InputGesture = KeyGesture.Parse(gesture);
            return m;
        }

        // ============================================================
        //  DIE HAUPTMENÜS, NEU EINGEORDNET
        // ============================================================
        // Die Einträge sind nach der Logik umgezogen, nicht nach ihren
        // alten Einzelmenüs.
        //
        // Auf dem Mac kommen Vorheriger/Nächster Tab ins Ansicht-Menü.
        // ============================================================
        private void BuildMenus()
        {
            // --- Herkunftsmenüs zurücklegen -------------------------------
            var open     = Take("Öffnen");
            var save     = Take("Speichern");
            var saveAs   = Take("Speichern unter");
            var pdfa     = Take("Als PDF/A");
            var fromImgs = Take("PDF aus Bildern");
            var fromOff  = Take("PDF aus Office");
            var export   = Take("Exportieren");
            var batch    = Take("Stapelverarbeitung");
            var print    = Take("Drucken");
            var settings = Take("Einstellungen…");
            var quit     = Take("Beenden");

            var undo     = Take("Rückgängig");
            var redo     = Take("Wiederholen");
            var find     = Take("Suchen");
            var attProp  = Take("Ausgewählte Anmerkung");
            var forms    = Take("Formularleiste ein/aus");
            // The result is discarded; this entry is only removed, so it does not survive the
            // Clear below.
            Take("Formularleiste");
            var rdBox    = Take("Bereiche schwärzen");
            var search   = Take("Suchen und schwärzen");
            var applyRd  = Take("Schwärzungen anwenden");
            var pending   = Take("Vorgemerkte Schwärzungen");
            var protect   = Take("Mit Kennwort");
            var unprotect = Take("Kennwortschutz entfernen");
            var compress  = Take("Komprimieren");

            var zoomIn   = Take("Vergrößern");
            var zoomOut  = Take("Verkleinern");
            var zoomW    = Take("Seitenbreite");
            var zoomF    = Take("Ganze Seite");
            var goTo     = Take("Gehe zu Seite");
            var full     = Take("Vollbild");
            var thumbs   = Take("Miniaturen");

            // Every Take has already run by now, and any old entry that was not taken is dropped
            // here.
            MainMenu.Items.Clear();

            // Seitenleiste sind Miniaturen
            Rename(thumbs, "_Seitenleiste ein/aus");
            Rename(forms, "_Formularleiste ein/aus");
            Rename(rdBox, "Bereiche _schwärzen (Werkzeug)");

            Rename(pdfa, "Als PDF/_A-2b speichern (Archiv)…");

            Rename(fromOff, "PDF aus _Office-Datei…");

            Rename(batch, "_Stapelverarbeitung…");

            var modes = Tabs.Select((t, i) => CreateTabMenuItem(t, i)).ToArray();

            // Datei schließen
            var closeDocItem = new MenuItem
            {
                Header = "Datei _schließen",
                InputGesture = new KeyGesture(Key.W, KeyModifiers.Control),
            };
            // Closing the document has no old menu entry, so it is wired directly to
            // CloseDoc_Click.
            closeDocItem.Click += CloseDoc_Click;
            MainMenu.Items.Add(Sub("_Datei",
                open,save,saveAs, pdfa, closeDocItem, Sep(),
                Sub("_Erstellen", fromImgs, fromOff),
                Sub("E_xportieren", Detach(export)),
                Sep(),
                batch,
                Sep(),
                Sub("_Schützen",protect,unprotect,Sep(),compress),
                Sep(),
                print,
                Sep(),
                settings,
                Sep(),
                quit));

            MainMenu.Items.Add(Sub("_Bearbeiten",
                undo,redo,Sep(),find,attProp,Sep(), Sub("_Schwärzen", rdBox,search,applyRd,pending)));

            // Both layout entries are kept in fields so UpdatePageLayoutUi can show the current
            // layout; it is called only after both exist.
            _pageContMenu = new MenuItem { Header = "_Fortlaufend" };
            _pageContMenu.Click += (_, _) => { SetPageLayout(false, true); };
            _pageSingleMenu = new MenuItem { Header = "_Einzelseite" };
            _pageSingleMenu.Click += (_, _) => { SetPageLayout(true, true); };
            UpdatePageLayoutUi();

            var view = new List<object>
            {
                zoomIn, zoomOut,zoomW, zoomF,Sep(),
                _pageContMenu, _pageSingleMenu,Sep(),
                goTo, Sep(), full, thumbs, forms, Sep(),
                Sub("_Modus", modes),
            };

            // Tab-Zeilenhopping verteilt sich in Mac-Mode in zwei Menübereiche: Vorheriger Tab, Nächster Tab
            if (MacLayout)
            {
                // Only in the Mac layout do the tab-cycling entries appear, with Ctrl+Shift and
                // the bracket keys, stepping one tab forward or back.
                var nextTab = new MenuItem { Header = "Nächster Tab",
                    InputGesture = new KeyGesture(Key.OemCloseBrackets, KeyModifiers.Control | KeyModifiers.Shift)
                };
                nextTab.Click += (_, _) => { CycleTab(1); };
                var prevTab = new MenuItem { Header = "Vorheriger Tab",
                    InputGesture = new KeyGesture(Key.OemOpenBrackets, KeyModifiers.Control | KeyModifiers.Shift)
                };
                prevTab.Click += (_, _) => { CycleTab(-1); };
                view.Add(Sep());
                view.Add(prevTab);
                view.Add(nextTab);
            }

            MainMenu.Items.Add(Sub("_Ansicht",view.ToArray()));
        }

        // Reißt alles aus einem Untermenü, damit es woanders einsortiert wird.
        private static object[] Detach(MenuItem m)
        {
            // The items are copied before the clear, because clearing first would lose them;
            // afterwards they no longer belong to m and can be placed elsewhere.
            var all = m.Items.Cast<object>().ToList();
            m.Items.Clear();
            return all.ToArray();
        }

        private EventHandler<RoutedEventArgs> Cmp() => Compare_Click;

    // Logo als Bitmap.
    public static Control Logo(double size)
    {
        var img = new Avalonia.Controls.Image { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        // A new bitmap is loaded from the packaged asset on every call.
        img.Source = new Bitmap(AssetLoader.Open(new Uri("avares://Norsavio/Assets/norsavio.png")));
        return img;
    }

    private void InitChrome()
    {
        // Styles aus ChromeStyles.axaml.
        Styles.Add(new StyleInclude(new Uri("avares://Norsavio/"))
            { Source = new Uri("avares://Norsavio/ChromeStyles.axaml") });
        // The theme and the menus are set up before the chrome is built and inserted.
        InitWindowTheme();
        BuildMenus();
        ToolBar.IsVisible = false;           // das alte flache Menü bleibt nur unsichtbar und hält die Verdrahtung.
        (SearchBox.Parent as Panel)?.Children.Remove(SearchBox);
        (ApplyRedactBtn.Parent as Panel)?.Children.Remove(ApplyRedactBtn);
        // The redact button and the search box are removed from their old parents so they are free
        // to be placed in the new chrome.
        ApplyRedactBtn.Classes.Add("nt");
        SearchBox.PlaceholderText = "Werkzeuge und Befehle suchen …";
        SearchBox.Classes.Add("search");

        // Seitendrehung: Lucide-Symbole, wenn im XAML nichts stand
        if (RotLBtn.Content == null) RotLBtn.Content = LIcon("rotate-ccw", 15, 1.7);
        if (RotRBtn.Content == null) RotRBtn.Content = LIcon("rotate-cw", 15, 1.7);

        // ---- Bedienfeld am alten Menü docken ----
        var dock = (DockPanel)MainMenu.Parent!;
        // The new chrome is inserted at the ToolBar's index, so it takes the toolbar's place in
        // the DockPanel order. The cast throws if MainMenu does not sit in a DockPanel.
        int at = dock.Children.IndexOf(ToolBar);
        var win = _chrome = MacLayout ? BuildMac() : BuildWin();
        DockPanel.SetDock(win, Dock.Top);
        dock.Children.Insert(at, win);

        // Jedes Werkzeug-Umschalten läuft hier durch: alle auf ihren
        // wirklichen Zustand bringen und den Modus daraus nachziehen.
        foreach (var b in new[] { TSelect, THighlight, TRect, TNote, TText,
                             TInk, TSign, TRedact, TEdit, TField })
            b.PropertyChanged += (_, e) =>
            { if (e.Property == ToggleButton.IsCheckedProperty) SyncTools(); };
        // The initial call aligns the new toggles and the mode before any tool has been changed.
        SyncTools();

        // Das alte Menü bleibt unsichtbar, weil ihm noch einiges gehört
        // (Seitenanzeige, Zoom-Anzeige …).
        MainMenu.IsVisible = false;

        // The environment test hooks run once after startup.
        Opened += (_, _) => ApplyTestEnvironment();
    }

    private void SyncTools()
    {
        // The old toggles are the source of truth, and a null check state counts as unchecked.
        foreach (var (own, old) in _toolLinks)
            own.IsChecked = old.IsChecked == true;
        // The mode follows the active tool unless that tool is "select". Passing false means
        // SetMode does not pick a tool again, so the tool just chosen stays active.
        if (ToolMode.TryGetValue(_tool, out var m) && _tool != "select" && m != _mode)
            SetMode(m, false);
    }

    // Arbeitsmodus wechseln: zeigt im Mittelfeld die Gruppe mit dem
    // passenden Werkzeug-Satz und wählt das Start-Werkzeug.
    private void SetMode(string mode, bool pickTool)
    {
        // Ohne Menüband (Fensterlayout) zeigt die Seitenleiste den Modus: seine Seite mit dem
        // Start-Werkzeug, "Werkzeuge" die ganze Liste.
        if (_ctxRows.Count == 0 && Tabs.Contains(mode)) { _mode = mode; if (pickTool || mode == "Werkzeuge") WinOpenMode(mode); return; }
        // This point is reached when ribbon rows exist or the mode is not a tab. An unknown mode
        // falls back to DefaultMode without changing the tool.
        if (!_ctxRows.ContainsKey(mode)) { mode = DefaultMode; pickTool = false; }
        _mode = mode;
        foreach (var (m, b) in _modeBtns)
            b.IsChecked = m == mode;
        foreach (var (m, row) in _ctxRows)
            row.IsVisible = m == mode;
        if (pickTool && Modes.Contains(mode))
        {
            // The start tool per mode: Kommentieren gets Highlight, the default mode gets Edit,
            // Formular gets Field, and every other mode gets Select.
            var tgt = mode == "Kommentieren" ? THighlight
                    : mode == DefaultMode  ? TEdit
                    : mode == "Formular"  ? TField : TSelect;
            // Tool_Click runs only when the target tool is not already active, which avoids a
            // redundant switch.
            if (_tool != (string)tgt.Tag!)
            { tgt.IsChecked = true; Tool_Click(tgt, new RoutedEventArgs()); }
        }
    }

    // Gruppen nebeneinander in eine Zeile; ohne Beschriftung steht zwischen
    // den Gruppen die weiche vsep, mit Beschriftung ein eigener Rahmen.
    private Control Row(IEnumerable<(string Label, Control[] Groups)> groups, bool labels)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        bool first = true;
        foreach (var (label, controls) in groups)
        {
            // Without labels, a vsep border goes between groups but never before the first one.
            if (!labels && !first)
                row.Children.Add(new Border { Classes = { "vsep" } });
            first = false;
            var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
            foreach (var c in controls)
            {
                (c.Parent as Panel)?.Children.Remove(c);
                inner.Children.Add(c);
            }
            // With labels, each group gets its own framed border, with the label docked at the
            // bottom beneath the buttons.
            if (labels)
                row.Children.Add(new Border
                {
                    Classes = { "rgroup" },
                    Child = new DockPanel
                    {
                        Children =
                        {
                            new TextBlock { Text = label, Classes = { "rlabel" },
                                [DockPanel.DockProperty] = Dock.Bottom },
                            inner,
                        },
                    },
                });
            else
                row.Children.Add(inner);
        }
        return row;
    }

    // Symbolknopf ohne Text mit der Klasse qat.
    private Button QuickAccessButton(string icon, string tip, EventHandler<RoutedEventArgs> h)
    {
        // This is an icon-only button; the "qat" class added to the "nt" class styles it as a
        // quick-access button.
        var b = Btn(icon, null, tip, () => Fire(h));
        b.Classes.Add("qat");
        return b;
    }
}
