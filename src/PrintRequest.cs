namespace Norsavio;

/// <summary>Papier des gewählten Druckers in Millimetern: Blattgröße, Versatz des bedruckbaren
/// Bereichs vom Blattrand und dessen Größe.</summary>
public sealed record PaperInfo(double WidthMm, double HeightMm, double OffsetXMm, double OffsetYMm,
    double PrintableWidthMm, double PrintableHeightMm)
{
    /// <summary>A4 ohne bekannte Ränder: der ganze Bogen gilt als bedruckbar (der Treiber setzt
    /// die Seite mit „fit-to-page“ selbst in seinen Bereich).</summary>
    public static PaperInfo A4(bool landscape) => landscape
        ? new PaperInfo(297, 210, 0, 0, 297, 210)
        : new PaperInfo(210, 297, 0, 0, 210, 297);
}

/// <summary>Ein Druckauftrag aus dem Druckfenster: Drucker, Seiten (0-basiert, in Druckreihenfolge)
/// und Einstellungen.</summary>
public sealed record PrintRequest(string Printer, IReadOnlyList<int> Pages, int Copies, bool Duplex,
    PrintOrientation Orientation = PrintOrientation.Auto, PrintColor Color = PrintColor.Auto,
    int PagesPerSheet = 1, PrintScale Scale = PrintScale.Fit, int ScalePercent = 100);
