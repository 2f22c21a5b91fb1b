namespace Norsavio.Core;

/// <summary>Eine Textzeile mit Position.</summary>
public sealed record InvoiceLine(double Y, string Text);

/// <summary>
/// Merkmale einer einzelnen Seite aus ihrem OCR-Text: Kopfbereich, Fußbereich und
/// Rechnungsnummern-Kandidaten.
/// </summary>
public sealed class InvoiceFeatures
{
    /// <summary>Gesamter Seitentext.</summary>
    public string Text = "";

    /// <summary>Kopfbereich: Adressblock, Absender, Branding.</summary>
    public string KopfText = "";

    /// <summary>Fußbereich: Gesamtbetrag, Bankdaten, Steuer-Nr.</summary>
    public string Fuss = "";

    /// <summary>Gefundene Rechnungsnummern-Kandidaten.</summary>
    public HashSet<string> Ids = new(StringComparer.Ordinal);

    /// <summary>Zeilen (Y, Text).</summary>
    public List<InvoiceLine> Lines = [];

    /// <summary>Worte des Kopfbereichs.</summary>
    internal HashSet<string> KopfWords = new(StringComparer.Ordinal);

    /// <summary>
    /// Kopie mit eigenen Sammlungen (Ids, KopfWords, Lines).
    /// </summary>
    public InvoiceFeatures Clone()
    {
        // MemberwiseClone shares the collections with the original, so each one is replaced below,
        // letting edits to the copy leave the source page untouched.
        var kopie = (InvoiceFeatures)MemberwiseClone();
        kopie.Ids = new HashSet<string>(Ids, StringComparer.Ordinal);
        kopie.KopfWords = new HashSet<string>(KopfWords, StringComparer.Ordinal);
        kopie.Lines = Lines.ToList();
        return kopie;
    }

    public bool Leer;

    /// <summary>Erkannte Rechnungsnummer.</summary>
    public string? Number;

    /// <summary>Seitennummerierung „Seite n/m".</summary>
    public (int Current, int Total)? PageNumber;

    /// <summary>Kopfüberschrift wie „RECHNUNG"/„Invoice" erkannt.</summary>
    public bool HeadlineInvoice;

    /// <summary>Abschlussformel wie „mit freundlichen Grüßen"/„Bankverbindung" erkannt.</summary>
    public bool HasEnd;

    /// <summary>Erkanntes Datum.</summary>
    public string? Date;

    /// <summary>Erkannter Betrag.</summary>
    public string? Amount;
}

/// <summary>
/// Eine Seite des Scan-Stapels aus Sicht der Rechnungsaufteilung.
/// </summary>
public sealed class InvoicePage
{
    public int Index;                     // 0-basiert
    public bool Ocr;                      // Texterkennung lief für diese Seite
    public bool OcrFailed;                // Erkennung lief, lieferte aber nichts
    public double Ink;                    // 0..1 — Tinten-/Inhalt-Anteil
    public bool Blank;                    // leer nach Signalen
    public byte[]? Thumbnail;             // PNG-Thumbnail
    public InvoiceFeatures Features = new();
    public bool Leer;
}

/// <summary>
/// Eine abgeleitete Rechnung: Seitenindizes in Quellreihenfolge und Beleg-Metadaten.
/// </summary>
public sealed class InvoiceGroup
{
    public int Start;                     // 0-basiert: erste Seite des Belegs
    public bool Unsure;                   // Grenze unsicher
    /// <summary>
    /// Indices are 0-based and kept in source order, so Pages[0] and Pages[^1] are the group's
    /// first and last source pages.
    /// </summary>
    public List<int> Pages = [];          // 0-basierte Original-Seitenindizes in Quellreihenfolge
    public List<int> KeptPages = [];      // beibehaltene Seiten
    public string Company = "";           // Beleg-Metadaten
    public string Number = "";
    public string Date = "";
    public string Amount = "";
    public string FileName = "";          // Dateiname-Vorschlag

    /// <summary>
    /// These are 1-based page numbers for display, so Pages [4, 5] gives 5 and 6; an empty group
    /// gives 0 for both.
    /// </summary>
    public int FirstPage => Pages.Count == 0 ? 0 : Pages[0] + 1;
    public int LastPage => Pages.Count == 0 ? 0 : Pages[^1] + 1;
}
