/*
 * Builds the side-panel contents of the text-edit and export tools, and handles the main window's
 * scroll, wheel, thumbnail, open, close and resize events. The panel builders create their
 * controls anew on each call and store them in fields that other methods read. Their buttons route
 * to the WinText and export methods, and the Click and Action wrappers let other callers reach the
 * same export entry points with a null sender. The window handlers share state through fields:
 * _zoom and _singlePage steer the mouse wheel, and _suppressThumbNav keeps thumbnail clicks from
 * navigating. _closeOk lets the second Closing pass through after the unsaved-changes question,
 * and _maxLock guards _normPos, _normW and _normH against being overwritten until the window is
 * back in its normal state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Controls.Shapes;
using Norsavio.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using PDShape = PdfSharp.Drawing;
using PDPDF = PdfSharp.Pdf;
using PDIO = PdfSharp.Pdf.IO;
using DA = DocumentFormat.OpenXml.Wordprocessing;
using System.Runtime.InteropServices;

namespace Norsavio;

public partial class MainWindow : Window
{
    ComboBox _teFont;
    NumericUpDown _teSize, _teSpacing, _teWidth;
    TextBox _teHex;
    readonly List<Control> _teFields = new();
    string _exportFmt = "PNG";
    string _exportDpi = "150 dpi";
    /// <summary>
    /// Infoblatt form state keyed by field Id: _ibWerte holds the values of non-check fields and
    /// _ibHaken the Ids of ticked check fields; both reset handlers rebuild them from the form
    /// defaults.
    /// </summary>
    readonly Dictionary<string, string> _ibWerte = new();
    readonly HashSet<string> _ibHaken = new();
    /// <summary>
    /// Current zoom factor, changed by Ctrl or Meta plus the wheel in steps of ×1.1 or ÷1.1.
    /// </summary>
    double _zoom = 1.0;
    readonly List<PageView> _pages = new();
    bool _closeOk = false;                       // erlaubt Schließen nach Ungespeichert-Abfrage
    bool _suppressThumbNav = false;              // Überblick-Klick: nur eine Seite markieren, nicht wechseln
    // ---- Fenstergröße wiederherstellen ----
    PixelPoint _normPos; double _normW, _normH;
    bool _maxLock = false;             // Normalgröße nicht überschreiben, solange gesperrt
    bool _singlePage = false;          // Einzelblatt-Ansicht
    readonly List<DocState> _docs = new();

    private void BuildTextEditTool(StackPanel body)
    {
        int groesse = 11;
        int pt = 439;
        body.Children.Add(HintBox("pointer", "Absatz anklicken zum Bearbeiten.", "#2563eb"));
        AddHeader(body, "Schrift");
        body.Children.Add(Field("Schriftart", FontBox()));
        // Size takes 4 to 144 in half-point steps, and "0.#" shows 11 as "11" and 11.5 as "11.5";
        // with the spinner hidden, values are typed in.
        _teSize = new NumericUpDown { Minimum = 4, Maximum = 144, Increment = 0.5m, FormatString = "0.#", Value = groesse, Width = 110, ShowButtonSpinner = false }; _teSize.Classes.Add("pfinput");
        _teBold = SegButton("bold", "Fett", true); _teItalic = SegButton("italic", "Kursiv", false);
        var ge = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        ge.Children.Add(_teSize); ge.Children.Add(_teBold); ge.Children.Add(_teItalic);
        body.Children.Add(Field("Größe", ge));
        body.Children.Add(Field("Farbe", ColorRow()));
        AddHeader(body, "Absatz");
        var seg = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 };
        // The page is built anew each time it opens; TeAlign reads the buttons by index, so only
        // this build's four may be in the list.
        _teAlign.Clear();
        foreach (var (icon, a, tip) in new (string icon, TextAlign a, string tip)[] {
            ("al-l", TextAlign.Left, "Links"), ("al-c", TextAlign.Center, "Mitte"),
            ("al-r", TextAlign.Right, "Rechts"), ("al-j", TextAlign.Justify, "Blocksatz") })
        {
            var b = new ToggleButton { Content = LIcon(icon, 16, 1.8), Classes = { "pfseg" }, Width = 44 };
            ToolTip.SetTip(b, tip);
            // Runs after the toggle has flipped and sets only the clicked button checked, so the
            // four act like radio buttons; clicking the already checked one leaves it checked.
            b.Click += (_, _) => { foreach (var o in _teAlign) o.IsChecked = o == b; };
            _teAlign.Add(b); seg.Children.Add(b);
        }
        body.Children.Add(Field("Ausrichtung", seg));
        // Line spacing is a multiplier from 0.8 to 3 in 0.05 steps, and the default 1.2 shows as
        // "1.20".
        _teSpacing = new NumericUpDown { Minimum = 0.8m, Maximum = 3, Increment = 0.05m, FormatString = "0.00", Value = 1.2m, Width = 110, ShowButtonSpinner = false, HorizontalAlignment = HorizontalAlignment.Left }; _teSpacing.Classes.Add("pfinput");
        body.Children.Add(Field("Zeilenabstand", _teSpacing));
        // Wrap width from 10 to 2000 in steps of 10, starting at pt; the label beside it states
        // that text wraps.
        _teWidth = new NumericUpDown { Minimum = 10, Maximum = 2000, Increment = 10, FormatString = "0", Value = pt, Width = 110, ShowButtonSpinner = false, HorizontalAlignment = HorizontalAlignment.Left }; _teWidth.Classes.Add("pfinput");
        var wr = new TextBlock { Text = "Text wird umbrochen", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        wr.Classes.Add("pfmute");
        var wWahl = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 8 };
        Grid.SetColumn(_teWidth, 0); wWahl.Children.Add(_teWidth); Grid.SetColumn(wr, 1); wWahl.Children.Add(wr);
        body.Children.Add(Field("Breite", wWahl));
        // Anwenden / Abbrechen
        var row = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 14, 8, 0) };
        _teApply = new Button { Content = "Übernehmen", Classes = { "pfbtn", "pri" }, Padding = new Thickness(8, 0), Margin = new Thickness(0, 0, 6, 6) };
        _teApply.Click += (_, _) => WinTextApply();
        _teCancel = new Button { Content = "Abbrechen", Classes = { "pfbtn" }, Padding = new Thickness(8, 0), Margin = new Thickness(0, 0, 0, 6) };
        _teCancel.Click += (_, _) => WinTextClearSelection();
        row.Children.Add(_teApply); row.Children.Add(_teCancel);
        body.Children.Add(row);
        // Gathers every input and both buttons as they are set when this runs, with the current
        // alignment buttons appended after them.
        _teFields.AddRange(new Control[] { _teFont, _teSize, _teBold, _teItalic, _teHex, _teSpacing, _teWidth, _teApply, _teCancel });
        foreach (var a in _teAlign) _teFields.Add(a);
        // The panel starts with WinTextEnable(false), before any paragraph has been picked.
        WinTextEnable(false);
    }

    // ----- Werkzeug: Text bearbeiten -----
    void TextApply_Click(object sender, RoutedEventArgs e) => WinTextApply();
    void TextCancel_Click(object sender, RoutedEventArgs e) => WinTextClearSelection();
    void TextHex_TextChanged(object sender, TextChangedEventArgs e) => WinTextColorDots();

    /// <summary>
    /// Each ToolItem starts its export handler directly with a null sender. The image options below
    /// only record format and resolution in _exportFmt and _exportDpi, and the Exportieren button
    /// starts WinExportImages.
    /// </summary>
    private void BuildExportTool(StackPanel body)
    {
        AddHeader(body, "Exportieren nach");
        body.Children.Add(ToolItem("file-text", "Word-Dokument (.docx)", "#2563eb", () => ExportWord_Click(null, new RoutedEventArgs())
        ));
        body.Children.Add(ToolItem("image", "Bilder (PNG oder JPG)", "#ea580c", () => ExportImages_Click(null, new RoutedEventArgs())
        ));
        body.Children.Add(ToolItem("globe", "Webseite (.html)", "#0891b2", () => ExportHtml_Click(null, new RoutedEventArgs())
        ));

        // Archivieren (PDF/A) — dauerhaft lesbar
        AddHeader(body, "Archivieren");
        body.Children.Add(ToolItem("archive", "PDF/A-2b (Langzeitarchiv)", "#65a30d", () => SavePdfA_Click(null, new RoutedEventArgs())
        ));

        AddHeader(body, "Optionen für Bilder");
        _expPng = new ToggleButton { Content = "PNG", Classes = { "pfseg" }, Width = 64, IsChecked = true, CornerRadius = new CornerRadius(7, 0, 0, 7) };
        _expJpg = new ToggleButton { Content = "JPG", Classes = { "pfseg" }, Width = 64, CornerRadius = new CornerRadius(0, 7, 7, 0) };
        // Both toggles are set on every click, so exactly one stays checked and matches
        // _exportFmt, even when the active one is clicked again.
        _expPng.Click += (_, _) => { _exportFmt = "PNG"; _expPng.IsChecked = true; _expJpg.IsChecked = false; };
        _expJpg.Click += (_, _) => { _exportFmt = "JPG"; _expJpg.IsChecked = true; _expPng.IsChecked = false; };
        var seg = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 };
        seg.Children.Add(_expPng); seg.Children.Add(_expJpg);
        body.Children.Add(Field("Format", seg));
        var dpi = new ComboBox { ItemsSource = new[] { "72 dpi", "150 dpi", "300 dpi" }, SelectedItem = "150 dpi", HorizontalAlignment = HorizontalAlignment.Stretch };
        dpi.Classes.Add("pfinput");
        // If the selection becomes null, the value falls back to "150 dpi", the same as the
        // initial choice; it stays a label string such as "300 dpi".
        dpi.SelectionChanged += (_, _) => _exportDpi = dpi.SelectedItem as string ?? "150 dpi";
        body.Children.Add(Field("Auflösung", dpi));
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 14, 8, 0) };
        var exbtn = new Button { Content = "Exportieren …", Classes = { "pfbtn", "pri" } };
        exbtn.Click += async (_, _) => await WinExportImages();
        row.Children.Add(exbtn);
        body.Children.Add(row);
    }

    /// <summary>
    /// Parameterless wrappers for callers that need an Action; each passes a null sender and a
    /// fresh RoutedEventArgs.
    /// </summary>
    void ExportWordAction() => ExportWord_Click(null, new RoutedEventArgs());
    void ExportImagesAction() => ExportImages_Click(null, new RoutedEventArgs());
    void ExportHtmlAction() => ExportHtml_Click(null, new RoutedEventArgs());
    void SavePdfAAction() => SavePdfA_Click(null, new RoutedEventArgs());
    /// <summary>
    /// Same toggle logic as the handlers built in BuildExportTool, for callers using the event
    /// signature.
    /// </summary>
    void ExportPng_Click(object sender, RoutedEventArgs e) { _exportFmt = "PNG"; _expPng.IsChecked = true; _expJpg.IsChecked = false; }
    void ExportJpg_Click(object sender, RoutedEventArgs e) { _exportFmt = "JPG"; _expJpg.IsChecked = true; _expPng.IsChecked = false; }
    async void ExportRun_Click(object sender, RoutedEventArgs e) => await WinExportImages();

    // Dritten Absatz der ersten Seite (sonst den letzten) auswählen und dorthin scrollen
    void SelectDemoBlock()
    {
        var blocks = BlocksOf(0);
        if (blocks.Count >= 3) WinTextSelectBlock(blocks[2], 0);
        else if (blocks.Count > 0) WinTextSelectBlock(blocks[blocks.Count - 1], 0);

        // With no blocks, nothing is selected and the scroll target is a zero-size rect at the
        // origin of page 0.
        ScrollToHit(0, (blocks.Count >= 3 ? blocks[2] : blocks.FirstOrDefault())?.Box ?? new Core.Rect(0, 0, 0, 0));
    }

    // Tabellenzeile mit bis zu 7 Zellen
    private static void AddRow7(string[] zellen, bool fett, bool muted,
        ref (Grid grid, int row) tab)
    {
        // Adds one auto-height row and drops cells beyond the seventh. The first two columns stay
        // left-aligned and the rest are right-aligned, and bold rows use 11.5 pt against 10.5.
        // Since tab is passed by ref, the caller's counter advances, so row 3 becomes 4 for the
        // next call.
        tab.grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int k = 0; k < zellen.Length && k < 7; k++)
        {
            var t = Txt(zellen[k], fett ? 11.5 : 10.5, fett, muted);
            if (k >= 2) t.TextAlignment = TextAlignment.Right;
            Grid.SetRow(t, tab.row); Grid.SetColumn(t, k); tab.grid.Children.Add(t);
        }
        tab.row++;
    }

    // Tabellenzeile mit 8 Zellen
    private static void AddRow8(string[] zellen, bool fett, bool muted,
        ref (Grid grid, int row) tab)
    {
        // Same as AddRow7, but keeps up to eight cells.
        tab.grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int k = 0; k < zellen.Length && k < 8; k++)
        {
            var t = Txt(zellen[k], fett ? 11.5 : 10.5, fett, muted);
            if (k >= 2) t.TextAlignment = TextAlignment.Right;
            Grid.SetRow(t, tab.row); Grid.SetColumn(t, k); tab.grid.Children.Add(t);
        }
        tab.row++;
    }

    // Anzahl aller nutzbaren Zeichen in den Texten (ohne Leerzeichen und Zeilenumbrüche)
    internal static int CountVisibleChars(List<string> s)
    {
        // Only ASCII spaces and '\n' are removed, so tabs and '\r' still count. Example: ["ab c",
        // "d\ne"] joins to "ab cd\ne", which leaves "abcde" and returns 5.
        string t = string.Join("", s).Replace(" ", "").Replace("\n", "");
        return t.Length;
    }

    // KI-Infoblatt: Leiste mit Zurücksetzen auf die Standardwerte
    private Control InfoblattResetBar()
    {
        var hint = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        var rReset = new Button { Content = L.T("Zurücksetzen"), Classes = { "pfbtn" } };
        // Clears both stores. For each form field, a check field is ticked only when its default
        // is "1", and any other field gets its default when that is not null; fields without a
        // default stay empty. Reopening the dialog shows the restored values.
        rReset.Click += (_, _) => { _ibWerte.Clear(); _ibHaken.Clear();
            foreach (var p in Infoblatt.Formular) if (p.Art == Infoblatt.Art.Haken && p.Standard == "1") _ibHaken.Add(p.Id);
                else if (p.Art != Infoblatt.Art.Haken && p.Standard != null) _ibWerte[p.Id] = p.Standard;
            WinOpenInfoblattDialog(); };
        hint.Children.Add(rReset);
        return hint;
    }

    // Infoblatt-Werte auf die Standardwerte zurücksetzen
    private void InfoblattReset_Click(object sender, RoutedEventArgs e)
    {
        // Same reset as the button in InfoblattResetBar.
        _ibWerte.Clear(); _ibHaken.Clear();
        foreach (var p in Infoblatt.Formular)
        {
            if (p.Art == Infoblatt.Art.Haken && p.Standard == "1") _ibHaken.Add(p.Id);
            else if (p.Art != Infoblatt.Art.Haken && p.Standard != null) _ibWerte[p.Id] = p.Standard;
        }
        WinOpenInfoblattDialog();
    }

    // Nach dem Scrollen die sichtbaren Seiten rendern
    void Scroller_ScrollChanged(object sender, ScrollChangedEventArgs e) => RenderVisible();

    void Thumbs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Jumps only for a single selection while navigation is not suppressed; a null
        // SelectedItems does not count as single.
        if (Thumbs.SelectedIndex >= 0 && !_suppressThumbNav)
            if (Thumbs.SelectedItems?.Count == 1)   // nur bei Einzelauswahl zur Seite springen
                ScrollToPage(Thumbs.SelectedIndex);
    }

    // Strg+Mausrad = Zoom, Mausrad in der Einzelblatt-Ansicht = Blatt wechseln
    void Scroller_PointerWheelChanged(object sender, PointerWheelEventArgs e)
    {
        // Ctrl or Meta turns the wheel into zoom: UserZoom runs first, then 1.0 becomes 1.1 on a
        // forward notch or about 0.909 on a backward one. Handling the event keeps the scroller
        // from scrolling too. A plain wheel in single-page view steps pages, while a zero vertical
        // delta is left to the scroller.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
        { UserZoom(); SetZoom(_zoom * (e.Delta.Y > 0 ? 1.1 : 1 / 1.1)); e.Handled = true; return; }
        if (_singlePage && _pages.Count > 0 && e.Delta.Y != 0) { WheelPageStep(e.Delta.Y); e.Handled = true; }
    }

    // Beim Schließen vor ungesicherten Änderungen warnen
    async void Window_Closing(object? s, WindowClosingEventArgs e)
    {
        if (_closeOk) return;                      // zweiter Aufruf nach Close()
        SaveCurLight();                            // Bearbeitung vor dem Schließen mitnehmen
        if (!_docs.Any(d => d.Dirty)) return;      // nichts ungesichert → nicht sperren
        // Cancel must be set before the await, because the handler is async void and the event has
        // returned by the time the question is answered. On confirm, _closeOk lets the repeated
        // Closing from Close() through; on decline the window stays open and the flag stays false.
        e.Cancel = true;
        if (await ConfirmDiscardAll()) { _closeOk = true; Close(); }
    }

    // Kommandozeilendateien öffnen, genau 1x nach dem Aufbau
    async void Window_Opened(object? sender, EventArgs e)
    {
        // Demo-Screenshot-Modus hat Vorrang
        string[] argsX = Environment.GetCommandLineArgs();
        // The demo path may follow the flag as a separate argument or come as "flag=path". A flag
        // with no following argument and no "=" form gives null, so normal startup runs; a demo
        // run closes the window without opening files.
        int iDemo = Array.IndexOf(argsX, "--demo-ki-redact-screenshot");
        string? savePath = iDemo >= 0 && iDemo + 1 < argsX.Length ? argsX[iDemo + 1] : argsX.FirstOrDefault(a => a.StartsWith("--demo-ki-redact-screenshot=", StringComparison.Ordinal))?.Substring("--demo-ki-redact-screenshot=".Length);
        if (!string.IsNullOrWhiteSpace(savePath)) { await DemoRedactScreenshots.RunAsync(this, savePath); Close(); return; }

        var args = Environment.GetCommandLineArgs();
        // Skip(1) drops the executable path that GetCommandLineArgs puts first. Arguments starting
        // with "--" and paths that do not exist are ignored, and files open one after another in
        // argument order.
        foreach (var path in args.Skip(1).Where(l => !l.StartsWith("--")).Where(File.Exists))
            await OpenAny(path);
        // Screenshot-Modus zuletzt
        await ScreenshotMode();
    }

    // Nach der Rückkehr in den Normalzustand Position und Größe neu merken
    void Window_PropertyChanged(object? s, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != WindowStateProperty) return;
        // On return to the normal state while locked, the lock is released and the new bounds are
        // read in a Background-priority post. That post runs after higher-priority dispatcher
        // work, so Position and Bounds reflect the restored window.
        if (WindowState == WindowState.Normal && _maxLock && IsVisible)
        {
            _maxLock = false;
            Avalonia.Threading.Dispatcher.UIThread.Post(() => { _normPos = Position; _normW = Bounds.Width; _normH = Bounds.Height; }, Avalonia.Threading.DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// These three record position and size only in the normal state and while unlocked, so bounds
    /// from any other state never replace the remembered ones.
    /// </summary>
    void Window_PositionChanged(object? s, PixelPointEventArgs b)  { if (WindowState == WindowState.Normal && !_maxLock) _normPos = Position; }
    void Window_SizeChanged(object? s, SizeChangedEventArgs e) { if (WindowState == WindowState.Normal && !_maxLock) { _normW = e.NewSize.Width; _normH = e.NewSize.Height; } }
    void Window_StoreNormPos(object? s, EventArgs e)            { if (WindowState == WindowState.Normal && !_maxLock) _normPos = Position; }
}
