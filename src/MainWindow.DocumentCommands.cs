/*
 * Implements the main window's document commands: deleting the selected annotation, collecting and
 * applying redactions, OCR with optional AI help, comparing against another PDF, stamping
 * watermarks, headers/footers and Bates numbers, and exporting to or importing from other formats.
 * Most commands read the current PDF from _bytes, run a core operation (usually through Busy so it
 * runs off the UI thread), and pass the new bytes to Commit with a status text, or to NewDoc when
 * the result is a separate document. Redaction has two phases: areas collect in _pendingRedact,
 * the overlays and the apply button reflect them, and only ApplyRedact_Click actually removes
 * content. Handlers return early when no document is loaded or a dialog returns null.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Norsavio.Core;

namespace Norsavio;

public partial class MainWindow : Window {
    /// <summary>
    /// Deletes the selected annotation by page and annotation index from the current bytes. The
    /// selection is cleared before Commit so nothing points at the removed index afterwards; if
    /// Annots.Delete throws, the error is shown and both the selection and the document stay as
    /// they were.
    /// </summary>
    void DeleteSelectedAnnot() {
        if (_selAnnot is not { } s || _bytes == null) return;
        try {
            var b = Annots.Delete(_bytes, s.Page, s.Info.Index);
            _selAnnot = null;
            Commit(b, $"{AnnotName(s.Info.Subtype)} gelöscht");
        } catch (Exception ex) { Error(ex); }
    }

    void DeleteAnnot_Click(object? s, RoutedEventArgs e) {
        // Without a selection, the user is told to pick an annotation with the selection tool
        // first, and nothing is deleted.
        if (_selAnnot is null) { Info("Erst mit „Auswahl“ eine Anmerkung anklicken."); return; }
        DeleteSelectedAnnot();
    }

    /// <summary>
    /// Only the page that held the old selection is redrawn; the bounds check skips the redraw when
    /// that page index no longer exists in _pages.
    /// </summary>
    void ClearAnnotSelection() {
        var old = _selAnnot;
        _selAnnot = null;
        if (old is { } o && o.Page < _pages.Count)
            DrawOverlay(_pages[o.Page]);
    }

    void UpdateRedactButton() {
        // The button shows only for a non-null, non-empty list, and its label falls back to a
        // count of 0 when the list is null.
        ApplyRedactBtn.IsVisible = _pendingRedact is { Count: > 0 };
        ApplyRedactBtn.Content = $"Schwärzen anwenden ({_pendingRedact?.Count ?? 0})";
    }

    async void ApplyRedact_Click(object? s, RoutedEventArgs e) {
        if (_bytes == null) return;
        if (_pendingRedact.Count == 0) {
            await Dialogs.Message(this, "Schwärzen", "Es sind keine Bereiche vorgemerkt. Mit dem Werkzeug „Schwärzen“ Bereiche aufziehen oder „Suchen und schwärzen“ verwenden.");
            return;
        }
        // Ask returns the index of the chosen button, so only 0 ("Endgültig schwärzen") continues.
        // Example: three areas on pages 0, 0 and 2 give "3 Bereich(e) auf 2 Seite(n)".
        if (await Dialogs.Ask(this, "Schwärzungen anwenden",
            $"{_pendingRedact.Count} Bereich(e) auf {_pendingRedact.Select(x => x.Page).Distinct().Count()} Seite(n) werden endgültig entfernt – Text, Bilder und Anmerkungen darunter sind danach nicht mehr im Dokument enthalten. Fortfahren?",
            "Endgültig schwärzen", "Abbrechen") != 0) return;
        // Groups the boxes by page index, e.g. {0: [A, B], 2: [C]}, which is the shape
        // PdfTools.Redact takes.
        var byPage = _pendingRedact.GroupBy(x => x.Page).ToDictionary(g => g.Key, g => g.Select(x => x.Box).ToList());
        // The bytes are captured before the background work starts, so the redaction runs on the
        // document as it was when confirmed.
        var src = _bytes;
        int raster = 0;
        // raster receives how many pages had to be rebuilt as an image with a text layer. A null
        // result ends the handler and leaves the pending areas in place so they can be retried.
        byte[]? n = await Busy("Schwärze …", _ => PdfTools.Redact(src, byPage, out raster));
        if (n == null) return;
        _pendingRedact.Clear();
        UpdateRedactButton();
        // The status sums all boxes, adds the raster note only when raster > 0, and passes the
        // lowest affected page (0 in the example above).
        byte[] o = n;
        Commit(o, $"{byPage.Values.Sum(v => v.Count)} Bereich(e) geschwärzt" +
            (raster > 0 ? $" – {raster} Seite(n) dafür als Bild mit Textebene neu aufgebaut" : "") + ". Speichern nicht vergessen.", byPage.Keys.Min());
    }

    /// <summary>
    /// Discards every pending area and redraws all pages so their marks disappear from the
    /// overlays.
    /// </summary>
    void ClearRedact_Click(object? s, RoutedEventArgs e) {
        _pendingRedact.Clear();
        UpdateRedactButton();
        foreach (var p in _pages) DrawOverlay(p);
        Info("Vorgemerkte Schwärzungen verworfen");
    }

    async void RedactSearch_Click(object? s, RoutedEventArgs e) {
        if (_bytes == null) return;
        var res = await Dialogs.Form(this, "Suchen und schwärzen",
            "Alle Fundstellen werden zum Schwärzen vorgemerkt. Du kannst sie prüfen, bevor du „Schwärzen anwenden“ wählst.",
            new Dialogs.Field("term", "Suchbegriff (leer lassen, wenn nur Muster)", SearchBox.Text ?? ""),
            new Dialogs.Field("email", "Alle E-Mail-Adressen", "0", Dialogs.FieldKind.Check),
            new Dialogs.Field("iban", "Alle IBANs", "0", Dialogs.FieldKind.Check),
            new Dialogs.Field("phone", "Alle Telefonnummern", "0", Dialogs.FieldKind.Check));
        if (res == null) return;
        var src = _bytes;
        // The search runs in the background. The local Add helper flattens each page-to-rectangles
        // result into the shared list all through FlattenHighlights, so hits from the term and
        // from every checked pattern end up in one list.
        var found = await Busy("Suche Fundstellen …", _ => {
                    var all = new List<(int Page, Rect Box)>();
                    void Add(Dictionary<int, List<Rect>> d) { var h = new HlAll { all = all }; FlattenHighlights(d, ref h); }
                    // The free term is searched only when it isn't blank; the check fields read
                    // "1" when ticked.
                    if (!string.IsNullOrWhiteSpace(res["term"])) Add(PdfTools.FindAreas(src, res["term"]));
                    // Matches a local part of word characters, dots, plus or minus signs, then @
                    // and a domain with at least one dotted suffix.
                    if (res["email"] == "1") Add(PdfTools.FindPattern(src, @"[\w.+-]+@[\w-]+(\.[\w-]+)+"));
                    // Two letters, two digits, then 3 to 7 blocks of four alphanumerics with
                    // optional single spaces, plus an optional final block of 1 to 4. Example:
                    // "DE89 3704 0044 0532 0130 00" matches as DE89, four blocks of four, and the
                    // tail 00.
                    if (res["iban"] == "1") Add(PdfTools.FindPattern(src, @"\b[A-Z]{2}\d{2}(?:\s?[A-Z0-9]{4}){3,7}(?:\s?[A-Z0-9]{1,4})?\b"));
                    // Needs either a + with a 1–3 digit country code or a leading 0, and no word
                    // character before it. Example: "030 12345678" matches as 0, then 30, a space,
                    // then 12345678.
                    if (res["phone"] == "1") Add(PdfTools.FindPattern(src, @"(?<!\w)(?:\+\d{1,3}[\s/-]?|0)\d{2,5}[\s/-]?\d{3,}(?:[\s-]?\d{2,})?"));
                    return all;
                });
        if (found == null) return;
        // Hits are appended to the areas already marked, and duplicates aren't removed.
        _pendingRedact.AddRange(found);
        UpdateRedactButton();
        foreach (var p in _pages) DrawOverlay(p);
        if (found.Count > 0) ScrollToHit(found[0].Page, found[0].Box);
        Info(found.Count == 0 ? "Nichts gefunden" : $"{found.Count} Fundstelle(n) vorgemerkt – prüfen, dann „Schwärzen anwenden“");
    }

    async void Ocr_Click(object? s, RoutedEventArgs e) {
        if (_bytes == null) return;
        // Stops with an explanation when no local OCR engine is available, before any dialog asks
        // for options.
        if (!PdfTools.LocalOcrAvailable()) {
            await Dialogs.Message(this, L.T("Texterkennung"),
                L.T("Die Texterkennung ist auf diesem System nicht verfügbar. Unter Windows ist sie eingebaut, auf dem Mac über Apple Vision; unter Linux wird Tesseract benötigt."));
            return;
        }
        var res = await Dialogs.Form(this, L.T("Texterkennung (OCR)"),
            L.T("Erkennt Text in gescannten Seiten und legt ihn unsichtbar über das Bild – das PDF wird durchsuchbar und Text lässt sich kopieren."),
            new Dialogs.Field("lang", L.T("Sprache"), L.T("Deutsch + Englisch"), Dialogs.FieldKind.Choice, L.T("Deutsch + Englisch"), L.T("Deutsch"), L.T("Englisch")),
            new Dialogs.Field("all", L.T("Auch Seiten, die schon Text enthalten"), "0", Dialogs.FieldKind.Check));
        if (res == null) return;
        // Maps the chosen language to an engine code; any other choice, including the default,
        // becomes "deu+eng".
        string lang = res["lang"] == L.T("Deutsch") ? "deu" : res["lang"] == L.T("Englisch") ? "eng" : "deu+eng";
        bool all = res["all"] == "1";
        var src = _bytes;
        // KI nur wenn Nutzer das will UND ein Provider vorhanden ist UND der OCR kann.
        var ai = Norsavio.Core.Ai.AiProviders.Current;
        bool aiPossible = AppSettings.AiEnabled
                          && Norsavio.Auth.MkAiAutoEnable.AllowsSend()
                          && ai.IsConfigured
                          && ai.SupportsOcr;
        // OCR doesn't use Busy, so it guards against overlapping tasks itself. The flag and the
        // wait cursor are reset in finally on every exit path, including cancellation and the
        // early return when no page needs OCR.
        if (_busy) { Info(L.T("Bitte warten, es läuft noch eine Aufgabe …")); return; }
        _busy = true;
        Cursor = new Cursor(StandardCursorType.Wait);
        int pagesDone = 0, wordsFound = 0;
        try {
            var pageTexts = new List<Norsavio.Core.OcrPageText>();
            using (var eng = new Norsavio.Core.PdfEngine(src)) {
                for (int i = 0; i < eng.PageCount; i++) {
                    // A page counts as already having text when it has more than 15 non-whitespace
                    // characters and is skipped unless "all" is ticked; a page with 10 such
                    // characters is scanned.
                    if (!all && eng.Chars(i).Count(c => !char.IsWhiteSpace(c.C)) > 15) continue;
                    Info(L.Tf("Texterkennung: Seite {0} von {1} …", i + 1, eng.PageCount));
                    // p copies the loop variable because the lambda runs later on the thread pool,
                    // and a for loop's i is a single variable that changes between iterations.
                    int p = i;
                    var scan = await Task.Run(() => Norsavio.Core.PdfTools.ScanOcrPage(src, p, lang));
                    // Words with a confidence below 20 are dropped.
                    var words = scan.Words.Where(x => x.Conf >= 20).ToList();

                    // Bei schwierigen Seiten werden sensible Stellen vor dem Senden an die KI
                    // in einer Vorschau geschwärzt.
                    string ocrWhy;
                    if (aiPossible && Norsavio.Core.OcrQuality.IsDifficult(scan.Png, words, out ocrWhy)) {
                        var rr = await AiRedactPreviewDialog.ShowAsync(this, scan.Png, words, scan.TextLayerWords, true, ocrWhy);
                        // AI OCR runs only when the user confirms the preview and at least one
                        // area was redacted, and it receives the redacted image, not the original
                        // scan.
                        if (rr != null && rr.RedactedCount > 0) {
                            try {
                                Info(L.Tf("KI-Texterkennung: Seite {0} …", i + 1));
                                var ocrJson = await ai.OcrAsync(rr.RedactedPng);
                                var aiWords = AiOcrWords.ToWords(ocrJson, scan.Width, scan.Height);
                                // AI words replace the local ones only when the AI returned at
                                // least one; any other error is shown and the local words are
                                // kept. Cancellation is rethrown to the outer handler, which
                                // reports "Abgebrochen.".
                                if (aiWords.Count > 0) words = aiWords;
                            } catch (OperationCanceledException) { throw; }
                            catch (Exception ex) { await Error(ex); }
                        }
                    }

                    pageTexts.Add(new Norsavio.Core.OcrPageText(p, scan.Width, scan.Height, words));
                    pagesDone++; wordsFound += words.Count;
                }
            }
            // When every page was skipped, nothing is written and a hint about the "all" option is
            // shown.
            if (pagesDone == 0) {
                Info(L.T("Alle Seiten enthalten schon Text – nichts zu tun. (Option „Auch Seiten mit Text“ wählen, um sie trotzdem zu erkennen.)"));
                return;
            }
            Info(L.T("Texterkennung läuft …"));
            // The invisible text layers for all scanned pages are written in one background pass,
            // and the result is committed at the current page.
            var data = await Task.Run(() => Norsavio.Core.PdfTools.ApplyOcr(src, pageTexts));
            Commit(data, L.Tf("Texterkennung fertig: {0} Seite(n), {1} Wörter – das Dokument ist jetzt durchsuchbar", pagesDone, wordsFound), CurrentPage());
        } catch (OperationCanceledException) { Info(L.T("Abgebrochen.")); }
        catch (Exception ex) { await Error(ex); }
        finally { _busy = false; Cursor = Cursor.Default; }
    }

    async void Compare_Click(object? s, RoutedEventArgs e) {
        if (_bytes == null) { await Dialogs.Message(this, "Vergleichen", "Erst das ältere Dokument öffnen, dann hier die neuere Fassung wählen."); return; }
        var f = await PickFiles("Neuere Fassung zum Vergleich wählen", false, PdfType);
        if (f.Count == 0) return;
        try { await CompareWith(f[0]); }
        catch (Exception ex) { await Error(ex); }
    }

    /// <summary>
    /// Reads the newer version from disk and compares it with the loaded document. It relies on the
    /// caller having checked _bytes, hence the null-forgiving use below.
    /// </summary>
    async Task CompareWith(string file) {
        byte[] other = await File.ReadAllBytesAsync(file);
        // Geschützte Vergleichsdatei: Kennwort abfragen und entschlüsseln.
        if (Norsavio.Core.PdfOps.IsEncrypted(other)) {
            var pw = await Dialogs.Prompt(this, "Geschützte PDF", "Kennwort der Vergleichsdatei:", password: true);
            if (pw == null) return;
            // The copy is decrypted before comparing. Cancelling the password prompt or a wrong
            // password stops the comparison.
            try { other = Norsavio.Core.PdfOps.Decrypt(other, pw); }
            catch { await Dialogs.Message(this, "Falsches Kennwort", "Das Kennwort stimmt nicht."); return; }
        }
        // The current document is named after its file, or "Aktuelles Dokument" when it has no
        // path yet.
        var a = _bytes!; var nameA = _path != null ? Path.GetFileName(_path) : "Aktuelles Dokument"; var nameB = Path.GetFileName(file);
        var r = await Busy("Vergleiche …", _ => Norsavio.Core.Compare.Run(a, other, nameA, nameB));
        if (r == null) return;
        // The comparison report opens as a new document. Its status gives the counts of changed
        // pages, removed and added words, and visually changed areas, and its suggested name joins
        // both base names, e.g. "Vergleich alt – neu.pdf".
        NewDoc(r.Report,
            r.ChangedPages == 0 ? "Vergleich: keine Unterschiede" :
            $"Vergleich: {r.ChangedPages} Seite(n) geändert, {r.RemovedWords} Wörter entfernt (rot), {r.AddedWords} hinzugefügt (grün), {r.VisualAreas} optisch geänderte Bereiche (Rahmen)",
            $"Vergleich {Path.GetFileNameWithoutExtension(nameA)} – {Path.GetFileNameWithoutExtension(nameB)}.pdf");
        // After NewDoc the report is marked as unchanged and the title is refreshed.
        _dirty = false; UpdateTitle();
    }

    async void Watermark_Click(object? s, RoutedEventArgs e) {
        if (_bytes == null) return;
        var r = await Dialogs.Form(this, "Wasserzeichen", null,
            new Dialogs.Field("text", "Text", "VERTRAULICH"),
            new Dialogs.Field("size", "Schriftgröße (pt)", "60"),
            new Dialogs.Field("color", "Farbe", "Rot", Dialogs.FieldKind.Choice, "Rot", "Grau", "Blau", "Schwarz"),
            new Dialogs.Field("opacity", "Deckkraft (%)", "25"),
            new Dialogs.Field("angle", "Ausrichtung", "Diagonal", Dialogs.FieldKind.Choice, "Diagonal", "Waagerecht"),
            new Dialogs.Field("pages", "Seiten (leer = alle, z. B. 1-3, 5)", ""));
        // An empty watermark text cancels the command just like closing the dialog.
        if (r == null || string.IsNullOrWhiteSpace(r["text"])) return;
        try {
            // Maps the color choice to a hex color; unknown values fall back to the red default.
            string color = r["color"] switch { "Grau" => "#808080", "Blau" => "#1F5FBF", "Schwarz" => "#000000", _ => "#C0392B" };
            // Percent becomes a fraction: "25" gives 0.25, and unparsable input also gives 0.25.
            double opacity = Num(r["opacity"], 25) / 100.0;
            int angle = r["angle"] == "Waagerecht" ? 0 : -45;
            // Blank means all pages (null). Otherwise each parsed range is expanded from a to e
            // inclusive, so a range with a = 1 and e = 3 gives 1, 2, 3, and Distinct removes pages
            // named twice.
            List<int>? pages = string.IsNullOrWhiteSpace(r["pages"]) ? null : PdfOps.ParseRanges(r["pages"], _pages.Count).SelectMany(x => Enumerable.Range(x.a, x.e - x.a + 1)).Distinct().ToList();
            // A typed backslash-n in the text becomes a real line break.
            Commit(PdfTools.Watermark(_bytes, r["text"].Replace("\\n", "\n"), Num(r["size"], 60), color, opacity, angle, pages), "Wasserzeichen eingefügt", CurrentPage());
        } catch (Exception ex) { await Error(ex); }
    }

    /// <summary>
    /// Accepts a comma as the decimal separator and parses with the invariant culture: "12,5" gives
    /// 12.5, while "1.000,5" becomes "1.000.5", fails, and returns the default d.
    /// </summary>
    static double Num(string s, double d) => double.TryParse(s.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : d;

    async void HeaderFooter_Click(object? s, RoutedEventArgs e) {
        await ShowHeaderFooterDialog(false);
    }

    async void Bates_Click(object? s, RoutedEventArgs e) {
        await ShowHeaderFooterDialog(true);
    }

    /// <summary>
    /// The dialog returns whether the Bates tab was used together with its field values; the two
    /// modes are handled separately.
    /// </summary>
    async Task ShowHeaderFooterDialog(bool batesTab) {
        if (_bytes == null) return;
        var ans = await HeaderFooterDialog.Show(this, batesTab);
        if (ans is null) return;
        var (bates, r) = ans.Value;
        if (bates) {
            // Maps the position text to a StampPos; unknown text falls back to bottom right.
            var pos = r["pos"] switch { "Unten Mitte" => StampPos.BottomCenter, "Unten links" => StampPos.BottomLeft, "Oben rechts" => StampPos.TopRight, "Oben links" => StampPos.TopLeft, _ => StampPos.BottomRight };
            // The parsed numbers are truncated to int, so "6,9" digits gives 6.
            int start = (int)Num(r["start"], 1), digits = (int)Num(r["digits"], 6);
            try {
                var n = PdfTools.Bates(_bytes, r["prefix"], start, digits, r["suffix"], pos, 9);
                // The status shows the first and last number, zero-padded to digits places.
                // Example: prefix "AB", start 1, 6 digits, 10 pages gives AB000001 bis AB000010.
                // The suffix isn't part of this text.
                Commit(n, $"Bates-Nummern {r["prefix"]}{start.ToString(new string('0', digits))} bis {r["prefix"]}{(start + _pages.Count - 1).ToString(new string('0', digits))} eingefügt", CurrentPage());
            } catch (Exception ex) { await Error(ex); }
            return;
        }
        var map = new Dictionary<StampPos, string> { [StampPos.TopLeft] = r["tl"], [StampPos.TopCenter] = r["tc"], [StampPos.TopRight] = r["tr"], [StampPos.BottomLeft] = r["bl"], [StampPos.BottomCenter] = r["bc"], [StampPos.BottomRight] = r["br"] };
        // When all six position texts are blank, nothing is stamped.
        if (map.Values.All(string.IsNullOrWhiteSpace)) return;
        // The file name is passed for use in the header/footer texts, and is empty for a document
        // without a path.
        try { Commit(PdfTools.HeaderFooter(_bytes, map, _path != null ? Path.GetFileName(_path) : "", Num(r["size"], 9)), "Kopf-/Fußzeilen eingefügt", CurrentPage()); }
        catch (Exception ex) { await Error(ex); }
    }

    /// <summary>
    /// Falls back from the open file's name to the suggested name, then to "Dokument".
    /// </summary>
    string BaseName => _path != null ? Path.GetFileNameWithoutExtension(_path) : (_suggested != null ? Path.GetFileNameWithoutExtension(_suggested) : "Dokument");

    async Task<string?> PickSaveAs(string title, string name, string ext, string label) {
        // _pickerOpen counts open file pickers and is decremented in finally even when the picker
        // throws. The method returns null when the dialog is cancelled or the chosen file has no
        // local path.
        _pickerOpen++;
        try {
            var f = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions {
                Title = L.T(title), SuggestedFileName = name, DefaultExtension = ext, ShowOverwritePrompt = true,
                FileTypeChoices = new[] { new Avalonia.Platform.Storage.FilePickerFileType(L.T(label)) { Patterns = new[] { "*." + ext } } }
            });
            return f?.TryGetLocalPath();
        } finally { _pickerOpen--; }
    }

    async void ExportWord_Click(object? s, RoutedEventArgs e) => await ExportTo("docx", "Word-Dokument", (b, p) => Norsavio.Core.Export.ToDocx(b, p));
    async void ExportHtml_Click(object? s, RoutedEventArgs e) => await ExportTo("html", "Webseite", (b, p) => Norsavio.Core.Export.ToHtml(b, p, BaseName));
    /// <summary>
    /// Shared export path: ask for a target, then run the converter in the background. The lambda
    /// returns "ok" only so that a non-null Busy result means the export finished.
    /// </summary>
    async Task ExportTo(string ext, string label, Action<byte[], string> f) {
        if (_bytes == null) return;
        var path = await PickSaveAs("Als " + label + " speichern", BaseName + "." + ext, ext, label);
        if (path == null) return;
        var src = _bytes;
        var r = await Busy("Wandle in " + label + " um …", _ => { f(src, path); return "ok"; });
        if (r != null) Info("Gespeichert als " + label + ": " + path);
    }

    async void ExportImages_Click(object? s, RoutedEventArgs e) {
        if (_bytes == null) return;
        var res = await Dialogs.Form(this, "Als Bilder speichern", "Jede Seite wird eine eigene Bilddatei.",
            new Dialogs.Field("fmt", "Format", "PNG", Dialogs.FieldKind.Choice, "PNG", "JPG"),
            new Dialogs.Field("dpi", "Auflösung", "150 dpi", Dialogs.FieldKind.Choice, "72 dpi", "150 dpi", "300 dpi"));
        if (res == null) return;
        var dirs = await StorageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions { Title = L.T("Zielordner für die Bilder") });
        var dir = dirs.FirstOrDefault()?.TryGetLocalPath();
        if (dir == null) return;
        var src = _bytes; var bn = BaseName;
        // The dpi choice is parsed from its first word, so "300 dpi" gives 300 and an unparsable
        // value gives 150.
        var r = await Busy("Erzeuge Bilder …", _ => Norsavio.Core.Export.ToImages(src, dir, bn, res["fmt"] == "JPG" ? "jpg" : "png", (int)Num(res["dpi"].Split(' ')[0], 150)));
        if (r != null) Info($"{r.Count} Bild(er) gespeichert in {dir}");
    }

    async void FromOffice_Click(object? s, RoutedEventArgs e) {
        // Builds the file filter by putting a "*" before each extension the importer supports.
        var f = await PickFiles("Office-Datei wählen", false, new Avalonia.Platform.Storage.FilePickerFileType(L.T("Office-Dokumente")) { Patterns = Norsavio.Core.Import.Extensions.Select(x => "*" + x).ToArray() });
        if (f.Count > 0) await ConvertOffice(f[0]);
    }

    async Task ConvertOffice(string file) {
        string used = "";
        // used receives a description of the engine that converted the file. When it starts with
        // "eingebaut", the status suggests installing an office suite for a more faithful result.
        var data = await Busy("Wandle " + Path.GetFileName(file) + " in PDF um …", _ => Norsavio.Core.Import.ToPdf(file, Norsavio.Core.OfficeEngine.Auto, out used));
        if (data == null) return;
        NewDoc(data, Path.GetFileName(file) + " umgewandelt (" + used + ")" + (used.StartsWith("eingebaut") ? " – für originalgetreue Umwandlung Microsoft Office oder LibreOffice installieren" : "") + " – mit Speichern sichern",
            Path.GetFileNameWithoutExtension(file) + ".pdf");
    }
}
