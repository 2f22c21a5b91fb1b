namespace Norsavio;

/// <summary>Druck-Backend für den Screenshot-Modus: zeigt Beispieldrucker mit A4-Papier und
/// beidseitigem Druck, öffnet keine Dialoge und sendet nichts an einen Drucker.</summary>
public sealed class DemoPrintBackend : IPrintBackend
{
    private static readonly List<string> Names = ["Büro – Laserdrucker", "Empfang – Farbdrucker"];

    public List<string> Printers() => [.. Names];
    public string DefaultPrinter() => Names[0];
    public PaperInfo Paper(string printer, PrintOrientation orientation) => PaperInfo.A4(orientation == PrintOrientation.Landscape);
    public bool SupportsDuplex(string printer) => true;
    public bool HasSettingsDialog => false;
    public bool ShowSettings(nint ownerHandle, string printer) => false;
    public bool HasSystemDialog => false;
    public Task ShowSystemDialog(byte[] pdf, string docName) => Task.CompletedTask;
    public string NoPrinterText => "Es ist kein Drucker eingerichtet.";
    /// <summary>Druckt nichts; liefert die Zahl der Seiten je Exemplar wie die echten Backends.</summary>
    public int Print(PrintRequest request, byte[] pdf, string docName) => request.Pages.Count;
}
