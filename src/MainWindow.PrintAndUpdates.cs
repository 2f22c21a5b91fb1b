/*
 * Handles PDF/A export, printing, automatic form-field detection, in-place text editing and update
 * checks, and runs scripted screenshot steps taken from command-line options. For updates,
 * SilentCheck stores the result in _update and refreshes the status-bar button. StartUpdateTimer
 * adds a periodic BackgroundUpdateCheck and a 60-second push watch that re-checks as soon as the
 * server's id changes. Urgent updates go through ShowUrgentWhenFree, which waits until the window
 * is idle, and OfferUpdate, guarded by _updDialogOpen, runs the dialog, the download and the
 * helper start before closing. For text editing, BlocksOf caches blocks per page, BlockAt picks
 * the block under the pointer, and EditPressed re-finds that block in a fresh engine before
 * replacing it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Norsavio.Core;
using SkiaSharp;
using System.Diagnostics;
using System.Text.Json;

namespace Norsavio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Without a loaded document nothing is prompted; a cancelled save picker yields null and also
    /// ends here.
    /// </summary>
    async void SavePdfA_Click(object s, RoutedEventArgs e)
    {
        if (_bytes == null) return;
        var path = await PickSave("Als PDF/A-2b speichern (Archiv)", BaseName + " (PDF-A).pdf");
        if (path == null) return;
        await SavePdfAFile(path);
    }

    /// <summary>
    /// With setAsCurrent the written archive becomes the current file: path set, dirty flag
    /// cleared, title refreshed. Returns false when nothing is loaded, when Busy yields null or
    /// when the write throws.
    /// </summary>
    async Task<bool> SavePdfAFile(string path, bool setAsCurrent = false)
    {
        if (_bytes == null) return false;
        // Snapshot of _bytes so the conversion works on the document as it was at the call, even
        // if _bytes is replaced while Busy runs.
        var done = _bytes;
        // Filled by ToPdfA's out parameter; any notes are appended to the status message, joined
        // by "; ".
        var notes = new List<string>();
        var outb = await Busy("Erzeuge PDF/A-2b …", _ => PdfTools.ToPdfA(done, BaseName, out notes));
        if (outb == null) return false;
        try { await File.WriteAllBytesAsync(path, outb); } catch (Exception ex) { await Error(ex); return false; }
        if (setAsCurrent)
        {
            _path = path; _dirty = false;
            UpdateTitle();
        }
        Info($"PDF/A-2b gespeichert: {path}" + (notes.Count > 0 ? " – " + string.Join("; ", notes) : ""));
        // A password set in _protectPw is not carried into the archive; the user is told only
        // after the file is written.
        if (_protectPw != null)
            await Dialogs.Message(this, "PDF/A",
                "PDF/A erlaubt keinen Kennwortschutz – die Archivdatei wurde ohne Kennwort gespeichert.");
        return true;
    }
    /// <summary>
    /// The backend is created once per platform with ??= and reused by later print calls; other
    /// systems get a message instead.
    /// </summary>
    async void Print_Click(object s, RoutedEventArgs e)
    {
        if (_bytes == null) return;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                _printBackend ??= new Printing();
            }
            else if (OperatingSystem.IsMacOS())
            {
                _printBackend ??= new PrintingMacBackend();
            }
            else if (OperatingSystem.IsLinux())
            {
                _printBackend ??= new PrintingLinuxBackend();
            }
            else
            {
                await Dialogs.Message(this, "Drucken", "Drucken ist unter Windows, macOS und Linux verfügbar.");
                return;
            }
            // Bytes, name and backend are captured locally so the background print uses the same
            // document the dialog was shown for.
            var b = _bytes;
            var name = _path != null ? Path.GetFileName(_path) : "Norsavio";
            var req = await PrintWindow.Show(this, _printBackend, b, name, CurrentPage());
            if (req == null) return;
            var be = _printBackend;
            // The page count is boxed and tested with "is int", so a null result from Busy shows
            // no status line.
            var r = await Busy("Drucke …", _ => (object)be.Print(req, b, name));
            if (r is int n) Info($"{n} Seite(n) an „{req.Printer}“ gesendet");
        }
        catch (Exception ex) { await Error(ex); }
    }
    /// <summary>
    /// Arg returns null for an option that is absent, so each step runs only when its option is
    /// given. The steps run in a fixed order, and status comes after all the others.
    /// </summary>
    async Task ApplyScreenshotArgs(Func<string, string> Arg)
    {
        string? v;
        v = Arg("redact");
        if (v != null)
        {
            // The value holds search strings separated by '|'; e.g. "a|b" searches twice, and
            // every hit rectangle on every page is queued for redaction before the button and all
            // overlays are redrawn.
            foreach (var st in v.Split('|'))
                foreach (var (page, rects) in PdfTools.FindAreas(_bytes!, st, false))
                    foreach (var r in rects) _pendingRedact.Add((page, r));
            UpdateRedactButton();
            foreach (var pvv in _pages) DrawOverlay(pvv);
        }
        v = Arg("selannot");
        if (v != null && _bytes != null)
        {
            // The format is "page" or "page:index"; without an index the page's last annotation is
            // chosen, and a page without annotations selects nothing.
            var parts = v.Split(':');
            var pg = int.Parse(parts[0]);
            var anns = AnnotsOf(pg); if (anns.Count > 0)
            {
                var ai = parts.Length > 1 ? anns[int.Parse(parts[1])] : anns[anns.Count - 1];
                _selAnnot = (pg, ai);
                Info($"{AnnotName(ai.Subtype)} ausgewählt – ziehen zum Verschieben, Entf zum Löschen");
                DrawOverlay(_pages[pg]);
            }
        }
        v = Arg("compare");
        if (v != null) { await CompareWith(v); await Task.Delay(800); }
        v = Arg("office");
        // After starting the conversion, _busy is polled every 200 ms, so the following steps see
        // the converted document.
        if (v != null) { _dirty = false; await ConvertOffice(v); while (_busy) await Task.Delay(200); }
        v = Arg("drop");
        if (v != null) { _dirty = false; await OpenDropped(v.Split('|').ToList()); }
        v = Arg("status");
        if (v != null) Info(v);
    }
    /// <summary>
    /// Each case calls the matching handler with a null sender and waits 1500 ms afterwards.
    /// "print" opens the window with a demo backend and waits 1500 ms before break and another 1500
    /// ms after it, 3000 ms in all.
    /// </summary>
    async Task ScreenshotDialogs(string d)
    {
        switch (d)
        {
            case "watermark": Watermark_Click(null!, new RoutedEventArgs()); break;
            case "headerfooter": HeaderFooter_Click(null!, new RoutedEventArgs()); break;
            case "bates": Bates_Click(null!, new RoutedEventArgs()); break;
            case "saveas": SaveAs_Click(null!, new RoutedEventArgs()); break;
            case "ocr": Ocr_Click(null!, new RoutedEventArgs()); break;
            case "redactsearch": RedactSearch_Click(null!, new RoutedEventArgs()); break;
            case "images": ExportImages_Click(null!, new RoutedEventArgs()); break;
            case "print":
                PrintWindow.Show(this, new DemoPrintBackend(), _bytes!, _path != null ? Path.GetFileName(_path) : "Norsavio", CurrentPage(), true);
                await Task.Delay(1500); break;
            case "aisummary": AiSummary_Click(null!, new RoutedEventArgs()); break;
            case "feedback": FeedbackDialog.Show(this, "beispiel@kanzlei.test"); break;
            case "aichat": OpenAiChatDemo(); break;
            case "kimenu": OpenKiMenuDemo(); break;
            case "aifilter": AiFilterDialog.ShowDemoAsync(this); break;
            case "estbelege":
            case "elster":
                WinOpenElsterDialog();
                break;
            case "invoicesplit":
            case "rechnungentrennen":
                WinOpenInvoiceSplitDialog();
                break;
            case "duplex":
                WinOpenDuplexPage();
                break;
            // Unknown names go to HandleArg with a lookup for "--name=value"; Substring(a.Length +
            // 3) skips "--" and "=", so a = "page" with "--page=3" yields "3". This case returns
            // without the trailing pause.
            default: await HandleArg(a => { var v = Environment.GetCommandLineArgs().FirstOrDefault(x => x.StartsWith("--" + a + "=")); return v == null ? null : v.Substring(a.Length + 3); }, d); return;
        }
        await Task.Delay(1500);
    }
    void RedactTool_Click(object s, RoutedEventArgs e) { Tool_Click(TRedact, e); }
    /// <summary>
    /// Substring(13) strips the 13-character prefix "--updatefeed="; the value is null when the
    /// option is absent.
    /// </summary>
    static string? FeedArg => Environment.GetCommandLineArgs()
        .FirstOrDefault(a => a.StartsWith("--updatefeed="))?.Substring(13);

    // Prüfung ohne Anzeige für den Start (einmalig) und für den Hintergrundtakt.
    async Task<Updater.Info?> SilentCheck()
    {
        // An overlapping call returns null at once. _update is cleared first, so a failed check
        // leaves no stale update; any exception becomes null, and the flag is reset in finally.
        if (_checking) return null;
        _checking = true;
        _update = null;
        // The check time is recorded here and later passed to the update dialog.
        _checkedAt = DateTime.Now;
        try
        {
            _update = await Updater.CheckAsync(FeedArg);
            UpdateStatusButton();
            return _update;
        }
        catch { return null; }
        finally { _checking = false; }
    }

    // Update-Knopf der Statusleiste nach _update: ohne Update versteckt, sonst mit der neuen
    // Version und nur sichtbar, wenn das Update angezeigt werden soll.
    void UpdateStatusButton()
    {
        if (_update == null) { UpdateBtn.IsVisible = false; return; }
        UpdateBtn.Content = $"Neue Version {_update.Version} verfügbar";
        UpdateBtn.IsVisible = _update.Notify;
    }

    // Start-Prüfung: verfügbare Updates anbieten.
    async Task StartupUpdateCheck()
    {
        var u = await SilentCheck();
        if (u == null) return;
        // With the variable set to "1", any update found is downloaded and installed even when
        // Notify is false, and _closeOk is set before Close() as in OfferUpdate.
        if (Environment.GetEnvironmentVariable("NORSAVIO_UPDATE_TEST") == "1")
        {
            // Ablauf-Test (Windows / macOS / Linux): Download, Entpacken,
            // Helfer vorbereiten, neu starten – wie bei einem Zwangs-Update.
            var dir = Updater.InstallDir();
            if (dir == null) { Info("Testupdate: kein Installationsort"); return; }
            var file = await Updater.DownloadAsync(u);
            Updater.StartHelper(u, file, dir);
            _closeOk = true;
            Close();
            return;
        }
        if (!u.Notify) return;
        // Recording the version here keeps the background check from offering the same urgent
        // update again within UrgentRepeat.
        if (u.Urgent) _urgentShown[u.Version] = DateTime.Now;
        await OfferUpdate(startup: true);
    }

    // Hintergrund-Takt nach der Anzeige: prüft regelmäßig, meldet sich aber nur
    // bei einem Zwangs-Update – und auch das nach spätestens zwei Stunden erneut.
    // Wer gerade etwas erledigt, wird nicht gestört.
    void StartUpdateTimer()
    {
        // The timer is created only once; repeated calls change nothing.
        if (_updTimer != null) return;
        // Prüfintervall: --updateinterval=<Sekunden> überschreibt den Standardwert
        // von 15 Minuten (ein knapper Wert ist im Hintergrund unbedenklich).
        var iv = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--updateinterval="))?.Substring(17);
        var interval = int.TryParse(iv, out var secs) && secs > 0 ? TimeSpan.FromSeconds(secs) : TimeSpan.FromMinutes(15);
        _updTimer = new DispatcherTimer { Interval = interval };
        _updTimer.Tick += async (_, _) => await BackgroundUpdateCheck();
        _updTimer.Start();
        StartPushWatch();
    }

    // Push-Update: ändert sich die Kennung am Server, wird sofort erneut geprüft –
    // in einem kurzen eigenen Takt, damit nicht auf die nächste Prüfung nach
    // 15 Minuten gewartet werden muss.
    async void StartPushWatch()
    {
        // A custom feed disables the push watch. The first id is fetched once as the baseline, so
        // a tick acts only on a change.
        if (_pushTimer != null || FeedArg != null) return; // Testlauf: kein Server beteiligt
        _pushId = await Updater.PushIdAsync();
        _pushTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _pushTimer.Tick += async (_, _) =>
        {
            // _pushBusy keeps a slow request from overlapping the next tick.
            if (_pushBusy) return;
            _pushBusy = true;
            try
            {
                var id = await Updater.PushIdAsync();
                // A null id is ignored and leaves the baseline unchanged.
                if (id == null || id == _pushId) return;
                _pushId = id;
                // Clearing the shown times lets an urgent update appear at once, even inside the
                // repeat window.
                _urgentShown.Clear();
                await BackgroundUpdateCheck();
            }
            finally { _pushBusy = false; }
        };
        _pushTimer.Start();
    }
    async Task BackgroundUpdateCheck()
    {
        // Only urgent updates that should notify go on; every other result only updates the status
        // button through SilentCheck.
        if (_updDialogOpen || _checking) return;
        var u = await SilentCheck();
        if (u == null || !u.Notify || !u.Urgent) return;
        await ShowUrgentWhenFree(u, 0);
    }

    // Zwangs-Update vorlegen, sobald niemand gerade arbeitet.
    async Task ShowUrgentWhenFree(Updater.Info u, int tries)
    {
        // A version shown less than UrgentRepeat ago is skipped.
        if (_urgentShown.TryGetValue(u.Version, out var shown) && DateTime.Now - shown < UrgentRepeat) return;
        if (_updDialogOpen) return;
        // While work is running or any owned window is open, the check retries once a minute;
        // tries 0 to 13 schedule a retry, so there are at most 15 attempts. A retry runs only if
        // _update still holds the same version.
        if (_busy || OwnedWindows.Count > 0)
        {
            if (tries < 14)
                DispatcherTimer.RunOnce(async () =>
                {
                    if (_update?.Version == u.Version) await ShowUrgentWhenFree(u, tries + 1);
                }, TimeSpan.FromMinutes(1));
            return;
        }
        // The version is marked as shown before the dialog opens.
        _urgentShown[u.Version] = DateTime.Now;
        await OfferUpdate();
    }

    async void CheckUpdates(bool manual)
    {
        // The time is set only on the first check and kept after that.
        if (_checkedAt == default) _checkedAt = DateTime.Now;   // gilt ab jetzt
        Updater.Info? u;
        // Unlike SilentCheck this has no _checking guard and does not clear _update first, so a
        // failed check keeps the previous value.
        try { u = _update = await Updater.CheckAsync(FeedArg); }
        catch (Exception ex)
        {
            // Stumme Prüfung (Start/Takt) meldet Fehler nicht als Dialog.
            if (manual) await Dialogs.Message(this, "Update-Prüfung fehlgeschlagen",
                "Die Verbindung zu downloads.example konnte nicht aufgebaut werden.\n\n" + ex.Message);
            return;
        }
        finally
        {
            // Jede Prüfung aktualisiert den Knopf bis zur Entscheidung.
            UpdateStatusButton();
        }
        if (u == null)
        {
            Debug.WriteLine($"Updater: {AppInfo.Version} aktuell");
            if (manual) await Dialogs.Message(this, "Updates",
                $"Norsavio {AppInfo.Version} ist aktuell.");
            return;
        }
        // An update that should not notify ends silently, even when the user started the check.
        if (!u.Notify) return;                          // neuere Testversion – still
        await OfferUpdate(startup: !manual);
    }
    void CheckUpdates_Click(object s, RoutedEventArgs e) => CheckUpdates(manual: true);
    /// <summary>
    /// Missing build details are shown as "–"; the update line is built from _update.
    /// </summary>
    async void About_Click(object s, RoutedEventArgs e)
    {
        var daten = new AboutData
        {
            Version = $"Version {AppInfo.DisplayVersion} · {AppInfo.Platform} · {AppInfo.Arch}",
            Git = AppInfo.HeadHash ?? "–",
            GitLabel = AppInfo.IsUnofficial
                ? "Inoffizielle Version (eigene Builds bauen – Änderungen am Quellcode sind ausdrücklich erlaubt)"
                : SigningInfo.DisplayLine,   // Kanal + Fingerabdruck der Signatur zur gestarteten Datei
            CoreVersion = AppInfo.CoreVersion ?? "–",
            Pdfium = AppInfo.Pdfium ?? "–",
            OpenXml = AppInfo.OxVersion ?? "–",
            Avalonia = AppInfo.AvaloniaVersion ?? "–",
            Runtime = AppInfo.Runtime,
            Platform = $"{AppInfo.Platform} · {AppInfo.Arch}",
            Date = AppInfo.BuildDate ?? "–",
            Updates = _update != null ? $"{AppInfo.Version} → {_update.Version} verfügbar"
                                      : $"{AppInfo.Version} ist aktuell",
        };
        await AboutWindow.Show(this, daten);
    }
    async void Update_Click(object s, RoutedEventArgs e) => await OfferUpdate();

    /// <summary>
    /// _updDialogOpen blocks a second dialog and is reset in finally, even if the dialog throws.
    /// "Quit" closes the window without downloading.
    /// </summary>
    async Task OfferUpdate(bool startup = false)     // startup = von der Start-Prüfung
    {
        if (_update == null || _updDialogOpen) return;
        _updDialogOpen = true;
        UpdateDialog.Choice c;
        // If no check has run yet, the current time is passed as the check time.
        try { c = await UpdateDialog.Show(this, _update, AppInfo.DisplayVersion, startup, _checkedAt == default ? DateTime.Now : _checkedAt); }
        finally { _updDialogOpen = false; }
        if (c == UpdateDialog.Choice.Quit) { Close(); return; }
        if (c != UpdateDialog.Choice.Update) return;   // Später ist gewählt

        // A null install location stops macOS and Windows here. On Linux the code goes on to
        // download only and never reaches dir!.
        var dir = Updater.InstallDir();
        if (dir == null && OperatingSystem.IsMacOS())
        {
            await Dialogs.Message(this, "Update nicht möglich",
                "Norsavio kann sich an diesem Ort nicht selbst aktualisieren (kein Schreibrecht). Bitte die neue Version von downloads.example laden.");
            return;
        }
        if (dir == null && OperatingSystem.IsWindows())
        {
            await Dialogs.Message(this, "Update nicht möglich",
                "Updates lassen sich nur in eine mit dem Norsavio-Setup installierte Version einspielen. Bitte das Setup von downloads.example verwenden.");
            return;
        }
        // Offene Dokumente schließen, bevor beendet wird.
        if (!await ConfirmDiscardAll()) return;

        var u = _update!;
        string file;
        // The download is awaited synchronously inside Busy's callback.
        try { file = await Busy("Lade Update …", _ => Updater.DownloadAsync(u).GetAwaiter().GetResult()); }
        catch (Exception ex) { await Dialogs.Message(this, "Update fehlgeschlagen",
            "Das Update konnte nicht geladen werden.\n\n" + ex.Message); return; }
        if (file == null) return;
        // On systems other than Windows and macOS the package is only downloaded and its path
        // reported; nothing is installed.
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS())
        { Info("Update geprüft und geladen: " + file); return; }
        try { Updater.StartHelper(u, file, dir!); }
        catch (Exception ex) { await Dialogs.Message(this, "Update abgebrochen", ex.Message); return; }
        // Once the helper has started, _closeOk is set and the window closes.
        _closeOk = true;
        Close();
    }

    // Textblöcke der Seite (je Seite gecacht).
    List<PdfTextBlock> BlocksOf(int page)
    {
        // A page whose extraction throws is stored as an empty list, so it yields no blocks from
        // then on.
        if (!_blockCache.TryGetValue(page, out var list))
        {
            try { list = _eng.TextBlocks(page); } catch { list = new(); }
            _blockCache[page] = list;
        }
        return list;
    }
    // Kleinster Textblock mit der angeklickten Stelle (klickbare Randzone, damit
    // ein leichtes Daneben auch den anliegenden Textblock trifft).
    PdfTextBlock? BlockAt(PageView pv, Point p)
    {
        // The point is converted to PDF coordinates, where T is above B. The 2-unit margin lets a
        // click at px = 99 still hit a block with L = 101.
        var (px, py) = ToPdf(pv, p);
        const double tol = 2.0;
        // Among overlapping matches the block with the smallest area wins, so a nested block is
        // picked before the block around it.
        return BlocksOf(pv.Index)
            .Where(b => b.Box.L - tol <= px && px <= b.Box.R + tol && b.Box.B - tol <= py && py <= b.Box.T + tol)
            .OrderBy(b => (b.Box.R - b.Box.L) * (b.Box.T - b.Box.B))
            .FirstOrDefault();
    }
    void EditHover(PageView pv, Point p)
    {
        var b = BlockAt(pv, p);
        // If the same block, or none again, is under the pointer, nothing is redrawn.
        if (b == _hoverBlock?.Block) return;
        var old = _hoverBlock?.Index;
        _hoverBlock = b == null ? null : (pv.Index, b);
        // A hover box left on another page is cleared by redrawing that page; the index is checked
        // against the current page count first.
        if (old is int oi && oi != pv.Index && oi < _pages.Count) DrawOverlay(_pages[oi]);
        DrawOverlay(pv);
        pv.Overlay.Cursor = b != null ? new Cursor(StandardCursorType.Ibeam) : Cursor.Default;
    }
    void DrawEditOverlay(PageView pv)
    {
        // This draws only while the edit tool is active. A selection gets a frame and a label; the
        // label sits 104 px left of the frame's right edge, kept at or above 0, just below the
        // frame.
        if (_tool != "edit") return;
        if (_selBlock is { } sel && sel.Page == pv.Index)
        {
            var r = ToScreen(pv, sel.Block.Box).Inflate(4);
            AddBox(pv, r, new SolidColorBrush(Color.FromArgb(16, 37, 99, 235)), EditStroke, 1.6, false);
            var tag = new Border { Background = EditStroke, CornerRadius = new CornerRadius(3), Padding = new Thickness(7, 2), IsHitTestVisible = false,
                Child = new TextBlock { Text = "Absatz ausgewählt", FontSize = 10.5, Foreground = Brushes.White } };
            Canvas.SetLeft(tag, Math.Max(0, r.X + r.Width - 104));
            Canvas.SetTop(tag, r.Y + r.Height + 2);
            pv.Overlay.Children.Add(tag);
            return;
        }
        // Any selection, even on another page, suppresses the hover frame.
        if (_selBlock != null) return;     // bei Auswahl keine Hover-Hilfe
        if (_hoverBlock is { } h && h.Index == pv.Index)
            AddBox(pv, ToScreen(pv, h.Block.Box).Inflate(3), EditBrush, EditStroke, 1.2);
    }
    async void EditPressed(PageView pv, Point p, int clicks)
    {
        var b = BlockAt(pv, p);
        if (b == null)
        {
            Info("Hier ist kein bearbeitbarer Text. Tipp: Gescannte Seiten erst mit Texterkennung (OCR) umwandeln – das Bild selbst bleibt aber ein Bild.");
            return;
        }
        // A single click only selects the block; a double click opens the editor.
        if (clicks < 2)
        {
            WinTextSelectBlock(b, pv.Index);   // erster Klick: Auswahl + „Text kopieren“
            return;
        }
        var edit = await TextEditDialog.Show(this, b);
        if (edit == null || _bytes == null) return;
        try
        {
            // A fresh engine on the current bytes is used. The block is matched by an identical
            // object list, and if no block matches, an exception is raised and shown through
            // Error.
            using var engine = new PdfEngine(_bytes, null);
            // Block frisch bestimmen (Objektnummern der gerenderten Datei).
            var live = engine.TextBlocks(b.Page).FirstOrDefault(x => x.Objects.SequenceEqual(b.Objects))
                       ?? throw new InvalidOperationException("Der Absatz wurde inzwischen verändert.");
            engine.ReplaceBlock(live, edit.Value.Text, edit.Value.Style, edit.Value.Width);
            Commit(engine.SaveCopy(), "Text geändert (Rückgängig mit Strg+Z)", pv.Index);
            _hoverBlock = null;
            WinTextClearSelection();
        }
        catch (Exception ex) { await Error(ex); }
    }

    async void DetectForm_Click(object? s, RoutedEventArgs e) => await DetectForm();

    // screenshot=true: Vorstufe zum Aufnahmemodus im Fenster (fester Zustand).
    // sel/remove: Vorauswahl im Fenster (aus der Tabelle heraus); im normalen
    // Betrieb trägt der Nutzer beides im Fenster ein.
    async Task DetectForm(bool screenshot = false, int sel = -1, int remove = -1)
    {
        if (_bytes == null) { Info("Erst ein PDF öffnen"); return; }
        var bytes = _bytes;
        var fields = await Busy("Suche Formularfelder …", _ => Norsavio.Core.FormDetect.Detect(bytes, null));
        if (fields == null) return;
        if (fields.Count == 0)
        {
            await Dialogs.Message(this, "Formular automatisch erkennen",
                "Auf den Seiten wurden keine Linien, Kästen oder Ankreuzfelder gefunden, aus denen sich Felder machen lassen. Felder lassen sich mit dem Werkzeug „Formularfeld“ von Hand anlegen.");
            return;
        }
        var take = await FormDetectWindow.Show(this, bytes, fields, CurrentPage(), screenshot, sel, remove);
        if (take == null || take.Count == 0 || _bytes != bytes) return;  // Neues Dokument inzwischen: Auswahl passt nicht mehr
        var outb = await Busy("Lege Felder an …", _ =>
        {
            var o = bytes;
            // Names are kept unique against existing and newly added fields: a second "Name"
            // becomes "Name 2", a third "Name 3".
            var used = FormBuilder.FieldNames(o);
            foreach (var f in take)
            {
                var name = f.Name.Trim();
                for (var n = 2; used.Contains(name); n++) name = f.Name.Trim() + " " + n;
                used.Add(name);
                // Fields are added one after another, each Add working on the previous output.
                // True is passed for text fields whose box is taller than 40 units.
                o = FormBuilder.Add(o, new FieldSpec(f.Kind, name, f.Page, f.Box, null, "",
                    f.Kind == FieldKind.Text && f.Box.T - f.Box.B > 40, false, "Ja"));
            }
            return o;
        });
        if (outb == null) return;
        // After the commit the form data is reloaded and the form pane is shown.
        Commit(outb, $"{take.Count} Formularfelder angelegt – Rückgängig mit Strg+Z", CurrentPage());
        LoadForm();
        FormPane.IsVisible = true;
    }
}
