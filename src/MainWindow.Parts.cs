using System;
using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media.Imaging;

namespace Norsavio;

public partial class MainWindow
{
    /// <summary>Reihe sich ausschließender pfseg-Knöpfe: gewählt ist der mit dem Wert von <paramref name="get"/>,
    /// ein Klick setzt seinen Wert über <paramref name="set"/>.</summary>
    private Control Segmented(IReadOnlyList<(string Label, string Value)> options, Func<string> get, Action<string> set)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 };
        var buttons = new List<ToggleButton>();
        foreach (var (label, value) in options)
        {
            var b = new ToggleButton { Content = label, Classes = { "pfseg" }, MinWidth = 64, IsChecked = get() == value,
                HorizontalContentAlignment = HorizontalAlignment.Center };
            // Clicking the checked button would uncheck it; every click re-marks exactly the clicked one.
            b.Click += (_, _) => { set(value); foreach (var o in buttons) o.IsChecked = o == b; };
            buttons.Add(b); row.Children.Add(b);
        }
        return row;
    }

    /// <summary>Bild des Fensters (Inhaltsbereich, 96 dpi) als dir/name.png.</summary>
    private void Shot(string dir, string name)
    {
        var size = new PixelSize(Math.Max(1, (int)Math.Round(ClientSize.Width)), Math.Max(1, (int)Math.Round(ClientSize.Height)));
        using var bmp = new RenderTargetBitmap(size, new Vector(96, 96));
        bmp.Render(this);
        bmp.Save(Path.Combine(dir, name + ".png"));
    }
}
