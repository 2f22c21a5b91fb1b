namespace Norsavio.Core;

/// <summary>Eine für die Texterkennung gerasterte Seite: Bildgröße in Pixeln, das PNG, die erkannten
/// Wörter und die Wörter der schon vorhandenen Textebene (in denselben Pixelkoordinaten).</summary>
public sealed record OcrPageScan(int Page, int Width, int Height, byte[] Png,
    List<PdfTools.OcrWord> Words, List<PdfTools.OcrWord> TextLayerWords);

/// <summary>Die Wörter, die als unsichtbare Textebene auf eine Seite kommen; Width/Height sind die
/// Pixelmaße des erkannten Bildes.</summary>
public sealed record OcrPageText(int Page, int Width, int Height, IReadOnlyList<PdfTools.OcrWord> Words);
