/*
 * Shows a modal dialog for reviewing automatically detected form fields over a rendered PDF page,
 * and returns the fields the user keeps. Show renders one page at a time into a bitmap and stacks
 * a Canvas overlay of the same pixel size on top of it. A side panel lists the same page's fields.
 * DrawOverlay, DrawList and Revalidate share the field list, the current page and the selection,
 * and are re-run together after most edits so that both views and the counts stay in step. Edits
 * are written straight into the passed DetectedField objects, and the result is only filtered when
 * OK is clicked.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Norsavio.Core;
using Rect = Norsavio.Core.Rect;

namespace Norsavio;

// Review dialog for automatically detected form fields: the user sees the rendered page with
// boxes over the candidates, can toggle them, fix names/kinds and drag a field into place.
public static class FormDetectWindow
{
    /// <summary>
    /// Display names for the kind combo box; KindOf and NameOf map between these strings and
    /// FieldKind.
    /// </summary>
    static readonly string[] Kinds = ["Textfeld", "Kontrollkästchen", "Unterschriftsfeld"];
    /// <summary>
    /// Any unmatched string, including the empty string used when the combo box has no selection,
    /// becomes FieldKind.Text.
    /// </summary>
    static FieldKind KindOf(string s) => s switch
    {
        "Kontrollkästchen" => FieldKind.Check,
        "Unterschriftsfeld" => FieldKind.Signature,
        _ => FieldKind.Text
    };
    static string NameOf(FieldKind k) => k switch
    {
        FieldKind.Check => "Kontrollkästchen",
        FieldKind.Signature => "Unterschriftsfeld",
        _ => "Textfeld"
    };
    static Bitmap ToBitmap(byte[] bgra, int w, int h)
    {
        // The array is pinned so it cannot move while the Bitmap reads from its address, and the
        // handle is released in finally even if construction throws.
        var gc = GCHandle.Alloc(bgra, GCHandleType.Pinned);
        // The stride is w * 4 because each BGRA pixel takes four bytes.
        try { return new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Premul, gc.AddrOfPinnedObject(), new PixelSize(w, h), new Vector(96, 96), w * 4); }
        finally { gc.Free(); }
    }

    // selectIndex/removeIndex: used by the screenshot test mode only – the given field is shown selected
    // or switched off, so that the dialog can also be rendered without touching the UI.
    public static async Task<List<DetectedField>?> Show(Window owner, byte[] pdf, List<DetectedField> fields,
        int startPage = 0, bool screenshot = false, int selectIndex = -1, int removeIndex = -1)
    {
        // The engine is disposed only when Show returns, after the dialog has closed, so page
        // switches can still render while it is open.
        using var eng = new PdfEngine(pdf);
        // Only pages that have at least one field are offered; with no fields at all, no window is
        // shown and null is returned.
        var pages = fields.Select(f => f.Page).Distinct().OrderBy(p => p).ToList();
        if (pages.Count == 0) return null;
        // Falls back to the first page with fields when startPage has none.
        int page = pages.Contains(startPage) ? startPage : pages[0];
        // Pixels per PDF point: a 600 pt wide page renders 780 px wide.
        const double scale = 1.3;

        var win = new Window
        {
            Title = $"Formular automatisch erkennen – {fields.Count} Felder gefunden",
            Width = 1180, Height = 820,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false
        };
        var canvas = new Canvas();
        var img = new Image();
        // Image and overlay are stacked on top of each other (Grid) with exactly the page size.
        var stack = new Grid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(12) };
        stack.Children.Add(img);
        stack.Children.Add(canvas);
        var scroll = new ScrollViewer { Content = stack, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Background = new SolidColorBrush(Color.FromRgb(232, 232, 232)) };

        // Out-of-range test indices are ignored.
        DetectedField? sel = selectIndex >= 0 && selectIndex < fields.Count ? fields[selectIndex] : null;
        if (removeIndex >= 0 && removeIndex < fields.Count) fields[removeIndex].Keep = false;
        // ShowPage sets these; Scaled needs ph to flip the bottom-based page Y axis.
        double pw = 0, ph = 0; // size of the current page in points
        var list = new StackPanel { Spacing = 4 };
        var info = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.75, Margin = new Thickness(0, 0, 0, 8) };
        // SelectedIndex is set before the SelectionChanged handler is attached further down, so it
        // does not trigger a render here.
        var pageSel = new ComboBox
        {
            ItemsSource = pages.Select(p => $"Seite {p + 1}").ToList(),
            SelectedIndex = pages.IndexOf(page),
            IsVisible = pages.Count > 1,
            Margin = new Thickness(0, 0, 0, 8),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var ok = new Button { Content = "Felder übernehmen", IsDefault = true };
        ok.Classes.Add("accent");
        var cancel = new Button { Content = "Abbrechen", IsCancel = true };

        // With ph = 800 and a box L = 100, R = 300, T = 700, B = 680, the result is x = 130, y =
        // (800 − 700) × 1.3 = 130, width 260 and height 26 px.
        Avalonia.Rect Scaled(Rect r) => new Avalonia.Rect(r.L * scale, (ph - r.T) * scale, (r.R - r.L) * scale, (r.T - r.B) * scale);

        // Overlay of the current page: one box per field; red X = will not be created.
        void DrawOverlay()
        {
            // Boxes and their handlers are rebuilt from scratch on each call.
            canvas.Children.Clear();
            foreach (var f in fields.Where(f => f.Page == page))
            {
                var r = Scaled(f.Box);
                var color = f.Kind == FieldKind.Check ? Color.FromRgb(16, 138, 62)
                    : f.Kind == FieldKind.Signature ? Color.FromRgb(138, 43, 226) : Color.FromRgb(0, 120, 215);
                // A rejected field is drawn red whatever its kind.
                if (!f.Keep) color = Color.FromRgb(208, 48, 48);
                var box = new Border
                {
                    Width = Math.Max(4, r.Width), Height = Math.Max(4, r.Height),
                    BorderThickness = new Thickness(ReferenceEquals(f, sel) ? 2.5 : 1.5),
                    BorderBrush = new SolidColorBrush(color),
                    Background = new SolidColorBrush(Color.FromArgb(f.Keep ? (byte)55 : (byte)25, color.R, color.G, color.B)),
                    Cursor = new Cursor(StandardCursorType.SizeAll)
                };
                Canvas.SetLeft(box, r.X); Canvas.SetTop(box, r.Y);
                canvas.Children.Add(box);
                if (!f.Keep) // red X across the rejected candidate
                    canvas.Children.Add(new Line { StartPoint = new Point(r.X, r.Bottom), EndPoint = new Point(r.Right, r.Y),
                        Stroke = new SolidColorBrush(color), StrokeThickness = 1.5 });
                // Labels are only drawn on boxes wider than 50 px that are not checkboxes, and
                // they ignore hit testing so a press on a label still reaches the box.
                if (f.Kind != FieldKind.Check && r.Width > 50)
                {
                    var nm = new TextBlock
                    {
                        Text = f.Name, FontSize = 10, Foreground = new SolidColorBrush(color), IsHitTestVisible = false,
                        Background = new SolidColorBrush(Color.FromArgb(210, 255, 255, 255)), Padding = new Thickness(2, 0)
                    };
                    Canvas.SetLeft(nm, r.X + 2); Canvas.SetTop(nm, r.Y + 1);
                    canvas.Children.Add(nm);
                }
                // drag: move the box; turn it into a resize handle when grabbed at the bottom-right corner
                Point? start = null; Rect orig = default; var resize = false; var moved = false;
                box.PointerPressed += (_, e) =>
                {
                    start = e.GetPosition(canvas); orig = f.Box;
                    var p = e.GetPosition(box);
                    // Resizing only starts inside the box's 8 × 8 px bottom-right corner.
                    resize = p.X > box.Width - 8 && p.Y > box.Height - 8;
                    moved = false;
                    // Capturing the pointer keeps move and release events coming even when the
                    // pointer leaves the box.
                    e.Pointer.Capture(box); e.Handled = true;
                };
                box.PointerMoved += (_, e) =>
                {
                    if (start is not { } s) return;
                    var p = e.GetPosition(canvas);
                    var dx = (p.X - s.X) / scale;
                    var dy = (p.Y - s.Y) / scale; // screen Y down = page Y down here, since Box.T/B are bottom-based
                    // Until a combined 1.5 pt of travel, the gesture still counts as a click.
                    if (Math.Abs(dx) + Math.Abs(dy) < 1.5 && !moved) return;
                    moved = true;
                    // Rect takes (L, B, R, T). A resize keeps L and T fixed and keeps the box at
                    // least 4 pt wide and high. For example, dx = dy = 10 on L 100, R 300, T 700,
                    // B 680 gives R = 310 and B = 670.
                    f.Box = resize
                        ? new Rect(orig.L, Math.Min(orig.T - 4, orig.B - dy), Math.Max(orig.L + 4, orig.R + dx), orig.T)
                        : new Rect(orig.L + dx, orig.B - dy, orig.R + dx, orig.T - dy);
                    // While dragging, only this box is repositioned; the full redraw waits for
                    // release.
                    var r2 = Scaled(f.Box);
                    Canvas.SetLeft(box, r2.X); Canvas.SetTop(box, r2.Y);
                    box.Width = Math.Max(4, r2.Width); box.Height = Math.Max(4, r2.Height);
                };
                box.PointerReleased += (_, e) =>
                {
                    e.Pointer.Capture(null);
                    if (start is null) return;
                    start = null;
                    // A first click selects the field, and a click on the already selected field
                    // toggles Keep.
                    if (!moved) { if (ReferenceEquals(sel, f)) f.Keep = !f.Keep; sel = f; }
                    // Redrawing the list updates its checkbox and row highlight, and Revalidate
                    // updates the counts.
                    DrawOverlay(); DrawList(); Revalidate();
                };
            }
        }

        void DrawList()
        {
            list.Children.Clear();
            foreach (var f in fields.Where(f => f.Page == page))
            {
                var cb = new CheckBox { IsChecked = f.Keep, VerticalAlignment = VerticalAlignment.Center, MinWidth = 0 };
                var tb = new TextBox { Text = f.Name, MinWidth = 150, FontSize = 12, Padding = new Thickness(4, 2) };
                var kind = new ComboBox { ItemsSource = Kinds, SelectedItem = NameOf(f.Kind), FontSize = 12, Width = 150 };
                // Changing the checkbox redraws the overlay and counts but not the list, which
                // already shows the new state.
                cb.IsCheckedChanged += (_, _) => { f.Keep = cb.IsChecked == true; DrawOverlay(); Revalidate(); };
                // The name is stored without a redraw; the overlay label picks it up on the next
                // redraw, for example when focus leaves the box.
                tb.TextChanged += (_, _) => f.Name = tb.Text ?? "";
                tb.GotFocus += (_, _) => { sel = f; DrawOverlay(); };
                tb.LostFocus += (_, _) => DrawOverlay(); // LostFocus also fires when switching between two rows – so the selection stays
                kind.SelectionChanged += (_, _) => { f.Kind = KindOf(kind.SelectedItem as string ?? ""); DrawOverlay(); };
                var row = new DockPanel
                {
                    Background = ReferenceEquals(f, sel) ? new SolidColorBrush(Color.FromArgb(40, 0, 120, 215)) : Brushes.Transparent
                };
                DockPanel.SetDock(cb, Dock.Left); DockPanel.SetDock(kind, Dock.Right);
                row.Children.Add(cb); row.Children.Add(kind); row.Children.Add(tb);
                list.Children.Add(row);
            }
        }

        void Revalidate()
        {
            // Counts kept fields on all pages, not just the current one, and OK is disabled at
            // zero.
            var keep = fields.Count(f => f.Keep);
            ok.Content = $"{keep} Felder übernehmen";
            ok.IsEnabled = keep > 0;
            info.Text = $"{fields.Count} Vorschläge, {keep} ausgewählt. Auf ein Feld klicken = auswählen, nochmal klicken = an/aus. " +
                        "Ziehen verschiebt, das Eck unten rechts ändert die Größe. Rot durchgestrichen = wird nicht angelegt.";
        }

        void ShowPage()
        {
            var (w, h) = eng.PageSize(page);
            pw = w; ph = h;
            // Pixel size is truncated from the scaled point size and is used both for rendering
            // and for sizing the image and canvas.
            int rw = (int)(w * scale), rh = (int)(h * scale);
            img.Source = ToBitmap(eng.Render(page, rw, rh), rw, rh);
            img.Width = rw; img.Height = rh; canvas.Width = rw; canvas.Height = rh;
            // Rebuilds both views for the newly chosen page and refreshes the counts.
            DrawOverlay(); DrawList(); Revalidate();
        }
        pageSel.SelectionChanged += (_, _) => { if (pageSel.SelectedIndex >= 0) { page = pages[pageSel.SelectedIndex]; ShowPage(); } };

        var all = new Button { Content = "Alle", Padding = new Thickness(8, 2) };
        var none = new Button { Content = "Keine", Padding = new Thickness(8, 2) };
        // Alle and Keine only change fields on the current page.
        all.Click += (_, _) => { foreach (var f in fields.Where(f => f.Page == page)) f.Keep = true; DrawOverlay(); DrawList(); Revalidate(); };
        none.Click += (_, _) => { foreach (var f in fields.Where(f => f.Page == page)) f.Keep = false; DrawOverlay(); DrawList(); Revalidate(); };

        List<DetectedField>? result = null;
        // Kept fields whose name is blank after trimming are dropped, so the result can be an
        // empty list.
        ok.Click += (_, _) => { result = fields.Where(f => f.Keep && f.Name.Trim().Length > 0).ToList(); win.Close(); };
        cancel.Click += (_, _) => win.Close();

        var side = new DockPanel { Margin = new Thickness(12), Width = 400 };
        var head = new TextBlock { Text = "Erkannte Felder", FontSize = 16, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 6) };
        var selBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 0, 0, 6) };
        selBar.Children.Add(new TextBlock { Text = "Auswahl:", VerticalAlignment = VerticalAlignment.Center, FontSize = 12 });
        selBar.Children.Add(all); selBar.Children.Add(none);
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0)
        };
        actions.Children.Add(ok); actions.Children.Add(cancel);
        // Top-docked in this order: heading, info text, page selector, select buttons.
        foreach (var c in new Control[] { head, info, pageSel, selBar })
        { DockPanel.SetDock(c, Dock.Top); side.Children.Add(c); }
        DockPanel.SetDock(actions, Dock.Bottom);
        side.Children.Add(actions);
        // The list is added last, so it fills the space between the top controls and the action
        // buttons.
        side.Children.Add(new ScrollViewer { Content = list });

        DockPanel.SetDock(side, Dock.Right);
        // The side panel docks right, and the page view, added last, fills the rest.
        win.Content = new DockPanel { Children = { side, scroll } };
        ShowPage();

        // Screenshot mode opens the dialog without awaiting it, waits 1.5 s for rendering and
        // returns null.
        if (screenshot) { _ = win.ShowDialog(owner); await Task.Delay(1500); return null; }
        await win.ShowDialog(owner);
        // Stays null when the dialog is cancelled or closed without OK.
        return result;
    }
}
