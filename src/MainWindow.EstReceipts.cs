/*
 * Handles receipts in the main window. Files or folders come in through the picker or
 * drag-and-drop. Images are turned into PDF bytes, pages can be straightened, and each file joins
 * `_estFiles` with size and page estimates. RunEstWorkflow checks the options, can split
 * multi-receipt PDFs, and builds pipeline items in `_estItems` (text, OCR fallback, optional AI,
 * duplicate marking); it stops while any item needs review and otherwise lets SaveEstResults write
 * the files, compressed or not, into sorted subfolders. Adding paths clears `_estItems`,
 * `_estResults` and `_estNotice`, so the next run prepares again; the last method drops
 * invoice-split state when the shown document changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Input;
using Norsavio.Auth;
using Norsavio.Core;
using Norsavio.Core.Ai;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Norsavio;

public partial class MainWindow : Window
{
    /// <summary>Kompakte Hardlimit-Anzeige.</summary>
    private Control LimitCard(string caption, string limit, string now, string next, string label,
                              long actual, long expected, long max, bool after)
    {
        // EstStatus derives the pill text, fill and dot from the actual, expected and max values
        // and the after flag. The card stacks the caption, the limit, the "now → next" change and
        // that pill.
        var (text, fill, dot) = EstStatus(actual, expected, max, after);
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(Txt(caption, 11, muted: true));
        stack.Children.Add(Txt(limit, 13.5, bold: true));
        stack.Children.Add(Txt($"{now}  →  {next}", 11, muted: true));
        stack.Children.Add(Pill(text, fill, dot, 9.5));
        var card = new Border { Classes = { "pfmockpanel" }, Padding = new Thickness(12, 9, 12, 9), Child = stack };
        return card;
    }

    /// <summary>Einen Beleg unter dem Namen in die Arbeitsliste aufnehmen (Groesse und Seitenzahl einlesen).</summary>
    private void AddEstBytes(string name, string? path, byte[] bytes)
    {
        // Only entries that have a path are compared, ignoring case. Split parts carry a null path
        // and are never dropped here, while re-adding an existing file returns without any
        // message.
        if (_estFiles.Any(f => f.Path != null && path != null && string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase))) return;
        try
        {
            // MaxPage is the largest estimated page size, or 0 when there are none. If reading the
            // PDF throws, the error is shown through Info with the file name, and the file is not
            // added.
            var sizes = Norsavio.Core.EstBelege.EstimatePageSizes(bytes);
            var pages = Norsavio.Core.PdfOps.PageCount(bytes);
            var f = new EstUiFile
            {
                Name = name, Path = path, Bytes = bytes, Size = bytes.Length, Pages = pages,
                PageSizes = sizes, MaxPage = sizes.Length == 0 ? 0 : sizes.Max(),
            };
            f.Estimate = Norsavio.Core.EstBelege.Estimate(f.Size, f.Pages, f.MaxPage);
            _estFiles.Add(f);
        }
        catch (Exception ex) { Info(string.Format(L.T("{0}: {1}"), name, ex.Message)); }
    }

    /// <summary>
    /// Adds four fixed entries through AddEstFile.
    /// </summary>
    private void AddEstDemo()
    {
        AddEstFile("ESt_2024_Anlage_Vorsorge.pdf", 12, 6_400_000L, 440_000L);
        AddEstFile("ESt_2024_Belege_Arbeitsmittel.pdf", 9, 5_800_000L, 390_000L);
        AddEstFile("ESt_2024_Reisekosten.pdf", 14, 11_200_000L, 520_000L);
        AddEstFile("ESt_2024_Spendenbescheinigung.pdf", 3, 1_400_000L, 310_000L);
    }

    private async Task AddEstFiles()
    {
        // The pattern list starts with "*.pdf", followed by "*." plus each entry of
        // EstBildEndungen.
        var files = await PickFiles(L.T("ESt-Belege wählen"), true,
            new FilePickerFileType(L.T("PDF und Bilder"))
            {
                Patterns = new[] { "*.pdf" }.Concat(EstBildEndungen.Select(b => "*." + b)).ToArray()
            });
        // An empty selection still reaches the reset at the end of AddEstPaths.
        await AddEstPaths(files);
    }

    private async Task AddEstPaths(IEnumerable<string> pfade)
    {
        // Ordner aufloesen (nur der oberste, PDFs):
        var zuLesen = new List<string>();
        // A folder expands only to the PDFs directly inside it, not to subfolders or images.
        // Listing errors are swallowed, so one unreadable folder does not stop the others. Paths
        // that are neither a folder nor a file are dropped.
        foreach (var pfad in pfade)
        {
            if (Directory.Exists(pfad))
            {
                try { zuLesen.AddRange(Directory.GetFiles(pfad, "*.pdf")); } catch { }
            }
            else if (File.Exists(pfad)) zuLesen.Add(pfad);
        }

        foreach (var pfad in zuLesen)
        {
            // The extension is lower-cased without its dot, so "Scan.PDF" gives "pdf". Anything
            // that is neither "pdf" nor an image extension is skipped.
            var ext = (Path.GetExtension(pfad) ?? "").TrimStart('.').ToLowerInvariant();
            bool bild = EstBildEndungen.Contains(ext);
            if (!bild && ext != "pdf") continue;
            try
            {
                // Each image becomes a one-file PDF, so every later step only sees PDF bytes.
                var bytes = bild ? Norsavio.Core.PdfOps.ImagesToPdf(new[] { pfad })
                                 : await File.ReadAllBytesAsync(pfad);
                // Straightening needs the option and local OCR. It runs off the UI thread, and the
                // bytes are replaced only when at least one page was rotated.
                if (_estDrehen && Norsavio.Core.PdfTools.LocalOcrAvailable())
                {
                    var (gedreht, dr) = await Task.Run(() => Norsavio.Core.EstBelege.GeradeDrehen(bytes, true));
                    if (dr.Count > 0) { bytes = gedreht; Info(string.Format(L.T("{0}: {1} Seite(n) gerade gedreht."), Path.GetFileName(pfad), dr.Count)); }
                }
                // An error on one file is shown and the loop moves on to the next file.
                AddEstBytes(Path.GetFileName(pfad), pfad, bytes);
            }
            catch (Exception ex) { await Error(ex); }
        }
        // The file list has changed, so prepared items, results and the notice are cleared;
        // RunEstWorkflow then prepares again instead of saving stale items.
        _estResults = null;
        _estItems = null;
        _estNotice = null;
        RefreshEstEstimates();
        WinOpenElsterDialog();
    }

    /// <summary>Ziehen aus dem Dateimanager auf die Arbeitsliste oder den Aktionsbereich legt Belege ab.</summary>
    private void EnableEstDrop(Control ziel)
    {
        // Copy is offered only when the drag carries at least one file. Direct and bubble routing
        // let drops on child controls count as well.
        DragDrop.SetAllowDrop(ziel, true);
        ziel.AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            e.DragEffects = (e.DataTransfer.TryGetFiles() is { } f && f.Any())
                ? DragDropEffects.Copy : DragDropEffects.None;
            ((RoutedEventArgs)e).Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        ziel.AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            e.Handled = true;
            // Only items with a local path are kept. When none remain, nothing happens and no
            // reset takes place.
            var wege = (e.DataTransfer.TryGetFiles() ?? Array.Empty<IStorageItem>())
                .Select(f => f.TryGetLocalPath()).Where(p => !string.IsNullOrEmpty(p)).Select(p => p!).ToList();
            if (wege.Count == 0) return;
            await AddEstPaths(wege);
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Only stores the text and its kind, with "warn" as the default; callers call
    /// WinOpenElsterDialog afterwards.
    /// </summary>
    private void EstNotice(string text, string kind = "warn")
    {
        _estNotice = text;
        _estNoticeKind = kind;
    }

    /// <summary>
    /// The anchor is captured before posting. Loaded priority makes the scroll run after layout,
    /// and then the view moves a further 150 down. Any exception there is ignored.
    /// </summary>
    private void EstScrollToReview()
    {
        if (_estReviewAnchor == null) return;
        var anchor = _estReviewAnchor;
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                anchor.BringIntoView();
                if (_toolScroll != null) _toolScroll.Offset = _toolScroll.Offset + new Avalonia.Vector(0, 150);
            }
            catch { }
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Recomputes from the stored size, page count and max page without reading the bytes again.
    /// </summary>
    private void RefreshEstEstimates()
    {
        foreach (var f in _estFiles) f.Estimate = Norsavio.Core.EstBelege.Estimate(f.Size, f.Pages, f.MaxPage);
    }

    private async Task RunEstWorkflow()
    {
        // Ignored while SaveEstResults has `_estRunning` set.
        if (_estRunning) return;
        if (_estFiles.Count == 0)
        {
            EstNotice(L.T("Bitte zuerst mindestens einen Beleg hinzufügen."));
            Info(L.T("Bitte zuerst mindestens einen Beleg hinzufügen."));
            WinOpenElsterDialog();
            return;
        }
        // At least one of split, sort or compress must be on.
        if (!_estSplit && !_estSort && !_estCompress)
        {
            EstNotice(L.T("Bitte mindestens eine Option wählen (Trennen, Sortieren oder Komprimieren)."));
            Info(L.T("Bitte mindestens eine Option wählen (Trennen, Sortieren oder Komprimieren)."));
            WinOpenElsterDialog();
            return;
        }

        // Items are prepared but still have open review decisions, so the run stops and scrolls to
        // the review section instead of saving.
        if (_estItems != null && Norsavio.Core.EstSort.EstPipeline.ReviewItems(_estItems).Count > 0)
        {
            var n = Norsavio.Core.EstSort.EstPipeline.ReviewItems(_estItems).Count;
            EstNotice(string.Format(L.T("{0} Beleg(e) brauchen eine Entscheidung – bitte unten den Ordner wählen oder überspringen."), n));
            WinOpenElsterDialog();
            EstScrollToReview();
            Info(L.T("Bitte alle Belege prüfen (Ordner wählen oder überspringen)."));
            return;
        }
        // Preparation happens only while no items exist. After the review is resolved, a second
        // run goes straight to saving. Splitting runs first because PrepareEstItems reads
        // `_estFiles`, which SplitEstFiles rebuilds.
        if (_estItems == null)
        {
            await ShowEstBusy(L.T("Belege werden getrennt und geprüft …"));
            try
            {
                if (_estSplit) await SplitEstFiles();
                _estItems = await PrepareEstItems();
                if (Norsavio.Core.EstSort.EstPipeline.ReviewItems(_estItems).Count > 0)
                {
                    EstNotice(string.Format(L.T("{0} Beleg(e) brauchen eine Entscheidung – bitte unten den Ordner wählen oder überspringen."), Norsavio.Core.EstSort.EstPipeline.ReviewItems(_estItems).Count));
                    WinOpenElsterDialog();
                    EstScrollToReview();
                    Info(L.T("Bitte alle Belege prüfen (Ordner wählen oder überspringen)."));
                    return;
                }
            }
            catch (Exception ex) { await Error(ex); return; }
            finally { BusyEnde(); }
        }
        // Screenshot mode stops before the folder dialog, so nothing is written.
        if (ShotMode) { Info(L.T("Screenshot-Modus: Es wird nichts gespeichert.")); return; }
        await SaveEstResults();
    }

    /// <summary>
    /// Takes a snapshot, clears the list and adds everything back through AddEstBytes. Each
    /// original returns either whole or as its parts. On a read error, or with empty bytes, the
    /// entry is kept without analysis.
    /// </summary>
    private async Task SplitEstFiles()
    {
        var liste = _estFiles.ToList();
        _estFiles.Clear();
        _estResults = null;
        foreach (var f in liste)
        {
            byte[] bytes;
            try { bytes = f.Bytes ?? (f.Path != null ? await File.ReadAllBytesAsync(f.Path) : Array.Empty<byte>()); }
            catch (Exception ex) { await Error(ex); AddEstBytes(f.Name, f.Path, f.Bytes ?? Array.Empty<byte>()); continue; }
            if (bytes.Length == 0) { AddEstBytes(f.Name, f.Path, bytes); continue; }
            try
            {
                var ergebnis = InvoiceSplitResult.Analyze(bytes, f.Name, _estOcr);
                var belege = ergebnis.ExtractGroups();
                // With zero or one group the original file is kept, together with its path.
                if (belege.Count <= 1) { AddEstBytes(f.Name, f.Path, bytes); continue; }
                // Parts get a null path, so the path check in AddEstBytes never drops them.
                for (int i = 0; i < belege.Count; i++)
                {
                    // The name comes from the group's FileName when there is one. Otherwise the
                    // third part of "Belege.pdf" becomes "Belege-3.pdf". The name is then cleaned
                    // and gets ".pdf" if missing.
                    var name = i < ergebnis.Groups.Count ? ergebnis.Groups[i].FileName : "";
                    if (string.IsNullOrWhiteSpace(name)) name = $"{Path.GetFileNameWithoutExtension(f.Name)}-{i + 1}.pdf";
                    name = InvoiceSplitResult.SafeFileName(name);
                    if (!name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) name += ".pdf";
                    AddEstBytes(name, null, belege[i]); // geteilte Dateien haben keinen eigenen Pfad
                }
            }
            catch (Exception ex) { Info(string.Format(L.T("{0}: {1}"), f.Name, ex.Message)); AddEstBytes(f.Name, f.Path, bytes); }
        }
    }

    /// <summary>Belege fuer die Einordnung vorbereiten: Text lesen (bei Bedarf OCR), optional KI,
    /// und doppelte Belege zur Pruefung markieren.</summary>
    private async Task<List<Norsavio.Core.EstSort.EstPipelineItem>> PrepareEstItems()
    {
        var items = new List<Norsavio.Core.EstSort.EstPipelineItem>();
        foreach (var f in _estFiles)
        {
            byte[] bytes;
            try
            {
                bytes = f.Bytes ?? (f.Path != null ? await File.ReadAllBytesAsync(f.Path) : Array.Empty<byte>());
            }
            catch { bytes = f.Bytes ?? Array.Empty<byte>(); }
            // Read bytes are cached on the file, so later steps do not read the disk again.
            if (f.Bytes == null && bytes.Length > 0) f.Bytes = bytes;

            // Text für Erkennung: reiner Text, bei Bedarf OCR
            string text = "";
            // Text is extracted only when sorting. OCR in German is tried only when the text is
            // shorter than 40 characters, the OCR option is on and local OCR is available; the OCR
            // output goes through the same text collection again.
            if (_estSort && bytes.Length > 0)
            {
                text = CollectDocumentText(bytes, 4000, 16000);
                if (_estOcr && text.Length < 40 && PdfTools.LocalOcrAvailable())
                {
                    try
                    {
                        var ocr = PdfTools.Ocr(bytes, "deu", false, out _, out _, null, default, 300);
                        if (ocr != null && ocr.Length > 0) text = CollectDocumentText(ocr, 4000, 16000);
                    }
                    catch { /* OCR im Zweifel kaputt = kein Text, nicht die Sortierung */ }
                }
            }
            // Split parts have no path of their own; their name and position make the key unique.
            items.Add(new Norsavio.Core.EstSort.EstPipelineItem { Name = f.Name, SourcePath = f.Path ?? $"{f.Name}#{items.Count}", Text = text ?? "", Bytes = bytes });
        }

        // KI-Schalter: der Nutzer schaltet mit dem Feature, solange die Datenfreigabe gilt.
        IAiProvider? ki = null;
        // AI needs sorting, the AI option and MkAiAutoEnable.AllowsSend(). If provider creation
        // throws, AI is switched off and the run goes on.
        bool kiAn = false;
        if (_estSort && _estAi && MkAiAutoEnable.AllowsSend())
        {
            try { ki = AiProviders.Create("gtools-kanzlei"); kiAn = ki != null; } catch { ki = null; kiAn = false; }
        }
        // `_estOpts` is stored without a token. Only the copy passed to Prepare carries the token,
        // which is valid only inside the using block.
        _estOpts = new Norsavio.Core.EstSort.EstPipelineOptions
        {
            Sort = _estSort,
            Threshold = AppSettings.EstThreshold,
            Objects = AppSettings.EstObjects,
            Learned = new Norsavio.Core.EstSort.EstLearnedStore(MkAiAutoEnable.SettingsDir()),
            AiEnabled = kiAn,
            Ai = kiAn ? ki : null,
        };
        using (var cts = new CancellationTokenSource())
        {
            // The 30-second limit applies only with AI on; without AI the token never cancels.
            if (_estOpts.AiEnabled) cts.CancelAfter(TimeSpan.FromSeconds(30));
            var optionen = new Norsavio.Core.EstSort.EstPipelineOptions
            {
                Sort = _estOpts.Sort,
                Threshold = _estOpts.Threshold,
                Objects = _estOpts.Objects,
                Learned = _estOpts.Learned,
                AiEnabled = _estOpts.AiEnabled,
                Ai = _estOpts.Ai,
                CancellationToken = cts.Token,
            };
            // Runs on the thread pool. The return value is ignored, and the results are read from
            // the items afterwards.
            await Task.Run(() => Norsavio.Core.EstSort.EstPipeline.Prepare(items, optionen));
        }

        // Doppelte markieren (gleicher Beleg liegt doppelt vor → eine Entscheidung).
        var gesehen = new Dictionary<string, int>(StringComparer.Ordinal);
        // The first item with a key is recorded. A later item with the same key is marked for
        // review with the first one's 1-based number, so if items 0 and 3 match, item 3 reads
        // "Duplikat von Beleg 1". A null key is skipped.
        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            var schl = Norsavio.Core.EstBelege.DuplikatSchluessel(it.Text);
            if (schl == null) continue;
            if (gesehen.TryGetValue(schl, out var voriger))
                it.Classification = it.Classification with { NeedsReview = true, Reason = $"Duplikat von Beleg {voriger+1} (gleiche Nummer, Datum und Betrag)" };
            else gesehen[schl] = i;
        }
        return items;
    }

    /// <summary>
    /// Without a target argument the folder dialog opens. Cancelling it returns before any state
    /// changes.
    /// </summary>
    private async Task SaveEstResults(string? zielUebergeben = null)
    {
        if (_estItems == null) return;
        // Ohne uebergebenes Ziel kommt der Ordnerdialog.
        string? folder = zielUebergeben ?? await PickFolder(L.T("Zielordner für die Belege"));
        if (folder == null) return;

        // `_toolCts` holds this source, so other code can cancel it. `_estRunning` is set back to
        // false on every exit below.
        _estRunning = true; _estResults = null;
        if (_estBar != null) _estBar.IsIndeterminate = false;
        var cts = new CancellationTokenSource();
        _toolCts = cts;
        WinOpenElsterDialog();
        var ct = cts.Token;
        var progress = new Progress<Norsavio.Core.EstBelege.Progress>(p =>
        {
            if (_estStatus != null) _estStatus.Text = p.Message;
            // The bar shows the middle of the current file: index 1 of 4 gives 1.5 / 4 = 0.375.
            // Math.Max avoids dividing by zero.
            if (_estBar != null) _estBar.Value = (p.FileIndex + 0.5) / Math.Max(1, p.FileCount);
        });
        try
        {
            // Zu schreibende Dateien: komprimiert oder unveraendert; ohne Sortieren flach im Zielordner.
            var payloads = new List<(Norsavio.Core.EstSort.EstPipelineItem item, byte[] bytes, bool changed)>();
            // One item without bytes stops the whole save before anything is written.
            if (_estCompress)
            {
                var docs = new List<Norsavio.Core.EstBelege.Document>();
                foreach (var it in _estItems)
                {
                    var bytes = it.Bytes ?? Array.Empty<byte>();
                    if (bytes.Length == 0) { _estRunning = false; Info(string.Format(L.T("{0} konnte nicht gelesen werden."), it.Name)); return; }
                    docs.Add(new Norsavio.Core.EstBelege.Document(it.Name, bytes));
                }
                var ergebnisse = await Task.Run(() => Norsavio.Core.EstBelege.Process(docs, _estOcr, ct, progress), ct);
                _estResults = ergebnisse;
                // Results are paired with items and files by index, up to the shorter count. File
                // statistics are updated only where that index exists in `_estFiles`.
                for (int i = 0; i < ergebnisse.Count && i < _estItems.Count; i++)
                {
                    var r = ergebnisse[i];
                    if (i < _estFiles.Count)
                    {
                        _estFiles[i].AfterSize = r.Size; _estFiles[i].AfterMaxPage = r.After.MaxPage;
                        _estFiles[i].Ok = r.Ok;
                    }
                    payloads.Add((_estItems[i], r.Bytes, r.Changed));
                }
            }
            else
            {
                // Without compression the bytes are written unchanged, and changed is false.
                foreach (var it in _estItems) payloads.Add((it, it.Bytes ?? Array.Empty<byte>(), false));
            }

            var geschrieben = new List<string>();
            // One name set per target folder, ignoring case, so Unique can avoid name clashes
            // within one run.
            var verwendeteOrdner = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var (item, bytes, changed) in payloads)
            {
                // The relative subfolder is used only when sorting; otherwise all files land flat
                // in the chosen folder.
                var teil = _estSort ? item.RelativePath : "";
                var zielOrdner = string.IsNullOrEmpty(teil) ? folder : System.IO.Path.Combine(folder, teil);
                Directory.CreateDirectory(zielOrdner);
                if (!verwendeteOrdner.TryGetValue(zielOrdner, out var verwendet))
                {
                    verwendet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    verwendeteOrdner[zielOrdner] = verwendet;
                }
                // The preferred name comes from the receipt text and gets ".pdf" if missing.
                // Otherwise OutputName builds one from the original name and the changed flag.
                var name = Norsavio.Core.EstBelege.SprechenderName(item.Text, item.Name);
                if (!string.IsNullOrEmpty(name)) { if (!name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) name += ".pdf"; }
                else name = Norsavio.Core.EstBelege.OutputName(item.Name, changed);
                name = Norsavio.Core.EstBelege.Unique(name, verwendet, zielOrdner);
                var pfad = System.IO.Path.Combine(zielOrdner, name);
                // A write error jumps to the catch; files already written stay in place, and the
                // rest are skipped.
                File.WriteAllBytes(pfad, bytes);
                geschrieben.Add(pfad);
            }
            _estLastWritten = geschrieben.ToList();
            _estRunning = false;
            // Notes from all results are deduplicated, and at most the first three are appended
            // after " · ".
            var hinweise = (_estResults ?? new List<Norsavio.Core.EstBelege.Result>()).SelectMany(r => r.Notes).Distinct().ToList();
            var satz = string.Format(L.T("{0} Beleg(e) gespeichert in {1}"), geschrieben.Count, folder)
                       + (hinweise.Count > 0 ? " · " + string.Join(" · ", hinweise.Take(3)) : "");
            _estNotice = null;
            EstNotice(satz, "ok");
            WinOpenElsterDialog();
            if (_estStatus != null) _estStatus.Text = L.T("Fertig: ") + satz;
            Info(satz);
        }
        catch (OperationCanceledException) { _estRunning = false; if (_estStatus != null) _estStatus.Text = L.T("Abgebrochen."); Info(L.T("Komprimierung abgebrochen.")); }
        catch (Exception ex) { _estRunning = false; await Error(ex); }
        finally { cts.Dispose(); if (_toolCts == cts) _toolCts = null; }
    }

    /// <summary>
    /// Uses the bytes of the shown document and falls back to `_bytes`.
    /// </summary>
    private byte[]? AngezeigteBytes() => AngezeigtesDokument()?.Bytes ?? _bytes;

    /// <summary>Ergebnisse der Rechnungstrennung verwerfen, wenn inzwischen ein anderes Dokument angezeigt wird.</summary>
    private void InvResetFuerAnderesDokument()
    {
        // `==` on byte arrays compares references, so a new array with equal content still counts
        // as a different document.
        var akt = AngezeigteBytes();
        if (_invDocBytes == akt) return;
        // Raising the run id and cancelling the shared `_toolCts`, which may also cancel a save in
        // progress, comes before the split state, selection and flags are cleared.
        _invRunId++;
        try { _toolCts?.Cancel(); } catch { }
        _inv = null; _invSourceBytes = null; _invSourceName = null;
        _invSelected = 0; _invRunning = false; _invAiRunning = false; _invAiApplied = null;
        _invDocBytes = akt;
        // Cached bitmaps are disposed one by one, ignoring errors, before the cache is emptied.
        foreach (var b in _invBitmaps.Values) { try { b.Dispose(); } catch { } }
        _invBitmaps.Clear();
    }
}
