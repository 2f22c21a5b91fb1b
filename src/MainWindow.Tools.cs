/*
 * Builds the main window's tool pages and the logic behind them. Each WinOpen…Page call hands a
 * title, a mode, a kind key and a body builder to WinOpenPage. The body builder adds headers and
 * tool items wired to the existing click handlers. For text editing, WinTextSelectBlock fills a
 * set of editor controls from a selected paragraph and keeps that paragraph in _selBlock;
 * WinTextApply reads the controls back, rewrites the paragraph in the current PDF bytes and
 * commits a new copy. The duplex part loads a front and a back PDF into fields, previews the
 * interleaving order and merges them into a new unsaved document. Environment variables can open a
 * panel, a page or the duplex files without user interaction.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Norsavio.Core;
using System.Text.Json;

namespace Norsavio;

/// <summary>Werkzeugseiten: Zusammenführen, PDF erstellen, Schwärzen, Text bearbeiten, Exportieren,
/// Vorder- und Rückseiten zusammenführen.</summary>
public partial class MainWindow
{
    // ----- Werkzeug-Seiten: eingebaute Seiten (WinOpenPage). -----

    private void WinOpenMergePage(){ WinOpenPage("Zusammenführen",DefaultMode,"merge",body =>
    {
                    body.Children.Add(new TextBlock
                    {
                        Text = "Mehrere PDF-Dateien zu einem Dokument zusammenführen – oder Vorder- "
                            + "und Rückseiten eines Scanners ohne Duplex verschränken.",
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                        FontSize = 12.5,
                        Margin = new Avalonia.Thickness(8, 8, 8, 2),
                    }.Mute());
                    AddHeader(body, "Aktionen");
                    // The click handler is called directly with a null sender and fresh
                    // RoutedEventArgs, so this item runs the same code as the matching menu
                    // command.
                    body.Children.Add(ToolItem("combine", "PDFs zusammenführen …", "#0891b2",
                        () => MergeFiles_Click(null, new RoutedEventArgs())));
                    // Opens the duplex dialog instead of a file picker; both files are then chosen
                    // inside that dialog.
                    body.Children.Add(ToolItem("files", "Vorder- und Rückseiten zusammenführen …",
                        "#0891b2", WinOpenDuplexPage, false, null, true));
                    });}
    private void WinOpenPdfCreatePage(){ WinOpenPage("PDF erstellen","Konvertieren","create",body =>
    {
                    AddHeader(body, "PDF erstellen");
                    body.Children.Add(ToolItem("file-plus", "PDF aus Office-Datei erstellen …", "#ea580c",
                        () => FromOffice_Click(null, new RoutedEventArgs())));
                    body.Children.Add(ToolItem("image", "PDF aus Bildern erstellen …", "#ea580c",
                        () => FromImages_Click(null, new RoutedEventArgs())));
                    AddHeader(body, "Archiv");
                    body.Children.Add(ToolItem("archive", "Als PDF/A-2b speichern …", "#65a30d",
                        () => SavePdfA_Click(null, new RoutedEventArgs())));
                    });}
    private void WinOpenRedactPage(){ WinOpenPage("Schwärzen",DefaultMode,"redact",body =>
    {
                    // Marked areas stay removable until they are applied; ApplyRedact_Click
                    // removes the content, and ClearRedact_Click drops the pending marks.
                    body.Children.Add(HintBox("eye-off",
                        "Bereiche aufziehen, dann „Schwärzungen anwenden“ – erst danach sind die "
                        + "Inhalte endgültig entfernt.", "#dc2626"));
                    AddHeader(body, "Schwärzen");
                    // The second argument shows the item as active when the redaction tool is
                    // current. It is read once, when the page is built.
                    body.Children.Add(ToolItem("eye-off", "Bereiche schwärzen (Werkzeug)", "#dc2626",
                        () => ActivateTool(TRedact), _tool == "redact"));
                    body.Children.Add(ToolItem("text-search", "Suchen und schwärzen …", "#dc2626",
                        () => RedactSearch_Click(null, new RoutedEventArgs())));
                    body.Children.Add(ToolItem("check", "Schwärzungen anwenden", "#dc2626",
                        () => ApplyRedact_Click(null, new RoutedEventArgs())));
                    body.Children.Add(ToolItem("x", "Vorgemerkte Schwärzungen verwerfen", "#6b7280",
                        () => ClearRedact_Click(null, new RoutedEventArgs())));
                    });}

    // ----- Seite: Text bearbeiten (Stirlings TextEditorView) -----

    private void WinOpenTextPage()
    {
        WinOpenPage("Text bearbeiten", DefaultMode, "text", BuildTextEditTool);
    }
    /// <summary>
    /// Stacks a muted caption above an input control, using the tool page margins, and returns the
    /// panel ready to add to a body.
    /// </summary>
    private Control Field(string label, Control content)
    {
        var p = new StackPanel { Spacing = 5, Margin = new Avalonia.Thickness(8, 5, 8, 7) };
        p.Children.Add(new TextBlock { Text = label, FontSize = 12 }.Mute());
        p.Children.Add(content);
        return p;
    }
    /// <summary>
    /// Lists the engine's editable font families and preselects the first. Set stores the box in
    /// _teFont, where WinTextSelectBlock and WinTextApply read it.
    /// </summary>
    private ComboBox FontBox() => new ComboBox
    {
        ItemsSource = PdfEngine.EditFamilies, SelectedIndex = 0,
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
    }.Set(out _teFont).Pf();
    // Farbreihe wie Stirlings Farbwähler: ein Klick setzt die Arbeitsfarbe;
    // daneben der Hex-Wert zum Eintippen.
    private Control ColorRow()
    {
        // Each palette entry carries both the hex text shown in the tooltip and the ARGB value
        // used for the brush and for matching.
        var panel = new StackPanel { Spacing = 6 };
        var swatches = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        (string Hex, uint C)[] palette =
        {
            ("#111827", 0xFF111827),   // Schiefergrau
            ("#DC2626", 0xFFDC2626),   // Rot
            ("#2563EB", 0xFF2563EB),   // Blau
            ("#16A34A", 0xFF16A34A),   // Grün
            ("#6B7280", 0xFF6B7280),   // Grau
        };
        foreach (var (hex, c) in palette)
        {
            var swatch = new Button
            {
                Width = 22, Height = 22, Padding = new Avalonia.Thickness(0),
                CornerRadius = new CornerRadius(11), Background = new SolidColorBrush(Avalonia.Media.Color.FromUInt32(c)),
                BorderThickness = new Avalonia.Thickness(1), BorderBrush = ResourceBrush("PfLine"),
            };
            ToolTip.SetTip(swatch, hex);
            // A swatch click only writes the hex text. The colour actually used is always parsed
            // back from that text by TeColor, so the text box is the single source of the working
            // colour.
            swatch.Click += (_, _) => { if (_teHex != null) _teHex.Text = hex; WinTextColorDots(); };
            // _teDots keeps each swatch with its colour so WinTextColorDots can find the one that
            // matches the current colour.
            _teDots.Add((swatch, c));
            swatches.Children.Add(swatch);
        }
        panel.Children.Add(swatches);
        panel.Children.Add(_teHex = new TextBox { Text = "#111827", Width = 110, FontFamily = new Avalonia.Media.FontFamily("monospace"),
            FontSize = 12, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left }.Pf());
        // Typing a value also refreshes the highlight, so a hand-entered colour equal to a palette
        // entry marks that swatch.
        _teHex.TextChanged += (_, _) => WinTextColorDots();
        return panel;
    }

    // Der Farbpunkt der aktuellen Farbe bekommt einen Rand (Muster: Stirlings Farbwähler).
    private void WinTextColorDots()
    {
        // Only the RGB part is compared and alpha is ignored. For example, "#dc2626" parses to
        // 0xFFDC2626, masks to 0xDC2626 and matches the red swatch, which gets border 2 while all
        // others get 1.
        var c = TeColor() & 0xFFFFFF;
        foreach (var (btn, dot) in _teDots)
            btn.BorderThickness = new Avalonia.Thickness((dot & 0xFFFFFF) == c ? 2 : 1);
    }
    /// <summary>
    /// A toggle button with the pfseg style class, an icon of size 15 and a tooltip, starting
    /// checked when on is true.
    /// </summary>
    private ToggleButton SegButton(string icon, string tip, bool on)
    {
        var button = new ToggleButton
        {
            Content = LIcon(icon, 15),
            Classes = { "pfseg" }, IsChecked = on,
        };
        ToolTip.SetTip(button, tip);
        return button;
    }
    private void WinTextEnable(bool on)
    {
        // Turns all editor fields plus Apply and Cancel on or off together, so they are only
        // usable while a paragraph is selected.
        foreach (var c in _teFields) c.IsEnabled = on;
        if (_teApply != null) _teApply.IsEnabled = on;
        if (_teCancel != null) _teCancel.IsEnabled = on;
    }
    private uint TeColor()
    {
        // Whitespace and one or more leading '#' are removed, then the rest is parsed as hex.
        // Alpha is forced to FF and only the low 24 bits are kept. "ABC" gives 0xFF000ABC. Empty
        // text or more than eight hex digits fails to parse and falls back to 0xFF111827.
        var h = (_teHex?.Text ?? "").Trim().TrimStart('#');
        return uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var c)
            ? 0xFF000000 | (c & 0xFFFFFF) : 0xFF111827u;
    }
    private TextAlign TeAlign()
    {
        // A non-empty list is indexed up to position 3, in the order Left, Center, Right, Justify.
        // The first checked button among positions 1 to 3 wins, and anything else counts as Left.
        if (_teAlign.Count == 0) return TextAlign.Left;
        if (_teAlign[1].IsChecked == true) return TextAlign.Center;
        if (_teAlign[2].IsChecked == true) return TextAlign.Right;
        if (_teAlign[3].IsChecked == true) return TextAlign.Justify;
        return TextAlign.Left;
    }
    private void WinTextSetAlign(TextAlign a)
    {
        // The enum's integer value is used as the button index, so the enum order must match the
        // button order. Values out of range select button 0, and exactly one button ends up
        // checked.
        var i = (int)a;
        if (i < 0 || i >= _teAlign.Count) i = 0;
        for (int k = 0; k < _teAlign.Count; k++) _teAlign[k].IsChecked = k == i;
    }

    private void WinTextSelectBlock(PdfTextBlock b, int page)
    {
        // If the text page is not open or its controls are not built yet, it is opened first so
        // the controls below exist before they are filled.
        if (_teFont == null || _winPageKind != "text") WinOpenTextPage();
        // Stores the page index together with the block; WinTextApply later finds the block again
        // by its object list.
        _selBlock = (page, b);
        // Schriftwahl: die namensgleiche Familie oder die erste.
        if (_teFont != null) _teFont.SelectedItem = PdfEngine.EditFamilies.Contains(b.Font) ? b.Font : PdfEngine.EditFamilies[0];
        // The size from the PDF is clamped into 4 to 144, so a 200 pt block shows 144.
        if (_teSize != null) _teSize.Value = (decimal)Math.Clamp(b.Size, 4, 144);
        if (_teBold != null) _teBold.IsChecked = b.Bold;
        if (_teItalic != null) _teItalic.IsChecked = b.Italic;
        // Written as six uppercase hex digits without alpha, so 0xFF2563EB becomes "#2563EB". This
        // raises TextChanged and with it the swatch highlight.
        if (_teHex != null) _teHex.Text = $"#{b.Color & 0xFFFFFF:X6}";
        // The alignment is not taken from the block and always starts as Left.
        WinTextSetAlign(TextAlign.Left);
        // The spacing factor is line height divided by size, with the size floored at 1 to avoid
        // dividing by zero, then clamped to 0.8 to 3.0 and rounded to two places. A line height of
        // 13.2 at size 11 gives 1.2.
        if (_teSpacing != null) _teSpacing.Value = (decimal)Math.Round(Math.Clamp(b.LineHeight / Math.Max(1, b.Size), 0.8, 3.0), 2);
        // The box width is right minus left, rounded; it becomes the wrap width used by
        // WinTextApply.
        if (_teWidth != null) _teWidth.Value = (decimal)Math.Round(b.Box.R - b.Box.L);
        WinTextEnable(true);
        WinTextColorDots();
        // Redraws the page overlay so the new selection is visible, guarded against a page index
        // past the loaded pages.
        if (page < _pages.Count) DrawOverlay(_pages[page]);
        Info("Absatz ausgewählt – Schrift, Größe, Farbe und Ausrichtung ändern, dann „Übernehmen“. Doppelklick ändert den Text.");
    }

    private void WinTextClearSelection()
    {
        // The page is read before the selection is cleared so its overlay can still be redrawn
        // without the highlight.
        var p = _selBlock?.Item1;
        _selBlock = null;
        WinTextEnable(false);
        if (p is int i && i < _pages.Count) DrawOverlay(_pages[i]);
    }

    private void WinTextApply()
    {
        // Deconstructs the stored page and block. Without a selection or an open document it
        // returns silently.
        if (_selBlock is not var (page, sel) || _bytes == null) return;
        try
        {
            // Falls back to the first editable family if nothing is selected.
            var family = (_teFont?.SelectedItem as string) ?? PdfEngine.EditFamilies[0];
            // Missing controls default to size 11 and spacing factor 1.2.
            var style = new TextStyle(family,
                (double)(_teSize?.Value ?? 11), _teBold?.IsChecked == true,
                _teItalic?.IsChecked == true, TeColor(), TeAlign(),
                (double)(_teSpacing?.Value ?? (decimal)1.2));
            // The engine works on the current bytes and is disposed when the method ends, after
            // SaveCopy has produced the new bytes.
            using var pdf = new PdfEngine(_bytes);
            // Den Absatz neu messen: derselbe Absatz hat dieselben Objekte.
            var blk = pdf.TextBlocks(page).FirstOrDefault(x => x.Objects.SequenceEqual(sel.Objects))
                ?? throw new System.InvalidOperationException("Der Absatz wurde inzwischen verändert.");
            // The existing text is kept and only the style and wrap width change; without a width
            // control the freshly measured box width is used.
            pdf.ReplaceBlock(blk, blk.Text, style,
                (double)(_teWidth?.Value ?? (decimal)Math.Round(blk.Box.R - blk.Box.L)));
            // Commit receives the new bytes, a status text naming the platform's undo shortcut,
            // and the page to show.
            Commit(pdf.SaveCopy(), $"Text geändert (Rückgängig mit {ShortcutText("Z", OperatingSystem.IsMacOS())})", page);
            // The selection and hover are cleared only after a successful commit; on failure they
            // remain so the user can retry.
            _selBlock = null; WinTextEnable(false); _hoverBlock = null;
        }
        catch (Exception ex) { Error(ex); }
    }

    // ----- Seite: Exportieren (Stirlings ExportView) -----

    private void WinOpenExportPage()
    {
        // The format and resolution are reset to PNG at 150 dpi every time the page opens.
        _exportFmt = "PNG"; _exportDpi = "150 dpi";
        // The page is the fuller export builder: Word, images, web page and PDF/A.
        WinOpenPage("Exportieren", "Konvertieren", "export", BuildExportTool);
    }

    private async Task WinExportImages()
    {
        if (_bytes == null) { Info("Erst ein PDF öffnen"); return; }
        var folder = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = L.T("Zielordner für die Bilder"),
        });
        // A cancelled picker, or a folder without a local path, ends the export silently.
        if (folder.FirstOrDefault()?.TryGetLocalPath() is not { } dir) return;
        // The bytes and base name go into locals, so the background export works with the values
        // current at this point.
        var bytes = _bytes; var bn = BaseName;
        var ext = _exportFmt == "JPG" ? "jpg" : "png";
        // The number is taken from the first word of the label, so "300 dpi" gives 300; anything
        // non-numeric falls back to 150.
        var dpi = int.TryParse(_exportDpi.Split(' ')[0], out var d) ? d : 150;
        var files = await this.Busy("Erzeuge Bilder …", _ => Export.ToImages(bytes, dir, bn, ext, dpi));
        // Reports only when Busy returned a file list.
        if (files != null) Info($"{files.Count} Bild(er) gespeichert in {dir}");
    }

    // ----- Dialog: Vorder- und Rückseiten zusammenführen (suche in PdfOps.MergeDuplex) -----

    private void WinOpenDuplexPage()
    {
        OpenDuplexDialog(false);
    }

    // Die Prüfmodi öffnen ohne Dateidialog (der sich ausserhalb des Fensters öffnen würde).
    private void TryLoadDuplexFromEnv()
    {
        // Fills only slots that are still empty. An unset variable or a path to a missing file is
        // ignored.
        if (_duplexFront == null)
        {
            var env = Environment.GetEnvironmentVariable("NORSAVIO_DUPLEX_FRONT");
            if (!string.IsNullOrEmpty(env) && File.Exists(env)) SetDuplexFile(true, env);
        }
        if (_duplexBack == null)
        {
            var env = Environment.GetEnvironmentVariable("NORSAVIO_DUPLEX_BACK");
            if (!string.IsNullOrEmpty(env) && File.Exists(env)) SetDuplexFile(false, env);
        }
    }
    private void SetDuplexFile(bool front, string path)
    {
        // Reads the whole file and counts its pages once. The count drives the preview and the
        // mismatch note, and read or parse errors go to the caller.
        var bytes = File.ReadAllBytes(path);
        var count = PdfOps.PageCount(bytes);
        if (front) { _duplexFrontPath = path; _duplexFront = bytes; _duplexFrontCount = count; }
        else { _duplexBackPath = path; _duplexBack = bytes; _duplexBackCount = count; }
    }
    private async Task PickDuplexFile(bool front)
    {
        // In-process: die Datei kommt ohne Dateidialog.
        var env = Environment.GetEnvironmentVariable(front ? "NORSAVIO_DUPLEX_FRONT" : "NORSAVIO_DUPLEX_BACK");
        // An environment variable, if set to an existing file, takes precedence over the picker.
        // The dialog is reopened to show the new file.
        if (!string.IsNullOrEmpty(env) && File.Exists(env)) { SetDuplexFile(front, env); WinOpenDuplexPage(); return; }
        var paths = await PickFiles(front ? "Vorderseiten-PDF wählen" : "Rückseiten-PDF wählen", false, PdfType);
        // Cancelling the picker keeps the previous choice.
        if (paths.Count == 0) return;
        SetDuplexFile(front, paths[0]);
        WinOpenDuplexPage();
    }
    private string DuplexPreviewText()
    {
        // Vorderseite-Rückseite abwechselnd, bis beide Stapel aufgebraucht sind
        // (PdfOps.MergeDuplex hängt an, was übersteht).
        var backOrder = _duplexReverse ? Enumerable.Reverse(Enumerable.Range(0, _duplexBackCount)).ToList() : Enumerable.Range(0, _duplexBackCount).ToList();
        var parts = new List<string>();
        for (int i = 0, n = Math.Max(_duplexFrontCount, backOrder.Count); i < n; i++)
        {
            if (i < _duplexFrontCount) parts.Add($"V{i + 1}");
            if (i < backOrder.Count) parts.Add($"R{backOrder[i] + 1}");
        }
        return string.Join(" → ", parts);
    }
    private void MergeDuplexRun()
    {
        // Both files are required, otherwise nothing happens.
        if (_duplexFront == null || _duplexBack == null) return;
        // The dialog is closed before merging, so success and errors are reported in the main
        // window.
        CloseToolDialog();
        try
        {
            var merged = PdfOps.MergeDuplex(_duplexFront, _duplexBack, _duplexReverse);
            // The output name derives from the front file; without a path it becomes
            // "dokument_duplex.pdf".
            var outName = Path.GetFileNameWithoutExtension(_duplexFrontPath ?? "dokument") + "_duplex.pdf";
            var suffix = _duplexFrontCount != _duplexBackCount
                ? " Überzählige Seiten wurden am Ende angehängt." : "";
            // The result opens as a new unsaved document, and the note is added when the page
            // counts differ.
            NewDoc(merged, $"Vorder- und Rückseiten zusammengeführt – noch nicht gespeichert.{suffix}", outName);
            Info($"Vorder- und Rückseiten zusammengeführt ({PdfOps.PageCount(merged)} Seiten).{suffix}");
        }
        catch (System.Exception ex) { Error(ex); }
    }

    // ----- Prüfmodus: Werkzeugseiten nach Schlüssel öffnen (NORSAVIO_PANEL=seite:…).
    private Dictionary<string, System.Action> WinTestPages()
    {
        // Titles are looked up while the dictionary is built, so every listed title must exist in
        // WinAllTools, otherwise First throws before any key can be used.
        var all = WinAllTools();
        var tool = (string title) => all.First(t => t.Name == title);
        // Several keys lead to the same target. The annotation keys redraw only the annotations of
        // _pages[0] with a given mark kind, so they need at least one loaded page.
        var d = new Dictionary<string, System.Action>
        {
            ["text"] = tool("Text bearbeiten").Run,
            ["sign"] = tool("Unterschreiben").Run,
            ["form"] = () => WinShowSide("fields"),
            ["pages"] = tool("Seiten organisieren").Run,
            ["merge"] = tool("Zusammenführen").Run,
            ["split"] = tool("Dokument teilen …").Run,
            ["create"] = tool("PDF erstellen").Run,
            ["export"] = tool("Exportieren").Run,
            ["compress"] = tool("Komprimieren …").Run,
            ["ocr"] = tool("Texterkennung (OCR) …").Run,
            ["redact"] = tool("Schwärzen").Run,
            ["compare"] = tool("Vergleichen …").Run,
            ["batch"] = () => WinOpenBatchPage(),
            ["watermark"] = tool("Wasserzeichen …").Run,
            ["headfoot"] = tool("Kopf- und Fußzeile …").Run,
            ["bates"] = () => WinOpenBatesPage(),
            ["password"] = tool("Mit Kennwort schützen …").Run,
            ["pdfa"] = () => WinOpenPdfACheckPage(),
            ["field"] = tool("Formularfeld hinzufügen").Run,
            ["detect"] = tool("Formular automatisch erkennen …").Run,
            ["delfield"] = WinOpenDelFieldPage,
            ["taborder"] = WinOpenTabOrderPage,
            ["fromoffice"] = tool("PDF aus Office-Datei …").Run,
            ["fromimages"] = tool("PDF aus Bildern …").Run,
            ["markieren"] = () => DrawOverlay(_pages[0], onlyAnnots: true, markKind: "markieren"),
            ["rahmen"] = () => DrawOverlay(_pages[0], onlyAnnots: true, markKind: "rahmen"),
            ["notiz"] = () => DrawOverlay(_pages[0], onlyAnnots: true, markKind: "notiz"),
            ["textanm"] = () => DrawOverlay(_pages[0], onlyAnnots: true, markKind: "textanm"),
            ["freihand"] = () => DrawOverlay(_pages[0], onlyAnnots: true, markKind: "freihand"),
            ["duplex"] = WinOpenDuplexPage,
            ["elster"] = WinOpenElsterDialog,
            ["estbelege"] = WinOpenElsterDialog,
            ["invoicesplit"] = WinOpenInvoiceSplitDialog,
            ["rechnungentrennen"] = WinOpenInvoiceSplitDialog,
        };
        return d;
    }
    private async Task WinApplyTestPanel()
    {
        // Without this variable the method does nothing.
        var panel = Environment.GetEnvironmentVariable("NORSAVIO_PANEL");
        if (string.IsNullOrEmpty(panel)) return;
        // Auf ein gelesenes Dokument warten (beim Einlauf lief das PDF-Laden gegen den Start).
        for (int i = 0; i < 60 && _eng == null; i++) await Task.Delay(200);
        // Waits at most 60 × 200 ms, about 12 seconds, for an engine and gives up if none appears.
        if (_eng == null) return;
        await Task.Delay(600);
        if (panel.StartsWith("seite:", StringComparison.Ordinal))
        {
            // "seite:pages" yields the key "pages". An unknown key only switches to the all-tools
            // tab.
            var key = panel.Substring(6);
            WinShowTab("Alle Werkzeuge");
            if (WinTestPages().TryGetValue(key, out var open)) open();
            return;
        }

        switch (panel)
        {
            case "textedit":
                WinOpenTextPage();
                // Posted at background priority so the text page is built before the demo
                // paragraph is selected.
                Dispatcher.UIThread.Post(SelectDemoBlock,
                    DispatcherPriority.Background);
                break;
            case "export":
                WinOpenExportPage();
                break;
            case "kommentieren":
                WinShowTab("Kommentieren");
                break;
            case "duplex":
                WinOpenDuplexPage();
                break;
            case "ohneleiste":
                WinShowTab("Alle Werkzeuge");
                WinShowSide("none");
                break;
            case "zurueck":
                WinShowTab("Alle Werkzeuge");
                WinOpenTextPage();
                // Opens the text page, then after 800 ms switches back to the tab stored in
                // _winTab.
                await Task.Delay(800);
                WinShowTab(_winTab);
                break;
            default:
                WinShowTab("Alle Werkzeuge");
                break;
        }
    }
    /// <summary>
    /// Returns the current document's bytes and name and true. Without a document it returns an
    /// empty array, an empty name and false.
    /// </summary>
    private bool AktivesDokumentAlsPdf(out byte[] pdf, out string name)
    { pdf = Array.Empty<byte>(); name = ""; if (_cur?.Bytes == null) return false; pdf = _cur.Bytes; name = _cur.Name; return true; }
}

/// <summary>Stilklassen der Werkzeugseiten als Kurzform beim Aufbau.</summary>
internal static class PfControlExtensions
{
    /// <summary>Gedämpfter Text (Klasse pfmute).</summary>
    public static TextBlock Mute(this TextBlock t) { t.Classes.Add("pfmute"); return t; }
    /// <summary>Eingabefeld der Werkzeugseiten (Klasse pfinput).</summary>
    public static T Pf<T>(this T c) where T : Control { c.Classes.Add("pfinput"); return c; }
    /// <summary>Das Steuerelement zugleich in einem Feld merken.</summary>
    public static T Set<T>(this T c, out T field) { field = c; return c; }
}
