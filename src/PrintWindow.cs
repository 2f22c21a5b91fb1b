/*
 * Builds and runs the modal print dialog: it asks the backend for printers, opens the PDF in a
 * PdfEngine for the page count and preview, and lays out a settings column on the left beside a
 * preview of one sheet side on the right. Local functions share the dialog's state. Pages turns
 * the page choices into a list of 0-based page indices, Refresh splits that list into sides, and
 * ShowSide renders the current side at preview resolution. Control events call one of these.
 * PrinterChanged runs once before the window opens, so the option rows and the first preview match
 * the preselected printer.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Norsavio.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Norsavio;

/// <summary>Druckfenster: Drucker, Seiten (alle, aktuelle, Bereich; ungerade/gerade), Kopien,
/// Ausrichtung, beidseitiger Druck und die Optionen, die das Backend anbietet; rechts die Vorschau
/// des Blatts über <see cref="PrintLayout.RenderSheet"/>. Liefert den Auftrag oder null bei Abbruch.</summary>
public static class PrintWindow
{
    /// <summary>Längere Blattseite der Vorschau in Pixeln.</summary>
    const int PreviewPx = 520;

    /// <summary>
    /// Returns null when there is no printer, on cancel, after the system dialog, or in demo mode;
    /// otherwise it returns the request built by the Drucken button. currentPage is 0-based and is
    /// clamped into the document.
    /// </summary>
    public static async Task<PrintRequest?> Show(Window owner, IPrintBackend backend, byte[] pdf, string docName, int currentPage, bool demo = false)
    {
        var printers = backend.Printers();
        // With no printers the window is never built; the backend's own text says why, and the
        // caller gets null.
        if (printers.Count == 0)
        {
            await Dialogs.Message(owner, "Drucken", backend.NoPrinterText);
            return null;
        }
        // The engine stays open until Show returns, after the awaited ShowDialog, because every
        // preview render reads from it while the window is open.
        using var eng = new PdfEngine(pdf);
        int count = eng.PageCount;
        // The upper bound is kept at 0 or more, since for an empty document count - 1 is -1.
        // Example: currentPage 12 in a 10-page document gives 9.
        int current = Math.Clamp(currentPage, 0, Math.Max(0, count - 1));
        var def = backend.DefaultPrinter();

        var win = new Window
        {
            Title = $"Drucken – {docName}", Width = 860, Height = 640, MinWidth = 640, MinHeight = 480,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
        };
        // The backend's default printer is preselected only when it is in the list; otherwise the
        // first printer is.
        var printerBox = new ComboBox { ItemsSource = printers, SelectedItem = def != null && printers.Contains(def) ? def : printers[0], HorizontalAlignment = HorizontalAlignment.Stretch };
        var settingsBtn = new Button { Content = "Druckereinstellungen …", IsVisible = backend.HasSettingsDialog };
        // Pages switches on this index: 0 is all pages, 1 is the current page, 2 is a typed range.
        // The item order must stay as it is.
        var pagesBox = new ComboBox
        {
            ItemsSource = new[] { count == 1 ? "Alle Seiten (1)" : $"Alle Seiten (1–{count})", $"Aktuelle Seite ({current + 1})", "Seitenbereich …" },
            SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var rangeBox = new TextBox { PlaceholderText = "z. B. 1-3, 5", IsVisible = false };
        // The index is passed unchanged to PrintOptions.SeitenFiltern as all, odd or even.
        var subsetBox = new ComboBox { ItemsSource = new[] { "Alle", "Ungerade Seiten", "Gerade Seiten" }, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        var pagesError = new TextBlock { Text = "Bitte Seiten wie „1-3, 5“ angeben.", Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        var copies = new NumericUpDown { Minimum = 1, Maximum = 99, Value = 1, Increment = 1, FormatString = "0", HorizontalAlignment = HorizontalAlignment.Stretch };
        var orientBox = new ComboBox { ItemsSource = new[] { "Automatisch", "Hochformat", "Querformat" }, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        var duplex = new CheckBox { Content = "Beidseitig drucken" };
        var duplexHint = new TextBlock { Text = "Dieser Drucker kann nicht beidseitig drucken.", Opacity = 0.7, FontSize = 12, TextWrapping = TextWrapping.Wrap };
        var colorBox = new ComboBox { ItemsSource = new[] { "Automatisch", "Farbe", "Graustufen" }, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        // The items must match the array in PerSheet, which maps index 0, 1 and 2 to 1, 2 and 4.
        var perSheetBox = new ComboBox { ItemsSource = new[] { "1", "2", "4" }, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        var scaleBox = new ComboBox { ItemsSource = new[] { "An Seite anpassen", "Originalgröße", "Prozent" }, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Shown only while the scale choice is index 2, "Prozent".
        var percent = new NumericUpDown { Minimum = 25, Maximum = 200, Value = 100, Increment = 5, FormatString = "0", IsVisible = false };

        // Falls back to the first printer whenever nothing is selected.
        string Printer() => printerBox.SelectedItem as string ?? printers[0];
        // The item index is cast straight to PrintOrientation, so the item order must match the
        // enum's values. No selection (-1) is read as 0.
        var orient = () => (PrintOrientation)Math.Max(0, orientBox.SelectedIndex);
        // PrinterChanged sets these from the backend's capabilities. While one is false, its
        // option is ignored: PerSheet gives 1, print sends PrintColor.Auto or PrintScale.Fit, and
        // the preview percentage shows the fit value.
        bool gray = false, perSheet = false, scale = false;

        // Labels and controls in a two-column grid, as in the program's forms.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), RowSpacing = 8, ColumnSpacing = 12 };
        // Row uses this as the index of the next grid row and advances it once per call.
        int row = 0;
        // Without a label a control sits under the one above; a wide one spans both columns.
        void Row(string? label, Control c, bool wide = false)
        {
            // Each call adds exactly one auto-height row, so row stays equal to the number of rows
            // added.
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            if (label != null)
            {
                var l = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetRow(l, row); grid.Children.Add(l);
            }
            if (wide) Grid.SetColumnSpan(c, 2);
            else Grid.SetColumn(c, 1);
            // The post-increment places the control in the current row before moving on to the
            // next one.
            Grid.SetRow(c, row++); grid.Children.Add(c);
        }
        Row("Drucker", printerBox);
        Row(null, settingsBtn);
        Row("Seiten", pagesBox);
        Row(null, rangeBox);
        Row(null, subsetBox);
        Row(null, pagesError);
        Row("Kopien", copies);
        Row("Ausrichtung", orientBox);
        Row(null, duplex);
        Row(null, duplexHint);

        var more = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), RowSpacing = 8, ColumnSpacing = 12 };
        // The rows are kept in the order they are added, so PrinterChanged can address them by
        // index: 0 is colour, 1 is pages per sheet, 2 is scaling.
        var moreRows = new List<Control[]>();
        void MoreRow(string label, params Control[] cs)
        {
            more.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var l = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            foreach (var c in cs) sp.Children.Add(c);
            // The row just added has the index Count - 1; both the label and the panel go there.
            Grid.SetRow(l, more.RowDefinitions.Count - 1); Grid.SetRow(sp, more.RowDefinitions.Count - 1); Grid.SetColumn(sp, 1);
            more.Children.Add(l); more.Children.Add(sp);
            moreRows.Add([l, sp]);
        }
        colorBox.MinWidth = perSheetBox.MinWidth = scaleBox.MinWidth = 160;
        MoreRow("Farbe", colorBox);
        MoreRow("Seiten pro Blatt", perSheetBox);
        MoreRow("Skalierung", scaleBox, percent);
        var expander = new Expander { Header = "Weitere Optionen", Content = more, HorizontalAlignment = HorizontalAlignment.Stretch };
        // The expander spans both columns, so its own inner grid can use the full width.
        Row(null, expander, wide: true);

        // Preview: one side of a sheet, with its paper line and the sheet navigation.
        var image = new Image { Stretch = Stretch.Uniform };
        var previewError = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White, Margin = new Thickness(16), IsVisible = false, VerticalAlignment = VerticalAlignment.Center };
        var paperLine = new TextBlock { Foreground = Brushes.White, Opacity = 0.85, HorizontalAlignment = HorizontalAlignment.Center };
        var sheetLine = new TextBlock { Foreground = Brushes.White, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0) };
        var sideLine = new TextBlock { Foreground = Brushes.White, Opacity = 0.85, HorizontalAlignment = HorizontalAlignment.Center };
        var back = new Button { Content = "◀", MinWidth = 44, HorizontalContentAlignment = HorizontalAlignment.Center };
        var next = new Button { Content = "▶", MinWidth = 44, HorizontalContentAlignment = HorizontalAlignment.Center };
        var nav = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Children = { back, sheetLine, next } };
        // The image and the error text share one cell; ShowSide makes exactly one of them visible.
        var previewArea = new Grid { Children = { image, previewError } };
        var previewPanel = new DockPanel { Background = new SolidColorBrush(Color.Parse("#4A4D55")) };
        var previewFoot = new StackPanel { Spacing = 4, Margin = new Thickness(10, 6, 10, 10), Children = { sideLine, nav, paperLine } };
        DockPanel.SetDock(previewFoot, Dock.Bottom);
        // The footer is docked to the bottom before the preview area is added, so the last child,
        // the preview area, fills the remaining space.
        previewPanel.Children.Add(previewFoot);
        previewArea.Margin = new Thickness(16);
        previewPanel.Children.Add(previewArea);

        // Set only by the Drucken button outside demo mode; it stays null on every other way the
        // window closes.
        PrintRequest? result = null;
        var print = new Button { Content = "Drucken", IsDefault = true, MinWidth = 100, HorizontalContentAlignment = HorizontalAlignment.Center };
        print.Classes.Add("accent");
        var cancel = new Button { Content = "Abbrechen", IsCancel = true, MinWidth = 100, HorizontalContentAlignment = HorizontalAlignment.Center };
        var system = new Button { Content = "Systemdialog …", IsVisible = backend.HasSystemDialog };
        var buttons = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { print, cancel } };
        DockPanel.SetDock(right, Dock.Right);
        buttons.Children.Add(right);
        // The system-dialog button is added after the right-docked panel and fills the remaining
        // space on the left.
        buttons.Children.Add(system);

        var left = new DockPanel { Width = 330, Margin = new Thickness(20) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        left.Children.Add(buttons);
        // The scroll viewer is added last, so it takes the height above the buttons, and the form
        // scrolls when the window is small.
        left.Children.Add(new ScrollViewer { Content = grid });
        var root = new DockPanel();
        DockPanel.SetDock(left, Dock.Left);
        root.Children.Add(left);
        root.Children.Add(previewPanel);
        win.Content = root;

        // Paper per printer and orientation; on Windows each query opens a device context.
        var papers = new Dictionary<(string, PrintOrientation), PaperInfo>();
        // Caches one PaperInfo per printer and orientation. The cache is emptied only when the
        // printer settings dialog reports a change.
        PaperInfo Paper()
        {
            var key = (Printer(), orient());
            // Item1 is the printer name and Item2 the orientation; a missing key is fetched from
            // the backend once and stored.
            if (!papers.TryGetValue(key, out var p)) papers[key] = p = backend.Paper(key.Item1, key.Item2);
            return p;
        }
        // Without pages-per-sheet support, this gives 1 whatever the box shows. With support,
        // index 2 gives 4, and index -1 is read as 0, which gives 1.
        int PerSheet() => perSheet ? new[] { 1, 2, 4 }[Math.Max(0, perSheetBox.SelectedIndex)] : 1;
        // A checked box counts only while it is enabled. PrinterChanged disables it for printers
        // without duplex, so a stale tick is ignored.
        bool Duplex() => duplex.IsEnabled && duplex.IsChecked == true;

        // Returns null when the range text does not parse or the filtered list is empty. Refresh
        // and the Drucken button both treat null as invalid input.
        List<int>? Pages()
        {
            List<int> list;
            switch (pagesBox.SelectedIndex)
            {
                case 1: list = [current]; break;
                case 2:
                    // Each parsed range is expanded inclusively from r.a to r.e: a range with a =
                    // 2 and e = 4 gives 2, 3 and 4. Parse errors become null, not an exception.
                    try { list = PdfOps.ParseRanges(rangeBox.Text ?? "", count).SelectMany(r => Enumerable.Range(r.a, r.e - r.a + 1)).ToList(); }
                    catch (FormatException) { return null; }
                    catch (OverflowException) { return null; }
                    break;
                default: list = Enumerable.Range(0, count).ToList(); break;
            }
            // Filtering can empty the list, for example even pages of a 1-page document, which the
            // next line reports as null.
            list = PrintOptions.SeitenFiltern(list, Math.Max(0, subsetBox.SelectedIndex));
            return list.Count > 0 ? list : null;
        }

        // A side is what one face of a sheet carries: one page, or 2/4 pages side by side.
        List<List<int>> sides = [];
        // The index of the side on show. In duplex, even values are fronts and odd values are
        // backs.
        int shown = 0;
        // With duplex the count is rounded up to an even number, so the last sheet has a back: 5
        // sides give 6 slots, which is 3 sheets.
        int SideCount() => Duplex() ? (sides.Count + 1) / 2 * 2 : sides.Count;

        void ShowSide()
        {
            int n = SideCount();
            // Clamped here because a change of pages, per-sheet count or duplex can shrink the
            // number of sides below shown.
            shown = Math.Clamp(shown, 0, Math.Max(0, n - 1));
            bool dup = Duplex();
            int sheets = dup ? n / 2 : n;
            int sheet = dup ? shown / 2 : shown;
            // Example: duplex with 6 slots and shown = 3 gives sheet 1, shown as "Blatt 2 von 3".
            // With no sides at all, the text still reads "Blatt 1 von 1".
            sheetLine.Text = $"Blatt {Math.Min(sheet + 1, Math.Max(1, sheets))} von {Math.Max(1, sheets)}";
            back.IsEnabled = shown > 0;
            next.IsEnabled = shown < n - 1;
            // Null either for the padded blank back in duplex or when there are no pages at all.
            var side = shown < sides.Count ? sides[shown] : null;
            // The front/back line appears only in duplex. It is hidden for an empty page list,
            // where shown is 0 and side is null.
            sideLine.IsVisible = dup && (side != null || shown % 2 == 1);
            if (sideLine.IsVisible)
                sideLine.Text = side == null ? "Rückseite (leer)"
                    : shown % 2 == 0 ? $"Vorderseite (Seite {side[0] + 1})" : $"Rückseite (Seite {side[0] + 1})";
            try
            {
                var paper = Paper();
                double mmMax = Math.Max(paper.WidthMm, paper.HeightMm);
                // Chooses a dpi so that the longer paper edge is about 520 px. For A4, 297 mm is
                // 11.69 in, so 520 / 11.69 gives 44 dpi. At that dpi the sheet is 514 × 364 px.
                // The floor of 10 dpi keeps huge paper visible.
                int dpi = Math.Max(10, (int)(PreviewPx / (mmMax / 25.4)));
                int Px(double mm) => Math.Max(1, (int)Math.Round(mm / 25.4 * dpi));
                int pw = Px(paper.WidthMm), ph = Px(paper.HeightMm);
                // Offsets are rounded but not raised to 1 like the sizes, because an offset of 0
                // is valid.
                int ox = (int)Math.Round(paper.OffsetXMm / 25.4 * dpi), oy = (int)Math.Round(paper.OffsetYMm / 25.4 * dpi);
                int aw = Px(paper.PrintableWidthMm), ah = Px(paper.PrintableHeightMm);
                bool auto = orient() == PrintOrientation.Auto;
                byte[] sheetPx;
                double fit = 1;
                if (side == null)
                {
                    // The buffer holds 4 bytes per pixel in BGRA order; filling every byte with
                    // 255 gives an opaque white sheet.
                    sheetPx = new byte[pw * ph * 4];
                    Array.Fill(sheetPx, (byte)255);
                }
                else if (side.Count == 1 && PerSheet() == 1)
                {
                    sheetPx = PrintLayout.RenderSheet(eng, side[0], pw, ph, ox, oy, aw, ah, dpi, auto);
                    var (w, h) = eng.PageSize(side[0]);
                    // fit is the scale at which the page fills the printable area; it is used only
                    // for the percentage in the paper line.
                    fit = PrintLayout.Fit(w, h, aw, ah, dpi, dpi, dpi, auto).Scale;
                }
                else
                {
                    // Several pages per side: each goes into its own cell of the printable area.
                    sheetPx = new byte[pw * ph * 4];
                    Array.Fill(sheetPx, (byte)255);
                    // The landscape flag pw > ph lets RasterZellen choose the column and row split
                    // for the count.
                    var (cols, rows) = PrintOptions.RasterZellen(PerSheet(), pw > ph);
                    // Integer division: an aw of 514 with 2 columns gives 257-px cells. The Max
                    // keeps each cell at least 1 px.
                    int cw = Math.Max(1, aw / cols), ch = Math.Max(1, ah / rows);
                    for (int k = 0; k < side.Count; k++)
                    {
                        // Each page is rendered as its own borderless sheet the size of its cell,
                        // always with automatic orientation.
                        var cell = PrintLayout.RenderSheet(eng, side[k], cw, ch, 0, 0, cw, ch, dpi, true);
                        // Cells fill row-major: with 2 columns, page k = 3 lands in column 1 of
                        // row 1.
                        int cx = ox + k % cols * cw, cy = oy + k / cols * ch;
                        for (int y = 0; y < ch; y++)
                        {
                            int ty = cy + y;
                            // Rows that fall outside the sheet are skipped; n2 cuts the row width
                            // at the right edge of the sheet.
                            if (ty < 0 || ty >= ph) continue;
                            int n2 = Math.Min(cw, pw - cx);
                            if (cx < 0 || n2 <= 0) continue;
                            // Copies one pixel row of the cell, cw × 4 bytes, into the sheet at
                            // (cx, ty).
                            Buffer.BlockCopy(cell, y * cw * 4, sheetPx, (ty * pw + cx) * 4, n2 * 4);
                        }
                        var (w, h) = eng.PageSize(side[k]);
                        // Keeps the smallest scale of the pages on this side, starting from 1.
                        fit = Math.Min(fit, PrintLayout.Fit(w, h, cw, ch, dpi, dpi, dpi, true).Scale);
                    }
                }
                image.Source = ToBitmap(sheetPx, pw, ph);
                image.IsVisible = true; previewError.IsVisible = false;
                // Without scale support, or with "An Seite anpassen", the line shows the fit
                // value. Otherwise it shows 100 % or the chosen percentage.
                int pct = !scale || scaleBox.SelectedIndex == 0 ? (int)Math.Round(fit * 100)
                    : scaleBox.SelectedIndex == 1 ? 100 : (int)(percent.Value ?? 100);
                string name = PrintLayout.PaperName(paper.WidthMm, paper.HeightMm);
                // Portrait or landscape is read from the paper dimensions the backend returned,
                // not from the orientation box.
                paperLine.Text = paper.WidthMm > paper.HeightMm ? $"{name} · Querformat · {pct} %" : $"{name} · Hochformat · {pct} %";
            }
            catch (Exception ex)
            {
                // Any failure, from the backend's paper query or from rendering, replaces the
                // image with the exception message instead of closing the dialog.
                image.IsVisible = false; previewError.IsVisible = true;
                previewError.Text = $"Vorschau nicht möglich: {ex.Message}";
            }
        }

        void Refresh()
        {
            // On invalid input, the error line shows, Drucken is disabled, and the preview falls
            // back to a single blank side.
            var pages = Pages();
            pagesError.IsVisible = pages == null;
            print.IsEnabled = pages != null;
            int per = PerSheet();
            // Chunk groups the pages by the per-sheet count: 5 pages at 2 per sheet give [p1, p2],
            // [p3, p4], [p5].
            sides = (pages ?? []).Chunk(per).Select(c => c.ToList()).ToList();
            ShowSide();
        }

        void PrinterChanged()
        {
            string p = Printer();
            // Duplex support is re-read for every printer, and the hint replaces the tick box's
            // usefulness when it is missing.
            bool canDuplex = backend.SupportsDuplex(p);
            duplex.IsEnabled = canDuplex;
            duplexHint.IsVisible = !canDuplex;
            gray = backend.SupportsGrayscale(p);
            perSheet = backend.SupportsPagesPerSheet(p);
            scale = backend.SupportsScale(p);
            // Relies on the order in which MoreRow added the rows.
            foreach (var c in moreRows[0]) c.IsVisible = gray;
            foreach (var c in moreRows[1]) c.IsVisible = perSheet;
            foreach (var c in moreRows[2]) c.IsVisible = scale;
            // The whole expander is hidden when the printer supports none of the extra options.
            expander.IsVisible = gray || perSheet || scale;
            Refresh();
        }

        printerBox.SelectionChanged += (_, _) => PrinterChanged();
        pagesBox.SelectionChanged += (_, _) =>
        {
            rangeBox.IsVisible = pagesBox.SelectedIndex == 2;
            if (rangeBox.IsVisible) rangeBox.Focus();
            // A changed page list starts the preview again at the first side.
            shown = 0; Refresh();
        };
        rangeBox.TextChanged += (_, _) => { shown = 0; Refresh(); };
        subsetBox.SelectionChanged += (_, _) => { shown = 0; Refresh(); };
        // Only a repaint: orientation does not change the page list, but Paper is keyed by it and
        // is fetched again.
        orientBox.SelectionChanged += (_, _) => ShowSide();
        // shown is not reset here; ShowSide clamps it if the number of slots shrinks.
        duplex.IsCheckedChanged += (_, _) => Refresh();
        perSheetBox.SelectionChanged += (_, _) => { shown = 0; Refresh(); };
        scaleBox.SelectionChanged += (_, _) => { percent.IsVisible = scaleBox.SelectedIndex == 2; ShowSide(); };
        percent.ValueChanged += (_, _) => ShowSide();
        // The buttons are disabled at either end, and ShowSide clamps shown in any case.
        back.Click += (_, _) => { shown--; ShowSide(); };
        next.Click += (_, _) => { shown++; ShowSide(); };
        settingsBtn.Click += (_, _) =>
        {
            // The handle is 0 when the window has no platform handle.
            nint h = win.TryGetPlatformHandle()?.Handle ?? 0;
            // The driver dialog may change paper and orientation, so the paper is read again.
            if (backend.ShowSettings(h, Printer())) { papers.Clear(); ShowSide(); }
        };
        system.Click += async (_, _) =>
        {
            // After the system dialog, the window closes without setting result, so Show returns
            // null. A failure keeps the dialog open and shows the message.
            try { await backend.ShowSystemDialog(pdf, docName); win.Close(); }
            catch (Exception ex) { await Dialogs.Message(win, "Drucken", ex.Message); }
        };
        cancel.Click += (_, _) => win.Close();
        print.Click += (_, _) =>
        {
            var pages = Pages();
            // Guards against a click made before Refresh has disabled the button.
            if (pages == null) { pagesError.IsVisible = true; return; }
            // The colour index is cast to PrintColor in the item order Automatisch, Farbe,
            // Graustufen.
            var color = gray ? (PrintColor)Math.Max(0, colorBox.SelectedIndex) : PrintColor.Auto;
            var sc = scale ? (PrintScale)Math.Max(0, scaleBox.SelectedIndex) : PrintScale.Fit;
            // The screenshot mode shows the dialog only; it never hands a job on.
            if (!demo)
                result = new PrintRequest(Printer(), pages, (int)(copies.Value ?? 1), Duplex(), orient(),
                    color, PerSheet(), sc, (int)(percent.Value ?? 100));
            // The window closes in every case; in demo mode result stays null.
            win.Close();
        };

        // Runs before the window is shown, so the visibility of the option rows, the duplex state
        // and the first preview already match the selected printer.
        PrinterChanged();
        // Returns when the window closes; result holds whatever the button handlers set.
        await win.ShowDialog(owner);
        return result;
    }

    /// <summary>
    /// Wraps a BGRA buffer of w × h pixels as a premultiplied 96-dpi bitmap with a stride of w × 4
    /// bytes.
    /// </summary>
    static Bitmap ToBitmap(byte[] bgra, int w, int h)
    {
        // The constructor copies the pixels, so the pin only lasts for the call.
        var gc = GCHandle.Alloc(bgra, GCHandleType.Pinned);
        try { return new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Premul, gc.AddrOfPinnedObject(), new PixelSize(w, h), new Vector(96, 96), w * 4); }
        finally { gc.Free(); }
    }
}
