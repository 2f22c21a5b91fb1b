using System;
using System.Linq;
using Avalonia.Media;

namespace Norsavio;

public static class Helpers
{
    /// <summary>Pinsel aus einer Farbangabe: "#RRGGBB", "RRGGBB" (wie in den Farbfeldern), "#AARRGGBB" oder ein
    /// englischer Farbname. null, wenn sich die Angabe nicht lesen lässt.</summary>
    public static IBrush? HexBrush(string colour)
    {
        var s = (colour ?? "").Trim();
        if (s.Length is 6 or 8 && s.All(Uri.IsHexDigit)) s = "#" + s;
        return Color.TryParse(s, out var c) ? new SolidColorBrush(c) : null;
    }
}
