namespace Norsavio;

/// <summary>Seiten-Ausrichtung.</summary>
public enum PrintOrientation { Auto, Portrait, Landscape }

/// <summary>Farbe/Schwarzweiß.</summary>
public enum PrintColor { Auto, Color, Gray }

/// <summary>Skalierung: einpassen, Originalgröße oder Prozent.</summary>
public enum PrintScale { Fit, Actual, Percent }
