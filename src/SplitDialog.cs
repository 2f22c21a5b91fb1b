/*
 * Builds and runs a modal window in which the user splits a document of count pages into
 * consecutive parts and names each part. The shared state is the set of cut positions and a name
 * table keyed by part index. A cut c marks a boundary after zero-based page c. Scissors clicks,
 * the two bulk buttons and the range parser each change the cuts and then call Redraw, which
 * rebuilds the page grid and the name panel. Typing a name only relabels the existing chips
 * through LiveNames. Show returns the parts when the confirm button closes the window, and null
 * when the window is closed any other way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Norsavio.Core;

namespace Norsavio;

/// <summary>Schnitte zwischen den Seiten setzen, Namen je Teil; liefert die Teile.</summary>
public static class SplitDialog
{
    /// <summary>
    /// From and To are zero-based, inclusive page indices. Name is null when the field was blank or
    /// whitespace, and otherwise holds the trimmed text.
    /// </summary>
    public record Part(int From, int To, string? Name);

    /// <summary>
    /// Parts take these colours by part index modulo the array length, so a ninth part reuses the
    /// first colour.
    /// </summary>
    static readonly Color[] Pal = {
        Color.Parse("#2F80ED"), Color.Parse("#27AE60"), Color.Parse("#F2994A"),
        Color.Parse("#9B51E0"), Color.Parse("#EB5757"), Color.Parse("#00A3A3"),
        Color.Parse("#C7A100"), Color.Parse("#E05297")
    };

    /// <summary>
    /// thumb is called once per page before the window opens, and big, when given, feeds the large
    /// preview. The preset collections are copied into new ones, so toggling cuts or typing names
    /// leaves the caller's collections untouched.
    /// </summary>
    public static async Task<List<Part>?> Show(Window owner, int count, Func<int, Bitmap> thumb, string baseName,
        IEnumerable<int>? presetCuts = null, Dictionary<int, string>? presetNames = null,
        Func<int, Bitmap>? big = null)
    {
        // SortedSet keeps the cuts ascending and unique, which Segments and SegIndexOf rely on,
        // and duplicate preset cuts collapse into one.
        var cuts = new SortedSet<int>(presetCuts ?? Array.Empty<int>());
        // Names are keyed by part index, not by page. After a cut is added or removed, a name
        // stays with its index even though that part may now cover different pages.
        var names = new Dictionary<int, string>(presetNames ?? new Dictionary<int, string>());

        var w = new Window
        {
            Title = "Dokument trennen", Width = 1060, Height = 720,
            MinWidth = 720, MinHeight = 480,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false
        };

        var wrap = new WrapPanel { Margin = new Thickness(12), ItemWidth = 152, ItemHeight = 206 };
        var namesPanel = new StackPanel { Spacing = 10 };
        var okBtn = new Button { Classes = { "accent" }, IsDefault = true, MinWidth = 170, HorizontalContentAlignment = HorizontalAlignment.Center };

        // Every thumbnail is rendered once, here. Redraw reuses this array on each rebuild instead
        // of calling thumb again.
        var thumbs = Enumerable.Range(0, count).Select(thumb).ToArray();
        Bitmap Big(int i)         // hohe Auflösung, fällt ohne sie auf die Vorschau zurück
        {
            // If big is missing, returns null or throws, the already rendered thumbnail is shown
            // instead.
            try { return big?.Invoke(i) ?? thumbs[i]; } catch { return thumbs[i]; }
        }
        Task OpenPreview(int start)
            => PagePreview.Show(w, count, start, Big);
        var adv = new TextBox { Watermark = $"z. B. 1-3, 4, 5-{count}", Width = 260 };
        var hint = new TextBlock { Text = "Zwischen zwei Seiten auf die Schere klicken, um einen Schnitt zu setzen oder zu entfernen. Auf eine Seite klicken, um sie groß anzuzeigen.", Opacity = 0.75, Margin = new Thickness(14, 12, 14, 0), TextWrapping = Avalonia.Media.TextWrapping.Wrap };

        // Walks the sorted cuts, closing a segment at each cut and starting the next one at c + 1.
        // Cuts at or past the last page are skipped, because they would leave an empty tail.
        // Example: count 6 and cuts {1, 3} give (0,1), (2,3), (4,5). With no cuts the result is
        // the single segment (0, count - 1).
        List<(int from, int to)> Segments()
        {
            var r = new List<(int, int)>();
            int start = 0;
            foreach (int c in cuts.Where(c => c < count - 1))
            { r.Add((start, c)); start = c + 1; }
            r.Add((start, count - 1));
            return r;
        }

        // Counts the cuts that lie before the page. With cuts {1, 3}, page 2 is past only cut 1,
        // so it belongs to part 1. A cut at or past the last page can never be less than a valid
        // page, so this agrees with Segments.
        int SegIndexOf(int page)
        {
            int idx = 0;
            foreach (int c in cuts) if (page > c) idx++;
            return idx;
        }

        // Discards and rebuilds every control along with its handlers. Page i always becomes wrap
        // child i, and LiveNames depends on that ordering.
        void Redraw()
        {
            wrap.Children.Clear();
            namesPanel.Children.Clear();

            var segs = Segments();

            for (int i = 0; i < count; i++)
            {
                int segIdx = SegIndexOf(i);
                var col = Pal[segIdx % Pal.Length];

                var cell = new StackPanel { Spacing = 4, Width = 118, Margin = new Thickness(0, 4, 0, 4) };
                // Every page cell gets a chip, but only the first page of each part shows it
                // (opacity 1). The hidden chips still take up space, so all cells keep the same
                // height.
                var chip = new Border { Background = new SolidColorBrush(col), CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 1), HorizontalAlignment = HorizontalAlignment.Left,
                    Child = new TextBlock { Text = names.TryGetValue(segIdx, out var t) && t.Length > 0 ? t : $"Dokument {segIdx + 1}", Foreground = Brushes.White, FontSize = 11, FontWeight = FontWeight.SemiBold, MaxWidth = 106, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis },
                    Opacity = segs[segIdx].from == i ? 1 : 0 };
                cell.Children.Add(chip);

                var frame = new Border
                {
                    BorderBrush = new SolidColorBrush(col), BorderThickness = new Thickness(3),
                    CornerRadius = new CornerRadius(4), Padding = new Thickness(4),
                    Background = new SolidColorBrush(Color.FromArgb(40, col.R, col.G, col.B)),
                    Height = 150,
                    Child = thumbs[i] is { } th
                        ? new global::Avalonia.Controls.Image { Source = th, Stretch = Avalonia.Media.Stretch.Uniform }
                        : new Panel { Background = Brushes.White },
                    Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand)
                };
                // The for variable is shared by all iterations, so the closure captures this
                // per-iteration copy instead.
                int seite = i;
                ToolTip.SetTip(frame, $"Seite {seite + 1} groß anzeigen");
                // Marking the press handled keeps it from bubbling to the enclosing panels.
                frame.PointerPressed += async (_, e) => { e.Handled = true; await OpenPreview(seite); };
                cell.Children.Add(frame);
                cell.Children.Add(new TextBlock { Text = $"{i + 1}", HorizontalAlignment = HorizontalAlignment.Center, FontSize = 12, Opacity = 0.8 });

                // Spalte: Seite links, Schnitt-Spalte rechts daneben
                var col1 = new DockPanel { LastChildFill = false };
                Control gap;
                // Only pages that have a following page get a clickable cut column. The last page
                // gets an empty spacer of the same width, so the columns stay aligned.
                if (i < count - 1)
                {
                    gap = CutColumn(i);
                }
                else
                {
                    gap = new Panel { Width = 34 };
                }
                DockPanel.SetDock(cell, Dock.Left);
                DockPanel.SetDock(gap, Dock.Left);
                col1.Children.Add(cell);
                col1.Children.Add(gap);
                wrap.Children.Add(col1);
            }

            // Namensfelder im Panel rechts
            for (int s = 0; s < segs.Count; s++)
            {
                var (a, b) = segs[s];
                int k = s;
                var col = Pal[s % Pal.Length];

                var tb = new TextBox { Watermark = $"{baseName} – Teil {s + 1}", Text = names.TryGetValue(k, out var v) ? v : "" };
                // Stores the name on each keystroke and updates only the chips. A full Redraw here
                // would replace the very text box being edited.
                tb.TextChanged += (_, _) => { names[k] = tb.Text ?? ""; LiveNames(); };

                namesPanel.Children.Add(new StackPanel { Spacing = 4, Children = {
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = {
                        new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(3), Background = new SolidColorBrush(col), VerticalAlignment = VerticalAlignment.Center },
                        new TextBlock { Text = $"Dokument {s + 1}", FontWeight = FontWeight.SemiBold },
                        new TextBlock { Text = a == b ? $"Seite {a + 1}" : $"Seiten {a + 1}–{b + 1}", Opacity = 0.65 }
                    }},
                    tb
                }});
            }
            // Anzahl der Teildokumente = Anzahl der Segmente; ohne Schnitt gibt es
            // keine Aufteilung, also ist die Bestätigung gesperrt.
            int parts = segs.Count;
            okBtn.Content = parts == 1 ? "Kein Schnitt gesetzt" : $"In {parts} Dokumente teilen";
            okBtn.IsEnabled = parts > 1;
        }

        // Live-Update oben: nur die Dokument-Namen ändern, Boxen stehen bleiben
        void LiveNames()
        {
            var segs = Segments();
            for (int s = 0; s < segs.Count; s++)
            {
                // Reaches the chip through the fixed layout: wrap child at the part's first page,
                // then the DockPanel, the cell StackPanel, the chip Border and its TextBlock. If
                // any level has a different type, that part is silently skipped.
                if (wrap.Children[segs[s].from] is DockPanel dock
                    && dock.Children[0] is StackPanel stack
                    && stack.Children[0] is Border border
                    && border.Child is TextBlock label)
                    label.Text = names.TryGetValue(s, out var t) && t.Length > 0 ? t : $"Dokument {s + 1}";
            }
        }

        // on is fixed when the column is built. A click toggles the cut and calls Redraw, which
        // builds a new column for the new state rather than restyling this one.
        Control CutColumn(int after)
        {
            bool on = cuts.Contains(after);
            var icon = MainWindow.LIcon("scissors", 18, 1.8);
            var line = new Line { StartPoint = new Point(0, 0), EndPoint = new Point(0, 162), StrokeThickness = on ? 3 : 1.5,
                Stroke = on ? new SolidColorBrush(Color.Parse("#EB5757")) : new SolidColorBrush(Color.FromArgb(150, 90, 92, 100)),
                StrokeDashArray = on ? null : new AvaloniaList<double> { 3, 3 },
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 20, 0, 0) };
            Border? btn = null;
            btn = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(15), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 86, 0, 0),
                Background = on ? new SolidColorBrush(Color.Parse("#EB5757")) : new SolidColorBrush(Color.Parse("#F4F4F6")),
                BorderBrush = new SolidColorBrush(Color.FromArgb(90, 0, 0, 0)), BorderThickness = new Thickness(on ? 0 : 1),
                Child = icon, Opacity = 1.0 };
            if (on) icon.SetValue(Avalonia.Controls.Documents.TextElement.ForegroundProperty, Brushes.White);

            var col = new Panel { Width = 34, Height = 200, VerticalAlignment = VerticalAlignment.Top, Background = Brushes.Transparent, Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand) };
            col.Children.Add(line); col.Children.Add(btn);
            ToolTip.SetTip(col, on ? "Schnitt entfernen" : $"Nach Seite {after + 1} schneiden");
            col.PointerEntered += (_, _) => { if (!on) btn.Background = new SolidColorBrush(Color.FromArgb(255, 222, 224, 230)); };
            col.PointerExited += (_, _) => { if (!on) btn.Background = new SolidColorBrush(Color.Parse("#F4F4F6")); };
            col.PointerPressed += (_, e) =>
            {
                // Remove returns false when the cut was absent, so the cut is added; this makes
                // each click a toggle.
                if (!cuts.Remove(after)) cuts.Add(after);
                Redraw();
                e.Handled = true;
            };
            return col;
        }

        var btnAll = new Button { Content = "Jede Seite einzeln" };
        // Sets a cut after every page except the last, which yields count single-page parts.
        btnAll.Click += (_, _) => { cuts.Clear(); for (int i = 0; i < count - 1; i++) cuts.Add(i); Redraw(); };
        var btnClear = new Button { Content = "Alle Schnitte entfernen" };
        btnClear.Click += (_, _) => { cuts.Clear(); Redraw(); };
        var btnParse = new Button { Content = "Übernehmen" };
        btnParse.Click += (_, _) =>
        {
            try
            {
                // Only the end of each parsed range becomes a cut, taken in order of range start,
                // and an end on the last page is dropped. If ParseRanges throws, the existing cuts
                // remain unchanged and the message appears in the hint line.
                var segs = PdfOps.ParseRanges(adv.Text ?? "", count);
                cuts.Clear();
                foreach (var (_, to) in segs.OrderBy(x => x.Item1))
                    if (to < count - 1) cuts.Add(to);
                Redraw();
            }
            catch (Exception ex) { hint.Text = "Bereiche ungültig: " + ex.Message; }
        };

        var btnCancel = new Button { Content = "Abbrechen", IsCancel = true, MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        btnCancel.Click += (_, _) => w.Close();
        // Stays null unless the confirm handler runs, so cancelling or closing the window returns
        // null.
        List<Part>? result = null;
        okBtn.Click += (_, _) =>
        {
            // Builds one Part per current segment and pairs it with its name by segment index.
            result = Segments().Select((g, i) => new Part(g.from, g.to,
                names.TryGetValue(i, out var n) && !string.IsNullOrWhiteSpace(n) ? n.Trim() : null)).ToList();
            w.Close();
        };

        // Seitenleiste rechts (fest, nicht scrollpflichtig)
        var sideHeader = new TextBlock { Text = "Namen der Teildokumente", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 4) };
        DockPanel.SetDock(sideHeader, Dock.Top);
        var hintSide = new TextBlock { Text = "Name = Dateiname. Leer = automatisch.", Opacity = 0.65, FontSize = 12, Margin = new Thickness(0, 0, 0, 10), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        DockPanel.SetDock(hintSide, Dock.Top);

        var scroll = new ScrollViewer { Content = namesPanel };
        var side = new Border { Width = 280, Padding = new Thickness(14), BorderThickness = new Thickness(1, 0, 0, 0),
            BorderBrush = new SolidColorBrush(Color.FromArgb(40, 128, 128, 128)),
            Child = new DockPanel { Children = { sideHeader, hintSide, scroll } } };
        DockPanel.SetDock(side, Dock.Right);

        // Unten: Annehmen / Abbrechen als ganz normale Buttons
        var footer = new DockPanel { Margin = new Thickness(14, 10), LastChildFill = false };
        DockPanel.SetDock(footer, Dock.Bottom);
        var leftButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { btnAll, btnClear } };
        var okPair = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { btnCancel, okBtn } };
        DockPanel.SetDock(leftButtons, Dock.Left);
        DockPanel.SetDock(okPair, Dock.Right);
        footer.Children.Add(leftButtons);
        footer.Children.Add(okPair);

        var rightCol = new StackPanel { Children = {
            new Border { Margin = new Thickness(14, 6, 14, 0), Child = new Expander { Header = "Erweitert: Seitenbereiche eingeben",
                Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { adv, btnParse } } } }, footer } };
        DockPanel.SetDock(rightCol, Dock.Bottom);

        DockPanel.SetDock(hint, Dock.Top); // übergeordnet, ganz oben über allem
        // DockPanel docks children in order and gives the last one the remaining space: the hint
        // goes on top, the buttons at the bottom, the name panel on the right, and the scrollable
        // page grid fills the rest.
        w.Content = new DockPanel { Children = { hint, rightCol, side, new ScrollViewer { Content = wrap } } };

        // The grid, the name fields and the confirm button's text and enabled state exist only
        // after this first Redraw.
        Redraw();

        // Test-Hilfe: NORSAVIO_SPLIT_PREVIEW=n öffnet die große Vorschau von Seite n
        var autoPrev = Environment.GetEnvironmentVariable("NORSAVIO_SPLIT_PREVIEW");
        // The variable holds a 1-based page number, which is converted to zero-based. The preview
        // opens 900 ms after this point, and any exception from it is swallowed.
        if (!string.IsNullOrEmpty(autoPrev) && int.TryParse(autoPrev, out int autoPage))
            DispatcherTimer.RunOnce(async () => { try { await OpenPreview(autoPage - 1); } catch { } },
                TimeSpan.FromMilliseconds(900));

        // Blocks until the window closes; by then the confirm handler has set result, or it is
        // still null.
        await w.ShowDialog(owner);
        return result;
    }
}
