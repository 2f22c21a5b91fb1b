using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norsavio.Core.Ai;

/// <summary>Logo eines Anbieters mit seinem Namen, für die Anbieterauswahl. Die Logos selbst fehlen: ein leeres Feld steht an ihrer Stelle.</summary>
public static class AiProviderLogo
{
    public static Control CreateLabeled(AiProviderInfo provider, double size)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 4),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.Parse("#D1D5DB")),
            Tag = provider.LogoId,
            VerticalAlignment = VerticalAlignment.Center,
        });
        row.Children.Add(new TextBlock { Text = provider.DisplayName, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }
}
