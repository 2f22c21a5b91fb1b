/*
 * Builds the ribbon's button groups for each toolbar mode and carries out actions that the AI
 * assistant asks for on the open document. Ribbon yields (group title, controls) pairs for one
 * mode, and some groups get extra buttons when IsMkPro is true. AiActRunAsync switches on the
 * action's Tool string. Rotation and IBAN marking work directly on the document bytes, while most
 * other tools reuse the ribbon's click handlers or activate a tool and open its side page. Once a
 * document is open, each branch sets one German reply that is posted to the assistant chat at the
 * end. The two handlers at the bottom are the click targets of the extra buttons and open their
 * dialogs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Norsavio.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Path = System.IO.Path;
using Pt = Avalonia.Point;
using Rt = Avalonia.Rect;

namespace Norsavio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Iterator that yields (group title, buttons) pairs for the given mode, created lazily as the
    /// caller enumerates. A mode that matches no case yields nothing. The big flag only chooses the
    /// icon size passed to every button.
    /// </summary>
    private IEnumerable<(string, Control[])> Ribbon(string mode, bool big)
    {
        // Icon size in the buttons: 22 for the big ribbon, 16 otherwise.
        double s = big ? 22 : 16;
        switch (mode)
        {
            case DefaultMode:
                yield return ("Drehen", new Control[] { IconBtn("rotate-ccw", "Links", s, "Nach links drehen", RotL_Click), IconBtn("rotate-cw", "Rechts", s, "Nach rechts drehen", RotR_Click) });
                yield return ("Einfügen", new Control[] { IconBtn("file-plus", "Leere Seite", s, "Leere Seite einfügen", InsBlank_Click), IconBtn("file-input", "Aus Datei", s, "Seiten aus Datei einfügen…", InsFile_Click) });
                yield return ("Entfernen", new Control[] { IconBtn("trash-2", "Löschen", s, "Gewählte Seiten löschen", Del_Click) });
                // With IsMkPro the group has four buttons, with the invoice-split entry placed
                // between "Trennen" and "Zusammenführen". Otherwise it has the same three buttons
                // without it.
                yield return ("Aufteilen & Kombinieren", IsMkPro
                    ? new Control[] { IconBtn("scissors", "Trennen…", s, "Dokument in mehrere PDFs trennen (Strg+Umschalt+T)", Split_Click), IconBtn("file-text", "Rechnungen trennen…", s, "Rechnungsstapel in einzelne Rechnungen teilen…", Mk_InvoiceSplit_Click), IconBtn("combine", "Zusammenführen…", s, "PDFs zusammenführen…", MergeFiles_Click), IconBtn("files", "Duplex-Scan…", s, "Vorder- und Rückseiten zusammenführen…", MergeDuplex_Click) }
                    : new Control[] { IconBtn("scissors", "Trennen…", s, "Dokument in mehrere PDFs trennen (Strg+Umschalt+T)", Split_Click), IconBtn("combine", "Zusammenführen…", s, "PDFs zusammenführen…", MergeFiles_Click), IconBtn("files", "Duplex-Scan…", s, "Vorder- und Rückseiten zusammenführen…", MergeDuplex_Click) });
                // RBtn buttons take a tool value such as TEdit as their last argument, where
                // IconBtn takes a click handler.
                yield return ("Text", new Control[] { RBtn("", "text-cursor-input", "Text bearbeiten", null, s, TEdit) });
                // ApplyRedactBtn is an existing control that is inserted as is and not built here.
                // Other code, such as UpdateRedactButton, can change it.
                yield return ("Schwärzen", new Control[] { RBtn("", "eye-off", "Schwärzen", null, s, TRedact), IconBtn("text-search", "Suchen…", s, "Suchen und schwärzen…", RedactSearch_Click), ApplyRedactBtn, IconBtn("x", "Verwerfen", s, "Vorgemerkte Schwärzungen verwerfen", ClearRedact_Click) });
                break;
            case "Werkzeuge":
                // Cmp() is called here, and whatever it returns is passed where the other buttons
                // pass their click handler.
                yield return ("Erkennen & Vergleichen", new Control[] { IconBtn("scan-text", "Texterkennung", s, "Texterkennung (OCR)…", Ocr_Click), IconBtn("git-compare", "Vergleichen", s, "Mit anderer Fassung vergleichen…", Cmp()), IconBtn("folder-cog", "Stapel", s, "Stapelverarbeitung (ganzer Ordner)…", Batch_Click) });
                yield return ("Kennzeichnen", new Control[] { IconBtn("droplet", "Wasserzeichen", s, "Wasserzeichen…", Watermark_Click), IconBtn("panel-top-bottom-dashed", "Kopf/Fuß", s, "Kopf- und Fußzeile…", HeaderFooter_Click), IconBtn("hash", "Bates", s, "Bates-Nummerierung…", Bates_Click) });
                // Only IsMkPro adds the third button, which opens the ELSTER receipts dialog.
                yield return ("Schützen", IsMkPro
                    ? new Control[] { IconBtn("lock", "Kennwort", s, "Mit Kennwort schützen…", Protect_Click), IconBtn("shrink", "Komprimieren", s, "Komprimieren…", Compress_Click), IconBtn("lock", "ESt-Belege…", s, "Belege trennen, sortieren und auf die ELSTER-Grenzen bringen – alles lokal.", Mk_EstReceipts_Click) }
                    : new Control[] { IconBtn("lock", "Kennwort", s, "Mit Kennwort schützen…", Protect_Click), IconBtn("shrink", "Komprimieren", s, "Komprimieren…", Compress_Click) });
                break;
            case "Kommentieren":
                yield return ("Anmerkungen",
                    new Control[] { RBtn("", "highlighter", "Markieren", null, s, THighlight), RBtn("", "square", "Rahmen", null, s, TRect), RBtn("", "sticky-note", "Notiz", null, s, TNote), RBtn("", "type", "Text", null, s, TText), RBtn("", "pen-line", "Freihand", null, s, TInk) });
                yield return ("Auswahl", new Control[] { RBtn("", "mouse-pointer-2", "Auswahl", null, s, TSelect), IconBtn("message-square-x", "Löschen", s, "Ausgewählte Anmerkung löschen (Entf)", DeleteAnnot_Click) });
                yield return ("Textgröße", new Control[] { IconBtn("a-arrow-up", "Größer", s, "Ausgewählten Text vergrößern", TextBigger_Click), IconBtn("a-arrow-down", "Kleiner", s, "Ausgewählten Text verkleinern", TextSmaller_Click) });
                // The selection tool is offered again next to the signature tool, so the user can
                // switch back without leaving this group.
                yield return ("Unterschrift", new Control[] { RBtn("", "signature", "Unterschreiben", null, s, TSign), RBtn("", "mouse-pointer-2", "Auswahl", null, s, TSelect) });
                break;
            case "Formular":
                yield return ("Felder", new Control[] { RBtn("", "rectangle-ellipsis", "Formularfeld", null, s, TField), IconBtn("wand-sparkles", "Erkennen…", s, "Formular automatisch erkennen…", DetectForm_Click), IconBtn("trash-2", "Feld löschen…", s, "Feld löschen…", DeleteField_Click) });
                yield return ("Ausfüllen", new Control[] { IconBtn("list-ordered", "Tab-Reihenfolge…", s, "Tab-Reihenfolge…", TabOrder_Click), IconBtn("panel-right", "Formularleiste", s, "Formularleiste ein/aus", ToggleForm_Click) });
                break;
        }
    }

    /// <summary>
    /// Requires the AI UI to be enabled and a document to be loaded. Anything that is not a
    /// rotation or an IBAN search delegates to existing UI handlers, so the reply only says what
    /// was opened or activated, not what the user then did.
    /// </summary>
    private async Task AiActRunAsync(AiAction a)
    {
        // When the AI UI is off, the method returns silently without posting a message.
        if (!AiUiOn) return;
        // _bytes holds the loaded document. Without it, every tool is refused with a single hint.
        if (_bytes == null) { AddAiMessage(false, "Bitte öffne zuerst ein Dokument.", null); return; }
        string result;
        switch (a.Tool)
        {
            // ---- Seiten (direkt) ----
            case "rotate": case "rotate_left": case "rotate_right":
                {
                    // The tool names rotate_left and rotate_right do not set the direction
                    // themselves; a.Degrees does. For example, -90 and 270 pass this check, while
                    // 45 or 0 are rejected.
                    int deg = a.Degrees;
                    if (Math.Abs(deg) != 90 && Math.Abs(deg) != 180 && Math.Abs(deg) != 270) { result = "Der Drehwinkel ist ungültig. Bitte nenne 90, 180 oder 270 Grad."; break; }
                    // Page numbers here are 1-based. AllPages expands to 1..page count. Otherwise
                    // the explicit list is used, or the current page, where CurrentPage() is
                    // 0-based and the +1 converts it.
                    var want = a.AllPages ? Enumerable.Range(1, _pages.Count).ToList() : (a.Pages.Count > 0 ? a.Pages : new List<int> { CurrentPage() + 1 });
                    var pick = SelectAiPages(want);
                    // An empty pick means none of the requested numbers came back from
                    // SelectAiPages, so nothing is rotated.
                    if (pick.Count == 0) { result = "Diese Seite gibt es in dem Dokument nicht."; break; }
                    // Converts to 0-based indices, then removes duplicates and sorts them. For
                    // example, pick [3, 1, 3] becomes [0, 2], and sel[0] is then the lowest page.
                    var sel = pick.Select(p => p - 1).Distinct().OrderBy(p => p).ToList();
                    // The rotated bytes are committed under an undo label, with the first affected
                    // page passed along.
                    var b0 = _bytes; Commit(PdfOps.Rotate(b0, sel, deg), $"{pick.Count} Seite(n) gedreht", sel[0]);
                    // AiRotationText turns the signed angle into the direction phrase used in the
                    // reply.
                    string dir = AiRotationText(deg);
                    result = pick.Count == 1 ? $"Seite {pick[0]} wurde {dir} gedreht." : $"{pick.Count} Seiten wurden {dir} gedreht.";
                    break;
                }
            case "redact_iban":
                {
                    var b0r = _bytes;
                    // The pattern search runs off the UI thread on the snapshot b0r. Its per-key
                    // lists of hit rectangles are flattened into (key, rect) pairs. For example,
                    // {0: [a, b], 2: [c]} becomes three entries.
                    var foundR = (await Task.Run(() => PdfTools.FindPattern(b0r, PdfTools.RxIban))).SelectMany(kv => kv.Value.Select(r => (kv.Key, r))).ToList();
                    // The hits are appended to the pending list, so marks that were already
                    // pending are kept.
                    _pendingRedact.AddRange(foundR);
                    UpdateRedactButton();
                    // Each page's overlay is redrawn so that the new pending marks become visible.
                    foreach (var pv in _pages) DrawOverlay(pv);
                    // Scrolls to the first hit only when there is one.
                    if (foundR.Count > 0) ScrollToHit(foundR[0].Item1, foundR[0].Item2);
                    // Marking does not change the document. The reply says so, because the marks
                    // only take effect when they are applied.
                    result = foundR.Count == 0
                        ? "Es wurden keine IBANs gefunden."
                        : $"{foundR.Count} IBAN-Fundstelle(n) wurden vorgemerkt. Die Schwärzung selbst wird erst mit „Schwärzen anwenden“ ausgeführt.";
                    break;
                }
            case "redact_search":
                // An empty or blank term leaves the search box as it was. When a privacy map is
                // filled, the assistant saw pseudonymized text, so the term is mapped back to the
                // real text before it is searched in the document.
                if (!string.IsNullOrWhiteSpace(a.Term))
                    SearchBox.Text = _aiPrivacyMap.Count > 0 ? KiFilter.Pseudonymizer.Deanonymize(a.Term, _aiPrivacyMap) : a.Term;
                // The click handlers are called with a null sender, so they must not depend on
                // which control raised the event.
                RedactSearch_Click(null!, new RoutedEventArgs());
                result = "Der Dialog „Suchen und schwärzen“ wurde geöffnet.";
                break;
            case "redact_tool":
                // Activating the tool and opening its side page leaves the actual drawing of the
                // areas to the user.
                ActivateTool(TRedact); WinOpenRedactPage();
                result = "Das Schwärzen-Werkzeug ist aktiv. Ziehe die Bereiche im Dokument auf.";
                break;
            case "apply_redact":
                // This only opens the apply dialog, so pending marks stay unapplied until the user
                // confirms there.
                ApplyRedact_Click(null!, new RoutedEventArgs());
                result = "Der Dialog zum Anwenden der Schwärzungen wurde geöffnet.";
                break;
            case "clear_redact":
                // The pending redaction marks are discarded through the same handler as the
                // ribbon's "Verwerfen" button.
                ClearRedact_Click(null!, new RoutedEventArgs());
                result = "Vorgemerkte Schwärzungen wurden verworfen.";
                break;
            case "compress":
                Compress_Click(null!, new RoutedEventArgs());
                result = "Der Komprimieren-Dialog wurde geöffnet.";
                break;
            case "ocr":
                Ocr_Click(null!, new RoutedEventArgs());
                result = "Die Texterkennung wurde geöffnet.";
                break;
            case "compare":
                Compare_Click(null!, new RoutedEventArgs());
                result = "Die Auswahl der Vergleichsdatei wurde geöffnet.";
                break;
            case "split":
                Split_Click(null!, new RoutedEventArgs());
                result = "Der Dialog zum Teilen des Dokuments wurde geöffnet.";
                break;
            case "merge":
                // Merge, page organizing and export open side pages instead of calling a click
                // handler.
                WinOpenMergePage();
                result = "Die Seite „Zusammenführen“ wurde geöffnet.";
                break;
            case "organize_pages":
                WinOpenPagesPage();
                result = "Die Seite „Seiten organisieren“ wurde geöffnet.";
                break;
            case "watermark":
                Watermark_Click(null!, new RoutedEventArgs());
                result = "Der Wasserzeichen-Dialog wurde geöffnet.";
                break;
            case "headerfooter":
                HeaderFooter_Click(null!, new RoutedEventArgs());
                result = "Der Dialog für Kopf- und Fußzeile wurde geöffnet.";
                break;
            case "bates":
                Bates_Click(null!, new RoutedEventArgs());
                result = "Die Bates-Nummerierung wurde geöffnet.";
                break;
            case "protect":
                Protect_Click(null!, new RoutedEventArgs());
                result = "Der Kennwortschutz-Dialog wurde geöffnet.";
                break;
            case "detect_form":
                DetectForm_Click(null!, new RoutedEventArgs());
                result = "Die Formularerkennung wurde gestartet.";
                break;
            case "form_field":
                // As with the other tool cases, activating the tool and opening its side page go
                // together.
                ActivateTool(TField); WinOpenFieldPage();
                result = "Das Formularfeld-Werkzeug ist aktiv.";
                break;
            case "from_office":
                FromOffice_Click(null!, new RoutedEventArgs());
                result = "Die Auswahl der Office-Datei wurde geöffnet.";
                break;
            case "from_images":
                FromImages_Click(null!, new RoutedEventArgs());
                result = "Die Auswahl der Bilder wurde geöffnet.";
                break;
            case "export":
                WinOpenExportPage();
                result = "Die Exportieren-Seite wurde geöffnet.";
                break;
            case "pdfa":
                SaveAs_Click(null!, new RoutedEventArgs()); // der Speichern-unter-Dialog enthält die PDF/A-Option
                result = "Der Speichern-unter-Dialog mit PDF/A-Option wurde geöffnet.";
                break;
            case "edit_text":
                ActivateTool(TEdit); WinOpenTextPage();
                result = "„Text bearbeiten“ ist aktiv. Klicke auf einen Absatz.";
                break;
            case "annotate_highlight":
                // Each annotation case passes the side page a title, an icon name and a usage hint
                // that match the tool.
                ActivateTool(THighlight); WinOpenAnnotPage("Markieren", "highlighter", "Bereich mit der Maus aufziehen.");
                result = "Das Markieren-Werkzeug ist aktiv.";
                break;
            case "annotate_rect":
                ActivateTool(TRect); WinOpenAnnotPage("Rahmen", "square", "Rechteck mit der Maus aufziehen.");
                result = "Das Rahmen-Werkzeug ist aktiv.";
                break;
            case "annotate_note":
                ActivateTool(TNote); WinOpenAnnotPage("Notiz", "sticky-note", "Auf die Stelle klicken und den Notiztext eingeben.");
                result = "Das Notiz-Werkzeug ist aktiv.";
                break;
            case "annotate_text":
                ActivateTool(TText); WinOpenAnnotPage("Text", "type", "Auf die Stelle klicken und den Text eingeben.");
                result = "Das Text-Werkzeug ist aktiv.";
                break;
            case "annotate_ink":
                ActivateTool(TInk); WinOpenAnnotPage("Freihand", "pen-line", "Mit gedrückter Maustaste zeichnen.");
                result = "Das Freihand-Werkzeug ist aktiv.";
                break;
            case "annotate_sign":
                ActivateTool(TSign); WinOpenSignPage();
                result = "Das Unterschreiben-Werkzeug ist aktiv.";
                break;
            // Unknown tool names get a refusal instead of an exception, so the chat always
            // receives an answer.
            default:
                result = "Diese Aktion kann Norsavio nicht ausführen.";
                break;
        }
        // The single exit point for every branch of the switch, so exactly one reply is posted per
        // action.
        AddAiMessage(false, result, null);
    }

    /// <summary>
    /// Click targets of the buttons that the ribbon adds only when IsMkPro is true.
    /// </summary>
    private void Mk_InvoiceSplit_Click(object? s, RoutedEventArgs e) => WinOpenInvoiceSplitDialog();
    private void Mk_EstReceipts_Click(object? s, RoutedEventArgs e) => WinOpenElsterDialog();
}
