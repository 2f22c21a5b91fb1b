/*
 * Static helpers that build dialog parts: a window centred over its owner, a right-aligned button
 * bar, a two-column label/control grid filled one row at a time, and a lenient number parser.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using System;

namespace Norsavio;

/// <summary>Kleine Helfer zum Aufbau von Avalonia-Dialogen, zentriert über dem Aufrufer.</summary>
internal static class Ui
{
    /// <summary>
    /// Without h, the height is NaN, the window fits its content height and cannot be resized; with
    /// h, it keeps that fixed size and can be resized.
    /// </summary>
    public static Window Win(string title, double w, double? h = null) =>
        new() { Title = title, Width = w, Height = h ?? double.NaN,
            SizeToContent = h == null ? SizeToContent.Height : SizeToContent.Manual,
            CanResize = h != null, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };

    /// <summary>Button-Leiste rechtsbündig am unteren Fensterrand; Buttons mit Mindestbreite,
    /// mittig beschriftet.</summary>
    public static StackPanel Buttons(params Button[] b)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        foreach (var btn in b) { btn.MinWidth = 90; btn.HorizontalContentAlignment = HorizontalAlignment.Center; p.Children.Add(btn); }
        return p;
    }

    /// <summary>
    /// The label column is sized to its content, and the control column takes the remaining width.
    /// </summary>
    public static Grid Grid2() => new() { ColumnDefinitions = new ColumnDefinitions("Auto,*"), RowSpacing = 8, ColumnSpacing = 12 };

    public static void Row(Grid g, string label, Control c)
    {
        // The next index is the current row count, so a grid with two rows puts the pair at row 2;
        // the label stays in column 0.
        int r = g.RowDefinitions.Count;
        g.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        var l = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(l, r); Grid.SetRow(c, r); Grid.SetColumn(c, 1);
        g.Children.Add(l); g.Children.Add(c);
    }

    /// <summary>
    /// Commas become dots before an invariant parse, so "1,5" gives 1.5, while null, empty or
    /// "1.234,5" (which turns into "1.234.5") return def.
    /// </summary>
    public static double Num(string? s, double def) =>
        double.TryParse((s ?? "").Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : def;
}
