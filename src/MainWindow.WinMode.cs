/*
 * Builds the sidebar content for the main window's mode view: clickable tool tiles and the pages
 * that list them, each with a hint box or description, section headers and action tiles. ToolItem
 * is the single tile factory, and AddTools, DialogPage and every page builder go through it. The
 * page builders pass WinOpenPage a callback that fills the page's StackPanel body. Tool tiles
 * usually first check a toggle button through ActivateTool, which forwards to Tool_Click, and then
 * open the page that belongs to that tool. The active tile is marked by comparing the shared _tool
 * field with the tool's key or its toggle's Tag.
 */
#pragma warning disable SA1201, SA1204, SA1210 // Dateien sind nach Bereichen gruppiert; Subklassen folgen ihrer Basis
#region Usings

using System.Diagnostics;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Norsavio.Auth;

#endregion

namespace Norsavio;

// ---- Reiter-Inhalt: Werkzeugliste ----
public partial class MainWindow
{
    // Kachel: Icon + Name; Namen mit " …" oeffnen einen Dialog, "more" eine Unterseite.
    private Button ToolItem(string icon, string name, string color, Action run, bool on = false, string? tip = null, bool more = false)
    {
        // A name ending in a space plus "…" marks a dialog tile, and the label drops those two
        // characters: for example "Komprimieren …" is shown as "Komprimieren", and a separate "…"
        // is drawn in the tail column.
        bool dialog = name.EndsWith(" …", StringComparison.Ordinal);
        string label = dialog ? name.Substring(0, name.Length - 2) : name;

        // The icon column is Auto and the label column is star-sized, so the label takes the
        // remaining width. A third Auto column is added only when a tail (ellipsis or chevron)
        // will be placed in column 2.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        if (dialog || more)
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        var symbol = LIcon(icon, 17, 1.9, color);
        symbol.VerticalAlignment = VerticalAlignment.Center;
        // The 8-unit right margin is the only gap between the icon and the label, because the grid
        // sets no column spacing.
        symbol.Margin = new Thickness(0, 0, 8, 0);
        Grid.SetColumn(symbol, 0);
        grid.Children.Add(symbol);

        // The label never wraps. Plain tiles trim with a character ellipsis when they are narrow,
        // while dialog labels are not trimmed because their tail already carries a "…".
        var text = new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12.5,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = dialog ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        if (dialog || more)
        {
            // The right-aligned tail can hold a faded "…" for dialogs, a chevron for sub-pages, or
            // both when a dialog name is also passed with more set to true.
            var tail = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            if (dialog)
            {
                tail.Children.Add(new TextBlock
                {
                    Text = "…",
                    FontSize = 12.5,
                    Opacity = 0.75,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(2, 0, 0, 0),
                });
            }
            if (more)
            {
                // The chevron gets a null color, unlike the tile icon, which receives the caller's
                // color.
                var chevron = LIcon("chev-r", 12, 2.2, null);
                chevron.VerticalAlignment = VerticalAlignment.Center;
                chevron.Opacity = 0.55;
                chevron.Margin = new Thickness(8, 0, 0, 0);
                tail.Children.Add(chevron);
            }
            Grid.SetColumn(tail, 2);
            grid.Children.Add(tail);
        }

        // "pfitem" styles every tile. The extra "on" class marks the tile of the currently active
        // tool.
        var button = new Button();
        button.Classes.Add("pfitem");
        button.Content = grid;
        if (on)
            button.Classes.Add("on");
        // The tooltip is chosen in this order: an explicit tip, then the sub-page text if more is
        // set, then the dialog text for " …" names, and otherwise the full name. For example,
        // "Duplex-Scan …" with more false gets the dialog text.
        ToolTip.SetTip(button, tip ?? (more ? "Öffnet eine Unterseite" : dialog ? "Öffnet einen Dialog mit Optionen" : name));
        // The handler ignores the sender and arguments and runs the action on every click, so run
        // must be safe to invoke repeatedly.
        button.Click += (_, _) => run();
        return button;
    }

    /// <summary>
    /// Adds one tile per tool in enumeration order, with no explicit tip, so ToolItem chooses the
    /// tooltip from the name and the More flag.
    /// </summary>
    private void AddTools(StackPanel body, IEnumerable<WinTool> tools)
    {
        foreach (var t in tools)
            body.Children.Add(ToolItem(t.Icon, t.Name, t.Color, t.Run, WinToolOn(t), null, t.More));
    }

    /// <summary>
    /// Tools with an empty key are never highlighted, even when _tool is empty, because the length
    /// check comes first. For example, "Seiten organisieren" has key "" and so never gets the "on"
    /// class.
    /// </summary>
    private bool WinToolOn(WinTool t) => t.Key.Length > 0 && t.Key == _tool;

    /// <summary>
    /// Joins the auth base URL with the path and hands it to the platform: shell execute on
    /// Windows, "open" on macOS and "xdg-open" elsewhere. Any exception from Process.Start ends in
    /// the empty catch, so the caller gets no result either way.
    /// </summary>
    private static void OeffneWebTool(string pfad)
    {
        string url = MkConfig.Combine(MkConfig.AuthBaseUrl, pfad);
        try
        {
            if (OperatingSystem.IsWindows())
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            else if (OperatingSystem.IsMacOS())
                Process.Start("open", new[] { url });
            else
                Process.Start("xdg-open", new[] { url });
        }
        catch
        {
        }
    }

    /// <summary>
    /// A null toggle makes this a no-op. The button is checked before Tool_Click runs, so the
    /// handler receives it as sender already in the checked state.
    /// </summary>
    private void ActivateTool(ToggleButton? tb)
    {
        if (tb is null) return;
        tb.IsChecked = true;
        Tool_Click(tb, new RoutedEventArgs());
    }

    // Alle aufgabenbasierten Werkzeuge der Werkzeugliste.
    private List<WinTool> WinAllTools() => new()
    {
        new("type", "Text bearbeiten", "#2563eb", "edit", () => { ActivateTool(TEdit); WinOpenTextPage(); }, true),
        new("signature", "Unterschreiben", "#7c3aed", "sign", () => { ActivateTool(TSign); WinOpenSignPage(); }, true),
        new("rectangle-ellipsis", "Formularfeld hinzufügen", "#db2777", "field", () => { ActivateTool(TField); WinOpenFieldPage(); }, true),
        new("layers", "Seiten organisieren", "#059669", "", (WinOpenPagesPage), true),
        new("combine", "Zusammenführen", "#0891b2", "", (WinOpenMergePage), true),
        new("files", "Duplex-Scan …", "#0891b2", "", (WinOpenDuplexPage), false),
        new("scissors", "Dokument teilen …", "#0891b2", "", () => Split_Click(null, new RoutedEventArgs())),
        new("file-text", "Rechnungen trennen …", "#0891b2", "", (WinOpenInvoiceSplitDialog), false),
        new("file-plus", "PDF erstellen", "#ea580c", "", (WinOpenPdfCreatePage), true),
        new("file-output", "Exportieren", "#ea580c", "", WinOpenExportPage, true),
        new("shrink", "Komprimieren …", "#16a34a", "", () => Compress_Click(null, new RoutedEventArgs())),
        new("lock", "ESt-Belege …", "#16a34a", "", (WinOpenElsterDialog), false),
        new("lock", "PK-Telvimex …", "#0d9488", "", (WinOpenTelvimexDialog), false),
        new("file-text", "Equatex-Aktien …", "#0d9488", "", (WinOpenEquatexDialog), false),
        new("file-text", "Infoblatt für Sekretariat …", "#0d9488", "", (WinOpenInfoblattDialog), false),
        new("scan-text", "Texterkennung (OCR) …", "#0d9488", "", () => Ocr_Click(null, new RoutedEventArgs())),
        new("eye-off", "Schwärzen", "#dc2626", "redact", () => { ActivateTool(TRedact); WinOpenRedactPage(); }, true),
        new("git-compare", "Vergleichen …", "#9333ea", "", () => Compare_Click(null, new RoutedEventArgs())),
        new("droplet", "Wasserzeichen …", "#0284c7", "", () => Watermark_Click(null, new RoutedEventArgs())),
        new("panel-top-bottom-dashed", "Kopf- und Fußzeile …", "#4f46e5", "", () => HeaderFooter_Click(null, new RoutedEventArgs())),
        new("lock", "Mit Kennwort schützen …", "#b45309", "", () => Protect_Click(null, new RoutedEventArgs())),
        new("wand-sparkles", "Formular automatisch erkennen …", "#db2777", "", () => DetectForm_Click(null, new RoutedEventArgs())),
        new("file-plus", "PDF aus Office-Datei …", "#ea580c", "", () => FromOffice_Click(null, new RoutedEventArgs())),
        new("image", "PDF aus Bildern …", "#ea580c", "", () => FromImages_Click(null, new RoutedEventArgs())),
    };

    // Einfache Seite: Beschreibung + Liste der Aktionen.
    private void DialogPage(string title, string tab, string kind, string description,
        params (string Icon, string Name, string Color, Action Run)[] actions) =>
        WinOpenPage(title, tab, kind, body =>
        {
            // The description comes first in muted style, then an "Aktionen" header and one tile
            // per tuple in the given order. These tiles are never marked "on" and use default
            // tooltips. With no actions, only the header follows the text.
            var text = new TextBlock
            {
                Text = description,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5,
                Margin = new Thickness(8, 8, 8, 2),
            };
            text.Classes.Add("pfmute");
            body.Children.Add(text);

            AddHeader(body, "Aktionen");
            foreach (var action in actions)
                body.Children.Add(ToolItem(action.Icon, action.Name, action.Color, action.Run));
        });

    private Control HintBox(string icon, string text, string hex = "")
    {
        // Two columns, icon and wrapping text, with 9 units between them.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 9 };

        // An empty hex passes null as the color rather than an empty string.
        var symbol = LIcon(icon, 16, 1.8, hex.Length > 0 ? hex : null);
        // Top alignment with a 1-unit top margin keeps the icon level with the first line of the
        // wrapped text instead of centring it on a long hint.
        symbol.VerticalAlignment = VerticalAlignment.Top;
        symbol.Margin = new Thickness(0, 1, 0, 0);
        Grid.SetColumn(symbol, 0);
        grid.Children.Add(symbol);

        var hint = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 12.5, LineHeight = 18 };
        Grid.SetColumn(hint, 1);
        grid.Children.Add(hint);

        var border = new Border();
        border.Classes.Add("pfhint");
        border.Child = grid;
        return border;
    }

    private void WinOpenSignPage()
    {
        // The sign page sits under the "Kommentieren" tab with kind "sign".
        WinOpenPage("Unterschreiben", "Kommentieren", "sign", body =>
        {
            body.Children.Add(HintBox("signature",
                "Auf die Stelle klicken, an der die Unterschrift oben links beginnen soll. " +
                "Ist dort ein Unterschriftsfeld, wird sie passend eingesetzt.", ""));

            AddHeader(body, "Aktionen");
            // This tile only re-activates TSign; it does not rebuild the page.
            body.Children.Add(ToolItem("signature", "Unterschreiben", "#7c3aed", () => ActivateTool(TSign)));

            AddHeader(body, "Anmerkungen");
            // Here "Auswahl" switches to the "Kommentieren" tab, whereas on the annotation page it
            // stays put.
            body.Children.Add(ToolItem("mouse-pointer-2", "Auswahl", "#6b7280",
                () => { ActivateTool(TSelect); WinShowTab("Kommentieren"); }));
            body.Children.Add(ToolItem("message-square-x", "Ausgewählte Anmerkung löschen", "#6b7280",
                () => DeleteAnnot_Click(null, new RoutedEventArgs())));

            AddHeader(body, "Textgröße");
            body.Children.Add(ToolItem("a-arrow-up", "Text größer", "#6b7280",
                () => TextBigger_Click(null, new RoutedEventArgs())));
            body.Children.Add(ToolItem("a-arrow-down", "Text kleiner", "#6b7280",
                () => TextSmaller_Click(null, new RoutedEventArgs())));
        });
    }

    // Die Anmerkungswerkzeuge mit Titel, Symbol und Hinweis ihrer Seite.
    private (ToggleButton Tool, string Title, string Icon, string Hint)[] WinAnnotTools() => new[]
    {
        (THighlight, "Markieren", "highlighter", "Bereich mit der Maus aufziehen."),
        (TRect, "Rahmen", "square", "Rechteck mit der Maus aufziehen."),
        (TNote, "Notiz", "sticky-note", "Auf die Stelle klicken und den Notiztext eingeben."),
        (TText, "Text", "type", "Auf die Stelle klicken und den Text eingeben."),
        (TInk, "Freihand", "pen-line", "Mit gedrückter Maustaste zeichnen."),
    };

    // Ein Modus des Ansicht-Menüs in der Seitenleiste: Start-Werkzeug wählen und seine Seite zeigen.
    private void WinOpenMode(string mode)
    {
        // "Kommentieren" starts with the first entry of WinAnnotTools, which is THighlight as
        // "Markieren". "Formular" activates TField and opens the form page. "Werkzeuge" only
        // switches tabs and activates no tool. Any other string, including an unknown one, falls
        // through to text editing.
        if (mode == "Kommentieren") { var t = WinAnnotTools()[0]; ActivateTool(t.Tool); WinOpenAnnotPage(t.Title, t.Icon, t.Hint); }
        else if (mode == "Formular") { ActivateTool(TField); WinOpenFormPage(); }
        else if (mode == "Werkzeuge") WinShowTab("Alle Werkzeuge");
        else { ActivateTool(TEdit); WinOpenTextPage(); }
    }

    // Seite für ein Anmerkungswerkzeug (Markieren, Rahmen, Notiz, Text, Freihand).
    private void WinOpenAnnotPage(string title, string icon, string hint)
    {
        // Each tool tile activates its toggle and then rebuilds this same page with that tool's
        // title, icon and hint, so the page re-opens itself through its own click handlers.
        WinOpenPage(title, "Kommentieren", "annot", body =>
        {
            body.Children.Add(HintBox(icon, hint, ""));

            AddHeader(body, "Werkzeuge");
            // Each iteration's t is captured separately by its lambda, so every tile re-opens its
            // own tool. The highlight cast requires each annotation toggle's Tag to hold a string
            // key. A null Tag compares unequal, while a non-string Tag makes the cast throw.
            foreach (var t in WinAnnotTools())
                body.Children.Add(ToolItem(t.Icon, t.Title, "#d97706",
                    () => { ActivateTool(t.Tool); WinOpenAnnotPage(t.Title, t.Icon, t.Hint); }, _tool == (string)t.Tool.Tag!));

            // The "Auswahl" tile compares against the literal key "select" rather than a Tag, and
            // re-opens this page with its own fixed hint.
            AddHeader(body, "Anmerkungen");
            // Die Auswahl bleibt auf dieser Seite, damit Löschen und Textgröße daneben stehen.
            body.Children.Add(ToolItem("mouse-pointer-2", "Auswahl", "#6b7280",
                () => { ActivateTool(TSelect); WinOpenAnnotPage("Auswahl", "mouse-pointer-2", "Anmerkung anklicken, um sie zu verschieben (ziehen) oder zu löschen (Entf)."); }, _tool == "select"));
            // Deletion acts on whatever annotation is currently selected; this page passes no
            // target.
            body.Children.Add(ToolItem("message-square-x", "Ausgewählte Anmerkung löschen", "#6b7280",
                () => DeleteAnnot_Click(null, new RoutedEventArgs())));

            AddHeader(body, "Textgröße");
            body.Children.Add(ToolItem("a-arrow-up", "Text größer", "#6b7280",
                () => TextBigger_Click(null, new RoutedEventArgs())));
            body.Children.Add(ToolItem("a-arrow-down", "Text kleiner", "#6b7280",
                () => TextSmaller_Click(null, new RoutedEventArgs())));
        });
    }

    /// <summary>
    /// The batch, Bates and PDF/A pages are thin DialogPage wrappers, each with one action that
    /// calls the matching click handler with a null sender. They differ only in title, tab, kind,
    /// description and icon.
    /// </summary>
    private void WinOpenBatchPage() => DialogPage("Stapelverarbeitung", "Werkzeuge", "batch",
        "Alle PDFs eines Ordners in einem Durchgang bearbeiten.",
        ("folder-cog", "Stapelverarbeitung (ganzer Ordner) …", "#6b7280",
            () => Batch_Click(null, new RoutedEventArgs())));

    private void WinOpenBatesPage() => DialogPage("Bates-Nummerierung", "Werkzeuge", "bates",
        "Fortlaufende Nummern mit Präfix auf jede Seite setzen.",
        ("hash", "Bates-Nummerierung …", "#4f46e5",
            () => Bates_Click(null, new RoutedEventArgs())));

    private void WinOpenPdfACheckPage() => DialogPage("PDF/A-2b (Archiv)", "Konvertieren", "pdfa",
        "In PDF/A umwandeln: eine Kopie für das Langzeitarchiv speichern.",
        ("archive", "Als PDF/A-2b speichern (Archiv) …", "#65a30d",
            () => SavePdfA_Click(null, new RoutedEventArgs())));

    private void WinOpenFormPage()
    {
        // The full form page groups "Felder" and "Ausfüllen" and includes the add-field tile,
        // which only activates TField.
        WinOpenPage("Formular vorbereiten", "Formular", "form", body =>
        {
            body.Children.Add(HintBox("rectangle-ellipsis",
                "Rechteck aufziehen oder klicken, dann Art und Namen des Formularfelds wählen.", ""));

            AddHeader(body, "Felder");
            body.Children.Add(ToolItem("rectangle-ellipsis", "Formularfeld hinzufügen", "#db2777",
                () => ActivateTool(TField)));
            body.Children.Add(ToolItem("wand-sparkles", "Formular automatisch erkennen …", "#db2777",
                () => DetectForm_Click(null, new RoutedEventArgs())));
            body.Children.Add(ToolItem("trash-2", "Feld löschen …", "#6b7280",
                () => DeleteField_Click(null, new RoutedEventArgs())));

            AddHeader(body, "Ausfüllen");
            body.Children.Add(ToolItem("list-ordered", "Tab-Reihenfolge …", "#6b7280",
                () => TabOrder_Click(null, new RoutedEventArgs())));
            // UpdateWinRail runs after the toggle so the rail reflects the form bar's new
            // visibility; the toggle handler is called first.
            body.Children.Add(ToolItem("panel-right", "Formularleiste ein/aus", "#6b7280",
                () => { ToggleForm_Click(null, new RoutedEventArgs()); UpdateWinRail(); }));
        });
    }

    private void WinOpenFieldPage()
    {
        // Shares kind "form" with the form page but lists no add-field tile, since arriving here
        // has already activated TField, and it puts all actions under a single header.
        WinOpenPage("Formularfeld", "Formular", "form", body =>
        {
            body.Children.Add(HintBox("rectangle-ellipsis",
                "Rechteck aufziehen oder klicken, dann Art und Namen des Formularfelds wählen.", ""));

            AddHeader(body, "Aktionen");
            body.Children.Add(ToolItem("wand-sparkles", "Formular automatisch erkennen …", "#db2777",
                () => DetectForm_Click(null, new RoutedEventArgs())));
            body.Children.Add(ToolItem("trash-2", "Feld löschen …", "#6b7280",
                () => DeleteField_Click(null, new RoutedEventArgs())));
            body.Children.Add(ToolItem("list-ordered", "Tab-Reihenfolge …", "#6b7280",
                () => TabOrder_Click(null, new RoutedEventArgs())));
            body.Children.Add(ToolItem("panel-right", "Formularleiste ein/aus", "#6b7280",
                () => { ToggleForm_Click(null, new RoutedEventArgs()); UpdateWinRail(); }));
        });
    }

    /// <summary>
    /// The delete-field and tab-order pages are single-action DialogPage wrappers under the
    /// "Formular" tab, reusing the same handlers as the form page tiles.
    /// </summary>
    private void WinOpenDelFieldPage() => DialogPage("Feld löschen", "Formular", "delfield",
        "Ein vorhandenes Formularfeld aus dem Dokument entfernen.",
        ("trash-2", "Feld auswählen und löschen …", "#6b7280",
            () => DeleteField_Click(null, new RoutedEventArgs())));

    private void WinOpenTabOrderPage() => DialogPage("Tab-Reihenfolge", "Formular", "taborder",
        "Reihenfolge festlegen, in der die Felder beim Ausfüllen angesprungen werden.",
        ("list-ordered", "Tab-Reihenfolge bearbeiten …", "#6b7280",
            () => TabOrder_Click(null, new RoutedEventArgs())));

    /// <summary>
    /// Unlike the other pages, this one takes its tab from DefaultMode instead of a fixed name.
    /// </summary>
    private void WinOpenPagesPage() => WinOpenPage("Seiten organisieren", DefaultMode, "pages", body =>
    {
        AddHeader(body, "Drehen");
        body.Children.Add(ToolItem("rotate-ccw", "Nach links drehen", "#059669",
            () => RotL_Click(null, new RoutedEventArgs())));
        body.Children.Add(ToolItem("rotate-cw", "Nach rechts drehen", "#059669",
            () => RotR_Click(null, new RoutedEventArgs())));

        AddHeader(body, "Seiten");
        body.Children.Add(ToolItem("file-plus", "Leere Seite einfügen", "#0891b2",
            () => InsBlank_Click(null, new RoutedEventArgs())));
        body.Children.Add(ToolItem("file-input", "Seiten aus Datei einfügen …", "#0891b2",
            () => InsFile_Click(null, new RoutedEventArgs())));
        body.Children.Add(ToolItem("trash-2", "Seiten löschen", "#dc2626",
            () => Del_Click(null, new RoutedEventArgs())));
        // Switches the side panel to thumbnails through WinPickSide rather than opening a page.
        body.Children.Add(ToolItem("files", "Miniaturen anzeigen", "#059669",
            () => WinPickSide("thumbs")));

        AddHeader(body, "Scans");
        // The name carries no " …", and more is set, so this tile shows a chevron and the sub-page
        // tooltip. The "Duplex-Scan …" entry in the full tool list opens the same page but appears
        // as a dialog tile instead.
        body.Children.Add(ToolItem("files", "Vorder- und Rückseiten zusammenführen …", "#0891b2",
            () => WinOpenDuplexPage(), more:true));
    });
}
