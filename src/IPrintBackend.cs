/*
 * Abstracts the operating system's printing: listing printers, reading paper and duplex
 * capabilities, optional settings and system dialogs, and submitting a PDF byte array as a print
 * job.
 */
using System;
using System.Collections.Generic;

namespace Norsavio;
/// Druck-Uebergabe an das Betriebssystem.
public interface IPrintBackend
{
    List<string> Printers();
    string? DefaultPrinter();
    PaperInfo Paper(string printer, PrintOrientation orientation);
    bool SupportsDuplex(string printer);
    bool HasSettingsDialog { get; }
    bool ShowSettings(IntPtr ownerHandle, string printer);
    bool HasSystemDialog { get; }
    System.Threading.Tasks.Task ShowSystemDialog(byte[] pdf, string docName);
    int Print(PrintRequest request, byte[] pdf, string docName);
    string NoPrinterText { get; }

    /// <summary>
    /// These default members report no grayscale, pages-per-sheet or scale support, so a backend
    /// only implements the ones it actually offers.
    /// </summary>
    public bool SupportsGrayscale(string printer) => false;
    public bool SupportsPagesPerSheet(string printer) => false;
    public bool SupportsScale(string printer) => false;
}
