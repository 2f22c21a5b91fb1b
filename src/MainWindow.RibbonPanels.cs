/*
 * Builds the side panels of the window's ribbon groups: signing, form fields, pages, merging,
 * conversion and redaction. Each Build…Panel method fills the given StackPanel with an optional
 * HintBox, section headers from AddHeader and ToolItem entries. Each entry's action either
 * switches the active tool through ActivateTool or calls an existing click handler with a null
 * sender and fresh RoutedEventArgs. The parameterless wrapper after each panel repeats the same
 * actions one-to-one, so other controls can trigger them without building the panel. Any handler
 * reached this way must cope with a null sender.
 */
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace Norsavio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Makes a ribbon tool entry that opens a web tool at the given path when invoked. Every such
    /// entry shares the teal colour and an empty fourth argument, and the name and icon are passed
    /// to the WinTool constructor in swapped order.
    /// </summary>
    static WinTool ORib(string name, string pfad, string icon)
        => new(icon, name, "#0d9488", "", () => OeffneWebTool(pfad), false);

    /// <summary>
    /// Wrappers for the edit group. Each one forwards to the click handler of the same action, so
    /// that action has a single implementation.
    /// </summary>
    void EditRedactSearch() => RedactSearch_Click(null, new RoutedEventArgs());
    void EditApplyRedact() => ApplyRedact_Click(null, new RoutedEventArgs());
    void EditClearRedact() => ClearRedact_Click(null, new RoutedEventArgs());
    void EditDeleteField() => DeleteField_Click(null, new RoutedEventArgs());
    void EditTabOrder() => TabOrder_Click(null, new RoutedEventArgs());
    /// <summary>
    /// UpdateWinRail runs after the toggle, so it sees whatever state ToggleForm_Click has left
    /// behind. The same pairing recurs in each form toggle below.
    /// </summary>
    void EditToggleForm() { ToggleForm_Click(null, new RoutedEventArgs()); UpdateWinRail(); }
    void EditDeleteAnnot() => DeleteAnnot_Click(null, new RoutedEventArgs());
    void EditTextBigger() => TextBigger_Click(null, new RoutedEventArgs());
    void EditTextSmaller() => TextSmaller_Click(null, new RoutedEventArgs());

    /// <summary>
    /// The hint asks for a click where the signature's top-left corner should go. The
    /// Unterschreiben entry only switches to the TSign tool, and the actual placement happens on
    /// that later click.
    /// </summary>
    void BuildSignPanel(StackPanel body)
    {
        body.Children.Add(HintBox("signature", "Auf die Stelle klicken, an der die Unterschrift oben links beginnen soll. Ist dort ein Unterschriftsfeld, wird sie passend eingesetzt.", ""));
        AddHeader(body, "Aktionen");
        body.Children.Add(ToolItem("signature", "Unterschreiben", "#7c3aed", () => ActivateTool(TSign), false, null, false));
        AddHeader(body, "Anmerkungen");
        // After switching to selection, the Kommentieren tab is opened as well, which places the
        // user in the comment tools.
        body.Children.Add(ToolItem("mouse-pointer-2", "Auswahl", "#6b7280", () => { ActivateTool(TSelect); WinShowTab("Kommentieren"); }, false, null, false));
        body.Children.Add(ToolItem("message-square-x", "Ausgewählte Anmerkung löschen", "#6b7280", () => DeleteAnnot_Click(null, new RoutedEventArgs()), false, null, false));
        AddHeader(body, "Textgröße");
        body.Children.Add(ToolItem("a-arrow-up", "Text größer", "#6b7280", () => TextBigger_Click(null, new RoutedEventArgs()), false, null, false));
        body.Children.Add(ToolItem("a-arrow-down", "Text kleiner", "#6b7280", () => TextSmaller_Click(null, new RoutedEventArgs()), false, null, false));
    }

    /// <summary>
    /// These duplicate the lambdas of BuildSignPanel. Keep both in step when an action changes.
    /// </summary>
    void SignActivate() => ActivateTool(TSign);
    void SignSelect() { ActivateTool(TSelect); WinShowTab("Kommentieren"); }
    void SignDeleteAnnot() => DeleteAnnot_Click(null, new RoutedEventArgs());
    void SignTextBigger() => TextBigger_Click(null, new RoutedEventArgs());
    void SignTextSmaller() => TextSmaller_Click(null, new RoutedEventArgs());

    /// <summary>
    /// This panel offers the drawing tool for new fields. The form panel below lists the same
    /// follow-up actions without it.
    /// </summary>
    void BuildFieldsPanel(StackPanel body)
    {
        body.Children.Add(HintBox("rectangle-ellipsis", "Rechteck aufziehen oder klicken, dann Art und Namen des Formularfelds wählen.", ""));
        AddHeader(body, "Felder");
        body.Children.Add(ToolItem("rectangle-ellipsis", "Formularfeld hinzufügen", "#db2777", () => ActivateTool(TField), false, null, false));
        body.Children.Add(ToolItem("wand-sparkles", "Formular automatisch erkennen …", "#db2777", () => DetectForm_Click(null, new RoutedEventArgs()), false, null, false));
        body.Children.Add(ToolItem("trash-2", "Feld löschen …", "#6b7280", () => DeleteField_Click(null, new RoutedEventArgs()), false, null, false));
        AddHeader(body, "Ausfüllen");
        body.Children.Add(ToolItem("list-ordered", "Tab-Reihenfolge …", "#6b7280", () => TabOrder_Click(null, new RoutedEventArgs()), false, null, false));
        // Toggling the form bar is followed by a rail refresh, matching EditToggleForm and
        // FieldsToggleForm.
        body.Children.Add(ToolItem("panel-right", "Formularleiste ein/aus", "#6b7280", () => { ToggleForm_Click(null, new RoutedEventArgs()); UpdateWinRail(); }, false, null, false));
    }

    /// <summary>
    /// These mirror the Fields panel entries in the same order.
    /// </summary>
    void FieldsAdd() => ActivateTool(TField);
    void FieldsDetect() => DetectForm_Click(null, new RoutedEventArgs());
    void FieldsDelete() => DeleteField_Click(null, new RoutedEventArgs());
    void FieldsTabOrder() => TabOrder_Click(null, new RoutedEventArgs());
    void FieldsToggleForm() { ToggleForm_Click(null, new RoutedEventArgs()); UpdateWinRail(); }

    /// <summary>
    /// This panel has the same hint as the Fields panel, but its first entry runs detection,
    /// because no entry here activates TField.
    /// </summary>
    void BuildFormPanel(StackPanel body)
    {
        body.Children.Add(HintBox("rectangle-ellipsis", "Rechteck aufziehen oder klicken, dann Art und Namen des Formularfelds wählen.", ""));
        AddHeader(body, "Aktionen");
        body.Children.Add(ToolItem("wand-sparkles", "Formular automatisch erkennen …", "#db2777", () => DetectForm_Click(null, new RoutedEventArgs()), false, null, false));
        body.Children.Add(ToolItem("trash-2", "Feld löschen …", "#6b7280", () => DeleteField_Click(null, new RoutedEventArgs()), false, null, false));
        body.Children.Add(ToolItem("list-ordered", "Tab-Reihenfolge …", "#6b7280", () => TabOrder_Click(null, new RoutedEventArgs()), false, null, false));
        body.Children.Add(ToolItem("panel-right", "Formularleiste ein/aus", "#6b7280", () => { ToggleForm_Click(null, new RoutedEventArgs()); UpdateWinRail(); }, false, null, false));
    }

    /// <summary>
    /// These mirror the Form panel entries and call the same handlers as the Fields wrappers.
    /// </summary>
    void FormDetect() => DetectForm_Click(null, new RoutedEventArgs());
    void FormDelete() => DeleteField_Click(null, new RoutedEventArgs());
    void FormTabOrder() => TabOrder_Click(null, new RoutedEventArgs());
    void FormToggleForm() { ToggleForm_Click(null, new RoutedEventArgs()); UpdateWinRail(); }

    // ── Gruppe Seiten ──
    void BuildPagesPanel(StackPanel body)
    {
        // Rotation and page edits go to the existing page handlers, and none of these entries
        // carries an active state.
        AddHeader(body, "Drehen");
        body.Children.Add(ToolItem("rotate-ccw", "Nach links drehen", "#059669", () => RotL_Click(null, new RoutedEventArgs()), false, null, false));
        body.Children.Add(ToolItem("rotate-cw", "Nach rechts drehen", "#059669", () => RotR_Click(null, new RoutedEventArgs()), false, null, false));
        AddHeader(body, "Seiten");
        body.Children.Add(ToolItem("file-plus", "Leere Seite einfügen", "#0891b2", () => InsBlank_Click(null, new RoutedEventArgs()), false, null, false));
        body.Children.Add(ToolItem("file-input", "Seiten aus Datei einfügen …", "#0891b2", () => InsFile_Click(null, new RoutedEventArgs()), false, null, false));
        body.Children.Add(ToolItem("trash-2", "Seiten löschen", "#dc2626", () => Del_Click(null, new RoutedEventArgs()), false, null, false));
        // Instead of a handler, this shows the side area selected by the key "thumbs".
        body.Children.Add(ToolItem("files", "Miniaturen anzeigen", "#059669", () => WinPickSide("thumbs"), false, null, false));
        AddHeader(body, "Scans");
        // WinOpenDuplexPage is passed as a method group rather than a lambda. This is the only
        // entry here whose last argument is true, and the merge panel repeats it identically.
        body.Children.Add(ToolItem("files", "Vorder- und Rückseiten zusammenführen …", "#0891b2", WinOpenDuplexPage, false, null, true));
    }

    /// <summary>
    /// There is no wrapper here for the duplex entry.
    /// </summary>
    void PagesRotateLeft() => RotL_Click(null, new RoutedEventArgs());
    void PagesRotateRight() => RotR_Click(null, new RoutedEventArgs());
    void PagesInsertBlank() => InsBlank_Click(null, new RoutedEventArgs());
    void PagesInsertFile() => InsFile_Click(null, new RoutedEventArgs());
    void PagesDelete() => Del_Click(null, new RoutedEventArgs());
    void PagesShowThumbs() => WinPickSide("thumbs");

    /// <summary>
    /// Instead of a HintBox, this panel uses a plain wrapping TextBlock styled with the pfmute
    /// class.
    /// </summary>
    void BuildMergePanel(StackPanel body)
    {
        // The TextBlock is created, given its class and added to body in one line. If it were not
        // added, the panel would show no intro text.
        var h = new TextBlock { Text = "Mehrere PDF-Dateien zu einem Dokument zusammenführen – oder Vorder- und Rückseiten eines Scanners ohne Duplex verschränken.",
            TextWrapping = TextWrapping.Wrap, FontSize = 12.5, Margin = new Thickness(8, 8, 8, 2) }; h.Classes.Add("pfmute"); body.Children.Add(h);
        AddHeader(body, "Aktionen");
        body.Children.Add(ToolItem("combine", "PDFs zusammenführen …", "#0891b2", () => MergeFiles_Click(null, new RoutedEventArgs()), false, null, false));
        body.Children.Add(ToolItem("files", "Vorder- und Rückseiten zusammenführen …", "#0891b2", WinOpenDuplexPage, false, null, true));
    }

    /// <summary>
    /// This is the only wrapper for the merge group. The duplex action is reached through
    /// WinOpenDuplexPage directly.
    /// </summary>
    void MergeFiles() => MergeFiles_Click(null, new RoutedEventArgs());

    /// <summary>
    /// Creating PDFs from Office files or images and saving as PDF/A-2b each delegate to the
    /// matching click handler.
    /// </summary>
    void BuildConvertPanel(StackPanel body)
    {
        AddHeader(body, "PDF erstellen");
        body.Children.Add(ToolItem("file-plus", "PDF aus Office-Datei erstellen …", "#ea580c", () => FromOffice_Click(null, new RoutedEventArgs()), false, null, false));
        body.Children.Add(ToolItem("image", "PDF aus Bildern erstellen …", "#ea580c", () => FromImages_Click(null, new RoutedEventArgs()), false, null, false));
        AddHeader(body, "Archiv");
        body.Children.Add(ToolItem("archive", "Als PDF/A-2b speichern …", "#65a30d", () => SavePdfA_Click(null, new RoutedEventArgs()), false, null, false));
    }

    /// <summary>
    /// These mirror the three convert entries.
    /// </summary>
    void ConvertFromOffice() => FromOffice_Click(null, new RoutedEventArgs());
    void ConvertFromImages() => FromImages_Click(null, new RoutedEventArgs());
    void ConvertSavePdfA() => SavePdfA_Click(null, new RoutedEventArgs());

    // ── Gruppe Redaction ──
    void BuildRedactPanel(StackPanel body)
    {
        // The red hint warns that drawn regions are only marked. Content is removed only after the
        // apply entry runs ApplyRedact_Click.
        body.Children.Add(HintBox("eye-off", "Bereiche aufziehen, dann „Schwärzungen anwenden“ – erst danach sind die Inhalte endgültig entfernt.", "#dc2626"));
        AddHeader(body, "Schwärzen");
        // The active flag is computed once from _tool when the panel is built. If the tool changes
        // later, this entry keeps its old highlight until the panel is built again.
        body.Children.Add(ToolItem("eye-off", "Bereiche schwärzen (Werkzeug)", "#dc2626", () => ActivateTool(TRedact), _tool == "redact", null, false));
        body.Children.Add(ToolItem("text-search", "Suchen und schwärzen …", "#dc2626", () => RedactSearch_Click(null, new RoutedEventArgs()), false, null, false));
        body.Children.Add(ToolItem("check", "Schwärzungen anwenden", "#dc2626", () => ApplyRedact_Click(null, new RoutedEventArgs()), false, null, false));
        body.Children.Add(ToolItem("x", "Vorgemerkte Schwärzungen verwerfen", "#6b7280", () => ClearRedact_Click(null, new RoutedEventArgs()), false, null, false));
    }

    /// <summary>
    /// These mirror the redaction entries, with RedactClear discarding marked regions without
    /// applying them.
    /// </summary>
    void RedactActivate() => ActivateTool(TRedact);
    void RedactSearch() => RedactSearch_Click(null, new RoutedEventArgs());
    void RedactApply() => ApplyRedact_Click(null, new RoutedEventArgs());
    void RedactClear() => ClearRedact_Click(null, new RoutedEventArgs());
}
