/*
 * Turns the chosen tool and the pointer gestures on each page's overlay into annotations,
 * redaction marks, form fields and signatures, and also runs the form panel, the document search
 * and the file pickers. Tool_Click sets the shared _tool string, and the handlers that HookPage
 * attaches read it on every press, move and release. Each page keeps its own gesture state (start
 * point, rubber band, polyline) in variables captured by those handlers. Finished edits pass new
 * PDF bytes from PdfOps or a temporary PdfEngine to Commit, with overlay positions mapped to page
 * coordinates by ToPdf.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Norsavio.Core;
using Rect = Norsavio.Core.Rect;

namespace Norsavio;

public partial class MainWindow : Window
{
    // ---- tools -------------------------------------------------------------
    void Tool_Click(object? s, RoutedEventArgs e)
    {
        // The sender must be a ToggleButton whose Tag holds the tool name; any other sender is
        // ignored.
        if (s is not ToggleButton b) return;
        _tool = (string)b.Tag!;
        // Acts like a radio group: of the ten tool buttons, only the clicked one stays checked.
        foreach (var t in new[] { TSelect, THighlight, TRect, TNote, TText, TInk, TSign, TRedact, TEdit, TField })
            t.IsChecked = t == b;
        // Tags not listed here, including "select", fall through to the selection hint.
        string tip = _tool switch
        {
            "highlight" => "Markieren: Bereich mit der Maus aufziehen.",
            "rect" => "Rahmen: Rechteck aufziehen.",
            "note" => "Notiz: auf die Stelle klicken.",
            "text" => "Text: auf die Stelle klicken.",
            "ink" => "Freihand: mit gedrückter Maustaste zeichnen.",
            "sign" => "Unterschreiben: auf die Stelle klicken, an der die Unterschrift oben links beginnen soll.",
            "redact" => "Schwärzen: Bereiche aufziehen, dann „Schwärzungen anwenden“ (Schützen-Menü oder Knopf).",
            "edit" => L.T("Text bearbeiten: auf einen Absatz klicken – Text, Schrift, Größe, Farbe und Ausrichtung ändern."),
            "field" => "Formularfeld: Rechteck aufziehen oder klicken, dann Art und Namen wählen.",
            _ => "Auswahl: Anmerkung anklicken, um sie zu verschieben (ziehen) oder zu löschen (Entf).",
        };
        Info(tip);
        // Choosing the sign tool (again) asks for a new signature on the next click.
        if (_tool == "sign") _signature = null;
        ClearAnnotSelection();
        // Select and edit keep the normal arrow; every drawing tool gets a crosshair.
        foreach (var pv in _pages) pv.Overlay.Cursor = _tool == "select" || _tool == "edit" ? Cursor.Default : new Cursor(StandardCursorType.Cross);
        // Leaving the edit tool drops the selected text block and switches the text editing
        // controls off.
        if (_tool != "edit") { _selBlock = null; WinTextEnable(false); }
        _hoverBlock = null;
        // Redraws every page so leftover hover and selection markers disappear.
        foreach (var pv in _pages) DrawOverlay(pv);
    }

    // ---- page pointer handling --------------------------------------------
    void HookPage(PageView pv)
    {
        // Gesture state for this page only, shared by the three handlers below; one gesture runs
        // at a time per page.
        Point? start = null;
        Rectangle? rubber = null;
        Polyline? line = null;
        var pts = new List<Point>();
        // Sets the starting cursor from the tool that is active when the page is hooked.
        pv.Overlay.Cursor = _tool == "select" ? Cursor.Default : new Cursor(StandardCursorType.Cross);

        pv.Overlay.PointerPressed += async (_, e) =>
        {
            // With no document loaded (engine or bytes missing), presses do nothing.
            if (_eng is null || _bytes is null) return;
            Point p = e.GetPosition(pv.Overlay);
            // Klicken auf eine Anmerkung (unabhängig vom Werkzeug): Eigenschaften öffnen / sie anfassen
            if (AnnotPressed(pv, p, e)) return;
            if (_tool == "select")
            {
                // A left press on empty space starts a text selection and captures the pointer, so
                // move and release keep reaching this overlay even outside it; other presses go to
                // annotation selection.
                if (e.GetCurrentPoint(pv.Overlay).Properties.IsLeftButtonPressed && HitAnnot(pv, p, false) is null) { TextSelStart(pv, p); e.Pointer.Capture(pv.Overlay); e.Handled = true; return; }
                SelectPressed(pv, p, e); return;
            }
            if (_tool == "edit") { EditPressed(pv, p, e.ClickCount); return; }
            switch (_tool)
            {
                // The rectangle tools place a zero-size rubber band at the press point; the move
                // handler resizes it and the release handler turns it into the result.
                case "highlight" or "rect" or "redact" or "field":
                    start = p;
                    rubber = new Rectangle
                    {
                        Fill = _tool == "highlight" ? new SolidColorBrush(Color.FromArgb(90, 255, 220, 0))
                            : _tool == "redact" ? new SolidColorBrush(Color.FromArgb(70, 0, 0, 0))
                            : _tool == "field" ? new SolidColorBrush(Color.FromArgb(40, 0, 120, 215)) : null,
                        Stroke = _tool == "rect" ? Brushes.Red : _tool == "redact" ? Brushes.Black
                            : _tool == "field" ? new SolidColorBrush(Color.FromRgb(0, 120, 215)) : null,
                        StrokeThickness = 2
                    };
                    Canvas.SetLeft(rubber, p.X); Canvas.SetTop(rubber, p.Y);
                    pv.Overlay.Children.Add(rubber);
                    e.Pointer.Capture(pv.Overlay);
                    break;
                case "ink":
                    pts = new List<Point> { p };
                    // Stroke thickness is multiplied by _zoom so the line keeps the same width
                    // relative to the page at any zoom.
                    line = new Polyline { Stroke = Brushes.Blue, StrokeThickness = 2 * _zoom, Points = new List<Point> { p } };
                    pv.Overlay.Children.Add(line);
                    e.Pointer.Capture(pv.Overlay);
                    break;
                case "note":
                    // An empty or whitespace-only note cancels without any change.
                    var note = await Dialogs.Prompt(this, "Notiz", "Text der Notiz:", multiline: true);
                    if (string.IsNullOrWhiteSpace(note)) return;
                    var (nx, ny) = ToPdf(pv, p);
                    Commit(PdfOps.AddNote(_bytes, pv.Index, nx, ny, note), "Notiz hinzugefügt", pv.Index); break;
                case "text":
                    // The dialog is prefilled with the last used size and colour, which are stored
                    // again only when a non-empty text is confirmed.
                    var txtIn = await ShowTextDialog("Text", "", _lastTextSize, _lastTextColor);
                    if (txtIn is null || string.IsNullOrWhiteSpace(txtIn.Value.text)) return;
                    _lastTextSize = txtIn.Value.size; _lastTextColor = txtIn.Value.color;
                    var (tx, ty) = ToPdf(pv, p);
                    Commit(PdfOps.AddFreeText(_bytes, pv.Index, tx, ty, txtIn.Value.text, txtIn.Value.size, TextRgb(txtIn.Value.color)), "Text hinzugefügt – Doppelklick zum Bearbeiten, Rechtsklick für Menü, mit „Auswahl“ verschieben", pv.Index); break;
                case "sign":
                    // _signature caches the image bytes, so the dialog only opens on the first
                    // placement; choosing the tool again clears the cache.
                    var sig = _signature ?? await SignatureDialog.Show(this);
                    if (sig is null) return;
                    _signature = sig;
                    // Unterschrift in ein vorhandenes Unterschriftsfeld → sichtbar darin platzieren
                    if (TrySignIntoField(pv, p, sig, out byte[] signed)) { Commit(signed, "Unterschrift in das Unterschriftsfeld eingesetzt", pv.Index); break; }
                    using (var bmp = new Bitmap(new MemoryStream(sig)))
                    {
                        // Keeps the image's aspect ratio; if Px(170) gives 170, a 400×100 image
                        // becomes 170 wide and 42.5 high.
                        double w = Px(170), h = w * bmp.PixelSize.Height / bmp.PixelSize.Width;
                        try
                        {
                            // The click point is the image's top-left corner; device y grows
                            // downward, so the bottom edge lies at p.Y + h.
                            double cw = pv.Root.Width, ch = pv.Root.Height;
                            // A temporary engine on the current bytes receives the image and is
                            // disposed after SaveCopy hands the new bytes to Commit.
                            using var tmp = new PdfEngine(_bytes, null);
                            // Three corners are converted: bottom-left, top-right and top-left, in
                            // the order InsertImage takes them.
                            var bl = tmp.DeviceToPageF(pv.Index, cw, ch, p.X, p.Y + h);
                            var tr = tmp.DeviceToPageF(pv.Index, cw, ch, p.X + w, p.Y + h);
                            var tl = tmp.DeviceToPageF(pv.Index, cw, ch, p.X, p.Y);
                            tmp.InsertImage(pv.Index, sig, bl, tr, tl);
                            Commit(tmp.SaveCopy(), "Unterschrift eingefügt (Rückgängig mit Strg+Z; neue Unterschrift: Werkzeug erneut wählen)", pv.Index);
                        }
                        catch (Exception ex) { await Error(ex); }
                    }
                    break;
            }
        };

        pv.Overlay.PointerMoved += (_, e) =>
        {
            Point p = e.GetPosition(pv.Overlay);
            // Hover feedback runs for every move, before the tool-specific handling.
            AnnotHover(pv, p);
            // A running text selection takes precedence over the tool, because it was started in
            // select mode and holds the pointer capture.
            if (_textDrag is not null) { TextSelMove(pv, p); return; }
            if (_tool == "select") { SelectMoved(pv, p); return; }
            if (_tool == "edit") { EditHover(pv, p); return; }
            if (rubber is not null && start is not null)
            {
                // Normalises the rectangle so dragging up or left works: start (100,50), pointer
                // (40,80) gives left 40, top 50, width 60, height 30.
                double x = Math.Min(p.X, start.Value.X), y = Math.Min(p.Y, start.Value.Y);
                Canvas.SetLeft(rubber, x); Canvas.SetTop(rubber, y);
                rubber.Width = Math.Abs(p.X - start.Value.X);
                rubber.Height = Math.Abs(p.Y - start.Value.Y);
            }
            else if (line is not null)
            {
                pts.Add(p);
                // A fresh copy of the point list is assigned on each move so the polyline receives
                // a new collection.
                line.Points = new List<Point>(pts);
            }
        };

        pv.Overlay.PointerReleased += (_, e) =>
        {
            Point p = e.GetPosition(pv.Overlay);
            if (_textDrag is not null) { TextSelEnd(pv, p); return; }
            if (_tool == "select") { SelectReleased(pv, p); return; }
            if (rubber is not null && start is not null && _bytes is not null)
            {
                // Both corners are converted before the gesture state is cleared.
                var (ax, ay) = ToPdf(pv, start.Value);
                var (bx, by) = ToPdf(pv, p);
                rubber = null;
                var st = start!.Value;
                start = null;
                // tiny means either side is under 3 device units; dot, computed below, means both
                // are.
                bool tiny = Math.Abs(p.X - st.X) < 3 || Math.Abs(p.Y - st.Y) < 3;
                if (_tool == "field")
                {
                    DrawOverlay(pv);
                    var (fx, fy) = ToPdf(pv, st);
                    // A tiny drag yields a zero-size rectangle at the press point, and FieldCreate
                    // is told about it through the tiny flag.
                    FieldCreate(pv, tiny ? new Rect(fx, fy, fx, fy) : Rect.FromPoints(ax, ay, bx, by), tiny);
                    return;
                }
                // Highlighting tests dot rather than tiny, so a flat drag along a line of text
                // (200 wide, 1 high) can still pick up words.
                bool dot = Math.Abs(p.X - st.X) < 3 && Math.Abs(p.Y - st.Y) < 3;
                if (_tool == "highlight" && !dot && _eng is not null)
                {
                    List<Rect> rects;
                    // Builds one rectangle per text line from the page's words between the two
                    // corners; a failure counts as no words and falls back to the plain highlight
                    // below.
                    try { rects = PdfOps.LineRects(_eng.Words(pv.Index), ax, ay, bx, by); } catch { rects = new(); }
                    if (rects.Count > 0)
                    {
                        Commit(PdfOps.AddHighlightRects(_bytes, pv.Index, rects, (1, .86, 0)), rects.Count == 1 ? "Markierung hinzugefügt" : $"Markierung über {rects.Count} Zeilen hinzugefügt", pv.Index);
                        return;
                    }
                }
                // Other tiny drags are dropped; redrawing the overlay removes the rubber band.
                if (tiny) { DrawOverlay(pv); return; }
                if (_tool == "redact")
                {
                    // Redactions are only queued here together with their page; the content stays
                    // in the document until the queue is applied.
                    _pendingRedact.Add((pv.Index, Rect.FromPoints(ax, ay, bx, by)));
                    DrawOverlay(pv);
                    Info($"{_pendingRedact.Count} Bereich(e) zum Schwärzen vorgemerkt – „Schwärzungen anwenden“ entfernt die Inhalte endgültig.");
                    UpdateRedactButton();
                    return;
                }
                // A highlight that found no words covers the dragged area as is; the rect tool
                // adds a red frame.
                Commit(_tool == "highlight"
                    ? PdfOps.AddHighlight(_bytes, pv.Index, ax, ay, bx, by, (1, .86, 0))
                    : PdfOps.AddRect(_bytes, pv.Index, ax, ay, bx, by, (.9, .1, .1)), _tool == "highlight" ? "Markierung hinzugefügt" : "Rahmen hinzugefügt", pv.Index);
            }
            else if (line is not null && _bytes is not null)
            {
                line = null;
                // A press without movement draws nothing.
                if (pts.Count < 2) { DrawOverlay(pv); return; }
                // All points form a single stroke in page coordinates.
                var segs = pts.Select(q => ToPdf(pv, q)).ToList();
                Commit(PdfOps.AddInk(_bytes, pv.Index, new() { segs }, (.1, .25, .85)), "Freihandzeichnung hinzugefügt", pv.Index);
            }
        };
    }

    (double X, double Y) ToPdf(PageView pv, Point p)
        => _eng!.DeviceToPageF(pv.Index, pv.Root.Width, pv.Root.Height, p.X, p.Y);
    /// <summary>Zeichnet den Panel neu: Felder mit vorhandenen Werten, plus abweichende im Entwurf.</summary>
    void LoadForm(Dictionary<string, string>? pending = null)
    {
        // Rebuilds the panel from scratch and clears the getters, so no closures of old controls
        // remain.
        FormFields.Children.Clear();
        _fieldGetters.Clear();
        // A read error is treated like a document without fields.
        try { _fields = _bytes is not null ? PdfOps.ReadForm(_bytes) : new(); }
        catch { _fields = new(); }
        if (pending is not null)
            _fields = _fields.Select(f => pending.TryGetValue(f.Name, out var v) ? f with { Value = v } : f).ToList();
        foreach (var f in _fields)
        {
            var lbl = new TextBlock { Text = f.Name, FontSize = 12, Opacity = 0.7, TextWrapping = TextWrapping.Wrap };
            Control ctrl;
            switch (f.Kind)
            {
                // Checkboxes use "1" and "0"; continue skips the separate label because the
                // checkbox already shows the name.
                case "check":
                    var cb = new CheckBox { Content = f.Name, IsChecked = f.Value == "1" };
                    _fieldGetters[f.Name] = () => (cb.IsChecked == true) ? "1" : "0";
                    FormFields.Children.Add(cb);
                    continue;
                case "choice" when f.Options.Length > 0:
                    // The selection stays empty when the current value is not one of the options,
                    // and the getter then returns "".
                    var combo = new ComboBox { ItemsSource = f.Options, SelectedItem = f.Options.FirstOrDefault(o => o == f.Value), HorizontalAlignment = HorizontalAlignment.Stretch };
                    _fieldGetters[f.Name] = () => combo.SelectedItem as string ?? "";
                    ctrl = combo; break;
                case "radio" when f.Options.Length > 0:
                    var group = new StackPanel { Spacing = 2 };
                    // The name prefix keeps each field's radio buttons in a group of their own.
                    string gname = "rb_" + f.Name;
                    var rbs = new List<RadioButton>();
                    foreach (var o in f.Options)
                    {
                        var rb = new RadioButton { Content = o, GroupName = gname, IsChecked = o == f.Value };
                        rbs.Add(rb);
                        group.Children.Add(rb);
                    }
                    _fieldGetters[f.Name] = () => rbs.FirstOrDefault(r => r.IsChecked == true)?.Content as string ?? "";
                    ctrl = group; break;
                // Radio fields without options get no getter, so applying the form does not send a
                // value for them.
                case "radio":
                    ctrl = new TextBlock { Text = "Optionsfeld ohne Auswahlwerte: " + f.Value, Opacity = 0.6 };
                    break;
                default:
                    var tb = new TextBox { Text = f.Value };
                    _fieldGetters[f.Name] = () => tb.Text ?? "";
                    ctrl = tb; break;
            }
            FormFields.Children.Add(lbl);
            FormFields.Children.Add(ctrl);
        }
        // The panel is only hidden here; it is not opened automatically when fields exist.
        if (_fields.Count == 0) FormPane.IsVisible = false;
    }

    void ApplyForm_Click(object? s, RoutedEventArgs e)
    {
        if (_bytes is null) return;
        // Calls every getter now, so the values reflect the controls as they are at the moment of
        // clicking.
        var values = _fieldGetters.ToDictionary(k => k.Key, k => k.Value());
        var notShown = new List<string>();
        try
        {
            // FillForm adds the fields without a visible area to notShown, and the message reports
            // how many.
            var result = PdfOps.FillForm(_bytes, values, notShown);
            Commit(result, notShown.Count > 0
                ? $"Formularwerte übernommen – {notShown.Count} Feld(er) ohne sichtbare Fläche nur als Wert gespeichert"
                : "Formularwerte übernommen", CurrentPage());
        }
        catch (Exception ex) { Info("Formularwerte konnten nicht übernommen werden: " + ex.Message); }
    }

    void ToggleForm_Click(object? s, RoutedEventArgs e) => FormPane.IsVisible = !FormPane.IsVisible;
    // ---- search (document, hit highlight) ----------------------------------
    void DoSearch(bool back = false)
    {
        if (_eng is null) return;
        var q = SearchBox.Text ?? "";
        // For the same query as before (kept in the Tag) with hits present, the index steps and
        // wraps: with 5 hits, going back from index 0 gives (0+4)%5 = 4.
        if (_hitIdx >= 0 && _hits2.Count > 0 && (string?)SearchBox.Tag == q)
            _hitIdx = (_hitIdx + (back ? _hits2.Count - 1 : 1)) % _hits2.Count;
        else
        {
            // A new query searches the whole document and starts at the first hit, or sets -1 when
            // there is none.
            _hits2 = _eng.SearchRects(q);
            _hitIdx = _hits2.Count > 0 ? 0 : -1;
            SearchBox.Tag = q;
        }
        foreach (var pv in _pages) DrawOverlay(pv);
        if (_hitIdx < 0) { Info(string.IsNullOrWhiteSpace(q) ? "Suche gelöscht" : $"„{q}“ nicht gefunden"); return; }
        var (pg, rs) = _hits2[_hitIdx];
        // Scrolls to the first rectangle of the current hit.
        ScrollToHit(pg, rs[0]);
        Info($"„{q}“: Treffer {_hitIdx + 1} von {_hits2.Count} (Seite {pg + 1}) – Enter = weiter, Umschalt+Enter = zurück");
    }

    void FocusSearch_Click(object? s, RoutedEventArgs e) { _searchDocMode = true; WinFocusSearch(false); }

    static FilePickerFileType PdfType => new(L.T("PDF-Dokument")) { Patterns = new[] { "*.pdf" }, MimeTypes = new[] { "application/pdf" } };
    static FilePickerFileType ImgType => new(L.T("Bilder")) { Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.bmp", "*.gif", "*.webp", "*.heic", "*.heif", "*.HEIC", "*.HEIF" } };
    async Task<List<string>> PickFiles(string title, bool multi, FilePickerFileType type)
    {
        // _pickerOpen counts open dialogs; finally decrements it even when the picker throws.
        _pickerOpen++;
        IReadOnlyList<IStorageFile> files;
        try
        {
            files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            { Title = L.T(title), AllowMultiple = multi, FileTypeFilter = new[] { type } });
        }
        finally { _pickerOpen--; }
        // Files without a local path are dropped, so cancelling gives an empty list.
        return files.Select(f => f.TryGetLocalPath()).Where(p => p is not null).Select(p => p!).ToList();
    }

    /// <summary>
    /// Differs from PdfType only in its name, and that name is how the chosen format is recognised
    /// after saving.
    /// </summary>
    static FilePickerFileType PdfAType => new(L.T("PDF/A-2b (Archiv)")) { Patterns = new[] { "*.pdf" }, MimeTypes = new[] { "application/pdf" } };

    /// <summary>Speichern-Dialog mit dem Format als Auswahl: normales PDF oder PDF/A-2b für die Archivierung.</summary>
    async Task<(string? path, bool pdfa)> PickSavePdfOrPdfA(string name)
    {
        _pickerOpen++;
        try
        {
            var pdf = PdfType;
            var pdfa = PdfAType;
            var r = await StorageProvider.SaveFilePickerWithResultAsync(new FilePickerSaveOptions
            {
                Title = L.T("Speichern unter"),
                SuggestedFileName = name,
                DefaultExtension = "pdf",
                FileTypeChoices = new[] { pdf, pdfa },
                ShowOverwritePrompt = true
            });
            var path = r.File?.TryGetLocalPath();
            // Reports PDF/A only when a path was chosen and the selected type carries the PDF/A
            // name; cancelling gives (null, false).
            return (path, path is not null && r.SelectedFileType?.Name == pdfa.Name);
        }
        finally { _pickerOpen--; }
    }
}
