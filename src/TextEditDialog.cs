using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Norsavio.Core;

namespace Norsavio;

/// <summary>Text-Block bearbeiten: Inhalt, Schrift, Größe, Farbe, Absatz-Ausrichtung (FEAT-17).</summary>
public static class TextEditDialog
{
    // Farbe: eine der 6 Graustufen/Farben oder eigener Hex (FEAT-17)
    private static readonly (string Name, uint Argb)[] Colors =
    [
        ("Schwarz", 0xFF000000), ("Dunkelgrau", 0xFF444444), ("Blau", 0xFF1F4E9A),
        ("Rot", 0xFFC00000), ("Grün", 0xFF2E7D32), ("Orange", 0xFFE67E22),
    ];

    /// <summary>
    /// The order of these entries must match the TextAlign enum, because the apply handler casts
    /// the selected index straight to TextAlign.
    /// </summary>
    private static readonly string[] Aligns = ["Links", "Zentriert", "Rechts", "Blocksatz"];

    /// <summary>Öffnet den Dialog; liefert den neuen Text samt <see cref="TextStyle" />,
    /// null bei Abbruch.</summary>
    public static async System.Threading.Tasks.Task<(string Text, TextStyle Style, double Width)?> Show(Window owner,
        PdfTextBlock b)
    {
        var win = Ui.Win("Text bearbeiten", 560);

        // mehrzeiliges Textfeld für den Absatz
        var tb = new TextBox { Text = b.Text, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 120, MaxHeight = 260 };
        // If the block's font is not one of the editable families, the first family is preselected
        // instead.
        var font = new ComboBox { ItemsSource = PdfEngine.EditFamilies, SelectedItem = PdfEngine.EditFamilies.Contains(b.Font) ? b.Font : PdfEngine.EditFamilies[0], HorizontalAlignment = HorizontalAlignment.Stretch };
        var size = new NumericUpDown
        {
            Value = (decimal)b.Size, Minimum = 4, Maximum = 144, Increment = 0.5m, Width = 130, FormatString = "0.#",
        };
        var bold = new CheckBox { Content = "Fett", IsChecked = b.Bold };
        var ital = new CheckBox { Content = "Kursiv", IsChecked = b.Italic };

        var colorItems = Colors.Select(c => c.Name).Append("Eigene (Hex)").ToArray();
        // Only the low 24 RGB bits are compared, so alpha is ignored: 0x801F4E9A still matches
        // Blau. When nothing matches, FirstOrDefault yields a tuple whose Name is null, and the
        // combo box then falls back to the custom hex entry.
        var cur = Colors.FirstOrDefault(c => (c.Argb & 0xFFFFFF) == (b.Color & 0xFFFFFF));

        var color = new ComboBox { ItemsSource = colorItems, SelectedItem = cur.Name ?? "Eigene (Hex)", Width = 150 };
        // The hex box is prefilled with the block's RGB as six uppercase hex digits, e.g. #C00000,
        // whether or not a preset matched.
        var hex = new TextBox { Text = $"#{b.Color & 0xFFFFFF:X6}", Width = 90 };
        var swatch = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(4), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };
        // A selected preset wins over the hex box. Otherwise the hex text, with any leading #
        // removed, is parsed and forced opaque: "#2E7D32" becomes 0xFF2E7D32. Unparsable or empty
        // text gives opaque black.
        uint CurrentColor()
        {
            var named = color.SelectedItem as string;
            var c = Colors.FirstOrDefault(x => x.Name == named);
            if (c.Name is not null) return c.Argb;
            return uint.TryParse(hex.Text?.TrimStart('#'), System.Globalization.NumberStyles.HexNumber, null, out var h)
                ? 0xFF000000 | h : 0xFF000000;
        }
        // Keeps the swatch, the hex box's enabled state and its text in line with the current
        // choice. The hex box is editable only for the custom entry, and for a preset its text is
        // overwritten with that preset's value.
        void RefreshSwatch()
        {
            var argb = CurrentColor();
            swatch.Background = new SolidColorBrush(Color.FromUInt32(argb));
            hex.IsEnabled = color.SelectedItem as string == "Eigene (Hex)";
            if (!hex.IsEnabled) hex.Text = $"#{argb & 0xFFFFFF:X6}";
        }
        color.SelectionChanged += (_, _) => RefreshSwatch();
        hex.TextChanged += (_, _) => RefreshSwatch();
        // The initial call paints the swatch and sets the hex box state before the window opens.
        RefreshSwatch();

        // Alignment always starts at Links, and the block's own alignment is not read here.
        var align = new ComboBox { ItemsSource = Aligns, SelectedItem = "Links", Width = 150 };
        // The line-spacing factor is LineHeight divided by Size, clamped to 1.0–3.0 and rounded to
        // two decimals: 13.2 / 11 gives 1.2. Math.Max(1, …) keeps the divisor at least 1, so a
        // zero size cannot divide by zero.
        var spacing = new NumericUpDown
        {
            Value = (decimal)Math.Round(Math.Clamp(b.LineHeight / Math.Max(1, b.Size), 1.0, 3.0), 2),
            Minimum = 0.8m, Maximum = 3.0m, Increment = 0.05m, Width = 130, FormatString = "0.00",
        };
        // FEAT-55: Textbox-Breite in pt; reflowt den Fließtext beim Anwenden
        var w0 = Math.Round(b.Box.R - b.Box.L);
        // Starts at the block's rounded box width: L 72 and R 523.4 give 451.
        var width = new NumericUpDown
        {
            Value = (decimal)w0, Minimum = 10, Maximum = 2000, Increment = 10, Width = 130, FormatString = "0",
        };
        var grid = Ui.Grid2();
        Ui.Row(grid, "Schrift", font);
        Ui.Row(grid, "Größe (pt)", new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, Children = { size, bold, ital } });
        Ui.Row(grid, "Farbe", new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { color, hex, swatch } });
        Ui.Row(grid, "Absatz", new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { align, new TextBlock { Text = "Zeilenabstand", VerticalAlignment = VerticalAlignment.Center }, spacing } });
        Ui.Row(grid, "Breite (pt)", new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { width, new TextBlock { Text = "Text wird auf diese Breite umbrochen", Opacity = 0.6, FontSize = 12, VerticalAlignment = VerticalAlignment.Center } } });

        (string Text, TextStyle Style, double Width)? result = null;
        var apply = new Button { Content = "Übernehmen", Classes = { "accent" } };
        var cancel = new Button { Content = "Abbrechen", IsCancel = true };
        // Missing values fall back to the first font family, size 11, spacing 1.2 and the initial
        // width. An unknown alignment yields index -1, which Math.Max turns into 0. The result is
        // set before Close so that the awaiting caller sees it.
        apply.Click += (_, _) =>
        {
            var fam = font.SelectedItem as string ?? PdfEngine.EditFamilies[0];
            var style = new TextStyle(fam, (double)(size.Value ?? 11), bold.IsChecked == true, ital.IsChecked == true,
                CurrentColor(), (TextAlign)Math.Max(0, Array.IndexOf(Aligns, align.SelectedItem as string)), (double)(spacing.Value ?? 1.2m));
            result = (tb.Text ?? "", style, (double)(width.Value ?? (decimal)w0));
            win.Close();
        };
        // Cancel, or Escape through IsCancel, closes without setting result, so Show returns null.
        cancel.Click += (_, _) => win.Close();

        win.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = "Text des Absatzes (Enter = neuer Absatz). Der Text wird in der gewählten Schrift eingebettet.", Opacity = 0.75, TextWrapping = TextWrapping.Wrap },
                tb,
                grid,
                Ui.Buttons(apply, cancel),
            },
        };
        // Focuses the text field once the window is shown, so typing can start at once.
        win.Opened += (_, _) => tb.Focus();
        // Suspends until the dialog closes; result then holds either the apply handler's tuple or
        // null.
        await win.ShowDialog(owner);
        return result;
    }
}
