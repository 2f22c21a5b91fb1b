/*
 * Drives two window tools: splitting a scanned PDF stack into separate invoices, and interleaving
 * separately scanned front and back pages. For the invoice tool, PickInvoiceStack only loads the
 * file and records a snapshot of the displayed document. AnalyzeInvoiceAsync then builds `_inv` on
 * the thread pool, and a run counter lets only the newest run publish its result.
 * RunInvoiceAiAsync adds AI cut proposals, and RunInvoiceSave writes the groups to disk. Both
 * compare `_invDocBytes` with AngezeigteBytes() and only rebuild the dialog if the displayed
 * document changed. The duplex dialog is rebuilt entirely whenever its reverse option changes, and
 * its preview comes from DuplexTokens.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Rendering;
using Avalonia.Styling;
using Avalonia.Threading;
using Norsavio.Core;
using Norsavio.Core.Ai;

#nullable enable

namespace Norsavio;

public partial class MainWindow
{
    private async Task ZeigeInvSeite(int start)
    {
        // A local copy keeps the render callback on the same result even if `_inv` is replaced
        // while the preview is open.
        var inv = _inv;
        if (inv is null || inv.Pages.Count == 0) return;
        int n = inv.Pages.Count;
        PdfEngine? seiteEngine = null;
        try
        {
            // A start outside the range is clamped, e.g. start 12 with 5 pages opens page 4; n is
            // at least 1 here because empty results returned earlier.
            await PagePreview.Show(this, n, Math.Clamp(start, 0, n - 1),
                i =>
                {
                    try
                    {
                        if (inv.Source.Length == 0) return null;
                        // The preview position is clamped and then mapped to the page's Index,
                        // which is the page number used by the PDF engine.
                        int origI = inv.Pages[Math.Clamp(i, 0, n - 1)].Index;
                        // Die PDF-Engine wird erst beim ersten Seitenaufruf geöffnet
                        // und für alle weiteren Seiten wiederverwendet.
                        seiteEngine ??= new PdfEngine(inv.Source);
                        var (sw, sh) = seiteEngine.PageSize(origI);
                        // The height is fixed at 1500 and the width follows the page's aspect
                        // ratio; e.g. 595 × 842 gives 1500 * 595 / 842 = 1059. Math.Max guards
                        // against a zero height and a zero width.
                        int rh = 1500, rw = Math.Max(1, (int)(rh * sw / Math.Max(1, sh)));
                        // Any render failure falls into the catch and yields null, so a single
                        // broken page does not end the preview.
                        var pix = seiteEngine.Render(origI, rw, rh);
                        return ToBitmap(pix, rw, rh);
                    }
                    catch { return null; }
                });
        }
        finally { seiteEngine?.Dispose(); }
    }

    private async Task PickInvoiceStack()
    {
        // Bewusst kein schwerer Analyse-Lauf im Klick-Event.
        var files = await PickFiles(L.T("Stapel-PDF wählen"), false, PdfType);
        // A cancelled file picker leaves all previous state untouched.
        if (files.Count == 0) return;
        try
        {
            // The old result is cleared before reading, so the dialog does not show a stale
            // analysis for the new file.
            _inv = null;
            byte[] bytes = await File.ReadAllBytesAsync(files[0]);
            _invSourceBytes = bytes;
            _invSourceName = System.IO.Path.GetFileName(files[0]);
            _invRunning = false;
            // This snapshot lets later actions detect that the displayed document has changed
            // since the stack was picked.
            _invDocBytes = AngezeigteBytes();
            WinOpenInvoiceSplitDialog();
        }
        catch (Exception ex) { await Error(ex); }
    }

    private async Task RunInvoiceAiAsync()
    {
        // `_invAiRunning` blocks a second concurrent AI pass; the finally below always resets it,
        // including on early return or exception.
        if (_inv is null || _invAiRunning) return;
        // Ohne Sende-Freigabe keine Datenübertragung – die lokale Erkennung bleibt nutzbar.
        if (!Auth.MkAiAutoEnable.AllowsSend())
            return;
        // If the displayed document changed, only the dialog is rebuilt and no request is sent.
        if (_invDocBytes != AngezeigteBytes()) { WinOpenInvoiceSplitDialog(); return; }
        _invAiRunning = true;
        try
        {
            var engine = AiProviders.Create("gtools-kanzlei");
            // Returning here skips the dialog rebuild at the end, because the return leaves the
            // method after the finally.
            if (engine is null) return;
            Info(L.T("KI prüft die unklaren Grenzen …"));
            // Kein ConfigureAwait(false): der Folgecode muss auf dem UI-Thread laufen.
            var proposals = await InvoiceAi.SuggestCutsAsync(_inv, engine, false);
            foreach (var cut in proposals)
            {
                // Only cuts from 0 to Count − 2 are accepted; with 10 pages that is 0–8, and
                // anything else from the AI is silently dropped.
                if (cut < 0 || cut >= _inv.Pages.Count - 1) continue;
                _inv.Cuts.Add(cut);
                // The reason list for a cut is created on first use and then shared with any other
                // reasons for that cut.
                if (!_inv.Reasons.TryGetValue(cut, out var rs))
                    _inv.Reasons[cut] = rs = new System.Collections.Generic.List<string>();
                rs.Add("KI: hier beginnt eine neue Rechnung");
            }
            Info(proposals.Count == 0
                ? L.T("KI: keine zusätzlichen Trennungen vorgeschlagen.")
                : string.Format(L.T("KI schlägt {0} zusätzliche Trennung(en) vor."), proposals.Count));
        }
        catch { /* KI-Vorschläge sind optional */ }
        finally { _invAiRunning = false; }
        // Reached after success or a swallowed AI error, so the dialog always reflects the
        // proposals actually added.
        WinOpenInvoiceSplitDialog();
    }

    private async Task AnalyzeInvoiceAsync(string name)
    {
        var bytes = _invSourceBytes!;
        // Each run captures its own id, and any newer run makes older ones stale. The unchecked
        // increment wraps instead of throwing on overflow.
        var runId = unchecked(++_invRunId);
        var cts = new CancellationTokenSource();
        // The source is published in `_toolCts` so the run can be cancelled from outside through
        // that field.
        _toolCts = cts;
        var ct = cts.Token;
        try
        {
            var progress = new Progress<InvoiceSplitResult.Progress>(p =>
            {
                // Progress<T> reports through the context it was created on. The running flag is
                // cleared as soon as the current run reports completion, even before the result
                // arrives.
                if (p.Done >= p.Total && runId == _invRunId) _invRunning = false;
            });
            // Analyse auf dem Thread-Pool, damit der UI-Thread frei bleibt.
            var res = await Task.Run(
                () => InvoiceSplitResult.Analyze(bytes, name, true, ct, progress),
                ct);
            // A result from a superseded run is discarded so it cannot overwrite the newer run's
            // state.
            if (runId != _invRunId) return;
            _inv = res;
            // The initial selection is page 4, capped at the last page; e.g. 3 pages select 2, 10
            // pages select 4, and 0 pages select 0.
            _invSelected = Math.Min(4, Math.Max(0, res.Pages.Count - 1));
        }
        catch (OperationCanceledException)
        {
            if (runId == _invRunId) Info(L.T("Rechnungsanalyse abgebrochen."));
        }
        catch (Exception ex) { if (runId != _invRunId) return; _inv = null; _invSourceBytes = null; _invSourceName = null; await Error(ex); }
        finally
        {
            cts.Dispose();
            // The field is cleared only if it still holds this run's source, so a newer run's
            // token stays cancellable.
            if (ReferenceEquals(_toolCts, cts)) _toolCts = null;
            if (runId == _invRunId)
            {
                _invRunning = false;
                // Offenen Dialog mit dem Ergebnis neu aufbauen.
                var src = _toolLayer;
                // The rebuild is queued via Post only while the tool layer is visible, so a closed
                // dialog is not reopened.
                if (src is not null && src.IsVisible)
                    Dispatcher.UIThread.Post(WinOpenInvoiceSplitDialog);
            }
        }
    }

    // Beispielstapel für Vorschau und Screenshots.
    private InvoiceSplitResult DemoInvoice(int pages)
    {
        // The name falls back to a fixed sample name when no document path is set.
        var r = new InvoiceSplitResult { Name = string.IsNullOrWhiteSpace(_path) ? "Scan_Rechnungsstapel_2024" : Path.GetFileNameWithoutExtension(_path) };
        for (int i = 0; i < pages; i++)
        {
            var p = new InvoicePage { Index = i };
            // Every three consecutive pages form one invoice block; block 2 and all later blocks
            // share the last firm and number.
            int block = i / 3;
            string firm = block switch { 0 => "Musterwerk GmbH", 1 => "Beispiel Media AG", _ => "Testhaus e.K." };
            string no = block switch { 0 => "2024-0815", 1 => "2024-0816", _ => "2024-0817" };
            // Page 6 becomes a blank separator only when there are more than 6 pages; for exactly
            // 7 pages that is the last page.
            if (i == Math.Min(6, pages - 1) && pages > 6)
            {
                p.Leer = true; p.Ink = 0.001; p.Features = new InvoiceFeatures { Leer = true };
            }
            else
            {
                // pg runs 1, 2, 3 within each block. The middle page of each block is marked as
                // OCR'd.
                int pg = i % 3 + 1;
                p.Ink = 0.08; p.Ocr = (i % 3 == 1);
                p.Features = new InvoiceFeatures
                {
                    Text = $"Rechnung {firm} Nr. {no}",
                    KopfText = "Rechnung\n" + firm,
                    Leer = false, Number = no, PageNumber = (pg, 3), HeadlineInvoice = true,
                    Date = "11.11.2026", Amount = "1.234,56",
                    Lines = new List<InvoiceLine> { new(0.08, "Rechnung"), new(0.18, firm) }
                };
            }
            r.Pages.Add(p);
        }
        // For 9 pages: invoices at 0–2 and 3–5, blank page 6 skipped, pages 7–8 as "page 2/3 of
        // 3", and page 4 flagged as unsure. Rebuild is called only after all sets are filled.
        if (pages > 3) r.Cuts.Add(3);
        if (pages > 6) r.Cuts.Add(6);
        if (pages > 5) r.Unsure.Add(4);
        if (pages > 6) r.Skip.Add(6);
        r.Rebuild();
        return r;
    }

    private Border InvoicePageControl(InvoicePage p, int idx, double w, double h, bool large)
    {
        if (p.Thumbnail is { Length: > 0 })
        {
            try
            {
                // Miniaturen werden pro Seite einmal dekodiert und gecacht.
                Avalonia.Media.Imaging.Bitmap b;
                // The cache is keyed by idx, not by page, so any page shown under the same idx
                // reuses the decoded bitmap.
                if (!_invBitmaps.TryGetValue(idx, out b!))
                {
                    b = new Avalonia.Media.Imaging.Bitmap(new System.IO.MemoryStream(p.Thumbnail));
                    _invBitmaps[idx] = b;
                }
                return new Border
                {
                    Width = w,
                    Height = h,
                    Background = Avalonia.Media.Brushes.White,
                    BorderBrush = new Avalonia.Media.SolidColorBrush(
                        Avalonia.Media.Color.Parse(p.Leer ? "#CBD5E1" : p.OcrFailed ? "#F59E0B" : "#D1D5DB")),
                    BorderThickness = new Avalonia.Thickness(1),
                    CornerRadius = new Avalonia.CornerRadius(4),
                    Child = new Avalonia.Controls.Image
                    {
                        Source = b,
                        Stretch = Avalonia.Media.Stretch.Uniform
                    }
                };
            }
            catch { /* Fallback: gezeichnete Platzhalterseite unten */ }
        }
        // The placeholder is drawn from the page's features when there is no usable thumbnail.
        string bg = p.Leer ? "#F8FAFC" : "#FFFFFF";
        string brd = p.Leer ? "#CBD5E1" : "#D1D5DB";
        var stack = new StackPanel { Spacing = large ? 6 : 2 };
        if (p.Leer)
        {
            stack.Children.Add(Txt(L.T("Leerseite"), large ? 15 : 7.5, true, false, "#64748B"));
            stack.Children.Add(Txt(L.T("Trennblatt"), large ? 10.5 : 5.8, false, false, "#94A3B8"));
        }
        else
        {
            stack.Children.Add(new Border { Height = large ? 5 : 3, Width = large ? 44 : 21, CornerRadius = new CornerRadius(2), HorizontalAlignment = HorizontalAlignment.Left,
                Background = new SolidColorBrush(Color.Parse("#0891B2")) });
            stack.Children.Add(Txt(L.T("Rechnung"), large ? 17 : 7.5, true, false, "#111827"));
            string firm = InvoiceSplitResult.FirmName(p.Features);
            if (!string.IsNullOrEmpty(firm)) stack.Children.Add(Txt(firm, large ? 10.5 : 5.7, false, false, "#374151"));
            // These are filler text lines: 4 in the large view, 3 otherwise, with the last one
            // shorter.
            for (int i = 0; i < (large ? 4 : 3); i++)
                stack.Children.Add(new Border { Height = large ? 2 : 1.4, Width = large ? (i == 3 ? 78 : 104) : (i == 2 ? 37 : 47), HorizontalAlignment = HorizontalAlignment.Left,
                    Background = new SolidColorBrush(Color.Parse("#E5E7EB")) });
            if (!string.IsNullOrEmpty(p.Features.Number)) stack.Children.Add(Txt(L.T("Nr. ") + p.Features.Number, large ? 9.5 : 5.4, false, false, "#6B7280"));
            // PageNumber holds a page/total pair; it is shown only when the analysis found one.
            if (p.Features.PageNumber is { } pn) stack.Children.Add(Txt(string.Format(L.T("Seite {0} von {1}"), pn.Item1, pn.Item2), large ? 9.5 : 5.4, false, false, "#6B7280"));
        }
        return new Border
        {
            Width = w,
            Height = h,
            Background = new SolidColorBrush(Color.Parse(bg)),
            BorderBrush = new SolidColorBrush(Color.Parse(brd)),
            BorderThickness = new Avalonia.Thickness(1), CornerRadius = new Avalonia.CornerRadius(4),
            Padding = new Avalonia.Thickness(large ? 12 : 5),
            Child = stack
        };
    }

    private async Task RunInvoiceSave()
    {
        if (_inv is null) return;
        // A changed displayed document blocks saving and only rebuilds the dialog.
        if (_invDocBytes != AngezeigteBytes()) { WinOpenInvoiceSplitDialog(); return; }
        // Screenshot mode returns before the folder picker, so nothing is written.
        if (ShotMode) { Info(L.T("Screenshot-Modus: Es wird nichts gespeichert.")); return; }
        if (_inv.Groups.Count == 0) { Info(L.T("Keine Rechnung erkannt.")); return; }
        string? outDir = await PickFolder(L.T("Zielordner für die Rechnungen"));
        if (outDir is null) return;
        try
        {
            // The dialog closes only after Save returns. On an exception it stays open and the
            // error is shown.
            var files = _inv.Save(outDir);
            CloseToolDialog();
            Info(string.Format(L.T("{0} Rechnung(en) gespeichert in {1}"), files.Count, outDir));
        }
        catch (Exception ex) { await Error(ex); }
    }

    // ================================================================= Duplex
    private void OpenDuplexDialog(bool demo = false)
    {
        // Duplex inputs may be preloaded before the counts below are read.
        TryLoadDuplexFromEnv();
        // The count comes from the loaded PDF, else 5 in demo or screenshot mode, else 0; the back
        // count follows the same rule.
        int front = _duplexFront != null ? _duplexFrontCount : (demo || ShotMode ? 5 : 0);
        int back = _duplexBack != null ? _duplexBackCount : (demo || ShotMode ? 5 : 0);
        string fp = _duplexFrontPath;
        string bp = _duplexBackPath;
        // Sample file names are shown only in screenshot mode and only for sides with no file
        // loaded.
        if (ShotMode && _duplexFront == null) fp = "Scan_Vorderseiten.pdf";
        if (ShotMode && _duplexBack == null) bp = "Scan_Rueckseiten.pdf";

        var f = new StackPanel { Spacing = 12, Margin = new Thickness(22, 15, 22, 17) };
        f.Children.Add(HintBox("files", L.T("Vorderseiten (1, 3, 5 …) und Rückseiten eines Scanners ohne Duplex verschränken. Das Ergebnis wechselt Vorder- und Rückseite.")));

        // Ablage statt Dateipfad tippen.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,42,*"), ColumnSpacing = 0 };
        row.Children.Add(DuplexZone(true, L.T("Vorderseiten-PDF"), L.T("Seite 1, 3, 5 … in der richtigen Reihenfolge"), fp, front));
        var arrow = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Spacing = 3 };
        arrow.Children.Add(new Border { Classes = { "pfmockpanel" }, Width = 34, Height = 34, CornerRadius = new CornerRadius(17), Child = LIcon("combine", 17, 1.8, "#0891B2") });
        Grid.SetColumn(arrow, 1); row.Children.Add(arrow);
        var back2 = DuplexZone(false, L.T("Rückseiten-PDF"), L.T("Gerade Seiten (2, 4, 6 …) – oft in umgekehrter Reihenfolge eingezogen"), bp, back);
        Grid.SetColumn(back2, 2); row.Children.Add(back2);
        f.Children.Add(row);

        var rev = new CheckBox { Content = L.T("Rückseiten in umgekehrter Reihenfolge"), IsChecked = _duplexReverse,
            Margin = new Thickness(1, 0, 0, 0) };
        // Toggling rebuilds the whole dialog with the same demo flag, so the preview is always
        // recomputed from `_duplexReverse`.
        rev.IsCheckedChanged += (_, _) => { _duplexReverse = rev.IsChecked == true; OpenDuplexDialog(demo); };
        f.Children.Add(rev);

        // Seitenfolgen per Pill-Vorschau statt als freier Text.
        f.Children.Add(Section(L.T("Vorschau")));
        var preview = new Border { Classes = { "pfmockpanel" }, Padding = new Thickness(12, 10, 12, 10) };
        var pv = new StackPanel { Spacing = 7 };
        var final = DuplexTokens(front, back, _duplexReverse);
        var pills = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        foreach (var tok in final)
        {
            // Tokens from DuplexTokens start with "V" for fronts and "R" for backs, which picks
            // the pill colours.
            bool isFront = tok.StartsWith("V", StringComparison.Ordinal);
            var pill = Pill(tok, isFront ? "#DBEAFE" : "#FCE7F3", isFront ? "#2563EB" : "#BE185D", 10.5);
            pill.Margin = new Thickness(0, 0, 5, 5);
            pills.Children.Add(pill);
        }
        pv.Children.Add(pills);
        pv.Children.Add(Txt(string.Format(L.T("Ergebnis: Vorderseite → Rückseite → Vorderseite …  ·  {0} Seiten"), final.Count), 11));
        preview.Child = pv;
        f.Children.Add(preview);

        // The hint appears only when both sides have pages and the counts differ.
        if (front > 0 && back > 0 && front != back)
            f.Children.Add(HintBox("help", L.T("Unterschiedliche Seitenzahl: überzählige Seiten werden am Ende angehängt."), "#B45309"));
        f.Children.Add(Txt(L.T("Die beiden PDFs bleiben lokal auf diesem Rechner."), 11));
        // The dialog is 800 wide; its main action runs WinDuploMergeClicked.
        ShowToolDialog(L.T("Duplex-Scan"), L.T("Vorder- und Rückseiten zusammenführen – für Scanner ohne Duplex."),
                       800, f, L.T("Zusammenführen"), WinDuploMergeClicked);
    }

    // Karte für eine der beiden Eingabe-PDFs mit Dateiauswahl.
    private Control DuplexZone(bool front, string title, string hint, string path, int count)
    {
        string accent = front ? "#0891B2" : "#BE185D";
        string tint = front ? "#ECFEFF" : "#FDF2F8";
        var v = new StackPanel { Spacing = 7 };
        var head = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        head.Children.Add(new Border { Width = 34, Height = 34, CornerRadius = new CornerRadius(9), Background = new SolidColorBrush(Color.Parse(tint)), Child = LIcon(front ? "file-text" : "files", 18, 1.8, accent) });
        var meta = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 280 };
        meta.Children.Add(Txt(title, 14.5, true, false));
        meta.Children.Add(Txt(hint, 10.5));
        head.Children.Add(meta);
        v.Children.Add(head);

        // Without a path, a prompt is shown in grey instead of a file name, and the page count is
        // omitted.
        string name = string.IsNullOrEmpty(path) ? L.T("Noch keine Datei gewählt") : Path.GetFileName(path);
        var drop = new Border { Background = new SolidColorBrush(Color.Parse("#FFFFFF")),
            BorderBrush = new SolidColorBrush(Color.Parse(accent)), BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new CornerRadius(9), Padding = new Thickness(11, 9, 11, 9), MinHeight = 62,
            Child = new StackPanel { Spacing = 2, Children = {
        Txt(name, 12, true, false, string.IsNullOrEmpty(path) ? "#6B7280" : "#111827"),
        Txt(string.IsNullOrEmpty(path) ? L.T("PDF hier ablegen oder auswählen") : count + " " + L.T("Seiten") + " · PDF", 10.5)
                    } } };
        v.Children.Add(drop);
        var choose = new Button { Content = L.T("Datei wählen …"), Classes = { "pfbtn" }, HorizontalAlignment = HorizontalAlignment.Left };
        // Each zone passes its own side to the picker, so the two zones never share a selection.
        choose.Click += (_, _) => PickDuplexFile(front);
        v.Children.Add(choose);
        v.Children.Add(Txt(L.T("Nur die Vorderseiten bzw. nur die Rückseiten wählen."), 9.5));
        return new Border { Classes = { "pfmockpanel" }, CornerRadius = new CornerRadius(11), Padding = new Thickness(13, 11, 13, 12), Child = v };
    }

    /// <summary>
    /// Verschränkt vordere und hintere Seitenfolge zu V1, R1, V2, R2, … für die Pill-Vorschau.
    /// </summary>
    private static List<string> DuplexTokens(int frontCount, int backCount, bool reverse)
    {
        // With reverse set, the back indices run downwards; e.g. front 3, back 2, reverse gives
        // V1, R2, V2, R1, V3.
        var bseq = reverse ? Enumerable.Range(0, backCount).Reverse().ToList() : Enumerable.Range(0, backCount).ToList();
        var ordnung = new List<string>();
        // The loop runs to the longer side, so extra pages of either side are appended at the end.
        // The total is always front + back.
        int len = Math.Max(frontCount, bseq.Count);
        for (int i = 0; i < len; i++)
        {
            if (i < frontCount) ordnung.Add("V" + (i + 1));
            if (i < bseq.Count) ordnung.Add("R" + (bseq[i] + 1));
        }
        return ordnung;
    }

}
