namespace Norsavio;

/// <summary>Seiten-Ausrichtung.</summary>
public enum PrintOrientation { Auto, Portrait, Landscape }

/// <summary>Farbe/Schwarzweiß (LLD §A.3.5: color/grayscale).</summary>
public enum PrintColor { Auto, Color, Gray }

/// <summary>Skalierung (LLD §A.3.5: fit/actual/percentage).</summary>
public enum PrintScale { Fit, Actual, Percent }
