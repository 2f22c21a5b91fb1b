using Avalonia.Media;

namespace Norsavio;

/// <summary>Farben der Werkzeugleiste.</summary>
public static class TB
{
    /// <summary>Hintergrund des KI-Knopfs (ohne Pro-Design, vgl. ApplyMkAccents).</summary>
    public const string A4Accent = "#7C3AED";
}

/// <summary>Feste Pinsel für Vorschauen in Dialogen.</summary>
public static class TBrushes
{
    public static readonly IBrush Black = Brushes.Black;
}
