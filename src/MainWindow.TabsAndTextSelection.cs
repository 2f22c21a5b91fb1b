/*
 * Manages the document tabs and the tab menu, copying page or whole-document text and mouse text
 * selection on a page, plus helpers for the modal tool overlay. Tabs are rebuilt from _docs on
 * every refresh, and each rebuild first copies the active window fields (_path, _dirty,
 * _suggested, _bytes) into _cur so the active DocState matches what is shown. Text selection is
 * shared state: _textDrag holds the drag in progress, while _textSelLines, _textSelText and
 * _textSelPage hold the result that drawing and copying read. The overlay layer is created lazily
 * and torn down by CloseToolDialog, which also cancels the running task and disposes cached
 * bitmaps.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Controls.Shapes;
using Avalonia.Media.Imaging;
using SkiaSharp;
using Norsavio.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Input.Platform;

namespace Norsavio;

public partial class MainWindow : Window
{
    // ===== Browser-Tabs =====

    void FillTabMenu(MenuFlyout fl)
    {
        // The menu is rebuilt from scratch each time it opens, after syncing the active document
        // so its dirty marker is current.
        fl.Items.Clear();
        SaveCurLight();
        // Iterates over a snapshot of _docs, so the list seen here does not change under the loop.
        foreach (var d in new List<DocState>(_docs))
        {
            // Underscores are doubled because a single underscore in a menu header marks an access
            // key, so "a_b.pdf" shows as written. A trailing bullet marks unsaved changes, and the
            // radio check marks the active tab.
            var it = new MenuItem { Header = d.Name.Replace("_", "__") + (d.Dirty ? "  •" : ""), ToggleType = MenuItemToggleType.Radio, IsChecked = d == _cur };
            if (d.Path != null) ToolTip.SetTip(it, d.Path);
            it.Click += (_, _) => SwitchTo(d);
            fl.Items.Add(it);
        }
        // The close entry and its separator only appear when at least one document is open. The
        // shortcut is shown with Meta on the Mac layout and Control elsewhere.
        if (_docs.Count > 0)
        {
            fl.Items.Add(new Separator());
            var cl = new MenuItem { Header = "Tab schließen", InputGesture = new KeyGesture(Key.W, MacLayout ? KeyModifiers.Meta : KeyModifiers.Control) };
            cl.Click += (_, _) => { if (_cur != null) CloseTab(_cur); };
            fl.Items.Add(cl);
        }
    }
    // Nur Pfad/Status/Bytes der aktiven Datei sichern, nicht die große Undo-History
    void SaveCurLight()
    {
        if (_cur == null) return;
        // Undo and redo stacks are not copied here, so until a full switch saves them, _undo and
        // _redo stay the only current history of the active document.
        _cur.Path = _path; _cur.Dirty = _dirty; _cur.Suggested = _suggested; _cur.Bytes = _bytes;
    }
    void RefreshTabs()
    {
        // Does nothing until both the tab strip and the bar exist.
        if (_tabStrip == null || _tabBar == null) return;
        SaveCurLight();
        _tabStrip.Children.Clear();
        Control active = null;
        foreach (var d in _docs)
        {
            var t = MakeTab(d, d == _cur);
            if (d == _cur) active = t;
            _tabStrip.Children.Add(t);
        }
        // The whole bar hides when no document is open.
        _tabBar.IsVisible = _docs.Count > 0;
        TabLog();
        // Aktiven Tab bei vielen Dokumenten einblenden
        if (active != null) Avalonia.Threading.Dispatcher.UIThread.Post(() => active.BringIntoView(), Avalonia.Threading.DispatcherPriority.Background);
    }
    // Tab: schmales PDF-Symbol + Dateiname, daneben × zum Schließen
    // (Punkt für „ungespeichert“)
    Control MakeTab(DocState d, bool on)
    {
        // Dateityp-Symbol: Blatt mit rotem PDF-Text
        var fold = new Border { Width = 12, Height = 15, BorderThickness = new Thickness(1.3), CornerRadius = new CornerRadius(2), BorderBrush = PdfRed, VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = "PDF", FontSize = 5.5, FontWeight = FontWeight.Bold, Foreground = PdfRed, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 0.5) } };
        // Long names are cut to 230 pixels with an ellipsis; the full path or name stays in the
        // tab tooltip.
        var label = new TextBlock { Text = d.Name, Classes = { "dtname" }, MaxWidth = 230, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(7, 0, 0, 0) };
        // Ungespeicherte Änderungen: Punkt
        var dirty = new Avalonia.Controls.Shapes.Ellipse { Width = 8, Height = 8, Classes = { "dtdot" }, IsVisible = d.Dirty, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(7, 0, 0, 0) };
        ToolTip.SetTip(dirty, "Ungespeicherte Änderungen");
        var x = new Button { Content = "×", Classes = { "dtx" }, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        ToolTip.SetTip(x, MacLayout ? "Schließen (⌘W)" : "Schließen (Strg+W)");
        // Marked handled so the click on × does not reach the tab around it and is not also
        // treated as a tab click.
        x.Click += (_, e) => { e.Handled = true; CloseTab(d); };
        var inner = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Children = { fold, label, dirty, x } };
        // farbiger Streifen oben am aktiven Tab – Browser-Stil
        var band = new Border { Height = 2, Classes = { "dtaccent" }, VerticalAlignment = VerticalAlignment.Top, IsVisible = on, CornerRadius = new CornerRadius(2, 2, 0, 0) };
        // The accent band shares the grid cell with the content and is pinned to the top, so it
        // lies over the tab edge and takes no layout height.
        var grid = new Grid { Children = { new Border { Child = inner, Padding = new Thickness(10, 0, 6, 0) }, band } };
        var tab = new Border { Classes = { "dtab" }, Child = grid };
        if (on) tab.Classes.Add("on");
        // Saved files show their path; unsaved ones show the name, plus a note when dirty.
        ToolTip.SetTip(tab, d.Path ?? (d.Name + (d.Dirty ? " (noch nicht gespeichert)" : "")));
        tab.PointerPressed += (_, e) =>
        {
            // Only the left button switches; other buttons pass through, so a middle click reaches
            // the release handler below.
            if (e.GetCurrentPoint(tab).Properties.IsLeftButtonPressed) { SwitchTo(d); e.Handled = true; }
        };
        // Klicken mit der mittleren Maustaste schließt den Tab
        tab.PointerReleased += (_, e) => { if (e.InitialPressMouseButton == MouseButton.Middle) { e.Handled = true; CloseTab(d); } };
        return tab;
    }
    /// <summary>
    /// Appends one diagnostic line per call, and only when TabLogFile is set.
    /// </summary>
    void TabLog()
    {
        if (TabLogFile == null) return;
        try
        {
            var zeilen = new List<string>();
            foreach (var d in _docs)
            {
                // For the active document the live window fields are read, because the undo/redo
                // stacks in its DocState can be stale.
                var b = d == _cur ? _bytes : d.Bytes;
                var u = d == _cur ? _undo : d.Undo;
                var r = d == _cur ? _redo : d.Redo;
                // The active entry is prefixed with "*"; its page info comes from a temporary
                // DocState holding only its bytes. Example line part:
                // "*a.pdf|dirty=True|undo=3|redo=0|…".
                zeilen.Add((d == _cur ? "*" : "") + d.Name + "|dirty=" + (d == _cur ? _dirty : d.Dirty) + "|undo=" + u.Count + "|redo=" + r.Count + "|" + PageCountAndOrientation(d == _cur ? new DocState { Bytes = b } : d));
            }
            // Entries are joined with " ; " after an HH:mm:ss.fff timestamp; with no documents the
            // line ends in "(leer)". Any I/O error is ignored so logging never disturbs the UI.
            System.IO.File.AppendAllText(TabLogFile, DateTime.Now.ToString("HH:mm:ss.fff") + " " + string.Join(" ; ", zeilen) + (_docs.Count == 0 ? "(leer)" : "") + "\n");
        }
        catch { }
    }

    void OpenTextCopyMenu(PageView pv)
    {
        var cm = new ContextMenu();
        // Underscores in the headers mark access keys; page numbers are shown 1-based.
        var this_page = new MenuItem { Header = $"_Seitentext kopieren (Seite {pv.Index + 1})", InputGesture = new KeyGesture(Key.C, KeyModifiers.Shift | (MacLayout ? KeyModifiers.Meta : KeyModifiers.Control)) };
        this_page.Click += (_, _) => CopyText(pv.Index, false);
        var whole_file = new MenuItem { Header = "Ge_samten Text kopieren" };
        whole_file.Click += (_, _) => CopyText(pv.Index, true);
        // Wurde Text markiert, steht „Kopieren“ oben
        if (!string.IsNullOrEmpty(_textSelText))
        {
            // Only offered when a selection exists, and then placed first above a separator.
            var mark = new MenuItem { Header = "_Kopieren (markierter Text)", InputGesture = new KeyGesture(Key.C, KeyModifiers.Meta) };
            mark.Click += (_, _) => CopySelectedText();
            cm.Items.Add(mark);
            cm.Items.Add(new Separator());
        }
        cm.Items.Add(this_page);
        cm.Items.Add(whole_file);
        // The menu is attached to the overlay only while it is open and detached when it closes.
        cm.Closed += (_, _) => pv.Overlay.ContextMenu = null;
        pv.Overlay.ContextMenu = cm;
        cm.Open(pv.Overlay);
    }

    /// <summary>
    /// With ganzeDatei the page argument is used only in messages; otherwise only that page is
    /// read.
    /// </summary>
    async System.Threading.Tasks.Task CopyText(int page, bool ganzeDatei)
    {
        if (_eng == null || _bytes == null) { Info("Kein Dokument geladen."); return; }
        string text;
        try
        {
            if (ganzeDatei)
            {
                var sb = new System.Text.StringBuilder();
                for (int p = 0; p < _eng.PageCount; p++)
                {
                    string pt;
                    // A page that fails or has no text is skipped, so one bad page does not stop
                    // the whole copy.
                    try { pt = _eng.PageText(p) ?? ""; } catch { continue; }
                    if (string.IsNullOrWhiteSpace(pt)) continue;
                    // Pages are separated by one blank line and trimmed at the end, e.g. "A" and
                    // "B" give "A\n\nB".
                    if (sb.Length > 0) sb.Append("\n\n");
                    sb.Append(pt.TrimEnd());
                }
                text = sb.ToString();
            }
            else text = (_eng.PageText(page) ?? "").TrimEnd();
        }
        catch (Exception e) { Info("Text konnte nicht gelesen werden: " + e.Message); return; }

        // Weiche Trennstriche beim Kopieren entfernen
        text = text.Replace("\u00AD", string.Empty);
        // Empty text after soft-hyphen removal usually means image-only pages, so the message
        // points to OCR instead of copying nothing.
        if (string.IsNullOrWhiteSpace(text))
        { Info(ganzeDatei ? "Das Dokument enthält keinen Text – vermutlich ein Scan. Nutze „Texterkennung (OCR)“." : $"Seite {page + 1} enthält keinen Text – vermutlich ein Scan. Nutze „Texterkennung (OCR)“."); return; }
        var clip = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clip == null) { Info("Zwischenablage ist nicht verfügbar."); return; }
        try { await clip.SetTextAsync(text); }
        catch (Exception e) { Info("Kopieren fehlgeschlagen: " + e.Message); return; }

        // Counts lines by '\n', blank ones included: "A\n\nB" gives 3 lines.
        var zeilen = text.Split('\n').Length;
        Info(ganzeDatei ? $"Gesamter Text kopiert ({text.Length} Zeichen, {zeilen} Zeilen)." : $"Seitentext kopiert – Seite {page + 1} ({text.Length} Zeichen, {zeilen} Zeilen).");
    }

    void CopyCurrentPageText()  // Tastenkürzel: aktuelle Seite
    {
        if (_pages.Count == 0) { Info("Kein Dokument geladen."); return; }
        int page = CurrentPage();
        // An out-of-range current page falls back to the first page.
        if (page < 0 || page >= _pages.Count) page = 0;
        CopyText(page, false);
    }
    void UpdateStartPane()
    {
        // The start pane shows only while no document bytes are loaded.
        StartPane.IsVisible = _bytes == null;
        // macOS zeigt ⌘ statt „Strg“ – der Text muss zur Plattform passen
        StartShortcut.Text = OperatingSystem.IsMacOS() ? "oder Dateien hierher ziehen · ⌘O" : "oder Dateien hierher ziehen · Strg+O";
    }
    void StartOpen_Click(object s, RoutedEventArgs e) => Open_Click(s, e);

    // ===== Text selektieren / kopieren wie in Browsern =====

    void TextSelStart(PageView pv, Point p)
    {
        // The drag starts as a zero-size box at the press point. An older selection on another
        // page is dropped, while one on the same page stays until the first move replaces it.
        _textDrag = (pv.Index, p, p);
        if (_textSelPage != pv.Index) ClearTextSelection();
    }
    void TextSelMove(PageView pv, Point p)
    {
        // Moves are ignored without an active drag or over a different page than the one the drag
        // began on.
        if (_textDrag is not { } d || d.page != pv.Index) return;
        _textDrag = (d.page, d.a, p);
        ApplyTextSelection(pv, d.a, p);
        DrawOverlay(pv);
    }
    void TextSelEnd(PageView pv, Point p)
    {
        if (_textDrag is not { } d) return;
        ApplyTextSelection(pv, d.a, p);
        // The drag is cleared before redrawing so the rubber band disappears and only line
        // highlights remain.
        _textDrag = null;
        DrawOverlay(pv);
        var n = _textSelLines.Count;
        // An empty result also resets _textSelPage and redraws, so no highlight is left behind.
        if (n == 0) { ClearTextSelection(); return; }   // nichts eingeschlossen
        Info($"Text markiert – {n} Zeile(n), {_textSelText.Length} Zeichen · Cmd/Strg+C kopiert");
    }
    void ApplyTextSelection(PageView pv, Point a, Point b)
    {
        if (_eng == null) return;
        // Screen points become PDF coordinates first, so the box is compared with text in page
        // units whatever the zoom.
        var (x0, y0) = ToPdf(pv, a); var (x1, y1) = ToPdf(pv, b);
        var r = Core.Rect.FromPoints(x0, y0, x1, y1);
        // A failing lookup counts as an empty selection, not an error.
        try { _textSelLines = TextSelection.Select(_eng, pv.Index, r); }
        catch { _textSelLines = new(); }
        _textSelText = TextSelection.ToText(_textSelLines);
        // _textSelPage is -1 whenever nothing is selected, which DrawTextSelection and
        // ClearTextSelection rely on.
        _textSelPage = _textSelLines.Count > 0 ? pv.Index : -1;
    }
    /// <summary>
    /// The default -2 means always redraw the old page; any other value redraws only when it equals
    /// the page that held the selection. The state is reset in both cases.
    /// </summary>
    void ClearTextSelection(int seite = -2)
    {
        int alt = _textSelPage;
        _textSelLines = new(); _textSelText = ""; _textSelPage = -1;
        // Redraws only when the old page index is still valid in _pages.
        if (alt >= 0 && alt < _pages.Count && (seite == -2 || seite == alt)) DrawOverlay(_pages[alt]);
    }
    void DrawTextSelection(PageView pv)
    {
        // Draws nothing unless this page holds the current selection, so the rubber band is also
        // hidden while the drag encloses no line.
        if (_eng == null || _textSelLines.Count == 0 || _textSelPage != pv.Index) return;
        foreach (var l in _textSelLines) { var r = ToScreen(pv, l.R); AddBox(pv, r, TextSelBrush, null); }
        if (_textDrag is { } d && d.page == pv.Index)
        {
            var (x0, y0) = ToPdf(pv, d.a); var (x1, y1) = ToPdf(pv, d.b);
            var rub = ToScreen(pv, Core.Rect.FromPoints(x0, y0, x1, y1));
            // A translucent box (alpha 18 of 255) shows the dragged area over the line highlights.
            AddBox(pv, rub, new SolidColorBrush(Color.FromArgb(18, 0, 120, 215), 1), null);
        }
    }

    // Markierten Text in die Zwischenablage (Cmd/Strg+C, unabhängig vom Werkzeug)
    async System.Threading.Tasks.Task CopySelectedText()
    {
        if (string.IsNullOrEmpty(_textSelText)) { Info("Kein Text markiert – mit der Maus über den Text ziehen (Werkzeug „Auswahl“)."); return; }
        var clip = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clip == null) { Info("Zwischenablage ist nicht verfügbar."); return; }
        try { await clip.SetTextAsync(_textSelText); } catch (Exception e) { Info("Kopieren fehlgeschlagen: " + e.Message); return; }
        Info($"Markierter Text kopiert ({_textSelText.Length} Zeichen, {_textSelLines.Count} Zeilen).");
    }

    // ===== Durchführungsdialog (modaler Overlay-Dialog) =====
    static bool ShotMode => Environment.GetCommandLineArgs().Any(a => a.StartsWith("--screenshot"));

    /// <summary>
    /// Created on first use only; the Escape handler below is therefore registered once.
    /// </summary>
    void EnsureToolLayer()
    {
        if (_toolLayer != null) return;
        // The layer goes into the last Panel inside ViewerHost; without one it stays null and a
        // later call tries again.
        var stack = ViewerHost.Children.OfType<Panel>().LastOrDefault();
        if (stack == null) return;
        _toolLayer = new Grid { IsVisible = false, Background = new SolidColorBrush(Color.FromArgb(105, 0, 0, 0)) };
        // Only presses on the dimmed backdrop itself close the dialog; presses inside dialog
        // content have another source.
        _toolLayer.PointerPressed += (_, e) => { if (ReferenceEquals(e.Source, _toolLayer)) CloseToolDialog(); };
        KeyDown += (_, e) => { if (e.Key == Key.Escape && _toolLayer.IsVisible) { CloseToolDialog(); e.Handled = true; } };
        stack.Children.Add(_toolLayer);
    }
    void CloseToolDialog()
    {
        // The running task is cancelled first, even if the layer was never built.
        try { _toolCts?.Cancel(); } catch { }
        _toolCts = null;
        if (_toolLayer == null) return;
        _toolLayer.IsVisible = false;
        _toolLayer.Children.Clear();
        // Cached bitmaps are disposed and cleared with the dialog content; a failing dispose does
        // not stop the rest.
        foreach (var b in _invBitmaps.Values) { try { b.Dispose(); } catch { } }
        _invBitmaps.Clear();
    }

    // Textfarbe je nach Helligkeit der Akzentfarbe schwarz oder weiß setzen
    void StelleKontrastSicher(Button b)
    {
        try
        {
            IBrush acc = null;
            if (Application.Current is Application a && a.TryFindResource("PfAcc", out var o) && o is IBrush ib) acc = ib;
            // Only a solid accent colour can be rated; otherwise the button keeps its foreground.
            if (acc is not ISolidColorBrush sc) return;
            var c = sc.Color;
            // Weighted brightness from 0 to 1. Example: (0,120,215) gives (70.4+24.5)/255 ≈ 0.37,
            // so white text; (255,200,0) gives ≈ 0.76, so black.
            double hell = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255;
            b.Foreground = hell > 0.6 ? Brushes.Black : Brushes.White;
        }
        catch { }
    }

    /// <summary>
    /// Ends the busy state: hides the progress bar and re-enables the primary button with the label
    /// saved in _toolPrimaryText.
    /// </summary>
    void BusyEnde()
    {
        if (_estBar != null) { _estBar.IsIndeterminate = false; _estBar.IsVisible = false; }
        if (_toolPrimary != null) { _toolPrimary.IsEnabled = true; _toolPrimary.Content = _toolPrimaryText; }
    }
}
